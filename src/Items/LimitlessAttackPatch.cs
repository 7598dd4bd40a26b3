using HarmonyLib;
using JujutsuValheim.Core;

namespace JujutsuValheim.Items
{
    /// <summary>
    /// Intercepts vanilla attack for Limitless. MUST be a Prefix returning false,
    /// so the vanilla attack never starts (no stamina drain, no swing animation).
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class LimitlessAttackPatch
    {
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            var p = __instance as Player;
            // Only the local player gets intercepted; remote players and mobs keep vanilla
            // attacks.
            if (p == null || p != Player.m_localPlayer) return true;   // let vanilla handle mobs
            if (!Items.JJKItems.HasEquipped(p, JJKItems.Limitless)) return true;  // other weapons untouched
            // Held-button repeat: never start a SECOND charge (or fire) per press.
            if (!Gojo.BlueCharge.FreshPress(secondaryAttack)) { __result = false; return false; }
            if (!JJKItems.CanUseGojo(p)) UI.JJKHud.Toast(L.T("需要穿戴六眼眼罩"), UI.ToastKind.Warn);
            else if (secondaryAttack)
            {
                // skip if a charge is already running or a domain is active
                if (!Gojo.BlueCharge.Charging && !Gojo.BlueCharge.WaitForRelease && !VFX.DomainRoot.Active)
                {
                    Input.JJKInput.Cast(p, Gojo.VoidTechnique.Instance);
                    // Without this, holding the button would cast again on every repeat.
                    Gojo.BlueCharge.RequireRelease();   // require release before the next press
                }
            }
            else
                Gojo.BlueCharge.Begin(p, false);
            __result = false;
            return false;
        }
    }
}
