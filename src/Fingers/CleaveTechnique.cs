/*
 * Implements the Cleave technique as a single shared instance. It picks the nearest living enemy
 * within 6 meters of the caster's center and moves the caster 1.7 meters behind it, onto solid
 * ground and facing it. It then deals one slash hit built from a finger-scaled base, plus a share
 * of the target's max health when the target is not a boss or Sukuna. If no target is in range, it
 * shows a warning toast and returns false.
 */
using JujutsuValheim.Core;
using JujutsuValheim.Items;
using JujutsuValheim.Networking;
using JujutsuValheim.Sukuna;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    /// <summary>捌（Cleave）：瞬移到目標背後 → 斬擊。</summary>
    public class CleaveTechnique : SukunaTechnique
    {
        public static readonly CleaveTechnique Instance = new CleaveTechnique();
        public override string Id => "sk_cleave";
        public override string DisplayName => L.T("捌");
        public override float Cost => SukunaConfig.PCleaveCost.Value;
        public override float Cooldown => SukunaConfig.PCleaveCd.Value;

        public override bool Execute(Character caster)
        {
            Character target = null;
            // Acts as both the search radius and the best distance so far. The comparison is
            // strict, so an enemy at exactly 6 meters is not picked.
            float bestDist = 6f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == caster || c.IsDead() || !Targeting.IsEnemy(caster, c)) continue;
                Vector3 d = c.GetCenterPoint() - caster.GetCenterPoint();
                float dist = d.magnitude;
                if (dist < bestDist) { bestDist = dist; target = c; }
            }
            if (!target) { JJKHud.Toast(L.T("捌必須貼近目標（6 公尺內）"), ToastKind.Warn); return false; }

            // 瞬移到目標背後（目標後方 1.7 m）
            Vector3 back = -target.transform.forward; back.y = 0f;
            // If the target's forward points almost straight up or down, its flattened backward
            // vector is near zero, so the direction from target to caster is used instead.
            if (back.sqrMagnitude < 0.01f) back = (caster.transform.position - target.transform.position).normalized;
            back.Normalize();
            Vector3 dest = target.transform.position + back * 1.7f;
            // Keeps the landing point no lower than half a meter below the target. For example,
            // with the target at y 10 and solid ground at 8, the caster lands at 9.6.
            dest.y = Mathf.Max(GroundUtil.Solid(dest), target.transform.position.y - 0.5f) + 0.1f;

            // Sent before the move, so the slash effect runs from the caster's old center to the
            // landing point.
            TechniqueNetwork.BroadcastVfx(VfxKind.Slash, caster.GetCenterPoint(), 1f, 1f, false, default, dest + Vector3.up);
            caster.transform.position = dest;
            Rigidbody rb = caster.GetComponent<Rigidbody>();
            // The rigidbody is moved and its velocity cleared as well, so physics does not pull
            // the caster back or carry old momentum.
            if (rb) { rb.position = dest; rb.linearVelocity = Vector3.zero; }
            Vector3 face = target.transform.position - dest; face.y = 0f;
            if (face.sqrMagnitude > 0.01f)
            {
                caster.transform.rotation = Quaternion.LookRotation(face.normalized);
                caster.SetLookDir(face.normalized, 0f);
            }

            bool isBoss = Targeting.IsBoss(target) || Targeting.IsSukuna(target);
            float dmg = SukunaConfig.PCleaveBase.Value * FingerBonus.Damage(caster as Player);
            // For example, a base of 50 with a bonus of 1.0 and a pct of 0.1 against a 200 HP
            // enemy gives 70 damage; against a boss it stays 50.
            if (!isBoss) dmg += target.GetMaxHealth() * SukunaConfig.PCleavePct.Value;

            HitData hit = new HitData();
            hit.m_damage.m_slash = dmg;
            hit.m_point = target.GetCenterPoint();
            // Computed after the teleport, so the hit direction runs from the new spot behind the
            // target.
            hit.m_dir = (target.transform.position - caster.transform.position).normalized;
            hit.m_pushForce = 30f;
            hit.SetAttacker(caster);
            Targeting.Adapt(target, hit);
            target.Damage(hit);

            TechniqueNetwork.BroadcastVfx(VfxKind.Cleave, target.GetCenterPoint(), 1f, 0.5f);
            return true;
        }
    }
}
