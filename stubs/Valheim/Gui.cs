// Stand-in for Valheim's screens and input glue (Console, Chat, Minimap, Hud, EnemyHud, InventoryGui, menus,
// Localization, ZInput, AudioMan, MusicMan, GameCamera): state and text only, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Splatform
{
    /// <summary>The platform account that placed a map pin (none here).</summary>
    public struct PlatformUserID
    {
    }
}

/// <summary>The in-game console: prints lines and runs typed commands by their first word.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            commands[Command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    /// <summary>The console's own commands (commands added earlier under the same name are kept).</summary>
    private static void InitTerminal()
    {
        if (!commands.ContainsKey("spawn"))
            new ConsoleCommand("spawn", "[prefab] [amount=1] [level=1] - places prefab instances in front of you", a => a.Context.SpawnCommand(a.Args));
    }

    /// <summary>spawn PREFAB [N] [LEVEL]: N instances 3 m ahead of the local player, 1.5 m apart sideways, on the ground;
    /// characters above level 1 get that level.</summary>
    private void SpawnCommand(string[] args)
    {
        if (args.Length < 2) { AddString("Usage: spawn [prefab] [amount] [level]"); return; }
        Player player = Player.m_localPlayer;
        if (!player) { AddString("No local player"); return; }
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (!prefab) { AddString("Missing object " + args[1]); return; }
        int count = args.Length > 2 && int.TryParse(args[2], out int n) ? Math.Max(1, n) : 1;
        int level = args.Length > 3 && int.TryParse(args[3], out int lv) ? lv : 1;
        Transform t = player.transform;
        Vector3 fwd = t.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        for (int i = 0; i < count; i++)
        {
            Vector3 pos = t.position + fwd * 3f + right * ((i - (count - 1) * 0.5f) * 1.5f);
            if (ZoneSystem.instance) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            Character c = Instantiate(prefab, pos, Quaternion.LookRotation(-fwd)).GetComponent<Character>();
            if (c && level > 1) c.SetLevel(level);
        }
        AddString("Spawning object " + prefab.name + (count > 1 ? " x " + count : ""));
    }

    /// <summary>Adds a line to the buffer and to standard output.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs the command named by the first word with the words as Args; false when none matches.</summary>
    public bool TryRunCommand(string text, bool silentFail = false)
    {
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + words[0]);
            return false;
        }
        cmd.Action?.Invoke(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }
    /// <summary>
    /// Set only through SetVisible in this stub and no key opens the console, unlike the game,
    /// where a key press shows and hides it.
    /// </summary>
    private bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance { get; private set; }
    /// <summary>
    /// Never set in this stub, so HasFocus is always false, unlike the game, where it is true while
    /// the player is typing in the chat input.
    /// </summary>
    private bool m_focus;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focus;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3, Boss }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Image m_iconElement;
        public RectTransform m_uiElement;
    }

    public static Minimap instance { get; private set; }
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_largeMap;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance && instance.m_largeMap;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private GameObject m_largeRoot;
    private readonly Dictionary<PinData, Text> m_pinNames = new Dictionary<PinData, Text>();

    /// <summary>M opens and closes the large map.</summary>
    protected virtual void Update()
    {
        if (Player.m_localPlayer && !Console.IsVisible() && Input.GetKeyDown(KeyCode.M)) m_largeMap = !m_largeMap;
        UpdatePins();
    }

    /// <summary>On the large map every pin shows its name (no icons are drawn; the stand-in writes the pin's map
    /// position, x and z, beside the name).</summary>
    private void UpdatePins()
    {
        m_pins.RemoveAll(p => p == null);
        if (!m_largeRoot) { m_largeRoot = new GameObject("LargeMap", typeof(RectTransform)); m_largeRoot.transform.SetParent(transform, false); }
        m_largeRoot.SetActive(m_largeMap);
        foreach (PinData gone in new List<PinData>(m_pinNames.Keys))
            if (!m_pins.Contains(gone)) { Destroy(m_pinNames[gone].gameObject); m_pinNames.Remove(gone); }
        if (!m_largeMap) return;
        foreach (PinData pin in m_pins)
        {
            if (!m_pinNames.TryGetValue(pin, out Text label))
            {
                label = new GameObject("PinName", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
                label.transform.SetParent(m_largeRoot.transform, false);
                m_pinNames[pin] = label;
            }
            label.text = $"{pin.m_name} ({pin.m_pos.x:0}, {pin.m_pos.z:0})";
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public Text m_healthText;
    public Text m_staminaText;
    public Text m_hoverName;

    protected virtual void Awake()
    {
        instance = this;
        // The HUD's root and its health panel, which the game lays out in its scene.
        if (!m_rootObject) { m_rootObject = new GameObject("hudroot", typeof(RectTransform)); m_rootObject.transform.SetParent(transform, false); }
        if (!m_healthPanel) { m_healthPanel = (RectTransform)new GameObject("HealthPanel", typeof(RectTransform)).transform; m_healthPanel.SetParent(m_rootObject.transform, false); }
        if (!m_healthText) { m_healthText = new GameObject("HealthText", typeof(RectTransform), typeof(Text)).GetComponent<Text>(); m_healthText.transform.SetParent(m_healthPanel, false); }
        if (!m_staminaText) { m_staminaText = new GameObject("StaminaText", typeof(RectTransform), typeof(Text)).GetComponent<Text>(); m_staminaText.transform.SetParent(m_rootObject.transform, false); }
        if (!m_hoverName) { m_hoverName = new GameObject("HoverName", typeof(RectTransform), typeof(Text)).GetComponent<Text>(); m_hoverName.transform.SetParent(m_rootObject.transform, false); }
    }

    /// <summary>The local player's health and max stamina as the bars would show them, and the crosshair's hover text.</summary>
    protected virtual void Update()
    {
        Player p = Player.m_localPlayer;
        m_healthText.text = p ? $"Health {Mathf.CeilToInt(p.GetHealth())} / {Mathf.CeilToInt(p.GetMaxHealth())}" : "";
        m_staminaText.text = p ? $"Stamina max {Mathf.CeilToInt(p.GetMaxStamina())}" : "";
        GameObject hover = p ? p.GetHoverObject() : null;
        m_hoverName.text = hover ? hover.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "" : "";
    }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Health bars over nearby characters: each shown one gets a text with its name and health (as the bar would show it).</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance { get; private set; }
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, Text> m_huds = new Dictionary<Character, Text>();

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    protected virtual void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (Character c in new List<Character>(m_huds.Keys))
        {
            if (c && !c.IsDead() && player && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance) continue;
            if (m_huds[c]) Destroy(m_huds[c].gameObject);
            m_huds.Remove(c);
        }
        if (!player) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || m_huds.ContainsKey(c)) continue;
            bool visible = Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance;
            if (TestShow(c, visible)) ShowHud(c, false);
        }
        foreach (KeyValuePair<Character, Text> hud in m_huds)
            hud.Value.text = $"{Localization.instance.Localize(hud.Key.GetHoverName())} {Mathf.CeilToInt(hud.Key.GetHealth())} / {Mathf.CeilToInt(hud.Key.GetMaxHealth())}";
    }

    private bool TestShow(Character c, bool isVisible) => isVisible && !c.IsDead();

    private void ShowHud(Character c, bool isMount)
    {
        var text = new GameObject("EnemyHud", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        text.transform.SetParent(transform, false);
        m_huds[c] = text;
    }
}

/// <summary>The inventory and crafting screen. Tab shows it (recipes needing no station); a crafting station's
/// Interact shows it with that station's recipes too. A recipe is picked from the list (the Upgrading tab lists the
/// owned items of those recipes below their max quality) and the craft button crafts or upgrades it.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    private bool m_visible;
    private CraftingStation m_currentStation;
    private bool m_upgradeTab;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private GameObject m_root;
    private Button m_craftButton;
    private Text m_craftButtonLabel;
    private Text m_recipeDecription;
    private Text m_recipeRequirements;
    private readonly List<Text> m_slotTexts = new List<Text>();
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private Container m_currentContainer;
    private Button m_takeAllButton;
    private readonly List<Text> m_containerTexts = new List<Text>();

    protected virtual void Awake()
    {
        instance = this;
        m_root = new GameObject("InventoryScreen", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
        AddButton("Crafting", () => SetTab(false));
        AddButton("Upgrading", () => SetTab(true));
        m_recipeDecription = AddText("RecipeDescription");
        m_recipeRequirements = AddText("RecipeRequirements");
        m_craftButton = AddButton("", OnCraftPressed);
        m_craftButtonLabel = m_craftButton.GetComponentInChildren<Text>(true);
        m_takeAllButton = AddButton("Take all", OnTakeAll);
        m_takeAllButton.gameObject.SetActive(false);
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(CraftingStation station)
    {
        m_visible = true;
        m_currentStation = station;
        m_upgradeTab = false;
        m_root.SetActive(true);
        UpdateRecipeList();
    }

    /// <summary>An opened chest: its items listed beside the player's, with Take all.</summary>
    public void Show(Container container)
    {
        Show((CraftingStation)null);
        m_currentContainer = container;
        m_takeAllButton.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_takeAllButton.gameObject.SetActive(false);
        m_currentStation = null;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        m_root.SetActive(false);
    }

    protected virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player && !Console.IsVisible() && Input.GetKeyDown(KeyCode.Tab)) Show((CraftingStation)null);
            return;
        }
        if (!player || Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        UpdateInventory(player);
        UpdateContainer();
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>One line per stack of the open chest: "chest name: item" and stack size; none once it is gone.</summary>
    private void UpdateContainer()
    {
        var items = m_currentContainer ? m_currentContainer.GetInventory().GetAllItems() : new List<ItemDrop.ItemData>();
        m_takeAllButton.gameObject.SetActive(m_currentContainer);
        while (m_containerTexts.Count < items.Count) m_containerTexts.Add(AddText("ContainerSlot"));
        for (int i = 0; i < m_containerTexts.Count; i++)
        {
            m_containerTexts[i].gameObject.SetActive(i < items.Count);
            if (i < items.Count)
                m_containerTexts[i].text = $"{Localization.instance.Localize(m_currentContainer.m_name)}: {Localization.instance.Localize(items[i].m_shared.m_name)}"
                    + (items[i].m_stack > 1 ? " x" + items[i].m_stack : "");
        }
    }

    /// <summary>Moves everything that fits from the open chest into the player's inventory.</summary>
    private void OnTakeAll()
    {
        if (m_currentContainer && Player.m_localPlayer) Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    /// <summary>One line per stack in slot order: "column,row: name", stack size, quality, equipped.</summary>
    private void UpdateInventory(Player player)
    {
        var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
        items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        while (m_slotTexts.Count < items.Count) m_slotTexts.Add(AddText("Slot"));
        for (int i = 0; i < m_slotTexts.Count; i++)
        {
            m_slotTexts[i].gameObject.SetActive(i < items.Count);
            if (i >= items.Count) continue;
            ItemDrop.ItemData it = items[i];
            m_slotTexts[i].text = $"{it.m_gridPos.x + 1},{it.m_gridPos.y + 1}: {Localization.instance.Localize(it.m_shared.m_name)}"
                + (it.m_stack > 1 ? " x" + it.m_stack : "") + (it.m_quality > 1 ? " quality " + it.m_quality : "") + (it.m_equipped ? " (equipped)" : "");
        }
    }

    private void SetTab(bool upgrade)
    {
        m_upgradeTab = upgrade;
        UpdateRecipeList();
    }

    /// <summary>The recipes usable here (no station, or the current station's); in the Upgrading tab the owned items
    /// of those recipes below their max quality. The selection stays when still listed, else the first is selected.</summary>
    private void UpdateRecipeList()
    {
        foreach (GameObject go in m_recipeList) Destroy(go);
        m_recipeList.Clear();
        Player player = Player.m_localPlayer;
        var entries = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();
        foreach (Recipe r in ObjectDB.instance && player ? ObjectDB.instance.m_recipes : new List<Recipe>())
        {
            if (!r || !r.m_enabled || !r.m_item) continue;
            if (r.m_craftingStation && !(m_currentStation && m_currentStation.m_name == r.m_craftingStation.m_name)) continue;
            if (!m_upgradeTab) { entries.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(r, null)); continue; }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab && item.m_dropPrefab.name == r.m_item.name && item.m_quality < item.m_shared.m_maxQuality)
                    entries.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(r, item));
        }
        foreach (KeyValuePair<Recipe, ItemDrop.ItemData> e in entries)
        {
            string label = Localization.instance.Localize(e.Key.m_item.m_itemData.m_shared.m_name);
            if (e.Value != null) label += $" (quality {e.Value.m_quality} > {e.Value.m_quality + 1})";
            m_recipeList.Add(AddButton(label, () => { m_craftRecipe = e.Key; m_craftUpgradeItem = e.Value; }).gameObject);
        }
        if (!entries.Exists(e => e.Key == m_craftRecipe && e.Value == m_craftUpgradeItem))
        {
            m_craftRecipe = entries.Count > 0 ? entries[0].Key : null;
            m_craftUpgradeItem = entries.Count > 0 ? entries[0].Value : null;
        }
    }

    /// <summary>Each frame while shown: the selected recipe's description and requirements, and whether the craft
    /// button can be pressed.</summary>
    private void UpdateRecipe(Player player, float dt)
    {
        int quality = CraftQuality();
        m_craftButtonLabel.text = m_upgradeTab ? "Upgrade item" : "Craft item";
        m_craftButton.interactable = m_craftRecipe && HaveRequirements(player, m_craftRecipe, quality);
        m_recipeDecription.text = m_craftRecipe ? Localization.instance.Localize(m_craftRecipe.m_item.m_itemData.m_shared.m_description) : "";
        var needs = new List<string>();
        if (m_craftRecipe)
            foreach (Piece.Requirement r in m_craftRecipe.m_resources)
                if (r.m_resItem && r.GetAmount(quality) > 0)
                    needs.Add($"{Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)} {player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)}/{r.GetAmount(quality)}");
        m_recipeRequirements.text = needs.Count > 0 ? "Requires: " + string.Join(", ", needs) : "";
    }

    /// <summary>The quality the craft makes: 1, or one above the selected upgrade's.</summary>
    private int CraftQuality() => m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;

    private static bool HaveRequirements(Player player, Recipe recipe, int quality)
    {
        foreach (Piece.Requirement r in recipe.m_resources)
            if (r.m_resItem && player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(quality)) return false;
        return true;
    }

    /// <summary>
    /// Crafts at once on the press; the game's crafting screen first runs a short crafting timer
    /// before the item is made or upgraded.
    /// </summary>
    private void OnCraftPressed()
    {
        DoCrafting(Player.m_localPlayer);
        UpdateRecipeList();
    }

    /// <summary>Takes the recipe's resources for the quality made and adds its item, or raises the selected upgrade's
    /// quality (durability renewed); nothing when a requirement is missing, the item is at its max quality or no room.</summary>
    private void DoCrafting(Player player)
    {
        if (!m_craftRecipe || !m_craftRecipe.m_item || !player) return;
        Inventory inv = player.GetInventory();
        int quality = CraftQuality();
        if (!HaveRequirements(player, m_craftRecipe, quality)) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null && (quality > upgrade.m_shared.m_maxQuality || !inv.ContainsItem(upgrade))) return;
        if (upgrade == null && inv.AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount, 1, 0, player.GetZDOID().UserID, player.GetPlayerName()) == null) return;
        foreach (Piece.Requirement r in m_craftRecipe.m_resources)
            if (r.m_resItem) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(quality));
        if (upgrade == null) return;
        upgrade.m_quality = quality;
        upgrade.m_durability = upgrade.m_shared.m_maxDurability;
    }

    private Text AddText(string name)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.transform.SetParent(m_root.transform, false);
        return go.GetComponent<Text>();
    }

    private Button AddButton(string label, Action onClick)
    {
        var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(m_root.transform, false);
        var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
        text.transform.SetParent(go.transform, false);
        text.GetComponent<Text>().text = label;
        var button = go.GetComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    /// <summary>
    /// Never set in this stub, so IsVisible is always false, unlike the game, where it is true
    /// while a trader's store is open.
    /// </summary>
    private bool m_visible;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    /// <summary>
    /// Never set in this stub, so IsVisible is always false, unlike the game, where it is true
    /// while its text entry dialog is open.
    /// </summary>
    private bool m_visible;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }
    /// <summary>
    /// Never set in this stub, so IsVisible is always false, unlike the game, where it is true
    /// while the pause menu is open.
    /// </summary>
    private bool m_visible;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
}

/// <summary>The selected language and the translation of "$token" words in texts.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    /// <summary>
    /// SetLanguage here only stores the name and loads no translations, so words come only from
    /// AddWord; the game loads its translation table for the selected language.
    /// </summary>
    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds the translation of a word (without its $); the vanilla prefab data adds its item names.</summary>
    internal void AddWord(string word, string text) => m_words[word] = text;

    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces each $word with its translation; unknown words stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string word = text.Substring(i + 1, j - i - 1);
            sb.Append(m_words.TryGetValue(word, out string t) ? t : text.Substring(i, j - i));
            i = j;
        }
        return sb.ToString();
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public class AudioMan : MonoBehaviour
{
    /// <summary>
    /// Never changed in this stub, so GetSFXVolume always gives 1, unlike the game, where it
    /// follows the player's sound effects volume setting.
    /// </summary>
    private static float s_sfxVolume = 1f;

    public static float GetSFXVolume() => s_sfxVolume;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance { get; private set; }
    private AudioSource m_musicSource;
    private float m_musicVolume = 1f;

    protected virtual void Awake()
    {
        instance = this;
        // The source gets no clip and is never played, so no music plays in this stub, unlike the
        // game's music manager.
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    protected virtual void Update()
    {
        if (m_musicSource) m_musicSource.volume = m_musicVolume;
    }
}

/// <summary>The view camera: follows the local player from behind along the view yaw and captures the mouse outside menus.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_distance = 4f;
    public float m_height = 2f;
    public float m_fov = 60f;
    private Camera m_camera;
    private Camera m_skyCamera;
    private float m_shakeIntensity;

    protected virtual void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateMouseCapture();
    }

    private void UpdateCamera(float dt)
    {
        if (m_camera) m_camera.fieldOfView = m_fov;
        Player player = Player.m_localPlayer;
        if (!player) return;
        Transform t = player.transform;
        Vector3 view = Quaternion.Euler(0f, player.GetLookYaw(), 0f) * Vector3.forward;
        transform.position = t.position - view * m_distance + Vector3.up * m_height;
        transform.rotation = Quaternion.LookRotation(t.position + Vector3.up * 1.5f - transform.position);
        UpdateCameraShake(dt);
    }

    private void UpdateMouseCapture()
    {
        bool free = Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        if (free) Cursor.lockState = CursorLockMode.None;
        Cursor.visible = free;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) < range) m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
    }

    private void UpdateCameraShake(float dt)
    {
        if (m_shakeIntensity <= 0f) return;
        transform.rotation = transform.rotation * Quaternion.Euler(UnityEngine.Random.Range(-1f, 1f) * m_shakeIntensity, UnityEngine.Random.Range(-1f, 1f) * m_shakeIntensity, 0f);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
    }
}
