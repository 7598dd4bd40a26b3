/*
 * The jjk_ping console command prints a fixed status line if a console instance exists, then asks
 * NetworkProbe to send a ping.
 */
using Jotunn.Entities;
using JujutsuValheim.Networking;

namespace JujutsuValheim.Core
{
    /// <summary>In-game console proof that the plugin's network RPCs are reachable.</summary>
    public class PingCommand : ConsoleCommand
    {
        public override string Name { get { return "jjk_ping"; } }
        public override string Help { get { return "Jujutsu Valheim: check plugin + network RPC"; } }
        public override void Run(string[] args)
        {
            Console.instance?.Print("[JJK] Jujutsu Valheim 1.1.0 OK");
            // This runs even when there is no console to print to.
            NetworkProbe.SendPing();
        }
    }
}
