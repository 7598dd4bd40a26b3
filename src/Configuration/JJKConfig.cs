/*
 * Declares the mod's global settings as static BepInEx entries and binds them all from one config
 * file in a single Bind call, which also binds the combat, boss and Sukuna settings. Every field
 * stays null until Bind runs, so it must run before any code reads a .Value. Each entry takes the
 * value saved in the file under its section and key, or the default given here when none exists,
 * and callers read .Value at the time of use.
 */
using BepInEx.Configuration;
using UnityEngine;
using JujutsuValheim.Combat;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;

namespace JujutsuValheim.Configuration {
    public static class JJKConfig {
        public static ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Energy pool and regen rates; with defaults of 100 maximum and 5 or 2 per second,
        /// refilling from empty takes 20 s out of combat or 50 s in it.
        /// </summary>
        public static ConfigEntry<float> CEMax;
        public static ConfigEntry<float> CERegenOutOfCombat;
        public static ConfigEntry<float> CERegenInCombat;
        public static ConfigEntry<float> CombatWindowSeconds;
        public static ConfigEntry<KeyCode> TestTechniqueKey;
        public static ConfigEntry<float> TestTechniqueCost;
        public static ConfigEntry<float> TestTechniqueCooldown;
        /// <summary>
        /// Key entries are saved as KeyCode names; the defaults T, N and Y for Blue, Red and the
        /// test technique are all different, and LeftShift is the modifier.
        /// </summary>
        public static ConfigEntry<KeyCode> BlueKey;
        public static ConfigEntry<KeyCode> RedKey;
        public static ConfigEntry<KeyCode> MaxOutputModifier;
        /// <summary>
        /// Normal Blue values; the BlueMax block mirrors them key for key in its own section, with
        /// a larger default in every pair, such as cost 30 vs 60, cooldown 6 vs 15 and radius 7 vs
        /// 12.
        /// </summary>
        public static ConfigEntry<float> BlueCost;
        public static ConfigEntry<float> BlueCooldown;
        public static ConfigEntry<float> BlueRange;
        public static ConfigEntry<float> BlueRadius;
        public static ConfigEntry<float> BluePull;
        public static ConfigEntry<float> BlueDuration;
        public static ConfigEntry<float> BlueTickDamage;
        public static ConfigEntry<float> BlueBurstDamage;
        public static ConfigEntry<float> BlueMaxCost;
        public static ConfigEntry<float> BlueMaxCooldown;
        public static ConfigEntry<float> BlueMaxRange;
        public static ConfigEntry<float> BlueMaxRadius;
        public static ConfigEntry<float> BlueMaxPull;
        public static ConfigEntry<float> BlueMaxDuration;
        public static ConfigEntry<float> BlueMaxTickDamage;
        public static ConfigEntry<float> BlueMaxBurstDamage;
        public static ConfigEntry<float> BlueTickInterval;
        public static ConfigEntry<int> MaxTargets;
        public static ConfigEntry<bool> EnableHotkeys;
        public static ConfigEntry<bool> RequireBlindfold;
        public static ConfigEntry<bool> HideLimitlessModel;
        public static ConfigEntry<float> BlueMinChargeSeconds;
        public static ConfigEntry<float> BlueFadeSeconds;
        /// <summary>
        /// As its description states, pull is multiplied by 1 + bonus × charge fraction, so the
        /// default 3 gives 4 times the pull at full charge and 2.5 times at half.
        /// </summary>
        public static ConfigEntry<float> BluePullChargeBonus;
        public static ConfigEntry<float> BlueMaxChargeSeconds;
        public static ConfigEntry<float> BlueChargeMaxMultiplier;
        public static ConfigEntry<float> BlueProjectileSpeed;
        public static ConfigEntry<bool> DomainHover;
        public static ConfigEntry<bool> PurpleTerrain;
        public static ConfigEntry<bool> CombatMusic;
        public static ConfigEntry<bool> DestroyScenery;
        public static ConfigEntry<bool> DestroyPlayerBuildings;
        public static ConfigEntry<bool> SoundEnabled;
        public static ConfigEntry<float> SceneryTickDamage;
        public static ConfigEntry<float> SceneryBurstDamage;
        public static ConfigEntry<float> SoundVolume;
        public static ConfigEntry<int> SceneryMaxPerTick;
        public static ConfigEntry<float> BlueOrbSpeed;
        public static ConfigEntry<float> RedOrbSpeed;
        public static ConfigEntry<float> PurpleSpeed;
        public static ConfigEntry<float> PurpleBlastRadius;
        public static ConfigEntry<float> PurpleBlastDamage;
        public static ConfigEntry<float> MusicVolume;
        public static ConfigEntry<float> MinRange;
        public static ConfigEntry<float> MaxRange;
        public static ConfigEntry<float> RedCost;
        public static ConfigEntry<float> RedCooldown;
        public static ConfigEntry<float> RedDamage;
        public static ConfigEntry<float> RedPush;
        public static ConfigEntry<float> RedRadius;
        public static ConfigEntry<float> PurpleDamage;
        public static ConfigEntry<float> PurpleRadius;
        public static ConfigEntry<float> PurpleRange;
        public static ConfigEntry<float> DomainCost;
        public static ConfigEntry<float> DomainCooldown;
        public static ConfigEntry<float> DomainRadius;
        public static ConfigEntry<float> DomainDuration;
        public static ConfigEntry<float> AvoidMax;
        public static ConfigEntry<float> AvoidGain;
        public static ConfigEntry<float> AvoidBase;
        public static ConfigEntry<float> DeathCooldown;
        public static ConfigEntry<float> RedChargeSeconds;
        public static ConfigEntry<float> VoiceGain;
        public static ConfigEntry<float> MusicLevel;
        public static ConfigEntry<float> DomainGain;
        public static ConfigEntry<float> DomainVoiceGain;
        public static ConfigEntry<float> HealthPerPiece;
        public static ConfigEntry<float> StaminaPerPiece;
        public static ConfigEntry<bool> ShowCEBar;
        public static ConfigEntry<float> CEBarWidth;
        public static ConfigEntry<float> CEBarHeight;
        public static ConfigEntry<float> CEBarOffsetX;
        public static ConfigEntry<float> CEBarOffsetY;

        public static void Bind(ConfigFile cfg) {
            DomainHover = cfg.Bind("Domain", "HoverEnemies", true, "領域中非飛行敵人懸浮定格；需要取得敵人所有權，若多人測試不穩可關閉");
            RedChargeSeconds = cfg.Bind("Red", "ChargeSeconds", 3f, "赫滿蓄力秒數，蒼維持原設定");
            // Sound keys use the names bound here, including the V2 suffixes, so a value stored
            // under any other key name is not read by these entries.
            VoiceGain = cfg.Bind("Sound", "VoiceGainV2", 3.5f, "台詞與術式音效預先增益（軟限幅防破音）；不修改原 WAV");
            DomainGain = cfg.Bind("Sound", "DomainGainV2", 1.4f, "領域音效增益（已正規化，軟限幅）");
            DomainVoiceGain = cfg.Bind("Sound", "DomainVoiceGain", 4f, "無量空處開場／結束台詞增益（限幅器防破音），讓台詞蓋過領域音樂；不影響音樂音量");
            MusicLevel = cfg.Bind("Music", "CombatLevelV2", 0.18f, "新版戰鬥音樂音量，0–1；僅主動攻擊／成功施術觸發");
            HealthPerPiece = cfg.Bind("Equipment", "HealthPerArmorPiece", 25f, "每件眼罩／上衣／褲子／披肩增加生命上限，不自動補血");
            StaminaPerPiece = cfg.Bind("Equipment", "StaminaPerArmorPiece", 20f, "每件防具增加氣力上限，沿用原版自然回復");
            // BlueOrbSpeed in the Speed section and BlueProjectileSpeed in the Blue section are
            // independent entries with defaults of 12 and 22 m/s; changing one leaves the other as
            // it is.
            BlueOrbSpeed = cfg.Bind("Speed", "BlueOrbSpeed", 12f, "蒼飛行速度 m/s，要比赫慢才追得上");
            RedOrbSpeed = cfg.Bind("Speed", "RedOrbSpeed", 45f, "赫飛行速度 m/s");
            PurpleSpeed = cfg.Bind("Purple", "Speed", 35f, "茈直線飛行速度 m/s");
            PurpleBlastRadius = cfg.Bind("Purple", "BlastRadius", 35f, "茈大爆炸半徑");
            PurpleBlastDamage = cfg.Bind("Purple", "BlastDamage", 800f, "茈大爆炸基礎傷害，乘融合倍率");
            PurpleTerrain = cfg.Bind("Purple", "DestroyTerrain", true, "茈爆炸挖出永久彈坑（會改動地形，請先備份世界）");
            CombatMusic = cfg.Bind("Music", "CombatMusicWithFullSet", true, "穿齊整套裝備並進入戰鬥時播放戰鬥音樂");
            MusicVolume = cfg.Bind("Music", "Volume", 0.6f, "戰鬥音樂音量");
            MinRange = cfg.Bind("Charge", "MinRange", 15f, "零蓄力射程（公尺）");
            MaxRange = cfg.Bind("Charge", "MaxRange", 60f, "滿蓄力射程（公尺）；障礙物仍會擋住術式");
            // With the default 100 maximum energy, a 35-cost Red fits twice into a full pool, or
            // once at full charge if, as described, the cost doubles to 70.
            RedCost = cfg.Bind("Red", "Cost", 35f, "赫咒力消耗，滿蓄力為兩倍");
            RedCooldown = cfg.Bind("Red", "Cooldown", 6f, "赫冷卻秒數");
            RedDamage = cfg.Bind("Red", "Damage", 60f, "赫基礎傷害");
            RedPush = cfg.Bind("Red", "Push", 100f, "赫基礎推力");
            RedRadius = cfg.Bind("Red", "Radius", 7f, "赫爆發半徑");
            PurpleDamage = cfg.Bind("Purple", "Damage", 200f, "茈基礎傷害，乘兩術式平均倍率");
            PurpleRadius = cfg.Bind("Purple", "Radius", 3f, "茈貫穿半徑");
            PurpleRange = cfg.Bind("Purple", "Range", 80f, "茈飛行距離");
            // The Domain cost of 100 equals the default CEMax, so with default settings it needs a
            // completely full pool.
            DomainCost = cfg.Bind("Domain", "Cost", 100f, "領域咒力消耗");
            DomainCooldown = cfg.Bind("Domain", "Cooldown", 120f, "領域冷卻秒數");
            DomainRadius = cfg.Bind("Domain", "Radius", 20f, "領域半徑");
            DomainDuration = cfg.Bind("Domain", "Duration", 10f, "領域持續秒數");
            // These three chances are bound without an acceptable-value range, so numbers outside
            // 0–1 in the file load unchanged. By the AvoidGain description, a 40-damage hit on 200
            // maximum health adds 40 / 200 × 0.5 = 0.1, and the chance climbs from 0.05 and stops
            // at 0.75.
            AvoidBase = cfg.Bind("Infinity", "BaseChance", 0.05f, "初始免傷機率 0–1");
            AvoidMax = cfg.Bind("Infinity", "MaxChance", 0.75f, "累積免傷機率上限 0–1");
            AvoidGain = cfg.Bind("Infinity", "GainPerHealthFraction", 0.5f, "累積機率：本次防具減傷後傷害／最大生命 × 此值");
            DeathCooldown = cfg.Bind("Infinity", "DeathCooldown", 60f, "致命傷保命冷卻；隨角色儲存，不因脫裝或重登重置");
            DebugLogging = cfg.Bind("General", "DebugLogging", true, "Write detailed [JJK][DBG] lines to LogOutput.log");
            CEMax = cfg.Bind("CursedEnergy", "Max", 100f, "Maximum cursed energy");
            CERegenOutOfCombat = cfg.Bind("CursedEnergy", "RegenPerSecond", 5f, "Regen per second out of combat");
            CERegenInCombat = cfg.Bind("CursedEnergy", "RegenPerSecondInCombat", 2f, "Regen per second in combat");
            CombatWindowSeconds = cfg.Bind("CursedEnergy", "CombatWindowSeconds", 5f, "Seconds after taking damage or casting during which you count as in combat");
            TestTechniqueKey = cfg.Bind("TestTechnique", "Key", KeyCode.Y, "Key for the Phase 1 test technique (G is used by the vanilla 1.0 radial wheel)");
            TestTechniqueCost = cfg.Bind("TestTechnique", "Cost", 20f, "Cursed energy cost");
            TestTechniqueCooldown = cfg.Bind("TestTechnique", "Cooldown", 3f, "Cooldown in seconds");
            EnableHotkeys = cfg.Bind("Controls", "EnableHotkeys", false, "Keyboard hotkeys for techniques (off = use the Limitless staff only, avoids mod key conflicts)");
            RequireBlindfold = cfg.Bind("Controls", "RequireBlindfold", true, "Gojo techniques need the Six Eyes Blindfold equipped");
            HideLimitlessModel = cfg.Bind("Controls", "HideLimitlessModel", true, "Hide the Limitless staff mesh so casting looks bare-handed");
            BlueFadeSeconds = cfg.Bind("Blue", "FadeSeconds", 1.8f, "Dissipation time after the burst (pull weakens and effects fade slowly)");
            BluePullChargeBonus = cfg.Bind("Blue", "PullChargeBonus", 3f, "Extra pull multiplier at full charge (pull x (1 + bonus * chargeFraction))");
            BlueMaxChargeSeconds = cfg.Bind("Blue", "MaxChargeSeconds", 8f, "Hold time for full charge");
            BlueMinChargeSeconds = cfg.Bind("Blue", "MinChargeSeconds", 1.5f, "蒼的最短蓄力秒數；未達就放開不會施放也不消耗咒力（赫可瞬發，不受限制）");
            BlueChargeMaxMultiplier = cfg.Bind("Blue", "ChargeMaxMultiplier", 3f, "Damage multiplier at full charge (radius/pull scale by sqrt)");
            BlueProjectileSpeed = cfg.Bind("Blue", "ProjectileSpeed", 22f, "Blue orb travel speed m/s");
            // Scenery damage is on by default, while player-built pieces are excluded unless
            // DestroyPlayerBuildings is switched on.
            DestroyScenery = cfg.Bind("Scenery", "DestroyScenery", true, "Blue damages trees, rocks and other non-terrain scenery (terrain is never modified)");
            DestroyPlayerBuildings = cfg.Bind("Scenery", "DestroyPlayerBuildings", false, "Also damage player-built pieces (off by default to protect bases)");
            // Per their descriptions, both scenery damages are scaled by the charge multiplier;
            // with the default ChargeMaxMultiplier of 3, a full-charge burst deals 300 × 3 = 900
            // to scenery.
            SceneryTickDamage = cfg.Bind("Scenery", "TickDamage", 60f, "Chop/pickaxe/blunt damage to scenery per tick (x charge multiplier)");
            SceneryBurstDamage = cfg.Bind("Scenery", "BurstDamage", 300f, "Damage to scenery at the final burst (x charge multiplier)");
            SceneryMaxPerTick = cfg.Bind("Scenery", "MaxObjectsPerTick", 12, "Performance cap on scenery objects hit per tick");
            SoundEnabled = cfg.Bind("Sound", "Enabled", true, "Play technique sounds from the sounds folder");
            SoundVolume = cfg.Bind("Sound", "VolumeV2", 1f, "Technique sound volume (also scaled by Valheim SFX volume)");
            BlueKey = cfg.Bind("Blue", "Key", KeyCode.T, "Cast Blue");
            RedKey = cfg.Bind("Red", "HoldKey", KeyCode.N, "Hold to charge Red, release to cast (alternative to middle mouse button)");
            MaxOutputModifier = cfg.Bind("Blue", "MaxOutputModifier", KeyCode.LeftShift, "Hold with the technique key for Maximum Output");
            BlueCost = cfg.Bind("Blue", "Cost", 30f, "");
            BlueCooldown = cfg.Bind("Blue", "Cooldown", 6f, "");
            BlueRange = cfg.Bind("Blue", "Range", 25f, "Max cast distance");
            BlueRadius = cfg.Bind("Blue", "Radius", 7f, "Pull radius");
            BluePull = cfg.Bind("Blue", "PullForce", 40f, "Push force per tick toward centre");
            BlueDuration = cfg.Bind("Blue", "Duration", 2.5f, "");
            BlueTickDamage = cfg.Bind("Blue", "TickDamage", 3f, "Blunt per tick");
            BlueBurstDamage = cfg.Bind("Blue", "BurstDamage", 25f, "Blunt at the end");
            BlueMaxCost = cfg.Bind("BlueMax", "Cost", 60f, "");
            BlueMaxCooldown = cfg.Bind("BlueMax", "Cooldown", 15f, "");
            BlueMaxRange = cfg.Bind("BlueMax", "Range", 35f, "");
            BlueMaxRadius = cfg.Bind("BlueMax", "Radius", 12f, "");
            BlueMaxPull = cfg.Bind("BlueMax", "PullForce", 70f, "");
            BlueMaxDuration = cfg.Bind("BlueMax", "Duration", 3.5f, "");
            BlueMaxTickDamage = cfg.Bind("BlueMax", "TickDamage", 6f, "");
            BlueMaxBurstDamage = cfg.Bind("BlueMax", "BurstDamage", 60f, "");
            // Per-tick caps: MaxTargets (20) bounds characters hit, and SceneryMaxPerTick (12)
            // bounds scenery objects.
            BlueTickInterval = cfg.Bind("Performance", "BlueTickInterval", 0.3f, "Seconds between pull/damage ticks");
            MaxTargets = cfg.Bind("Performance", "MaxTargets", 20, "Max targets per technique tick");
            ShowCEBar = cfg.Bind("UI", "ShowCursedEnergyBar", true, "Show the cursed energy bar");
            CEBarWidth = cfg.Bind("UI", "BarWidth", 160f, "Bar width (pixels at 1080p)");
            CEBarHeight = cfg.Bind("UI", "BarHeight", 14f, "Bar height");
            CEBarOffsetX = cfg.Bind("UI", "BarOffsetX", 12f, "Horizontal gap to the right of the native health bar");
            CEBarOffsetY = cfg.Bind("UI", "BarOffsetY", 0f, "Vertical offset relative to the native health bar centre");
            // These nested binds run here, so once JJKConfig.Bind returns, the combat, boss and
            // Sukuna entries are bound from the same file as well.
            CombatConfig.Bind(cfg);
            BossConfig.Bind(cfg);
            SukunaConfig.Bind(cfg);
        }
    }
}
