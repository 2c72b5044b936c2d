// Stand-in for the game engine's colliders and physics queries (not the real one).
namespace UnityEngine
{
    public struct RaycastHit { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class MeshCollider : Collider { }
    public static class Physics { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class CapsuleCollider : Collider { }
}
