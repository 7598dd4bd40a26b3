/*
 * A postfix on Player.GetTotalFoodValue adds configured health and stamina on top of the food
 * totals for each of the four JJK armor pieces worn; Limitless is not counted.
 */
using HarmonyLib;
using JujutsuValheim.Configuration;

namespace JujutsuValheim.Items
{
    /// <summary>
    /// Adds health and stamina for each JJK armor piece worn.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class EquipmentStats
    {
        static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            int n = 0;
            string[] ids = {
                JJKItems.Blindfold, JJKItems.Coat, JJKItems.Pants, JJKItems.Mantle
            };
            foreach (var id in ids) if (JJKItems.HasEquipped(__instance, id)) n++;
            // Example: with three pieces worn and HealthPerPiece at 25, hp rises by 75.
            hp      += n * JJKConfig.HealthPerPiece.Value;
            stamina += n * JJKConfig.StaminaPerPiece.Value;
        }
    }
}
