using System.IO;

namespace JujutsuValheim.Core
{
    /// <summary>
    /// Resolves bundled files: first next to this plugin DLL (in its models folder or beside it),
    /// then the dev path.
    /// </summary>
    public static class LocalAssets
    {
        public const string Dev = @"E:\Download\valhiem mod\";
        /// <summary>
        /// When no directory can be derived this is empty, so the first two candidates become paths
        /// relative to the working directory.
        /// </summary>
        private static string Plugin => System.IO.Path.GetDirectoryName(typeof(LocalAssets).Assembly.Location) ?? "";

        /// <summary>
        /// Search order is the models subfolder, then the plugin folder, then Dev. If nothing
        /// exists it still returns the Dev path, so callers may receive a missing file.
        /// </summary>
        public static string Path(string rel)
        {
            string[] cands = {
                System.IO.Path.Combine(Plugin, "models", rel),   // bundled next to dll
                System.IO.Path.Combine(Plugin, rel),
                Dev + rel
            };
            foreach (string c in cands) if (File.Exists(c)) return c;
            return Dev + rel;
        }

        /// <summary>
        /// Search order here is the plugin folder first, then models, unlike Path.
        /// </summary>
        public static string Dir(string rel)
        {
            string[] cands = {
                System.IO.Path.Combine(Plugin, rel),
                System.IO.Path.Combine(Plugin, "models", rel),
                Dev + rel
            };
            foreach (string c in cands) if (Directory.Exists(c)) return c;
            return Dev + rel;
        }
    }
}
