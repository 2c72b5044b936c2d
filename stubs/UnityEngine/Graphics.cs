// Stand-in for the game engine's rendering data (meshes, materials, lights, particles); nothing is drawn (not the real one).
namespace UnityEngine
{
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
    public class AssetBundle : Object { }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public static class RenderSettings { }
    public static class ImageConversion { }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextAlignment { Left, Center, Right }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public class ParticleSystemRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class MeshFilter : Component { }
}
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2 { }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
namespace UnityEngine.AddressableAssets
{
    public static class Addressables { }
    public class AssetReference { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal static class NamespaceAnchor { }
}
namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour { }
    public class PostProcessProfile : ScriptableObject { }
}
