/*
 * These tests drive the running game through TestGame.Type console commands and direct calls on
 * game objects, covering where the Gojo NPC is placed and how he behaves idle, his talk dialog and
 * challenge, and the rules of the boss fight. Each test starts with Gojo(), which waits for the
 * spawner and picks the world's non-assist instance. Tests then read or write keys on his ZDO,
 * such as jjk_hp and jjk_shield, to force a state directly. Hit places the attacker at a chosen
 * distance just for the damage call, so range rules can be checked. Each test ends in a finally
 * that calls CleanUp, because all tests share one world and must not leak boss state, keys or
 * player position into the next.
 */
using System;
using System.Linq;
using JujutsuValheim.Npc;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>Gojo: the NPC near the temple (J27), his dialog (J28) and the boss fight (J29).</summary>
    public class GojoTests
    {
        /// <summary>
        /// Global keys for the four vanilla bosses; EachBeatenVanillaBossWeakensHim sets all of
        /// them and passes the array to CleanUp to remove them again.
        /// </summary>
        static readonly string[] Vanilla4 = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon" };

        /// <summary>The world's one Gojo NPC (not an assist copy), after the spawner has placed him.</summary>
        static GojoBoss Gojo()
        {
            // The wait gives the spawner time to place him; First throws if no non-assist GojoBoss
            // with the prefab-name prefix exists, which fails the test.
            TestGame.Type("wait 3.5");
            return UnityEngine.Object.FindObjectsOfType<GojoBoss>().First(b => !b.IsAssist && b.name.StartsWith(GojoNpc.PrefabName));
        }

        /// <summary>
        /// His fight state lives in this ZDO, so tests can set keys on it to jump straight to a
        /// health or shield value.
        /// </summary>
        static ZDO Z(GojoBoss g) => g.GetComponent<ZNetView>().GetZDO();

        /// <summary>Puts the local player on the ground at an offset from Gojo, facing him.</summary>
        static void Stand(GojoBoss g, Vector3 offset)
        {
            var p = TestGame.Player;
            p.transform.position = g.transform.position + offset;
            // He is looked at along the reverse of the offset, flattened to the ground plane; an
            // offset shorter than 0.1 units leaves the rotation as it was, since LookRotation
            // needs a nonzero direction.
            var look = -offset; look.y = 0f;
            if (look.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(look.normalized);
            // Clears any leftover movement so the player stays where he was put.
            p.SetMoveDir(Vector3.zero);
        }

        /// <summary>A hit from the attacker standing that far from Gojo, through the game's Character.Damage.</summary>
        static void Hit(GojoBoss g, float damage, float distance, Character attacker = null)
        {
            // Unity's object truth test makes a null or destroyed attacker fall back to the local
            // player.
            attacker = attacker ? attacker : TestGame.Player;
            Vector3 was = attacker.transform.position;
            // The attacker sits on +x at the given distance only for this call, so range-based
            // rules see that distance; the old position is put back afterwards.
            attacker.transform.position = g.transform.position + new Vector3(distance, 0f, 0f);
            // Only blunt damage is set, aimed one unit above his origin and pointing from the
            // attacker toward him.
            var hit = new HitData { m_point = g.transform.position + Vector3.up, m_dir = -Vector3.right };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            g.GetComponent<Character>().Damage(hit);
            attacker.transform.position = was;
        }

        static float Hp(GojoBoss g) => g.PublicHp;
        /// <summary>
        /// Infinity charges left; a missing key reads as 0.
        /// </summary>
        static float Shield(GojoBoss g) => Z(g).GetFloat("jjk_shield", 0f);
        /// <summary>
        /// Console output of the status command; tests look for "phase=N" in it.
        /// </summary>
        static string Status() => TestGame.Type("jjk_boss status");

        /// <summary>Back to an idle Gojo, a full, living player at the spawn point and no keys a test set.</summary>
        static void CleanUp(params string[] keys)
        {
            // The boss is reset before the player is healed and moved, and the short wait lets a
            // frame run so the next test sees the restored state.
            TestGame.Type("jjk_boss reset");
            foreach (var k in keys) ZoneSystem.instance.RemoveGlobalKey(k);
            var p = TestGame.Player;
            p.SetMoveDir(Vector3.zero);
            // Eight units along z from the point where his map pin sits.
            p.transform.position = new Vector3(0f, 40f, 8f);
            p.transform.rotation = Quaternion.identity;
            p.SetHealth(p.GetMaxHealth());
            TestGame.Type("wait 0.1");
        }

        // ---------------- J27 ----------------

        [Fact]
        public void GojoStandsNearTheTempleOnceWithHisPinAndStaysAPeacefulNpc()
        {
            var g = Gojo();
            try
            {
                // The spawned key marks that placement happened, and exactly one non-assist Gojo
                // must exist.
                Assert.True(ZoneSystem.instance.GetGlobalKey(GojoNpc.SpawnedKey));
                Assert.Single(UnityEngine.Object.FindObjectsOfType<GojoBoss>(), b => !b.IsAssist);
                // His home lies within 17 units of the world origin, measured on the ground plane
                // only.
                Assert.True(new Vector2(g.Home.x, g.Home.z).magnitude <= 17f);
                // The map pin list is a private field, so it is read through Harmony's
                // AccessTools.
                var pins = (System.Collections.IList)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);
                var pin = pins.Cast<Minimap.PinData>().Single(x => x.m_name == Core.L.T("五條悟"));
                // The pin sits at (0, 40, 0), not at his home.
                Assert.Equal(new Vector3(0f, 40f, 0f), pin.m_pos);

                // He loiters around his home while the player keeps away.
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 20f);
                Vector3 start = g.transform.position;
                // Polls in half-second steps, at most 40 of them (20 s), and stops as soon as he
                // has moved 0.5 units from where he stood.
                for (int i = 0; i < 40 && Vector3.Distance(start, g.transform.position) < 0.5f; i++) TestGame.Type("wait 0.5");
                Assert.True(Vector3.Distance(start, g.transform.position) >= 0.5f, "Gojo never walked");
                // Loitering keeps him within 7.5 units of home.
                Assert.True(Vector3.Distance(g.Home, g.transform.position) < 7.5f);

                // Idle he takes no damage, gets no enemy HUD and no level.
                var c = g.GetComponent<Character>();
                float hp = c.GetHealth();
                // A 500-damage hit from two units away leaves an idle Gojo's health unchanged.
                Hit(g, 500f, 2f);
                Assert.Equal(hp, c.GetHealth());
                // The enemy HUD list is private too; an idle Gojo must not appear in it.
                var huds = (System.Collections.IEnumerable)HarmonyLib.AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance);
                Assert.DoesNotContain(c, huds.Cast<Character>());
                // A copy spawned with extra arguments (count 1, level 3) still has max health
                // 1,000,000, so a level adds nothing to it.
                TestGame.Type("spawn JJK_Gojo 1 3");
                var copy = UnityEngine.Object.FindObjectsOfType<GojoBoss>().Single(b => b != g && !b.IsAssist);
                Assert.Equal(1_000_000f, copy.GetComponent<Character>().GetMaxHealth());
                ZNetScene.instance.Destroy(copy.gameObject);

                // Gone while the player is near the temple, he is placed again.
                ZNetScene.instance.Destroy(g.gameObject);
                // Over ten seconds the spawner notices he is missing, logs it and places a single
                // new Gojo.
                string log = TestGame.Type("wait 10");
                Assert.Contains("Gojo NPC missing near start temple, respawning", log);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<GojoBoss>(), b => !b.IsAssist);
            }
            finally { CleanUp(); }
        }

        // ---------------- J28 ----------------

        [Fact]
        public void PressingEOnGojoOpensHisDialogWhoseChallengeTakesTheMaterialsAndStartsTheFight()
        {
            var g = Gojo();
            var p = TestGame.Player;
            try
            {
                // Starts 3.1 units in front of him; the short walk forward brings up his hover
                // prompt.
                Stand(g, new Vector3(0f, 0f, -3.1f));
                Assert.Contains("Gojo Satoru | [<color=yellow><b>E</b></color>] Talk", TestGame.Type("hold W", "wait 0.3", "release W", "screen"));
                string screen = TestGame.Type("press E", "screen");
                Assert.Contains("Awaken Cursed Energy", screen);
                Assert.True(GojoDialog.IsOpen);

                // Awakening marks the player in m_customData; the finally removes the key again.
                TestGame.Type("click Awaken");
                Assert.True(p.m_customData.ContainsKey("jjk_awakened"));

                // The beginner guide has five pages: four Next clicks reach page 5 and "first
                // page" goes back to 1.
                TestGame.Type("click Beginner");
                Assert.Contains(" 1 / 5", TestGame.Type("screen"));
                Assert.Contains(" 5 / 5", TestGame.Type("click Next", "click Next", "click Next", "click Next", "screen"));
                Assert.Contains(" 1 / 5", TestGame.Type("click first page", "screen"));
                TestGame.Type("click Back");

                // The challenge button stays off until the materials are there; then they are spent and the fight is on.
                TestGame.Type("click Unseal");
                // Without materials the Offer button cannot be clicked; after jjk_mats it can, and
                // the offer closes the dialog, puts him in Prepare and uses up all wood and resin.
                Assert.Contains("no button", TestGame.Type("click Offer"));
                TestGame.Type("jjk_mats");
                Assert.Contains("[click] Offer", TestGame.Type("click Offer"));
                Assert.False(GojoDialog.IsOpen);
                Assert.Equal(BossState.Prepare, g.State);
                Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
                Assert.Equal(0, p.GetInventory().CountItems("$item_resin"));
                // Resets him to idle so the dialog can be opened again below.
                TestGame.Type("jjk_boss reset");

                // Esc and distance close it.
                Stand(g, new Vector3(0f, 0f, -2.5f));
                TestGame.Type("press E");
                Assert.True(GojoDialog.IsOpen);
                TestGame.Type("press Escape");
                Assert.False(GojoDialog.IsOpen);
                TestGame.Type("press E");
                Assert.True(GojoDialog.IsOpen);
                // Moving nine more units back, to about 11.5 units away, closes the dialog within
                // a frame.
                p.transform.position += new Vector3(0f, 0f, -9f);
                TestGame.Type("wait 0.1");
                Assert.False(GojoDialog.IsOpen);
            }
            finally { GojoDialog.Close(); p.m_customData.Remove("jjk_awakened"); CleanUp(); }
        }

        // ---------------- J29 ----------------

        [Fact]
        public void TheFightHurtsThePlayerAndHisDeathDropsTheSetAndSetsTheKey()
        {
            var g = Gojo();
            var p = TestGame.Player;
            try
            {
                // Five units away, well inside his reach, so his strikes land within three
                // seconds.
                Stand(g, new Vector3(0f, 0f, 5f));
                float hp = p.GetHealth();
                Assert.Contains("fight", TestGame.Type("jjk_boss fight"));
                TestGame.Type("wait 3");
                Assert.True(p.GetHealth() < hp, "his strikes never hit the player");
                // At full health the fight is in phase 0.
                Assert.Contains("phase=0", Status());

                Assert.Contains("killed", TestGame.Type("jjk_boss kill"));
                // The death line plays within 10.5 s of the kill, and by then the five set items
                // lie within five units of him and the beaten key is set.
                Assert.Contains("Boss say: clip=boss/death2", TestGame.Type("wait 10.5"));
                var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, g.transform.position) < 5f).ToList();
                foreach (var item in new[] { "JJK_SixEyesBlindfold", "JJK_GojoCoat", "JJK_GojoPants", "JJK_InfinityMantle", "JJK_Limitless" })
                    Assert.Contains(drops, d => d.name.StartsWith(item));
                Assert.True(ZoneSystem.instance.GetGlobalKey(GojoBoss.BeatenKey));
                // Drops are destroyed and the beaten key is removed in the finally, so later tests
                // start without them.
                foreach (var d in drops) ZNetScene.instance.Destroy(d.gameObject);
            }
            finally { CleanUp(GojoBoss.BeatenKey); }
        }

        // ---------------- the rules the fight rests on ----------------

        [Fact]
        public void PhasesFollowHealthThresholds()
        {
            var g = Gojo();
            try
            {
                // Keeps the player 70 units from his home during the fight.
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight");
                float max = g.PublicMaxHp;
                // The phase follows health fraction: 0.66 gives 0, 0.65 and 0.31 give 1, 0.30
                // gives 2, so phase 1 starts at 65 % and phase 2 at 30 %.
                foreach (var (frac, phase) in new[] { (0.66f, 0), (0.65f, 1), (0.31f, 1), (0.30f, 2) })
                {
                    Z(g).Set("jjk_hp", max * frac);
                    Assert.Contains("phase=" + phase, Status());
                }
                // The screen numbers phases from one, so phase=2 shows as Phase 3.
                Assert.Contains("[screen] Phase 3", TestGame.Type("wait 0.5", "screen"));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void InfinityChargesAbsorbWholeHitsRefillEachPhaseAndTheBarShowsChargesLeft()
        {
            var g = Gojo();
            try
            {
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                // The shield bar is the RectTransform named Shield under one named Bg; its
                // anchorMax.x is the fraction of charges left.
                var bar = UnityEngine.Object.FindObjectsOfType<RectTransform>().Single(r => r.name == "Shield" && r.parent && r.parent.name == "Bg");
                // A fight starts with two charges and a full bar.
                Assert.Equal(2f, Shield(g));
                Assert.Equal(1f, bar.anchorMax.x, 3);

                Hit(g, 2f, 2f);                   // under 3: no charge spent
                Assert.Equal(2f, Shield(g));
                Hit(g, 5000f, 2f);                // one whole hit absorbed
                Hit(g, 5000f, 2f);                // the same volley (within 0.25 s) spends no second charge
                Assert.Equal(1f, Shield(g));
                Assert.Equal(g.PublicMaxHp, Hp(g));
                // After a frame the bar shows 1 of 2 charges as 0.5.
                TestGame.Type("wait 0.1");
                Assert.Equal(0.5f, bar.anchorMax.x, 3);

                // Waiting past the 0.25 s volley window lets the next hit spend the last charge,
                // and health is still untouched.
                TestGame.Type("wait 0.3");
                Hit(g, 5000f, 2f);
                Assert.Equal(0f, Shield(g));
                Assert.Equal(g.PublicMaxHp, Hp(g));

                // Dropping to 60 % health crosses into phase 1, which refills the shield to two.
                TestGame.Type("jjk_boss hp60", "wait 0.1");
                Assert.Equal(2f, Shield(g));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void HitsOnHimAreCappedWeakenedAtRangeAndMonstersGetAFlatOneAndAReflection()
        {
            var g = Gojo();
            try
            {
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                // The shield is emptied so every hit reaches his health.
                Z(g).Set("jjk_shield", 0f);
                float max = g.PublicMaxHp, hp = Hp(g);

                Hit(g, 100000f, 2f);              // capped at BossHitCap (3 %) of his max health
                Assert.Equal(hp - max * 0.03f, Hp(g), 1);
                hp = Hp(g);
                // A 100-damage hit from 2 units lands in full.
                Hit(g, 100f, 2f);
                Assert.Equal(hp - 100f, Hp(g), 1);
                hp = Hp(g);
                Hit(g, 100f, 20f);                // beyond InfinityRange: x0.2
                Assert.Equal(hp - 20f, Hp(g), 1);

                hp = Hp(g);
                TestGame.Type("spawn Boar");
                // With the boar as attacker he loses exactly 1 health, and the boar takes back the
                // larger of 1 and 4 % of its max health; a boar with 10 max health would lose
                // max(1, 0.4) = 1.
                var boar = UnityEngine.Object.FindObjectsOfType<Character>().First(c => c.name.StartsWith("Boar"));
                float boarHp = boar.GetHealth();
                Hit(g, 100f, 2f, boar);
                Assert.Equal(hp - 1f, Hp(g), 1);
                Assert.Equal(boarHp - Mathf.Max(1f, boar.GetMaxHealth() * 0.04f), boar.GetHealth(), 1);
                ZNetScene.instance.Destroy(boar.gameObject);
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void HisHitsOnThePlayerAreCappedAndUnarmedOnesDropped()
        {
            var g = Gojo();
            var p = TestGame.Player;
            try
            {
                p.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                var boss = g.GetComponent<Humanoid>();
                float hp = p.GetHealth();
                // His unarmed hits on the player are dropped entirely, even at 1000 damage.
                var hit = new HitData { m_skill = Skills.SkillType.Unarmed, m_dir = Vector3.forward };
                hit.m_damage.m_blunt = 1000f;
                hit.SetAttacker(boss);
                p.Damage(hit);
                Assert.Equal(hp, p.GetHealth());

                // A clubs hit does hurt, but by no more than PlayerHitCap of the player's max
                // health, with 0.01 of tolerance.
                hit = new HitData { m_skill = Skills.SkillType.Clubs, m_dir = Vector3.forward };
                hit.m_damage.m_blunt = 1000f;
                hit.SetAttacker(boss);
                p.Damage(hit);
                Assert.True(p.GetHealth() < hp);
                Assert.True(hp - p.GetHealth() <= p.GetMaxHealth() * BossConfig.PlayerHitCap.Value + 0.01f);
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void TheReverseHealTriggersOnceAtThirtyPercentThenHeCanDie()
        {
            var g = Gojo();
            try
            {
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                float max = g.PublicMaxHp;
                // 33 % is inside phase 1, whose shield refill has to run before the shield is
                // broken.
                Z(g).Set("jjk_hp", max * 0.33f);
                TestGame.Type("wait 0.1");        // phase 1 refills the shield; break it
                Z(g).Set("jjk_shield", 0f);

                Hit(g, 100f, 2f);                 // 32 %: nothing yet
                Assert.Equal(max * 0.33f - 100f, Hp(g), 1);
                // A 3 % hit takes him under 30 %, which starts the reverse technique in place of
                // the loss; his health at that moment is kept to check invulnerability.
                Hit(g, max * 0.03f, 2f);          // to 29 %: reverse technique instead
                float healingFrom = Hp(g);
                Assert.Contains("(invulnerable)", TestGame.Type("wait 0.1", "screen"));
                Hit(g, 500f, 2f);                 // invulnerable while healing
                Assert.Equal(healingFrom, Hp(g));

                // After the heal his health is 30 % plus HealFraction of his max, counted from the
                // threshold rather than from where he fell, and the shield is back at two charges.
                TestGame.Type("wait 5.5");
                Assert.Equal(max * (0.3f + BossConfig.HealFraction.Value), Hp(g), 1);
                Assert.Equal(2f, Shield(g));

                // With the heal used, 50 health and no shield, a 100-damage hit puts him in Dying.
                Z(g).Set("jjk_shield", 0f);
                Z(g).Set("jjk_hp", 50f);
                Hit(g, 100f, 2f);                 // the heal is spent: he goes down
                Assert.Equal(BossState.Dying, g.State);
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void EachBeatenVanillaBossWeakensHim()
        {
            var g = Gojo();
            try
            {
                // All four vanilla keys are set before the fight starts, so the weakening is
                // applied when it begins.
                foreach (var k in Vanilla4) ZoneSystem.instance.SetGlobalKey(k);
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 70f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                // Each beaten boss takes WeakHp off his max health and WeakDamage off his damage
                // scale, here four times over.
                Assert.Equal(BossConfig.Hp.Value * (1f - 4 * BossConfig.WeakHp.Value), g.PublicMaxHp, 1);
                Assert.Equal(1f - 4 * BossConfig.WeakDamage.Value, g.DamageScale, 3);
                Assert.Equal(1f, Shield(g));      // one charge fewer from three beaten bosses on

                // With four keys he has no reverse heal, so a hit below his 50 health goes
                // straight to Dying.
                Z(g).Set("jjk_shield", 0f);
                Z(g).Set("jjk_hp", 50f);
                Hit(g, 100f, 2f);                 // from four on, no reverse heal
                Assert.Equal(BossState.Dying, g.State);
            }
            finally { CleanUp(Vanilla4); }
        }

        [Fact]
        public void AFallenPlayerInsideTheArenaEndsTheFight()
        {
            var g = Gojo();
            GameObject other = null;
            try
            {
                // The test player stays 100 units away while a second Player, placed 10 units from
                // his home, is the one who falls.
                TestGame.Player.transform.position = g.Home + new Vector3(0f, 0f, 100f);
                TestGame.Type("jjk_boss fight", "wait 0.1");
                Z(g).Set("jjk_hp", g.PublicMaxHp * 0.5f);
                other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), g.Home + new Vector3(0f, 0f, 10f), Quaternion.identity);
                // A hit with no attacker, large enough to kill the new player.
                var hit = new HitData();
                hit.m_damage.m_blunt = 10000f;
                other.GetComponent<Player>().Damage(hit);
                Assert.True(other.GetComponent<Player>().IsDead());
                // A fight at half health ends within 0.2 s: he goes back to idle at full health.
                TestGame.Type("wait 0.2");
                Assert.Equal(BossState.Idle, g.State);
                Assert.Equal(g.PublicMaxHp, Hp(g));
            }
            finally { if (other) ZNetScene.instance.Destroy(other); CleanUp(); }
        }
    }
}
