/*
 * Gives the Sukuna blade its controls through Harmony, for the local player only. A secondary
 * attack casts Cleave. While fingers are carried, the block input casts Dismantle and the normal
 * block is cancelled. With the full set, sword hits on non-players spawn a slash effect throttled
 * to one every 0.35 seconds. SukunaSet.Full is the shared check for the full set, also used by
 * cursed energy regeneration and Max.
 */
using HarmonyLib;
using JujutsuValheim.Core;
using JujutsuValheim.Gojo;
using JujutsuValheim.Input;
using JujutsuValheim.Items;
using JujutsuValheim.Networking;
using JujutsuValheim.Sukuna;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    /// <summary>是否穿戴宿儺全套（刀＋袍＋長褲）的判定。</summary>
    public static class SukunaSet
    {
        public static bool Full(Player p)
        {
            return p && JJKItems.HasEquipped(p, "JJK_SukunaBlade")
                     && JJKItems.HasEquipped(p, "JJK_SukunaRobe")
                     && JJKItems.HasEquipped(p, "JJK_SukunaLegs");
        }
    }

    /// <summary>持宿儺刀時以特殊攻擊放捌，並吃掉普通揮砍。</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class BladeSecondaryPatch
    {
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Primary attacks, other humanoids and remote players all fall through to the original
            // StartAttack.
            if (!secondaryAttack || __instance is not Player p || p != Player.m_localPlayer) return true;
            if (!JJKItems.HasEquipped(p, "JJK_SukunaBlade")) return true;
            // 只在新按下時放招
            if (!BlueCharge.FreshPress(true)) { __result = false; return false; }
            // The cast only happens when Ready allows it, but the original attack is skipped
            // either way.
            if (SukunaTechnique.Ready(p, true))  JJKInput.Cast(p, CleaveTechnique.Instance);
            __result = false;              // 不放普通揮砍
            return false;
        }
    }

    /// <summary>手持宿儺刀且身上帶有手指時，右鍵（舉盾）改放解。</summary>
    [HarmonyPatch]
    static class BladeRightClick
    {
        /// <summary>
        /// Resolves SetControls by reflection and accepts it only if it has parameters named block
        /// and blockHold, since the prefix binds to those names.
        /// </summary>
        static System.Reflection.MethodBase Target()
        {
            var m = HarmonyLib.AccessTools.Method(typeof(Player), "SetControls");
            if (m == null) return null;
            bool hasBlock = false, hasHold = false;
            foreach (var pi in m.GetParameters()) { if (pi.Name == "block") hasBlock = true; if (pi.Name == "blockHold") hasHold = true; }
            if (!(hasBlock && hasHold)) return null;   // 簽章變了就安全跳過
            return m;
        }
        /// <summary>
        /// Returning false from Prepare makes Harmony skip this patch entirely instead of failing.
        /// </summary>
        static bool Prepare() => Target() != null;
        static System.Reflection.MethodBase TargetMethod() => Target();
        /// <summary>
        /// The parameters are ref, so the changes below replace the input before the original
        /// method reads it.
        /// </summary>
        static void Prefix(Player __instance, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!JJKItems.HasEquipped(__instance, "JJK_SukunaBlade") || FingerWorld.Carried(__instance) <= 0) return;
            // Dismantle is cast only while no console, inventory, menu or focused chat is open.
            // The block inputs are cleared in every case past the earlier return, so blocking is
            // unavailable whenever the blade is equipped and fingers are carried.
            if (block && !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !(Chat.instance && Chat.instance.HasFocus()))
                JJKInput.Cast(__instance, DismantleTechnique.Instance);
            block = false; blockHold = false;   // 吃掉右鍵舉盾
        }
    }

    /// <summary>穿戴宿儺全套時以劍擊中敵人，播放斬擊特效（0.35 秒節流）。</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    static class SukunaSetHitFx
    {
        /// <summary>
        /// A single static timestamp shared across all targets, so the 0.35 second throttle is
        /// global rather than per enemy.
        /// </summary>
        static float _next;
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || Time.time < _next) return;
            Player atk = hit.GetAttacker() as Player;
            // Only hits from the local player on non-player characters count.
            if (atk == null || atk != Player.m_localPlayer || __instance is Player) return;
            if (!SukunaSet.Full(atk) || hit.m_skill != Skills.SkillType.Swords) return;
            _next = Time.time + 0.35f;
            TechniqueNetwork.BroadcastVfx(VfxKind.Cleave, __instance.GetCenterPoint(), 0f, 0.5f);
        }
    }
}
