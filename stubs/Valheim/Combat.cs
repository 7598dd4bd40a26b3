// Stand-in for Valheim's combat data (HitData and its damage types and modifiers, status effects, projectiles
// and area effects): plain data with the damage arithmetic the characters use.
using System;
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>Damage to characters: everything but the tool damages (chop, pickaxe).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }

        /// <summary>The game's armour step on each damage type: up to twice the armour d*d/(4*armour), else d - armour.</summary>
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f) return;
            float A(float d) => d <= 2f * armor ? d * d / (4f * armor) : d - armor;
            m_damage = A(m_damage); m_blunt = A(m_blunt); m_slash = A(m_slash); m_pierce = A(m_pierce);
            m_fire = A(m_fire); m_frost = A(m_frost); m_lightning = A(m_lightning); m_poison = A(m_poison); m_spirit = A(m_spirit);
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                default: return m_spirit;
            }
        }

        internal static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ignorePVP;
    public int m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>Scales each damage type by the target's modifier; returns the modifier of the largest part.</summary>
    internal DamageModifier ApplyResistance(DamageModifiers mods)
    {
        DamageTypes d = m_damage;
        DamageModifier main = DamageModifier.Normal;
        float biggest = 0f;
        void Scale(ref float v, DamageType t)
        {
            DamageModifier m = mods.GetModifier(t);
            if (v > biggest) { biggest = v; main = m; }
            v *= DamageModifiers.Factor(m);
        }
        Scale(ref d.m_blunt, DamageType.Blunt); Scale(ref d.m_slash, DamageType.Slash); Scale(ref d.m_pierce, DamageType.Pierce);
        Scale(ref d.m_chop, DamageType.Chop); Scale(ref d.m_pickaxe, DamageType.Pickaxe); Scale(ref d.m_fire, DamageType.Fire);
        Scale(ref d.m_frost, DamageType.Frost); Scale(ref d.m_lightning, DamageType.Lightning); Scale(ref d.m_poison, DamageType.Poison);
        Scale(ref d.m_spirit, DamageType.Spirit);
        m_damage = d;
        return main;
    }

    internal void Serialize(ZPackage p)
    {
        DamageTypes d = m_damage;
        foreach (float v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
            p.Write(v);
        p.Write(m_dodgeable); p.Write(m_blockable); p.Write(m_ignorePVP); p.Write(m_toolTier);
        p.Write(m_pushForce); p.Write(m_backstabBonus); p.Write(m_staggerMultiplier);
        p.Write(m_point); p.Write(m_dir); p.Write((int)m_skill); p.Write(m_attacker);
    }

    internal void Deserialize(ZPackage p)
    {
        m_damage = new DamageTypes
        {
            m_damage = p.ReadSingle(), m_blunt = p.ReadSingle(), m_slash = p.ReadSingle(), m_pierce = p.ReadSingle(),
            m_chop = p.ReadSingle(), m_pickaxe = p.ReadSingle(), m_fire = p.ReadSingle(), m_frost = p.ReadSingle(),
            m_lightning = p.ReadSingle(), m_poison = p.ReadSingle(), m_spirit = p.ReadSingle()
        };
        m_dodgeable = p.ReadBool(); m_blockable = p.ReadBool(); m_ignorePVP = p.ReadBool(); m_toolTier = p.ReadInt();
        m_pushForce = p.ReadSingle(); m_backstabBonus = p.ReadSingle(); m_staggerMultiplier = p.ReadSingle();
        m_point = p.ReadVector3(); m_dir = p.ReadVector3(); m_skill = (Skills.SkillType)p.ReadInt(); m_attacker = p.ReadZDOID();
    }
}

/// <summary>
/// Only a name here; the game's status effects also carry a duration, an icon and a per-frame
/// effect on the character that has them.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

/// <summary>
/// Two fields only; the game's stat effect also changes things such as health and stamina
/// regeneration, movement speed and skill levels.
/// </summary>
public class SE_Stats : StatusEffect
{
    public Vector3 m_jumpModifier = Vector3.zero;
    public float m_fallDamageModifier;
}

/// <summary>A flying projectile of a vanilla prefab (the mod only strips it from effect copies).</summary>
public class Projectile : MonoBehaviour
{
}

/// <summary>An area-of-effect damager of a vanilla prefab (the mod only strips it from effect copies).</summary>
public class Aoe : MonoBehaviour
{
}
