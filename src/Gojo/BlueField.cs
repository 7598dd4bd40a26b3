using System.Collections.Generic;
using JujutsuValheim.Combat;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Npc;
using JujutsuValheim.Networking;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Gojo
{
    /// <summary>術式順轉「蒼」: a well that drags enemies in over time and
    /// bursts when it fades.</summary>
    public class BlueField : MonoBehaviour
    {
        /// <summary>
        /// These buffers are static and shared by every well. Targets() returns _buf itself, so the
        /// list is only valid until the next call.
        /// </summary>
        static readonly List<Character> _buf = new List<Character>();
        static readonly Collider[] _col = new Collider[128];
        static readonly HashSet<IDestructible> _seen = new HashSet<IDestructible>();
        static int _sceneMask = -1;

        Character _caster;
        bool _max;
        float _end, _nextTick, _fadeEnd, _fadeLen;
        bool _burst;
        float _radius, _pull, _tickDmg, _burstDmg;
        float _sceneTick, _sceneBurst;
        void OnEnable() => Live<BlueField>.Add(this);
        void OnDisable() => Live<BlueField>.Remove(this);

        // Exposed for fusing the well into another technique.
        public Character Caster => _caster;
        public float Multiplier { get; private set; }
        /// <summary>A live, un-fused blue well the caster can hurl.</summary>
        public bool CanFuse => !_burst && _caster && Time.time < _end;
        /// <summary>Removes the well without its outward burst (it is feeding the hurl).</summary>
        public void ConsumeForFusion()
        {
            _burst = true;
            Destroy(gameObject);
        }

        public static void Spawn(Character caster, Vector3 center, bool max, float mult = 1f)
        {
            GameObject go = new GameObject("JJK_BlueField");
            go.transform.position = center;
            BlueField f = go.AddComponent<BlueField>();
            f._caster = caster; f._max = max; f.Multiplier = mult;
            float dur = max ? JJKConfig.BlueMaxDuration.Value : JJKConfig.BlueDuration.Value;
            f._end = Time.time + dur;
            f._radius = max ? JJKConfig.BlueMaxRadius.Value : JJKConfig.BlueRadius.Value;
            f._pull = max ? JJKConfig.BlueMaxPull.Value : JJKConfig.BluePull.Value;
            f._tickDmg = max ? JJKConfig.BlueMaxTickDamage.Value : JJKConfig.BlueTickDamage.Value;
            f._burstDmg = max ? JJKConfig.BlueMaxBurstDamage.Value : JJKConfig.BlueBurstDamage.Value;

            // A charged cast scales the whole well: it pulls from wider away,
            // hits harder, and lasts a little longer.
            float magnitude = Mathf.Sqrt(mult);
            // Floored so a max multiplier of 1 or less cannot divide by zero.
            float span = Mathf.Max(0.01f, JJKConfig.BlueChargeMaxMultiplier.Value - 1f);
            float chargeT = Mathf.Clamp01((mult - 1f) / span);
            // The radius grows by √mult, so pull is first divided by √mult and then multiplied
            // back below. The net pull is the base × (1 + bonus × chargeT). With mult 4 the
            // radius doubles.
            f._pull *= (1f + JJKConfig.BluePullChargeBonus.Value * chargeT) / magnitude;
            f._tickDmg *= mult;
            f._burstDmg *= mult;
            // Scenery damage scales with the full multiplier, doubled for the maximum well.
            f._sceneTick = JJKConfig.SceneryTickDamage.Value * mult * (max ? 2f : 1f);
            f._sceneBurst = JJKConfig.SceneryBurstDamage.Value * mult * (max ? 2f : 1f);
            f._radius *= magnitude;
            f._pull *= magnitude;
            // A full charge lasts up to 40% longer. _end is set again here to cover that.
            dur *= Mathf.Lerp(1f, 1.4f, chargeT);
            f._end = Time.time + dur;

            // Boss wells are capped at 3.5 m whatever the charge.
            if (Targeting.IsBoss(caster)) f._radius = Mathf.Min(f._radius, 3.5f);

            f._fadeLen = JJKConfig.BlueFadeSeconds.Value;
            f._fadeEnd = f._end + f._fadeLen;
            // The broadcast duration excludes the fade.
            TechniqueNetwork.BroadcastVfx(VfxKind.Blue, center, f._radius, dur, max, default(ZDOID), Vector3.zero);
        }

        void Update()
        {
            if (!_caster) { Destroy(gameObject); return; }
            bool fading = Time.time >= _end;
            // The burst happens exactly once, on the first frame of the fade. ConsumeForFusion
            // sets _burst in advance to skip it.
            if (fading && !_burst) { _burst = true; Burst(); }
            // This destroy comes before the tick gate, so the well never outlives the fade
            // regardless of tick interval.
            if (Time.time >= _fadeEnd) { Destroy(gameObject); return; }
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + JJKConfig.BlueTickInterval.Value;

            // Residual pull while fading – weaker, decaying.
            if (fading)
            {
                // Goes from 1 at _end down to 0 at _fadeEnd.
                float fade = 1f - (Time.time - _end) / _fadeLen;
                foreach (Character c in Targets())
                {
                    Vector3 to = transform.position - c.transform.position;
                    float d = to.magnitude;
                    // No pull inside ~1.2 m of the centre, so enemies settle
                    // there instead of being shoved back and forth.
                    float push = d < 1.2f ? 0f : _pull * 0.6f * fade * Mathf.Clamp01(d / _radius + 0.3f);
                    // The fading pull only moves targets and deals no damage.
                    c.Damage(MakeHit(c, push, 0f, to.normalized));
                }
                return;
            }

            foreach (Character c in Targets())
            {
                Vector3 to = transform.position - c.transform.position;
                float d = to.magnitude;
                float push = d < 1.2f ? 0f : _pull * Mathf.Clamp01(d / _radius + 0.3f);
                c.Damage(MakeHit(c, push, _tickDmg, to.normalized));
            }
            HitScenery(_sceneTick, false);
        }

        void Burst()
        {
            // A missing caster skips the burst entirely.
            if (!_caster) return;
            int n = 0;
            foreach (Character c in Targets())
            {
                // Points outward, the reverse of the pull direction.
                Vector3 dir = (c.transform.position - transform.position).normalized;
                HitData h = MakeHit(c, _pull * 0.5f, _burstDmg, dir);
                c.Damage(h);
                n++;
            }
            HitScenery(_sceneBurst, true);
            Log.Debug($"Blue burst hit {n} targets");
        }

        /// <summary>
        /// The well also strikes the scenery inside it: placed walls, beds, ore.
        /// Wells cast by bosses leave the scenery alone.
        /// </summary>
        void HitScenery(float dmg, bool burst)
        {
            if (!JJKConfig.DestroyScenery.Value || dmg <= 0f) return;
            if (Targeting.IsBoss(_caster)) return;
            // The mask is looked up lazily, once per session.
            if (_sceneMask == -1)
                _sceneMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            int n = Physics.OverlapSphereNonAlloc(
                transform.position, _radius, _col,
                _sceneMask, QueryTriggerInteraction.Ignore);
            _seen.Clear();
            // Caps scenery hits per tick and triples the cap for the burst, limiting work and
            // network damage per frame.
            int budget = JJKConfig.SceneryMaxPerTick.Value * (burst ? 3 : 1);
            int done = 0;
            for (int i = 0; i < n && done < budget; i++)
            {
                Collider col = _col[i];
                if (!col) continue;
                // Characters are handled by Targets(), so their colliders are skipped here to
                // avoid double hits.
                if (col.GetComponentInParent<Character>()) continue;
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null || !_seen.Add(d)) continue;  // one hit per object
                Piece piece = col.GetComponentInParent<Piece>();
                if (piece && piece.IsPlacedByPlayer()
                    && !JJKConfig.DestroyPlayerBuildings.Value) continue;

                Vector3 point = col.bounds.center;
                Vector3 dir = (point - transform.position).normalized;
                // Tick hits push scenery toward the centre, and the burst pushes it outward.
                if (!burst) dir = -dir;
                HitData h = new HitData();
                h.m_damage.m_chop = dmg;
                h.m_damage.m_pickaxe = dmg;
                h.m_damage.m_blunt = dmg;
                // A tier of 100 lets the hit damage objects that require any tool tier.
                h.m_toolTier = 100;
                h.m_point = point;
                h.m_dir = dir;
                h.SetAttacker(_caster);
                d.Damage(h);
                done++;
            }
        }

        List<Character> Targets()
        {
            _buf.Clear();
            int max = JJKConfig.MaxTargets.Value;
            float r2 = _radius * _radius;
            foreach (Character c in Character.GetAllCharacters())
            {
                // The cap counts only targets kept. The iteration order decides who is left out.
                if (_buf.Count >= max) break;
                if (!c || c == _caster || c.IsDead()) continue;
                if ((c.transform.position - transform.position).sqrMagnitude > r2) continue;
                if (!Targeting.IsEnemy(_caster, c)) continue;
                _buf.Add(c);
            }
            return _buf;
        }

        HitData MakeHit(Character target, float push, float dmg, Vector3 dir)
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = dmg;
            // This runs before the point, direction and push are set, so it cannot override them.
            Targeting.Adapt(target, h);
            // Hit the target's actual centre (capsule bounds), not the transform
            // origin which is at their feet.
            h.m_point = target.GetCenterPoint();
            h.m_dir = dir;
            h.m_pushForce = push;
            if (Targeting.IsBoss(_caster) && target is Player) BossKeepDurability.Mark((Player)target);
            // A boss's well staggers players outright.
            h.m_staggerMultiplier = Targeting.IsBoss(_caster) && target is Player
                ? 100f : (_max ? 1.5f : 1f);
            h.SetAttacker(_caster);
            return h;
        }
    }
}
