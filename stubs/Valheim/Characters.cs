// Stand-in for Valheim's characters (Character, Humanoid, Player, AI, skills, equipment visuals): health and
// faction, the damage pipeline Damage -> RPC_Damage (a player's body armour) -> ApplyDamage -> OnDeath, equipping, and simple
// movement along the move direction on the ground.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_runSpeed = 4f;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_flying;

    protected ZNetView m_nview;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    private Vector3 m_currentVel;
    private Vector3 m_pushForce;
    private float m_fallSpeed;
    private bool m_dead;
    private int m_level = 1;
    private float m_localHealth = -1f;
    private float m_localMaxHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        if (m_nview) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_dead;
    public bool IsFlying() => m_flying;
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        SetMaxHealth(m_health * m_level);
        SetHealth(GetMaxHealth());
    }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetVelocity() => m_currentVel;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }

    private ZDO OwnZDO() => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth()
    {
        ZDO z = OwnZDO();
        if (z != null) return z.GetFloat("max_health", m_health);
        return m_localMaxHealth >= 0f ? m_localMaxHealth : m_health;
    }

    public void SetMaxHealth(float health)
    {
        ZDO z = OwnZDO();
        if (z != null) z.Set("max_health", health); else m_localMaxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        ZDO z = OwnZDO();
        if (z != null) return z.GetFloat("health", GetMaxHealth());
        return m_localHealth >= 0f ? m_localHealth : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        ZDO z = OwnZDO();
        if (z != null) z.Set("health", health); else m_localHealth = health;
    }

    /// <summary>
    /// The showText argument is ignored in this stub, so no heal number appears, unlike Valheim,
    /// which can show the healed amount as floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    }

    public void ApplyPushback(Vector3 dir, float pushForce) => m_pushForce += dir.normalized * pushForce * 0.1f;

    // --- damage pipeline

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (IsDead() || GetHealth() <= 0f) return;
        if (BlockAttack(hit, hit.GetAttacker())) return;
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        HitData.DamageModifier mod = hit.ApplyResistance(m_damageModifiers);
        if (this is Player player) hit.m_damage.ApplyArmor(player.GetBodyArmor());
        ApplyDamage(hit, true, true, mod);
        OnDamaged(hit);
    }

    /// <summary>True when the hit was fully blocked; only humanoids with a blocker can block.</summary>
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    protected virtual void OnDamaged(HitData hit) { }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // The showDamageText, triggerEffects and mod arguments are ignored in this stub: only
        // health is lowered, while Valheim also shows damage numbers and plays hit effects.
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    protected void SetDead() => m_dead = true;

    protected virtual void OnDeath()
    {
        SetDead();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop && drop.enabled) drop.DropItems(transform.position);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // --- hover and interaction

    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public virtual bool Interact(Humanoid user, bool hold, bool alt) => false;

    // --- movement: along the move direction; falling onto the ground or what stands on it unless flying

    protected virtual float MoveSpeedFactor() => 1f;

    protected virtual void FixedUpdate()
    {
        if (IsDead() || (m_nview && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir = dir.normalized;
        m_currentVel = dir * (m_run ? m_runSpeed : m_speed) * MoveSpeedFactor() + m_pushForce;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, dt * 5f);
        Vector3 pos = transform.position + m_currentVel * dt;
        // What is under the feet (a step of up to 1 m), not what hangs overhead.
        float floor = ZoneSystem.instance ? ZoneSystem.instance.GetSolidHeight(pos, transform.position.y + 1f) : pos.y;
        m_fallSpeed = m_flying || pos.y <= floor ? 0f : m_fallSpeed + 20f * dt;
        if (!m_flying) pos.y = Mathf.Max(floor, pos.y - m_fallSpeed * dt);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.linearVelocity = (pos - transform.position) / dt;
        transform.position = pos;
        if (dir.sqrMagnitude > 1e-4f) m_lookDir = dir.normalized;
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(look.normalized);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(pos);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected VisEquipment m_visEquipment;
    protected bool m_blockHold;
    private bool m_blocking;
    private float m_attackReadyTime;
    private ItemDrop.ItemData m_unarmedWeapon;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        if (m_unarmedWeapon == null)
        {
            m_unarmedWeapon = new ItemDrop.ItemData();
            m_unarmedWeapon.m_shared.m_name = "Unarmed";
            m_unarmedWeapon.m_shared.m_skillType = Skills.SkillType.Unarmed;
            m_unarmedWeapon.m_shared.m_damages.m_blunt = 6f;
        }
        return m_unarmedWeapon;
    }

    // --- equipment

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The triggerEquipEffects argument is ignored in this stub, whereas Valheim plays the
        // item's equip effects when it is true.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    /// <summary>Using an equippable item puts it on, or takes it off when it is already on.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    protected virtual void SetupVisEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetRightItem(Hash(m_rightItem));
        m_visEquipment.SetHelmetItem(Hash(m_helmetItem));
        m_visEquipment.SetChestItem(Hash(m_chestItem));
        m_visEquipment.SetLegItem(Hash(m_legItem));
        m_visEquipment.SetShoulderItem(Hash(m_shoulderItem), 0, 1);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!item.m_dropPrefab && ObjectDB.instance) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.PrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(go); else Destroy(go);
        return true;
    }

    // --- blocking

    protected ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_rightItem;
    }

    public bool IsBlocking() => m_blocking;

    protected void UpdateBlock(float dt) => m_blocking = m_blockHold && GetCurrentBlocker() != null && !IsDead();

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // Blocking in this stub costs no stamina and has no parry window, unlike Valheim, where
        // holding a block drains stamina and a well-timed block parries.
        if (!IsBlocking() || !hit.m_blockable) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        if (blocker.m_shared.m_useDurability) blocker.m_durability = Mathf.Max(0f, blocker.m_durability - 1f);
        float power = blocker.m_shared.m_blockPower + blocker.m_shared.m_blockPowerPerLevel * (blocker.m_quality - 1);
        float total = hit.GetTotalDamage();
        if (total <= power) return true;
        hit.ApplyModifier((total - power) / total);
        return false;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        UpdateBlock(Time.fixedDeltaTime);
    }

    // --- attacking: a melee swing that hits enemies in front

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Valheim runs the weapon's attack animation and spends stamina; this stub skips both and
        // hits, at once, each enemy within 2.5 m in front, with a fixed 0.8 s wait between swings
        // for every weapon.
        if (IsDead() || Time.time < m_attackReadyTime) return false;
        m_attackReadyTime = Time.time + 0.8f;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Vector3 center = GetCenterPoint();
        foreach (Character c in new List<Character>(GetAllCharacters()))
        {
            if (!c || c == this || c.IsDead() || (target && c != target) || !BaseAI.IsEnemy(this, c)) continue;
            Vector3 to = c.GetCenterPoint() - center;
            if (to.magnitude > 2.5f || Vector3.Dot(to.normalized, transform.forward) < 0.3f) continue;
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_point = c.GetCenterPoint(),
                m_dir = to.normalized,
                m_pushForce = weapon.m_shared.m_attackForce,
                m_skill = weapon.m_shared.m_skillType,
                m_backstabBonus = weapon.m_shared.m_backstabBonus
            };
            if (secondaryAttack) hit.ApplyModifier(1.5f);
            hit.SetAttacker(this);
            c.Damage(hit);
        }
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    private float m_maxStamina = 50f;
    private string m_playerName = "Player";
    private Skills m_skills;
    private GameObject m_hovering;
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private float m_lookYaw;
    private string m_hairItem = "Hair5";
    private Vector3 m_hairColor = new Vector3(0.35f, 0.22f, 0.12f);

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        SetupVisEquipment();
    }

    /// <summary>The body shows the hair the player picked along with the equipment.</summary>
    protected override void SetupVisEquipment()
    {
        base.SetupVisEquipment();
        if (!m_visEquipment) return;
        m_visEquipment.SetHairItem(m_hairItem.GetStableHashCode());
        m_visEquipment.SetHairColor(m_hairColor);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;
    public string GetPlayerName() => m_playerName;

    public Skills GetSkills()
    {
        if (!m_skills) m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        return m_skills;
    }

    public GameObject GetHoverObject() => m_hovering;

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.IsArmor()) armor += item.m_shared.m_armor + item.m_shared.m_armorPerLevel * (item.m_quality - 1);
        return armor;
    }

    public float GetEquipmentMovementModifier()
    {
        float mod = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) mod += item.m_shared.m_movementModifier;
        return mod;
    }

    protected override float MoveSpeedFactor() => Mathf.Max(0f, 1f + GetEquipmentMovementModifier());

    /// <summary>Max stamina: the food totals, read every frame (stamina use is not modelled).</summary>
    public float GetMaxStamina() => m_maxStamina;

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // Valheim adds the health, stamina and eitr of the eaten foods to the base values; this
        // stub has no food, so it gives only the base health and stamina and zero eitr.
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    protected virtual void Update()
    {
        m_teleporting = false;
        if (this != m_localPlayer || IsDead()) return;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        if (Mathf.Abs(hp - GetMaxHealth()) > 0.01f) SetMaxHealth(hp);
        m_maxStamina = stamina;
        UpdateHover();
        if (TakeInput() && m_hovering && Input.GetKeyDown(KeyCode.E))
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
        for (int i = 0; i < 8; i++)
            if (TakeInput() && Input.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i + 1);
    }

    /// <summary>Hotbar key N uses the item in the N-th slot of the inventory's first row.</summary>
    private void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>Hovers what the crosshair would pick: the nearest other character, piece, chest or item on the ground
    /// within 3 m in front.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        float best = 3f;
        var candidates = new List<Component>(GetAllCharacters());
        candidates.AddRange(FindObjectsOfType<Piece>());
        candidates.AddRange(FindObjectsOfType<Container>());
        candidates.AddRange(FindObjectsOfType<ItemDrop>());
        foreach (Component c in candidates)
        {
            if (!c || c == this) continue;
            Vector3 to = c.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude < best && Vector3.Dot(to.normalized, transform.forward) > 0.3f) { best = to.magnitude; m_hovering = c.gameObject; }
        }
    }

    // --- controls, fed by PlayerController every fixed step

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // The crouch and autoRun arguments are ignored in this stub, so there is no sneaking or
        // auto-run as in Valheim.
        m_moveDir = movedir;
        m_run = run;
        m_blockHold = block || blockHold;
        if ((jump && m_blockHold) || dodge) Dodge(movedir);
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }

    // --- dodge: jump while blocking rolls along the move direction (or forward), about 3 m in 0.6 s

    private float m_dodgeTimer;
    private Vector3 m_dodgeDir;

    public bool InDodge() => m_dodgeTimer > 0f;

    private void Dodge(Vector3 dir)
    {
        // The stub's dodge costs no stamina and gives no protection from hits, unlike Valheim's
        // dodge roll.
        if (InDodge() || IsDead()) return;
        dir.y = 0f;
        m_dodgeDir = dir.sqrMagnitude > 1e-4f ? dir.normalized : transform.forward;
        m_dodgeTimer = 0.6f;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!InDodge()) return;
        m_dodgeTimer -= Time.fixedDeltaTime;
        transform.position += m_dodgeDir * 5f * Time.fixedDeltaTime;
    }

    /// <summary>The view's yaw in degrees, turned by the mouse; the camera follows it, the body turns to the move direction.</summary>
    internal float GetLookYaw() => m_lookYaw;

    private void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookDir = Quaternion.Euler(0f, m_lookYaw, 0f) * Vector3.forward;
    }

    private bool TakeInput()
    {
        return !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible()
            && !StoreGui.IsVisible() && !Minimap.IsOpen() && !(Chat.instance && Chat.instance.HasFocus());
    }

    // --- damage extras

    protected override void OnDamaged(HitData hit)
    {
        DoDamageCameraShake(hit);
        DamageArmorDurability(hit);
    }

    private void DoDamageCameraShake(HitData hit)
    {
        if (this == m_localPlayer && GameCamera.instance) GameCamera.instance.AddShake(transform.position, 10f, hit.GetTotalDamage() / Mathf.Max(1f, GetMaxHealth()), false);
    }

    private void DamageArmorDurability(HitData hit)
    {
        var armor = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.IsArmor() && item.m_shared.m_useDurability) armor.Add(item);
        if (armor.Count == 0) return;
        ItemDrop.ItemData worn = armor[UnityEngine.Random.Range(0, armor.Count)];
        worn.m_durability = Mathf.Max(0f, worn.m_durability - hit.GetTotalDamage() * 0.5f);
    }

    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!piece) return false;
        Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(ZDOMan.GetSessionID());
        return true;
    }

    // --- teleport, death, save

    public bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(pos);
        return true;
    }

    protected override void OnDeath()
    {
        SetDead();
        CreateTombStone();
    }

    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (!prefab) return;
        GameObject go = Instantiate(prefab, GetCenterPoint(), transform.rotation);
        TombStone tomb = go.GetComponent<TombStone>();
        Container box = go.GetComponent<Container>();
        if (tomb) tomb.m_ownerName = m_playerName;
        if (box) box.GetInventory().MoveAll(m_inventory);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        SetMaxHealth(pkg.ReadSingle());
        SetHealth(pkg.ReadSingle());
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped) EquipItem(item, false);
    }
}

/// <summary>Turns the keyboard and mouse into the local player's controls.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    protected virtual void Awake() => m_character = GetComponent<Player>();

    private bool TakeInput()
    {
        return !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible()
            && !(Chat.instance && Chat.instance.HasFocus());
    }

    protected virtual void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        if (Input.GetKey(KeyCode.A)) move -= Vector3.right;
        Transform view = GameCamera.instance ? GameCamera.instance.transform : m_character.transform;
        Vector3 fwd = view.forward; fwd.y = 0f;
        Quaternion yaw = fwd.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(fwd.normalized) : Quaternion.identity;
        m_character.SetControls(yaw * move.normalized,
            Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0),
            Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2),
            Input.GetKeyDown(KeyCode.Mouse1), Input.GetKey(KeyCode.Mouse1),
            Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl),
            Input.GetKey(KeyCode.LeftShift), false, false);
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Players fight everything that is not a player, tamed or a Dverger; monsters fight players and tamed creatures.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool allyA = fa == Character.Faction.Players || a.IsTamed();
        bool allyB = fb == Character.Faction.Players || b.IsTamed();
        if (allyA == allyB) return false;
        Character other = allyA ? b : a;
        return other.GetFaction() != Character.Faction.Dverger;
    }
}

/// <summary>Walks the character towards the nearest enemy in range and swings at it.</summary>
public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;
    public float m_minAttackInterval = 2f;
    private float m_attackTime;

    protected virtual void FixedUpdate()
    {
        if (!m_character || m_character.IsDead()) return;
        Character target = null;
        float best = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < best) { best = d; target = c; }
        }
        if (!target) { m_character.SetMoveDir(Vector3.zero); return; }
        Vector3 to = target.transform.position - transform.position;
        m_character.SetLookDir(to);
        m_character.SetMoveDir(best > 1.8f ? to.normalized : Vector3.zero);
        if (best <= 2.2f && Time.time >= m_attackTime && m_character is Humanoid h && h.StartAttack(target, false))
            m_attackTime = Time.time + m_minAttackInterval;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    private float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float v) ? v : 0f;

    /// <summary>Raises a skill by name (any case) by value, up to 100; an unknown name throws.</summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        var skill = (SkillType)Enum.Parse(typeof(SkillType), name, true);
        if (skill == SkillType.None) throw new ArgumentException("No skill " + name);
        m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
    }
}

/// <summary>Equipment as shown on the body: item hashes per slot and the instances made for them.</summary>
public class VisEquipment : MonoBehaviour
{
    public class PlayerModel { }

    public PlayerModel[] m_models = { new PlayerModel(), new PlayerModel() };
    public Transform m_rightHand;

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private int m_rightItem, m_hairItem, m_beardItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    private int m_currentRightItemHash, m_currentRightBackItemHash, m_currentHairItemHash;
    private GameObject m_rightItemInstance, m_rightBackItemInstance, m_hairItemInstance;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) => m_shoulderItem = hash;
    internal void SetRightItem(int hash) => m_rightItem = hash;

    protected virtual void LateUpdate() => UpdateEquipmentVisuals();

    /// <summary>Rebuilds the visuals whose item changed: the hand item (a copy of its model) and the hair (nothing is drawn).</summary>
    private void UpdateEquipmentVisuals()
    {
        Swap(ref m_currentRightItemHash, m_rightItem, ref m_rightItemInstance, m_rightHand ? m_rightHand : transform);
        Swap(ref m_currentHairItemHash, m_hairItem, ref m_hairItemInstance, transform);
    }

    private static void Swap(ref int current, int wanted, ref GameObject instance, Transform parent)
    {
        if (current == wanted) return;
        if (instance) Destroy(instance);
        instance = null;
        current = wanted;
        if (wanted == 0) return;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(wanted) : null;
        // The item's model is its "attach" child; an item without one gets an empty object.
        Transform model = prefab ? prefab.transform.Find("attach") : null;
        instance = model ? Instantiate(model.gameObject, parent) : new GameObject(prefab ? prefab.name : wanted.ToString());
        instance.transform.SetParent(parent, false);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void DropItems(Vector3 pos)
    {
        foreach (Drop d in m_drops)
        {
            if (!d.m_prefab || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            for (int i = 0; i < n; i++) Instantiate(d.m_prefab, pos + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
}

/// <summary>The player's voice in chat (shouts and whispers); the mod strips it from its Player clones.</summary>
public class Talker : MonoBehaviour
{
}
