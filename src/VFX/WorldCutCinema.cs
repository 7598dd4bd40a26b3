/*
 * Plays a full-screen cinematic on a screen-space overlay for a local player within 140 units of a
 * point. While a charge runs, black letterbox bars grow and a red vignette pulses; on the strike,
 * the current frame is captured and split into two halves that slide apart and tilt over a dark
 * red gap and optional art, then fade. Begin replaces any existing overlay with a new single
 * instance, and Strike runs the Slice coroutine on it, creating one with the minimum charge first
 * if none exists. Update drives the bars and vignette, and destroys the overlay once Leave has
 * marked the exit. The timestamps _sliceStart, _outAt and _leaving use -1 to mean unset.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.VFX
{
    public class WorldCutCinema : MonoBehaviour
    {
        /// <summary>
        /// False when there is no local player, so headless or player-less processes skip the
        /// effect.
        /// </summary>
        static bool Near(Vector3 center)
        {
            Player lp = Player.m_localPlayer;
            return lp && Vector3.Distance(lp.transform.position, center) < 140f;
        }

        /// <summary>
        /// Single live overlay; Begin destroys the previous one before creating another.
        /// </summary>
        static WorldCutCinema _inst;
        Texture2D _shot; // the slice's capture, destroyed with the overlay if it goes first
        /// <summary>
        /// If Slice already destroyed the capture, Unity's destroyed-object test makes _shot false
        /// here, so it is not destroyed twice.
        /// </summary>
        void OnDestroy() { if (_shot) Destroy(_shot); }
        public static void Begin(Vector3 center, float chargeDur)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || !Near(center)) return;
            if (_inst) Destroy(_inst.gameObject);
            var go = new GameObject("JJK_WorldCutUI");
            Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<WorldCutCinema>();
            _inst.Init(chargeDur);
        }

        public static void Strike(Vector3 center)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless() || !Near(center)) return;
            if (!_inst) Begin(center, 0f);
            if (_inst) _inst.StartCoroutine(_inst.Slice());
        }

        Canvas _canvas;
        Image _barTop, _barBot, _vignette, _flash;
        float _t0, _chargeDur;
        float _outAt = -1f, _sliceStart = -1f, _leaving = -1f;
        bool _running;
        /// <summary>
        /// Bar height as a fraction of screen height: on a 1080 px screen each bar reaches about
        /// 124 px.
        /// </summary>
        const float BarH = 0.115f;

        void Init(float chargeDur)
        {
            // The 0.5 s floor keeps t / _chargeDur in Update from dividing by zero when Strike
            // calls Begin with 0.
            _t0 = Time.time; _chargeDur = Mathf.Max(0.5f, chargeDur); _running = true;
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5200;

            // Creation order sets draw order among siblings: vignette first, then bars, then the
            // flash on top.
            _vignette = Img("Vignette", new Color(0.55f, 0f, 0.02f, 0f));
            _barTop = Bar(true);
            _barBot = Bar(false);
            _flash = Img("Flash", new Color(1, 1, 1, 0));
            // Fallback exit if no strike arrives within 3.2 s after the charge would end.
            _outAt = Time.time + _chargeDur + 3.2f;
        }

        Image Img(string name, Color c)
        {
            var g = new GameObject(name); g.transform.SetParent(transform, false);
            var im = g.AddComponent<Image>(); im.color = c; im.raycastTarget = false;
            var r = im.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return im;
        }

        Image Bar(bool top)
        {
            var im = Img(top ? "BarTop" : "BarBot", Color.black);
            var r = im.rectTransform;
            // Bars are pinned to the top or bottom screen edge at zero height; Update grows them
            // through sizeDelta.y.
            r.anchorMin = new Vector2(0, top ? 1 : 0);
            r.anchorMax = new Vector2(1, top ? 1 : 0);
            r.pivot = new Vector2(0.5f, top ? 1 : 0);
            r.offsetMin = r.offsetMax = Vector2.zero;
            r.sizeDelta = new Vector2(0, 0);
            return im;
        }

        void Update()
        {
            if (!_running) return;
            float t = Time.time - _t0;
            float H = Screen.height;

            // Bars ride up, hold during the slice, then retract on the way out.
            float amt = _sliceStart > 0 ? 1f : Mathf.Clamp01(t / 0.6f);
            // At t = 0.3 s, amt = 0.5, SmoothStep gives 0.5, so h = 0.5 × 1080 × 0.115 ≈ 62 px.
            float h = Mathf.SmoothStep(0, 1, amt) * H * BarH;
            // After Leave, bars shrink to zero over 0.5 s.
            if (_leaving > 0) h *= 1f - Mathf.SmoothStep(0, 1, (Time.time - _leaving) / 0.5f);
            _barTop.rectTransform.sizeDelta = new Vector2(0, h);
            _barBot.rectTransform.sizeDelta = new Vector2(0, h);

            // Vignette: deepening, faster-pulsing red while charging; gone during the slice.
            float vg = _sliceStart > 0 ? 0f
                : Mathf.Clamp01(t / _chargeDur) * (0.45f + 0.55f *
                     Mathf.Abs(Mathf.Sin(t * Mathf.Lerp(3f, 11f, Mathf.Clamp01(t / _chargeDur)))));
            // Alpha grows linearly with charge progress and pulses with |sin| whose rate climbs
            // from 3 to 11; the peak is 0.32.
            _vignette.color = new Color(0.55f, 0f, 0.02f, vg * 0.32f);

            // Teardown waits 0.55 s, just past the 0.5 s bar retraction, and clears _inst so
            // Strike builds a new overlay next time.
            if (_leaving > 0 && Time.time - _leaving > 0.55f)
            {
                Destroy(gameObject); _inst = null; return;
            }
            // Only the timeout path leaves here; once the slice has begun, Slice calls Leave
            // itself.
            if (_outAt > 0 && Time.time > _outAt && _sliceStart <= 0) Leave();
        }

        /// <summary>
        /// Repeated calls keep the first exit time.
        /// </summary>
        void Leave() { if (_leaving < 0) _leaving = Time.time; }

        IEnumerator Slice()
        {
            // Clearing _outAt stops the timeout from firing mid-slice, and a set _sliceStart holds
            // the bars full and hides the vignette.
            _sliceStart = Time.time; _outAt = -1f;
            // ScreenCapture.CaptureScreenshotAsTexture needs a fully rendered frame, so the
            // capture waits for the end of the frame.
            yield return new WaitForEndOfFrame();

            Texture2D shot = null;
            // If capture fails, shot stays null and only the white flash plays while the loop runs
            // out its time.
            try { shot = _shot = ScreenCapture.CaptureScreenshotAsTexture(); } catch { }
            float H = Screen.height, W = Screen.width;

            RawImage top = null, bot = null, art = null;
            Image glow = null;
            Image edgeTop = null, edgeBot = null;

            if (shot)
            {
                var slicePick = SukunaArt.Pick(); // chosen before the halves are parented

                // Created before the art and halves, so it draws behind them and shows through the
                // gap.
                glow = Img("Gap", new Color(0.35f, 0f, 0.02f, 1f));

                // Character art, sitting behind the halves so it shows in the gap.
                if (slicePick)
                {
                    var ag = new GameObject("Art"); ag.transform.SetParent(transform, false);
                    art = ag.AddComponent<RawImage>();
                    art.texture = slicePick;
                    art.raycastTarget = false;
                    var ar = art.rectTransform;
                    ar.anchorMin = Vector2.zero; ar.anchorMax = Vector2.one;
                    ar.offsetMin = ar.offsetMax = Vector2.zero;
                    // Aspect-fit to the screen, then a little bigger than that.
                    float scrA = W / H;
                    float texA = (float)slicePick.width / slicePick.height;
                    // Example: a 16:9 screen (1.78) with square art gives uw = 1 and uh = 0.5625;
                    // after zoom uw ≈ 0.714, uh ≈ 0.402, and the margin stays 0.7, so v spans
                    // about 0.50 to 0.90.
                    float uw = texA > scrA ? scrA / texA : 1f;
                    float uh = texA > scrA ? 1f : texA / scrA;
                    const float Zoom = 1.4f;
                    uw /= Zoom; uh /= Zoom;
                    // Bias the crop toward the upper part of the art.
                    float margin = Mathf.Clamp(0.7f, uh * 0.5f, 1f - uh * 0.5f);
                    art.uvRect = new Rect(0.5f - uw * 0.5f, margin - uh * 0.5f, uw, uh);
                }

                top = Half("ShotTop", shot, true);
                bot = Half("ShotBot", shot, false);
                // Edges are children of the halves so they move and tilt with them; the anchors
                // below place them on the cut side.
                edgeTop = Edge(top.transform);
                edgeBot = Edge(bot.transform);

                var et = edgeTop.rectTransform;
                et.anchorMin = new Vector2(0, 0); et.anchorMax = new Vector2(1, 0);
                et.pivot = new Vector2(0.5f, 0);
                var eb = edgeBot.rectTransform;
                eb.anchorMin = new Vector2(0, 1); eb.anchorMax = new Vector2(1, 1);
                eb.pivot = new Vector2(0.5f, 1);

                // Flash overlay above everything.
                _flash.transform.SetAsLastSibling();
            }

            // Slide apart, drift a little further, then fade out.
            const float Total = 2.4f;
            float T = 0;
            // One random sign per slice; SetHalf mirrors it so the halves tilt in opposite
            // directions.
            float sign = Random.value < 0.5f ? 1f : -1f;
            while (T < Total)
            {
                T = Time.time - _sliceStart;

                // White hold, short and bright.
                float wh = Mathf.Clamp01(1f - T / 0.14f);
                // Flash alpha drops from 0.9 to 0 over the first 0.14 s.
                _flash.color = new Color(1, 1, 1, wh * 0.9f);

                if (shot && top && bot)
                {
                    // The split eases from 0 to 1 between T = 0.08 s and 0.55 s.
                    float p = Mathf.SmoothStep(0, 1, Mathf.Clamp01((T - 0.08f) / 0.47f));
                    float settle = Mathf.Clamp01((T - 0.55f) / 1.15f) * 0.02f;
                    // With H = 1080 and T ≥ 1.7 s, gap = (0.22 + 0.02) × 1080 ≈ 259 px of offset
                    // for each half.
                    float gap = (p * 0.22f + settle) * H;
                    SetHalf(top, true, gap, sign * p * 1.6f);
                    SetHalf(bot, false, gap, sign * p * 1.6f);

                    // Everything fades from 1.7 s to 2.4 s, ending with Total.
                    float k = 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((T - 1.7f) / 0.7f));
                    top.color = new Color(1, 1, 1, k);
                    bot.color = new Color(1, 1, 1, k);
                    if (art) art.color = new Color(1, 1, 1, k);
                    glow.color = new Color(0.35f, 0f, 0.02f, k);

                    // Edges reach full strength once the split is a third done.
                    float e = Mathf.Clamp01(p * 3f) * k;
                    var ecol = new Color(1f, 0.12f, 0.08f, e);
                    edgeTop.color = ecol; edgeBot.color = ecol;
                    edgeTop.rectTransform.sizeDelta = new Vector2(0, 6);
                    edgeBot.rectTransform.sizeDelta = new Vector2(0, 6);
                }

                yield return null;
            }

            if (shot) Destroy(shot);
            Leave();
        }

        // A red fracture line along a fragment's leading edge.
        Image Edge(Transform parent)
        {
            var g = new GameObject("Edge"); g.transform.SetParent(parent, false);
            var im = g.AddComponent<Image>();
            im.raycastTarget = false;
            im.color = new Color(1f, 0.1f, 0.08f, 0f);
            return im;
        }

        // Each half keeps its own strip of the captured frame — so the world splits
        // apart cleanly with no duplicate seam between them.
        RawImage Half(string name, Texture2D tex, bool top)
        {
            var g = new GameObject(name); g.transform.SetParent(transform, false);
            var im = g.AddComponent<RawImage>();
            im.texture = tex;
            im.raycastTarget = false;
            // UV origin is bottom-left, so the top half samples v 0.5–1 and the bottom half v
            // 0–0.5.
            im.uvRect = new Rect(0, top ? 0.5f : 0f, 1, 0.5f);
            var r = im.rectTransform;
            r.anchorMin = new Vector2(0, top ? 0.5f : 0f);
            r.anchorMax = new Vector2(1, top ? 1f : 0.5f);
            r.offsetMin = r.offsetMax = Vector2.zero;
            return im;
        }

        /// <summary>
        /// Moving offsetMin and offsetMax by the same amount shifts the rect without resizing it:
        /// the top half moves up by gap and the bottom half moves down.
        /// </summary>
        static void SetHalf(RawImage r, bool top, float gap, float tilt)
        {
            var rt = r.rectTransform;
            float dir = top ? gap : -gap;
            rt.offsetMin = new Vector2(0, dir);
            rt.offsetMax = new Vector2(0, dir);
            rt.localEulerAngles = new Vector3(0, 0, top ? tilt : -tilt);
        }
    }
}
