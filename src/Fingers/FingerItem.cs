/*
 * Registers four custom items, each cloned from a vanilla prefab and retuned, once the vanilla
 * prefabs are available. Init only subscribes Add to that event, and Add unsubscribes itself first
 * so it registers the items once per subscription. Every item goes through Reg, which clones the
 * prefab, applies a per-item tweak to its shared data and hands the result to the item manager.
 */
using JujutsuValheim.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// Sukuna's finger and gear, each cloned from a vanilla item and tuned.
    /// </summary>
    public static class FingerItem
    {
        public const string Finger = "JJK_SukunaFinger", Blade = "JJK_SukunaBlade",
                            Robe = "JJK_SukunaRobe", Legs = "JJK_SukunaLegs";

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        private static void Add()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Add;   // safety if OnVanillaPrefabsAvailable re-fires between runs
            // The finger stacks to 20, the same number as FingerWorld.Total, so a full set fits in
            // one slot.
            var finger = Reg(Finger, "BoneFragments", L.T("宿儺手指"), L.T("兩面宿儺的手指，二十根之一。帶在身上：傷害 +2%、移動速度 +1%、咒力上限 +5% 每根。可以交給虎杖保管，或餵給他。"),
                it => { it.m_maxStackSize = 20; it.m_weight = 0.2f; it.m_maxQuality = 1; });
            // Reg returns null when cloning fails, so the finger visual is only applied to a
            // finger that was actually created.
            if (finger != null)
                FingerVisual.Apply(finger.ItemPrefab, finger.ItemDrop.m_itemData.m_shared);

            // Max quality 1 leaves the weapon with no upgrade levels, and turning durability off
            // means it never wears down.
            Reg(Blade, "SwordSilver", L.T("退魔之劍"), L.T("魔虛羅的退魔之劍。身上帶著宿儺手指時：右鍵「解」（遠距離斬擊）、中鍵「捌」（貼身斬，消耗咒力）。與宿儺的白色和服、寬褲同時穿戴：咒力回復 ×2、咒力上限 +50%、命中帶黑白斬痕。"), it =>
                {
                    it.m_maxQuality = 1; it.m_damages.m_slash = 175f; it.m_damages.m_pierce = 0f;
                    it.m_damages.m_frost = 0f; it.m_damages.m_spirit = 35f; it.m_damagesPerLevel = default; // no per-star scaling
                    it.m_attackForce = 40f; it.m_backstabBonus = 4f; it.m_useDurability = false;
                });

            // Both armour pieces get a flat 70 armour with no per-level gain, which is consistent
            // with their single quality level.
            Reg(Robe, "ArmorLeatherChest", L.T("宿儺的白色和服"), L.T("兩面宿儺的白色和服。護甲高、不易損壞。"),
                it => { it.m_maxQuality = 1; it.m_armor = 70f; it.m_armorPerLevel = 0f; it.m_useDurability = false; });
            Reg(Legs, "ArmorLeatherLegs", L.T("宿儺的白色寬褲"), L.T("兩面宿儺的白色寬褲。護甲高、不易損壞。"),
                it => { it.m_maxQuality = 1; it.m_armor = 70f; it.m_armorPerLevel = 0f; it.m_useDurability = false; });
        }

        /// <summary>
        /// Clones the prefab, lets tweak edit its shared data, then registers it. Any exception is
        /// logged as a warning and null is returned, so one failed item does not stop the others
        /// from registering.
        /// </summary>
        private static CustomItem Reg(string name, string clone, string display, string desc, System.Action<ItemDrop.ItemData.SharedData> tweak)
        {
            try
            {
                var item = new CustomItem(name, clone, new ItemConfig
                {
                    Name = display, Description = desc,
                    Enabled = false
                });
                // The tweak runs before AddItem, so the item is already tuned when it is
                // registered.
                tweak(item.ItemDrop.m_itemData.m_shared);
                ItemManager.Instance.AddItem(item);
                Log.Info($"Item registered: {name} (clone of {clone})");
                return item;
            }
            catch (System.Exception e) { Log.Warn($"Item {name} failed: {e.Message}"); return null; }
        }
    }
}
