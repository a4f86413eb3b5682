// Stand-in for the Unity engine (UNet HLAPI, UnityEngine.Networking): one process is server, host and client; identities get ids when created; NetworkWriter/NetworkReader are a real byte stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        internal static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        [NonSerialized] uint id;
        public bool localPlayerAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        internal override void Attached() { base.Attached(); id = ++nextId; registry[id] = this; }
        public NetworkInstanceId netId => new NetworkInstanceId(id);
        public bool hasAuthority => NetworkServer.active || localPlayerAuthority && isLocalPlayer;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public sealed class NetworkServer
    {
        public static bool active { get; set; } = true;
        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => NetworkIdentity.registry.TryGetValue(netId.Value, out var ni) && ni ? ni.gameObject : null;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public void Write(byte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(GameObject go)
        {
            var ni = go ? go.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(ni ? ni.netId.Value : 0);
            if (!ni) w.Write(go ? go.GetInstanceID() : 0);
        }
        public void WritePackedUInt32(uint v)
        {
            if (v <= 240) { w.Write((byte)v); return; }
            if (v <= 2287) { w.Write((byte)((v - 240) / 256 + 241)); w.Write((byte)((v - 240) % 256)); return; }
            if (v <= 67823) { w.Write((byte)249); w.Write((byte)((v - 2288) / 256)); w.Write((byte)((v - 2288) % 256)); return; }
            if (v <= 16777215) { w.Write((byte)250); w.Write((byte)v); w.Write((byte)(v >> 8)); w.Write((byte)(v >> 16)); return; }
            w.Write((byte)251); w.Write(v);
        }
    }

    public class NetworkReader
    {
        readonly MemoryStream stream;
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(stream, Encoding.UTF8); }
        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public int ReadInt32() => r.ReadInt32();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public GameObject ReadGameObject()
        {
            uint id = ReadPackedUInt32();
            if (id != 0) return NetworkServer.FindLocalObject(new NetworkInstanceId(id));
            int iid = r.ReadInt32();
            return iid == 0 ? null : EngineLoop.objects.FirstOrDefault(g => g && g.GetInstanceID() == iid);
        }
        public uint ReadPackedUInt32()
        {
            byte a0 = r.ReadByte();
            if (a0 < 241) return a0;
            byte a1 = r.ReadByte();
            if (a0 <= 248) return (uint)(240 + 256 * (a0 - 241) + a1);
            byte a2 = r.ReadByte();
            if (a0 == 249) return (uint)(2288 + 256 * a1 + a2);
            if (a0 == 250) return (uint)(a1 | a2 << 8 | r.ReadByte() << 16);
            return (uint)(a1 | a2 << 8 | r.ReadByte() << 16 | r.ReadByte() << 24);
        }
    }
}
