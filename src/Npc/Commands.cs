/*
 * Three Jotunn console commands for testing: one spawns the Gojo prefab in front of the local
 * player, one writes a one-line structure summary of named prefabs to the log, and one passes an
 * action word to the nearest live GojoBoss. Results and errors are printed to the in-game console
 * when Console.instance exists.
 */
namespace JujutsuValheim.Npc;

using Jotunn.Entities;
using JujutsuValheim.Core;
using UnityEngine;

/// <summary>
///     Console command for local testing: 'jjk_gojo' in the in-game console spawns the Gojo NPC in front of you.
/// </summary>
public class SpawnGojoCommand : ConsoleCommand
{
    public override string Name => "jjk_gojo";
    public override string Help => "Jujutsu Valheim: spawn the Gojo NPC in front of you (testing)";

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (!p)
        {
            Console.instance?.Print("[JJK] no local player");
            return;
        }

        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("JJK_Gojo") : null;
        if (!prefab)
        {
            Console.instance?.Print("[JJK] Gojo prefab not registered (see LogOutput.log)");
            return;
        }


        // The NPC appears 3 m ahead of the player, turned to face the player.
        Vector3 pos = p.transform.position + p.transform.forward * 3f;
        Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
        Console.instance?.Print("[JJK] Gojo spawned");
    }
}

/// <summary>
///     Reverse-engineering helper: dumps a prefab's structure (components, renderers, animator parameters) to
///     LogOutput.log. Usage: 'jjk_probe Player Haldor Goblin' or just 'jjk_probe' for a default set.
/// </summary>
public class ProbePrefabCommand : ConsoleCommand
{
    private static readonly string[] Defaults =
        ["Player", "Haldor", "Hildir", "Dverger", "DvergerMage", "Draugr", "Draugr_Elite", "Skeleton", "Skeleton_NoArcher", "Goblin", "GoblinShaman", "Greydwarf_Shaman"];
    public override string Name => "jjk_probe";
    public override string Help => "Jujutsu Valheim: dump prefab structure to LogOutput.log (no args = default humanoid list)";

    public override void Run(string[] args)
    {
        // With no arguments, the Defaults list is probed; found counts only the names that
        // resolved to a prefab.
        string[] names = args != null && args.Length > 0 ? args : Defaults;
        int found = 0;
        foreach (string n in names)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(n) : null;
            if (!go)
            {
                Log.Info("PROBE " + n + ": prefab not found");
                continue;
            }

            found++;
            Dump(n, go);
        }

        Console.instance?.Print($"[JJK] probed {found}/{names.Length} prefabs, see LogOutput.log (search PROBE)");
    }

    private static void Dump(string n, GameObject go)
    {
        var sb = new System.Text.StringBuilder();
        var comps = new System.Collections.Generic.SortedSet<string>();
        // Includes inactive children. The SortedSet keeps each component type name once, in sorted
        // order, so duplicates are not counted.
        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            if (c)
            {
                comps.Add(c.GetType().Name);
            }
        }

        sb.Append("PROBE " + n + ": components=[" + string.Join(",", comps) + "]");
        var renderers = new System.Collections.Generic.List<string>();
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers keep their order and duplicates, and skinned ones are tagged "(skin)".
            renderers.Add(r.name + (r is SkinnedMeshRenderer ? "(skin)" : ""));
        }

        sb.Append(" renderers=[" + string.Join(",", renderers) + "]");
        VisEquipment ve = go.GetComponentInChildren<VisEquipment>(true);
        // Reports 0 models when m_models is null.
        sb.Append(" VisEquipment=" + (!ve ? "no" : "yes models=" + (ve.m_models != null ? ve.m_models.Length : 0)));
        var ch = go.GetComponent<Character>();
        if (ch)
        {
            sb.Append($" Character(hp={ch.m_health}, faction={ch.m_faction}, boss={ch.m_boss}, name={ch.m_name})");
        }

        var anim = go.GetComponentInChildren<Animator>(true);
        // Animator parameters are listed only when a controller is assigned.
        if (anim && anim.runtimeAnimatorController != null)
        {
            var ps = new System.Collections.Generic.List<string>();
            foreach (AnimatorControllerParameter p in anim.parameters)
            {
                ps.Add(p.name);
            }

            sb.Append(" animParams=[" + string.Join(",", ps) + "]");
        }

        Log.Info(sb.ToString());
    }
}

/// <summary>
///     Boss test command: runs a debug action on the nearest Gojo boss.
/// </summary>
public class BossDebugCommand : ConsoleCommand
{
    public override string Name => "jjk_boss";
    public override string Help => "Jujutsu Valheim: boss test, jjk_boss start|fight|kill|heal|reset|hp60|hp30|status";

    public override void Run(string[] args)
    {
        // The action defaults to "status".
        string action = args != null && args.Length > 0 ? args[0] : "status";
        GojoBoss nearest = null;
        float best = float.MaxValue;
        Player p = Player.m_localPlayer;
        foreach (GojoBoss boss in Live<GojoBoss>.Snapshot())
        {
            // Without a local player every distance is 0, and the strict comparison keeps the
            // first boss in the snapshot.
            float dist = p ? Vector3.Distance(p.transform.position, boss.transform.position) : 0f;
            if (dist < best)
            {
                best = dist;
                nearest = boss;
            }
        }

        Console.instance?.Print(nearest ? "[JJK] " + nearest.Debug(action) : "[JJK] no Gojo boss found (use jjk_gojo)");
    }
}
