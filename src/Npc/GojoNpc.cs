/*
 * Registers the Gojo NPC prefab, an assist variant of it and a spawner object. Init hooks Create
 * onto Jotunn's vanilla-prefab event and makes a spawner that survives scene loads. Create clones
 * the Player prefab, strips player-only components, and swaps Player for a Humanoid that keeps the
 * copied field values. It then adds BossModel, GojoInteract and GojoBoss and registers the result.
 * The assist prefab is cloned from that finished prefab with a non-persistent view.
 */
using JujutsuValheim.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using JujutsuValheim.Sukuna;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    public static class GojoNpc
    {
        public const string PrefabName = "JJK_Gojo";
        public const string AssistPrefabName = "JJK_GojoAssist";
        public const string SpawnedKey = "jjk_gojo_spawned";

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            var go = new GameObject("JJK_GojoSpawner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<GojoSpawner>();
        }

        static void Create()
        {
            // Unsubscribes first, so the prefab is built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // Based on the Player prefab
            var src = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (!src) { Log.Warn("Gojo NPC: Player prefab not found"); return; }
            try
            {
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, src);
                // Strip player-only components before swapping Player for Humanoid
                foreach (var c in prefab.GetComponents<Component>())
                {
                    var tn = c ? c.GetType().Name : "";
                    // Matched by type name; DestroyImmediate removes them at once, before the swap
                    // below runs.
                    if (tn == "PlayerController" || tn == "Talker" || tn == "Skills")
                        UnityEngine.Object.DestroyImmediate(c);
                }
                // Copy all Humanoid field values from the Player, then replace Player with Humanoid
                var playerComp = prefab.GetComponent<Player>();
                var saved = new Dictionary<FieldInfo, object>();
                // Keeps the Humanoid-level values (visuals, effects, stats) that the clone's
                // Player carried, as reflection reports them for Humanoid.
                foreach (var f in typeof(Humanoid).GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
                {
                    // Static, readonly and const fields cannot or need not be copied per instance.
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral) continue;
                    saved[f] = f.GetValue(playerComp);
                }
                UnityEngine.Object.DestroyImmediate(playerComp);
                var h = prefab.AddComponent<Humanoid>();
                foreach (var kv in saved)
                {
                    // A field that rejects its value is skipped silently, so one bad field does
                    // not abort the prefab.
                    try { kv.Key.SetValue(h, kv.Value); } catch { }
                }
                h.m_name = L.T("五條悟");
                h.m_health = 1_000_000f;
                // Player faction, never a boss
                h.m_faction = Character.Faction.Players;
                h.m_boss = false;
                // Persistent ZDO
                var zPrefab = prefab.GetComponent<ZNetView>();
                if (zPrefab) { zPrefab.m_persistent = true; zPrefab.m_distant = false; }
                prefab.AddComponent<BossModel>().Label = "Gojo";
                prefab.AddComponent<GojoInteract>();
                prefab.AddComponent<GojoBoss>();
                PrefabManager.Instance.AddPrefab(prefab);
                try
                {
                    // The clone is made after the components are added, so the assist carries
                    // BossModel, GojoInteract and GojoBoss too; if it fails, the main prefab stays
                    // registered.
                    var assist = PrefabManager.Instance.CreateClonedPrefab(AssistPrefabName, prefab);
                    var azn = assist.GetComponent<ZNetView>();
                    if (azn) { azn.m_persistent = false; azn.m_distant = false; }
                    PrefabManager.Instance.AddPrefab(assist);
                }
                catch (Exception ae) { Log.Warn("Gojo assist prefab failed: " + ae.Message); }
                Log.Info("Gojo NPC prefab registered (base: Player, fields copied: " + saved.Count + ")");
            }
            catch (Exception e) { Log.Warn("Gojo NPC prefab creation failed: " + e); }
        }
    }
}
