/*
 * While the local player has JJK_Limitless equipped, three patches take blocking away: UpdateBlock
 * is skipped, IsBlocking is forced false, and the block inputs given to SetControls are turned
 * into the technique's right-button input. Other players and characters block normally.
 */
namespace JujutsuValheim.Npc
{
    using System.Collections.Generic;
    using HarmonyLib;

    /// <summary>
    ///     With the Limitless item equipped the local player never blocks; the block input drives the technique instead.
    /// </summary>
    [HarmonyPatch]
    internal static class LimitlessNoBlock
    {
        /// <summary>
        /// True only for the local player with JJK_Limitless equipped.
        /// </summary>
        private static bool Mine(object o)
        {
            return o is Player player && player == Player.m_localPlayer &&
                   JujutsuValheim.Items.JJKItems.HasEquipped(player, "JJK_Limitless");
        }

        internal static bool IsMine(object o)
        {
            return Mine(o);
        }

        /// <summary>
        /// Yields UpdateBlock from Humanoid and from Player, only where that type declares it; the
        /// object parameter in the prefix fits both.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Type t in new[] { typeof(Humanoid), typeof(Player) })
            {
                System.Reflection.MethodInfo m = AccessTools.DeclaredMethod(t, "UpdateBlock");
                if (m != null)
                {
                    yield return m;
                }
            }
        }

        private static bool Prefix(object __instance)
        {
            return !Mine(__instance);
        }
    }

    [HarmonyPatch]
    internal static class LimitlessNotBlocking
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Type t in new[] { typeof(Humanoid), typeof(Player) })
            {
                System.Reflection.MethodInfo m = AccessTools.DeclaredMethod(t, "IsBlocking");
                // Only bool-returning IsBlocking methods are patched, since the postfix writes a
                // bool result.
                if (m != null && m.ReturnType == typeof(bool))
                {
                    yield return m;
                }
            }
        }

        private static void Postfix(object __instance, ref bool __result)
        {
            // Only a true result is turned false; false is never changed.
            if (__result && LimitlessNoBlock.IsMine(__instance))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class LimitlessRightClick
    {
        private static System.Reflection.MethodBase Target()
        {
            System.Reflection.MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
            if (setControls == null)
            {
                return null;
            }

            // The patch needs parameters named block and blockHold because the prefix binds them
            // by name; without them Prepare leaves the patch out.
            bool hasBlock = false;
            bool hasBlockHold = false;
            foreach (System.Reflection.ParameterInfo p in setControls.GetParameters())
            {
                if (p.Name == "block")
                {
                    hasBlock = true;
                }

                if (p.Name == "blockHold")
                {
                    hasBlockHold = true;
                }
            }

            if (!(hasBlock && hasBlockHold))
            {
                return null;
            }

            return setControls;
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        private static void Prefix(Player __instance, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (!JujutsuValheim.Items.JJKItems.HasEquipped(__instance, "JJK_Limitless"))
            {
                // Clearing RightHeld when the item is not worn keeps it from staying held after
                // unequipping.
                JujutsuValheim.Gojo.BlueCharge.RightHeld = false;
                return;
            }

            // RightHeld follows a press or a hold, but RightPress fires only for a press; both
            // flags are then zeroed so the game never starts a block.
            JujutsuValheim.Gojo.BlueCharge.RightHeld = block || blockHold;
            if (block)
            {
                JujutsuValheim.Input.JJKInput.RightPress(__instance);
            }

            block = false;
            blockHold = false;
        }
    }
}
