/*
 * Adds console commands that act on the local player, two static helpers for ground height and hit
 * scaling, and the BepInEx plugin entry point that wires the mod together. Each command first
 * looks up the local player (or its cursed energy component), and if there is none it prints a
 * message and returns. The plugin's Awake runs the setup in a fixed order: logger and config,
 * Harmony patching, command and subsystem registration, and then persistent host objects for
 * spawners, the arena and background music. Update ticks the audio bank every frame, and OnDestroy
 * removes only the patches registered under this plugin's Harmony id.
 */
using System;
using HarmonyLib;
using JujutsuValheim.CursedEnergy;
using JujutsuValheim.Fingers;
using JujutsuValheim.Gojo;
using JujutsuValheim.Items;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using UnityEngine;

namespace JujutsuValheim.Core
{
    public class CastCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "jjk_cast";
        public override string Help => "Jujutsu Valheim: cast test technique without key";
        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            // The cast goes through the same input path as a key press, so the message below shows
            // the energy left after any cost.
            Input.JJKInput.DoCast(p);
            var ce = CursedEnergy.CursedEnergy.For(p);
            Console.instance?.Print($"[JJK] cast attempted, CE now {ce?.Current:0}");
        }
    }

    public class CECommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "jjk_ce";
        public override string Help => "Jujutsu Valheim: show or set cursed energy (jjk_ce [value])";
        public override void Run(string[] args)
        {
            var ce = CursedEnergy.CursedEnergy.For(Player.m_localPlayer);
            // For returns null both when there is no local player and when the player has no
            // CursedEnergy component, so either case ends up here.
            if (!ce) { Console.instance?.Print("[JJK] no local player"); return; }
            // The argument is parsed with the current culture. SetCurrent clamps to 0..Max, so
            // "jjk_ce 9999" with a Max of 100 stores 100. Arguments that do not parse leave the
            // value alone and just print it.
            if (args.Length > 0 && float.TryParse(args[0], out float v)) ce.SetCurrent(v);
            Console.instance?.Print($"[JJK] CE {ce.Current:0.#}/{ce.Max:0}  combat={ce.InCombat}");
        }
    }

    public class GearCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "jjk_gear";
        public override string Help => "Jujutsu Valheim: add the full test equipment set to inventory";
        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            // Item names are prefab names, and each is added once with a stack of 1.
            string[] items = { "JJK_SixEyesBlindfold", "JJK_GojoCoat", "JJK_GojoPants", "JJK_InfinityMantle", "JJK_Limitless" };
            var inv = p.GetInventory();
            foreach (var it in items) { inv.AddItem(it, 1, 1, 0, 0L, "", false, false); }
            Console.instance?.Print("[JJK] full equipment set added");
        }
    }

    /// <summary>加入挑戰所需材料：木50 石30 皮屑10 燧石10 樹脂10。</summary>
    public class MatsCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "jjk_mats";
        public override string Help => "Jujutsu Valheim: add the materials needed to challenge Gojo";
        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            // Amounts are kept as strings and parsed per entry, so each pair is read as name then
            // count.
            var list = new[] { new[] { "Wood", "50" }, new[] { "Stone", "30" }, new[] { "LeatherScraps", "10" }, new[] { "Flint", "10" }, new[] { "Resin", "10" } };
            var inv = p.GetInventory();
            foreach (var it in list)
            {
                int remaining = int.Parse(it[1]);
                // A missing ZNetScene or an unknown prefab name both lead to the "item not found"
                // message, and that entry is skipped.
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(it[0]) : null;
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop) { Console.instance?.Print($"[JJK] item not found: {it[0]}"); continue; }
                // The maximum stack size comes from the prefab's shared item data, so larger
                // amounts are split across several AddItem calls.
                int cap = drop.m_itemData.m_shared.m_maxStackSize;
                while (remaining > 0)
                {
                    // Adds at most one full stack per pass. For example, with a cap of 20, a count
                    // of 50 is added as 20, 20 and then 10.
                    int s = Math.Min(remaining, cap);
                    inv.AddItem(it[0], s, 1, 0, 0L, "", false, false);
                    remaining -= s;
                }
            }
            Console.instance?.Print("[JJK] challenge materials added (wood 50, stone 30, leather scraps 10, flint 10, resin 10)");
        }
    }

    public static class GroundUtil
    {
        /// <summary>地形高度（不含建物）；城市結界內改用結界地面高度。</summary>
        public static float Height(Vector3 p)
        {
            // Inside the city arena, the arena's own floor height replaces the terrain height.
            if (Sukuna.CityArena.Contains(p)) return Sukuna.CityArena.SurfaceY(p);
            // If there is no ZoneSystem instance, the input height is returned unchanged.
            if (!ZoneSystem.instance) return p.y;
            return ZoneSystem.instance.GetGroundHeight(p);
        }

        /// <summary>含建物的實心高度；瞬移落腳用。</summary>
        public static float Solid(Vector3 p)
        {
            // Uses the same arena override and fallback as Height, but queries the solid height
            // instead of the ground height.
            if (Sukuna.CityArena.Contains(p)) return Sukuna.CityArena.SurfaceY(p);
            if (!ZoneSystem.instance) return p.y;
            return ZoneSystem.instance.GetSolidHeight(p);
        }
    }

    public static class HitScale
    {
        /// <summary>
        /// Multiplies every listed damage type and the push force by k. For example, k = 0.5 turns
        /// 40 slash damage into 20 and halves the knockback. A null hit is ignored.
        /// </summary>
        public static void Scale(HitData hit, float k)
        {
            if (hit == null) return;
            // The damage set is copied into a local, scaled, and then assigned back to the hit, so
            // the change is kept on the hit itself.
            var d = hit.m_damage;
            d.m_damage *= k; d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k; d.m_chop *= k; d.m_pickaxe *= k;
            d.m_fire *= k; d.m_frost *= k; d.m_lightning *= k; d.m_poison *= k; d.m_spirit *= k;
            hit.m_damage = d;
            hit.m_pushForce *= k;
        }
    }

    [BepInEx.BepInPlugin("kestrel.jujutsuvalheim", "Jujutsu Valheim", "1.1.0")]
    [BepInEx.BepInDependency("com.jotunn.jotunn", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public class JujutsuValheimPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake, so it is null until the plugin has loaded.
        /// </summary>
        public static JujutsuValheimPlugin Instance { get; private set; }
        private Harmony _harmony;

        /// <summary>
        /// Runs on the plugin's own object, which gives the audio bank a per-frame tick without
        /// needing a scene object.
        /// </summary>
        private void Update() => VFX.AudioBank.Tick();

        private void Awake()
        {
            Instance = this;
            // Logging and config are set up before any patching or registration.
            Core.Log.Init(this.Logger);

            Configuration.JJKConfig.Bind(this.Config);

            _harmony = new Harmony("kestrel.jujutsuvalheim");
            // Applies every [HarmonyPatch] class in the assembly. This includes the Player.Awake
            // postfix that attaches CursedEnergy and TechniqueCaster to each player.
            _harmony.PatchAll();

            // Jotunn 的 CommandManager 會幫我們處理 console command 註冊
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new PingCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CECommand());
            Networking.NetworkProbe.Register();
            Input.JJKInput.Register();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CastCommand());
            UI.CursedEnergyBar.Init();
            JJKItems.Init();
            GojoNpc.Init();
            SukunaNpc.Init();
            Fingers.FingerItem.Init();
            Fingers.ItadoriNpc.Init();
            Sukuna.MahoragaNpc.Init();

            var sp = new GameObject("JJK_FingerSpawner");
            // Marked DontDestroyOnLoad, so the spawner, radar, aim, cover and arena components on
            // this object survive scene changes.
            UnityEngine.Object.DontDestroyOnLoad(sp);
            sp.AddComponent<FingerSpawner>();
            sp.AddComponent<FingerRadar>();
            sp.AddComponent<ItadoriSpawner>();
            sp.AddComponent<BladeAim>();
            sp.AddComponent<SukunaLoadCover>();
            sp.AddComponent<SukunaSpawner>();
            sp.AddComponent<CityArena>();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new SukunaCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new MahoCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new SpawnGojoCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new GojoModelCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new ModelPreviewCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new VFX.FindPrefabCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new KitCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new FingerCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Npc.ProbePrefabCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Npc.HairCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Npc.BandCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new Npc.BossDebugCommand());
            VoidTechnique.Init();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new NoCooldownCommand());
            // 跨場景常駐的 BGM 控制器
            var bgm = new GameObject("JJK_Bgm");
            UnityEngine.Object.DontDestroyOnLoad(bgm);
            bgm.AddComponent<Audio.CombatMusic>();
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new GearCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new MatsCommand());

            // The large audio preload is skipped when Jotunn reports a headless (no-graphics)
            // instance.
            if (!Jotunn.Managers.GUIManager.IsHeadless()) VFX.AudioBank.PreloadBig();

            Core.Log.Info("Jujutsu Valheim 1.1.0 loaded (Jotunn 2.30.2, Valheim " + Version.GetVersionString(false) + ")");
        }

        /// <summary>
        /// Unpatching by this instance's id removes only this plugin's patches.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}
