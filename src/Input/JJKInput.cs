/*
 * Routes the local player's per-frame input to jujutsu techniques. A Harmony postfix on
 * Player.Update calls Poll only for the local player. Poll ticks the Blue charge and the E
 * interaction every frame; if hotkeys are enabled, it then handles right mouse and the technique
 * keys, unless chat, console, menu, inventory, text input, store or map is open. Casting goes
 * through Cast, which checks the blindfold requirement, asks the player's TechniqueCaster to cast,
 * and turns cooldown or energy failures into warning toasts.
 */
using HarmonyLib;
using Jotunn.Managers;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Gojo;
using JujutsuValheim.Items;
using JujutsuValheim.Techniques;
using JujutsuValheim.UI;
using UnityEngine;

namespace JujutsuValheim.Input
{
    public static class JJKInput
    {
        public const string BtnTest = "JJK_TestTechnique";
        static float _lastHeartbeat;

        public static void Register()
        {
            // Intentionally empty.
        }

        /// <summary>
        /// Returns a short tag for the first open UI that should swallow input, checked in a fixed
        /// order, or null when none is open. The tag is only logged; callers treat any non-null
        /// value as a block.
        /// </summary>
        static string BlockReason()
        {
            if (Chat.instance && Chat.instance.HasFocus()) return "chat";
            if (Console.IsVisible()) return "console";
            if (Menu.IsVisible()) return "menu";
            if (InventoryGui.IsVisible()) return "inventory";
            if (TextInput.IsVisible()) return "textinput";
            if (StoreGui.IsVisible()) return "store";
            if (Minimap.IsOpen()) return "map";
            return null;
        }

        /// <summary>
        /// Right mouse: starts the Blue charge through BlueCharge when Limitless is equipped.
        /// </summary>
        public static void RightPress(Player p)
        {
            // While a charge is running or waiting for the button to be released, a right click
            // belongs to that charge, so no new charge starts.
            if (BlueCharge.Charging || BlueCharge.WaitForRelease) return;
            string blocked = BlockReason();
            Log.Debug($"Right press: block={blocked ?? "none"} limitless={JJKItems.HasEquipped(p, JJKItems.Limitless)}");
            if (blocked != null || !JJKItems.HasEquipped(p, JJKItems.Limitless)) return;

            if (!JJKItems.CanUseGojo(p))
            {
                UI.JJKHud.Toast(L.T("需要穿戴六眼眼罩"), ToastKind.Warn);
                return;
            }
            BlueCharge.BeginRightMouse(p);
        }

        public static void Poll(Player p)
        {
            // The charge tick and E-interaction run even with hotkeys off; right click and the
            // technique keys are gated.
            BlueCharge.Tick(p);
            Npc.GojoInteract.PollE(p);

            // RightPress is called before the BlockReason check below because it runs its own
            // check and logs the reason.
            if (!JJKConfig.EnableHotkeys.Value) return;
            if (UnityEngine.Input.GetMouseButtonDown(1))
                RightPress(p);
            if (BlockReason() != null) return;
            if (KeyDown(JJKConfig.TestTechniqueKey.Value)) DoCast(p);
            // Holding MaxOutputModifier while pressing BlueKey picks BlueTechnique.Maximum;
            // otherwise BlueTechnique.Standard is cast.
            if (KeyDown(JJKConfig.BlueKey.Value)) Cast(p, UnityEngine.Input.GetKey(JJKConfig.MaxOutputModifier.Value) ? BlueTechnique.Maximum : BlueTechnique.Standard);
            // RedKey does not cast directly; it starts a charge through BeginKey, and
            // BlueCharge.Tick drives it from there.
            if (KeyDown(JJKConfig.RedKey.Value)) BlueCharge.BeginKey(p);
        }

        /// <summary>
        /// Tries Unity's input first and falls back to ZInput. Exceptions from either are
        /// swallowed, so an unsupported key code yields false instead of breaking the Update
        /// postfix.
        /// </summary>
        static bool KeyDown(KeyCode k)
        {
            try { if (UnityEngine.Input.GetKeyDown(k)) return true; }
            catch { }
            try { return ZInput.GetKeyDown(k, true); }
            catch { return false; }
        }

        public static void DoCast(Player p) => Cast(p, TestTechnique.Instance);

        public static void Cast(Player p, Technique t)
        {
            var caster = p.GetComponent<TechniqueCaster>();
            if (!caster) { Log.Warn("No TechniqueCaster on player"); return; }
            // TestTechnique and Sukuna techniques skip the blindfold requirement; every other
            // technique must pass CanUseGojo.
            if (t != TestTechnique.Instance && !(t is Fingers.SukunaTechnique) && !JJKItems.CanUseGojo(p))
            {
                UI.JJKHud.Toast(L.T("需要穿戴六眼眼罩"), UI.ToastKind.Warn);
                return;
            }

            CastResult res = caster.TryCast(t);
            Log.Debug($"TryCast result: {res}");

            // Only cooldown and low energy produce a toast; any other result, including success,
            // is just logged.
            if (res == CastResult.OnCooldown)
                UI.JJKHud.Toast(L.F("冷卻中 {0:0.0}s", caster.CooldownRemaining(t)), ToastKind.Warn);
            else if (res == CastResult.NotEnoughEnergy)
                UI.JJKHud.Toast(L.T("咒力不足"), ToastKind.Warn);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PlayerUpdateInputPatch
    {
        static void Postfix(Player __instance)
        {
            // The postfix also fires for remote players' Update, so this check keeps local input
            // from driving their characters.
            if (__instance == Player.m_localPlayer)
                JJKInput.Poll(__instance);
        }
    }
}
