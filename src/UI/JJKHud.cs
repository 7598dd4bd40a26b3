/*
 * Draws a self-contained overlay HUD for subtitles, chapter banners, callouts, a boss health bar,
 * toasts, a charge bar and a full-screen flash, all built in code with no prefabs. Every public
 * static call goes through Get, which lazily creates one persistent canvas and its widgets, then
 * forwards to an instance method. That method only stores text, colours and a start time or
 * deadline. Update then derives each element's alpha, scale and position from unscaled time every
 * frame, so effects keep animating while game time is paused. The boss bar and charge bar stay
 * visible only while their setters keep being called.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.UI
{
    /// <summary>
    /// 遊戲內 HUD：字幕 / 章節卡 / Callout / Boss 血條 / Toast / 技能蓄力條。
    /// 用系統字型，避免中文顯示成方框。
    /// </summary>
    public class JJKHud : MonoBehaviour
    {
        /// <summary>
        /// The single instance that every static call shares; Get creates it, and its Unity null
        /// check also catches a destroyed object.
        /// </summary>
        private static JJKHud _i;
        /// <summary>
        /// Cached font that CjkFont creates on first use and that every Label reuses.
        /// </summary>
        private static Font _font;
        private CanvasGroup _subGroup, _callGroup, _bossGroup, _banGroup, _toastGroup, _chargeGroup;
        private Text _subText, _callText, _bossName, _bossStatus, _banTitle, _banSub, _toastText, _chargeTitle, _chargeValue;
        private RectTransform _bossHp, _bossShield, _banRt, _callRt, _toastRt, _chargeFillRt;
        private Image _bossHpImg, _flashImg, _toastAccent, _chargeFill, _chargeBorder, _chargeGlow;
        /// <summary>
        /// Start times begin at -99, so on the first frames each elapsed time is far past its
        /// length and the element stays hidden.
        /// </summary>
        private float _subT0 = -99f, _callT0 = -99f, _bossHpShown = 1f, _bossUntil;
        private float _banT0 = -99f, _banLen = 1.5f, _flashT0 = -99f, _flashLen = .2f;
        private float _toastT0 = -99f, _toastLen, _subLen, _callLen;
        /// <summary>
        /// _chargeUntil is the keep-alive deadline set by SetCharge; _pct is the charge fraction in
        /// the 0..1 range that drives the fill width and colours.
        /// </summary>
        private float _chargeUntil, _pct;
        private bool _red, _full;
        private static readonly Color Gold = new Color(0.55f, 0.43f, 0.22f, 1f);
        private static readonly Color Panel = new Color(0.05f, 0.05f, 0.08f, 0.86f);

        /// <summary>支援中文的系統字型</summary>
        public static Font CjkFont
        {
            get
            {
                // Unity's bool conversion also treats a destroyed font as missing, so a new one is
                // created in that case.
                if (_font) return _font;
                // Unity tries the listed OS font names in order and uses the first one installed,
                // at a base size of 32.
                return _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft JhengHei", "Microsoft YaHei", "Arial" }, 32);
            }
        }

        /// <summary>
        /// Returns the existing HUD, or builds the canvas and all widgets on first call. It returns
        /// null on a headless server, and every public API checks for that and does nothing.
        /// </summary>
        private static JJKHud Get()
        {
            if (_i) return _i;
            // Any exception from the headless check is swallowed, and the HUD is then built
            // anyway.
            try { if (Jotunn.Managers.GUIManager.IsHeadless()) return null; } catch { }
            var go = new GameObject("JJK_Hud");
            // The HUD survives scene loads, so _i stays valid for the whole session.
            DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 90 puts this canvas above any screen-space overlay canvas with a
            // lower order.
            c.sortingOrder = 90;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 0.5 scales from the 1920x1080 reference using width and height
            // equally, so layout sizes stay proportional on other aspect ratios.
            s.matchWidthOrHeight = 0.5f;
            _i = go.AddComponent<JJKHud>();
            // Build has to run before the first Update, because Update uses every widget field
            // without null checks.
            _i.Build();
            return _i;
        }

        // ---------- 對外 API ----------
        public static void Toast(string text, ToastKind kind = ToastKind.Info) { var h = Get(); if (h) h.ShowToast(Core.L.T(text), kind); }
        /// <summary>持續性的蓄力條（反轉術式）：title 為動態資訊、seconds 已耗時間、limit 上限、mult 即時倍率、red=true 為警戒色</summary>
        public static void ShowCharge(string title, float seconds, float limit, float mult, bool red)
        { var h = Get(); if (h) h.SetCharge(title, seconds, limit, mult, red); }
        public static void Subtitle(string speaker, string text, float seconds = 4f) { var h = Get(); if (h) h.DoSub(Core.L.T(speaker), Core.L.T(text), seconds); }
        public static void Callout(string text, Color c, float seconds = 1.6f) { var h = Get(); if (h) h.DoCall(Core.L.T(text), c, seconds); }
        /// <summary>
        /// The bar stays up for only 0.3 s after each call, so callers must call this every frame
        /// while the boss is active. Text is passed on without going through Core.L.T.
        /// </summary>
        public static void ShowBoss(string name, float hp01, float shield01, string status) { var h = Get(); if (h) h.SetBoss(name, hp01, shield01, status); }
        /// <summary>章節開場卡：title 為大標、sub 為小副標</summary>
        public static void Banner(string title, string sub, Color c, float seconds = 1.5f) { var h = Get(); if (h) h.DoBanner(Core.L.T(title), Core.L.T(sub), c, seconds); }
        /// <summary>全螢幕閃光（淡出）</summary>
        public static void Flash(Color c, float seconds) { var h = Get(); if (h) h.DoFlash(c, seconds); }

        private void DoSub(string who, string text, float len)
        {
            // An empty line is ignored, and any subtitle already showing keeps running.
            if (string.IsNullOrEmpty(text)) return;
            // When a speaker is given, the name is tinted with rich-text colour and joined to the
            // line with a full-width colon.
            _subText.text = string.IsNullOrEmpty(who) ? text : "<color=#ffd890>" + who + "</color>：" + text;
            _subT0 = Time.unscaledTime; _subLen = len;
        }
        private void DoCall(string text, Color c, float len)
        {
            _callText.text = text; _callText.color = c; _callT0 = Time.unscaledTime; _callLen = len;
        }
        private void SetBoss(string name, float hp, float sh, string status)
        {
            _bossUntil = Time.unscaledTime + .3f;
            _bossName.text = name; _bossStatus.text = status;
            // Shown health eases toward the target at a rate of 8 per second, and only on calls.
            // At 60 fps a drop from 1 to 0.5 moves about 13% of the gap, to roughly 0.93, on the
            // first call.
            _bossHpShown = Mathf.Lerp(_bossHpShown, Mathf.Clamp01(hp), Time.unscaledDeltaTime * 8f);
            _bossHp.anchorMax = new Vector2(_bossHpShown, 1);
            // Unlike health, the shield width jumps straight to its new value without easing.
            _bossShield.anchorMax = new Vector2(Mathf.Clamp01(sh), 1);
            // The bar colour shifts from red at full health toward orange as health nears zero.
            _bossHpImg.color = Color.Lerp(new Color(.85f, .1f, .1f), new Color(.95f, .55f, .15f), Mathf.Clamp01(1f - hp));
        }
        private void DoBanner(string t, string s, Color c, float len)
        {
            _banTitle.text = t; _banTitle.color = c; _banSub.text = s; _banT0 = Time.unscaledTime; _banLen = len;
        }
        /// <summary>
        /// The length is kept at 0.05 s or more, because Update divides by it to get the fade
        /// fraction.
        /// </summary>
        private void DoFlash(Color c, float s) { _flashCol = c; _flashLen = Mathf.Max(.05f, s); _flashT0 = Time.unscaledTime; }
        private Color _flashCol;
        private void ShowToast(string text, ToastKind kind)
        {
            _toastText.text = text;
            // Good toasts get a blue accent, Warn toasts red, and all other kinds the default
            // gold.
            _toastAccent.color = kind == ToastKind.Good ? new Color(.35f, .65f, 1f) : kind == ToastKind.Warn ? new Color(.9f, .25f, .22f) : Gold;
            // Every toast lasts a fixed 1.7 s, and a new toast replaces the current one and
            // restarts its timer.
            _toastT0 = Time.unscaledTime; _toastLen = 1.7f;
        }
        private void SetCharge(string title, float seconds, float limit, float mult, bool red)
        {
            // The charge bar stays visible for only 0.15 s after each call, so it must be
            // refreshed every frame while charging.
            _chargeUntil = Time.unscaledTime + .15f;
            _red = red;
            // A limit of zero or less gives 0. For example, 3 s of a 4 s limit gives 0.75, and
            // times over the limit clamp to 1.
            _pct = limit > 0f ? Mathf.Clamp01(seconds / limit) : 0f;
            // Anything from 0.995 upward counts as full, so the max-output suffix and the pulse
            // appear as soon as the bar is visibly complete.
            _full = _pct >= 0.995f;
            _chargeTitle.text = title + (_full ? Core.L.T("  ·  最大出力") : "");
            _chargeValue.text = Core.L.F("{0:0.0} / {1:0.0} 秒     威力 ×{2:0.00}", seconds, limit, mult);
        }

        // ---------- Build: scene UI (no prefabs) ----------
        private void Build()
        {
            // 全螢幕閃光
            _flashImg = Img("Flash", transform, new Color(0, 0, 0, 0), true);

            // 章節卡
            var ban = Rect("Banner", transform, new Vector2(.5f, .58f), new Vector2(900, 160));
            // The title fills the top 65% of the banner and the subtitle the bottom 35%. Update
            // scales the whole banner rect for its pop-in.
            _banRt = ban; _banGroup = ban.gameObject.AddComponent<CanvasGroup>(); _banGroup.alpha = 0;
            _banTitle = Label("Title", ban, 96, TextAnchor.MiddleCenter, Color.white);
            var bt = _banTitle.rectTransform; bt.anchorMin = new Vector2(0, .35f); bt.anchorMax = Vector2.one; bt.offsetMin = bt.offsetMax = Vector2.zero;
            _banTitle.GetComponent<Outline>().effectDistance = new Vector2(3, -3);
            _banSub = Label("Sub", ban, 36, TextAnchor.MiddleCenter, new Color(1f, .85f, .85f));
            var bs = _banSub.rectTransform; bs.anchorMin = Vector2.zero; bs.anchorMax = new Vector2(1, .35f); bs.offsetMin = bs.offsetMax = Vector2.zero;

            // 字幕（底部）
            var sub = Rect("Subtitle", transform, new Vector2(.5f, .14f), new Vector2(1300, 80));
            // The subtitle panel has a translucent black backing, with the text inset 12 units
            // from each edge.
            _subGroup = sub.gameObject.AddComponent<CanvasGroup>(); _subGroup.alpha = 0;
            Img("Back", sub, new Color(0, 0, 0, 0.55f), true);
            _subText = Label("Text", sub, 34, TextAnchor.MiddleCenter, Color.white);
            _subText.fontStyle = FontStyle.Normal;
            Stretch(_subText.rectTransform, 12);
            _subText.supportRichText = true;

            // Callout（屏幕中上）
            var call = Rect("Callout", transform, new Vector2(.5f, .74f), new Vector2(1200, 110));
            _callRt = call;
            _callGroup = call.gameObject.AddComponent<CanvasGroup>(); _callGroup.alpha = 0;
            _callText = Label("Text", call, 64, TextAnchor.MiddleCenter, Color.white); Stretch(_callText.rectTransform, 0);
            _callText.GetComponent<Outline>().effectDistance = new Vector2(3, -3);

            // Boss 血條（屏幕頂端偏下）
            var boss = Rect("Boss", transform, new Vector2(.5f, .93f), new Vector2(900, 70));
            _bossGroup = boss.gameObject.AddComponent<CanvasGroup>(); _bossGroup.alpha = 0;
            _bossName = Label("Name", boss, 30, TextAnchor.UpperCenter, new Color(1f, .9f, .75f));
            // The boss name is pinned to the top edge of the boss rect in a 36-unit strip.
            var bn = _bossName.rectTransform; bn.anchorMin = new Vector2(0, 1); bn.anchorMax = new Vector2(1, 1); bn.pivot = new Vector2(.5f, 1); bn.sizeDelta = new Vector2(0, 36);

            // The bar sits at the bottom centre of the boss rect, raised 8 units.
            var barRt = Rect("BossBar", boss, new Vector2(.5f, 0f), new Vector2(760, 20)); barRt.anchoredPosition = new Vector2(0, 8);
            Img("Border", barRt, Gold, true);
            // Insetting the dark background by 2 units leaves the gold image underneath showing as
            // a 2-unit frame.
            var bgi = Img("Bg", barRt, new Color(.03f, .03f, .05f, .92f), true); Inset(bgi, 2);
            var hpImg = Img("Hp", bgi.rectTransform, new Color(.85f, .1f, .1f), true);
            _bossHp = hpImg.rectTransform; _bossHpImg = hpImg;
            // Health starts at full width; SetBoss then narrows it by moving anchorMax.x.
            _bossHp.anchorMin = Vector2.zero; _bossHp.anchorMax = Vector2.one; _bossHp.offsetMin = _bossHp.offsetMax = Vector2.zero;
            var shieldImg = Img("Shield", bgi.rectTransform, new Color(.5f, .9f, 1f, .85f), true);
            _bossShield = shieldImg.rectTransform;
            // The shield covers only the top 28% of the bar's height and is drawn over the health
            // fill because it is created later.
            _bossShield.anchorMin = new Vector2(0, .72f); _bossShield.anchorMax = Vector2.one; _bossShield.offsetMin = _bossShield.offsetMax = Vector2.zero;
            _bossStatus = Label("Status", boss, 20, TextAnchor.LowerCenter, new Color(.85f, .9f, 1f));
            // A top pivot anchored to the bottom edge at -2 hangs the status line just below the
            // boss rect.
            var bs2 = _bossStatus.rectTransform; bs2.anchorMin = new Vector2(0, 0); bs2.anchorMax = new Vector2(1, 0); bs2.pivot = new Vector2(.5f, 1); bs2.anchoredPosition = new Vector2(0, -2); bs2.sizeDelta = new Vector2(0, 26);

            // Toast（原訊息提示）
            var toast = Rect("Toast", transform, new Vector2(.5f, .66f), new Vector2(520, 46));
            _toastRt = toast;
            _toastGroup = toast.gameObject.AddComponent<CanvasGroup>(); _toastGroup.alpha = 0;
            Img("Border", toast, Gold, true);
            Inset(Img("Bg", toast, Panel, true), 2);
            // The accent is a 6-unit strip on the toast's left edge and spans its full height.
            _toastAccent = Img("Accent", toast, Gold, false);
            _toastAccent.rectTransform.anchorMin = new Vector2(0, 0);
            _toastAccent.rectTransform.anchorMax = new Vector2(0, 1);
            _toastAccent.rectTransform.pivot = new Vector2(0, .5f);
            _toastAccent.rectTransform.sizeDelta = new Vector2(6, 0);
            _toastText = Label("Text", toast, 24, TextAnchor.MiddleCenter, Color.white); Stretch(_toastText.rectTransform, 12);

            // 蓄力條（反轉術式）
            var cg = Rect("Charge", transform, new Vector2(.5f, .30f), new Vector2(520, 96));
            _chargeGroup = cg.gameObject.AddComponent<CanvasGroup>(); _chargeGroup.alpha = 0;
            _chargeTitle = Label("Title", cg, 30, TextAnchor.UpperCenter, Color.white);
            var ct = _chargeTitle.rectTransform; ct.anchorMin = new Vector2(0, 1); ct.anchorMax = new Vector2(1, 1); ct.pivot = new Vector2(.5f, 1); ct.sizeDelta = new Vector2(0, 40); ct.anchoredPosition = Vector2.zero;

            var barC = Rect("Bar", cg, new Vector2(.5f, .5f), new Vector2(460, 22)); barC.anchoredPosition = new Vector2(0, -8);
            // A negative inset makes the glow 5 units larger than the bar on every side. It is
            // created first, so it draws behind the border, and it stays transparent until the bar
            // is full.
            _chargeGlow = Img("Glow", barC, new Color(1, 1, 1, 0), false); Inset(_chargeGlow, -5);
            _chargeBorder = Img("Border", barC, Gold, true);
            var bgC = Img("Bg", barC, new Color(.03f, .03f, .06f, .92f), true); Inset(bgC, 2);
            var fill = Img("Fill", bgC.rectTransform, Color.white, true);
            _chargeFill = fill; _chargeFillRt = fill.rectTransform;
            // Three thin dark ticks mark the 25%, 50% and 75% points of the bar.
            for (int i = 1; i < 4; i++)
            {
                var tk = Img("Tick" + i, bgC.rectTransform, new Color(0, 0, 0, .55f), false).rectTransform;
                tk.anchorMin = new Vector2(i / 4f, 0); tk.anchorMax = new Vector2(i / 4f, 1); tk.pivot = new Vector2(.5f, .5f);
                tk.sizeDelta = new Vector2(2, 0);
            }
            _chargeValue = Label("Value", cg, 22, TextAnchor.LowerCenter, new Color(.9f, .92f, 1f));
            var cv = _chargeValue.rectTransform; cv.anchorMin = new Vector2(0, 0); cv.anchorMax = new Vector2(1, 0); cv.pivot = new Vector2(.5f, 0); cv.sizeDelta = new Vector2(0, 30); cv.anchoredPosition = Vector2.zero;
        }

        private void Update()
        {
            var hud = Hud.instance;
            // This is true only while the game's own HUD root is active. The boss bar and charge
            // bar are hidden whenever it is off.
            bool hudOn = hud && hud.m_rootObject && hud.m_rootObject.activeInHierarchy; // 遊戲 HUD 顯示中
            float now = Time.unscaledTime;

            // 閃光
            float fe = (now - _flashT0) / _flashLen;
            // fe runs from 0 to 1 over the flash, and alpha falls off as 0.38 times (1 - fe)
            // squared. Halfway through, that gives 0.095.
            _flashImg.color = fe >= 0f && fe < 1f ? new Color(_flashCol.r, _flashCol.g, _flashCol.b, .38f * (1 - fe) * (1 - fe)) : new Color(0, 0, 0, 0);

            // 字幕
            float t = now - _subT0;
            // The subtitle fades in over 0.15 s and out over its last 0.4 s. For example, with a 4
            // s length at t = 3.8, alpha is 0.5.
            _subGroup.alpha = t >= 0f && t < _subLen ? Mathf.Clamp01(t / .15f) * Mathf.Clamp01((_subLen - t) / .4f) : 0f;
            // Callout：彈入縮放
            float ct = now - _callT0;
            if (ct >= 0f && ct < _callLen)
            {
                _callGroup.alpha = Mathf.Clamp01(ct / .05f) * Mathf.Clamp01((_callLen - ct) / .35f);
                // The callout pops in, shrinking from 1.5x to normal size over its first 0.15 s.
                _callRt.localScale = Vector3.one * Mathf.Lerp(1.5f, 1f, Mathf.Clamp01(ct / .15f));
            }
            else _callGroup.alpha = 0f;
            // Boss：只在 HUD 顯示時出現
            _bossGroup.alpha = Mathf.MoveTowards(_bossGroup.alpha, now < _bossUntil && hudOn ? 1 : 0, Time.unscaledDeltaTime / .25f);
            // 章節卡
            float bt = now - _banT0;
            if (bt >= 0f && bt < _banLen)
            {
                _banGroup.alpha = Mathf.Clamp01(bt / .06f) * Mathf.Clamp01((_banLen - bt) / .45f);
                // The banner shrinks from 1.7x to normal over 0.18 s, while alpha fades in over
                // 0.06 s and out over the last 0.45 s.
                _banRt.localScale = Vector3.one * Mathf.Lerp(1.7f, 1f, Mathf.Clamp01(bt / .18f));
            }
            else _banGroup.alpha = 0f;
            // Toast
            float tt = now - _toastT0;
            float tAlpha = 0f;
            if (tt >= 0f && tt < _toastLen)
                tAlpha = Mathf.Clamp01(tt / .12f) * Mathf.Clamp01((_toastLen - tt) / .35f);
            _toastGroup.alpha = hudOn || tt < _toastLen ? tAlpha : 0f;
            // The toast slides up 10 units into place over its first 0.15 s.
            _toastRt.anchoredPosition = new Vector2(0, Mathf.Lerp(-10f, 0f, Mathf.Clamp01(tt / .15f)));
            // 蓄力條（只在 HUD 顯示時出現）
            bool cOn = now < _chargeUntil && hudOn;
            // MoveTowards fades the bar in over 0.08 s and out over 0.2 s, whatever the frame
            // rate.
            _chargeGroup.alpha = Mathf.MoveTowards(_chargeGroup.alpha, cOn ? 1 : 0, Time.unscaledDeltaTime / (cOn ? .08f : .2f));
            // Once the bar is fully hidden, fill and colour updates stop. This is the last step of
            // Update, so nothing else is skipped.
            if (_chargeGroup.alpha <= 0f) return;
            _chargeFillRt.anchorMin = Vector2.zero;
            // The fill width eases toward _pct at a rate of 18 per second. The anchors are reset
            // each frame so the fill keeps its left edge and full height.
            _chargeFillRt.anchorMax = new Vector2(Mathf.Lerp(_chargeFillRt.anchorMax.x, _pct, Time.unscaledDeltaTime * 18f), 1);
            _chargeFillRt.offsetMin = _chargeFillRt.offsetMax = Vector2.zero;
            Color cA = _red ? new Color(.75f, .12f, .12f) : new Color(.15f, .35f, .85f);
            Color cB = _red ? new Color(1f, .55f, .25f) : new Color(.55f, .9f, 1f);
            // pulse swings between 0 and 1 at 14 radians per second, but only when the bar is
            // full; otherwise it stays 0.
            float pulse = _full ? 0.5f + 0.5f * Mathf.Sin(now * 14f) : 0f;
            // The fill blends from the dark to the light shade of the current colour set as charge
            // grows, and is washed up to 55% toward white at the pulse peak.
            _chargeFill.color = Color.Lerp(Color.Lerp(cA, cB, _pct), Color.white, pulse * .55f);
            // Below full, the border tints by up to 35% with the charge; once full, it pulses
            // between 60% and 100% tint.
            _chargeBorder.color = Color.Lerp(Gold, _red ? new Color(1f, .5f, .3f) : new Color(.6f, .95f, 1f), _full ? .6f + pulse * .4f : _pct * .35f);
            Color g = _red ? new Color(1f, .35f, .2f) : new Color(.4f, .85f, 1f);
            // The glow appears only when full, with alpha pulsing between 0.25 and 0.6.
            g.a = _full ? 0.25f + pulse * 0.35f : 0f;
            _chargeGlow.color = g;
        }

        // ---------- 小工具 ----------
        internal static RectTransform Rect(string n, Transform parent, Vector2 anchor, Vector2 size)
        {
            // Creates a fixed-size rect centred on a single anchor point of its parent.
            var go = new GameObject(n, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving its
            // world position.
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = anchor; r.pivot = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = Vector2.zero;
            return r;
        }
        internal static Image Img(string n, Transform parent, Color c, bool stretch = true, bool raycast = false)
        {
            var go = new GameObject(n, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // Raycasts are off unless asked for, so the overlay never blocks clicks meant for the game UI.
            var i = go.GetComponent<Image>(); i.color = c; i.raycastTarget = raycast;
            if (stretch) Stretch(i.rectTransform, 0);
            return i;
        }
        /// <summary>
        /// Forwards to the Transform overload with the same arguments.
        /// </summary>
        internal static Image Img(string n, RectTransform parent, Color c, bool stretch = true, bool raycast = false) { return Img(n, (Transform)parent, c, stretch, raycast); }
        internal static Text Label(string n, Transform parent, int size, TextAnchor al, Color c)
        {
            var go = new GameObject(n, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = CjkFont; // Valheim 字型沒有 CJK 字形；動態 OS 字型可支援
            t.fontSize = size; t.alignment = al; t.color = c; t.raycastTarget = false;
            // Overflow modes let text run past its rect instead of wrapping or being cut off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.fontStyle = FontStyle.Bold;
            // Each label gets a thin black outline; callers that want a heavier edge change
            // effectDistance afterwards.
            var o = go.AddComponent<Outline>(); o.effectColor = new Color(0, 0, 0, .95f); o.effectDistance = new Vector2(1.6f, -1.6f);
            return t;
        }
        internal static void Stretch(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // A positive inset shrinks the rect inside its parent on every side, and a negative
            // inset grows it past the parent's edges.
            r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
        }
        internal static void Inset(Image i, float v) { Stretch(i.rectTransform, v); }
    }
}
