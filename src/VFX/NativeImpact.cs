/*
 * Spawns short-lived visual effects in the game world: particle bursts, expanding rings, ground
 * cracks, jagged bolts, point lights, solid spheres and full-screen tints. Each public spawner
 * builds its own GameObjects, configures them, attaches one of the nested behaviours to animate
 * them frame by frame, and schedules Object.Destroy so the effect removes itself. The lazily built
 * materials and textures (Mat, DashMat, BladeTex) and the cached shrine prototype are the static
 * state shared across calls. Composite effects such as WorldCut, ThunderStrike, BloodPierce and
 * SukunaDomain are assembled from the simpler spawners. TrailMover, RingPulser, WorldWarn, CutWave
 * and SukunaDomainRoot keep calling those spawners from Update on their own timers.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    /// <summary>
    /// The nested behaviour classes have no access modifier, so they are private to this class and
    /// only these spawners can attach them.
    /// </summary>
    public static class NativeImpact
    {
        /// <summary>
        /// One material shared by most particle, line and trail renderers in this class. Changing a
        /// property on it therefore changes every live effect that uses it.
        /// </summary>
        static Material _mat;
        /// <summary>
        /// Soft round 64x64 alpha texture. Mat builds it, and BloodPools also reads it directly.
        /// </summary>
        static Texture2D _dot;

        /// <summary>
        /// Returns the cached material, building it on first use. If the Sprites/Default shader
        /// cannot be found it returns null and caches nothing, so the next call tries again; every
        /// caller checks for null before assigning.
        /// </summary>
        static Material Mat()
        {
            // Unity's Object bool conversion treats a destroyed material as false, so a destroyed
            // material is rebuilt here rather than reused.
            if (_mat) return _mat;
            var sh = Shader.Find("Sprites/Default"); if (!sh) return null;
            if (!_dot)
            {
                _dot = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // d is the texel's distance from the texture centre divided by 32. It is about
                    // 0 at the middle, about 0.98 at the middle of an edge (31.5/32), and above 1
                    // in the corners, where the clamp turns alpha to 0.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 32f;
                    // Alpha is (1 - d)² × 1.6. The 8-bit channel holds at most full alpha, so the
                    // area out to d ≈ 0.21 is fully opaque and the rest falls off smoothly.
                    // Example: at d = 0.5, alpha = 0.25 × 1.6 = 0.4.
                    _dot.SetPixel(x, y, new Color(1, 1, 1, UnityEngine.Mathf.Clamp01(1f - d) * UnityEngine.Mathf.Clamp01(1f - d) * 1.6f));
                }
                // Apply uploads the SetPixel writes to the GPU. Without it the texture would
                // render without the dot pattern.
                _dot.Apply();
            }
            // The texture has its own null check, so if only the material is lost, the existing
            // dot texture is reused.
            _mat = new Material(sh) { mainTexture = _dot };
            return _mat;
        }

        /// <summary>
        /// Uses GroundUtil.Height while a ZoneSystem instance exists. Otherwise it returns the
        /// point's own y, so effects spawned with no world loaded keep the caller's height.
        /// </summary>
        static float Ground(Vector3 p) { return ZoneSystem.instance ? GroundUtil.Height(p) : p.y; }

        /// <summary>
        /// Creates a child "fx" object holding a particle system that is stopped, non-looping, has
        /// no continuous emission or start speed, and simulates in world space. Lifetime is
        /// randomised to 0.7–1.2 × life and size to 0.6–1.3 × size; for example, life 1.5 gives
        /// 1.05–1.8 s. Callers then set shape, speed and bursts and call Play themselves.
        /// </summary>
        static ParticleSystem MakePS(Transform parent, float life, float size, Color c, int max)
        {
            var o = new GameObject("fx"); o.transform.SetParent(parent, false);
            // Stopping with clear right after AddComponent lets callers change main-module
            // settings such as duration, which Unity refuses to change while a system is playing.
            var ps = o.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main; m.loop = false; m.duration = 1f; m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life * 1.2f);
            m.startSpeed = 0f; m.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.3f);
            // World simulation leaves particles where they were emitted when the parent moves.
            // TrailMover depends on this so the orb leaves a trail behind it.
            m.startColor = c; m.maxParticles = max; m.simulationSpace = ParticleSystemSimulationSpace.World;
            // A rate of zero means only bursts, or a rate set later (StarField, WorldCharge,
            // TrailMover.SetEmit), produce particles.
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = true;
            var pr = o.GetComponent<ParticleSystemRenderer>();
            // If Mat returns null, the renderer keeps its default material.
            var m2 = Mat(); if (m2) pr.material = m2;
            return ps;
        }

        /// <summary>
        /// Emits one flat ring burst of dust at ground level, scaled by radius. Example: radius 3.2
        /// (as WorldCut uses) gives a burst of Clamp(14 + 9.6, 14, 34) = 23.6, truncated to 23 by
        /// the short cast, with start speeds 1.92–4.48 and a spawn ring of radius 1.6.
        /// </summary>
        public static void Dust(Vector3 pos, float radius)
        {
            // The caller's y is replaced by the sampled ground height plus 0.2.
            pos.y = Ground(pos) + 0.2f;
            var go = new GameObject("JJK_Dust"); go.transform.position = pos;
            var ps = MakePS(go.transform, 1.5f, radius * 0.55f, new Color(0.55f, 0.47f, 0.38f, 0.75f), 40);
            // Rotating the circle shape 90° about X lays it flat, so particles spread outward
            // across the ground. radiusThickness 0.6 emits from the outer 60% of the radius, not
            // only from the rim.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius * 0.5f; sh.radiusThickness = 0.6f; sh.rotation = new Vector3(90, 0, 0);
            // The small negative gravity modifier makes the dust drift slightly upward rather than
            // fall.
            var m = ps.main; m.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.6f, radius * 1.4f); m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World; vel.y = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            // The size multiplier eases from 0.5 at birth to 1.5 at death, so puffs swell as they
            // fade.
            var sizeOL = ps.sizeOverLifetime; sizeOL.enabled = true; sizeOL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.5f, 1, 1.5f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha starts at 0 and peaks at 0.8 at 15% of lifetime, so puffs appear gradually
            // instead of at full opacity.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.75f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            // The float count is clamped to 14–34 and then truncated by the cast to short.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(14 + radius * 3f, 14, 34)) });
            // The 3.5 s destroy timer is longer than the longest particle lifetime (1.8 s), so the
            // whole burst plays out.
            ps.Play(); Object.Destroy(go, 3.5f);
        }

        /// <summary>
        /// One sphere burst of count streaks that fall under gravity 1.1. maxParticles is count +
        /// 8, which leaves headroom above the burst size.
        /// </summary>
        public static void Sparks(Vector3 pos, Color c, int count, float speed)
        {
            var go = new GameObject("JJK_Sparks"); go.transform.position = pos;
            var ps = MakePS(go.transform, 0.7f, 0.09f, c, count + 8);
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.2f;
            var m = ps.main; m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed); m.gravityModifier = 1.1f;
            // Stretch mode draws each spark as a streak whose length grows with its speed
            // (velocityScale) on top of a base length of 2.5 × size (lengthScale).
            var r = ps.GetComponent<ParticleSystemRenderer>(); r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.08f; r.lengthScale = 2.5f;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Colour starts white and reaches c at 40% of lifetime. Alpha holds near full until
            // halfway and then fades to 0.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.4f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            // Longest lifetime is 0.84 s (0.7 × 1.2), well inside the 2 s destroy timer.
            ps.Play(); Object.Destroy(go, 2f);
        }

        /// <summary>
        /// Point light whose intensity LightEase lowers along 1 - p² over dur. Example: intensity 5
        /// and dur 0.55 give 3.75 at 0.275 s. The object is destroyed 0.1 s after the fade ends.
        /// </summary>
        public static void Flash(Vector3 pos, Color c, float range, float intensity, float dur)
        {
            var go = new GameObject("JJK_Flash") { transform = { position = pos } };
            var l = go.AddComponent<Light>(); l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity;
            go.AddComponent<LightEase>().Init(l, intensity, dur);
            Object.Destroy(go, dur + 0.1f);
        }

        /// <summary>
        /// Draws a flat ring of 48 points slightly above the ground, which RingGrow expands from
        /// zero to radius while it fades. The base width is the larger of 0.25 × (widthK / 0.06)
        /// and radius × widthK. Example: radius 7 with widthK 0.07 gives max(0.29, 0.49) = 0.49;
        /// radius 3 with the default 0.06 gives max(0.25, 0.18) = 0.25.
        /// </summary>
        public static void Shockwave(Vector3 pos, float radius, Color c, float dur = 0.7f, float widthK = 0.06f)
        {
            pos.y = Ground(pos) + 0.25f;
            var go = new GameObject("JJK_Shockwave") { transform = { position = pos } };
            // Local-space points let RingGrow write the ring around the object's origin. loop
            // joins the last point back to the first to close the circle.
            var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = false; lr.loop = true; lr.positionCount = 48;
            lr.widthMultiplier = Mathf.Max(0.25f * (widthK / 0.06f), radius * widthK);
            var m = Mat(); if (m) lr.material = m;
            lr.startColor = lr.endColor = c;
            // RingGrow drives radius, width and alpha from here on. Its Init computes the first
            // frame immediately, so the ring never shows at full size before the animation starts.
            go.AddComponent<RingGrow>().Init(lr, radius, dur, c, widthK);
            Object.Destroy(go, dur + 0.2f);
        }

        /// <summary>
        /// Draws count dark cracks radiating from center. Crack i's angle is (i + random × 0.8) /
        /// count of a full turn, so each crack stays inside its own sector. Example: with count 4,
        /// crack 1 lies between 90° and 162°. count 0 skips the loop but still creates and destroys
        /// the root.
        /// </summary>
        public static void Cracks(Vector3 center, float radius, int count)
        {
            var root = new GameObject("JJK_Cracks"); root.transform.position = center;
            for (int i = 0; i < count; i++)
            {
                float ang = (i + Random.value * 0.8f) / count * Mathf.PI * 2f;
                // Each crack is 55–100% of radius long.
                float len = radius * Random.Range(0.55f, 1.0f);
                AddCrack(root.transform, center, new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)), len);
            }
            // FadeLines collects its child lines once, in Init, so it must run after all cracks
            // are added. Lines added later would not fade.
            root.AddComponent<FadeLines>().Init(3f);
            // Destroyed 0.4 s after the 3 s fade reaches zero.
            Object.Destroy(root, 3.4f);
        }

        /// <summary>
        /// Places star-shaped crack clusters evenly along a→b, each made of three random rays
        /// 1.6–3.2 long. The count is Clamp(ceil(len / spacing), 1, maxStars), and cluster i sits
        /// at (i + 0.5) / stars, the middle of its slice. Example: len 50 with spacing 3.2 gives
        /// ceil(15.6) = 16 clusters, under WorldCut's cap of 26.
        /// </summary>
        public static void CracksAlong(Vector3 a, Vector3 b, float spacing, int maxStars = 14)
        {
            var root = new GameObject("JJK_CracksLine");
            // len includes the vertical difference between a and b.
            var seg = b - a; float len = seg.magnitude;
            // Below 0.5 units the root is destroyed at once and nothing is drawn.
            if (len < 0.5f) { Object.Destroy(root); return; }
            int stars = Mathf.Clamp(Mathf.CeilToInt(len / spacing), 1, maxStars);
            for (int i = 0; i < stars; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, (i + 0.5f) / stars);
                int rays = 3;
                for (int k = 0; k < rays; k++)
                {
                    float ang = Random.value * Mathf.PI * 2f;
                    AddCrack(root.transform, p, new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)), Random.Range(1.6f, 3.2f));
                }
            }
            // FadeLines must come after every ray is added, because it gathers lines only at Init.
            root.AddComponent<FadeLines>().Init(3f);
            Object.Destroy(root, 3.4f);
        }

        /// <summary>
        /// Draws one jagged crack polyline that hugs the terrain. Steps are Clamp(ceil(len / 0.7),
        /// 3, 9); for example, len 2.4 gives 4 steps, so 5 points about 0.6 apart. Width tapers
        /// from full to 10% along the crack and is scaled by a random 0.12–0.22.
        /// </summary>
        static void AddCrack(Transform parent, Vector3 start, Vector3 dir, float len)
        {
            var go = new GameObject("crack"); go.transform.SetParent(parent, false);
            // World-space positions, so the points stay absolute even though the line is parented
            // under the root.
            var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.numCornerVertices = 2; lr.numCapVertices = 2;
            var m = Mat(); if (m) lr.material = m;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.1f));
            lr.widthMultiplier = Random.Range(0.12f, 0.22f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(len / 0.7f), 3, 9);
            lr.positionCount = steps + 1;
            var p = start;
            // For the horizontal unit directions the callers pass, up × dir is the horizontal
            // perpendicular used for sideways jitter.
            var side = Vector3.Cross(Vector3.up, dir);
            for (int i = 0; i <= steps; i++)
            {
                // Each point's height is resampled, so the crack follows the ground 0.07 above it.
                p.y = Ground(p) + 0.07f;
                lr.SetPosition(i, p);
                // p carries forward, so the ±0.25 sideways jitter adds up along the crack and it
                // wanders further off line toward its tip.
                p += dir * (len / steps) + side * Random.Range(-0.25f, 0.25f);
            }
            // FadeLines later overwrites this alpha with its own value, so only the rgb here
            // lasts.
            var col = new Color(0.06f, 0.03f, 0.03f, 0.95f); lr.startColor = lr.endColor = col;
        }

        // mode: 0=domain 1=reversal 2=black_flash
        public static void OrbTrail(Vector3 from, Vector3 to, float duration, float delay, Color c, float scale, int mode = 0)
        {
            // Builds a travelling orb: a soft cloud, stretched core sparks, and ground dust and
            // debris on a "ground" child, plus a point light and orbiting ribbons. TrailMover
            // moves the root from 'from' to 'to' once delay has passed and turns emission on only
            // while it travels. mode changes gravity, inward pull, ground spread, colours and
            // ribbon count. The object lives until duration + 2.5 s so the last emitted particles
            // can finish.
            var go = new GameObject("JJK_OrbTrail"); go.transform.position = from;
            // The cloud keeps c's rgb at half alpha. Its particles are 1.5 × scale in size and can
            // number up to 160.
            var sys = MakePS(go.transform, 1.1f, scale * 1.5f, new Color(c.r, c.g, c.b, 0.5f), 160);
            var sh = sys.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.3f * scale;
            var m = sys.main; m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.0f);
            var sizeOL = sys.sizeOverLifetime; sizeOL.enabled = true; sizeOL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.6f, 1, 1.9f));
            var colOL = sys.colorOverLifetime; colOL.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.35f), new GradientColorKey(c * 0.3f, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.12f), new GradientAlphaKey(0f, 1f) });
            colOL.color = g;

            // bright core - stretched velocity spikes
            var core = MakePS(go.transform, 0.6f, 0.1f, c, 160);
            // The core emitter sphere is slightly wider than the cloud's (0.35 vs 0.3 × scale).
            var cs = core.shape; cs.shapeType = ParticleSystemShapeType.Sphere; cs.radius = 0.35f * scale;
            var cm = core.main; cm.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 5f * scale);
            // Mode 0 sparks float; the other modes sag with gravity 0.4.
            cm.gravityModifier = mode == 0 ? 0f : 0.4f;
            var cren = core.GetComponent<ParticleSystemRenderer>();
            cren.renderMode = ParticleSystemRenderMode.Stretch; cren.velocityScale = 0.12f; cren.lengthScale = 3f;
            var cc = core.colorOverLifetime; cc.enabled = true;
            var cg = new Gradient();
            cg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.4f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            cc.color = cg;

            // Only mode 0 pulls inward; the other modes let the core spray outward freely.
            if (mode == 0)
            {
                // domain: core particles pull inward toward the path
                var vel = core.velocityOverLifetime; vel.enabled = true;
                // A negative radial velocity over lifetime drives core particles back toward the
                // emitter's centre.
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.radial = new ParticleSystem.MinMaxCurve(-5f * scale);
            }

            // ground dust along the path
            var gnd = new GameObject("ground"); gnd.transform.SetParent(go.transform, false);
            // Ground dust and debris emit from the "ground" child, which TrailMover keeps at
            // ground height under the orb. They therefore kick up from the terrain, not from the
            // orb's height.
            var gp = MakePS(gnd.transform, 1.2f, scale * 1.3f, new Color(0.55f, 0.48f, 0.4f, 0.65f), 100);
            // Mode 2 doubles the ground ring radius (1.6 vs 0.8 × scale). The 90° X rotation lays
            // the circle flat.
            var gsh = gp.shape; gsh.shapeType = ParticleSystemShapeType.Circle; gsh.radius = (mode == 2 ? 1.6f : 0.8f) * scale; gsh.rotation = new Vector3(90, 0, 0);
            var gm = gp.main; gm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.5f * scale);
            var gvel = gp.velocityOverLifetime; gvel.enabled = true;
            gvel.space = ParticleSystemSimulationSpace.World;
            gvel.y = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            // Mode 0 also pulls ground dust inward (radial -3 × scale).
            if (mode == 0) gvel.radial = new ParticleSystem.MinMaxCurve(-3f * scale);
            var gc = gp.colorOverLifetime; gc.enabled = true;
            var gg = new Gradient();
            gg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.75f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.15f), new GradientAlphaKey(0f, 1f) });
            gc.color = gg;

            // flying debris / sparks thrown along the path
            var debris = MakePS(gnd.transform, 1.2f, 0.22f * scale,
                mode == 2 ? new Color(0.3f, 0.15f, 0.4f, 1f) : new Color(0.35f, 0.3f, 0.25f, 1f), 120);
            // Mode 0 debris drifts upward (gravity -0.1); the other modes fall (gravity 0.8).
            var dm = debris.main; dm.gravityModifier = mode == 0 ? -0.1f : 0.8f;
            dm.startSpeed = new ParticleSystem.MinMaxCurve(1f, 4f * scale);
            var dsh = debris.shape; dsh.shapeType = ParticleSystemShapeType.Circle; dsh.radius = 1.2f * scale; dsh.rotation = new Vector3(90, 0, 0);
            var dvel = debris.velocityOverLifetime; dvel.enabled = true;
            dvel.space = ParticleSystemSimulationSpace.World;
            dvel.y = new ParticleSystem.MinMaxCurve(1f, 4f);
            if (mode == 0) dvel.radial = new ParticleSystem.MinMaxCurve(-4f * scale);
            var dc = debris.colorOverLifetime; dc.enabled = true;
            var dg = new Gradient();
            // Mode 2 debris fades toward c and passes 0.9 alpha at 35% of lifetime; the other
            // modes stay white and hold until 70%.
            dg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(mode == 2 ? c : Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, mode == 2 ? 0.35f : 0.7f), new GradientAlphaKey(0f, 1f) });
            dc.color = dg;

            // The 2.6 intensity set here is replaced by TrailMover on its first Update.
            var light = go.AddComponent<Light>(); light.type = LightType.Point; light.color = c;
            light.range = (mode == 2 ? 16f : 11f) * scale; light.intensity = 2.6f;
            var mover = go.AddComponent<TrailMover>();
            // Init must run before Setup, because Setup calls SetEmit, which reads the cloud, core
            // and dust systems stored by Init. AddRibbon reads _scale, which Setup stores, so the
            // ribbons come last.
            mover.Init(from, to, duration, delay, sys, core, gp, gnd.transform, light);
            mover.Setup(mode, c, scale, debris);
            // Mode 2 uses 4 ribbons and the other modes 3. AddRibbon spaces their phases evenly
            // around the circle.
            int rib = mode == 2 ? 4 : 3;
            for (int r = 0; r < rib; r++) mover.AddRibbon(r, rib, mode);
            // The destroy time counts from spawn, so it covers the delay, the flight and 2.5 s for
            // trailing particles.
            Object.Destroy(go, duration + 2.5f);
        }

        /// <summary>
        /// Draws a 9-point jagged line from center in a random direction. Each step advances len /
        /// 9 plus a random offset of up to 12% of len, and the offsets build on each other.
        /// Example: len 9 advances 1 unit per step with up to 1.08 of scatter each time. BoltFade
        /// clears it within 0.14 s and the object goes at 0.2 s.
        /// </summary>
        public static void Bolt(Vector3 center, float len, Color c, float width)
        {
            var go = new GameObject("JJK_Bolt"); go.transform.position = center;
            var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.numCornerVertices = 2; lr.numCapVertices = 2;
            var m = Mat(); if (m) lr.material = m;
            int steps = 9;
            lr.positionCount = steps;
            lr.widthMultiplier = width;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.15f));
            // The direction is any point on the unit sphere, so bolts can point downward into the
            // ground as well as up.
            var dir = UnityEngine.Random.onUnitSphere;
            var p = center;
            for (int i = 0; i < steps; i++)
            {
                lr.SetPosition(i, p);
                p += dir * (len / steps) + UnityEngine.Random.insideUnitSphere * (len * 0.12f);
            }
            lr.startColor = lr.endColor = c;
            go.AddComponent<BoltFade>().Init(lr, c, 0.14f);
            Object.Destroy(go, 0.2f);
        }

        /// <summary>
        /// Creates a sphere primitive with no collider and no shadows, tinted c, starting at zero
        /// scale. SphereAnim then grows or collapses it. The animation length is floored at 0.2 s
        /// so SphereAnim never divides by a near-zero duration.
        /// </summary>
        public static void Sphere(Vector3 pos, float radius, Color c, float dur, bool collapse)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere); go.name = "JJK_Sphere";
            go.transform.position = pos;
            // Primitives come with a collider; it is removed so the effect blocks no physics or
            // raycasts. Destroy takes effect at the end of the frame.
            var col = go.GetComponent<Collider>(); if (col) Object.Destroy(col);
            var r = go.GetComponent<Renderer>();
            var sh = Shader.Find("Sprites/Default");
            // If the shader is not found, the sphere keeps the primitive's default material.
            if (sh) r.material = new Material(sh) { color = c };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Zero scale hides the sphere until SphereAnim's first Update sets its size.
            go.transform.localScale = Vector3.zero;
            go.AddComponent<SphereAnim>().Init(r, radius, c, Mathf.Max(0.2f, dur), collapse);
            Object.Destroy(go, dur + 0.1f);
        }

        /// <summary>
        /// Looping star-like particles rising from a flat ground disc of 0.9 × radius, emitted at
        /// Clamp(radius × 6, 60, 220) per second (radius 20 gives 120/s). RingPulser adds a pulsing
        /// ring every 1.1 s for duration - 1 s. The object stays until duration + 3.5 s so
        /// particles living up to 3.6 s can finish.
        /// </summary>
        public static void StarField(Vector3 pos, float radius, float duration)
        {
            pos.y = Ground(pos) + 0.2f;
            var go = new GameObject("JJK_StarField"); go.transform.position = pos;
            var sys = MakePS(go.transform, 3.0f, 0.28f, new Color(0.85f, 0.95f, 1f, 0.7f), 700);
            var sh = sys.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius * 0.9f; sh.radiusThickness = 1f; sh.rotation = new Vector3(90, 0, 0);
            // Because the system loops, emission runs until the object is destroyed. duration only
            // sets the cycle length and is floored at 1 s.
            var m = sys.main; m.loop = true; m.duration = Mathf.Max(1f, duration - 2f);
            m.startSpeed = 0f; m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.38f);
            var em = sys.emission; em.rateOverTime = Mathf.Clamp(radius * 6f, 60f, 220f);
            var vel = sys.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World; vel.y = new ParticleSystem.MinMaxCurve(0.5f, 1.8f);
            var col = sys.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.6f, 0.85f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g; sys.Play();
            // pulsing rings
            go.AddComponent<RingPulser>().Init(pos, radius * 0.9f, duration - 1f);
            Object.Destroy(go, duration + 3.5f);
        }

        static Texture2D _dash;
        /// <summary>
        /// Builds a 16x2 texture whose first 9 columns are opaque and the rest clear. Repeat
        /// wrapping and point filtering turn it into hard-edged dashes on lines in Tile mode. The
        /// texture is cached, but each call returns a new Material around it; if the shader is
        /// missing, it returns null after building the texture.
        /// </summary>
        static Material DashMat()
        {
            if (!_dash)
            {
                var t = new Texture2D(16, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
                _dash = t;
                for (int x = 0; x < 16; x++)
                    for (int y = 0; y < 2; y++) _dash.SetPixel(x, y, new Color(1, 1, 1, x < 9 ? 1f : 0f));
                _dash.Apply();
            }
            var sh = Shader.Find("Sprites/Default"); if (!sh) return null;
            // A mainTextureScale of 0.4 on x stretches each dash cycle to 2.5 times its unscaled
            // length along the line.
            return new Material(sh) { mainTexture = _dash, mainTextureScale = new Vector2(0.4f, 1f) };
        }

        /// <summary>
        /// Telegraph for a straight strike from a to b: red streaks rise from a box along the path
        /// while WorldWarn draws a narrowing band and follows the owner's position. Below 1 unit of
        /// length nothing is spawned. The object outlives the charge by 1.2 s so streaks in flight
        /// can fade.
        /// </summary>
        public static void WorldCharge(Vector3 a, Vector3 b, float dur, ZDOID owner)
        {
            var dir = (b - a); float len = dir.magnitude; if (len < 1f) return;
            // The direction is flattened, so the box and band lie level even when a and b differ
            // in height.
            var nrm = new Vector3(dir.x, 0, dir.z).normalized;
            var mid = (a + b) * 0.5f;
            var go = new GameObject("JJK_WorldWarn");
            go.transform.position = mid;
            // Pointing local z along the path makes the box below, whose z size is len, span the
            // whole segment from its midpoint.
            go.transform.rotation = Quaternion.LookRotation(nrm, Vector3.up);

            // telegraph: energy rises off the path
            var red = new Color(1f, 0.12f, 0.1f);
            var rain = MakePS(go.transform, 0.9f, 0.16f, red, 900);
            // The emitting box is 0.8 wide, 0.2 high and as long as the path.
            var rsh = rain.shape; rsh.shapeType = ParticleSystemShapeType.Box; rsh.scale = new Vector3(0.8f, 0.2f, len);
            rsh.rotation = Vector3.zero;
            // With duration dur, one loop cycle covers the whole charge, and the emission-rate
            // curve below is read across it.
            var rm = rain.main; rm.loop = true; rm.duration = dur;
            rm.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7f); rm.gravityModifier = -0.15f;
            var rv = rain.velocityOverLifetime; rv.enabled = true; rv.space = ParticleSystemSimulationSpace.World; rv.y = new ParticleSystem.MinMaxCurve(2f, 6f);
            var rren = rain.GetComponent<ParticleSystemRenderer>(); rren.renderMode = ParticleSystemRenderMode.Stretch; rren.velocityScale = 0.1f; rren.lengthScale = 3.2f;
            // The rate curve runs from 20 to 420 particles per second over the cycle, so the
            // telegraph thickens as the charge nears release; halfway through it is about 220/s.
            // maxParticles 900 caps the live count.
            var re = rain.emission; re.rateOverTime = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 20f), new Keyframe(1, 420f)));
            var rc = rain.colorOverLifetime; rc.enabled = true;
            var rg = new Gradient();
            rg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(red, 0.4f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            rc.color = rg;
            rain.Play();
            // WorldWarn receives both endpoints but recentres on the owner each frame when the
            // owner can be found.
            go.AddComponent<WorldWarn>().Init(a, b, dur, owner, nrm, len);
            Object.Destroy(go, dur + 1.2f);
        }

        /// <summary>
        /// The full cut effect. A white core line fades over 0.55 s. At each of 'stars' evenly
        /// spaced points two bolts fire; even indices add a shockwave, dust and sparks, and every
        /// fourth index adds a light flash. Cracks, the blade sheet, the eruption and a camera kick
        /// at the midpoint follow. stars is Clamp(ceil(l / 7), 6, 26); l = 50 gives 8 points, with
        /// shockwaves at 0, 2, 4, 6 and flashes at 0 and 4. Cuts shorter than 1 unit do nothing.
        /// </summary>
        public static void WorldCut(Vector3 a, Vector3 b)
        {
            var segv = b - a; float l = segv.magnitude; if (l < 1f) return;

            // bright core line along the cut
            var core = new GameObject("JJK_WorldCore");
            var coreLine = core.AddComponent<LineRenderer>(); coreLine.useWorldSpace = true; coreLine.positionCount = 2;
            // The core line is raised 0.5 above the endpoints themselves; it does not sample the
            // ground.
            coreLine.SetPosition(0, a + Vector3.up * 0.5f); coreLine.SetPosition(1, b + Vector3.up * 0.5f);
            var mm = Mat(); if (mm) coreLine.material = mm;
            coreLine.startColor = coreLine.endColor = Color.white;
            coreLine.widthMultiplier = 2.4f;
            // CoreFade thins the line from its 2.4 width and tints it red over 0.55 s; the object
            // is removed at 0.7 s.
            core.AddComponent<CoreFade>().Init(coreLine, 0.55f);
            Object.Destroy(core, 0.7f);

            int stars = Mathf.Clamp(Mathf.CeilToInt(l / 7f), 6, 26);
            for (int i = 0; i < stars; i++)
            {
                // Each point along the cut gets its own ground height plus 0.3.
                var pSrc = Vector3.Lerp(a, b, (i + 0.5f) / stars); pSrc.y = Ground(pSrc) + 0.3f;
                // A red bolt and a near-black bolt start from the same point, each in its own
                // random direction.
                Bolt(pSrc, Random.Range(5f, 10f), new Color(1f, 0.1f, 0.08f, 1f), 0.22f);
                Bolt(pSrc, Random.Range(6f, 11f), new Color(0.08f, 0f, 0.02f, 1f), 0.3f);
                if (i % 2 == 0)
                {
                    Shockwave(pSrc, 7f, new Color(1f, 0.15f, 0.1f, 0.8f), 0.7f, 0.07f);
                    Dust(pSrc, 3.2f);
                    Sparks(pSrc + Vector3.up * 0.5f, new Color(1f, 0.15f, 0.1f), 24, 11f);
                }
                if (i % 4 == 0) Flash(pSrc + Vector3.up * 2f, new Color(1f, 0.15f, 0.1f), 24f, 5f, 0.55f);
            }
            // Cracks every 3.2 units, up to 26 clusters.
            CracksAlong(a, b, 3.2f, 26);
            // CutSheet and CutEruption each repeat the 1-unit length check themselves.
            CutSheet(a, b);
            CutEruption(a, b);
            CamShake.KickAt(Vector3.Lerp(a, b, 0.5f), 0.8f);
        }

        // Realistic blade edge: quick vertical fade
        static Texture2D _bladeTex;
        /// <summary>
        /// Builds a 4x128 alpha strip that is brightest at the middle row. x = |2y/127 - 1| runs
        /// from 0 at the centre to 1 at the top and bottom, and alpha = (1 - x)^1.6. Example: y =
        /// 32 gives x ≈ 0.50 and alpha ≈ 0.33. It is built once and cached.
        /// </summary>
        static Texture2D BladeTex()
        {
            if (_bladeTex) return _bladeTex;
            var t = new Texture2D(4, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            _bladeTex = t;
            for (int y = 0; y < 128; y++)
            {
                float x = Mathf.Abs(y / 127f * 2 - 1f);
                float v = Mathf.Pow(Mathf.Clamp01(1f - x), 1.6f);
                for (int k = 0; k < 4; k++) _bladeTex.SetPixel(k, y, new Color(1, 1, 1, v));
            }
            _bladeTex.Apply(); return _bladeTex;
        }

        /// <summary>
        /// Flashes a tall vertical blade sheet over the cut and leaves a dark gap with a red rim on
        /// the ground. The gap line has Clamp(ceil(l / 4), 4, 60) segments; l = 50 gives 13
        /// segments and 14 points. Both ground lines start with zero width, and GapAnim widens them
        /// and then closes them over about 4 s.
        /// </summary>
        public static void CutSheet(Vector3 a, Vector3 b)
        {
            var segv = b - a; float l = segv.magnitude; if (l < 1f) return;
            var root = new GameObject("JJK_CutSheet");
            var mf = root.AddComponent<MeshFilter>();
            var mr = root.AddComponent<MeshRenderer>();
            var mesh = new Mesh();
            // The quad is a unit square centred on the origin, so scaling stretches it evenly
            // about the sheet's position.
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mf.sharedMesh = mesh;
            // The sheet gets its own material, which SheetAnim destroys together with the mesh
            // when the root goes.
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = BladeTex(), color = Color.white };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mid = (a + b) * 0.5f;
            // Ground is sampled only at the midpoint. The sheet's centre sits 24 above it, so at
            // its full 60-unit height it reaches from 6 below that ground to 54 above.
            root.transform.position = new Vector3(mid.x, Ground(mid) + 24f, mid.z);
            root.transform.rotation = Quaternion.LookRotation(Vector3.Cross(segv.normalized, Vector3.up), Vector3.up) * Quaternion.Euler(0, 0, 0);
            // face direction
            root.transform.rotation = Quaternion.LookRotation(Vector3.Cross(new Vector3(segv.x, 0, segv.z).normalized, Vector3.up), Vector3.up);
            // With the final rotation built from the flattened cut direction, the quad's local x
            // runs along the cut and local y is vertical. SheetAnim stretches x to the cut length
            // l and y up to 60.
            var anim = root.AddComponent<SheetAnim>(); anim.Init(mat, l);
            // The sheet lasts 1.4 s; its fade finishes at 1.3 s.
            Object.Destroy(root, 1.4f);

            // gap line that remains on the ground
            var gap = new GameObject("JJK_CutGap");
            var gl = gap.AddComponent<LineRenderer>(); gl.useWorldSpace = true; gl.numCapVertices = 2;
            int steps = Mathf.Clamp(Mathf.CeilToInt(l / 4f), 4, 60);
            gl.positionCount = steps + 1;
            for (int i = 0; i <= steps; i++)
            {
                // Each gap point sits on the ground 0.12 up, so the seam follows the terrain
                // between a and b.
                var pp = Vector3.Lerp(a, b, (float)i / steps); pp.y = Ground(pp) + 0.12f;
                gl.SetPosition(i, pp);
            }
            var m = Mat(); if (m) gl.material = m;
            gl.startColor = gl.endColor = new Color(0.02f, 0, 0, 1f);
            // Zero width keeps the gap invisible until GapAnim's first Update.
            gl.widthMultiplier = 0f;

            // red edge highlight
            var hl = new GameObject("edge");
            hl.transform.SetParent(gap.transform, false);
            var edgeLine = hl.AddComponent<LineRenderer>(); edgeLine.useWorldSpace = true; edgeLine.positionCount = steps + 1; edgeLine.numCapVertices = 2;
            // The edge line copies the gap's points, 0.03 lower. GapAnim makes it wider than the
            // gap (15 vs 11), so its colour shows as a rim on both sides.
            for (int i = 0; i <= steps; i++) edgeLine.SetPosition(i, gl.GetPosition(i) - Vector3.up * 0.03f);
            if (m) edgeLine.material = m;
            edgeLine.startColor = edgeLine.endColor = new Color(1f, 0.15f, 0.1f, 1f);
            edgeLine.widthMultiplier = 0f;
            // GapAnim sits on the parent and animates both lines; both go with the parent at 4.2
            // s.
            gap.AddComponent<GapAnim>().Init(gl, edgeLine);
            Object.Destroy(gap, 4.2f);
        }

        // Rock eruption from the cleaved seam
        public static void CutEruption(Vector3 a, Vector3 b)
        {
            // Below 1 unit nothing happens. Otherwise a root aligned with the cut holds a
            // stretched rock plume fired in two bursts and a dark foam burst, each emitted from a
            // box as long as the cut. A light eases down from intensity 9 over 1.2 s, and a
            // separate CutWave object sweeps shockwaves from a to b. Example: l = 50 gives rock
            // bursts of 250 at 0 s and 150 at 0.12 s, and a foam burst of 125.
            var segv = b - a; float l = segv.magnitude; if (l < 1f) return;
            var dir = segv / l;
            var go = new GameObject("JJK_CutEruption");
            go.transform.position = (a + b) * 0.5f;
            go.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0, dir.z).normalized, Vector3.up);
            // rock plume from the seam
            var rock = MakePS(go.transform, 1.1f, 0.5f, new Color(1f, 0.75f, 0.7f, 1f), 1200);
            var rsh = rock.shape; rsh.shapeType = ParticleSystemShapeType.Box; rsh.scale = new Vector3(2.2f, 0.2f, l); rsh.rotation = Vector3.zero;
            // Start speed is zero; all of the plume's motion comes from the 30–85 upward velocity
            // over lifetime.
            var rm = rock.main; rm.startSpeed = 0f; rm.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            var rv = rock.velocityOverLifetime; rv.enabled = true; rv.space = ParticleSystemSimulationSpace.World;
            rv.y = new ParticleSystem.MinMaxCurve(30f, 85f);
            // The high lengthScale draws each rock as a long vertical streak.
            var rren = rock.GetComponent<ParticleSystemRenderer>(); rren.renderMode = ParticleSystemRenderMode.Stretch; rren.velocityScale = 0.09f; rren.lengthScale = 9f;
            var rc = rock.colorOverLifetime; rc.enabled = true;
            var rg = new Gradient();
            rg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.2f, 0.12f), 0.5f), new GradientColorKey(new Color(0.3f, 0, 0.02f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            rc.color = rg;
            var em = rock.emission;
            // Burst sizes are clamped to 200–800 and 100–500. maxParticles 1200 caps the live
            // total, so with both bursts at their maximum (800 + 500) part of the second burst is
            // not emitted while the first is still alive.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(l * 5f, 200, 800)), new ParticleSystem.Burst(0.12f, (short)Mathf.Clamp(l * 3f, 100, 500)) });
            rock.Play();

            // dark foam
            var foam = MakePS(go.transform, 2.2f, 0.5f, new Color(0.18f, 0.1f, 0.08f, 1f), 500);
            var fsh = foam.shape; fsh.shapeType = ParticleSystemShapeType.Box; fsh.scale = new Vector3(3f, 0.2f, l); fsh.rotation = Vector3.zero;
            // Gravity modifier 1.4 works against the upward velocity over lifetime, so the foam
            // arcs and spreads rather than climbing steadily. startRotation gives each particle a
            // random spin of up to a full turn.
            var fm = foam.main; fm.startSpeed = 0f; fm.gravityModifier = 1.4f; fm.startSize = new ParticleSystem.MinMaxCurve(0.3f, 1.3f);
            fm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var fvel = foam.velocityOverLifetime; fvel.enabled = true; fvel.space = ParticleSystemSimulationSpace.World;
            fvel.y = new ParticleSystem.MinMaxCurve(14f, 42f); fvel.x = new ParticleSystem.MinMaxCurve(-10f, 10f); fvel.z = new ParticleSystem.MinMaxCurve(-10f, 10f);
            var fc = foam.colorOverLifetime; fc.enabled = true;
            var fg = new Gradient();
            fg.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.5f, 0.3f), 0f), new GradientColorKey(new Color(0.2f, 0.1f, 0.08f), 0.4f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            fc.color = fg;
            // The em variable is reused here for the foam system.
            em = foam.emission; em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(l * 2.5f, 100, 400)) });
            foam.Play();

            // center flash
            var lg = go.AddComponent<Light>(); lg.type = LightType.Point; lg.color = new Color(1f, 0.5f, 0.4f); lg.range = 70f; lg.intensity = 9f;
            go.AddComponent<LightEase>().Init(lg, 9f, 1.2f);
            Object.Destroy(go, 4f);

            // aftershocks
            var wv = new GameObject("JJK_CutWave"); wv.AddComponent<CutWave>().Init(a, b);
        }

        /// <summary>
        /// Cached shrine prototype, or null if loading failed or has not happened.
        /// </summary>
        static GameObject _shrine;
        /// <summary>
        /// Set before the first load attempt, so a missing file or a failed load is never retried;
        /// later calls simply get null.
        /// </summary>
        static bool _shrineTried;
        /// <summary>
        /// Largest extent of the model's bounds. SukunaDomainRoot divides 44 by it to scale the
        /// shrine.
        /// </summary>
        static float _shrineSize;
        /// <summary>
        /// Vertical extent of the model's bounds. SukunaDomainRoot uses it to sink the shrine fully
        /// below ground before it rises.
        /// </summary>
        static float _shrineHeight;

        /// <summary>
        /// Loads the glb model once through Sukuna.GltfLoader.BuildStatic and wraps it in an
        /// inactive root that survives scene loads. The model is offset so its bounds are centred
        /// horizontally and its lowest point sits at the root's origin. Example: bounds min (-2,
        /// 0.5, -3) and max (4, 10.5, 3) give the centre (1, 5.5, 0) and the offset (-1, -0.5, 0),
        /// so the base lands at y = 0. Exceptions are logged as warnings and yield null.
        /// </summary>
        static GameObject ShrinePrefab()
        {
            if (_shrineTried) return _shrine;
            _shrineTried = true;
            try
            {
                string p = LocalAssets.Path("malevolent_shrine__jujutsu_kaisen.glb");
                if (!System.IO.File.Exists(p)) return null;
                var res = Sukuna.GltfLoader.BuildStatic(p, 12000, 0);
                var size = res.Max - res.Min;
                float s = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // Near-zero bounds are rejected, so the later 44 / size scale never divides by
                // zero.
                if (s < 1e-5f) return null;
                var proto = new GameObject("JJK_ShrineProto");
                // An inactive prototype never renders or runs. SukunaDomainRoot activates each
                // instance after Instantiate.
                proto.SetActive(false);
                Object.DontDestroyOnLoad(proto);
                res.Root.transform.SetParent(proto.transform, false);
                var center = (res.Min + res.Max) * 0.5f;
                res.Root.transform.localPosition = new Vector3(-center.x, -res.Min.y, -center.z);
                _shrine = proto;
                _shrineSize = s;
                _shrineHeight = size.y;
                Core.Log.Info("Shrine proto ready: size=" + size);
            }
            catch (System.Exception e) { Core.Log.Warn("Shrine proto failed: " + e.Message); }
            return _shrine;
        }

        /// <summary>
        /// Places the domain root at ground level under pos. SukunaDomainRoot does all the work.
        /// The root is destroyed 2 s after dur, and its OnDestroy also removes the shrine instance,
        /// which is not parented to it.
        /// </summary>
        public static void SukunaDomain(Vector3 pos, float radius, float dur, Vector3 shrineCenter)
        {
            pos.y = Ground(pos);
            var go = new GameObject("JJK_SukunaDomain") { transform = { position = pos } };
            go.AddComponent<SukunaDomainRoot>().Init(radius, dur, shrineCenter);
            Object.Destroy(go, dur + 2f);
        }

        /// <summary>
        /// Like Cracks, but each crack is drawn twice on the same points: a wide translucent red
        /// layer and a narrow bright core. Cracks are longer and rougher, with Clamp(ceil(len /
        /// 1.4), 4, 30) steps (len 14 gives 10) and ±0.5 sideways jitter that builds up along the
        /// crack. PulseLines then pulses both layers and fades them in and out over life.
        /// </summary>
        public static void GlowCracks(Vector3 center, float radius, int count, float life)
        {
            var root = new GameObject("JJK_GlowCracks");
            root.transform.position = center;
            for (int i = 0; i < count; i++)
            {
                float ang = (i + Random.value * 0.8f) / count * Mathf.PI * 2f;
                float len = radius * Random.Range(0.5f, 1.0f);
                var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                var side = Vector3.Cross(Vector3.up, dir);
                int steps = Mathf.Clamp(Mathf.CeilToInt(len / 1.4f), 4, 30);
                var pts = new Vector3[steps + 1];
                var p = center;
                for (int k = 0; k <= steps; k++)
                {
                    // Every point is placed on the ground 0.1 up before the next step is taken.
                    p.y = Ground(p) + 0.1f; pts[k] = p;
                    p += dir * (len / steps) + side * Random.Range(-0.5f, 0.5f);
                }
                // dual layer for glow (red + bright core)
                foreach (var lay in new[] { 0, 1 })
                {
                    var go = new GameObject("g"); go.transform.SetParent(root.transform, false);
                    var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true;
                    lr.positionCount = pts.Length; lr.SetPositions(pts);
                    var m = Mat(); if (m) lr.material = m;
                    lr.numCornerVertices = 2; lr.numCapVertices = 2;
                    lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.08f));
                    // The red glow layer is 0.5–0.9 wide and the core 0.16–0.3. Both taper to 8%
                    // at the tip.
                    lr.widthMultiplier = lay == 0 ? Random.Range(0.5f, 0.9f) : Random.Range(0.16f, 0.3f);
                    lr.startColor = lr.endColor = lay == 0 ? new Color(1f, 0.1f, 0.05f, 0.55f) : new Color(1f, 0.75f, 0.45f, 0.9f);
                }
            }
            // PulseLines records each line's starting alpha in Init, so it must run after both
            // layers of every crack exist.
            root.AddComponent<PulseLines>().Init(life);
            Object.Destroy(root, life + 0.2f);
        }

        /// <summary>
        /// Default colours for the domain's red strikes; the overload below draws them.
        /// </summary>
        public static void SkyBolt(Vector3 ground) { SkyBolt(ground, new Color(1f, 0.08f, 0.05f), new Color(1f, 0.15f, 0.1f)); }
        /// <summary>
        /// Draws a two-layer lightning strike from a point about 90 above the ground down to the
        /// ground point, then adds a flash, a ring and sparks where it lands. Only the 15 interior
        /// points get up to ±4 horizontal jitter per axis, so the bolt always starts and ends
        /// exactly on its endpoints. The caller's y is replaced by the ground height.
        /// </summary>
        public static void SkyBolt(Vector3 ground, Color main, Color glow)
        {
            ground.y = Ground(ground);
            var top = ground + Vector3.up * 90f + Random.insideUnitSphere * 8f;
            foreach (var layer in new[] { 0, 1 })
            {
                var go = new GameObject("JJK_SkyBolt");
                var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.numCornerVertices = 2; lr.numCapVertices = 2;
                int steps = 16;
                lr.positionCount = steps + 1;
                for (int i = 0; i <= steps; i++)
                {
                    float t = (float)i / steps;
                    // main strike
                    var pt = Vector3.Lerp(top, ground, t);
                    // jitter (no effect at the ends)
                    if (i > 0 && i < steps) pt += new Vector3(Random.Range(-1f, 1f), 0, Random.Range(-1f, 1f)) * 4f;
                    lr.SetPosition(i, pt);
                }
                var mm = Mat(); if (mm) lr.material = mm;
                lr.widthMultiplier = layer == 0 ? 1.1f : 0.35f;
                // The outer layer takes main's rgb at 0.9 alpha; the inner layer is plain white.
                lr.startColor = lr.endColor = layer == 0 ? new Color(main.r, main.g, main.b, 0.9f) : Color.white;
                // BoltFade fades from the colour just set, over 0.22 s.
                go.AddComponent<BoltFade>().Init(lr, lr.startColor, 0.22f);
                Object.Destroy(go, 0.3f);
            }
            Flash(ground + Vector3.up * 3f, glow, 28f, 5f, 0.35f);
            Shockwave(ground, 7f, new Color(glow.r, glow.g, glow.b, 0.8f), 0.5f, 0.06f);
            Sparks(ground + Vector3.up * 0.3f, glow, 22, 9f);
        }

        // Blood beam: layered streaks + mist
        public static void BloodBeam(Vector3 a, Vector3 b)
        {
            // layered blood streaks
            foreach (var layer in new[] { 0, 1 })
            {
                // Draws two straight a→b streaks, a wide dark-red one and a thin pale core, that
                // BeamThin narrows and fades over 0.5 s. The streaks are drawn at any length. The
                // mist, sparks and flash below need at least 1 unit.
                var go = new GameObject("JJK_Blood");
                var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = 2;
                lr.SetPosition(0, a); lr.SetPosition(1, b);
                var m = Mat(); if (m) lr.material = m;
                lr.numCapVertices = 3;
                lr.startColor = lr.endColor = layer == 0 ? new Color(0.6f, 0.02f, 0.03f, 0.95f) : new Color(1f, 0.75f, 0.75f, 1f);
                lr.widthMultiplier = layer == 0 ? 1.7f : 0.5f;
                // BeamThin recomputes width from the value passed here, so it must equal the
                // starting width set above.
                go.AddComponent<BeamThin>().Init(lr, layer == 0 ? 1.7f : 0.5f, 0.5f);
                Object.Destroy(go, 0.6f);
            }

            var seg = b - a; float l = seg.magnitude;
            // Short beams end here with only the two streaks.
            if (l < 1f) return;
            var dir = seg / l;

            // wide mist
            var mistGo = new GameObject("JJK_BloodMist");
            mistGo.transform.position = (a + b) * 0.5f;
            mistGo.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            var mist = MakePS(mistGo.transform, 0.9f, 0.5f, new Color(0.55f, 0.02f, 0.03f, 0.8f), 500);
            // The mist box is 1.4 by 1.4 across and l long, lined up with the beam by the root's
            // rotation.
            var sh = mist.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(1.4f, 1.4f, l); sh.rotation = Vector3.zero;
            var mm = mist.main; mm.startSpeed = new ParticleSystem.MinMaxCurve(1f, 5f); mm.gravityModifier = 0.6f;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);
            var em = mist.emission;
            // Mist count is Clamp(l × 5, 120, 360); l = 30 gives 150.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(l * 5f, 120, 360)) });
            var vel = mist.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World; vel.y = new ParticleSystem.MinMaxCurve(1f, 5f);
            var ci = mist.colorOverLifetime; ci.enabled = true;
            var gi = new Gradient();
            gi.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.5f, 0f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            ci.color = gi;
            mist.Play(); Object.Destroy(mistGo, 2f);

            // Sparks and the flash mark the end point b only.
            Sparks(b, new Color(1f, 0.15f, 0.12f), 24, 9f);
            Flash(b + Vector3.up * 1f, new Color(1f, 0.1f, 0.08f), 16f, 3f, 0.3f);
        }

        // Recursive lightning fork
        static void ForkBolt(Vector3 from, Vector3 to, float width, int depth, Color glow, Color core)
        {
            // Draws one jittered bolt from 'from' to 'to' and then recurses to add downward
            // branches. Depth 0 spawns 5 branches, depth 1 spawns 2 each, and depth 2 stops, so a
            // depth-0 call draws 1 + 5 + 10 = 16 bolts of two lines each. Segment count is
            // Clamp(ceil(distance / 5), 5, 22); a 110-unit bolt uses 22.
            int steps = Mathf.Clamp(Mathf.CeilToInt((to - from).magnitude / 5f), 5, 22);
            var pts = new Vector3[steps + 1];
            var dir = (to - from).normalized;
            var side = Vector3.Cross(dir, Vector3.up).normalized;
            // For a vertical bolt, dir × up is zero, so a fixed sideways axis is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            // side2 is perpendicular to both dir and side, so jitter can move points in any
            // direction across the bolt.
            var side2 = Vector3.Cross(dir, side).normalized;
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector3.Lerp(from, to, (float)i / steps);
                // Interior points are jittered with an amplitude of Lerp(3.5, 1.2, depth / 2): 3.5
                // on the trunk, 2.35 on first branches, 1.2 on second branches. The endpoints stay
                // fixed.
                if (i > 0 && i < steps)
                    p += (side * Random.Range(-1f, 1f) + side2 * Random.Range(-1f, 1f)) * Mathf.Lerp(3.5f, 1.2f, depth / 2f);
                pts[i] = p;
            }
            foreach (var layer in new[] { 0, 1 })
            {
                var go = new GameObject("JJK_Fork");
                var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = pts.Length; lr.SetPositions(pts);
                lr.numCornerVertices = 2; lr.numCapVertices = 2;
                var m = Mat(); if (m) lr.material = m;
                // Width tapers to half at the far end.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.5f));
                // Layer 0 is a translucent glow 3.2 times the core's width; layer 1 is the core in
                // the core colour.
                lr.widthMultiplier = layer == 0 ? width * 3.2f : width;
                lr.startColor = lr.endColor = layer == 0 ? new Color(glow.r, glow.g, glow.b, 0.75f) : core;
                // FlickerBolt strobes the line's alpha over 0.34 s; the object goes at 0.4 s.
                go.AddComponent<FlickerBolt>().Init(lr, lr.startColor, 0.34f);
                Object.Destroy(go, 0.4f);
            }
            // The depth limit stops the recursion, so each call tree is bounded.
            if (depth >= 2) return;
            const int branchCount = 5;
            {
                int branches = depth == 0 ? branchCount : 2;
                for (int i = 0; i < branches; i++)
                {
                    // The int overload of Random.Range excludes its maximum, so branches start
                    // from points 2 through steps - 2, never at the first two points or the last.
                    int idx = Random.Range(2, steps - 1);
                    var start = pts[idx];
                    var bdir = ((to - from).normalized + side * Random.Range(-1.2f, 1.2f) + side2 * Random.Range(-1.2f, 1.2f));
                    // The y component is forced negative (-|y| × 0.6 - 0.25), so every branch
                    // heads down toward the ground.
                    bdir.y = -Mathf.Abs(bdir.y) * 0.6f - 0.25f; bdir = bdir.normalized;
                    // Branches are 14–30 long off the trunk and 8.4–18 off a first branch. Width
                    // shrinks by 0.55 per level.
                    ForkBolt(start, start + bdir * Random.Range(14f, 30f) * (depth == 0 ? 1 : 0.6f), width * 0.55f, depth + 1, glow, core);
                }
            }
        }

        /// <summary>
        /// Lightning strike at ground level (the caller's y is replaced by the ground height). Two
        /// vanilla thunder effects play, then a branching main bolt from about 110 up and two extra
        /// forks that start at depth 1 (2 branches each). An energy sphere, three rings of growing
        /// radius and duration, 18 short arcs, sparks, dust, two lights, a screen flash for nearby
        /// players and a 12-unit crack line along world X complete it.
        /// </summary>
        public static void ThunderStrike(Vector3 ground)
        {
            ground.y = Ground(ground);
            var glow = new Color(0.3f, 0.5f, 1f);
            var core = new Color(0.92f, 0.96f, 1f);
            VanillaFx.Thunder(ground, 1.8f);
            var off = Random.insideUnitCircle * 6f;
            VanillaFx.Thunder(ground + new Vector3(off.x, 0, off.y), 1.3f);
            // The bolt's top is shifted up to ±14 horizontally, so the strike comes in at a slant.
            var top = ground + Vector3.up * 110f + new Vector3(Random.Range(-14f, 14f), 0, Random.Range(-14f, 14f));
            ForkBolt(top, ground, 1.1f, 0, glow, core);
            // The extra forks start at depth 1, so each adds two branches and stops at depth 2.
            for (int i = 0; i < 2; i++)
                ForkBolt(top + Random.insideUnitSphere * 6f, ground + new Vector3(Random.Range(-7f, 7f), 0, Random.Range(-7f, 7f)), 0.55f, 1, glow, core);

            Sphere(ground + Vector3.up * 2.5f, 9f, new Color(0.4f, 0.65f, 1f, 0.5f), 0.55f, false); // energy burst
            Shockwave(ground, 6f, new Color(0.7f, 0.85f, 1f, 0.95f), 0.45f, 0.09f);   // inner ring
            Shockwave(ground, 11f, new Color(0.4f, 0.6f, 1f, 0.8f), 0.75f, 0.07f);    // main ring
            Shockwave(ground, 16f, new Color(0.3f, 0.5f, 1f, 0.6f), 1.05f, 0.05f);   // outer

            // radial arcs
            for (int i = 0; i < 18; i++)
            {
                // Arcs start 1.5–4 out from the impact point in random horizontal directions.
                var a2 = Random.insideUnitCircle.normalized * Random.Range(1.5f, 4f);
                Bolt(ground + new Vector3(a2.x, 0.3f, a2.y), Random.Range(4f, 9f),
                    new Color(0.5f, 0.75f, 1f, 1f), 0.16f);
            }
            Sparks(ground + Vector3.up * 0.5f, new Color(0.55f, 0.8f, 1f), 70, 14f);
            Dust(ground, 5f);
            Flash(ground + Vector3.up * 6f, new Color(0.55f, 0.75f, 1f), 70f, 14f, 0.6f);
            Flash(ground + Vector3.up * 60f, new Color(0.7f, 0.85f, 1f), 140f, 6f, 0.35f);
            ScreenFlash(new Color(0.8f, 0.9f, 1f), 0.6f, 0.35f, ground, 45f);
            // brief fissure
            CracksAlong(ground - Vector3.right * 6f, ground + Vector3.right * 6f, 3f, 4);
        }

        /// <summary>
        /// Tints the local player's whole screen, then fades it. Nothing happens on a headless
        /// instance, while DuelFx.Active is set, without a local player, or when that player is
        /// farther than range from center. The image fills a screen-space overlay canvas at
        /// sortingOrder 5300, and ScreenFlashFade lowers its alpha linearly to zero over dur.
        /// </summary>
        public static void ScreenFlash(Color c, float alpha, float dur, Vector3 center, float range)
        {
            if (GUIManager.IsHeadless()) return;
            if (DuelFx.Active) return;
            var loc = Player.m_localPlayer;
            if (!loc || Vector3.Distance(loc.transform.position, center) > range) return;

            var root = new GameObject("JJK_ScreenFlash");
            // DontDestroyOnLoad keeps the overlay across a scene load until its own destroy timer
            // runs.
            Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 5300;
            var img = new GameObject("i").AddComponent<UnityEngine.UI.Image>();
            img.transform.SetParent(root.transform, false);
            // The image does not catch raycasts, so UI clicks pass through it.
            img.raycastTarget = false;
            img.color = new Color(c.r, c.g, c.b, alpha);
            // Anchoring to both corners with zero offsets stretches the image over the whole
            // canvas.
            var rt = img.rectTransform; rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            root.AddComponent<ScreenFlashFade>().Init(img, c, alpha, dur);
            Object.Destroy(root, dur + 0.1f);
        }

        // Blood pierce: 3 streaks + triple helix + red mist + pools
        public static void BloodPierce(Vector3 a, Vector3 b)
        {
            // A heavier blood strike than BloodBeam. Unlike BloodBeam it draws nothing at all
            // below 1 unit. It layers three streaks, a three-strand helix, a burst of mist,
            // droplets falling from above, cracks, five rings, seven vanilla blood hits, ground
            // pools, sparks and flashes at both ends, and a screen flash for nearby players.
            var seg = b - a; float l = seg.magnitude;
            if (l < 1f) return;
            var d = seg / l;

            // 3 layered streaks (wide red -> beam -> core)
            foreach (var layer in new[] { 0, 1, 2 })
            {
                var go = new GameObject("JJK_Blood");
                var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = 2;
                lr.SetPosition(0, a); lr.SetPosition(1, b);
                var m = Mat(); if (m) lr.material = m;
                lr.numCapVertices = 3;
                lr.startColor = lr.endColor = layer == 0 ? new Color(0.45f, 0f, 0.02f, 0.9f)
                    : layer == 1 ? new Color(0.95f, 0.06f, 0.08f, 0.95f) : new Color(1f, 0.85f, 0.85f, 1f);
                // Widths step down from the wide dark layer (4.6) through the red beam (2.6) to
                // the pale core (0.8); BeamThin narrows each from its own width.
                float w = layer == 0 ? 4.6f : layer == 1 ? 2.6f : 0.8f;
                lr.widthMultiplier = w;
                go.AddComponent<BeamThin>().Init(lr, w, 0.75f);
                Object.Destroy(go, 0.85f);
            }

            // triple wavy helix
            var right = Vector3.Cross(d, Vector3.up).normalized;
            // For a vertical path, d × up is zero, so a fixed right axis is used.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            // up2 is perpendicular to both the path and right, giving the second axis of the helix
            // circle.
            var up2 = Vector3.Cross(d, right);
            for (int s = 0; s < 3; s++)
            {
                var hx = new GameObject("JJK_BloodHelix");
                var lr = hx.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.numCapVertices = 2;
                // The helix uses Clamp(ceil(l / 1.2), 20, 120) segments and makes one turn every 7
                // units (freq = l / 7 turns) at radius 3.4. Example: l = 35 gives 30 segments and
                // 5 turns.
                int st = Mathf.Clamp(Mathf.CeilToInt(l / 1.2f), 20, 120);
                lr.positionCount = st + 1;
                float freq = l / 7f;
                // The three strands start a third of a turn apart.
                float ph = s * Mathf.PI * 2f / 3f;
                for (int i = 0; i <= st; i++)
                {
                    float t = (float)i / st;
                    float a2 = ph + t * freq * Mathf.PI * 2f;
                    lr.SetPosition(i, a + d * (l * t) + (right * Mathf.Cos(a2) + up2 * Mathf.Sin(a2)) * 3.4f);
                }
                var m = Mat(); if (m) lr.material = m;
                lr.startColor = lr.endColor = new Color(0.85f, 0.04f, 0.06f, 0.95f);
                lr.widthMultiplier = 0.55f;
                hx.AddComponent<BeamThin>().Init(lr, 0.55f, 0.7f);
                Object.Destroy(hx, 0.8f);
            }

            // red blood mist
            var mistGo = new GameObject("JJK_BloodMist");
            mistGo.transform.position = (a + b) * 0.5f;
            mistGo.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            var mist = MakePS(mistGo.transform, 1.3f, 0.9f, new Color(0.5f, 0f, 0.02f, 0.85f), 900);
            // The mist box is 2.4 by 2.4 across and l long, lined up with the path.
            var sh = mist.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(2.4f, 2.4f, l); sh.rotation = Vector3.zero;
            var mm = mist.main; mm.startSpeed = new ParticleSystem.MinMaxCurve(2f, 11f); mm.gravityModifier = 0.9f;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.5f, 2.2f);
            var em = mist.emission;
            // Mist count is Clamp(l × 9, 250, 700); l = 35 gives 315.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(l * 9f, 250, 700)) });
            var vel = mist.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World; vel.y = new ParticleSystem.MinMaxCurve(2f, 12f);
            var cc = mist.colorOverLifetime; cc.enabled = true;
            var cg = new Gradient();
            cg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.45f, 0f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            cc.color = cg;
            mist.Play();

            // fine droplets along the path
            var fine = MakePS(mistGo.transform, 2f, 0.22f, new Color(0.55f, 0.02f, 0.03f, 0.9f), 700);
            // Droplets spawn from a box 14 wide and l long, 14 above the path's midpoint. With
            // zero start speed they fall only under gravity 1.4, drawn as stretched streaks.
            var fsh = fine.shape; fsh.shapeType = ParticleSystemShapeType.Box; fsh.scale = new Vector3(14f, 0.2f, l); fsh.rotation = Vector3.zero;
            fine.transform.position = mistGo.transform.position + Vector3.up * 14f;
            var fm = fine.main; fm.startSpeed = 0f; fm.gravityModifier = 1.4f; fm.loop = false;
            var fren = fine.GetComponent<ParticleSystemRenderer>(); fren.renderMode = ParticleSystemRenderMode.Stretch; fren.velocityScale = 0.06f; fren.lengthScale = 5f;
            var fe = fine.emission; fe.rateOverTime = 0f;
            // The bursts at 0.2, 0.7 and 1.2 s total 1000 against a cap of 700 live particles, and
            // lifetimes run to 2.4 s. Whatever would exceed the cap is not emitted.
            fe.SetBursts(new[] { new ParticleSystem.Burst(0.2f, 500), new ParticleSystem.Burst(0.7f, 300), new ParticleSystem.Burst(1.2f, 200) });
            fine.Play();
            // The mist root and its droplet child go together at 4 s.
            Object.Destroy(mistGo, 4f);

            // Cracks start 3 units along the path from a.
            CracksAlong(a + d * 3f, b, 4f, 24);
            // Rings sit at 10%, 30%, 50%, 70% and 90% of the way from a to b.
            for (int i = 0; i < 5; i++)
            {
                var p = Vector3.Lerp(a, b, (i + 0.5f) / 5f); p.y = Ground(p);
                Shockwave(p, 8f, new Color(0.9f, 0.05f, 0.07f, 0.8f), 0.6f, 0.07f);
            }
            // i = 0 through 6 gives seven blood hits, including both endpoints.
            for (int i = 0; i <= 6; i++) { var p = Vector3.Lerp(a, b, i / 6f); p.y = Ground(p); VanillaFx.Blood(p, 2f); }
            BloodPools(a, b);
            Sparks(b, new Color(1f, 0.12f, 0.1f), 50, 13f);
            Sparks(a, new Color(1f, 0.12f, 0.1f), 30, 9f);
            Flash(b + Vector3.up * 1f, new Color(1f, 0.08f, 0.06f), 40f, 7f, 0.5f);
            Flash(a, new Color(1f, 0.08f, 0.06f), 25f, 4f, 0.4f);
            ScreenFlash(new Color(0.9f, 0.02f, 0.04f), 0.35f, 0.3f, Vector3.Lerp(a, b, 0.5f), 40f);
        }

        // Long-lasting ground pools along path
        public static void BloodPools(Vector3 a, Vector3 b)
        {
            // Scatters flat blood quads along a→b that fade in, hold and fade out over 7 s. The
            // count is Clamp(round(l / 3.5), 6, 24); l = 35 gives 10. Each pool lands at a random
            // spot in its own slice of the path, moved up to ±2.5 sideways. There is no length
            // check, so a = b still yields 6 pools around a.
            var seg = b - a; var l = seg.magnitude;
            int n = Mathf.Clamp(Mathf.RoundToInt(l / 3.5f), 6, 24);
            for (int i = 0; i < n; i++)
            {
                var p = Vector3.Lerp(a, b, (i + Random.value) / n)
                    + new Vector3(Random.Range(-2.5f, 2.5f), 0, Random.Range(-2.5f, 2.5f));
                p.y = Ground(p) + 0.06f;
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "JJK_BloodPool";
                // The quad primitive's collider is removed, so pools block no physics or raycasts.
                Object.Destroy(go.GetComponent<Collider>());
                go.transform.position = p;
                // The 90° X rotation turns the quad's face from -Z to up, so it lies flat; the
                // random yaw varies each pool's orientation.
                go.transform.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
                go.transform.localScale = Vector3.one * Random.Range(1.6f, 5f);
                var r = go.GetComponent<Renderer>();
                // Uses the dot texture if it exists. Otherwise it calls Mat, which builds the dot
                // texture as a side effect and returns a material carrying it. If the shader is
                // missing, the pool has no texture.
                var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = _dot ? _dot : (Mat() ? Mat().mainTexture : null), color = new Color(0.32f, 0f, 0.02f, 0.85f) };
                r.material = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // PoolFade owns this per-pool material and destroys it; the quad goes at 7.2 s.
                go.AddComponent<PoolFade>().Init(mat, 7f);
                Object.Destroy(go, 7.2f);
            }
        }

        // Cleave: random black/white blade slashes
        public static void CleaveSlashes(Vector3 center, int count)
        {
            // Draws count straight slashes through center. Each direction is random with its
            // vertical part squashed to 60% before renormalising, which biases slashes toward the
            // horizontal; length is 5–11 units. Each slash is a wide line and a narrow line in
            // opposite black and white, and the pairing swaps on every other slash. Width peaks at
            // the middle and thins to 10% at both ends; BoltFade clears each slash in 0.28 s.
            for (int k = 0; k < count; k++)
            {
                var dir = Random.onUnitSphere; dir.y *= 0.6f; dir.Normalize();
                float len = Random.Range(5f, 11f);
                var a = center - dir * len * 0.5f;
                var b = center + dir * len * 0.5f;

                bool flip = k % 2 == 0;
                foreach (var l in new[] { 0, 1 })
                {
                    var go = new GameObject("JJK_CleaveLine");
                    var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = 2;
                    lr.SetPosition(0, a); lr.SetPosition(1, b);
                    var m = Mat(); if (m) lr.material = m;
                    lr.numCapVertices = 1;
                    lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.1f));
                    lr.widthMultiplier = l == 0 ? 0.42f : 0.15f;
                    lr.startColor = lr.endColor = l == 0
                        ? (flip ? Color.black : Color.white)
                        : (flip ? Color.white : Color.black);
                    go.AddComponent<BoltFade>().Init(lr, lr.startColor, 0.28f);
                    Object.Destroy(go, 0.35f);
                }
            }
        }

        /// <summary>
        /// Fades a line's alpha linearly from the given colour to zero over _d seconds and keeps it
        /// at zero until the object is destroyed. Width is left untouched.
        /// </summary>
        class BoltFade : MonoBehaviour
        {
            LineRenderer _lr; Color _c; float _d, _t;
            public void Init(LineRenderer lr, Color c, float d) { _lr = lr; _c = c; _d = d; }
            void Update()
            {
                _t += Time.deltaTime;
                if (_lr)
                {
                    var c = _c; c.a *= Mathf.Clamp01(1f - _t / _d);
                    _lr.startColor = _lr.endColor = c;
                }
            }
        }

        /// <summary>
        /// Scales and fades a sphere. In collapse mode the diameter shrinks from 2 × radius along 1
        /// - p², alpha rises over the first quarter and falls over the last fifth. Otherwise it
        /// grows along 1 - (1 - p/0.4)^2.5 to full size by p = 0.4, and alpha fades from p = 0.35
        /// to the end. Example: ThunderStrike's radius-9 sphere at p = 0.2 has diameter 18 × (1 -
        /// 0.5^2.5) ≈ 14.8.
        /// </summary>
        class SphereAnim : MonoBehaviour
        {
            Renderer _r; Material _m; float _rad, _d, _t; Color _c; bool _collapse;
            public void Init(Renderer r, float rad, Color c, float d, bool collapse) { _r = r; _rad = rad; _c = c; _d = d; _collapse = collapse; }
            void Update()
            {
                _t += Time.deltaTime;
                float p = Mathf.Clamp01(_t / _d);
                float s, a;
                if (_collapse) { s = _rad * 2f * (1f - p * p); a = _c.a * Mathf.Clamp01(p * 4f) * (1f - Mathf.Clamp01((p - 0.8f) * 5f)); }
                else { float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(p / 0.4f), 2.5f); s = _rad * 2f * e; a = _c.a * (1f - Mathf.Clamp01((p - 0.35f) / 0.65f)); }
                // A floor of 0.01 keeps the scale from reaching zero.
                transform.localScale = Vector3.one * Mathf.Max(0.01f, s);
                // _m keeps whatever renderer.material returns, so OnDestroy can release that
                // material when the sphere goes.
                if (_r) { _m = _r.material; var cc = _c; cc.a = a; _m.color = cc; }
            }
            void OnDestroy() { if (_m) Destroy(_m); }
        }

        /// <summary>
        /// Spawns a shockwave at a fixed point every 1.1 s while elapsed time stays within _life.
        /// The first one fires on the first frame, because _next starts at 0. Example: StarField
        /// with duration 10 passes life 9, giving rings at about 0, 1.1, … 8.8, nine in all; a
        /// negative life gives none.
        /// </summary>
        class RingPulser : MonoBehaviour
        {
            Vector3 _p; float _r, _life, _t, _next;
            public void Init(Vector3 p, float r, float life) { _p = p; _r = r; _life = life; }
            void Update()
            {
                _t += Time.deltaTime;
                if (_t > _life || _t < _next) return;
                _next = _t + 1.1f;
                Shockwave(_p, _r, new Color(0.85f, 0.95f, 1f, 0.45f), 1.8f, 0.1f);
            }
        }

        // mode: 0 domain portal, 1 reversal red, 2 black flash
        class TrailMover : MonoBehaviour
        {
            /// <summary>
            /// _a and _b are the path endpoints, and _dir keeps pointing forward if they coincide.
            /// _d is the flight time after the delay, and _t counts from spawn.
            /// </summary>
            Vector3 _a, _b, _dir = Vector3.forward; float _d, _delay, _t;
            /// <summary>
            /// Set by Init and Setup from OrbTrail's systems: _s is the soft cloud, _sp the core
            /// sparks, _du the ground dust and _db the debris.
            /// </summary>
            ParticleSystem _s, _sp, _du, _db;
            Transform _g; Light _l;
            int _mode; Color _c; float _scale;
            /// <summary>
            /// Time.time deadlines for the periodic sprite and bolt effects and for the ground
            /// effects. Both start at 0, so the first travelling frame triggers both.
            /// </summary>
            float _nextGround, _nextSprite;
            /// <summary>
            /// Ribbons and the three lists below move in step by index: start phase, angular speed
            /// in radians per second, and orbit radius. AddRibbon appends to all four together.
            /// </summary>
            readonly List<Transform> _ribbons = new List<Transform>();
            readonly List<float> _phase = new List<float>(), _speed = new List<float>(), _rad = new List<float>();

            /// <summary>
            /// d is the total time from spawn to arrival. Example: d 1.5 with delay 0.5 waits 0.5 s
            /// and then travels for 1 s. The 0.05 floor keeps the progress division finite.
            /// </summary>
            public void Init(Vector3 a, Vector3 b, float d, float delay, ParticleSystem s, ParticleSystem sp, ParticleSystem du, Transform g, Light l)
            {
                _a = a; _b = b; _d = Mathf.Max(0.05f, d - delay); _delay = delay;
                _s = s; _sp = sp; _du = du; _g = g; _l = l;
                var seg = b - a; if (seg.sqrMagnitude > 0.01f) _dir = seg.normalized;
            }

            /// <summary>
            /// Emission starts switched off, so the orb shows nothing but its light until the delay
            /// has passed.
            /// </summary>
            public void Setup(int mode, Color c, float scale, ParticleSystem debris)
            {
                _mode = mode; _c = c; _scale = scale; _db = debris;
                SetEmit(false);
            }

            /// <summary>
            /// Adds one ribbon trail that orbits the path. Width tapers from w to 0 along the
            /// trail, and in mode 2 odd-numbered ribbons use a dark violet inner colour.
            /// Neighbouring ribbons spin in opposite directions. Example: mode 2 with 4 ribbons
            /// starts them at 0°, 90°, 180° and 270°, spinning at ±9 rad/s on a radius of 1.8 ×
            /// scale.
            /// </summary>
            public void AddRibbon(int i, int n, int mode)
            {
                var go = new GameObject("ribbon" + i);
                go.transform.SetParent(transform, false);
                var tr = go.AddComponent<TrailRenderer>();
                var m = Mat(); if (m) tr.material = m;
                tr.time = mode == 2 ? 0.95f : 0.75f;
                tr.minVertexDistance = 0.08f;
                tr.numCornerVertices = 2; tr.numCapVertices = 2;
                float w = (mode == 2 ? 0.95f : mode == 0 ? 0.5f : 0.3f) * _scale;
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, w), new Keyframe(1f, 0f));
                var g = new Gradient();
                var inner = mode == 2 && i % 2 == 1 ? new Color(0.12f, 0.02f, 0.2f) : _c;
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(inner, 0.25f), new GradientColorKey(inner * 0.5f, 1f) },
                    new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                // A ribbon leaves no trail until SetEmit turns emitting on.
                tr.emitting = false;
                _ribbons.Add(go.transform);
                _phase.Add((float)i / n * Mathf.PI * 2f);
                _speed.Add((mode == 1 ? 14f : 9f) * (i % 2 == 0 ? 1f : -1f));
                _rad.Add((mode == 2 ? 1.8f : mode == 0 ? 1.45f : 1.1f) * _scale);
            }

            /// <summary>
            /// Switches continuous emission on or off for all four systems and every ribbon.
            /// Playback starts only once, when turning on finds the cloud stopped. Turning off
            /// zeroes the rates but leaves existing particles to finish.
            /// </summary>
            void SetEmit(bool on)
            {
                var em = _s.emission; em.rateOverTime = on ? 60f : 0f;
                em = _sp.emission; em.rateOverTime = on ? 90f : 0f;
                em = _du.emission; em.rateOverTime = on ? 34f : 0f;
                if (_db) { em = _db.emission; em.rateOverTime = on ? (_mode == 0 ? 36f : 55f) : 0f; }
                if (on && !_s.isPlaying) { _s.Play(); _sp.Play(); _du.Play(); if (_db) _db.Play(); }
                foreach (var tr in _ribbons)
                {
                    var t = tr ? tr.GetComponent<TrailRenderer>() : null;
                    if (t) t.emitting = on;
                }
            }

            /// <summary>
            /// Runs in three phases. While waiting (u &lt; 0), the light ramps from 1.2 to 2.6 over
            /// the delay. While travelling (0 ≤ u ≤ 1), it moves the orb, orbits the ribbons and
            /// fires timed effects. After arrival, it stops emission and dims the light by 5 units
            /// per second to zero.
            /// </summary>
            void Update()
            {
                _t += Time.deltaTime;
                float u = (_t - _delay) / _d;
                if (u < 0f)
                {
                    // The 0.1 floor avoids dividing by a zero delay.
                    if (_l) _l.intensity = 1.2f + 1.4f * Mathf.Clamp01(_t / Mathf.Max(0.1f, _delay));
                    return;
                }
                if (u > 1f) { SetEmit(false); if (_l) _l.intensity = Mathf.Max(0f, _l.intensity - Time.deltaTime * 5f); return; }
                SetEmit(true);

                var p = Vector3.Lerp(_a, _b, u);
                transform.position = p;
                // The ground child is placed on the terrain under the orb, 0.25 up, so dust and
                // debris rise from the ground rather than from the orb's height.
                if (_g) _g.position = new Vector3(p.x, Ground(p) + 0.25f, p.z);

                // ribbons orbit around the path axis
                var side = Vector3.Cross(Vector3.up, _dir);
                // For a vertical path, up × dir is zero, so a fixed right axis is used.
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                side.Normalize();
                var side2 = Vector3.Cross(_dir, side);
                for (int i = 0; i < _ribbons.Count; i++)
                {
                    if (!_ribbons[i]) continue;
                    // Each ribbon's angle is its start phase plus its speed times the time since
                    // the delay ended.
                    float ph = _phase[i] + _speed[i] * (_t - _delay);
                    // Mode 1 randomises the orbit radius to 65–135% every frame, so its ribbons
                    // jitter instead of circling smoothly.
                    float wob = _mode == 1 ? Random.Range(0.65f, 1.35f) : 1f;
                    _ribbons[i].position = p + (side * Mathf.Cos(ph) + side2 * Mathf.Sin(ph)) * _rad[i] * wob;
                }

                // mode-specific effects
                if (Time.time >= _nextSprite)
                {
                    // Spacing uses Time.time rather than _t, at 0.12 s in mode 0, 0.07 s in mode 1
                    // and 0.08 s otherwise. Modes 1 and 2 add a pair of bolts alongside each
                    // FlipVfx sprite.
                    if (_mode == 0)
                    {
                        _nextSprite = Time.time + 0.12f;
                        FlipVfx.Spawn("portal", p, 6f * _scale, 0.6f, new FlipOpts { Additive = false, FadeIn = 0.04f, FadeOut = 0.3f, Tint = new Color(0.3f, 0.55f, 1f) });
                    }
                    else if (_mode == 1)
                    {
                        _nextSprite = Time.time + 0.07f;
                        FlipVfx.Spawn("rlight", p + Random.insideUnitSphere * 1.6f * _scale, 4.8f * _scale, 0.45f, new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.25f, Face = FlipFace.CameraYaw, Tint = new Color(1f, 0.85f, 0.85f) });
                        Bolt(p, 5f * _scale, new Color(1f, 0.1f, 0.08f, 1f), 0.16f * _scale);
                        Bolt(p, 6.5f * _scale, new Color(0.08f, 0f, 0.02f, 1f), 0.22f * _scale);
                    }
                    else
                    {
                        _nextSprite = Time.time + 0.08f;
                        FlipVfx.Spawn("blight", p + Random.insideUnitSphere * 1.8f * _scale, 7.5f * _scale, 0.5f, new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.3f, Face = FlipFace.CameraYaw, Roll = Random.Range(0f, 360f), Tint = new Color(0.75f, 0.35f, 1f) });
                        Bolt(p, 7f * _scale, new Color(0.65f, 0.2f, 1f, 1f), 0.2f * _scale);
                        Bolt(p, 8f * _scale, new Color(0.1f, 0f, 0.15f, 1f), 0.28f * _scale);
                    }
                }
                // Ground effects repeat every 0.16 s in mode 1, 0.1 s in mode 2 and 0.22 s
                // otherwise.
                if (Time.time >= _nextGround)
                {
                    if (_mode == 1)
                    {
                        _nextGround = Time.time + 0.16f;
                        // Cracks gets y = 0. Each crack point then takes its height from Ground,
                        // which keeps that 0 when no ZoneSystem instance exists.
                        Cracks(new Vector3(p.x, 0, p.z), 2.4f * _scale, 4);
                        Shockwave(p, 3.2f * _scale, new Color(1f, 0.15f, 0.1f, 0.6f), 0.45f, 0.05f);
                    }
                    else if (_mode == 2)
                    {
                        _nextGround = Time.time + 0.1f;
                        CracksAlong(p - _dir * 3f * _scale, p + _dir * 3f * _scale, 2.4f, 3);
                        Shockwave(p, 7f * _scale, new Color(0.65f, 0.25f, 1f, 0.55f), 0.55f, 0.05f);
                    }
                    else
                    {
                        _nextGround = Time.time + 0.22f;
                        Shockwave(p, 3.8f * _scale, new Color(0.4f, 0.8f, 1f, 0.5f), 0.5f, 0.04f);
                    }
                }
            }
        }

        class WorldWarn : MonoBehaviour
        {
            /// <summary>
            /// _center is where the telegraph is centred on the ground, and _dir is the flattened
            /// direction of the path.
            /// </summary>
            Vector3 _center, _dir;
            float _len, _d, _t, _next;
            ZDOID _owner;
            Light _l;
            LineRenderer _band, _core, _dl, _dr;
            int _n;
            Vector3 _side;

            /// <summary>
            /// Stores the path and creates a child light at zero intensity plus four world-space
            /// lines: a band and a core down the middle, and a dashed line on each side. Each line
            /// has _n + 1 points, with _n = Clamp(ceil(len / 4), 8, 60); len 50 gives 13. Sync runs
            /// at once so the lines are placed before the first frame renders.
            /// </summary>
            public void Init(Vector3 a, Vector3 b, float d, ZDOID owner, Vector3 dir, float len)
            {
                _center = (a + b) * 0.5f; _dir = dir; _len = len; _d = d; _owner = owner;
                _side = Vector3.Cross(Vector3.up, dir).normalized;
                _n = Mathf.Clamp(Mathf.CeilToInt(len / 4f), 8, 60);

                var go = new GameObject("glow"); go.transform.SetParent(transform, false);
                _l = go.AddComponent<Light>(); _l.type = LightType.Point; _l.color = new Color(1f, 0.1f, 0.08f); _l.range = 22f; _l.intensity = 0f;

                Material m = Mat();
                // Mat may be null, in which case Line leaves the renderer's default material.
                _band = Line("band", m, new Color(1f, 0.1f, 0.08f, 0.5f));
                _core = Line("core", m, new Color(1f, 0.9f, 0.85f, 0.6f));
                // Each dashed line gets its own DashMat material around the shared dash texture.
                _dl = Line("dashL", DashMat(), new Color(1f, 0.25f, 0.2f, 0.95f));
                _dr = Line("dashR", DashMat(), new Color(1f, 0.25f, 0.2f, 0.95f));
                // Tile mode repeats the dash texture along the line instead of stretching it once
                // over its length.
                _dl.textureMode = LineTextureMode.Tile; _dr.textureMode = LineTextureMode.Tile;
                Sync();
            }

            LineRenderer Line(string name, Material mat, Color c)
            {
                var go = new GameObject(name); go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.numCapVertices = 2; lr.positionCount = _n + 1;
                if (mat) lr.material = mat;
                lr.startColor = lr.endColor = c;
                return lr;
            }

            // Lines follow the caster if it moves
            void Sync()
            {
                // Looks up the owner in ZNetScene every call. If it is found, the centre follows
                // its horizontal position; if not, the centre stays where it last was.
                var caster = ZNetScene.instance ? ZNetScene.instance.FindInstance(_owner) : null;
                if (caster)
                {
                    var p = caster.transform.position;
                    // Only the centre moves; _dir keeps the original heading, so the whole
                    // telegraph slides with the caster without turning.
                    _center = new Vector3(p.x, 0f, p.z);
                }
                // Moves the root, and with it the child light, to the ground under the centre.
                transform.position = new Vector3(_center.x, Ground(_center), _center.z);

                float u = Mathf.Clamp01(_t / _d);
                // The band narrows toward the execution line and stays there (sustained charge).
                float half = Mathf.Lerp(16f, 0f, u * u);
                // The dashed side lines sit half = Lerp(16, 0, u²) either side of the centre line.
                // Example: halfway through (u = 0.5) they are 12 out, and they meet the centre at
                // the end.
                for (int i = 0; i <= _n; i++)
                {
                    // s runs from -len/2 to +len/2, so the lines are centred on _center; every
                    // point takes its own ground height.
                    float s = ((float)i / _n - 0.5f) * _len;
                    var p = _center + _dir * s;
                    var pl = p + _side * half;
                    var pr = p - _side * half;
                    _band.SetPosition(i, new Vector3(p.x, Ground(p) + 0.2f, p.z));
                    _core.SetPosition(i, new Vector3(p.x, Ground(p) + 0.24f, p.z));
                    _dl.SetPosition(i, new Vector3(pl.x, Ground(pl) + 0.25f, pl.z));
                    _dr.SetPosition(i, new Vector3(pr.x, Ground(pr) + 0.25f, pr.z));
                }
                // pulse swings between 0.6 and 1, and its rate rises from 4 to 18 radians per
                // second as the charge completes.
                float pulse = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(_t * Mathf.Lerp(4f, 18f, u)));
                // The band widens from 1.4 to 7 along u² and the core from 0.3 to 2.2, both scaled
                // by the pulse. The dashed lines widen linearly from 0.5 to 1.1.
                _band.widthMultiplier = Mathf.Lerp(1.4f, 7f, u * u) * pulse;
                _core.widthMultiplier = Mathf.Lerp(0.3f, 2.2f, u * u) * pulse;
                _dl.widthMultiplier = _dr.widthMultiplier = Mathf.Lerp(0.5f, 1.1f, u);
                var bc = new Color(1f, 0.1f, 0.08f, Mathf.Lerp(0.3f, 0.9f, u));
                _band.startColor = _band.endColor = bc;
                // The dashed colour whitens along u², and the band's alpha rises linearly from 0.3
                // to 0.9.
                var dc = Color.Lerp(new Color(1f, 0.3f, 0.25f, 0.9f), Color.white, u * u);
                _dl.startColor = _dl.endColor = dc;
                _dr.startColor = _dr.endColor = dc;
                // Light intensity rises from 0.5 to 5 with a ±25% flicker.
                if (_l) _l.intensity = Mathf.Lerp(0.5f, 5f, u) * (0.75f + 0.25f * Mathf.Sin(_t * 18f));
            }

            /// <summary>
            /// Updates the lines every frame and spawns shockwaves at random points along the path.
            /// Their interval shrinks from 0.5 to 0.14 s, and past 55% progress each also fires a
            /// bolt. u is clamped, so after dur the telegraph holds its final look until the object
            /// is destroyed 1.2 s later.
            /// </summary>
            void Update()
            {
                _t += Time.deltaTime;
                Sync();
                float u = Mathf.Clamp01(_t / _d);
                if (_t >= _next)
                {
                    _next = _t + Mathf.Lerp(0.5f, 0.14f, u);
                    // The random point spans the whole length around the current centre, which may
                    // be following the caster.
                    var p = _center + _dir * ((Random.value - 0.5f) * _len);
                    Shockwave(p, Mathf.Lerp(2.5f, 5f, u), new Color(1f, 0.12f, 0.1f, 0.55f), 0.5f, 0.05f);
                    // corona flickers along the path
                    if (u > 0.55f)
                        Bolt(new Vector3(p.x, Ground(p) + 0.3f, p.z), Random.Range(3f, 7f), new Color(1f, 0.1f, 0.08f, 1f), 0.12f);
                }
            }
        }

        /// <summary>
        /// The sheet's height grows from 0 to 60 with a smoothstep over 0.12 s while its width
        /// stays at the cut length. It stays fully opaque for 0.3 s and then fades linearly to zero
        /// at 1.3 s; green and blue rise from 0.93 to 1 as it fades, turning it pure white.
        /// </summary>
        class SheetAnim : MonoBehaviour
        {
            Material _m; float _len, _t;
            public void Init(Material m, float len) { _m = m; _len = len; }
            /// <summary>
            /// Releases the material and mesh that CutSheet created for this sheet alone.
            /// </summary>
            void OnDestroy() { if (_m) Destroy(_m); var mf = GetComponent<MeshFilter>(); if (mf) Destroy(mf.sharedMesh); }
            void Update()
            {
                _t += Time.deltaTime;
                float inP = Mathf.Clamp01(_t / 0.12f);
                float a = _t < 0.3f ? 1f : Mathf.Clamp01(1f - (_t - 0.3f) / 1.0f);
                transform.localScale = new Vector3(_len, 60f * Mathf.SmoothStep(0f, 1f, inP), 1f);
                if (_m) _m.color = new Color(1f, 0.93f + 0.07f * (1f - a), 0.93f + 0.07f * (1f - a), a * 0.85f);
            }
        }

        /// <summary>
        /// Animates the gap and its rim from one factor w. w smoothsteps from 0 to 1 over 0.25 s,
        /// holds at 1 until 2.2 s, and smoothsteps back to 0 by 4.0 s. Example: at 3.1 s, w = 0.5,
        /// giving widths of 5.5 (gap) and 7.5 (rim).
        /// </summary>
        class GapAnim : MonoBehaviour
        {
            LineRenderer _a, _b; float _t;
            public void Init(LineRenderer a, LineRenderer b) { _a = a; _b = b; }
            void Update()
            {
                _t += Time.deltaTime;
                float w = _t < 0.25f ? Mathf.SmoothStep(0f, 1f, _t / 0.25f) : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_t - 2.2f) / 1.8f));
                if (_a) _a.widthMultiplier = 11f * w;
                if (_b)
                {
                    _b.widthMultiplier = 15f * w;
                    // The rim turns from white to red over 1.4 s. Its alpha is 1.2 × w capped at
                    // 1, so it stays fully opaque until w drops below about 0.83.
                    var c = Color.Lerp(Color.white, new Color(1f, 0.12f, 0.08f), Mathf.Clamp01(_t / 1.4f));
                    c.a = Mathf.Clamp01(w * 1.2f);
                    _b.startColor = _b.endColor = c;
                }
            }
        }

        // Sweeping wave along the cut path
        class CutWave : MonoBehaviour
        {
            /// <summary>
            /// _i is the next ring index and _n the ring count. Init sets _n = Clamp(ceil(length /
            /// 5), 6, 40) and destroys the object after 2 s.
            /// </summary>
            Vector3 _a, _b; float _t; int _i; int _n;
            public void Init(Vector3 a, Vector3 b) { _a = a; _b = b; _n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / 5f), 6, 40); Object.Destroy(gameObject, 2f); }
            void Update()
            {
                _t += Time.deltaTime;
                // Rings are due at a rate of _n per 0.5 s. The while loop spawns every ring that
                // has come due, so a slow frame catches up and the sweep still takes about 0.5 s.
                // Example: length 50 gives 10 rings, one every 0.05 s, with larger red rings at 0,
                // 3, 6 and 9. Points run from a up to 90% of the way to b, since i / n never
                // reaches 1.
                int target = Mathf.Min(_n, Mathf.FloorToInt(_t / 0.5f * _n));
                while (_i < target)
                {
                    var p = Vector3.Lerp(_a, _b, (float)_i / _n);
                    p.y = Ground(p);
                    Shockwave(p, 16f, new Color(1f, 0.95f, 0.9f, 0.9f), 0.8f, 0.08f);
                    if (_i % 3 == 0) Shockwave(p, 26f, new Color(1f, 0.15f, 0.1f, 0.8f), 1.1f, 0.06f);
                    _i++;
                }
            }
        }

        /// <summary>
        /// Thins a line from width 2.5 to 0.1 along 1 - p² while its colour shifts from white to
        /// red and its alpha falls linearly to zero over _d. The fixed 2.4 matches the width
        /// WorldCut gives its core line.
        /// </summary>
        class CoreFade : MonoBehaviour
        {
            LineRenderer _lr; float _d, _t;
            public void Init(LineRenderer lr, float d) { _lr = lr; _d = d; }
            void Update()
            {
                _t += Time.deltaTime;
                float p = Mathf.Clamp01(_t / _d);
                if (_lr) { _lr.widthMultiplier = 2.4f * (1f - p * p) + 0.1f; var c = Color.Lerp(Color.white, new Color(1f, 0.1f, 0.08f), p); c.a = 1f - p; _lr.startColor = _lr.endColor = c; }
            }
        }

        class SukunaDomainRoot : MonoBehaviour
        {
            /// <summary>
            /// _r and _d are the domain radius and duration, and _t is the time since spawn. The
            /// _next fields are deadlines on _t, and _delay is when sky strikes speed up.
            /// </summary>
            float _r, _d, _t, _nextRing, _nextBolt, _nextSky, _delay;
            float _shrineS, _shrineH;
            Vector3 _shrineBase;
            GameObject _shrineObj;
            Light _l;

            /// <summary>
            /// Opens the domain. It spawns cracks, a shockwave and two GlowCracks fields lasting
            /// the whole domain: one around the domain and one around the shrine site. It then
            /// starts dark embers falling from 40 up and red embers rising from the ground, brings
            /// up a shrine instance sunk below ground, and kicks the camera. Update then raises and
            /// lowers the shrine and fires recurring effects.
            /// </summary>
            public void Init(float r, float d, Vector3 shrineCenter)
            {
                _r = r; _d = d;
                var lgo = new GameObject("light"); lgo.transform.SetParent(transform, false);
                lgo.transform.localPosition = Vector3.up * 6f;
                _l = lgo.AddComponent<Light>(); _l.type = LightType.Point; _l.color = new Color(1f, 0.12f, 0.08f); _l.range = r * 2f; _l.intensity = 0f;

                Cracks(transform.position, r * 0.7f, 14);
                Shockwave(transform.position, r * 0.8f, new Color(1f, 0.1f, 0.08f, 0.9f), 1.2f, 0.03f);
                GlowCracks(transform.position, r * 2.4f, 34, d);
                // GlowCracks resamples the ground for every point, so the caller's y for the
                // shrine site does not matter here.
                GlowCracks(shrineCenter, 30f, 16, d);

                var emb = MakePS(transform, 6f, 0.4f, new Color(0.12f, 0.08f, 0.08f, 0.85f), 1800);
                // The falling embers start 40 up at 4–9 units per second with lifetimes around 6
                // s, so they drop roughly 24–54 units before fading.
                emb.transform.localPosition = Vector3.up * 40f;
                var sh = emb.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = r * 2.2f; sh.radiusThickness = 1f; sh.rotation = new Vector3(90, 0, 0);
                var m = emb.main; m.loop = true; m.duration = d;
                m.startSpeed = 0f; m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.9f);
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                // Each ember's start colour is picked at random between the dark and the orange
                // colours.
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.1f, 0.06f, 0.06f, 0.85f), new Color(1f, 0.22f, 0.1f, 0.9f));
                var em = emb.emission; em.rateOverTime = 320f;
                var vel = emb.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
                vel.y = new ParticleSystem.MinMaxCurve(-9f, -4f); vel.x = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f); vel.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
                var c = emb.colorOverLifetime; c.enabled = true;
                var g = new Gradient();
                // Alpha fades in by 15% of lifetime and holds until 80%, so embers neither pop in
                // nor vanish abruptly.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                c.color = g;
                emb.Play();

                // domain reveal delay
                _delay = Mathf.Clamp(d * 0.4f, 3f, 6f);

                // ember glow rising
                var ember2 = MakePS(transform, 3.0f, 0.22f, new Color(1f, 0.2f, 0.12f, 0.9f), 700);
                // Rising embers spawn across a flat disc of 0.8 × radius at Clamp(r × 6, 70, 220)
                // per second.
                var e2sh = ember2.shape; e2sh.shapeType = ParticleSystemShapeType.Circle; e2sh.radius = r * 0.8f; e2sh.radiusThickness = 1f; e2sh.rotation = new Vector3(90, 0, 0);
                var e2m = ember2.main; e2m.loop = true; e2m.duration = d;
                e2m.startSpeed = 0f; e2m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.34f);
                var e2e = ember2.emission; e2e.rateOverTime = Mathf.Clamp(r * 6f, 70f, 220f);
                var e2v = ember2.velocityOverLifetime; e2v.enabled = true; e2v.space = ParticleSystemSimulationSpace.World; e2v.y = new ParticleSystem.MinMaxCurve(0.8f, 2.6f);
                var e2c = ember2.colorOverLifetime; e2c.enabled = true;
                var e2g = new Gradient();
                e2g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.15f, 0.1f), 0.5f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
                e2c.color = e2g;
                ember2.Play();

                // bring the 3D shrine up from below the ground
                try
                {
                    // ShrinePrefab returns null if the model file is missing or failed to load;
                    // the domain then runs without a shrine.
                    var proto = ShrinePrefab();
                    if (proto)
                    {
                        shrineCenter.y = Ground(shrineCenter);
                        // The copy comes out inactive, like the prototype. It is turned to face
                        // the domain's centre horizontally.
                        _shrineObj = Object.Instantiate(proto, shrineCenter, Quaternion.LookRotation(Flat(transform.position - shrineCenter), Vector3.up));
                        _shrineObj.SetActive(true);
                        // Scales the model so its largest bound extent becomes 44 units; a largest
                        // extent of 11 gives a scale of 4.
                        _shrineS = 44f / Mathf.Max(0.01f, _shrineSize);
                        _shrineObj.transform.localScale = Vector3.one * _shrineS;
                        _shrineBase = shrineCenter;
                        // The prototype's base is at its origin, so lowering by 1.05 times the
                        // scaled height puts even the top 5% of that height below ground. Example:
                        // height 8 at scale 4 sinks it by 33.6.
                        _shrineH = _shrineHeight * _shrineS * 1.05f;
                        _shrineObj.transform.position = _shrineBase - Vector3.up * _shrineH;
                        Shockwave(shrineCenter, 26f, new Color(1f, 0.1f, 0.08f, 0.8f), 1.4f, 0.04f);
                        Dust(shrineCenter, 14f);
                    }
                }
                catch (System.Exception e) { Core.Log.Warn("Shrine spawn failed: " + e.Message); }

                CamShake.KickAt(transform.position, 0.6f);
            }

            /// <summary>
            /// Returns a horizontal unit vector. It falls back to forward when the shrine site is
            /// at the domain's centre, which keeps LookRotation away from a zero vector.
            /// </summary>
            static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude < 0.01f ? Vector3.forward : v.normalized; }

            /// <summary>
            /// The shrine instance has no parent, so it is not destroyed with this object; it is
            /// removed here instead.
            /// </summary>
            void OnDestroy() { if (_shrineObj) Object.Destroy(_shrineObj); }

            /// <summary>
            /// The shrine rises over 2.2 s and sinks during the last 3.2 s; its depth is H × (1 -
            /// rise × sink). Example: with d = 10, at 8.4 s it is halfway down (sink = smoothstep
            /// of 0.5). The light follows the same factor up to 3 with a flicker. Recurring effects
            /// run only from 1.4 s until 1.2 s before the end.
            /// </summary>
            void Update()
            {
                _t += Time.deltaTime;
                float left = _d - _t;
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / 2.2f));
                float sink = left < 3.2f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(left / 3.2f)) : 1f;
                if (_shrineObj) _shrineObj.transform.position = _shrineBase - Vector3.up * (_shrineH * (1f - rise * sink));
                if (_l) _l.intensity = Mathf.Lerp(0f, 3f, rise * sink) * (0.85f + 0.15f * Mathf.Sin(_t * 9f));
                if (_t < 1.4f || left < 1.2f) return;
                var p = transform.position;

                // concentric resonance rings
                if (_t >= _nextRing)
                {
                    // A resonance ring every 1.4 s at 0.8 × radius.
                    _nextRing = _t + 1.4f;
                    Shockwave(p, _r * 0.8f, new Color(1f, 0.1f, 0.08f, 0.6f), 1.6f, 0.04f);
                }
                // rolling burst of sky strikes
                if (_t >= _nextSky)
                {
                    // Sky strikes land within 1.6 × radius, every 0.9 s before _delay and every
                    // 0.35 s after. _delay is Clamp(0.4 × d, 3, 6), so d = 10 speeds up at 4 s and
                    // d = 20 at 6 s.
                    _nextSky = _t + (_t < _delay ? 0.9f : 0.35f);
                    var o = Random.insideUnitCircle * _r * 1.6f;
                    SkyBolt(p + new Vector3(o.x, 0, o.y));
                }
                // slashes striking the ground
                if (_t >= _nextBolt)
                {
                    // Every 0.2 s a red slash drops from 10–24 up to a ground point within 0.8 ×
                    // radius and throws sparks; half of them also crack the ground.
                    _nextBolt = _t + 0.2f;
                    var o = Random.insideUnitCircle * _r * 0.8f;
                    var pt = p + new Vector3(o.x, 0, o.y); pt.y = Ground(pt);
                    var top = pt + Vector3.up * Random.Range(10f, 24f);
                    var go = new GameObject("JJK_DomainSlash");
                    var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = 2;
                    lr.SetPosition(0, top); lr.SetPosition(1, pt);
                    var m = Mat(); if (m) lr.material = m;
                    lr.widthMultiplier = 0.2f;
                    lr.startColor = lr.endColor = new Color(1f, 0.15f, 0.1f, 1f);
                    go.AddComponent<BoltFade>().Init(lr, new Color(1f, 0.15f, 0.1f, 1f), 0.22f);
                    Object.Destroy(go, 0.3f);
                    Sparks(pt + Vector3.up * 0.3f, new Color(1f, 0.15f, 0.1f), 10, 6f);
                    if (Random.value < 0.5f) Cracks(pt, 2.2f, 4);
                }
            }
        }

        /// <summary>
        /// Pulses the alpha of every child line around the alpha it had at Init. An envelope rises
        /// over the first 1 s and falls over the last 1.2 s before _d, and a sine pulse swings
        /// between 0.3 and 1. Example: with _d = 10, at 9.4 s the envelope is 0.5.
        /// </summary>
        class PulseLines : MonoBehaviour
        {
            float _d, _t;
            readonly List<LineRenderer> _l = new List<LineRenderer>();
            readonly List<float> _a = new List<float>();
            public void Init(float d)
            {
                _d = d;
                // Lines are gathered once, so only lines that already exist when Init runs are
                // pulsed.
                foreach (var l in GetComponentsInChildren<LineRenderer>())
                {
                    _l.Add(l);
                    _a.Add(l.startColor.a);
                }
            }
            void Update()
            {
                _t += Time.deltaTime;
                // After _d the envelope clamps to zero and the lines stay hidden until GlowCracks
                // destroys the root 0.2 s later.
                float env = Mathf.Clamp01(_t / 1.0f) * Mathf.Clamp01((_d - _t) / 1.2f);
                float pulse = 0.65f + 0.35f * Mathf.Sin(_t * 4.5f);
                for (int i = 0; i < _l.Count; i++)
                    if (_l[i]) { var c = _l[i].startColor; c.a = _a[i] * env * pulse; _l[i].startColor = _l[i].endColor = c; }
            }
        }

        /// <summary>
        /// Narrows a line from width _w along 1 - p² and sets its alpha to 1 - p, keeping its rgb,
        /// over _d seconds. The alpha is set directly rather than scaled from the line's starting
        /// alpha.
        /// </summary>
        class BeamThin : MonoBehaviour
        {
            LineRenderer _lr; float _w, _d, _t;
            public void Init(LineRenderer lr, float w, float d) { _lr = lr; _w = w; _d = d; }
            void Update()
            {
                _t += Time.deltaTime;
                float p = Mathf.Clamp01(_t / _d);
                if (_lr) { _lr.widthMultiplier = _w * (1f - p * p); var c = _lr.startColor; c.a = 1f - p; _lr.startColor = _lr.endColor = c; }
            }
        }

        /// <summary>
        /// Strobes a line's alpha over _d seconds. Each frame it is either full or a quarter,
        /// depending on whether sin(90t) is above -0.4, which is true for about 63% of each 0.07 s
        /// cycle. The whole strobe dims along 1 - p².
        /// </summary>
        class FlickerBolt : MonoBehaviour
        {
            LineRenderer _lr; Color _c; float _d, _t;
            public void Init(LineRenderer lr, Color c, float d) { _lr = lr; _c = c; _d = d; }
            void Update()
            {
                _t += Time.deltaTime;
                float p = Mathf.Clamp01(_t / _d);
                float flick = (Mathf.Sin(_t * 90f) > -0.4f ? 1f : 0.25f) * (1f - p * p);
                if (_lr)
                {
                    var c = _c; c.a *= flick;
                    _lr.startColor = _lr.endColor = c;
                }
            }
        }

        /// <summary>
        /// Lowers the overlay's alpha linearly from _a to zero over _d seconds, keeping the colour.
        /// </summary>
        class ScreenFlashFade : MonoBehaviour
        {
            UnityEngine.UI.Image _i; Color _c; float _a, _d;
            public void Init(UnityEngine.UI.Image i, Color c, float a, float d) { _i = i; _c = c; _a = a; _d = d; }

            float _t;
            void Update()
            {
                _t += Time.deltaTime;
                if (_i) _i.color = new Color(_c.r, _c.g, _c.b, _a * Mathf.Clamp01(1f - _t / _d));
            }
        }

        /// <summary>
        /// Fades a pool material in over 0.4 s, holds its alpha at 0.85 until half of _d, then
        /// fades linearly to zero at _d. Example: with _d = 7, at 5.25 s the alpha is 0.85 × 0.5 =
        /// 0.425. OnDestroy releases the material.
        /// </summary>
        class PoolFade : MonoBehaviour
        {
            Material _m; float _d, _t;
            public void Init(Material m, float d) { _m = m; _d = d; }
            void OnDestroy() { if (_m) Destroy(_m); }
            void Update()
            {
                _t += Time.deltaTime;
                if (_m) { var c = _m.color; c.a = 0.85f * Mathf.Clamp01(1f - Mathf.Max(0f, _t - _d * 0.5f) / (_d * 0.5f)) * Mathf.Clamp01(_t / 0.4f); _m.color = c; }
            }
        }

        /// <summary>
        /// Dims a light from _i0 along 1 - p² over _d seconds, with _d floored at 0.05. Example:
        /// CutEruption's light at 9 over 1.2 s reads 6.75 at 0.6 s.
        /// </summary>
        class LightEase : MonoBehaviour
        {
            Light _l; float _i0, _d, _t;
            public void Init(Light l, float i, float d) { _l = l; _i0 = i; _d = Mathf.Max(0.05f, d); }
            void Update()
            {
                _t += Time.deltaTime;
                if (_l) { float p = Mathf.Clamp01(_t / _d); _l.intensity = _i0 * (1f - p * p); }
            }
        }

        /// <summary>
        /// Expands the ring along 1 - (1 - p)^2.2, which moves fast at first and slows near full
        /// radius. Alpha falls linearly and width shrinks to 40% by the end. Example: radius 7,
        /// widthK 0.07 and duration 0.7 give, at 0.35 s, radius ≈ 5.48, width 0.49 × 0.7 ≈ 0.34 and
        /// half alpha.
        /// </summary>
        class RingGrow : MonoBehaviour
        {
            LineRenderer _lr; float _r, _d, _t, _wk;
            Color _c;
            public void Init(LineRenderer lr, float r, float d, Color c, float wk)
            {
                // Durations below 0.1 s are raised to 0.1. Tick runs immediately so the ring
                // starts from radius zero.
                _lr = lr; _r = r; _d = Mathf.Max(0.1f, d); _c = c; _wk = wk;
                Tick();
            }
            void Update() { _t += Time.deltaTime; Tick(); }

            void Tick()
            {
                // Does nothing once the line has been destroyed.
                if (!_lr) return;
                float p = Mathf.Clamp01(_t / _d);
                float ease = 1f - Mathf.Pow(1f - p, 2.2f);
                float rr = _r * ease;
                int n = _lr.positionCount;
                for (int i = 0; i < n; i++)
                {
                    // Points are spaced by i / n rather than i / (n - 1), so the last point stops
                    // one step short and the line's loop setting closes the circle.
                    float a = (float)i / n * Mathf.PI * 2f;
                    _lr.SetPosition(i, new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr));
                }
                var col = new Color(_c.r, _c.g, _c.b, _c.a * (1f - p));
                _lr.startColor = _lr.endColor = col;
                // The width floor scales with widthK (0.12 at the default 0.06). Large rings use
                // radius × widthK instead.
                _lr.widthMultiplier = Mathf.Max(0.12f * (_wk / 0.06f), _r * _wk) * (1f - p * 0.6f);
            }
        }

        /// <summary>
        /// Gives every child line alpha 0.95 for the first 0.25 s, then fades it linearly to zero
        /// at _d. Example: with _d = 3, at 1.625 s the alpha is 0.475. Alpha is set absolutely, so
        /// each line's own starting alpha is replaced; lines are gathered only at Init.
        /// </summary>
        class FadeLines : MonoBehaviour
        {
            float _d, _t;
            readonly List<LineRenderer> _l = new List<LineRenderer>();
            public void Init(float d) { _d = d; foreach (var l in GetComponentsInChildren<LineRenderer>()) _l.Add(l); }
            void Update()
            {
                _t += Time.deltaTime;
                float a = _t < 0.25f ? 1f : Mathf.Clamp01(1f - (_t - 0.25f) / (_d - 0.25f));
                foreach (var l in _l)
                {
                    if (!l) continue;
                    var c = l.startColor; c.a = a * 0.95f;
                    l.startColor = l.endColor = c;
                }
            }
        }
    }
}
