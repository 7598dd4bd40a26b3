using System.IO;
using Xunit;

// The mod keeps static state and the game is booted once per test run, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JujutsuValheim.Tests
{
    /// <summary>The game booted once through the host's own boot step, with everything printed kept.</summary>
    public static class TestGame
    {
        static readonly StringWriter Log = new StringWriter();

        static TestGame()
        {
            System.Console.SetOut(TextWriter.Synchronized(Log));
            // The game loads the player saved by an earlier run (Game.SavePlayerProfile); every run starts fresh.
            string save = Path.Combine(Directory.GetCurrentDirectory(), "characters", "Player.fch");
            if (File.Exists(save)) File.Delete(save);
            Host.Boot();
        }

        public static string Output { get { lock (Log) return Log.ToString(); } }

        /// <summary>Types the lines into the host as a user does; returns what they printed.</summary>
        public static string Type(params string[] lines)
        {
            int mark = Output.Length;
            foreach (var line in lines) Host.Line(line);
            return Output.Substring(mark);
        }

        public static Player Player => Player.m_localPlayer;
    }
}
