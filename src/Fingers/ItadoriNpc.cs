/*
 * Builds two NPC prefabs cloned from the Player prefab and keeps one NPC standing near the start
 * temple. Create runs once vanilla prefabs exist. It strips player-only components, replaces
 * Player with a Humanoid carrying over its field values, and registers both a persistent
 * interactable NPC and a non-persistent guide clone. ItadoriInteract builds on GojoInteract,
 * changing the hover text, forcing a look, and opening a dialog for the local player.
 * ItadoriSpawner polls every 3 seconds near the temple. It uses a world global key to tell first
 * spawn from later checks, removes duplicates, and respawns after about 15 seconds of absence.
 */
using System.Reflection;
using JujutsuValheim.Core;
using JujutsuValheim.Npc;
using JujutsuValheim.Sukuna;
using Jotunn.Managers;
using UnityEngine;

namespace JujutsuValheim.Fingers
{
    // 虎杖悠仁站在新手石碑旁。NPC 邏輯沿用五條悟的，
    // 這邊只改身份（名字、粉色頭髮）和互動內容。
    public static class ItadoriNpc
    {
        /// <summary>
        /// This name is also used by the spawner for the scene prefab lookup and the ZDO search.
        /// </summary>
        public const string PrefabName = "JJK_Itadori";
        /// <summary>
        /// A world global key. Once it is set, the spawner only checks for duplicates and absence
        /// instead of spawning straight away.
        /// </summary>
        public const string SpawnedKey = "jjk_itadori_spawned";

        public static void Init()
        {
            // Create unsubscribes itself on entry, so it runs at most once.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var player = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (!player) { Log.Warn("Itadori NPC: Player prefab not found"); return; }
            try
            {
                var npc = PrefabManager.Instance.CreateClonedPrefab(PrefabName, player);
                foreach (var c in npc.GetComponents<Component>())
                {
                    var tn = c ? c.GetType().Name : "";
                    // Components are matched by type name only, whatever their namespace.
                    if (tn == "PlayerController" || tn == "Talker" || tn == "Skills") Object.DestroyImmediate(c);
                }
                var old = npc.GetComponent<Player>();
                var fields = new System.Collections.Generic.Dictionary<FieldInfo, object>();
                // Captures every non-static, writable field that reflection on Humanoid returns
                // from the Player component before it is destroyed.
                foreach (var f in typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                    if (!f.IsStatic && !f.IsInitOnly && !f.IsLiteral) fields[f] = f.GetValue(old);
                Object.DestroyImmediate(old);
                var h = npc.AddComponent<Humanoid>();
                // Each field is set on its own, so one failing assignment does not stop the rest.
                foreach (var kv in fields) { try { kv.Key.SetValue(h, kv.Value); } catch { } }
                h.m_name = L.T("虎杖悠仁");
                h.m_health = 1000000f;
                h.m_faction = Character.Faction.Players;
                h.m_boss = false;
                var nz = npc.GetComponent<ZNetView>();
                // Persistent so the NPC is saved with the world.
                if (nz) { nz.m_persistent = true; nz.m_distant = false; }
                npc.AddComponent<BossModel>().Label = "Itadori";
                npc.AddComponent<ItadoriInteract>();
                PrefabManager.Instance.AddPrefab(npc);
                Log.Info("Itadori NPC prefab registered");

                // The guide is cloned from the finished NPC, so it keeps the Humanoid, stats and
                // BossModel. It swaps the interact component for ItadoriGuide and is made
                // non-persistent, so it is not saved.
                var guide = PrefabManager.Instance.CreateClonedPrefab("JJK_ItadoriGuide", npc);
                Object.DestroyImmediate(guide.GetComponent<ItadoriInteract>());
                guide.AddComponent<ItadoriGuide>();
                var gnz = guide.GetComponent<ZNetView>();
                if (gnz) gnz.m_persistent = false;
                PrefabManager.Instance.AddPrefab(guide);
            }
            catch (System.Exception e) { Log.Warn("Itadori NPC prefab creation failed: " + e); }
        }
    }

    public class ItadoriInteract : GojoInteract
    {
        public override string GetHoverText() => L.T("虎杖悠仁\n[<color=yellow><b>E</b></color>] 交談");
        public override string GetHoverName() => L.T("虎杖悠仁");

        /// <summary>
        /// The empty override drops any tint the base class would apply.
        /// </summary>
        protected override void Retint() { }   // 不染色

        protected override void ApplyLook()
        {
            try
            {
                // Boss 外觀鎖要生效時別蓋掉
                if (BossModel.Active(gameObject)) return;
                var vis = GetComponentInChildren<VisEquipment>(true);
                if (!vis) return;
                // Model 0 plus fixed skin and hair colours.
                vis.SetModel(0);
                vis.SetSkinColor(new Vector3(0.95f, 0.82f, 0.72f));
                vis.SetHairColor(new Vector3(1.0f, 0.55f, 0.65f));
                Force(vis.SetHairItem, Hash(GojoLook.HairItem));   // 髮型用自訂的
                Force(vis.SetBeardItem, 0);
                Force(vis.SetHelmetItem, 0);
                Force(vis.SetChestItem, Hash("JJK_GojoCoat"));     // 穿五條悟的衣服
                Force(vis.SetLegItem, Hash("JJK_GojoPants"));
                Log.Info("Itadori look applied");
            }
            catch (System.Exception e) { Log.Warn("Itadori look failed: " + e.Message); }
        }

        /// <summary>
        /// Sets a different value first and then the target, so the final call always changes the
        /// value from the one before it. A hash of 1 goes 2 then 1; any other hash goes 1 then the
        /// hash.
        /// </summary>
        static void Force(System.Action<int> set, int hash) { set(hash == 1 ? 2 : 1); set(hash); }
        /// <summary>
        /// An empty or null name gives 0, the same value passed directly for beard and helmet.
        /// </summary>
        static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

        public override bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The time is stamped before any check, so holds and other players' interactions
            // update it too.
            LastInteract = Time.time;
            if (hold) return false;
            // Other players' interactions count as handled but open nothing on this client.
            if (user != Player.m_localPlayer) return true;
            try { ItadoriDialog.Open(transform); } catch (System.Exception e) { Log.Warn("ItadoriDialog.Open failed: " + e); }
            return true;
        }
    }

    // 玩家在新手石碑附近時，在石碑邊放虎杖；不見了就補一個。
    class ItadoriSpawner : MonoBehaviour
    {
        /// <summary>
        /// _next throttles Update to one pass every 3 s. _missing adds up the seconds the NPC has
        /// been absent.
        /// </summary>
        float _next, _missing;
        /// <summary>
        /// Static, so the 20-second cache of the ZDO search is shared by all spawner instances.
        /// </summary>
        static float _zdoNext;
        static bool _zdoHit;

        static bool ZdoExists()
        {
            if (Time.time < _zdoNext) return _zdoHit;
            _zdoNext = Time.time + 20f;
            try
            {
                var list = new System.Collections.Generic.List<ZDO>();
                int id = 0, g = 0;
                // Repeats the iterative search, with id carrying the cursor and matches added to
                // the list, until it reports completion or 200 rounds pass.
                while (g++ < 200 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(ItadoriNpc.PrefabName, list, ref id)) { }
                _zdoHit = list.Count > 0;
                return _zdoHit;
            }
            catch { return false; }
        }

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 3f;
            var p = Player.m_localPlayer;
            if (!p || !ZoneSystem.instance || !ZNetScene.instance || p.IsDead()) return;
            var prefab = ZNetScene.instance.GetPrefab(ItadoriNpc.PrefabName);
            if (!prefab) return;
            var center = p.transform.position;
            bool found = false;
            // If the temple lookup fails, nothing is spawned.
            try { if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out var loc)) { center = loc.m_position; found = true; } } catch { }
            // Being farther than 120 m from the temple also resets the absence counter.
            if (!found || Vector3.Distance(p.transform.position, center) > 120f) { _missing = 0f; return; }

            // Key unset means first spawn, which falls straight to placement. Key set means only
            // cleanup and the absence check.
            if (ZoneSystem.instance.GetGlobalKey(ItadoriNpc.SpawnedKey))
            {
                // 清掉多出來的重複虎杖（只留一個）
                var live = Live<ItadoriInteract>.Snapshot();
                if (live.Length > 1)
                {
                    // Keeps the first live instance and claims ownership of each extra one before
                    // destroying it through the networked scene.
                    for (int i = 1; i < live.Length; i++)
                    {
                        var nz = live[i].GetComponent<ZNetView>();
                        if (nz && nz.IsValid()) { nz.ClaimOwnership(); ZNetScene.instance.Destroy(live[i].gameObject); }
                    }
                    Log.Warn("Itadori duplicates removed: " + (live.Length - 1));
                }
                // Absence requires both no live component and no ZDO found (possibly cached). Each
                // poll adds 3 s, so a respawn happens on the fifth straight miss, and any sighting
                // resets the count.
                if (live.Length == 0 && !ZdoExists())
                {
                    _missing += 3f;
                    if (_missing >= 15f)
                    {
                        _missing = 0f;
                        Log.Warn("Itadori missing near start temple, respawning");
                    }
                    else return;
                }
                else { _missing = 0f; return; }
            }
            var pos = center;
            bool ok = false;
            // Rings at 6, 10, 14 and 18 m, each with 8 angles starting a quarter turn in, so the
            // first candidate is 6 m along +Z.
            for (float r = 6f; r <= 18f && !ok; r += 4f)
            {
                for (int i = 0; i < 8 && !ok; i++)
                {
                    float a = (i / 8f + 0.25f) * Mathf.PI * 2f;
                    var c = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    float yc = ZoneSystem.instance.GetSolidHeight(c);
                    // Candidates whose ground is at or below 30.8 are rejected.
                    if (yc <= 30.8f) continue;
                    float e1 = ZoneSystem.instance.GetSolidHeight(c + Vector3.right * 1.5f);
                    float e2 = ZoneSystem.instance.GetSolidHeight(c + Vector3.forward * 1.5f);
                    // The ground 1.5 m along +X and +Z must be within 1.2 m of the candidate's
                    // height, which rejects slopes.
                    if (Mathf.Abs(e1 - yc) > 1.2f || Mathf.Abs(e2 - yc) > 1.2f) continue;
                    pos = new Vector3(c.x, yc, c.z); ok = true;
                }
            }
            // If no candidate passes, a fixed offset at ground height is used without any checks.
            if (!ok) { pos = center + new Vector3(-6f, 0f, 5f); pos.y = ZoneSystem.instance.GetSolidHeight(pos); }

            // The key is set before instantiating, so later polls go to the duplicate and absence
            // branch.
            ZoneSystem.instance.SetGlobalKey(ItadoriNpc.SpawnedKey);
            Instantiate(prefab, pos, Quaternion.LookRotation(center - pos));
            Log.Info("Itadori NPC spawned at " + pos);
        }
    }
}
