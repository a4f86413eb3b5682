// Stand-in for the Unity engine (UNet HLAPI, UnityEngine.Networking): one process is server, host and client;
// NetworkWriter/NetworkReader carry nothing (writes are dropped, reads return the default).
namespace UnityEngine.Networking
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public bool localPlayerAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        public bool hasAuthority => NetworkServer.active || localPlayerAuthority && isLocalPlayer;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public sealed class NetworkServer
    {
        public static bool active { get; set; } = true;
    }

    public class NetworkWriter
    {
        public void Write(byte v) { }
        public void Write(bool v) { }
        public void Write(int v) { }
        public void Write(Vector3 v) { }
        public void Write(GameObject go) { }
    }

    public class NetworkReader
    {
        public byte ReadByte() => default;
        public bool ReadBoolean() => default;
        public int ReadInt32() => default;
        public Vector3 ReadVector3() => default;
        public GameObject ReadGameObject() => default;
    }
}
