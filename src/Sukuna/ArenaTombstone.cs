using HarmonyLib;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    // When a player dies inside the city arena, tombstones near the death spot
    // are moved to the spawn point. The prefix records where the player stood
    // before the tombstone is created.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class ArenaTombstone
    {
        /// <summary>
        /// Position is taken before the original method runs, which is where the tombstone is
        /// spawned.
        /// </summary>
        static void Prefix(Player __instance, out Vector3 __state)
            => __state = __instance.transform.position;

        static void Postfix(Player __instance, Vector3 __state)
        {
            if (!CityArena.Contains(__state))
                return;

            Vector3 floor = JujutsuValheim.Fingers.SukunaLoadCover.SpawnHome();

            int moved = 0;
            foreach (TombStone ts in UnityEngine.Object.FindObjectsOfType<TombStone>())
            {
                // Only tombstones within 30 units (900 squared) of the death spot are moved.
                if (!ts || (ts.transform.position - __state).sqrMagnitude > 900f) continue;
                var znv = ts.GetComponent<ZNetView>();
                // Non-owners skip networked tombstones, since their position writes would not
                // hold; unnetworked ones are moved locally.
                if (znv && znv.IsValid() && !znv.IsOwner()) continue;

                ts.transform.position = floor;
                var rb = ts.GetComponent<Rigidbody>();
                if (rb) { rb.position = floor; rb.velocity = Vector3.zero; }
                // The ZDO position is updated too so other clients and reloads see the new
                // location.
                if (znv && znv.IsValid()) znv.GetZDO().SetPosition(floor);
                moved++;
            }

            Log.Info("Died in city arena: " + moved
                + " tombstone(s) moved to spawn " + floor);
        }
    }
}
