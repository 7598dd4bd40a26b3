/*
 * Holds one global on/off flag for infinite mode, off by default.
 */
namespace JujutsuValheim.Core
{
    public static class JJKCheat
    {
        /// <summary>無限模式開關。</summary>
        public static bool Infinite;
    }
}
