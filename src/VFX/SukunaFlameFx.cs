/*
 * Builds black-flame particle effects at runtime from a 4x4 flipbook PNG on disk, with no asset
 * bundle. The Available property finds the image, loads it into a texture, picks the first
 * supported shader from a fixed list and creates one shared material; this runs once and its
 * result is reused. Orb and Burst build their particle systems through Make, which assigns that
 * shared material, so callers check Available or Mat first and use other effects when it is false.
 * Orb's root is moved by Flyer and Burst's light is dimmed by LightFade, and both roots destroy
 * themselves after a fixed delay.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.VFX;

/// <summary>
/// Sukuna's black flame effects made from a 4x4 flipbook (vfx/flipbooks/fire_4x4_256.png).
/// No additional asset bundles required: the texture is read from a file on disk via LoadImage, the material
/// is created in code with a shader that exists in Valheim
/// (legacy particle shaders usually strip → we select from candidates).
/// If texture/material is unavailable → caller falls back to vanilla fire prefabs.
/// </summary>
public static class SukunaFlameFx
{
    /// <summary>
    /// Loaded flipbook texture, kept for the shared material.
    /// </summary>
    static Texture2D _tex;
    /// <summary>
    /// Set by the first read of Available, so loading is attempted at most once, even when it
    /// fails.
    /// </summary>
    static bool _tried;
    /// <summary>
    /// Shared material given to every particle renderer made by Make; stays null until loading
    /// succeeds.
    /// </summary>
    static Material _mat;

    /// <summary>
    /// Reading Mat triggers the one-time load; null means no flipbook or no supported shader was
    /// found.
    /// </summary>
    public static Material Mat => Available ? _mat : null;

    /// <summary>
    /// Returns the first existing file among the candidates, or null when none exists.
    /// </summary>
    static string Find()
    {
        // Order: environment variable, plugin folder, local assets folder.
        string env = Environment.GetEnvironmentVariable("JJK_FIRE_FLIPBOOK");
        // With no directory the empty string is used, so Path.Combine yields a bare file name
        // resolved against the working directory.
        string dllDir = Path.GetDirectoryName(typeof(SukunaFlameFx).Assembly.Location) ?? "";
        string[] cands =
        {
            env,
            Path.Combine(dllDir, "fire_4x4_256.png"),
            LocalAssets.Path(Path.Combine("vfx", "flipbooks", "fire_4x4_256.png")),
        };
        // An unset environment variable gives null and is skipped; the first path that exists on
        // disk wins.
        foreach (var p in cands) if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
        return null;
    }

    public static bool Available
    {
        get
        {
            // Later calls only report whether a material was created; a failed attempt is not
            // repeated.
            if (_tried) return _mat != null;
            // Set before the attempt so that a missing file, missing shader or exception still
            // counts as tried.
            _tried = true;
            try
            {
                string path = Find();
                if (path == null) { Log.Info("Flame VFX: flipbook not found, using fallback"); return false; }

                // The 2x2 size is a placeholder; LoadImage replaces it with the image's own
                // dimensions.
                _tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                _tex.wrapMode = TextureWrapMode.Clamp;
                _tex.filterMode = FilterMode.Bilinear;
                // LoadImage is called through reflection with the (Texture2D, byte[], bool)
                // overload; passing false keeps the texture readable.
                MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                loadImage.Invoke(null, new object[] { _tex, File.ReadAllBytes(path), false });

                Shader sh = null;
                string[] candidates = { "Sprites/Default", "Particles/Standard Unlit",
                                        "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive" };
                // Names are tried in priority order, so "Sprites/Default" wins whenever it is
                // supported; for each name loaded shaders are searched before Shader.Find.
                foreach (var n in candidates)
                {
                    foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                        if (s != null && s.name == n && s.isSupported) { sh = s; break; }
                    if (sh == null) { var s = Shader.Find(n); if (s != null && s.isSupported) sh = s; }
                    if (sh != null) break;
                }
                // No supported shader: _mat stays null and Available keeps returning false.
                if (sh == null) return false;

                _mat = new Material(sh) { mainTexture = _tex };
                Log.Info("Flame VFX loaded: " + path + " shader=" + sh.name);
            }
            catch (Exception e)
            {
                // An unreadable file or failed image load ends here; the cleared material makes
                // Available report false.
                Log.Warn("Flame VFX load failed: " + e.Message);
                _mat = null;
            }
            return _mat != null;
        }
    }

    // Common particle setup used by both function types.
    static ParticleSystem Make(Transform parent, string name, float life, float size, int max, float rate)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped first because some main-module settings, such as duration, cannot be changed
        // while the system is playing.
        ps.Stop();
        var m = ps.main;
        // Non-looping with a 3 s duration, so rate-based emission ends by itself after 3 seconds.
        m.loop = false;
        m.duration = 3f;
        // Lifetime and size vary by plus or minus 20%; life 0.5 gives 0.4 to 0.6 s per particle.
        m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life * 1.2f);
        m.startSpeed = 0f;
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.2f);
        m.startRotation = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
        m.maxParticles = max;
        // World space leaves emitted particles where they spawned while the parent moves, which is
        // what forms Orb's trail.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.playOnAwake = false;

        var em = ps.emission;
        em.rateOverTime = rate;

        var sh = ps.shape;
        // Particles start inside a sphere 12% of the size; size 1 gives radius 0.12.
        sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = size * 0.12f;

        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.mode = ParticleSystemAnimationMode.Grid;
        tsa.numTilesX = 4; tsa.numTilesY = 4;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        tsa.cycleCount = 1;                               // used once during the particle lifetime => fire dissolve
        // A linear 0 to 1 frame curve with one cycle plays the 16 tiles once over each particle's
        // lifetime.
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 1f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        // Color goes from white to orange; alpha fades in over the first 12%, holds until 60%,
        // then falls to zero at death.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.45f, 0.15f), 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var r = go.GetComponent<ParticleSystemRenderer>();
        // Uses the shared material directly, which is null unless Available has succeeded.
        r.material = _mat;
        r.pivot = new Vector3(0f, 0.3f, 0f);
        return ps;
    }

    /// <summary>Flying black flame projectile: a "head" that burns while moving + a trail that rises and fades.</summary>
    public static void Orb(Vector3 from, Vector3 to, float size, float duration)
    {
        var root = new GameObject("JJK_FireOrb") { transform = { position = from } };
        // Head: 30 per second at about 0.5 s each keeps roughly 15 particles alive, under the cap
        // of 60.
        var head = Make(root.transform, "head", 0.5f, size * 1.3f, 60, 30f);
        head.Play();

        var trail = Make(root.transform, "trail", 0.7f, size * 0.9f, 60, 20f);
        var vel = trail.velocityOverLifetime;                 // particles left behind rise like smoke
        vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
        // Only the trail gets an upward drift of 1.2 units per second.
        vel.y = new ParticleSystem.MinMaxCurve(1.2f);
        trail.Play();

        var light = root.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(1f, 0.5f, 0.15f);
        light.range = 8f; light.intensity = 1.4f;

        // Flyer moves the root from start to target; the root is removed 1.5 s after arrival so
        // particles already emitted, living at most 0.84 s, can finish.
        var f = root.AddComponent<Flyer>();
        f.Init(from, to, duration);
        UnityEngine.Object.Destroy(root, duration + 1.5f);
    }

    /// <summary>Impact burst: circular flame ring (three quick bursts) + intense light fading away.</summary>
    public static void Burst(Vector3 pos, float radius, float duration)
    {
        var go = new GameObject("JJK_FireBurst");
        go.transform.position = pos;
        // Lifetime is at least 1.3 s; duration 0.5 gives max(1.3, 0.8) = 1.3, duration 1 gives
        // 1.6. Rate 0 leaves the bursts below as the only emission.
        var ps = Make(go.transform, "burst", Mathf.Max(1.3f, duration * 1.6f), radius * 0.65f, 60, 0f);
        var sh = ps.shape;
        // A circle rotated 90 degrees on X lies flat, giving a horizontal ring.
        sh.radius = radius * 0.55f; sh.shapeType = ParticleSystemShapeType.Circle;   // horizontal flame ring
        sh.rotation = new Vector3(90f, 0f, 0f);
        var vl = ps.velocityOverLifetime;                               // rises while burning
        vl.enabled = true; vl.space = ParticleSystemSimulationSpace.World;
        // Rise speed scales with radius; radius 4 gives 2 to 4.4 units per second.
        vl.y = new ParticleSystem.MinMaxCurve(radius * 0.5f, radius * 1.1f);
        var em = ps.emission;
        // 9 + 7 + 5 = 21 particles within the first 0.25 s, well under the cap of 60.
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, 9), new ParticleSystem.Burst(0.12f, 7), new ParticleSystem.Burst(0.25f, 5) });
        var so = ps.sizeOverLifetime;
        so.enabled = true;
        // Each particle grows from 70% to 130% of its start size along an ease-in-out curve.
        so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.3f));

        ps.Play();

        var light = go.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(1f, 0.5f, 0.15f);
        light.range = radius * 2.5f; light.intensity = 1.8f;
        go.AddComponent<LightFade>().Init(light, 1.8f);

        UnityEngine.Object.Destroy(go, 4f);
    }

    // projectile flight: linear interpolation from A to B over D seconds, then emission stops and the light fades
    class Flyer : MonoBehaviour
    {
        Vector3 _a, _b; float _d, _t;
        /// <summary>
        /// The 0.05 s floor keeps _t / _d from dividing by zero.
        /// </summary>
        public void Init(Vector3 a, Vector3 b, float d) { _a = a; _b = b; _d = Mathf.Max(0.05f, d); }
        void Update()
        {
            _t += Time.deltaTime;
            // Clamp01 holds the position at the target once time runs past the duration.
            transform.position = Vector3.Lerp(_a, _b, Mathf.Clamp01(_t / _d));
            if (_t >= _d)
            {
                // StopEmitting lets particles already in flight live out their lifetime instead of
                // vanishing.
                foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                var l = GetComponent<Light>();
                // Intensity falls by 6 per second, so Orb's 1.4 reaches zero in about 0.23 s.
                if (l) l.intensity = Mathf.Max(0f, l.intensity - Time.deltaTime * 6f);
            }
        }
    }

    // burst light: fades out over its lifetime
    class LightFade : MonoBehaviour
    {
        Light _l; float _life, _t, _i0;
        public void Init(Light l, float life) { _l = l; _life = life; _i0 = l.intensity; }
        void Update()
        {
            _t += Time.deltaTime;
            // Quadratic fade: at half of its life the light keeps 75% (1.8 becomes 1.35 at 0.9 s),
            // reaches zero at the end of its life and stays there.
            if (_l) { float k = Mathf.Clamp01(_t / _life); _l.intensity = _i0 * (1f - k * k); }
        }
    }
}
