/*
 * Loads grid flipbook sheets from the first existing effects directory and plays them as
 * short-lived quads whose texture offset steps through the frame grid. Each sheet name is looked
 * up once: the PNG is parsed from its file name for grid and frame size, and the result, or a
 * miss, is cached. Shaders, the search directory and the quad mesh are each resolved once and
 * shared by every effect. Spawn builds a GameObject with its own material and attaches FlipPlayer,
 * which advances frame, fade, motion and facing every LateUpdate until the duration runs out, then
 * destroys itself and its material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    /// <summary>
    /// Grid flipbook sprites — each sheet is one PNG, named
    /// {sheet}_{cols}x{rows}_{w}x{h}.png, laid over one quad with
    /// its UV offset stepped through the grid over the effect's life.
    /// </summary>
    public static class FlipVfx
    {
        // ---- loading --------------------------------------------------------

        class Sheet { public Texture2D Tex; public int Cols, Rows; public float Aspect; }
        /// <summary>
        /// Keyed by sheet name; a missing sheet is stored as null, so later calls neither search
        /// the directory nor log again.
        /// </summary>
        static readonly Dictionary<string, Sheet> Cache = new Dictionary<string, Sheet>();
        /// <summary>
        /// _dirTried makes the directory search run once; _dir stays null when no candidate exists.
        /// </summary>
        static string _dir; static bool _dirTried;

        static string Dir()
        {
            if (_dirTried) return _dir; _dirTried = true;
            // Candidates in priority order: the JJK_VFX_DIR environment variable, a "vfx" folder
            // beside the assembly, then the LocalAssets path; the first non-empty one that exists
            // wins.
            string[] cands =
            {
                Environment.GetEnvironmentVariable("JJK_VFX_DIR"),
                Path.Combine(Path.GetDirectoryName(typeof(FlipVfx).Assembly.Location) ?? "", "vfx"),
                LocalAssets.Dir(Path.Combine("vfx", "flipbooks")),
            };
            foreach (string c in cands)
                if (!string.IsNullOrEmpty(c) && Directory.Exists(c)) { _dir = c; break; }
            Log.Info("FlipVfx dir: " + (_dir ?? "(none)"));
            return _dir;
        }

        static Sheet Load(string name)
        {
            // A cached null is returned here too, so a known miss costs one lookup.
            if (Cache.TryGetValue(name, out var hit)) return hit;
            Sheet s = null;
            try
            {
                string dir = Dir();
                if (dir != null)
                    foreach (string f in Directory.GetFiles(dir, name + "_*.png"))
                    {
                        // Drops the "name_" prefix: for name "slash", "slash_4x8_512x512.png"
                        // gives "4x8_512x512", while "slash_big_4x8_512x512.png" gives three parts
                        // and is skipped below.
                        string stem = Path.GetFileNameWithoutExtension(f).Substring(name.Length + 1);
                        var parts = stem.Split('_');   // "4x8_512x512"
                        if (parts.Length != 2) continue;
                        var cg = parts[0].Split('x'); var sg = parts[1].Split('x');
                        if (cg.Length != 2 || sg.Length != 2) continue;
                        // The 2x2 size is replaced by the loaded image; Clamp stops sampling from
                        // wrapping across to the opposite edge of the atlas.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                        typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                            .Invoke(null, new object[] { tex, File.ReadAllBytes(f), false });
                        // Aspect is frame width over height, e.g. 512x256 gives 2; the divisor is
                        // floored at 1. Only the first file that parses is used.
                        s = new Sheet
                        {
                            Tex = tex,
                            Cols = int.Parse(cg[0]), Rows = int.Parse(cg[1]),
                            Aspect = float.Parse(sg[0]) / Mathf.Max(1f, float.Parse(sg[1])),
                        };
                        break;
                    }
            }
            catch (Exception e) { Log.Warn("FlipVfx load failed (" + name + "): " + e.Message); }
            // A parse or IO exception leaves s null, so a failing sheet is cached as a miss and
            // not retried.
            Cache[name] = s; // also memoizes misses
            if (s == null) Log.Info("FlipVfx: sheet not found: " + name);
            return s;
        }

        static Shader _add, _alpha;
        static bool _shTried;
        static void Shaders()
        {
            // Runs once; a shader found neither in loaded objects nor by Shader.Find stays null
            // for the rest of the session.
            if (_shTried) return; _shTried = true;
            // Already loaded in-game?
            foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
                if (sh && sh.isSupported)
                {
                    if (sh.name == "Legacy Shaders/Particles/Additive") _add = sh;
                    else if (sh.name == "Legacy Shaders/Particles/Alpha Blended") _alpha = sh;
                }
            // Otherwise find by name.
            if (!_add) _add = Shader.Find("Legacy Shaders/Particles/Additive");
            if (!_alpha) _alpha = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            Log.Info("FlipVfx shaders: additive=" + (_add ? "yes" : "no") + " alpha=" + (_alpha ? "yes" : "no"));
        }

        /// <summary>True when the sheet exists AND we can draw it. Callers
        /// fall back to their procedural look when this is false.</summary>
        public static bool Has(string name) { Shaders(); return (_add || _alpha) && Load(name) != null; }

        /// <summary>A material carrying the whole sheet, for callers that
        /// set their own UVs.</summary>
        public static Material SheetMaterial(string name, bool additive, out int cols, out int rows)
        {
            // When the sheet is missing, cols and rows still come back as 1 and the result is
            // null; a missing shader for the chosen blend also gives null.
            Shaders();
            var sheet = Load(name);
            Shader shader = additive ? _add : _alpha;
            cols = sheet != null ? sheet.Cols : 1; rows = sheet != null ? sheet.Rows : 1;
            if (sheet == null || !shader) return null;
            // A new material per call; nothing in this class destroys it.
            return new Material(shader) { mainTexture = sheet.Tex };
        }

        // ---- quad + player --------------------------------------------------

        static Mesh _quad;
        static Mesh Quad()
        {
            if (_quad) return _quad;
            _quad = new Mesh { name = "JJK_FlipQuad" };
            // A unit quad centred on the origin in the XY plane, shared by every effect and never
            // destroyed.
            _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateBounds();
            return _quad;
        }

        /// <summary>Spawn a flipbook effect. `width` is world units across;
        /// height follows the sheet's per-frame aspect. Plays once over
        /// `duration` then destroys itself. Returns null if the sheet (or a
        /// suitable shader) is missing — callers fall back to procedural.</summary>
        public static GameObject Spawn(string sheet, Vector3 pos, float width, float duration, FlipOpts o = null)
        {
            o = o ?? new FlipOpts();
            Shaders();
            var s = Load(sheet);
            Shader sh = o.Additive ? _add : _alpha;
            if (s == null || !sh) return null;

            var go = new GameObject("JJK_Flip_" + sheet);
            go.transform.position = pos;
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            var m = new Material(sh) { mainTexture = s.Tex };
            // Shows one cell of the grid, e.g. a 4x8 sheet gives a scale of (0.25, 0.125).
            m.mainTextureScale = new Vector2(1f / s.Cols, 1f / s.Rows);
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var p = go.AddComponent<FlipPlayer>();
            // Duration is floored at 0.05 so Tick never divides by zero.
            p.Init(s, m, o, pos, width, Mathf.Max(0.05f, duration));
            return go;
        }

        /// <summary>Convenience for a ribbon that travels from A to B.</summary>
        public static GameObject SpawnLine(string sheet, Vector3 a, Vector3 b, float thickness, float duration, FlipOpts o = null)
        {
            // Sets Face on the caller's options object. The effect starts at a when the trail
            // animates toward MoveTo, otherwise at the midpoint, with the segment length as width.
            o = o ?? new FlipOpts(); o.Face = FlipFace.Line;
            var go = Spawn(sheet, (o.TrailLen > 0f && o.MoveTo.HasValue) ? a : (a + b) * 0.5f,
                           Vector3.Distance(a, b), duration, o);
            // Init already ticked with zero endpoints, so SetLine stores the real ones and ticks
            // again.
            if (go) { var p = go.GetComponent<FlipPlayer>(); p.SetLine(a, b, thickness); }
            return go;
        }

        class FlipPlayer : MonoBehaviour
        {
            FlipVfx.Sheet _s; Material _m; FlipOpts _o;
            Vector3 _p0; float _w, _dur, _t0, _thick; Vector3 _a, _b;
            int _first, _count; bool _hasColor;

            public void Init(FlipVfx.Sheet s, Material m, FlipOpts o, Vector3 p0, float w, float dur)
            {
                _s = s; _m = m; _o = o; _p0 = p0; _w = w; _dur = dur; _t0 = Time.time;
                // For a 4x8 sheet (32 cells), FirstFrame 5 and LastFrame -1 give frames 5 through
                // 31, so _count is 27.
                _first = Mathf.Clamp(o.FirstFrame, 0, s.Cols * s.Rows - 1);
                int last = o.LastFrame < 0 ? s.Cols * s.Rows - 1 : Mathf.Clamp(o.LastFrame, _first, s.Cols * s.Rows - 1);
                _count = last - _first + 1;
                // Tint goes to _TintColor when the shader has it, otherwise to the material
                // colour.
                _hasColor = m.HasProperty("_TintColor");
                // Applies the first frame at once, so the whole sheet is never drawn before the
                // first LateUpdate.
                Tick(0f);
            }
            public void SetLine(Vector3 a, Vector3 b, float thick) { _a = a; _b = b; _thick = thick; Tick(0f); }

            void LateUpdate()
            {
                float t = Time.time - _t0;
                // Destruction triggers OnDestroy, which frees the per-effect material.
                if (t > _dur) { Destroy(gameObject); return; }
                Tick(t);
            }

            void OnDestroy() { if (_m) Destroy(_m); }

            /// <summary>The screen roll this frame — fixed, or aimed along the
            /// travel direction as projected onto the camera.</summary>
            float RollNow(Camera cam)
            {
                // Falls back to the fixed Roll without travel, without a camera, or when travel is
                // under 0.1 units.
                if (!_o.AlongMove || !_o.MoveTo.HasValue || !cam) return _o.Roll;
                Vector3 d = _o.MoveTo.Value - _p0;
                if (d.sqrMagnitude < 0.01f) return _o.Roll;
                d.Normalize();
                // Travel direction in screen axes: straight along the camera's up gives 90 degrees
                // before bias and roll are added.
                float rx = Vector3.Dot(d, cam.transform.right), ry = Vector3.Dot(d, cam.transform.up);
                return Mathf.Atan2(ry, rx) * Mathf.Rad2Deg + _o.RollBias + _o.Roll;
            }

            void Tick(float t)
            {
                float u = Mathf.Clamp01(t / _dur);
                // One plain pass uses u directly; otherwise it wraps, e.g. Loops 2 at u 0.75 gives
                // 1.5, repeated to 0.5.
                float prog = _o.Loops <= 1f && _o.Phase == 0f ? u : Mathf.Repeat(u * _o.Loops + _o.Phase, 1f);
                // Min keeps prog 1 on the last frame: with 27 frames, 27 is held to 26.
                int f = _first + Mathf.Min(_count - 1, (int)(prog * _count));
                int cx = f % _s.Cols, cy = f / _s.Cols;
                // Rows count down from the top while UV v counts up, e.g. 8 rows and cy 0 give a y
                // offset of 0.875.
                _m.mainTextureOffset = new Vector2((float)cx / _s.Cols, 1f - (cy + 1f) / _s.Rows);

                // Product of a fade-in ramp and a fade-out ramp; the 0.001 floor makes a zero fade
                // time act as instant.
                float a = Mathf.Clamp01(t / Mathf.Max(0.001f, _o.FadeIn))
                        * Mathf.Clamp01((_dur - t) / Mathf.Max(0.001f, _o.FadeOut));
                // RGB is halved and only alpha carries the fade.
                Color ti = _o.Tint; var col = new Color(ti.r * 0.5f, ti.g * 0.5f, ti.b * 0.5f, ti.a * a);
                if (_hasColor) _m.SetColor("_TintColor", col); else _m.color = col;

                // Travel from p0 to MoveTo over the effect's life.
                if (_o.MoveTo.HasValue)
                {
                    // Travel starts after MoveDelay: duration 1, delay 0.2, t 0.6 gives 0.5;
                    // before the delay it stays 0.
                    float mt = Mathf.Clamp01((t - _o.MoveDelay) / Mathf.Max(0.01f, _dur - _o.MoveDelay));
                    transform.position = Vector3.Lerp(_p0, _o.MoveTo.Value, mt);
                    if (_o.AlongMove)
                    {
                        Vector3 d = _o.MoveTo.Value - _p0;
                        // Shifts the effect along its travel by AlongOffset widths.
                        if (d.sqrMagnitude > 0.01f) transform.position += d.normalized * (_w * _o.AlongOffset);
                    }
                }
                // Line face: a growing segment when MoveTo+TrailLen animate the
                // tail too.
                if (_o.Face == FlipFace.Line && _o.MoveTo.HasValue && _o.TrailLen > 0f)
                {
                    Vector3 d = _o.MoveTo.Value - _p0; float len0 = d.magnitude;
                    if (len0 > 0.1f)
                    {
                        float mt = Mathf.Clamp01((t - _o.MoveDelay) / Mathf.Max(0.01f, _dur - _o.MoveDelay));
                        Vector3 dir = d / len0, head = _p0 + dir * (len0 * mt);
                        // The tail lags the head by at most TrailLen: len0 10, mt 0.3, TrailLen 2
                        // put the head at 3 and the tail at 1.
                        Vector3 tail = head - dir * Mathf.Min(_o.TrailLen, len0 * mt);
                        _a = tail; _b = head; transform.position = (_a + _b) * 0.5f;
                        // Width follows the live segment, floored at 0.05, and replaces the width
                        // set at spawn.
                        _w = Mathf.Max(0.05f, Vector3.Distance(_a, _b));
                    }
                }
                var cam = Camera.main;
                float aspect = _o.Aspect > 0f ? _o.Aspect : _s.Aspect;
                switch (_o.Face)
                {
                    case FlipFace.Flat: // ground disc
                        // Pitching 90 degrees lays the quad flat on the ground.
                        transform.rotation = Quaternion.Euler(90f, _o.Roll, 0f);
                        transform.localScale = new Vector3(_w, _w / aspect, 1f);
                        break;
                    case FlipFace.CameraYaw: // the frame stays facing you, turning about Y only
                    {
                        Vector3 toCam = cam ? cam.transform.position - transform.position : Vector3.back;
                        toCam.y = 0f;
                        // Turns about Y only; with the camera straight above or below, the
                        // flattened vector vanishes and identity is used.
                        transform.rotation = toCam.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(-toCam, Vector3.up) : Quaternion.identity;
                        transform.Rotate(0f, 0f, RollNow(cam), Space.Self);
                        transform.localScale = new Vector3(_w, _w / aspect, 1f);
                        break;
                    }
                    case FlipFace.Line: // a beam between _a and _b
                    {
                        Vector3 ax = _b - _a;
                        // A degenerate segment leaves rotation and scale as they were.
                        if (ax.sqrMagnitude < 1e-4f) break;
                        ax.Normalize();
                        // axis ⟂ ax as close to "toward the camera" as possible
                        Vector3 toCam = cam ? transform.position - cam.transform.position : Vector3.forward;
                        Vector3 v = Vector3.ProjectOnPlane(toCam, ax);
                        if (v.sqrMagnitude < 1e-4f) v = Vector3.up;   // beam points straight at the camera
                        v.Normalize();
                        Vector3 w = Vector3.Cross(v, ax);
                        // With v and w orthonormal to ax, local X works out to (v×ax)×v = ax, so
                        // the quad's width runs along the beam while its face turns toward the
                        // camera.
                        transform.rotation = Quaternion.LookRotation(v, w);
                        transform.localScale = new Vector3(_w, _thick, 1f);
                        break;
                    }
                    default: // camera-facing billboard
                    {
                        // Copies the camera rotation so the quad lies parallel to the screen, then
                        // adds the roll.
                        transform.rotation = cam ? cam.transform.rotation : Quaternion.identity;
                        transform.Rotate(0f, 0f, RollNow(cam), Space.Self);
                        transform.localScale = new Vector3(_w, _w / aspect, 1f);
                        break;
                    }
                }
            }
        }
    }
}
