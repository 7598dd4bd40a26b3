/*
 * Constant identity strings for the plugin: unique id, display name and version.
 */
namespace JujutsuValheim.Core
{
    public static class PluginInfo
    {
        public const string Guid = "lime.jujutsuvalheim";
        public const string Name = "Jujutsu Valheim";
        public const string Version = "1.1.0";
    }
}
