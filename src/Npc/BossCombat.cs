/*
 * Harmony patches and a spawner that keep the Gojo NPC outside normal combat and world rules. The
 * Character.Damage prefix drops every hit on a GojoBoss and forwards some of them through
 * boss.SendHit. It also blocks all damage on the character-type NPC, turns a boss's hits on
 * non-players into a share of the victim's max health, and reshapes boss hits on players with
 * caps, a grace multiplier, an armor curve and a networked push. Interact and GetHoverText on the
 * character NPC are handed to its GojoInteract component, and the local player cannot place pieces
 * near an engaged boss's home. GojoSpawner polls every 3 seconds to pin the start temple on the
 * minimap, place the NPC there once, and place it again when it is neither live nor stored as a
 * ZDO.
 */
namespace JujutsuValheim.Npc
{
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    ///     Invulnerable outside the fight; his hits and boss hits on players are capped.
    /// </summary>
    [HarmonyPatch]
    [HarmonyPriority(Priority.Low)]
    internal static class GojoInvulnerable
    {
        /// <summary>
        /// Resolves Character.Damage(HitData) by reflection; Prepare leaves the whole patch out
        /// when it is null, and TargetMethod gives Harmony the same method, a pattern the other
        /// patch classes repeat.
        /// </summary>
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// Returning false skips the game's Damage entirely; returning true lets it run with
        /// whatever changes were written into hit.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!__instance || hit == null)
            {
                return true;
            }

            var boss = __instance.GetComponent<GojoBoss>();
            if (boss)
            {
                // Outside the fight every hit on the boss is thrown away, so he takes neither
                // damage nor stagger.
                if (!boss.Fighting)
                {
                    return false;
                }

                // Only hits from the local player, monster foes, player allies or Sukuna are
                // forwarded; hits from any other attacker are dropped by the return false below.
                Character attacker = hit.GetAttacker();
                if (attacker && (attacker == Player.m_localPlayer || Core.Targeting.IsMonsterFoe(attacker) || Core.Targeting.IsPlayerAlly(attacker) || Core.Targeting.IsSukuna(attacker)))
                {
                    float raw = hit.GetTotalDamage();
                    float stagger = hit.m_staggerMultiplier;
                    // Attackers that are neither a Player nor Sukuna land a flat 1 damage with no
                    // stagger, and the boss calls Reflect on them.
                    if (attacker is not Player && !Core.Targeting.IsSukuna(attacker))
                    {
                        raw = 1f;
                        stagger = 0f;
                        boss.Reflect(attacker);
                    }

                    // Attackers beyond InfinityRange have their damage multiplied, e.g. raw 40
                    // with InfinityRangedMult 0.25 sends 10.
                    if (Vector3.Distance(attacker.transform.position, boss.transform.position) > BossConfig.InfinityRange.Value)
                    {
                        raw *= BossConfig.InfinityRangedMult.Value;
                    }

                    // The hit reaches the boss only through SendHit, with the push folded into one
                    // vector of direction times force, since the game's Damage is skipped.
                    boss.SendHit(raw, hit.m_dir * hit.m_pushForce, stagger);
                }

                return false;
            }

            // Catches a Gojo character that has no GojoBoss component, so it can never be hurt.
            if (GojoGuards.IsGojo(__instance))
            {
                return false; // Char-type NPC: never takes damage
            }


            // Hits a GojoBoss deals to a non-player are rescaled below unless GojoBoss.PercentPass
            // is set.
            var bossSrc = !(__instance is Player) && hit.GetAttacker() ? hit.GetAttacker().GetComponent<GojoBoss>() : null;
            if (bossSrc != null && !GojoBoss.PercentPass)
            {
                // The cap is at least 1 so the division below never hits zero.
                float cap = Mathf.Max(1f, BossConfig.MeleeDamage.Value * bossSrc.DamageScale);
                // Example: MeleeDamage 100 and DamageScale 1 give cap 100; a 200-damage hit gives
                // 0.5, which is half the victim's max health, while a 10-damage hit gives 0.025
                // and clamps up to 0.05.
                float frac = Mathf.Clamp(0.25f * hit.GetTotalDamage() / cap, 0.05f, 0.8f);
                if (__instance.GetComponent<Sukuna.SukunaBoss>())
                {
                    frac *= Sukuna.SukunaConfig.GojoToSukuna.Value;
                }

                // The hit's whole damage split is replaced by one plain m_damage value of at least
                // 1.
                hit.m_damage = new HitData.DamageTypes { m_damage = Mathf.Max(1f, __instance.GetMaxHealth() * frac) };
            }

            if (__instance is Player && hit.GetAttacker() && hit.GetAttacker().GetComponent<GojoBoss>()?.IsAssist == true)
            {
                return false; // his assistance never hurts his host
            }

            // Boss hits on players are capped, armor-adjusted and lose their own push from here
            // on.
            if (__instance is Player && hit.GetAttacker() && Core.Targeting.IsBoss(hit.GetAttacker()))
            {
                // Unarmed-skill hits from a boss are dropped entirely.
                if (hit.m_skill == Skills.SkillType.Unarmed)
                {
                    return false;
                }

                float raw = hit.GetTotalDamage();
                // Near-zero hits pass unchanged, which also keeps the eff/raw ratio below from
                // dividing by zero.
                if (raw <= 0.01f)
                {
                    return true;
                }

                // The hit is first limited by GojoBoss.MaxHit when that is positive, then by
                // PlayerHitCap times the player's max health.
                float scaled = GojoBoss.MaxHit > 0f ? Mathf.Min(raw, GojoBoss.MaxHit) : raw;
                scaled = Mathf.Min(scaled, __instance.GetMaxHealth() * BossConfig.PlayerHitCap.Value);
                // Only hits of 30 or more after capping count for grace: one that lands within
                // GraceSeconds of the previous such hit is multiplied by GraceMult, and each one
                // resets the shared static LastBossHitTime.
                if (scaled >= 30f)
                {
                    if (Time.time - GojoBoss.LastBossHitTime < BossConfig.GraceSeconds.Value)
                    {
                        scaled *= BossConfig.GraceMult.Value;
                    }

                    GojoBoss.LastBossHitTime = Time.time;
                }

                float maxHealth = __instance.GetMaxHealth();
                // Example: scaled 50, max health 200 and ArmorScale 1 give 100, which is then
                // limited again to max health times PlayerHitCap.
                float equiv = Mathf.Min(scaled * (maxHealth / 100f) * BossConfig.ArmorScale.Value, maxHealth * BossConfig.PlayerHitCap.Value);
                float armor = 0f;
                // If reading body armor throws, armor stays 0 and the hit goes through as equiv.
                try
                {
                    armor = ((Player)__instance).GetBodyArmor();
                }
                catch
                {
                }

                // The two branches meet at equiv = armor, where both give 2·armor. Example with
                // armor 50: equiv 20 gives 2√1000 ≈ 63.2, and equiv 80 gives 130. Note that (equiv
                // + armor) − armor and (2√(armor·equiv))² / (4·armor) both come back to equiv.
                float eff = armor <= 1f ? equiv : equiv <= armor ? 2f * Mathf.Sqrt(armor * equiv) : equiv + armor;
                // Scales the hit by eff/raw, turning a total of raw into eff.
                hit.ApplyModifier(eff / raw);
                // the hit's own push is replaced by a capped push sent over the network
                if (hit.m_pushForce > 0.1f)
                {
                    Vector3 dir = hit.m_dir;
                    // With no usable hit direction, the push points from the attacker to the
                    // player instead.
                    if (dir.sqrMagnitude < 0.01f)
                    {
                        dir = __instance.transform.position - hit.GetAttacker().transform.position;
                    }

                    // Push strength is pushForce times PushScale, capped at PushCap; the hit's own
                    // push is zeroed after this so it is not applied twice.
                    Networking.TechniqueNetwork.SendPush((Player)__instance, dir.normalized, Mathf.Min(hit.m_pushForce * BossConfig.PushScale.Value, BossConfig.PushCap.Value));
                    hit.m_pushForce = 0f;
                }
            }

            return true;
        }
    }

    /// <summary>
    ///     Character NPC dialogue entry point.
    /// </summary>
    [HarmonyPatch]
    internal static class GojoInteractGuard
    {
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(Character), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// For the Gojo NPC the game's Interact is skipped and its result comes from the
        /// GojoInteract component; every other character is left alone.
        /// </summary>
        private static bool Prefix(Character __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (!GojoGuards.IsGojo(__instance))
            {
                return true;
            }

            __result = __instance.GetComponent<GojoInteract>().Interact(user, hold, alt);
            return false;
        }
    }

    /// <summary>
    ///     Character NPC hover text entry point.
    /// </summary>
    [HarmonyPatch]
    internal static class GojoHoverGuard
    {
        private static System.Reflection.MethodBase Target()
        {
            return AccessTools.Method(typeof(Character), "GetHoverText");
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// Same hand-off as Interact: the Gojo NPC's hover text comes from GojoInteract instead of
        /// the game.
        /// </summary>
        private static bool Prefix(Character __instance, ref string __result)
        {
            if (!GojoGuards.IsGojo(__instance))
            {
                return true;
            }

            __result = __instance.GetComponent<GojoInteract>().GetHoverText();
            return false;
        }
    }

    /// <summary>
    ///     No building inside the arena while the boss fight is on.
    /// </summary>
    [HarmonyPatch]
    internal static class NoBuildInArena
    {
        private static System.Reflection.MethodBase Target()
        {
            // Takes the first declared method named PlacePiece, whatever its parameters.
            foreach (System.Reflection.MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Player)))
            {
                if (m.Name == "PlacePiece")
                {
                    return m;
                }
            }

            return null;
        }

        private static bool Prepare()
        {
            return Target() != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return Target();
        }

        /// <summary>
        /// Only the local player is checked. Placement is refused within 1.1 × ArenaRadius of an
        /// engaged boss's Home, measured flat with height ignored, e.g. radius 30 blocks building
        /// within 33 m. When refused, a toast is shown and the game's PlacePiece is skipped.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            foreach (GojoBoss boss in Core.Live<GojoBoss>.Snapshot())
            {
                if (!boss.Engaged)
                {
                    continue;
                }

                Vector3 offset = __instance.transform.position - boss.Home;
                offset.y = 0f;
                if (offset.magnitude <= BossConfig.ArenaRadius.Value * 1.1f)
                {
                    UI.JJKHud.Toast(Core.L.T("結界內無法建造"), UI.ToastKind.Warn);
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Per-instance fields throttle the checks and count how long the NPC has been absent; the
    /// static ZDO lookup cache is shared by every spawner.
    /// </summary>
    internal class GojoSpawner : MonoBehaviour
    {
        private float _next;
        private float _missing;
        private static float _zdoNext;
        private static bool _zdoHit;

        private void Update()
        {
            if (Time.time < _next)
            {
                return;
            }

            // The body runs at most once every 3 seconds.
            _next = Time.time + 3f;
            Player p = Player.m_localPlayer;


            if (!p || !ZoneSystem.instance || !ZNetScene.instance || p.IsDead())
            {
                return;
            }

            // The pin is kept up even when the prefab is not registered.
            PinTick();


            GameObject prefab = ZNetScene.instance.GetPrefab("JJK_Gojo");
            if (!prefab)
            {
                return;
            }

            // After the first spawn, a new one happens only when the player is within 60 m of the
            // start temple and no GojoBoss is live or stored as a ZDO, three checks in a row:
            // _missing reaches 3, 6, then 9, and only then falls through to spawn.
            if (ZoneSystem.instance.GetGlobalKey("jjk_gojo_spawned"))
            {
                if (!ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance here) || Vector3.Distance(p.transform.position, here.m_position) > 60f)
                {
                    _missing = 0f;
                    return;
                }

                if (Core.Live<GojoBoss>.Snapshot().Length > 0 || ZdoExists())
                {
                    _missing = 0f;
                    return;
                }

                _missing += 3f;
                if (_missing < 9f)
                {
                    return;
                }

                _missing = 0f;
                Core.Log.Warn("Gojo NPC missing near start temple, respawning");
            }

            // If the temple cannot be found, center stays at the player, so the 120 m check passes
            // and the first spawn happens beside the player.
            Vector3 center = p.transform.position;

            try
            {
                if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance loc))
                {
                    center = loc.m_position;
                }
            }
            catch (System.Exception e)
            {
                Core.Log.Warn("StartTemple lookup failed: " + e.Message);
            }

            if (Vector3.Distance(p.transform.position, center) > 120f)
            {
                return;
            }

            Vector3 pos = center;
            bool placed = false;
            // Tries rings of radius 4, 8, 12 and 16 at 8 angles 45° apart and stops at the first
            // spot whose solid height is above 30.8 and whose ground 1.5 m along x and z differs
            // by no more than 1.2.
            for (float r = 4f; r <= 16f && !placed; r += 4f)
            {
                for (int i = 0; i < 8 && !placed; i++)
                {
                    float a = i / 8f * Mathf.PI * 2f;
                    var cand = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    float h = ZoneSystem.instance.GetSolidHeight(cand);
                    if (h <= 30.8f)
                    {
                        continue;
                    }

                    float hx = ZoneSystem.instance.GetSolidHeight(cand + Vector3.right * 1.5f);
                    float hz = ZoneSystem.instance.GetSolidHeight(cand + Vector3.forward * 1.5f);
                    if (Mathf.Abs(hx - h) > 1.2f || Mathf.Abs(hz - h) > 1.2f)
                    {
                        continue;
                    }

                    pos = new Vector3(cand.x, h, cand.z);
                    placed = true;
                }
            }

            if (!placed)
            {
                // The fallback spot is offset (4, 0, 4) at ground height, with no height or slope
                // checks.
                pos = center + new Vector3(4f, 0f, 4f);
                pos.y = ZoneSystem.instance.GetSolidHeight(pos);
                Core.Log.Warn("Gojo NPC: no dry flat spot found, using fallback");
            }

            // The global key is set before the spawn, so later ticks use only the respawn path
            // above; the NPC is rotated to face the temple center.
            ZoneSystem.instance.SetGlobalKey("jjk_gojo_spawned");
            Instantiate(prefab, pos, Quaternion.LookRotation(center - pos));
            Core.Log.Info($"Gojo NPC spawned at {pos} (start temple {center})");
        }

        private void PinTick()
        {
            Minimap mm = Minimap.instance;
            if (!mm)
            {
                return;
            }

            try
            {
                if (!ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance start))
                {
                    return;
                }

                Vector3 pos = start.m_position;

                // Reads the minimap's private m_pins field by reflection and adds the temple pin
                // only when no pin carries the localized name, so a removed pin is added again on
                // a later tick.
                var pins = AccessTools.Field(typeof(Minimap), "m_pins")?.GetValue(mm) as System.Collections.IEnumerable;
                if (pins != null)
                {
                    foreach (object pin in pins)
                    {
                        if (AccessTools.Field(pin.GetType(), "m_name")?.GetValue(pin) as string == Core.L.T("五條悟"))
                        {
                            return;
                        }
                    }
                }
                mm.AddPin(pos, Minimap.PinType.Icon3, Core.L.T("五條悟"), true, false, 0);
            }
            catch (System.Exception e)
            {
                Core.Log.Warn("Gojo pin failed: " + e.Message);
            }
        }

        /// <summary>
        ///     ZDO lookup by prefab (finds unloaded ones too). Cached 20 s.
        /// </summary>
        private static bool ZdoExists()
        {
            // Between lookups the cached answer is returned. _zdoNext is moved forward before the
            // lookup, so a lookup that throws returns false now, and the older _zdoHit is returned
            // for the next 20 seconds.
            if (Time.time < _zdoNext)
            {
                return _zdoHit;
            }

            _zdoNext = Time.time + 20f;
            try
            {
                var l = new List<ZDO>();
                // The iterative lookup is called until it reports completion or 200 calls have
                // been made, with st carrying its progress between calls.
                for (int st = 0, guard = 0; guard < 200 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("JJK_Gojo", l, ref st); guard++)
                {
                }

                _zdoHit = l.Count > 0;
                return _zdoHit;
            }
            catch
            {
                return false;
            }
        }
    }
}
