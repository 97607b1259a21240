// Stand-in for the Unity engine's UNet networking, inside one process: a message is serialized when
// sent and handed, as bytes, to the handler at the other end in the next frame.
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        /// <summary>
        /// A null string is written as an empty one.
        /// </summary>
        public void Write(string value) { writer.Write(value ?? string.Empty); }
        public void Write(int value) { writer.Write(value); }
        public void Write(ushort value) { writer.Write(value); }
        public void Write(byte value) { writer.Write(value); }

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        public string ReadString() { return reader.ReadString(); }
        public int ReadInt32() { return reader.ReadInt32(); }
        public ushort ReadUInt16() { return reader.ReadUInt16(); }
        public byte ReadByte() { return reader.ReadByte(); }

        public Vector3 ReadVector3()
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader)
        {
        }

        public virtual void Serialize(NetworkWriter writer)
        {
        }
    }

    public class NetworkMessage
    {
        public NetworkConnection conn;
        internal NetworkReader reader;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            return reader.ReadMessage<TMsg>();
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>
    /// One end of a connection; its peer is the other end, in this same process.
    /// </summary>
    public class NetworkConnection
    {
        public int connectionId;
        public bool isConnected;
        public bool isReady;
        public List<PlayerController> playerControllers = new List<PlayerController>();
        internal NetworkConnection peer;
        internal Dictionary<short, NetworkMessageDelegate> handlers;

        public bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected)
            {
                return false;
            }
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            byte[] bytes = writer.ToArray();
            NetworkConnection to = peer;
            Engine.Post(() =>
            {
                NetworkMessageDelegate handler;
                if (to.isConnected && to.handlers.TryGetValue(msgType, out handler))
                {
                    handler(new NetworkMessage { conn = to, reader = new NetworkReader(bytes) });
                }
            });
            return true;
        }

        public bool SendUnreliable(short msgType, MessageBase msg)
        {
            return Send(msgType, msg);
        }

        public override string ToString()
        {
            return "connectionId: " + connectionId + " isReady: " + isReady;
        }
    }

    public class PlayerController
    {
        public GameObject gameObject;
    }

    public struct NetworkInstanceId
    {
        readonly uint value;

        public NetworkInstanceId(uint value)
        {
            this.value = value;
        }

        public uint Value { get { return value; } }

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) { return a.value == b.value; }
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) { return a.value != b.value; }
        public override bool Equals(object obj) { return obj is NetworkInstanceId && (NetworkInstanceId)obj == this; }
        public override int GetHashCode() { return (int)value; }
        public override string ToString() { return value.ToString(); }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        public NetworkConnection connectionToClient { get; internal set; }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        static uint nextNetId = 1;
        internal static int nextConnectionId = 1;

        public static bool active { get; internal set; }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        /// <summary>
        /// Gives the object's NetworkIdentity the next net id and activates the object.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity");
                return;
            }
            identity.netId = new NetworkInstanceId(nextNetId++);
            spawned[identity.netId] = obj;
            // No spawn message goes to clients, unlike Unity, which creates the object on each
            // ready observer; here the object is only recorded in spawned and activated.
            obj.SetActive(true);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            GameObject obj;
            spawned.TryGetValue(netId, out obj);
            return obj;
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            NetworkIdentity identity = player == null ? null : player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity");
                return false;
            }
            identity.connectionToClient = conn;
            // playerControllerId is ignored and no owner message is sent; in Unity the
            // PlayerController carries that id and the client is told it owns the player.
            conn.playerControllers.Add(new PlayerController { gameObject = player });
            return true;
        }

        public static void Shutdown()
        {
            foreach (NetworkConnection conn in connections)
            {
                conn.isConnected = false;
                conn.peer.isConnected = false;
            }
            connections.Clear();
            handlers.Clear();
            spawned.Clear();
            nextNetId = 1;
            nextConnectionId = 1;
            active = false;
        }
    }

    public class NetworkClient
    {
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public static readonly List<NetworkClient> allClients = new List<NetworkClient>();
        public static bool active { get { return allClients.Count > 0; } }

        public NetworkConnection connection { get; private set; }
        public bool isConnected { get { return connection.isConnected; } }

        public NetworkClient()
        {
            connection = new NetworkConnection { handlers = handlers };
            allClients.Add(this);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        /// <summary>
        /// Connects to the server of this process, if one is active.
        /// </summary>
        internal bool ConnectInProcess()
        {
            if (!NetworkServer.active)
            {
                return false;
            }
            NetworkConnection server = new NetworkConnection { connectionId = NetworkServer.nextConnectionId++, isConnected = true, handlers = NetworkServer.handlers, peer = connection };
            connection.connectionId = server.connectionId;
            connection.isConnected = true;
            connection.peer = server;
            NetworkServer.connections.Add(server);
            return true;
        }

        internal void Shutdown()
        {
            connection.isConnected = false;
            allClients.Remove(this);
        }

        public static void ShutdownAll()
        {
            foreach (NetworkClient client in allClients.ToArray())
            {
                client.Shutdown();
            }
        }
    }

    public static class ClientScene
    {
        /// <summary>
        /// Client and server share one process and its objects, so there is nothing to register.
        /// </summary>
        public static void RegisterPrefab(GameObject prefab)
        {
        }

        /// <summary>
        /// Reaches the server's NetworkManager.OnServerAddPlayer in the next frame, with a reader
        /// over the serialized extra message.
        /// </summary>
        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId, MessageBase extraMessage)
        {
            if (!readyConn.isConnected)
            {
                return false;
            }
            NetworkWriter writer = new NetworkWriter();
            // A null extra message throws here, while Unity's AddPlayer accepts null and sends no
            // extra data.
            extraMessage.Serialize(writer);
            byte[] bytes = writer.ToArray();
            NetworkConnection server = readyConn.peer;
            Engine.Post(() =>
            {
                if (server.isConnected && NetworkManager.singleton != null)
                {
                    NetworkManager.singleton.OnServerAddPlayer(server, playerControllerId, new NetworkReader(bytes));
                }
            });
            return true;
        }

        public static bool Ready(NetworkConnection conn)
        {
            // Both ends become ready at once and no message is sent; in Unity the client sends a
            // ready message and the server marks its connection ready on receiving it.
            conn.isReady = true;
            if (conn.peer != null)
            {
                conn.peer.isReady = true;
            }
            return true;
        }
    }

    /// <summary>
    /// A plain list: nothing is sent to clients and no change callback runs, unlike Unity's
    /// SyncListStruct, which carries server changes to clients.
    /// </summary>
    public class SyncListStruct<T> where T : struct
    {
        readonly List<T> items = new List<T>();

        public void Add(T item)
        {
            items.Add(item);
        }

        public int Count { get { return items.Count; } }

        public T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }
    }
}
