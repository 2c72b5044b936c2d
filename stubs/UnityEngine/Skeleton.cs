// Stand-in for the game engine's core types (not the real engine): declarations to be filled from the mod's callers.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Bounds { }
    public struct Rect { }
    public struct Ray { }
    public struct RaycastHit { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Mesh : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
    public class Font : Object { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class Light : Behaviour { }
    public class Camera : Behaviour { }
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve { }
        public struct MinMaxGradient { }
        public struct Burst { }
        public struct MainModule { }
    }
    public class TextMesh : Component { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class MeshCollider : Collider { }
    public class AssetBundle : Object { }
    public class Gradient { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute { }
}
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2 { }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public enum LoadSceneMode { Single, Additive }
}
namespace UnityEngine.UI
{
    public class Text : Behaviour { }
    public class Image : Behaviour { }
}
namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerClickHandler { }
    public interface IPointerEnterHandler { }
    public interface IPointerExitHandler { }
}
namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual float GetNetworkSendInterval() => 0.1f;
    }
    public class NetworkReader { }
    public class NetworkWriter { }
}
namespace UnityEngine.AddressableAssets
{
    public static class Addressables { }
    public class AssetReference { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations { internal static class NamespaceAnchor { } }
namespace UnityEngine.Rendering.PostProcessing { public class PostProcessVolume : MonoBehaviour { }
    public class PostProcessProfile : ScriptableObject { }
}
namespace UnityEngine.Events { public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0); }
