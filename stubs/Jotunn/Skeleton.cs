// Stand-in for the Jotunn library: type skeletons, filled from the mod's callers.
using System;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
    public class CustomItem { }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute { public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { } }
}
namespace Jotunn { internal static class NamespaceMarker { } }
namespace Jotunn.Managers { internal static class NamespaceMarker { } }
namespace Jotunn.Configs { internal static class NamespaceMarker { } }
