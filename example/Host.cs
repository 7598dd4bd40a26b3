// The example host: boots the stand-in game in the game's order, loads the plug-in as BepInEx does,
// runs frames and takes typed lines (see README). Tests boot through Host.Boot as well.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const float FrameTime = 0.02f;
    public static bool Booted { get; private set; }

    /// <summary>Engine up, plug-ins loaded (Awake), game prefabs, OnVanillaPrefabsAvailable,
    /// Game.Start, local player, HUD and OnCustomGUIAvailable.</summary>
    public static void Boot()
    {
        if (Booted) return;
        Booted = true;
        var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)) { tag = "MainCamera" };
        var dll = Path.Combine(AppContext.BaseDirectory, "JujutsuValheim.dll");
        BepInEx.Bootstrap.Chainloader.LoadPlugins(System.Reflection.Assembly.LoadFrom(dll));

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        VanillaPrefabs.Register(scene, db);
        main.AddComponent<ZNet>(); main.AddComponent<ZoneSystem>(); main.AddComponent<EnvMan>();
        main.AddComponent<Console>(); main.AddComponent<Chat>(); main.AddComponent<Minimap>();
        main.AddComponent<MusicMan>(); main.AddComponent<AudioMan>(); main.AddComponent<EnemyHud>();
        main.AddComponent<InventoryGui>();
        main.SetActive(true);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();

        var game = main.AddComponent<Game>();
        Frames(1);
        game.SpawnPlayer(new Vector3(0f, 0f, 8f));
        new GameObject("Hud", typeof(Hud));
        Jotunn.Managers.GUIManager.RaiseCustomGUIAvailable();
        Frames(1);
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Step(FrameTime);
    }

    /// <summary>Runs one typed line; every line runs at least one frame.</summary>
    public static void Line(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { Frames(1); return; }
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "wait":
                Frames(Math.Max(1, (int)Math.Round(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) / FrameTime)));
                return;
            case "press": Input.SetKey(Key(arg), true); Frames(1); Input.SetKey(Key(arg), false); Frames(1); return;
            case "hold": Input.SetKey(Key(arg), true); Frames(1); return;
            case "release": Input.SetKey(Key(arg), false); Frames(1); return;
            case "screen": foreach (var t in Screen()) System.Console.WriteLine("[screen] " + t); Frames(1); return;
            case "click": System.Console.WriteLine(Click(arg) ? "[click] " + arg : "[click] no button: " + arg); Frames(1); return;
            case "language": Localization.instance.SetLanguage(arg); Frames(1); return; // the game's settings menu
        }
        global::Console.instance.TryRunCommand(line);
        Frames(1);
    }

    /// <summary>The texts that active HUD elements show (not those faded out by a CanvasGroup).</summary>
    public static string[] Screen() =>
        UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && !FadedOut(t.transform))
            .Select(t => t.text.Replace("\n", " | ")).ToArray();

    static bool FadedOut(Transform t) => t && ((t.GetComponent<CanvasGroup>() is CanvasGroup g && g && g.alpha <= 0f) || FadedOut(t.parent));

    /// <summary>Presses the active button whose label contains the text, as a mouse click would.</summary>
    public static bool Click(string label)
    {
        var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.isActiveAndEnabled && b.interactable
            && b.GetComponentsInChildren<Text>().Any(t => t.text != null && t.text.Contains(label, StringComparison.OrdinalIgnoreCase)));
        button?.onClick.Invoke();
        return button != null;
    }

    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    public static void Main()
    {
        Boot();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            try { Line(line); }
            catch (Exception e) { System.Console.WriteLine("[host] " + e.Message); }
        }
        if (Game.instance) Game.instance.SavePlayerProfile(); // the game saves the player on quit
    }
}
