/*
 * Derives finger positions, their grouping into sites, and a separate spawn point from the world
 * seed. Every lookup calls Build first, and Build recomputes only when the seed changes.
 * Collection state lives entirely in global keys: one picked, stored and fed key per finger index.
 * Difficulty is held in global keys as well. Collected and Strength combine the stored and fed
 * counts, and these can be overridden for debugging. Store, Retrieve and Feed each change one key
 * per call.
 */
using System.Collections.Generic;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// Deterministic seed layout for the finger hunt. Positions derive from the world seed, so every client
    /// and every session agrees. Twenty fingers are spread over several sites. Collection state is global server keys.
    /// </summary>
    public static class FingerWorld
    {
        public const int Total = 20;
        /// <summary>
        /// With more than eight sites the list wraps around through the modulo in Build.
        /// </summary>
        private static readonly Heightmap.Biome[] SiteBiomes =          // site i tries this biome first
            { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
              Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        private static readonly List<int> _siteOf = new List<int>();   // finger index -> site

        public static int SiteCount { get; private set; }
        /// <summary>
        /// An index outside the list is returned unchanged as its own site number.
        /// </summary>
        public static int SiteOf(int i) { Build(); return i >= 0 && i < _siteOf.Count ? _siteOf[i] : i; }

        public static int Difficulty    // 0 easy / 1 normal / 2 hard — global key
        {
            get
            {
                var zs = ZoneSystem.instance;
                // No key, or no zone system, means normal difficulty. The easy key is checked
                // before the hard key.
                return zs == null ? 1 : (zs.GetGlobalKey("jjk_diff_easy") ? 0 : zs.GetGlobalKey("jjk_diff_hard") ? 2 : 1);
            }
            set
            {
                var zs = ZoneSystem.instance; if (zs == null) return;
                // Both keys are cleared first, so any value other than 0 or 2 leaves normal
                // difficulty.
                zs.RemoveGlobalKey("jjk_diff_easy"); zs.RemoveGlobalKey("jjk_diff_hard");
                if (value == 0) zs.SetGlobalKey("jjk_diff_easy");
                else if (value == 2) zs.SetGlobalKey("jjk_diff_hard");
            }
        }
        public static float DiffHp => Difficulty == 0 ? 0.7f : Difficulty == 2 ? 1.35f : 1f;
        public static float DiffDmg => Difficulty == 0 ? 0.7f : Difficulty == 2 ? 1.3f : 1f;
        public static string DiffName => Difficulty == 0 ? L.T("簡單") : Difficulty == 2 ? L.T("困難") : L.T("普通");

        /// <summary>
        /// Starts at long.MinValue so the first Build never matches a real seed.
        /// </summary>
        private static long _seedUsed = long.MinValue;
        private static List<Vector3> _pos;
        private static Vector3 _sukuna;

        private static long Seed()
        {
            // A missing network instance, or an exception, falls back to seed 0.
            try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; } catch { return 0; }
        }

        private static bool Land(float x, float z, out Heightmap.Biome biome)
        {
            biome = WorldGenerator.instance.GetBiome(x, z);
            // Land means a real biome whose terrain height is above 33.
            return biome != Heightmap.Biome.Ocean && biome != Heightmap.Biome.None && WorldGenerator.instance.GetHeight(x, z) > 33f;
        }

        public static void Build()
        {
            long seed = Seed();
            // The layout is cached per seed. If the world generator does not exist yet, nothing is
            // built and Positions returns an empty list.
            if (_pos != null && _seedUsed == seed) return;
            if (WorldGenerator.instance == null) return;
            _seedUsed = seed;
            _pos = new List<Vector3>();
            _siteOf.Clear();
            // Casting to int keeps only the low 32 bits of the mixed seed. The same seed always
            // gives the same layout.
            var rng = new System.Random((int)(seed * 17 + 991));
            var counts = new List<int>();
            int left = Total;
            // Splits the 20 fingers into sites of 1–4 each, with the last site trimmed. For
            // example, draws of 3, 4, 4, 2, 4 and 4 give a last group of min(3, 4) = 3.
            while (left > 0) { int c = Mathf.Min(left, 1 + rng.Next(4)); counts.Add(c); left -= c; }
            var sites = new List<Vector3>();
            for (int s = 0; s < counts.Count; s++)
            {
                // Each site has its own generator, so a site's search does not depend on how many
                // draws earlier sites used.
                var r = new System.Random((int)(seed * 31 + s * 7919 + 17));
                Heightmap.Biome wanted = SiteBiomes[s % SiteBiomes.Length];
                var spot = Vector3.zero; bool ok = false;
                // Pass 0 only accepts the site's preferred biome, and pass 1 accepts any land.
                // Each pass searches rings from 300 outward in 150-unit bands, with 24 random
                // tries per band.
                for (int pass = 0; pass < 2 && !ok; pass++)
                    for (float min = 300f; min < 9800f && !ok; min += 150f)
                        for (int t = 0; t < 24 && !ok; t++)
                        {
                            float ang = (float)(r.NextDouble() * Mathf.PI * 2), dist = min + (float)r.NextDouble() * 150f;
                            float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                            if (!Land(x, z, out var b) || (pass == 0 && b != wanted)) continue;
                            bool far = true;
                            // Sites must be at least 400 units apart. Squared distances are
                            // compared to avoid a square root.
                            foreach (var q in sites) if ((new Vector2(q.x, q.z) - new Vector2(x, z)).sqrMagnitude < 400f * 400f) { far = false; break; }
                            if (!far) continue;
                            spot = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z); ok = true;
                        }
                // If both passes fail, the site goes to a fixed fallback spot spaced 300 units
                // apart along x.
                if (!ok) spot = new Vector3(1000f + s * 300f, 40f, 0f);
                sites.Add(spot);
                for (int k = 0; k < counts[s]; k++)
                {
                    _siteOf.Add(s);
                    // The first finger sits at the site centre. The others sit 2.5 units out, 2.1
                    // radians apart.
                    float a = k * 2.1f;
                    _pos.Add(spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (k == 0 ? 0f : 2.5f));
                }
            }
            SiteCount = sites.Count;

            // The spawn point has its own generator, so it does not shift when the finger layout
            // changes.
            var sukunaRng = new System.Random((int)(seed * 131 + 4242));
            _sukuna = Vector3.zero;
            bool found = false;
            for (int t = 0; t < 4000 && !found; t++)
            {
                float ang = (float)(sukunaRng.NextDouble() * Mathf.PI * 2), dist = Mathf.Lerp(1500f, 4000f, (float)sukunaRng.NextDouble());
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                // The search first looks for Black Forest land 1500–4000 units out.
                if (Land(x, z, out var b) && b == Heightmap.Biome.BlackForest)
                { _sukuna = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z); found = true; }
            }
            // The second search accepts any land 1000–3000 units out. If it also fails, the point
            // stays at the origin.
            if (!found) for (int t = 0; t < 4000 && !found; t++)
            {
                float ang = (float)(sukunaRng.NextDouble() * Mathf.PI * 2), dist = Mathf.Lerp(1000f, 3000f, (float)sukunaRng.NextDouble());
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                if (Land(x, z, out _)) { _sukuna = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z); found = true; }
            }
            Log.Info($"Finger world built: seed={seed}, sukuna at {_sukuna}, first finger {_pos[0]}");
        }

        /// <summary>
        /// Both accessors trigger Build, so callers never need to build first.
        /// </summary>
        public static List<Vector3> Positions { get { Build(); return _pos ?? new List<Vector3>(); } }
        public static Vector3 SukunaPos { get { Build(); return _sukuna; } }

        public static string PickedKey(int i) => $"jjk_fp_{i}";
        public static string StoredKey(int i) => $"jjk_st_{i}";
        public static string FedKey(int i) => $"jjk_fd_{i}";

        private static bool Has(string k) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k);
        public static bool Picked(int i) => Has(PickedKey(i));
        /// <summary>
        /// Counts set keys by index, so any combination of keys adds up correctly, not just a run
        /// from zero.
        /// </summary>
        public static int Stored { get { int n = 0; for (int i = 0; i < Total; i++) if (Has(StoredKey(i))) n++; return n; } }
        public static int Fed { get { int n = 0; for (int i = 0; i < Total; i++) if (Has(FedKey(i))) n++; return n; } }
        /// <summary>
        /// A non-negative DebugOverride replaces the key counts. Both paths are capped at Total.
        /// </summary>
        public static int Collected => DebugOverride >= 0 ? System.Math.Min(Total, DebugOverride) : System.Math.Min(Total, Stored + Fed);
        public static float Strength => Collected / (float)Total;
        public static int DebugOverride = -1;

        public static bool Store()
        {
            // Sets the lowest unset stored key, and only while the combined total is below Total.
            // It returns false when nothing changed.
            for (int i = 0; i < Total; i++) if (!Has(StoredKey(i)) && Collected < Total) { ZoneSystem.instance.SetGlobalKey(StoredKey(i)); return true; }
            return false;
        }
        public static bool Retrieve()
        {
            // Clears the highest-index stored key first. Indices therefore do not need to be
            // contiguous.
            for (int i = Total - 1; i >= 0; i--) if (Has(StoredKey(i))) { ZoneSystem.instance.RemoveGlobalKey(StoredKey(i)); return true; }
            return false;
        }
        public static bool Feed()
        {
            for (int i = 0; i < Total; i++) if (!Has(FedKey(i)) && Collected < Total) { ZoneSystem.instance.SetGlobalKey(FedKey(i)); return true; }
            return false;
        }
        public static int Carried(Player p)
        {
            if (!p) return 0;
            int n = 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab && it.m_dropPrefab.name == FingerItem.Finger) n += it.m_stack;
            return n;
        }
    }
}
