// Stand-in for the Unity engine: rendering, particles, audio, animation, meshes, textures and UI, kept as plain data.
namespace UnityEngine
{
    public class RectTransform : Transform { }
    public struct BoneWeight { }
    public enum TextAnchor { UpperLeft }
    public class Renderer : Component { }
    public class LineRenderer : Renderer { }
    public class Material : Object { }
    public class Shader : Object { }
    public class ParticleSystem : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Light : Behaviour { }
    public class Sprite : Object { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Camera : Behaviour { }
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Font : Object { }
    public class Mesh : Object { }
    public class Animator : Behaviour { }
}
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.Behaviour { }
    public class Image : Graphic { }
    public class RawImage : Graphic { }
    public class Text : Graphic { }
    public class Button : UnityEngine.Behaviour { }
}
namespace UnityEngine.Rendering { internal static class NamespaceMarker { } }
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
