/*
 * Added to an object, it waits 0.3 s and then refills the local player's cursed energy to max. It
 * also sets the shared DomainBuff end time to now plus the configured seconds and shows a callout
 * and a toast.
 */
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.CursedEnergy;
using JujutsuValheim.Techniques;
using JujutsuValheim.UI;
using UnityEngine;

namespace JujutsuValheim.Combat
{
    /// <summary>領域餘韻：0.3 秒後咒力回滿，之後一段時間全技威力提升（秒數與倍率見設定）。</summary>
    public class DomainAfterglow : MonoBehaviour
    {
        private void Start() => Invoke(nameof(Apply), 0.3f);

        private void Apply()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            CursedEnergy.CursedEnergy en = CursedEnergy.CursedEnergy.For(p);
            if (en) en.SetCurrent(en.Max);
            // This assigns the end time instead of extending it, so a new afterglow restarts the
            // timer from now.
            DomainBuff.Until = Time.time + CombatConfig.AfterglowSeconds.Value;
            JJKHud.Callout(L.T("領域餘韻"), new Color(0.55f, 0.75f, 1f), 1.8f);
            JJKHud.Toast(L.F("咒力回滿，威力 ×{0:0.#}（{1:0} 秒）", CombatConfig.AfterglowMultiplier.Value, CombatConfig.AfterglowSeconds.Value),
                ToastKind.Good);
        }
    }
}
