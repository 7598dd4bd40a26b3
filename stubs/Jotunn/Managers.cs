// Stand-in for Jotunn's managers: console commands, cloned prefabs, custom items and the custom GUI layer.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>Holds the mod's console commands by name (any case) and adds each to the game console's
    /// command table, which runs it with the words after the command name.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (Commands.ContainsKey(command.Name)) { Logger.LogWarning($"Console command {command.Name} already added"); return; }
            Commands[command.Name] = command;
            new Terminal.ConsoleCommand(command.Name, command.Help, e => command.Run(e.Args.Skip(1).ToArray()));
        }
    }

    /// <summary>
    /// Custom prefabs: clones are parked under an inactive container (so they never wake up as
    /// prefabs) and added to the game's ZNetScene, where they can be spawned like vanilla ones.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised by RaiseVanillaPrefabsAvailable once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private Transform _container;

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!_container)
            {
                var holder = new GameObject("PrefabContainer");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _container = holder.transform;
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, _container);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!_prefabs.Contains(prefab)) _prefabs.Add(prefab);
            AddToScene(prefab);
        }

        /// <summary>Stand-in only: the host calls this once the game's ZNetScene and ObjectDB hold their
        /// prefabs. Custom prefabs and items made earlier are added to them, then the event runs.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (var p in Instance._prefabs) AddToScene(p);
            ItemManager.Instance.AddAllToGame();
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static void AddToScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (!scene || !prefab || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Finds prefabs by name among the game's prefabs, its items and the custom prefabs.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (!go && ObjectDB.instance) go = ObjectDB.instance.GetItemPrefab(name);
                if (!go) go = Instance._prefabs.Find(p => p && p.name == name);
                return go as T;
            }
        }
    }

    /// <summary>Custom items and status effects, added to the game's ObjectDB (items with their recipe).</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item == null || !item.ItemPrefab || !item.ItemDrop) { Logger.LogWarning("Custom item without an item prefab not added"); return false; }
            if (_items.Exists(i => i.ItemPrefab.name == item.ItemPrefab.name)) { Logger.LogWarning($"Custom item {item.ItemPrefab.name} already added"); return false; }
            _items.Add(item);
            AddToGame(item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (effect == null || !effect.StatusEffect || _effects.Contains(effect)) return false;
            _effects.Add(effect);
            AddToGame(effect);
            return true;
        }

        internal void AddAllToGame()
        {
            foreach (var e in _effects) AddToGame(e);
            foreach (var i in _items) AddToGame(i);
        }

        private static void AddToGame(CustomStatusEffect effect)
        {
            var db = ObjectDB.instance;
            if (db && !db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }

        private static void AddToGame(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (!db || db.m_items.Contains(item.ItemPrefab)) return;
            db.m_items.Add(item.ItemPrefab);
            db.m_itemByHash[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            PrefabManager.AddToScene(item.ItemPrefab);
            var recipe = item.Config.MakeRecipe(item.ItemDrop);
            if (recipe) db.m_recipes.Add(recipe);
        }
    }

    /// <summary>The custom GUI layer. The stand-in always counts as having a screen.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Raised by RaiseCustomGUIAvailable once the game's HUD exists.</summary>
        public static event Action OnCustomGUIAvailable;

        /// <summary>Canvas object that custom GUI elements are parented to, in front of the game's HUD.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        public Font AveriaSerifBold { get; } = Font.CreateDynamicFontFromOSFont(new[] { "AveriaSerifLibre-Bold" }, 16);

        public static bool IsHeadless() => false;

        /// <summary>Stand-in only: the host calls this once the HUD exists; a fresh CustomGUIFront is made
        /// if there is none, then the event runs.</summary>
        public static void RaiseCustomGUIAvailable()
        {
            if (!CustomGUIFront)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                UnityEngine.Object.DontDestroyOnLoad(CustomGUIFront);
            }
            OnCustomGUIAvailable?.Invoke();
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }
    }
}

