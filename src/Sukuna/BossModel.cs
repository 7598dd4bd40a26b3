/*
 * Replaces a boss NPC's vanilla look with a skinned .glb model that GltfLoader builds under this
 * transform, and then drives the model's bones every frame. Awake records the vanilla bones and
 * their bind rotations. Build runs 0.2 s after Start: it picks a file and a bone-name profile,
 * then scales, faces and places the model root. It also pairs each vanilla bone with a model bone,
 * sorted parent-first. Each LateUpdate does one of two things: it samples the model's own clips
 * (Mahoraga v3 rig), or it copies each vanilla bone's rotation change since bind or settled idle
 * onto its model bone. Arm poses, hand-follow and head look are layered on top of that copy. Gojo
 * is rebuilt from another file when the fight phase changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    /// <summary>Boss 3D model on the vanilla boss rig. Two drivers:
    ///  - transfer: per-frame rotation delta vanilla idle → model-idle, aimed at model bones
    ///  - baked clips: .glb animations sampled directly onto model bones (Mahoraga v3 rig)</summary>
    public class BossModel : MonoBehaviour
    {
        /// <summary>
        /// Build scales the model root so its rest height equals this; a model 3.7 units tall gets
        /// scale 0.5.
        /// </summary>
        public const float TargetHeight = 1.85f;
        /// <summary>
        /// Each row pairs a vanilla bone key (left) with the model bone name (right). MapM looks
        /// rows up by the left key, and FindM resolves the right name exactly or with a trailing
        /// "_digits" suffix.
        /// </summary>
        private static readonly string[][] MapFreeFire = new[] {
            new[]{"Hips","bone_Hips"},                 new[]{"Spine","bone_Spine"},
            new[]{"Spine2","bone_Spine1"},             new[]{"Neck","bone_Neck"},
            new[]{"Head","bone_Head"},
            new[]{"LeftShoulder","bone_LeftClav"},     new[]{"LeftArm","bone_LeftArm"},
            new[]{"LeftForeArm","bone_LeftForeArm"},   new[]{"LeftHand","bone_LeftHand"},
            new[]{"RightShoulder","bone_RightClav"},   new[]{"RightArm","bone_RightArm"},
            new[]{"RightForeArm","bone_RightForeArm"}, new[]{"RightHand","bone_RightHand"},
            new[]{"LeftUpLeg","bone_LeftLegUpper"},    new[]{"LeftLeg","bone_LeftLeg"},
            new[]{"LeftFoot","bone_LeftAnkle"},        new[]{"LeftToeBase","bone_LeftToe"},
            new[]{"RightUpLeg","bone_RightLegUpper"},  new[]{"RightLeg","bone_RightLeg"},
            new[]{"RightFoot","bone_RightAnkle"},      new[]{"RightToeBase","bone_RightToe"},
        };
        /// <summary>
        /// Build probes a profile only by its first row, the hips name, so this profile is chosen
        /// when a bone named like its pelvis entry exists.
        /// </summary>
        private static readonly string[][] MapBip = new[] {
            new[]{"Hips","Bip001 Pelvis"},     new[]{"Spine","Bip001 Spine"},
            new[]{"Spine2","Bip001 Spine1"},   new[]{"Neck","Bip001 Neck"},
            new[]{"Head","Bip001 Head"},
            new[]{"LeftShoulder","Bip001 L Clavicle"}, new[]{"LeftArm","Bip001 L UpperArm"},
            new[]{"LeftForeArm","Bip001 L Forearm"},   new[]{"LeftHand","Bip001 L Hand"},
            new[]{"RightShoulder","Bip001 R Clavicle"},new[]{"RightArm","Bip001 R UpperArm"},
            new[]{"RightForeArm","Bip001 R Forearm"},  new[]{"RightHand","Bip001 R Hand"},
            new[]{"LeftUpLeg","Bip001 L Thigh"},  new[]{"LeftLeg","Bip001 L Calf"},
            new[]{"LeftFoot","Bip001 L Foot"},    new[]{"LeftToeBase","Bip001 L Toe0"},
            new[]{"RightUpLeg","Bip001 R Thigh"}, new[]{"RightLeg","Bip001 R Calf"},
            new[]{"RightFoot","Bip001 R Foot"},   new[]{"RightToeBase","Bip001 R Toe0"},
        };
        private static readonly string[][] MapMixamo = new[] {
            new[]{"Hips","mixamorig:Hips"},     new[]{"Spine","mixamorig:Spine"},
            new[]{"Spine2","mixamorig:Spine2"}, new[]{"Neck","mixamorig:Neck"},
            new[]{"Head","mixamorig:Head"},
            new[]{"LeftShoulder","mixamorig:LeftShoulder"}, new[]{"LeftArm","mixamorig:LeftArm"},
            new[]{"LeftForeArm","mixamorig:LeftForeArm"},   new[]{"LeftHand","mixamorig:LeftHand"},
            new[]{"RightShoulder","mixamorig:RightShoulder"},new[]{"RightArm","mixamorig:RightArm"},
            new[]{"RightForeArm","mixamorig:RightForeArm"},  new[]{"RightHand","mixamorig:RightHand"},
            new[]{"LeftUpLeg","mixamorig:LeftUpLeg"},  new[]{"LeftLeg","mixamorig:LeftLeg"},
            new[]{"LeftFoot","mixamorig:LeftFoot"},    new[]{"LeftToeBase","mixamorig:LeftToeBase"},
            new[]{"RightUpLeg","mixamorig:RightUpLeg"},new[]{"RightLeg","mixamorig:RightLeg"},
            new[]{"RightFoot","mixamorig:RightFoot"},  new[]{"RightToeBase","mixamorig:RightToeBase"},
        };
        /// <summary>
        /// FindM tolerates only a trailing "_digits" suffix, so a dotted name such as "spine.001"
        /// must exist exactly or as "spine.001_7".
        /// </summary>
        private static readonly string[][] MapRigify = new[] {
            new[]{"Hips","spine"},               new[]{"Spine","spine.001"},
            new[]{"Spine2","spine.003"},         new[]{"Neck","spine.004"},
            new[]{"Head","spine.006"},
            new[]{"LeftShoulder","shoulder.L"},  new[]{"LeftArm","upper_arm.L"},
            new[]{"LeftForeArm","forearm.L"},    new[]{"LeftHand","hand.L"},
            new[]{"RightShoulder","shoulder.R"}, new[]{"RightArm","upper_arm.R"},
            new[]{"RightForeArm","forearm.R"},   new[]{"RightHand","hand.R"},
            new[]{"LeftUpLeg","thigh.L"},  new[]{"LeftLeg","shin.L"},
            new[]{"LeftFoot","foot.L"},    new[]{"LeftToeBase","toe.L"},
            new[]{"RightUpLeg","thigh.R"}, new[]{"RightLeg","shin.R"},
            new[]{"RightFoot","foot.R"},   new[]{"RightToeBase","toe.R"},
        };
        // Mahoraga rig with a COG root bone.
        private static readonly string[][] MapMaho = new[] {
            new[]{"Hips","COG"},                 new[]{"Spine","spine"},
            new[]{"Spine2","chest"},             new[]{"Neck","neck"},
            new[]{"Head","head"},
            new[]{"LeftShoulder","L collar"},    new[]{"LeftArm","L arm"},
            new[]{"LeftForeArm","L elbow"},      new[]{"LeftHand","L hand"},
            new[]{"RightShoulder","R collar"},   new[]{"RightArm","R arm"},
            new[]{"RightForeArm","R elbow"},     new[]{"RightHand","R hand"},
            new[]{"LeftUpLeg","L leg"},  new[]{"LeftLeg","L knee"},
            new[]{"LeftFoot","L ankle"}, new[]{"LeftToeBase","L toe"},
            new[]{"RightUpLeg","R leg"}, new[]{"RightLeg","R knee"},
            new[]{"RightFoot","R ankle"},new[]{"RightToeBase","R toe"},
        };
        // Mahoraga v3 rig (jjk_mahoraga_v3): '#' entries match bone names by suffix.
        private static readonly string[][] MapMahoV3 = new[] {
            new[]{"Hips","#_69"},                 new[]{"Spine","#.002_48"},
            new[]{"Spine2","#.005_30"},           new[]{"Neck","#.004_31"},
            new[]{"Head","#.006_14"},
            new[]{"LeftArm","#.036_38"},  new[]{"LeftForeArm","#.037_37"},   new[]{"LeftHand","#.038_36"},
            new[]{"RightArm","#.042_47"}, new[]{"RightForeArm","#.043_46"},  new[]{"RightHand","#.044_45"},
            new[]{"LeftUpLeg","#.061_68"},  new[]{"LeftLeg","#.062_66"},
            new[]{"LeftFoot","#.063_61"},   new[]{"LeftToeBase","#.064_60"},
            new[]{"RightUpLeg","#.053_59"}, new[]{"RightLeg","#.054_57"},
            new[]{"RightFoot","#.055_53"},  new[]{"RightToeBase","#.056_52"},
        };
        /// <summary>
        /// When not null, UpdateVariant uses this string as the Gojo variant instead of deriving it
        /// from boss state; being static, it applies to every Gojo instance.
        /// </summary>
        public static string GojoForce;
        /// <summary>
        /// Tried in this order, and the first profile whose hips bone exists is used; MapFreeFire is the
        /// fallback.
        /// </summary>
        private static readonly string[][][] Profiles = { MapFreeFire, MapBip, MapMixamo, MapRigify };
        /// <summary>
        /// Active profile; Build resets it, and later checks compare it by reference against the
        /// static tables.
        /// </summary>
        private string[][] _map = MapFreeFire;

        /// <summary>
        /// Drives most per-character branches: file candidates, the environment variable name,
        /// profile choice, leg handling, head look and the Mahoraga-only extras. It must be set
        /// before Build runs 0.2 s after Start.
        /// </summary>
        public string Label = "Sukuna";
        /// <summary>
        /// Read only by CandidatePaths for Gojo; Rebuild changes it to "final" or "normal".
        /// </summary>
        private string _variant = "normal";
        private float _nextVarCheck;
        private const string Dl = @"E:\Download\valhiem mod\";
        /// <summary>
        /// Ordered fallbacks; FindModel returns the first path that exists. The Gojo "final"
        /// variant prefers the battle-version file and falls back to the others.
        /// </summary>
        private string[] CandidatePaths()
        {
            if (Label == "Itadori")
                return new[] { Core.LocalAssets.Path("yuji_itadori.glb") };
            if (Label == "Mahoraga")
                return new[] { Core.LocalAssets.Path("mahoraga (1).glb"), Core.LocalAssets.Path("jjk_mahoraga_v3_by_o-dv89-o.glb") };
            if (Label == "Gojo")
                return _variant == "final"
                    ? new[] { Core.LocalAssets.Path("satoru_gojo_shinjuku_battle_version__jjk.glb"), Core.LocalAssets.Path("gojo_vs_sukuna_gojo.glb"), Core.LocalAssets.Path("gojo.glb") }
                    : new[] { Core.LocalAssets.Path("gojo.glb"), Core.LocalAssets.Path("gojo_vs_sukuna_gojo.glb") };
            // Every label not matched above, including "Sukuna", uses this list.
            return new[] { Core.LocalAssets.Path("jujutsu_battles_tokyo_saga___sukuna_megumi_vesse.glb"), Core.LocalAssets.Path("sukuna_skin.glb") };
        }
        /// <summary>
        /// One Pair per mapped bone; after Build it is sorted by transform depth so that LateUpdate
        /// writes parents before children.
        /// </summary>
        private readonly List<Pair> _pairs = new List<Pair>();
        /// <summary>
        /// Vanilla arm joint positions in this object's local space, captured in Awake and compared
        /// against the model in AlignArmsToVanilla.
        /// </summary>
        private readonly Dictionary<string, Vector3> _vRest = new Dictionary<string, Vector3>();
        /// <summary>
        /// The first transform seen for each name wins; later duplicates are ignored.
        /// </summary>
        private readonly Dictionary<string, Transform> _vBones = new Dictionary<string, Transform>();
        /// <summary>
        /// Vanilla bone rotations relative to this object's rotation at Awake; they become
        /// Pair.VBind.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _vBindRel = new Dictionary<string, Quaternion>();
        private float _nextLeanLog;
        private int _leanLogs;
        /// <summary>
        /// Outlives Rebuild, so a rebuilt model can reuse the settled idle pose without waiting to
        /// settle again.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _idleStore = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Lowers the Mahoraga root each frame; it is not read for other labels.
        /// </summary>
        public float SinkY;
        private Vector3 _rootLocal0;
        /// <summary>
        /// Facing yaw from the feet without the config offset, so LateUpdate can add the live
        /// MahoYaw value each frame.
        /// </summary>
        private float _baseYaw;

        /// <summary>
        /// Returns false for a null object, a missing component, or a model whose build has not
        /// succeeded, which includes the first 0.2 s after Start.
        /// </summary>
        public static bool Active(GameObject go)
        {
            var m = go ? go.GetComponent<BossModel>() : null;
            return m && m._ok;
        }
        public bool Ok { get { return _ok; } }
        /// <summary>
        /// Resolves through MapM, so it returns the model bone after any left/right swap made by
        /// Build.
        /// </summary>
        public Transform HandBone(bool right)
        {
            if (!_ok) return null;
            return MapM(right ? "RightHand" : "LeftHand");
        }
        public bool Settled { get { return _settled; } }
        // Sukuna and Mahoraga keep the vanilla leg motion; other models use idle-relative legs
        private bool LegsIdle { get { return Label != "Sukuna" && Label != "Mahoraga"; } }
        /// <summary>
        /// True for the thigh, shin, foot and toe keys of both sides, and false for Hips and the
        /// spine chain.
        /// </summary>
        private static bool IsLegKey(string k)
        {
            return k.EndsWith("Leg") || k.EndsWith("Foot") || k.EndsWith("ToeBase");
        }
        /// <summary>
        /// Works on model bones after the transfer. It measures the spine-to-neck vector in body
        /// space and takes atan2(z, y) as the forward lean. With z = 0.2 and y = 1 the lean is
        /// about 11.3°, so over is 6.3° and the spine is turned back 6.3°. Logging stops after 8
        /// lines, spaced at least 1.5 s apart.
        /// </summary>
        private void LimitLean(Quaternion rg, Quaternion inv)
        {
            if (_pSpine == null || _pNeck == null || !_pSpine.M || !_pNeck.M) return;
            var up = inv * (_pNeck.M.position - _pSpine.M.position);
            if (up.sqrMagnitude < 1e-6f) return;
            float lean = Mathf.Atan2(up.z, up.y) * Mathf.Rad2Deg;
            // Leans between -5° and +5° give 0; beyond that range, only the excess is removed.
            float over = lean > MaxLeanFwd ? lean - MaxLeanFwd : lean < -MaxLeanBack ? lean + MaxLeanBack : 0f;
            if (_leanLogs < 8 && Time.time > _nextLeanLog)
            {
                _nextLeanLog = Time.time + 1.5f;
                _leanLogs++;
                if (!_char) _char = GetComponent<Character>();
                Core.Log.Info($"{Label} lean={lean:0.0} over={over:0.0} speed={(_char ? _char.GetVelocity().magnitude : 0f):0.0}");
            }
            if (Mathf.Abs(over) < 0.05f) return;
            // Conjugating by rg makes the Euler angle act about the body's x axis while the
            // spine's world rotation is changed.
            _pSpine.M.rotation = rg * Quaternion.Euler(-over, 0f, 0f) * inv * _pSpine.M.rotation;
        }
        /// <summary>
        /// Null before a model has been built.
        /// </summary>
        public GameObject ModelRoot { get { return _res == null ? null : _res.Root; } }
        /// <summary>
        /// upperHalf returns the names of both thigh bones, otherwise the spine bone's name; bones
        /// that cannot be resolved are skipped, so the array can be shorter or empty.
        /// </summary>
        public string[] CollapseNames(bool upperHalf)
        {
            var names = new List<string>();
            foreach (var k in upperHalf ? new[] { "LeftUpLeg", "RightUpLeg" } : new[] { "Spine" })
            {
                var t = MapM(k);
                if (t) names.Add(t.name);
            }
            return names.ToArray();
        }
        /// <summary>
        /// '#' names match the first bone whose name ends with the rest, in dictionary enumeration
        /// order. Other names try an exact match first, then baseName + "_" + digits only. For
        /// example, "head" matches "head_12" but not "head_end". _res must be set.
        /// </summary>
        private Transform FindM(string baseName)
        {
            if (baseName.StartsWith("#"))
            {
                string suffix = baseName.Substring(1);
                foreach (var kv in _res.Bones)
                    if (kv.Key.EndsWith(suffix)) return kv.Value;
                return null;
            }
            if (_res.Bones.TryGetValue(baseName, out var exact)) return exact;
            foreach (var kv in _res.Bones)
            {
                string n = kv.Key;
                // The length check guarantees at least one character after the underscore, so a
                // name like "head_" is not accepted.
                if (n.Length > baseName.Length + 1 && n.StartsWith(baseName + "_"))
                {
                    bool digits = true;
                    for (int i = baseName.Length + 1; i < n.Length; i++)
                        if (!char.IsDigit(n[i])) { digits = false; break; }
                    if (digits) return kv.Value;
                }
            }
            return null;
        }
        /// <summary>
        /// Looks in the pairs first so that swaps made by Build apply. Before the pairs exist, such
        /// as during Build's facing step, it reads _map directly and without any swap.
        /// </summary>
        private Transform MapM(string vanillaKey)
        {
            // Paired bones carry the mapping after any left/right swap.
            foreach (var p in _pairs) if (p.Key == vanillaKey) return p.M;
            foreach (var e in _map)
                if (e[0] == vanillaKey) return FindM(e[1]);
            return null;
        }
        /// <summary>
        /// Order is the environment variable JJK_&lt;LABEL&gt;_MODEL, then &lt;label&gt;.glb next
        /// to the assembly, then CandidatePaths. Null or empty entries are skipped, and the method
        /// returns null when no file exists.
        /// </summary>
        private string FindModel()
        {
            string env = Environment.GetEnvironmentVariable("JJK_" + Label.ToUpperInvariant() + "_MODEL");
            string dir = System.IO.Path.GetDirectoryName(typeof(BossModel).Assembly.Location) ?? "";
            var candidates = new List<string> { env, System.IO.Path.Combine(dir, Label.ToLowerInvariant() + ".glb") };
            candidates.AddRange(CandidatePaths());
            foreach (var p in candidates)
                if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)) return p;
            return null;
        }
        /// <summary>
        /// Captures the vanilla rig once, relative to this object's rotation and position; these
        /// values are the reference for every later transfer and for arm alignment.
        /// </summary>
        private void Awake()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!_vBones.ContainsKey(t.name)) _vBones[t.name] = t;
            // Only MapFreeFire keys are needed, because every profile uses a subset of those
            // vanilla keys.
            foreach (var e in MapFreeFire)
                if (_vBones.TryGetValue(e[0], out var v)) _vBindRel[e[0]] = Quaternion.Inverse(transform.rotation) * v.rotation;
            // Fallback for _vHipsBind when Build cannot read the vanilla hips bone.
            if (_vBones.TryGetValue("Hips", out var hips)) _vHipsLocal0 = transform.InverseTransformPoint(hips.position);
            foreach (var k in new[] { "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand" })
                if (_vBones.TryGetValue(k, out var bone)) _vRest[k] = transform.InverseTransformPoint(bone.position);
        }
        private void Start()
        {
            // Invoked by method name, so renaming Build breaks this call silently.
            Invoke("Build", 0.2f);
        }
        private void Build()
        {
            // Runs at most once per model; Rebuild clears _tried before calling again.
            if (_tried) return;
            _tried = true;
            try
            {
                // no renderer (headless server): nothing to show
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                string path = FindModel();
                if (path == null)
                {
                    Core.Log.Info(Label + " model: no .glb found, using vanilla look");
                    return;
                }
                // GltfLoader reads this static setting during Build, so it is set right before
                // each build; only Itadori gets a nonzero value.
                GltfLoader.SkinDecimate = Label == "Itadori" ? 20000 : 0;
                _res = GltfLoader.Build(path, transform);
                var root = _res.Root.transform;
                _map = MapFreeFire;
                // Mahoraga is never probed through Profiles: a "COG" bone selects MapMaho, and any
                // other rig is assumed to be v3.
                if (Label == "Mahoraga")
                    _map = FindM("COG") != null ? MapMaho : MapMahoV3;
                else
                    foreach (var prof in Profiles)
                        if (FindM(prof[0][1]) != null) { _map = prof; break; }
                Core.Log.Info(Label + " model rig profile: " + (_map == MapBip ? "Bip001" : _map == MapMixamo ? "Mixamo" : _map == MapRigify ? "Rigify" : _map == MapMaho ? "Mahoraga" : "FreeFire"));

                // face the model along vanilla forward using the foot → toe direction
                var fwd = Vector3.zero;
                // Foot-to-toe vectors of both feet are summed in local space and flattened.
                // SignedAngle from that direction to +z gives the yaw that turns the toes forward.
                // Toes along +x give (1,0,0) and a yaw of -90°, which turns +x onto +z. With no
                // feet found, the yaw is 0.
                foreach (var pr in new[] { new[] { "LeftFoot", "LeftToeBase" }, new[] { "RightFoot", "RightToeBase" } })
                {
                    var foot = MapM(pr[0]);
                    var toe = MapM(pr[1]);
                    if (foot && toe) fwd += transform.InverseTransformDirection(toe.position - foot.position);
                }
                fwd.y = 0f;
                float yaw = fwd.sqrMagnitude > 1e-8f ? Vector3.SignedAngle(fwd, Vector3.forward, Vector3.up) : 0f;
                // The 0.01 floor keeps the division finite for a flat or empty model.
                float height = Mathf.Max(0.01f, _res.MaxY - _res.MinY);
                float scale = TargetHeight / height;
                _baseYaw = yaw;
                if (Label == "Mahoraga") yaw += SukunaConfig.MahoYaw.Value;
                root.localRotation = Quaternion.Euler(0f, yaw, 0f);
                root.localScale = Vector3.one * scale;
                var hipsM = MapM("Hips");
                // Shifts the root so the hips sit over the NPC origin horizontally. Lifting by
                // -MinY × scale raises the lowest rest point to the origin height: MinY -0.2 with
                // scale 0.5 gives y 0.1.
                var hipsLocal = hipsM ? root.parent.InverseTransformPoint(hipsM.position) : Vector3.zero;
                root.localPosition = new Vector3(-hipsLocal.x, -_res.MinY * scale, -hipsLocal.z);
                _rootLocal0 = root.localPosition;

                // Deep copy, so that the left/right swap below never changes the static tables
                // shared by every instance.
                var map = new string[_map.Length][];
                for (int i = 0; i < map.Length; i++) map[i] = new[] { _map[i][0], _map[i][1] };
                var mLeft = MapM("LeftUpLeg");
                _vBones.TryGetValue("LeftUpLeg", out var vLeft);
                // The product is negative when the model's left thigh lies on the other side of
                // local x than the vanilla left thigh. In that case each Left row's model name is
                // swapped with its matching Right row.
                if (mLeft && vLeft && transform.InverseTransformPoint(mLeft.position).x * transform.InverseTransformPoint(vLeft.position).x < 0f)
                {
                    Core.Log.Info(Label + " model: left/right swapped to match vanilla rig");
                    foreach (var l in map)
                    {
                        if (!l[0].StartsWith("Left")) continue;
                        foreach (var r in map)
                            if (r[0] == "Right" + l[0].Substring(4)) { var tmp = l[1]; l[1] = r[1]; r[1] = tmp; break; }
                    }
                }

                var rg = transform.rotation;
                foreach (var e in map)
                {
                    var m = FindM(e[1]);
                    // A row is skipped with a warning when the vanilla bone, the model bone or the
                    // bind rotation is missing; only added pairs count toward the 8 needed for
                    // _ok.
                    if (!_vBones.TryGetValue(e[0], out var v) || !m || !_vBindRel.TryGetValue(e[0], out var vBind))
                    {
                        Core.Log.Warn(Label + " model: bone not mapped " + e[0] + " -> " + e[1]);
                        continue;
                    }
                    var p = new Pair { Key = e[0], V = v, M = m, VBind = vBind, MBind = Quaternion.Inverse(rg) * m.rotation,
                        Idle = e[0] == "Hips" || e[0] == "Spine" || e[0] == "Spine2" || e[0] == "Neck" || e[0] == "Head" || (LegsIdle && IsLegKey(e[0])) };
                    int depth = 0;
                    // Counts the transforms up to the scene root; this is used only for the
                    // parent-first sort.
                    for (var bone = m; bone != null; bone = bone.parent) depth++;
                    p.Depth = depth;
                    _pairs.Add(p);
                    if (e[0] == "Hips") _hips = p;
                }
                _pairs.Sort((x, y) => x.Depth.CompareTo(y.Depth));   // parents before children
                _pSpine = null; _pNeck = null;
                _leanLogs = 0; _nextLeanLog = 0f;
                foreach (var p in _pairs)
                {
                    if (p.Key == "Spine") _pSpine = p;
                    else if (p.Key == "Neck") _pNeck = p;
                }
                // Order matters: the arm rigs read _pairs, alignment adjusts their MBind and
                // directions before any pose uses them, and hand-follow records offsets from the
                // hand's current build pose.
                BuildArmRigs();
                AlignArmsToVanilla();
                SetupHandFollow();

                _clips = null;
                _bindSnap.Clear();
                // Only the v3 rig loads clips. Every model bone's local pose is snapshotted first,
                // so LateUpdate can restore the bind mesh when clip playback stops.
                if (_map == MapMahoV3)
                {
                    foreach (var kv in _res.Bones)
                        if (kv.Value) _bindSnap[kv.Value] = new Pose(kv.Value.localPosition, kv.Value.localRotation);
                    _clips = GltfLoader.LoadAnimations(path);
                    foreach (var c in _clips) c.Bind(_res.Bones);
                }

                _headYawFix = 0f;
                _headPitchFix = 0f;
                _headLocalSet = false;
                if (Label == "Mahoraga")
                {
                    var hd = MapM("Head");
                    var spike = FindM("backhead I");
                    if (hd && spike)
                    {
                        // Reverses the head-to-spike vector into body space; atan2(x, z) of that
                        // vector is the face's yaw relative to body forward.
                        var back = -(Quaternion.Inverse(transform.rotation) * (spike.position - hd.position));
                        float faceYaw = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
                        float facePitch = 0f;
                        _spikeYawFix = (Mathf.Abs(faceYaw) > 10f ? -faceYaw : 0f) + SukunaConfig.MahoHeadYaw.Value;
                        _headPitchFix = 0f;
                        Core.Log.Info($"Mahoraga face (from back-of-head spike): yaw={faceYaw:0} pitch={facePitch:0} -> fix yaw={_spikeYawFix:0} pitch={_headPitchFix:0}");
                    }
                    var face = FindM("face");
                    if (hd && face)
                    {
                        var dir = Quaternion.Inverse(transform.rotation) * (face.position - hd.position);
                        dir.y = 0f;
                        float headYaw = dir.sqrMagnitude > 1e-8f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : 0f;
                        _headYawFix = 0f;
                        Core.Log.Info($"Mahoraga head facing yaw={headYaw:0} fix={_headYawFix:0}");
                    }
                }

                // Hips bind positions used by the hips placement in LateUpdate; if the vanilla
                // hips cannot be read, the vanilla one falls back to the Awake capture.
                if (_hips != null) _mHipsBind = transform.InverseTransformPoint(_hips.M.position);
                _vHipsBind = _hips != null && _hips.V ? transform.InverseTransformPoint(_hips.V.position) : _vHipsLocal0;
                Core.Log.Info($"{Label} hips init: vAwake={_vHipsLocal0} vBuild={_vHipsBind} mBind={_mHipsBind}");

                int layer = gameObject.layer;
                // Model objects take the NPC's layer so they are treated like the NPC.
                // AlwaysAnimate keeps animators updating even though the vanilla renderers they
                // would cull by are disabled.
                foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                foreach (var an in GetComponentsInChildren<Animator>(true)) an.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // Fewer than 8 mapped bones counts as a failed load. The model root is then
                // destroyed and the vanilla look remains, because HideVanilla runs here and in
                // LateUpdate only while _ok is true.
                _ok = _pairs.Count >= 8;
                // The diagnostic dump is due after 2.5 s, and settling may start after 2 s.
                _diagAt = Time.time + 2.5f;
                _settleAt = Time.time + 2f;
                // After a Rebuild with a stored idle pose, the new pairs take that pose at once
                // and skip the settle wait.
                if (_haveIdle)
                {
                    foreach (var p in _pairs)
                        if (p.Idle && _idleStore.TryGetValue(p.Key, out var q)) p.VIdle = q;
                    _vHipsIdle = _vHipsIdleStore;
                    _settled = true;
                }
                var lUp = MapM("LeftUpLeg");
                var rUp = MapM("RightUpLeg");
                // The hips placement pivots around the midpoint of the model's thighs, or around
                // the hips bind position when either thigh is missing.
                _pelvisLocal = lUp && rUp ? transform.InverseTransformPoint((lUp.position + rUp.position) * 0.5f) : _mHipsBind;
                if (_ok) HideVanilla();
                Core.Log.Info($"{Label} model rest bounds min={_res.Min} max={_res.Max} shader={_res.Shader} npcPos={transform.position} npcScale={transform.lossyScale.x:0.00}");
                Core.Log.Info($"{Label} model loaded: {path} tris={_res.Triangles} height={height:0.00} scale={scale:0.000} yaw={yaw:0} mapped={_pairs.Count}/{_map.Length} vanillaBones={_vBones.Count}");
                if (!_ok)
                {
                    // Lists at most 80 vanilla bone names to help write a profile.
                    Core.Log.Warn(Label + " model: too few bones mapped, vanilla rig names: " + string.Join(",", new List<string>(_vBones.Keys).GetRange(0, Math.Min(80, _vBones.Count))));
                    UnityEngine.Object.Destroy(_res.Root);
                }
            }
            catch (Exception ex)
            {
                Core.Log.Warn(Label + " model failed: " + ex);
                if (_res != null && _res.Root) UnityEngine.Object.Destroy(_res.Root);
                _ok = false;
            }
        }
        private Character _char;
        private Npc.GojoBoss _gb;
        private float _headYawFix;
        private float _spikeYawFix;
        private float _headPitchFix;
        /// <summary>
        /// The first-seen local rotation of each overlay bone; OverlayReset restores it every clip
        /// tick.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> _ovBind = new Dictionary<Transform, Quaternion>();
        private Quaternion _headLocal0;
        private bool _headLocalSet;
        /// <summary>
        /// Forward and backward lean limits in degrees, used by LimitLean.
        /// </summary>
        private const float MaxLeanFwd = 5f;
        private const float MaxLeanBack = 5f;
        private Pair _hips, _pSpine, _pNeck;
        /// <summary>
        /// The vanilla hips positions in local space at bind, at build, and at settled idle; the
        /// hips offset is measured from the idle value.
        /// </summary>
        private Vector3 _vHipsBind, _mHipsBind, _vHipsIdle;
        private Vector3 _pelvisLocal;              // anchor: midpoint of the model's upper legs, set at build
        private bool _settled;
        private float _settleAt;
        private Vector3 _vHipsIdleStore;
        /// <summary>
        /// Set once the first settle happens; Rebuild reads it to skip settling and restore
        /// _idleStore.
        /// </summary>
        private bool _haveIdle;
        private GltfLoader.Result _res;
        private bool _ok, _tried;
        /// <summary>
        /// HideVanilla is repeated no more often than every 0.5 s.
        /// </summary>
        private float _nextHide;
        private float _diagAt;
        /// <summary>
        /// Smoothed head look angles in degrees, eased toward their targets each frame.
        /// </summary>
        private float _lookYaw, _lookPitch;
        private bool _diag;
        private Vector3 _vHipsLocal0;
        /// <summary>
        /// Assigned by measured side in BuildArmRigs, not by bone name; both stay null when either
        /// arm chain is missing.
        /// </summary>
        private ArmRig _armR, _armL;
        private string _pose;
        private float _poseT0, _poseHold;

        /// <summary>
        /// V is the vanilla bone and M the model bone. VBind, MBind and VIdle are rotations
        /// relative to the body rotation. LateUpdate sets M = rg × (inv × V × reference⁻¹) × MBind,
        /// where the reference is VIdle for Idle bones and VBind otherwise.
        /// </summary>
        private class Pair
        {
            public Transform V, M;
            public Quaternion VBind, MBind, VIdle;
            public int Depth;
            public bool Idle;
            public string Key;
        }
        /// <summary>
        /// A1 and A2 are unit directions, upper arm to forearm and forearm to hand, in this
        /// object's local space at rest; ApplyPose rotates from them to target directions.
        /// </summary>
        private class ArmRig { public Pair Arm, Fore, Hand; public Vector3 A1, A2; }

        private readonly Dictionary<Transform, Pose> _bindSnap = new Dictionary<Transform, Pose>();
        // .glb animation clips (Mahoraga v3 rig only), sampled directly onto the model bones
        private bool _usedClip;
        private List<GltfClip> _clips;
        private GltfClip _cur;
        private float _clipT;
        /// <summary>
        /// End time of the current one-shot clip; while it is in the future, LateUpdate plays clips
        /// even if MahoOwnAnim is off.
        /// </summary>
        private float _oneShotUntil;
        private string _oneShot;
        /// <summary>
        /// Zero until the first idle tick, which only schedules the next variant without playing
        /// one.
        /// </summary>
        private float _nextIdleVariant;

        // ---------- pose transplant ----------
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z).normalized; }
        /// <summary>
        /// ApplyPose holds the Hold directions and then swings toward Strike once the hold time has
        /// passed.
        /// </summary>
        private struct PoseDef { public Vector3[] Hold; public Vector3[] Strike; }
        // body-space directions: [0] right upper arm, [1] right forearm, [2] left upper arm, [3] left forearm
        private static readonly Dictionary<string, PoseDef> Poses =
            new Dictionary<string, PoseDef>
        {
            { "dismantle", new PoseDef {
                Hold   = new[]{ V(0.35f,0.45f,0.85f), V(0.25f,0.55f,0.80f), V(-0.30f,-0.90f,0.10f), V(-0.10f,-0.30f,0.95f) },
                Strike = new[]{ V(-0.20f,-0.10f,0.95f), V(-0.75f,-0.55f,0.45f), V(-0.30f,-0.90f,0.10f), V(-0.10f,-0.30f,0.95f) } } },
            { "fire",      new PoseDef {
                Hold   = new[]{ V(0.90f,0.05f,-0.25f), V(-0.85f,0.10f,0.50f), V(-0.10f,0.10f,0.98f), V(-0.05f,0.10f,1.00f) },
                Strike = new[]{ V(0.50f,0.10f,0.85f), V(0.20f,0.10f,0.97f), V(-0.10f,0.10f,0.98f), V(-0.05f,0.10f,1.00f) } } },
            { "world",     new PoseDef {
                Hold   = new[]{ V(0.15f,0.97f,0.10f), V(0.05f,1.00f,0.10f), V(-0.20f,0.05f,0.97f), V(-0.15f,0.05f,1.00f) },
                Strike = new[]{ V(0.10f,-0.40f,0.90f), V(-0.30f,-0.70f,0.60f), V(-0.20f,-0.30f,0.93f), V(-0.15f,-0.40f,0.90f) } } },
            { "shadow",    new PoseDef {
                Hold   = new[]{ V(0.45f,-0.25f,0.55f), V(-0.75f,0.60f,0.35f), V(-0.45f,-0.25f,0.55f), V(0.75f,0.60f,0.35f) },
                Strike = new[]{ V(0.95f,0.10f,0.10f), V(0.95f,0.10f,0.25f), V(-0.95f,0.10f,0.10f), V(-0.95f,0.10f,0.25f) } } },
            { "domain",    new PoseDef {
                Hold   = new[]{ V(0.85f,0.30f,0.25f), V(0.55f,0.75f,0.45f), V(-0.85f,0.30f,0.25f), V(-0.55f,0.75f,0.45f) },
                Strike = new[]{ V(0.85f,0.30f,0.25f), V(0.55f,0.75f,0.45f), V(-0.85f,0.30f,0.25f), V(-0.55f,0.75f,0.45f) } } },
            { "cleave",    new PoseDef {
                Hold   = new[]{ V(0.25f,0.05f,0.95f), V(0.10f,0.10f,1.00f), V(-0.40f,-0.80f,-0.20f), V(-0.20f,-0.30f,0.30f) },
                Strike = new[]{ V(0.20f,-0.70f,0.60f), V(0.10f,-0.90f,0.35f), V(-0.40f,-0.80f,-0.20f), V(-0.20f,-0.30f,0.30f) } } },
            { "punchR",    new PoseDef {
                Hold   = new[]{ V(0.20f,0.00f,0.97f), V(0.05f,0.00f,1.00f), V(-0.30f,-0.60f,0.60f), V(0.30f,0.50f,0.80f) },
                Strike = new[]{ V(0.20f,0.00f,0.97f), V(0.05f,0.00f,1.00f), V(-0.30f,-0.60f,0.60f), V(0.30f,0.50f,0.80f) } } },
            { "punchL",    new PoseDef {
                Hold   = new[]{ V(0.30f,-0.60f,0.60f), V(-0.30f,0.50f,0.80f), V(-0.20f,0.00f,0.97f), V(-0.05f,0.00f,1.00f) },
                Strike = new[]{ V(0.30f,-0.60f,0.60f), V(-0.30f,0.50f,0.80f), V(-0.20f,0.00f,0.97f), V(-0.05f,0.00f,1.00f) } } },
        };
        /// <summary>
        /// Unknown names are ignored, and so is any call while no model is active. hold is the
        /// seconds before the swing, and a new call replaces any running pose.
        /// </summary>
        public void PlayPose(string name, float hold)
        {
            if (!_ok || !Poses.ContainsKey(name)) return;
            _pose = name;
            _poseT0 = Time.time;
            _poseHold = hold;
        }
        /// <summary>
        /// P and R are the bone's position and rotation relative to the followed hand.
        /// </summary>
        private class Follow { public Transform T; public Quaternion R; public Vector3 P; }
        private Transform _followHand;
        private readonly List<Follow> _follow = new List<Follow>();
        /// <summary>
        /// Offsets are captured at the build pose. ApplyHandFollow reapplies them every frame, so
        /// the listed bones keep their build offset from the hand.
        /// </summary>
        private void SetupHandFollow()
        {
            _follow.Clear(); _followHand = null;
            if (Label != "Mahoraga") return;
            _followHand = MapM("RightHand");
            if (!_followHand) return;
            foreach (var n in new[]{"grab","PG Rotation 01"})   // sword bones pinned to the right hand
            {
                var t = FindM(n);
                if (t) _follow.Add(new Follow { T = t,
                    P = _followHand.InverseTransformPoint(t.position),
                    R = Quaternion.Inverse(_followHand.rotation) * t.rotation });
            }
            Core.Log.Info("Mahoraga: sword bones following right hand = " + _follow.Count);
        }
        private bool _spTried;
        private Transform _spA, _spI;
        /// <summary>
        /// Turns the first spike bone so the A-to-I vector points along body-space (0, -0.85,
        /// -0.5), which is down and back. The bones are looked up once per build; Rebuild clears
        /// _spTried.
        /// </summary>
        private void ApplySpikeDroop(Quaternion rg)
        {
            if (Label != "Mahoraga") return;
            if (!_spTried) { _spTried = true; _spA = FindM("backhead A"); _spI = FindM("backhead I"); }
            if (!_spA || !_spI) return;
            Vector3 cur = _spI.position - _spA.position;
            if (cur.sqrMagnitude < 1e-8f) return;
            // turn the back-of-head spike chain to point back and down
            Vector3 want = rg * new Vector3(0f, -0.85f, -0.5f);
            _spA.rotation = Quaternion.FromToRotation(cur, want) * _spA.rotation;
        }
        /// <summary>
        /// Runs after the pose and transfer, so the followed bones use the hand's final rotation
        /// for the frame.
        /// </summary>
        private void ApplyHandFollow()
        {
            if (!_followHand) return;
            foreach (var f in _follow)
            {
                if (!f.T) continue;
                f.T.position = _followHand.TransformPoint(f.P);
                f.T.rotation = _followHand.rotation * f.R;
            }
        }

        /// <summary>
        /// Directions are measured in this object's local space from the model's current build
        /// pose. If either arm is missing, no rigs are set, so both poses and arm alignment are
        /// skipped.
        /// </summary>
        private void BuildArmRigs()
        {
            Pair L(string k) => _pairs.Find(x => x.Key == k);
            Vector3 S(Transform t) { return transform.InverseTransformPoint(t.position); }
            ArmRig Make(string k, string f, string h)
            {
                var u = L(k); var fo = L(f); var ha = L(h);
                if (u == null || fo == null || ha == null) return null;
                return new ArmRig { Arm = u, Fore = fo, Hand = ha,
                    A1 = (S(fo.M) - S(u.M)).normalized, A2 = (S(ha.M) - S(fo.M)).normalized };
            }
            var a = Make("LeftArm", "LeftForeArm", "LeftHand");
            var b = Make("RightArm", "RightForeArm", "RightHand");
            if (a == null || b == null) { Core.Log.Warn(Label + " model: arm rigs missing, poses disabled"); return; }
            // the arm reaching further to +x is the right one, whatever the model names it
            if (a.A1.x > b.A1.x) { _armR = a; _armL = b; }
            else { _armR = b; _armL = a; }
            Core.Log.Info($"{Label} arm rigs: R.A1={_armR.A1} L.A1={_armL.A1}");
        }
        /// <summary>
        /// Compares the model's rest arm directions with the vanilla rest from Awake. When either
        /// segment differs by 8° or more, MBind is pre-rotated so the transfer starts from the
        /// vanilla rest direction. The hand reuses the forearm correction, and the side is chosen
        /// by the sign of the vanilla arm's x.
        /// </summary>
        private void AlignArmsToVanilla()
        {
            if (_armR == null || _armL == null) return;
            foreach (var side in new[] { "Left", "Right" })
            {
                if (!_vRest.TryGetValue(side + "Arm", out var arm) || !_vRest.TryGetValue(side + "ForeArm", out var fore) || !_vRest.TryGetValue(side + "Hand", out var hand))
                    continue;
                var a1 = (fore - arm).normalized;
                var a2 = (hand - fore).normalized;
                var rig = arm.x > 0f ? _armR : _armL;
                var d1 = Quaternion.FromToRotation(rig.A1, a1);
                var d2 = Quaternion.FromToRotation(rig.A2, a2);
                if (Quaternion.Angle(Quaternion.identity, d1) < 8f && Quaternion.Angle(Quaternion.identity, d2) < 8f) continue;
                rig.Arm.MBind = d1 * rig.Arm.MBind;
                rig.Fore.MBind = d2 * rig.Fore.MBind;
                rig.Hand.MBind = d2 * rig.Hand.MBind;
                Core.Log.Info($"{Label} arm aligned to vanilla rest: {side} {Quaternion.Angle(Quaternion.identity, d1):0}°");
                rig.A1 = a1;
                rig.A2 = a2;
            }
        }
        /// <summary>
        /// Case-insensitive name match that returns the first matching clip; returns null when no
        /// clips are loaded.
        /// </summary>
        private GltfClip Clip(string n)
        {
            if (_clips == null) return null;
            foreach (var c in _clips)
                if (string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
        /// <summary>
        /// Unknown names are ignored. The one-shot runs for the clip length, or at least 0.3 s, and
        /// restarts from time 0.
        /// </summary>
        public void PlayClip(string name)
        {
            var c = Clip(name);
            if (c == null) return;
            _oneShot = name;
            _cur = c;
            _clipT = 0f;
            _oneShotUntil = Time.time + Mathf.Max(0.3f, c.Length);
        }
        /// <summary>
        /// On first use, records each bone's current local rotation; afterwards it restores that
        /// rotation, so the additive overlay does not pile up on bones the clip leaves unkeyed.
        /// </summary>
        private void OverlayReset()
        {
            foreach (var k in new[]{"LeftArm","RightArm","LeftForeArm","RightForeArm","Spine2"})
            { var t = MapM(k); if (!t) continue; if (!_ovBind.ContainsKey(t)) _ovBind[t] = t.localRotation; t.localRotation = _ovBind[t]; }
        }
        // magnitude × speed for running/walking, idle sway at rest
        private void OverlayApply(bool moving, float speed)
        {
            // Rot applies its Euler angles about the body axes by conjugating with rg, then adds
            // them on top of the sampled rotation; nothing is added during a one-shot.
            var rg = transform.rotation; var inv = Quaternion.Inverse(rg);
            void Rot(string key, Vector3 euler)
            { var bone = MapM(key); if (bone) bone.rotation = rg * Quaternion.Euler(euler) * inv * bone.rotation; }
            float t = Time.time;
            if (_oneShot != null) return;
            if (moving)
            {
                // At 3 m/s the swing is 4.2 rad/s. The speed factor is clamped to 0.7–2, giving
                // 2.94 to 8.4 rad/s with a ±26° arm swing.
                float rate = Mathf.Clamp(speed / 3f, 0.7f, 2f) * 4.2f;
                float sw = Mathf.Sin(t * rate) * 26f;
                Rot("LeftArm",  new Vector3(sw, 0f, 0f));
                Rot("RightArm", new Vector3(-sw, 0f, 0f));
                // Each forearm bends 10° plus half of its arm's forward swing.
                Rot("LeftForeArm",  new Vector3(Mathf.Max(0f, sw) * 0.5f + 10f, 0f, 0f));
                Rot("RightForeArm", new Vector3(Mathf.Max(0f, -sw) * 0.5f + 10f, 0f, 0f));
                Rot("Spine2", new Vector3(4f, Mathf.Sin(t * rate) * 5f, 0f));
            }
            else
            {
                float s = Mathf.Sin(t * 1.3f);
                Rot("LeftArm",  new Vector3(s * 4f, 0f, s * 3f));
                Rot("RightArm", new Vector3(-s * 3f, 0f, -s * 3f));
                Rot("LeftForeArm",  new Vector3(12f + s * 4f, 0f, 0f));
                Rot("Spine2", new Vector3(s * 2f, Mathf.Sin(t * 0.45f) * 6f, 0f));
                // The first pass only schedules; later passes play "ADAPT", when present, every 7
                // to 12 s while standing.
                if (Time.time >= _nextIdleVariant)
                {
                    if (_nextIdleVariant > 0f && Clip("ADAPT") != null) PlayClip("ADAPT");
                    _nextIdleVariant = Time.time + UnityEngine.Random.Range(7f, 12f);
                }
            }
        }
        /// <summary>
        /// Clip choice: the active one-shot, else "WALK" when moving faster than 1 m/s, else
        /// "Animation" or "ADAPT". Changing clip restarts its time, and walking scales time by
        /// speed/3 clamped to 0.6–2. One-shots stop at the clip end, while loops wrap by modulo.
        /// Overlay bones are reset, the clip is sampled, then the overlay is added.
        /// </summary>
        private void OwnAnimTick()
        {
            if (!_char) _char = GetComponent<Character>();
            bool moving = _char && _char.GetVelocity().sqrMagnitude > 1f;
            if (_oneShot != null && Time.time >= _oneShotUntil) _oneShot = null;
            var clip = _oneShot != null ? Clip(_oneShot) : moving ? Clip("WALK") : Clip("Animation") ?? Clip("ADAPT");
            // With no matching clip nothing is sampled, and the bones keep whatever they had.
            if (clip == null) return;
            if (clip != _cur) { _cur = clip; _clipT = 0f; }
            _clipT += Time.deltaTime * (moving && _oneShot == null ? Mathf.Clamp(_char.GetVelocity().magnitude / 3f, 0.6f, 2f) : 1f);
            float at = _oneShot != null ? Mathf.Min(_clipT, _cur.Length) : _cur.Length > 0f ? _clipT % _cur.Length : 0f;
            OverlayReset();
            _cur.Sample(at);
            OverlayApply(moving, _char ? _char.GetVelocity().magnitude : 0f);
        }
        /// <summary>
        /// The weight eases in over 0.2 s, stays full until hold + 0.35 s, then eases out over 0.3
        /// s. The strike blend runs over 0.12 s from hold. With hold 0.5, w is 0.5 at t = 0.1, the
        /// strike completes at 0.62, release starts at 0.85 and the pose clears at 1.15.
        /// </summary>
        private void ApplyPose(Quaternion rg)
        {
            if (_pose == null || _armR == null) return;
            float t = Time.time - _poseT0;
            float release = _poseHold + 0.35f;
            float end = release + 0.3f;
            if (t > end) { _pose = null; return; }
            float w = Mathf.SmoothStep(0f, 1f, t / 0.2f) * (1f - Mathf.SmoothStep(0f, 1f, (t - release) / 0.3f));
            void Drive(ArmRig r, Vector3 t1, Vector3 t2)
            {
                var d1 = Quaternion.FromToRotation(r.A1, t1);
                var d2 = Quaternion.FromToRotation(r.A2, t2);
                // The target is the body-space rotation from the rest direction to the wanted
                // direction, applied to MBind; the slerp blends it over the transferred rotation
                // by w.
                r.Arm.M.rotation = Quaternion.Slerp(r.Arm.M.rotation, rg * d1 * r.Arm.MBind, w);
                r.Fore.M.rotation = Quaternion.Slerp(r.Fore.M.rotation, rg * d2 * r.Fore.MBind, w);
                r.Hand.M.rotation = Quaternion.Slerp(r.Hand.M.rotation, rg * d2 * r.Hand.MBind, w);
            }
            float hp = Mathf.SmoothStep(0f, 1f, (t - _poseHold) / 0.12f);
            var po = Poses[_pose];
            Drive(_armR, Vector3.Slerp(po.Hold[0], po.Strike[0], hp), Vector3.Slerp(po.Hold[1], po.Strike[1], hp));
            Drive(_armL, Vector3.Slerp(po.Hold[2], po.Strike[2], hp), Vector3.Slerp(po.Hold[3], po.Strike[3], hp));
        }
        // follow the fight phase: the final phase uses the battle outfit
        private void UpdateVariant()
        {
            // Checks at most every 0.3 s.
            if (Time.time < _nextVarCheck) return;
            _nextVarCheck = Time.time + 0.3f;
            var gb = GetComponent<Npc.GojoBoss>();
            // Any boss state other than Idle selects "final"; the model is rebuilt only when the
            // variant actually changes.
            string v = GojoForce ?? (gb && gb.State != Npc.BossState.Idle ? "final" : "normal");
            if (v == _variant) return;
            Core.Log.Info("Gojo model variant -> " + v);
            Rebuild(v);
        }
        /// <summary>
        /// _settled is set to _haveIdle, so a stored idle pose lets the new model animate at once.
        /// _diag is set true so the diagnostic dump does not repeat. Build then runs immediately,
        /// not through Invoke.
        /// </summary>
        private void Rebuild(string variant)
        {
            if (_res != null && _res.Root) UnityEngine.Object.Destroy(_res.Root);
            _spTried = false; _pairs.Clear(); _armR = _armL = null; _hips = null;
            _pose = null; _settled = _haveIdle; _diag = true;
            _ok = false; _tried = false; _lookYaw = _lookPitch = 0f; _variant = variant;
            Build();
        }
        // hide vanilla character mesh so only the model renders (gear is on the bones too)
        private void HideVanilla()
        {
            // Disables every renderer outside the model root except particle, trail and line
            // renderers. The 0.5 s repeat in LateUpdate also catches renderers enabled later.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (_res == null || !_res.Root || !r.transform.IsChildOf(_res.Root.transform))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    r.enabled = false;
                }
            }
        }
        /// <summary>
        /// Runs after animation, so the vanilla bones already hold this frame's pose before it is
        /// copied.
        /// </summary>
        private void LateUpdate()
        {
            if (_ok && Label == "Gojo") UpdateVariant();
            if (!_ok) return;
            if (Time.time > _nextHide) { _nextHide = Time.time + 0.5f; HideVanilla(); }
            if (Label == "Mahoraga" && _res != null && _res.Root)
            {
                // Reapplied every frame so that changes to MahoYaw and SinkY take effect live.
                _res.Root.transform.localRotation = Quaternion.Euler(0f, _baseYaw + SukunaConfig.MahoYaw.Value, 0f);
                _res.Root.transform.localPosition = _rootLocal0 + Vector3.down * SinkY;
            }
            // ---- own .glb clips: drive every model bone (they ARE the skeleton) ----
            if (_clips != null && _clips.Count > 0)
            {
                // The clip path returns early and skips the transfer, pose, follow and look steps.
                if (SukunaConfig.MahoOwnAnim.Value || (_oneShot != null && Time.time < _oneShotUntil))
                    { OwnAnimTick(); _usedClip = true; return; }
                if (_usedClip)  // config turned off: snap back to the bind mesh
                {
                    _usedClip = false; _oneShot = null;
                    foreach (var kv in _bindSnap)
                        if (kv.Key) { kv.Key.localPosition = kv.Value.position; kv.Key.localRotation = kv.Value.rotation; }
                }
            }
            var rg = transform.rotation;
            var inv = Quaternion.Inverse(rg);
            if (!_char) _char = GetComponent<Character>();
            // Still means below 0.2 m/s, or no Character component at all.
            bool still = !_char || _char.GetVelocity().sqrMagnitude < 0.04f;
            if (!_settled && Time.time > _settleAt)
            {
                // The idle pose is captured the first time the NPC stands still after 2 s, or
                // after 10 s regardless of movement.
                if (still || Time.time > _settleAt + 8f)   // settle while standing, or give up waiting
                {
                    _settled = true;
                    foreach (var p in _pairs) if (p.Idle && p.V) p.VIdle = inv * p.V.rotation;
                    if (_hips != null && _hips.V) _vHipsIdle = transform.InverseTransformPoint(_hips.V.position);
                    _idleStore.Clear(); foreach (var p in _pairs) if (p.Idle) _idleStore[p.Key] = p.VIdle;
                    _vHipsIdleStore = _vHipsIdle; _haveIdle = true;
                    Core.Log.Info($"{Label} settled: hipsIdle={_vHipsIdle}");
                }
            }
            // continuous re-settle while standing still
            if (_settled && LegsIdle && still)
            {
                if (Label == "Gojo" && !_gb) _gb = GetComponent<Npc.GojoBoss>();
                if (!_gb || _gb.State == Npc.BossState.Idle)
                {
                    // Exponential smoothing with a 0.6 s time constant; at 60 fps, a ≈ 0.027 per
                    // frame. _gb is fetched only for Gojo, so other labels always blend.
                    float a = 1f - Mathf.Exp(-Time.deltaTime / 0.6f);
                    foreach (var p in _pairs)
                        if (p.Idle && p.V) { p.VIdle = Quaternion.Slerp(p.VIdle, inv * p.V.rotation, a); _idleStore[p.Key] = p.VIdle; }
                    if (_hips != null && _hips.V)
                        _vHipsIdleStore = _vHipsIdle = Vector3.Lerp(_vHipsIdle, transform.InverseTransformPoint(_hips.V.position), a);
                }
            }
            foreach (var p in _pairs)
            {
                if (!p.V) continue;
                if (p.Idle && !_settled) continue;              // no drift pose: joints at bind until settled
                if (p.Key == "Neck" || p.Key == "Head") continue; // handled by the look block below
                // dRot is the vanilla bone's rotation change in body space since idle or bind. If
                // the vanilla arm has turned 30° about body x, the model arm turns 30° from its
                // own rest.
                var dRot = inv * p.V.rotation * Quaternion.Inverse(p.Idle ? p.VIdle : p.VBind);
                p.M.rotation = rg * dRot * p.MBind;
                if (p == _hips)
                {
                    // The hips bind position is rotated about the pelvis anchor by the same
                    // change. The vanilla hips' offset from idle is then added, capped at 0.8 m,
                    // so (0, -1.2, 0) becomes (0, -0.8, 0).
                    var dHere = rg * dRot * inv;
                    var pel = transform.TransformPoint(_pelvisLocal);
                    var mHipsWorld = transform.TransformPoint(_mHipsBind);
                    // hips offset from idle, clamped to 0.8m
                    var hipsOffset = transform.InverseTransformPoint(p.V.position) - _vHipsIdle;   // local
                    if (hipsOffset.magnitude > 0.8f) hipsOffset = hipsOffset.normalized * 0.8f;
                    p.M.position = pel + dHere * (mHipsWorld - pel) + transform.TransformVector(hipsOffset);
                }
            }
            if (LegsIdle && _settled && Label != "Mahoraga") LimitLean(rg, inv);
            // The pose runs after the transfer so it overrides it; hand-follow runs after the pose
            // so the followed bones track the final hand; the spike droop comes last.
            ApplyPose(rg);
            ApplyHandFollow();
            ApplySpikeDroop(rg);
            // Mahoraga head offsets from config, applied from the rest pose
            if (Label == "Mahoraga" && _map == MapMaho)
            {
                // Offsets at or below 0.1° on all three axes leave the head as transferred;
                // otherwise the head is first reset to its first-recorded rest rotation.
                float hy = (SukunaConfig.MahoHeadYaw.Value), hp = (SukunaConfig.MahoHeadPitch.Value), hr = (SukunaConfig.MahoHeadRoll.Value);
                var hd = MapM("Head");
                if (hd && (Mathf.Abs(hy) > 0.1f || Mathf.Abs(hp) > 0.1f || Mathf.Abs(hr) > 0.1f))
                {
                    if (!_headLocalSet) { _headLocal0 = hd.localRotation; _headLocalSet = true; }
                    hd.localRotation = _headLocal0;     // every mode reshapes from rest, never compounds
                    hd.rotation = rg * Quaternion.Euler(hp, hy, hr) * inv * hd.rotation;
                }
            }
            // head and neck look at the local player's eyes
            var spine2 = _pairs.Find(p => p.Key == "Spine2");
            var neck = _pairs.Find(p => p.Key == "Neck");
            var head = _pairs.Find(p => p.Key == "Head");
            if (spine2 != null && neck != null && head != null && _settled && Label != "Mahoraga")
            {
                var act = spine2.M.rotation * Quaternion.Inverse(rg * spine2.MBind);
                float yTgt = 0f, pTgt = 0f;
                var ply = Player.m_localPlayer;
                if (Label != "Mahoraga" && ply && !ply.IsDead() && Vector3.Distance(ply.transform.position, transform.position) < 40f)
                {
                    var to = inv * (ply.GetEyePoint() - head.M.position);
                    if (to.sqrMagnitude > 0.01f)
                    {
                        yTgt = Mathf.Clamp(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, Label == "Mahoraga" ? -70f : -50f, Label == "Mahoraga" ? 70f : 50f);
                        // -asin(y / length) makes a player above give a negative pitch; pitch is
                        // clamped to -10..8° and yaw to ±50° for the labels that reach this code.
                        pTgt = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(to.y / to.magnitude, -1f, 1f)) * Mathf.Rad2Deg, -10f, Label == "Mahoraga" ? 40f : 8f);
                    }
                }
                // At 60 fps, kL ≈ 0.125, so the look closes about an eighth of the gap each frame.
                float kL = 1f - Mathf.Exp(-8f * Time.deltaTime);
                _lookYaw = Mathf.Lerp(_lookYaw, yTgt, kL); _lookPitch = Mathf.Lerp(_lookPitch, pTgt, kL);
                var look = rg * Quaternion.Euler(_lookPitch, _lookYaw + _headYawFix, 0f) * inv;
                neck.M.rotation = Quaternion.Slerp(Quaternion.identity, look, 0.4f) * act * rg * neck.MBind;
                head.M.rotation = look * act * rg * head.MBind;
            }
            // One-time dump of each skinned part's state 2.5 s after the build.
            if (!_diag && Time.time > _diagAt)
            {
                _diag = true;
                foreach (var r in _res.Root.GetComponentsInChildren<SkinnedMeshRenderer>())
                    Core.Log.Info($"{Label} part '{r.sharedMesh.name}' enabled={r.enabled} visible={r.isVisible} shader={r.sharedMaterial.shader.name} tex={(r.sharedMaterial.mainTexture ? r.sharedMaterial.mainTexture.width + "x" + r.sharedMaterial.mainTexture.height : "none")}");
            }
        }
        /// <summary>
        /// Destroys the built model root together with this component.
        /// </summary>
        private void OnDestroy() { if (_res != null && _res.Root) UnityEngine.Object.Destroy(_res.Root); }
    }
}
