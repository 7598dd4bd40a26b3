/*
 * Checks the plugin against the running game through TestGame, which types console and input
 * commands and returns what they printed. The tests cover startup, the config file, localisation
 * and one VFX round trip. Each test first types "wait 0.1", and any test that changes shared state
 * (config binding, debug logging, language, a Harmony patch) puts it back in a finally block.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.VFX;
using UnityEngine;
using Xunit;

namespace JujutsuValheim.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginAwakeRunsToItsEnd()
        {
            TestGame.Type("wait 0.1");
            Assert.Contains("Jujutsu Valheim 1.1.0 loaded", TestGame.Output);
            // Pins the number of console commands Jotunn holds at 18, so adding or removing a
            // command means changing this number.
            Assert.Equal(18, Jotunn.Managers.CommandManager.Instance.Commands.Count);
            // GetPatchInfo lists every patch on Player.Awake, and its Owners are the Harmony ids
            // that applied them.
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Awake"));
            Assert.Contains("kestrel.jujutsuvalheim", patched.Owners);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("JJK_Limitless"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("JJK_Gojo"));
        }

        [Fact]
        public void ConfigFileHoldsEverySectionAndAnEditedValueIsReadOnTheNextStart()
        {
            TestGame.Type("wait 0.1");
            // The config file takes its name from the plugin's Harmony id and sits in BepInEx's
            // config folder.
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "kestrel.jujutsuvalheim.cfg");
            string text = File.ReadAllText(file);
            foreach (var section in new[] { "CursedEnergy", "Blue", "BlackFlash", "Boss", "Sukuna", "Mahoraga", "Arena" })
                Assert.Contains("[" + section + "]", text);

            string copy = Path.Combine(Path.GetTempPath(), "jjk-edited.cfg");
            // Replace edits every "Max = 100" in the text, and the assertion below expects CEMax
            // to be among them.
            File.WriteAllText(copy, text.Replace("Max = 100", "Max = 250"));
            try
            {
                // Binding a ConfigFile on the edited copy re-points every JJKConfig entry at it,
                // so CEMax reads 250.
                JJKConfig.Bind(new ConfigFile(copy));
                Assert.Equal(250f, JJKConfig.CEMax.Value);
            }
            finally { JJKConfig.Bind(new ConfigFile(file)); File.Delete(copy); }
        }

        [Fact]
        public void LanguageFollowsTheGameSelectionAndMissingKeysAreLoggedOnce()
        {
            TestGame.Type("wait 0.1");
            // The missing-key log is checked with debug logging on, and the old value is restored
            // in finally.
            bool debug = JJKConfig.DebugLogging.Value;
            try
            {
                JJKConfig.DebugLogging.Value = true;
                TestGame.Type("language English", "wait 4");
                Assert.Equal(L.En, L.Lang);
                // Under English the key maps to a different string.
                Assert.NotEqual("五條悟", L.T("五條悟"));
                // Only output written after this mark is searched.
                int mark = TestGame.Output.Length;
                // The same missing key is looked up twice, and the check below accepts exactly one
                // log line, so the second lookup must stay silent.
                L.T("不在表中的字串"); L.T("不在表中的字串");
                Assert.Single(TestGame.Output.Substring(mark).Split('\n'), l => l.Contains("Lang missing: 不在表中的字串"));

                Assert.Contains("Language: Chinese -> zh-Hans", TestGame.Type("language Chinese", "wait 4"));
                Assert.Equal(LangHans.Table["五條悟"], L.T("五條悟"));
                TestGame.Type("language Chinese_Trad", "wait 4");
                // Traditional Chinese returns the key unchanged, so the keys themselves serve as
                // that language's text.
                Assert.Equal("五條悟", L.T("五條悟"));
            }
            finally { JJKConfig.DebugLogging.Value = debug; TestGame.Type("language English", "wait 4"); }
        }

        /// <summary>
        /// Harmony postfixes must be static, so the call count lives in a static field; it is never
        /// reset, so it covers every patched call in this process.
        /// </summary>
        static int _delivered;
        static void Delivered() => _delivered++;

        [Fact]
        public void VfxMessageTravelsThroughTheRoutedRpc()
        {
            TestGame.Type("wait 0.1");
            var at = new Vector3(3f, 41f, 5f);
            var spy = new Harmony("start.tests.vfx");
            spy.Patch(AccessTools.Method(typeof(TechniqueNetwork), "OnVfx"), postfix: new HarmonyMethod(typeof(StartTests), nameof(Delivered)));
            // UnpatchAll with this spy's id removes only the spy's postfix and leaves the plugin's
            // own patches in place.
            try { TechniqueNetwork.BroadcastVfx(VfxKind.BlackSpark, at, 1f, 0.5f); }
            finally { spy.UnpatchAll(spy.Id); }
            Assert.Equal(1, _delivered);                                      // its handler, not the local fallback
            // The spark is found by its exact object name and must sit at the point that was
            // broadcast.
            var spark = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "JJK_BlackSpark");
            Assert.NotNull(spark);
            Assert.Equal(at, spark.position);
        }
    }
}
