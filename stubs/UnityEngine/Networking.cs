// Stand-in for the Unity engine (UNet HLAPI, UnityEngine.Networking): one process is server, host and client; identities get ids when created; NetworkWriter/NetworkReader are a real byte stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientCallbackAttribute : Attribute { }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        public ulong lo, hi;
        public static NetworkHash128 Parse(string text)
        {
            var h = new NetworkHash128();
            text = (text ?? "").PadRight(32, '0');
            h.lo = Convert.ToUInt64(text.Substring(0, 16), 16); h.hi = Convert.ToUInt64(text.Substring(16, 16), 16);
            return h;
        }
        public void Reset() { lo = hi = 0; }
        public bool IsValid() => lo != 0 || hi != 0;
        public bool Equals(NetworkHash128 o) => lo == o.lo && hi == o.hi;
        public override bool Equals(object o) => o is NetworkHash128 h && Equals(h);
        public override int GetHashCode() => lo.GetHashCode() ^ hi.GetHashCode();
        public static bool operator ==(NetworkHash128 a, NetworkHash128 b) => a.Equals(b);
        public static bool operator !=(NetworkHash128 a, NetworkHash128 b) => !a.Equals(b);
        public override string ToString() => lo.ToString("x16") + hi.ToString("x16");
    }

    public class NetworkConnection
    {
        public int connectionId;
        public string address = "localhost";
        public bool isReady = true;
        public bool isConnected => true;
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        internal static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        [NonSerialized] uint id;
        [SerializeField] NetworkHash128 m_AssetId;
        public bool serverOnly { get; set; }
        public bool localPlayerAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        internal override void Attached() { base.Attached(); id = ++nextId; registry[id] = this; }
        public NetworkInstanceId netId => new NetworkInstanceId(id);
        public NetworkHash128 assetId => m_AssetId;
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => NetworkServer.active || localPlayerAuthority && isLocalPlayer;
        public NetworkConnection connectionToClient { get; internal set; }
        public NetworkConnection connectionToServer { get; internal set; }
        public NetworkConnection clientAuthorityOwner { get; internal set; }
        public bool AssignClientAuthority(NetworkConnection conn) { clientAuthorityOwner = conn; return true; }
        public bool RemoveClientAuthority(NetworkConnection conn) { clientAuthorityOwner = null; return true; }
        internal void SetAssetId(NetworkHash128 h) => m_AssetId = h;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] NetworkIdentity identity;
        public NetworkIdentity netIdentity => identity ? identity : identity = GetComponentInParent<NetworkIdentity>(true);
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => netIdentity ? netIdentity.hasAuthority : NetworkServer.active;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public NetworkConnection connectionToClient => netIdentity?.connectionToClient;
        public NetworkConnection connectionToServer => netIdentity?.connectionToServer;
        public short playerControllerId => 0;
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnNetworkDestroy() { }
        public virtual int GetNetworkChannel() => 0;
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public sealed class NetworkServer
    {
        NetworkServer() { }
        public static bool active { get; set; } = true;
        public static bool localClientActive => active && NetworkClient.active;
        public static bool dontListen { get; set; } = true;
        static void Start(GameObject obj, bool authority)
        {
            if (!obj) return;
            foreach (var nb in obj.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                try { nb.OnStartServer(); nb.OnStartClient(); if (authority) nb.OnStartAuthority(); }
                catch (Exception e) { Debug.LogError($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
            }
        }
        public static void Spawn(GameObject obj) => Start(obj, false);
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player) { Start(obj, true); return true; }
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) { Start(obj, true); return true; }
        public static void UnSpawn(GameObject obj) { }
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            foreach (var nb in obj.GetComponentsInChildren<NetworkBehaviour>(true)) nb.OnNetworkDestroy();
            Object.Destroy(obj);
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => NetworkIdentity.registry.TryGetValue(netId.Value, out var ni) && ni ? ni.gameObject : null;
    }

    public class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public NetworkWriter(byte[] buffer) : this() { w.Write(buffer); }
        public short Position => (short)stream.Position;
        public void SeekZero() => stream.Position = 0;
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public byte[] AsArray() => ToArray();
        public void Write(byte v) => w.Write(v);
        public void Write(sbyte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(char v) => w.Write((ushort)v);
        public void Write(short v) => w.Write(v);
        public void Write(ushort v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(long v) => w.Write(v);
        public void Write(ulong v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(double v) => w.Write(v);
        public void Write(string v) { w.Write(v != null); if (v != null) w.Write(v); }
        public void Write(byte[] buffer, int count) { w.Write((ushort)count); w.Write(buffer, 0, count); }
        public void Write(byte[] buffer, int offset, int count) => w.Write(buffer, offset, count);
        public void WriteBytesFull(byte[] buffer) { if (buffer == null) { w.Write((ushort)0); return; } w.Write((ushort)buffer.Length); w.Write(buffer); }
        public void Write(Vector2 v) { w.Write(v.x); w.Write(v.y); }
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public void Write(Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        public void Write(Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        public void Write(Color32 c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        public void Write(Ray r) { Write(r.origin); Write(r.direction); }
        public void Write(NetworkInstanceId id) => WritePackedUInt32(id.Value);
        public void Write(NetworkHash128 h) { w.Write(h.lo); w.Write(h.hi); }
        public void Write(NetworkIdentity ni) => Write(ni ? ni.gameObject : null);
        public void Write(Transform t) => Write(t ? t.gameObject : null);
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
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(stream, Encoding.UTF8); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)stream.Position;
        public int Length => (int)stream.Length;
        public void SeekZero() => stream.Position = 0;
        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public char ReadChar() => (char)r.ReadUInt16();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
        public byte[] ReadBytes(int count) => r.ReadBytes(count);
        public byte[] ReadBytesAndSize() => r.ReadBytes(r.ReadUInt16());
        public Vector2 ReadVector2() => new Vector2(r.ReadSingle(), r.ReadSingle());
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Vector4 ReadVector4() => new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Color ReadColor() => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Color32 ReadColor32() => new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        public Ray ReadRay() => new Ray(ReadVector3(), ReadVector3());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkHash128 ReadNetworkHash128() => new NetworkHash128 { lo = r.ReadUInt64(), hi = r.ReadUInt64() };
        public GameObject ReadGameObject()
        {
            uint id = ReadPackedUInt32();
            if (id != 0) return NetworkServer.FindLocalObject(new NetworkInstanceId(id));
            int iid = r.ReadInt32();
            return iid == 0 ? null : EngineLoop.objects.FirstOrDefault(g => g && g.GetInstanceID() == iid);
        }
        public NetworkIdentity ReadNetworkIdentity() { var g = ReadGameObject(); return g ? g.GetComponent<NetworkIdentity>() : null; }
        public Transform ReadTransform() { var g = ReadGameObject(); return g ? g.transform : null; }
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
