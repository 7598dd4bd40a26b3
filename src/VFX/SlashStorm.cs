/*
 * Plays a timed full-screen slash effect for the local player. Begin creates a standalone overlay
 * object, Init builds its canvas, vignette and flick layers and schedules its destruction, and
 * Update then drives everything from the elapsed time _t. Two envelopes come from _t: lin fades
 * the beating vignette, and k, which also waits out _delay, gates the flicks, the screenshot cuts
 * run as ShredCut coroutines, the sound cues and the world-space lines from SpawnWorld. Screen
 * slashes are pooled Slash pairs of lens Images that Update grows, fades and returns to _pool. The
 * three sprites are generated once and cached in static fields shared by every instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.VFX
{
    // Слэшевая буря: виньетка по такту, флики экрана, разрезы снимка экрана
    // и слэши-линии в мире вокруг игрока. Музыка не трогается — только SFX.
    public class SlashStorm : MonoBehaviour
    {
        Canvas _canvas;
        /// <summary>
        /// _t is seconds since this object was created; _dur is the effect length in those seconds
        /// and sets both envelope tails in Update.
        /// </summary>
        float _t, _dur, _acc;
        float _bigAt;
        /// <summary>
        /// Next _t at which the flick layer picks a new colour.
        /// </summary>
        float _flickAt;
        Image _flick;
        /// <summary>
        /// Owned by this instance and destroyed in OnDestroy; when null, SpawnWorld draws nothing.
        /// </summary>
        Material _lineMat;
        static Sprite _vigSprite;
        Image _vig;

        // линзовидный слэш: сужается к концам, мягкий по высоте
        static Sprite _lens;
        /// <summary>
        /// Slashes currently animating; Update walks this list and moves finished ones into _pool
        /// so their two Images are reused instead of recreated.
        /// </summary>
        readonly List<Slash> _slashes = new List<Slash>();
        readonly Stack<Slash> _pool = new Stack<Slash>();
        static Sprite _white;

        /// <summary>
        /// Does nothing on a headless instance, when there is no local player, or when that player
        /// is farther than range from center, so only nearby clients see the storm.
        /// </summary>
        public static void Begin(Vector3 center, float range, float dur, float delay = 0f)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            var p = Player.m_localPlayer;
            if (!p || Vector3.Distance(p.transform.position, center) > range) return;
            var go = new GameObject("JJK_SlashStorm");
            // Kept across scene loads; its lifetime is bounded only by the timed Destroy set in
            // Init.
            Object.DontDestroyOnLoad(go);
            var s = go.AddComponent<SlashStorm>();
            s.Init(dur);
            // Assigned after Init, so the first Update already sees it; it delays only the k
            // envelope, not the vignette.
            s._delay = delay;
        }

        void Init(float dur)
        {
            _dur = dur;
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sort order, so this overlay draws above overlay canvases with lower orders.
            _canvas.sortingOrder = 5100;
            // виньетка: вспыхивает по краям в такт
            var v = new GameObject("Vignette"); v.transform.SetParent(transform, false);
            _vig = v.AddComponent<Image>();
            _vig.raycastTarget = false;
            _vig.sprite = Vignette();
            _vig.color = new Color(0.45f, 0f, 0.02f, 0f);
            var vr = _vig.rectTransform;
            vr.anchorMin = Vector2.zero; vr.anchorMax = Vector2.one; vr.offsetMin = vr.offsetMax = Vector2.zero;
            // флик: полноэкранная светлая или тёмная вспышка
            var f = new GameObject("Flick"); f.transform.SetParent(transform, false);
            _flick = f.AddComponent<Image>();
            _flick.raycastTarget = false;
            _flick.color = new Color(1f, 1f, 1f, 0f);
            var fr = _flick.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one; fr.offsetMin = fr.offsetMax = Vector2.zero;
            var sh = Shader.Find("Sprites/Default");
            if (sh) _lineMat = new Material(sh);
            // One second past the effect length, so the tail fades and any running cut coroutines
            // can finish before the object goes.
            Object.Destroy(gameObject, dur + 1f);
        }

        /// <summary>
        /// Builds a white texture whose alpha rises from the centre outward: zero up to radius
        /// 0.35, full at 1.2. For example, the middle of an edge has d = 1, giving (1 − 0.35) /
        /// 0.85 ≈ 0.765, which smoothsteps to about 0.86; corners (d ≈ 1.41) clamp to 1.
        /// </summary>
        static Sprite Vignette()
        {
            if (_vigSprite) return _vigSprite;
            const int N = 128;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps pixel indices to −1..1 on each axis, so d is 1 at the mid-edges.
                    float nx = (x / (float)(N - 1) - 0.5f) * 2f, ny = (y / (float)(N - 1) - 0.5f) * 2f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);   // 0 центр..1 край
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.35f) / 0.85f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, t));
                }
            tex.Apply();
            _vigSprite = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            return _vigSprite;
        }

        /// <summary>
        /// Builds a lens-shaped white sprite: shape is the allowed half-height per column, 1 at the
        /// middle column and near 0 at the ends. Alpha falls linearly from the row centre to that
        /// half-height; e.g. at the centre column the middle row (v ≈ 0.042) gets alpha ≈ 0.96.
        /// </summary>
        static Sprite Lens()
        {
            if (_lens) return _lens;
            const int W = 128, H = 24;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int x = 0; x < W; x++)
            {
                float u = x / (float)(W - 1);
                float shape = Mathf.Pow(1f - Mathf.Abs(u * 2f - 1f), 0.85f);   // плавная зауженность концов
                for (int y = 0; y < H; y++)
                {
                    float v = Mathf.Abs((y + 0.5f) / H * 2f - 1f);
                    // The 0.02 floor keeps the end columns from dividing by zero.
                    float a = Mathf.Clamp01(1f - v / Mathf.Max(0.02f, shape));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            _lens = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            return _lens;
        }

        static Sprite White()
        {
            if (_white) return _white;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) tex.SetPixel(x, y, Color.white);
            tex.Apply();
            _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
            return _white;
        }

        // Бритва «нарезает» мир: два слоя снимка экрана раздвигаются
        // ВВЕРХ и ВНИЗ по линии разреза. Разрезов ≤7
        // одновременно; каждый живёт 0.5с и растворяется.
        int _cuts;
        float _nextCut;

        /// <summary>
        /// _cuts is raised before the first yield, so a cut waiting for its capture already counts
        /// toward the limit of 7 in Update; it is lowered again if the capture fails or when the
        /// cut ends.
        /// </summary>
        IEnumerator ShredCut()
        {
            _cuts++;
            // ScreenCapture.CaptureScreenshotAsTexture must run after the frame has finished
            // rendering, hence the wait to end of frame.
            yield return new WaitForEndOfFrame();
            Texture2D shot = null;
            try { shot = ScreenCapture.CaptureScreenshotAsTexture(); } catch { }
            if (!shot) { _cuts--; yield break; }
            float w = Screen.width, h = Screen.height;
            var c = new Vector2(w * 0.5f, h * 0.5f);
            var P = new Vector2(Random.Range(0.3f, 0.7f) * w, Random.Range(0.3f, 0.7f) * h);
            // ~60 % разрезов с наклоном до ±35°, остальные до ±80°
            float th = Random.value < 0.6f ? Random.Range(-35f, 35f) : Random.Range(-80f, 80f);

            var cut = new GameObject("Cut"); cut.transform.SetParent(transform, false);
            var cr = cut.AddComponent<RectTransform>();
            cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 0.5f);
            // Canvas-local coordinates are centred, so P minus the screen centre places the cut
            // origin at pixel P; the origin is the rotation pivot of the whole cut.
            cr.anchoredPosition = P - c;
            cr.localEulerAngles = new Vector3(0, 0, th);
            var cg = cut.AddComponent<CanvasGroup>();

            // тёмная щель РОВНО по линии разреза
            var gap = new GameObject("Band"); gap.transform.SetParent(cut.transform, false);
            var band = gap.AddComponent<Image>();
            band.raycastTarget = false;
            band.color = new Color(0.04f, 0f, 0.01f, 1f);
            var brt = band.rectTransform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0.5f);
            // Starts zero-height and is widened each frame to the gap between the two panels plus
            // 4 px, so the dark band fills the opening.
            brt.sizeDelta = new Vector2(5000f, 0f);

            // след разреза по линии: от белого к красному, сужается и гаснет
            var el = new GameObject("Edge"); el.transform.SetParent(cut.transform, false);
            var edge = el.AddComponent<Image>();
            edge.raycastTarget = false;
            edge.sprite = Lens();
            edge.color = new Color(1f, 0.95f, 0.95f, 1f);
            var ert = edge.rectTransform; ert.anchorMin = ert.anchorMax = new Vector2(0.5f, 0.5f);
            ert.sizeDelta = new Vector2(Mathf.Max(w, h) * 1.6f, 18f);

            var up = Panel(cut.transform, shot, true, th, P, c);
            var lo = Panel(cut.transform, shot, false, th, P, c);
            el.SetActive(false);
            // For example, at 1080 px tall and a roll of 0.05 the halves part by 54 px each.
            float gapMax = h * Random.Range(0.03f, 0.07f);
            float t0 = Time.time;
            const float life = 0.5f;
            while (Time.time - t0 < life)
            {
                float f = (Time.time - t0) / life;
                // The gap opens over the first 35% of life (0.175 s) and then holds at gapMax.
                float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f / 0.35f)) * gapMax;
                up.anchoredPosition = new Vector2(0f, s);
                lo.anchoredPosition = new Vector2(0f, -s);
                brt.sizeDelta = new Vector2(5000f, s * 2f + 4f);
                edge.rectTransform.sizeDelta = new Vector2(ert.sizeDelta.x, Mathf.Lerp(30f, 3f, f));
                edge.color = new Color(1f, Mathf.Lerp(0.95f, 0.1f, f), Mathf.Lerp(0.95f, 0.08f, f), 1f - Mathf.Clamp01((f - 0.5f) / 0.5f));
                // The whole cut fades out over the last 45% of its life.
                cg.alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((f - 0.55f) / 0.45f));
                yield return null;
            }
            Object.Destroy(cut);
            Object.Destroy(shot);
            _cuts--;
        }

        /// <summary>
        /// Returns one half of the cut: a masked panel pivoted on the cut line, so the upper panel
        /// extends only above it and the lower only below, each showing its part of the screenshot.
        /// Moving the returned RectTransform along the cut's local y slides that half away from the
        /// line.
        /// </summary>
        RectTransform Panel(Transform parent, Texture2D shot, bool upper, float th, Vector2 P, Vector2 center)
        {
            var p = new GameObject(upper ? "Up" : "Lo"); p.transform.SetParent(parent, false);
            var m = p.AddComponent<Image>();
            m.sprite = White();
            m.raycastTarget = false;
            var msk = p.AddComponent<Mask>(); msk.showMaskGraphic = false;
            var pr = m.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, upper ? 0f : 1f);
            // Far larger than any screen so that, at any angle, the mask covers the whole
            // screenshot on its side of the line.
            pr.sizeDelta = new Vector2(6000f, 3500f);
            pr.anchoredPosition = Vector2.zero;
            var img = new GameObject("Shot"); img.transform.SetParent(p.transform, false);
            var ri = img.AddComponent<RawImage>();
            ri.texture = shot;
            ri.raycastTarget = false;
            var rr = ri.rectTransform;
            // Anchored at the panel's pivot, which lies on the cut line at P.
            rr.anchorMin = rr.anchorMax = new Vector2(0.5f, upper ? 0f : 1f);
            rr.pivot = new Vector2(0.5f, 0.5f);
            // Native pixel size matches because an overlay canvas here has no scaler and so
            // renders at one unit per pixel.
            rr.sizeDelta = new Vector2(Screen.width, Screen.height);
            // Cancels the cut's rotation so the screenshot stays upright.
            rr.localEulerAngles = new Vector3(0, 0, -th);
            // The screen centre relative to P, rotated into the cut's frame. For th = 0 and P to
            // the right of centre by 100 px, the shot sits 100 px left of the cut line origin,
            // lining up with the live screen.
            rr.anchoredPosition = (Vector2)(Quaternion.Euler(0, 0, -th) * (Vector3)(center - P));
            return pr;
        }

        Slash Get()
        {
            if (_pool.Count > 0) return _pool.Pop();
            // A fresh Slash gets two new inactive Images; pooled ones keep theirs.
            return new Slash { outline = NewImg(), core = NewImg() };
        }

        Image NewImg()
        {
            var go = new GameObject("s"); go.transform.SetParent(transform, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.sprite = Lens();
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            go.SetActive(false);
            return img;
        }

        /// <summary>
        /// big chooses longer-lived, screen-spanning, thicker slashes; the values are reset every
        /// call, so pooled Slashes carry nothing over.
        /// </summary>
        void Spawn(bool big)
        {
            var s = Get();
            float w = Screen.width, h = Screen.height;
            s.active = true; s.t = 0;
            s.life = big ? Random.Range(0.22f, 0.32f) : Random.Range(0.09f, 0.2f);
            s.len = big ? Mathf.Max(w, h) * 1.5f : Random.Range(0.25f, 0.8f) * Mathf.Max(w, h);
            s.thick = big ? Random.Range(10f, 22f) : Random.Range(2f, 7f);
            // угол: ~75% слэшей диагональные (15..75°), остальные любые
            s.ang = Random.value < 0.75f
                ? Random.Range(15f, 75f) * (Random.value < 0.5f ? 1f : -1f)
                : Random.Range(-90f, 90f);
            // Random point within the screen, in centred canvas coordinates.
            var pos = new Vector2(Random.Range(-0.5f, 0.5f) * w, Random.Range(-0.5f, 0.5f) * h);
            // ядро красное (при kind 1 чёрное), кромка: 0 чёрная, 1 красная, 2 белая
            int kind = Random.Range(0, 3);
            s.core.color = kind == 1 ? Color.black : new Color(1f, 0.08f, 0.06f, 1f);
            s.outline.color = kind == 0 ? new Color(0f, 0f, 0f, 0.9f)
                            : kind == 1 ? new Color(1f, 0.08f, 0.06f, 1f)
                                        : new Color(1f, 1f, 1f, 0.85f);
            foreach (var im in new[] { s.outline, s.core })
            {
                im.gameObject.SetActive(true);
                var rt = im.rectTransform;
                rt.anchoredPosition = pos;
                rt.localEulerAngles = new Vector3(0, 0, s.ang);
            }
            // Outline then core moved last, so the core draws above its outline and both above the
            // vignette, flick and cuts.
            s.outline.transform.SetAsLastSibling();
            s.core.transform.SetAsLastSibling();
            _slashes.Add(s);
        }


        void Update()
        {
            _t += Time.deltaTime;
            // Ramps up over the first 1.5 s and down over the last 1 s; with _dur = 5 and _t =
            // 0.75 it is 0.5.
            float lin = Mathf.Clamp01(_t / 1.5f) * Mathf.Clamp01((_dur - _t) / 1.0f);
            // виньетка: вспыхивает в такт
            float beat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(_t * 5.2f)), 6f) + 0.6f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(_t * 5.2f - 1.2f)), 6f);
            if (_vig) _vig.color = new Color(0.45f, 0f, 0.02f, lin * (0.45f + 0.4f * beat));
            // Like lin but starting after _delay: with _delay = 0.5 and _dur = 4 it climbs from 0
            // at 0.5 s to 1 at 1.5 s and falls to 0 over the last 0.8 s.
            float k = Mathf.Clamp01((_t - _delay) / 1.0f) * Mathf.Clamp01((_dur - _t) / 0.8f);
            // экранные слэши отключены
            _acc = 0f;
            // разрезы экрана: при k > 0.3, не более 7 одновременно
            if (_t >= _nextCut && k > 0.3f && _cuts < 7)
            {
                _nextCut = _t + Random.Range(0.16f, 0.3f);
                StartCoroutine(ShredCut());
            }
            while (_acc >= 1f && _slashes.Count < 220) { _acc -= 1f; Spawn(false); }
            // Drops a large backlog rather than spawning a burst later.
            if (_acc > 4f) _acc = 0f;
            // флики каждые 0.05с: лёгкая светлая или тёмная вспышка экрана
            if (_t >= _flickAt)
            {
                _flickAt = _t + 0.05f;
                // Transparent while k is below 0.3; otherwise an even chance of a faint white or a
                // darker black veil, both scaled by k.
                _flick.color = k < 0.3f ? new Color(1f, 1f, 1f, 0f)
                    : (Random.value < 0.5f ? new Color(1f, 1f, 1f, 0.12f * k) : new Color(0f, 0f, 0f, 0.22f * k));
            }

            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = _slashes.Count - 1; i >= 0; i--)
            {
                var s = _slashes[i];
                s.t += Time.deltaTime;
                float f = s.t / s.life;
                if (f >= 1f)
                {
                    s.outline.gameObject.SetActive(false);
                    s.core.gameObject.SetActive(false);
                    s.active = false; _pool.Push(s); _slashes.RemoveAt(i);
                    continue;
                }
                // Length grows from 35% to full over the first 30% of life; alpha holds until 45%
                // and then falls to 0 at the end.
                float grow = Mathf.Clamp01(f / 0.3f);
                float fade = 1f - Mathf.Clamp01((f - 0.45f) / 0.55f);
                float L = s.len * Mathf.Lerp(0.35f, 1f, grow);
                s.outline.rectTransform.sizeDelta = new Vector2(L, s.thick * 4.2f);
                // The core is narrower than the outline and thins to 40% of its start by the end,
                // so the outline shows as a border around it.
                s.core.rectTransform.sizeDelta = new Vector2(L, s.thick * 2.6f * (1f - f * 0.6f));
                var cc = s.core.color; cc.a = fade; s.core.color = cc;
                var oc = s.outline.color; oc.a = fade * 0.9f; s.outline.color = oc;
            }

            // звук: удар каждые 0.55–0.9с, иногда с gore
            if (k > 0.3f && _t >= _sfxAt)
            {
                // A sound cue every 0.55 to 0.9 s while k is above 0.3, choosing between two
                // clips, with a 35% chance of an added gore cue.
                _sfxAt = _t + Random.Range(0.55f, 0.9f);
                AudioBank.PlayGlobal(Random.value < 0.5f ? "sfx/sword_combo" : "sfx/slice", 0.55f);
                if (Random.value < 0.35f) AudioBank.PlayGlobal("sfx/gore", 0.45f);
            }

            // слэши-линии в мире вокруг тела игрока: основа + контрастная кромка
            SpawnWorld(k);
        }

        float _sfxAt, _delay;

        float _wAcc;
        /// <summary>
        /// Emits about 260·k line pairs per second around the player's centre, stopping when the
        /// player is dead, k is under 0.05 or no material exists. At 60 fps and k = 1 that is about
        /// 4.3 pairs per frame.
        /// </summary>
        void SpawnWorld(float k)
        {
            var p = Player.m_localPlayer;
            if (!p || p.IsDead() || k < 0.05f || !_lineMat) return;
            _wAcc += Time.deltaTime * 260f * k;
            int n = 0;
            // At most 16 pairs per frame; any leftover carries to the next frame, and a backlog
            // above 20 is discarded below.
            while (_wAcc >= 1f && n < 16)
            {
                _wAcc -= 1f; n++;
                Vector3 c = p.GetCenterPoint() + Random.insideUnitSphere * 1.5f;
                Vector3 d = Random.onUnitSphere;
                float ln = Random.Range(0.7f, 2.2f);
                int kind = Random.Range(0, 2); // 0 чёрная основа с белой кромкой, 1 белая с чёрной
                // A wide line and a thinner one in the opposite shade along the same segment,
                // giving a line with a contrasting edge.
                MakeLine(c - d * ln * 0.5f, c + d * ln * 0.5f, 0.08f,
                    kind == 0 ? new Color(0f, 0f, 0f, 0.9f) : Color.white, 0.13f); // основа
                MakeLine(c - d * ln * 0.5f, c + d * ln * 0.5f, 0.035f,
                    kind == 0 ? Color.white : Color.black, 0.13f); // кромка
            }
            if (_wAcc > 20f) _wAcc = 0f;
        }

        /// <summary>
        /// Creates an unparented LineRenderer that destroys itself after life seconds; the width
        /// curve narrows both ends to 20% of the middle.
        /// </summary>
        void MakeLine(Vector3 a, Vector3 b, float w, Color col, float life)
        {
            var go = new GameObject("w");
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2; lr.SetPosition(0, a); lr.SetPosition(1, b);
            lr.material = _lineMat;
            lr.startColor = lr.endColor = col;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.2f));
            lr.widthMultiplier = w;
            lr.numCapVertices = 1;
            Object.Destroy(go, life);
        }

        /// <summary>
        /// State for one screen slash: its two Images, elapsed time t against life, full length,
        /// base thickness and angle.
        /// </summary>
        class Slash
        {
            public Image outline, core;
            public float t, life, len, thick, ang;
            public bool active;
        }

        void OnDestroy()
        {
            if (_lineMat) Object.Destroy(_lineMat);
        }
    }
}
