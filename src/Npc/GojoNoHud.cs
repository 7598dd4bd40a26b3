/*
 * Two EnemyHud prefixes keep the enemy health bar off the Gojo NPC: ShowHud is skipped for it, and
 * TestShow reports false without running. The parameter c binds by name to the original method's
 * parameter.
 */
namespace JujutsuValheim.Npc
{
    using HarmonyLib;

    [HarmonyPatch]
    internal static class GojoNoHudShow
    {
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(EnemyHud), "ShowHud");
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        private static bool Prefix(Character c)
        {
            return !GojoGuards.IsGojo(c);
        }
    }

    [HarmonyPatch]
    internal static class GojoNoHudTest
    {
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(EnemyHud), "TestShow");
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        private static bool Prefix(Character c, ref bool __result)
        {
            if (!GojoGuards.IsGojo(c))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }
}
