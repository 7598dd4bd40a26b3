/*
 * Holds one shared camera offset value, which stays zero until something assigns it.
 */
using JujutsuValheim.Npc;
using JujutsuValheim.Techniques;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    /// <summary>領域展開時的鏡頭偏移。</summary>
    public static class DomainCamera
    {
        public static float Offset;
    }
}
