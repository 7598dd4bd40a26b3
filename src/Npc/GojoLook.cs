/*
 * Gives the Gojo NPC and flagged players their look: white hair, pale skin, a near-black body tint
 * and a dark band on the head bone. Apply drives the NPC by setting equipment and colours on the
 * owner side, then calling AddBlindfold and Tint; the band placement measured on the NPC is saved
 * to a config file that player wearers reuse. Two console commands change the hair item or band
 * placement and reapply the look to each live Gojo. Harmony patches on VisEquipment track players
 * who wear the blindfold item in the helmet slot, swap their hair item and colour, and add or
 * remove the band after each visual rebuild.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    public static class GojoLook
    {
        public static string HairItem = "Hair21"; // editable: Console `jjk_hair 5` to cycle

        static bool _listed = false;
        /// <summary>
        /// Only the ZNetView owner, or an object with no valid view, sets models, colours,
        /// equipment and scale; the band and tint below run on every client regardless of
        /// ownership.
        /// </summary>
        public static void Apply(GameObject npc)
        {
            if (!npc) return;
            var ve = npc.GetComponentInChildren<VisEquipment>(true);
            if (!ve) { Log.Warn("GojoLook: no VisEquipment"); return; }
            // The customization list is logged once per session, on the first Apply.
            if (!_listed) { _listed = true; Log.Info("GojoLook customization items: " + ListCustomization()); }
            var zv = npc.GetComponent<ZNetView>();
            bool owner = !zv || !zv.IsValid() || zv.IsOwner();
            if (owner)
            {
                // Same change-then-set trick as Force: switching to model 1 first makes the final
                // model 0 a real change.
                ve.SetModel(1); ve.SetModel(0);
                ve.SetSkinColor(new Vector3(0.95f, 0.90f, 0.88f));
                ve.SetHairColor(new Vector3(0.97f, 0.98f, 1f));
                // SetX early-returns when the hash is unchanged, so force a different value first
                // to make the model rebuild.
                Force(ve.SetHairItem, H(HairItem));
                Force(ve.SetBeardItem, 0);
                Force(ve.SetHelmetItem, 0);
                Force(ve.SetChestItem, 0);
                Force(ve.SetLegItem, H("JJK_GojoPants"));
                // Sets each shoulder hash to 1 and then to 0, so the slot changes and ends up
                // empty, as Force does.
                ve.SetShoulderItem(1, 0, 1);
                ve.SetShoulderItem(0, 0, 1);
                // Matches the 1.05 factor AddBlindfold forces on the NPC while it measures the
                // band.
                npc.transform.localScale = Vector3.one * 1.05f;
            }
            AddBlindfold(npc);
            Tint(npc);
            Log.Info("GojoLook applied (hair '" + HairItem + "')");
        }

        // --- Blindfold: a single dark band mesh on the head bone

        // Placement persisted locally so it survives spawns and reloads
        static bool _hasLocal = false;
        /// <summary>
        /// Band transform relative to the head bone; it is only used once _hasLocal is true.
        /// </summary>
        static Vector3 _localPos, _localScale;
        static Quaternion _localRot;
        static string LocalFile => Path.Combine(Paths.ConfigPath, "jjk_band_local.txt");
        static void SaveLocal()
        {
            try
            {
                // The invariant culture keeps '.' as the decimal mark so the comma join stays
                // unambiguous, and "R" round-trips each float. The order is position xyz, rotation
                // xyzw, scale xyz, which makes 10 values.
                var c = CultureInfo.InvariantCulture;
                File.WriteAllText(LocalFile, string.Join(",", new[] { _localPos.x, _localPos.y, _localPos.z,
                    _localRot.x, _localRot.y, _localRot.z, _localRot.w, _localScale.x, _localScale.y, _localScale.z }
                    .Select(v => v.ToString("R", c)).ToArray()));
            }
            catch (Exception e) { Log.Warn("band local save: " + e.Message); }
        }
        static void LoadLocal()
        {
            try
            {
                if (!File.Exists(LocalFile)) return;
                var c = CultureInfo.InvariantCulture;
                // An unparsable field throws and is caught here. A count other than 10 returns
                // early, so the fields and _hasLocal keep their previous values.
                var p = File.ReadAllText(LocalFile).Split(',').Select(s => float.Parse(s, c)).ToArray();
                if (p.Length != 10) return;
                _localPos = new Vector3(p[0], p[1], p[2]);
                _localRot = new Quaternion(p[3], p[4], p[5], p[6]);
                _localScale = new Vector3(p[7], p[8], p[9]);
                _hasLocal = true;
            }
            catch (Exception e) { Log.Warn("band local load: " + e.Message); }
        }

        /// <summary>
        /// For the NPC the root scale is forced to 1.05 during placement and then restored in
        /// finally, even if placement throws; players keep their own scale.
        /// </summary>
        internal static void AddBlindfold(GameObject npc)
        {
            // World-space box sizes must not carry the caller's pose scale through the head bone
            bool isNpc = npc.GetComponent<GojoInteract>() != null;
            Vector3 savedScale = npc.transform.localScale;
            if (isNpc) npc.transform.localScale = Vector3.one * 1.05f; // match NPC clone's pose
            try { AddBlindfoldInner(npc); }
            finally { if (isNpc) npc.transform.localScale = savedScale; }
        }
        static void AddBlindfoldInner(GameObject npc)
        {
            // A re-run can find an earlier band still attached - never keep two.
            var old = npc.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "JJK_Blindfold");
            // The material is destroyed too, because each band builds its own Material with new,
            // and destroying the GameObject alone would leave it behind.
            if (old) { UnityEngine.Object.Destroy(old.GetComponent<Renderer>().sharedMaterial); UnityEngine.Object.Destroy(old.gameObject); }
            Transform head = null;
            // Takes the first transform named "Head" in hierarchy order, inactive ones included.
            foreach (var tr in npc.GetComponentsInChildren<Transform>(true))
                if (tr.name == "Head") { head = tr; break; }
            if (!head) { Log.Warn("GojoLook: Head bone not found"); return; }

            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "JJK_Blindfold";
            // The collider is removed so the band takes no part in collisions.
            var col = g.GetComponent<Collider>(); if (col) UnityEngine.Object.Destroy(col);
            // Falls back to Sprites/Default when Standard cannot be found; glossiness is only
            // zeroed if the shader has that property.
            var sh = Shader.Find("Standard"); if (!sh) sh = Shader.Find("Sprites/Default");
            var mat = new Material(sh);
            mat.color = new Color(0.02f, 0.02f, 0.03f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0f);
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Parent to head so it travels with facing/animation
            g.transform.SetParent(head, true);

            bool isNpc = npc.GetComponent<GojoInteract>() != null;
            // Non-NPC wearers reuse the saved placement; the NPC computes the placement and
            // records it as the one to reuse.
            if (!isNpc && !_hasLocal) LoadLocal();
            // A player with no saved placement, or an unreadable file, falls through to the
            // computed branch below but does not record the result.
            if (!isNpc && _hasLocal)
            {
                g.transform.localPosition = _localPos; g.transform.localRotation = _localRot; g.transform.localScale = _localScale;
            }
            else
            {
                // The offset follows the NPC root's axes rather than the head's. With the default
                // BandOffset, the centre sits 0.13 m up, 0.08 m forward and 0.02 m right of the
                // head bone.
                g.transform.position = head.position
                    + npc.transform.right * BandOffset.x + npc.transform.up * BandOffset.y + npc.transform.forward * BandOffset.z;
                g.transform.rotation = npc.transform.rotation;
                Vector3 hs = head.lossyScale;
                Vector3 want = BandSize;
                // Dividing the wanted world size by the head's lossy scale makes the band's world
                // size equal BandSize; for example, a head lossy scale of 0.01 gives a local x of
                // 0.2 / 0.01 = 20. The 0.0001 floor keeps a zero scale from dividing by zero.
                g.transform.localScale = new Vector3(want.x / Mathf.Max(0.0001f, hs.x),
                    want.y / Mathf.Max(0.0001f, hs.y), want.z / Mathf.Max(0.0001f, hs.z));
                Log.Info($"Blindfold diag: isNpc={isNpc} rootScale={npc.transform.localScale.x:0.00} headLossy={head.lossyScale} bandLocalScale={g.transform.localScale} bandWorld={g.transform.lossyScale}");
                if (isNpc)
                {
                    // Stored both in memory and on disk, so player bands in this session and later
                    // sessions use the placement measured on the NPC.
                    _hasLocal = true;
                    _localPos = g.transform.localPosition; _localRot = g.transform.localRotation; _localScale = g.transform.localScale;
                    SaveLocal();
                }
            }
        }

        // --- Body tint: near-black for whole body

        // Near-black for all body cloth/materials
        static readonly Color Dark = new Color(0.14f, 0.14f, 0.17f);

        // Band placement, tunable with jjk_band
        public static Vector3 BandOffset = new Vector3(0.020f, 0.130f, 0.080f);
        public static Vector3 BandSize = new Vector3(0.200f, 0.05f, 0.21f);

        /// <summary>
        /// Sets _Color to Dark on every material of mesh and skinned-mesh renderers under npc,
        /// inactive ones included, except the names filtered below. The count logged is the number
        /// of materials changed.
        /// </summary>
        public static void Tint(GameObject npc)
        {
            if (!npc) return;
            int n = 0;
            foreach (var r in npc.GetComponentsInChildren<Renderer>(true))
            {
                string nm = r.name.ToLowerInvariant();
                // Skip the face-bearing "body" mesh, hair, beard, the blindfold band and effects
                if (nm == "body" || nm.Contains("hair") || nm.Contains("beard") || nm.Contains("blindfold") || nm.Contains("particle") || nm.Contains("breath")) continue;
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                {
                    foreach (var m in r.materials)
                        if (m.HasProperty("_Color")) { m.SetColor("_Color", Dark); n++; }
                }
            }
            Log.Info($"GojoLook tint applied to {n} materials");
        }

        // -----------------------------------------------------------------------
        // Cosmetics — customization item names

        public static string ListCustomization()
        {
            var sb = new StringBuilder();
            // Returns a placeholder while ObjectDB is not loaded; otherwise it returns each
            // Customization item's prefab name followed by a space.
            if (ObjectDB.instance == null) return "(ObjectDB not ready)";
            foreach (var go in ObjectDB.instance.m_items)
            {
                var id = go ? go.GetComponent<ItemDrop>() : null;
                if (id && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization)
                    sb.Append(go.name).Append(' ');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a value that surely differs from the target first: a target of 1 goes 2 then 1,
        /// and any other target, 0 included, goes 1 then the target.
        /// </summary>
        static void Force(Action<int> set, int hash) { set(hash == 1 ? 2 : 1); set(hash); }
        /// <summary>
        /// A null or empty name maps to 0, the same value Apply uses to empty a slot.
        /// </summary>
        static int H(string name) { return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); }
    }

    /// <summary>
    /// "list" prints the customization items, and "next" or "prev" step through the sorted Hair
    /// names. A bare integer n becomes "Hair" + n, other text is used as given, and with no
    /// argument the current look is just reapplied.
    /// </summary>
    public class HairCommand : ConsoleCommand
    {
        public override string Name { get { return "jjk_hair"; } }
        public override string Help { get { return "Jujutsu Valheim: change Gojo's hair (jjk_hair 5 / Hair5_2 / next / prev / list)"; } }
        /// <summary>
        /// Cached hair names plus the cursor used by next and prev; both persist across runs.
        /// </summary>
        static List<string> _names; static int _idx = 0;
        static void Load()
        {
            // The list is built once and cached; an empty one is built again on the next run.
            if (_names != null && _names.Count > 0) return;
            _names = new List<string>();
            foreach (var n in GojoLook.ListCustomization().Split(' '))
                if (n.StartsWith("Hair")) _names.Add(n);
            _names.Sort(StringComparer.Ordinal);
        }
        public override void Run(string[] args)
        {
            string a = (args != null && args.Length > 0) ? args[0] : null;
            Load();
            if (a == "list") { string l = GojoLook.ListCustomization(); Log.Info("Customization items: " + l); Console.instance?.Print("[JJK] " + l); return; }
            if (a == "next" || a == "prev")
            {
                if (_names.Count == 0) { Console.instance?.Print("[JJK] no hair list"); return; }
                // Adding Count - 1 modulo Count steps back one; with 4 names and _idx 0, prev
                // gives 3. The cursor does not follow HairItem values set by name.
                _idx = (_idx + (a == "next" ? 1 : _names.Count - 1)) % _names.Count;
                GojoLook.HairItem = _names[_idx];
            }
            else if (a != null)
            {
                // "5" becomes "Hair5", while "Hair5_2" is kept unchanged.
                GojoLook.HairItem = int.TryParse(a, out int n) ? "Hair" + a : a;
            }
            int n2 = 0;
            // The look is reapplied to every live Gojo (not Itadori or his guide) so the change shows at once.
            foreach (var g in Core.Live<GojoInteract>.Snapshot()) { if (g is Fingers.ItadoriInteract) continue; GojoLook.Apply(g.gameObject); n2++; }
            Console.instance?.Print(string.Format("[JJK] Gojo hair = {0} ({1} NPC)", GojoLook.HairItem, n2));
        }
    }

    /// <summary>
    /// Three arguments set the offset and six also set the size; with fewer than three, the current
    /// values are just reapplied.
    /// </summary>
    public class BandCommand : ConsoleCommand
    {
        public override string Name { get { return "jjk_band"; } }
        public override string Help { get { return "Jujutsu Valheim: tune Gojo's blindfold, jjk_band ox oy oz [w h d] (metres)"; } }
        public override void Run(string[] args)
        {
            float P(string s, float e) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : e; }
            // Reads argument i, falling back to e when it is missing or not an invariant-culture
            // number. Offset fallbacks are 0, and size fallbacks equal BandSize's defaults.
            float F(int i, float e) { return (args != null && args.Length > i) ? P(args[i], e) : e; }
            if (args != null && args.Length >= 3)
            {
                GojoLook.BandOffset = new Vector3(F(0, 0f), F(1, 0f), F(2, 0f));
                if (args.Length >= 6) GojoLook.BandSize = new Vector3(F(3, 0.20f), F(4, 0.05f), F(5, 0.21f));
            }
            int n = 0;
            // Apply rebuilds and saves the NPC band, so new values also reach players through the
            // saved placement file.
            foreach (GojoInteract g in Core.Live<GojoInteract>.Snapshot()) { if (g is Fingers.ItadoriInteract) continue; GojoLook.Apply(g.gameObject); n++; }
            Console.instance?.Print(string.Format("[JJK] band offset={0} size={1} ({2} NPC)", GojoLook.BandOffset, GojoLook.BandSize, n));
        }
    }

    // Players: a sentinel item in the helmet slot flags the wearer for the Gojo look (band and
    // hair); the coat and mantle sentinels are hidden from the chest and shoulder slots.
    [HarmonyPatch]
    static class PlayerGojoLook
    {
        /// <summary>
        /// Player VisEquipment currently wearing the blindfold item; the hair patches and the
        /// visual-rebuild postfix read it.
        /// </summary>
        internal static readonly HashSet<VisEquipment> Flagged = new HashSet<VisEquipment>();
        static readonly int BlindfoldHash = "JJK_SixEyesBlindfold".GetStableHashCode();
        static readonly int CoatHash = "JJK_GojoCoat".GetStableHashCode();
        static readonly int MantleHash = "JJK_InfinityMantle".GetStableHashCode();

        // The helmet, chest and shoulder setters that take an int hash.
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Harmony patches every declared overload with these names whose first parameter is an
            // int hash.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(VisEquipment)))
            {
                if (m.Name != "SetHelmetItem" && m.Name != "SetChestItem" && m.Name != "SetShoulderItem") continue;
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(int)) continue;
                yield return m;
            }
        }

        /// <summary>
        /// __0 is the setter's first argument by ref, so replacing it changes what the original
        /// method stores; only components under a Player are affected.
        /// </summary>
        static void Prefix(VisEquipment __instance, System.Reflection.MethodBase __originalMethod, ref int __0)
        {
            if (!__instance || !__instance.GetComponentInParent<Player>()) return;
            string name = __originalMethod.Name; // which SetX sibling is running
            if (name == "SetHelmetItem")
            {
                bool wasOn = Flagged.Contains(__instance);
                // The blindfold hash is turned into 0 so no helmet mesh shows; any other helmet
                // value, 0 included, clears the flag.
                if (__0 == BlindfoldHash) { Flagged.Add(__instance); __0 = 0; } else Flagged.Remove(__instance);
                // Runs only when the flag flips. Flagged is already updated, so the patched hair
                // setters replayed by Reapply swap in Gojo hair and white, or pass the stored real
                // values back.
                if (wasOn != Flagged.Contains(__instance)) PlayerGojoHair.Reapply(__instance);
            }
            else if (name == "SetChestItem")
            {
                if (__0 == CoatHash) __0 = 0;
            }
            else if (name == "SetShoulderItem" && __0 == MantleHash)
            {
                __0 = 0;
            }
        }
    }

    // After every visual rebuild: a flagged player gets the band and white hair; an unflagged
    // one loses the band again.
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    static class PlayerGojoLookUpdate
    {
        /// <summary>
        /// Reads VisEquipment's private m_hairItemInstance field.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> HairInst =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_hairItemInstance");
        /// <summary>
        /// Last hair instance tinted for each flagged VisEquipment; a key here also marks a player
        /// whose band may need removing once unflagged.
        /// </summary>
        static readonly Dictionary<VisEquipment, GameObject> TintedHair = new Dictionary<VisEquipment, GameObject>();
        /// <summary>
        /// Cached owning Player for each VisEquipment, cleared again on unflag.
        /// </summary>
        static readonly Dictionary<VisEquipment, Player> Owner = new Dictionary<VisEquipment, Player>();

        static void Postfix(VisEquipment __instance)
        {
            if (!__instance) return;
            bool flagged = PlayerGojoLook.Flagged.Contains(__instance);
            // Unflagged and never tinted: there is nothing to add or undo.
            if (!flagged && !TintedHair.ContainsKey(__instance)) return;
            // Cache the owning player; resolve it again once the cached one is destroyed.
            if (!Owner.TryGetValue(__instance, out var owner) || !owner)
            { owner = __instance.GetComponentInParent<Player>(); Owner[__instance] = owner; }
            if (!owner) return;
            var gw = owner.gameObject;
            GameObject hair = HairInst(__instance);
            if (flagged)
            {
                // Nothing to do while the hair instance is unchanged since our last visit.
                if (TintedHair.TryGetValue(__instance, out var lastHair) && lastHair == hair && hair) return;
                // A band is added only when none exists anywhere under the player's object.
                if (!FindBand(gw)) GojoLook.AddBlindfold(gw);
                if (hair)
                    foreach (var r in hair.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.materials)
                            if (m.HasProperty("_SkinColor")) m.SetColor("_SkinColor", new Color(0.97f, 0.98f, 1f));
                // Records even a null hair; since a null hair skips the early return, the next
                // rebuild tries the tint again.
                TintedHair[__instance] = hair;
            }
            else
            {
                // With both entries dropped, later rebuilds for this unflagged player return at
                // the first check.
                TintedHair.Remove(__instance);
                Owner.Remove(__instance);
                var band = FindBand(gw);
                if (band) UnityEngine.Object.Destroy(band.gameObject);
            }
        }

        /// <summary>
        /// Depth-first search by name, inactive children included; returns null when there is no
        /// band.
        /// </summary>
        static Transform FindBand(GameObject root)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "JJK_Blindfold") return t;
            return null;
        }
    }

    /// <summary>
    /// Holds each player's own hair item and colour as last passed to the setters, so Reapply can
    /// replay them after the flag changes.
    /// </summary>
    internal static class PlayerGojoHair
    {
        public static readonly Dictionary<VisEquipment, int> RealItem = new Dictionary<VisEquipment, int>();
        public static readonly Dictionary<VisEquipment, Vector3> RealColor = new Dictionary<VisEquipment, Vector3>();
        /// <summary>
        /// Hash of HairItem as read when this class is first initialised.
        /// </summary>
        public static readonly int GojoHair = Npc.GojoLook.HairItem.GetStableHashCode();
        public static readonly Vector3 White = new Vector3(0.97f, 0.98f, 1.0f);
        public static void Reapply(VisEquipment v)
        {
            // Each value only exists once the matching setter has run for v; if it is absent,
            // nothing is replayed.
            if (RealItem.TryGetValue(v, out var item)) v.SetHairItem(item);
            if (RealColor.TryGetValue(v, out var col)) v.SetHairColor(col);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHairItem), new[] { typeof(int) })]
    static class PlayerGojoHairItem
    {
        static void Prefix(VisEquipment __instance, ref int __0)
        {
            if (!__instance || !__instance.GetComponentInParent<Player>()) return;
            // The requested item is stored before any swap, so RealItem keeps the player's own
            // choice even while flagged.
            PlayerGojoHair.RealItem[__instance] = __0;
            if (PlayerGojoLook.Flagged.Contains(__instance)) __0 = PlayerGojoHair.GojoHair;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHairColor), new[] { typeof(Vector3) })]
    static class PlayerGojoHairColor
    {
        static void Prefix(VisEquipment __instance, ref Vector3 __0)
        {
            if (!__instance || !__instance.GetComponentInParent<Player>()) return; // NPC callers untouched
            PlayerGojoHair.RealColor[__instance] = __0; // the color the wearer picked in the character screen
            if (PlayerGojoLook.Flagged.Contains(__instance)) __0 = PlayerGojoHair.White;
        }
    }
}
