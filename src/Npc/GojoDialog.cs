/*
 * Loads categorized boss voice lines once from a pipe-separated text file and hands out a random
 * line per category. It also runs a single, lazily built NPC dialog overlay with a main page, a
 * challenge page and a guide page. Open resets the page and note, Refresh redraws the text and up
 * to four buttons from _page, and OnButton changes that state and then calls Refresh. While the
 * dialog is open, Update closes it when the player dies, moves away or presses Escape. IsOpen is
 * the shared flag that the Harmony patches read to free the cursor and to block look and game
 * input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using JujutsuValheim.Core;
using JujutsuValheim.UI;
using JujutsuValheim.Combat;

namespace JujutsuValheim.Npc
{
    /// <summary>boss_lines.txt 每行一句（類型|音檔|台詞|音量），依類型隨機取一句。</summary>
    public class BossLine { public string clip, text; public float vol = 1f; }

    /// <summary>
    /// Category lookup with a per-category memory of the last index picked; Pick triggers the lazy
    /// Load on first use.
    /// </summary>
    public static class BossLines
    {
        /// <summary>
        /// Null means not loaded yet; once created it stays non-null, so a missing or unreadable
        /// file leaves an empty map for the rest of the session.
        /// </summary>
        private static Dictionary<string, List<BossLine>> _map;
        // 每個類型上一次抽到的 index，避免連續兩次同一句
        private static readonly Dictionary<string, int> _last = new Dictionary<string, int>();

        private static void Load()
        {
            if (_map != null) return;
            // Created before the try block so Pick can always query it, even if reading the file
            // throws.
            _map = new Dictionary<string, List<BossLine>>();
            try
            {
                string p = Path.Combine(VFX.AudioBank.Dir, "boss_lines.txt");
                if (!File.Exists(p)) { Log.Warn("boss_lines.txt not found: " + p); return; }
                foreach (var raw in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    string[] c = l.Split('|');
                    // A line needs at least a category and a clip column; a line like "taunt"
                    // alone is skipped.
                    if (c.Length < 2) continue;
                    string cat = c[0].Trim();
                    // Repeated categories append to the same list in file order.
                    if (!_map.TryGetValue(cat, out List<BossLine> list)) _map[cat] = list = new List<BossLine>();
                    float volume = 1f;
                    // A failed parse sets volume to 0, and a negative or zero volume falls back to 1
                    // on the next line. So a missing or bad fourth column gives a volume of 1.
                    if (c.Length > 3) float.TryParse(c[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out volume);
                    // Example: "taunt|gojo_01|Hi|0.8" gives clip gojo_01, text Hi, vol 0.8, while
                    // "taunt|gojo_02" gives empty text and vol 1.
                    list.Add(new BossLine { clip = c[1].Trim(), text = c.Length > 2 ? c[2].Trim() : "", vol = volume > 0f ? volume : 1f });
                }
                // Counts every line across all categories for the summary log.
                int n = 0;
                foreach (var kv in _map) n += kv.Value.Count;
                Log.Info($"Boss lines loaded: {n} in {_map.Count} categories");
            }
            catch (Exception e) { Log.Warn("boss_lines.txt load failed: " + e.Message); }
        }

        /// <summary>取某類型裡的一句。沒東西回 null。</summary>
        public static BossLine Pick(string category)
        {
            Load();
            // Returns null for an unknown category or one with no lines.
            if (!_map.TryGetValue(category, out List<BossLine> list) || list.Count == 0) return null;
            // The integer overload excludes the upper bound, so i is a valid index.
            int i = UnityEngine.Random.Range(0, list.Count);
            // If the roll repeats the last index, step to the next one with wraparound; with 3
            // lines, last 2 and a roll of 2, i becomes 0. A single-line category always repeats.
            if (list.Count > 1 && _last.TryGetValue(category, out int lastIdx) && lastIdx == i)
                i = (i + 1) % list.Count;
            _last[category] = i;
            return list[i];
        }
    }

    /// <summary>
    /// 點五條悟後的對話 UI：咒力覺醒、解封獄門疆挑戰（消耗素材）、新手指南。
    /// </summary>
    public class GojoDialog : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance; Unity's bool check treats a destroyed object as missing, so Open
        /// rebuilds it.
        /// </summary>
        private static GojoDialog _i;
        public static bool IsOpen { get; private set; }

        private Transform _npc;
        private Text _title;
        private Text _body;
        private readonly List<Button> _buttons = new List<Button>();
        private readonly List<Text> _buttonLabels = new List<Text>();
        /// <summary>
        /// 0 is the main page, 1 the challenge page, 2 the guide; OnButton reads it to decide what
        /// each button index means.
        /// </summary>
        private int _page;
        /// <summary>
        /// Index into Guide for page 2, reset to 0 whenever the guide is entered from the main
        /// page.
        /// </summary>
        private int _guide;
        /// <summary>
        /// Status message appended under the body text; cleared on every page change.
        /// </summary>
        private string _note = "";

        private class Mat { public string key; public int amount; public Mat(string k, int a) { key = k; amount = a; } }
        /// <summary>
        /// Challenge cost, used for the on-screen list, the HaveAll check and the removal, so
        /// editing it changes all three together.
        /// </summary>
        private static readonly Mat[] Materials = {
            new Mat("$item_wood", 50), new Mat("$item_stone", 30), new Mat("$item_leatherscraps", 10),
            new Mat("$item_flint", 10), new Mat("$item_resin", 10)
        };

        private static readonly Color Gold = new Color(0.55f, 0.43f, 0.22f, 1f);
        /// <summary>
        /// One entry per guide page; GuideRefresh and OnButton use its Length for the page counter
        /// and wraparound.
        /// </summary>
        private static readonly string[] Guide =
        {
            // ① 咒力與術式
            L.T("<b>① 咒力與術式</b>\n先找我「咒力覺醒」，左下角會出現咒力條。\n穿上五條悟整套裝備（眼罩、高領服、護腿、披肩）並拿著「無下限術式」：\n・左鍵＝蒼（按住蓄力）　・右鍵＝赫　・中鍵＝無量空處\n・蒼與赫相撞＝茈。咒力用完要等它回復。\n裝備要打贏我之後才拿得到。"),
            // ② 挑戰五條悟
            L.T("<b>② 挑戰五條悟</b>\n帶齊素材來找我「解封獄門疆」。\n・我有「無限」護盾、反轉術式，血量剩 30% 會狂暴。\n・每打倒一隻原版 Boss（甚爾的刀痕），我就變弱一點，最多 7 隻。\n・你倒下或離開結界太久，戰鬥就結束。\n打贏我才能去挑戰宿儺。"),
            // ③ 宿儺的手指
            L.T("<b>③ 宿儺的手指</b>\n世界上有 20 根宿儺手指，分在約 8 個地點，地圖上有「宿儺手指」標記。\n・靠近時畫面四周會泛紅（手指雷達），越近越紅。\n・撿起時會引來一波咒靈。\n・帶在身上：每根 傷害 +2%、移速 +1%、咒力上限 +5%。\n・交給出生處的虎杖悠仁「保管」或「餵食」，都算進宿儺的強度。"),
            // ④ 宿儺攻略
            L.T("<b>④ 宿儺攻略</b>\n找虎杖選「挑戰宿儺」（要先打贏我）。手指越多，宿儺越強。\n・<color=#ff9a9a>解</color>：地上出現細線就快離開線上。\n・<color=#ff9a9a>開</color>：火球有預警圈，橫向閃開。\n・<color=#ff9a9a>捌</color>：他貼身伸手時，立刻翻滾或拉開 3 公尺以上。\n・<color=#ff9a9a>斬斷世界</color>：擋不住，只能在虛線合上的瞬間<b>翻滾</b>。\n・血量越低越兇：會開領域、叫出式神。\n・別只用同一種攻擊，換著打。"),
            // ⑤ 其他
            L.T("<b>⑤ 其他</b>\n・虎杖那邊可以切換宿儺戰難度（簡單／普通／困難）。\n・打贏宿儺有評價：沒倒下又快＝S，獎勵最多。\n・挑戰宿儺時倒下：裝備（墓碑）會出現在出生處，宿儺會回滿血。\n・打贏宿儺後會回到出生處。")
        };

        public static void Open(Transform npc)
        {
            if (!_i)
            {
                // Kept across scene loads so the same canvas is reused.
                var go = new GameObject("JJK_GojoDialog");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Higher sorting orders draw over lower ones, so this overlay sits above overlay
                // canvases with a lower order.
                canvas.sortingOrder = 95;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // 0.5 blends width-based and height-based scaling equally against the 1920x1080
                // reference.
                scaler.matchWidthOrHeight = 0.5f;
                go.AddComponent<GraphicRaycaster>();
                _i = go.AddComponent<GojoDialog>();
                // Layout is built only once, when the instance is created.
                _i.Build();
            }
            // Every open starts on the main page with no note, whatever page was showing at the
            // last close.
            _i._npc = npc;
            _i._page = 0;
            _i._note = "";
            _i.Refresh();
            _i.gameObject.SetActive(true);
            IsOpen = true;
        }

        public static void Close()
        {
            // Cleared before touching the instance, so the input patches release control even if
            // the instance is gone.
            IsOpen = false;
            if (_i) _i.gameObject.SetActive(false);
        }

        private void Build()
        {
            // A 900x760 panel centered on screen, which holds the title, body and buttons.
            var panel = JJKHud.Rect("Panel", transform, new Vector2(0.5f, 0.5f), new Vector2(900, 760));
            JjkStyle.Panel(panel, -84);

            _title = JJKHud.Label("Title", panel, 40, TextAnchor.UpperCenter, JjkStyle.Paper);
            var tr = _title.rectTransform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1);
            tr.pivot = new Vector2(0.5f, 1); tr.anchoredPosition = new Vector2(0, -22); tr.sizeDelta = new Vector2(0, 56);

            _body = JJKHud.Label("Body", panel, 24, TextAnchor.UpperLeft, Color.white);
            _body.fontStyle = FontStyle.Normal;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            var br = _body.rectTransform;
            br.anchorMin = new Vector2(0, 0); br.anchorMax = new Vector2(1, 1);
            // Body insets leave 90 units at the top for the title and 272 at the bottom for the
            // button stack.
            br.offsetMin = new Vector2(72, 272); br.offsetMax = new Vector2(-72, -90);

            // 四個選項按鈕（用不到的就隱藏）
            for (int i = 0; i < 4; i++)
            {
                var rt = JJKHud.Rect("Button" + i, panel, new Vector2(0.5f, 0f), new Vector2(560, 50));
                // Buttons are anchored to the panel bottom at y 184, 126, 68 and 10, which is 58
                // units apart.
                rt.anchoredPosition = new Vector2(0, 184 - i * 58);
                var bg = JjkStyle.Button(rt);
                var btn = rt.gameObject.AddComponent<Button>();
                btn.targetGraphic = bg;
                var colors = btn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.5f, 1.35f, 1f);
                colors.pressedColor = new Color(0.7f, 0.7f, 0.7f);
                colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 1f);
                btn.colors = colors;
                var t = JJKHud.Label("Label", rt, 26, TextAnchor.MiddleCenter, Color.white);
                JJKHud.Stretch(t.rectTransform, 4f);
                // Copies the loop variable so each listener captures its own index rather than the
                // final value of i.
                int idx = i;
                btn.onClick.AddListener(() => OnButton(idx));
                _buttons.Add(btn);
                _buttonLabels.Add(t);
            }
        }

        private void SetButton(int i, string text, bool enabled = true)
        {
            // A null label hides the button, and the enabled flag is ignored in that case.
            _buttons[i].gameObject.SetActive(text != null);
            if (text == null) return;
            _buttonLabels[i].text = text;
            _buttons[i].interactable = enabled;
        }

        private static int Have(string key)
        {
            // With no local player the count is 0, so HaveAll returns false.
            var p = Player.m_localPlayer;
            if (!p) return 0;
            return p.GetInventory().CountItems(key);
        }

        private static bool HaveAll()
        {
            // True only if every material meets its amount; stops at the first shortfall.
            foreach (var m in Materials) if (Have(m.key) < m.amount) return false;
            return true;
        }

        private static string Name(string key)
        {
            // Falls back to the raw key when Localization has not been created yet.
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }

        private void Refresh()
        {
            var p = Player.m_localPlayer;
            // Awakening is detected by the presence of the custom-data key alone; its value is not
            // read.
            bool awakened = p && p.m_customData != null && p.m_customData.ContainsKey("jjk_awakened");

            _title.text = Core.L.T("五條悟");
            // The guide page has its own title and buttons, so it skips the rest.
            if (_page == 2) { GuideRefresh(); return; }
            if (_page == 0)
            {
                _body.text = awakened
                    ? Core.L.T("喲，又見面了。\n\n想挑戰我的話，就帶著素材來解封獄門疆吧。先說好——我可不會手下留情。")
                    : Core.L.T("喲，新來的？\n\n這片大地可不太平。想要一點力量嗎？我可以幫你喚醒體內的咒力。\n（一次就好，不收費。）");
                if (_note != "") _body.text += "\n\n" + _note;

                // The awakening button stays visible but is disabled once the key exists.
                SetButton(0, awakened ? Core.L.T("咒力已覺醒") : Core.L.T("咒力覺醒"), !awakened);
                SetButton(1, Core.L.T("解封獄門疆（挑戰）"));
                SetButton(2, Core.L.T("新手指南（玩法說明）"));
                SetButton(3, Core.L.T("離開"));
            }
            else
            {
                string body = Core.L.T("<b>難度：★★★★★　極難</b>\n<color=#ff8888>警告：裝備不足的話，你會被打爆。這是吊你胃口的陷阱。</color>\n");
                // Drives the listed reductions; for example, 4 defeats show life −28% and damage
                // −24% plus the extra labels for thresholds 3 and 4, with the threshold-5 label
                // still hidden.
                int defeated = GojoBoss.DefeatedCount();
                body += Core.L.F("<color=#bbbbff>甚爾的刀痕（已擊敗原版 Boss {0} / 7）：</color> ", defeated);
                for (int i = 0; i < GojoBoss.WeakKeys.Length; i++)
                {
                    // Without a ZoneSystem, every key is shown as not set (grey).
                    bool on = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GojoBoss.WeakKeys[i]);
                    body += "<color=" + (on ? "#88ff88" : "#777777") + ">" + Core.L.T(GojoBoss.WeakNames[i]) + "</color> ";
                }
                body += Core.L.F("\n  生命 −{0}%　傷害 −{1}%", Mathf.RoundToInt(7f * defeated), Mathf.RoundToInt(6f * defeated))
                     + (defeated >= 3 ? Core.L.T("　無限減弱") : "") + (defeated >= 4 ? Core.L.T("　反轉術式失效") : "") + (defeated >= 5 ? Core.L.T("　領域失效") : "")
                     + Core.L.T("\n\n所需素材（每次挑戰消耗）：\n");
                // Accumulates the same condition as HaveAll, computed inline while building the
                // colored list.
                bool ok = true;
                foreach (var m in Materials)
                {
                    int have = Have(m.key);
                    bool enough = have >= m.amount;
                    ok &= enough;
                    body += $"  <color={(enough ? "#88ff88" : "#ff8888")}>{Name(m.key)}　{have} / {m.amount}</color>\n";
                }
                _body.text = body + (_note != "" ? "\n" + _note : "");

                SetButton(0, Core.L.T("獻上素材，解封獄門疆（開始戰鬥）"), ok);
                SetButton(1, Core.L.T("返回"));
                SetButton(2, null);
                SetButton(3, null);
            }
        }

        private void GuideRefresh()
        {
            // Shown one-based, so the first page reads 1 / 5 with the current five entries.
            _title.text = Core.L.F("新手指南　{0} / {1}", _guide + 1, Guide.Length);
            _body.text = Guide[_guide];
            // On the last page, button 0 offers a jump to the first, which matches the modulo in
            // OnButton.
            SetButton(0, _guide < Guide.Length - 1 ? Core.L.T("下一頁") : Core.L.T("回到第一頁"));
            SetButton(1, _guide > 0 ? Core.L.T("上一頁") : Core.L.T("到最後一頁"));
            SetButton(2, Core.L.T("返回"));
            SetButton(3, null);
        }

        /// <summary>
        /// The meaning of each button index depends on _page; any path that does not close ends in
        /// Refresh.
        /// </summary>
        private void OnButton(int i)
        {
            var p = Player.m_localPlayer;
            // Without a local player nothing can be granted or charged, so the dialog just closes.
            if (!p) { Close(); return; }

            if (_page == 2)
            {
                // Adding Length before the modulo keeps it non-negative; from page 0, going back
                // gives (0+5-1)%5 = 4.
                if (i == 0) _guide = (_guide + 1) % Guide.Length;
                else if (i == 1) _guide = (_guide + Guide.Length - 1) % Guide.Length;
                else { _page = 0; _note = ""; }
            }
            else if (_page == 0)
            {
                if (i == 0)
                {
                    // Awakening is granted and the note is set; the page stays 0, so Refresh shows
                    // the awakened text and the disabled button.
                    Awakening.Grant(p);
                    _note = Core.L.T("<color=#88ddff>咒力覺醒完成。</color>");
                    JJKHud.Toast(Core.L.T("咒力覺醒"), ToastKind.Good);
                }
                else if (i == 1) { _page = 1; _note = ""; }
                else if (i == 2) { _page = 2; _guide = 0; _note = ""; }
                else { Close(); return; }
            }
            else
            {
                if (i == 0)
                {
                    // The boss component lives on the NPC transform; if it is missing or not Idle,
                    // no materials are taken.
                    var boss = _npc ? _npc.GetComponent<GojoBoss>() : null;
                    if (!boss || boss.State != BossState.Idle)
                    {
                        _note = Core.L.T("<color=#ffdd88>他現在正在戰鬥。</color>");
                    }
                    else if (!HaveAll())
                    {
                        _note = Core.L.T("<color=#ff8888>素材不足。</color>");
                    }
                    else
                    {
                        // Materials are removed only after HaveAll has passed, then the fight is
                        // requested and the dialog closes without a Refresh.
                        var inv = p.GetInventory();
                        foreach (var m in Materials) inv.RemoveItem(m.key, m.amount);
                        GojoBoss.RequestStart(boss);
                        JJKHud.Toast(Core.L.T("獄門疆解封！"), ToastKind.Warn);
                        Close();
                        return;
                    }
                }
                else { _page = 0; _note = ""; }
            }
            // Redraws the current page after any state change above.
            Refresh();
        }

        /// <summary>
        /// Runs only while the GameObject is active, because Close deactivates it.
        /// </summary>
        private void Update()
        {
            var p = Player.m_localPlayer;
            // Closes when the player dies, moves more than 8 units from the NPC, or the NPC
            // transform is destroyed.
            if (!p || p.IsDead() || !_npc || Vector3.Distance(p.transform.position, _npc.position) > 8f
                || UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            { Close(); return; }

            // 遊戲每幀會把鼠標鎖回畫面中央，對話框開著時要強制釋放，否則按不到按鈕
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The challenge page is rebuilt every frame so inventory counts and defeat keys stay
            // current.
            if (_page == 1) Refresh();
        }

        // 在所有會改鼠標狀態的事件之後再強制釋放
        private void LateUpdate()
        {
            // Guards against a frame after Close but before deactivation takes effect.
            if (!IsOpen) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Shared by both camera postfixes; frees the cursor when this dialog or ItadoriDialog is open.
    /// </summary>
    internal static class DialogCursor
    {
        public static void Free()
        {
            if (GojoDialog.IsOpen || Fingers.ItadoriDialog.IsOpen)
            { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }
    }

    [HarmonyPatch]
    internal static class DialogCursorMouseCapture
    {
        /// <summary>
        /// Returning false from Prepare makes Harmony skip this patch when the method is not found.
        /// </summary>
        static bool Prepare() => AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
        static void Postfix() => DialogCursor.Free();
    }

    [HarmonyPatch]
    internal static class DialogCursorLateUpdate
    {
        /// <summary>
        /// Same optional patching as above, applied after the camera's LateUpdate instead.
        /// </summary>
        static bool Prepare() => AccessTools.Method(typeof(GameCamera), "LateUpdate") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(GameCamera), "LateUpdate");
        static void Postfix() => DialogCursor.Free();
    }

    /// <summary>對話框打開時跳過 Player.SetMouseLook，鎖住視角</summary>
    [HarmonyPatch]
    internal static class DialogLocksLook
    {
        static System.Reflection.MethodBase Target() => AccessTools.Method(typeof(Player), "SetMouseLook");
        static bool Prepare() => Target() != null;
        static System.Reflection.MethodBase TargetMethod() => Target();

        /// <summary>
        /// Returning false skips the original SetMouseLook, so the camera does not turn while
        /// either dialog is open.
        /// </summary>
        static bool Prefix()
        {
            return !GojoDialog.IsOpen && !Fingers.ItadoriDialog.IsOpen;
        }
    }

    /// <summary>對話框打開或被暈眩時，PlayerController.TakeInput 回傳 false</summary>
    [HarmonyPatch]
    internal static class DialogLocksLookController
    {
        static System.Reflection.MethodBase Target() => AccessTools.Method(typeof(PlayerController), "TakeInput");
        static bool Prepare() => Target() != null;
        static System.Reflection.MethodBase TargetMethod() => Target();

        /// <summary>
        /// Overrides the result after the original runs, so input is refused while a dialog is open
        /// or the player is stunned.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (GojoDialog.IsOpen || Fingers.ItadoriDialog.IsOpen || Combat.BossControl.Stunned)
                __result = false;
        }
    }

    /// <summary>對話框打開或被暈眩時擋掉遊戲輸入</summary>
    [HarmonyPatch]
    internal static class DialogBlocksInput
    {
        /// <summary>
        /// Same optional patch pattern, applied to Player.TakeInput so both input checks agree.
        /// </summary>
        static bool Prepare() => AccessTools.Method(typeof(Player), "TakeInput") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Player), "TakeInput");
        static void Postfix(ref bool __result)
        {
            if (GojoDialog.IsOpen || Fingers.ItadoriDialog.IsOpen || BossControl.Stunned) __result = false;
        }
    }
}
