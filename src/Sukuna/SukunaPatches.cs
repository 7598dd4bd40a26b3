/*
 * Holds the Harmony patches for the two bosses. Every Character.RPC_Damage call first hands its
 * HitData to the SukunaBoss on that character, if there is one. Enemy HUD display and SetLevel are
 * blocked for characters that carry SukunaBoss or MahoragaBoss. On ZDOs of either prefab that this
 * session owns, a SetOwner call with 0 is refused. The three patches that look up their target by
 * reflection are skipped when the method is not found.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace JujutsuValheim.Sukuna
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SukunaDamagePatch
    {
        /// <summary>
        /// This prefix returns nothing, so the original always runs afterwards with the same
        /// HitData object.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!__instance || hit == null) return;
            var s = __instance.GetComponent<SukunaBoss>();
            if (s) s.OnHit(hit);
        }
    }

    // 宿儺與魔虛羅不顯示原版血條，也不套用等級。
    internal static class SukunaGuards
    {
        public static bool IsSukuna(Character c)
            => c && (c.GetComponent<SukunaBoss>() || c.GetComponent<MahoragaBoss>());
    }
    [HarmonyPatch]
    internal static class SukunaNoHudShow
    {
        static MethodBase Target() => AccessTools.Method(typeof(EnemyHud), "ShowHud");
        /// <summary>
        /// When the method is absent, a false Prepare makes Harmony skip this patch instead of
        /// failing.
        /// </summary>
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        /// <summary>
        /// Returning false skips ShowHud for the bosses.
        /// </summary>
        static bool Prefix(Character c) => !SukunaGuards.IsSukuna(c);
    }
    [HarmonyPatch]
    internal static class SukunaNoHudTest
    {
        static MethodBase Target() => AccessTools.Method(typeof(EnemyHud), "TestShow");
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        static bool Prefix(Character c, ref bool __result)
        {
            if (!SukunaGuards.IsSukuna(c)) return true;
            // Reports "do not show" and skips the original.
            __result = false; return false;
        }
    }
    [HarmonyPatch]
    internal static class SukunaNoLevelUp
    {
        static MethodBase Target()
            => AccessTools.Method(typeof(Character), "SetLevel", new Type[] { typeof(int) });
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        /// <summary>
        /// Keeps the bosses at the level they already have.
        /// </summary>
        static bool Prefix(Character __instance) => !SukunaGuards.IsSukuna(__instance);
    }

    // 宿儺與魔虛羅的 ZDO 已由本機擁有時，擋下把擁有者清成 0 的呼叫，
    // 避免本機失去對它們的權威。
    [HarmonyPatch]
    internal static class SukunaKeepOwner
    {
        /// <summary>
        /// Compared with ZDO.GetPrefab, which holds the stable hash of the prefab name.
        /// </summary>
        static readonly int SukunaHash = "JJK_Sukuna".GetStableHashCode();
        static readonly int MahoragaHash = "JJK_Mahoraga".GetStableHashCode();

        static MethodBase Target()
            => AccessTools.Method(typeof(ZDO), "SetOwner", new Type[] { typeof(long) });
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        static bool Prefix(ZDO __instance, long uid)
        {
            // Only attempts to clear the owner are looked at; handing a ZDO to another peer passes
            // through.
            if (uid != 0) return true;
            try
            {
                int prefab = __instance.GetPrefab();
                if ((prefab == SukunaHash
                     || prefab == MahoragaHash)
                    && __instance.GetOwner() == ZDOMan.GetSessionID())
                    return false;
            }
            catch { }
            return true;
        }
    }
}
