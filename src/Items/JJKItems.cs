/*
 * Registers the Gojo gear and a seal token item with Jotunn once vanilla prefabs are available,
 * and answers equipment checks. Init subscribes Add. Add unsubscribes itself and calls AddItem for
 * each piece, cloning a vanilla prefab each time. The first AddItem call also creates the
 * SealToken that every recipe requires at the workbench. HasEquipped matches equipped items by
 * drop prefab name, and CanUseGojo applies the blindfold requirement from config.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Items
{
    public static class JJKItems
    {
        public const string Blindfold = "JJK_SixEyesBlindfold";
        public const string Coat      = "JJK_GojoCoat";
        public const string Pants     = "JJK_GojoPants";
        public const string Mantle    = "JJK_InfinityMantle";
        public const string Limitless = "JJK_Limitless";
        public const string SealToken = "JJK_SealToken";
        /// <summary>
        /// Makes sure the token item is created only once per process, however many pieces are
        /// added.
        /// </summary>
        static bool _tokenAdded;

        public static void Init() => PrefabManager.OnVanillaPrefabsAvailable += Add;

        static void Add()
        {
            // Unsubscribing first means a later firing of the event will not register the items a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;

            AddItem(Blindfold, "HelmetLeather", L.T("六眼眼罩"),
                L.T("五條悟的眼罩。穿戴後可使用咒力與無下限術式；全套戰鬥時播放戰鬥音樂。"),
                "LeatherScraps", 2);
            AddItem(Coat,      "ArmorLeatherChest", L.T("五條・高領咒術服"),          L.T("測試外觀沿用皮甲。咒力上限 +50、回復 ×1.5。"),          "LeatherScraps", 2);
            AddItem(Pants,     "ArmorLeatherLegs",  L.T("五條・咒術護腿"),           L.T("跳躍高度 +25%，跌落傷害減少 50%。"),                    "LeatherScraps", 2);
            AddItem(Mantle,    "CapeDeerHide",      L.T("無下限・防護披肩"),         L.T("受擊累積免傷機率；致命傷保留 1 HP，60 秒冷卻。"),        "DeerHide",      2);
            AddItem(Limitless, "StaffFireball",     L.T("無下限術式"),
                L.T("左鍵：術式順轉「蒼」（需蓄力至少 1.5 秒）。右鍵：術式反轉「赫」（按住蓄力、放開發射，可瞬發）。中鍵：無量空處。蒼蓄滿 8 秒、赫蓄滿 3 秒為最大出力。"),
                "Wood", 2);
        }

        static void AddItem(string name, string clone, string display, string desc, string mat, int amt)
        {
            if (!_tokenAdded)
            {
                _tokenAdded = true;
                // The token is a clone of the vanilla Coins prefab.
                var token = new CustomItem(SealToken, "Coins", new ItemConfig
                {
                    Name = L.T("封印之印"),
                    Description = L.T("咒術裝備不能在工作台製作，只能從 Boss 取得；" +
                                      "有了裝備後才能在工作台升級。")
                });
                ItemManager.Instance.AddItem(token);
            }
            var item = new CustomItem(name, clone, new ItemConfig
            {
                Name = display,
                Description = desc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[] {
                    new RequirementConfig(SealToken, 1, 0, false),
                    new RequirementConfig(mat, amt, 10, false)
                }
            });
            // Shared data comes from the cloned prefab's ItemDrop, so these edits apply to every
            // instance of the item.
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_maxQuality = 4;                      // quality 1-4 only
            if (name == Limitless)
            {
                // 咒力之武器：不耗咒力、不耗耐力，也不提供格擋／彈反
                var atk = sh.m_attack; atk.m_attackEitr = 0f; atk.m_attackStamina = 0f;
                var sec = sh.m_secondaryAttack; sec.m_attackEitr = 0f; sec.m_attackStamina = 0f;
                sh.m_useDurability = false;
                sh.m_blockPower = 0f;
                sh.m_blockPowerPerLevel = 0f;
                sh.m_timedBlockBonus = 0f;
                sh.m_deflectionForce = 0f;
            }
            if (name == Pants)
            {
                // The pants get an equip status effect: a 0.25 jump modifier on the y axis and a
                // -0.5 fall damage modifier. It is registered with ItemManager before being
                // assigned as m_equipStatusEffect.
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "JJK_PantsSE"; se.m_name = display;
                se.m_jumpModifier = new Vector3(0f, 0.25f, 0f);
                se.m_fallDamageModifier = -0.5f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                sh.m_equipStatusEffect = se;
            }
            // Appended to every piece except Limitless, including the blindfold and mantle.
            if (name != Limitless) sh.m_description += L.T("\n防具加成：生命上限 +25、氣力上限 +20（可於設定調整）。");
            ItemManager.Instance.AddItem(item);
            Log.Info($"Item registered: {name} (clone of {clone})");
        }

        /// <summary>
        /// A null humanoid gives false. Equipped items with no drop prefab are ignored, and
        /// otherwise the prefab object's name must equal the given constant.
        /// </summary>
        public static bool HasEquipped(Humanoid h, string prefab)
        {
            if (!h) return false;
            foreach (var it in h.GetInventory().GetEquippedItems())
                if (it.m_dropPrefab && it.m_dropPrefab.name == prefab) return true;
            return false;
        }

        /// <summary>Use requirement gating. Default: need the blindfold.</summary>
        public static bool CanUseGojo(Humanoid h)
        {
            // When RequireBlindfold is off, every humanoid passes, whether or not the blindfold is
            // worn.
            return !JJKConfig.RequireBlindfold.Value || HasEquipped(h, Blindfold);
        }
    }
}
