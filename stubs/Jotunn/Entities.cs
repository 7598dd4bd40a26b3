// Stand-in for Jotunn's entities: console commands, custom items and custom status effects.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager keeps it by Name for the game console to run.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    /// <summary>An item cloned from a vanilla item prefab, renamed and described by its ItemConfig.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig Config { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig;
            var source = PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (!source)
            {
                Logger.LogWarning($"CustomItem {name}: base prefab {basePrefabName} not found");
                return;
            }
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop) itemConfig.Apply(ItemDrop);
        }
    }

    /// <summary>A status effect to be added to the game's object database.</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}
