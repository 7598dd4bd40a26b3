using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    public class SukunaCommand : ConsoleCommand
    {
        public override string Name => "jjk_sukuna";
        public override string Help => "Jujutsu Valheim: spawn Sukuna (testing); args: strength N|pos|kill|hp30|hp60|shadow|dismantle|cleave|fire|world|domain|nue|blood|reverse|maho|wheel|status|pose_dismantle|pose_fire|pose_world|pose_shadow|pose_punchR|pose_punchL|domainfx";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            if (args == null || args.Length == 0)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("JJK_Sukuna") : null;
                if (!prefab) { Console.instance?.Print("[JJK] Sukuna prefab not registered (see LogOutput.log)"); return; }
                Vector3 pos = p.transform.position + p.transform.forward * 12f;
                // Snaps the spawn point to solid ground 12 m ahead, facing back toward the player.
                pos.y = GroundUtil.Solid(pos);
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
                Console.instance?.Print("[JJK] Sukuna spawned (fight starts in 4s)");
                return;
            }
            if (args[0] == "strength")
            {
                // A missing or non-numeric count gives -1, which turns the override off.
                int n = args.Length > 1 && int.TryParse(args[1], out int v) ? v : -1;
                FingerWorld.DebugOverride = n;
                Console.instance?.Print("[JJK] finger count override = " + (n < 0 ? "off" : n.ToString()) + "（下次開戰生效）");
                return;
            }
            if (args[0] == "pos")
            {
                Console.instance?.Print("[JJK] Sukuna world position: " + FingerWorld.SukunaPos + "；手指 1 座標：" + (FingerWorld.Positions.Count > 0 ? FingerWorld.Positions[0].ToString() : "?"));
                return;
            }

            // Every other argument goes to the nearest live Sukuna; with several present, the one
            // closest to the player receives it.
            SukunaBoss s = null;
            float best = float.MaxValue;
            foreach (var b in Live<SukunaBoss>.Snapshot())
            {
                float d = Vector3.Distance(p.transform.position, b.transform.position);
                if (d < best) { best = d; s = b; }
            }
            Console.instance?.Print(s ? "[JJK] " + s.Debug(args[0]) : "[JJK] no Sukuna found (use jjk_sukuna)");
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SukunaDamagePatch
    {
        /// <summary>
        /// Runs before damage is applied, so OnHit can see or change the hit first.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!__instance || hit == null) return;
            var s = __instance.GetComponent<SukunaBoss>();
            if (s) s.OnHit(hit);
        }
    }

    // 召喚魔虛羅時，在角色背後升起的石像，頭上有面向鏡頭的發光圓環，
    // 外圈繞著幾根旋轉的發光短桿；輪子轉得越快，短桿轉得越快、圓環越亮。
    public class MahoragaVisual : MonoBehaviour
    {
        internal static float ProtoHeight => _height;
        private static GameObject _proto;
        private static bool _tried;
        private static float _height;
        private readonly List<LineRenderer> _spokes = new List<LineRenderer>();
        private readonly List<Material> _mats = new List<Material>(); // made for the statue, destroyed with it

        internal static GameObject Proto()
        {
            // Loading is tried once per session; after a failure or a missing file, later calls
            // return null without retrying.
            if (_tried) return _proto;
            _tried = true;
            try
            {
                string path = LocalAssets.Path("mahoraga.glb");
                if (!System.IO.File.Exists(path)) return null;
                GltfLoader.Result r = GltfLoader.BuildStatic(path, 14000, 0);
                Vector3 size = r.Max - r.Min;   // 模型本來的尺寸（公尺）
                // A model with no height is rejected, because the scale later divides 11 m by this
                // height.
                if (size.y < 0.0001f) return null;
                GameObject g = new GameObject("JJK_MahoragaProto");
                // The prototype stays inactive and survives scene loads, so it is only ever cloned
                // and never shown itself.
                g.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(g);
                r.Root.transform.SetParent(g.transform, false);
                Vector3 ctr = (r.Min + r.Max) * 0.5f;
                // Moves the model so its bottom center sits at the prototype origin, which lets
                // the statue be placed by its ground point.
                r.Root.transform.localPosition = new Vector3(-ctr.x, -r.Min.y, -ctr.z);
                _proto = g; _height = size.y;
                Log.Info("Mahoraga proto ready: " + size);
            }
            catch (Exception e) { Log.Warn("Mahoraga proto failed: " + e.Message); }
            return _proto;
        }

        GameObject _statue; LineRenderer _ring; float _spin, _rise, _scale;
        ZNetView _nv; Humanoid _hum; float _flash;

        private void Awake() { _nv = GetComponent<ZNetView>(); _hum = GetComponent<Humanoid>(); }
        private bool On
        {
            get
            {
                // The statue shows only when the synced sk_maho flag is 1 and the owner character
                // is alive.
                var z = _nv && _nv.IsValid() ? _nv.GetZDO() : null;
                return z != null && z.GetInt("sk_maho", 0) == 1 && _hum && !_hum.IsDead();
            }
        }

        private void Update()
        {
            // Rendering is skipped on headless servers, where no statue is ever built.
            if (GUIManager.IsHeadless()) return;
            bool on = On;
            if (on && !_statue) Build();   // 魔虛羅出現時才現身
            if (!_statue) return;
            // _rise goes from 0 to 1 at 1/2.5 per second, so a full rise or sink takes 2.5
            // seconds; it counts down after the flag drops so the statue sinks before it is
            // removed.
            _rise = Mathf.MoveTowards(_rise, on ? 1f : 0f, Time.deltaTime / 2.5f);
            // The statue is destroyed only once it has fully sunk with the flag off; if the flag
            // returns mid-sink, it rises again from the current _rise.
            if (!on && _rise <= 0f) { Clear(); return; }

            Vector3 f = transform.forward; f.y = 0f;
            // Falls back to world forward when the character faces almost straight up or down, so
            // normalizing never divides by a near-zero length.
            f = f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
            Vector3 pos = transform.position - f * 14f;
            pos.y = ZoneSystem.instance ? GroundUtil.Height(pos) : pos.y;
            // Sink depth is the scaled model height plus 5 percent, so at _rise 0 the whole statue
            // sits below ground; SmoothStep eases the start and end of the rise.
            float sink = _height * _scale * 1.05f * (1f - Mathf.SmoothStep(0, 1f, _rise));
            // The extra 1.2 m keeps the base buried, and the sine moves it by ±0.5 m over about
            // 7.85 seconds, so the top never shows its bottom edge.
            _statue.transform.position = pos - Vector3.up * (sink + 1.2f - Mathf.Sin(Time.time * 0.8f) * 0.5f);
            _statue.transform.rotation = Quaternion.LookRotation(f, Vector3.up) * Quaternion.Euler(-4f, 0f, 0f);

            ZDO z = _nv.GetZDO();
            float wheel = z != null ? z.GetFloat("sk_wheel", 0f) : 0f;
            // Squaring the wheel value keeps the spin slow until late, for example wheel 0.5 gives
            // 25 + 395 × 0.25 ≈ 124 degrees per second, and wheel 1 gives 420.
            _spin += Time.deltaTime * Mathf.Lerp(25f, 420f, wheel * wheel);   // 輪子正在轉

            // 巨大發光圓環，浮在石像頭頂並始終面向鏡頭。
            Camera cam = Camera.main;
            // The ring center follows the statue down by the same sink, so it stays 2.4 m above
            // the head at every stage of the rise.
            Vector3 ringC = pos + Vector3.up * (_height * _scale + 2.4f) - Vector3.up * sink;
            Vector3 toP = cam ? (cam.transform.position - ringC).normalized : Vector3.back;
            // The basis is built from world up, so the ring stays upright while turning to face
            // the camera; it degenerates if the camera is directly above or below the ring.
            Vector3 ringR = Vector3.Cross(Vector3.up, toP).normalized;
            Vector3 ringU = Vector3.Cross(toP, ringR);
            // The flash rises over 0.25 s while the wheel is full and fades over about 0.33 s once
            // it drops below 0.999.
            if (wheel >= 0.999f) _flash = Mathf.Min(1f, _flash + Time.deltaTime * 4f);   // 滿轉瞬間亮白
            else _flash = Mathf.Max(0f, _flash - Time.deltaTime * 3f);
            // Alpha is scaled by _rise, so the ring fades in and out together with the statue.
            Color rc = Color.Lerp(new Color(1f, 0.75f, 0.25f, Mathf.Lerp(0.35f, 0.95f, wheel) * _rise), Color.white, _flash);
            float R = 3.4f;
            _ring.startColor = _ring.endColor = rc;
            _ring.widthMultiplier = Mathf.Lerp(0.18f, 0.45f, wheel);
            for (int i = 0; i < _ring.positionCount; i++)
            {
                float a = (float)i / _ring.positionCount * Mathf.PI * 2f;
                _ring.SetPosition(i, ringC + (ringR * Mathf.Cos(a) + ringU * Mathf.Sin(a)) * R);
            }
            for (int i = 0; i < _spokes.Count; i++)   // 繞著圓環轉的發光短桿
            {
                // Spokes are spread evenly, 45 degrees apart with 8 spokes, and all turn by the
                // shared _spin angle.
                float a = (_spin + i * 360f / _spokes.Count) * Mathf.Deg2Rad;
                Vector3 dir = ringR * Mathf.Cos(a) + ringU * Mathf.Sin(a);
                LineRenderer sp = _spokes[i]; sp.startColor = sp.endColor = rc;
                sp.widthMultiplier = Mathf.Lerp(0.14f, 0.32f, wheel);
                // Each spoke runs from a quarter of the ring radius to 1.25 times it, so it
                // crosses the ring line.
                sp.SetPosition(0, ringC + dir * R * 0.25f);
                sp.SetPosition(1, ringC + dir * R * 1.25f);
            }
        }

        void Build()
        {
            GameObject proto = Proto();
            if (!proto) return;
            _statue = UnityEngine.Object.Instantiate(proto);
            _statue.SetActive(true);
            foreach (var rd in _statue.GetComponentsInChildren<Renderer>())
                foreach (var m in rd.materials)
                { _mats.Add(m); if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.34f, 0.3f, 0.36f)); }   // 石像色
            var lg = new GameObject("glow"); lg.transform.SetParent(_statue.transform, false);
            lg.transform.localPosition = Vector3.up * 5f;
            var lt = lg.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.45f, 0.2f);
            lt.range = 40f; lt.intensity = 2.2f;
            // For example, a model 2.2 units tall gets a scale of 5, so the statue stands 11 m;
            // the 0.01 floor guards against division by zero.
            _scale = 11f / Mathf.Max(0.01f, _height);   // 約十一公尺高的聖像
            _statue.transform.localScale = Vector3.one * _scale;
            _rise = 0f;

            Shader litArena = Shader.Find("Sprites/Default");
            _ring = NewLine("ring", litArena, 64, true);
            for (int i = 0; i < 8; i++) _spokes.Add(NewLine("spoke" + i, litArena, 2, false));
        }

        private LineRenderer NewLine(string n, Shader sh, int pts, bool loop)
        {
            var g = new GameObject("JJK_Maho_" + n);
            g.transform.SetParent(_statue.transform, false);
            var lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.positionCount = pts; lr.loop = loop;
            lr.numCapVertices = 2;
            if (sh) _mats.Add(lr.material = new Material(sh));
            return lr;
        }

        void Clear()
        {
            if (_statue) Destroy(_statue);
            // The spoke and ring lines are children of the statue, so destroying it removes them;
            // the lists are cleared so the next Build does not keep stale entries.
            foreach (var m in _mats) if (m) Destroy(m);
            _statue = null; _spokes.Clear(); _ring = null; _mats.Clear();
        }
        private void OnDestroy() { Clear(); }
    }

    public static class SukunaConfig
    {
        public static ConfigEntry<float> Health, PlayerHitCap, BossHitCap;
        public static ConfigEntry<float> Melee, Dismantle, Cleave, Fire, FireBurn, Shadow, World, DomainHit, Nue, Blood;
        public static ConfigEntry<int> DomainHits;
        public static ConfigEntry<float> PDismantleCost, PDismantleCd, PDismantleDmg;
        public static ConfigEntry<float> PCleaveCost, PCleaveCd, PCleaveBase, PCleavePct;
        public static ConfigEntry<bool> ArenaEnabled, ArenaAutoEnter;
        public static ConfigEntry<float> MahoYaw, MahoHeadYaw;
        public static ConfigEntry<float> MahoHeadPitch, MahoHeadRoll;
        public static ConfigEntry<int> DuelDomains;
        public static ConfigEntry<bool> MahoOwnAnim;
        public static ConfigEntry<int> RespawnDays;
        public static ConfigEntry<float> MonsterPct, RivalScale, ReverseHeal, AdaptPerHp, WheelPassive;
        public static ConfigEntry<float> Phase2At, Phase3At, GojoToSukuna, GojoMaxFrac, ArenaWidth;
        public static ConfigEntry<float> DuelSeconds;
        public static ConfigEntry<float> MahoHealth, MahoHitCap, MahoMelee, MahoSlamPct, MahoAdapt;
        public static ConfigEntry<float> MahoEnrageGain, MahoTimeGain;

        public static void Bind(ConfigFile cfg)
        {
            Health = cfg.Bind("Sukuna", "Health", 12000f, "宿儺生命（五條悟預設 9000）");
            PlayerHitCap = cfg.Bind("Sukuna", "PlayerHitCap", 0.3f, "宿儺單次傷害不超過玩家最大生命的比例");
            BossHitCap = cfg.Bind("Sukuna", "BossHitCap", 0.025f, "玩家單次傷害對宿儺的上限（最大生命比例），防止秒殺");
            Melee = cfg.Bind("SukunaDmgV2", "Melee", 0.04f, "近戰連擊每下（玩家最大生命的比例）");
            Dismantle = cfg.Bind("SukunaDmgV2", "Dismantle", 0.07f, "解：每道斬線（比例）");
            Cleave = cfg.Bind("SukunaDmgV2", "Cleave", 0.15f, "捌：接觸斬（比例）");
            Fire = cfg.Bind("SukunaDmgV2", "Fire", 0.12f, "開：火球爆炸（比例）");
            FireBurn = cfg.Bind("SukunaDmgV2", "FireBurn", 0.03f, "開：額外灼燒（比例）");
            Shadow = cfg.Bind("SukunaDmgV2", "Shadow", 0.1f, "影遁現身重斬（比例）");
            World = cfg.Bind("SukunaDmgV2", "WorldCut", 0.3f, "斬斷世界（比例；無視格擋，可翻滾閃避）");
            DomainHit = cfg.Bind("SukunaDmgV2", "DomainHit", 0.05f, "領域展開（伏魔御廚子）每次斬擊（比例）");
            // The domain deals a fixed number of slashes, so its total is about DomainHits ×
            // DomainHit of max health, which is 50 percent with the defaults.
            DomainHits = cfg.Bind("SukunaDmgV2", "DomainHits", 10, "領域展開總斬擊次數（固定，不隨持續時間增加）");
            Nue = cfg.Bind("SukunaDmgV2", "Nue", 0.08f, "鵺雷電：每道落雷（比例）");
            Blood = cfg.Bind("SukunaDmgV2", "Blood", 0.11f, "穿血（比例）");
            Phase2At = cfg.Bind("SukunaPhases", "Phase2At", 0.65f, "進入第二階段的生命比例（開領域展開、加鵺與穿血）");
            Phase3At = cfg.Bind("SukunaPhases", "Phase3At", 0.3f, "進入第三階段的生命比例（反轉術式回血、魔虛羅出現）");
            MonsterPct = cfg.Bind("Sukuna", "MonsterHitPct", 0.35f, "宿儺打一般生物時，每下造成該生物最大生命的比例（加強版）");
            RivalScale = cfg.Bind("Sukuna", "RivalDamageScale", 0.6f, "宿儺打五條悟時的傷害倍率（以五條悟的最大生命為基準）");
            GojoToSukuna = cfg.Bind("Sukuna", "GojoToSukunaScaleV2", 0.04f, "五條悟打宿儺時，生命百分比傷害的倍率（五條悟打怪物是最大生命 25% 的近戰，對宿儺乘上這個倍率；0.04 ＝ 近戰約 1%）");
            GojoMaxFrac = cfg.Bind("Sukuna", "GojoMaxDamageFrac", 0.4f, "五條悟打宿儺的累積傷害上限（宿儺最大生命的比例）；之後要等五條悟倒下，玩家才打得到宿儺");
            MahoHeadYaw = cfg.Bind("Mahoraga", "HeadYaw", 40f, "魔虛羅頭部左右修正（度，正值＝往他自己的右邊轉）。頭看向玩家右邊時加大，看向左邊時減小");
            DuelDomains = cfg.Bind("Sukuna", "DuelDomainClashes", 3, "五條悟與宿儺對決中的領域對撞次數（依對決進度平均分布）");
            MahoOwnAnim = cfg.Bind("Mahoraga", "UseModelAnimations", false, "true＝播魔虛羅模型自帶的動畫；false＝套用原版角色動作（比較自然，雙手都會動）");
            MahoHeadPitch = cfg.Bind("Mahoraga", "HeadPitch", 0f, "魔虛羅頭部上下修正（度，正值＝低頭）");
            MahoHeadRoll = cfg.Bind("Mahoraga", "HeadRoll", 0f, "魔虛羅頭部左右傾斜修正（度）");
            MahoYaw = cfg.Bind("Mahoraga", "ModelYawV4", -10f, "魔虛羅模型的朝向修正（度）：若他身體斜對玩家，可試 90、-90 或 180");
            ArenaEnabled = cfg.Bind("Arena", "Enabled", true, "宿儺戰在高空的城市競技場（需要本機的 citytokio.glb；沒有檔案就維持在地面）");
            ArenaAutoEnter = cfg.Bind("Arena", "AutoEnter", true, "走到宿儺標記位置 14 公尺內時，自動被拉進城市競技場");
            ArenaWidth = cfg.Bind("Arena", "WidthV2", 500f, "每個城市塊的寬度（公尺）；模型依實際大小自動算出放大倍率（共 2×2 塊）");
            DuelSeconds = cfg.Bind("Sukuna", "DuelSeconds", 300f, "五條悟與宿儺對決的秒數（約 5 分鐘）：雙方的傷害依時間配速，時間到五條悟才會倒下");
            MahoHealth = cfg.Bind("Mahoraga", "HealthV2", 24000f, "魔虛羅（對決期間與玩家戰鬥）生命");
            MahoHitCap = cfg.Bind("Mahoraga", "PlayerHitCap", 0.03f, "玩家單次傷害對魔虛羅的上限（最大生命比例）");
            MahoMelee = cfg.Bind("Mahoraga", "MeleePctV2", 0.07f, "魔虛羅揮擊傷害（玩家最大生命比例，隨強化增加）");
            MahoSlamPct = cfg.Bind("Mahoraga", "SlamPctV2", 0.11f, "魔虛羅重擊傷害（玩家最大生命比例，隨強化增加）");
            MahoAdapt = cfg.Bind("Mahoraga", "AdaptPerHealth", 0.03f, "魔虛羅：同一種傷害累積多少比例的最大生命就完全適應");
            MahoEnrageGain = cfg.Bind("Mahoraga", "EnrageOnSukunaHitV2", 5f, "玩家打宿儺（不理魔虛羅）時，魔虛羅變強的速度：每造成宿儺最大生命 1 倍的傷害增加幾倍強度");
            MahoTimeGain = cfg.Bind("Mahoraga", "EnragePerDuelV2", 0.5f, "魔虛羅隨時間變強：整場對決下來增加幾倍強度");
            PDismantleCost = cfg.Bind("PlayerSukuna", "DismantleCost", 25f, "玩家「解」咒力消耗（右鍵，需拿退魔之劍並帶手指）");
            PDismantleCd = cfg.Bind("PlayerSukuna", "DismantleCooldown", 3f, "玩家「解」冷卻秒數");
            PDismantleDmg = cfg.Bind("PlayerSukuna", "DismantleDamage", 90f, "玩家「解」每道斬擊傷害");
            PCleaveCost = cfg.Bind("PlayerSukuna", "CleaveCost", 40f, "玩家「捌」咒力消耗（中鍵，必須貼身）");
            PCleaveCd = cfg.Bind("PlayerSukuna", "CleaveCooldown", 6f, "玩家「捌」冷卻秒數");
            PCleaveBase = cfg.Bind("PlayerSukuna", "CleaveBaseDamage", 140f, "玩家「捌」基礎傷害");
            PCleavePct = cfg.Bind("PlayerSukuna", "CleaveHealthPct", 0.22f, "玩家「捌」對一般生物另加最大生命的比例");
            RespawnDays = cfg.Bind("Sukuna", "RespawnDaysV2", 0, "宿儺倒下後，隔幾個遊戲日才會再出現（0 = 立刻在原地再出現）");
            ReverseHeal = cfg.Bind("SukunaPhases", "ReverseHeal", 0.2f, "第三階段開場的反轉術式回復比例");
            AdaptPerHp = cfg.Bind("SukunaPhases", "AdaptPerHealth", 0.04f, "魔虛羅：同一種傷害累積多少比例的最大生命就完全適應");
            WheelPassive = cfg.Bind("SukunaPhases", "WheelPassivePerSecond", 0.012f, "魔虛羅輪子隨時間自動轉動的速度（每秒）");
        }
    }

    // 宿儺與魔虛羅不顯示原版血條，也不套用等級。
    internal static class SukunaGuards
    {
        public static bool IsSukuna(Character c)
            => c && (c.GetComponent<SukunaBoss>() || c.GetComponent<MahoragaBoss>());
    }
    [HarmonyPatch]
    internal static class SukunaNoHudShow
    {
        static MethodBase Target() => AccessTools.Method(typeof(EnemyHud), "ShowHud");
        /// <summary>
        /// Prepare returns false when the method cannot be found, so Harmony skips this patch
        /// instead of failing when the game's method names differ.
        /// </summary>
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        /// <summary>
        /// Returning false skips the original ShowHud, so no health bar is created for either boss.
        /// </summary>
        static bool Prefix(Character c) => !SukunaGuards.IsSukuna(c);
    }
    [HarmonyPatch]
    internal static class SukunaNoHudTest
    {
        static MethodBase Target() => AccessTools.Method(typeof(EnemyHud), "TestShow");
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        static bool Prefix(Character c, ref bool __result)
        {
            if (!SukunaGuards.IsSukuna(c)) return true;
            // Forces the result to false and skips the original, so the HUD test fails for these
            // bosses.
            __result = false; return false;
        }
    }
    [HarmonyPatch]
    internal static class SukunaNoLevelUp
    {
        static MethodBase Target()
            => AccessTools.Method(typeof(Character), "SetLevel", new Type[] { typeof(int) });
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        /// <summary>
        /// Skipping SetLevel keeps both bosses at their base level, so level scaling never applies
        /// on top of the configured health.
        /// </summary>
        static bool Prefix(Character __instance) => !SukunaGuards.IsSukuna(__instance);
    }

    // 宿儺與魔虛羅的 ZDO 已由本機擁有時，擋下把擁有者清成 0 的呼叫，
    // 避免本機失去對它們的權威。
    [HarmonyPatch]
    internal static class SukunaKeepOwner
    {
        static readonly int SukunaHash = "JJK_Sukuna".GetStableHashCode();
        static readonly int MahoragaHash = "JJK_Mahoraga".GetStableHashCode();

        static MethodBase Target()
            => AccessTools.Method(typeof(ZDO), "SetOwner", new Type[] { typeof(long) });
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();
        static bool Prefix(ZDO __instance, long uid)
        {
            // Only calls that clear the owner are examined; handing ownership to another nonzero
            // id still goes through.
            if (uid != 0) return true;
            try
            {
                int prefab = __instance.GetPrefab();
                // The check compares prefab name hashes, so it covers every instance of either
                // boss prefab, including ones whose components have not loaded.
                if ((prefab == SukunaHash
                     || prefab == MahoragaHash)
                    && __instance.GetOwner() == ZDOMan.GetSessionID())
                    return false;
            }
            catch { }
            return true;
        }
    }
}
