using Jotunn.Entities;

namespace JujutsuValheim.Core
{
    /// <summary>In-game console toggle 'jjk_nocd': no cooldowns and no cursed energy cost, for testing.</summary>
    public class NoCooldownCommand : ConsoleCommand
    {
        public override string Name { get { return "jjk_nocd"; } }
        public override string Help { get { return "Jujutsu Valheim: toggle infinite cooldown and cursed energy for testing"; } }
        public override void Run(string[] args)
        {
            // This flips one static flag for the whole process, so running the command twice turns
            // test mode off again.
            JJKCheat.Infinite = !JJKCheat.Infinite;
            // The null check lets the command run without throwing when no console instance
            // exists.
            Console.instance?.Print("[JJK] test mode (no cooldown, no CE cost): " + (JJKCheat.Infinite ? "ON" : "OFF"));
        }
    }
}
