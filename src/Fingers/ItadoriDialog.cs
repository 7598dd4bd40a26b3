/*
 * Drives a single, lazily built dialog panel for talking to Itadori about Sukuna's fingers. Open
 * creates the canvas and six buttons once and then only shows it again. Each time it resets the
 * note and guide flag and calls Refresh, which rebuilds the title, body and button states from
 * FingerWorld counters. OnButton routes a click by its index to store, retrieve, feed, difficulty,
 * challenge or leave, then calls Refresh again. OpenGuide switches to a two-button mode used after
 * the fight. Update closes the panel on Escape, on losing the NPC or player, or when they drift
 * apart.
 */
using JujutsuValheim.Core;
using JujutsuValheim.UI;
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.Fingers
{
    /// <summary>虎杖悠仁的 RPG 風對話面板（單例），選項按鈕。</summary>
    public class ItadoriDialog : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance. Unity's null check treats a destroyed object as false, so Open
        /// would rebuild the panel after such a loss.
        /// </summary>
        private static ItadoriDialog _i;
        /// <summary>
        /// Static flag read by Update and LateUpdate. It is set only by Open and cleared only by
        /// Close.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private Transform _npc;
        private Text _title, _body;
        private bool _guide;
        private readonly System.Collections.Generic.List<Button> _buttons = new System.Collections.Generic.List<Button>();
        private readonly System.Collections.Generic.List<Text> _labels = new System.Collections.Generic.List<Text>();
        private string _note = "";

        private static readonly Color Gold = new Color(0.55f, 0.43f, 0.22f, 1f);

        /// <summary>打贏宿儺後：送回出生地的版本。</summary>
        public static void OpenGuide(Transform npc)
        {
            // Open resets _guide to false and refreshes, so the guide flag must be set after it
            // and Refresh called again.
            Open(npc);
            _i._guide = true;
            _i.Refresh();
        }

        public static void Open(Transform npc)
        {
            if (!_i)
            {
                var go = new GameObject("JJK_ItadoriDialog");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sort order 95 puts the panel above overlay canvases with lower orders.
                canvas.sortingOrder = 95;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;
                go.AddComponent<GraphicRaycaster>();
                _i = go.AddComponent<ItadoriDialog>();
                _i.Build();
            }
            _i._npc = npc;
            _i._note = "";
            _i._guide = false;
            _i.Refresh();
            _i.gameObject.SetActive(true);
            IsOpen = true;
        }

        public static void Close()
        {
            IsOpen = false;
            if (_i) _i.gameObject.SetActive(false);
        }

        private void Build()
        {
            var panel = JJKHud.Rect("Panel", transform, new Vector2(0.5f, 0.5f), new Vector2(900, 850));
            JjkStyle.Panel(panel, -84);

            _title = JJKHud.Label("Title", panel, 40, TextAnchor.UpperCenter, JjkStyle.Paper);
            var ttr = _title.rectTransform;
            ttr.anchorMin = new Vector2(0, 1); ttr.anchorMax = new Vector2(1, 1);
            ttr.pivot = new Vector2(0.5f, 1); ttr.anchoredPosition = new Vector2(0, -22);
            ttr.sizeDelta = new Vector2(0, 56);

            _body = JJKHud.Label("Body", panel, 24, TextAnchor.UpperLeft, Color.white);
            _body.fontStyle = FontStyle.Normal;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            var btr = _body.rectTransform;
            btr.anchorMin = new Vector2(0, 0); btr.anchorMax = new Vector2(1, 1);
            // The 413-unit bottom inset leaves room for the six buttons stacked below the text.
            btr.offsetMin = new Vector2(72, 413); btr.offsetMax = new Vector2(-72, -90);

            for (int i = 0; i < 6; i++)
            {
                // The loop variable is shared by every lambda. Copying it gives each listener its
                // own index; otherwise every button would report 6.
                int idx = i;
                var brt = JJKHud.Rect("Button" + i, panel, new Vector2(0.5f, 0), new Vector2(620, 50));
                // Anchored to the panel's bottom centre with a 58-unit step: button 0 sits at y
                // 328 and button 5 at 328 − 290 = 38.
                brt.anchoredPosition = new Vector2(0, 328 - i * 58);
                var img = JjkStyle.Button(brt);
                var btn = brt.gameObject.AddComponent<Button>();
                btn.targetGraphic = img;
                var cb = btn.colors;
                cb.normalColor = Color.white;
                // Channels above 1 brighten the button image when it is hovered, because
                // ColorBlock tints multiply the graphic's colour.
                cb.highlightedColor = new Color(1.5f, 1.35f, 1.0f);
                cb.pressedColor = new Color(0.7f, 0.7f, 0.7f);
                cb.disabledColor = new Color(0.45f, 0.45f, 0.45f, 1f);
                btn.colors = cb;
                var lb = JJKHud.Label("Label", brt, 26, TextAnchor.MiddleCenter, Color.white);
                JJKHud.Stretch(lb.rectTransform, 4);
                btn.onClick.AddListener(() => OnButton(idx));
                _buttons.Add(btn);
                _labels.Add(lb);
            }
        }

        /// <summary>
        /// Passing null text hides the button, and nothing else is changed. The enabled flag only
        /// matters for a visible button.
        /// </summary>
        private void Set(int i, string text, bool enabled = true)
        {
            _buttons[i].gameObject.SetActive(text != null);
            if (text == null) return;
            _labels[i].text = text;
            _buttons[i].interactable = enabled;
        }

        private void Refresh()
        {
            if (_guide)
            {
                // 打贏後：只剩送出生地與先留下
                _title.text = L.T("虎杖悠仁");
                _body.text = L.T("你打贏宿儺了！太厲害了……\n\n地上掉了不少東西，記得先把<color=#ffd27f>獎勵和裝備</color>都撿起來。\n\n準備好了再跟我說，我帶你<color=#ffd27f>回到出生處</color>。\n\n<color=#aaaaaa>（我會在這裡等 5 分鐘。）</color>");
                Set(0, L.T("回到出生處"));
                Set(1, L.T("再留一下（先撿東西）"));
                // Guide mode uses only the first two buttons, so the other four are hidden.
                for (int i = 2; i < 6; i++) Set(i, null);
                return;
            }

            int carried = FingerWorld.Carried(Player.m_localPlayer);
            int stored = FingerWorld.Stored, fed = FingerWorld.Fed, col = FingerWorld.Collected;
            _title.text = L.T("虎杖悠仁");
            string body = L.T("喔，是你啊。\n\n我身體裡住著那傢伙……不過我可以幫你保管他的手指，有我看著，比放在你身上安全。\n\n");
            body += L.F("<color=#ffd27f>已收集：{0} / 20</color>（保管 {1}　已餵食 {2}）\n身上帶著：{3} 根\n", col, stored, fed, carried);
            // Strength is a fraction, so a value of 0.45 rounds to 45%. The full-version label
            // appears once the collected count reaches Total.
            body += L.F("<color=#ff9a9a>宿儺的強度：{0}%</color>　", Mathf.RoundToInt(FingerWorld.Strength * 100f)) + (col >= FingerWorld.Total ? L.T("<color=#ff6a6a>完整版</color>") : L.T("弱化版（手指越多越強）")) + "\n";
            body += L.T("<color=#aaaaaa>保管的手指不招咒靈、不給加成，但算進 20 根；餵食的手指不能取回。帶在身上的手指有加成。</color>");
            // The note from the last action is shown under the stats. Open clears it.
            if (_note != "") body += "\n\n" + _note;
            _body.text = body;

            // 按鈕
            Set(0, carried > 0 ? L.F("保管身上全部手指（{0}）", carried) : L.T("保管手指（身上沒有）"), carried > 0 && col < FingerWorld.Total);
            // Retrieve stays greyed out until at least one finger is stored. Store and feed above
            // are also disabled once the collection is complete.
            Set(1, L.T("取回 1 根保管的手指"), stored > 0);
            Set(2, L.T("餵給宿儺（消耗 1 根）"), carried > 0 && col < FingerWorld.Total);
            bool beaten = Npc.GojoBoss.Beaten;
            // The challenge button can only be pressed after the Gojo boss is beaten. Its text
            // changes between the full and the weakened fight.
            Set(3, !beaten ? L.T("挑戰宿儺（需先打贏五條悟）") : (col >= FingerWorld.Total ? L.T("挑戰完整版宿儺（傳送到宿儺所在地）")
                                  : L.F("挑戰宿儺（強度 {0}%，傳送到宿儺所在地）", Mathf.RoundToInt(FingerWorld.Strength * 100f))), beaten);
            Set(4, L.F("宿儺戰難度：{0}（點擊切換）", FingerWorld.DiffName));
            Set(5, L.T("離開"));
        }

        private void OnButton(int i)
        {
            var p = Player.m_localPlayer;
            // Without a local player no action can apply, so the dialog just closes.
            if (!p) { Close(); return; }
            // In guide mode every button closes the dialog, and only button 0 sends the player
            // home.
            if (_guide)
            {
                Close();
                if (i == 0) ItadoriGuide.GoHome(p);
                return;
            }
            if (i == 5) { Close(); return; }
            // Difficulty cycles 0 → 1 → 2 → 0. The note tells the player it applies to the next
            // fight.
            if (i == 4) { FingerWorld.Difficulty = (FingerWorld.Difficulty + 1) % 3; _note = L.F("難度改為「{0}」（下次開戰生效）。", FingerWorld.DiffName); Refresh(); return; }
            // The dialog is closed before teleporting so the distance check in Update doesn't
            // close it mid-jump.
            if (i == 3) { Close(); Challenge(p); return; }
            if (i == 0)               // 保管身上全部
            {
                int moved = 0;
                // Each pass first needs a carried finger and room in the collection. It then
                // removes one finger from the inventory, and only after that succeeds is it
                // stored. The loop stops at the first false result.
                while (FingerWorld.Carried(p) > 0
                    && (FingerWorld.Collected < FingerWorld.Total)
                    && TakeOne(p) && FingerWorld.Store()) moved++;
                _note = L.F("保管了 {0} 根。", moved);
            }
            else if (i == 1)           // 取回
            {
                // A finger is added back only if Retrieve reports success; with no room it is stored again.
                if (FingerWorld.Retrieve()) { if (p.GetInventory().AddItem("JJK_SukunaFinger", 1, 1, 0, 0L, "", false, false) != null) _note = L.T("取回 1 根。"); else FingerWorld.Store(); }
            }
            else if (i == 2)           // 餵食
            {
                // A finger is removed first, and Feed runs only if the removal worked.
                if (TakeOne(p) && FingerWorld.Feed()) _note = L.T("虎杖吞下了一根手指。");
            }
            // Refreshing after every action keeps the counts and button states current.
            Refresh();
        }

        /// <summary>傳送到宿儺所在位置，準備開戰。</summary>
        private static void Challenge(Player p)
        {
            // The challenge window is opened for 180 seconds before the position is checked, so it
            // is set even when the lookup fails.
            Sukuna.SukunaSpawner.ChallengeUntil = Time.time + 180f;
            var pos = FingerWorld.SukunaPos;
            // A zero vector stands for an unknown position.
            if (pos == Vector3.zero) { JJKHud.Toast(L.T("找不到宿儺的位置"), ToastKind.Warn); return; }
            // 城市競技場啟用時改進宿儺的特別房間
            if (Sukuna.CityArena.Active)
            {
                Sukuna.CityArena.Enter(p);
                return;
            }
            // Lands 22 units along +x from Sukuna.
            pos += new Vector3(22f, 0, 0);   // 落在宿儺東側
            // Places the player 1 unit above the solid ground at the target point.
            pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 1f;
            // Turns the player to face Sukuna on arrival.
            p.TeleportTo(pos, Quaternion.LookRotation(FingerWorld.SukunaPos - pos), true);
            Log.Info("Itadori: challenge Sukuna, teleport to " + pos);
        }

        /// <summary>
        /// Scans the inventory for the first stack whose drop prefab is the finger and removes one
        /// from it. Returns false when none is carried.
        /// </summary>
        private static bool TakeOne(Player p)
        {
            var inv = p.GetInventory();
            foreach (var it in inv.GetAllItems())
                if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SukunaFinger" && it.m_stack > 0)
                { inv.RemoveItem(it, 1); return true; }
            return false;
        }

        /// <summary>
        /// LateUpdate runs after every Update, so this second unlock overrides any cursor lock
        /// applied earlier in the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (IsOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        private void Update()
        {
            // 對話開著時強制解鎖游標
            if (IsOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            if (IsOpen)
            {
                // Walking more than 8 units away from the NPC closes the dialog, as do Escape or
                // losing the NPC or player.
                if (UnityEngine.Input.GetKeyDown(KeyCode.Escape) || !_npc || !Player.m_localPlayer
                    || Vector3.Distance(Player.m_localPlayer.transform.position, _npc.position) > 8f) Close();
            }
        }
    }
}
