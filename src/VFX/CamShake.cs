using HarmonyLib;
using UnityEngine;

namespace JujutsuValheim.VFX;

/// <summary>
/// Camera shake for impacts. Applied in a postfix on GameCamera.UpdateCamera.
/// We only ADD a small decaying rotation each frame after the vanilla computation,
/// so no accumulation and no conflict with the game camera.
/// </summary>
public static class CamShake
{
    /// <summary>
    /// _t0 starts at -10 so Offset sees an elapsed time far past Duration and returns identity
    /// until the first kick.
    /// </summary>
    static float _t0 = -10f, _amp;
    const float Duration = 0.22f;
    const float Cooldown = 1.6f;   // otherwise repeated shaking stacks up
    const float MaxAngle = 0.55f;  // degrees
    const float Reach = 28f;
    static float _next;

    public static void KickAt(Vector3 pos, float strength)
    {
        var p = Player.m_localPlayer;
        if (!p || Time.time < _next) return;
        float d = Vector3.Distance(p.transform.position, pos);
        if (d > Reach) return;
        // Amplitude falls off linearly with distance and is capped at MaxAngle; e.g. strength 1 at
        // 14 m gives 1 * (1 - 14/28) = 0.5 degrees.
        float amp = Mathf.Min(MaxAngle, strength * (1f - d / Reach));
        // Kicks too weak to notice return before setting _next, so they don't start the cooldown.
        if (amp < 0.05f) return;
        _t0 = Time.time; _amp = amp;
        _next = Time.time + Cooldown;
    }

    internal static Quaternion Offset()
    {
        float t = Time.time - _t0;
        if (t > Duration || t < 0f) return Quaternion.identity;
        // k goes from 1 to 0 over Duration and is squared below, so the shake fades out quickly.
        float k = 1f - t / Duration;
        float n = _amp * k * k;
        return Quaternion.Euler(Mathf.Sin(t * 70f) * n, Mathf.Cos(t * 57f) * n, 0f);
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class CamShakePatch
{
    static void Postfix(GameCamera __instance)
    {
        var o = CamShake.Offset();
        // Skipping identity leaves the vanilla rotation untouched when no shake is active.
        if (o == Quaternion.identity) return;
        __instance.transform.rotation = __instance.transform.rotation * o;
    }
}
