// Stand-in for the game engine (not the real engine): declarations to be filled from the mod's callers.
namespace UnityEngine
{
    public static class Mathf { }
    public static class Time { }
    public static class Random { }
    public static class RenderSettings { }
    public static class ColorUtility { }
    public static class Resources { }
    public static class Input { }
    public static class Physics { }
    public static class Application { }
    public static class ImageConversion { }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum Space { World, Self }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAlignment { Left, Center, Right }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum KeyCode { None }
    public class AnimationCurve { }
    public struct GradientAlphaKey { }
    public struct GradientColorKey { }
    public class ParticleSystemRenderer : Renderer { }
    public class SpriteRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class CapsuleCollider : Collider { }
    public class Canvas : Behaviour { }
    public class YieldInstruction { }
    public class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { }
    public class WaitForSecondsRealtime : CustomYieldInstruction { }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
namespace UnityEngine.UI
{
    public class Button : Behaviour { }
    public class CanvasScaler : Behaviour { }
    public class Outline : Behaviour { }
    public class HorizontalLayoutGroup : Behaviour { }
    public class GridLayoutGroup : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
namespace UnityEngine.Networking
{
    public static class NetworkServer { }
    public class NetworkIdentity : MonoBehaviour { }
    public struct NetworkInstanceId { }
}
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
