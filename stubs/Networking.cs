// Stand-in for Unity's UNet (UnityEngine.Networking), in this one process: the server, its local client and
// the players joining from elsewhere all live here. Commands and RPCs run their method where they are called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }

    public struct NetworkInstanceId
    {
        internal uint value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n == this;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
    }

    // local: this process's client; host: that client is the host's
    public class NetworkConnection
    {
        internal bool local, host;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkConnection owner => gameObject.owner;
        public bool isServer => NetworkServer.active && (owner == null || !owner.local || owner.host);
        public bool isLocalPlayer => gameObject.localPlayer;
        public bool hasAuthority => owner == null ? NetworkServer.active : owner.local;
        public NetworkInstanceId netId => new NetworkInstanceId { value = gameObject.netId };
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public static class NetworkServer
    {
        public static bool active;
        internal static int port;
        static uint lastId;
        internal static List<GameObject> spawned = new List<GameObject>();
        internal static Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        internal static void Reset()
        {
            active = false;
            lastId = 0;
            spawned.Clear();
            handlers.Clear();
        }

        public static void Spawn(GameObject obj) => Spawn(obj, null);
        /// <summary>
        /// Always returns true, whereas Unity returns false when the spawn cannot be done.
        /// </summary>
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            Spawn(obj, player.owner);
            return true;
        }

        // What another side owns is kinematic here: its pose would come over the network
        internal static void Spawn(GameObject obj, NetworkConnection owner)
        {
            obj.netId = ++lastId;
            obj.owner = owner;
            spawned.Add(obj);
            if (owner != null && !owner.local)
                foreach (Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
        }

        public static void Destroy(GameObject obj)
        {
            spawned.Remove(obj);
            Object.Destroy(obj);
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
    }

    public class NetworkClient
    {
        internal NetworkConnection connection;
        public bool isConnected { get; internal set; }
        public void Disconnect() => isConnected = false;

        public bool Send(short msgType, MessageBase msg)
        {
            // The message is delivered at once to the server's handler, and Send returns false if
            // none is registered. In Unity a client only queues the message and cannot see the
            // server's handlers.
            if (!isConnected || !NetworkServer.handlers.TryGetValue(msgType, out NetworkMessageDelegate handler)) return false;
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            handler(new NetworkMessage { reader = new NetworkReader(writer.stream.ToArray()) });
            return true;
        }
    }

    public class NetworkMessage
    {
        internal NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var msg = new T();
            msg.Deserialize(reader);
            return msg;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        internal MemoryStream stream = new MemoryStream();
        /// <summary>
        /// Only Vector3 can be written and read here. Unity's writer and reader handle many more
        /// types.
        /// </summary>
        public void Write(Vector3 value)
        {
            var w = new BinaryWriter(stream);
            w.Write(value.x);
            w.Write(value.y);
            w.Write(value.z);
        }
    }

    public class NetworkReader
    {
        BinaryReader reader;
        internal NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public class NetworkManager : MonoBehaviour
    {
        public GameObject playerPrefab;
        public int networkPort = 7777;
        public string networkAddress = "localhost";
        public NetworkClient client;
        public List<GameObject> sceneObjects = new List<GameObject>();    // the scene's network objects, made afresh by each server

        /// <summary>
        /// Always returns true, whereas Unity returns false when the server cannot start listening.
        /// </summary>
        public bool StartServer()
        {
            NetworkServer.active = true;
            NetworkServer.port = networkPort;
            foreach (GameObject template in sceneObjects) NetworkServer.Spawn(Instantiate(template));
            return true;
        }

        public NetworkClient StartHost()
        {
            StartServer();
            return Connect(true);
        }

        // Connects only to a server running here, on this port, at a loopback address
        public NetworkClient StartClient() => Connect(false);

        NetworkClient Connect(bool host)
        {
            client = new NetworkClient { connection = new NetworkConnection { local = true, host = host } };
            client.isConnected = NetworkServer.active && NetworkServer.port == networkPort && (host || networkAddress == "localhost"
                || IPAddress.TryParse(networkAddress, out IPAddress ip) && IPAddress.IsLoopback(ip));
            if (client.isConnected) OnClientConnect(client.connection);
            return client;
        }

        public void StopClient()
        {
            if (client == null) return;
            foreach (GameObject go in NetworkServer.spawned.Where(g => g.owner == client.connection).ToList()) NetworkServer.Destroy(go);
            client.Disconnect();
            client = null;
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            foreach (GameObject go in NetworkServer.spawned.ToList()) NetworkServer.Destroy(go);
            NetworkServer.active = false;
            NetworkServer.handlers.Clear();
            if (client != null && client.isConnected)
            {
                client.Disconnect();
                OnClientDisconnect(client.connection);
            }
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public virtual void OnClientConnect(NetworkConnection conn) => AddPlayer(conn, Vector3.zero);
        public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();

        // A player joining from elsewhere: not local and without authority here
        public GameObject AddRemotePlayer(Vector3 position) => NetworkServer.active ? AddPlayer(new NetworkConnection(), position) : null;

        GameObject AddPlayer(NetworkConnection conn, Vector3 position)
        {
            GameObject player = Instantiate(playerPrefab, position, Quaternion.identity);
            player.localPlayer = conn.local;
            NetworkServer.Spawn(player, conn);
            return player;
        }
    }
}
