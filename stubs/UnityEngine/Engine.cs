// Stand-in for the Unity engine: object model, maths, time, input and physics.
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object { }
    public class Transform : Component { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Matrix4x4 { }
    public struct Pose { }
    public enum KeyCode { None }
    public class Rigidbody : Component { }
    public class Collider : Component { }
}
