/*
 * Runs a console command that gives the local player the finger item and the set of Sukuna pieces,
 * teleports them to a finger location or toward Sukuna, or prints collection progress. The first
 * argument picks the action and defaults to status. The second argument is parsed as a count or a
 * 1-based index and defaults to 1. The teleport and status actions read their positions and
 * counters from FingerWorld.
 */
using JujutsuValheim.Sukuna;
using Jotunn.Entities;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    public class FingerCommand : ConsoleCommand
    {
        public override string Name => "jjk_finger";
        public override string Help => "Jujutsu Valheim: jjk_finger set | give N | tp N | sukuna | status";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (!p) { Console.instance?.Print("[JJK] no local player"); return; }
            string cmd = args != null && args.Length > 0 ? args[0] : "status";
            // A missing or non-numeric second argument falls back to 1, so "give abc" gives one
            // finger.
            int n = args != null && args.Length > 1 && int.TryParse(args[1], out var v) ? v : 1;

            switch (cmd)
            {
                case "set":
                    string[] pieces = { "JJK_SukunaRobe", "JJK_SukunaLegs", "JJK_SukunaBlade" };
                    foreach (var pc in pieces)
                    {
                        var it = p.GetInventory().AddItem(pc, 1, 1, 0, 0L, "", false, false);
                        // Equip errors are swallowed, so the other pieces and the three fingers
                        // are still added. A null result from AddItem skips equipping.
                        if (it != null) { try { p.EquipItem(it, true); } catch { } }
                    }
                    for (int i = 0; i < 3; i++) p.GetInventory().AddItem("JJK_SukunaFinger", 1, 1, 0, 0L, "", false, false);
                    Console.instance?.Print("[JJK] Sukuna set equipped + 3 fingers");
                    break;
                case "give":
                    for (int i = 0; i < n; i++) p.GetInventory().AddItem("JJK_SukunaFinger", 1, 1, 0, 0L, "", false, false);
                    Console.instance?.Print($"[JJK] gave {n} finger(s)");
                    break;
                case "tp":
                    var pos = FingerWorld.Positions;
                    // N is 1-based: "tp 1" reads Positions[0], and the upper bound is however many
                    // positions FingerWorld holds.
                    if (n < 1 || n > pos.Count) { Console.instance?.Print("[JJK] N = 1~20"); return; }
                    var target = pos[n - 1];
                    // The stored y is discarded, and the player lands 1 m above the solid ground
                    // at that x/z.
                    target.y = ZoneSystem.instance.GetSolidHeight(target) + 1f;
                    p.TeleportTo(target, p.transform.rotation, true);
                    Console.instance?.Print($"[JJK] teleport to finger {n} {target}");
                    break;
                case "sukuna":
                    // Stamps the challenge deadline 180 seconds past the current game time before
                    // either teleport branch runs.
                    SukunaSpawner.ChallengeUntil = Time.time + 180f;
                    if (CityArena.Active)
                    {
                        CityArena.Enter(p);
                        Console.instance?.Print("[JJK] teleport into Sukuna city arena");
                    }
                    else
                    {
                        var sp = FingerWorld.SukunaPos;
                        // Offsets 30 m along X before the height sample, so the landing height
                        // belongs to the offset point.
                        sp += new Vector3(30f, 0f, 0f);
                        sp.y = ZoneSystem.instance.GetSolidHeight(sp) + 1f;
                        p.TeleportTo(sp, p.transform.rotation, true);
                        Console.instance?.Print($"[JJK] teleport near Sukuna {sp}");
                    }
                    break;
                default:
                    // Reached by "status" and by any word that matches no case.
                    Console.instance?.Print($"[JJK] collected {FingerWorld.Collected}/20 (stored {FingerWorld.Stored}, fed {FingerWorld.Fed}), carried {FingerWorld.Carried(p)}, strength {FingerWorld.Strength:0.00}");
                    break;
            }
        }
    }
}
