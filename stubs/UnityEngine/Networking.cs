// Stand-in for the game engine's networking, as one host that is both server and client (not the real one).
namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual float GetNetworkSendInterval() => 0.1f;
    }
    public partial class NetworkReader { }
    public partial class NetworkWriter { }
    public static partial class NetworkServer { }
    public partial class NetworkIdentity : MonoBehaviour { }
    public partial struct NetworkInstanceId { }
}
