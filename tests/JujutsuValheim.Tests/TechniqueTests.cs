/*
 * Drives Gojo's techniques through typed input ("hold Mouse0", "press Alpha1", waits) and compares
 * the results with config values, so the tests follow whatever the settings hold. Arena isolates
 * each test: it stashes the inventory, moves the player, clears private cooldown state by
 * reflection, equips chosen gear through hotbar keys and refills cursed energy, and its Dispose
 * undoes all of that. Expected on-screen texts are built with L.T and L.F, so they match the
 * active language. Config swaps one setting for the length of a body and restores it even when an
 * assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JujutsuValheim.Combat;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Gojo;
using JujutsuValheim.Techniques;
using UnityEngine;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>Gojo's techniques from the mouse buttons (J19-J25) and the rules they rest on.</summary>
    public class TechniqueTests
    {
        static Player P => TestGame.Player;
        /// <summary>
        /// Looked up anew on each access, so it always reads the current player's energy.
        /// </summary>
        static CursedEnergy.CursedEnergy CE => CursedEnergy.CursedEnergy.For(P);

        /// <summary>The player on open ground with only the Gojo gear that the hotbar keys equipped (jjk_gear puts
        /// blindfold, coat, pants, mantle and staff in slots 1-5), fresh cooldowns and full CE; creatures it spawns
        /// stand still. Dispose puts back the player's own items, place and health and removes the creatures.</summary>
        sealed class Arena : IDisposable
        {
            /// <summary>
            /// Each item is kept with whether it was equipped, so Dispose can restore both.
            /// </summary>
            readonly List<(ItemDrop.ItemData item, bool on)> _items;
            readonly Vector3 _pos;
            /// <summary>
            /// Every creature Spawn adds ends up here, and Dispose destroys them.
            /// </summary>
            public readonly List<Character> Mobs = new List<Character>();

            /// <summary>
            /// The position is recorded before the teleport, and equipped items are taken off
            /// before RemoveAll empties the inventory.
            /// </summary>
            public Arena(params string[] hotbarKeys)
            {
                _pos = P.transform.position;
                var inv = P.GetInventory();
                // ToList takes a snapshot now, because RemoveAll below would otherwise leave
                // nothing to restore.
                _items = inv.GetAllItems().Select(i => (i, i.m_equipped)).ToList();
                foreach (var i in inv.GetEquippedItems()) P.UnequipItem(i);
                inv.RemoveAll();
                P.TeleportTo(new Vector3(300f, 40f, 300f), Quaternion.identity, false);
                // Facing +z with yaw 0 makes "forward" predictable, which lets tests place targets
                // and measure pushes along z.
                P.SetLookDir(Vector3.forward);
                typeof(Player).GetField("m_lookYaw", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(P, 0f);
                // Moves BlackFlash's private _last to -999, far in the past.
                typeof(BlackFlash).GetField("_last", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -999f);
                // Emptying the caster's ready-at times makes every technique available at once.
                Cooldowns().Clear();
                DomainBuff.Until = 0f;
                // jjk_gear fills slots 1-5, and each key pressed afterwards equips the item in
                // that slot.
                TestGame.Type("jjk_gear");
                foreach (string key in hotbarKeys) TestGame.Type("press " + key);
                P.SetHealth(P.GetMaxHealth());
                // Refills energy to the maximum, then lets half a second pass before the test
                // starts.
                TestGame.Type("jjk_ce " + CE.Max, "wait 0.5");
            }

            /// <summary>
            /// The new creatures are found by comparing all characters before and after the spawn
            /// command.
            /// </summary>
            public List<Character> Spawn(string prefab, int n)
            {
                var before = new HashSet<Character>(Character.GetAllCharacters());
                TestGame.Type($"spawn {prefab} {n}");
                var added = Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList();
                // With AI off they stay where they were spawned, so any later movement comes from
                // the techniques.
                foreach (var c in added) c.GetComponent<MonsterAI>().enabled = false;
                Mobs.AddRange(added);
                return added;
            }

            public void Dispose()
            {
                // Unity's bool check skips creatures the game has already removed.
                foreach (var c in Mobs) if (c) ZNetScene.instance.Destroy(c.gameObject);
                var inv = P.GetInventory();
                foreach (var i in inv.GetEquippedItems()) P.UnequipItem(i);
                inv.RemoveAll();
                // Every item is put back before any is equipped again.
                foreach (var (item, _) in _items) inv.AddItem(item);
                foreach (var (item, on) in _items) if (on) P.EquipItem(item);
                P.TeleportTo(_pos, Quaternion.identity, false);
                DomainBuff.Until = 0f;
                // Clears the death-save cooldown that the Infinity mantle can set.
                P.m_customData.Remove("jjk_death_cd_until");
                P.SetHealth(P.GetMaxHealth());
                TestGame.Type("wait 0.5");
            }
        }

        /// <summary>
        /// Returns the live private dictionary of the player's TechniqueCaster, so Clear affects
        /// the caster itself.
        /// </summary>
        static Dictionary<string, float> Cooldowns() => (Dictionary<string, float>)typeof(TechniqueCaster)
            .GetField("_readyAt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(P.GetComponent<TechniqueCaster>());

        static int Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        /// <summary>
        /// Horizontal distance only, so lifting or dropping a target does not count.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

        /// <summary>The numbers of the charge bar's value line: seconds, limit, multiplier.</summary>
        static float[] ChargeBar(string output) => Regex.Matches(output.Split('\n').Last(l => l.Contains("×")), @"\d+\.\d+")
            .Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>Runs the body with the setting changed, then puts it back.</summary>
        static void Config<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action body)
        {
            // Runs in try/finally so the old value comes back even if the body throws; in nested
            // calls the inner setting is restored first.
            T old = entry.Value;
            entry.Value = value;
            try { body(); } finally { entry.Value = old; }
        }

        // --- J19-J25

        [Fact]
        public void HotbarKeysEquipTheGearAndHeldLeftButtonFiresBlueThatPullsAndKillsCreatures()
        {
            // Alpha1 and Alpha5 equip the blindfold and the staff.
            using var arena = new Arena("Alpha1", "Alpha5");
            Assert.Equal(new[] { "JJK_SixEyesBlindfold", "JJK_Limitless" },
                P.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab.name).ToArray());
            var mobs = arena.Spawn("Skeleton", 3);
            float ce = CE.Current;

            // A 1.6 s hold, longer than the 1 s hold that the minimum-charge test rejects.
            string charging = TestGame.Type("hold Mouse0", "wait 1.6", "screen");
            Assert.Contains("[screen] " + L.T("術式順轉「蒼」"), charging);
            TestGame.Type("release Mouse0", "wait 0.3");
            // The upper bound leaves 2 energy of slack for regeneration during the waits.
            Assert.InRange(CE.Current, ce - JJKConfig.BlueCost.Value, ce - JJKConfig.BlueCost.Value + 2f);

            var field = UnityEngine.Object.FindObjectsOfType<BlueField>().Single();
            // Distances are taken before the wait so the pull can be measured.
            var near = mobs.Select(m => Flat(m.transform.position, field.transform.position)).ToArray();
            TestGame.Type("wait 1");
            for (int i = 0; i < mobs.Count; i++)
            {
                Assert.True(mobs[i].GetHealth() < 40f);
                // Each skeleton must end at least 0.2 m closer to the well.
                Assert.True(Flat(mobs[i].transform.position, field.transform.position) < near[i] - 0.2f);
            }
            TestGame.Type("wait 3");
            // Destroyed objects compare as false in Unity.
            Assert.All(mobs, m => Assert.False(m));   // the burst killed them and the game removed them
        }

        [Fact]
        public void RightButtonChargesRedWhoseOrbFliesAndExplodesDamagingAndPushing()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            var draugr = arena.Spawn("Draugr", 1).Single();
            float z = draugr.transform.position.z, ce = CE.Current;

            string charging = TestGame.Type("hold Mouse1", "wait 0.5", "screen");
            Assert.Contains("[screen] " + L.T("術式反轉「赫」"), charging);
            // The same charge glow shows while Red is charging.
            Assert.Equal(1, Named("JJK_BlueCharge"));                       // the charge glow on the caster
            int orbs = Named("JJK_Orb");
            TestGame.Type("release Mouse1");
            Assert.Equal(orbs + 1, Named("JJK_Orb"));                       // the red orb in flight
            TestGame.Type("wait 0.5");
            Assert.Equal(0, Named("JJK_BlueCharge"));                       // and no glow left behind

            // Expects the multiplier for a 0.52 s charge, close to the half second held; the ±2
            // covers the rest.
            float mult = BlueCharge.Multiplier(0.52f);
            Assert.InRange(draugr.GetHealth(), 100f - JJKConfig.RedDamage.Value * mult - 2f, 100f - JJKConfig.RedDamage.Value * mult + 2f);
            // Facing +z, the blast should push the draugr at least 0.3 m further along z.
            Assert.True(draugr.transform.position.z > z + 0.3f);
            Assert.InRange(CE.Current, ce - JJKConfig.RedCost.Value, ce - JJKConfig.RedCost.Value + 3f);
        }

        [Fact]
        public void RedThroughOwnBlueFusesIntoPurpleThatBlastsAndLeavesACrater()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            var morgen = arena.Spawn("Morgen", 1).Single();
            // Moved 12 m further along the facing line.
            morgen.transform.position += new Vector3(0f, 0f, 12f);           // beyond where the blue well opens

            TestGame.Type("hold Mouse0", "wait 1.6", "release Mouse0", "wait 1.2");
            var field = UnityEngine.Object.FindObjectsOfType<BlueField>().Single();
            // Expects the average of the well's multiplier and 1; a well at 2.0 gives 1.5.
            float mult = (field.Multiplier + 1f) * 0.5f;
            string output = TestGame.Type("press Mouse1", "wait 0.3");
            // The well is destroyed when Red passes through it.
            Assert.False(field);                                              // the well was consumed
            Assert.Equal(1, Named("JJK_PurpleLogic"));
            output += TestGame.Type("wait 4");
            // The bound is 2500 health minus the scaled Purple damage, with 1 of slack.
            Assert.True(morgen.GetHealth() <= 2500f - JJKConfig.PurpleDamage.Value * mult + 1f);   // struck in its path
            Assert.Contains("PurpleBlast hit=", output);
            Assert.Contains("TerrainBlast ops=", output);                    // the crater's digs
        }

        [Fact]
        public void MiddleButtonOpensTheDomainThatLiftsAndHurtsCreaturesAndLeavesTheAfterglow()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            var mobs = arena.Spawn("Skeleton", 2);
            // A 3 s domain keeps the test short.
            Config(JJKConfig.DomainDuration, 3f, () =>
            {
                string open = TestGame.Type("press Mouse2");
                var fov = new List<float>();                                 // the domain's camera offset, once per frame
                // 75 frames of 0.02 s, 1.5 s in all, with the field of view sampled each frame.
                for (int i = 0; i < 75; i++) { open += TestGame.Type("wait 0.02"); fov.Add(Camera.main.fieldOfView); }
                Assert.All(fov, f => Assert.InRange(f, 21f, 119f));
                // At least one frame must differ from the resting 60 degrees.
                Assert.Contains(fov, f => f != 60f);
                open += TestGame.Type("screen");
                // The screen dump shows line breaks as " | ", so the expected title is flattened
                // the same way.
                Assert.Contains(L.T("<size=54><color=#9fe8ff>領域展開</color></size>\n<size=120>無量空処</size>").Replace("\n", " | "), open);
                Assert.Contains(L.F("咒力回滿，威力 ×{0:0.#}（{1:0} 秒）", CombatConfig.AfterglowMultiplier.Value, CombatConfig.AfterglowSeconds.Value), open);
                Assert.Equal(CE.Max, CE.Current, 1);
                Assert.True(DomainBuff.Active);
                // The ground is at 40, so y above 41 means the creature was lifted.
                Assert.All(mobs, m => Assert.True(m.transform.position.y > 41f && m.GetHealth() < 40f));
                // 1.5 s plus 2 s passes the 3 s duration, so the domain has ended and the camera
                // is back at 60.
                TestGame.Type("wait 2");
                Assert.False(VoidRunner.Running);
                Assert.Equal(60f, Camera.main.fieldOfView);
            });
        }

        [Fact]
        public void InfinityMantleCancelsHitsAtItsChance()
        {
            // Only the mantle, in slot 4.
            using var arena = new Arena("Alpha4");
            var skeleton = arena.Spawn("Skeleton", 1).Single();
            skeleton.GetComponent<MonsterAI>().enabled = true;                // it walks up and swings
            // A base chance of 1 cancels every swing, so health stays full.
            Config(JJKConfig.AvoidBase, 1f, () =>
            {
                string output = TestGame.Type("wait 2", "screen");
                Assert.Contains(L.T("無下限：攻擊停在眼前"), output);
                Assert.Equal(P.GetMaxHealth(), P.GetHealth());
            });
        }

        [Fact]
        public void BlindfoldGivesThePlayerGojosLookAndTheStaffIsHidden()
        {
            // Blindfold, coat, mantle and staff.
            using var arena = new Arena("Alpha1", "Alpha2", "Alpha4", "Alpha5");
            var vis = P.GetComponent<VisEquipment>();
            T Field<T>(string name) => (T)typeof(VisEquipment).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vis);
            Transform Band() => P.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "JJK_Blindfold");

            Assert.True(Band());
            // The blindfold swaps in Hair21 with a near-white colour, and taking it off restores
            // Hair5.
            Assert.Equal("Hair21", Field<GameObject>("m_hairItemInstance").name);
            Assert.Equal(new Vector3(0.97f, 0.98f, 1f), Field<Vector3>("m_hairColor"));
            // Zero item hashes mean no model is drawn in those slots.
            Assert.Equal(0, Field<int>("m_helmetItem"));                     // coat, mantle and blindfold leave no gear model
            Assert.Equal(0, Field<int>("m_chestItem"));
            Assert.Equal(0, Field<int>("m_shoulderItem"));
            // Every renderer of the staff model is switched off.
            Assert.All(Field<GameObject>("m_rightItemInstance").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

            TestGame.Type("press Alpha1");                                    // blindfold off: the player's own look again
            Assert.False(Band());
            Assert.Equal("Hair5", Field<GameObject>("m_hairItemInstance").name);
        }

        [Fact]
        public void MeleeHitsSpendEnergyForACursedStrikeAndCanBlackFlash()
        {
            // No hotbar keys, so the player attacks unarmed.
            using var arena = new Arena();
            var draugr = arena.Spawn("Draugr", 1).Single();
            // Placed 1.8 m in front, within reach of an unarmed swing.
            draugr.transform.position = P.transform.position + P.transform.forward * 1.8f;
            // An unarmed hit does 6; with a strike bonus of 0.5, for example, a strike does 9,
            // leaving the draugr at 91 of 100.
            float unarmed = 6f, strike = 1f + CombatConfig.StrikeBonus.Value;
            // A base chance of 0 with no gear keeps the first hit from being a Black Flash.
            Config(CombatConfig.BfBase, 0f, () =>
            {
                float ce = CE.Current;
                TestGame.Type("press Mouse0");
                Assert.Equal(100f - unarmed * strike, draugr.GetHealth(), 2);
                Assert.InRange(CE.Current, ce - CombatConfig.StrikeCost.Value, ce - CombatConfig.StrikeCost.Value + 0.5f);
            });
            // A base chance of 1 makes the next hit a certain Black Flash, which multiplies the
            // strike damage again.
            Config(CombatConfig.BfBase, 1f, () =>
            {
                float hp = draugr.GetHealth();
                string output = TestGame.Type("wait 1", "press Mouse0", "screen");
                Assert.Equal(hp - unarmed * strike * CombatConfig.BfMultiplier.Value, draugr.GetHealth(), 2);
                Assert.Contains("[screen] " + L.T("黑 閃"), output);
            });
        }

        // --- the rules they rest on

        [Fact]
        public void ChargeMultiplierGrowsWithHeldTimeBlueNeedsItsMinimumAndAFullChargeIsMaximumOutput()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            float ce = CE.Current;
            // A 1 s hold is under the minimum, so nothing is fired and no energy is spent.
            string early = TestGame.Type("hold Mouse0", "wait 1", "release Mouse0", "screen");
            Assert.Contains(L.F("蒼需要蓄力至少 {0:0.#} 秒", JJKConfig.BlueMinChargeSeconds.Value), early);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<BlueProjectile>());
            Assert.True(CE.Current >= ce - 0.01f);

            string held = TestGame.Type("wait 0.5", "hold Mouse0", "wait 4", "screen");
            var bar = ChargeBar(held);
            // The multiplier grows linearly with the charge; with a maximum of 3 and 2 of 4 s
            // held, it reads 2.0.
            Assert.Equal(1f + (JJKConfig.BlueChargeMaxMultiplier.Value - 1f) * bar[0] / bar[1], bar[2], 1);

            string red = TestGame.Type("release Mouse0", "wait 0.5", "press Mouse1", "wait 0.1");
            Assert.Contains("Cast red by", red);                              // Red fires from a tap

            // Clears cooldowns and refills energy so that a full-charge Red can be cast.
            Cooldowns().Clear();
            TestGame.Type("jjk_ce " + CE.Max, "wait 0.5");
            string full = TestGame.Type("hold Mouse1", "wait 3.2", "screen", "release Mouse1");
            Assert.Contains(L.T("  ·  最大出力"), full);
            Assert.Contains("Cast red_max by", full);
            // A full charge costs twice Red's cost, with 2 energy of slack.
            Assert.InRange(CE.Current, CE.Max - 2f * JJKConfig.RedCost.Value, CE.Max - 2f * JJKConfig.RedCost.Value + 2f);
        }

        [Fact]
        public void RedFusesOnlyWithTheCastersOwnBlue()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            var skeleton = arena.Spawn("Skeleton", 1).Single();
            skeleton.transform.position += new Vector3(50f, 0f, 0f);            // out of the way
            var aim = BlueTechnique.AimPoint(P, JJKConfig.MinRange.Value);
            // This well belongs to the skeleton, so Red must pass through it without fusing.
            BlueField.Spawn(skeleton, aim, false);                             // somebody else's well where Red goes
            string output = TestGame.Type("press Mouse1", "wait 0.6");
            Assert.Equal(0, Named("JJK_PurpleLogic"));
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<BlueField>());

            Cooldowns().Clear();
            // The player's own well, 3 m off the line of flight, still fuses.
            BlueField.Spawn(P, aim + Vector3.right * 3f, false);               // one's own, 3 m off the path
            TestGame.Type("press Mouse1", "wait 0.3");
            Assert.Equal(1, Named("JJK_PurpleLogic"));
            // Gives the Purple time to finish before Dispose runs.
            TestGame.Type("wait 3");
        }

        [Fact]
        public void LethalSaveWorksOncePerCooldown()
        {
            // The real local player is kept so finally can hand control back.
            var local = P;
            var prefab = ZNetScene.instance.GetPrefab("Player");
            var tombs = new HashSet<TombStone>(UnityEngine.Object.FindObjectsOfType<TombStone>());
            var other = UnityEngine.Object.Instantiate(prefab, new Vector3(-300f, 40f, -300f), Quaternion.identity).GetComponent<Player>();
            try
            {
                // Makes the new player the local one, so checks aimed at the local player act on
                // it.
                other.SetLocalPlayer();
                other.GetInventory().AddItem("JJK_InfinityMantle", 1, 1, 0, 0L, "");
                other.EquipItem(other.GetInventory().GetAllItems()[0]);
                // The patch's private chance and both config bounds are zeroed, so no hit is
                // cancelled and only the lethal save can act.
                SetAvoidChance(0f);
                Config(JJKConfig.AvoidBase, 0f, () => Config(JJKConfig.AvoidMax, 0f, () =>
                {
                    // Damage of current health plus 5 would kill; the save leaves the player at 1.
                    Hit(other, other.GetHealth() + 5f);
                    Assert.Equal(1f, other.GetHealth(), 2);
                    Assert.Contains(L.T("無下限：擋下致命傷"), TestGame.Type("wait 0.2", "screen"));
                    Assert.True(other.m_customData.ContainsKey("jjk_death_cd_until"));
                    // With the cooldown key set, a second lethal hit is not saved.
                    Hit(other, 5f);
                    Assert.True(other.IsDead());
                }));
            }
            finally
            {
                local.SetLocalPlayer();
                // Only tombstones created during the test are removed.
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TombStone>()) if (!tombs.Contains(t)) UnityEngine.Object.Destroy(t.gameObject);
                UnityEngine.Object.Destroy(other.gameObject);
                TestGame.Type("wait 0.1");
            }
        }

        [Fact]
        public void BlackFlashChanceCountsGearChainAndAfterglowAndTheChainIsCappedAndExpires()
        {
            using var arena = new Arena("Alpha1", "Alpha5");
            // Two gear pieces are equipped, the blindfold and the staff.
            float basic = CombatConfig.BfBase.Value + 2 * CombatConfig.BfPerGear.Value;
            Assert.Equal(basic, BlackFlash.Chance(P), 4);
            DomainBuff.Until = Time.time + 10f;
            // The afterglow adds 0.1 to the chance.
            Assert.Equal(basic + 0.1f, BlackFlash.Chance(P), 4);
            DomainBuff.Until = 0f;

            Config(CombatConfig.BfMaxStacks, 2, () => Config(CombatConfig.BfWindow, 1f, () =>
            {
                TestGame.Type("wait 1.1");                                     // any earlier chain has run out
                // Three registrations under a cap of 2 leave 2 stacks.
                BlackFlash.Register(); BlackFlash.Register(); BlackFlash.Register();
                Assert.Equal(2, BlackFlash.Stacks);
                Assert.Equal(basic + 2 * CombatConfig.BfStackBonus.Value, BlackFlash.Chance(P), 4);
                // After the 1 s window the chain is gone, and the next registration starts again
                // at 1.
                TestGame.Type("wait 1.1");
                Assert.Equal(0, BlackFlash.Stacks);
                BlackFlash.Register();
                Assert.Equal(1, BlackFlash.Stacks);
            }));
        }

        /// <summary>
        /// A blunt hit with no attacker set.
        /// </summary>
        static void Hit(Character target, float damage)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            target.Damage(hit);
        }

        /// <summary>
        /// Writes the static _chance of InfinityPatch by reflection.
        /// </summary>
        static void SetAvoidChance(float chance) => typeof(BlackFlash).Assembly.GetType("JujutsuValheim.Gojo.InfinityPatch")
            .GetField("_chance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, chance);
    }
}
