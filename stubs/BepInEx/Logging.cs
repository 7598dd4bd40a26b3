// Stand-in for BepInEx's logging: a named log source that prints each line to standard output.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}
