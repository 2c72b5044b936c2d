// Stand-in for the game engine's networking, as one host that is both server and client (not the real
// one): spawning registers objects under fresh net ids, and writers and readers are real byte buffers.
// Server and client are the same objects, so synced state needs no transport.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public override string ToString() => Value.ToString();
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] internal NetworkInstanceId id;
        public NetworkInstanceId netId => id;
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] internal uint dirtyBits;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual float GetNetworkSendInterval() => 0.1f;
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity ni ? ni.netId : default;
        public void SetDirtyBit(uint bits) => dirtyBits |= bits;
    }

    public static partial class NetworkServer
    {
        private static uint lastId;
        private static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();

        /// <summary>
        /// This is always true here, whereas the engine reports true only while a server has been
        /// started.
        /// </summary>
        public static bool active => true;

        public static void Spawn(GameObject go)
        {
            if (!go) return;
            var ni = go.GetComponent<NetworkIdentity>();
            if (!ni)
            {
                Debug.LogError("NetworkServer.Spawn: " + go.name + " has no NetworkIdentity.");
                return;
            }
            if (ni.id.Value == 0) ni.id = new NetworkInstanceId(++lastId);
            spawned[ni.id.Value] = go;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (!spawned.TryGetValue(netId.Value, out GameObject go)) return null;
            if (go) return go;
            spawned.Remove(netId.Value);
            return null;
        }

        public static void Destroy(GameObject go)
        {
            if (!go) return;
            var ni = go.GetComponent<NetworkIdentity>();
            if (!ni)
            {
                Debug.LogError("NetworkServer.Destroy: " + go.name + " has no NetworkIdentity.");
                return;
            }
            spawned.Remove(ni.id.Value);
            Object.Destroy(go);
        }
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter bw;
        public NetworkWriter() { bw = new BinaryWriter(stream); }
        public byte[] ToArray() { bw.Flush(); return stream.ToArray(); }

        public void Write(byte v) => bw.Write(v);
        public void Write(short v) => bw.Write(v);
        public void Write(int v) => bw.Write(v);
        public void Write(uint v) => bw.Write(v);
        public void Write(float v) => bw.Write(v);
        /// <summary>
        /// Strings use BinaryWriter's own format (a variable-length size prefix, then UTF-8), not
        /// the encoding of the engine's writer, so these bytes do not match the engine's wire
        /// format.
        /// </summary>
        public void Write(string v) => bw.Write(v ?? "");
        public void Write(Vector3 v) { bw.Write(v.x); bw.Write(v.y); bw.Write(v.z); }
        // An object travels as its net id; 0 stands for none (or an object that was never spawned).
        public void Write(GameObject go) => bw.Write(go && go.GetComponent<NetworkIdentity>() is NetworkIdentity ni ? ni.netId.Value : 0u);
    }

    public partial class NetworkReader
    {
        private readonly BinaryReader br;
        public NetworkReader(byte[] buffer) { br = new BinaryReader(new MemoryStream(buffer ?? new byte[0])); }

        public byte ReadByte() => br.ReadByte();
        public short ReadInt16() => br.ReadInt16();
        public int ReadInt32() => br.ReadInt32();
        public uint ReadUInt32() => br.ReadUInt32();
        public float ReadSingle() => br.ReadSingle();
        public string ReadString() => br.ReadString();
        public Vector3 ReadVector3() => new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        public GameObject ReadGameObject()
        {
            uint id = br.ReadUInt32();
            return id == 0 ? null : NetworkServer.FindLocalObject(new NetworkInstanceId(id));
        }
    }
}
