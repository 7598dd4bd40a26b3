/*
 * Drives the mod's jjk_ console commands through TestGame.Type, the way a user enters them, and
 * checks both the printed lines and the state they change: cursed energy, the cheat flag, the
 * inventory, the prefab tables, the NPC's look and the config file. All tests share one running
 * game, so each one puts back what it alters in a finally block, and KeepInventory runs a body on
 * an emptied inventory and then restores it. Several tests also let game time pass with the wait
 * command, either to get past a cooldown or to let spawned objects appear or disappear.
 */
using System;
using System.IO;
using System.Linq;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using JujutsuValheim.Techniques;
using UnityEngine;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>The console commands J05-J16, typed as a user types them.</summary>
    public class CommandTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this runs before each one.
        /// </summary>
        public CommandTests() => TestGame.Type(); // the game is booted before a test reads its settings

        /// <summary>
        /// The property is evaluated on every access, so it always reads the energy of the current
        /// TestGame.Player.
        /// </summary>
        static CursedEnergy.CursedEnergy CE => CursedEnergy.CursedEnergy.For(TestGame.Player);

        /// <summary>Runs the body on an empty inventory, then puts the inventory back as it was.</summary>
        internal static void KeepInventory(Action body)
        {
            var p = TestGame.Player;
            var inv = p.GetInventory();
            // The snapshot is keyed by the item objects themselves, so the restore writes the old
            // stack and quality back into those same objects rather than into copies.
            var before = inv.GetAllItems().ToDictionary(i => i, i => (i.m_stack, i.m_quality));
            var equipped = inv.GetEquippedItems().ToList();
            // Each item is unequipped first and then removed, so the body starts with an empty
            // inventory and nothing equipped.
            foreach (var it in before.Keys) { p.UnequipItem(it); inv.RemoveItem(it); }
            try { body(); }
            finally
            {
                // ToList takes a copy because the loop removes items from the inventory it walks.
                // Items present before are kept, and only items the body added are dropped.
                foreach (var it in inv.GetAllItems().ToList())
                {
                    if (before.ContainsKey(it)) continue;
                    p.UnequipItem(it);
                    inv.RemoveItem(it);
                }
                foreach (var kv in before)
                {
                    (kv.Key.m_stack, kv.Key.m_quality) = kv.Value;
                    if (!inv.GetAllItems().Contains(kv.Key)) inv.AddItem(kv.Key);
                }
                // Anything equipped now but not before is unequipped, then the original set is
                // equipped again.
                foreach (var it in inv.GetEquippedItems().ToList()) if (!equipped.Contains(it)) p.UnequipItem(it);
                foreach (var it in equipped) p.EquipItem(it);
                TestGame.Type("wait 0.1");
            }
        }

        [Fact]
        public void PingPrintsTheVersionAndTheReply()
        {
            string o = TestGame.Type("jjk_ping");
            Assert.Contains("[JJK] Jujutsu Valheim 1.1.0 OK", o);
            Assert.Contains("[JJK] ping from Player", o);
        }

        [Fact]
        public void CeSetsANumberAndOnlyPrintsForAnythingElse()
        {
            try
            {
                // A number sets the current energy. The maximum is printed with no decimals, for
                // example "CE 40/100" when the maximum is 100.
                Assert.Contains("[JJK] CE 40/" + CE.Max.ToString("0"), TestGame.Type("jjk_ce 40"));
                // A word that is not a number is not applied. The command only prints the state,
                // and the value must still be in the forties because the energy may have
                // regenerated a little since it was set to 40.
                string o = TestGame.Type("jjk_ce abc");
                Assert.Matches(@"\[JJK\] CE 4\d(\.\d)?/\d+  combat=(True|False)", o);
                Assert.InRange(CE.Current, 40f, 45f);
                Assert.Matches(@"\[JJK\] CE 4\d(\.\d)?/", TestGame.Type("jjk_ce"));
            }
            finally { CE.SetCurrent(CE.Max); }
        }

        [Fact]
        public void CastSpendsEnergyThenToastsTheCooldownThenTooLittleEnergy()
        {
            bool cheat = JJKCheat.Infinite;
            try
            {
                // Infinite is switched off so that costs and cooldowns apply. The saved value is
                // written back in finally.
                JJKCheat.Infinite = false;
                // The wait runs past the cooldown, so no earlier cast in the shared game leaves
                // the technique cooling down.
                TestGame.Type("wait " + (JJKConfig.TestTechniqueCooldown.Value + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                TestGame.Type("jjk_ce 100");
                float ce = CE.Current;
                // The toast is expected in the output that follows the "screen" entry, as a line
                // prefixed "[screen]".
                string o = TestGame.Type("jjk_cast", "screen");
                // The energy must drop by the cost, with up to 1 of slack for regeneration. With a
                // cost of 20 from 100, it must land between 79.99 and 81.
                Assert.InRange(CE.Current, ce - JJKConfig.TestTechniqueCost.Value - 0.01f, ce - JJKConfig.TestTechniqueCost.Value + 1f);
                Assert.Contains("[screen] " + TestTechnique.Instance.DisplayName, o);

                ce = CE.Current;
                o = TestGame.Type("jjk_cast", "screen");
                // The localized cooldown text is compared without its "{0:0.0}s" placeholder,
                // because the remaining seconds vary from run to run.
                Assert.Contains(L.T("冷卻中 {0:0.0}s").Replace("{0:0.0}s", "").Trim(), o);
                // A cast on cooldown spends nothing, so the energy can only have regenerated.
                Assert.InRange(CE.Current, ce, ce + 1f);

                // The test relies on 5 being below TestTechniqueCost, so this cast must fail for
                // lack of energy and leave the energy where it is.
                TestGame.Type("wait " + (JJKConfig.TestTechniqueCooldown.Value + 0.1f).ToString(System.Globalization.CultureInfo.InvariantCulture), "jjk_ce 5");
                o = TestGame.Type("jjk_cast", "screen");
                Assert.Contains("[screen] " + L.T("咒力不足"), o);
                Assert.InRange(CE.Current, 5f, 6f);
            }
            finally { JJKCheat.Infinite = cheat; CE.SetCurrent(CE.Max); }
        }

        [Fact]
        public void NocdTogglesFreeCastsOnAndOff()
        {
            bool cheat = JJKCheat.Infinite;
            try
            {
                JJKCheat.Infinite = false;
                Assert.Contains("[JJK] test mode (no cooldown, no CE cost): ON", TestGame.Type("jjk_nocd"));
                TestGame.Type("jjk_ce 10");
                // Two casts in a row at 10 energy pass because test mode skips both the cost and
                // the cooldown, so the energy stays at about 10.
                string o = TestGame.Type("jjk_cast", "jjk_cast", "screen");
                Assert.DoesNotContain(L.T("咒力不足"), o);
                Assert.InRange(CE.Current, 10f, 11f);
                Assert.Contains("[JJK] test mode (no cooldown, no CE cost): OFF", TestGame.Type("jjk_nocd"));
                Assert.False(JJKCheat.Infinite);
            }
            finally { JJKCheat.Infinite = cheat; CE.SetCurrent(CE.Max); }
        }

        [Fact]
        public void GearPutsTheFiveGojoItemsInTheInventory()
        {
            KeepInventory(() =>
            {
                Assert.Contains("[JJK] full equipment set added", TestGame.Type("jjk_gear"));
                var added = TestGame.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name);
                // Assert.Equal compares sequences in order, so the five items must also appear in
                // exactly this order in an inventory that started empty.
                Assert.Equal(new[] { "JJK_SixEyesBlindfold", "JJK_GojoCoat", "JJK_GojoPants", "JJK_InfinityMantle", "JJK_Limitless" }, added);
            });
        }

        [Fact]
        public void MatsAddsByStackSizeAndAnUnknownPrefabIsReportedAndSkipped()
        {
            var scene = ZNetScene.instance;
            int resin = "Resin".GetStableHashCode();
            var resinPrefab = scene.m_namedPrefabs[resin];
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared;
            int stoneStack = stone.m_maxStackSize;
            KeepInventory(() =>
            {
                var inv = TestGame.Player.GetInventory();
                string[] names = { "$item_wood", "$item_stone", "$item_leatherscraps", "$item_flint", "$item_resin" };
                try
                {
                    // Resin is taken out of the scene's name table so the command meets one
                    // unknown prefab. Stone's stack size is lowered to 20 so its 30 pieces must be
                    // split into stacks of 20 and 10.
                    scene.m_namedPrefabs.Remove(resin);
                    stone.m_maxStackSize = 20;
                    string o = TestGame.Type("jjk_mats");
                    Assert.Contains("[JJK] item not found: Resin", o);
                    Assert.Contains("[JJK] challenge materials added", o);
                    // The counts follow the order of the names: wood 50, stone 30, leather scraps
                    // 10, flint 10, and resin 0 because it was skipped.
                    Assert.Equal(new[] { 50, 30, 10, 10, 0 }, names.Select(inv.CountItems));
                    Assert.True(inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_stone").All(i => i.m_stack <= 20));
                }
                finally { scene.m_namedPrefabs[resin] = resinPrefab; stone.m_maxStackSize = stoneStack; }
                // Once the table is restored, every name resolves, and resin goes from 0 to 10.
                string all = TestGame.Type("jjk_mats");
                Assert.DoesNotContain("item not found", all);
                Assert.Equal(10, inv.CountItems("$item_resin"));
            });
        }

        [Fact]
        public void KitEquipsArmourAddsWeaponsRaisesSkillsAndReportsMissingNames()
        {
            var db = ObjectDB.instance;
            int niedhogg = "SwordNiedhogg".GetStableHashCode(), frost = "MeadFrostResist".GetStableHashCode();
            var niedhoggPrefab = db.m_itemByHash[niedhogg];
            var frostPrefab = db.m_itemByHash[frost];
            KeepInventory(() =>
            {
                var p = TestGame.Player;
                try
                {
                    // Two items are removed from the item hash table. In the first kit,
                    // SwordNiedhogg is missing, yet nothing is reported and SwordMistwalker is
                    // added. In the second kit, the missing MeadFrostResist is reported.
                    db.m_itemByHash.Remove(niedhogg);
                    db.m_itemByHash.Remove(frost);
                    string o = TestGame.Type("jjk_kit");
                    Assert.Contains("[JJK] added: HelmetFlametal, ArmorFlametalChest, ArmorFlametalLegs, CapeAsh, BeltStrength, SwordMistwalker, KnifeSkollAndHati,", o);
                    Assert.Contains("| skills raised to max: 18", o);
                    Assert.DoesNotContain("not in this game version", o);
                    // Only the five armour pieces end up equipped. The names are sorted so the
                    // order in which they were equipped does not matter.
                    Assert.Equal(new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "BeltStrength", "CapeAsh", "HelmetFlametal" },
                        p.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab.name).OrderBy(s => s));
                    Assert.Single(p.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordMistwalker");
                    // Kit items come at quality 4, which is the maximum quality the HelmetFlametal
                    // prefab allows.
                    Assert.Equal(4, p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "HelmetFlametal").m_quality);

                    // The inventory is cleared between the two kits so that the second kit's items
                    // can be checked alone.
                    foreach (var it in p.GetInventory().GetAllItems().ToList()) { p.UnequipItem(it); p.GetInventory().RemoveItem(it); }
                    o = TestGame.Type("jjk_kit 2");
                    Assert.Contains("[JJK] added: MeadHealthMajor, MeadStaminaLingering, MeadEitrLingering, MeadPoisonResist,", o);
                    Assert.Contains("not in this game version: MeadFrostResist", o);
                    Assert.DoesNotContain("skills raised", o);
                    // The arrows arrive as two full stacks of 100, the maximum stack size for
                    // ArrowCarapace.
                    Assert.Equal(new[] { 100, 100 }, p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "ArrowCarapace").Select(i => i.m_stack));
                }
                finally { db.m_itemByHash[niedhogg] = niedhoggPrefab; db.m_itemByHash[frost] = frostPrefab; }
            });
        }

        [Fact]
        public void FindListsMatchingPrefabsAndWithoutKeywordPrintsTheUsage()
        {
            string o = TestGame.Type("jjk_find Sword");
            // The three sword prefabs are listed in prefab order.
            Assert.Contains("[JJK] 3 matches: SwordSilver, SwordMistwalker, SwordNiedhogg", o);
            Assert.Contains("[JJK] usage: jjk_find <keyword>", TestGame.Type("jjk_find"));
            Assert.Contains("[JJK] 0 matches: ", TestGame.Type("jjk_find zzzz"));
        }

        [Fact]
        public void ProbeLogsOneLinePerPrefabAndCountsTheFoundOnes()
        {
            string o = TestGame.Type("jjk_probe Wood Troll Nope");
            // The components are listed by name in alphabetical order, including Transform.
            Assert.Contains("PROBE Wood: components=[ItemDrop,Rigidbody,Transform,ZNetView]", o);
            Assert.Contains("PROBE Troll: components=[", o);
            Assert.Contains("Character(hp=600, faction=ForestMonsters", o);
            Assert.Contains("PROBE Nope: prefab not found", o);
            Assert.Contains("[JJK] probed 2/3 prefabs", o);
            // With no names, the command probes a default set of 12 prefabs, and all of them are
            // found here.
            Assert.Contains("[JJK] probed 12/12 prefabs", TestGame.Type("jjk_probe"));
        }

        [Fact]
        public void HairAndBandChangeAndReapplyGojosLook()
        {
            TestGame.Type("wait 3.5");   // the temple spawners have placed Gojo and Itadori, who keeps his own look
            // The Gojo components that exist before the spawn are recorded, so the new one can be
            // found by set difference after jjk_gojo.
            var before = UnityEngine.Object.FindObjectsOfType<GojoInteract>();
            var itadori = UnityEngine.Object.FindObjectsOfType<ItadoriInteract>().First();
            TestGame.Type("jjk_gojo", "wait 0.1");
            var gojo = UnityEngine.Object.FindObjectsOfType<GojoInteract>().Except(before).Single().gameObject;
            try
            {
                // ItadoriInteract counts as a GojoInteract, so it is excluded to get the number of
                // Gojo NPCs that the command reports.
                int npcs = UnityEngine.Object.FindObjectsOfType<GojoInteract>().Count(g => !(g is ItadoriInteract));
                Assert.Contains($"[JJK] Gojo hair = Hair5 ({npcs} NPC)", TestGame.Type("jjk_hair 5", "wait 0.1"));
                Assert.Contains(gojo.GetComponentsInChildren<Transform>(), t => t.name == "Hair5");
                string next = TestGame.Type("jjk_hair next", "wait 0.1"), other = TestGame.Type("jjk_hair next", "wait 0.1");
                // Two "next" steps must cover Hair21 and Hair5 in either order. Sorting makes the
                // assert independent of which hair was active.
                Assert.Equal(new[] { "Hair21", "Hair5" }, new[] { next, other }.Select(l => l.Contains("hair = Hair21") ? "Hair21" : l.Contains("hair = Hair5") ? "Hair5" : l).OrderBy(x => x, StringComparer.Ordinal));
                // The hair named in the second reply must exist as a child of the spawned Gojo.
                Assert.Contains(gojo.GetComponentsInChildren<Transform>(), t => other.Contains("hair = " + t.name + " "));
                // An unknown name is still accepted and printed, but it leaves the NPC with no
                // hair child at all.
                Assert.Contains("[JJK] Gojo hair = NoSuchHair", TestGame.Type("jjk_hair NoSuchHair", "wait 0.1"));
                Assert.DoesNotContain(gojo.GetComponentsInChildren<Transform>(), t => t.name.StartsWith("Hair"));

                // Three numbers set only the offset, and the size keeps the values shown.
                Assert.Contains($"[JJK] band offset=(0.10, 0.20, 0.30) size=(0.20, 0.05, 0.21) ({npcs} NPC)", TestGame.Type("jjk_band 0.1 0.2 0.3"));
                Assert.Contains("size=(0.40, 0.50, 0.60)", TestGame.Type("jjk_band 0.1 0.2 0.3 0.4 0.5 0.6"));
                // Two numbers are too few, so neither the offset nor the size changes. Reapplying
                // the look still leaves exactly one blindfold on Gojo and none on Itadori.
                Assert.Contains("band offset=(0.10, 0.20, 0.30) size=(0.40, 0.50, 0.60)", TestGame.Type("jjk_band 9 9", "wait 0.1"));
                Assert.Single(gojo.GetComponentsInChildren<Transform>(), t => t.name == "JJK_Blindfold");
                Assert.DoesNotContain(itadori.GetComponentsInChildren<Transform>(), t => t.name == "JJK_Blindfold");
            }
            finally
            {
                // Hair and band are set back to fixed values; the size matches the one printed
                // before any change.
                TestGame.Type("jjk_hair Hair21", "jjk_band 0.02 0.13 0.08 0.2 0.05 0.21");
                ZNetScene.instance.Destroy(gojo);
                TestGame.Type("wait 0.1");
            }
        }

        [Fact]
        public void GojoModelForcesAndRestoresAndModelPreviewsAFileBesideTheDll()
        {
            try
            {
                Assert.Contains("[JJK] Gojo model forced = final", TestGame.Type("jjk_gojo_model final"));
                Assert.Equal("final", BossModel.GojoForce);
                Assert.Contains("[JJK] Gojo model forced = auto", TestGame.Type("jjk_gojo_model auto"));
                Assert.Null(BossModel.GojoForce);
                // An unrecognized mode is treated as auto.
                Assert.Contains("[JJK] Gojo model forced = auto", TestGame.Type("jjk_gojo_model nonsense"));
            }
            finally { BossModel.GojoForce = null; }

            // The preview model file must sit next to the mod's assembly.
            string dir = Path.GetDirectoryName(typeof(LocalAssets).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(dir, "sukuna_finger.glb")));
            string o = TestGame.Type("jjk_model finger 2");
            // The size argument of 2 appears in the reply as 2m, followed by the triangle count
            // and the scale.
            Assert.Matches(@"\[JJK\] finger: tris=\d+ size=2m scale=", o);
            Assert.Contains("[JJK] previews cleared", TestGame.Type("jjk_model clear"));
            Assert.Contains("[JJK] usage: jjk_model shrine|mahoraga|finger [size] | clear", TestGame.Type("jjk_model statue"));
        }

        [Fact]
        public void MahoWritesTheSettingsToTheConfigFileAndPrintsThem()
        {
            float yaw = SukunaConfig.MahoHeadYaw.Value;
            bool anim = SukunaConfig.MahoOwnAnim.Value;
            try
            {
                Assert.Contains("[JJK] Mahoraga headyaw=12.5 headpitch=", TestGame.Type("jjk_maho headyaw 12.5"));
                // Setting a value saves it to the BepInEx config file, so the file is read back to
                // check that.
                string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "kestrel.jujutsuvalheim.cfg"));
                Assert.Contains("HeadYaw = 12.5", cfg);
                // A value that is not a number, or a setting that is not known, leaves the headyaw
                // at 12.5 and only prints the current settings.
                Assert.Contains("[JJK] Mahoraga headyaw=12.5", TestGame.Type("jjk_maho headyaw abc"));
                Assert.Contains("[JJK] Mahoraga headyaw=12.5", TestGame.Type("jjk_maho spin 3"));
                Assert.Contains("[JJK] Mahoraga animations: model (own)", TestGame.Type("jjk_maho anim 1"));
                Assert.True(SukunaConfig.MahoOwnAnim.Value);
            }
            finally { SukunaConfig.MahoHeadYaw.Value = yaw; SukunaConfig.MahoOwnAnim.Value = anim; }
        }
    }
}
