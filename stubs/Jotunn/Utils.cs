// Stand-in for Jotunn's utilities: the network compatibility attribute (read by nobody here) and the library's log.
using System;
using BepInEx.Logging;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute { public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { } }
}

namespace Jotunn
{
    /// <summary>Jotunn's own log, printed like every BepInEx log source.</summary>
    internal static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}
