// Stand-in for the game engine's colliders and physics queries (not the real one).
namespace UnityEngine
{
    public partial struct RaycastHit { }
    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class SphereCollider : Collider { }
    public partial class MeshCollider : Collider { }
    public static partial class Physics { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public partial class CapsuleCollider : Collider { }
}
