/*
 * Finds vanilla prefabs in ZNetScene by name and spawns local, visual-only copies of them. Get
 * resolves a prefab from an exact-name list or a substring search and caches each result, misses
 * included, under a key built from its arguments. Spawn instantiates under an inactive holder,
 * strips Aoe, Projectile, ZSync and ZNetView components, then activates the copy at the target and
 * schedules its destruction. Thunder and Blood combine the two, and Find with the jjk_find command
 * lists matching names.
 */
using System;
using System.Collections.Generic;
using JujutsuValheim.Core;
using Jotunn.Entities;
using UnityEngine;

namespace JujutsuValheim.VFX;

/// <summary>
/// Vanilla effect reuse: vanilla ZNetScene prefabs (lightning, shockwaves, blood...) are instantiated
/// locally; Aoe/Projectile/ZSync/ZNetView components are removed so only the visuals remain.
/// </summary>
public static class VanillaFx
{
    /// <summary>
    /// Null is stored for misses, so a failed lookup is not searched again for the same arguments.
    /// </summary>
    static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();

    // Exact candidate names for the vanilla lightning effect.
    static readonly string[] ThunderExact =
        { "fx_Lightning", "lightningAOE", "fx_lightning", "Lightning", "fx_eikthyr_forwardshockwave", "fx_Eikthyr_lightning" };

    /// <summary>All prefab names in ZNetScene that contain the substring (for dev reference).</summary>
    public static List<string> Find(string sub, int max = 60)
    {
        var outp = new List<string>();
        var zns = ZNetScene.instance;
        // Without a loaded scene the result is an empty list.
        if (zns == null || zns.m_prefabs == null) return outp;
        foreach (var p in zns.m_prefabs)
        {
            if (!p) continue;
            if (p.name.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                outp.Add(p.name);
                // Stops at max matches in ZNetScene's prefab order.
                if (outp.Count >= max) break;
            }
        }
        return outp;
    }

    /// <summary>Find by exact name list, then by "contains" (with optional prefix).</summary>
    public static GameObject Get(string[] exact, string contains = null, string prefix = null)
    {
        var zns = ZNetScene.instance;
        if (!zns) return null;
        // Exact {"a","b"}, contains "lightning", prefix "fx_" give the key "a|b#lightning#fx_"; a
        // null contains or prefix leaves that part empty.
        string k = string.Join("|", exact) + "#" + contains + "#" + prefix;
        if (Cache.TryGetValue(k, out var cached)) return cached;

        GameObject found = null;
        // Exact names are tried in order and the first one found wins.
        foreach (var n in exact)
        {
            var p = zns.GetPrefab(n);
            if (p) { found = p; break; }
        }
        if (!found && !string.IsNullOrEmpty(contains))
        {
            foreach (var p in zns.m_prefabs)
            {
                if (!p) continue;
                // Case-insensitive substring match, also filtered by prefix when one is given; the
                // first match in prefab order wins.
                if (p.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (string.IsNullOrEmpty(prefix) || p.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    found = p; break;
                }
            }
        }
        Cache[k] = found;
        Log.Info("VanillaFx: '" + k + "' -> " + (found ? found.name : "(not found)"));
        return found;
    }

    /// <summary>Instantiate the prefab as an effect only: no network sync, no damage, no projectile.</summary>
    public static GameObject Spawn(GameObject prefab, Vector3 pos, float scale = 1f, float life = 5f)
    {
        if (!prefab) return null;
        try
        {
            // The copy is created under an inactive parent, so its scripts do not start until the
            // unwanted components are gone.
            var holder = new GameObject("JJK_VfxHolder");
            holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(prefab, holder.transform);

            foreach (var a in go.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(a);
            foreach (var p in go.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.Destroy(p);
            // Remove network synchronization components manually before destroying ZNetView to avoid null registration errors.
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (c && c.GetType().Name.StartsWith("ZSync")) UnityEngine.Object.DestroyImmediate(c);
            // ZNetView goes last and, like the ZSync components, is removed immediately so none of
            // them remain when the copy is activated.
            foreach (var nv in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nv);

            go.transform.SetParent(null, false);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * scale;
            go.SetActive(true);
            // The holder is empty after the copy is moved out; the copy itself lives for life
            // seconds.
            UnityEngine.Object.Destroy(holder);
            UnityEngine.Object.Destroy(go, life);
            return go;
        }
        catch (Exception e)
        {
            // On failure callers receive null.
            Log.Warn("VanillaFx spawn failed (" + prefab.name + "): " + e.Message);
            return null;
        }
    }

    public static GameObject Thunder(Vector3 pos, float scale = 1.5f)
    {
        // Tries prefab names containing "lightning" that start with "fx_" first, then any name
        // containing "lightning".
        var p = Get(ThunderExact, "lightning", "fx_") ?? Get(ThunderExact, "lightning");
        // The candidate name lists are logged only on the first call.
        if (!_logged)
        {
            _logged = true;
            Log.Info("VanillaFx lightning candidates: " + string.Join(", ", Find("lightning", 30)) +
                     " | thunder: " + string.Join(", ", Find("thunder", 30)) +
                     " | shockwave: " + string.Join(", ", Find("shockwave", 30)) +
                     " | blood: " + string.Join(", ", Find("blood", 40)));
        }
        return Spawn(p, pos, scale, 5f);
    }
    static bool _logged;

    public static GameObject Blood(Vector3 pos, float scale = 1.6f)
    {
        var p = Get(new[] { "fx_BloodSplat", "fx_blood_splat", "fx_Blood" }, "blood", "fx_");
        return Spawn(p, pos, scale, 4f);
    }
}

public class FindPrefabCommand : ConsoleCommand
{
    public override string Name => "jjk_find";
    public override string Help => "Jujutsu Valheim: list vanilla prefab names containing a keyword, jjk_find lightning";
    public override void Run(string[] args)
    {
        // The first argument is the keyword; without one only the usage line is printed.
        if (args == null || args.Length == 0) { Console.instance?.Print("[JJK] usage: jjk_find <keyword>"); return; }
        // Results are capped at 80 names.
        var r = VanillaFx.Find(args[0], 80);
        Log.Info("jjk_find " + args[0] + ": " + string.Join(", ", r));
        Console.instance?.Print("[JJK] " + r.Count + " matches: " + string.Join(", ", r));
    }
}
