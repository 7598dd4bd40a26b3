/*
 * Moves a launched object along a ballistic arc each physics step, writing its position directly
 * and zeroing the Rigidbody's velocity. The flight stops when it lands, hits a wall or times out.
 */
using UnityEngine;
using JujutsuValheim.Core;

namespace JujutsuValheim.Sukuna
{
    public class KnockFly : MonoBehaviour
    {
        private Vector3 _v;
        private float _t;
        private Rigidbody _rb;

        public static void Launch(GameObject go, Vector3 velocity)
        {
            // Reuses an existing component, so a second launch restarts the flight with a fresh
            // velocity and timer.
            KnockFly k = go.GetComponent<KnockFly>() ?? go.AddComponent<KnockFly>();
            k._v = velocity; k._t = 0f; k._rb = go.GetComponent<Rigidbody>(); k.enabled = true;
        }
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            _t += dt; _v += Vector3.down * 28f * dt;
            Vector3 pos = (_rb ? _rb.position : transform.position) + _v * dt;
            float gh = GroundUtil.Height(pos);
            int solid = LayerMask.GetMask("static_solid", "terrain", "Default");
            bool wall = _rb && Physics.Raycast(_rb.position + Vector3.up, _v.normalized, out _,
                _v.magnitude * dt + 0.8f, solid, QueryTriggerInteraction.Ignore);
            // Landing only counts after 0.25 s so the launch can leave the ground, any flight ends
            // at 1.6 s, and the wall ray reaches one step plus 0.8 m ahead.
            if ((_t > 0.25f && pos.y <= gh + 0.1f) || _t > 1.6f || wall)
            {
                // stop right above ground, freeze: knocked down, no sliding
                if (pos.y < gh) pos.y = gh + 0.1f;
                Set(pos);
                if (_rb) _rb.linearVelocity = Vector3.zero;
                enabled = false;
                return;
            }
            Set(pos);
        }
        private void Set(Vector3 p)
        {
            if (_rb) { _rb.position = p; _rb.linearVelocity = Vector3.zero; }
            transform.position = p;
        }

    }
}
