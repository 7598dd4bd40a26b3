using System.Collections.Generic;
using JujutsuValheim.CursedEnergy;
using JujutsuValheim.Networking;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Techniques;

/// <summary>Base class for jujutsu techniques. Implementations perform the actual effect; caster/cost/cooldown are handled by TechniqueCaster.</summary>
public abstract class Technique
{
    /// <summary>Internal ID used for network lookup. Must be unique across all techniques.</summary>
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract float Cost { get; }
    public abstract float Cooldown { get; }

    /// <summary>Performs the effect. Return false to cancel (do not enter cooldown / consume cost).</summary>
    public abstract bool Execute(Character caster);
}

/// <summary>Character component attached to each player. Enforces the CE/cooldown pipeline and triggers the actual technique effect via Execute().</summary>
public class TechniqueCaster : MonoBehaviour
{
    private Character _character;
    private CursedEnergy.CursedEnergy _ce;
    private readonly Dictionary<string, float> _readyAt = new();

    private void Awake()
    {
        _character = GetComponent<Character>();
        _ce = GetComponent<CursedEnergy.CursedEnergy>();
    }

    /// <summary>
    /// Cheat mode reports no cooldown. The key drops "_max" to match how it is stored, so "x_max"
    /// reads the cooldown of "x".
    /// </summary>
    public float CooldownRemaining(Technique t)
        => JJKCheat.Infinite ? 0f : _readyAt.TryGetValue(t.Id.Replace("_max", ""), out var ready) ? Mathf.Max(0f, ready - Time.time) : 0f;

    /// <summary>Entry point for input. Validates ownership/cooldown/CE and executes a technique.
    /// Callers should only trust Ok; other results mean no CE was spent and no cooldown was started.</summary>
    public CastResult TryCast(Technique t)
    {
        // Fetched again in case the energy component was added after Awake.
        if (_ce == null)
            _ce = GetComponent<CursedEnergy.CursedEnergy>();
        // Only the owning instance may cast. A missing energy component is also reported as
        // NotOwner.
        if (_ce == null || !_ce.IsOwner)
            return CastResult.NotOwner;
        if (_character.IsDead())
            return CastResult.Dead;
        if (CooldownRemaining(t) > 0f)
            return CastResult.OnCooldown;
        if (!_ce.CanSpend(t.Cost))
            return CastResult.NotEnoughEnergy;
        // Checks run before Execute, and spending happens after it. Any early return leaves energy
        // and cooldown untouched.
        if (!t.Execute(_character))
            return CastResult.Failed;

        _ce.TrySpend(t.Cost);
        // Keyed with "_max" stripped, so a technique's max variant shares the base technique's cooldown.
        _readyAt[t.Id.Replace("_max", "")] = Time.time + t.Cooldown;
        // Combat music gate — local player only.
        if (_character == Player.m_localPlayer)
            Audio.CombatMusic.NotifyAttack();
        // Broadcast only after a successful cast.
        TechniqueNetwork.BroadcastCast(_character, t);
        Log.Info($"Cast {t.Id} by {(_character is Player p ? p.GetPlayerName() : _character.name)} (CE {_ce.Current:0}/{_ce.Max:0})");
        return CastResult.Ok;
    }
}
