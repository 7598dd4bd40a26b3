using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using JujutsuValheim.Core;
using JujutsuValheim.Sukuna;
using JujutsuValheim.UI;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    // Minimal interactable so pressing E on Gojo opens dialog (added to the prefab after Humanoid)
    public class GojoInteract : MonoBehaviour, Interactable, Hoverable
    {
        void OnEnable()
        {
            // Subclasses that are ItadoriInteract, except ItadoriGuide, also join that registry.
            // OnDisable must undo exactly the same registrations.
            Live<GojoInteract>.Add(this);
            var self = this as Fingers.ItadoriInteract;
            if (self != null && !(this is Fingers.ItadoriGuide)) Live<Fingers.ItadoriInteract>.Add(self);
        }
        void OnDisable()
        {
            Live<GojoInteract>.Remove(this);
            var self = this as Fingers.ItadoriInteract;
            if (self != null && !(this is Fingers.ItadoriGuide)) Live<Fingers.ItadoriInteract>.Remove(self);
        }

        // Hoverable抽象メソッド — ローカライズ済みの名前を返す
        public virtual string GetHoverText() { return L.T("五條悟\n[<color=yellow><b>E</b></color>] 交談"); }
        public virtual string GetHoverName() { return L.T("五條悟"); }
        public float GetHoverOffset() { return 0f; }
        public static float LastInteract;

        // Apply look + wandering AI a bit after spawn, when Humanoid/VisEquipment are ready
        void Start()
        {
            // The delays give Humanoid and VisEquipment time to initialise. Tint runs again at 2s
            // for materials created after the first pass.
            Invoke(nameof(ApplyLook), 0.4f);
            Invoke(nameof(Retint), 2f);
            // Loiter AI is added only once, and never to an object that carries SukunaBoss.
            if (!GetComponent<Npc.NpcLoiter>() && !GetComponent<SukunaBoss>())
                gameObject.AddComponent<Npc.NpcLoiter>();
        }

        // Skipped while the boss model is active
        protected virtual void Retint() { if (BossModel.Active(gameObject)) return; try { GojoLook.Tint(gameObject); } catch (Exception e) { Log.Warn("GojoLook tint failed: " + e); } }
        protected virtual void ApplyLook() { if (BossModel.Active(gameObject)) return; try { GojoLook.Apply(gameObject); } catch (Exception e) { Log.Warn("GojoLook failed: " + e); } }

        // E pressed: prefer the player's own hover object; otherwise fall back to the nearest
        // Gojo in range that is roughly in view. The interaction runs shortly after and is
        // deduped by LastInteract.
        public static void PollE(Player p)
        {
            if (!(UnityEngine.Input.GetKeyDown(KeyCode.E) && !GojoDialog.IsOpen)) return;
            GameObject hovered = p.GetHoverObject();
            var viaRay = hovered ? hovered.GetComponentInParent<GojoInteract>() : null;
            if (!viaRay)
            {
                Camera cam = Camera.main;
                // Starts at 5 m, so only Gojos closer than that are candidates.
                float best = 5f;
                foreach (GojoInteract g in Live<GojoInteract>.Snapshot())
                {
                    float d = Vector3.Distance(p.transform.position, g.transform.position);
                    if (d >= best) continue;
                    // Gaze gate on the fallback only: the nearest Gojo in range must be roughly in front.
                    if (cam && Vector3.Dot(cam.transform.forward,
                        (g.transform.position + Vector3.up - cam.transform.position).normalized) < 0.5f) continue;
                    best = d; viaRay = g;
                }
            }
            // A hovered Gojo is accepted up to 6 m away, while the fallback only reaches under 5
            // m.
            if (viaRay && Vector3.Distance(p.transform.position, viaRay.transform.position) < 6f)
            { viaRay.Invoke(nameof(FallbackE), 0.15f); return; }
            Log.Debug("E pressed, no Gojo in range/view");
        }
        void FallbackE()
        {
            Player p = Player.m_localPlayer;
            if (!p || Time.time - LastInteract < 0.5f || GojoDialog.IsOpen) return;
            Log.Info("Gojo E fallback used (vanilla interact did not fire)");
            Interact(p, false, false);
        }

        // Opens the dialog for the local player unless Gojo is fighting.
        public virtual bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Set before any check, so even a hold or a non-local call blocks FallbackE for 0.5 s.
            LastInteract = Time.time;
            if (hold) return false;
            Log.Info("Gojo Interact called: user=" + (user ? user.m_name : "null") + " state=" + (GetComponent<GojoBoss>() ? GetComponent<GojoBoss>().State.ToString() : "noboss"));
            // True is returned so the input is consumed, but no dialog opens for other users.
            if (user != Player.m_localPlayer) return true; // consume E for other users
            var boss = GetComponent<GojoBoss>();
            if (boss && boss.State != BossState.Idle) { JJKHud.Toast(L.T("他現在正在戰鬥"), ToastKind.Warn); return true; }
            try { GojoDialog.Open(transform); }
            catch (Exception e) { Log.Warn("GojoDialog.Open failed: " + e); JJKHud.Toast("對話面板開啟失敗（見 LogOutput.log）", ToastKind.Warn); }
            return true;
        }

        // Interactable: no item use
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    internal static class GojoGuards
    {
        public static bool IsGojo(Character c) { return c && c.GetComponent<GojoInteract>(); }
    }
}
