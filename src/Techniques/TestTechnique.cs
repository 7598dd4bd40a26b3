/*
 * Simplest concrete technique: it only shows an info toast with its name and cost, and always
 * succeeds, so each cast spends CE and starts the cooldown.
 */
using JujutsuValheim.UI;
using JujutsuValheim.Configuration;
using UnityEngine;

namespace JujutsuValheim.Techniques;

/// <summary>Placeholder technique used to validate the CE/cooldown/execute pipeline. Not balanced or final.</summary>
public class TestTechnique : Technique
{
    public override string Id => "test";
    public override string DisplayName => Core.L.T("測試術式");
    /// <summary>
    /// Cost and cooldown are read from config on every access, so changed values apply to the next
    /// cast.
    /// </summary>
    public override float Cost => JJKConfig.TestTechniqueCost.Value;
    public override float Cooldown => JJKConfig.TestTechniqueCooldown.Value;

    public static readonly TestTechnique Instance = new();

    public override bool Execute(Character caster)
    {
        JJKHud.Toast(Core.L.F("{0}  -{1:0} 咒力", new object[] { DisplayName, Cost }), ToastKind.Info);
        return true;
    }
}
