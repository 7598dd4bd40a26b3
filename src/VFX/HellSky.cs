/*
 * Shows a red hell sky to the local player for a limited time. Begin creates one shared instance
 * or extends it, and Build sets up a camera-centred textured dome and a red directional light,
 * then pins the environment clock to time 0. LateUpdate fades the dome and light in and out over
 * the duration and re-pins the clock every frame. End or OnDestroy releases the clock override
 * through a static user count unless a domain is active. The sky texture is generated procedurally
 * once and cached.
 */
using Jotunn.Managers;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    public class HellSky : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; further Begin calls extend it instead of creating another.
        /// </summary>
        private static HellSky _inst;
        /// <summary>
        /// Count shared across instances that decides when the time-of-day override may be
        /// released.
        /// </summary>
        private static int _users;
        private GameObject _dome;
        private Material _mat;
        private Light _sun;
        /// <summary>
        /// Elapsed time, total duration and fade length in seconds; the fade is used at both ends.
        /// </summary>
        private float _t, _dur, _fade = 1.6f;
        private bool _ended;

        // center = where the effect happens; visuals shown only to a local player within `range`.
        // Longer fade-in (1.6s) so the sky doesn't snap in.
        public static void Begin(Vector3 center, float range, float dur)
        {
            // Nothing to draw on a headless server.
            if (GUIManager.IsHeadless()) return;
            var p = Player.m_localPlayer;
            if (!p || Vector3.Distance(p.transform.position, center) > range) return;
            if (_inst)
            {
                // Extends rather than restarts. With _t = 3 and _dur = 10, Begin(…, 12) sets _dur
                // to 15, while a shorter request leaves _dur unchanged.
                _inst._dur = Mathf.Max(_inst._dur, _inst._t + dur);
                return;
            }
            var go = new GameObject("JJK_HellSky");
            // Kept across scene loads; End destroys it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<HellSky>();
            _inst._dur = dur;
            _inst.Build();
        }

        // Red sky texture: dark above, glowing band at the horizon, with an eye in the upper sky.
        private static Texture2D _tex;
        private static Texture2D Tex()
        {
            // Built once and shared, because generating 512x256 pixels is costly.
            if (_tex) return _tex;
            var t = new Texture2D(512, 256, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            _tex = t;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 512; x++)
                {
                    // v runs from -1 at the bottom row to +1 at the top, and u is the angle around
                    // the dome.
                    float v = (y / 255f - 0.5f) * 2f, u = x / 512f * Mathf.PI * 2f;
                    // Noise is sampled on a circle (cos u, sin u), so the left and right edges
                    // match and the repeating texture has no seam.
                    float n = Mathf.PerlinNoise(Mathf.Cos(u) * 2.2f + 20f, Mathf.Sin(u) * 2.2f + 20f + v * 3.2f) * 0.6f
                            + Mathf.PerlinNoise(Mathf.Cos(u) * 5f + 40f, Mathf.Sin(u) * 5f + 40f + v * 7f) * 0.4f;
                    // Horizon glow is strongest at v = 0.08 and reaches zero 0.55 away. Squaring
                    // it makes the band fall off sharply.
                    float horizon = Mathf.Clamp01(1f - Mathf.Abs(v - 0.08f) / 0.55f); horizon *= horizon;
                    float sky = Mathf.Clamp01(v);
                    var c = Color.Lerp(new Color(0.45f, 0.02f, 0.02f), new Color(0.06f, 0f, 0.02f), sky);
                    c = Color.Lerp(c, new Color(1f, 0.32f, 0.06f), horizon * (0.35f + 0.65f * n));
                    // Where the noise is above 0.52 it adds near-black cloud patches, weaker
                    // inside the glow band.
                    c = Color.Lerp(c, new Color(0.02f, 0f, 0.01f), Mathf.Clamp01((n - 0.52f) * 2.4f) * (1f - horizon * 0.6f));
                    // eye in the upper sky
                    float lu = Mathf.Repeat(u - 1.2f + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    float lv = (v - 0.32f) * Mathf.PI * 0.5f;
                    // The cosine factor shrinks horizontal distance toward the top and bottom,
                    // where the sphere mapping stretches the texture.
                    float dist = Mathf.Sqrt(lu * lu * Mathf.Cos(v * Mathf.PI * 0.5f) * Mathf.Cos(v * Mathf.PI * 0.5f) + lv * lv);
                    // Iris is solid inside a distance of 0.175 and fades out by 0.19, giving a
                    // sharp rim.
                    float iris = Mathf.Clamp01((0.19f - dist) / 0.015f);
                    float eyePool = Mathf.Clamp01(1f - dist / 0.6f); eyePool *= eyePool;
                    var gold = Color.Lerp(new Color(1f, 0.55f, 0.2f), new Color(0.75f, 0.08f, 0.04f), Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.8f);   // gold with patches of ember red
                    c = Color.Lerp(c, new Color(0.9f, 0.1f, 0.04f), eyePool * 0.55f);  // red sclera
                    c = Color.Lerp(c, gold, iris);                  // golden iris breaks the red
                    t.SetPixel(x, y, new Color(c.r, c.g, c.b, 1f));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Counts as one user of the time-of-day override and pins the clock to 0.
        /// </summary>
        private void Build()
        {
            _users++;
            if (EnvMan.instance)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0f;
            }
            // A sphere scaled to 640 around the camera acts as the sky; its collider is removed so
            // it blocks nothing.
            _dome = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _dome.name = "HellDome";
            _dome.transform.SetParent(transform, false);
            Object.Destroy(_dome.GetComponent<Collider>());
            _dome.transform.localScale = Vector3.one * 640f;
            var sh = Shader.Find("Sprites/Default");
            // Starts fully transparent; LateUpdate raises the alpha.
            _mat = new Material(sh) { mainTexture = Tex(), color = new Color(1, 1, 1, 0) };
            // Queue 2501 is in the transparent range, so the dome draws after opaque geometry.
            _mat.renderQueue = 2501;
            var rd = _dome.GetComponent<Renderer>();
            rd.material = _mat;
            rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rd.receiveShadows = false;
            var sg = new GameObject("RedSun");
            sg.transform.SetParent(transform, false);
            // Light starts at intensity 0 and fades in together with the dome.
            sg.transform.rotation = Quaternion.Euler(55f, 30f, 0f);
            _sun = sg.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.color = new Color(1f, 0.2f, 0.1f);
            _sun.intensity = 0f;
            _sun.shadows = LightShadows.None;
        }

        void LateUpdate()
        {
            _t += Time.deltaTime;
            float a = _dur - _t;
            // Product of the fade-in and fade-out ramps. With _dur = 10: t = 0.8 gives 0.5, t = 5
            // gives 1, and t = 9.2 gives 0.5.
            float f = Mathf.Clamp01(_t / _fade) * Mathf.Clamp01(a / _fade);
            var cam = Camera.main;
            if (cam && _dome)
            {
                // Follows the camera so the view always stays inside the dome.
                _dome.transform.position = cam.transform.position;
                // slow spin of the sky dome
                _dome.transform.rotation = Quaternion.Euler(0f, _t * 1.5f, 0f);
            }
            if (_mat) _mat.color = new Color(1, 1, 1, f);
            if (_sun) _sun.intensity = 0.7f * f;
            if (EnvMan.instance && !_ended)
            {
                // Re-applied every frame to keep the clock pinned for the whole effect.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0f;
            }
            if (a <= 0f) End();
        }

        /// <summary>
        /// Runs once; _ended also makes OnDestroy skip a second decrement.
        /// </summary>
        private void End()
        {
            if (_ended) return;
            _ended = true;
            _users--;
            // Clock control goes back only when no users remain and no domain is active.
            if (_users <= 0 && EnvMan.instance && !DomainRoot.Active) EnvMan.instance.m_debugTimeOfDay = false;
            _inst = null;
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Covers destruction that doesn't go through End, undoing the same user count; the
        /// material made in Build is destroyed either way.
        /// </summary>
        void OnDestroy()
        {
            if (_mat) Object.Destroy(_mat);
            if (_ended) return;
            _ended = true;
            _users--;
            if (_users <= 0 && EnvMan.instance && !DomainRoot.Active) EnvMan.instance.m_debugTimeOfDay = false;
            if (_inst == this) _inst = null;
        }
    }
}
