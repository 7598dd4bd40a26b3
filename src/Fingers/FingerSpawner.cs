/*
 * Every 1.5 s, Update checks each finger site against the local player's horizontal distance. It
 * refreshes map pins, marks as picked any tagged finger found in the player's inventory, and shows
 * a red beam beacon while the player is within 450 m of a site that still has an unpicked finger.
 * Within 60 m it places a chest holding that site's unpicked fingers once per session, or adopts a
 * suitable existing chest. Picked state lives in world global keys behind FingerWorld, while the
 * spawner caches chests, beacon positions and beacon objects per site. Within 25 m it infers
 * fingers removed from the chest and moves a chest the player cannot reach to their side. Picking
 * fingers calls a biome-based monster wave, and the patches below scale damage and movement by the
 * number of fingers carried.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using JujutsuValheim.Core;
using JujutsuValheim.Networking;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// Places chests holding the finger drops at their sites, keeps their map pins and
    /// beacons up to date and sends a guard wave when a finger is taken.
    /// </summary>
    internal class FingerSpawner : MonoBehaviour
    {
        private readonly Dictionary<int, float> _missing = new Dictionary<int, float>();
        /// <summary>
        /// Entries are never removed, so Update's placement runs at most once per site per session;
        /// later chests only come from EnsureReachable.
        /// </summary>
        private readonly HashSet<int> _chestDone = new HashSet<int>(); // locations already fed
        /// <summary>
        /// Where a site's chest actually stands. When present, the beacon keeps this height and is
        /// rebuilt if it drifts more than 2 m from it.
        /// </summary>
        private readonly Dictionary<int, Vector3> _beaconAt = new Dictionary<int, Vector3>();
        /// <summary>
        /// Live beacon objects per site, destroyed once the site is out of range or has no unpicked
        /// finger.
        /// </summary>
        private readonly Dictionary<int, GameObject> _beacons = new Dictionary<int, GameObject>();
        /// <summary>
        /// Time.time of the next Update pass.
        /// </summary>
        private float _next;
        /// <summary>
        /// When true, SpawnChest places at the given position and skips ClearSpot. Only
        /// EnsureReachable sets it, and only around its own call.
        /// </summary>
        private static bool Exact;
        private static Material _beamMat; // shared by every beacon's beams, so rebuilds create none

        /// <summary>
        /// Monster prefab names per biome. SpawnWave cycles through each array by index, so a
        /// 4-monster wave in the Swamp gives Draugr_Elite, Draugr_Elite, Abomination, Draugr_Elite.
        /// Unlisted biomes use the Meadows entry.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string[]> Guards = new Dictionary<Heightmap.Biome, string[]>
        {
            { Heightmap.Biome.Meadows,     new[] { "Boar", "Boar" } },
            { Heightmap.Biome.BlackForest, new[] { "Troll", "Greydwarf_Elite" } },
            { Heightmap.Biome.Swamp,       new[] { "Draugr_Elite", "Draugr_Elite", "Abomination" } },
            { Heightmap.Biome.Mountain,    new[] { "Wolf", "Wolf", "StoneGolem" } },
            { Heightmap.Biome.Plains,      new[] { "GoblinBrute", "GoblinBrute", "Lox" } },
            { Heightmap.Biome.Mistlands,   new[] { "SeekerBrute", "Gjall" } },
            { Heightmap.Biome.AshLands,    new[] { "Charred_Melee", "Charred_Melee", "Morgen" } },
            { Heightmap.Biome.DeepNorth,   new[] { "Fenring_Cultist", "Fenring_Cultist" } },
        };

        void Update()
        {
            if (Time.time < _next) return;
            // The throttle is reset before the readiness checks, so a pass skipped for a missing
            // game system waits another 1.5 s.
            _next = Time.time + 1.5f;
            var player = Player.m_localPlayer;
            if (!player || !ZoneSystem.instance || !ZNetScene.instance || WorldGenerator.instance == null) return;
            var list = FingerWorld.Positions;
            if (list.Count == 0) return;
            PinTick(list);
            CheckTaken(player);
            for (int site = 0; site < FingerWorld.SiteCount; site++)
            {
                int rep = -1; bool anyMissing = false;
                // rep is the first finger index belonging to the site, and anyMissing is set if
                // any of its fingers is unpicked. For example, a site with fingers 4 and 5 where
                // only 4 is picked gives rep 4 and anyMissing true.
                for (int i = 0; i < list.Count; i++) if (FingerWorld.SiteOf(i) == site) { if (rep < 0) rep = i; if (!FingerWorld.Picked(i)) anyMissing = true; }
                if (rep < 0) continue;
                var pos = list[rep];
                // Horizontal distance only; height is ignored, so a player far above or below the
                // site still counts as near.
                float dist = new Vector2(player.transform.position.x - pos.x, player.transform.position.z - pos.z).magnitude;
                // The beacon sits at the known chest position if there is one, else at the site's
                // first finger position.
                Beacon(site, _beaconAt.TryGetValue(site, out var b) ? b : pos, anyMissing && dist < 450f);
                // CheckTaken has already run this pass, so a finger just moved into the inventory
                // is already picked and not counted again by ChestTaken.
                if (anyMissing && dist < 25f) { ChestTaken(site, pos, list); EnsureReachable(site, pos, list, player); }
                if (!anyMissing || dist > 90f) continue;
                // This global key is set only when a new chest is spawned here.
                var chestKey = "jjk_fc3_" + site;
                if (_chestDone.Contains(site)) continue;
                // Chests are placed only within 60 m, although the loop continues up to 90 m.
                if (dist > 60f) continue;
                // A pre-existing chest already holding a finger needs no more.
                if (ChestNear(pos)) { _chestDone.Add(site); _beaconAt[site] = LastChestPos; Log.Info($"Finger chest {site}: existing chest at {LastChestPos}"); }
                else { _chestDone.Add(site); ZoneSystem.instance.SetGlobalKey(chestKey); _beaconAt[site] = SpawnChest(site, pos, list); }
            }
        }

        /// <summary>
        /// Chest last spawned or found per site. ChestTaken and EnsureReachable check it before
        /// running a physics search, and a destroyed chest reads as false.
        /// </summary>
        static readonly Dictionary<int, Container> _siteChest = new Dictionary<int, Container>();

        /// <summary>Nearest flat terrain spot around the site, else the first ground hit.</summary>
        static Vector3 ClearSpot(Vector3 site)
        {
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
            Vector3 best = Vector3.zero; float bestD = float.MaxValue; // nearest flat terrain patch
            Vector3 fallback = site;
            fallback.y = ZoneSystem.instance.GetGroundHeight(site);
            bool haveFallback = false;
            // Samples rings of radius ring*2 m, out to 14 m. Ring 0 is one sample at the site and
            // ring k has 8k samples, so 225 rays in total.
            for (int ring = 0; ring <= 7; ring++)
            {
                int steps = Mathf.Max(1, ring * 8);
                for (int i = 0; i < steps; i++)
                {
                    float a = i / (float)steps * Mathf.PI * 2f;
                    var p = site + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * ring * 2f;
                    // Casts downward from 120 m above the site's height, up to 300 m, so it finds
                    // ground up to 180 m below the site.
                    if (!Physics.Raycast(new Vector3(p.x, site.y + 120f, p.z), Vector3.down, out var h, 300f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // The first hit of any kind becomes the fallback. If no ray hits, the fallback
                    // stays at the site's ground height.
                    if (!haveFallback) { fallback = h.point; haveFallback = true; }
                    bool terrain = h.collider is TerrainCollider || h.collider.GetComponent<Heightmap>() || h.collider.GetComponentInParent<Heightmap>();
                    // Keeps only terrain whose normal has an up component above 0.8, which means a
                    // slope under about 37 degrees.
                    if (!terrain || Mathf.Abs(Vector3.Dot(h.normal, Vector3.up)) <= 0.8f) continue;
                    float d = ring * 2f;
                    // Because the comparison is strict and radii only grow, the result is the
                    // first accepted sample in the innermost ring that has one.
                    if (d < bestD) { bestD = d; best = h.point; }
                }
            }
            return bestD < float.MaxValue ? best : fallback;
        }

        /// <summary>Containers within r m of pos, searched in a tall vertical capsule.</summary>
        static List<Container> ContainersNear(Vector3 pos, float r)
        {
            var list = new List<Container>();
            // The capsule spans 600 m vertically, covers all layers and includes triggers, so
            // chests on cliffs or in caves above or below are still found.
            foreach (var c in Physics.OverlapCapsule(new Vector3(pos.x, pos.y - 300f, pos.z),
                                                     new Vector3(pos.x, pos.y + 300f, pos.z), r, -1, QueryTriggerInteraction.Collide))
            {
                // One container can own several colliders, so hits are mapped to the parent
                // Container and kept once each.
                var cont = c ? c.GetComponentInParent<Container>() : null;
                if (cont && !list.Contains(cont)) list.Add(cont);
            }
            return list;
        }

        /// <summary>True if a finger chest stands near pos; chests floating above the ground
        /// or covered from above are destroyed so they get placed again.</summary>
        static bool ChestNear(Vector3 pos)
        {
            bool ok = false;
            // The 31 m capsule can catch a chest whose pivot lies farther out, so the 30 m check
            // on the chest position below is the real limit.
            foreach (var c in ContainersNear(pos, 31f))
            {
                if (!c) continue;
                Vector3 cp = c.transform.position;
                // 900 is 30 m squared: chests placed up to 14 m off by ClearSpot or moved next to
                // the player by the reach check still count.
                if (new Vector2(cp.x - pos.x, cp.z - pos.z).sqrMagnitude > 900f) continue;
                float ground = ZoneSystem.instance.GetGroundHeight(cp);
                bool has = false;
                // Only chests holding an item whose drop prefab is JJK_SukunaFinger count; other
                // chests are never destroyed here.
                foreach (var it in c.GetInventory().GetAllItems())
                    if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SukunaFinger") { has = true; break; }
                int coverMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small");
                // Anything solid within 40 m above a point 1.4 m over the chest base marks it as
                // covered.
                bool covered = Physics.Raycast(cp + Vector3.up * 1.4f, Vector3.up, 40f, coverMask, QueryTriggerInteraction.Ignore);
                // For example, a finger chest at y 52 over ground at 50 is 2 m up and gets
                // destroyed. With no acceptable chest left, Update then spawns a new one.
                if (has && (cp.y - ground > 1.5f || covered))
                {
                    Log.Info($"Finger chest at {cp} is buried/covered, re-placing");
                    // Ownership is claimed before ZNetScene destroys the networked object.
                    var nv = c.GetComponent<ZNetView>(); if (nv && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
                }
                else if (has) { ok = true; LastChestPos = cp; }
            }
            return ok;
        }

        /// <summary>
        /// Written only by ChestNear and read by Update right after ChestNear returns true.
        /// </summary>
        static Vector3 LastChestPos;
        /// <summary>
        /// Reflection handles resolved once and reused by PinTick.
        /// </summary>
        static System.Reflection.FieldInfo _pinsF;
        static System.Reflection.FieldInfo _pinNameF;

        /// <summary>Spawns a chest at the site (or exactly at pos) holding every finger of that
        /// site not yet picked; returns where it was placed.</summary>
        static Vector3 SpawnChest(int site, Vector3 pos, List<Vector3> list)
        {
            try
            {
                GameObject cp = null;
                // Uses the first of these chest prefabs that the scene knows.
                foreach (string name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest", "piece_chest_wood" })
                { cp = ZNetScene.instance.GetPrefab(name); if (cp) break; }
                var fp = ZNetScene.instance.GetPrefab("JJK_SukunaFinger");
                var drop = fp ? fp.GetComponent<ItemDrop>() : null;
                // On failure the unchanged position is returned, so Update still marks the site
                // done and aims the beacon there.
                if (!cp || !drop) { Log.Warn("Finger chest: prefab missing"); return pos; }
                if (!Exact) pos = ClearSpot(pos);
                // Random yaw only; the chest stays upright.
                var go = Object.Instantiate(cp, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var chest = go.GetComponent<Container>();
                if (!chest) { Log.Warn("Finger chest: no container"); return pos; }
                _siteChest[site] = chest;
                var inv = chest.GetInventory();
                // Clears whatever the chest prefab starts with, so it holds only fingers.
                inv.RemoveAll();
                int added = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    if (FingerWorld.SiteOf(i) != site || FingerWorld.Picked(i)) continue;
                    // One cloned item per unpicked finger, tagged with its index under jjk_fidx;
                    // CheckTaken, FindDrop and the pickup patch read this tag back.
                    var it = drop.m_itemData.Clone();
                    it.m_dropPrefab = fp; it.m_stack = 1;
                    it.m_customData["jjk_fidx"] = i.ToString();
                    inv.AddItem(it);
                    added++;
                }
                Log.Info($"Finger chest {site} spawned at {pos} with {added} finger(s)");
                // The returned position may differ from the input by up to 14 m after ClearSpot.
                return pos;
            }
            catch (System.Exception ex) { Log.Warn("Finger chest failed: " + ex.Message); }
            return pos;
        }

        /// <summary>A finger in the inventory marks its key as picked.</summary>
        static void CheckTaken(Player p)
        {
            bool changed = false;
            // Items without the finger prefab, without the jjk_fidx tag, with an unparsable index
            // or already picked are skipped.
            foreach (var it in p.GetInventory().GetAllItems())
            {
                if (it.m_dropPrefab == null || it.m_dropPrefab.name != "JJK_SukunaFinger") continue;
                if (it.m_customData == null || !it.m_customData.TryGetValue("jjk_fidx", out var s)) continue;
                // Because the key is now set, the same finger does not trigger again on later
                // passes.
                if (!int.TryParse(s, out int idx) || FingerWorld.Picked(idx)) continue;
                ZoneSystem.instance.SetGlobalKey(FingerWorld.PickedKey(idx));
                JJKHud.Toast(L.F("取得宿儺手指（第 {0} 根）", idx + 1), ToastKind.Info);
                changed = true;
            }
            // One wave per pass, however many fingers became picked in it.
            if (changed) SpawnWave(p.transform.position);
        }

        /// <summary>Moves the site's finger chest next to the player when it is out of reach.</summary>
        void EnsureReachable(int site, Vector3 pos, List<Vector3> list, Player p)
        {
            // Its own 3 s throttle, separate from Update's 1.5 s.
            if (Time.time < _nextReach) return;
            _nextReach = Time.time + 3f;
            bool missing = false;
            for (int i = 0; i < list.Count; i++) if (FingerWorld.SiteOf(i) == site && !FingerWorld.Picked(i)) { missing = true; break; }
            if (!missing) return;
            // A cached chest within 4 m of the player's height counts as reachable.
            if (_siteChest.TryGetValue(site, out var known) && known && Mathf.Abs(known.transform.position.y - p.transform.position.y) <= 4f) return;
            Container cont = null;
            foreach (var c in ContainersNear(pos, 31f))
            {
                // Otherwise the nearest physics search picks the first chest within 30 m
                // horizontally that holds a finger.
                if (!c || new Vector2(c.transform.position.x - pos.x, c.transform.position.z - pos.z).sqrMagnitude > 900f) continue;
                foreach (var it in c.GetInventory().GetAllItems()) if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SukunaFinger") { cont = c; break; }
                if (cont) break;
            }
            if (cont && Mathf.Abs(cont.transform.position.y - p.transform.position.y) <= 4f) return;
            // An out-of-reach chest is destroyed. If none is found at all, a new chest is still
            // spawned.
            if (cont) { var v = cont.GetComponent<ZNetView>(); if (v && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(cont.gameObject); } }
            // The new chest goes 2.5 m ahead of the player on the horizontal plane, at foot
            // height. For example, a player at (100,30,200) facing +z gives (100,30,202.5). A
            // near-vertical facing falls back to world forward.
            var fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var spawnAt = p.transform.position + fwd.normalized * 2.5f;
            spawnAt.y = p.transform.position.y;
            Exact = true;
            // finally clears Exact even if SpawnChest throws, so later placements go back to using
            // ClearSpot.
            try { _beaconAt[site] = SpawnChest(site, spawnAt, list); } finally { Exact = false; }
            // The site counts as placed, so the placement below does not spawn a second chest.
            _chestDone.Add(site);
            Log.Info($"Finger chest {site}: moved next to player {spawnAt}");
        }

        /// <summary>
        /// Time.time before which EnsureReachable does nothing.
        /// </summary>
        private float _nextReach;

        /// <summary>
        /// Infers taken fingers by count: unpicked fingers of the site minus finger stacks still in
        /// the chest. For example, 3 open and 1 in the chest gives a quota of 2. The lowest
        /// unpicked indices are marked, whichever fingers were actually removed.
        /// </summary>
        static void ChestTaken(int site, Vector3 pos, List<Vector3> list)
        {
            Container chest = null;
            _siteChest.TryGetValue(site, out chest);
            // The physics search runs only when no cached chest is alive.
            if (!chest)
            foreach (var c in ContainersNear(pos, 31f))
            {
                if (c == null) continue;
                if (new Vector2(c.transform.position.x - pos.x, c.transform.position.z - pos.z).sqrMagnitude > 900f) continue;
                foreach (var it in c.GetInventory().GetAllItems())
                    if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SukunaFinger") { chest = c; break; }
                if (chest) break;
            }
            if (chest) _siteChest[site] = chest;
            if (!chest) return;
            // Fingers of this site still unpicked but no longer in the chest were taken.
            int inChest = 0;
            foreach (var it in chest.GetInventory().GetAllItems())
                if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SukunaFinger") inChest += it.m_stack;
            int open = 0;
            for (int j = 0; j < list.Count; j++)
                if (FingerWorld.SiteOf(j) == site && !FingerWorld.Picked(j)) open++;
            int quota = open - inChest;
            // Zero or negative means nothing is missing, or the chest holds extras.
            if (quota <= 0) return;
            bool any = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (quota <= 0) break;
                if (FingerWorld.SiteOf(i) != site || FingerWorld.Picked(i)) continue;
                quota--;
                ZoneSystem.instance.SetGlobalKey(FingerWorld.PickedKey(i));
                JJKHud.Toast(L.F("取得宿儺手指（第 {0} 根）", i + 1), ToastKind.Info);
                any = true;
            }
            // At most one wave per call, at the local player.
            if (any && Player.m_localPlayer) SpawnWave(Player.m_localPlayer.transform.position);
        }

        void Beacon(int site, Vector3 pos, bool on)
        {
            _beacons.TryGetValue(site, out var b);
            // Switching off destroys the beacon and forgets it.
            if (!on) { if (b) Destroy(b); _beacons.Remove(site); return; }
            // A beacon more than 2 m (squared 4) from pos is rebuilt, but only when the site has a
            // known chest position. Without one it stays where it was first built.
            if (b) { if ((b.transform.position - pos).sqrMagnitude > 4f && _beaconAt.ContainsKey(site)) { Destroy(b); b = null; _beacons.Remove(site); } }
            // Headless instances get no visuals.
            if (b || GUIManager.IsHeadless()) return;
            // With no known chest, the beacon drops to the ground height under the finger
            // position.
            if (!_beaconAt.ContainsKey(site)) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            b = new GameObject("JJK_FingerBeacon");
            b.transform.position = pos;
            var sh = Shader.Find("Sprites/Default");
            // Two beams 140 m tall: a wide, dim dark-red outer beam and a thin, brighter pale
            // inner beam. Each fades to transparent at the top.
            foreach (var beamIndex in new[] { 0, 1 })
            {
            var beamGo = new GameObject("l" + beamIndex.ToString());
            beamGo.transform.SetParent(b.transform, false);
            var beam = beamGo.AddComponent<LineRenderer>();
            beam.useWorldSpace = true; beam.positionCount = 2;
            beam.SetPosition(0, pos);
            beam.SetPosition(1, pos + Vector3.up * 140f);
            // One material is created for all beams. If the shader is not found, LineRenderer
            // keeps its default material.
            if (sh) beam.material = _beamMat ? _beamMat : (_beamMat = new Material(sh));
            beam.widthMultiplier = beamIndex == 0 ? 2.2f : 0.5f;
            beam.startColor = beamIndex == 0
                ? new Color(0.8f, 0.03f, 0.05f, 0.55f)
                : new Color(1f, 0.70f, 0.65f, 0.90f);
            beam.endColor = new Color(beam.startColor.r, beam.startColor.g, beam.startColor.b, 0f);
            }
            var lt = b.AddComponent<Light>();
            lt.type = LightType.Point;
            lt.color = new Color(1f, 0.1f, 0.1f);
            lt.range = 18f; lt.intensity = 2.5f;
            _beacons[site] = b;
        }

        /// <summary>Spawn a JJK-flavoured attacking group near the finger site.</summary>
        public static void SpawnWave(Vector3 pos)
        {
            try
            {
                var biome = WorldGenerator.instance.GetBiome(pos.x, pos.z);
                if (!Guards.TryGetValue(biome, out var mobs)) mobs = Guards[Heightmap.Biome.Meadows];
                // n = 2 + Collected/4 with integer division, clamped to 2–6. For example, 9
                // collected gives 4 monsters, and 16 or more gives 6.
                int n = Mathf.Clamp(2 + FingerWorld.Collected / 4, 2, 6);
                for (int i = 0; i < n; i++)
                {
                    var go = ZNetScene.instance.GetPrefab(mobs[i % mobs.Length]);
                    // Missing prefabs are skipped without replacement, so a wave can be smaller
                    // than n.
                    if (!go) continue;
                    // Each monster lands 10–16 m from pos in a random direction.
                    var off = Random.insideUnitCircle.normalized * Random.Range(10f, 16f);
                    var spawn = pos + new Vector3(off.x, 0, off.y);
                    // Spawns 0.3 m above the solid height there, facing pos.
                    spawn.y = ZoneSystem.instance.GetSolidHeight(spawn) + 0.3f;
                    Object.Instantiate(go, spawn, Quaternion.LookRotation(pos - spawn));
                    TechniqueNetwork.BroadcastVfx(VfxKind.Shadow, spawn, 2.5f, 1.4f);
                }
                JJKHud.Banner(L.T("咒靈"), L.T("被手指的咒力吸引過來了"), new Color(1f, 0.3f, 0.3f), 2f);
                Log.Info($"Finger pickup wave: {n} x {string.Join("/", mobs)} ({biome})");
            }
            catch (System.Exception ex) { Log.Warn("Finger wave failed: " + ex.Message); }
        }

        /// <summary>True if the finger's drop lies near pos; copies far away are removed.</summary>
        static bool FindDrop(int idx, Vector3 pos)
        {
            // Scans every loaded ItemDrop carrying this index tag. A copy within 40 m (1600 is 40
            // squared) returns true at once; copies seen before it that lie farther away are
            // destroyed, and drops after the match are not checked.
            foreach (var d in Object.FindObjectsOfType<ItemDrop>())
            {
                if (!d || d.m_itemData?.m_customData == null) continue;
                if (!d.m_itemData.m_customData.TryGetValue("jjk_fidx", out var s) || s != idx.ToString()) continue;
                if ((d.transform.position - pos).sqrMagnitude < 1600f) return true;
                var nv = d.GetComponent<ZNetView>();
                if (nv && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(d.gameObject);
                    Log.Warn("Finger " + idx + ": removed copy at old location");
                }
            }
            return false;
        }

        /// <summary>Drops finger i on the ground at pos.</summary>
        static void SpawnFinger(int i, Vector3 pos)
        {
            // Placed 0.6 m above the solid height, as a single tagged item.
            pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.6f;
            var fp = ZNetScene.instance.GetPrefab("JJK_SukunaFinger");
            var drop = fp ? fp.GetComponent<ItemDrop>() : null;
            if (!drop) { Log.Warn("Finger prefab missing"); return; }
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = fp; it.m_stack = 1;
            it.m_customData["jjk_fidx"] = i.ToString();
            ItemDrop.DropItem(it, 1, pos, Quaternion.identity);
            Log.Info($"Finger {i} spawned at {pos}");
        }

        /// <summary>Keeps a map pin for every finger not yet picked, plus one for the boss.</summary>
        void PinTick(List<Vector3> list)
        {
            var map = Minimap.instance;
            if (!map) return;
            try
            {
                // Reads the minimap's private pin list through reflection, caching the field.
                _pinsF = _pinsF ?? AccessTools.Field(typeof(Minimap), "m_pins");
                var pins = new List<object>();
                // Pins are copied into a list first, so removing pins below does not alter the
                // collection being read.
                if (_pinsF?.GetValue(map) is System.Collections.IEnumerable src)
                    foreach (var o in src) pins.Add(o);
                // The name field is taken from the first pin's type. While the map has no pins it
                // stays null and is retried on the next tick.
                _pinNameF = _pinNameF ?? (pins.Count > 0 ? AccessTools.Field(pins[0].GetType(), "m_name") : null);
                // Labels are this prefix plus a 1-based number, with a space between them except
                // in the Chinese locale. Finger index 2 therefore gets label number 3.
                string prefix = L.T("宿儺手指") + (L.IsZh ? "" : " ");
                var have = new HashSet<string>();
                var stale = new List<Minimap.PinData>();
                foreach (var o in pins)
                {
                    var name = _pinNameF != null ? _pinNameF.GetValue(o) as string : null;
                    if (name == null) continue;
                    if (!name.StartsWith(prefix) && name != L.T("兩面宿儺")) continue;
                    have.Add(name);
                    // The number after the prefix is 1-based, so n-1 is the finger index; pins of
                    // picked fingers are removed.
                    if (name.StartsWith(prefix) && int.TryParse(name.Substring(prefix.Length), out int n) && FingerWorld.Picked(n - 1))
                        stale.Add((Minimap.PinData)o);
                }
                foreach (var pin in stale) map.RemovePin(pin);
                for (int i = 0; i < list.Count; i++)
                {
                    string label = prefix + (i + 1);
                    // Adds a pin only for unpicked fingers without one, so each tick adds only
                    // what is absent.
                    if (!FingerWorld.Picked(i) && !have.Contains(label))
                        map.AddPin(list[i], Minimap.PinType.Icon3, label, false, false, 0L, default(Splatform.PlatformUserID));
                }
                // The boss pin is added once and never removed here.
                if (!have.Contains(L.T("兩面宿儺")))
                    map.AddPin(FingerWorld.SukunaPos, Minimap.PinType.Boss, L.T("兩面宿儺"), false, false, 0L, default(Splatform.PlatformUserID));
            }
            catch (System.Exception ex) { Log.Warn("Finger pins failed: " + ex.Message); }
        }
    }

    /// <summary>Taking a finger: a warning wave + persistent record.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    static class FingerPickupPatch
    {
        /// <summary>
        /// Remembers the picked-up item's finger index in __state, or -1 for other items and for
        /// anyone but the local player.
        /// </summary>
        static void Prefix(Humanoid __instance, GameObject go, out int __state)
        {
            __state = -1;
            if (__instance != Player.m_localPlayer || !go) return;
            var d = go.GetComponent<ItemDrop>();
            if (d != null && d.m_itemData?.m_customData != null && d.m_itemData.m_customData.TryGetValue("jjk_fidx", out var s) && int.TryParse(s, out var i)) __state = i;
        }
        static void Postfix(bool __result, int __state)
        {
            // Acts only if the pickup succeeded. Setting the key here means CheckTaken later sees
            // the finger as picked and does not send a second wave.
            if (!__result || __state < 0 || !ZoneSystem.instance) return;
            ZoneSystem.instance.SetGlobalKey(FingerWorld.PickedKey(__state));
            JJKHud.Toast(L.F("撿到宿儺手指（第 {0} 根）", __state + 1), ToastKind.Info);
            if (Player.m_localPlayer) FingerSpawner.SpawnWave(Player.m_localPlayer.transform.position);
        }
    }

    /// <summary>Sukuna finger bonus: each finger carried adds to damage and CE.</summary>
    public static class FingerBonus
    {
        /// <summary>
        /// For example, 10 carried fingers give 1.2.
        /// </summary>
        public static float Damage(Player p) => 1f + 0.02f * FingerWorld.Carried(p); // +2%/finger
        /// <summary>
        /// For example, 10 carried fingers give 1.5.
        /// </summary>
        public static float CE(Player p) => 1f + 0.05f * FingerWorld.Carried(p);  // +5%/finger
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class FingerDamagePatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            var att = hit.GetAttacker();
            // Applies only to the local player's hits on characters that are not players.
            if (att == null || att != Player.m_localPlayer || __instance is Player) return; // local, vs monsters
            float b = FingerBonus.Damage((Player)att);
            // With no fingers the factor is exactly 1, and the threshold skips applying it.
            if (b > 1.001f) hit.ApplyModifier(b);
        }
    }

    [HarmonyPatch]
    internal static class FingerSpeedPatch
    {
        /// <summary>
        /// The method is resolved by reflection, and Prepare skips the patch when it is absent.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(Player), nameof(Player.GetEquipmentMovementModifier));
        static bool Prepare() => TargetMethod() != null;
        static void Postfix(Player __instance, ref float __result)
        {
            // Adds 0.01 per carried finger to the local player's movement modifier; for example, 5
            // fingers add 0.05.
            if (__instance == Player.m_localPlayer)
                __result += 0.01f * FingerWorld.Carried(__instance); // +1%/finger
        }
    }
}
