/*
 * Holds the ConfigEntry handles for the Sukuna, Mahoraga, arena and player-technique settings, all
 * filled by one Bind call against a ConfigFile. Every field is null until Bind runs, so reading a
 * Value earlier throws. Each setting is looked up by its section and key string, not by its field
 * name. Changing a key or section therefore stops a file's existing value for it from being read,
 * and the default applies until the file is edited again.
 */
using BepInEx.Configuration;

namespace JujutsuValheim.Sukuna
{
    public static class SukunaConfig
    {
        /// <summary>
        /// Health is an absolute amount. By their descriptions, PlayerHitCap limits Sukuna's hits
        /// to a fraction of the player's maximum health, and BossHitCap limits the player's hits to
        /// a fraction of Sukuna's.
        /// </summary>
        public static ConfigEntry<float> Health, PlayerHitCap, BossHitCap;
        /// <summary>
        /// By their descriptions, these are fractions of the player's maximum health. World is
        /// stored under the key "WorldCut".
        /// </summary>
        public static ConfigEntry<float> Melee, Dismantle, Cleave, Fire, FireBurn, Shadow, World, DomainHit, Nue, Blood;
        /// <summary>
        /// A fixed count of domain slashes that, by its description, does not grow with duration.
        /// </summary>
        public static ConfigEntry<int> DomainHits;
        /// <summary>
        /// The player-side techniques use absolute costs, seconds and damage, not fractions.
        /// </summary>
        public static ConfigEntry<float> PDismantleCost, PDismantleCd, PDismantleDmg;
        public static ConfigEntry<float> PCleaveCost, PCleaveCd, PCleaveBase, PCleavePct;
        public static ConfigEntry<bool> ArenaEnabled, ArenaAutoEnter;
        /// <summary>
        /// The head yaw, pitch and roll are correction angles in degrees; ModelYawV4 turns the
        /// whole model.
        /// </summary>
        public static ConfigEntry<float> MahoYaw, MahoHeadYaw;
        public static ConfigEntry<float> MahoHeadPitch, MahoHeadRoll;
        public static ConfigEntry<int> DuelDomains;
        public static ConfigEntry<bool> MahoOwnAnim;
        public static ConfigEntry<int> RespawnDays;
        /// <summary>
        /// MonsterPct and RivalScale are stored under "MonsterHitPct" and "RivalDamageScale", and
        /// WheelPassive under "WheelPassivePerSecond".
        /// </summary>
        public static ConfigEntry<float> MonsterPct, RivalScale, ReverseHeal, AdaptPerHp, WheelPassive;
        public static ConfigEntry<float> Phase2At, Phase3At, GojoToSukuna, GojoMaxFrac, ArenaWidth;
        public static ConfigEntry<float> DuelSeconds;
        public static ConfigEntry<float> MahoHealth, MahoHitCap, MahoMelee, MahoSlamPct, MahoAdapt;
        public static ConfigEntry<float> MahoEnrageGain, MahoTimeGain;

        public static void Bind(ConfigFile cfg)
        {
            // Sections in use are Sukuna, SukunaDmgV2, SukunaPhases, Mahoraga, Arena and
            // PlayerSukuna; the same key in two sections is two separate settings.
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
            DomainHits = cfg.Bind("SukunaDmgV2", "DomainHits", 10, "領域展開總斬擊次數（固定，不隨持續時間增加）");
            Nue = cfg.Bind("SukunaDmgV2", "Nue", 0.08f, "鵺雷電：每道落雷（比例）");
            Blood = cfg.Bind("SukunaDmgV2", "Blood", 0.11f, "穿血（比例）");
            // The defaults keep Phase2At (0.65) above Phase3At (0.3). Values are used as given;
            // nothing here checks their ranges.
            Phase2At = cfg.Bind("SukunaPhases", "Phase2At", 0.65f, "進入第二階段的生命比例（開領域展開、加鵺與穿血）");
            Phase3At = cfg.Bind("SukunaPhases", "Phase3At", 0.3f, "進入第三階段的生命比例（反轉術式回血、魔虛羅出現）");
            MonsterPct = cfg.Bind("Sukuna", "MonsterHitPct", 0.35f, "宿儺打一般生物時，每下造成該生物最大生命的比例（加強版）");
            RivalScale = cfg.Bind("Sukuna", "RivalDamageScale", 0.6f, "宿儺打五條悟時的傷害倍率（以五條悟的最大生命為基準）");
            // Worked example from the description: a Gojo melee hit of 25% of maximum health times
            // 0.04 gives about 1% of Sukuna's health.
            GojoToSukuna = cfg.Bind("Sukuna", "GojoToSukunaScaleV2", 0.04f, "五條悟打宿儺時，生命百分比傷害的倍率（五條悟打怪物是最大生命 25% 的近戰，對宿儺乘上這個倍率；0.04 ＝ 近戰約 1%）");
            // With the default 12000 Health, Gojo's total damage stops at 4800.
            GojoMaxFrac = cfg.Bind("Sukuna", "GojoMaxDamageFrac", 0.4f, "五條悟打宿儺的累積傷害上限（宿儺最大生命的比例）；之後要等五條悟倒下，玩家才打得到宿儺");
            MahoHeadYaw = cfg.Bind("Mahoraga", "HeadYaw", 40f, "魔虛羅頭部左右修正（度，正值＝往他自己的右邊轉）。頭看向玩家右邊時加大，看向左邊時減小");
            DuelDomains = cfg.Bind("Sukuna", "DuelDomainClashes", 3, "五條悟與宿儺對決中的領域對撞次數（依對決進度平均分布）");
            MahoOwnAnim = cfg.Bind("Mahoraga", "UseModelAnimations", false, "true＝播魔虛羅模型自帶的動畫；false＝套用原版角色動作（比較自然，雙手都會動）");
            MahoHeadPitch = cfg.Bind("Mahoraga", "HeadPitch", 0f, "魔虛羅頭部上下修正（度，正值＝低頭）");
            MahoHeadRoll = cfg.Bind("Mahoraga", "HeadRoll", 0f, "魔虛羅頭部左右傾斜修正（度）");
            MahoYaw = cfg.Bind("Mahoraga", "ModelYawV4", -10f, "魔虛羅模型的朝向修正（度）：若他身體斜對玩家，可試 90、-90 或 180");
            ArenaEnabled = cfg.Bind("Arena", "Enabled", true, "宿儺戰在高空的城市競技場（需要本機的 citytokio.glb；沒有檔案就維持在地面）");
            ArenaAutoEnter = cfg.Bind("Arena", "AutoEnter", true, "走到宿儺標記位置 14 公尺內時，自動被拉進城市競技場");
            // The description says 2×2 blocks, so at the default the arena spans about 1000 m on
            // each side.
            ArenaWidth = cfg.Bind("Arena", "WidthV2", 500f, "每個城市塊的寬度（公尺）；模型依實際大小自動算出放大倍率（共 2×2 塊）");
            DuelSeconds = cfg.Bind("Sukuna", "DuelSeconds", 300f, "五條悟與宿儺對決的秒數（約 5 分鐘）：雙方的傷害依時間配速，時間到五條悟才會倒下");
            MahoHealth = cfg.Bind("Mahoraga", "HealthV2", 24000f, "魔虛羅（對決期間與玩家戰鬥）生命");
            // This shares the key name PlayerHitCap with the Sukuna section. By its description,
            // though, it caps the player's hits on Mahoraga, not hits taken by the player.
            MahoHitCap = cfg.Bind("Mahoraga", "PlayerHitCap", 0.03f, "玩家單次傷害對魔虛羅的上限（最大生命比例）");
            MahoMelee = cfg.Bind("Mahoraga", "MeleePctV2", 0.07f, "魔虛羅揮擊傷害（玩家最大生命比例，隨強化增加）");
            MahoSlamPct = cfg.Bind("Mahoraga", "SlamPctV2", 0.11f, "魔虛羅重擊傷害（玩家最大生命比例，隨強化增加）");
            // Mahoraga/AdaptPerHealth (0.03) is a separate entry from SukunaPhases/AdaptPerHealth
            // (0.04) further down.
            MahoAdapt = cfg.Bind("Mahoraga", "AdaptPerHealth", 0.03f, "魔虛羅：同一種傷害累積多少比例的最大生命就完全適應");
            // By the description, dealing damage equal to 10% of Sukuna's maximum health adds 0.5
            // to the strength multiplier at the default of 5.
            MahoEnrageGain = cfg.Bind("Mahoraga", "EnrageOnSukunaHitV2", 5f, "玩家打宿儺（不理魔虛羅）時，魔虛羅變強的速度：每造成宿儺最大生命 1 倍的傷害增加幾倍強度");
            MahoTimeGain = cfg.Bind("Mahoraga", "EnragePerDuelV2", 0.5f, "魔虛羅隨時間變強：整場對決下來增加幾倍強度");
            PDismantleCost = cfg.Bind("PlayerSukuna", "DismantleCost", 25f, "玩家「解」咒力消耗（右鍵，需拿退魔之劍並帶手指）");
            PDismantleCd = cfg.Bind("PlayerSukuna", "DismantleCooldown", 3f, "玩家「解」冷卻秒數");
            PDismantleDmg = cfg.Bind("PlayerSukuna", "DismantleDamage", 90f, "玩家「解」每道斬擊傷害");
            PCleaveCost = cfg.Bind("PlayerSukuna", "CleaveCost", 40f, "玩家「捌」咒力消耗（中鍵，必須貼身）");
            PCleaveCd = cfg.Bind("PlayerSukuna", "CleaveCooldown", 6f, "玩家「捌」冷卻秒數");
            PCleaveBase = cfg.Bind("PlayerSukuna", "CleaveBaseDamage", 140f, "玩家「捌」基礎傷害");
            PCleavePct = cfg.Bind("PlayerSukuna", "CleaveHealthPct", 0.22f, "玩家「捌」對一般生物另加最大生命的比例");
            // An int count of in-game days; by its description, 0 means an immediate respawn in
            // place.
            RespawnDays = cfg.Bind("Sukuna", "RespawnDaysV2", 0, "宿儺倒下後，隔幾個遊戲日才會再出現（0 = 立刻在原地再出現）");
            ReverseHeal = cfg.Bind("SukunaPhases", "ReverseHeal", 0.2f, "第三階段開場的反轉術式回復比例");
            AdaptPerHp = cfg.Bind("SukunaPhases", "AdaptPerHealth", 0.04f, "魔虛羅：同一種傷害累積多少比例的最大生命就完全適應");
            // At 0.012 per second, the wheel takes about 83 s to advance by 1.
            WheelPassive = cfg.Bind("SukunaPhases", "WheelPassivePerSecond", 0.012f, "魔虛羅輪子隨時間自動轉動的速度（每秒）");
        }
    }
}
