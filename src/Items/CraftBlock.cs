using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using JujutsuValheim.Core;
using JujutsuValheim.Items;
using UnityEngine;

namespace JujutsuValheim.Items
{
    /// <summary>
    /// JJK gear can NOT be crafted at the workbench -- only obtained from bosses.
    /// The only workbench interaction is upgrading an existing piece (same
    /// prefab, levels 1-4) to the next quality, which is vanilla's upgrade path.
    /// So: block the Craft button unless an upgrade item is in the upgrade slot.
    /// </summary>
    internal static class CraftBlock
    {
        static readonly FieldInfo FRecipe  = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        static readonly FieldInfo FUpgrade = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        static readonly FieldInfo FButton  = AccessTools.Field(typeof(InventoryGui), "m_craftButton");
        static readonly FieldInfo FDesc    = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");

        public static bool IsBlocked(InventoryGui gui)
        {
            // Missing reflection fields make this fail open, so crafting is never blocked when the
            // game's fields change.
            if (!gui || FRecipe == null || FUpgrade == null) return false;
            var rec = FRecipe.GetValue(gui) as Recipe;
            if (!rec || !rec.m_item) return false;
            var pre = rec.m_item.name;
            // Only JJK_ prefabs are gated; JJK_Test can always be crafted.
            if (pre == null || !pre.StartsWith("JJK_") || pre == "JJK_Test") return false;
            return FUpgrade.GetValue(gui) == null;   // block unless an upgrade is staged
        }

        // ---------------------------------------------------------- workbench UI feedback
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class UpdatePatch
        {
            static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (!IsBlocked(__instance)) return;
                    if (FButton?.GetValue(__instance) is UnityEngine.UI.Button b) b.interactable = false;
                    // The check keeps the note from being appended again on every UpdateRecipe
                    // call.
                    if (FDesc?.GetValue(__instance) is UnityEngine.UI.Text t && !t.text.Contains(L.T("咒術裝備無法在工作台製作，只能從 Boss 取得；放入已有的裝備即可升級（最高 4 級）。")))
                        t.text += L.T("\n<color=#ff8866>咒術裝備無法在工作台製作，只能從 Boss 取得；放入已有的裝備即可升級（最高 4 級）。</color>");
                }
                catch { }
            }
        }

        // ---------------------------------------------------------- hard guard
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class DoPatch
        {
            /// <summary>
            /// Blocks the craft itself even if the button gets activated some other way.
            /// </summary>
            static bool Prefix(InventoryGui __instance) => !IsBlocked(__instance);
        }
    }
}
