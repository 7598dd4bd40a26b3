// Stand-in for Unity's rendering side (renderers, materials, shaders, textures, meshes, lights, cameras),
// audio and animation: plain data, nothing is drawn or played. Texture pixels, mesh arrays and audio samples
// are really stored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool _own;   // the materials are this renderer's own copies, made by the first .material/.materials read
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { _mats = new[] { value }; _own = false; } }
        // Like Unity, reading .material/.materials gives this renderer its own copies of the shared materials.
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!_own) { _mats = Array.ConvertAll(_mats, m => m ? new Material(m) : m); _own = true; }
                return (Material[])_mats.Clone();
            }
        }

        // World-space box around the mesh bounds (a point at the transform for renderers without a mesh).
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds => default;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < _points.Length; i++) _points[i] = positions[i]; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public enum LineTextureMode { Tile = 1 }

    public class LODGroup : Component { }

    public class Material : Object
    {
        // Every shader the mod asks for has a main colour and a main texture; other properties exist once set.
        readonly Dictionary<string, object> _props = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null };
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }
        public Color color { get => _props.TryGetValue("_Color", out var v) && v is Color c ? c : default; set => SetColor("_Color", value); }
        public Texture mainTexture { get => _props["_MainTex"] as Texture; set => _props["_MainTex"] = value; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void EnableKeyword(string keyword) { }   // keywords only pick shader variants for drawing
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        /// <summary>
        /// Unity answers this according to the graphics hardware; here it is true for every shader.
        /// </summary>
        public bool isSupported => true;
        // Every name is found; asking again for the same name gives the same shader.
        public static Shader Find(string name)
        {
            // Unity gives null for a name it has no shader for; here an unknown name still yields
            // a shader.
            if (!_found.TryGetValue(name, out var s) || !s) _found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;   // row 0 is the bottom row, as in Unity
        /// <summary>
        /// The format and mipChain are ignored; pixels are always stored as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }
        internal void Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        // Outside the texture the coordinates wrap or clamp as wrapMode says.
        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = (x % width + width) % width; y = (y % height + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return _pixels[y * width + x];
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32 needs " + _pixels.Length + " colours, got " + colors.Length);
            Array.Copy(colors, _pixels, colors.Length);
        }
        public void Apply(bool updateMipmaps = true) { }   // uploads to the GPU in Unity; the pixels are already stored
        // Copies from RenderTexture.active, which nothing ever draws into here, so the pixels stay as they are.
        public void ReadPixels(Rect source, int destX, int destY) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth and format are ignored; only the size is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public static class ImageConversion
    {
        // Decodes PNG/JPEG bytes (StbImageSharp) into the texture, which takes the image's size; data that is not an
        // image reports failure and leaves the texture as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            // The image's first row is its top; the texture's row 0 is its bottom.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            // markNonReadable is ignored, so the pixels stay readable; Unity frees its CPU copy
            // when it is true.
            tex.Reinitialize(w, h);
            tex.SetPixels32(px);
            return true;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screen is a blank (transparent) texture of the screen's size.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit are not kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        /// <summary>
        /// Unity recalculates the bounds when triangles are assigned; here the bounds change only
        /// through RecalculateBounds or the bounds setter.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// The submesh index is ignored: the list replaces every triangle in the mesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
                public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public void Render() { }   // nothing is drawn
        // Pinhole projection: x, y in pixels from the bottom-left of the screen, z the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float w = Screen.width, h = Screen.height;
            // Screen.width and Screen.height are used even when targetTexture is set, where Unity
            // takes the texture's size.
            float f = orthographic ? h * 0.5f / orthographicSize : h * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) / p.z;
            return new Vector3(w * 0.5f + p.x * f, h * 0.5f + p.y * f, p.z);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() { }   // nothing is heard
    }

    public enum AudioRolloffMode { Linear = 1 }

    public class AudioClip : Object
    {
        float[] _data;   // interleaved samples: samples * channels floats
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        // Writes interleaved samples starting at sample frame offsetSamples; what does not fit is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(data, 0, _data, start, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (start < 0 || n < 0) return false;
            Array.Copy(_data, start, data, 0, n);
            return true;
        }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// The array is always empty, even with a controller assigned; Unity lists that
        /// controller's parameters.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
    }

    public class RuntimeAnimatorController : Object { }
    public class AnimatorControllerParameter { public string name { get; set; } }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum RenderQueue { AlphaTest = 2450 }
}
