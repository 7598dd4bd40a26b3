using System;
using System.Collections.Generic;
using System.Linq;
using JujutsuValheim.Fingers;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Tests
{
    /// <summary>Sukuna, Mahoraga and the city arena (J35-J37), driven through the host like a player.</summary>
    public class SukunaTests : IDisposable
    {
        static readonly Vector3 Home = new Vector3(0f, 40f, 8f);
        // Open land away from the temple, the finger sites and Sukuna's place.
        static readonly Vector3 Spot = new Vector3(1500f, 40f, -1500f);
        static readonly Type Spawner = typeof(SukunaBoss).Assembly.GetType("JujutsuValheim.Sukuna.SukunaSpawner");

        static Player P => TestGame.Player;
        static SukunaBoss Boss => Object.FindObjectsOfType<SukunaBoss>().FirstOrDefault(b => !b.GetComponent<Character>().IsDead());
        static Character Body(Component c) => c.GetComponent<Character>();
        static bool OnScreen(string text) => Host.Screen().Any(t => t.Contains(text));

        // What the game held before the test, put back afterwards.
        readonly HashSet<Object> _keep;
        readonly Vector3 _pos;
        readonly float _baseHP, _challenge;
        readonly int _override, _difficulty, _deaths;
        readonly bool _beaten, _arena;

        public SukunaTests()
        {
            TestGame.Type("wait 0.1");
            _keep = new HashSet<Object>(Leftovers());
            _pos = P.transform.position;
            _baseHP = P.m_baseHP;
            _challenge = (float)Spawner.GetField("ChallengeUntil").GetValue(null);
            _override = FingerWorld.DebugOverride;
            _difficulty = FingerWorld.Difficulty;
            _deaths = SukunaBoss.AttemptDeaths;
            _beaten = GojoBoss.Beaten;
            _arena = SukunaConfig.ArenaEnabled.Value;
        }

        public void Dispose()
        {
            RemoveBrought();
            Spawner.GetField("ChallengeUntil").SetValue(null, _challenge);
            FingerWorld.DebugOverride = _override;
            FingerWorld.Difficulty = _difficulty;
            SukunaBoss.AttemptDeaths = _deaths;
            if (!_beaten) ZoneSystem.instance.RemoveGlobalKey(GojoBoss.BeatenKey);
            SukunaConfig.ArenaEnabled.Value = _arena;
            P.m_baseHP = _baseHP;
            P.TeleportTo(Home, Quaternion.identity, true);
            TestGame.Type("wait 2.2");   // the arena unloads and its check of a fresh entry runs out
            P.TeleportTo(_pos, Quaternion.identity, true);
            TestGame.Type("wait 0.1");
            P.SetHealth(P.GetMaxHealth());
        }

        static IEnumerable<Object> Leftovers() => Object.FindObjectsOfType<ItemDrop>().Cast<Object>()
            .Concat(Object.FindObjectsOfType<ItadoriGuide>()).Concat(Object.FindObjectsOfType<TombStone>());

        /// <summary>Removes the bosses, drops, guides, tombstones and other players a test brought, and his death keys.</summary>
        void RemoveBrought()
        {
            foreach (var b in Object.FindObjectsOfType<SukunaBoss>()) ZNetScene.instance.Destroy(b.gameObject);
            MahoragaBoss.DismissAll();
            GojoBoss.DismissAssists();
            foreach (var o in Leftovers())
                if (!_keep.Contains(o)) ZNetScene.instance.Destroy(((Component)o).gameObject);
            foreach (var pl in Player.GetAllPlayers().ToArray())
                if (pl != P) ZNetScene.instance.Destroy(pl.gameObject);
            Spawner.GetField("NoRespawnUntil").SetValue(null, 0f);
            foreach (var k in ZoneSystem.instance.GetGlobalKeys())
                if (k.StartsWith("jjk_sk_")) ZoneSystem.instance.RemoveGlobalKey(k);
            TestGame.Type("wait 0.1");
        }

        /// <summary>A player with enough health to watch the fight, standing at the point.</summary>
        static void Ready(Vector3 at)
        {
            P.m_baseHP = 5000f;
            P.TeleportTo(at, Quaternion.identity, true);
            TestGame.Type("wait 0.1");
            P.SetHealth(P.GetMaxHealth());
        }

        /// <summary>Runs frames until the condition holds or the seconds are up; true if it held.</summary>
        static bool WaitFor(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                if (done()) return true;
                TestGame.Type("wait 0.1");
            }
            return done();
        }

        static void Hit(Character target, HitData.DamageTypes damage)
        {
            var hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint() };
            hit.SetAttacker(P);
            target.Damage(hit);
        }

        static int Dropped(string prefab) =>
            Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith(prefab + "(")).Sum(d => d.m_itemData.m_stack);

        // J35: the challenge brings Sukuna, the fight runs into its later phase and his death pays out.
        [Fact]
        public void ChallengeBringsSukunaWhoFightsReachesTheLaterPhaseAndPaysOutOnDeath()
        {
            Ready(Home);
            string said = TestGame.Type("jjk_finger sukuna", "wait 4");
            Assert.Contains("Sukuna spawned", said);
            var s = Boss;
            Assert.NotNull(s);
            float hp = P.GetHealth();
            TestGame.Type("wait 2", "jjk_sukuna fire", "wait 4");
            Assert.True(s.Fighting);
            Assert.True(P.GetHealth() < hp);
            Assert.True(OnScreen("Ryomen Sukuna"));

            Assert.Contains("phase=2", TestGame.Type("jjk_sukuna hp30", "jjk_sukuna status"));
            TestGame.Type("wait 4");
            Assert.Contains("maho=True", TestGame.Type("jjk_sukuna status"));

            string died = TestGame.Type("jjk_sukuna kill", "wait 1");
            Assert.Contains("Sukuna died: rewards dropped", died);
            Assert.True(OnScreen("Battle rank S"));
            Assert.True(OnScreen("a pain in every era"));                   // his death line
            Assert.True(Dropped("Coins") > 0);
            Assert.NotEmpty(Object.FindObjectsOfType<ItadoriGuide>());
            Assert.Contains(ZoneSystem.instance.GetGlobalKeys(), k => k.StartsWith("jjk_sk_dead_"));
        }

        // The phases follow health; the later phase heals once, in stages, and wakes the wheel, which adapts to a
        // repeated damage type down to 15% of a hit while another type still lands in full.
        [Fact]
        public void PhasesFollowHealthReverseHealsOnceAndTheWheelAdaptsDownToItsFloor()
        {
            Ready(Spot);
            TestGame.Type("jjk_sukuna", "wait 4.5");
            var body = Body(Boss);
            float max = body.GetMaxHealth();
            Assert.Contains("phase=2", TestGame.Type("jjk_sukuna hp30", "jjk_sukuna status"));
            Assert.True(WaitFor(() => body.GetHealth() >= max * 0.49f - 1f, 5f));
            Assert.Contains("phase=1 maho=True", TestGame.Type("jjk_sukuna status"));
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "JJK_Maho_ring");
            Assert.True(WaitFor(() => OnScreen("Ryoiki Tenkai"), 5f));
            TestGame.Type("jjk_sukuna hp30", "wait 15");
            Assert.Equal(max * 0.29f, body.GetHealth(), 0);

            float cap = max * SukunaConfig.BossHitCap.Value;
            var lost = new List<float>();
            foreach (var d in new[] { new HitData.DamageTypes { m_slash = 1e6f }, new HitData.DamageTypes { m_slash = 1e6f },
                                      new HitData.DamageTypes { m_slash = 1e6f }, new HitData.DamageTypes { m_fire = 1e6f } })
            {
                float before = body.GetHealth();
                Hit(body, d);
                lost.Add(before - body.GetHealth());
            }
            float adapted = cap / (max * SukunaConfig.AdaptPerHp.Value);
            Assert.Equal(cap, lost[0], 1);
            Assert.Equal(cap * (1f - 0.85f * adapted), lost[1], 1);
            Assert.Equal(cap * 0.15f, lost[2], 1);
            Assert.Equal(cap, lost[3], 1);

            TestGame.Type("jjk_sukuna wheel", "wait 0.5");
            Assert.Contains("ready=True", TestGame.Type("jjk_sukuna status"));
        }

        // Fingers and difficulty set his health and damage; his hits stop at 30% of the player's health and the
        // player's at 2.5% of his.
        [Fact]
        public void StrengthAndDifficultyScaleTheFightWithinTheHitCaps()
        {
            Ready(Spot);
            // Ten fingers: health x0.65 and damage x0.7; easy: x0.7 each.
            FingerWorld.Difficulty = 0;
            TestGame.Type("jjk_sukuna strength 10", "jjk_sukuna", "wait 0.5");
            var body = Body(Boss);
            Assert.Equal(SukunaConfig.Health.Value * 0.65f * 0.7f, body.GetMaxHealth(), 0);
            float hp = P.GetHealth();
            var chest = P.GetInventory().AddItem("ArmorFlametalChest", 1, 1, 0, 0L, "", false, false);
            P.EquipItem(chest);                                               // he raises his hit by the armour the game takes off
            try { TestGame.Type("jjk_sukuna world", "wait 4"); }
            finally { P.UnequipItem(chest); P.GetInventory().RemoveItem(chest); }
            Assert.Equal(SukunaConfig.World.Value * 0.7f * 0.7f * P.GetMaxHealth(), hp - P.GetHealth(), 0);

            // Nineteen fingers, hard, taken up mid-fight: health x0.965 x1.35, damage past the cap.
            FingerWorld.Difficulty = 2;
            Assert.Contains("override = 19", TestGame.Type("jjk_sukuna strength 19", "wait 0.1"));
            float max = SukunaConfig.Health.Value * 0.965f * 1.35f;
            Assert.Equal(max, body.GetMaxHealth(), 0);
            Hit(body, new HitData.DamageTypes { m_slash = 1e6f });
            Assert.Equal(max * (1f - SukunaConfig.BossHitCap.Value), body.GetHealth(), 0);
            P.SetHealth(P.GetMaxHealth());
            TestGame.Type("jjk_sukuna world", "wait 4");
            Assert.Equal((1f - SukunaConfig.PlayerHitCap.Value) * P.GetMaxHealth(), P.GetHealth(), 0);
            Assert.Contains("override = off", TestGame.Type("jjk_sukuna strength"));
        }

        // The grade: B after more than two deaths (S without, see the challenge); it scales the rewards, and the
        // deaths are reset.
        [Fact]
        public void DeathsAcrossAttemptsLowerTheGradeAndTheRewards()
        {
            Ready(Spot);
            SukunaBoss.AttemptDeaths = 3;
            TestGame.Type("jjk_sukuna strength 10", "jjk_sukuna", "wait 0.5", "jjk_sukuna kill", "wait 0.2");
            Assert.True(OnScreen("Battle rank B"));
            Assert.Equal(2650, Dropped("Coins"));
            Assert.Equal(15, Dropped("Flametal"));
            Assert.Equal(0, Dropped("JJK_SukunaBlade"));
            Assert.Equal(0, SukunaBoss.AttemptDeaths);
        }

        // The fight ends when all in it have fallen (a death for the grade; their tombstone stays outside the
        // arena) or after 30 s without a living player; he heals up, waits, and starts again when one returns.
        [Fact]
        public void FightEndsOnAWipeOrWhenAloneAndStartsAgainWhenAPlayerReturns()
        {
            Ready(Spot);
            TestGame.Type("jjk_sukuna", "wait 4.5", "jjk_sukuna hp60");
            var s = Boss;
            var body = Body(s);
            Assert.True(s.Fighting);
            var fallen = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), s.transform.position + Vector3.right * 3f,
                Quaternion.identity).GetComponent<Player>();
            fallen.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "", false, false);
            Vector3 fellAt = fallen.GetCenterPoint();
            Hit(fallen, new HitData.DamageTypes { m_damage = 1e6f });
            P.TeleportTo(Home, Quaternion.identity, true);
            TestGame.Type("wait 0.2");
            Assert.Equal(1, SukunaBoss.AttemptDeaths);
            Assert.False(s.Fighting);
            Assert.Equal(body.GetMaxHealth(), body.GetHealth());
            Assert.Equal(fellAt, Object.FindObjectsOfType<TombStone>().Single(t => !_keep.Contains(t)).transform.position);

            ZNetScene.instance.Destroy(fallen.gameObject);
            P.TeleportTo(Spot, Quaternion.identity, true);
            TestGame.Type("wait 4.5");
            Assert.True(s.Fighting);
            P.TeleportTo(Home, Quaternion.identity, true);
            TestGame.Type("wait 29");
            Assert.True(s.Fighting);
            TestGame.Type("wait 1.5");
            Assert.False(s.Fighting);
            Assert.Equal(1, SukunaBoss.AttemptDeaths);
        }

        // J36: with all twenty fingers Sukuna brings Gojo, who duels him at a paced rate, and summons Mahoraga, whose
        // blows reach the player; Mahoraga shows his overhead bar.
        [Fact]
        public void TwentyFingersBringMahoragaWhoStrikesThePlayerWhileGojoDuelsSukuna()
        {
            Ready(Spot);
            float hp = P.GetHealth();
            int mark = TestGame.Output.Length;
            float began = Time.time;
            TestGame.Type("jjk_sukuna strength 20", "jjk_sukuna", "wait 11");
            Assert.Single(Object.FindObjectsOfType<MahoragaBoss>());
            Assert.True(OnScreen("Mahoraga ×"));
            Assert.True(WaitFor(() => P.GetHealth() < hp, 10f));
            Assert.Contains("Mahoraga s", TestGame.Output.Substring(mark));

            var s = Boss;
            var body = Body(s);
            Assert.True(s.Dueling);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "JJK_WheelHalo");
            TestGame.Type("wait 5");
            // Gojo's damage follows a health floor that sinks over the duel's length.
            float dueled = Time.time - began;
            Assert.True(body.GetHealth() >= body.GetMaxHealth() * (1f - SukunaConfig.GojoMaxFrac.Value * dueled / SukunaConfig.DuelSeconds.Value));
            Assert.True(body.GetHealth() < body.GetMaxHealth());
        }

        // Mahoraga's slam and swing miss a rolling player; a single hit on him is capped and a repeated damage
        // type does 60% less, while another type lands in full.
        [Fact]
        public void ARollDodgesMahoragaAndHeAdaptsToARepeatedDamageTypeWithinHisCap()
        {
            Ready(Spot);
            int mark = TestGame.Output.Length;
            TestGame.Type("spawn JJK_Mahoraga");
            var m = Object.FindObjectsOfType<MahoragaBoss>().Single();
            var body = Body(m);
            Assert.True(WaitFor(() => TestGame.Output.IndexOf("Mahoraga s", mark, StringComparison.Ordinal) >= 0, 6f));
            bool slam = TestGame.Output.IndexOf("Mahoraga slam", mark, StringComparison.Ordinal) >= 0;
            float hp = P.GetHealth();
            TestGame.Type(slam ? "wait 0.9" : "wait 0.3", "hold Mouse1", "press Space", "release Mouse1", "wait 0.6");
            Assert.Equal(hp, P.GetHealth());
            Assert.True(WaitFor(() => P.GetHealth() < hp, 6f));

            float cap = body.GetMaxHealth() * SukunaConfig.MahoHitCap.Value;
            var lost = new List<float>();
            foreach (var d in new[] { new HitData.DamageTypes { m_slash = 1e6f }, new HitData.DamageTypes { m_slash = 1e6f },
                                      new HitData.DamageTypes { m_fire = 1e6f } })
            {
                float before = body.GetHealth();
                Hit(body, d);
                lost.Add(before - body.GetHealth());
            }
            Assert.Equal(cap, lost[0], 1);
            Assert.Equal(cap * 0.4f, lost[1], 1);
            Assert.Equal(cap, lost[2], 1);
        }

        // J37: at Sukuna's place on the ground the city arena is built above; once Gojo is beaten the player is
        // pulled in and Sukuna comes, the weather inside is clear, and leaving restores it and unloads the city.
        [Fact]
        public void AtSukunasPlaceThePlayerIsPulledIntoTheArenaWhereTheWeatherIsClear()
        {
            Vector3 place = FingerWorld.SukunaPos + new Vector3(8f, 0f, 0f);
            ZoneSystem.instance.RemoveGlobalKey(GojoBoss.BeatenKey);
            Ready(place);
            Assert.True(WaitFor(() => OnScreen("Ryomen Sukuna's presence"), 2f));
            Assert.True(CityArena.Built);
            Assert.True(P.transform.position.y < 100f);

            ZoneSystem.instance.SetGlobalKey(GojoBoss.BeatenKey);
            bool pulled = false;                                            // the banner is looked for every frame: a later one may replace it
            for (int frame = 0; frame < 100 && !(pulled && CityArena.Contains(P.transform.position)); frame++)
            { pulled |= OnScreen("pulled into his domain"); TestGame.Type("wait 0.02"); }
            Assert.True(CityArena.Contains(P.transform.position));
            Assert.True(pulled);
            Assert.True(WaitFor(() => EnvMan.instance.m_debugEnv == "Clear", 1.5f));
            Assert.True(WaitFor(() => Boss != null, 5f));

            P.TeleportTo(Home, Quaternion.identity, true);
            TestGame.Type("wait 1.2");
            Assert.Equal("", EnvMan.instance.m_debugEnv);
            Assert.False(CityArena.Built);
        }

        // The arena's box: a footprint with a 20 m margin and a height band around 600 m; its surface under any
        // point of it; points in its walls are moved to open ground.
        [Fact]
        public void ArenaBoundsSurfaceAndClearingFollowTheBuiltCity()
        {
            Ready(Home);
            Vector3 c = CityArena.Center;
            Assert.False(CityArena.Contains(c + Vector3.up * 5f));
            Assert.Equal(CityArena.ArenaY, CityArena.SurfaceY(c));

            TestGame.Type("jjk_finger sukuna", "wait 1.2");
            Assert.True(CityArena.Built);
            float half = SukunaConfig.ArenaWidth.Value * 0.5f;
            Assert.True(CityArena.Contains(c + Vector3.up * 5f));
            Assert.True(CityArena.Contains(c + new Vector3(half + 19f, 5f, 0f)));
            Assert.False(CityArena.Contains(c + new Vector3(half + 21f, 5f, 0f)));
            Assert.False(CityArena.Contains(c + Vector3.down * 45f));
            Assert.False(CityArena.Contains(c + Vector3.up * 205f));

            Vector3 start = CityArena.PlayerStart;
            float surface = start.y - 0.1f;
            Assert.Equal(surface, CityArena.SurfaceY(start), 2);
            Assert.Equal(surface, CityArena.SurfaceY(new Vector3(start.x, 300f, start.z)), 2);
            Assert.Equal(surface, JujutsuValheim.Core.GroundUtil.Height(start), 2);

            Assert.Equal(start, CityArena.Clear(start));
            Vector3 inWall = c + new Vector3(half + 1f, 0f, 0f);
            Assert.NotEqual(inWall, CityArena.Clear(inWall));
            Vector3 outside = c + new Vector3(half + 100f, 0f, 0f);
            Assert.Equal(outside, CityArena.Clear(outside));
        }

        // A player falling out of the city is put back at its start; one in the sky where no city can be built is
        // sent home.
        [Fact]
        public void StrandedPlayersAreRescuedOrSentHome()
        {
            Ready(Home);
            TestGame.Type("jjk_finger sukuna", "wait 1.2");
            Vector3 start = CityArena.PlayerStart;
            P.TeleportTo(start + Vector3.down * 200f, Quaternion.identity, true);
            Assert.True(WaitFor(() => CityArena.Contains(P.transform.position), 2.5f));

            P.TeleportTo(Home, Quaternion.identity, true);
            TestGame.Type("wait 1.2");
            SukunaConfig.ArenaEnabled.Value = false;
            P.TeleportTo(CityArena.Center + Vector3.up * 50f, Quaternion.identity, true);
            Assert.True(WaitFor(() => Vector3.Distance(P.transform.position, Home) < 30f, 2.5f));
            Assert.False(CityArena.Built);
        }

        // A tombstone left by a death in the arena is moved home.
        [Fact]
        public void ATombstoneLeftInTheArenaMovesHome()
        {
            Ready(Home);
            TestGame.Type("jjk_finger sukuna", "wait 1.2");
            var fallen = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), P.transform.position + Vector3.right * 2f,
                Quaternion.identity).GetComponent<Player>();
            fallen.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "", false, false);
            TestGame.Type("wait 0.1");
            int mark = TestGame.Output.Length;
            Hit(fallen, new HitData.DamageTypes { m_damage = 1e6f });
            var tomb = Object.FindObjectsOfType<TombStone>().Single(t => !_keep.Contains(t));
            Assert.True(Vector3.Distance(tomb.transform.position, Home) < 30f);
            Assert.Equal(5, tomb.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
            Assert.Contains("1 tombstone(s) moved to spawn", TestGame.Output.Substring(mark));
        }
    }
}
