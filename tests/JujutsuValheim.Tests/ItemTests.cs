/*
 * These tests check the JJK items: their registration and workbench recipes in ObjectDB, the
 * workbench rule that lets the items be upgraded but never crafted, the health and stamina bonus
 * per armour piece read from JJKConfig, and the hidden Limitless model in the hand. Tests that
 * give items run inside CommandTests.KeepInventory, and any setting a test changes is put back in
 * a finally block.
 */
using System.Linq;
using HarmonyLib;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Items;
using UnityEngine;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>The JJK items (J26): registration, the workbench rule, the armour bonus and the hidden staff.</summary>
    public class ItemTests
    {
        public ItemTests() => TestGame.Type(); // the game is booted before a test reads its settings

        /// <summary>
        /// The order matters: the first four are armour pieces, the fifth is Limitless, and the
        /// arrays of names and materials below use the same index.
        /// </summary>
        static readonly string[] Gear = { JJKItems.Blindfold, JJKItems.Coat, JJKItems.Pants, JJKItems.Mantle, JJKItems.Limitless };

        static Inventory Inv => TestGame.Player.GetInventory();
        /// <summary>
        /// First inventory item with that prefab name; throws if there is none.
        /// </summary>
        static ItemDrop.ItemData Item(string prefab) => Inv.GetAllItems().First(i => i.m_dropPrefab.name == prefab);

        [Fact]
        public void GearShowsTheRegisteredItemsWhoseWorkbenchRecipesNeedTheSealToken()
        {
            CommandTests.KeepInventory(() =>
            {
                // Tab opens and then closes the inventory around the screen dump, which shows the
                // five items in positions 1,1 to 5,1.
                string o = TestGame.Type("jjk_gear", "press Tab", "screen", "press Tab");
                string[] names = { L.T("六眼眼罩"), L.T("五條・高領咒術服"), L.T("五條・咒術護腿"), L.T("無下限・防護披肩"), L.T("無下限術式") };
                for (int i = 0; i < 5; i++) Assert.Contains($"[screen] {i + 1},1: {names[i]}", o);
                Assert.False(InventoryGui.IsVisible());
            });
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(JJKItems.SealToken));
            string[] mats = { "LeatherScraps", "LeatherScraps", "LeatherScraps", "DeerHide", "Wood" };
            for (int i = 0; i < 5; i++)
            {
                var item = ObjectDB.instance.GetItemPrefab(Gear[i]).GetComponent<ItemDrop>();
                // Each gear item reaches at most quality 4, and only the four armour pieces carry
                // the bonus line at the end of their description.
                Assert.Equal(4, item.m_itemData.m_shared.m_maxQuality);
                Assert.Equal(i < 4, item.m_itemData.m_shared.m_description.EndsWith(L.T("\n防具加成：生命上限 +25、氣力上限 +20（可於設定調整）。")));
                // Each item has exactly one recipe, at the workbench: one seal token with no
                // per-level cost, plus 2 of its material with 10 more per level.
                var recipe = Assert.Single(ObjectDB.instance.m_recipes, r => r.m_item == item);
                Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
                Assert.Equal(new[] { (JJKItems.SealToken, 1, 0), (mats[i], 2, 10) },
                    recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
            }
            var pants = ObjectDB.instance.GetItemPrefab(JJKItems.Pants).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Contains(pants.m_equipStatusEffect, ObjectDB.instance.m_StatusEffects);
            // The pants' equip effect must be registered in ObjectDB and raises jumping by 0.25.
            Assert.Equal(0.25f, ((SE_Stats)pants.m_equipStatusEffect).m_jumpModifier.y);
        }

        [Fact]
        public void AtTheWorkbenchAJjkItemIsNeverCraftedButAnOwnedOneIsUpgraded()
        {
            // A temporary Torch recipe, one Wood each, checks that ordinary crafting still works;
            // it is removed in the finally.
            var torch = ScriptableObject.CreateInstance<Recipe>();
            torch.m_item = ObjectDB.instance.GetItemPrefab("Torch").GetComponent<ItemDrop>();
            torch.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 1 } };
            ObjectDB.instance.m_recipes.Add(torch);
            GameObject bench = null;
            CommandTests.KeepInventory(() =>
            {
                try
                {
                    var p = TestGame.Player;
                    TestGame.Type("spawn piece_workbench", "jjk_gear", "jjk_mats");
                    bench = Object.FindObjectsOfType<CraftingStation>().Last().gameObject;
                    // The bench is moved one unit in front of the player so pressing E reaches it.
                    bench.transform.position = p.transform.position + p.transform.forward;
                    // With the token added, every requirement for the blindfold is met.
                    Inv.AddItem(JJKItems.SealToken, 1, 1, 0, 0L, "");
                    TestGame.Type("press E");
                    Assert.True(InventoryGui.IsVisible());

                    // Crafting tab: everything it needs is there, yet the button stays off and the note shows.
                    string blindfold = L.T("六眼眼罩");
                    string o = TestGame.Type("click " + blindfold, "screen", "click Craft item");
                    Assert.Contains(L.T("咒術裝備無法在工作台製作，只能從 Boss 取得；放入已有的裝備即可升級（最高 4 級）。"), o);
                    Assert.Contains("[click] no button: Craft item", o);
                    // Calling DoCrafting by reflection skips the button, yet there is still only
                    // the one blindfold and the token is kept.
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(InventoryGui.instance, new object[] { p });
                    Assert.Single(Inv.GetAllItems(), i => i.m_dropPrefab.name == JJKItems.Blindfold);
                    Assert.Equal(1, Inv.CountItems(ObjectDB.instance.GetItemPrefab(JJKItems.SealToken).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

                    // Upgrading tab: the owned blindfold rises a quality for 10 leather scraps, the token stays.
                    o = TestGame.Type("click Upgrading", "click " + blindfold, "screen", "click Upgrade item");
                    Assert.DoesNotContain(L.T("咒術裝備無法在工作台製作"), o);
                    Assert.Contains("[click] Upgrade item", o);
                    Assert.Equal(2, Item(JJKItems.Blindfold).m_quality);
                    Assert.Equal(0, Inv.CountItems("$item_leatherscraps"));
                    Assert.Equal(1, Inv.CountItems(ObjectDB.instance.GetItemPrefab(JJKItems.SealToken).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));

                    // A recipe that is not a JJK item crafts as usual.
                    o = TestGame.Type("click Crafting", "click $item_torch", "click Craft item");
                    Assert.Contains("[click] Craft item", o);
                    Assert.Equal(1, Inv.CountItems("$item_torch"));
                }
                finally
                {
                    // Escape closes the crafting window before the bench and the temporary recipe
                    // are removed.
                    TestGame.Type("press Escape");
                    if (bench) ZNetScene.instance.Destroy(bench);
                    ObjectDB.instance.m_recipes.Remove(torch);
                }
            });
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void EachJjkArmourPieceWornAddsTheConfiguredHealthAndStamina()
        {
            var p = TestGame.Player;
            // The configured values are saved so the finally can restore them.
            float hp = JJKConfig.HealthPerPiece.Value, st = JJKConfig.StaminaPerPiece.Value;
            CommandTests.KeepInventory(() =>
            {
                try
                {
                    TestGame.Type("jjk_gear", "wait 0.1");
                    float h0 = p.GetMaxHealth(), s0 = p.GetMaxStamina();
                    // Hotbar keys 1 to 5 equip the set; only the four armour pieces count, so the
                    // bonus is four times the configured amount.
                    string o = TestGame.Type("press Alpha1", "press Alpha2", "press Alpha3", "press Alpha4", "press Alpha5", "screen");
                    Assert.Equal(h0 + 4 * hp, p.GetMaxHealth());
                    Assert.Equal(s0 + 4 * st, p.GetMaxStamina());
                    Assert.Contains($"[screen] Stamina max {s0 + 4 * st}", o);

                    // Pressing 2 again takes off the coat, leaving three pieces; the new settings
                    // apply after a frame without re-equipping, giving 3 × 10 = 30 health and 3 ×
                    // 5 = 15 stamina.
                    TestGame.Type("press Alpha2");
                    Assert.Equal(h0 + 3 * hp, p.GetMaxHealth());
                    JJKConfig.HealthPerPiece.Value = 10f;
                    JJKConfig.StaminaPerPiece.Value = 5f;
                    TestGame.Type("wait 0.1");
                    Assert.Equal(h0 + 30f, p.GetMaxHealth());
                    Assert.Equal(s0 + 15f, p.GetMaxStamina());
                }
                finally { JJKConfig.HealthPerPiece.Value = hp; JJKConfig.StaminaPerPiece.Value = st; }
            });
        }

        [Fact]
        public void TheLimitlessModelIsHiddenInTheHandWhileOtherWeaponsShow()
        {
            bool hide = JJKConfig.HideLimitlessModel.Value;
            var hand = TestGame.Player.GetComponentsInChildren<Transform>(true).First(t => t.name == "RightHand_Attach");
            // Expects exactly one mesh renderer under the right-hand attach point, the held
            // item's.
            MeshRenderer Held() => hand.GetComponentsInChildren<MeshRenderer>(true).Single();
            CommandTests.KeepInventory(() =>
            {
                try
                {
                    // With Limitless in hand its renderer is disabled; the fire staff in slot 6
                    // shows as usual.
                    TestGame.Type("jjk_gear", "press Alpha5", "wait 0.1");
                    Assert.False(Held().enabled);
                    Inv.AddItem("StaffFireball", 1, 1, 0, 0L, "");
                    TestGame.Type("press Alpha6", "wait 0.1");
                    Assert.True(Held().enabled);

                    // With the setting off, equipping Limitless again leaves its model visible.
                    JJKConfig.HideLimitlessModel.Value = false;
                    TestGame.Type("press Alpha5", "wait 0.1");
                    Assert.True(Held().enabled);
                }
                finally { JJKConfig.HideLimitlessModel.Value = hide; }
            });
        }
    }
}
