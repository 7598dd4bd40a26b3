using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using UnityEngine;

namespace JujutsuValheim.Core
{
    /// <summary>
    /// Who counts as an enemy of whom. Sukuna and Gojo fight each other; everyone else is
    /// fought by Gojo and by normal monsters; the player's own tamed allies are never hit.
    /// </summary>
    public static class Targeting
    {
        /// <summary>
        /// Time.time before which the IsEnemy=false diagnostic stays silent. This limits it to one
        /// line every 3 seconds.
        /// </summary>
        private static float _nextLog;

        /// <summary>Gojo's own avatar.</summary>
        public static bool IsBoss(Character c)
        {
            return c && c.GetComponent<GojoBoss>();
        }

        public static bool IsSukuna(Character c)
        {
            return c && c.GetComponent<SukunaBoss>();
        }

        /// <summary>
        /// A hostile monster, regardless of who spawned it: any living, untamed non-player
        /// outside the Players and Boss factions, and not Gojo.
        /// </summary>
        public static bool IsMonsterFoe(Character c)
        {
            // Dead, tamed and player characters are never monster foes. Excluding the Boss faction
            // keeps faction bosses out as well.
            if (!c || c.IsDead() || c is Player || c.IsTamed()) return false;
            if (c.GetComponent<GojoBoss>() || c.GetComponent<Npc.GojoInteract>()) return false;
            Character.Faction f = c.GetFaction();
            return f != Character.Faction.Players && f != Character.Faction.Boss;
        }

        /// <summary>
        /// A creature on the PLAYER's side: anything tamed, or anything in the player faction.
        /// </summary>
        public static bool IsPlayerAlly(Character c)
        {
            // The tamed check comes first, so a tamed creature counts as an ally whatever its
            // faction.
            if (!c || c.IsDead() || c is Player) return false;
            if (c.GetComponent<GojoBoss>() || c.GetComponent<Npc.GojoInteract>()) return false;
            return c.IsTamed() || c.GetFaction() == Character.Faction.Players;
        }

        /// <summary>
        /// When the target is immune to or ignores blunt damage, move the hit's blunt damage
        /// into the first of spirit/fire/frost/lightning/poison that the target does not nullify.
        /// </summary>
        public static void Adapt(Character target, HitData h)
        {
            try
            {
                // Hits without positive blunt damage are left untouched.
                if (!target || h == null || h.m_damage.m_blunt <= 0f) return;
                bool Bad(HitData.DamageType t)
                {
                    HitData.DamageModifier m = target.m_damageModifiers.GetModifier(t);
                    return m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore;
                }
                // Example: 40 blunt against a target immune to blunt and spirit but not fire
                // leaves blunt at 0 and adds 40 fire.
                if (!Bad(HitData.DamageType.Blunt)) return;
                float p = h.m_damage.m_blunt;
                h.m_damage.m_blunt = 0f;
                if (!Bad(HitData.DamageType.Spirit)) h.m_damage.m_spirit += p;
                else if (!Bad(HitData.DamageType.Fire)) h.m_damage.m_fire += p;
                else if (!Bad(HitData.DamageType.Frost)) h.m_damage.m_frost += p;
                else if (!Bad(HitData.DamageType.Lightning)) h.m_damage.m_lightning += p;
                else if (!Bad(HitData.DamageType.Poison)) h.m_damage.m_poison += p;
                else h.m_damage.m_blunt = p; // nothing else counts: leave it alone
            }
            catch { }
        }

        /// <summary>
        /// Return true if <paramref name="target"/> should take damage from <paramref name="caster"/>.
        /// </summary>
        public static bool IsEnemy(Character caster, Character target)
        {
            if (!caster || !target) return false;

            // Gojo in assist mode spares players.
            if (IsBoss(caster) && target is Player &&
                caster.GetComponent<JujutsuValheim.Npc.GojoBoss>().IsAssist) return false;
            // The assist check above must stay first; otherwise this branch would return true for
            // players.
            if (IsBoss(caster))
            {
                // A living player falls through to true. Dead players fail both foe and ally
                // checks, so Gojo only hits them if they are a fighting Sukuna, which they never
                // are.
                if (!(target is Player) || target.IsDead())
                    if (!IsMonsterFoe(target) && !IsPlayerAlly(target))
                        return IsSukuna(target) && target.GetComponent<SukunaBoss>().Fighting;
                return true;
            }
            if (IsSukuna(caster))
            {
                // This mirrors Gojo's rule: anything that is not a living player, foe or ally is
                // hit only if it is a Gojo who is fighting.
                if (!(target is Player) || target.IsDead())
                    if (!IsMonsterFoe(target) && !IsPlayerAlly(target))
                        return IsBoss(target) && target.GetComponent<GojoBoss>().Fighting;
                return true;
            }

            bool target_is_mahoraga = target && target.GetComponent<JujutsuValheim.Sukuna.MahoragaBoss>();

            // Mahoraga is hit by players, monsters and player allies while alive.
            if (target_is_mahoraga)
                return !target.IsDead() && (caster is Player || IsMonsterFoe(caster) || IsPlayerAlly(caster));

            // Gojo's avatar is targeted only while he fights: by players, monsters, player allies or Sukuna.
            var gojo = target ? target.GetComponent<GojoBoss>() : null;
            // Gojo as caster never reaches this point because he returned above, so only Sukuna of
            // the two bosses can hit Gojo here.
            if (gojo) return (caster is Player || IsMonsterFoe(caster) || IsPlayerAlly(caster) || IsSukuna(caster)) && gojo.Fighting;
            // Same for Sukuna: players, monsters and player allies, while he fights.
            var sk = target ? target.GetComponent<SukunaBoss>() : null;
            // Sukuna is not hit by Gojo here because Gojo-as-caster is resolved in the earlier
            // branch.
            if (sk) return (caster is Player || IsMonsterFoe(caster) || IsPlayerAlly(caster)) && sk.Fighting;

            // Vanilla faction logic: players vs monsters.
            bool enemy = BaseAI.IsEnemy(caster, target);

            // Renegade support: for a player, a living untamed Dverger or anything named
            // "renegade" also counts as an enemy.
            if (!enemy && caster is Player && !(target is Player) && !target.IsDead() && !target.IsTamed())
            {
                // The name match ignores case, so any m_name containing "renegade" in any letter
                // case counts.
                if (target.GetFaction() == Character.Faction.Dverger ||
                    (target.m_name != null && target.m_name.ToLowerInvariant().Contains("renegade")))
                {
                    enemy = true;
                }
            }

            // Only player casters are logged, since those are the misses that show up as hits
            // doing nothing.
            if (!enemy && caster is Player && !(target is Player) && Time.time > _nextLog)
            {
                _nextLog = Time.time + 3f;
                Log.Info("IsEnemy=false: player vs " + target.m_name + " (faction=" + target.GetFaction() + ", tamed=" + target.IsTamed() + ", group=" + target.GetGroup() + ")");
            }

            return enemy;
        }
    }
}
