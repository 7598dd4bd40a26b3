/*
 * Declares two enums for effects: FlipFace lists four facing modes, and VfxKind names effect and
 * sound cue kinds.
 */
using JujutsuValheim.Audio;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Npc;
using JujutsuValheim.Techniques;
using JujutsuValheim.UI;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    public enum FlipFace { Camera, CameraYaw, Flat, Line }

    public enum VfxKind
    {
        /// <summary>
        /// Blue is set to 1, so the later members count up from there and none has the value 0.
        /// </summary>
        Blue = 1, BlueOrb, BlueCharge, ChargeStop, RedCharge, RedOrb, RedBurst, PurpleOrb, Fusion,
        Domain, PurpleBlast, BlackFlash, Heal, BlackSpark, Ascend, TeleLine, TeleLineWorld,
        TeleCircle, FireOrb, FireBurst, Slash, Beam, Shadow, Dust, DomainRed, Sfx, FireOrbSfx, Thunder, BloodBeam,
        Cleave, DuelClash, DuelBeams, DuelRift, MahoSlam, DuelSmash, SlashBlockable, SlashUnblockable, Hit
    }
}
