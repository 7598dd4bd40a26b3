/*
 * Declares the boss's tunable settings as static BepInEx config entries and binds all of them in
 * one Bind call, in the Boss, BossDamage, BossSafety, Weakening and BossAudio sections. Every
 * entry stays null until Bind runs, so Bind has to be called before any code reads a Value. Other
 * code reads these values; nothing here applies them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    public static class BossConfig
    {
        /// <summary>
        /// Health and arena settings; per their descriptions, the delays are in seconds and the
        /// radius and height are in metres.
        /// </summary>
        public static ConfigEntry<float> Hp, HpPerExtraPlayer, ArenaRadius, ArenaHeight,
            PrepareSeconds, DropDelay, RespawnDelay;
        public static ConfigEntry<float> MeleeDamage, BlackFlashDamage,
            BlueDamage, RedDamage, PurpleDamage, DomainSeconds, PlayerHitCap, BossHitCap, ShieldHp;
        public static ConfigEntry<float> ArmorScale;
        public static ConfigEntry<float> InfinityRange, InfinityRangedMult, ExhaustSeconds, ExhaustBonus, HealFraction;
        public static ConfigEntry<float> GraceSeconds, GraceMult;
        public static ConfigEntry<float> VoiceGain, MusicDuck, PushScale, PushCap;
        public static ConfigEntry<float> WeakHp, WeakDamage;
        public static ConfigEntry<int> InfinityCharges;
        public static ConfigEntry<float> CooldownScale;

        /// <summary>
        /// Each Bind returns the value stored in the config file under that section and key, and
        /// adds the default when the key is absent, so renaming a key string makes any saved value
        /// under the old key be ignored.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Hp = cfg.Bind("Boss", "Health", 9000f, "Boss 基礎生命（單人）");
            // The description defines this as a per-extra-player fraction: with 0.6, each player
            // beyond the first in the arena adds 60% of the base health.
            HpPerExtraPlayer = cfg.Bind("Boss", "HealthPerExtraPlayer", 0.6f, "結界內每多一名玩家增加的生命比例（0.6 = +60%）");
            ArenaRadius = cfg.Bind("Boss", "ArenaRadius", 60f, "結界半徑（公尺）");
            ArenaHeight = cfg.Bind("Boss", "ArenaHeight", 40f, "結界高度（公尺）");
            PrepareSeconds = cfg.Bind("Boss", "PrepareSeconds", 10f, "進入戰鬥前的準備時間");
            DropDelay = cfg.Bind("Boss", "DropDelaySeconds", 10f, "倒下後多久掉落裝備");
            RespawnDelay = cfg.Bind("Boss", "RespawnDelaySeconds", 60f, "倒下後多久復活");
            MeleeDamage = cfg.Bind("BossDamage", "Melee3", 12f, "普通連擊原始傷害（每下）");
            BlackFlashDamage = cfg.Bind("BossDamage", "BlackFlash3", 25f, "黑閃原始傷害");
            BlueDamage = cfg.Bind("BossDamage", "Blue3", 25f, "蒼單次傷害上限");
            RedDamage = cfg.Bind("BossDamage", "Red3", 40f, "赫單次傷害上限");
            PurpleDamage = cfg.Bind("BossDamage", "Purple3", 60f, "茈單次傷害上限");
            // The description gives the conversion as raw × (player max health ÷ 100) × scale.
            // Melee 12 at 0.35 gives 12 × 0.35 = 4.2% of the player's max health, which matches
            // the roughly 4% it quotes.
            ArmorScale = cfg.Bind("BossSafety", "ArmorPierceScaleV2", 0.35f,
                "五條悟對玩家的傷害換算：原始傷害數值 × (玩家最大生命 ÷ 100) × 此倍率＝最終傷害（會依玩家護甲反推原始傷害，後期護甲不再把傷害減到沒感覺）。0.35 時近戰 12 約等於玩家最大生命的 4%");
            CooldownScale = cfg.Bind("Boss", "CooldownScale", 0.45f, "蒼、赫、黑閃、閃現的冷卻倍率（越小越瘋狂，1 = 原本）");
            DomainSeconds = cfg.Bind("BossDamage", "DomainSeconds", 5f, "Boss 領域持續秒數");
            PlayerHitCap = cfg.Bind("BossSafety", "PlayerHitCap2", 0.35f, "Boss 單次傷害不超過玩家最大生命的比例");
            BossHitCap = cfg.Bind("BossSafety", "BossHitCap", 0.03f, "玩家單次傷害對 Boss 的上限（最大生命比例），防止秒殺");
            ShieldHp = cfg.Bind("BossSafety", "InfinityShield", 600f, "未使用：「無限」護盾改為每階段可擋下的攻擊次數，見 InfinityCharges");
            InfinityRange = cfg.Bind("BossSafety", "InfinityRange", 12f, "超過此距離的攻擊受「無限」減弱");
            InfinityRangedMult = cfg.Bind("BossSafety", "InfinityRangedMultiplier", 0.2f, "遠距離攻擊的傷害倍率");
            ExhaustSeconds = cfg.Bind("BossSafety", "ExhaustSeconds", 6f, "Boss 咒力耗盡後的疲憊秒數");
            ExhaustBonus = cfg.Bind("BossSafety", "ExhaustDamageBonus", 0.5f, "疲憊期間受到的額外傷害");
            HealFraction = cfg.Bind("BossSafety", "ReverseHealFraction2", 0.25f, "階段 2→3 的反轉術式回復比例（0.25 = 回 25%，至少 20%）");
            GraceSeconds = cfg.Bind("BossSafety", "HitGraceSeconds", 0.8f, "玩家被 Boss 打到後的緩衝秒數");
            GraceMult = cfg.Bind("BossSafety", "HitGraceMultiplier", 0.5f, "緩衝期間的 Boss 傷害倍率");
            // Unlike the other entries, this one is an int: a count of blocked attacks per phase
            // rather than a scale.
            InfinityCharges = cfg.Bind("BossSafety", "InfinityCharges", 2, "「無限」每階段可完全擋下的攻擊次數");
            PushScale = cfg.Bind("BossSafety", "PushScale", 0.15f, "Boss 的蒼吸力／赫推力相對玩家術式的強度倍率");
            PushCap = cfg.Bind("BossSafety", "PushCap", 35f, "Boss 擊退／吸引力道上限");
            WeakHp = cfg.Bind("Weakening", "HealthPerDefeatedBoss", 0.07f, "每擊敗一隻原版 Boss，五條悟生命減少的比例");
            WeakDamage = cfg.Bind("Weakening", "DamagePerDefeatedBoss", 0.06f, "每擊敗一隻原版 Boss，五條悟傷害減少的比例");
            VoiceGain = cfg.Bind("BossAudio", "VoiceGainV2", 12f, "Boss 台詞增益（限幅器防破音）；台詞仍受遊戲音效音量滑桿限制");
            MusicDuck = cfg.Bind("BossAudio", "MusicDuckLevel", 0.12f, "Boss 說台詞或喊招式名時，戰鬥音樂降低到的比例（0.12 = 12%）");
        }
    }
}
