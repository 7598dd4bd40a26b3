/*
 * Builds every particle, light and sound effect for the jujutsu abilities from procedurally made
 * textures and runtime ParticleSystems, without prefabs. Play is the single entry point: it skips
 * all work on a headless server, gives the overlay hook a try, then sends the effect kind to a
 * builder or to another effect class. Each builder makes a root GameObject, hangs particle systems
 * and a light off it through MakePS, Pulse and Lines, adds small MonoBehaviours that animate it
 * over time, and schedules its destruction. Two static flags recolour the shared Cyan, CyanSoft
 * and Navy palette for the length of one builder call, and a dictionary keyed by owner tracks live
 * charge effects so a later ChargeStop can end them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    /// <summary>
    /// All state is static and shared by every call, so effects must be built on the main thread,
    /// one Play call at a time.
    /// </summary>
    public static class JJKVfx
    {
        // Hero mode recolor (set per call).
        private static bool _red;
        /// <summary>
        /// Both flags are set just before a builder runs and cleared right after it, so they only
        /// tint objects created inside that call; purple wins when both are set.
        /// </summary>
        private static bool _purple;
        /// <summary>
        /// Colour getters are read at the moment a particle system or light is configured, so the
        /// recolour is baked in, and later changes to the flags do not affect effects already
        /// built.
        /// </summary>
        public static Color Cyan => _purple ? new Color(0.65f, 0.15f, 1f) : (_red ? new Color(1f, 0.08f, 0.05f) : CyanC);
        public static Color CyanSoft => _purple ? new Color(0.75f, 0.35f, 1f, 0.75f) : (_red ? new Color(1f, 0.25f, 0.12f, 0.75f) : new Color(0.3f, 0.9f, 1f, 0.75f));
        public static Color Navy => _purple ? new Color(0.15f, 0f, 0.35f) : (_red ? new Color(0.35f, 0f, 0.02f) : new Color(0.05f, 0.25f, 0.85f));
        /// <summary>
        /// Shared base material (soft dot texture) and a copy that carries the ring texture; every
        /// particle renderer made here uses one of the two.
        /// </summary>
        private static Material _mat, _ringMat;
        /// <summary>
        /// Guards the shader lookup so it runs once; if no shader is found, _mat stays null for the
        /// rest of the session and renderers keep their default material.
        /// </summary>
        private static bool _matTried;
        /// <summary>
        /// Lazily creates the materials; the ring variant forces the base to exist first, because
        /// it is built by copying the base material.
        /// </summary>
        private static Material Mat(bool ring = false)
        {
            // Ring materials carry the ring sprite as texture.
            if (ring)
            {
                // When no base material could be made, _ringMat stays null and this branch runs
                // again on each ring request, but Mat() returns at once because the lookup has
                // already been tried.
                if (_ringMat == null) { Mat(); if (_mat) _ringMat = new Material(_mat) { mainTexture = RingTex() }; }
                return _ringMat;
            }
            // The ring path never reaches this point, so only the base material depends on
            // _matTried.
            if (_matTried) return _mat;
            _matTried = true;
            // Candidate shaders are tried in order and the first one Shader.Find resolves wins;
            // the chosen name is logged so the active one can be checked in the log.
            string[] names = { "Sprites/Default", "Legacy Shaders/Particles/Additive",
                "Particles/Standard Unlit", "Unlit/Color" };
            foreach (var n in names)
            {
                Shader s = Shader.Find(n);
                if (s) { _mat = new Material(s) { mainTexture = SoftDot() }; Core.Log.Info("VFX shader: " + n); break; }
            }
            return _mat;
        }
        /// <summary>
        /// Generates a 128x128 white ring whose only varying channel is alpha, so particle start
        /// colour and colour-over-lifetime fully control the tint.
        /// </summary>
        private static Texture2D RingTex()
        {
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Distance from the texture centre, normalised so the edge midpoints sit at 1.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f)) / 64f;
                    // Alpha peaks at normalised distance 0.88 and reaches zero 0.055 either side,
                    // giving a thin band between 0.825 and 0.935; for example d = 0.9 gives 1 -
                    // 0.02/0.055, about 0.64.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(d - 0.88f) / 0.055f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply(); return t;
        }
        /// <summary>
        /// Generates the 64x64 round sprite used by the base material: an opaque disc with a short
        /// soft edge.
        /// </summary>
        private static Texture2D SoftDot()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 32f;
                    // Alpha stays at 1 out to d = 0.88 and then falls linearly to 0 at d = 1; for
                    // example d = 0.94 gives 0.06/0.12 = 0.5, and corners with d > 1 clamp to
                    // fully transparent.
                    float a = Mathf.Clamp01((1f - d) / 0.12f); // solid core convex falloff
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply(); return t;
        }

        /// <summary>
        /// Builds the effect locally for one event; radius, duration and max mean different things
        /// per kind, and owner and target are only used by the kinds that follow a character or
        /// travel to a point.
        /// </summary>
        public static void Play(VfxKind kind, Vector3 pos, float radius, float duration, bool max,
            ZDOID owner = default, Vector3 target = default)
        {
            // Nothing visual is built on a headless instance, so servers never allocate particle
            // objects.
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            // The overlay runs first and its exceptions are caught and logged, so a failure there
            // cannot stop the regular effect below.
            try { FlipOverlay.Apply(kind, pos, radius, duration, max, owner, target); }
            catch (Exception e) { Core.Log.Warn("FlipOverlay failed: " + e.Message); }
            switch (kind)
            {
                case VfxKind.Blue: Blue(pos, radius, duration, max); break;
                case VfxKind.BlueOrb: Orb(pos, target, radius, duration, max); break;
                case VfxKind.BlueCharge: ChargeStart(owner, duration, max); break;
                // The recolour pattern: set the flag, build, then clear it, so only objects
                // created in this call read the red palette.
                case VfxKind.RedCharge: _red = true; ChargeStart(owner, duration, max); _red = false; break;
                case VfxKind.RedOrb: _red = true; Orb(pos, target, radius, duration, max); _red = false; break;
                // The purple orb is twice as large, always uses the max size, and waits 1 s before
                // moving, with the travel time shortened by that second; for example duration 3
                // gives a hold of 1 s and 2 s of travel, and duration 0.5 clamps travel to 0.05 s.
                case VfxKind.PurpleOrb: _purple = true; Orb(pos, target, radius * 2f, Mathf.Max(0.05f, duration - 1f), true, 1f); _purple = false; break;
                case VfxKind.RedBurst: _red = true; Burst(pos, radius, duration, false); _red = false; break;
                case VfxKind.Fusion: _purple = true; Burst(pos, radius, duration, false); _purple = false; break;
                case VfxKind.PurpleBlast: _purple = true; Burst(pos, radius, duration, true); _purple = false; break;
                case VfxKind.Domain: DomainVfx.Start(pos, radius, duration, owner); break;
                case VfxKind.BlackFlash: BlackFlashFx(pos); break;
                case VfxKind.Heal: HealFx(pos); break;
                case VfxKind.Ascend: AscendFx(pos, duration, owner); break;
                case VfxKind.BlackSpark: BlackSparkFx(pos, radius, duration); break;
                case VfxKind.TeleLine: SukunaFx.Line(pos, target, radius, duration, false); break;
                case VfxKind.DuelClash: DuelFx.Clash(pos, radius); break;
                case VfxKind.DuelBeams: DuelFx.Beams(pos, target); break;
                // Minimum sizes are applied here so small incoming radii still give a readable
                // rift (10) or slam (3).
                case VfxKind.DuelRift: DuelFx.Rift(pos, Mathf.Max(10f, radius)); break;
                case VfxKind.MahoSlam: DuelFx.MahoSlam(pos, Mathf.Max(3f, radius)); break;
                case VfxKind.DuelSmash: DuelFx.Destruction(pos, radius); break;
                case VfxKind.TeleCircle: SukunaFx.Circle(pos, radius, duration); break;
                // When the flame effect reports it is unavailable, fire kinds fall back to the
                // red-tinted orb and burst built by this class.
                case VfxKind.FireOrb: if (SukunaFlameFx.Available) SukunaFlameFx.Orb(pos, target, radius, duration);
                                      else { _red = true; Orb(pos, target, radius, duration, max); _red = false; } break;
                case VfxKind.FireBurst: if (SukunaFlameFx.Available) SukunaFlameFx.Burst(pos, radius, duration);
                                        else { _red = true; Burst(pos, radius, duration, false); _red = false; } break;
                // Ends a running charge for this owner: particles stop emitting but live ones
                // finish, the light turns off, and a fade component removes the object after 0.3
                // s.
                case VfxKind.ChargeStop:
                    if (_charges.TryGetValue(owner, out var go) && go)
                    { go.AddComponent<FadeOutDestroy>().Duration = 0.3f; StopEmit(go); }
                    // The entry is removed even when the object was already destroyed, so the
                    // dictionary does not keep dead keys.
                    _charges.Remove(owner);
                    break;
            }
        }

        /// <summary>
        /// Stops new particles while leaving existing ones to die out, and removes ChargeGrow so
        /// its Update cannot keep pushing emission rates and light values on the fading object.
        /// </summary>
        static void StopEmit(GameObject g)
        {
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>()) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var l = g.GetComponent<Light>(); if (l) l.enabled = false;
            var cg = g.GetComponent<ChargeGrow>(); if (cg) UnityEngine.Object.Destroy(cg);
        }

        /// <summary>
        /// Common factory: a looping, stopped, speedless particle system that emits from a single
        /// point, with the shared material; callers then enable shape, speed, bursts or curves as
        /// needed and call Play themselves.
        /// </summary>
        public static ParticleSystem MakePS(Transform parent, string name, bool worldSpace, float life, float size,
            Color c, int maxP, float rate, bool ring = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem starts playing by default, and main.duration can only
            // be changed while it is stopped, so it is stopped and cleared before configuring.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.duration = 5f;
            m.startLifetime = life; m.startSpeed = 0f; m.startSize = size;
            // Start alpha is forced to 1 because transparency is driven by colour-over-lifetime
            // curves instead.
            m.startColor = new Color(c.r, c.g, c.b, 1f);
            m.maxParticles = maxP;
            m.simulationSpace = worldSpace ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            var em = ps.emission; em.rateOverTime = rate;
            // Disabling the shape makes every particle spawn at the object's origin until a caller
            // turns the shape back on.
            var sh = ps.shape; sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // With ring true the ring-textured material is used, which is how Pulse gets circles
            // out of the same factory.
            var mat = Mat(ring);
            if (mat) r.material = mat;
            return ps;
        }
        /// <summary>
        /// Colour goes from a at birth to b at death, while alpha rises from 0 to full at the peak
        /// fraction of the lifetime and falls back to 0, so particles fade in and out instead of
        /// popping.
        /// </summary>
        public static void FadeCurve(ParticleSystem ps, Color a, Color b, float peak = 0.25f)
        {
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, peak), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }
        /// <summary>
        /// Switches to stretched billboards whose length grows with speed, which turns fast
        /// particles into streaks; slow or still particles stay short.
        /// </summary>
        public static void Stretch(ParticleSystem ps, float vel, float len)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = vel; r.lengthScale = len;
        }

        // Ring-textured expanding pulse (flat = ground shockwave, else upright expanding ring).
        private static ParticleSystem Pulse(Transform parent, string name, Color c, float size, float life, float rate, bool flat, bool world = false)
        {
            // At most 24 rings can be alive at once per pulse emitter.
            var ps = MakePS(parent, name, world, life, size, c, 24, rate, true);
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Each ring grows from 12% to full size over its life with ease-in-out, which reads as
            // an expanding wave.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.12f, 1, 1));
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Rings start white and reach the given colour by 35% of their life, while alpha goes
            // from 1 to 0.8 at 55% and then to 0.
            g.SetKeys(new[] { new GradientColorKey(White, 0f), new GradientColorKey(c, 0.35f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // Horizontal billboards lie flat on the ground; the default renderer faces the camera,
            // giving the upright ring.
            if (flat) ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            return ps;
        }
        // Radial spikes.
        private static ParticleSystem Lines(Transform parent, string name, Color c, float width, float life, float rate,
            float radius, float speed, float lengthScale, bool world = true)
        {
            // Up to 260 streak particles; width is reused as start size and then randomised
            // between 60% and 100% of it.
            var ps = MakePS(parent, name, world, life, width, c, 260, rate);
            var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = radius;
            // Zero thickness spawns on the sphere surface only, so with a negative speed every
            // line starts at the same distance and converges on the centre.
            sh.radiusThickness = 0f;
            var m = ps.main; m.startSpeed = speed; m.startSize = new ParticleSystem.MinMaxCurve(width * 0.6f, width);
            FadeCurve(ps, c, c, 0.12f);
            Stretch(ps, 0.05f, lengthScale);
            return ps;
        }

        /// <summary>
        /// Needs the owner to resolve to a loaded Character; otherwise nothing is built and nothing
        /// is stored, so a later ChargeStop finds no entry.
        /// </summary>
        static void ChargeStart(ZDOID owner, float maxSecs, bool max)
        {
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(owner) : null;
            var ch = go ? go.GetComponent<Character>() : null;
            if (!ch) return;
            // A new charge for the same owner replaces the old one immediately, so each owner has
            // at most one charge object.
            if (_charges.TryGetValue(owner, out var old) && old) UnityEngine.Object.Destroy(old);
            var g = new GameObject("JJK_BlueCharge");
            g.transform.SetParent(ch.transform, false);
            // Lifted 1 m above the character root; the ground ring offsets itself back down by 0.9
            // m from this point.
            g.transform.localPosition = new Vector3(0f, 1f, 0f);
            var l = g.AddComponent<Light>(); l.type = LightType.Point; l.color = Cyan; l.range = 5f; l.intensity = 1.2f;

            // Dense crackle ball at fist dissolving into the sphere.
            var spark = MakePS(g.transform, "Sparks", true, 1.1f, 0.09f, Cyan, 300, 24f);
            var ss = spark.shape; ss.enabled = true; ss.shapeType = ParticleSystemShapeType.Sphere; ss.radius = 1.1f;
            ss.radiusThickness = 0.25f;
            var sm = spark.main; sm.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.11f);
            var sv = spark.velocityOverLifetime; sv.enabled = true; sv.space = ParticleSystemSimulationSpace.World;
            // Velocity-over-lifetime adds a constant 2 m/s of world-up to the random outward start
            // speed of 1.5 to 4.
            sv.x = 0f; sv.y = new ParticleSystem.MinMaxCurve(2f); sv.z = 0f; // gentle upward drift
            FadeCurve(spark, White, Cyan, 0.1f);
            Stretch(spark, 0.12f, 2.5f);
            // Brightening inflow ray-lines + black counter-lines.
            var inflow = Lines(g.transform, "Inflow", Cyan, 0.035f, 0.45f, 32f, 2.8f, -6f, 4f);
            var ink = Lines(g.transform, "InkLines", Black, 0.035f, 0.55f, 12f, 2.2f, -4.2f, 5f);
            // Forming build-up ring: floor-anchored wide plane that expands + fades as
            // the charge builds.
            var ground = Pulse(g.transform, "GroundRing", Cyan, 5f, 0.9f, 1.7f, true);
            ground.transform.localPosition = new Vector3(0f, -0.9f, 0f); // floor-anchor
            // Ring pulsing in the hand (reads as the mouth of the sphere).
            var hand = Pulse(g.transform, "HandRing", White, 1.2f, 0.55f, 2.2f, false);

            // Tiny dense core following the right hand.
            var vis = ch.GetComponent<VisEquipment>();
            // Falls back to the character root when there is no VisEquipment or right-hand bone.
            var handT = vis && vis.m_rightHand ? vis.m_rightHand : ch.transform;
            var orb = new GameObject("HandOrb");
            orb.transform.SetParent(g.transform, false);
            // The orb is parented to the charge root for cleanup but repositioned every frame onto
            // the hand, and its particles use local space so they move with it.
            orb.AddComponent<FollowTransform>().Target = handT;
            // dense tiny orbs — low count, small size, high turnover
            var shell = MakePS(orb.transform, "Shell", false, 0.30f, 0.45f, Cyan, 8, 20f);
            var core = MakePS(orb.transform, "Core", false, 0.30f, 0.22f, White, 8, 20f);
            var ring = Pulse(orb.transform, "OrbRing", Cyan, 1f, 0.45f, 2.5f, false);
            // Every system is started explicitly, because MakePS leaves them stopped.
            foreach (var p in new ParticleSystem[] { spark, inflow, ink, ground, hand, shell, core, ring }) p.Play();
            // The charge grows 30% larger when maxed.
            g.AddComponent<ChargeGrow>().Init(l, spark, inflow, ink, ground, hand, shell, core, maxSecs, max);
            // Sound choice reads the red flag, which Play sets only for RedCharge.
            AudioBank.Attach(g, _red ? "red_charge" : "blue_charge", false, 1f);
            _charges[owner] = g;
            // Safety lifetime: if no ChargeStop arrives, the object is still destroyed 30 s after
            // the charge would have peaked.
            UnityEngine.Object.Destroy(g, maxSecs + 30f);
        }

        /// <summary>
        /// Projectile orb that sits at from for hold seconds, slides linearly to `to` over travel
        /// seconds, and is destroyed after the motion, but never sooner than 1.2 s.
        /// </summary>
        static void Orb(Vector3 from, Vector3 to, float scale, float travel, bool max, float hold = 0f)
        {
            var g = new GameObject("JJK_Orb");
            g.transform.position = from;
            var l = g.AddComponent<Light>(); l.type = LightType.Point; l.color = Cyan; l.range = 8f * scale; l.intensity = 4f;
            var shell = MakePS(g.transform, "Shell", true, 0.25f, (max ? 0.95f : 0.7f) * scale, Cyan, 12, 50f);
            var core = MakePS(g.transform, "Core", true, 0.2f, (max ? 0.5f : 0.36f) * scale, White, 12, 50f);
            // World-space simulation (last argument true) leaves rings and trails behind in the
            // world as the orb moves, instead of dragging them along with it.
            var ring = Pulse(g.transform, "Ring", Cyan, 1.5f * scale, 0.45f, 7f, false, true);
            // Zero start speed with stretched rendering gives short static streaks that mark the
            // path the orb travelled.
            var trail = Lines(g.transform, "Trail", Cyan, 0.06f * scale, 0.35f, 90f, 0.25f * scale, 0f, 7f);
            var ink = Lines(g.transform, "InkTrail", Black, 0.045f * scale, 0.3f, 35f, 0.3f * scale, 0f, 8f);
            foreach (var p in new ParticleSystem[] { shell, core, ring, trail, ink }) p.Play();
            g.AddComponent<Mover>().Init(from, to, travel, hold);
            AudioBank.Attach(g, _red ? "red_launch" : "blue_launch", false, 1f);
            // Example: travel 2, hold 0 gives destruction at 2.1 s; travel 0.5 gives the 1.2 s
            // floor.
            UnityEngine.Object.Destroy(g, Mathf.Max(travel + hold + 0.1f, 1.2f));
        }

        // A clean expanding wave: a HUGE expanding ring (flat + upright crossed) with
        // streaks; it fades out over the duration.
        private static void Burst(Vector3 pos, float radius, float duration, bool huge)
        {
            var g = new GameObject("JJK_Burst");
            g.transform.position = pos;
            var l = g.AddComponent<Light>(); l.color = Cyan;
            // Light reach scales with radius but is capped at 60 m; for example radius 20 gives 40
            // m normally and 60 m (capped from 80) when huge.
            l.range = Mathf.Min(radius * (huge ? 4f : 2f), 60f);
            l.intensity = huge ? 14f : 8f;
            // Zero rate plus a single burst at time 0 means exactly one big flash particle.
            var flash = MakePS(g.transform, "Flash", true, 0.22f, radius * (huge ? 1.2f : 0.9f), White, 2, 0f);
            { var fe = flash.emission; fe.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) }); }
            flash.Play();
            // Runs once flat and once upright, giving two crossed rings that each burst twice,
            // 0.12 s apart.
            foreach (bool flat in new[] { true, false })
            {
                // Rings last 70% of the duration and grow to 2.2 times the radius.
                var wave = Pulse(g.transform, flat ? "FlatRing" : "UprightRing", Cyan, radius * 2.2f, duration * 0.7f, 0f, flat, true);
                var we = wave.emission;
                we.SetBursts(new[] { new ParticleSystem.Burst(0f, 1), new ParticleSystem.Burst(0.12f, 1) });
                wave.Play();
            }
            // Streaks shooting along the wave.
            var rays = MakePS(g.transform, "Rays", true, duration * 0.55f, 0.08f, Cyan, 260, 0f);
            var sh = rays.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.3f;
            var rm = rays.main;
            // Ray speed scales with radius, so streaks cover 1.2 to 3 radii per second whatever
            // the size of the burst.
            rm.startSpeed = new ParticleSystem.MinMaxCurve(radius * 1.2f, radius * 3f);
            rm.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            var re = rays.emission;
            re.SetBursts(new[] { new ParticleSystem.Burst(0f, huge ? 220 : 110) });
            FadeCurve(rays, White, Cyan, 0.08f);
            Stretch(rays, 0.08f, 8f);
            rays.Play();

            // Purple bursts play the blue sound because only the red flag is checked, and the huge
            // variant layers the red sound on top.
            AudioBank.PlayAt(_red ? "red_burst" : "blue_burst", pos);
            if (huge) AudioBank.PlayAt("red_burst", pos);
            // The light fades to zero over the first 60% of the duration, and the object is
            // removed 0.8 s after the full duration so trailing particles can finish.
            g.AddComponent<FadeLight>().Init(l, duration * 0.6f, l.intensity);
            UnityEngine.Object.Destroy(g, duration + 0.8f);
        }

        // ---------------- Black Flash (fist impact) ----------------
        static readonly Color CyanC = new Color(0.1f, 0.85f, 1f);
        public static readonly Color White = new Color(0.9f, 1f, 1f);
        public static readonly Color Dark = new Color(0f, 0.01f, 0.07f, 0.95f); // ~black
        public static readonly Color Black = new Color(0f, 0f, 0.02f, 0.95f);    // ~black
        /// <summary>
        /// Live charge object per owner, written by ChargeStart and cleared by ChargeStop; entries
        /// can point to destroyed objects, which the lookups test for.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject> _charges = new Dictionary<ZDOID, GameObject>();

        // Black Flash: a crimson whip-lightning at the fist — jagged red bolts
        // over a fast bright-red→black burst.
        static void BlackFlashFx(Vector3 pos)
        {
            var g = new GameObject("JJK_BlackFlash");
            g.transform.position = pos;
            var red = new Color(1f, 0.04f, 0.06f);
            var li = g.AddComponent<Light>(); li.color = red; li.range = 9f; li.intensity = 9f;
            // Light drops linearly from 9 to 0 over 0.3 s.
            g.AddComponent<FadeLight>().Init(li, 0.30f, 9f);

            // Immediate blinding flash + a fast red wave.
            var flash = MakePS(g.transform, "Flash", true, 0.18f, 2.2f, red, 2, 0f);
            { var e = flash.emission; e.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) }); }
            flash.Play();
            var wave = Pulse(g.transform, "Ring", red, 4f, 0.35f, 0f, false, true);
            { var e = wave.emission; e.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) }); }
            wave.Play();
            // Red fire: dense embers dissolving from red-hot to black.
            var embers = MakePS(g.transform, "Motes", true, 0.55f, 0.05f, red, 160, 0f);
            var es = embers.shape; es.enabled = true; es.shapeType = ParticleSystemShapeType.Sphere; es.radius = 0.45f;
            var emm = embers.main;
            emm.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            emm.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.07f);
            // Only bursts drive emission (rate 0), so exactly 55 embers are spawned once.
            var ee = embers.emission; ee.SetBursts(new[] { new ParticleSystem.Burst(0f, 55) });
            var ev = embers.velocityOverLifetime; ev.enabled = true; ev.space = ParticleSystemSimulationSpace.World;
            // Only the world-up axis gets extra speed (0.5 to 1.6), so embers rise as they fade.
            ev.x = 0f; ev.z = 0f; ev.y = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            FadeCurve(embers, White, red, 0.15f);
            embers.Play();

            // Crimson whip-bolts (jagged jitter) with an irregular black counter-trail.
            var mat = Mat();
            for (int i = 0; i < 7; i++)
            {
                var be = new GameObject("Bolt" + i);
                be.transform.SetParent(g.transform, false);
                var lr = be.AddComponent<LineRenderer>();
                if (mat) lr.material = mat;
                lr.useWorldSpace = false;
                lr.numCapVertices = 4; lr.numCornerVertices = 3;
                // Odd indices (1, 3, 5) are dark, wider counter-bolts; even indices (0, 2, 4, 6)
                // are red, giving 4 red and 3 dark.
                bool ink = i % 2 == 1;
                var col = ink ? new Color(0.05f, 0f, 0.03f) : red;
                var grad = new Gradient(); grad.SetKeys(
                    new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                    new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.55f, 0.5f), new GradientAlphaKey(0f, 1f) });
                lr.colorGradient = grad;
                lr.widthMultiplier = ink ? 0.06f : 0.035f;
                // Width tapers to 5% at the tip, which gives each bolt its whip shape.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.6f, 0.45f), new Keyframe(1f, 0.05f));
                // CONNECTED whip-bolt: each point continues from the previous — no floaters.
                var dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.6f + 0.1f; dir.Normalize();
                int steps = 10;
                lr.positionCount = steps;
                Vector3 p = Vector3.zero;
                for (int seg = 0; seg < steps; seg++)
                {
                    lr.SetPosition(seg, p);
                    // Each point continues from the previous one with a forward step of 0.25 to
                    // 0.5 plus up to 0.3 of random jitter, so a 10-point bolt reaches about 2.5 to
                    // 5 m along dir.
                    p += dir * UnityEngine.Random.Range(0.25f, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.3f;
                }
                // Points are in local space (useWorldSpace false), so moving the bolt object after
                // building puts the whole shape at the impact point.
                be.transform.position = pos;
                be.AddComponent<Drift>().Velocity = new Vector3(
                    UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.5f, 1.1f), UnityEngine.Random.Range(-0.3f, 0.3f));
                // Each bolt lives 0.22 to 0.34 s, well before the root is removed at 1.2 s.
                UnityEngine.Object.Destroy(be, 0.22f + UnityEngine.Random.value * 0.12f);
            }
            AudioBank.PlayAt("black_flash", pos);
            UnityEngine.Object.Destroy(g, 1.2f);
        }

        // ---------------- Heal ----------------
        static void HealFx(Vector3 pos)
        {
            var g = new GameObject("JJK_Heal");
            g.transform.position = pos;
            var pale = new Color(0.45f, 1f, 0.6f);
            var l = g.AddComponent<Light>(); l.color = pale; l.range = 10f; l.intensity = 6f;
            g.AddComponent<FadeLight>().Init(l, 1.4f, 6f);
            var motes = MakePS(g.transform, "Motes", true, 1.3f, 0.09f, pale, 220, 0f);
            // Circle shape spawns motes on a ring-shaped disc around the feet; the world-space
            // upward velocity then carries them up.
            var sh = motes.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 1.1f;
            var m = motes.main; m.startSpeed = 0f; m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            var vv = motes.velocityOverLifetime; vv.enabled = true; vv.space = ParticleSystemSimulationSpace.World;
            vv.x = 0f; vv.z = 0f; vv.y = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);   // motes rise and fade
            var emH = motes.emission; emH.rateOverTime = 0f;
            // Two waves of motes (90 then 70, 160 in total) fit under the 220 particle cap.
            emH.SetBursts(new[] { new ParticleSystem.Burst(0f, 90), new ParticleSystem.Burst(0.4f, 70) });
            FadeCurve(motes, White, pale, 0.2f);
            motes.Play();
            var ring = Pulse(g.transform, "Ring", pale, 5f, 0.9f, 0f, true, true);
            { var e = ring.emission; e.SetBursts(new[] { new ParticleSystem.Burst(0f, 1), new ParticleSystem.Burst(0.35f, 1) }); }
            ring.Play();
            AudioBank.PlayAt("heal", pos);
            UnityEngine.Object.Destroy(g, 2.4f);
        }

        // Activation: golden upward rays, rising motes and pulsing ground rings;
        // the effect FOLLOWS the player.
        static void AscendFx(Vector3 pos, float duration, ZDOID owner)
        {
            // When the owner resolves, the effect is parented 1 m above them and follows;
            // otherwise it stays at pos.
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(owner) : null;
            var g = new GameObject("JJK_Ascend");
            if (go) { g.transform.SetParent(go.transform, false); g.transform.localPosition = new Vector3(0f, 1f, 0f); }
            else g.transform.position = pos;
            var gold = new Color(1f, 0.78f, 0.25f);
            var white = new Color(1f, 0.95f, 0.7f);
            var l = g.AddComponent<Light>(); l.type = LightType.Point; l.color = gold; l.range = 40f; l.intensity = 7f;
            g.AddComponent<FadeLight>().Init(l, duration, 7f);
            // A flood of sharp streaks (Stretch renderer) blasting upward from the
            // whole body, bright at the source, fading as they fly up.
            var beams = MakePS(g.transform, "Rays", false, 1.4f, 0.5f, gold, 500, 150f);
            var bs = beams.shape; bs.enabled = true; bs.shapeType = ParticleSystemShapeType.Circle; bs.radius = 3.2f;
            var bv = beams.velocityOverLifetime; bv.enabled = true; bv.space = ParticleSystemSimulationSpace.World;
            // Particles get no start-speed change from MakePS (0), so all motion comes from the 10
            // to 22 m/s upward velocity, stretched into long rays.
            bv.x = 0f; bv.z = 0f; bv.y = new ParticleSystem.MinMaxCurve(10f, 22f);   // all up
            var bm = beams.main; bm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
            FadeCurve(beams, white, gold, 0.15f);
            Stretch(beams, 0.1f, 14f);
            beams.Play();

            // Rising motes gathered from around the body (world space so they don't follow).
            var orb = MakePS(g.transform, "Motes", true, 2.2f, 0.14f, white, 300, 60f);
            var os = orb.shape; os.enabled = true; os.shapeType = ParticleSystemShapeType.Circle; os.radius = 4.0f;
            var ov = orb.velocityOverLifetime; ov.enabled = true; ov.space = ParticleSystemSimulationSpace.World;
            ov.x = 0f; ov.z = 0f; ov.y = new ParticleSystem.MinMaxCurve(1.5f, 5f);
            FadeCurve(orb, White, gold, 0.2f);
            orb.Play();
            // Flat rings pulsing once per second.
            var ring = Pulse(g.transform, "Ring", gold, 10f, 1.1f, 0f, true, true);
            { var e = ring.emission; e.SetBursts(new[] {
                new ParticleSystem.Burst(0f, 1), new ParticleSystem.Burst(1f, 1), new ParticleSystem.Burst(2f, 1),
                new ParticleSystem.Burst(3f, 1), new ParticleSystem.Burst(4f, 1) }); }
            ring.Play();
            AudioBank.PlayAt("heal", pos);
            // Cleanup comes 1.2 s after duration, so the last motes can fade.
            UnityEngine.Object.Destroy(g, duration + 1.2f);
        }

        // Crimson motes drifting up around the area.
        static void BlackSparkFx(Vector3 pos, float radius, float life)
        {
            var g = new GameObject("JJK_BlackSpark"); g.transform.position = pos;
            var crimson = new Color(1f, 0.05f, 0.08f);
            var l = g.AddComponent<Light>(); l.color = crimson; l.range = 4f; l.intensity = 3f;
            // Light lifetime is floored at 0.2 s and particle lifetime at 0.3 s, so a zero or
            // negative life still shows briefly.
            g.AddComponent<FadeLight>().Init(l, Mathf.Max(0.2f, life), 3f);
            var sp = MakePS(g.transform, "Motes", true, Mathf.Max(0.3f, life), 0.05f, crimson, 140, 120f);
            var sh = sp.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere;
            // Spawn sphere is half the area radius but at least 0.3 m; the outer 30% of its volume
            // is used.
            sh.radius = Mathf.Max(0.3f, radius * 0.5f); sh.radiusThickness = 0.3f;
            var m = sp.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.08f);
            var vv = sp.velocityOverLifetime; vv.enabled = true; vv.space = ParticleSystemSimulationSpace.World;
            vv.x = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f); vv.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            vv.y = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
            FadeCurve(sp, White, crimson, 0.2f);
            sp.Play();
            // Emission runs at 120 per second, capped at 140 alive, until the object is destroyed
            // 1 s after life.
            UnityEngine.Object.Destroy(g, life + 1f);
        }

        // Blue field for the duration, then everything (vfx + light) fades at once.
        private static void Blue(Vector3 pos, float radius, float duration, bool max)
        {
            var g = new GameObject("JJK_BlueVfx");
            g.transform.position = pos;
            var l = g.AddComponent<Light>(); l.type = LightType.Point;
            l.color = Cyan; l.range = radius * (max ? 1.6f : 1.2f); l.intensity = max ? 7f : 4f;

            // Dense particle shell + core, a tight ring around it, an expanding floor
            // ring, and dense bright rays racing INWARD to the core.
            var shell = MakePS(g.transform, "Shell", false, 0.35f, max ? 2.1f : 1.5f, Navy, 12, 30f);
            var core = MakePS(g.transform, "Core", false, 0.3f, max ? 1f : 0.65f, White, 12, 30f);
            var ring = Pulse(g.transform, "Ring", Cyan, radius * 1.1f, 0.8f, 1.4f, false);
            var floorRing = Pulse(g.transform, "FlatRing", Cyan, radius * 1.4f, 1.1f, 1.1f, true);
            var rays = MakePS(g.transform, "Inward", true, 0.8f, max ? 0.07f : 0.055f, Cyan, max ? 320 : 180, max ? 150f : 90f);
            var ss = rays.shape; ss.enabled = true; ss.shapeType = ParticleSystemShapeType.Sphere;
            ss.radius = radius; ss.radiusThickness = 0f;
            // Speed is radius/0.8 with a lifetime of 0.8 s, so a ray born on the sphere surface
            // travels exactly one radius and dies at the centre; for example radius 4 gives -5 m/s
            // for 0.8 s.
            var sm = rays.main; sm.startSpeed = -(radius / 0.8f); // negative speed: inward, reaching the core
            FadeCurve(rays, White, Cyan, 0.25f);
            Stretch(rays, 0.1f, 6f);
            // Dark counter-lines riding the same inward vectors.
            var inkRays = MakePS(g.transform, "InkLines", true, 0.8f, 0.045f, Black, 150, 50f);
            var inkShape = inkRays.shape; inkShape.enabled = true; inkShape.shapeType = ParticleSystemShapeType.Sphere;
            inkShape.radius = radius * 0.9f; inkShape.radiusThickness = 0f;
            // Ink rays start at 90% of the radius but use the same speed, so they keep pace with
            // the bright rays.
            var im = inkRays.main; im.startSpeed = -(radius / 0.8f);
            FadeCurve(inkRays, Black, Black, 0.25f);
            Stretch(inkRays, 0.1f, 7f);

            foreach (var sps in new[] { shell, core, ring, floorRing, rays, inkRays }) sps.Play();
            // Burst sound lands right as the build ends.
            var snd = g.AddComponent<SoundAtEnd>();
            // The sound is scheduled 0.05 s before the build ends, but no earlier than 0.1 s.
            snd.Clip = "blue_burst"; snd.At = Mathf.Max(0.1f, duration - 0.05f);

            // After the build: sustained fade of the whole lingering field.
            var fade = Configuration.JJKConfig.BlueFadeSeconds.Value;
            var diss = g.AddComponent<Dissipate>();
            diss.At = duration; diss.Fade = fade; diss.Radius = radius; diss.Light = l;
            // Destruction is 0.8 s after the fade ends, so the last particles can clear.
            UnityEngine.Object.Destroy(g, duration + fade + 0.8f);
        }

        private class FollowTransform : MonoBehaviour
        {
            public Transform Target;
            /// <summary>
            /// LateUpdate runs after the frame's animation, so the orb tracks the hand's current
            /// pose rather than last frame's.
            /// </summary>
            void LateUpdate() { if (Target) transform.position = Target.position; }
        }
        /// <summary>
        /// Drives a charge's build-up: each frame it maps the time since Init onto 0 to 1 over the
        /// charge time and lerps every value from its starting level to its full level.
        /// </summary>
        private class ChargeGrow : MonoBehaviour
        {
            private Light _l;
            private ParticleSystem _spark, _inflow, _ink, _groundRing, _handRing, _shell, _core;
            private float _max, _t0;
            private bool _big;
            public void Init(Light l, ParticleSystem spark, ParticleSystem inflow, ParticleSystem ink, ParticleSystem groundRing, ParticleSystem handRing,
                ParticleSystem shell, ParticleSystem core, float max, bool big)
            { _l = l; _spark = spark; _inflow = inflow; _ink = ink; _groundRing = groundRing; _handRing = handRing; _shell = shell; _core = core; _max = max; _big = big; _t0 = Time.time; }
            void Update()
            {
                // Progress fraction; it stays at 1 after the charge time, so the charge holds at
                // full until stopped.
                float k = Mathf.Clamp01((Time.time - _t0) / _max);
                float s = _big ? 1.3f : 1f;
                // Example: max 2 s, 1 s in (k = 0.5), intensity is 3.1 normally, or 3.85 when big
                // because the target becomes 5*1.3 = 6.5.
                _l.intensity = Mathf.Lerp(1.2f, 5f * s, k); _l.range = Mathf.Lerp(5f, 14f * s, k);
                { var m = _spark.emission; m.rateOverTime = Mathf.Lerp(24f, 160f * s, k); }
                { var m = _inflow.emission; m.rateOverTime = Mathf.Lerp(32f, 130f * s, k); }
                { var m = _ink.emission; m.rateOverTime = Mathf.Lerp(12f, 55f * s, k); }
                { var m = _groundRing.emission; m.rateOverTime = Mathf.Lerp(1.7f, 3.2f, k); }
                { var m = _handRing.emission; m.rateOverTime = Mathf.Lerp(2.2f, 4.4f, k); }
                var g1 = _shell.main; g1.startSize = Mathf.Lerp(0.35f, 0.9f * s, k);
                var g2 = _core.main; g2.startSize = Mathf.Lerp(0.16f, 0.42f * s, k);
            }
        }
        /// <summary>
        /// Moves the object linearly from a to b; the hold delays the start by pushing _t0 into the
        /// future.
        /// </summary>
        private class Mover : MonoBehaviour
        {
            private Vector3 _a, _b; private float _t0, _dur;
            /// <summary>
            /// Duration is floored at 0.01 s to avoid division by zero on zero travel.
            /// </summary>
            public void Init(Vector3 a, Vector3 b, float d, float hold = 0f) { _a = a; _b = b; _dur = Mathf.Max(0.01f, d); _t0 = Time.time + hold; }
            void Update()
            {
                float k = (Time.time - _t0) / _dur;
                // During the hold k is negative and the object stays where it was created; after k
                // passes 1 it stops updating.
                if (k >= 0f && k <= 1f) transform.position = Vector3.Lerp(_a, _b, k);
            }
        }
        /// <summary>
        /// Constant-velocity motion scaled by frame time; the BlackFlash bolts use it to float
        /// slightly upward.
        /// </summary>
        private class Drift : MonoBehaviour
        {
            public Vector3 Velocity;
            void Update() { transform.position += Velocity * Time.deltaTime; }
        }
        private class FadeLight : MonoBehaviour
        {
            private Light _l; private float _d, _t, _i = 8f;
            public void Init(Light l, float d, float i = 8f) { _l = l; _d = d; _i = i; _t = Time.time; }
            /// <summary>
            /// Linear fade from _i to 0 over _d seconds; for example _d 0.3 and _i 9 give 4.5 at
            /// 0.15 s and 0 from 0.3 s on.
            /// </summary>
            void Update() { _l.intensity = _i * Mathf.Clamp01(1f - (Time.time - _t) / _d); }
        }

        /// <summary>
        /// Switches a Blue field from building to fading at time At: it stops emission once, adds a
        /// single fade ring, then decays the light.
        /// </summary>
        private class Dissipate : MonoBehaviour
        {
            public float At, Fade, Radius; public Light Light;
            private float _t0, _l0; private bool _started;
            /// <summary>
            /// Start runs on the first frame after AddComponent, so the timer begins there and the
            /// light's intensity is captured after Blue has configured it.
            /// </summary>
            void Start() { _t0 = Time.time; _l0 = Light ? Light.intensity : 0f; }
            void Update()
            {
                float t = Time.time - _t0;
                if (t < At) return; // full blue while building
                // The flag makes the stop and the ring spawn happen only once, even though Update
                // keeps running for the whole fade.
                if (!_started)
                {
                    _started = true;
                    foreach (var p in GetComponentsInChildren<ParticleSystem>())
                        p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    // The ring reads Cyan at this moment, when the recolour flags are normally
                    // cleared, so it uses the default colour.
                    var pulse = Pulse(transform, "FadeRing",
                        Cyan, Radius * 1.4f, Fade, 0f, false, true);
                    { var e = pulse.emission; e.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) }); }
                    pulse.Play();
                }
                // Quadratic falloff: halfway through the fade the light is at (1 - 0.5)^2 = 25% of
                // its starting intensity.
                if (Light) Light.intensity = _l0 * Mathf.Pow(1f - Mathf.Clamp01((t - At) / Fade), 2f);
            }
        }
    }
}
