/*
 * Moves an orb from the caster's hand toward a target point each frame at the configured orb
 * speed, then spawns a BlueField where it stops. It stops when the next step would reach the
 * target, after four seconds, when the caster is gone, or when a sphere cast hits something other
 * than the caster. If the caster is gone, no field spawns.
 */
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Gojo
{
    /// <summary>蒼: the aimed well is launched from the caster's hand as a
    /// slow-travelling orb and detonates into a <see cref="BlueField"/> on arrival.</summary>
    public class BlueProjectile : MonoBehaviour
    {
        Character _caster;
        Vector3 _target;
        bool _max;
        float _mult;
        float _dieAt;

        public static void Launch(Character caster, Vector3 from, Vector3 to, bool max, float mult)
        {
            GameObject go = new GameObject("JJK_BlueProjectile");
            go.transform.position = from;
            BlueProjectile p = go.AddComponent<BlueProjectile>();
            p._caster = caster;
            p._target = to;
            p._max = max;
            p._mult = mult;
            p._dieAt = Time.time + 4f;
            float speed = JJKConfig.BlueOrbSpeed.Value;
            float travel = Vector3.Distance(from, to) / speed;
            // The VFX gets the square root of the charge multiplier and the travel time, so the
            // client orb arrives with this one. For example, 20 m at speed 10 gives 2 s.
            TechniqueNetwork.BroadcastVfx(VfxKind.BlueOrb, from,
                Mathf.Sqrt(mult), travel, max, ZDOID.None, to);
        }

        void Update()
        {
            float speed = JJKConfig.BlueOrbSpeed.Value;
            float step = speed * Time.deltaTime;
            Vector3 pos = transform.position;
            Vector3 toTarget = _target - pos;
            float dist = toTarget.magnitude;

            // Arrival is checked first, so the divisions by dist below only run when dist is
            // larger than one step.
            bool arrive = dist <= step || Time.time > _dieAt || !_caster;
            if (!arrive)
            {
                // Detonate early on a surface so the well can't spawn inside a wall.
                int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net");
                // Sweeps a 0.3 m sphere only as far as this frame's step. A hit on the caster's
                // own colliders is ignored.
                if (Physics.SphereCast(pos, 0.3f, toTarget / dist, out RaycastHit hit, step, mask))
                    if (!hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<Character>() != _caster)
                    {
                        // Backs the spawn point 0.5 m off the surface along the flight path.
                        _target = hit.point - (toTarget / dist) * 0.5f;
                        arrive = true;
                    }
            }
            if (arrive)
            {
                if (_caster) BlueField.Spawn(_caster, _target, _max, _mult);
                Destroy(gameObject);
                return;
            }
            transform.position = pos + (toTarget / dist) * step;
        }
    }
}
