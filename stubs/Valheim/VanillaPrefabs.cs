// Stand-in for the game's vanilla prefab data: a plain list of the prefabs and items that the mod (and this
// stand-in) names, built once as inactive prefab objects and added to ZNetScene and ObjectDB.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Builds bare GameObjects for the vanilla items, creatures, traders, effects, terrain edits,
/// pieces and the player from the text tables in this class, and registers them with ZNetScene,
/// ObjectDB and Localization. Register is the entry point: the first call, or any call after the
/// holder is gone, runs Build, which parses each table row by row and hands each row to a maker for
/// its kind. Each maker goes through Make, which parents the object under the inactive holder and
/// records it in s_prefabs. Unlike the game's prefabs, which are loaded assets with models,
/// animations and full item and creature settings, these carry only the components and the few
/// fields set here.
/// </summary>
public static class VanillaPrefabs
{
    // Items: name | ItemType | stack size | max quality | armor | display token (empty: $item_<name>) | English
    // name (only where the mod shows the localized name).
    private const string Items = @"
Wood|Material|50|1||$item_wood|Wood
Stone|Material|50|1||$item_stone|Stone
LeatherScraps|Material|50|1||$item_leatherscraps|Leather scraps
Flint|Material|50|1||$item_flint|Flint
Resin|Material|50|1||$item_resin|Resin
DeerHide|Material|50|1||$item_deerhide
BoneFragments|Material|50|1||$item_bonefragments
Flametal|Material|30|1||$item_flametal
Coins|Material|999|1||$item_coins
Hair5|Customization|1|1||$hair5
Hair21|Customization|1|1||$hair21
HelmetLeather|Helmet|1|4|2|$item_helmet_leather
HelmetMage|Helmet|1|4|8
HelmetMage_Ashlands|Helmet|1|4|12
HelmetCarapace|Helmet|1|4|28
HelmetFlametal|Helmet|1|4|34
ArmorLeatherChest|Chest|1|4|2|$item_chest_leather
ArmorMageChest|Chest|1|4|8
ArmorMageChest_Ashlands|Chest|1|4|12
ArmorCarapaceChest|Chest|1|4|28
ArmorFlametalChest|Chest|1|4|34
ArmorLeatherLegs|Legs|1|4|2|$item_legs_leather
ArmorMageLegs|Legs|1|4|8
ArmorMageLegs_Ashlands|Legs|1|4|12
ArmorCarapaceLegs|Legs|1|4|28
ArmorFlametalLegs|Legs|1|4|34
CapeDeerHide|Shoulder|1|4|1|$item_cape_deerhide
CapeLox|Shoulder|1|4|1
CapeFeather|Shoulder|1|4|1
CapeAsksvin|Shoulder|1|4|1
CapeAsh|Shoulder|1|4|1
BeltStrength|Utility|1|1
SwordSilver|OneHandedWeapon|1|4||$item_sword_silver
SwordMistwalker|OneHandedWeapon|1|4
SwordNiedhogg|OneHandedWeapon|1|4
KnifeChitin|OneHandedWeapon|1|4
KnifeSkollAndHati|TwoHandedWeapon|1|4
MaceSilver|OneHandedWeapon|1|4
MaceEldner|OneHandedWeapon|1|4
SpearCarapace|OneHandedWeapon|1|4
AtgeirBlackmetal|TwoHandedWeapon|1|4
AtgeirHimminafl|TwoHandedWeapon|1|4
AxeJotunBane|OneHandedWeapon|1|4
AxeBerzerkr|TwoHandedWeapon|1|4
BattleaxeCrystal|TwoHandedWeapon|1|4
BowDraugrFang|Bow|1|4
BowSpineSnap|Bow|1|4
BowAshlands|Bow|1|4
CrossbowArbalest|Bow|1|4
CrossbowRipper|Bow|1|4
StaffFireball|TwoHandedWeapon|1|4
StaffClusterbomb|TwoHandedWeapon|1|4
StaffIce|TwoHandedWeapon|1|4
StaffGreenRoots|TwoHandedWeapon|1|4
StaffLightning|TwoHandedWeapon|1|4
ShieldSerpentscale|Shield|1|4
ShieldCarapace|Shield|1|4
ShieldCarapaceBuckler|Shield|1|4
ShieldFlametal|Shield|1|4
Torch|Torch|1|1
MeadHealthMedium|Consumable|10|1
MeadHealthMajor|Consumable|10|1
MeadStaminaMedium|Consumable|10|1
MeadStaminaLingering|Consumable|10|1
MeadEitrMinor|Consumable|10|1
MeadEitrLingering|Consumable|10|1
MeadFrostResist|Consumable|10|1
MeadPoisonResist|Consumable|10|1
BarleyWine|Consumable|10|1
MeadTrollPheromones|Consumable|10|1
MeadBugRepellent|Consumable|10|1
MeadSwimmer|Consumable|10|1
Sausages|Consumable|10|1
SerpentStew|Consumable|10|1
MeatPlatter|Consumable|10|1
FishWraps|Consumable|10|1
MushroomOmelette|Consumable|10|1
MisthareSupreme|Consumable|10|1
Salad|Consumable|10|1
BlackSoup|Consumable|10|1
ArrowSilver|Ammo|100|1
ArrowFrost|Ammo|100|1
ArrowCarapace|Ammo|100|1
BoltIron|Ammo|100|1
BoltBlackmetal|Ammo|100|1
BoltCarapace|Ammo|100|1
BoltCharred|Ammo|100|1";

    // Creatures (all Humanoid with MonsterAI): name | faction | health | height (m) | drop item:min-max | fly
    private const string Creatures = @"
Boar|AnimalsVeg|10|0.8|LeatherScraps:1-1
Troll|ForestMonsters|600|4.5|Coins:10-30
Greydwarf_Elite|ForestMonsters|300|2.2|Resin:1-2
Greydwarf_Shaman|ForestMonsters|60|1.6|Resin:1-1
Skeleton|Undead|40|1.9|BoneFragments:1-1
Skeleton_NoArcher|Undead|40|1.9|BoneFragments:1-1
Draugr|Undead|100|1.9|
Draugr_Elite|Undead|200|2|
Abomination|Undead|800|5|
Wolf|MountainMonsters|80|1.2|
StoneGolem|MountainMonsters|800|5|Stone:5-10
Fenring_Cultist|MountainMonsters|350|2|
Goblin|PlainsMonsters|175|1.5|Coins:5-10
GoblinBrute|PlainsMonsters|800|2.5|
GoblinShaman|PlainsMonsters|100|1.6|
Lox|PlainsMonsters|1000|3|
SeekerBrute|MistlandsMonsters|2000|3|
Gjall|MistlandsMonsters|3000|6||fly
Charred_Melee|Undead|800|2|
Morgen|Demon|2500|3|
Dverger|Dverger|300|1.4|
DvergerMage|Dverger|200|1.4|";

    // Traders: a body with a net view, no Character.
    private const string Traders = "Haldor Hildir";

    // Effects: particles and a net view; the Aoe ones also carry their damage area.
    private const string Effects = "fx_Lightning fx_lightning Lightning fx_eikthyr_forwardshockwave fx_Eikthyr_lightning fx_BloodSplat fx_blood_splat fx_Blood";
    private const string AoeEffects = "lightningAOE";

    // Terrain edits (TerrainOp).
    private const string TerrainOps = "digg digg_v2";

    // Pieces and containers: name | token | station (yes) or container width x height | piece (yes: has Piece) | English
    // name (only where the screen shows it)
    private const string Pieces = @"
piece_workbench|$piece_workbench|station|piece
piece_chest_wood|$piece_chestwood|5x2|piece|Chest
TreasureChest_meadows|$piece_chesttreasure|4x2||Treasure chest
TreasureChest_blackforest|$piece_chesttreasure|4x2||Treasure chest
Player_tombstone|$piece_tombstone|8x4|";

    // The player's rig under Visual/Armature: bone | parent | local x y z (metres, facing +z, right is +x).
    private const string Bones = @"
Hips|Armature|0 1 0
Spine|Hips|0 0.1 0
Spine1|Spine|0 0.15 0
Spine2|Spine1|0 0.15 0
Neck|Spine2|0 0.2 0
Head|Neck|0 0.1 0
LeftShoulder|Spine2|-0.05 0.15 0
LeftArm|LeftShoulder|-0.12 0 0
LeftForeArm|LeftArm|-0.28 0 0
LeftHand|LeftForeArm|-0.25 0 0
RightShoulder|Spine2|0.05 0.15 0
RightArm|RightShoulder|0.12 0 0
RightForeArm|RightArm|0.28 0 0
RightHand|RightForeArm|0.25 0 0
RightHand_Attach|RightHand|0.08 0 0
LeftUpLeg|Hips|-0.1 -0.05 0
LeftLeg|LeftUpLeg|0 -0.45 0
LeftFoot|LeftLeg|0 -0.42 0
LeftToeBase|LeftFoot|0 -0.06 0.12
RightUpLeg|Hips|0.1 -0.05 0
RightLeg|RightUpLeg|0 -0.45 0
RightFoot|RightLeg|0 -0.42 0
RightToeBase|RightFoot|0 -0.06 0.12";

    private const int CharacterLayer = 9;
    private const int PieceLayer = 10;

    private static Transform s_root;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();

    /// <summary>Builds the prefabs once (kept under an inactive holder, so they never wake) and adds them to the
    /// scene's prefabs, the items also to the object database, and the items' English names to Localization.</summary>
    public static void Register(ZNetScene scene, ObjectDB db)
    {
        if (!s_root) Build();
        foreach (GameObject p in s_prefabs)
        {
            int hash = p.name.GetStableHashCode();
            if (scene && !scene.m_prefabs.Contains(p)) { scene.m_prefabs.Add(p); scene.m_namedPrefabs[hash] = p; }
            if (db && p.GetComponent<ItemDrop>() && !db.m_items.Contains(p)) { db.m_items.Add(p); db.m_itemByHash[hash] = p; }
        }
        foreach (KeyValuePair<string, string> w in s_words) Localization.instance.AddWord(w.Key, w.Value);
    }

    private static void Build()
    {
        s_prefabs.Clear();
        s_words.Clear();
        var holder = new GameObject("VanillaPrefabs");
        // The game's prefabs are assets, not scene objects. Here they are live objects kept under
        // an inactive, DontDestroyOnLoad holder, so their components do not run Awake or render
        // while they sit there, and they survive scene loads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        s_root = holder.transform;

        var items = new Dictionary<string, GameObject>();
        foreach (string[] r in Rows(Items))
            items[r[0]] = MakeItem(r[0], Enum<ItemDrop.ItemData.ItemType>(r[1]), Int(r[2]), Int(r[3]), Float(Col(r, 4)), Col(r, 5), Col(r, 6));
        foreach (string[] r in Rows(Creatures))
            MakeCreature(r[0], Enum<Character.Faction>(r[1]), Float(r[2]), Float(r[3]), Col(r, 4), Col(r, 5) == "fly", items);
        foreach (string n in Words(Traders)) MakeTrader(n);
        foreach (string n in Words(Effects)) MakeEffect(n, false);
        foreach (string n in Words(AoeEffects)) MakeEffect(n, true);
        foreach (string n in Words(TerrainOps)) Make(n, typeof(ZNetView), typeof(TerrainOp));
        foreach (string[] r in Rows(Pieces)) MakePiece(r[0], r[1], r[2], Col(r, 3) == "piece", Col(r, 4));
        MakePlayer();
    }

    // --- the kinds

    /// <summary>A new prefab object under the inactive holder, with the components in this order (ZNetView
    /// first, so an instance has its ZDO before the others wake).</summary>
    private static GameObject Make(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        foreach (Type t in components) go.AddComponent(t);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) view.m_persistent = true;
        s_prefabs.Add(go);
        return go;
    }

    private static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type, int stack, int quality, float armor,
        string token, string english)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = string.IsNullOrEmpty(token) ? "$item_" + name.ToLowerInvariant() : token;
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_maxQuality = quality;
        s.m_armor = armor;
        s.m_armorPerLevel = type == ItemDrop.ItemData.ItemType.Shoulder ? 1f : armor > 0f ? 2f : 0f;
        s.m_useDurability = drop.m_itemData.IsWeapon() || drop.m_itemData.IsArmor() || type == ItemDrop.ItemData.ItemType.Shield;
        drop.m_itemData.m_dropPrefab = go;
        // Held items carry their model in an "attach" child, which the equipment visuals copy into the hand.
        if (drop.m_itemData.IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield)
            Child(go.transform, "attach", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        if (type == ItemDrop.ItemData.ItemType.Torch)
        {
            GameObject flame = Child(go.transform, "fx_Torch_Basic", new Vector3(0f, 0.6f, 0f)).gameObject;
            flame.AddComponent<ParticleSystem>();
            flame.AddComponent<Light>().color = new Color(1f, 0.6f, 0.3f);
        }
        if (!string.IsNullOrEmpty(english)) s_words[s.m_name.TrimStart('$')] = english;
        return go;
    }

    private static void MakeCreature(string name, Character.Faction faction, float health, float height, string drop, bool flying,
        Dictionary<string, GameObject> items)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Humanoid), typeof(MonsterAI),
            typeof(CharacterDrop));
        go.layer = CharacterLayer;
        Body(go, height);
        Humanoid h = go.GetComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_faction = faction;
        h.m_health = health;
        h.m_flying = flying;
        if (!string.IsNullOrEmpty(drop))
        {
            string[] d = drop.Split(':', '-');
            go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = items[d[0]], m_amountMin = Int(d[1]), m_amountMax = Int(d[2]) });
        }
        // A plain AddComponent Animator has no controller, so these bodies play no animations,
        // unlike the game's characters.
        Child(go.transform, "Visual", Vector3.zero).gameObject.AddComponent<Animator>();
    }

    private static void MakeTrader(string name)
    {
        GameObject go = Make(name, typeof(ZNetView), typeof(BoxCollider));
        go.layer = CharacterLayer;
        Body(go, 1.9f);
        Child(go.transform, "Visual", Vector3.zero).gameObject.AddComponent<Animator>();
    }

    private static void MakeEffect(string name, bool aoe)
    {
        GameObject go = aoe ? Make(name, typeof(ZNetView), typeof(Aoe)) : Make(name, typeof(ZNetView));
        go.GetComponent<ZNetView>().m_persistent = false;
        Child(go.transform, "particles", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
    }

    private static void MakePiece(string name, string token, string what, bool piece, string english)
    {
        if (!string.IsNullOrEmpty(english)) s_words[token.TrimStart('$')] = english;
        var types = new List<Type> { typeof(ZNetView), typeof(BoxCollider) };
        if (piece) types.Add(typeof(Piece));
        if (name == "Player_tombstone") types.AddRange(new[] { typeof(Rigidbody), typeof(TombStone) });
        types.Add(what == "station" ? typeof(CraftingStation) : typeof(Container));
        GameObject go = Make(name, types.ToArray());
        go.layer = PieceLayer;
        var box = go.GetComponent<BoxCollider>();
        box.size = what == "station" ? new Vector3(2f, 1f, 1f) : new Vector3(1.2f, 0.8f, 0.7f);
        box.center = new Vector3(0f, box.size.y * 0.5f, 0f);
        if (what == "station") { go.GetComponent<CraftingStation>().m_name = token; return; }
        string[] wh = what.Split('x');
        Container c = go.GetComponent<Container>();
        c.m_name = token;
        c.m_width = Int(wh[0]);
        c.m_height = Int(wh[1]);
    }

    /// <summary>The player: controls, skills, equipment visuals and chat voice, a Visual with an Animator, the body
    /// mesh and the humanoid rig (the bone names the mod's look and model code search for).</summary>
    private static void MakePlayer()
    {
        GameObject go = Make("Player", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Player),
            typeof(PlayerController), typeof(Talker), typeof(Skills), typeof(VisEquipment));
        go.layer = CharacterLayer;
        Body(go, 1.8f);
        Player p = go.GetComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_health = p.m_baseHP;
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        Child(visual, "body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        var bones = new Dictionary<string, Transform> { { "Armature", Child(visual, "Armature", Vector3.zero) } };
        foreach (string[] r in Rows(Bones))
        {
            string[] xyz = r[2].Split(' ');
            bones[r[0]] = Child(bones[r[1]], r[0], new Vector3(Float(xyz[0]), Float(xyz[1]), Float(xyz[2])));
        }
        go.GetComponent<VisEquipment>().m_rightHand = bones["RightHand_Attach"];
    }

    // --- helpers

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>A box collider standing on the ground: height tall, 40% of that wide (at least 0.5 m).</summary>
    private static void Body(GameObject go, float height)
    {
        var box = go.GetComponent<BoxCollider>();
        float w = Mathf.Max(0.5f, height * 0.4f);
        box.size = new Vector3(w, height, w);
        box.center = new Vector3(0f, height * 0.5f, 0f);
    }

    private static IEnumerable<string[]> Rows(string table)
    {
        foreach (string line in table.Split('\n'))
            if (line.Trim().Length > 0) yield return line.Trim().Split('|');
    }

    private static string[] Words(string list) => list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    private static string Col(string[] row, int i) => i < row.Length ? row[i].Trim() : "";
    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    private static float Float(string s) => s.Length == 0 ? 0f : float.Parse(s, CultureInfo.InvariantCulture);
    private static T Enum<T>(string s) where T : struct => (T)System.Enum.Parse(typeof(T), s);
}
