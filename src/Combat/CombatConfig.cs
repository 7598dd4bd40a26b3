/*
 * Turns the local player's melee hits on enemies into cursed-energy strikes that can become a
 * Black Flash, and holds the settings and timers those hits read. CombatConfig.Bind has to run
 * before any other member here is used, because every entry stays null until bound. On each
 * Character.Damage call, MeleeStrikePatch filters the hit, spends energy, and scales the damage by
 * the strike bonus and DomainBuff.Mult. It then rolls BlackFlash.Chance, and a success adds a
 * chain stack, multiplies again and starts hit stop, VFX, HUD and music. BlackFlash, HitStop,
 * BossControl and DomainBuff keep static state timed against Time.time and shared by the whole
 * process.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using JujutsuValheim.Audio;
using JujutsuValheim.Core;
using JujutsuValheim.Items;
using JujutsuValheim.Networking;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;

namespace JujutsuValheim.Combat {
    public static class CombatConfig {
        public static ConfigEntry<bool> RequireAwakening;
        public static ConfigEntry<bool> StrikeEnabled;
        public static ConfigEntry<float> StrikeCost;
        public static ConfigEntry<float> StrikeBonus;
        public static ConfigEntry<float> BfBase;
        public static ConfigEntry<float> BfPerGear;
        public static ConfigEntry<float> BfStackBonus;
        public static ConfigEntry<float> BfWindow;
        public static ConfigEntry<float> BfMultiplier;
        public static ConfigEntry<float> AfterglowSeconds;
        public static ConfigEntry<float> AfterglowMultiplier;
        public static ConfigEntry<int> BfMaxStacks;

        /// <summary>
        /// Binds the combat, Black Flash and afterglow entries; JJKConfig.Bind calls this at its
        /// end. The Domain keys here differ from the Domain keys JJKConfig binds, so both sets
        /// share one section without clashing.
        /// </summary>
        public static void Bind(ConfigFile cfg) {
            // With the default false, Awakening.Is returns true for every player, so no grant is
            // needed before striking.
            RequireAwakening = cfg.Bind("Combat", "RequireAwakening", false, "true = 必須先向五條悟 NPC 覺醒才能使用咒力強化與黑閃（NPC 尚未實作，暫時預設 false）");
            StrikeEnabled = cfg.Bind("Combat", "CursedStrike", true, "近戰命中時消耗咒力強化攻擊，並有機率打出黑閃");
            StrikeCost = cfg.Bind("Combat", "StrikeCost", 4f, "每次近戰命中消耗的咒力；不足時自動退回普通攻擊");
            StrikeBonus = cfg.Bind("Combat", "StrikeBonus", 0.25f, "咒力強化的傷害加成（0.25 = +25%）");
            BfBase = cfg.Bind("BlackFlash", "BaseChance", 0.03f, "黑閃基礎機率（每次強化命中）");
            BfPerGear = cfg.Bind("BlackFlash", "ChancePerGearPiece", 0.01f, "每件裝備（眼罩、上衣、護腿、披肩、法杖）增加的機率");
            BfStackBonus = cfg.Bind("BlackFlash", "ChancePerStack", 0.07f, "每層連鎖增加的機率");
            BfMaxStacks = cfg.Bind("BlackFlash", "MaxStacks", 4, "連鎖最高層數");
            BfWindow = cfg.Bind("BlackFlash", "StackWindowSeconds", 8f, "上次黑閃後多久內再次打出才算連鎖");
            // Applied as a second modifier after the strike bonus, so with defaults a Black Flash
            // deals 1.25 × 2.5 = 3.125 times the original damage, or 4.6875 times during afterglow
            // at 1.5.
            BfMultiplier = cfg.Bind("BlackFlash", "DamageMultiplier", 2.5f, "黑閃傷害倍率（與咒力強化相乘）");
            AfterglowSeconds = cfg.Bind("Domain", "AfterglowSeconds", 30f, "施放無量空處後的「領域餘韻」持續秒數：咒力回滿並提升威力");
            // Read only through DomainBuff.Mult; the +0.1 Black Flash chance during afterglow is a
            // fixed value in DomainBuff.BfBonus, not this setting.
            AfterglowMultiplier = cfg.Bind("Domain", "AfterglowMultiplier", 1.5f, "領域餘韻期間蒼／赫／咒力強化的威力倍率，黑閃機率 +10%");
        }
    }

    public static class Awakening {
        public const string Key = "jjk_awakened";

        public static bool Is(Player p) {
            // When RequireAwakening is off this returns true even for a null player; when on, only
            // the presence of Key in m_customData counts, never its stored value.
            return !CombatConfig.RequireAwakening.Value || p && p.m_customData != null && p.m_customData.ContainsKey(Key);
        }

        /// <summary>
        /// Does nothing for a null player or a missing data dictionary; granting twice just
        /// rewrites the same entry.
        /// </summary>
        public static void Grant(Player p) {
            if (p && p.m_customData != null) {
                p.m_customData[Key] = "1";
            }
        }
    }

    public static class BlackFlash {
        /// <summary>
        /// Chain state is static, not kept per player; in this code Register is called from
        /// MeleeStrikePatch, which handles only the local player's hits.
        /// </summary>
        private static int _stacks;
        /// <summary>
        /// Starts far in the past so Stacks reads 0 until the first Black Flash, since Time.time +
        /// 999 exceeds the 8 second default window.
        /// </summary>
        private static float _last = -999f;

        // 連鎖層數：超過連鎖時間窗即歸零
        public static int Stacks => Time.time - _last <= CombatConfig.BfWindow.Value ? _stacks : 0;

        /// <summary>
        /// Adds the base chance, one BfPerGear per equipped item of the five listed, BfStackBonus
        /// per live chain stack and the afterglow bonus, then clamps to 0–1. With defaults, all
        /// five items and 2 stacks during afterglow: 0.03 + 0.05 + 0.14 + 0.1 = 0.32.
        /// </summary>
        public static float Chance(Player p) {
            int gear = 0;
            foreach (string item in new[] { "JJK_SixEyesBlindfold", "JJK_GojoCoat", "JJK_GojoPants", "JJK_InfinityMantle", "JJK_Limitless" }) {
                if (JJKItems.HasEquipped(p, item)) {
                    gear++;
                }
            }
            return Mathf.Clamp01(CombatConfig.BfBase.Value + gear * CombatConfig.BfPerGear.Value + Stacks * CombatConfig.BfStackBonus.Value + DomainBuff.BfBonus);
        }

        public static void Register() {
            // Stacks is read before _last moves, so a Black Flash outside the window restarts the
            // chain at 1; inside it the chain counts up and holds at BfMaxStacks, 4 by default.
            _stacks = Mathf.Min(CombatConfig.BfMaxStacks.Value, Stacks + 1);
            _last = Time.time;
        }
    }

    // 本地玩家近戰命中：消耗咒力強化，並擲骰黑閃
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyPriority(Priority.High)]
    internal static class MeleeStrikePatch {
        /// <summary>
        /// Pickaxes and Unarmed count as melee; any other skill type returns false and the hit gets
        /// no strike.
        /// </summary>
        private static bool IsMelee(Skills.SkillType s) {
            switch (s) {
            case Skills.SkillType.Swords:
            case Skills.SkillType.Knives:
            case Skills.SkillType.Clubs:
            case Skills.SkillType.Polearms:
            case Skills.SkillType.Spears:
            case Skills.SkillType.Axes:
            case Skills.SkillType.Unarmed:
            case Skills.SkillType.Pickaxes:
                return true;
            default:
                return false;
            }
        }

        /// <summary>
        /// Runs before Character.Damage at high Harmony priority and changes the HitData in place,
        /// so the original method receives the scaled damage. Each return before TrySpend leaves
        /// the hit untouched and costs no energy; player targets are skipped entirely.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit) {
            if (!CombatConfig.StrikeEnabled.Value || hit == null || !__instance || __instance is Player) {
                return;
            }
            Player player = Player.m_localPlayer;
            if (!player || hit.GetAttacker() != player || !IsMelee(hit.m_skill) || !Awakening.Is(player)) {
                return;
            }
            if (__instance.IsDead() || !Targeting.IsEnemy(player, __instance)) {
                return;
            }
            JujutsuValheim.CursedEnergy.CursedEnergy energy = JujutsuValheim.CursedEnergy.CursedEnergy.For(player);
            // A missing energy component or a failed spend, such as too little energy, leaves the
            // hit as a normal attack.
            if (!energy || !energy.TrySpend(CombatConfig.StrikeCost.Value)) {
                return;
            }
            // The default multiplier is 1.25; during afterglow it is 1.25 × 1.5 = 1.875.
            hit.ApplyModifier((1f + CombatConfig.StrikeBonus.Value) * DomainBuff.Mult);
            if (Random.value < BlackFlash.Chance(player)) {
                // Registering before the banner lets Stacks already include this hit, so the chain
                // text appears from the second linked Black Flash onward.
                BlackFlash.Register();
                hit.ApplyModifier(CombatConfig.BfMultiplier.Value);
                // A zero hit point is treated as unset, and the effect falls back to the target's
                // centre.
                Vector3 point = hit.m_point != Vector3.zero ? hit.m_point : __instance.GetCenterPoint();
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, point, 1f, 0.5f, true, default(ZDOID), default(Vector3));
                HitStop.Trigger();
                JJKHud.Flash(new Color(0.9f, 0.02f, 0.05f), 0.25f);
                JJKHud.Banner(L.T("黑 閃"), BlackFlash.Stacks > 1 ? L.F("連鎖 ×{0}", BlackFlash.Stacks) : "", new Color(1f, 0.12f, 0.1f), 1.5f);
                CombatMusic.NotifyAttack();
            }
        }
    }

    // 黑閃命中時的短暫頓幀
    internal class HitStop : MonoBehaviour {
        private const float Scale = 0.08f;
        /// <summary>
        /// Created lazily on the first trigger and kept across scene loads; one instance serves
        /// every trigger.
        /// </summary>
        private static HitStop _instance;
        private float _until;
        private bool _on;
        private float _prev = 1f;

        /// <summary>
        /// Refused when timeScale is already below 0.99, as when paused, slowed or mid hit stop, so
        /// a second trigger cannot save 0.08 as the value to restore. The 0.07 second length is
        /// measured in unscaled time, because scaled time barely moves at a scale of 0.08.
        /// </summary>
        public static void Trigger() {
            if (Time.timeScale < 0.99f) {
                return;
            }
            if (!_instance) {
                GameObject go = new GameObject("JJK_HitStop");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<HitStop>();
            }
            _instance._prev = Time.timeScale;
            _instance._until = Time.unscaledTime + 0.07f;
            _instance._on = true;
            Time.timeScale = Scale;
        }

        private void Update() {
            if (_on && Time.unscaledTime >= _until) {
                End();
            }
        }

        /// <summary>
        /// Restores only if timeScale still equals Scale, leaving alone any value set elsewhere in
        /// the meantime; a saved value of zero or less restores 1 instead.
        /// </summary>
        private void End() {
            _on = false;
            if (Mathf.Approximately(Time.timeScale, Scale)) {
                Time.timeScale = _prev > 0f ? _prev : 1f;
            }
        }

        /// <summary>
        /// Ending on disable keeps the game from staying at 0.08 speed if the object is disabled
        /// mid hit stop.
        /// </summary>
        private void OnDisable() {
            if (_on) {
                End();
            }
        }
    }

    public static class BossControl {
        public static float StunUntil;

        public static bool Stunned => Time.time < StunUntil;

        public static void Stun(float seconds) {
            // Max lets a new stun extend but never shorten the current one: if stunned until 20 s,
            // Stun(3) at 15 s keeps 20.
            StunUntil = Mathf.Max(StunUntil, Time.time + seconds);
            JJKHud.Toast(L.T("被無量空處困住了"), ToastKind.Warn);
            JJKHud.Flash(new Color(0.35f, 0.25f, 0.8f), 0.35f);
        }
    }

    public static class DomainBuff {
        /// <summary>
        /// Set outside this class; at its default 0 the buff is inactive, so Mult is 1 and BfBonus
        /// is 0.
        /// </summary>
        public static float Until;

        public static bool Active => Time.time < Until;

        public static float Mult => Active ? CombatConfig.AfterglowMultiplier.Value : 1f;

        public static float BfBonus => Active ? 0.1f : 0f;
    }
}
