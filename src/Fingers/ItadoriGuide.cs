/*
 * Handles the aftermath of the Sukuna fight. ItadoriGuide is the NPC that appears afterwards:
 * talking to it opens the dialog in guide mode. Its Update, run only by the network owner every 5
 * seconds, removes it after 300 seconds or when no player is within 150 units. SpawnNear places it
 * beside the closest living player. SukunaLoadCover's Update polls the local player each frame. It
 * first runs any return home scheduled by ScheduleHome. It then shows a full-screen cover when a
 * teleport targets Sukuna's area and fades the cover once the ground there is ready. SpawnHome
 * supplies the destination for both GoHome and the scheduled return.
 */
using System;
using System.Reflection;
using JujutsuValheim.Core;
using JujutsuValheim.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// 打贏宿儺後出現的虎杖悠仁：帶玩家回到出生處；超過 5 分鐘或沒人靠近就離開。
    /// </summary>
    public class ItadoriGuide : ItadoriInteract
    {
        public const string PrefabName = "JJK_ItadoriGuide";
        /// <summary>
        /// Lifetime in seconds, counted from Awake.
        /// </summary>
        public const float Lifetime = 300f;

        private float _born;
        private float _nextCheck;

        public override string GetHoverText()
        {
            return L.T("虎杖悠仁\n[<color=yellow><b>E</b></color>] 交談");
        }

        private void Awake() { _born = Time.time; }

        public override bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The timestamp is written before the hold check, so even a held press counts as an
            // interaction.
            Npc.GojoInteract.LastInteract = Time.time;
            if (hold) return false;
            // Other players' interactions are accepted but open nothing here, since the dialog is
            // local UI.
            if (user != Player.m_localPlayer) return true;
            try { ItadoriDialog.OpenGuide(transform); }
            catch (Exception e) { Log.Warn("Itadori guide dialog failed: " + e); }
            return true;
        }

        /// <summary>把玩家送回出生地。</summary>
        public static void GoHome(Player p)
        {
            // Skipped while a teleport is already underway so two jumps don't overlap.
            if (!p || p.IsTeleporting()) return;
            Vector3 pos = SukunaLoadCover.SpawnHome();
            p.TeleportTo(pos, p.transform.rotation, true);
            JJKHud.Banner(L.T("回到出生處"), L.T("虎杖：辛苦了！"), new Color(1f, 0.85f, 0.5f), 2.5f);
            Log.Info("Itadori guide: player teleported home " + pos);
        }

        private void Update()
        {
            // Checks run at most once every 5 seconds.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 5f;
            var nv = GetComponent<ZNetView>();
            // Only the owner of the network object decides to despawn it, so a single peer issues
            // the destroy.
            if (!nv || !nv.IsValid() || !nv.IsOwner()) return;
            bool nearPlayer = false;
            foreach (var p in Player.GetAllPlayers())
                if (p && Vector3.Distance(p.transform.position, transform.position) < 150f) { nearPlayer = true; break; }
            if (Time.time - _born > Lifetime || !nearPlayer)   // 超過 5 分鐘、或沒人靠近就離開
            {
                Log.Info("Itadori guide despawned");
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>在離宿儺最近的玩家面前召出一個。</summary>
        public static void SpawnNear(Vector3 bossPos)
        {
            try
            {
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PrefabName) : null;
                if (!prefab) { Log.Warn("Itadori guide prefab missing"); return; }
                // 放在最近玩家面前 2.5m、稍偏一側，臉朝向玩家
                Player target = null;
                // Starting at 200 means only players closer than 200 units to the boss count. If
                // there are none, the guide spawns at the boss with no rotation.
                float best = 200f;
                foreach (var pl in Player.GetAllPlayers())
                {
                    if (!pl || pl.IsDead()) continue;
                    float d = Vector3.Distance(pl.transform.position, bossPos);
                    if (d < best) { best = d; target = pl; }
                }
                Vector3 where = bossPos;
                Quaternion rot = Quaternion.identity;
                if (target)
                {
                    Vector3 toward = target.transform.forward;
                    toward.y = 0f;
                    // Looking straight up or down leaves almost no horizontal forward, so world
                    // forward is used instead.
                    if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
                    toward.Normalize();
                    where = target.transform.position + toward * 2.5f + Vector3.Cross(Vector3.up, toward) * 1f;
                    where.y = target.transform.position.y;
                    // The guide stands 2.5 units ahead of the player and 1 unit to their right,
                    // since up × forward points right. It is turned to face back toward them.
                    rot = Quaternion.LookRotation(-toward);
                }
                Object.Instantiate(prefab, where, rot);
                Log.Info("Itadori guide spawned at " + where);
            }
            catch (Exception e) { Log.Warn("Itadori guide spawn failed: " + e.Message); }
        }
    }

    /// <summary>
    /// 傳送到宿儺附近時用宿儺圖片把畫面遮住，等地面載入完再淡出。
    /// </summary>
    public class SukunaLoadCover : MonoBehaviour
    {
        /// <summary>
        /// Reads the player's teleport destination by reflection. It may be null if the field isn't
        /// found, and Update checks for that.
        /// </summary>
        private static readonly FieldInfo TargetPos = typeof(Player).GetField("m_teleportTargetPos",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private Canvas _cv;
        private RawImage _img;
        private Text _txt;
        private CanvasGroup _grp;
        private bool _on;
        private float _shownAt, _readyAt, _alpha;

        private static bool NearSukuna(Vector3 p)
        {
            Vector3 s = FingerWorld.SukunaPos;
            if (s == Vector3.zero) return false;
            // Compares only horizontal distance, squared, against 300² = 90000.
            return (new Vector2(p.x, p.z) - new Vector2(s.x, s.z)).sqrMagnitude < 300f * 300f;
        }

        private void Build()
        {
            var go = new GameObject("JJK_SukunaLoadCover");
            DontDestroyOnLoad(go);
            _cv = go.AddComponent<Canvas>();
            _cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 5000 draws the cover above the dialog's 95.
            _cv.sortingOrder = 5000;
            var sc = go.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            sc.matchWidthOrHeight = 0.5f;
            _grp = go.AddComponent<CanvasGroup>();
            // The cover never blocks input to the game or other UI.
            _grp.blocksRaycasts = false;
            _grp.interactable = false;

            var bg = new GameObject("Bg").AddComponent<Image>();
            bg.transform.SetParent(go.transform, false);
            bg.color = Color.black;
            bg.raycastTarget = false;
            var bgr = bg.rectTransform;
            bgr.anchorMin = Vector2.zero; bgr.anchorMax = Vector2.one;
            bgr.offsetMin = bgr.offsetMax = Vector2.zero;

            _img = new GameObject("Art").AddComponent<RawImage>();
            _img.transform.SetParent(go.transform, false);
            _img.raycastTarget = false;

            _txt = JJKHud.Label("Text", go.transform, 34, TextAnchor.LowerCenter, new Color(1f, 0.85f, 0.85f));
            var rt = _txt.rectTransform;
            rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0); rt.anchoredPosition = new Vector2(0, 60); rt.sizeDelta = new Vector2(0, 80);
        }

        private void Show()
        {
            if (!_cv) Build();
            var tex = VFX.SukunaArt.Pick();
            _img.texture = tex;
            _img.enabled = tex != null;
            if (tex != null)   // 等比例縮放（不壓成 16:9），最長邊不超過螢幕
            {
                var rt = _img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                float maxH = 1080f;
                float w = maxH * tex.width / tex.height;
                // Fits the art to a 1920×1080 frame and keeps its aspect. A 2048×1024 image first
                // gets w = 2160, which is too wide, so it becomes 1920×960. A 1000×1500 image
                // becomes 720×1080.
                if (w > 1920f) { w = 1920f; maxH = w * tex.height / tex.width; }
                rt.sizeDelta = new Vector2(w, maxH);
                rt.anchoredPosition = Vector2.zero;
            }
            _txt.text = L.T("兩面宿儺\n<size=24>載入中……</size>");
            // Clearing _readyAt makes the fade wait for a fresh ground-ready signal.
            _on = true; _shownAt = Time.time; _readyAt = 0f; _alpha = 1f;
            _grp.alpha = 1f;
            _cv.gameObject.SetActive(true);
        }

        // 打贏宿儺後送回出生地的排程
        private static float _homeAt = -1f;
        private static float _homeRadius;
        private static Vector3 _homeCenter;

        /// <summary>
        /// Only one return is pending at a time, and a later call replaces the earlier one.
        /// </summary>
        public static void ScheduleHome(Vector3 center, float radius, float delay)
        {
            _homeAt = Time.time + delay;
            _homeCenter = center;
            _homeRadius = radius;
        }

        /// <summary>計算出生地：虎杖身旁朝出生神殿方向 3.5m；找不到虎杖就用出生神殿旁。</summary>
        public static Vector3 SpawnHome()
        {
            // The position stays zero if the temple isn't found or the lookup throws.
            Vector3 start = Vector3.zero;
            try
            {
                ZoneSystem.LocationInstance li;
                if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out li))
                    start = li.m_position;
            }
            catch { }
            ItadoriInteract guide = null;
            // Takes the first live ItadoriInteract, which includes the guide since it derives from
            // that type.
            foreach (var i in Live<ItadoriInteract>.Snapshot()) { guide = i; break; }
            if (guide)
            {
                // Points from the guide toward the temple, or along +x without one. Example: guide
                // at (10,0,0) and temple at the origin give direction (−1,0,0) and a point at
                // (6.5,0,0).
                Vector3 from = (start == Vector3.zero ? guide.transform.position + Vector3.right : start) - guide.transform.position;
                from.y = 0;
                Vector3 dir = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.right;
                return Grounded(guide.transform.position + dir * 3.5f);
            }
            // With no Itadori present, the offset (7,0,5) is added to the temple position. That is
            // relative to the world origin if the temple wasn't found.
            return Grounded(start + new Vector3(7f, 0, 5f));
        }

        private static Vector3 Grounded(Vector3 p)
        {
            // Adds 1 unit above the solid ground so the player doesn't land inside it.
            p.y = ZoneSystem.instance.GetSolidHeight(p) + 1f;
            return p;
        }

        private static void GoHomeTick(Player p)
        {
            if (_homeAt < 0f || Time.time < _homeAt) return;
            // The schedule is cleared before the checks, so a skipped return is not retried later.
            _homeAt = -1f;
            if (!p || p.IsDead() || p.IsTeleporting()) return;
            // Skips players whose horizontal distance from the fight centre exceeds the scheduled
            // radius.
            if ((new Vector2(p.transform.position.x, p.transform.position.z)
                 - new Vector2(_homeCenter.x, _homeCenter.z)).magnitude > _homeRadius) return;   // 不在宿儺那邊就不動
            Vector3 pos = SpawnHome();
            p.TeleportTo(pos, p.transform.rotation, true);
            JJKHud.Banner(L.T("回到出生處"), L.T("宿儺已倒下"), new Color(1f, 0.85f, 0.5f), 2.5f);
            Log.Info("Sukuna fight over: teleported home " + pos);
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // The scheduled return is checked every frame, whether or not the cover is showing.
            GoHomeTick(p);
            if (!_on)
            {
                if (p && p.IsTeleporting())
                {
                    // 用反射讀 Player 的傳送目的地來判斷
                    Vector3 dest = p.transform.position;
                    // Falls back to the player's current position if the field can't be read.
                    try { if (TargetPos != null) dest = (Vector3)TargetPos.GetValue(p); } catch { }
                    if (NearSukuna(dest)) Show();
                }
                return;
            }
            // 自動收起：玩家到了、地面就緒 → 淡出
            if (p && !p.IsTeleporting() && ZNetScene.instance && ZNetScene.instance.IsAreaReady(p.transform.position))
            {
                // Records the first frame the area is ready. Any frame that isn't ready resets it.
                if (_readyAt <= 0f) _readyAt = Time.time;
            }
            else _readyAt = 0f;                       // 還在傳送或地面還沒載入
            // Fading starts only once the ground has been ready for 1.2 seconds and the cover has
            // been up for 2.5 seconds. At 1.2 alpha per second, the fade takes about 0.83 seconds.
            if (_readyAt > 0f && Time.time - _readyAt > 1.2f && Time.time - _shownAt > 2.5f)
            {
                _alpha -= Time.deltaTime * 1.2f;
                if (_alpha <= 0f) { _on = false; _cv.gameObject.SetActive(false); return; }
            }
            // Hides the cover after 120 seconds even if the area never reports ready.
            if (Time.time - _shownAt > 120f) { _on = false; _cv.gameObject.SetActive(false); return; }   // 安全網
            _grp.alpha = Mathf.Clamp01(_alpha);
        }
    }
}
