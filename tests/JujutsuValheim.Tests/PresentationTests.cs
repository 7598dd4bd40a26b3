/*
 * Exercises the mod's presentation layer inside a running game host: glTF boss models and static
 * previews, flipbook and broadcast effects, WAV loading and sound placement, combat music priority
 * and ducking, and HUD text and bars. Each test drives the game through TestGame.Type console
 * commands and "wait" steps. It then inspects the live scene, the accumulated TestGame.Output log,
 * or the text on screen through Host.Screen. Log checks take Output.Length as a mark before acting
 * and search only the text after it, so lines from earlier tests do not count. Helpers at the end
 * build inputs in memory, a small skinned GLB rig and WAV files with chosen headers, and write
 * them to the temp folder or the sound folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using JujutsuValheim.Audio;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using UnityEngine;
using Xunit;

namespace JujutsuValheim.Tests
{
    /// <summary>Models, effects, sounds, music and HUD (J38-J42) on the placeholder art shipped beside the DLL.</summary>
    public class PresentationTests
    {
        /// <summary>
        /// Returns a point the given distance along the player's facing. Tests place effects and
        /// bosses there so they land in front of the camera.
        /// </summary>
        static Vector3 Ahead(float metres) => TestGame.Player.transform.position + TestGame.Player.transform.forward * metres;
        /// <summary>
        /// The folder of the assembly that holds AudioBank. The tests expect the shipped models and
        /// sounds there, for example models/gojo.glb under it.
        /// </summary>
        static string Dll => Path.GetDirectoryName(typeof(AudioBank).Assembly.Location);

        // ---------------- J38 models ----------------

        [Fact]
        public void GojoAndSukunaTakeTheirBossModelsAndTheStaticModelsPreview()
        {
            // Spawns a Gojo through the console command and finds its BossModel. The finally block
            // destroys it and waits 0.1 s so the destruction settles before the Sukuna check.
            var gojo = Spawn("jjk_gojo");
            try
            {
                var model = gojo.GetComponent<BossModel>();
                Assert.True(model.Ok);
                Assert.Contains("Gojo model loaded: " + Path.Combine(Dll, "models", "gojo.glb"), TestGame.Output);
                // The shipped Gojo model has exactly one skinned mesh, and HandBone(true) must
                // resolve a bone on it.
                Assert.Single(model.ModelRoot.GetComponentsInChildren<SkinnedMeshRenderer>());
                Assert.NotNull(model.HandBone(true));
                // Each preview command loads a static model and logs its triangle count. "tris=1"
                // is what this test expects of all three shipped files. "jjk_model clear" removes
                // the previews.
                string said = TestGame.Type("jjk_model shrine", "jjk_model mahoraga", "jjk_model finger", "jjk_model clear");
                foreach (var m in new[] { "shrine", "mahoraga", "finger" }) Assert.Contains("[JJK] " + m + ": tris=1", said);
                Assert.Contains("previews cleared", said);
            }
            finally { ZNetScene.instance.Destroy(gojo); TestGame.Type("wait 0.1"); }
            // Runs after the Gojo is gone, so the Sukuna log line is searched only in the text
            // printed during its own wait.
            Assert.Contains("Sukuna model loaded: " + Path.Combine(Dll, "sukuna.glb"), SukunaPrefabModelLog());
        }

        // The Sukuna boss takes its model the same way; one from the registered prefab far from the player shows it
        // without starting a fight.
        static string SukunaPrefabModelLog()
        {
            // At 400 m the boss is far from the player, as the comment above requires. The
            // half-second wait gives its model time to load and log, and the returned text is that
            // wait's output only.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("JJK_Sukuna"), Ahead(400f), Quaternion.identity);
            try { return TestGame.Type("wait 0.5"); }
            finally { ZNetScene.instance.Destroy(go); TestGame.Type("wait 0.1"); }
        }

        /// <summary>
        /// Builds a 21-bone rig in memory with SkinnedGlb, then checks with worked numbers how
        /// GltfLoader converts it from glTF space to Unity space.
        /// </summary>
        [Fact]
        public void TheGlbLoaderReadsTheSkinTextureAndClipsOfAModelTheTestBuilds()
        {
            string path = TempFile("glb", SkinnedGlb(Mixamo, withTexture: true));
            var parent = new GameObject("GlbTest");
            try
            {
                // Build returns a root object, a map from bone name to transform, and the vertical
                // extent of the mesh.
                var res = GltfLoader.Build(path, parent.transform);
                // glTF's +X (the figure's left) becomes Unity's -X; the bind poses match the joints.
                var hand = res.Bones["mixamorig:LeftHand"];
                // LeftHand sits at glTF x = +0.7, y = 1.45 in Pos. The X mirror gives -0.7 and
                // leaves Y alone.
                Assert.Equal(-0.7f, hand.position.x, 3);
                Assert.Equal(1.45f, hand.position.y, 3);
                var smr = res.Root.GetComponentInChildren<SkinnedMeshRenderer>();
                // All 21 skin joints become renderer bones. The hips are the root bone: joint 0,
                // the only parentless entry in Parent.
                Assert.Equal(21, smr.bones.Length);
                Assert.Same(res.Bones["mixamorig:Hips"], smr.rootBone);
                int i = Array.IndexOf(smr.bones, hand);
                // Each joint's inverse bind matrix is a pure translation by minus its position, so
                // it carries the bone's world position back to the origin. Passing here shows the
                // mirror was applied to the bind poses as well.
                Assert.True((smr.sharedMesh.bindposes[i].MultiplyPoint3x4(hand.position) - Vector3.zero).magnitude < 1e-4f);
                // Mirroring X flips the winding and V runs the other way; the double-sided material adds the back face.
                Assert.Equal(new[] { 0, 2, 1, 0, 1, 2 }, smr.sharedMesh.triangles);
                // Vertex 2's glTF UV is (1, 1); flipping V as 1 - v gives (1, 0).
                Assert.Equal(new Vector2(1f, 0f), smr.sharedMesh.uv[2]);
                // Every vertex has weights (1, 0, 0, 0), so weight0 is 1 and all the weight goes
                // to joint 0.
                Assert.Equal(1f, smr.sharedMesh.boneWeights[0].weight0);
                // The triangle's Y values are 0, 0 and 1.8, giving MinY 0 and MaxY 1.8.
                Assert.Equal(0f, res.MinY, 3);
                Assert.Equal(1.8f, res.MaxY, 3);
                // The embedded PNG (red top row, blue bottom row) is decoded; texture row 0 is the bottom.
                var tex = (Texture2D)smr.sharedMaterial.mainTexture;
                Assert.Equal((1, 2), (tex.width, tex.height));
                // GetPixel(0, 0) reads the bottom row. Blue there and red at y = 1 show the image
                // was not stored upside down.
                Assert.Equal(new Color(0f, 0f, 1f, 1f), tex.GetPixel(0, 0));
                Assert.Equal(new Color(1f, 0f, 0f, 1f), tex.GetPixel(0, 1));

                // One clip turning the right arm 90 degrees about glTF Z over one second.
                var clip = Assert.Single(GltfLoader.LoadAnimations(path));
                Assert.Equal(("WAVE", 1f), (clip.Name, clip.Length));
                // Bind must come before Sample, so the clip's channels can find their transforms
                // by name in the given bone map.
                clip.Bind(res.Bones);
                var arm = res.Bones["mixamorig:RightArm"];
                // The clip's keys are identity at 0 s and 90 degrees about Z at 1 s. Halfway, the
                // interpolated rotation is 45 degrees.
                clip.Sample(0.5f);
                Assert.Equal(45f, Quaternion.Angle(Quaternion.identity, arm.localRotation), 1);
                Assert.True(arm.localRotation.z < 0f);   // mirrored: a left turn about glTF Z is a right turn in Unity
                // Sampling at 7 s, past the 1 s end, holds the last key of 90 degrees.
                clip.Sample(7f);
                Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, arm.localRotation), 1);

                // The same file as a static model: one MeshRenderer per primitive, textured, bounds from the renderers.
                var st = GltfLoader.BuildStatic(path, 0, 0);
                // Single requires exactly one MeshRenderer for the one primitive. The height of 2
                // is the 1x2 texture.
                var mr = Assert.Single(st.Root.GetComponentsInChildren<MeshRenderer>());
                Assert.Equal(2, mr.sharedMaterial.mainTexture.height);
                Assert.Equal(new[] { 0, 2, 1, 0, 1, 2 }, mr.GetComponent<MeshFilter>().sharedMesh.triangles);
                // Triangles counts the source triangle once, even though the double-sided mesh
                // holds the back face as a second triangle.
                Assert.Equal(1, st.Triangles);
                // The static build is not placed under the parent object, so it is destroyed
                // separately here.
                UnityEngine.Object.Destroy(st.Root);

                // Error paths: not a glb, and a skinned build of a model without a skin.
                Assert.Equal("not a glb file", Assert.Throws<Exception>(() => GltfLoader.Build(TempFile("glb", new byte[40]), parent.transform)).Message);
                // sukuna_finger.glb beside the DLL has no skin, so the skinned Build rejects it
                // with that message.
                Assert.Equal("model has no skin", Assert.Throws<Exception>(() => GltfLoader.Build(Path.Combine(Dll, "sukuna_finger.glb"), parent.transform)).Message);
            }
            finally { UnityEngine.Object.Destroy(parent); TestGame.Type("wait 0.1"); }
        }

        /// <summary>
        /// Points the Gojo model at a file the test writes, through the JJK_GOJO_MODEL environment
        /// variable. The finally block clears the variable so later spawns use the shipped model
        /// again.
        /// </summary>
        [Fact]
        public void BossModelPicksTheRigByBoneNamesDrivesItFromTheVanillaRigAndKeepsTheVanillaLookWithoutAModel()
        {
            try
            {
                Environment.SetEnvironmentVariable("JJK_GOJO_MODEL", TempFile("glb", SkinnedGlb(Mixamo, withTexture: false)));
                var gojo = Spawn("jjk_gojo");
                try
                {
                    // The rig profile is chosen by bone names; the "mixamorig:" names match the
                    // Mixamo profile.
                    Assert.Contains("Gojo model rig profile: Mixamo", TestGame.Output);
                    var model = gojo.GetComponent<BossModel>();
                    Assert.True(model.Ok);
                    var vanilla = gojo.GetComponentsInChildren<Transform>().First(t => t.name == "RightArm");
                    var bone = model.ModelRoot.GetComponentsInChildren<Transform>().First(t => t.name == "mixamorig:RightArm");
                    var before = bone.rotation;
                    // Turns the vanilla RightArm 60 degrees about world Z, then waits a little
                    // over one frame. The mapped model bone must turn by the same 60 degrees in
                    // world space; precision 0 rounds to whole degrees.
                    vanilla.rotation = Quaternion.AngleAxis(60f, Vector3.forward) * vanilla.rotation;
                    TestGame.Type("wait 0.04");
                    Assert.Equal(60f, Quaternion.Angle(before, bone.rotation), 0);
                    // The vanilla body is hidden; only the model's mesh shows.
                    Assert.DoesNotContain(gojo.GetComponentsInChildren<Renderer>(), r => r.enabled && (r is SkinnedMeshRenderer || r is MeshRenderer) && !r.transform.IsChildOf(model.ModelRoot.transform));
                }
                finally { ZNetScene.instance.Destroy(gojo); }

                // A file that is not a glb, and a rig whose bone names match no profile: the vanilla look stays.
                foreach (var (file, said) in new[] { (TempFile("glb", Encoding.ASCII.GetBytes("not a model at all, just text")), "Gojo model failed"),
                                                     (TempFile("glb", SkinnedGlb(Mixamo.Select(n => n.Replace("mixamorig:", "x_")).ToArray(), false)), "Gojo model: too few bones mapped") })
                {
                    Environment.SetEnvironmentVariable("JJK_GOJO_MODEL", file);
                    // Marks the log so the expected failure message is searched only in what this
                    // spawn printed.
                    int mark = TestGame.Output.Length;
                    gojo = Spawn("jjk_gojo");
                    try
                    {
                        Assert.Contains(said, TestGame.Output.Substring(mark));
                        // On failure, Ok stays false and the vanilla skinned renderers stay
                        // enabled. No object named JJK_SukunaModel is left under the boss.
                        Assert.False(gojo.GetComponent<BossModel>().Ok);
                        Assert.Contains(gojo.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.enabled);
                        Assert.Null(gojo.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "JJK_SukunaModel"));
                    }
                    finally { ZNetScene.instance.Destroy(gojo); }
                }
            }
            finally { Environment.SetEnvironmentVariable("JJK_GOJO_MODEL", null); TestGame.Type("wait 0.1"); }
        }

        // ---------------- J39 effects ----------------

        [Fact]
        public void EveryEffectKindSentThroughTheVfxRpcIsBuiltWithoutAnException()
        {
            // Sends every VfxKind value through the network broadcast that techniques use. A 0.1 s
            // wait after each lets each effect be built in turn.
            TestGame.Type("wait 0.1");
            int mark = TestGame.Output.Length;
            var owner = TestGame.Player.GetZDOID();
            var kinds = (VfxKind[])Enum.GetValues(typeof(VfxKind));
            foreach (var k in kinds)
            {
                // Every kind gets the same arguments: a position 6 m ahead, two sizes, a false
                // flag, the player as owner, and a target point 20 m ahead.
                TechniqueNetwork.BroadcastVfx(k, Ahead(6f), 3f, 2f, false, owner, Ahead(20f));
                TestGame.Type("wait 0.1");
            }
            // Pins the enum at 38 members, so adding a kind makes this test fail until the count
            // here is updated.
            Assert.Equal(38, kinds.Length);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("JJK_Flip_"));
            // After 8 s every effect should have ended. The log may hold none of the listed
            // failure words, and no flipbook renderer may remain.
            TestGame.Type("wait 8");
            string log = TestGame.Output.Substring(mark);
            foreach (var bad in new[] { "Exception", "failed", "not found", "missing", "Warn" }) Assert.DoesNotContain(bad, log);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("JJK_Flip_"));
        }

        /// <summary>
        /// Covers the flipbook grid, UV stepping, sizing and facing, and the missing-sheet path.
        /// </summary>
        [Fact]
        public void AFlipbookTakesItsGridFromTheSheetNameAndStepsThroughItsFrames()
        {
            TestGame.Type("wait 0.1");
            // wburst_5x5_256x256.png: 5 x 5 cells; the Domain overlay plays frames 0..22 of it.
            var go = FlipVfx.Spawn("wburst", Ahead(8f), 4f, 1f, new FlipOpts { Additive = true, LastFrame = 22 });
            try
            {
                var m = go.GetComponent<MeshRenderer>().sharedMaterial;
                // A 5 x 5 grid makes each cell 1/5 = 0.2 of the texture in each direction.
                Assert.Equal(new Vector2(0.2f, 0.2f), m.mainTextureScale);
                // Frames run left to right from the top row: frame 0 is the top-left cell.
                Assert.Equal(new Vector2(0f, 0.8f), m.mainTextureOffset);
                TestGame.Type("wait 0.5");
                Assert.NotEqual(new Vector2(0f, 0.8f), m.mainTextureOffset);
                // 4 m wide; the frame's 256x256 from the name keeps it square.
                Assert.Equal((4f, 4f), (go.transform.localScale.x, go.transform.localScale.y));
            }
            finally { UnityEngine.Object.Destroy(go); }
            // A rolled sprite turns about its own facing axis, whichever way the camera looks.
            TestGame.Player.SetLookDir(Vector3.right);
            // Turning the player to +X first shows that the facing follows the camera, not the
            // world axes.
            var billboard = FlipVfx.Spawn("wburst", Ahead(8f), 4f, 1f, new FlipOpts { Roll = 40f });
            var upright = FlipVfx.Spawn("wburst", Ahead(8f), 4f, 1f, new FlipOpts { Roll = 40f, Face = FlipFace.CameraYaw });
            try
            {
                TestGame.Type("wait 0.1");
                var cam = Camera.main.transform;
                // A default sprite faces the camera, and Roll 40 turns its up axis 40 degrees
                // about the camera's forward.
                Assert.True(Vector3.Angle(cam.forward, billboard.transform.forward) < 0.1f);
                Assert.Equal(40f, Vector3.SignedAngle(cam.up, billboard.transform.up, cam.forward), 1);
                // With CameraYaw the sprite turns only about the vertical axis, so its forward
                // stays horizontal.
                Assert.Equal(0f, upright.transform.forward.y, 3);
            }
            finally { UnityEngine.Object.Destroy(billboard); UnityEngine.Object.Destroy(upright); TestGame.Player.SetLookDir(Vector3.forward); }
            // A sheet that is not there gives no effect (callers fall back to their own look), and is looked up once.
            int mark = TestGame.Output.Length;
            Assert.Null(FlipVfx.Spawn("nosuchsheet", Ahead(8f), 4f, 1f));
            Assert.False(FlipVfx.Has("nosuchsheet"));
            // Both Spawn and Has asked for the missing sheet, yet exactly one "sheet not found"
            // line is logged, so the miss is remembered.
            Assert.Single(TestGame.Output.Substring(mark).Split('\n'), l => l.Contains("sheet not found: nosuchsheet"));
            // Lets the earlier effects finish before the next test.
            TestGame.Type("wait 1.2");
        }

        /// <summary>
        /// Samples every JJK_Bolt spark for about 2 s (100 waits of 0.02 s) while the world-cut
        /// charge runs from 4 m to 40 m ahead.
        /// </summary>
        [Fact]
        public void TheWorldCutChargeSparksOnTheGroundUnderItsPath()
        {
            TestGame.Type("wait 0.1");
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleLineWorld, Ahead(4f), 1f, 2f, false, TestGame.Player.GetZDOID(), Ahead(40f));
            var heights = new List<float>();
            for (int i = 0; i < 100; i++)
            {
                TestGame.Type("wait 0.02");
                heights.AddRange(UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "JJK_Bolt").Select(t => t.position.y));
            }
            TestGame.Type("wait 6");
            Assert.NotEmpty(heights);
            // Every sampled spark must sit 0.3 m above the ground height at the 4 m point, to one
            // decimal. The 6 s wait before this lets the effect end first.
            Assert.All(heights, y => Assert.Equal(ZoneSystem.instance.GetGroundHeight(Ahead(4f)) + 0.3f, y, 1));
        }

        // ---------------- J40 sounds ----------------

        [Fact]
        public void SoundsPlayAttachedAtAPointAndGloballyAndBossLinesComeFromTheLinesFile()
        {
            TestGame.Type("wait 0.1");
            var owner = TestGame.Player.GetZDOID();
            // Three broadcasts, one per placement: the blue charge carries its owner, the thunder
            // plays at a point, and the domain opening plays with no position.
            TechniqueNetwork.BroadcastVfx(VfxKind.BlueCharge, Ahead(2f), 1f, 3f, false, owner);
            TechniqueNetwork.BroadcastVfx(VfxKind.Thunder, Ahead(5f), 2f, 1f);
            TechniqueNetwork.BroadcastVfx(VfxKind.Domain, Ahead(2f), 10f, 1f, false, owner);
            try
            {
                // Keeps only sources with a clip. Single fails if a clip name is playing twice or
                // not at all.
                var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.clip).ToList();
                var charge = sources.Single(s => s.clip.name == "blue_charge");
                Assert.StartsWith("JJK_", charge.gameObject.name);
                // Both positional sounds are fully 3D (spatialBlend 1). The domain opening is 2D
                // (0), so it sounds the same everywhere.
                Assert.Equal(1f, charge.spatialBlend);
                var thunder = sources.Single(s => s.clip.name == "sfx/lightning");
                Assert.True((Ahead(5f) - thunder.transform.position).magnitude < 0.01f);
                Assert.Equal(1f, thunder.spatialBlend);
                var open = sources.Single(s => s.clip.name == "domain_open");
                Assert.Equal(0f, open.spatialBlend);
                // The placeholder clips: one silent 16-bit sample at 22050 Hz, mono.
                Assert.Equal((1, 1, 22050), (open.clip.samples, open.clip.channels, open.clip.frequency));

                // Pick chooses a line of a category from the lines file. This category holds the
                // clip path boss/sukuna_open at volume 1.
                var line = BossLines.Pick("sukuna_open");
                Assert.Equal("boss/sukuna_open", line.clip);
                Assert.Equal(1f, line.vol);
                Assert.Contains("Boss lines loaded: 20 in 20 categories", TestGame.Output);
                // These 19 categories plus sukuna_open make the 20 that the load message reports.
                // Each picked clip must load through AudioBank.
                foreach (var cat in new[] { "prepare", "death", "death2", "heal", "gojo_open", "gojo_blue", "gojo_red", "gojo_purple", "gojo_domain",
                                            "gojo_taunt", "sukuna_taunt", "sukuna_shadow", "sukuna_dismantle", "sukuna_fire", "sukuna_world",
                                            "sukuna_domain", "sukuna_domain_end", "sukuna_cleave", "sukuna_death" })
                    Assert.NotNull(AudioBank.Get(BossLines.Pick(cat).clip));
            }
            finally
            {
                // ChargeStop ends the held charge sound. After 3 s the thunder source must also be
                // gone.
                TechniqueNetwork.BroadcastVfx(VfxKind.ChargeStop, Ahead(2f), 0f, 0f, false, owner);
                TestGame.Type("wait 3");
            }
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.clip && s.clip.name == "sfx/lightning");
        }

        /// <summary>
        /// Writes WAVs into AudioBank.Dir under a random tag so the names cannot clash with shipped
        /// sounds. The finally block deletes them.
        /// </summary>
        [Fact]
        public void OnlySixteenBitWavsLoadAndTheirDataChunkIsFoundPastOtherChunks()
        {
            TestGame.Type("wait 0.1");
            string tag = "test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var made = new List<string>();
            // Writes the bytes as name.wav, records the file for cleanup, and returns the bare
            // name that AudioBank.Get takes.
            string Wav(string name, byte[] bytes) { string f = Path.Combine(AudioBank.Dir, name + ".wav"); File.WriteAllBytes(f, bytes); made.Add(f); return name; }
            try
            {
                // Stereo 16-bit, 3 frames, with a LIST chunk between fmt and data: the length counts frames per channel.
                var stereo = AudioBank.Get(Wav(tag + "_stereo", WavBytes(16, 2, 8000, new short[] { 16384, -16384, 0, 0, 0, 0 }, extraChunk: true)));
                // Six 16-bit values over 2 channels are 12 data bytes, or 3 frames, so samples
                // counts frames rather than values. The LIST chunk placed before data must be
                // skipped.
                Assert.Equal((3, 2, 8000), (stereo.samples, stereo.channels, stereo.frequency));
                var data = new float[6];
                stereo.GetData(data, 0);
                // Frame 0 is (16384, -16384), so after conversion to floats the left value is
                // positive and the right is negative.
                Assert.True(data[0] > 0f && data[1] < 0f && data[2] == 0f);
                // A data chunk longer than the file gives what the file holds.
                var cut = AudioBank.Get(Wav(tag + "_cut", WavBytes(16, 1, 8000, new short[] { 1, 2, 3, 4 }, declaredExtra: 100)));
                // The header declares 100 bytes more than the 4 samples written, and the loader
                // still returns just the 4 samples present.
                Assert.Equal(4, cut.samples);

                int mark = TestGame.Output.Length;
                // 8-bit PCM is refused: Get returns null and a line is logged.
                Assert.Null(AudioBank.Get(Wav(tag + "_8bit", WavBytes(8, 1, 8000, new short[] { 1, 2 }))));
                Assert.Null(AudioBank.Get(tag + "_absent"));
                // Two lookups of a missing file log "Sound file missing" only once, so misses are
                // remembered.
                Assert.Null(AudioBank.Get(tag + "_absent"));
                string log = TestGame.Output.Substring(mark);
                Assert.Contains("only 16-bit PCM supported", log);
                Assert.Single(log.Split('\n'), l => l.Contains("Sound file missing") && l.Contains(tag + "_absent"));
            }
            finally { foreach (var f in made) File.Delete(f); }
        }

        [Fact]
        public void BigWavsAreDecodedInTheBackgroundAndMadeIntoClipsOnTheMainThread()
        {
            TestGame.Type("wait 0.1");
            string name = "test_big_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string file = Path.Combine(AudioBank.Dir, name + ".wav");
            // 600,000 silent mono samples at 44.1 kHz make 1.2 MB of data, and 600000 / 44100 =
            // 13.6 s, the length the log prints.
            File.WriteAllBytes(file, WavBytes(16, 1, 44100, new short[600_000]));
            try
            {
                int mark = TestGame.Output.Length;
                // PreloadBig starts decoding off the main thread. The 1 s wait lets decoding
                // finish and the clip be created on the main thread.
                AudioBank.PreloadBig();
                TestGame.Type("wait 1");
                string log = TestGame.Output.Substring(mark);
                Assert.Contains("Sound preload: 1 large file(s) decoding in background", log);
                Assert.Contains("Sound loaded: " + name + " (13.6s)", log);
                mark = TestGame.Output.Length;
                // Get then returns the preloaded clip without loading it again, so no further
                // "Sound loaded" line appears.
                Assert.Equal(600_000, AudioBank.Get(name).samples);
                Assert.DoesNotContain("Sound loaded", TestGame.Output.Substring(mark));
            }
            finally { File.Delete(file); }
        }

        // ---------------- J41 music ----------------

        static readonly AccessTools.FieldRef<MusicMan, AudioSource> VanillaMusic = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
        /// <summary>
        /// Reads the AudioSource on the single CombatMusic object; Single fails if there are none
        /// or several. The tests take a null result to mean no theme is playing. VanillaMusic above
        /// reaches MusicMan's private m_musicSource through Harmony's AccessTools.
        /// </summary>
        static AudioSource Theme() => UnityEngine.Object.FindObjectsOfType<CombatMusic>().Single().GetComponent<AudioSource>();

        [Fact]
        public void TheSukunaDomainPlaysItsChoirOverTheMutedGameMusicAndLetsItBackAfterwards()
        {
            TestGame.Type("wait 0.1");
            // Broadcasts a DomainRed 30 m ahead with no owner (the default id).
            TechniqueNetwork.BroadcastVfx(VfxKind.DomainRed, Ahead(30f), 10f, 3f, false, default, Ahead(30f));
            TestGame.Type("wait 1.5");
            // After 1.5 s the choir loops at some volume, the game's own music is at 0, and
            // MutingVanilla is set.
            Assert.Equal("music/sukuna_choir", Theme().clip.name);
            Assert.True(Theme().loop);
            Assert.True(Theme().volume > 0f);
            Assert.True(CombatMusic.MutingVanilla);
            Assert.Equal(0f, VanillaMusic(MusicMan.instance).volume);
            // After 6 more seconds the choir is gone, the flag is cleared, and the vanilla volume
            // is back to 1.
            TestGame.Type("wait 6");
            Assert.Null(Theme());
            Assert.False(CombatMusic.MutingVanilla);
            Assert.Equal(1f, VanillaMusic(MusicMan.instance).volume);
        }

        [Fact]
        public void ThemesFollowTheirPriorityAndDuckUnderVoicesAndDomains()
        {
            TestGame.Type("wait 3.5");   // past any voice line's duck
            // Starts the Sukuna theme for 4 s.
            CombatMusic.SukunaFor(4f);
            TestGame.Type("wait 1.5");
            Assert.Equal("music/sukuna_theme", Theme().clip.name);
            float full = Theme().volume;
            // Full theme volume is the configured music level times the two fixed factors. With a
            // level of 1 that is 0.45 * 0.85 = 0.3825.
            Assert.Equal(JJKConfig.MusicLevel.Value * 0.45f * 0.85f, full, 3);
            CombatMusic.DuckForDomain(0.5f);
            TestGame.Type("wait 0.1");
            // A domain duck drops the theme to 15% of full. A voice duck that follows sets it to
            // the configured BossConfig.MusicDuck fraction instead.
            Assert.Equal(full * 0.15f, Theme().volume, 3);
            CombatMusic.DuckFor(1f);
            TestGame.Type("wait 0.6");
            Assert.Equal(full * BossConfig.MusicDuck.Value, Theme().volume, 3);
            // A forced theme outranks Sukuna's: the playing track fades out before the new one starts.
            CombatMusic.ForceFor(2f);
            TestGame.Type("wait 1.4");
            // 1.4 s after ForceFor, combat_theme has replaced the Sukuna theme; 3.5 s later no
            // theme is left.
            Assert.Equal("combat_theme", Theme().clip.name);
            TestGame.Type("wait 3.5");
            Assert.Null(Theme());
        }

        // ---------------- J42 HUD ----------------

        [Fact]
        public void TheSukunaFightShowsItsCalloutSubtitleAndBossBarOnScreen()
        {
            TestGame.Type("wait 0.1");
            var before = UnityEngine.Object.FindObjectsOfType<SukunaBoss>().ToList();
            // The list taken before the command lets Single pick out the boss this command just
            // spawned.
            TestGame.Type("jjk_sukuna", "wait 0.5");
            var sukuna = UnityEngine.Object.FindObjectsOfType<SukunaBoss>().Single(s => !before.Contains(s));
            try
            {
                // Host.Screen returns the text strings currently shown on screen.
                var screen = Host.Screen();
                Assert.Contains("Ryomen Sukuna", screen);
                // The subtitle: speaker and Sukuna's opening line from boss_lines.txt, translated.
                Assert.Contains(screen, t => t.Contains("Sukuna") && t.EndsWith("What a fine era this is. Women and children swarming everywhere like maggots."));
                TestGame.Type("wait 4.5");
                // After 4.5 s the boss bar appears. Its text begins with the name, then the finger
                // count and strength.
                Assert.Contains(Host.Screen(), t => t.StartsWith("Ryomen Sukuna(0/20 fingers, strength"));
            }
            finally { ZNetScene.instance.Destroy(sukuna.gameObject); }
            TestGame.Type("wait 6");
            // 6 s after the boss is destroyed, no Sukuna text remains on screen.
            Assert.DoesNotContain(Host.Screen(), t => t.Contains("Sukuna"));
        }

        [Fact]
        public void HudMessagesFadeAfterTheirTimeAndBarsShowOnlyWhileTheirSourceDoes()
        {
            TestGame.Type("wait 0.1");
            // These HUD calls are given source-language text, and the screen shows it translated,
            // as the English strings asserted below show.
            JJKHud.Toast("咒力不足", ToastKind.Warn);
            JJKHud.Banner("五條悟", "戰鬥開始", Color.red, 1f);
            JJKHud.Callout("黑閃", Color.red, 1f);
            JJKHud.Flash(Color.white, 0.5f);
            TestGame.Type("wait 0.2");
            var screen = Host.Screen();
            // After 0.2 s all four texts are on screen and the flash image is visible.
            foreach (var t in new[] { "Not enough Cursed Energy", "Gojo Satoru", "Fight!", "Kokusen" }) Assert.Contains(t, screen);
            var flash = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>().Single(i => i.name == "Flash");
            Assert.True(flash.color.a > 0f);
            TestGame.Type("wait 2");
            screen = Host.Screen();
            // Two seconds later the toast and both 1 s messages have faded and the flash alpha is
            // 0. The banner title is not checked here.
            foreach (var t in new[] { "Not enough Cursed Energy", "Fight!", "Kokusen" }) Assert.DoesNotContain(t, screen);
            Assert.Equal(0f, flash.color.a);

            // The charge and boss bars stay only while they are fed every frame, and only while the game's HUD shows.
            for (int i = 0; i < 10; i++) { JJKHud.ShowCharge(L.T("蒼"), 2f, 4f, 1.5f, false); JJKHud.ShowBoss(L.T("魔虛羅"), 0.5f, 0f, L.T("第二階段")); TestGame.Type("wait 0.02"); }
            // The loop above fed both bars ten times, 0.02 s apart. The charge bar shows its 2 of
            // 4 as "2.0 / 4.0".
            screen = Host.Screen();
            foreach (var t in new[] { "Ao", "2.0 / 4.0", "Mahoraga", "Phase 2" }) Assert.Contains(screen, s => s.Contains(t));
            // One second without feeding removes both bars.
            TestGame.Type("wait 1");
            screen = Host.Screen();
            foreach (var t in new[] { "Ao", "Mahoraga", "Phase 2" }) Assert.DoesNotContain(screen, s => s.Contains(t));
            // With the game's HUD root hidden, even a fed boss bar stays off screen. The finally
            // block shows the HUD again.
            Hud.instance.m_rootObject.SetActive(false);
            try
            {
                for (int i = 0; i < 10; i++) { JJKHud.ShowBoss(L.T("魔虛羅"), 0.5f, 0f, L.T("第二階段")); TestGame.Type("wait 0.02"); }
                Assert.DoesNotContain(Host.Screen(), s => s.Contains("Phase 2"));
            }
            finally { Hud.instance.m_rootObject.SetActive(true); TestGame.Type("wait 1"); }

            // An overhead bar follows its target while it is alive and near, with its title and health.
            var target = new GameObject("BarTarget");
            target.transform.position = Ahead(10f);
            bool alive = true;
            // Attach takes a title, a color, a height, and callbacks for health, a second label
            // and whether the target is alive. Health 0.456 shows as "46%".
            OverheadBar.Attach(target, "Target", Color.red, 2f, () => 0.456f, () => "x", () => alive);
            try
            {
                TestGame.Type("wait 0.1");
                Assert.Contains("Target x 46%", Host.Screen());
                // Setting alive to false hides the bar within 0.1 s.
                alive = false;
                TestGame.Type("wait 0.1");
                Assert.DoesNotContain("Target x 46%", Host.Screen());
                alive = true;
                // Alive again but 200 m away, the bar stays hidden.
                target.transform.position = Ahead(200f);
                TestGame.Type("wait 0.1");
                Assert.DoesNotContain("Target x 46%", Host.Screen());
            }
            finally { UnityEngine.Object.Destroy(target); TestGame.Type("wait 0.1"); }
        }

        // ---------------- helpers ----------------

        static GameObject Spawn(string command)
        {
            // Takes the BossModels present before the command so the one it adds can be found.
            // Single fails unless exactly one new model appears within 0.5 s.
            var before = UnityEngine.Object.FindObjectsOfType<BossModel>().ToList();
            TestGame.Type(command, "wait 0.5");
            return UnityEngine.Object.FindObjectsOfType<BossModel>().Single(b => !before.Contains(b)).gameObject;
        }

        static string TempFile(string ext, byte[] bytes)
        {
            // A fresh GUID in the name keeps files from different calls apart in the temp folder.
            string f = Path.Combine(Path.GetTempPath(), "jjk-art-" + Guid.NewGuid().ToString("N") + "." + ext);
            File.WriteAllBytes(f, bytes);
            return f;
        }

        /// <summary>
        /// Builds a PCM WAV in memory: RIFF header, 16-byte fmt chunk, optional LIST chunk, then
        /// the data chunk.
        /// </summary>
        static byte[] WavBytes(int bits, int channels, int rate, short[] samples, bool extraChunk = false, int declaredExtra = 0)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int bytesPer = bits / 8;
            // The RIFF size is written as 0 here and patched at the end, once the total length is
            // known.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate);
            // Byte rate and block align follow from the format; 8000 Hz stereo 16-bit gives 32000
            // and 4.
            w.Write(rate * channels * bytesPer); w.Write((short)(channels * bytesPer)); w.Write((short)bits);
            // A minimal LIST chunk of 4 bytes holding only "INFO", for the reader to skip over.
            if (extraChunk) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(4); w.Write(Encoding.ASCII.GetBytes("INFO")); }
            // declaredExtra lets the declared data size exceed the bytes actually written, which
            // simulates a truncated file.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * bytesPer + declaredExtra);
            // 8-bit files keep only the low byte of each value.
            foreach (var s in samples) { if (bits == 16) w.Write(s); else w.Write((byte)s); }
            w.Flush();
            var b = ms.ToArray();
            // The RIFF size at offset 4 is the file length minus 8: the "RIFF" tag and the size
            // field itself.
            BitConverter.GetBytes(b.Length - 8).CopyTo(b, 4);
            return b;
        }

        // BossModel's Mixamo profile, in the order of its maps: hips, spine, chest, neck, head, left arm chain,
        // right arm chain, left leg chain, right leg chain.
        static readonly string[] Mixamo = new[] { "Hips", "Spine", "Spine2", "Neck", "Head", "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand", "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
            "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" }.Select(n => "mixamorig:" + n).ToArray();
        // Parent index and glTF model-space position (+Y up, facing +Z, the figure's left on +X) of each bone.
        static readonly int[] Parent = { -1, 0, 1, 2, 3, 2, 5, 6, 7, 2, 9, 10, 11, 0, 13, 14, 15, 0, 17, 18, 19 };
        static readonly float[][] Pos = {
            new[] { 0f, .95f, 0f }, new[] { 0f, 1.1f, 0f }, new[] { 0f, 1.3f, 0f }, new[] { 0f, 1.5f, 0f }, new[] { 0f, 1.6f, 0f },
            new[] { .05f, 1.45f, 0f }, new[] { .18f, 1.45f, 0f }, new[] { .45f, 1.45f, 0f }, new[] { .7f, 1.45f, 0f },
            new[] { -.05f, 1.45f, 0f }, new[] { -.18f, 1.45f, 0f }, new[] { -.45f, 1.45f, 0f }, new[] { -.7f, 1.45f, 0f },
            new[] { .1f, .9f, 0f }, new[] { .1f, .5f, 0f }, new[] { .1f, .08f, 0f }, new[] { .1f, .02f, .12f },
            new[] { -.1f, .9f, 0f }, new[] { -.1f, .5f, 0f }, new[] { -.1f, .08f, 0f }, new[] { -.1f, .02f, .12f } };
        // A 1x2 PNG: red top row, blue bottom row.
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAACCAYAAACZgbYnAAAAEUlEQVR42mP4z8AARAz//wMAEfgD/QjtsVYAAAAASUVORK5CYII=");

        /// <summary>A skinned glTF binary: the rig above with the given bone names, one triangle from the feet to the head
        /// bound to the hips, optionally textured (and then double-sided), and a one-second clip "WAVE" turning bone 10 by 90 degrees about Z.</summary>
        static byte[] SkinnedGlb(string[] names, bool withTexture)
        {
            // Collects the binary chunk, the buffer views and the accessors as they are added,
            // then writes the JSON around them.
            var bin = new List<byte>();
            var views = new List<object>();
            var acc = new List<object>();
            // Pads the binary to a 4-byte boundary before each view so the data starts aligned,
            // then returns the new view's index.
            int View(IEnumerable<byte> data)
            {
                while (bin.Count % 4 != 0) bin.Add(0);
                var d = data.ToArray();
                views.Add(new { buffer = 0, byteOffset = bin.Count, byteLength = d.Length });
                bin.AddRange(d);
                return views.Count - 1;
            }
            // Adds an accessor over a new view. The type is the glTF component type code: 5126
            // float, 5121 unsigned byte, 5123 unsigned short.
            int Acc(IEnumerable<byte> data, int type, string kind, int count) { acc.Add(new { bufferView = View(data), componentType = type, count, type = kind }); return acc.Count - 1; }
            byte[] F(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

            // Three vertices: glTF x +0.2 and -0.2 at the feet, and the head at y 1.8. Each has a
            // normal pointing toward +Z.
            int pos = Acc(F(.2f, 0, 0, -.2f, 0, 0, 0, 1.8f, 0), 5126, "VEC3", 3);
            int nrm = Acc(F(0, 0, 1, 0, 0, 1, 0, 0, 1), 5126, "VEC3", 3);
            // UVs (0,0), (1,0) and (1,1).
            int uv = Acc(F(0, 0, 1, 0, 1, 1), 5126, "VEC2", 3);
            // Twelve zero bytes are four joint indices for each of the three vertices, all 0, the
            // hips.
            int joints = Acc(new byte[12], 5121, "VEC4", 3);
            int weights = Acc(F(1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0), 5126, "VEC4", 3);
            // Indices 0, 1 and 2, stored as little-endian 16-bit values.
            int idx = Acc(new byte[] { 0, 0, 1, 0, 2, 0 }, 5123, "SCALAR", 3);
            // One column-major 4x4 matrix per bone, with minus the bone's model-space position as
            // the translation in the last column.
            int ibm = Acc(Pos.SelectMany(p => F(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -p[0], -p[1], -p[2], 1)), 5126, "MAT4", 21);
            int times = Acc(F(0, 1), 5126, "SCALAR", 2);
            float s = (float)Math.Sqrt(0.5);
            // Keys are identity (0,0,0,1) and (0,0,s,s) in x, y, z, w order; with s = sqrt(0.5)
            // the second is a 90-degree turn about Z.
            int turns = Acc(F(0, 0, 0, 1, 0, 0, s, s), 5126, "VEC4", 2);
            // The PNG gets a view but no accessor; -1 means there is no image.
            int image = withTexture ? View(Png) : -1;

            // Each joint node stores its translation relative to its parent, e.g. LeftForeArm x
            // 0.45 minus LeftArm 0.18 gives 0.27. Children come from Parent, and names must hold
            // 21 entries to match Pos. A 22nd node carries the mesh and skin.
            var nodes = names.Select((n, i) => (object)new
            {
                name = n,
                translation = Pos[i].Select((c, k) => c - (Parent[i] < 0 ? 0f : Pos[Parent[i]][k])).ToArray(),
                children = Enumerable.Range(0, 21).Where(c => Parent[c] == i).ToArray(),
            }).Append(new { name = "body", mesh = 0, skin = 0 }).ToArray();
            // The glTF JSON document. The anonymous objects serialize with their property names as
            // the glTF keys.
            var doc = new Dictionary<string, object>
            {
                ["asset"] = new { version = "2.0" },
                ["nodes"] = nodes,
                ["meshes"] = new[] { new { primitives = new[] { new { attributes = new { POSITION = pos, NORMAL = nrm, TEXCOORD_0 = uv, JOINTS_0 = joints, WEIGHTS_0 = weights }, indices = idx, material = 0 } } } },
                ["skins"] = new[] { new { joints = Enumerable.Range(0, 21).ToArray(), inverseBindMatrices = ibm } },
                ["materials"] = new object[] { withTexture ? new { name = "skin", doubleSided = true, pbrMetallicRoughness = new { baseColorTexture = new { index = 0 } } } : new { name = "skin" } },
                ["animations"] = new[] { new { name = "WAVE", samplers = new[] { new { input = times, output = turns } }, channels = new[] { new { sampler = 0, target = new { node = 10, path = "rotation" } } } } },
                ["accessors"] = acc,
                ["bufferViews"] = views,
            };
            // The texture and image arrays exist only in the textured build, matching the material
            // that refers to texture 0.
            if (withTexture) { doc["textures"] = new[] { new { source = 0 } }; doc["images"] = new[] { new { bufferView = image, mimeType = "image/png" } }; }
            while (bin.Count % 4 != 0) bin.Add(0);
            // The buffer length is taken after the final padding, so it matches the BIN chunk.
            doc["buffers"] = new[] { new { byteLength = bin.Count } };
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(doc)).ToList();
            while (json.Count % 4 != 0) json.Add((byte)' ');
            var glb = new List<byte>();
            // GLB header: magic, version 2, and total length. The 28 bytes cover the 12-byte
            // header and the two 8-byte chunk headers.
            glb.AddRange(BitConverter.GetBytes(0x46546C67u)); glb.AddRange(BitConverter.GetBytes(2)); glb.AddRange(BitConverter.GetBytes(28 + json.Count + bin.Count));
            glb.AddRange(BitConverter.GetBytes(json.Count)); glb.AddRange(Encoding.ASCII.GetBytes("JSON")); glb.AddRange(json);
            glb.AddRange(BitConverter.GetBytes(bin.Count)); glb.AddRange(Encoding.ASCII.GetBytes("BIN\0")); glb.AddRange(bin);
            return glb.ToArray();
        }
    }
}
