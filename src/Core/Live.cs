using System.Collections.Generic;

namespace JujutsuValheim.Core
{
    // Live registry of components of one type.
    public static class Live<T> where T : UnityEngine.Component
    {
        /// <summary>
        /// This list is shared and mutable. Iterate over Snapshot() rather than over this list
        /// while components may register or unregister.
        /// </summary>
        public static readonly List<T> All = new List<T>();

        /// <summary>
        /// Unity's bool conversion skips null and destroyed components. Contains keeps adds
        /// idempotent, at a linear scan per call.
        /// </summary>
        public static void Add(T c) { if (c && !All.Contains(c)) All.Add(c); }
        public static void Remove(T c) { All.Remove(c); }

        /// <summary>Returned copy with destroyed entries pruned (safe to iterate while components
        /// add/remove).</summary>
        public static T[] Snapshot()
        {
            // This drops entries destroyed without a matching Remove, using Unity's destroyed
            // check rather than a reference null test.
            All.RemoveAll(c => !c);
            return All.ToArray();
        }
    }
}
