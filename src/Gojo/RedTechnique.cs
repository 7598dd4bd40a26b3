/*
 * The cast mirrors 蒼: it reuses its hand and aim helpers and its charge-to-range mapping, which
 * also uses Blue's maximum multiplier. It then sends a TechniqueProjectile instead of a well. The
 * maximum version doubles the cost and keeps the same cooldown.
 */
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Techniques;
using UnityEngine;

namespace JujutsuValheim.Gojo
{
    /// <summary>術式反轉「赫」: a repelling blast aimed like 蒼.</summary>
    public class RedTechnique : Technique
    {
        public static readonly RedTechnique Standard = new RedTechnique(false);
        public static readonly RedTechnique Maximum = new RedTechnique(true);

        readonly bool _max;
        /// <summary>Charge multiplier set from how long the technique was held.</summary>
        public float PendingMultiplier = 1f;
        RedTechnique(bool max) { _max = max; }

        public override string Id => _max ? "red_max" : "red";
        public override string DisplayName => L.T("術式反轉「赫」") + (_max ? L.T("・最大出力") : "");
        public override float Cost => JJKConfig.RedCost.Value * (_max ? 2f : 1f);
        public override float Cooldown => JJKConfig.RedCooldown.Value;

        public override bool Execute(Character caster)
        {
            float mult = PendingMultiplier;
            // The shared instance is reset before anything else runs, so the next cast starts from
            // 1 even if spawning fails.
            PendingMultiplier = 1f;
            float magnitude = Mathf.Clamp01(
                (mult - 1f) / Mathf.Max(0.01f, JJKConfig.BlueChargeMaxMultiplier.Value - 1f));
            Vector3 source = BlueTechnique.HandPoint(caster);
            Vector3 dest = BlueTechnique.AimPoint(caster,
                Mathf.Lerp(JJKConfig.MinRange.Value, JJKConfig.MaxRange.Value, magnitude));
            TechniqueProjectile.Spawn(caster, source, dest, mult, false, _max);
            return true;
        }
    }
}
