namespace JujutsuValheim.Npc
{
    using HarmonyLib;

    /// <summary>
    ///     The local session keeps ownership of the Gojo and Itadori ZDOs when something tries to clear the owner.
    /// </summary>
    [HarmonyPatch]
    internal static class GojoKeepOwner
    {
        private static readonly int GojoHash = StringExtensionMethods.GetStableHashCode("JJK_Gojo");
        private static readonly int ItadoriHash = StringExtensionMethods.GetStableHashCode("JJK_Itadori");

        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        // Reads the prefab from the ZDO itself: never relies on a component being live right now.
        private static bool Prefix(ZDO __instance, long uid)
        {
            // Only clearing the owner, uid 0, is stopped; handing ownership to another peer still
            // works.
            if (uid != 0)
            {
                return true;
            }

            try
            {
                int hash = __instance.GetPrefab();
                // Blocked only while this session owns the ZDO, so someone else's object is never
                // pinned here.
                if ((hash == GojoHash || hash == ItadoriHash) && __instance.GetOwner() == ZDOMan.GetSessionID())
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }
    }
}
