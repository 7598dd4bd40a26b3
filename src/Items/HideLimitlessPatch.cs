/*
 * While the config option is on, a postfix on VisEquipment.UpdateEquipmentVisuals turns off the
 * renderers of a Limitless instance shown in the right hand or on the right back slot. The match
 * uses the stable hash of the prefab name. A shared set remembers instances already hidden.
 */
using System.Collections.Generic;
using HarmonyLib;
using JujutsuValheim.Configuration;
using UnityEngine;

namespace JujutsuValheim.Items
{
    /// <summary>
    /// Hides the Limitless model when the equipped weapon IS Limitless,
    /// keeping it when another weapon is equipped.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class HideLimitlessPatch
    {
        /// <summary>
        /// Compared against the item hashes VisEquipment stores for its current right-hand and
        /// right-back items.
        /// </summary>
        static readonly int Hash = "JJK_Limitless".GetStableHashCode();
        static readonly AccessTools.FieldRef<VisEquipment, int> RHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, int> RBHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RInst =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> RBInst =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        /// <summary>
        /// Shared by every VisEquipment, so one set tracks hidden instances for all characters.
        /// </summary>
        static readonly HashSet<GameObject> Hidden = new HashSet<GameObject>();

        static void Postfix(VisEquipment __instance)
        {
            // Turning the option off only stops new hiding; renderers already disabled are left as
            // they are.
            if (!JJKConfig.HideLimitlessModel.Value) return;   // config off: keep visible
            if (RHash.Invoke(__instance) == Hash) Hide(RInst.Invoke(__instance));
            if (RBHash.Invoke(__instance) == Hash) Hide(RBInst.Invoke(__instance));
        }

        static void Hide(GameObject go)
        {
            // Skipping known instances avoids walking the renderer hierarchy on every visual
            // update.
            if (!go || Hidden.Contains(go)) return;
            // Destroyed objects compare as null through Unity's bool operator. Pruning only runs
            // when a new instance is about to be added.
            Hidden.RemoveWhere(g => !g);   // prune destroyed refs
            Hidden.Add(go);
            // includeInactive is true, so renderers on inactive children are disabled as well.
            foreach (var rd in go.GetComponentsInChildren<Renderer>(true))
                if (rd.enabled) rd.enabled = false;
        }
    }
}
