/*
 * Flies red and purple orbs as invisible logic objects, damages the area they hit and broadcasts
 * matching effects. Spawn sets the target and a lifetime derived from speed; purple also waits one
 * second before moving. Update then moves the orb each frame. A red orb detonates on the first
 * collider it meets, or fuses into a purple orb when it passes near one of the caster's own
 * BlueFields. A purple orb damages everything along its path until it reaches terrain or the
 * target. Every impact goes through CombatArea.Hit, and a purple blast may start a TerrainBlast
 * that digs a bowl over many frames.
 */
using System.Collections.Generic;
using JujutsuValheim.Combat;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Gojo;

// 赤/紫の弾。物体に触れるか目標に達したら起爆。
public class TechniqueProjectile : MonoBehaviour
{
    /// <summary>
    /// Holds the characters and scenery this orb has already damaged. Passing them to
    /// CombatArea.Hit makes the purple orb's per-frame path hits land once per target.
    /// </summary>
    private readonly HashSet<Character> _hit = new HashSet<Character>();
    private readonly HashSet<IDestructible> _scenery = new HashSet<IDestructible>();
    private bool _aimed;
    private float _holdUntil; public const float PurpleHold = 1f;
    private Character _caster;
    private Vector3 _target;
    private Vector3 _direction;
    private float _mult;
    private float _end;
    private bool _purple;
    private bool _max;

    /// <summary>
    /// Flight time is distance divided by speed, with speed floored at 1, so 30 units at speed 15
    /// takes 2 s. _end adds the hold and 0.1 s, so the timeout in Update falls just after the
    /// expected arrival.
    /// </summary>
    public static void Spawn(Character caster, Vector3 from, Vector3 to, float mult, bool purple, bool max)
    {
        var go = new GameObject(purple ? "JJK_PurpleLogic" : "JJK_RedLogic");
        go.transform.position = from;
        var p = go.AddComponent<TechniqueProjectile>();
        p._caster = caster;
        p._target = to;
        p._direction = (to - from).normalized;
        p._mult = mult;
        p._purple = purple;
        p._max = max;
        float speed = purple ? JJKConfig.PurpleSpeed.Value : JJKConfig.RedOrbSpeed.Value;
        float dist = Vector3.Distance(from, to);
        float flight = dist / Mathf.Max(1f, speed);
        float hold = purple ? PurpleHold : 0f;
        p._holdUntil = Time.time + hold;
        p._end = Time.time + hold + flight + 0.1f;
        // 演出も判定の遅れに合わせる。発射側の寿命だけ短いと着弾前に消えて見える。
        TechniqueNetwork.BroadcastVfx(purple ? VfxKind.PurpleOrb : VfxKind.RedOrb, from,
            purple ? JJKConfig.PurpleRadius.Value : Mathf.Sqrt(mult),
            flight + hold, max, caster.GetZDOID(), to);
    }

    private void Update()
    {
        if (!_caster)
        {
            Destroy(gameObject);
            return;
        }
        // During the hold the purple orb stays at its spawn point.
        if (_purple && Time.time < _holdUntil)
            return;
        // Aim assist runs once, on the first frame after the hold, so it aims at where a boss is
        // at that moment.
        if (_purple && !_aimed)
        {
            _aimed = true;
            AimAssist();
        }
        Vector3 origin = transform.position;
        float step = (_purple ? JJKConfig.PurpleSpeed.Value : JJKConfig.RedOrbSpeed.Value) * Time.deltaTime;
        Vector3 next = Vector3.MoveTowards(origin, _target, step);
        // A red orb first tries to fuse within 4.5 units of this frame's segment. On success the
        // orb is already destroyed.
        if (!_purple && TryFuse(origin, next, 4.5f)) return;
        // 紫は経路上も当てる。経路中の自傷は既存の攻撃者判定で避ける。
        if (_purple)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The hit sphere is centred halfway along this frame's step and widened by half the
            // step, so a fast orb covers the whole segment. For example, radius 3 with a 2-unit
            // step gives radius 4.
            CombatArea.Hit(_caster, (origin + next) * 0.5f,
                JJKConfig.PurpleRadius.Value + Vector3.Distance(origin, next) * 0.5f,
                JJKConfig.PurpleDamage.Value * _mult, 80f, _hit, _scenery);
            if (watch.ElapsedMilliseconds >= 8)
                Core.Log.Info($"PurpleFlight Hit slow: {watch.ElapsedMilliseconds}ms");
            // 紫は地形に当たるまで進む。
            int mask = LayerMask.GetMask("static_solid", "terrain");
            Vector3 flight = next - origin;
            // The cast is skipped when the orb barely moved, which also avoids normalizing a zero
            // vector.
            if (flight.sqrMagnitude > 0.0001f && Physics.SphereCast(origin, 0.5f, flight.normalized, out var hitInfo,
                    flight.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                PurpleBlast(hitInfo.point);
                return;
            }
        }
        // 赤は走行中に当たった物で起爆する。
        else
        {
            int physical = LayerMask.GetMask("Default", "static_solid", "terrain",
                "piece", "character", "character_net");
            Vector3 flight = next - origin;
            // The sweep follows the launch direction, not _target. SphereCastAll results are
            // unordered, so the loop keeps the nearest hit that is not the caster.
            var hits = Physics.SphereCastAll(origin, 0.3f, _direction, flight.magnitude,
                physical, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; Vector3 bestPos = next;
            foreach (var hit in hits)
            {
                if (hit.collider.GetComponentInParent<Character>() == _caster) continue;
                // A collider already overlapping at the start reports distance 0 and no point, so
                // the orb's own position is used.
                if (hit.distance < best) { best = hit.distance; bestPos = hit.distance > 0f ? hit.point : origin; }
            }
            if (best < float.MaxValue)
            {
                // A hit within 6 units of a fusable BlueField fuses instead of exploding.
                if (TryFuse(bestPos, bestPos, 6f)) return;
                Explode(bestPos);
                return;
            }
        }
        transform.position = next;
        // Ending within 0.1 units of the target (0.01 squared) or passing _end finishes the flight
        // as a collision would.
        if ((next - _target).sqrMagnitude < 0.01f || Time.time > _end)
        {
            if (!_purple)
            {
                if (TryFuse(next, next, 6f)) return;
                Explode(next);
            }
            else
                PurpleBlast(next);
        }
    }

    /// <summary>
    /// Assists only non-boss casters. It picks the nearest fighting GojoBoss within 70 units and 50
    /// degrees of the flight direction, then re-aims at it and pushes the target out to the full
    /// PurpleRange.
    /// </summary>
    private void AimAssist()
    {
        if (!_caster || Core.Targeting.IsBoss(_caster)) return;
        Npc.GojoBoss best = null;
        float bestDist = 70f;
        foreach (var c in Character.GetAllCharacters())
        {
            var boss = c ? c.GetComponent<Npc.GojoBoss>() : null;
            if (boss == null || !boss.Fighting) continue;
            var d = c.GetCenterPoint() - transform.position;
            float dist = d.magnitude;
            if (dist > bestDist || Vector3.Angle(_direction, d) > 50f) continue;
            bestDist = dist;
            best = boss;
        }
        if (best == null) return;
        var target = best.GetComponent<Character>().GetCenterPoint();
        _direction = (target - transform.position).normalized;
        _target = transform.position + _direction * JJKConfig.PurpleRange.Value;
    }

    /// <summary>
    /// Projects each BlueField onto segment a–b (t is clamped, or 0 for a zero-length segment) to
    /// find the closest distance. A match consumes the field, spawns a max purple orb at it with
    /// the average multiplier (2 and 1 give 1.5) and destroys this orb.
    /// </summary>
    private bool TryFuse(Vector3 a, Vector3 b, float radius)
    {
        foreach (var p in Live<BlueField>.Snapshot())
        {
            if (!p.CanFuse || p.Caster != _caster) continue;
            Vector3 ab = b - a; float len2 = ab.sqrMagnitude;
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(p.transform.position - a, ab) / len2) : 0f;
            if (Vector3.Distance(a + ab * t, p.transform.position) > radius) continue;
            float m = (_mult + p.Multiplier) * 0.5f;
            Vector3 pos = p.transform.position;
            p.ConsumeForFusion();
            Vector3 dir = _direction.sqrMagnitude > 0.01f ? _direction : (b - a).normalized;
            TechniqueNetwork.BroadcastVfx(VfxKind.Fusion, pos, 4f, 1f, true);
            Spawn(_caster, pos, pos + dir * JJKConfig.PurpleRange.Value, m, true, true);
            Destroy(gameObject); return true;
        }
        return false;
    }

    /// <summary>
    /// True while any GojoBoss is in a state other than Idle. PurpleBlast uses it to suppress
    /// digging.
    /// </summary>
    private static bool BossFightActive()
    {
        foreach (var ch in Character.GetAllCharacters())
        {
            var boss = ch ? ch.GetComponent<Npc.GojoBoss>() : null;
            if (boss != null && boss.State != Npc.BossState.Idle) return true;
        }
        return false;
    }
    /// <summary>
    /// A boss caster uses a fixed radius of 12. New empty hit sets let the blast strike targets the
    /// path already hit, and scenery is capped at 150.
    /// </summary>
    private void PurpleBlast(Vector3 pos)
    {
        bool bossStrike = Core.Targeting.IsBoss(_caster);
        float radius = bossStrike ? 12f : JJKConfig.PurpleBlastRadius.Value;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        CombatArea.Hit(_caster, pos, radius,
            JJKConfig.PurpleBlastDamage.Value * _mult, 260f, new HashSet<Character>(), new HashSet<IDestructible>(), 150);
        long hitMs = watch.ElapsedMilliseconds;
        // VFXへ同期待ちしない。ダメージは演出より先に完了している。
        TechniqueNetwork.BroadcastVfx(VfxKind.PurpleBlast, pos, radius, 3.2f, true);
        Core.Log.Info($"PurpleBlast hit={hitMs}ms vfx={watch.ElapsedMilliseconds - hitMs}ms");
        // 地形掘削は設定で有効な時だけ。ボスの攻撃やボス戦中は掘らない。
        if (JJKConfig.PurpleTerrain.Value && !bossStrike && !BossFightActive())
            TerrainBlast.Start(pos, Mathf.Min(radius * 0.6f, 13f), 6f + 2f * Mathf.Clamp01((_mult - 1f) / 2f));
        Destroy(gameObject);
    }

    /// <summary>
    /// Radius grows with the square root of the multiplier, while damage and push grow linearly.
    /// Multiplier 4 therefore doubles the radius and quadruples the damage.
    /// </summary>
    private void Explode(Vector3 pos)
    {
        float radius = JJKConfig.RedRadius.Value * Mathf.Sqrt(_mult);
        CombatArea.Hit(_caster, pos, radius,
            JJKConfig.RedDamage.Value * _mult, JJKConfig.RedPush.Value * _mult, _hit, _scenery);
        TechniqueNetwork.BroadcastVfx(VfxKind.RedBurst, pos, radius, 1.8f, _max);
        Destroy(gameObject);
    }
}

/// <summary>
/// First damages enemy characters whose centre is within radius. Then, if scenery destruction is on
/// and the caster is not a boss, it damages destructibles found by an overlap sphere. The sets
/// passed in skip anything already hit and record each new hit.
/// </summary>
public static class CombatArea
{
    public static void Hit(Character caster, Vector3 pos, float radius, float damage, float push,
        HashSet<Character> hit, HashSet<IDestructible> scenery, int sceneryCap = -1)
    {
        int count = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            // When a scenery cap is given, characters are capped at 80; otherwise the cap is
            // MaxTargets.
            if (count >= (sceneryCap > 0 ? 80 : JJKConfig.MaxTargets.Value)) break;
            if (!c || c == caster || c.IsDead() || hit.Contains(c) || !Core.Targeting.IsEnemy(caster, c)) continue;
            if (Vector3.Distance(pos, c.GetCenterPoint()) > radius) continue;
            hit.Add(c); count++;
            var hd = new HitData();
            hd.m_damage.m_blunt = damage;
            hd.m_point = c.GetCenterPoint();
            Core.Targeting.Adapt(c, hd);
            hd.m_dir = (c.transform.position - pos).normalized;
            hd.m_pushForce = push;
            // Boss hits on players get a stagger multiplier of 100 and are marked through
            // BossKeepDurability.
            if (Core.Targeting.IsBoss(caster) && c is Player bp) { hd.m_staggerMultiplier = 100f; Npc.BossKeepDurability.Mark(bp); }
            hd.SetAttacker(caster);
            c.Damage(hd);
        }
        if (!JJKConfig.DestroyScenery.Value || Core.Targeting.IsBoss(caster)) return;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int cut = 0;
        foreach (var col in Physics.OverlapSphere(pos, radius, mask, QueryTriggerInteraction.Ignore))
        {
            // The cap is the given scenery cap, or three times SceneryMaxPerTick when none is
            // given.
            if (cut >= (sceneryCap > 0 ? sceneryCap : JJKConfig.SceneryMaxPerTick.Value * 3)) break;
            // Colliders that belong to characters were handled in the first loop and are skipped
            // here.
            if (!col || col.GetComponentInParent<Character>()) continue;
            var d = col.GetComponentInParent<IDestructible>();
            if (d == null || scenery.Contains(d)) continue;
            var piece = col.GetComponentInParent<Piece>();
            if (piece && piece.IsPlacedByPlayer() && !JJKConfig.DestroyPlayerBuildings.Value) continue;
            scenery.Add(d); cut++;
            var hd = new HitData();
            // Chop, pickaxe and blunt each carry the full damage, with tool tier 100.
            hd.m_damage.m_chop = damage; hd.m_damage.m_pickaxe = damage; hd.m_damage.m_blunt = damage;
            hd.m_toolTier = 100; hd.m_point = col.bounds.center;
            hd.m_dir = (col.bounds.center - pos).normalized;
            hd.SetAttacker(caster);
            d.Damage(hd);
        }
    }
}

// 紫の爆心に穴を作る。ゲームの掘削プレハブを使う。
public class TerrainBlast : MonoBehaviour
{
    /// <summary>
    /// Holds the dig positions still to place. Update takes them from the end.
    /// </summary>
    private readonly List<Vector3> _pts = new List<Vector3>();
    private GameObject _prefab;

    public static void Start(Vector3 center, float radius, float depth)
    {
        // 街区の中では掘らない。
        if (Sukuna.CityArena.Contains(center)) return;
        // digg_v2 is preferred, and digg is the fallback.
        var prefab = ZNetScene.instance ? (ZNetScene.instance.GetPrefab("digg_v2") ?? ZNetScene.instance.GetPrefab("digg")) : null;
        if (prefab == null)
        {
            Core.Log.Warn("TerrainBlast: digg prefab not found");
            return;
        }
        var go = new GameObject("JJK_TerrainBlast");
        var tb = go.AddComponent<TerrainBlast>();
        tb._prefab = prefab;
        // 爆心を中心に3m間隔で、中央ほど深い椀状に掘る点を並べる。
        for (float dx = -radius; dx <= radius; dx += 3f)
            for (float dz = -radius; dz <= radius; dz += 3f)
            {
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > radius) continue;
                var g = center + new Vector3(dx, 0f, dz);
                float h = Core.GroundUtil.Height(g);
                // Depth falls with the square of distance over radius: full depth at the centre,
                // zero at the rim. With depth 6, a point at half the radius sits 4.5 below ground.
                tb._pts.Add(new Vector3(g.x, h - depth * (1f - Mathf.Pow(d / radius, 2f)), g.z));
            }
        Core.Log.Info($"TerrainBlast ops={tb._pts.Count}");
    }

    private void Update()
    {
        // 一度に掘らず、1フレーム2点ずつ穴を継ぎ足す。
        for (int n = 0; n < 2 && _pts.Count > 0; n++)
        {
            // Taking from the end keeps each removal cheap.
            Instantiate(_prefab, _pts[_pts.Count - 1], Quaternion.identity);
            _pts.RemoveAt(_pts.Count - 1);
        }
        // The object destroys itself once every point is placed. If the list is empty, that
        // happens on the first Update.
        if (_pts.Count == 0) Destroy(gameObject);
    }
}
