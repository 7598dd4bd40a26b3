/*
 * Adds a console command that loads a local static glb model, scales it to a target size and sets
 * it on the ground in front of the local player. Spawned previews are kept in a static list so
 * that "clear" can destroy them. The file also builds a boss prefab once vanilla prefabs are
 * available: it clones the Player prefab, strips player-only components, and swaps the Player
 * component for a plain Humanoid that gets its writable fields copied across by reflection. Boss
 * settings and custom components are then added before the prefab is registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jotunn.Entities;
using UnityEngine;
using JujutsuValheim.Core;

namespace JujutsuValheim.Sukuna
{
    /// <summary>jjk_model: preview a local static glb (shrine / mahoraga / finger).</summary>

    public class ModelPreviewCommand : ConsoleCommand
    {
        /// <summary>
        /// File is resolved through LocalAssets, Size is the target length in metres of the model's
        /// largest dimension, Dist is how far ahead of the player it is placed, and MaxTris is
        /// passed to the loader.
        /// </summary>
        private struct Def { public string File; public float Size, Dist; public int MaxTris; }
        private static readonly Dictionary<string, Def> Defs = new Dictionary<string, Def>
        {
            { "shrine",  new Def { File = "malevolent_shrine__jujutsu_kaisen.glb", Size = 40f, Dist = 45f, MaxTris = 25000 } },
            { "mahoraga", new Def { File = "mahoraga.glb", Size = 9f, Dist = 16f, MaxTris = 30000 } },
            { "finger",  new Def { File = "sukuna_finger.glb", Size = 0.4f, Dist = 2.5f, MaxTris = 30000 } },
        };
        /// <summary>
        /// Static so that previews survive between command calls; entries may already be destroyed
        /// by the time clear runs.
        /// </summary>
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        public override string Name => "jjk_model";
        public override string Help => "Jujutsu Valheim: preview local static models, jjk_model shrine|mahoraga|finger [size] | clear";

        public override void Run(string[] args)
        {
            void Say(string t) => Console.instance?.Print("[JJK] " + t);
            // With no argument, sub is an empty string, which matches no Defs key and so prints
            // usage.
            string sub = args != null && args.Length > 0 ? args[0] : "";
            if (sub == "clear")
            {
                foreach (var g in Spawned) if (g) UnityEngine.Object.Destroy(g);
                Spawned.Clear();
                Say("previews cleared");
                return;
            }
            if (!Defs.TryGetValue(sub, out var def))
            {
                Say("usage: jjk_model shrine|mahoraga|finger [size] | clear");
                return;
            }
            var player = Player.m_localPlayer;
            if (!player) { Say("no player"); return; }
            string path = LocalAssets.Path(def.File);
            if (!File.Exists(path)) { Say("file not found: " + path); return; }
            float size = def.Size;
            // An optional second argument overrides the size. It is parsed with the invariant
            // culture, so "1.5" works in any locale, and a non-positive or unparseable value keeps
            // the default.
            if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float sv) && sv > 0f)
                size = sv;
            try
            {
                float t0 = Time.realtimeSinceStartup;
                var res = GltfLoader.BuildStatic(path, def.MaxTris, 0);
                Vector3 dim = res.Max - res.Min;
                float maxDim = Mathf.Max(dim.x, Mathf.Max(dim.y, dim.z));
                // Stops a division by a zero-sized bounding box on the next line.
                if (maxDim < 1e-5f) { Say("empty model"); return; }
                // For example, mahoraga bounds whose tallest side is 3 units, with the default
                // size of 9, give a scale of 3.
                float scale = size / maxDim;
                // Flattening the forward vector keeps the placement level when the player looks up
                // or down.
                Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 pos = player.transform.position + fwd * def.Dist;
                pos.y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                var root = res.Root.transform;
                root.localScale = Vector3.one * scale;
                // Turns the model to face back toward the player.
                root.rotation = Quaternion.LookRotation(-fwd, Vector3.up);
                // Shifts the root so that the bounds' horizontal centre and lowest point land on
                // pos after scale and rotation; a Min.y of -1 at scale 2 lifts the root by 2 so
                // the base meets the ground.
                root.position = pos - root.rotation * new Vector3((res.Min.x + res.Max.x) * 0.5f * scale, res.Min.y * scale, (res.Min.z + res.Max.z) * 0.5f * scale);
                Spawned.Add(res.Root);
                Say($"{sub}: tris={res.Triangles} size={size:0.##}m scale={scale:0.###} shader={res.Shader} load={Time.realtimeSinceStartup - t0:0.0}s");
            }
            catch (Exception e) { Core.Log.Warn("jjk_model failed: " + e); Say("failed: " + e.Message); }
        }
    }

    // ---- Sukuna NPC prefab (Jotunn cloned-prefab pattern) ----

    /// <summary>Registers the custom Sukuna boss prefab.</summary>

    public static class SukunaNpc
    {
        public const string PrefabName = "JJK_Sukuna";

        public static void Init()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing makes the clone get built only once.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var source = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (!source)
            {
                Core.Log.Warn("Sukuna: Player prefab not found");
                return;
            }
            try
            {
                var clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                // Player-only controller/brain/HUD/skills must not ride the boss.
                foreach (var comp in clone.GetComponents<Component>())
                {
                    // A component slot can be null, so it gets an empty name that matches nothing.
                    string t = comp ? comp.GetType().Name : "";
                    if (t == "PlayerController" || t == "Talker" || t == "Skills")
                        UnityEngine.Object.DestroyImmediate(comp);
                }
                var player = clone.GetComponent<Player>();
                var saved = new Dictionary<System.Reflection.FieldInfo, object>();
                // Humanoid's instance fields are read off the Player before it is destroyed, so
                // the new Humanoid keeps the prefab's configured values; readonly and const fields
                // are skipped because they cannot be set.
                foreach (var f in typeof(Humanoid).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral) continue;
                    saved[f] = f.GetValue(player);
                }
                UnityEngine.Object.DestroyImmediate(player);
                var h = clone.AddComponent<Humanoid>();
                // A field that fails to copy is skipped so the rest still transfer.
                foreach (var kv in saved) { try { kv.Key.SetValue(h, kv.Value); } catch { } }
                h.m_name = L.T("宿儺");
                h.m_health = SukunaConfig.Health.Value;
                h.m_faction = Character.Faction.Boss;
                h.m_boss = true;
                var zn = clone.GetComponent<ZNetView>();
                if (zn) { zn.m_persistent = true; zn.m_distant = false; }
                clone.AddComponent<BossModel>();
                clone.AddComponent<MahoragaVisual>();
                clone.AddComponent<SukunaBoss>();
                Jotunn.Managers.PrefabManager.Instance.AddPrefab(clone);
                // The count tells how many Humanoid fields were captured from the Player.
                Core.Log.Info($"Sukuna prefab registered (fields copied: {saved.Count})");
            }
            catch (Exception e) { Core.Log.Warn("Sukuna prefab creation failed: " + e); }
        }
    }
}
