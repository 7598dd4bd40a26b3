/*
 * Builds layered duel effects for Unity out of helper calls and primitive objects: debris bursts,
 * clashes, beams, rifts, slams and fading light pillars. Each public effect fires its immediate
 * layers at once and queues its later layers through Later. Later hands them to one persistent
 * Runner object, which runs each action on the first frame its due time has passed. Clash is the
 * only effect that opens the six-second Active window, and Beams reaches it through a delayed
 * Clash. Lazily cached materials and the runner live in static fields shared by every call.
 */
using System;
using System.Collections.Generic;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    // Composite VFX for the duel — every request is a layered moment built from the
    // shared primitives (shockwaves, crack marks, beams, debris, camera shake, sounds).
    // Also flips a short-lived "duel is up" flag so ordinary casts can defer to these.
    public static class DuelFx
    {
        public static readonly Color Blue = new Color(0.20f, 0.60f, 1.00f);
        public static readonly Color Red = new Color(1.00f, 0.12f, 0.08f);
        public static readonly Color Gold = new Color(1.00f, 0.78f, 0.28f);

        public static readonly Color Hot = new Color(1.00f, 0.95f, 0.85f);

        /// <summary>
        /// Starting at -99 keeps Active false until the first Clash.
        /// </summary>
        private static float _activeUntil = -99f;             // "duel is up" window for cast gating
        public static bool Active => Time.time < _activeUntil;

        private static Material _mat;
        private static Runner _runner;

        /// <summary>
        /// Creates the sprite material on first use and caches it. It returns null when the shader
        /// is not found, so callers keep their default material.
        /// </summary>
        private static Material Mat()
        {
            if (_mat) return _mat;
            var sh = Shader.Find("Sprites/Default");
            if (!sh) return null;
            _mat = new Material(sh);
            return _mat;
        }

        /// <summary>
        /// Swaps the height for the ground height only while a ZoneSystem instance exists;
        /// otherwise the given y is kept.
        /// </summary>
        private static Vector3 Gnd(Vector3 p) => new Vector3(p.x, ZoneSystem.instance ? GroundUtil.Height(p) : p.y, p.z);

        public static void Destruction(Vector3 pos, float scale)
        {
            // The clamp limits the debris count: scale 0.6 gives round(9.6) = 10 cubes, scale 1
            // gives 16, and scale 3 gives 48.
            scale = Mathf.Clamp(scale, 0.6f, 3f);
            var ground = Gnd(pos);

            // Rubble material in the arena gray so the cubes match the ground tone.
            if (!_debrisMat)
            {
                // Built once and shared by all cubes. If no shader is picked, the cubes keep the
                // primitive's default material.
                var sh = Sukuna.GltfLoader.PickShader();
                if (sh) _debrisMat = new Material(sh) { color = new Color(0.42f, 0.42f, 0.45f) };
            }

            int n = Mathf.RoundToInt(16f * scale);
            for (int i = 0; i < n; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                d.name = "JJK_Debris";
                float s = UnityEngine.Random.Range(0.4f, 1.8f) * scale;
                d.transform.localScale = new Vector3(s, s * UnityEngine.Random.Range(0.4f, 1.2f), s * UnityEngine.Random.Range(0.5f, 1.3f));
                d.transform.position = pos + Vector3.up * (1f + UnityEngine.Random.value * 3f) + UnityEngine.Random.insideUnitSphere * 2f * scale;
                d.transform.rotation = UnityEngine.Random.rotation;
                // Rubble matches the arena.
                var dr = d.GetComponent<Renderer>();
                if (_debrisMat) dr.sharedMaterial = _debrisMat;
                var rb = d.AddComponent<Rigidbody>();
                rb.mass = 5f;
                // The up bias of 1.4 keeps the vertical part between 0.4 and 2.4 before the 14 *
                // scale factor, so every cube launches upward.
                rb.linearVelocity = (UnityEngine.Random.insideUnitSphere + Vector3.up * 1.4f) * 14f * scale;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
                // Uses the "Debris" layer when the project defines it, and falls back to layer 0
                // otherwise.
                d.layer = LayerMask.NameToLayer("Debris") >= 0 ? LayerMask.NameToLayer("Debris") : 0;
                // Must come after localScale is set, because DebrisFade captures the current scale
                // as its full size.
                d.AddComponent<DebrisFade>().Init(UnityEngine.Random.Range(5f, 8f));
            }
            NativeImpact.Dust(ground, 10f * scale);
            NativeImpact.Dust(ground + Vector3.up * 3f, 7f * scale);
            NativeImpact.GlowCracks(ground, 9f * scale, 10, 12f);
            NativeImpact.Cracks(ground, 14f * scale, 16);
            NativeImpact.Sparks(pos + Vector3.up, Hot, (int)(30f * scale), 12f);
            
            for (int k = 0; k < 3; k++)
            {
                // Copying k is needed because C# for-loop variables are shared by all closures;
                // without the copy, every delayed shockwave would see k = 3. At scale 1 the radii
                // are 8, 14 and 20, fired at 0, 0.1 and 0.2 seconds.
                int kk = k;
                Later(0.1f * k, () => NativeImpact.Shockwave(ground, (8f + 6f * kk) * scale, A(Color.white, 0.7f), 0.6f, 0.05f));
            }

            CamShake.KickAt(pos, 0.5f * scale);
            // Random.Range with ints excludes the upper bound, so the sound name ends in 1 through
            // 5.
            Sfx("explode_ground", pos, 1.0f); Sfx("rock" + UnityEngine.Random.Range(1, 6), pos, 0.9f); Sfx("glass", pos, 0.6f);
        }

        static Material _debrisMat;

        public static void Clash(Vector3 pos, float scale)
        {
            // Opens the Active window for six seconds from now. A new clash extends the window; it
            // never shortens it.
            _activeUntil = Time.time + 6f;
            scale = Mathf.Clamp(scale, 0.6f, 3f);
            var ground = Gnd(pos);
            var e = pos + Vector3.up * 1.6f;
            NativeImpact.Flash(e, Blue, 20f * scale, 2f, 0.5f);
            NativeImpact.Flash(e + Vector3.right * 2f, Red, 20f * scale, 2f, 0.5f);
            for (int k = 0; k < 4; k++)
            {
                int kk = k;
                // Four rings alternate blue and red. At scale 1 their radii are 7, 12, 17 and 22,
                // spaced 0.12 seconds apart.
                Later(0.12f * k, () => NativeImpact.Shockwave(ground, (7f + 5f * kk) * scale, A(kk % 2 == 0 ? Blue : Red, 0.85f), 0.55f + 0.12f * kk, 0.05f));
            }
            NativeImpact.Cracks(ground, 13f * scale, 14);
            NativeImpact.GlowCracks(ground, 10f * scale, 9, 3.2f);
            NativeImpact.Dust(ground, 9f * scale);
            NativeImpact.Sparks(e, Blue, (int)(34f * scale), 13f);
            NativeImpact.Sparks(e, Red, (int)(34f * scale), 13f);
            NativeImpact.Sparks(e, Hot, (int)(18f * scale), 9f);
            // The bolt count rounds up: scale 1 gives 3 bolts, 1.8 gives 6 and 3 gives 9.
            for (int k = 0; k < Mathf.CeilToInt(3f * scale); k++) NativeImpact.Bolt(e, 10f * scale, k % 2 == 0 ? Blue : Red, 0.4f);
            CamShake.KickAt(pos, 0.3f * scale);
            Sfx("boom", pos, 0.9f); Sfx("explode_ground", pos, 0.8f);
            // The extra sounds play only for larger clashes, such as the 1.8 clash that Beams
            // schedules.
            if (scale >= 1.4f) { Sfx("lightning", pos, 0.9f); Sfx("bass_drop", pos, 0.7f); }
        }

        public static void Beams(Vector3 a, Vector3 b)
        {
            // The midpoint is taken before the 1.5 lift and then lifted too, so all three points
            // sit at the same offset. The parameters are copies, so callers' vectors are
            // unchanged.
            var mid = (a + b) * 0.5f;
            a.y += 1.5f;
            b.y += 1.5f;
            mid.y += 1.5f;
            NativeImpact.OrbTrail(a, mid, 0.5f, 0f, Blue, 1.4f, 0);
            NativeImpact.OrbTrail(b, mid, 0.5f, 0f, Red, 1.4f, 1);
            Sfx("lightning", a, 0.6f); Sfx("lightning", b, 0.6f);
            // The clash lands half a second after the trails start, and it is what sets Active for
            // this effect.
            Later(0.5f, () => Clash(mid, 1.8f));
        }

        public static void Rift(Vector3 center, float radius)
        {
            var ground = Gnd(center);
            CamShake.KickAt(center, 0.6f);
            Sfx("bass_drop", center, 1.0f); Sfx("glass", center, 0.8f);
            for (int k = 0; k < 5; k++)
            {
                int kk = k;
                // Five rings grow from 0.5 to 1.5 times the radius, one every 0.25 seconds.
                Later(0.25f * k, () => NativeImpact.Shockwave(ground, radius * (0.5f + 0.25f * kk), A(kk % 2 == 0 ? Blue : Red, 0.8f), 0.9f, 0.05f));
            }
            for (int k = 0; k < 16; k++)
            {
                int kk = k;
                // Offsets are drawn when the bolt is scheduled, so each closure keeps its own spot
                // inside the radius on the XZ plane.
                var o = UnityEngine.Random.insideUnitCircle * radius;
                Later(0.15f * k + UnityEngine.Random.value * 0.1f, () =>
                {
                    var p = center + new Vector3(o.x, 0f, o.y);
                    if (kk % 2 == 0)
                    {
                        NativeImpact.SkyBolt(p, Blue, new Color(0.3f, 0.7f, 1f));
                    }
                    else
                    {
                        NativeImpact.SkyBolt(p);
                    }

                    // Only bolts 0, 5, 10 and 15 play a sound, which limits the strikes to four
                    // lightning sounds.
                    if (kk % 5 == 0)
                    {
                        Sfx("lightning", p, 0.8f);
                    }
                });
            }
            NativeImpact.Cracks(ground, radius * 0.8f, 18);
            NativeImpact.GlowCracks(ground, radius * 0.7f, 12, 4f);
        }

        /// <summary>Expansion zone — flash, expanding shockwaves, cracks, dust, sparks, shake, and sound.</summary>
        public static void MahoSlam(Vector3 pos, float radius)
        {
            var ground = Gnd(pos);
            NativeImpact.Flash(ground + Vector3.up * 2f, Gold, 30f, 5f, 0.5f);
            for (int k = 0; k < 3; k++)
            {
                int kk = k;
                // Ring radii are 0.55, 0.85 and 1.15 times the given radius.
                Later(0.1f * k, () => NativeImpact.Shockwave(ground, radius * (0.55f + 0.3f * kk), A(Gold, 0.85f), 0.55f + 0.1f * kk, 0.06f));
            }
            NativeImpact.Cracks(ground, radius, 12);
            NativeImpact.Dust(ground, radius * 0.9f);
            NativeImpact.Sparks(ground + Vector3.up * 0.5f, Gold, 36, 11f);
            CamShake.KickAt(pos, 0.45f);
            Sfx("explode_ground", pos, 0.9f);
            Sfx("boom", pos, 0.7f);
        }

        // ---- Light pillars -----------------------------------------------
        // A glow and a core column of light from the ground up, fading out over the duration.

        private static void Pillar(Vector3 ground, float height, Color c, float dur, float width = 1.0f)
        {
            var go = new GameObject("JJK_DuelPillar");
            // Local factory. Both children span the same two world points from the ground up to
            // the height.
            LineRenderer Make(string n)
            {
                var x = new GameObject(n);
                x.transform.SetParent(go.transform, false);
                var lr = x.AddComponent<LineRenderer>(); lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, ground); lr.SetPosition(1, ground + Vector3.up * height);
                lr.numCapVertices = 4;
                var m = Mat(); if (m) lr.material = m;
                return lr;
            }
            go.transform.position = ground;
            var glow = Make("glow"); var core = Make("core");
            var anim = go.AddComponent<PillarAnim>(); anim.Init(core, glow, dur, width, c);
            // The extra 0.2 seconds lets PillarAnim reach zero width and alpha before the object
            // goes.
            UnityEngine.Object.Destroy(go, dur + 0.2f);
            NativeImpact.Flash(ground + Vector3.up * 6f, c, 36f, 4f, dur * 0.7f);
        }

        private class PillarAnim : MonoBehaviour
        {
            private LineRenderer _core, _glow;
            private float _t, _d, _w;
            private Color _c;
            public void Init(LineRenderer core, LineRenderer glow, float d, float w, Color c) { _core = core; _glow = glow; _d = d; _w = w; _c = c; }
            private void Update()
            {
                _t += Time.deltaTime;
                // k falls off quadratically: it is 0.75 at half the duration and 0 at the end.
                float a = Mathf.Clamp01(_t / _d), k = 1f - a * a;
                // Adds a flicker of plus or minus 15 percent to the width.
                float flick = 1f + 0.15f * Mathf.Sin(_t * 40f);
                if (_glow)
                {
                    // The glow starts at 1.6 times the width and narrows toward 1.0 times before k
                    // takes it to zero.
                    _glow.widthMultiplier = _w * (1f + 0.6f * (1f - a)) * k * flick;
                    _glow.startColor = _glow.endColor = A(_c, 0.55f * k);
                }
                if (_core)
                {
                    _core.widthMultiplier = _w * 0.35f * k * flick;
                    _core.startColor = _core.endColor = A(Color.Lerp(Color.white, _c, 0.25f), 0.95f * k);
                }
            }
        }

        private class DebrisFade : MonoBehaviour
        {
            private float _t;
            private float _life;
            private Vector3 _s;
            public void Init(float life)
            {
                _life = life;
                _s = transform.localScale;
            }

            private void Update()
            {
                _t += Time.deltaTime;
                // Scale stays full until the last 1.5 seconds and then shrinks linearly. With a
                // life of 6, a is 1 at 4.5 seconds, 0.5 at 5.25 seconds, and the cube is destroyed
                // at 6.
                float a = Mathf.Clamp01((_life - _t) / 1.5f);
                transform.localScale = _s * a;
                if (_t >= _life)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }

        // ---- helpers ----------------------------------------------------
        private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);

        private static void Sfx(string name, Vector3 pos, float vol)
        {
            var local = Player.m_localPlayer;
            // Sound is skipped when there is no local player, or when the listener is 160 or more
            // units away.
            if (!local || Vector3.Distance(local.transform.position, pos) >= 160f) return;
            AudioBank.PlayAt("sfx/" + name, pos, vol);
        }

        private class Runner : MonoBehaviour
        {
            /// <summary>
            /// Pending actions, each keyed by its absolute due time, which is Time.time plus the
            /// delay when it was added.
            /// </summary>
            private readonly List<KeyValuePair<float, Action>> _q = new List<KeyValuePair<float, Action>>();
            public void Add(float t, Action a) => _q.Add(new KeyValuePair<float, Action>(Time.time + t, a));
            private void Update()
            {
                // The loop walks backward so RemoveAt does not shift entries it has yet to visit.
                // Entries appended by running actions fall past the start index and wait at least
                // until the next frame.
                for (int i = _q.Count - 1; i >= 0; i--)
                    if (Time.time >= _q[i].Key)
                    {
                        var a = _q[i].Value;
                        // Removing before invoking means a throwing action is logged once and
                        // never retried.
                        _q.RemoveAt(i);
                        try { a(); } catch (Exception e) { Log.Warn("DuelFx action failed: " + e.Message); }
                    }
            }
        }

        // Runs an action after a delay (seconds from now) — no coroutines needed.
        private static void Later(float t, Action a)
        {
            // The check uses Unity's null test. If the runner has been destroyed, a new one is
            // made and the old queue is lost. DontDestroyOnLoad keeps pending actions across scene
            // loads. A zero delay still runs on the next Update, not inline.
            if (!_runner)
            {
                var go = new GameObject("JJK_DuelFxRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            _runner.Add(t, a);
        }
    }
}
