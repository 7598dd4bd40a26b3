/*
 * Attaches a looping particle aura to its object. On Start it builds a child named JJK_Aura that
 * holds two stretched flame particle systems, a blue one and a dark one, which rise through a box
 * around the body. All their materials share one soft round texture that is built once. With a
 * positive Lifetime the component removes itself after that many seconds, and OnDestroy then tears
 * down the child and its materials.
 */
using HarmonyLib;
using JujutsuValheim.Fingers;
using JujutsuValheim.Core;
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Npc
{
    /// <summary>Blue cursed energy flames around Gojo.</summary>
    public class GojoAura : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the component destroys itself; zero or less keeps the aura for as long as
        /// the object exists.
        /// </summary>
        public float Lifetime;
        private static Texture2D _soft;

        /// <summary>
        /// Builds a 32×32 white texture once and caches it. Alpha is clamp01(1.4 − 1.4d) of the
        /// normalized distance d from the centre: d = 0.5 gives 0.7, everything up to d ≈ 0.29 is
        /// opaque, and d ≥ 1 is transparent.
        /// </summary>
        private static Texture2D Soft()
        {
            if (_soft) return _soft;
            _soft = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                    _soft.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1.4f - d * 1.4f)));
                }
            _soft.Apply();
            return _soft;
        }

        /// <summary>
        /// The child and every material made in Flame are destroyed here, because removing only the
        /// component would leave them behind. The shared texture is kept for reuse.
        /// </summary>
        private void OnDestroy()
        {
            var t = transform.Find("JJK_Aura");
            if (t) { foreach (var r in t.GetComponentsInChildren<ParticleSystemRenderer>(true)) Object.Destroy(r.sharedMaterial); Object.Destroy(t.gameObject); }
        }

        private void Start()
        {
            if (Lifetime > 0f) Object.Destroy(this, Lifetime);
            try { Build(); }
            catch (Exception e) { Log.Warn("GojoAura failed: " + e.Message); }
        }

        private void Build()
        {
            // Skips building when a JJK_Aura child already exists, so a second aura component
            // doesn't stack another set of flames.
            if (transform.Find("JJK_Aura")) return;
            var go = new GameObject("JJK_Aura");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            Flame(go.transform, "Blue", 110f, new Color(0.08f, 0.22f, 1f, 0.9f), new Color(0.02f, 0.05f, 0.45f, 0.8f), 0.5f);
            Flame(go.transform, "Black", 70f, new Color(0.02f, 0.02f, 0.05f, 0.9f), new Color(0f, 0f, 0.12f, 0.85f), 0.7f);
        }

        private static void Flame(Transform parent, string name, float rate, Color c1, Color c2, float life)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops the new system so its modules are set up while it isn't playing; Play at the
            // end starts it with the final settings.
            ps.Stop();
            var r = go.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("Sprites/Default"));
            mat.mainTexture = Soft();
            r.material = mat;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = 3f;
            r.velocityScale = 0.12f;
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life * 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            // At 110 per second and at most 0.65 s of life, the blue flame holds about 72
            // particles, well under this cap.
            main.maxParticles = 220;
            var em = ps.emission;
            em.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Turning the box −90° about X points its Z axis up, so the 0.95 extent becomes
            // vertical and particles are emitted upward.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.scale = new Vector3(0.5f, 0.3f, 0.95f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.08f;
            noise.frequency = 1.4f;
            noise.scrollSpeed = 1.2f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.35f, 0.35f, 0.5f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.05f)));
            ps.Play();
        }
    }
}
