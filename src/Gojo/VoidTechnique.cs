/*
 * Unlimited Void starts a VoidRunner one unit above the caster, unless a domain is already active
 * or a runner is already running, and broadcasts the domain effect for the same duration. While
 * the runner lives, it lifts nearby enemies, holds fighting bosses every 0.5 s and deals
 * undodgeable spirit damage every 1.2 s. It ends when the caster dies or time runs out.
 * InfinityPatch is a separate Harmony prefix on Character.ApplyDamage. For the local player
 * wearing the mantle, it gives a growing chance to cancel hits and, off cooldown, reduces a lethal
 * hit so the player is left with 1 health.
 */
using System.Collections.Generic;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.Techniques;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Gojo;

// 無量空処：領域内の敵へ定期的に回避不能の霊ダメージを与える。
public class VoidTechnique : Technique
{
    public override string Id => "unlimited_void";
    public override string DisplayName => L.T("領域展開「無量空処」");
    public override float Cost => Configuration.JJKConfig.DomainCost.Value;
    public override float Cooldown => Configuration.JJKConfig.DomainCooldown.Value;

    public static readonly VoidTechnique Instance = new VoidTechnique();
    /// <summary>
    /// When above zero, this replaces the configured duration for every later cast.
    /// </summary>
    public static float OverrideDuration;
    public static void Init() { }

    public override bool Execute(Character caster)
    {
        if (VFX.DomainRoot.Active || VoidRunner.Running) return false;
        var go = new GameObject("JJK_UnlimitedVoid");
        go.transform.position = caster.transform.position + Vector3.up;
        float dur = OverrideDuration > 0f ? OverrideDuration : Configuration.JJKConfig.DomainDuration.Value;
        go.AddComponent<VoidRunner>().Init(caster, dur);
        // The afterglow component is added only for the local player's own cast.
        if (caster is Player lp && lp == Player.m_localPlayer) go.AddComponent<Combat.DomainAfterglow>();
        TechniqueNetwork.BroadcastVfx(VfxKind.Domain, go.transform.position,
            Configuration.JJKConfig.DomainRadius.Value, dur, true, caster.GetZDOID());
        return true;
    }
}

public class VoidRunner : MonoBehaviour
{
    /// <summary>
    /// Stores each lifted enemy's height when it is first seen, so the lift is measured from its
    /// starting height.
    /// </summary>
    private readonly Dictionary<Character, float> _origin = new Dictionary<Character, float>();
    /// <summary>
    /// Set by Init and cleared in OnDestroy, so Execute refuses a new cast while a runner exists.
    /// </summary>
    public static bool Running;
    private Character _caster;
    private float _end;
    private float _next;
    private float _dur;
    private void OnDestroy() { Running = false; }

    public void Init(Character c, float dur)
    {
        Running = true;
        _caster = c;
        _dur = dur;
        _end = Time.time + dur;
    }

    private void Hover()
    {
        if (!Configuration.JJKConfig.DomainHover.Value) return;
        // 敵を少しずつ持ち上げる。YはRigidbodyで書き、座標だけの加減にしない。
        float lift = Mathf.Clamp01((Time.time - (_end - _dur)) / 1.5f) * 2.5f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c == _caster || c.IsDead() || c.IsPlayer() || c.IsFlying() || Core.Targeting.IsBoss(c)
                || !Core.Targeting.IsEnemy(_caster, c)) continue;
            if (Vector3.Distance(c.transform.position, transform.position) > Configuration.JJKConfig.DomainRadius.Value) continue;
            var view = c.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) continue;
            // Only the owner moves the body. A non-owner claims ownership this frame and is moved
            // on a later pass.
            if (!view.IsOwner()) { view.ClaimOwnership(); continue; }
            if (!_origin.ContainsKey(c)) _origin[c] = c.transform.position.y;
            var rb = c.GetComponent<Rigidbody>();
            if (rb)
            {
                var p = rb.position;
                // Max keeps an enemy that is already higher from being pulled down.
                p.y = Mathf.Max(p.y, _origin[c] + lift);
                rb.position = p; rb.linearVelocity = Vector3.zero;
            }
        }
    }

    // 領域内のボスを残り時間だけ止める。0.5秒ごとに更新する。
    private float _nextHold;
    private void HoldBoss()
    {
        // Boss casters skip this. The refresh runs at most every 0.5 s.
        if (Time.time < _nextHold || Core.Targeting.IsBoss(_caster)) return;
        _nextHold = Time.time + 0.5f;
        foreach (var c in Character.GetAllCharacters())
        {
            var boss = c ? c.GetComponent<Npc.GojoBoss>() : null;
            if (boss == null || !boss.Fighting) continue;
            if (Vector3.Distance(c.transform.position, transform.position) > Configuration.JJKConfig.DomainRadius.Value) continue;
            // The hold lasts the remaining time, floored at 0.3, plus 0.2, so each hold outlasts
            // the 0.5 s refresh.
            boss.Hold(Mathf.Max(0.3f, _end - Time.time) + 0.2f);
        }
    }
    private void Release() => _origin.Clear();

    private void Update()
    {
        if (!_caster || _caster.IsDead() || Time.time >= _end)
        {
            Release();
            Destroy(gameObject);
            return;
        }
        Hover();
        HoldBoss();
        // Damage ticks every 1.2 s. Because _next starts at 0, the first tick comes on the first
        // Update.
        if (Time.time < _next) return;
        _next = Time.time + 1.2f;
        int hit = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (hit >= Configuration.JJKConfig.MaxTargets.Value) break;
            if (!c || c == _caster || c.IsDead() || !Core.Targeting.IsEnemy(_caster, c)) continue;
            if (Vector3.Distance(c.transform.position, transform.position) >
                Configuration.JJKConfig.DomainRadius.Value) continue;
            var hd = new HitData();
            // Boss casters deal 4 spirit damage with no stagger. Other casters deal 8 with stagger
            // 100.
            hd.m_damage.m_spirit = Core.Targeting.IsBoss(_caster) ? 4f : 8f;
            hd.m_point = c.GetCenterPoint();
            hd.m_dir = Vector3.up;
            if (Core.Targeting.IsBoss(_caster) && c is Player bp) Npc.BossKeepDurability.Mark(bp);
            hd.m_staggerMultiplier = Core.Targeting.IsBoss(_caster) ? 0f : 100f;
            hd.m_dodgeable = false;
            hd.m_blockable = false;
            hd.SetAttacker(_caster);
            c.Damage(hd);
            hit++;
        }
    }
}

// 無下限（パッシブ）。装備中に攻撃を受けた時に起動。
[HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class InfinityPatch
{
    private const string Key = "jjk_death_cd_until";
    private static float _chance;
    private static float _lastHit;

    /// <summary>
    /// Returning false skips the original ApplyDamage. Returning true lets it run with any changes
    /// made to hit.
    /// </summary>
    private static bool Prefix(Character __instance, HitData hit)
    {
        var p = __instance as Player;
        if (p == null || p != Player.m_localPlayer || !Items.JJKItems.HasEquipped(p, "JJK_InfinityMantle")) return true;
        // After 8 s without being hit, the avoid chance decays by 0.05 per second beyond that, but
        // not below the base value; the decay counted is marked so no later call counts it again.
        if (Time.time - _lastHit > 8f) { _chance = Mathf.Max(Configuration.JJKConfig.AvoidBase.Value,
            _chance - (Time.time - _lastHit - 8f) * 0.05f); _lastHit = Time.time - 8f; }
        float dmg = hit.GetTotalDamage();
        if (dmg <= 0.1f) return true;
        // AvoidBase is the floor of the chance.
        if (Random.value < Mathf.Max(_chance, Configuration.JJKConfig.AvoidBase.Value))
        {
            UI.JJKHud.Toast(Core.L.T("無下限：攻擊停在眼前"), UI.ToastKind.Good);
            TechniqueNetwork.BroadcastVfx(VfxKind.Fusion, p.GetCenterPoint(), 1.5f, 0.5f, false);
            // A successful avoid halves the stored chance and zeroes the damage.
            _chance *= 0.5f;
            hit.m_damage = default;
            return false;
        }
        // The chance grows by damage as a fraction of max health, times AvoidGain, capped at
        // AvoidMax. For example, 20 damage on 100 max health with gain 0.5 adds 0.1.
        _chance = Mathf.Min(Configuration.JJKConfig.AvoidMax.Value,
            _chance + (dmg / Mathf.Max(1f, p.GetMaxHealth())) * Configuration.JJKConfig.AvoidGain.Value);
        _lastHit = Time.time;
        // A lethal hit off cooldown is scaled so 1 health remains. At 30 health, 50 damage scales
        // by 29/50 = 0.58.
        if (p.GetHealth() - dmg <= 0f && Ready(p))
        {
            SetCooldown(p);
            float scale = Mathf.Max(0f, (p.GetHealth() - 1f) / dmg);
            hit.ApplyModifier(scale);
            UI.JJKHud.Toast(Core.L.T("無下限：擋下致命傷"), UI.ToastKind.Good);
        }
        return true;
    }

    private static bool Ready(Player p)
    {
        // The cooldown end is stored in custom data as Unix seconds. A missing or unparsable value
        // counts as ready.
        if (p.m_customData.TryGetValue(Key, out var v) && long.TryParse(v, out var exp))
            return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= exp;
        return true;
    }

    private static void SetCooldown(Player p)
    {
        p.m_customData[Key] = (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Configuration.JJKConfig.DeathCooldown.Value).ToString();
    }
}
