/*
 * Makes an NPC wander around a fixed home point while nothing else occupies it. Only the owner of
 * the ZNetView runs it, and home is stored in the ZDO so a new owner reuses it. In each cycle the
 * NPC rests, picks a random point 1.5–7 m from home and steers straight at it with SetMoveDir.
 * Walking stops on arrival within 0.8 m, after 9 s, or when stuck, and Stop then sets a 4–10 s
 * rest. Any busy condition halts the walk and pushes the rest out by at least 1.5 s.
 */
using System;
using JujutsuValheim.Configuration;
using JujutsuValheim.Fingers;
using JujutsuValheim.Gojo;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    /// <summary>
    /// NPC idle wandering. Owner-authoritative, does NOT use Humanoid.MoveTo.
    /// Walks in a straight line toward a point within 7 m of home via SetMoveDir,
    /// with obstacle-stuck recovery.
    /// Skips combat / assist / dialog / dead / unsettled NPCs and NPCs next to the local player.
    /// </summary>
    public class NpcLoiter : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the persisted home position.
        /// </summary>
        static readonly int KLoiterHome = "jjk_loiter_home".GetStableHashCode();
        const float Radius = 7f;
        ZNetView _nv;
        Humanoid _hum;
        Vector3 _home, _goal;
        bool _walking;
        float _restUntil, _giveUp, _stuckT;
        Vector3 _stuckPos;

        void Awake()
        {
            _nv = GetComponent<ZNetView>(); _hum = GetComponent<Humanoid>();
            // A random 2–6 s first rest keeps NPCs that spawn together from all starting at once.
            _restUntil = Time.time + UnityEngine.Random.Range(2f, 6f);
        }

        /// <summary>
        /// Returns false for a Gojo boss that is not in Idle state or is assisting, while either
        /// dialog is open, when dead, when a loaded Sukuna model has not settled, or when the local
        /// player is within 3.2 m.
        /// </summary>
        bool Idle()
        {
            var boss = GetComponent<GojoBoss>();
            if (boss) { if (boss.State != BossState.Idle || boss.IsAssist) return false; }
            if (GojoDialog.IsOpen || JujutsuValheim.Fingers.ItadoriDialog.IsOpen) return false;
            if (_hum.IsDead()) return false;
            var model = GetComponent<JujutsuValheim.Sukuna.BossModel>();
            if (model && model.Ok && !model.Settled) return false;
            var p = Player.m_localPlayer;
            if (p && Vector3.Distance(p.transform.position, transform.position) < 3.2f) return false;
            return true;
        }

        void Update()
        {
            if (!_nv || !_nv.IsValid() || !_hum || !_nv.IsOwner()) return;
            var z = _nv.GetZDO(); if (z == null) return;
            // Vector3.zero means home is not set. The first owner records its current position,
            // and later owners read it back.
            if (_home == Vector3.zero)
            {
                _home = z.GetVec3(KLoiterHome, Vector3.zero);
                if (_home == Vector3.zero) { _home = transform.position; z.Set(KLoiterHome, _home); }
            }
            // activity guard
            if (!Idle())
            {
                if (_walking) { _walking = false; _hum.SetMoveDir(Vector3.zero); }
                // Max keeps a longer rest that is already scheduled instead of shortening it.
                _restUntil = Mathf.Max(_restUntil, Time.time + 1.5f);
                return;
            }
            if (!_walking)
            {
                if (Time.time < _restUntil) return;
                float ang = UnityEngine.Random.value * Mathf.PI * 2f, d = UnityEngine.Random.Range(1.5f, Radius);
                // Example: ang = π/2 and d = 4 give a goal 4 m along +z from home.
                _goal = _home + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * d;
                _walking = true; _giveUp = Time.time + 9f; _stuckT = Time.time + 1.5f; _stuckPos = transform.position;
            }
            // Height is dropped, so slopes affect neither the arrival distance nor the move
            // direction.
            var to = _goal - transform.position; to.y = 0f;
            if (to.magnitude < 0.8f || Time.time > _giveUp) { Stop(); return; }
            // Every 1.5 s, progress is compared with the position saved at the last check.
            if (Time.time > _stuckT)
            {
                // Moving less than 0.4 m in one window counts as stuck, and the walk ends with a
                // normal rest.
                if ((transform.position - _stuckPos).magnitude < 0.4f) { Stop(); return; }
                _stuckT = Time.time + 1.5f; _stuckPos = transform.position;
            }
            _hum.SetMoveDir(to.normalized);
            _hum.SetRun(false);
            _hum.SetLookDir(to.normalized, 0f);
        }

        void Stop()
        {
            _walking = false;
            _hum.SetMoveDir(Vector3.zero);
            _restUntil = Time.time + UnityEngine.Random.Range(4f, 10f);
        }
    }
}
