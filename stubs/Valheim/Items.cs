// Stand-in for Valheim's items (ItemDrop and its item data, Inventory, ObjectDB, recipes, pieces, crafting
// stations, containers): an inventory that really adds with stack sizes, counts, removes and equips.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackEitr;
}

public class ItemDrop : MonoBehaviour, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_deflectionForce;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        internal bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Torch;
        internal bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
        internal bool IsArmor() => m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder;

        internal HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages, per = m_shared.m_damagesPerLevel;
            int q = m_quality - 1;
            d.m_damage += per.m_damage * q; d.m_blunt += per.m_blunt * q; d.m_slash += per.m_slash * q; d.m_pierce += per.m_pierce * q;
            d.m_chop += per.m_chop * q; d.m_pickaxe += per.m_pickaxe * q; d.m_fire += per.m_fire * q; d.m_frost += per.m_frost * q;
            d.m_lightning += per.m_lightning * q; d.m_poison += per.m_poison * q; d.m_spirit += per.m_spirit * q;
            return d;
        }
    }

    public ItemData m_itemData = new ItemData();

    protected virtual void Awake()
    {
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabName(gameObject));
    }

    /// <summary>E on an item lying on the ground picks it up.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && user && user.Pickup(gameObject);

    /// <summary>Spawns the item's drop prefab at the position, carrying a copy of the item with the given stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>A grid slot: column x, row y.</summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

/// <summary>Items in width x height slots; a stack takes one slot and holds up to its item's stack size.</summary>
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    internal int NrOfItems() => m_inventory.Count;
    internal bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    /// <summary>Fills stacks of the same item and quality first, then free slots; false (nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (SameStack(i, item)) room += max - i.m_stack;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0) break;
            if (!SameStack(i, item) || i.m_stack >= max) continue;
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            stack.m_gridPos = FindEmptySlot();
            m_inventory.Add(stack);
        }
        return true;
    }

    /// <summary>The first free slot, row by row from the top left (the first row is the hotbar).</summary>
    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    /// <summary>Adds an item made from the ObjectDB prefab of that name; null when unknown or no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool isNew = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes amount items by shared name, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData i in stacks)
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
        }
    }

    public void RemoveAll() => m_inventory.Clear();

    internal void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData i in new List<ItemDrop.ItemData>(from.m_inventory))
        {
            i.m_equipped = false;
            if (AddItem(i)) from.m_inventory.Remove(i);
        }
    }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_quality); pkg.Write(i.m_variant);
            pkg.Write(i.m_equipped); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    internal void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); int quality = pkg.ReadInt(); int variant = pkg.ReadInt();
            bool equipped = pkg.ReadBool(); long crafter = pkg.ReadLong(); string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) data[pkg.ReadString()] = pkg.ReadString();
            ItemDrop.ItemData item = AddItem(prefab, stack, quality, variant, crafter, crafterName);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_customData = data;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    protected virtual void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount for making an item (quality 1), or for raising one to that quality.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;
    internal void SetCreator(long creator) => m_creator = creator;
}

public class CraftingStation : MonoBehaviour, Interactable
{
    public string m_name = "";

    /// <summary>Using the station opens the crafting screen with its recipes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    /// <summary>
    /// The inventory is made on first call here, and nothing stores it in a ZDO, so its items are
    /// not saved with the chest. The game's Container creates its inventory in Awake and keeps the
    /// items in its ZDO.
    /// </summary>
    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, m_width, m_height));

    /// <summary>E on the chest opens it: its items show in the inventory screen beside the player's.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}
