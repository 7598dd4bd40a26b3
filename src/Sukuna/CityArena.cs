/*
 * Builds a walled city arena at a fixed height above the stored Sukuna position and runs the
 * player's way in and out of it. Build loads a glTF model, closes gaps between its meshes, scales
 * it to the configured width and lays out two tiles, a ground slab, invisible walls and a light,
 * then samples walkable points for spawn placement. The static queries read the one instance set
 * in Awake and return fallback values until a build succeeds. Update, throttled to once a second,
 * builds or unloads by distance, forces clear weather inside, corrects stray teleports and
 * triggers auto-entry. The file also holds a console command that forces the Gojo model and a
 * keyframe clip sampler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Entities;
using Jotunn.Managers;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    /// <summary>
    /// An argument of normal or final stores that string, auto resets it to null, and any other
    /// argument or none leaves it unchanged but still prints the current setting.
    /// </summary>
    public class GojoModelCommand : ConsoleCommand
    {
        public override string Name => "jjk_gojo_model";
        public override string Help => "Jujutsu Valheim: force Gojo look, jjk_gojo_model normal|final|auto";
        public override void Run(string[] args)
        {
            if (args != null && args.Length > 0 && (args[0] == "normal" || args[0] == "final"))
                BossModel.GojoForce = args[0];
            if (args != null && args.Length > 0 && args[0] == "auto")
                BossModel.GojoForce = null;
            Console.instance?.Print("[JJK] Gojo model forced = " + (BossModel.GojoForce ?? "auto (idle=normal, fight=final)") + "  (jjk_gojo_model auto to restore)");
        }
    }

    public class CityArena : MonoBehaviour
    {
        /// <summary>
        /// With a zero gap and a 1 by 2 grid, the arena is one tile wide and two tiles deep along
        /// z.
        /// </summary>
        const float Gap = 0f;
        const int TilesX = 1, TilesZ = 2;
        public const float ArenaY = 600f;

        /// <summary>
        /// Single instance pointer assigned in Awake; every static member reads it, so they give
        /// fallbacks until a component exists and has built.
        /// </summary>
        static CityArena _i;
        static string _path;
        static Material _groundMat; // made once and kept across rebuilds
        /// <summary>
        /// The lookup runs once per process, and a null result is cached too, so a file added later
        /// is not noticed.
        /// </summary>
        static bool _pathTried;
        static string LocalAssetPath => LocalAssets.Path("citytokio.glb");
        /// <summary>
        /// Checks beside the mod assembly first, then the local asset path; the first existing file
        /// wins.
        /// </summary>
        static string FindFile()
        {
            if (_pathTried) return _path;
            _pathTried = true;
            string here = Path.GetDirectoryName(typeof(CityArena).Assembly.Location) ?? "";
            foreach (string c in new[] { Path.Combine(here, "citytokio.glb"), LocalAssetPath })
                if (File.Exists(c)) { _path = c; break; }
            return _path;
        }

        /// <summary>
        /// A zero SukunaPos counts as unknown, so the arena stays inactive until a real position is
        /// set.
        /// </summary>
        public static bool Active => SukunaConfig.ArenaEnabled != null && SukunaConfig.ArenaEnabled.Value
                                     && FindFile() != null && FingerWorld.SukunaPos != Vector3.zero;
        public static Vector3 Center { get { Vector3 s = FingerWorld.SukunaPos; return new Vector3(s.x, ArenaY, s.z); } }
        public static bool Built => _i && _i._built;
        /// <summary>
        /// Pads the built footprint by 20 units on x and z, and the height band of 560 to 800 is
        /// fixed; for example, with _min.x at -100 a point passes on x from -120 upward.
        /// </summary>
        public static bool Contains(Vector3 p)
        {
            if (!Built) return false;
            var a = _i;
            return p.x > a._min.x - 20 && p.x < a._max.x + 20 && p.z > a._min.z - 20 && p.z < a._max.z + 20 && p.y > 560 && p.y < 800;
        }
        /// <summary>
        /// The ray starts 2 units above the higher of p.y and ArenaY and reaches 300 down, so it
        /// lands on roofs as well as streets; a miss falls back to ArenaY.
        /// </summary>
        public static float SurfaceY(Vector3 p)
        {
            if (!Built) return ArenaY;
            if (Physics.Raycast(new Vector3(p.x, Mathf.Max(p.y, ArenaY) + 2f, p.z), Vector3.down, out RaycastHit h, 300f, _i._mask, QueryTriggerInteraction.Ignore))
                return h.point.y;
            return ArenaY;
        }
        public static Vector3 PlayerStart => Built ? _i._playerStart : Center + Vector3.up * 3;
        public static Vector3 SukunaSpawn => Built ? _i._sukunaSpawn : Center + Vector3.up * 3;
        /// <summary>
        /// Picks the nearest sampled open point by horizontal squared distance, ignoring height;
        /// with no samples the input comes back unchanged.
        /// </summary>
        public static Vector3 OpenNear(Vector3 p)
        {
            if (!Built || _i._open.Count == 0) return p;
            Vector3 best = _i._open[0]; float bd = float.MaxValue;
            foreach (Vector3 q in _i._open)
            {
                float d = new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
        /// <summary>
        /// Outside the arena the point is returned as is; inside, a 1-unit sphere centred 1.6 units
        /// up tests for overlap, and a blocked spot snaps to the nearest open point.
        /// </summary>
        public static Vector3 Clear(Vector3 p)
        {
            if (!Contains(p)) return p;
            if (Physics.CheckSphere(p + Vector3.up * 1.6f, 1.0f, _i._mask, QueryTriggerInteraction.Ignore))
                return OpenNear(p);
            return p;
        }

        /// <summary>
        /// Walkable points sampled by FindOpenPoints after each build and emptied when the arena
        /// unloads.
        /// </summary>
        List<Vector3> _open = new List<Vector3>();
        GameObject _root;
        bool _built, _failed;
        Vector3 _min, _max, _playerStart, _sukunaSpawn;
        int _mask;
        /// <summary>
        /// Next time Update may run, keeping its checks to once per second.
        /// </summary>
        float _next;

        void Awake() { _i = this; }

        /// <summary>
        /// Once _failed is set, Build returns immediately, so a failed arena is not retried while
        /// this instance lives.
        /// </summary>
        public static bool Ensure()
        {
            if (!Active || !_i) return false;
            if (!_i._built) _i.Build();
            return _i._built;
        }

        void Build()
        {
            if (_built || _failed) return;
            try
            {
                string file = FindFile();
                if (file == null) { _failed = true; return; }
                // Logging for the result's triangle count appears below; Min and Max bounds are
                // rewritten by CloseGaps before use.
                var res = GltfLoader.BuildStatic(file, 0, 1024);
                CloseGaps(res);
                Vector3 rmin = res.Min, rmax = res.Max;
                float targetW = SukunaConfig.ArenaWidth.Value;
                // Scales by width only, so depth keeps the model's aspect; for example, a model 50
                // wide with ArenaWidth 400 gives scale 8, and the 1e-4 floor avoids dividing by a
                // zero width.
                float scale = targetW / Mathf.Max(1e-4f, rmax.x - rmin.x);
                // Model centre on x and z, negated and scaled below so the model's middle sits on
                // each tile's origin.
                float cx = (rmin.x + rmax.x) * 0.5f, cz = (rmin.z + rmax.z) * 0.5f;
                float tileW = (rmax.x - rmin.x) * scale, tileD = (rmax.z - rmin.z) * scale;

                Vector3 C = Center;
                _root = new GameObject("JJK_CityArena");
                _root.transform.position = C;
                // Falls back to layer 0 if the static_solid layer is missing; the query mask
                // covers static_solid and Default.
                int statL = LayerMask.NameToLayer("static_solid");
                if (statL < 0) statL = 0;
                _mask = LayerMask.GetMask("static_solid", "Default");

                // root tile (0,0)
                res.Root.transform.localScale = Vector3.one * scale;
                // Layers and mesh colliders are set on the first body before any tile is cloned,
                // so Instantiate copies them and colliders are counted once, then multiplied by
                // the tile count in the log.
                res.Root.transform.localPosition = new Vector3(-cx * scale, 0f, -cz * scale);
                foreach (var t in res.Root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = statL;
                int colliders = 0;
                foreach (var f in res.Root.GetComponentsInChildren<MeshFilter>())
                    if (f.sharedMesh) { f.gameObject.AddComponent<MeshCollider>().sharedMesh = f.sharedMesh; colliders++; }

                // Total footprint; here sx equals one tile width and sz two tile depths.
                float sx = TilesX * tileW + Gap;
                float sz = TilesZ * tileD + Gap;
                for (int x = 0; x < TilesX; x++)
                    for (int z = 0; z < TilesZ; z++)
                    {
                        GameObject tile = new GameObject($"Tile{x}_{z}");
                        tile.transform.SetParent(_root.transform, false);
                        // Tiles are centred on the root, so with two tiles along z they sit at
                        // minus and plus half a tile depth.
                        tile.transform.localPosition = new Vector3((x - (TilesX - 1) * 0.5f) * (tileW + Gap), 0f,
                                                                   (z - (TilesZ - 1) * 0.5f) * (tileD + Gap));
                        // Tiles with an odd x plus z are turned 180 degrees, so the second tile is
                        // a rotated copy of the first.
                        tile.transform.localRotation = Quaternion.Euler(0f, (x + z) % 2 == 0 ? 0f : 180f, 0f);
                        tile.layer = statL;
                        // Tile (0,0) reuses the loaded model itself and every other tile clones
                        // it, then each body gets the same scale and centring offset under its
                        // tile.
                        GameObject body = (x == 0 && z == 0) ? res.Root : UnityEngine.Object.Instantiate(res.Root);
                        body.transform.SetParent(tile.transform, false);
                        body.transform.localScale = Vector3.one * scale;
                        body.transform.localPosition = new Vector3(-cx * scale, 0f, -cz * scale);
                        body.transform.localRotation = Quaternion.identity;
                    }

                var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ground.name = "Ground";
                ground.transform.SetParent(_root.transform, false);
                ground.layer = statL;
                // A 6-unit thick slab whose top ends at -0.2 local, just below arena height, and 4
                // units wider than the footprint on each side.
                ground.transform.localScale = new Vector3(sx + 8, 6f, sz + 8);
                ground.transform.localPosition = new Vector3(0f, -3.2f, 0f);
                var mr = ground.GetComponent<Renderer>();
                Shader sh = GltfLoader.PickShader();
                // The ground material is created once and reused across rebuilds; gloss and metal
                // are zeroed only when the shader has those properties.
                if (sh) { var m = _groundMat ? _groundMat : (_groundMat = new Material(sh) { color = new Color(0.2f, 0.2f, 0.22f) }); if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f); if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f); mr.material = m; }
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Walls are collider-only boxes, 4 thick and 100 tall centred at 45, placed 1 unit
                // outside the footprint edges and 80 units longer so corners overlap.
                Box("WallN", new Vector3(0, 45f, sz * 0.5f + 1), new Vector3(sx + 80, 100, 4), statL);
                Box("WallS", new Vector3(0, 45f, -sz * 0.5f - 1), new Vector3(sx + 80, 100, 4), statL);
                Box("WallE", new Vector3(sx * 0.5f + 1, 45f, 0), new Vector3(4, 100, sz + 80), statL);
                Box("WallW", new Vector3(-sx * 0.5f - 1, 45f, 0), new Vector3(4, 100, sz + 80), statL);

                GameObject lg = new GameObject("Light");
                lg.transform.SetParent(_root.transform, false);
                lg.transform.rotation = Quaternion.Euler(55f, -30f, 0f);
                var l = lg.AddComponent<Light>();
                l.type = LightType.Directional; l.intensity = 0.7f; l.color = new Color(1f, 0.88f, 0.82f); l.shadows = LightShadows.None;
                // The culling mask limits this light to objects on the arena layer.
                l.cullingMask = 1 << statL;

                // World-space footprint used by Contains and FindOpenPoints; it excludes the
                // ground slab margin.
                _min = C + new Vector3(-sx * 0.5f, 0f, -sz * 0.5f);
                _max = C + new Vector3(sx * 0.5f, 0f, sz * 0.5f);
                // Pushes the new transforms to physics so the raycasts in FindOpenPoints see the
                // fresh colliders in the same frame.
                Physics.SyncTransforms();
                FindOpenPoints(C);
                _built = true;
                Log.Info($"City arena built: tris={res.Triangles}x{TilesX * TilesZ} colliders={colliders * TilesX * TilesZ} tile={tileW:0}x{tileD:0} total={sx:0}x{sz:0} open={_open.Count} playerStart={_playerStart} sukuna={_sukunaSpawn}");
            }
            catch (Exception e)
            {
                // Any exception marks the arena failed and destroys the half-built root.
                Log.Warn("City arena failed: " + e);
                _failed = true;
                if (_root) UnityEngine.Object.Destroy(_root);
            }
        }

        // Shift meshes along x to close empty gaps between them, then refresh the model bounds.
        static void CloseGaps(GltfLoader.Result res)
        {
            var rs = new List<Renderer>(res.Root.GetComponentsInChildren<MeshRenderer>());
            var mins = new Dictionary<Renderer, float>(); var maxs = new Dictionary<Renderer, float>();
            foreach (var r in rs) { mins[r] = r.bounds.min.x; maxs[r] = r.bounds.max.x; }
            rs.Sort((r1, r2) => mins[r1].CompareTo(mins[r2]));
            // Gaps wider than 0.4 percent of the model width are closed; for a 500-wide model that
            // is 2 units.
            float jump = (res.Max.x - res.Min.x) * 0.004f;
            float prevMax = float.MinValue, offset = 0f;
            int gaps = 0;
            foreach (var r in rs)
            {
                // Edges are compared at their pre-shift positions, and offset accumulates, so
                // every mesh after a gap moves left by the sum of all earlier gaps; for example,
                // spans of 0 to 10 and 30 to 40 become 0 to 10 and 10 to 20.
                if (prevMax > float.MinValue && mins[r] > prevMax + jump)
                {
                    offset += mins[r] - prevMax;
                    gaps++;
                    prevMax = maxs[r];
                }
                else prevMax = Mathf.Max(prevMax, maxs[r]);
                if (offset > 0) r.transform.position += new Vector3(-offset, 0f, 0f);
            }
            bool first = true; Bounds b = default;
            // Bounds are recomputed over all renderers so the caller's scale and centring use the
            // shifted layout.
            foreach (var r in res.Root.GetComponentsInChildren<Renderer>())
                if (first) { b = r.bounds; first = false; } else b.Encapsulate(r.bounds);
            res.Min = b.min; res.Max = b.max; res.MinY = b.min.y; res.MaxY = b.max.y;
            Log.Info($"City arena: closed {gaps} gap(s), model now {b.size.x:0.####} wide");
        }

        /// <summary>
        /// Adds an invisible collider-only box under the arena root at a local position.
        /// </summary>
        void Box(string name, Vector3 local, Vector3 size, int layer)
        {
            var g = new GameObject(name);
            g.transform.SetParent(_root.transform, false);
            g.transform.localPosition = local;
            g.layer = layer;
            g.AddComponent<BoxCollider>().size = size;
        }

        void FindOpenPoints(Vector3 c)
        {
            _open.Clear();
            // Samples an 8-unit grid inset 12 units from the edges; each ray starts at 750 and
            // reaches down to 500.
            for (float x = _min.x + 12; x < _max.x - 12; x += 8)
                for (float z = _min.z + 12; z < _max.z - 12; z += 8)
                {
                    if (!Physics.Raycast(new Vector3(x, 750f, z), Vector3.down, out RaycastHit h, 250f, _mask, QueryTriggerInteraction.Ignore)) continue;
                    if (h.point.y > ArenaY + 1.2f) continue; // skip stacked cars/roofs
                    Vector3 p = new Vector3(x, h.point.y + 0.1f, z);
                    // The capsule, radius 3.2 with centres 3.5 and 6 up, must hit nothing between
                    // about 0.3 and 9.2 units above the ground point.
                    if (Physics.CheckCapsule(p + Vector3.up * 3.5f, p + Vector3.up * 6f, 3.2f, _mask, QueryTriggerInteraction.Ignore)) continue;
                    _open.Add(p);
                }
            // With no walkable points, Sukuna spawns 1 unit above the centre and the player 30
            // units east of it.
            if (_open.Count == 0) { _sukunaSpawn = c + Vector3.up; _playerStart = c + new Vector3(30, 1, 0); return; }
            float best = float.MaxValue;
            // Default pair: the open point nearest the centre for Sukuna, and the player 30 units
            // east, which may not itself be an open point.
            foreach (Vector3 p in _open)
            {
                float d = new Vector2(p.x - c.x, p.z - c.z).sqrMagnitude;
                if (d < best) { best = d; _sukunaSpawn = p; }
            }
            _playerStart = _sukunaSpawn + new Vector3(30f, 0, 0);
            // Choose a pair of walkable endpoints with a direct sight line instead of using
            // arbitrary offsets from the anchor; no SphereCast hit means there is no wall.
            var sorted = new List<Vector3>(_open);
            sorted.Sort((a, b) => new Vector2(a.x - c.x, a.z - c.z).sqrMagnitude.CompareTo(
                                  new Vector2(b.x - c.x, b.z - c.z).sqrMagnitude));
            float visible = -1f;
            // Tries the 40 points nearest the centre as Sukuna candidates against every open
            // point; a pair counts when 35 to 60 units apart with a clear 2.2-radius sweep at 2.5
            // height, and only a longer distance replaces it, so the longest clear pair wins;
            // visible stays -1 when none qualify, leaving the defaults.
            for (int i = 0; i < Mathf.Min(40, sorted.Count); i++)
                foreach (Vector3 q in _open)
                {
                    Vector3 a = sorted[i];
                    float d = new Vector2(q.x - a.x, q.z - a.z).magnitude;
                    if (d < 35 || d > 60 || d <= visible) continue;
                    Vector3 aa = a + Vector3.up * 2.5f, bb = q + Vector3.up * 2.5f;
                    if (Physics.SphereCast(aa, 2.2f, (bb - aa).normalized, out _, (bb - aa).magnitude, _mask, QueryTriggerInteraction.Ignore))
                        continue;
                    visible = d;
                    _sukunaSpawn = a;
                    _playerStart = q;
                }
            Log.Info($"City arena: opening road distance {visible:0} m");
        }

        /// <summary>
        /// Enter records the teleport time so Update can check two seconds later whether the player
        /// landed on terrain.
        /// </summary>
        static float _enteredAt;
        static bool _enterFix;
        public static void Enter(Player p)
        {
            if (!p) return;
            if (!Ensure())
            {
                Log.Warn("City arena: cannot build");
                return;
            }
            // Faces the player horizontally toward Sukuna's spawn; if the two points nearly
            // coincide, the current rotation is kept.
            Vector3 fd = SukunaSpawn - PlayerStart; fd.y = 0;
            p.TeleportTo(PlayerStart, fd.sqrMagnitude > 0.01f ? Quaternion.LookRotation(fd.normalized) : p.transform.rotation, true);
            _enteredAt = Time.time;
            _enterFix = true;
            Log.Info("City arena: teleport in " + PlayerStart);
        }

        float _enterCd;
        float _hintAt;
        bool _envForced;
        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Headless dedicated server: build the arena terrain+colliders immediately so
            // the road is ready when the player arrives (players never reach the reload path in this process).
            if (GUIManager.IsHeadless())
            {
                // A headless server only builds the arena, and only when it is the server; the
                // player logic below is skipped.
                if (Active && !_built && !_failed && ZNet.instance && ZNet.instance.IsServer()) Build();
                return;
            }
            var p = Player.m_localPlayer;
            if (!p || p.IsDead() || !ZoneSystem.instance) return;
            Vector3 s = FingerWorld.SukunaPos;
            if (s == Vector3.zero) return;
            Vector3 pos = p.transform.position;
            float d = new Vector2(pos.x - s.x, pos.z - s.z).magnitude;
            // The arena height band, from 540 to 900.
            bool inSky = pos.y > ArenaY - 60 && pos.y < ArenaY + 300;

            // Build lazily when player is near, then unload when far.
            if (Active)
            {
                // Builds within 450 units when at arena height, or within 300 from the ground, and
                // unloads beyond 1500, so positions in between keep the current state.
                if (!_built && !_failed && d < 450 && (inSky || d < 300)) Build();
                if (_built && d > 1500)
                {
                    Destroy(_root); _root = null; _built = false; _open.Clear();
                }
            }
            // Clear night/weather during fight
            bool want = _built && Contains(pos);
            // The environment override is written only when the inside-arena state flips, not
            // every second.
            if (want != _envForced)
            {
                _envForced = want;
                try
                {
                    if (EnvMan.instance) EnvMan.instance.m_debugEnv = want ? "Clear" : "";
                }
                catch (Exception e) { Log.Warn("Arena env override failed: " + e.Message); }
            }

            if (p.IsTeleporting()) return;
            if (_enterFix && Time.time - _enteredAt > 2f)
            {
                _enterFix = false;
                // Two seconds after Enter, a player still below 500 and within 200 units is placed
                // directly, moving both transform and rigidbody and zeroing velocity.
                if (_built && pos.y < 500 && d < 200)
                {
                    Log.Warn("City arena: teleport landed on terrain, placing player directly");
                    p.transform.position = _playerStart;
                    var rb = p.GetComponent<Rigidbody>();
                    if (rb) { rb.position = _playerStart; rb.linearVelocity = Vector3.zero; }
                }
            }
            // Recover anyone left on the terrain right next to the arena.
            if (_built && d < 200 && pos.y < ArenaY - 8 && pos.y > 300)
            {
                p.TeleportTo(_playerStart, p.transform.rotation, true);
                return;
            }
            // If player entered arena altitude without going through Sukuna's portal,
            // never leave them floating: send them home when no city is built.
            if (inSky && (!Active || _failed))
            {
                if (!_built)
                {
                    p.TeleportTo(SukunaLoadCover.SpawnHome(), p.transform.rotation, true);
                    Log.Warn("City arena missing: sent player home");
                    return;
                }
            }
            // pre-beat: flavor when the player is near Sukuna, before the Gojo gate/fight.
            if (Active && !Npc.GojoBoss.Beaten && !inSky && d < 25f && Time.time > _hintAt)
            {
                _hintAt = Time.time + 12f;
                UI.JJKHud.Banner(L.T("兩面宿儺的氣息……"), L.T("他還不屑理你——先去出生處打贏五條悟"),
                                 new Color(1f, 0.3f, 0.3f), 3f);
            }

            // The auto pull needs GojoBoss beaten, happens within 14 m of the boss on the ground,
            // and has a 25 s cooldown. Like the other ways in, it opens the challenge first.
            if (Active && Npc.GojoBoss.Beaten && SukunaConfig.ArenaAutoEnter.Value
                && !inSky && d < 14f && Time.time > _enterCd)
            {
                _enterCd = Time.time + 25f;
                // Opens a 180-second challenge window before teleporting, as the other ways in do.
                SukunaSpawner.ChallengeUntil = Time.time + 180f;
                UI.JJKHud.Banner(L.T("兩面宿儺"), L.T("被拉進了他的領域"), new Color(1f, 0.15f, 0.15f), 2.2f);
                Enter(p);
            }
        }

        /// <summary>
        /// Built tests _i with Unity's object check, so once this instance is destroyed the static
        /// queries read it as not built.
        /// </summary>
        void OnDestroy() { if (_root) UnityEngine.Object.Destroy(_root); }
    }
    /// <summary>
    /// Keyframe channels target nodes by name; Bind must run before Sample, and channels left
    /// without a target are skipped.
    /// </summary>
    public class GltfClip
    {
        public string Name;
        public float Length;
        public class Chan { public string Node; public int Path; public float[] T; public float[] V; public Transform Target; }
        public readonly List<Chan> Chans = new List<Chan>();
        public void Bind(Dictionary<string, Transform> bones)
        {
            // A channel with no node name is looked up under the empty key.
            foreach (var c in Chans) bones.TryGetValue(c.Node ?? "", out c.Target);
        }
        public void Sample(float time)
        {
            foreach (var c in Chans)
            {
                // Rotation keys take four floats and negate y and z, and translation keys take
                // three with x negated below, converting glTF's right-handed axes to Unity's;
                // scale is used unchanged.
                Quaternion Q(int i) => new Quaternion(c.V[i * 4], -c.V[i * 4 + 1], -c.V[i * 4 + 2], c.V[i * 4 + 3]);
                Vector3 P(int i) => new Vector3(c.V[i * 3], c.V[i * 3 + 1], c.V[i * 3 + 2]);
                if (!c.Target || c.T.Length == 0) continue;
                int n = c.T.Length;
                int k0 = 0; float f = 0f;
                // Times outside the key range clamp to the first or last key with no blending.
                if (time <= c.T[0]) k0 = 0;
                else if (time >= c.T[n - 1]) k0 = n - 1;
                else
                {
                    int lo = 0, hi = n - 1;
                    // The binary search keeps T[lo] at or below time and T[hi] above it; for
                    // example, keys 0, 1, 2 at time 1.5 give lo 1, hi 2 and f 0.5.
                    while (hi - lo > 1) { int m = (lo + hi) / 2; if (c.T[m] <= time) lo = m; else hi = m; }
                    k0 = lo; f = (time - c.T[lo]) / Mathf.Max(1e-6f, c.T[hi] - c.T[lo]);
                }
                int k1 = Mathf.Min(n - 1, k0 + 1);
                // Path 1 slerps rotation, path 0 lerps position, and any other path value is
                // applied as scale.
                if (c.Path == 1) c.Target.localRotation = Quaternion.Slerp(Q(k0), Q(k1), f);
                else
                {
                    Vector3 v = Vector3.Lerp(P(k0), P(k1), f);
                    if (c.Path == 0) c.Target.localPosition = new Vector3(-v.x, v.y, v.z);
                    else c.Target.localScale = v;
                }
            }
        }
    }
}
