// Stand-in for the game engine's vector, rotation, colour and random maths (not the real one).
namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Bounds { }
    public struct Rect { }
    public struct Ray { }
    public class Gradient { }
    public static class Mathf { }
    public static class Random { }
    public static class ColorUtility { }
    public class AnimationCurve { }
    public struct GradientAlphaKey { }
    public struct GradientColorKey { }
}
