/*
 * Keeps one boss at a stored world position while the local player is within 150 m of it. Update
 * runs every three seconds: it moves bosses into the city arena, removes unchallenged bosses
 * outside it, waits out a respawn delay counted in game days, and respawns a boss that has gone
 * missing. Global keys record the spawn and the day of death, and spawning happens only inside a
 * challenge window.
 */
using HarmonyLib;
using JujutsuValheim.Fingers;
using System.Collections.Generic;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    internal class SukunaSpawner : MonoBehaviour
    {
        public const string SpawnedKey = "jjk_sk_spawned";
        public const string DeadPrefix = "jjk_sk_dead_";
        private float _next;
        private float _missing;
        public static float NoRespawnUntil;
        public static float ChallengeUntil;
        /// <summary>
        /// Setting ChallengeUntil = Time.time + n opens an n-second window.
        /// </summary>
        public static bool Challenged => Time.time < ChallengeUntil;

        private static float _zdoNext;
        private static bool _zdoHit;

        /// <summary>
        /// Scans for network objects of the JJK_Sukuna prefab at most once every 20 seconds and
        /// otherwise returns the cached result. The iterative query is repeated until it reports
        /// completion, up to 200 rounds.
        /// </summary>
        private static bool ZdoExists()
        {
            if (Time.time < _zdoNext) return _zdoHit;
            _zdoNext = Time.time + 20f;
            try
            {
                var all = new List<ZDO>();
                int c = 0;
                for (int c0 = 0; c0 < 200 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("JJK_Sukuna", all, ref c); c0++) { }
                _zdoHit = all.Count > 0;
                return _zdoHit;
            }
            catch { return false; }
        }

        /// <summary>
        /// For keys jjk_sk_dead_12 and jjk_sk_dead_30 this returns 30. Non-integer suffixes are
        /// skipped, and the result is −1 when there is no such key or no ZoneSystem.
        /// </summary>
        private static int DeadDay()
        {
            int best = -1;
            if (ZoneSystem.instance == null) return best;
            foreach (var k in ZoneSystem.instance.GetGlobalKeys())
                if (k.StartsWith(DeadPrefix) && int.TryParse(k.Substring(DeadPrefix.Length), out int d) && d > best) best = d;
            return best;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 3f;
            if (Time.time < NoRespawnUntil) return;
            var p = Player.m_localPlayer;
            if (!p || !ZoneSystem.instance || !ZNetScene.instance || WorldGenerator.instance == null || p.IsDead()) return;
            var prefab = ZNetScene.instance.GetPrefab("JJK_Sukuna");
            if (!prefab) return;
            var pos = FingerWorld.SukunaPos;
            if (pos == Vector3.zero) return;
            // Leaving the range resets the missing timer, so absence is only counted while the
            // player is close by.
            if ((new Vector2(p.transform.position.x, p.transform.position.z)
                - new Vector2(pos.x, pos.z)).sqrMagnitude > 150f * 150f) { _missing = 0f; return; }

            if (CityArena.Active && CityArena.Built)
                foreach (var b in Live<SukunaBoss>.Snapshot()) b.RelocateToArena();
            if (!Challenged)
                foreach (var b in Live<SukunaBoss>.Snapshot())
                    if (b && !b.Fighting && !CityArena.Contains(b.transform.position))
                    {
                        var nv = b.GetComponent<ZNetView>();
                        // Only the owner of the network object destroys it and clears the spawned
                        // key.
                        if (nv && nv.IsValid() && nv.IsOwner())
                        {
                            Log.Info("Wild Sukuna removed (no challenge)");
                            ZNetScene.instance.Destroy(b.gameObject);
                            ZoneSystem.instance.RemoveGlobalKey(SpawnedKey);
                        }
                    }
            int deadDay = DeadDay();
            if (deadDay >= 0)
            {
                // With a death on day 30 and RespawnDays 3, this returns through day 32. Without
                // EnvMan the day counts as 0, so the spawner keeps waiting.
                if ((EnvMan.instance ? EnvMan.instance.GetDay() : 0) < deadDay + SukunaConfig.RespawnDays.Value) return;
                // The key list is copied first because keys are removed inside the loop.
                foreach (var k in new List<string>(ZoneSystem.instance.GetGlobalKeys()))
                    if (k.StartsWith(DeadPrefix)) ZoneSystem.instance.RemoveGlobalKey(k);
                ZoneSystem.instance.RemoveGlobalKey(SpawnedKey);
            }
            if (ZoneSystem.instance.GetGlobalKey(SpawnedKey))
            {
                if (Live<SukunaBoss>.Snapshot().Length > 0 || ZdoExists()) { _missing = 0f; return; }
                // Each tick with the key set but no boss found adds 3. On the third such tick in a
                // row (3, 6, 9) the boss is respawned.
                _missing += 3f;
                if (_missing < 9f) return;
                _missing = 0f;
                Log.Warn("Sukuna missing at his location, respawning");
            }
            if (!Challenged) return;
            if (CityArena.Active)
            {
                if (!CityArena.Ensure()) return;
                pos = CityArena.SukunaSpawn;
            }
            else
            {
                pos.y = ZoneSystem.instance.GetSolidHeight(pos);
            }
            ZoneSystem.instance.SetGlobalKey(SpawnedKey);
            Instantiate(prefab, pos, Quaternion.identity);
            Log.Info("Sukuna spawned at his world location " + pos);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class SukunaDeathPatch
    {
        static void Postfix(Character __instance)
        {
            var s = __instance ? __instance.GetComponent<SukunaBoss>() : null;
            if (s != null) s.OnDied();
        }
    }
}
