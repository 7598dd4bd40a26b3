/*
 * Checks cursed energy by typing command lines into the running game with TestGame.Type and
 * reading back what it prints. The tests cover regeneration in and out of combat, the sync to the
 * player's ZDO, the technique hotkeys, the coat's raise of the maximum, and saving across two
 * separate host processes. Every test shares one player and its CursedEnergy. So each test that
 * changes a config value puts it back in a finally block, and Hotkeys also waits out cooldowns
 * before the next test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Gojo;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>Cursed energy (J17) and the technique hotkeys (J18).</summary>
    public class EnergyTests
    {
        /// <summary>
        /// Looks up the energy of the shared test player on every read, so each assert sees the
        /// current value and not a copy taken earlier.
        /// </summary>
        static CursedEnergy.CursedEnergy CE => CursedEnergy.CursedEnergy.For(TestGame.Player);

        /// <summary>
        /// Takes the last "CE x/" match because one output can hold several readings: "CE 10.0/100
        /// … CE 25.0/100" yields 25. The invariant culture makes "." the decimal separator whatever
        /// the machine locale.
        /// </summary>
        static float Printed(string output) =>
            float.Parse(Regex.Matches(output, @"CE ([\d.]+)/").Last().Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Types the lines with hotkeys on (or off), then waits out the cooldowns they started.</summary>
        static string WithHotkeys(params string[] lines) => Hotkeys(true, lines);
        /// <summary>
        /// The old setting is saved first, and the finally block restores it even if Type throws.
        /// The "wait 3" that follows lets any cooldown started by the typed lines run out, so a
        /// later test's cast is not refused.
        /// </summary>
        static string Hotkeys(bool on, params string[] lines)
        {
            bool hotkeys = JJKConfig.EnableHotkeys.Value;
            try { JJKConfig.EnableHotkeys.Value = on; return TestGame.Type(lines); }
            finally { JJKConfig.EnableHotkeys.Value = hotkeys; TestGame.Type("wait 3"); }
        }

        [Fact]
        public void EnergyRegeneratesIsSyncedAndShowsOnTheBar()
        {
            string output = TestGame.Type("wait 5", "jjk_ce 10", "wait 3", "jjk_ce", "screen");
            // Worked example: the energy is set to 10, then 3 s at 5 per second gives 25. The
            // range allows for frame timing.
            Assert.InRange(Printed(output), 24.5f, 26f);   // 5 per second out of combat
            // The bar shows the current value floored to an integer and the maximum with no
            // decimals.
            Assert.Contains($"[screen] {UnityEngine.Mathf.FloorToInt(CE.Current)} / {CE.Max:0}", output);
            var zdo = TestGame.Player.GetComponent<ZNetView>().GetZDO();
            // The ZDO value may trail the live value by one sync interval: 0.25 s at 5 per second
            // is 1.25, inside the 1.5 allowed.
            Assert.InRange(zdo.GetFloat(CursedEnergy.CursedEnergy.ZdoKeyCurrent), CE.Current - 1.5f, CE.Current);   // synced every 0.25 s
            Assert.Equal(CE.Max, zdo.GetFloat(CursedEnergy.CursedEnergy.ZdoKeyMax));
        }

        [Fact]
        public void TestKeyCastsTheTestTechnique()
        {
            // Fills the energy to the maximum so the technique's cost can be paid.
            TestGame.Type("jjk_ce " + CE.Max);
            string output = WithHotkeys("press Y", "screen");
            Assert.Contains("Cast test by", output);
            Assert.Contains(L.F("{0}  -{1:0} 咒力", new object[] { L.T("測試術式"), JJKConfig.TestTechniqueCost.Value }), output);
            // After the cost is paid, regeneration may add a little back before the read, so up to
            // 8 extra is allowed.
            Assert.InRange(CE.Current, CE.Max - JJKConfig.TestTechniqueCost.Value, CE.Max - JJKConfig.TestTechniqueCost.Value + 8f);
        }

        [Fact]
        public void HotkeysAreOffByTheSettingOrWhileTheConsoleIsOpen()
        {
            TestGame.Type("jjk_ce " + CE.Max);
            // With the setting off, pressing Y must not cast.
            Assert.DoesNotContain("Cast test", Hotkeys(false, "press Y"));
            try
            {
                // With the setting on, an open console must still stop the hotkey. The finally
                // block hides the console again for the other tests.
                global::Console.instance.SetVisible(true);
                Assert.DoesNotContain("Cast test", WithHotkeys("press Y"));
            }
            finally { global::Console.instance.SetVisible(false); }
        }

        [Fact]
        public void BlueKeyCastsStandardOrMaximumWithTheModifierAndTheRedKeyStartsACharge()
        {
            // Four settings are changed below; all four are restored in the finally block.
            bool blindfold = JJKConfig.RequireBlindfold.Value, hotkeys = JJKConfig.EnableHotkeys.Value;
            float cd = JJKConfig.BlueCooldown.Value, maxCd = JJKConfig.BlueMaxCooldown.Value;
            try
            {
                JJKConfig.RequireBlindfold.Value = false; JJKConfig.EnableHotkeys.Value = true;
                // Zero cooldowns let the two Blue casts run back to back.
                JJKConfig.BlueCooldown.Value = JJKConfig.BlueMaxCooldown.Value = 0f;
                TestGame.Type("jjk_ce " + CE.Max);
                // Shift+T must give blue_max and T alone plain blue. The energy is refilled before
                // N is held to start the charge.
                string output = TestGame.Type("hold LeftShift", "press T", "release LeftShift", "press T", "jjk_ce " + CE.Max, "hold N");
                Assert.Contains("Cast blue_max by", output);
                Assert.Contains("Cast blue by", output);
                Assert.True(BlueCharge.Charging);
            }
            finally
            {
                // Removes the orbs left by the casts and releases N, so nothing carries into the
                // next test.
                foreach (var orb in UnityEngine.Object.FindObjectsOfType<BlueProjectile>()) UnityEngine.Object.Destroy(orb.gameObject);
                TestGame.Type("release N", "wait 0.5");
                JJKConfig.RequireBlindfold.Value = blindfold; JJKConfig.EnableHotkeys.Value = hotkeys;
                JJKConfig.BlueCooldown.Value = cd; JJKConfig.BlueMaxCooldown.Value = maxCd;
            }
            Assert.False(BlueCharge.Charging);   // no staff: the charge lapses without a cast
        }

        [Fact]
        public void RegenerationUsesTheCombatRateForTheWindowAfterAHitOrASpend()
        {
            float window = JJKConfig.CombatWindowSeconds.Value;
            var p = TestGame.Player;
            float hp = p.GetHealth();
            try
            {
                // A 1 s window keeps the waits short. The first "wait 1.2" gets past any combat
                // window left by an earlier test.
                JJKConfig.CombatWindowSeconds.Value = 1f;
                TestGame.Type("wait 1.2", "jjk_ce 10");
                Assert.Contains("combat=False", TestGame.Type("jjk_ce"));
                var hit = new HitData();
                hit.m_damage.m_damage = 5f;
                // Taking damage must open the combat window.
                p.Damage(hit);
                Assert.True(p.GetHealth() < hp);
                TestGame.Type("wait 0.1");
                float a = CE.Current;
                TestGame.Type("wait 0.5");
                // 0.5 s at 2 per second is 1.0.
                Assert.InRange(CE.Current - a, 0.9f, 1.1f);     // 2 per second in combat
                // 0.1 + 0.5 + 0.6 = 1.2 s after the hit, which is past the 1 s window.
                TestGame.Type("wait 0.6");
                Assert.False(CE.InCombat);
                a = CE.Current;
                TestGame.Type("wait 0.5");
                // 0.5 s at 5 per second is 2.5.
                Assert.InRange(CE.Current - a, 2.4f, 2.6f);     // 5 per second out of combat

                // Spending energy on a cast must also mark combat.
                string output = WithHotkeys("jjk_ce 50", "press Y", "jjk_ce");
                Assert.Contains("combat=True", output);
            }
            finally { JJKConfig.CombatWindowSeconds.Value = window; p.SetHealth(hp); }
        }

        [Fact]
        public void TheCoatRaisesTheMaximumWhichCapsTheEnergy()
        {
            var p = TestGame.Player;
            float max = JJKConfig.CEMax.Value;
            Assert.Equal(max, CE.Max);
            var coat = p.GetInventory().AddItem("JJK_GojoCoat", 1, 1, 0, 0L, "");
            try
            {
                p.EquipItem(coat);
                // Equipping the coat must add 50 to the maximum.
                Assert.Equal(max + 50f, CE.Max);
                // 1000 is above any maximum here, so the value is clamped to Max.
                TestGame.Type("jjk_ce 1000");
                Assert.Equal(CE.Max, CE.Current);
            }
            finally { p.UnequipItem(coat); p.GetInventory().RemoveItem(coat); TestGame.Type("wait 0.1"); }
            // After the coat comes off, the current value must drop back to the old maximum. The
            // "wait 0.1" in the finally block gives that time to happen.
            Assert.Equal(max, CE.Current);
        }

        [Fact]
        public void TheSavedEnergyIsFoundOnTheNextStart()
        {
            // A fresh folder for each run keeps the two host starts from finding any other save.
            // It is deleted recursively at the end.
            string folder = Path.Combine(Path.GetTempPath(), "jjk-energy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // With no save yet, the first start loads 100/100. It then sets 42, and on quit it
                // writes the character file into the folder.
                string first = RunHost(folder, "jjk_ce 42");
                Assert.Contains("Cursed energy loaded: 100/100", first);
                Assert.True(File.Exists(Path.Combine(folder, "characters", "Player.fch")));
                string second = RunHost(folder, "jjk_ce");
                // The loaded value may carry a fraction. The 42 to 43 range allows for
                // regeneration between the load and the query.
                Assert.Matches(@"Cursed energy loaded: 42(\.\d+)?/100", second);
                Assert.InRange(Printed(second), 42f, 43f);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>A separate start of the host in that working folder, fed the lines, quit at their end.</summary>
        static string RunHost(string folder, params string[] lines)
        {
            // Runs the host assembly with the dotnet executable named in DOTNET_HOST_PATH, or
            // "dotnet" if that is unset. The working folder decides where the save is written.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", typeof(Host).Assembly.Location)
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using var host = Process.Start(start);
            foreach (var line in lines) host.StandardInput.WriteLine(line);
            // Closing stdin marks the end of the lines. Reading stdout to its end before
            // WaitForExit keeps a full output pipe from blocking the child.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
    }
}
