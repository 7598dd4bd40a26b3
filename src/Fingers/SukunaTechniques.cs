/*
 * Defines Sukuna-style techniques. The base class has a shared readiness check that needs the
 * Sukuna blade equipped and at least one finger carried. Dismantle sweeps three fanned lines of
 * area hits in front of the caster. Its cost, cooldown and base damage come from config, and the
 * damage is scaled by the caster's finger bonus.
 */
using JujutsuValheim.Core;
using JujutsuValheim.Items;
using JujutsuValheim.Networking;
using JujutsuValheim.Techniques;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using JujutsuValheim.Gojo;
using JujutsuValheim.Sukuna;
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// 兩面宿儺術式的共同基底：需要裝備宿儺的武士刀，並隨身帶著宿儺手指。
    /// </summary>
    public abstract class SukunaTechnique : Technique
    {
        /// <summary>施放條件：裝備宿儺武士刀、身上帶著至少 1 根手指。</summary>
        public static bool Ready(Player p, bool toast)
        {
            if (!p) return false;
            if (!JJKItems.HasEquipped(p, "JJK_SukunaBlade")) return false;
            // A missing blade fails silently. Only a lack of fingers shows a toast, and only when
            // asked.
            if (FingerWorld.Carried(p) <= 0)
            {
                if (toast) JJKHud.Toast(L.T("需要隨身帶著宿儺手指"), ToastKind.Warn);
                return false;
            }
            return true;
        }
    }

    // =============== 解 ===============
    public class DismantleTechnique : SukunaTechnique
    {
        /// <summary>
        /// One shared instance serves every caster.
        /// </summary>
        public static readonly DismantleTechnique Instance = new DismantleTechnique();

        public override string Id { get { return "sk_dismantle"; } }
        public override string DisplayName { get { return L.T("解"); } }
        public override float Cost { get { return SukunaConfig.PDismantleCost.Value; } }
        public override float Cooldown { get { return SukunaConfig.PDismantleCd.Value; } }
        public override bool Execute(Character caster)
        {
            // Aims along the camera when one exists, otherwise along the caster's facing.
            Vector3 fwd = (GameCamera.instance ? GameCamera.instance.transform : caster.transform).forward;
            Vector3 o = caster.GetCenterPoint() + fwd * 0.5f;
            // The same two sets are passed to every hit call in this cast, across all three lines.
            var hit = new HashSet<Character>();
            var hitD = new HashSet<IDestructible>();
            float dmg = SukunaConfig.PDismantleDmg.Value * FingerBonus.Damage(caster as Player);
            // Yaw offsets of 0, −14 and +14 degrees form the fan.
            foreach (float ya in new[] { 0f, -14f, 14f })   // 寬扇面：中、左、右三條線
            {
                Vector3 d = Quaternion.AngleAxis(ya, Vector3.up) * fwd;
                Vector3 end = o + d * 24f;
                // Samples every 1.8 units from 1.5 up to 24, which gives 13 spheres ending near
                // 23.1, each with a 1.8-unit radius.
                for (float dist = 1.5f; dist <= 24f; dist += 1.8f)
                    CombatArea.Hit(caster, o + d * dist, 1.8f, dmg, 6f, hit, hitD, 4);
                // Sends one slash effect per line, drawn from the origin to the 24-unit end.
                TechniqueNetwork.BroadcastVfx(VfxKind.Slash, o, 1f, 1f, false, ZDOID.None, end);
            }
            return true;
        }
    }
}
