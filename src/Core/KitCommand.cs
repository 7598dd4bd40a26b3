/*
 * Console command that gives the local player a playtest loadout. With no argument it adds armor
 * (equipped) and weapons and raises a fixed list of skills to 100; with "2" it adds potions, food
 * and ammunition instead. Each Slot lists prefab names in preference order. Run walks the chosen
 * table, picks the first name ObjectDB resolves to an ItemDrop, and adds the slot's count at max
 * quality in stack-sized chunks. It then prints and logs which items were added, not found, or did
 * not fit.
 */
using Jotunn.Entities;
using UnityEngine;

namespace JujutsuValheim.Core
{
    /// <summary>
    /// 給 playtest 用的整備指令：裝上當前版本最強的裝備與武器（走原本的 EquipItem 流程）。
    /// 用法：打開 Valheim 的 Console（F5）輸入 jjk_kit
    /// </summary>
    public class KitCommand : ConsoleCommand
    {
        public override string Name => "jjk_kit";
        public override string Help => "Jujutsu Valheim: late-game kit. jjk_kit = armor(equipped)+weapons, jjk_kit 2 = potions+food+arrows";

        // 各裝備欄：依偏好排序，第一個存在的就會被挑中。
        // 用 HelmetMage / HelmetMage_Ashlands 這種兩個都有的格式，就不用管當前是哪一個遊戲版本。
        private static readonly Slot[] Gear = {
            // 盔甲
            new Slot(1, true , "HelmetFlametal", "HelmetCarapace", "HelmetMage_Ashlands", "HelmetMage"),
            new Slot(1, true , new[] { "ArmorFlametalChest", "ArmorCarapaceChest", "ArmorMageChest_Ashlands", "ArmorMageChest" }),
            new Slot(1, true , new[] { "ArmorFlametalLegs", "ArmorCarapaceLegs", "ArmorMageLegs_Ashlands", "ArmorMageLegs" }),
            new Slot(1, true , "CapeAsh", "CapeAsksvin", "CapeFeather", "CapeLox"),
            new Slot(1, true , "BeltStrength", "Megingjord"),
            // 武器
            new Slot(1, false, "SwordNiedhogg", "SwordMistwalker", "SwordFlametal"),
            new Slot(1, false, "SwordMistwalker", "SwordFlametal"),
            new Slot(1, false, "KnifeSkollAndHati", "KnifeFlametal", "KnifeChitin"),
            new Slot(1, false, "AtgeirHimminafl", "AtgeirBlackmetal"),
            new Slot(1, false, "AxeJotunBane", "AxeBerzerkr", "BattleaxeCrystal"),
            new Slot(1, false, "MaceEldner", "MaceFlametal", "MaceSilver"),
            new Slot(1, false, "SpearCarapace", "SpearFlametal"),
            new Slot(1, false, "BowAshlands", "BowSpineSnap", "BowDraugrFang"),
            new Slot(1, false, "CrossbowRipper", "CrossbowArbalest"),
            new Slot(1, false, "StaffLightning", "StaffClusterbomb", "StaffFireball"),
            new Slot(1, false, "StaffIce", "StaffGreenRoots", "StaffClusterbomb"),
            new Slot(1, false, "ShieldFlametal", "ShieldCarapace", "ShieldSerpentscale"),
            new Slot(1, false, "ShieldCarapaceBuckler", "ShieldSerpentscale"),
        };

        // 補給（jjk_kit 2）：最強回復藥水 / 食物 × count，箭矢與弩箭。
        private static readonly Slot[] Supplies = {
            new Slot(20, false, "MeadHealthMajor", "MeadHealthMedium"),
            new Slot(20, false, "MeadStaminaLingering", "MeadStaminaMedium"),
            new Slot(15, false, "MeadEitrLingering", "MeadEitrMinor"),
            new Slot(10, false, "MeadFrostResist"),
            new Slot(10, false, "MeadPoisonResist"),
            new Slot(10, false, "BarleyWine", "MeadFireResist"),
            new Slot(5 , false, "MeadTrollPheromones", "MeadBugRepellent"),
            new Slot(5 , false, "MeadSwimmer", "MeadLightning"),
            new Slot(10, false, "SerpentStew", "Sausages"),
            new Slot(10, false, "FishWraps", "MeatPlatter"),
            new Slot(10, false, "MisthareSupreme", "MushroomOmelette"),
            new Slot(10, false, "BlackSoup", "Salad"),
            new Slot(200,false, "ArrowCarapace", "ArrowFlametal", "ArrowFrost", "ArrowSilver"),
            new Slot(100,false, "BoltCarapace", "BoltCharred", "BoltBlackmetal", "BoltIron"),
        };

        /// <summary>
        /// One kit entry: candidate prefab names (first resolvable one wins), how many to add, and
        /// whether to equip each added stack. Names should not be empty, since Run reports Names[0]
        /// when nothing resolves.
        /// </summary>
        private struct Slot
        {
            public string[] Names;
            public int Count;
            public bool Equip;
            public Slot(int c, bool eq, params string[] n) { Names = n; Count = c; Equip = eq; }
        }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (!player) { Console.instance?.Print("[JJK] no local player"); return; }
            // Only an exact first argument of "2" selects supplies; any other argument, or none,
            // gives the gear kit.
            bool supplies = args != null && args.Length > 0 && args[0] == "2";
            var inv = player.GetInventory();
            var added = new System.Collections.Generic.List<string>();
            var missing = new System.Collections.Generic.List<string>();
            var full = new System.Collections.Generic.List<string>();
            foreach (var slot in supplies ? Supplies : Gear)
            {
                string picked = null;
                ItemDrop drop = null;
                foreach (var n in slot.Names)
                {
                    // A name counts only if ObjectDB exists, knows the prefab, and that prefab
                    // carries an ItemDrop; otherwise the next fallback is tried.
                    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(n) : null;
                    var d = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (d) { picked = n; drop = d; break; }
                }
                // When no candidate resolves, the first, preferred name is reported as missing.
                if (picked == null) { missing.Add(slot.Names[0]); continue; }
                // In gear mode a non-equip slot whose pick was already added is skipped. For
                // example, if SwordNiedhogg is absent, both sword slots pick SwordMistwalker and
                // it is given once. Supplies allow repeats.
                if (!slot.Equip && !supplies && added.Contains(picked)) continue;
                // Items are added at their highest quality, clamped to at least 1.
                int quality = System.Math.Max(1, drop.m_itemData.m_shared.m_maxQuality);
                int stack = drop.m_itemData.m_shared.m_maxStackSize;
                int remaining = slot.Count;
                bool ok = true;
                while (remaining > 0)
                {
                    // The count is split into stacks: 200 arrows with a max stack of 100 take two
                    // AddItem calls of 100 each.
                    int n = System.Math.Min(remaining, stack);
                    var it = inv.AddItem(picked, n, quality, 0, 0, "");
                    // A null result means the inventory refused the stack. The remaining stacks
                    // are abandoned, and the item is listed as full even if earlier stacks went
                    // in.
                    if (it == null) { ok = false; break; }
                    // Equip failures are swallowed so one bad item does not stop the rest of the
                    // kit.
                    if (slot.Equip) { try { player.EquipItem(it); } catch { } }
                    remaining -= n;
                }
                if (ok) added.Add(picked); else full.Add(picked);
            }

            // 技能直接灌滿
            var skillsMsg = "";
            if (!supplies)
            {
                var raised = 0;
                foreach (var s in new[] { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Axes", "Bows", "Crossbows",
                                          "Unarmed", "Blocking", "ElementalMagic", "BloodMagic", "Run", "Jump", "Sneak", "Swim",
                                          "Pickaxes", "WoodCutting" })
                {
                    // Each skill is raised in its own try, so a name the game rejects only lowers
                    // the raised count instead of aborting the loop.
                    try
                    {
                        player.GetSkills().CheatRaiseSkill(s, 100f);
                        raised++;
                    }
                    catch { }
                }
                skillsMsg = $"  | skills raised to max: {raised}";
            }

            var msg = $"[JJK] added: {string.Join(", ", added)}{skillsMsg}";
            // Missing and full sections are appended only when non-empty, so a clean run prints
            // just the added list and skill count.
            if (missing.Count > 0) msg += $"  | not in this game version: {string.Join(", ", missing)}";
            if (full.Count > 0)    msg += $"  | inventory full, skipped: {string.Join(", ", full)}";
            Console.instance?.Print(msg);
            Log.Info(msg);
        }
    }
}
