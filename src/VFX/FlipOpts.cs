/*
 * Holds the settings for one flipbook sprite spawn that FlipOverlay builds and hands to
 * FlipVfx.Spawn; unset fields keep defaults such as a white tint and one loop.
 */
using UnityEngine;

namespace JujutsuValheim.VFX
{
    /// <summary>Options for one flipbook sprite spawn.</summary>
    public class FlipOpts
    {
        public FlipFace Face;
        /// <summary>
        /// Layered adds 67 per extra layer to Roll and 0.37 to Phase.
        /// </summary>
        public float Roll;
        public Vector3? MoveTo;
        public float MoveDelay;
        public int FirstFrame;
        public float Aspect;
        public float Phase;
        public float TrailLen;
        public bool AlongMove;
        public float RollBias;
        public float AlongOffset;
        public bool Additive = true;
        public Color Tint = Color.white;
        public float FadeIn = 0.08f;
        public float FadeOut = 0.25f;
        public float Loops = 1f;
        public int LastFrame = -1;
    }
}
