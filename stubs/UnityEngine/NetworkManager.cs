// Stand-in for the Unity engine's UNet NetworkManager and its HUD: server and client in one process,
// with the virtual callbacks left plain for a subclass. It declares no Start, Update or OnDestroy.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public string networkAddress = "localhost";
        public int networkPort = 7777;
        public NetworkClient client;

        internal static NetworkManager singleton;

        /// <summary>
        /// The server's connections that have a player.
        /// </summary>
        public int numPlayers
        {
            get { return NetworkServer.connections.FindAll(c => c.playerControllers.Count > 0).Count; }
        }

        void Awake()
        {
            singleton = this;
        }

        public bool StartServer()
        {
            NetworkServer.active = true;
            OnStartServer();
            return true;
        }

        /// <summary>
        /// Connects to the server running in this process, with OnClientConnect in the next frame.
        /// With no server, the client stays unconnected.
        /// </summary>
        public NetworkClient StartClient()
        {
            NetworkClient started = new NetworkClient();
            client = started;
            OnStartClient(started);
            if (started.ConnectInProcess())
            {
                Engine.Post(() =>
                {
                    if (started.isConnected)
                    {
                        OnClientConnect(started.connection);
                    }
                });
            }
            return started;
        }

        public NetworkClient StartHost()
        {
            StartServer();
            return StartClient();
        }

        public void StopClient()
        {
            OnStopClient();
            if (client == null)
            {
                return;
            }
            NetworkConnection server = client.connection.peer;
            client.Shutdown();
            client = null;
            if (server != null && NetworkServer.connections.Remove(server))
            {
                OnServerDisconnect(server);
                server.isConnected = false;
            }
        }

        public void StopServer()
        {
            if (NetworkServer.active)
            {
                OnStopServer();
                NetworkServer.Shutdown();
            }
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public static void Shutdown()
        {
            singleton = null;
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient(NetworkClient client)
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnClientConnect(NetworkConnection conn)
        {
        }

        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader)
        {
        }

        public virtual void OnServerDisconnect(NetworkConnection conn)
        {
        }
    }

    /// <summary>
    /// Draws nothing; showGUI only tells whether it would.
    /// </summary>
    public class NetworkManagerHUD : MonoBehaviour
    {
        public bool showGUI = true;
    }
}
