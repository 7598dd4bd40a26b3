using System;
using HarmonyLib;
using JujutsuValheim.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace JujutsuValheim.VFX
{
    /// <summary>
    /// Per-move flipbook overlays layered over the native particles. Each move keeps its particle
    /// shape and gains a flipbook burst on top, plus its sound cues and a camera kick.
    /// </summary>
    public static class FlipOverlay
    {
        // ---- internals -----------------------------------------------------
        private static readonly string[] SlashSheets = { "slashr1", "slashr2", "slashr3", "slashr4", "slashr5" };
        private static readonly Color DeepRed = new Color(1f, 0.12f, 0.10f);
        private static readonly Color Purple = new Color(0.70f, 0.30f, 1.00f);
        private static readonly Color RedC = new Color(1f, 0.15f, 0.10f);

        /// <summary>
        /// Spawns n copies of one sheet at the same spot: copy i gets its roll turned by i*67
        /// degrees, its phase pushed by i*0.37 and its width cut by 12% per step. Every copy after
        /// the first also drops to 75% alpha, so n = 2 draws at widths 1.0 and 0.88 of the base.
        /// </summary>
        private static void Layered(string sheet, Vector3 pos, float width, float dur, FlipOpts o, int n = 2)
        {
            for (int i = 0; i < n; i++)
            {
                // Every field is copied one by one rather than sharing o, so a FlipOpts field left
                // out of this list falls back to its default in the copies. TrailLen, AlongMove,
                // RollBias and AlongOffset are not carried over.
                var c = new FlipOpts
                {
                    Additive = o.Additive, Tint = new Color(o.Tint.r, o.Tint.g, o.Tint.b, o.Tint.a * (i == 0 ? 1f : 0.75f)),
                    FadeIn = o.FadeIn, FadeOut = o.FadeOut, Loops = o.Loops, Face = o.Face,
                    Roll = o.Roll + i * 67f, MoveTo = o.MoveTo, MoveDelay = o.MoveDelay,
                    FirstFrame = o.FirstFrame, LastFrame = o.LastFrame, Aspect = o.Aspect,
                    Phase = o.Phase + i * 0.37f
                };
                FlipVfx.Spawn(sheet, pos, width * (1f - 0.12f * i), dur, c);
            }
        }

        /// <summary>
        /// Builds additive options with fade and loop count only, leaving tint, facing and frame
        /// range at their FlipOpts defaults.
        /// </summary>
        private static FlipOpts Additive(float fadeIn = 0.08f, float fadeOut = 0.25f, float loops = 1f)
        {
            return new FlipOpts { Additive = true, FadeIn = fadeIn, FadeOut = fadeOut, Loops = loops };
        }

        /// <summary>
        /// Loops is duration / 3, floored at 1, so a 9 s flight plays the sheet three times and any
        /// flight of 3 s or less plays it once.
        /// </summary>
        private static FlipOpts RedFly(Vector3 target, float duration)
        {
            return new FlipOpts { Additive = false, FadeIn = 0.05f, FadeOut = 0.12f, Loops = Mathf.Max(1f, duration / 3f), MoveTo = target };
        }
        /// <summary>
        /// Same as RedFly but with a start delay on the move and a tint, and a slightly longer
        /// fade-in (0.10).
        /// </summary>
        private static FlipOpts Dark(Vector3 target, float duration, float delay, Color tint)
        {
            return new FlipOpts { Additive = false, FadeIn = 0.10f, FadeOut = 0.12f, Loops = Mathf.Max(1f, duration / 3f), MoveTo = target, MoveDelay = delay, Tint = tint };
        }
        private static FlipOpts Fly(Vector3 target, float duration, float delay = 0f)
        {
            return new FlipOpts { Additive = true, FadeIn = 0.05f, FadeOut = 0.12f, Loops = Mathf.Max(1f, duration / 3f), MoveTo = target, MoveDelay = delay };
        }

        // ------------------------------------------------------------------
        //  Sound + screen shake — every move hits with audio and a jolt so it
        //  reads as a technique, not just a flashing sprite.
        // ------------------------------------------------------------------

        /// <summary>Player nearby? (sensory cues only matter near the player.)</summary>
        private static bool Near(Vector3 c, float range)
        {
            // With no local player, for example on a dedicated server, Near is false, so every
            // sound cue below is skipped while the visuals still spawn.
            var g = Player.m_localPlayer;
            return g != null && Vector3.Distance(g.transform.position, c) < range;
        }

        /// <summary>A clip from the sfx bank at a world position — heard-range gated.</summary>
        private static void SfxAt(string name, Vector3 pos, float vol)
        {
            // Positional clips are only started within 140 units of the local player; the bank
            // name gets the "sfx/" prefix here, so callers pass the bare clip name.
            if (Near(pos, 140f)) { AudioBank.PlayAt("sfx/" + name, pos, vol); }
        }

        /// <summary>Big wide cue carrying across a whole target area / domain (wider gate).</summary>
        private static void SfxGlobal(string name, Vector3 c, float range, float vol)
        {
            // PlayGlobal takes no position, so the gate range is the only thing that limits who
            // hears the cue.
            if (Near(c, range)) { AudioBank.PlayGlobal("sfx/" + name, vol); }
        }

        /// <summary>One of the rock impact clips, picked at random.</summary>
        private static string RockName()
        {
            // Random.Range with int arguments excludes the upper bound, so this picks rock1
            // through rock5.
            return "rock" + UnityEngine.Random.Range(1, 6).ToString();
        }

        public static void Apply(VfxKind kind, Vector3 pos, float radius, float duration, bool max, ZDOID owner, Vector3 target)
        {
            switch (kind)
            {
                // Blue — a blue flipbook haze over a translucent sphere and a portal swirl.
                case VfxKind.Blue:
                    // Haze width is 35% of radius, clamped to 2.5–5.5: radius 10 gives 3.5, and
                    // anything from radius 16 up stays at 5.5.
                    Layered("blue", pos, Mathf.Clamp(radius * 0.35f, 2.5f, 5.5f), duration,
                        new FlipOpts { Additive = false, FadeIn = 0.15f, FadeOut = 0.40f, Loops = Mathf.Max(1f, duration / 3f), Tint = new Color(0.30f, 0.50f, 1.00f, 1f) }, n: 2);
                    NativeImpact.Sphere(pos, Mathf.Clamp(radius * 0.7f, 3f, 12f),
                        new Color(0.10f, 0.20f, 0.60f, 0.35f), Mathf.Max(0.6f, duration * 0.8f), true);
                    FlipVfx.Spawn("portal", pos, Mathf.Clamp(radius * 0.9f, 3f, 11f), duration,
                        Additive(0.30f, 0.50f, Mathf.Max(1f, duration / 5f)));
                    break;

                // BlueOrb, RedOrb, FireOrb, FireBurst and the orb cases end with return instead of
                // break; nothing follows the switch, so both leave Apply the same way.
                case VfxKind.BlueOrb:        // the blue projectile sphere — a flipbook ball hurled at the target
                    // Radius is floored at 0.7 so a zero or tiny radius still draws a visible ball
                    // and trail.
                    float blueSize = Mathf.Max(0.7f, radius);
                    Layered("blue", pos, (1.9f) * blueSize, duration,
                        Dark(target, duration, 0f, new Color(0.30f, 0.50f, 1.00f, 1f)), n: 2);
                    // Muted: a tighter, dimmer halo with a short fade — the ball is visible but doesn't
                    // bloom into a long flash behind it.
                    FlipVfx.Spawn("portal", pos, (4.5f) * blueSize, 0.7f,
                        new FlipOpts { Additive = true, FadeIn = 0.05f, FadeOut = 0.35f, LastFrame = 14 });
                    // The last OrbTrail argument (0 here, 1 for red, 2 for purple) tells the three
                    // orb trails apart; the blue and red ones start with no delay.
                    NativeImpact.OrbTrail(pos, target, duration, 0f, new Color(0.30f, 0.75f, 1.00f), blueSize, 0);
                    return;
                case VfxKind.RedOrb:         // the red projectile sphere
                    Layered("redsphere", pos, (1.4f) * Mathf.Max(0.7f, radius), duration,
                        RedFly(target, duration), n: 1);
                    NativeImpact.OrbTrail(pos, target, duration, 0.0f, RedC, Mathf.Max(0.7f, radius), 1);
                    return;

                case VfxKind.PurpleOrb:      // the purple projectile sphere — mirrors the blue one, but in purple
                    Layered("purple", pos, (2.8f) * Mathf.Max(0.7f, radius), duration,
                        Dark(target, duration, 1f, new Color(0.55f, 0.20f, 0.90f, 1f)), n: 2);
                    NativeImpact.OrbTrail(pos, target, duration, 1f, Purple, (1.4f) * Mathf.Max(0.7f, radius), 2);
                    break;

                case VfxKind.RedBurst:       // Dismantle impact — the red sphere swell + red burst
                {   // Dismantle RED slash — brighter, tighter swell at the strike + native red flash/sparks.
                    Layered("redsphere", pos, Mathf.Clamp(radius * 0.6f, 2.5f, 4.5f), Mathf.Max(0.6f, duration),
                        new FlipOpts { Additive = false, FadeIn = 0.03f, FadeOut = 0.50f, Tint = new Color(1f, 0.70f, 0.70f, 1f) }, n: 1);
                    // Muted blood sphere swelling at the strike — lighter and separate, so the red hit reads as
                    // a spark+flash rather than an overexposed blob.
                    NativeImpact.Sphere(pos + Vector3.up * radius * 0.2f, Mathf.Max(2.5f, radius * 0.8f),
                        new Color(0.50f, 0.02f, 0.02f, 0.55f), 0.7f, false);
                    Impact(pos, radius, RedC, 0.90f, 0.35f);
                    break;
                }

                case VfxKind.Fusion:         // red-blue core merge — the purple sphere forming
                {   // Fusion swell of the PURPLE sphere — muted: it holds brief so the
                    // merge registers as one clean swell, not two overlapped intensities.
                    Layered("purple", pos, Mathf.Clamp(radius * 0.55f, 2.5f, 4.5f), Mathf.Max(0.8f, duration),
                        new FlipOpts { Additive = false, FadeIn = 0.03f, FadeOut = 0.60f, Tint = new Color(0.55f, 0.20f, 0.90f, 1f) }, n: 1);
                    NativeImpact.Flash(pos, Purple, Mathf.Max(8f, radius * 2f), 2.0f, 0.40f);
                    break;
                }

                case VfxKind.PurpleBlast:       // the meld releasing — the purple sphere detonates
                {   // The purple sphere DETONATES — fuller + brighter than the red release: a big burst, a
                    // billow, and a deep purple flash lighting the area.
                    Layered("purple", pos, Mathf.Clamp(radius * 0.7f, 3f, 5.5f), Mathf.Max(0.8f, duration),
                        new FlipOpts { Additive = false, FadeIn = 0.03f, FadeOut = 0.60f, Tint = new Color(0.55f, 0.20f, 0.90f, 1f) }, n: 1);
                    NativeImpact.Sphere(pos + Vector3.up * radius * 0.25f, Mathf.Max(3f, radius * 0.9f),
                        new Color(0.3f, 0.08f, 0.55f, 0.6f), 0.8f, false);
                    Impact(pos, radius, Purple, 1.20f, 0.6f);
                    break;
                }

                case VfxKind.Domain:         // Unlimited Void — a void cloud over the territory + a star field
                    // Lift and size both grow with radius but are capped, at 12 units up and 60
                    // units wide. The sprite also lasts at most 6 s, even when the domain itself
                    // runs longer.
                    FlipVfx.Spawn("wburst", pos + Vector3.up * Mathf.Min(radius * 0.25f, 12f),
                        Mathf.Min(radius * 1.1f, 60f), Mathf.Min(duration, 6f),
                        new FlipOpts { Additive = true, FadeIn = 0.30f, FadeOut = 1.0f, LastFrame = 22, Face = FlipFace.CameraYaw });
                    NativeImpact.StarField(pos, radius, duration);
                    break;

                case VfxKind.BlackFlash:     // harsh strobe + lines + sparks + cracks.
                    Layered("rlight", pos + Vector3.up * 2.4f, 6.5f, 0.9f,
                        new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.40f, Face = FlipFace.CameraYaw, Tint = new Color(1f, 0.9f, 0.9f, 1f) }, n: 2);
                    FlipVfx.Spawn("lines", pos + Vector3.up * 1.2f, 7f, 0.5f,
                        new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.3f, Tint = new Color(1f, 0.5f, 0.5f, 1f) });
                    SfxAt("lightning", pos, 0.8f);
                    SfxAt("punch_finish", pos, 0.8f);
                    NativeImpact.Sparks(pos + Vector3.up * 0.8f, RedC, 34, 9f);
                    NativeImpact.Cracks(pos, 3.2f, 6);
                    NativeImpact.Dust(pos, 2f);
                    NativeImpact.Flash(pos + Vector3.up * 1f, RedC, 14f, 3f, 0.35f);
                    CamShake.KickAt(pos, 0.4f);
                    break;

                case VfxKind.Slash: case VfxKind.SlashBlockable: case VfxKind.SlashUnblockable:          // Dismantle "cut": RED cross-slash sprite + needles + ground cracks along the line
                    Slash(pos, target);
                    SfxAt("slice", (pos + target) * 0.5f, 0.9f);
                    break;

                case VfxKind.Sfx: case VfxKind.Hit:            // one-shot SFX cue
                {
                    // The radius argument is used as a switch here, not as a size: above 0.5 it
                    // plays the gore clip, otherwise a random punch1–punch6.
                    if (radius > 0.5f) { SfxAt("gore", pos, 0.8f); }
                    else { SfxAt("punch" + UnityEngine.Random.Range(1, 7).ToString(), pos, 0.9f); }
                    break;
                }

                case VfxKind.Thunder:        // a lightning strike onto a rock impact
                    NativeImpact.ThunderStrike(pos);
                    // Lightning bolt sprite striking from above.
                    FlipVfx.Spawn("blight", pos + Vector3.up * 4f, 9f, 0.6f,
                        new FlipOpts { Additive = true, FadeIn = 0.02f, FadeOut = 0.30f, Face = FlipFace.CameraYaw, Roll = UnityEngine.Random.Range(-10f, 10f) });
                    SfxAt("lightning", pos, 1.0f);
                    SfxAt("boom", pos, 0.9f);
                    SfxAt(RockName(), pos, 0.8f);
                    CamShake.KickAt(pos, 0.55f);
                    break;

                case VfxKind.BloodBeam:      // Piercing Blood — a crimson jet cutting through
                    NativeImpact.BloodPierce(pos, target);
                    SfxAt("gore", pos, 1f);
                    SfxAt("boom", pos, 0.7f);
                    SfxAt("bass_drop", pos, 0.6f);
                    SfxAt("slice", target, 0.8f);
                    CamShake.KickAt(Vector3.Lerp(pos, target, 0.3f), 0.4f);
                    // ...and a crimson orb swelling at the target as the jet hits it.
                    FlipVfx.Spawn("blood", target, 12f, 1.1f,
                        new FlipOpts { Additive = false, FadeIn = 0.03f, FadeOut = 0.5f, Face = FlipFace.CameraYaw });
                    break;

                case VfxKind.Cleave:         // a massive cut: white flash, then black + crystal slashes
                {   // Crystal cross-slash (X) — two big crossing slash sprites: WHITE hit then BLACK aftermath.
                    FlipVfx.Spawn("slashg" + UnityEngine.Random.Range(1, 4).ToString(), pos, 6.5f, 0.9f,
                        new FlipOpts { Additive = true, FadeIn = 0.02f, FadeOut = 0.35f, Roll = UnityEngine.Random.Range(0f, 360f), Tint = new Color(1f, 1f, 1f, 1f) });
                    FlipVfx.Spawn("slashg" + UnityEngine.Random.Range(1, 4).ToString(), pos, 5.5f, 0.9f,
                        new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.35f, Roll = UnityEngine.Random.Range(0f, 360f), Tint = new Color(0.03f, 0.03f, 0.03f, 1f) });
                    // As in the Sfx case, radius above 0.5 marks the heavy variant: more slashes
                    // plus a screen flash and dust.
                    NativeImpact.CleaveSlashes(pos, radius > 0.5f ? 14 : 9);
                    NativeImpact.Sparks(pos, Color.white, 26, 9f);
                    NativeImpact.Flash(pos, Color.white, 14f, 4f, 0.25f);
                    if (radius > 0.5f)
                    {
                        NativeImpact.ScreenFlash(Color.white, 0.5f, 0.12f, pos, 8f);
                        NativeImpact.Dust(pos - Vector3.up * 1f, 2.2f);
                    }
                    SfxAt("slice", pos, 1f);
                    SfxAt("punch_finish", pos, 0.9f);
                    SfxAt("glass", pos, 0.6f);
                    CamShake.KickAt(pos, 0.5f);
                    break;
                }

                // The fire orb and burst only carry their wide sound cues here.
                case VfxKind.FireOrb:
                    SfxGlobal("fireball", pos, 120f, 1f);
                    return;
                case VfxKind.FireBurst:
                    SfxGlobal("explode_ground", pos, 120f, 1f);
                    return;
                case VfxKind.TeleLineWorld:      // the world-cutting charge between the caster and the target.
                    NativeImpact.WorldCharge(pos, target, duration, owner);
                    // All three world-charge effects are placed at the midpoint of the
                    // caster-target line; the hell sky outlasts the charge by 4.5 s.
                    SfxGlobal("riser", Vector3.Lerp(pos, target, 0.5f), 150f, 0.8f);   // build-up riser under the charge
                    // Cinema: world-cut window at the midpoint of the line.
                    WorldCutCinema.Begin(Vector3.Lerp(pos, target, 0.5f), duration);
                    // Hell-cracked sky over a generous arena so the parted-sky read survives big sightlines.
                    HellSky.Begin(Vector3.Lerp(pos, target, 0.5f), 160f, duration + 4.5f);
                    break;
                case VfxKind.Beam:
                {
                    // The cracking beam — a single line sprite from caster to target.
                    FlipVfx.SpawnLine(FlipVfx.Has("beamw") ? "beamw" : "beam",
                        pos, target, 5f, Mathf.Max(0.8f, duration),
                        new FlipOpts { Additive = true, FadeIn = 0.05f, FadeOut = 0.40f, Tint = new Color(1f, 0.95f, 1f, 1f) });
                    NativeImpact.WorldCut(pos, target);
                    // Cinema: the hit reads as a visible cut at the midpoint.
                    WorldCutCinema.Strike(Vector3.Lerp(pos, target, 0.5f));
                    Vector3 mid = Vector3.Lerp(pos, target, 0.5f);
                    SfxGlobal("boom", mid, 150f, 1f);     // world-cutting strike boom
                    SfxGlobal("glass", mid, 150f, 0.8f);
                    SfxGlobal("bass_drop", mid, 150f, 0.8f);
                    SfxGlobal("rock" + UnityEngine.Random.Range(1, 6).ToString(), mid, 150f, 0.9f);
                    // A camera shake at the point of the cut line nearest the player.
                    { var player = Player.m_localPlayer; if (player != null) { Vector3 d = target - pos; float u = Mathf.Clamp01(Vector3.Dot(player.transform.position - pos, d) / Mathf.Max(0.01f, d.sqrMagnitude)); CamShake.KickAt(pos + d * u, 0.5f); } }
                    break;
                }

                case VfxKind.Shadow:         // a dark red flat shadow decal under the caster
                    // The decal sits 0.15 above pos, which keeps it off the ground plane it lies
                    // flat on.
                    FlipVfx.Spawn("shadow", pos + Vector3.up * 0.15f, Mathf.Max(6f, radius * 4.2f), duration,
                        new FlipOpts { Additive = false, Tint = new Color(0.55f, 0.04f, 0.08f, 1f), FadeIn = 0.3f, FadeOut = 0.35f, Loops = Mathf.Max(1f, duration / 3f), Face = FlipFace.Flat });
                    break;

                case VfxKind.Dust:           // a ground burst: dust, cracks, red sparks and flash, with a camera shake.
                    SfxAt("dark_whoosh", pos, 0.8f);
                    SfxAt("rock3", pos, 0.5f);
                    NativeImpact.Dust(pos, Mathf.Max(2.5f, radius * 1.1f));
                    NativeImpact.Cracks(pos, Mathf.Max(3f, radius * 1.2f), 8);
                    NativeImpact.Sparks(pos + Vector3.up * 0.4f, RedC, 22, 7f);
                    NativeImpact.Flash(pos + Vector3.up, RedC, 12f, 2f, 0.35f);
                    CamShake.KickAt(pos, 0.45f);
                    break;

                // Domain Expansion: Malevolent Shrine — music, wide sound cues, the hell sky, the slash
                // storm and the native domain effects.
                case VfxKind.DomainRed:
                    // The domain theme runs for its full lifetime.
                    JujutsuValheim.Audio.CombatMusic.SukunaDomainFor(duration);
                    SfxGlobal("drums", pos, 200f, 1f);
                    SfxGlobal("choir_ghost", pos, 200f, 1f);
                    SfxGlobal("choir_horror", pos, 200f, 1f);
                    HellSky.Begin(pos, 200f, duration);
                    // The storm covers at least 45 units, or 1.6 × radius if that is larger. It
                    // stops half a second before the domain ends. The last argument is 40% of
                    // duration clamped to 3–6: for example, a 10 s domain gives 4.
                    SlashStorm.Begin(pos, Mathf.Max(radius * 1.6f, 45f), duration - 0.5f, Mathf.Clamp(duration * 0.4f, 3f, 6f));
                    NativeImpact.SukunaDomain(pos, radius, duration, target);
                    break;
            }
        }

        // ---- shared local helpers ------------------------------------------

        /// <summary>The impact on a struck location: shockwave + cracks + dust + sparks + flash + a camera kick.</summary>
        private static void Impact(Vector3 pos, float radius, Color c, float lightK, float shake)
        {
            // Radius is floored at 2 so that every size, crack count and spark spread below stays
            // non-trivial for small or zero radii.
            radius = Mathf.Max(2f, radius);
            NativeImpact.Shockwave(pos, radius, c, 0.7f, 0.06f);
            // Crack count follows radius but stays between 5 and 11: radius 2 gives 5, radius 10
            // gives 8, and anything from about radius 13 up gives 11.
            NativeImpact.Cracks(pos, radius * 0.8f, Mathf.Clamp(Mathf.RoundToInt(radius * 0.8f), 5, 11));
            NativeImpact.Dust(pos, radius * 0.5f);
            NativeImpact.Sparks(pos + Vector3.up * 0.5f, c, 30, radius * 1.6f);
            // lightK only scales the light intensity (3 × lightK); the light range is 3 × radius
            // with a minimum of 10.
            NativeImpact.Flash(pos + Vector3.up * 1.5f, c, Mathf.Max(10f, radius * 3f), 3f * lightK, 0.5f);
            CamShake.KickAt(pos, shake);
        }

        /// <summary>Dismantle "cut": a RED cross-slash sprite across the cut line + ground cracks along it.</summary>
        private static void Slash(Vector3 a, Vector3 b)
        {
            Vector3 mid = ((a + b) * 0.5f) + (Vector3.up * 1.1f);
            Vector3 along = b - a;
            float len = along.magnitude;
            // A cut shorter than 0.1 draws nothing at all, no sound from here, no cracks, no
            // shake. It also avoids dividing by a near-zero length on the next line.
            if (len < 0.1f) return;
            along /= len;
            // Roll the sheet so the stroke runs ALONG the on-screen motion direction of the cut: the
            // angle of the motion in screen space is atan2(along·up, along·right); the mark is tilted ~35° off.
            float roll = 0f;
            Camera cam = Camera.main;
            // Without a main camera the roll stays 0. The screen angle is measured from camera
            // right toward camera up, then taken 35 degrees back to match the slant drawn into the
            // sheets. A cut moving straight screen-right gives -35.
            if (cam) roll = Mathf.Atan2(Vector3.Dot(along, cam.transform.up), Vector3.Dot(along, cam.transform.right)) * Mathf.Rad2Deg - 35f;
            // The sprite is 45% of the cut length, clamped to 5–16: a 20-unit cut gives 9.
            float width = Mathf.Clamp(len * 0.45f, 5f, 16f);
            FlipVfx.Spawn(SlashSheets[UnityEngine.Random.Range(0, SlashSheets.Length)], mid, width, 1.0f,
                new FlipOpts { Additive = false, FadeIn = 0.02f, FadeOut = 0.30f, Roll = roll, Tint = new Color(1f, 0.85f, 0.85f, 1f) });
            // a needle cloud crossing it, facing the camera.
            FlipVfx.Spawn("needlesr", mid, width * 1.2f, 0.9f,
                new FlipOpts { Additive = false, FadeIn = 0.05f, FadeOut = 0.4f, Face = FlipFace.CameraYaw, Tint = new Color(1f, 0.8f, 0.8f, 1f) });
            NativeImpact.CracksAlong(a, b, 6f, 8);
            NativeImpact.Dust((a + b) * 0.5f, 2.4f);
            NativeImpact.Sparks(mid, RedC, 26, 8f);
            NativeImpact.Flash(mid, RedC, 14f, 2.2f, 0.35f);
            CamShake.KickAt((a + b) * 0.5f, 0.4f);
        }
    }
}
