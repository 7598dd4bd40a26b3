/*
 * Standard and Maximum are the two shared instances. They differ only in id, name, cost, cooldown
 * and the max flag passed on to the orb. Execute turns PendingMultiplier into a charge fraction,
 * picks a range between MinRange and MaxRange, aims along the camera, and launches the orb from
 * the right hand.
 */
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Techniques;
using UnityEngine;

namespace JujutsuValheim.Gojo
{
    /// <summary>術式順転「蒼」: a pulling well launched from the hand toward where you look.</summary>
    public class BlueTechnique : Technique
    {
        public static readonly BlueTechnique Standard = new BlueTechnique(false);
        public static readonly BlueTechnique Maximum = new BlueTechnique(true);

        readonly bool _max;
        /// <summary>
        /// This lives on a shared instance, so a value set before casting stays until Execute sets
        /// it back to 1.
        /// </summary>
        public float PendingMultiplier = 1f;
        BlueTechnique(bool max) { _max = max; }

        public override string Id => _max ? "blue_max" : "blue";
        public override string DisplayName => _max
            ? L.T("術式順転「蒼」・最大出力")
            : L.T("術式順転「蒼」");
        public override float Cost => _max ? JJKConfig.BlueMaxCost.Value : JJKConfig.BlueCost.Value;
        public override float Cooldown => _max ? JJKConfig.BlueMaxCooldown.Value : JJKConfig.BlueCooldown.Value;

        /// <summary>Where the player is looking: a raycast from the camera, limited to range.</summary>
        public static Vector3 AimPoint(Character caster, float range)
        {
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : caster.transform;
            Vector3 origin = cam.position, fwd = cam.forward;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // Casts 10 m past the range so a surface just beyond it is found. That hit is then
            // rejected by the distance check against the caster.
            if (Physics.Raycast(origin, fwd, out RaycastHit hit, range + 10f, mask))
            {
                // Lifts the point 1.2 m off the hit surface.
                Vector3 p = hit.point + Vector3.up * 1.2f;
                if (Vector3.Distance(caster.transform.position, p) <= range) return p;
            }
            // No surface in the crosshair: the well hangs at max range on the sight-line.
            return HandPoint(caster) + fwd * range;
        }

        public static Vector3 HandPoint(Character c)
        {
            VisEquipment ve = c.GetComponent<VisEquipment>();
            if (ve && ve.m_rightHand) return ve.m_rightHand.position;
            return c.GetCenterPoint();
        }

        public override bool Execute(Character caster)
        {
            // For example, with a maximum multiplier of 3 and a pending one of 2, this gives 0.5,
            // so the range lands halfway between MinRange and MaxRange.
            float magnitude = Mathf.Clamp01(
                (PendingMultiplier - 1f)
                / Mathf.Max(0.01f, JJKConfig.BlueChargeMaxMultiplier.Value - 1f));
            float range = Mathf.Lerp(
                JJKConfig.MinRange.Value, JJKConfig.MaxRange.Value, magnitude);
            Vector3 to = AimPoint(caster, range);
            BlueProjectile.Launch(caster, HandPoint(caster), to, _max, PendingMultiplier);
            PendingMultiplier = 1f;
            return true;
        }
    }
}
