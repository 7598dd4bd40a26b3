/*
 * Tests the finger hunt, the finger bonuses, Sukuna's blade and Itadori. They drive the game
 * through TestGame.Type commands and direct calls on one shared player and world. Clean runs
 * before and after each test: it closes the dialog, removes JJK_Sukuna items, clears the finger
 * global keys, destroys treasure chests and nearby creatures, and puts the player back at Home.
 * Place and Face move and turn the player and then wait briefly so the game catches up. VfxSpy is
 * a Harmony postfix on JJKVfx.Play that records each effect kind played, so a test can check that
 * an effect was shown.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using JujutsuValheim.VFX;
using UnityEngine;
using Xunit;
using CE = JujutsuValheim.CursedEnergy.CursedEnergy;

namespace JujutsuValheim.Tests
{
    /// <summary>The finger hunt, the finger bonuses, Sukuna's blade, Itadori and his guide (J30-J34).</summary>
    public class FingerTests
    {
        /// <summary>
        /// The spot Clean returns the player to. Place swaps its y for the ground height.
        /// </summary>
        static readonly Vector3 Home = new Vector3(0f, 40f, 8f);
        static readonly Vector3 Away = new Vector3(0f, 40f, -200f);   // far from the temple's NPCs and every finger site
        static Player P => TestGame.Player;

        // --- helpers: put the player somewhere, facing somewhere; leave the game as the other tests expect it

        static void Place(Vector3 pos, Vector3 facing)
        {
            // Puts the player on the solid ground height. The facing is flattened so LookRotation
            // gives an upright, horizontal heading, and the look direction is set to match the
            // body.
            pos.y = ZoneSystem.instance.GetSolidHeight(pos);
            facing.y = 0f;
            P.TeleportTo(pos, Quaternion.LookRotation(facing), true);
            P.SetLookDir(facing);
            TestGame.Type("wait 0.1");
        }

        static void Face(Component target)
        {
            // The height difference is dropped so the player turns only about the vertical axis.
            Vector3 to = target.transform.position - P.transform.position; to.y = 0f;
            P.SetLookDir(to);
            TestGame.Type("wait 0.1");
        }

        /// <summary>
        /// Resets everything these tests change, so a test can start from zero and leave the game
        /// as the energy tests expect it.
        /// </summary>
        static void Clean()
        {
            ItadoriDialog.Close();
            var inv = P.GetInventory();
            foreach (var it in inv.GetAllItems().ToList())
                if (it.m_dropPrefab && it.m_dropPrefab.name.StartsWith("JJK_Sukuna")) { P.UnequipItem(it, false); inv.RemoveItem(it); }
            foreach (var k in ZoneSystem.instance.GetGlobalKeys())
                if (k.StartsWith("jjk_fp_") || k.StartsWith("jjk_st_") || k.StartsWith("jjk_fd_") || k.StartsWith("jjk_diff_")) ZoneSystem.instance.RemoveGlobalKey(k);
            FingerWorld.DebugOverride = -1;
            JJKCheat.Infinite = false;
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            // Destroys treasure chests so each site test finds only the chest it creates.
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>())
                if (c.name.StartsWith("TreasureChest")) ZNetScene.instance.Destroy(c.gameObject);
            // Keeps the player and the Gojo NPCs and removes every other character within 40 m.
            // The list is copied because destroying changes the set.
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c && !(c is Player) && !c.GetComponent<Npc.GojoInteract>() && Vector3.Distance(c.transform.position, P.transform.position) < 40f)
                    ZNetScene.instance.Destroy(c.gameObject);
            Place(Home, Vector3.forward);
            TestGame.Type("wait 0.5");
        }

        static Humanoid Spawn(string prefab, Vector3 offset)
        {
            // Takes the last matching humanoid as the one just spawned. The offset is turned by
            // the player's rotation, so (0, 0, 2) means 2 m straight ahead.
            TestGame.Type("spawn " + prefab);
            var h = Character.GetAllCharacters().OfType<Humanoid>().Last(c => c.name.StartsWith(prefab));
            h.GetComponent<MonsterAI>().enabled = false;     // it stands still and does not fight back
            h.transform.position = P.transform.position + P.transform.rotation * offset;
            return h;
        }

        static int Carried => FingerWorld.Carried(P);

        // --- J30: the finger hunt

        [Fact]
        public void NearASiteTheChestHoldsItsFingersAndTakingThemSendsAWave()
        {
            Clean();
            try
            {
                // After Clean, nothing is collected or carried.
                Assert.Contains("[JJK] collected 0/20 (stored 0, fed 0), carried 0, strength 0.00", TestGame.Type("jjk_finger status"));
                // Index 21 is out of range, and the reply names the valid range.
                Assert.Contains("N = 1~20", TestGame.Type("jjk_finger tp 21"));
                // The "wait 3" gives the site time to build its chest and markers.
                Assert.Contains("[JJK] teleport to finger 1", TestGame.Type("jjk_finger tp 1", "wait 3"));

                // The site's chest with its fingers, their pins, the boss pin, the beacon and the radar's tint.
                var site = FingerWorld.Positions[0];
                // The indices of the fingers that belong to site 0; the chest must hold all of
                // them.
                var ofSite = Enumerable.Range(0, FingerWorld.Total).Where(i => FingerWorld.SiteOf(i) == 0).ToList();
                // Single demands exactly one chest within 6 m of the site on the ground plane.
                var chest = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => Flat(c.transform.position, site) < 6f);
                // M opens the map, "screen" dumps its pins, and M closes it again.
                string map = TestGame.Type("press M", "screen", "press M");
                Assert.Contains($"[screen] Sukuna's Finger 1 ({site.x:0}, {site.z:0})", map);
                Assert.Contains($"[screen] Ryomen Sukuna ({FingerWorld.SukunaPos.x:0}, {FingerWorld.SukunaPos.z:0})", map);
                Assert.Contains(Beacons(), t => Flat(t.position, site) < 6f);
                // Near a site, the radar's alpha must be above zero.
                Assert.True(Radar().color.a > 0.01f);

                // Open the chest (E) and take all: the fingers are recorded, toasted and a wave comes.
                Face(chest);
                Assert.Contains("[screen] Treasure chest: Sukuna's Finger x" + ofSite.Count, TestGame.Type("press E", "screen"));
                // Take all, then Tab closes the inventory, and the 2 s wait lets the wave spawn.
                string said = TestGame.Type("click Take all", "press Tab", "wait 2");
                Assert.Contains("Obtained Sukuna's Finger (#1)", said);
                Assert.Contains("Finger pickup wave: 2 x Boar/Boar (Meadows)", said);
                Assert.All(ofSite, i => Assert.True(FingerWorld.Picked(i)));
                Assert.Contains($"carried {ofSite.Count}", TestGame.Type("jjk_finger status"));
                // At least the two wave boars must stand within 17 m.
                Assert.True(Character.GetAllCharacters().Count(c => c.name.StartsWith("Boar") && Vector3.Distance(c.transform.position, P.transform.position) < 17f) >= 2);
                // After 1.5 s the site's map pin must be gone.
                Assert.DoesNotContain("[screen] Sukuna's Finger 1 (", TestGame.Type("wait 1.5", "press M", "screen", "press M"));
                Assert.DoesNotContain(Beacons(), t => Flat(t.position, site) < 6f);
            }
            finally { Clean(); }
        }

        [Fact]
        public void ArrivingBesideASiteLeavesOneChestAlsoInALaterSession()
        {
            Clean();
            try
            {
                // The first finger index that belongs to site 1.
                int first = Enumerable.Range(0, FingerWorld.Total).First(i => FingerWorld.SiteOf(i) == 1);
                var site = FingerWorld.Positions[first];
                // Teleported 15 m from the site: the reach check puts the chest beside the player, and no second one comes.
                Place(site + new Vector3(0f, 0f, 15f), Vector3.forward);
                TestGame.Type("wait 3");
                Assert.Single(FingerChests(site));

                // A later session (a new spawner) adopts that chest, 17.5 m from the site, instead of placing another.
                var host = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Single(m => m.GetType().Name == "FingerSpawner");
                var type = host.GetType(); var go = host.gameObject;
                UnityEngine.Object.DestroyImmediate(host);
                go.AddComponent(type);
                Assert.Contains("Finger chest 1: existing chest", TestGame.Type("wait 3"));
                Assert.Single(FingerChests(site));
            }
            finally { Clean(); }
        }

        /// <summary>
        /// Finger chests are any containers within 30 m horizontally that hold at least one finger
        /// item.
        /// </summary>
        static Container[] FingerChests(Vector3 site) => UnityEngine.Object.FindObjectsOfType<Container>()
            .Where(c => Flat(c.transform.position, site) < 30f && c.GetInventory().GetAllItems().Any(it => it.m_dropPrefab.name == FingerItem.Finger)).ToArray();

        [Fact]
        public void AFingerPickedUpFromTheGroundIsRecordedAndOtherItemsAreNot()
        {
            Clean();
            try
            {
                int last = FingerWorld.Total - 1;
                Place(Away, Vector3.forward);
                // Wood is dropped with no index. Picking it up must start no wave and add exactly
                // one wood.
                Drop(ObjectDB.instance.GetItemPrefab("Wood"), null);
                Assert.DoesNotContain("wave", TestGame.Type("press E", "wait 0.5"));
                Assert.Equal(1, P.GetInventory().CountItems("$item_wood"));
                // A finger is dropped tagged with the last index, which must then be recorded as
                // picked.
                Drop(ObjectDB.instance.GetItemPrefab(FingerItem.Finger), last);
                string said = TestGame.Type("press E", "screen");
                Assert.True(FingerWorld.Picked(last));
                // The toast counts from one, so index 19 shows as #20.
                Assert.Contains($"[screen] Picked up Sukuna's Finger (#{last + 1})", said);
                Assert.Contains("Finger pickup wave", said);
            }
            finally { P.GetInventory().RemoveItem("$item_wood", 1); Clean(); }
        }

        /// <summary>Lays the item on the ground 1.5 m in front of the player, as the finger's index when given.</summary>
        static void Drop(GameObject prefab, int? index)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The finger index travels as text in the item's custom data under jjk_fidx.
            if (index.HasValue) item.m_customData["jjk_fidx"] = index.Value.ToString();
            ItemDrop.DropItem(item, 1, P.transform.position + P.transform.forward * 1.5f, Quaternion.identity);
            TestGame.Type("wait 0.1");
        }

        static Transform[] Beacons() => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "JJK_FingerBeacon").ToArray();

        /// <summary>
        /// Distance on the ground plane, ignoring height: (3, 10, 4) against the origin gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>
        /// Single demands exactly one image under the radar object.
        /// </summary>
        static UnityEngine.UI.RawImage Radar() =>
            UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>().Single(r => r.transform.parent && r.transform.parent.name == "JJK_FingerRadar");

        [Fact]
        public void SitesLieApartByBiomeAndFollowTheWorldId()
        {
            TestGame.Type("wait 0.1");
            // The world id is a private field, so it is read and written through reflection.
            var uid = AccessTools.Field(typeof(ZNet), "m_worldUID");
            long world = (long)uid.GetValue(ZNet.instance);
            try
            {
                var first = FingerWorld.Positions.ToList();
                Assert.Equal(FingerWorld.Total, first.Count);
                // Site s must lie in biome s % 8: site 9, for example, maps to BlackForest.
                var biomes = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                                     Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
                var centres = new Dictionary<int, Vector3>();
                // The first finger seen for a site is its centre. Every later finger of that site
                // must lie 2.4 to 2.6 m from it.
                for (int i = 0; i < first.Count; i++)
                {
                    int s = FingerWorld.SiteOf(i);
                    if (!centres.ContainsKey(s)) centres[s] = first[i];
                    else Assert.InRange(Flat(first[i], centres[s]), 2.4f, 2.6f);
                }
                Assert.Equal(FingerWorld.SiteCount, centres.Count);
                foreach (var a in centres)
                {
                    Assert.Equal(biomes[a.Key % biomes.Length], WorldGenerator.instance.GetBiome(a.Value.x, a.Value.z));
                    // Testing only a.Key < b.Key checks each pair of centres once.
                    foreach (var b in centres) if (a.Key < b.Key) Assert.True(Flat(a.Value, b.Value) >= 400f);
                }
                var sukuna = FingerWorld.SukunaPos;
                Assert.Equal(Heightmap.Biome.BlackForest, WorldGenerator.instance.GetBiome(sukuna.x, sukuna.z));
                // Sukuna's position must be 1500 to 4000 m from the world origin on the ground
                // plane.
                Assert.InRange(Flat(sukuna, Vector3.zero), 1500f, 4000f);

                // A different world id must give other positions, and the original id must give
                // the same ones back. The finally block restores the id and rebuilds the
                // positions.
                uid.SetValue(ZNet.instance, world + 7);
                var other = FingerWorld.Positions.ToList();
                Assert.NotEqual(first, other);
                uid.SetValue(ZNet.instance, world);
                Assert.Equal(first, FingerWorld.Positions);
            }
            finally { uid.SetValue(ZNet.instance, world); FingerWorld.Build(); }
        }

        // --- J31: bonuses of the fingers carried and of the full set

        [Fact]
        public void FingersCarriedRaiseDamageSpeedAndEnergyAndTheFullSetMore()
        {
            Clean();
            var spy = new Harmony("fingers.tests.vfx");
            var kinds = new List<VfxKind>();
            VfxSpy.Seen = kinds;
            // The postfix runs after each Play call and records the effect kind it was given.
            spy.Patch(AccessTools.Method(typeof(JJKVfx), nameof(JJKVfx.Play)), postfix: new HarmonyMethod(typeof(VfxSpy), nameof(VfxSpy.Postfix)));
            try
            {
                var ce = CE.For(P);
                float speed0 = P.GetEquipmentMovementModifier(), max0 = ce.Max;
                // Five fingers add 0.05 to movement and multiply the maximum by 1.25. The full-set
                // check below is consistent with 0.05 per finger: eight fingers give 1.4.
                TestGame.Type("jjk_finger give 5");
                Assert.Equal(speed0 + 0.05f, P.GetEquipmentMovementModifier(), 4);
                Assert.Equal(max0 * 1.25f, ce.Max, 2);

                // Carried fingers add 2 % to every hit the player lands on a creature.
                var troll = Spawn("Troll", new Vector3(0f, 0f, 2f));
                float hp = troll.GetHealth();
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 100f } };
                hit.SetAttacker(P);
                troll.Damage(hit);
                // 100 blunt times (1 + 5 × 0.02) is 110.
                Assert.Equal(110f, hp - troll.GetHealth(), 2);

                // The full set: three pieces worn and three more fingers; maximum x1.5, regeneration x2.
                TestGame.Type("jjk_finger set");
                Assert.True(SukunaSet.Full(P));
                // Eight fingers give 1.4, and the full set multiplies that by 1.5, so 2.1 times
                // the starting maximum.
                Assert.Equal(max0 * 1.4f * 1.5f, ce.Max, 2);
                float withSet = Regen();
                var robe = P.GetInventory().GetAllItems().First(it => it.m_dropPrefab.name == FingerItem.Robe);
                P.UnequipItem(robe, false);
                float without = Regen();
                // Compared to one decimal place.
                Assert.Equal(2f, withSet / without, 1);
                P.EquipItem(robe, false);

                // The blade's swing hits and shows the Cleave effect.
                hp = troll.GetHealth();
                Face(troll);
                // Mouse0 swings the blade.
                TestGame.Type("press Mouse0");
                Assert.True(troll.GetHealth() < hp);
                Assert.Contains(VfxKind.Cleave, kinds);
            }
            finally { spy.UnpatchAll("fingers.tests.vfx"); Clean(); }
        }

        /// <summary>Cursed energy gained in one second from 10, in combat (the rate does not change within the second).</summary>
        static float Regen()
        {
            // Marking combat makes both measurements use the same rate. Setting the energy to 10
            // keeps the gain below the maximum.
            CE.For(P).MarkCombat();
            TestGame.Type("jjk_ce 10", "wait 1");
            return CE.For(P).Current - 10f;
        }

        // --- J32: Sukuna's blade

        [Fact]
        public void BladeRightButtonCastsDismantleAndMiddleButtonCleave()
        {
            Clean();
            try
            {
                // "set" equips the three pieces and gives three fingers; 170 energy covers both
                // casts.
                TestGame.Type("jjk_finger set", "jjk_ce 170", "wait 0.1");
                Assert.True(AimLines().All(l => l.enabled));
                var troll = Spawn("Troll", new Vector3(0f, 0f, 4f));
                float hp = troll.GetHealth(), ce = CE.For(P).Current;
                TestGame.Type("press Mouse1");
                // 90 per slash, with the carried fingers' bonus in the technique and on the hit: 90 x 1.06 x 1.06.
                Assert.Equal(90f * 1.06f * 1.06f, hp - troll.GetHealth(), 1);
                // Dismantle must cost between 24 and 25 energy.
                Assert.InRange(ce - CE.For(P).Current, 24f, 25f);

                hp = troll.GetHealth();
                TestGame.Type("press Mouse2");
                // Behind the troll, facing it: (140 x 1.06 + 22 % of 600) x 1.06.
                Assert.Equal((140f * 1.06f + 600f * 0.22f) * 1.06f, hp - troll.GetHealth(), 1);
                Assert.InRange(Vector3.Distance(P.transform.position, troll.transform.position), 1.5f, 2.5f);
                // A negative dot product means the player stands on the side opposite the troll's
                // forward, that is, behind it.
                Assert.True(Vector3.Dot(P.transform.position - troll.transform.position, troll.transform.forward) < 0f);
            }
            finally { Clean(); }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so lines that have been turned off
        /// are still found.
        /// </summary>
        static LineRenderer[] AimLines() =>
            Resources.FindObjectsOfTypeAll<LineRenderer>().Where(l => l.name.StartsWith("JJK_AimLine")).ToArray();

        [Fact]
        public void CleaveTakesTheNearestEnemyWithinSixMetresAndTheBladeNeedsAFinger()
        {
            Clean();
            try
            {
                // "jjk_nocd" removes cooldowns so several presses in a row can cast.
                TestGame.Type("jjk_finger set", "jjk_nocd", "wait 0.1");
                // At 6.5 m the troll is just beyond Cleave's 6 m reach.
                var far = Spawn("Troll", new Vector3(0f, 0f, 6.5f));
                Assert.Contains("[screen] Hachi needs you close to the target (within 6 m)", TestGame.Type("press Mouse2", "screen"));
                Assert.Equal(far.GetMaxHealth(), far.GetHealth());

                // The Boar is about 3.16 m away and the Wolf about 2.24 m, so Cleave must take the
                // Wolf.
                var near = Spawn("Boar", new Vector3(1f, 0f, 3f));
                var nearer = Spawn("Wolf", new Vector3(-1f, 0f, 2f));
                TestGame.Type("press Mouse2");
                // Either dead, or already destroyed, which Unity's null check reports as false.
                Assert.True(nearer.IsDead() || !nearer);
                Assert.False(near.IsDead());

                // Without a finger: no Dismantle (the right button blocks as usual), no Cleave but a toast, no aim lines.
                foreach (var it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == FingerItem.Finger).ToList())
                    P.GetInventory().RemoveItem(it);
                string said = TestGame.Type("press Mouse1", "press Mouse2", "screen");
                Assert.Contains("[screen] You must carry a Sukuna's Finger", said);
                Assert.DoesNotContain("Cast sk_", said);
                Assert.True(AimLines().All(l => !l.enabled));
                // Without a finger the right button must still block as usual.
                TestGame.Type("hold Mouse1", "wait 0.1");
                Assert.True(P.IsBlocking());
                TestGame.Type("release Mouse1");
            }
            finally { Clean(); }
        }

        // --- J33: Itadori

        static ItadoriInteract Itadori() =>
            UnityEngine.Object.FindObjectsOfType<ItadoriInteract>().SingleOrDefault(i => !(i is ItadoriGuide));

        /// <summary>
        /// Stands 2.5 m from the NPC on the player's own side and faces it. If the player is on top
        /// of the NPC, it uses the back direction instead.
        /// </summary>
        static void TalkTo(Component npc)
        {
            Vector3 away = P.transform.position - npc.transform.position; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.back;
            Place(npc.transform.position + away.normalized * 2.5f, -away);
            TestGame.Type("press E", "wait 0.3");
        }

        [Fact]
        public void ItadoriByTheTempleStoresRetrievesAndFeedsFingers()
        {
            Clean();
            try
            {
                // The wait gives Itadori time to spawn.
                TestGame.Type("wait 4");
                Assert.True(ZoneSystem.instance.GetGlobalKey(ItadoriNpc.SpawnedKey));
                var itadori = Itadori();
                Assert.NotNull(itadori);
                Assert.True(Flat(itadori.transform.position, Vector3.zero) < 25f);

                TestGame.Type("jjk_finger give 3");
                TalkTo(itadori);
                Assert.True(ItadoriDialog.IsOpen);
                string screen = TestGame.Type("screen");
                Assert.Contains("Carrying: 3", screen);
                Assert.Contains("[click] Store all", TestGame.Type("click Store all"));
                Assert.Equal(0, Carried);
                TestGame.Type("click Take back");
                // "Take back" returns a single finger.
                Assert.Equal(1, Carried);
                TestGame.Type("click Feed");
                Assert.Equal(0, Carried);
                // With no free slot the finger stays stored.
                while (P.GetInventory().AddItem("Wood", 50, 1, 0, 0L, "") != null) { }
                TestGame.Type("click Take back");
                P.GetInventory().RemoveItem("$item_wood", 10000);
                // Collected counts stored plus fed. Strength is 0.05 per collected finger: 3 gives
                // 0.15.
                Assert.Contains("[JJK] collected 3/20 (stored 2, fed 1), carried 0, strength 0.15", TestGame.Type("jjk_finger status"));
                Assert.Contains("Sukuna's strength: 15%", string.Join("\n", Host.Screen()));

                Assert.Contains("Sukuna fight difficulty: Hard", TestGame.Type("click difficulty", "screen"));
                Assert.Equal(1.35f, FingerWorld.DiffHp);
                Assert.False(Npc.GojoBoss.Beaten);
                // The Challenge button is absent while the Gojo boss is not beaten.
                Assert.Contains("[click] no button: Challenge", TestGame.Type("click Challenge"));
                TestGame.Type("click Leave");
                Assert.False(ItadoriDialog.IsOpen);
            }
            finally { Clean(); }
        }

        [Fact]
        public void CollectedFingersCapAtTwentyAndDifficultyCycles()
        {
            Clean();
            try
            {
                TestGame.Type("wait 4");
                // 18 fed plus 1 stored makes 19 collected.
                for (int i = 0; i < 18; i++) Assert.True(FingerWorld.Feed());
                Assert.True(FingerWorld.Store());
                TestGame.Type("jjk_finger give 3");
                TalkTo(Itadori());
                // Of the three fingers stored, only one fits under the 20 cap.
                TestGame.Type("click Store all");
                // Only one more fits: 20 collected, two still carried, and feeding is refused.
                Assert.Equal(20, FingerWorld.Collected);
                Assert.Equal(2, Carried);
                Assert.Equal(1f, FingerWorld.Strength);
                Assert.Contains("[click] no button: Feed", TestGame.Type("click Feed"));
                Assert.False(FingerWorld.Store());
                TestGame.Type("click Take back");
                // Taking one back leaves 3 carried, 1 stored and 19 collected.
                Assert.Equal((3, 1, 19), (Carried, FingerWorld.Stored, FingerWorld.Collected));

                var seen = new List<(float, float)>();
                // Three clicks cycle through the difficulty values in this order and end back at 1
                // and 1.
                for (int i = 0; i < 3; i++) { TestGame.Type("click difficulty"); seen.Add((FingerWorld.DiffHp, FingerWorld.DiffDmg)); }
                Assert.Equal(new[] { (1.35f, 1.3f), (0.7f, 0.7f), (1f, 1f) }, seen);
                // With both keys set together, Difficulty reads 0.
                ZoneSystem.instance.SetGlobalKey("jjk_diff_easy"); ZoneSystem.instance.SetGlobalKey("jjk_diff_hard");
                Assert.Equal(0, FingerWorld.Difficulty);
            }
            finally { Clean(); }
        }

        [Fact]
        public void ItadoriComesBackWhenMissing()
        {
            Clean();
            TestGame.Type("wait 4");
            ZNetScene.instance.Destroy(Itadori().gameObject);
            TestGame.Type("wait 0.1");
            Assert.Null(Itadori());
            // While the temple cannot be found, none comes.
            var locations = ZoneSystem.instance.m_locationInstances;
            // Removing the temple from the location list stops Itadori from respawning; the
            // finally block puts it back.
            var temple = locations.Single(l => l.m_name == "StartTemple");
            locations.Remove(temple);
            try { Assert.DoesNotContain("Itadori NPC spawned", TestGame.Type("wait 40")); }
            finally { locations.Add(temple); }
            Assert.Contains("Itadori NPC spawned", TestGame.Type("wait 40"));
            Assert.NotNull(Itadori());
        }

        // --- J34: the guide after Sukuna's death

        [Fact]
        public void GuideTakesThePlayerHomeAndLeavesWhenNobodyIsNear()
        {
            Clean();
            try
            {
                TestGame.Type("wait 4");
                Place(Away, Vector3.back);
                // Spawns the guide at the Away spot, far from the temple.
                ItadoriGuide.SpawnNear(P.transform.position);
                TestGame.Type("wait 0.1");
                var guide = UnityEngine.Object.FindObjectsOfType<ItadoriGuide>().Single();
                TalkTo(guide);
                Assert.Contains("[screen] You beat Sukuna!", TestGame.Type("screen"));
                TestGame.Type("click Stay a bit");
                Assert.False(ItadoriDialog.IsOpen);

                TalkTo(guide);
                TestGame.Type("click Return to spawn", "wait 0.1");
                // "Return to spawn" must leave the player within 4 m of Itadori at the temple.
                Assert.True(Vector3.Distance(P.transform.position, Itadori().transform.position) < 4f);
                // With the player gone home, nobody is near the guide, which despawns within 6 s.
                Assert.Contains("Itadori guide despawned", TestGame.Type("wait 6"));
                // A destroyed Unity object compares as false.
                Assert.False(guide);
            }
            finally { Clean(); }
        }

        /// <summary>
        /// Records the effect kinds played; when Seen is null nothing is kept.
        /// </summary>
        public static class VfxSpy
        {
            public static List<VfxKind> Seen;
            public static void Postfix(VfxKind kind) => Seen?.Add(kind);
        }
    }
}
