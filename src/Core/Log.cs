/*
 * Adds a tag to each message and passes it to the BepInEx log source stored by Init; calls made
 * before Init do nothing.
 */
using BepInEx.Logging;
using JujutsuValheim.Configuration;

namespace JujutsuValheim.Core
{
    /// <summary>Thin wrapper that funnels plugin logs through BepInEx.</summary>
    public static class Log
    {
        private static ManualLogSource _src;

        /// <summary>
        /// Nothing else ever sets the source, so call this once at startup before logging.
        /// </summary>
        public static void Init(ManualLogSource src) { _src = src; }

        public static void Info(string m) { _src?.LogInfo("[JJK] " + m); }
        public static void Warn(string m) { _src?.LogWarning("[JJK] " + m); }
        public static void Error(string m) { _src?.LogError("[JJK] " + m); }
        public static void Debug(string m)
        {
            // Debug output is dropped while the config entry is unset or false.
            if (JJKConfig.DebugLogging != null && JJKConfig.DebugLogging.Value) _src?.LogInfo("[JJK][DBG] " + m);
        }
    }
}
