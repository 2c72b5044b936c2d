// Stand-in for the game engine's object model, lifecycle, clock, scenes and input (not the real one).
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute { }
    public static class Time { }
    public static class Resources { }
    public static class Input { }
    public static class Application { }
    public enum Space { World, Self }
    public enum KeyCode { None }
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
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager { }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}
