// Stand-in for Jotunn's configs: what a custom item is called and how it is crafted.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the station the recipe needs (see CraftingStations); null or empty: none.</summary>
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        /// <summary>Whether the recipe can be used.</summary>
        public bool Enabled { get; set; } = true;

        internal void Apply(ItemDrop item)
        {
            var shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        /// <summary>The recipe for the item, or null when it has no requirements. Ingredient and
        /// station prefabs are looked up now, so call it once the game's prefabs exist.</summary>
        internal Recipe MakeRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = 1;
            recipe.m_enabled = Enabled;
            if (!string.IsNullOrEmpty(CraftingStation) && ZNetScene.instance)
            {
                var station = ZNetScene.instance.GetPrefab(CraftingStation);
                if (station) recipe.m_craftingStation = station.GetComponent<global::CraftingStation>();
            }
            var resources = new List<Piece.Requirement>();
            foreach (var r in Requirements)
            {
                var res = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                if (!res) { Logger.LogWarning($"Recipe of {item.name}: ingredient {r.Item} not found"); continue; }
                resources.Add(new Piece.Requirement
                {
                    m_resItem = res.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                });
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }
    }

    public class RequirementConfig
    {
        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
