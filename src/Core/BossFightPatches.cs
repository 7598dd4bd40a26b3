/*
 * Harmony patches that act while a Gojo or Sukuna boss exists. One logs, at most once every 2
 * seconds, how a player's hit changed a monster's health during a Gojo fight. The other makes
 * fighting bosses hostile to monsters and the player's allies, and makes a fighting Sukuna and a
 * fighting Gojo hostile to each other.
 */
using HarmonyLib;
using UnityEngine;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;

namespace JujutsuValheim.Core {
    // 戰鬥中玩家打怪的傷害診斷（每 2 秒最多一筆）
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossFightDamageDiag {
        /// <summary>
        /// Earliest time the next line may be logged; it is set only when a line is written, so
        /// skipped hits do not delay the next one.
        /// </summary>
        private static float _next;

        /// <summary>
        /// Saves the target's health before RPC_Damage applies the hit and hands it to Postfix
        /// through Harmony's __state; a missing target gives 0.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out float __state) {
            __state = __instance ? __instance.GetHealth() : 0f;
        }

        private static void Postfix(Character __instance, HitData hit, float __state) {
            if (!__instance || hit == null || Time.time < _next || !Targeting.IsMonsterFoe(__instance)) {
                return;
            }
            if (!(hit.GetAttacker() is Player)) {
                return;
            }
            // Only a fighting GojoBoss enables the log, so a Sukuna fight alone writes nothing;
            // the return after one line avoids duplicates when several bosses fight.
            foreach (GojoBoss boss in Live<GojoBoss>.All) {
                if (boss && boss.Fighting) {
                    _next = Time.time + 2f;
                    Log.Info(string.Format("BossFight dmg diag: {0} hp {1:0.#}->{2:0.#} hitTotal={3:0.#} skill={4}",
                        __instance.m_name, __state, __instance.GetHealth(), hit.GetTotalDamage(), hit.m_skill));
                    return;
                }
            }
        }
    }

    // 交戰中的 Boss 與怪物、玩家同伴互相敵對
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new System.Type[] { typeof(Character), typeof(Character) })]
    internal static class BossMonsterEnemy {
        // Can only turn a false result into true; an existing hostility is never removed.
        private static void Postfix(Character a, Character b, ref bool __result) {
            if (__result || !a || !b) {
                return;
            }
            // Skips the component lookups when no boss of either kind exists.
            if (Live<GojoBoss>.All.Count == 0 && Live<SukunaBoss>.All.Count == 0) {
                return;
            }
            GojoBoss gojoA = a.GetComponent<GojoBoss>();
            GojoBoss gojoB = b.GetComponent<GojoBoss>();
            // Both argument orders are checked, so a fighting Gojo is hostile to monster foes and
            // player allies whichever position it takes.
            if (gojoA != null && gojoA.Fighting && (Targeting.IsMonsterFoe(b) || Targeting.IsPlayerAlly(b))) {
                __result = true;
            } else if (gojoB != null && gojoB.Fighting && (Targeting.IsMonsterFoe(a) || Targeting.IsPlayerAlly(a))) {
                __result = true;
            }
            SukunaBoss sukunaA = a.GetComponent<SukunaBoss>();
            SukunaBoss sukunaB = b.GetComponent<SukunaBoss>();
            if (sukunaA != null && sukunaA.Fighting) {
                // A fighting Sukuna is also hostile to a fighting Gojo, checked here and in the
                // mirrored branch below.
                if (Targeting.IsMonsterFoe(b) || Targeting.IsPlayerAlly(b) || gojoB != null && gojoB.Fighting) {
                    __result = true;
                    return;
                }
            }
            if (sukunaB != null && sukunaB.Fighting) {
                if (Targeting.IsMonsterFoe(a) || Targeting.IsPlayerAlly(a) || gojoA != null && gojoA.Fighting) {
                    __result = true;
                }
            }
        }
    }
}
