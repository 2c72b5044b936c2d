// Stand-in for the game engine's rendering data (meshes, materials, lights, particles); nothing is drawn (not the real one).
namespace UnityEngine
{
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Mesh : Object { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Font : Object { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class Light : Behaviour { }
    public partial class Camera : Behaviour { }
    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve { }
        public struct MinMaxGradient { }
        public struct Burst { }
        public struct MainModule { }
    }
    public partial class TextMesh : Component { }
    public partial class AssetBundle : Object { }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public static partial class RenderSettings { }
    public static partial class ImageConversion { }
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
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer { }
    public partial class MeshFilter : Component { }
}
namespace UnityEngine.Rendering
{
    public partial struct SphericalHarmonicsL2 { }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables { }
    public partial class AssetReference { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal static class NamespaceAnchor { }
}
namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessVolume : MonoBehaviour { }
    public partial class PostProcessProfile : ScriptableObject { }
}
