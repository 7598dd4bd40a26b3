/*
 * A prefix skips Character.SetLevel(int) for characters GojoGuards.IsGojo matches, so their level
 * stays as spawned; other characters level normally.
 */
namespace JujutsuValheim.Npc;

using HarmonyLib;

/// <summary>
///     Gojo's level is never changed.
/// </summary>
[HarmonyPatch]
internal static class GojoNoLevelUp
{
    private static System.Reflection.MethodBase Target()
    {
        return AccessTools.Method(typeof(Character), "SetLevel", [typeof(int)]);
    }

    private static bool Prepare()
    {
        return Target() != null;
    }

    private static System.Reflection.MethodBase TargetMethod()
    {
        return Target();
    }

    private static bool Prefix(Character __instance)
    {
        return !GojoGuards.IsGojo(__instance);
    }
}
