/*
 * Shows a domain-expansion effect and tears it down again when its timer runs out. DomainVfx.Start
 * creates a root object whose DomainRoot builds a starfield, a dark shell sphere, falling
 * particles and a screen-space overlay, but only for the caster or for a local player near the
 * center. DomainRoot.Update drives every piece from the time elapsed and the time remaining, and
 * it writes DomainCamera.Offset. A Harmony postfix on GameCamera.UpdateCamera adds that offset to
 * the field of view of both cameras. Restore clears the offset, the static Active flag, the forced
 * time of day and the overlay, and it runs once, either when the timer expires or when the object
 * is destroyed.
 */
using HarmonyLib;
using JujutsuValheim.Core;
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.VFX
{
    /// <summary>
    /// Fades an attached AudioSource linearly from its starting volume to silence over Duration
    /// seconds, then destroys its own GameObject. With Duration 0.25 and a start volume of 0.8, the
    /// volume is 0.4 after 0.125 s.
    /// </summary>
    public class FadeOutDestroy : MonoBehaviour
    {
        public float Duration = 0.25f;
        private float _t0;
        private AudioSource _s;
        private float _v0;
        void Start()
        {
            _t0 = Time.time;
            _s = GetComponent<AudioSource>();
            // Without an AudioSource the component only acts as a timed destroy.
            if (_s) _v0 = _s.volume;
        }
        void Update()
        {
            float k = (Time.time - _t0) / Duration;
            if (_s) _s.volume = _v0 * Mathf.Clamp01(1f - k);
            if (k >= 1f) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runs after every camera update, so the offset is reapplied on top of whatever field of view
    /// the game set in that frame rather than accumulating across frames.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class DomainCameraPatch
    {
        /// <summary>
        /// Reads private camera fields of GameCamera by name through Harmony field references.
        /// </summary>
        static readonly AccessTools.FieldRef<GameCamera, Camera> Cam = AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
        static readonly AccessTools.FieldRef<GameCamera, Camera> Sky = AccessTools.FieldRefAccess<GameCamera, Camera>("m_skyCamera");
        static void Postfix(GameCamera __instance)
        {
            // Offsets within ±0.01 are treated as zero, so the cameras are untouched while no
            // domain is pulling the view.
            if (Mathf.Abs(DomainCamera.Offset) < 0.01f) return;
            var c = Cam.Invoke(__instance);
            // The result is clamped to 20–120; for example, 65 plus a peak pull of 28 gives 93.
            if (c) c.fieldOfView = Mathf.Clamp(c.fieldOfView + DomainCamera.Offset, 20f, 120f);
            var s = Sky.Invoke(__instance);
            if (s) s.fieldOfView = Mathf.Clamp(s.fieldOfView + DomainCamera.Offset, 20f, 120f);
        }
    }

    public static class DomainVfx
    {
        /// <summary>Spawns the domain effect at the given position; it is shown to the caster
        /// and to local players inside the domain.</summary>
        public static void Start(Vector3 pos, float radius, float duration, ZDOID owner)
        {
            var go = new GameObject("JJK_DomainVfx");
            go.transform.position = pos;
            go.AddComponent<DomainRoot>().Init(radius, duration, owner);
            Object.Destroy(go, duration + 3f);
        }
    }

    internal class DomainRoot : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every DomainRoot; Init sets it only when the effect is shown
        /// locally, and Restore clears it.
        /// </summary>
        public static bool Active;
        float _radius, _dur, _t0;
        bool _local, _inside, _restored;
        GameObject _sky, _shell, _canvas;
        Image _flash, _tint, _barTop, _barBot, _cdFill;
        Text _title, _count;
        Material _shellMat;
        static Font _font; // made once, shared by every domain's UI
        Camera _cam;
        static readonly Color Void = new Color(0.02f, 0.01f, 0.08f);

        public void Init(float radius, float dur, ZDOID owner)
        {
            _radius = radius; _dur = dur; _t0 = Time.time;
            var ownerGo = ZNetScene.instance ? ZNetScene.instance.FindInstance(owner) : null;
            // True only when the owner's object is the local player's character.
            _local = ownerGo && ownerGo.GetComponent<Player>() == Player.m_localPlayer;
            try
            {
                // Gives the owner an aura lasting the domain's duration unless it already has one;
                // any exception here is swallowed so the rest of the effect still builds.
                if (ownerGo && !ownerGo.GetComponent<JujutsuValheim.Npc.GojoAura>())
                    ownerGo.gameObject.AddComponent<JujutsuValheim.Npc.GojoAura>().Lifetime = dur;
            }
            catch { }
            // The reach check uses 1.5 times the radius, so with a radius of 20 a local player
            // within 30 units counts as inside.
            _inside = Player.m_localPlayer != null &&
                      Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) <= radius * 1.5f;
            if (!_inside && !_local) return; // 領域展開除外：已進入領域的玩家波及這組演出（壓暗/FOV/星空音樂）
            // Reached only by the caster or a player inside, which is the same condition Update
            // and Restore test before doing anything.
            Active = true;

            if (EnvMan.instance) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0f; }
            JujutsuValheim.Audio.CombatMusic.DuckForDomain(dur);
            AudioBank.PlayGlobal("domain_open", 1f);
            BuildSky();
            BuildShell();
            BuildRain();
            BuildUi();
        }

        void BuildSky()
        {
            _sky = new GameObject("StarRiver");
            // Parented to the root so it is destroyed with it; Update also moves it to the camera
            // every frame so it surrounds the viewer.
            _sky.transform.SetParent(transform, false);
            var stars = JJKVfx.MakePS(_sky.transform, "Stars", false, _dur + 2f, 2.2f, Color.white, 1500, 0f, false);
            // A radiusThickness of 0 emits only from the sphere's surface, placing the stars on a
            // shell 240 units out.
            var sh = stars.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 240f; sh.radiusThickness = 0f;
            var m = stars.main; m.startSize = new ParticleSystem.MinMaxCurve(0.8f, 2.8f);
            m.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.6f, 0.85f, 1f));
            // Continuous emission is off; all 1300 stars come from a single burst at time zero.
            var er = stars.emission; er.rateOverTime = 0f; er.SetBursts(new[] { new ParticleSystem.Burst(0f, 1300) });

            var galaxy = JJKVfx.MakePS(_sky.transform, "Galaxy", false, _dur + 2f, 3f, new Color(0.55f, 0.45f, 1f), 2500, 0f, false);
            // Tilts the donut so the band crosses the sky at an angle; Update then spins the whole
            // sky slowly about the vertical.
            galaxy.transform.localRotation = Quaternion.Euler(35f, 20f, 25f);
            var sh2 = galaxy.shape; sh2.enabled = true; sh2.shapeType = ParticleSystemShapeType.Donut;
            sh2.radius = 235f; sh2.donutRadius = 38f; sh2.radiusThickness = 1f;
            var m2 = galaxy.main;
            m2.startSize = new ParticleSystem.MinMaxCurve(1.2f, 4f);
            m2.startColor = new ParticleSystem.MinMaxGradient(new Color(0.35f, 0.8f, 1f), new Color(0.8f, 0.35f, 1f));
            var er2 = galaxy.emission; er2.rateOverTime = 0f; er2.SetBursts(new[] { new ParticleSystem.Burst(0f, 2200) });
            stars.Play(); galaxy.Play();
        }

        void BuildShell()
        {
            _shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _shell.transform.SetParent(transform, false);
            // The collider is removed so the shell cannot block movement or hits.
            Destroy(_shell.GetComponent<Collider>());
            var sh = Shader.Find("Sprites/Default");
            _shellMat = new Material(sh) { color = new Color(0f, 0f, 0.01f, 0.97f) };
            _shell.GetComponent<Renderer>().material = _shellMat;
            // Starts at zero size; Update grows it in.
            _shell.transform.localScale = Vector3.zero;
            // star particles on the shell surface
            var dust = JJKVfx.MakePS(_shell.transform, "ShellStars", false, _dur + 1f, 0.22f, Color.white, 900, 0f, false);
            // The Unity sphere primitive has a radius of 0.5, so emitting on a 0.5 sphere puts
            // these particles on the shell's surface and they scale along with it.
            var sh2 = dust.shape; sh2.enabled = true; sh2.shapeType = ParticleSystemShapeType.Sphere; sh2.radius = 0.5f; sh2.radiusThickness = 0f;
            var er = dust.emission; er.rateOverTime = 0f; er.SetBursts(new[] { new ParticleSystem.Burst(0f, 800) });
            dust.Play();
        }

        void BuildRain()
        {
            var rain = JJKVfx.MakePS(transform, "DataRain", false, 1.2f, 0.035f, new Color(0.55f, 0.95f, 1f), 600, 160f, false);
            // The emitter sits 0.75 radius above the center, and particles fall from there.
            rain.transform.localPosition = Vector3.up * (_radius * 0.75f);
            var sh = rain.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle;
            // A radiusThickness of 1 fills the whole disc out to 0.85 radius.
            sh.radius = _radius * 0.85f; sh.radiusThickness = 1f;
            var m = rain.main;
            // With no start speed, only gravity at 1.5 times normal moves the drops, straight
            // down.
            m.startSpeed = 0f; m.gravityModifier = 1.5f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            JJKVfx.Stretch(rain, 0.04f, 9f);
            JJKVfx.FadeCurve(rain, Color.white, new Color(0.35f, 0.75f, 1f), 0.1f);
            rain.Play();
        }

        void BuildUi()
        {
            _canvas = new GameObject("JJK_DomainUI");
            // The canvas is not a child of the root, so it survives the root's destruction and
            // scene loads; Restore destroys it.
            DontDestroyOnLoad(_canvas);
            var cv = _canvas.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above lower-ordered canvases.
            cv.sortingOrder = 5000;

            // Creation order is draw order, so later elements (bars, text, countdown) render over
            // the tint and the flash.
            _tint = Img("Tint", new Color(0.02f, 0f, 0.12f, 0f));
            _flash = Img("Flash", new Color(1f, 1f, 1f, 1f));
            // The font is created only on the first call and then reused from the static field.
            var font = _font ? _font : (_font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft JhengHei", "Microsoft YaHei", "Arial" }, 64));
            _barTop = Bar("BarTop", true);
            _barBot = Bar("BarBot", false);

            _title = Txt("Title", font, 70, new Vector2(0f, 0.12f));
            _title.fontStyle = FontStyle.Bold;
            _title.text = L.T("<size=54><color=#9fe8ff>領域展開</color></size>\n<size=120>無量空処</size>");
            var o = _title.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0.1f, 0.35f, 0.8f, 0.9f); o.effectDistance = new Vector2(3f, -3f);
            var sh = _title.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f); sh.effectDistance = new Vector2(0f, -6f);

            _count = Txt("Count", font, 40, new Vector2(0f, -0.34f));
            _count.fontStyle = FontStyle.Bold;
            var oc = _count.gameObject.AddComponent<Outline>();
            oc.effectColor = new Color(0f, 0f, 0f, 0.9f); oc.effectDistance = new Vector2(2f, -2f);

            var bg = Img("CdBg", new Color(0f, 0f, 0f, 0.55f));
            var bgr = bg.rectTransform;
            // Anchors a 620×10 px strip at 12% of the screen height.
            bgr.anchorMin = bgr.anchorMax = new Vector2(0.5f, 0.12f);
            bgr.offsetMin = new Vector2(-310f, -5f); bgr.offsetMax = new Vector2(310f, 5f);
            _cdFill = Img("CdFill", new Color(0.45f, 0.85f, 1f, 1f));
            var fr = _cdFill.rectTransform;
            fr.SetParent(bgr, false);
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            // The fill is inset 1 px inside the background; Update shrinks it from the right by
            // moving its anchorMax.x.
            fr.offsetMin = new Vector2(1f, 1f); fr.offsetMax = new Vector2(-1f, -1f);
        }

        /// <summary>
        /// Makes a full-width black bar pinned to the top or bottom edge with zero height; Update
        /// animates only its height.
        /// </summary>
        Image Bar(string n, bool top)
        {
            var i = Img(n, Color.black);
            var r = i.rectTransform;
            r.anchorMin = new Vector2(0f, top ? 1f : 0f);
            r.anchorMax = new Vector2(1f, top ? 1f : 0f);
            r.pivot = new Vector2(0.5f, top ? 1f : 0f);
            r.offsetMin = r.offsetMax = Vector2.zero;
            r.sizeDelta = new Vector2(0f, 0f);
            return i;
        }

        Image Img(string n, Color c)
        {
            var g = new GameObject(n);
            g.transform.SetParent(_canvas.transform, false);
            var i = g.AddComponent<Image>();
            // raycastTarget is off so the overlay never captures mouse clicks.
            i.color = c; i.raycastTarget = false;
            var r = i.rectTransform;
            // By default each image stretches over the whole screen; callers re-anchor it when
            // they need something else.
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return i;
        }

        Text Txt(string n, Font f, int size, Vector2 anchorOffset)
        {
            var g = new GameObject(n);
            g.transform.SetParent(_canvas.transform, false);
            var t = g.AddComponent<Text>();
            t.font = f; t.fontSize = size; t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var r = t.rectTransform;
            // Only anchorOffset.y is used, as a fraction of screen height from the center; 0.12
            // places the text at 62% height.
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f + anchorOffset.y);
            r.sizeDelta = new Vector2(1400f, 330f);
            r.anchoredPosition = Vector2.zero;
            return t;
        }

        void Update()
        {
            // Does nothing after Restore has run or for players who never had the effect built.
            if (_restored || (!_inside && !_local)) return;
            float t = Time.time - _t0;
            float rem = Mathf.Max(0f, _dur - t);

            // shell: grows in, holds, shrinks away before the domain ends
            if (_shell)
            {
                float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.1f));
                // The shell eases in over 1.1 s and shrinks linearly over the last 0.8 s. With a
                // radius of 10 it reaches a diameter of 28.
                if (rem < 0.8f) s *= rem / 0.8f;
                _shell.transform.localScale = Vector3.one * (_radius * 2.8f * s);
            }
            // starfield follows the camera position and slowly rotates
            if (_sky)
            {
                _cam = Camera.main;
                if (_cam) _sky.transform.position = _cam.transform.position;
                _sky.transform.Rotate(Vector3.up, 1.5f * Time.deltaTime);
            }
            // Full white for 0.12 s, then fades out over 0.75 s, so it is gone at 0.87 s.
            if (_flash) { float k = t < 0.12f ? 1f : Mathf.Clamp01(1f - (t - 0.12f) / 0.75f); _flash.color = new Color(1, 1, 1, k); }
            if (_tint)
            {
                // The tint stays hidden until 0.8 s, holds at 0.22 alpha, and fades out over the
                // last 0.8 s.
                float tk = t < 0.8f ? 0f : 0.22f * (rem < 0.8f ? rem / 0.8f : 1f);
                _tint.color = new Color(0.02f, 0f, 0.12f, tk);
            }
            if (_title)
            {
                // The title is hidden until 0.5 s, fully shown until 2.8 s, and faded out by 3.3
                // s.
                float a = t < 0.5f ? 0f : t < 2.8f ? 1f : Mathf.Clamp01(1f - (t - 2.8f) / 0.5f);
                _title.color = new Color(1, 1, 1, a);
                // The title settles from 1.25× to 1× between 0.5 s and 0.75 s, then grows 0.8× per
                // second while fading, reaching 1.4× at 3.3 s.
                _title.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((t - 0.5f) / 0.25f)) * (t > 2.8f ? 1f + (t - 2.8f) * 0.8f : 1f);
            }
            if (_count)
            {
                _count.text = L.F("領域持續  {0:0.0}", rem);
                _count.color = new Color(0.65f, 0.95f, 1f, t < 0.9f ? 0f : Mathf.Clamp01(rem / 0.5f));
            }
            // The bars ease in over 0.6 s and close over the last 0.5 s; at full size on a
            // 1080-pixel screen each bar is about 92 px tall.
            float bars = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.6f)) * Mathf.Clamp01(rem / 0.5f);
            float barH = Screen.height * 0.085f * bars;
            if (_barTop) _barTop.rectTransform.sizeDelta = new Vector2(0f, barH);
            if (_barBot) _barBot.rectTransform.sizeDelta = new Vector2(0f, barH);
            if (_cdFill)
            {
                // Max(0.01, _dur) keeps the division defined when the duration is zero.
                _cdFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(rem / Mathf.Max(0.01f, _dur)), 1f);
                _cdFill.color = new Color(0.45f, 0.85f, 1f, t < 0.9f ? 0f : Mathf.Clamp01(rem / 0.5f));
            }
            // camera FOV pull-back while expanding (only for the caster/local view)
            if (_local)
            {
                // A half-sine widens the field of view by up to 28° at 0.4 s and returns to zero
                // by 0.8 s. In the last 0.6 s the lurch narrows it by up to 10°, deepest with 0.3
                // s left.
                float pull = t < 0.8f ? Mathf.Sin(t / 0.8f * Mathf.PI) * 28f : 0f;
                float lurch = rem < 0.6f ? Mathf.Sin((1f - rem / 0.6f) * Mathf.PI) * -10f : 0f;
                DomainCamera.Offset = pull + lurch;
            }

            // end voice line plays when the domain runs out
            if (rem <= 0f) { AudioBank.PlayGlobal("domain_end_voice", 1f); Restore(); }
        }

        void Restore()
        {
            // A domain that built nothing for this player (outside it) has nothing to hand back.
            if (_restored || !_inside && !_local) return;
            // Set first so that the timer path and OnDestroy cannot both run the teardown.
            _restored = true;
            DomainCamera.Offset = 0f;
            Active = false;
            if (EnvMan.instance) EnvMan.instance.m_debugTimeOfDay = false;
            if (_canvas) Destroy(_canvas);
        }

        /// <summary>
        /// Restore covers destruction before the timer ends, and the shell material made with new
        /// Material is destroyed explicitly here.
        /// </summary>
        void OnDestroy() { Restore(); if (_shellMat) Destroy(_shellMat); }
    }
}
