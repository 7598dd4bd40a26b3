/*
 * Patches that keep boss hits from wearing down player gear, plus one that turns off camera shake.
 * Armor durability loss is skipped when the attacker is a boss, and a blocked boss hit has the
 * blocker's durability written back after BlockAttack. A boss hit through RPC_Damage snapshots the
 * local player's equipped durabilities, and Player.Update writes them back each frame until a 1.5
 * s window ends. Camera shake methods on Player and GameCamera never run, whoever caused them.
 */
namespace JujutsuValheim.Npc
{
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using JujutsuValheim.Core;
    using UnityEngine;

    [HarmonyPatch]
    internal static class BossNoArmorDamage
    {
        private static MethodBase Target()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Player)))
            {
                if (m.Name == "DamageArmorDurability")
                {
                    return m;
                }
            }

            return null;
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        private static bool Prefix(HitData hit)
        {
            // A null hit or a hit with no attacker lets the game run normally.
            return hit == null || !hit.GetAttacker() || !Targeting.IsBoss(hit.GetAttacker());
        }
    }

    /// <summary>
    ///     Blocking a boss hit costs the blocking item no durability.
    /// </summary>
    [HarmonyPatch]
    internal static class BossNoBlockDamage
    {
        private static MethodBase Target()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Humanoid)))
            {
                if (m.Name == "BlockAttack")
                {
                    return m;
                }
            }

            return null;
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// __state carries the blocker item and its durability from prefix to postfix; null means
        /// nothing to restore.
        /// </summary>
        private static void Prefix(Humanoid __instance, HitData hit, out object[] __state)
        {
            __state = null;
            if (hit == null || !hit.GetAttacker() || !Targeting.IsBoss(hit.GetAttacker()))
            {
                return;
            }

            if (AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker")?.Invoke(__instance, null) is ItemDrop.ItemData item)
            {
                __state = [item, item.m_durability];
            }
        }

        private static void Postfix(object[] __state)
        {
            if (__state == null)
            {
                return;
            }

            ((ItemDrop.ItemData)__state[0]).m_durability = (float)__state[1];
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossKeepDurability
    {
        /// <summary>
        /// Saved maps each equipped item to its durability when the window opened; _until is when
        /// the window ends.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> Saved = [];
        private static float _until;

        private static void Prefix(Character __instance, HitData hit)
        {
            if (!(__instance is Player p) || hit == null || !hit.GetAttacker() || !Targeting.IsBoss(hit.GetAttacker()))
            {
                return;
            }

            Mark(p);
        }

        public static void Mark(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
            {
                return;
            }

            // A snapshot is taken only when the last window has expired, so hits that follow close
            // together keep the earliest values while each one extends the window. Example: hits
            // at t=10 and t=11 snapshot at 10 and hold until 12.5.
            if (Time.time > _until)
            {
                Saved.Clear();
                foreach (ItemDrop.ItemData i in p.GetInventory().GetEquippedItems())
                {
                    Saved[i] = i.m_durability;
                }
            }

            _until = Time.time + 1.5f;
        }

        internal static void Restore()
        {
            if (Saved.Count == 0)
            {
                return;
            }

            // Runs every frame while Saved has entries, overwriting any change to those items, and
            // clears them once the window has passed.
            foreach (KeyValuePair<ItemDrop.ItemData, float> s in Saved)
            {
                s.Key.m_durability = s.Value;
            }

            if (Time.time > _until)
            {
                Saved.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BossKeepDurabilityTick
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                BossKeepDurability.Restore();
            }
        }
    }

    [HarmonyPatch]
    internal static class NoCameraShake
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (System.Type t in new[] { typeof(Player), typeof(GameCamera) })
            {
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(t))
                {
                    if (m.Name == "DoDamageCameraShake" || m.Name == "UpdateCameraShake" ||
                        m.Name == "AddShake")
                    {
                        yield return m;
                    }
                }
            }
        }

        /// <summary>
        /// Returning false skips every matched method for every caller, not only for boss hits.
        /// </summary>
        private static bool Prefix()
        {
            return false;
        }
    }
}
