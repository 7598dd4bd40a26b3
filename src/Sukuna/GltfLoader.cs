/*
 * Loads binary glTF (.glb) files into Unity. Build turns a skinned model into one root GameObject
 * with a rebuilt joint hierarchy and one SkinnedMeshRenderer per kept primitive. BuildStatic keeps
 * the node hierarchy and uses plain MeshRenderers. LoadAnimations extracts node translation,
 * rotation and scale channels into GltfClip objects. Each entry point parses the JSON chunk with
 * MiniJson into the G* classes through ToRoot and copies the BIN chunk into _bin; ReadFloats and
 * LoadTexture then read accessors and images through both statics. Geometry is mirrored on X,
 * which forces the triangle winding swaps and the FlipX conjugation of matrices, and large parts
 * can be reduced by grid-clustering decimators whose grid size is binary-searched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using JujutsuValheim.Core;

namespace JujutsuValheim.Sukuna
{
    // Minimal glTF 2.0 (.glb) loader -> Unity mesh + SkinnedMeshRenderer with its skeleton.
    // Handles one skin, linear-skinned parts and embedded PNG textures.
    // Coordinates are mirrored glTF(right)->Unity(left).
    public static class GltfLoader
    {
        // Per-part triangle cap for skinned parts (doubled for double-sided parts); 0 disables decimation.
        public static int SkinDecimate;

        /// <summary>
        /// Exact, case-sensitive name matches consulted by ShouldSkip; the set is public and
        /// mutable, so callers can add names before a build.
        /// </summary>
        public static readonly HashSet<string> SkipMaterials = new HashSet<string> { "Material.001", "Material.002" };

        /// <summary>
        /// A subset of the glTF JSON that ToRoot fills by hand from MiniJson output; any top-level
        /// array absent from the file stays null, which is why materials and textures are
        /// null-checked before use.
        /// </summary>
        [Serializable] class GRoot {
            public GNode[] nodes;
            public GMesh[] meshes;
            public GSkin[] skins;
            public GAccessor[] accessors;
            public GBufferView[] bufferViews;
            public GMaterial[] materials;
            public GTexture[] textures;
            public GImage[] images;
        }
        /// <summary>
        /// mesh stays -1 when the node has no mesh, and BuildStatic skips such nodes; a matrix with
        /// 16 entries takes precedence over translation, rotation and scale in ApplyLocal.
        /// </summary>
        [Serializable] class GNode { public string name; public int mesh = -1; public int[] children; public float[] translation, rotation, scale, matrix; }
        [Serializable] class GMesh { public GPrim[] primitives; }
        /// <summary>
        /// indices and material hold accessor and material indices; ToRoot defaults both to 0 when
        /// the key is absent.
        /// </summary>
        [Serializable] class GPrim { public GAttr attributes; public int indices; public int material; }
        /// <summary>
        /// Each field is an accessor index, or 0 when the attribute is absent.
        /// </summary>
        [Serializable] class GAttr { public int POSITION, NORMAL, TEXCOORD_0, JOINTS_0, WEIGHTS_0; }
        /// <summary>
        /// joints lists node indices, and its order defines the bone indices used by JOINTS_0 and
        /// by the bindposes array.
        /// </summary>
        [Serializable] class GSkin { public int[] joints; public int inverseBindMatrices; }
        /// <summary>
        /// componentType selects how ReadFloats decodes each element; normalized rescales unsigned
        /// integer types to 0..1 there.
        /// </summary>
        [Serializable] class GAccessor { public int bufferView, byteOffset, componentType; public bool normalized; public int count; public string type; }
        /// <summary>
        /// A byteStride of 0 means tightly packed; ReadFloats then uses component size times
        /// component count.
        /// </summary>
        [Serializable] class GBufferView { public int byteOffset, byteLength, byteStride; }
        [Serializable] class GMaterial { public GPbr pbrMetallicRoughness; public bool doubleSided; public string name; public float[] emissiveFactor; }
        [Serializable] class GPbr { public GTexRef baseColorTexture; public float[] baseColorFactor; }
        [Serializable] class GTexRef { public int index; }
        [Serializable] class GTexture { public int source; }
        [Serializable] class GImage { public int bufferView; }

        /// <summary>
        /// min and max bound the skinned vertex positions in root space; verts weighs a part's
        /// component when pass 2 chooses what to keep.
        /// </summary>
        class PartInfo { public GameObject go; public Vector3 min, max; public int verts; }

        /// <summary>
        /// BIN chunk bytes of the file being loaded; every accessor and image offset indexes into
        /// this array.
        /// </summary>
        static byte[] _bin;
        /// <summary>
        /// Parsed JSON of the same file; each entry point sets and clears it together with _bin.
        /// </summary>
        static GRoot _gltf;

        /// <summary>
        /// Output of Build and BuildStatic. Min and Max are in the root's local space for Build
        /// (skinned bind-pose bounds of kept parts) and in world space for BuildStatic (renderer
        /// bounds).
        /// </summary>
        public class Result
        {
            public GameObject Root;
            // Node transforms by glTF node name (first occurrence wins).
            public Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();
            /// <summary>
            /// MinY and MaxY repeat the Y of Min and Max; they start at MaxValue and MinValue and
            /// are overwritten at the end of each build.
            /// </summary>
            public float MinY, MaxY;
            public Vector3 Min, Max;
            /// <summary>
            /// Name of the shader returned by PickShader, or "(none)" if it returned null.
            /// </summary>
            public string Shader;
            /// <summary>
            /// Build counts source triangles before doubling and decimation; BuildStatic counts
            /// them after decimation but before double-sided doubling.
            /// </summary>
            public int Triangles;
        }

        // ---- animations: .glb node transform channels -> GltfClip --------------------------
        // Only translation/rotation/scale channels are read; weight channels are ignored.
        public static List<GltfClip> LoadAnimations(string path)
        {
            // An empty list is returned when the file has no animations; if anything throws, the
            // catch only logs a warning and returns whatever clips were completed.
            var list = new List<GltfClip>();
            try
            {
                var raw = File.ReadAllBytes(path);
                // GLB layout: a 12-byte header, then the JSON chunk's length at byte 12 and its
                // type at byte 16, so the JSON text starts at byte 20.
                int jsonLen = (int)BitConverter.ToUInt32(raw, 12);
                var json = new MiniJson(Encoding.UTF8.GetString(raw, 20, jsonLen)).Parse() as Dictionary<string, object>;
                _gltf = ToRoot(json);
                // Skips the JSON chunk plus the BIN chunk's own 8-byte length/type header; for a
                // 1000-byte JSON chunk the binary data starts at 20 + 1000 + 8 = 1028.
                int binOff = 20 + jsonLen + 8;
                _bin = new byte[raw.Length - binOff];
                Buffer.BlockCopy(raw, binOff, _bin, 0, _bin.Length);
                // Animations are read from the raw dictionary because GRoot has no animation
                // fields; _gltf is still needed for node names and accessors.
                var anims = Get(json, "animations") as List<object>;
                if (anims == null) return list;
                foreach (var ao in anims)
                {
                    var a = D(ao);
                    // A clip without a name gets an empty string.
                    var clip = new GltfClip { Name = Get(a, "name") as string ?? "" };
                    var samplers = Get(a, "samplers") as List<object>;
                    var chans = Get(a, "channels") as List<object>;
                    if (samplers == null || chans == null) continue;
                    foreach (var co in chans)
                    {
                        var c = D(co); var tgt = D(Get(c, "target"));
                        int node = I(tgt, "node", -1);
                        string p = Get(tgt, "path") as string;
                        int pathKind = p == "translation" ? 0 : p == "rotation" ? 1 : p == "scale" ? 2 : -1;
                        if (node < 0 || pathKind < 0) continue;               // weights ignored
                        // The sampler index defaults to 0 when the channel omits it.
                        var sp = D(samplers[I(c, "sampler", 0)]);
                        var times = ReadFloats(I(sp, "input", 0), 1);
                        // Rotation outputs are quaternions with 4 floats per key; translation and
                        // scale keys have 3.
                        var values = ReadFloats(I(sp, "output", 0), pathKind == 1 ? 4 : 3);
                        // Channels keep the target node's name rather than its index, so consumers
                        // must match them by name.
                        clip.Chans.Add(new GltfClip.Chan { Node = _gltf.nodes[node].name, Path = pathKind, T = times, V = values });
                        // Clip length is the latest final key time across channels; channels
                        // ending at 1.2 s and 2.5 s give 2.5 s.
                        if (times.Length > 0) clip.Length = Mathf.Max(clip.Length, times[times.Length - 1]);
                    }
                    list.Add(clip);
                }
                Log.Info("glb animations: " + string.Join(", ", list.ConvertAll(c => $"{c.Name}({c.Length:0.0}s,{c.Chans.Count}ch)")));
            }
            catch (Exception e) { Log.Warn("glb animations failed: " + e.Message); }
            finally { _gltf = null; _bin = null; }
            return list;
        }

        // ---- mesh part grouping ------------------------------------------------------------
        // Two parts touch when their bounds, each grown by 15% plus 2cm, overlap on every axis.
        static bool Near(PartInfo a, PartInfo b)
        {
            // Padding per axis is 15% of the part's size plus 0.02. On X, parts of width 1 and 2
            // get padding of 0.17 and 0.32, so a gap of up to 0.49 between them still counts as
            // touching.
            var pa = (a.max - a.min) * 0.15f + Vector3.one * 0.02f;
            var pb = (b.max - b.min) * 0.15f + Vector3.one * 0.02f;
            // Interval overlap test on each axis with both paddings applied; swapping a and b
            // gives the same result.
            return a.max.x + pa.x >= b.min.x - pb.x && b.max.x + pb.x >= a.min.x - pa.x &&
                   a.max.y + pa.y >= b.min.y - pb.y && b.max.y + pb.y >= a.min.y - pa.y &&
                   a.max.z + pa.z >= b.min.z - pb.z && b.max.z + pb.z >= a.min.z - pa.z;
        }
        // Diagonal of the combined bounds of every part except `skip`.
        static float Extent(List<PartInfo> l, int skip)
        {
            // The bounds start inverted so the first included part sets both corners.
            var bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var bmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;
            for (int i = 0; i < l.Count; i++)
            {
                if (i == skip) continue;
                bmin = Vector3.Min(bmin, l[i].min); bmax = Vector3.Max(bmax, l[i].max);
                any = true;
            }
            // With no other part, such as a one-element list with skip 0, the result is 0.
            return any ? (bmax - bmin).magnitude : 0f;
        }
        // Outline and shadow materials are not built.
        static bool ShouldSkip(string n) =>
            SkipMaterials.Contains(n) || n == "OH_Outline_Material" || n.IndexOf("_shadow", StringComparison.OrdinalIgnoreCase) >= 0;

        // ---- json helpers ----------------------------------------------------------------
        static Dictionary<string, object> D(object o) => o as Dictionary<string, object>;
        /// <summary>
        /// A null dictionary and a missing key both yield null, so chains like D(Get(D(Get(...))))
        /// stay null-tolerant.
        /// </summary>
        static object Get(Dictionary<string, object> d, string k) { if (d == null || !d.TryGetValue(k, out var v)) return null; return v; }
        /// <summary>
        /// MiniJson stores every number as a double; non-numbers and missing keys return def, and
        /// fractions truncate toward zero.
        /// </summary>
        static int I(Dictionary<string, object> d, string k, int def = 0) => Get(d, k) is double dd ? (int)dd : def;
        /// <summary>
        /// Returns null for anything that is not a JSON array; each element must be a number, or
        /// the cast throws.
        /// </summary>
        static float[] F(object o)
        { if (!(o is List<object> l)) return null; var a = new float[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = (float)(double)l[i]; return a; }
        static int[] Ints(object o)
        { if (!(o is List<object> l)) return null; var a = new int[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = (int)(double)l[i]; return a; }
        /// <summary>
        /// Elements that are not objects reach f as null, and the lambdas then see defaults through
        /// Get and I.
        /// </summary>
        static T[] Arr<T>(object o, Func<Dictionary<string, object>, T> f)
        { if (!(o is List<object> l)) return null; var a = new T[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = f(D(l[i])); return a; }

        /// <summary>
        /// Converts the MiniJson tree into the typed G* classes, applying the defaults of I, F and
        /// Ints.
        /// </summary>
        static GRoot ToRoot(Dictionary<string, object> r) => new GRoot
        {
            nodes = Arr(Get(r, "nodes"), d => new GNode { name = Get(d, "name") as string, mesh = I(d, "mesh", -1), children = Ints(Get(d, "children")), translation = F(Get(d, "translation")), rotation = F(Get(d, "rotation")), scale = F(Get(d, "scale")), matrix = F(Get(d, "matrix")) }),
            meshes = Arr(Get(r, "meshes"), d => new GMesh { primitives = Arr(Get(d, "primitives"), p => { var a = D(Get(p, "attributes")); return new GPrim { indices = I(p, "indices", 0), material = I(p, "material", 0), attributes = new GAttr { POSITION = I(a, "POSITION", 0), NORMAL = I(a, "NORMAL", 0), TEXCOORD_0 = I(a, "TEXCOORD_0", 0), JOINTS_0 = I(a, "JOINTS_0", 0), WEIGHTS_0 = I(a, "WEIGHTS_0", 0) } }; }) }),
            skins = Arr(Get(r, "skins"), d => new GSkin { joints = Ints(Get(d, "joints")), inverseBindMatrices = I(d, "inverseBindMatrices", 0) }),
            accessors = Arr(Get(r, "accessors"), d => new GAccessor { bufferView = I(d, "bufferView", 0), byteOffset = I(d, "byteOffset", 0), componentType = I(d, "componentType", 0), normalized = Get(d, "normalized") is bool b && b, count = I(d, "count", 0), type = Get(d, "type") as string }),
            bufferViews = Arr(Get(r, "bufferViews"), d => new GBufferView { byteOffset = I(d, "byteOffset", 0), byteLength = I(d, "byteLength", 0), byteStride = I(d, "byteStride", 0) }),
            materials = Arr(Get(r, "materials"), d => {
                // base colour texture from pbrMetallicRoughness, else the diffuse texture of
                // the KHR_materials_pbrSpecularGlossiness extension
                var tr = D(Get(D(Get(d, "pbrMetallicRoughness")), "baseColorTexture"))
                      ?? D(Get(D(Get(D(Get(d, "extensions")), "KHR_materials_pbrSpecularGlossiness")), "diffuseTexture"));
                // Only the texture falls back to the extension; baseColorFactor is read from
                // pbrMetallicRoughness alone, so a spec-gloss material without a texture gets the
                // builder's default colour.
                return new GMaterial
                {
                    pbrMetallicRoughness = new GPbr { baseColorTexture = tr == null ? null : new GTexRef { index = I(tr, "index", 0) }, baseColorFactor = F(Get(D(Get(d, "pbrMetallicRoughness")), "baseColorFactor")) },
                    doubleSided = Get(d, "doubleSided") is bool db && db, name = Get(d, "name") as string,
                    emissiveFactor = F(Get(d, "emissiveFactor"))
                };
            }),
            textures = Arr(Get(r, "textures"), d => new GTexture { source = I(d, "source", 0) }),
            images = Arr(Get(r, "images"), d => new GImage { bufferView = I(d, "bufferView", 0) })
        };

        /// <summary>
        /// Builds the skinned model under parent in this order: parse the file, rebuild the nodes,
        /// place the joints from the inverse bind matrices, build each primitive as a skinned part,
        /// then drop the parts that are not connected to the largest cluster. Throws if the file is
        /// not glb or has no skin.
        /// </summary>
        public static Result Build(string path, Transform parent)
        {
            var raw = File.ReadAllBytes(path);
            // Rejects files shorter than 32 bytes or whose first four bytes do not match the GLB
            // magic value.
            if (raw.Length < 32 || BitConverter.ToUInt32(raw, 0) != 0x46546C67u) throw new Exception("not a glb file");
            int jsonLen = (int)BitConverter.ToUInt32(raw, 12);
            _gltf = ToRoot(new MiniJson(Encoding.UTF8.GetString(raw, 20, jsonLen)).Parse() as Dictionary<string, object>);
            Log.Info($"glb parsed: nodes={_gltf.nodes?.Length} meshes={_gltf.meshes?.Length} skins={_gltf.skins?.Length} accessors={_gltf.accessors?.Length} materials={_gltf.materials?.Length} images={_gltf.images?.Length}");
            // Uses the same chunk offsets as LoadAnimations.
            int binOff = 20 + jsonLen + 8;
            _bin = new byte[raw.Length - binOff];
            // Every accessor and image offset is relative to _bin, so _gltf and _bin must both be set
            // before any ReadFloats or LoadTexture call.
            Buffer.BlockCopy(raw, binOff, _bin, 0, _bin.Length);

            if (_gltf.skins == null || _gltf.skins.Length == 0) throw new Exception("model has no skin");
            var res = new Result { MinY = float.MaxValue, MaxY = float.MinValue };
            res.Root = new GameObject("JJK_SukunaModel");
            res.Root.transform.SetParent(parent, false);

            // every glTF node becomes a Transform
            var nodeTf = new Transform[_gltf.nodes.Length];
            // Unnamed nodes are named "n" plus their index, such as "n7", so every Transform has a
            // name.
            for (int i = 0; i < nodeTf.Length; i++) nodeTf[i] = new GameObject(_gltf.nodes[i].name ?? "n" + i).transform;
            var parented = new bool[nodeTf.Length];
            for (int i = 0; i < nodeTf.Length; i++)
            {
                var n = _gltf.nodes[i];
                // Children are attached with worldPositionStays false, so the local TRS set by
                // ApplyLocal holds whatever order the parenting happens in.
                if (n.children != null) foreach (int c in n.children) { nodeTf[c].SetParent(nodeTf[i], false); parented[c] = true; }
                ApplyLocal(nodeTf[i], n);
            }
            // Nodes that no node lists as a child are scene roots and hang under the model root.
            for (int i = 0; i < nodeTf.Length; i++) if (!parented[i]) nodeTf[i].SetParent(res.Root.transform, false);
            for (int i = 0; i < nodeTf.Length; i++) if (!res.Bones.ContainsKey(nodeTf[i].name)) res.Bones[nodeTf[i].name] = nodeTf[i];

            var skin = _gltf.skins[0];                                   // one armature is enough for this model
            var joints = new Transform[skin.joints.Length];
            // joints[i] is the Transform of the i-th skin joint, so bone index i in JOINTS_0
            // selects joints[i].
            for (int i = 0; i < joints.Length; i++) joints[i] = nodeTf[skin.joints[i]];

            // 16 floats per joint, one 4x4 matrix each.
            var ibms = ReadFloats(skin.inverseBindMatrices, 16);
            var bindposes = new Matrix4x4[joints.Length];
            for (int i = 0; i < bindposes.Length; i++)
            {
                // Element k goes to row k%4 and column k/4, so k = 12, 13 and 14 fill column 3,
                // the translation.
                var m = new Matrix4x4();
                // glTF column-major, mirrored on X into Unity space
                for (int k = 0; k < 16; k++) m[k % 4, k / 4] = ibms[i * 16 + k];
                bindposes[i] = FlipX(m);
            }

            // Each joint is placed at its bind pose under the root, then re-parented to its nearest
            // ancestor that is itself a joint (non-joint nodes in between are skipped).
            var jparent = new int[_gltf.nodes.Length];
            // -1 marks nodes with no parent.
            for (int i = 0; i < jparent.Length; i++) jparent[i] = -1;
            // jparent[c] is the node index of c's parent, taken from the children lists.
            for (int i = 0; i < _gltf.nodes.Length; i++) if (_gltf.nodes[i].children != null) foreach (int c in _gltf.nodes[i].children) jparent[c] = i;
            var jidx = new Dictionary<int, int>();
            // Maps node index to joint index for the ancestor walk below.
            for (int i = 0; i < skin.joints.Length; i++) jidx[skin.joints[i]] = i;

            for (int i = 0; i < joints.Length; i++)
            {
                // The inverse of the inverse bind matrix is the joint's bind-time transform in
                // model space.
                var b = bindposes[i].inverse;
                var t = joints[i];
                t.SetParent(res.Root.transform, false);
                // Column 3 holds the translation.
                t.localPosition = (Vector3)b.GetColumn(3);
                var z = (Vector3)b.GetColumn(2);
                var y = (Vector3)b.GetColumn(1);
                // Columns 2 and 1 are the scaled Z and Y axes; LookRotation rebuilds the rotation
                // from them and falls back to identity if either is near zero.
                t.localRotation = z.sqrMagnitude > 1e-12f && y.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(z.normalized, y.normalized) : Quaternion.identity;
                // Axis lengths give the scale, clamped to at least 1e-6 so a collapsed axis never
                // gives a zero scale.
                t.localScale = new Vector3(Mathf.Max(1e-6f, ((Vector3)b.GetColumn(0)).magnitude), Mathf.Max(1e-6f, y.magnitude), Mathf.Max(1e-6f, z.magnitude));
            }
            // This loop must run after every joint has been placed: re-parenting with
            // worldPositionStays true keeps the bind pose just set, whereas a parent placed later
            // would drag an already attached child with it.
            for (int i = 0; i < joints.Length; i++)
            {
                int pn = jparent[skin.joints[i]];
                while (pn >= 0 && !jidx.ContainsKey(pn)) pn = jparent[pn];    // skip non-joint skeleton nodes
                // Joints with no joint ancestor stay directly under the root.
                if (pn >= 0) joints[i].SetParent(joints[jidx[pn]], true);
            }

            // skinning matrices from the actual hierarchy, used for the part bounds
            var toLocal = res.Root.transform.worldToLocalMatrix;
            var mats = new Matrix4x4[joints.Length];
            // Skinning matrix per joint in root space. At the bind pose just built it is near
            // identity, up to what LookRotation and the axis scales can reproduce, so skinned
            // vertices land near their mesh positions.
            for (int i = 0; i < mats.Length; i++) mats[i] = toLocal * joints[i].localToWorldMatrix * bindposes[i];

            var gmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var gmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // One shader is picked and shared by all parts.
            var shader = PickShader();
            // Maps image index to texture, so parts sharing an image share one Texture2D.
            var texCache = new Dictionary<int, Texture2D>();

            // pass 1: build every part and its skinned bounds
            var built = new List<PartInfo>();
            foreach (var m in _gltf.meshes)
            foreach (var pr in m.primitives)
            {
                // Primitives whose material name ShouldSkip accepts are never built; a null name
                // is tested as an empty string.
                if (pr.material >= 0 && _gltf.materials != null && pr.material < _gltf.materials.Length && ShouldSkip(_gltf.materials[pr.material].name ?? "")) continue;
                // Each attribute accessor is expanded into a flat float array: POSITION and NORMAL
                // give 3 floats per vertex, TEXCOORD_0 gives 2, and JOINTS_0 and WEIGHTS_0 give 4.
                var pos = ReadFloats(pr.attributes.POSITION, 3);
                var nrm = ReadFloats(pr.attributes.NORMAL, 3);
                var uv  = ReadFloats(pr.attributes.TEXCOORD_0, 2);
                var bji = ReadFloats(pr.attributes.JOINTS_0, 4);
                var bjw = ReadFloats(pr.attributes.WEIGHTS_0, 4);
                // Indices also come back as floats and are cast to int below.
                var idx = ReadFloats(pr.indices, 1);
                // The vertex count comes from POSITION, and the other attribute arrays are indexed
                // with the same count.
                int n = pos.Length / 3;
                var bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var bmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                // glTF->Unity: negate X (position) and Nx (normal); triangle winding flips accordingly
                var v = new Vector3[n]; var nm = new Vector3[n]; var uvv = new Vector2[n]; var bw = new BoneWeight[n];
                for (int i = 0; i < n; i++)
                {
                    v[i] = new Vector3(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                    nm[i] = new Vector3(-nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                    // The glTF UV origin is top-left and Unity's is bottom-left, hence V becomes 1
                    // - v.
                    uvv[i] = new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]);
                    // Weights are renormalised to sum to 1: 0.5, 0.3, 0, 0 (sum 0.8) become 0.625,
                    // 0.375, 0, 0. An all-zero set keeps its zeros because the divisor becomes 1.
                    float wsum = bjw[i * 4] + bjw[i * 4 + 1] + bjw[i * 4 + 2] + bjw[i * 4 + 3];
                    if (wsum < 1e-6f) wsum = 1f;
                    bw[i] = new BoneWeight { boneIndex0 = (int)bji[i * 4], boneIndex1 = (int)bji[i * 4 + 1], boneIndex2 = (int)bji[i * 4 + 2], boneIndex3 = (int)bji[i * 4 + 3],
                        weight0 = bjw[i * 4] / wsum, weight1 = bjw[i * 4 + 1] / wsum, weight2 = bjw[i * 4 + 2] / wsum, weight3 = bjw[i * 4 + 3] / wsum };
                    // Linear blend skinning of the vertex with the four weighted joint matrices
                    // gives its position in root space for the part bounds.
                    var p = bw[i].weight0 * mats[bw[i].boneIndex0].MultiplyPoint3x4(v[i]) + bw[i].weight1 * mats[bw[i].boneIndex1].MultiplyPoint3x4(v[i])
                          + bw[i].weight2 * mats[bw[i].boneIndex2].MultiplyPoint3x4(v[i]) + bw[i].weight3 * mats[bw[i].boneIndex3].MultiplyPoint3x4(v[i]);
                    // NaN results are left out of the bounds.
                    if (!float.IsNaN(p.x + p.y + p.z)) { bmin = Vector3.Min(bmin, p); bmax = Vector3.Max(bmax, p); }
                }
                // A missing or out-of-range material leaves mt null, which means no texture and no
                // double-siding.
                var mt = _gltf.materials != null && pr.material < _gltf.materials.Length ? _gltf.materials[pr.material] : null;
                bool dbl = mt != null && mt.doubleSided;
                // double-sided: the faces are added a second time with the original winding
                var tris = new List<int>(idx.Length * (dbl ? 2 : 1));
                // Indices 1 and 2 are swapped to undo the face flip caused by mirroring X.
                for (int i = 0; i + 2 < idx.Length; i += 3) { tris.Add((int)idx[i]); tris.Add((int)idx[i + 2]); tris.Add((int)idx[i + 1]); }
                if (dbl) { for (int i = 0; i + 2 < idx.Length; i += 3) { tris.Add((int)idx[i]); tris.Add((int)idx[i + 1]); tris.Add((int)idx[i + 2]); } }
                // Counts source triangles, before doubling or decimation.
                res.Triangles += idx.Length / 3;

                // parts over the cap are clustered down to it
                int cap = SkinDecimate * (dbl ? 2 : 1);
                // With SkinDecimate at 5000, a double-sided part gets a cap of 10000, checked
                // against its doubled triangle list.
                if (SkinDecimate > 0 && tris.Count / 3 > cap)
                {
                    // v, nm, uvv, bw and tris are replaced, so n must be read again.
                    DecimateSkinned(ref v, ref nm, ref uvv, ref bw, ref tris, cap);
                    n = v.Length;
                }

                // Above 65000 vertices, 32-bit indices are used, since 16-bit indices address at
                // most 65535 vertices.
                var mesh = new Mesh { name = m.primitives.Length != 0 ? "sukuna" : "m",
                                      indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                // Every part uses the full joint array and its bindposes, so bone indices from
                // JOINTS_0 index both directly.
                mesh.vertices = v; mesh.normals = nm; mesh.uv = uvv; mesh.boneWeights = bw; mesh.bindposes = bindposes;
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();

                var mat = new Material(shader);
                // The index is -1 when the material, its PBR block or its texture reference is
                // missing.
                int texIdx = mt?.pbrMetallicRoughness?.baseColorTexture?.index ?? -1;
                if (texIdx >= 0 && _gltf.textures != null && texIdx < _gltf.textures.Length)
                {
                    int src = _gltf.textures[texIdx].source;
                    // Each image is decoded once and then reused from texCache.
                    if (!texCache.TryGetValue(src, out var tex)) texCache[src] = tex = LoadTexture(_gltf.images[src]);
                    mat.mainTexture = tex;
                }
                else
                {
                    var f = mt?.pbrMetallicRoughness?.baseColorFactor;
                    // Without a usable factor the part is white.
                    Color c = f != null && f.Length >= 3 ? new Color(f[0], f[1], f[2]) : Color.white;
                    // a near-black base colour falls back to the emissive colour
                    if (c.r + c.g + c.b < .05f && mt?.emissiveFactor != null && mt.emissiveFactor.Length >= 3)
                        c = new Color(mt.emissiveFactor[0], mt.emissiveFactor[1], mt.emissiveFactor[2]);
                    mat.color = c;
                    var ef = mt?.emissiveFactor;
                    // Emission is added at 35% of the emissive factor, only on shaders that expose
                    // _EmissionColor and only in this branch, so textured parts never get
                    // emission.
                    if (ef != null && ef.Length >= 3 && mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", new Color(ef[0], ef[1], ef[2]) * .35f); }
                }
                // Standard shader: switch to cutout rendering
                if (shader && shader.name == "Standard")
                {
                    mat.SetFloat("_Mode", 1f); mat.SetFloat("_Cutoff", .5f);    // Mode 1 = cutout: SetFloat("_Mode") alone never set renderQueue
                    mat.EnableKeyword("_ALPHATEST_ON"); mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                }
                else if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", .5f);
                // Glossiness and metallic are zeroed wherever the shader has them, which gives a
                // matte look.
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0f);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);

                // The part object sits directly under the root, not under its glTF node.
                var go = new GameObject("part");
                go.transform.SetParent(res.Root.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh; smr.sharedMaterial = mat;
                // All parts share the joints array, and rootBone is the skin's first joint.
                smr.bones = joints; smr.rootBone = joints[0];
                // Skinning and bounds keep updating while the part is off screen.
                smr.updateWhenOffscreen = true;
                // verts is the count after decimation, but the bounds come from the undecimated
                // vertices.
                built.Add(new PartInfo { go = go, min = bmin, max = bmax, verts = n });
            }

            // pass 2: group parts whose grown bounds touch, keep the component with the most
            // vertices and destroy the rest so detached parts don't stretch the model bounds.
            var kept = new List<PartInfo>(built);
            // With a single part there is nothing to separate, and kept stays the full list.
            if (built.Count > 1)
            {
                // comp[i] is the component label of part i, or -1 until the part is reached.
                var comp = new int[built.Count];
                for (int i = 0; i < comp.Length; i++) comp[i] = -1;
                int nc = 0;
                for (int i = 0; i < built.Count; i++)
                {
                    if (comp[i] >= 0) continue;                     // first part of an un-labelled component = a seed
                    // Flood fill with an explicit stack, seeded with part i.
                    var stack = new Stack<int>(); stack.Push(i); comp[i] = nc;
                    while (stack.Count > 0)
                    {
                        // Each popped part labels every still-unlabelled part that is Near it.
                        // Linked parts share a label transitively: if A touches B and B touches C,
                        // all three are grouped even when A and C are far apart.
                        int a = stack.Pop();
                        for (int j = 0; j < built.Count; j++)
                            if (comp[j] < 0 && Near(built[a], built[j])) { comp[j] = nc; stack.Push(j); }
                    }
                    nc++;
                }
                // Vertex total per component.
                var comps = new int[nc]; for (int i = 0; i < built.Count; i++) comps[comp[i]] += built[i].verts;
                // The largest total wins; on a tie the lower label, which is the component seeded
                // first, is kept.
                int keepComp = 0; for (int i = 1; i < nc; i++) if (comps[i] > comps[keepComp]) keepComp = i;
                kept.Clear();
                for (int i = 0; i < built.Count; i++)
                {
                    if (comp[i] == keepComp) { kept.Add(built[i]); continue; }
                    Log.Info($"glb: dropped outlier part min={built[i].min} max={built[i].max}");
                    // Object.Destroy defers destruction to the end of the frame; the part is
                    // already left out of kept, so the bounds ignore it.
                    UnityEngine.Object.Destroy(built[i].go);
                }
            }
            // The overall bounds are the union of the kept parts' skinned bounds, in root space.
            foreach (var k in kept) { gmin = Vector3.Min(gmin, k.min); gmax = Vector3.Max(gmax, k.max); }
            res.MinY = gmin.y; res.MaxY = gmax.y;
            res.Min = gmin; res.Max = gmax;
            res.Shader = shader ? shader.name : "(none)";
            // The shared static state is cleared so the next load starts fresh. Builds must not
            // run concurrently because they share _gltf and _bin.
            _bin = null; _gltf = null;
            return res;
        }

        // First supported shader in preference order, else Sprites/Default.
        internal static Shader PickShader()
        {
            // For each preferred name in order, already-loaded shaders are searched first and then
            // Shader.Find; only supported shaders are accepted.
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var pref in new[] { "Standard", "Custom/Creature", "Legacy Shaders/Transparent/Cutout/Diffuse", "Legacy Shaders/Diffuse", "Unlit/Transparent Cutout", "Unlit/Texture" })
            {
                foreach (var s in all) if (s && s.name == pref && s.isSupported) return s;
                var f = Shader.Find(pref);
                if (f && f.isSupported) return f;
            }
            var seen = new List<string>();
            // For the warning, loaded shader names starting with Custom/, Unlit or Legacy are
            // collected, and at most 60 of them are logged.
            foreach (var s in all) if (s && (s.name.StartsWith("Custom/") || s.name.StartsWith("Unlit") || s.name.StartsWith("Legacy"))) seen.Add(s.name);
            Log.Warn("Sukuna model: no depth shader found, using Sprites/Default. Loaded shaders: " + string.Join(", ", seen.GetRange(0, System.Math.Min(60, seen.Count))));
            // Last resort; Shader.Find returns null if this shader is also absent, and callers
            // then report "(none)".
            return Shader.Find("Sprites/Default");
        }

        // Non-skin glb: original node hierarchy preserved, one MeshRenderer per primitive.
        // maxTrisPerPart 0 = no decimation.
        public static Result BuildStatic(string path, int maxTrisPerPart, int maxTex)
        {
            // Parses the file the same way as Build but needs no skin; the root gets no parent, so
            // it stays at the world origin until the caller moves it.
            var raw = File.ReadAllBytes(path);
            if (raw.Length < 32 || BitConverter.ToUInt32(raw, 0) != 0x46546C67u) throw new Exception("not a glb file");
            int jsonLen = (int)BitConverter.ToUInt32(raw, 12);
            _gltf = ToRoot(new MiniJson(Encoding.UTF8.GetString(raw, 20, jsonLen)).Parse() as Dictionary<string, object>);
            int binOff = 20 + jsonLen + 8;
            _bin = new byte[raw.Length - binOff];
            Buffer.BlockCopy(raw, binOff, _bin, 0, _bin.Length);

            var res = new Result { MinY = float.MaxValue, MaxY = float.MinValue };
            res.Root = new GameObject("JJK_StaticModel");
            var nodeTf = new Transform[_gltf.nodes.Length];
            for (int i = 0; i < nodeTf.Length; i++) nodeTf[i] = new GameObject(_gltf.nodes[i].name ?? "n" + i).transform;
            var parented = new bool[nodeTf.Length];
            for (int i = 0; i < nodeTf.Length; i++)
            {
                var n = _gltf.nodes[i];
                if (n.children != null) foreach (int c in n.children) { nodeTf[c].SetParent(nodeTf[i], false); parented[c] = true; }
                ApplyLocal(nodeTf[i], n);
            }
            for (int i = 0; i < nodeTf.Length; i++) if (!parented[i]) nodeTf[i].SetParent(res.Root.transform, false);

            var shader = PickShader();
            var texCache = new Dictionary<int, Texture2D>();
            int inTris = 0, outTris = 0;
            for (int ni = 0; ni < nodeTf.Length; ni++)
            {
                // Nodes without a mesh (-1) or with an out-of-range mesh index get no part.
                int mi = _gltf.nodes[ni].mesh;
                if (mi < 0 || mi >= _gltf.meshes.Length) continue;
                // Every primitive is built; unlike Build, nothing is skipped by material name.
                foreach (var pr in _gltf.meshes[mi].primitives)
                {
                    var pos = ReadFloats(pr.attributes.POSITION, 3);
                    var nrm = ReadFloats(pr.attributes.NORMAL, 3);
                    var uv  = ReadFloats(pr.attributes.TEXCOORD_0, 2);
                    var idx = ReadFloats(pr.indices, 1);
                    int n = pos.Length / 3;
                    var v = new Vector3[n]; var nm = new Vector3[n]; var uvv = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        v[i] = new Vector3(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                        nm[i] = new Vector3(-nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                        uvv[i] = new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]);
                    }
                    // Winding swap as in Build, because of the X mirror.
                    var tris = new List<int>(idx.Length);
                    for (int i = 0; i + 2 < idx.Length; i += 3) { tris.Add((int)idx[i]); tris.Add((int)idx[i + 2]); tris.Add((int)idx[i + 1]); }
                    // inTris counts source triangles and outTris the count after decimation.
                    inTris += tris.Count / 3;
                    // Decimation runs only when maxTrisPerPart is positive and the part exceeds
                    // it.
                    if (maxTrisPerPart > 0 && tris.Count / 3 > maxTrisPerPart) Decimate(ref v, ref nm, ref uvv, ref tris, maxTrisPerPart);
                    outTris += tris.Count / 3;
                    // mt is null for a missing material. In the back-face loop below, i is fixed
                    // at the original count, so the appended faces are not copied again, and back
                    // faces are only added when the part has at most 30000 triangles after
                    // decimation.
                    var mt = _gltf.materials != null && pr.material < _gltf.materials.Length ? _gltf.materials[pr.material] : null;
                    // Double-sided: each face is added again with the opposite winding, as its back.
                    if (mt != null && mt.doubleSided && tris.Count / 3 <= 30000)
                        for (int i = tris.Count, j = 0; j + 2 < i; j += 3) { tris.Add(tris[j]); tris.Add(tris[j + 2]); tris.Add(tris[j + 1]); }
                    // Above 65000 vertices, 32-bit indices are used.
                    var mesh = new Mesh { name = "static", indexFormat = v.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                    mesh.vertices = v; mesh.normals = nm; mesh.uv = uvv; mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
                    var mat = new Material(shader);
                    // Texture lookup and caching as in Build; without a texture, a missing factor
                    // gives a fixed light beige.
                    int texIdx = mt?.pbrMetallicRoughness?.baseColorTexture?.index ?? -1;
                    if (texIdx >= 0 && _gltf.textures != null && texIdx < _gltf.textures.Length)
                    {
                        int src = _gltf.textures[texIdx].source;
                        if (!texCache.TryGetValue(src, out var tex)) texCache[src] = tex = LoadTexture(_gltf.images[src]);
                        mat.mainTexture = tex;
                    }
                    else { var f = mt?.pbrMetallicRoughness?.baseColorFactor; mat.color = f != null && f.Length >= 3 ? new Color(f[0], f[1], f[2]) : new Color(.85f, .82f, .75f); }
                    // Static parts get a fixed low glossiness of 0.15 and no metallic.
                    if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", .15f);
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                    // Parts hang under their node's Transform, so the node's TRS places them.
                    var go = new GameObject("part"); go.transform.SetParent(nodeTf[ni], false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
            }
            // overall bounds from the renderers
            bool bfirst = true; var bb = new Bounds();
            // Renderer bounds are in world space and include every node transform; with no
            // renderer, the bounds stay empty at the origin.
            foreach (var rd in res.Root.GetComponentsInChildren<Renderer>()) { if (bfirst) { bb = rd.bounds; bfirst = false; } else bb.Encapsulate(rd.bounds); }
            res.Min = bb.min; res.Max = bb.max; res.MinY = bb.min.y; res.MaxY = bb.max.y;
            res.Triangles = outTris; res.Shader = shader ? shader.name : "(none)";
            Log.Info($"static glb: {Path.GetFileName(path)} tris {inTris} -> {outTris}, textures={texCache.Count}, size={bb.size}");
            _bin = null; _gltf = null;
            return res;
        }

        // Skinned-part decimator: snaps vertices to a grid and averages position + normal per cell;
        // UV and bone weights come from the first vertex of each cell. The grid size is
        // binary-searched to land at or just under `target` triangles.
        static void DecimateSkinned(ref Vector3[] vs, ref Vector3[] ns, ref Vector2[] us, ref BoneWeight[] bw, ref List<int> tris, int target)
        {
            // Bounds of the input vertices; extent is the longest side, so cells are cubes of size
            // extent/grid.
            var bmin = vs[0]; var bmax = vs[0];
            foreach (var v in vs) { bmin = Vector3.Min(bmin, v); bmax = Vector3.Max(bmax, v); }
            float extent = Mathf.Max(bmax.x - bmin.x, Mathf.Max(bmax.y - bmin.y, bmax.z - bmin.z));
            // A degenerate part, with all vertices in one point, is left unchanged.
            if (extent < 1e-6f) return;

            // The grid resolution is searched between 8 and 900 cells along the longest axis, and
            // a finer grid keeps more triangles. Probes go 454, then 230 or 677, and so on for at
            // most ten steps. found starts at 8, so if even 8 exceeds target, the coarsest grid is
            // used anyway.
            int lo = 8, hi = 900, found = lo;
            for (int it = 0; it < 10 && lo <= hi; it++)
            {
                int grid = (lo + hi) / 2;
                // CountTris runs the clustering without building anything, so each probe costs one
                // key pass over the vertices and triangles.
                if (CountTris(vs, tris, bmin, extent / grid) <= target) { found = grid; lo = grid + 1; } else hi = grid - 1;
            }
            float cell = extent / found;

            // Maps a cell key to the index of its merged vertex.
            var cell2new = new Dictionary<long, int>();
            var map = new int[vs.Length];
            var pos = new List<Vector3>(); var nor = new List<Vector3>(); var uv = new List<Vector2>(); var bon = new List<BoneWeight>();
            var cnt = new List<int>();
            for (int i = 0; i < vs.Length; i++)
            {
                // Vertices in the same cell share a key and merge.
                long k = Key(vs[i], bmin, cell);
                if (!cell2new.TryGetValue(k, out int ni))
                {
                    // The first vertex in a cell supplies its UV and bone weights; position and
                    // normal start at zero and accumulate.
                    ni = pos.Count; cell2new[k] = ni; pos.Add(Vector3.zero); nor.Add(Vector3.zero); uv.Add(us[i]); bon.Add(bw[i]); cnt.Add(0);
                }
                pos[ni] += vs[i]; nor[ni] += ns[i]; cnt[ni]++; map[i] = ni;
            }
            var p = new Vector3[pos.Count]; var nm = new Vector3[pos.Count];
            // The position is the cell mean; the summed normal is normalised, with up as the
            // fallback when the normals cancel out.
            for (int i = 0; i < p.Length; i++) { p[i] = pos[i] / cnt[i]; nm[i] = nor[i].sqrMagnitude > 1e-8f ? nor[i].normalized : Vector3.up; }

            var newTris = new List<int>(tris.Count / 2);
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                // Triangles whose corners fall into fewer than three distinct cells are removed,
                // and the surviving ones keep their winding.
                int a = map[tris[i]], b = map[tris[i + 1]], c = map[tris[i + 2]];
                if (a != b && b != c && a != c) { newTris.Add(a); newTris.Add(b); newTris.Add(c); }    // drop collapsed
            }
            // All arrays and the triangle list are swapped for the reduced ones through the ref
            // parameters.
            vs = p; ns = nm; us = uv.ToArray(); bw = bon.ToArray(); tris = newTris;
        }

        // Static-part decimator (no skin): same grid clustering as DecimateSkinned without bone weights.
        static void Decimate(ref Vector3[] vs, ref Vector3[] ns, ref Vector2[] us, ref List<int> tris, int target)
        {
            var bmin = vs[0]; var bmax = vs[0];
            foreach (var v in vs) { bmin = Vector3.Min(bmin, v); bmax = Vector3.Max(bmax, v); }
            float extent = Mathf.Max(bmax.x - bmin.x, Mathf.Max(bmax.y - bmin.y, bmax.z - bmin.z));
            if (extent < 1e-6f) return;

            int lo = 8, hi = 900, found = lo;
            for (int it = 0; it < 10 && lo <= hi; it++)
            {
                int grid = (lo + hi) / 2;
                if (CountTris(vs, tris, bmin, extent / grid) <= target) { found = grid; lo = grid + 1; } else hi = grid - 1;
            }
            // The cell size follows the same rule as DecimateSkinned: extent / found.
            float cell = extent / found;

            var cell2new = new Dictionary<long, int>();
            var map = new int[vs.Length];
            var pos = new List<Vector3>(); var nor = new List<Vector3>(); var uv = new List<Vector2>(); var cnt = new List<int>();
            for (int i = 0; i < vs.Length; i++)
            {
                long k = Key(vs[i], bmin, cell);
                if (!cell2new.TryGetValue(k, out int ni))
                {
                    ni = pos.Count; cell2new[k] = ni; pos.Add(Vector3.zero); nor.Add(Vector3.zero); uv.Add(us[i]); cnt.Add(0);
                }
                pos[ni] += vs[i]; nor[ni] += ns[i]; cnt[ni]++; map[i] = ni;
            }
            var p = new Vector3[pos.Count]; var nm = new Vector3[pos.Count];
            for (int i = 0; i < p.Length; i++) { p[i] = pos[i] / cnt[i]; nm[i] = nor[i].sqrMagnitude > 1e-8f ? nor[i].normalized : Vector3.up; }

            var newTris = new List<int>(tris.Count / 2);
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                int a = map[tris[i]], b = map[tris[i + 1]], c = map[tris[i + 2]];
                if (a != b && b != c && a != c) { newTris.Add(a); newTris.Add(b); newTris.Add(c); }    // drop collapsed
            }
            // UVs also come from the first vertex of each cell here.
            vs = p; ns = nm; us = uv.ToArray(); tris = newTris;
        }

        static long Key(Vector3 v, Vector3 bmin, float cell)
        {
            // Cell coordinates are measured from the minimum corner; with grid at most 900 they
            // stay below 4096.
            long x = (long)((v.x - bmin.x) / cell), y = (long)((v.y - bmin.y) / cell), z = (long)((v.z - bmin.z) / cell);
            // Packs the three coordinates in base 4096, so cell (1, 2, 3) becomes
            // (1*4096+2)*4096+3 = 16785411.
            return (x * 4096L + y) * 4096L + z;
        }

        // Dry-run the snap-to-grid (no mesh written) to count how many triangles survive.
        static int CountTris(Vector3[] vs, List<int> tris, Vector3 bmin, float cell)
        {
            // A key is computed per vertex once; a triangle counts when its three corner keys
            // differ, the same test the decimators use to keep faces.
            var key = new long[vs.Length];
            for (int i = 0; i < vs.Length; i++) key[i] = Key(vs[i], bmin, cell);
            int n = 0;
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                long a = key[tris[i]], b = key[tris[i + 1]], c = key[tris[i + 2]];
                if (a != b && b != c && a != c) n++;
            }
            return n;
        }

        static Texture2D LoadTexture(GImage im)
        {
            // The image bytes are copied out of _bin through the image's bufferView.
            var bv = _gltf.bufferViews[im.bufferView];
            var bytes = new byte[bv.byteLength];
            Buffer.BlockCopy(_bin, bv.byteOffset, bytes, 0, bytes.Length);
            // A 2x2 texture with mipmaps; LoadImage replaces its size with that of the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            // ImageConversion.LoadImage is called through reflection with markNonReadable false,
            // so the pixels stay readable on the CPU.
            typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                .Invoke(null, new object[] { tex, bytes, false });
            return tex;
        }

        static void ApplyLocal(Transform t, GNode n)
        {
            // A 16-entry matrix takes precedence. Otherwise, translation, rotation and scale are
            // each applied only when present with the right length, and the Transform keeps its
            // defaults for the rest.
            if (n.matrix != null && n.matrix.Length == 16)
            {
                var m = new Matrix4x4();      // glTF column-major, mirrored on X the same as the bind poses
                for (int i = 0; i < 16; i++) m[i % 4, i / 4] = n.matrix[i];
                m = FlipX(m);
                t.localPosition = (Vector3)m.GetColumn(3);
                var z = (Vector3)m.GetColumn(2); var y = (Vector3)m.GetColumn(1);
                // The rotation is rebuilt from the Z and Y columns; with a zero Z axis it is left
                // unchanged.
                if (z.sqrMagnitude > 1e-12f) t.localRotation = Quaternion.LookRotation(z, y);
                // The scale comes from column lengths, so negative scale in the matrix is not
                // kept.
                t.localScale = new Vector3(((Vector3)m.GetColumn(0)).magnitude, y.magnitude, z.magnitude);
            }
            else
            {
                // Mirroring on X negates the X of a translation.
                if (n.translation != null && n.translation.Length == 3) t.localPosition = new Vector3(-n.translation[0], n.translation[1], n.translation[2]);
                // Under the same mirror a quaternion keeps x and w and negates y and z, so a 90°
                // turn about Y, (0, 0.707, 0, 0.707), becomes (0, -0.707, 0, 0.707).
                if (n.rotation != null && n.rotation.Length == 4) t.localRotation = new Quaternion(n.rotation[0], -n.rotation[1], -n.rotation[2], n.rotation[3]);
                // Scale is the same in both systems.
                if (n.scale != null && n.scale.Length == 3) t.localScale = new Vector3(n.scale[0], n.scale[1], n.scale[2]);
            }
        }

        static Matrix4x4 FlipX(Matrix4x4 m)
        {
            // S is its own inverse, so S.m.S is m expressed in the mirrored space. Entries that
            // pair X with Y, Z or the translation change sign, so a translation of (2, 0, 0)
            // becomes (-2, 0, 0).
            var s = Matrix4x4.Scale(new Vector3(-1, 1, 1));
            return s * m * s;          // m' = S.m.S mirrors the glTF column-major skin matrices into Unity space
        }

        static float[] ReadFloats(int accessor, int comps)
        {
            // Returns accessor.count * comps floats, with integer types converted to float.
            var a = _gltf.accessors[accessor];
            var bv = _gltf.bufferViews[a.bufferView];
            // Component byte size is 4 for 5126 and 5125, 2 for 5123 and 5122, and 1 otherwise.
            int comp = a.componentType == 5126 || a.componentType == 5125 ? 4 : (a.componentType == 5123 || a.componentType == 5122 ? 2 : 1);
            // A tightly packed float VEC3 has a stride of 4 * 3 = 12 bytes.
            int stride = bv.byteStride > 0 ? bv.byteStride : comp * comps;
            var result = new float[a.count * comps];
            // The accessor offset is relative to its bufferView, which is relative to _bin.
            int src = bv.byteOffset + a.byteOffset;
            for (int i = 0; i < a.count; i++)
                for (int c = 0; c < comps; c++)
                {
                    int p = src + i * stride + c * comp;
                    float v;
                    switch (a.componentType)
                    {
                        case 5126: v = BitConverter.ToSingle(_bin, p); break;
                        case 5125: v = BitConverter.ToUInt32(_bin, p); break;
                        // Normalized unsigned shorts map 0..65535 to 0..1, and unsigned bytes map
                        // 0..255 to 0..1.
                        case 5123: v = BitConverter.ToUInt16(_bin, p); if (a.normalized) v /= 65535f; break;
                        case 5121: v = _bin[p]; if (a.normalized) v /= 255f; break;
                        // Other component types read as 0.
                        default: v = 0f; break;
                    }
                    result[i * comps + c] = v;
                }
            return result;
        }

        // Small JSON reader for the glb JSON chunk: objects -> Dictionary, arrays -> List, numbers -> double.
        class MiniJson
        {
            /// <summary>
            /// _s is the whole JSON text and _p the read cursor; each Val or Str call leaves _p
            /// just past what it consumed.
            /// </summary>
            readonly string _s;
            int _p;

            public MiniJson(string s) { _s = s; }

            /// <summary>
            /// Parses one value; text after it is not examined.
            /// </summary>
            public object Parse() { Ws(); return Val(); }

            // the chunk may be padded with spaces or NULs
            void Ws() { while (_p < _s.Length && (char.IsWhiteSpace(_s[_p]) || _s[_p] == '\0')) _p++; }

            /// <summary>
            /// Dispatches on the first non-space character. Input must be well formed, because the
            /// ':' and the closing brackets are stepped over without being checked.
            /// </summary>
            object Val()
            {
                Ws();
                char ch = _s[_p];
                if (ch == '{')
                {
                    _p++;
                    var obj = new Dictionary<string, object>();
                    Ws();
                    // Empty object.
                    if (_s[_p] == '}') { _p++; return obj; }
                    while (true)
                    {
                        Ws(); string key = Str(); Ws();
                        _p++;                                   // ':'
                        // A later duplicate key overwrites the earlier one.
                        obj[key] = Val(); Ws();
                        // Anything but a comma ends the object, and the next character is consumed
                        // as its '}'.
                        if (_s[_p] != ',') break;
                        _p++;
                    }
                    _p++;
                    return obj;
                }
                if (ch == '[')
                {
                    _p++;
                    var arr = new List<object>();
                    Ws();
                    if (_s[_p] == ']') { _p++; return arr; }
                    while (true)
                    {
                        arr.Add(Val()); Ws();
                        if (_s[_p] != ',') break;
                        _p++;
                    }
                    _p++;
                    return arr;
                }
                if (ch == '"') return Str();
                if (string.CompareOrdinal(_s, _p, "true", 0, 4) == 0) { _p += 4; return true; }
                if (string.CompareOrdinal(_s, _p, "false", 0, 5) == 0) { _p += 5; return false; }
                if (string.CompareOrdinal(_s, _p, "null", 0, 4) == 0) { _p += 4; return null; }
                // Anything else is read as a number: the longest run of sign, digit, dot and
                // exponent characters, parsed with the invariant culture so that '.' is always the
                // decimal separator.
                int start = _p;
                while (_p < _s.Length && "+-0123456789.eE".IndexOf(_s[_p]) >= 0) _p++;
                return double.Parse(_s.Substring(start, _p - start), CultureInfo.InvariantCulture);
            }

            string Str()
            {
                // Steps past the opening quote.
                _p++;
                var sb = new StringBuilder();
                while (_s[_p] != '"')
                {
                    if (_s[_p] == '\\')
                    {
                        _p++;
                        // Escapes t, n, r, f and b map to control characters; any other escaped
                        // character, such as a quote, backslash or slash, is taken literally.
                        char e = _s[_p];
                        if (e == 'u') { sb.Append((char)Convert.ToInt32(_s.Substring(_p + 1, 4), 16)); _p += 4; }
                        else sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e == 'r' ? '\r' : e == 'f' ? '\f' : e == 'b' ? '\b' : e);
                    }
                    else sb.Append(_s[_p]);
                    _p++;
                }
                // Steps past the closing quote.
                _p++;
                return sb.ToString();
            }
        }
    }
}
