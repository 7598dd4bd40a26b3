/*
 * A console command, jjk_sukuna, for testing the Sukuna fight. With no argument it spawns the
 * registered JJK_Sukuna prefab 12 m in front of the local player, on solid ground and facing the
 * player. "strength" sets or clears FingerWorld.DebugOverride, and "pos" prints stored positions.
 * Any other first word is passed unchanged to the Debug method of the nearest live SukunaBoss.
 */
using Jotunn.Entities;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    public class SukunaCommand : ConsoleCommand
    {
        public override string Name => "jjk_sukuna";
        public override string Help => "Jujutsu Valheim: spawn Sukuna (testing); args: strength N|pos|kill|hp30|hp60|shadow|dismantle|cleave|fire|world|domain|nue|blood|reverse|maho|wheel|status|pose_dismantle|pose_fire|pose_world|pose_shadow|pose_punchR|pose_punchL|domainfx";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // Every branch, the debug queries included, needs a local player.
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            if (args == null || args.Length == 0)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("JJK_Sukuna") : null;
                if (!prefab) { Console.instance?.Print("[JJK] Sukuna prefab not registered (see LogOutput.log)"); return; }
                Vector3 pos = p.transform.position + p.transform.forward * 12f;
                pos.y = GroundUtil.Solid(pos);
                // Looks back along the player's forward, so the spawned boss faces the player.
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
                Console.instance?.Print("[JJK] Sukuna spawned (fight starts in 4s)");
                return;
            }
            if (args[0] == "strength")
            {
                // A missing or non-integer number gives -1, which is reported as "off".
                int n = args.Length > 1 && int.TryParse(args[1], out int v) ? v : -1;
                FingerWorld.DebugOverride = n;
                Console.instance?.Print("[JJK] finger count override = " + (n < 0 ? "off" : n.ToString()) + "（下次開戰生效）");
                return;
            }
            if (args[0] == "pos")
            {
                Console.instance?.Print("[JJK] Sukuna world position: " + FingerWorld.SukunaPos + "；手指 1 座標：" + (FingerWorld.Positions.Count > 0 ? FingerWorld.Positions[0].ToString() : "?"));
                return;
            }

            SukunaBoss s = null;
            float best = float.MaxValue;
            // Picks the boss closest to the player; on equal distance the earlier one is kept.
            foreach (var b in Live<SukunaBoss>.Snapshot())
            {
                float d = Vector3.Distance(p.transform.position, b.transform.position);
                if (d < best) { best = d; s = b; }
            }
            // Only args[0] is passed on; further words are ignored here.
            Console.instance?.Print(s ? "[JJK] " + s.Debug(args[0]) : "[JJK] no Sukuna found (use jjk_sukuna)");
        }
    }
}
