/*
 * Extends UNET's NetworkManager to run a game offline (single mode) or as a server or client,
 * choosing the mode in Initialize from the NetworkManagerHUD setting and command-line switches;
 * Start calls Initialize first. Offline, Start spawns the game rule locally, enables the scene's
 * network objects, starts the game and spawns the local player. On a server, avatars for the
 * expected human players are spawned up front and kept in a per-account session map. A client's
 * login and AddPlayer request then attach its connection to the existing avatar, and a disconnect
 * only marks the session idle. A countdown in Update starts the game, and it is shortened once all
 * expected players exist.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

using System;
using System.Collections.Generic;

namespace SOLROREL.Network
{
    public class SingleNetworkManager : NetworkManager
    {
        #region debug
        /// <summary>
        /// When non-null, GetCommandLineArgs returns this instead of the real process arguments.
        /// </summary>
        public static string[] DebugCommandLineArgs;
        /// <summary>
        /// Static, so it must be set before Initialize runs; it turns the HUD on and so keeps
        /// single mode off.
        /// </summary>
        public static bool bForceUseNetworkHUD = false;

        protected string[] GetCommandLineArgs()
        {
            if (DebugCommandLineArgs != null)
            {
                return DebugCommandLineArgs;
            }
            else
            {
                return Environment.GetCommandLineArgs();
            }
        }
        #endregion
        #region rule instance
        /// <summary>
        /// Registered with ClientScene in Initialize so clients can create the rule object the
        /// server spawns; SpawnGameRule instantiates it.
        /// </summary>
        [SerializeField]
        GameObject gameRuleGOPrefab;
        /// <summary>
        /// Set by SpawnGameRule from the rule object's IGameRule component; while it is null,
        /// StartGame only raises onStartGame.
        /// </summary>
        IGameRule gameRuleInstance;
        #endregion

        #region game entry
        bool _bSingleMode = false;
        protected bool _bWebMode = false;
        protected bool bInEditorMode = false;

        /// <summary>
        /// Set by -batchmode; it also makes isServer true before the server has actually started.
        /// </summary>
        bool bAutoStartServer = false;
        bool bAutoStartClient = false;
        bool _isServer = false;
        bool _isClient = false;
        /// <summary>
        /// Expected human player count, read from a "playernum=N" argument; 0 when absent.
        /// </summary>
        int _matchPlayerNum = 0;

        public bool bSingleMode
        {
            get
            {
                return _bSingleMode;
            }
        }
        public bool isServer
        {
            get
            {
                return _isServer || bAutoStartServer;
            }
        }
        public bool isClient
        {
            get
            {
                return _isClient;
            }
        }

        /// <summary>
        /// In single mode both return true, so client-side and server-side logic run in the same
        /// process.
        /// </summary>
        public bool ConsiderAsClient() { return _bSingleMode || isClient; }
        public bool ConsiderAsServer() { return _bSingleMode || isServer; }

        public int MatchPlayerNum
        {
            get
            {
                return _matchPlayerNum;
            }
        }

        protected Action<string> onLog;
        protected void Log(string msg)
        {
            if (onLog != null)
            {
                onLog(msg);
            }
        }

        /// <summary>
        /// True in networked mode before OnStartServer or OnStartClient has run, or after both have
        /// stopped.
        /// </summary>
        public bool IsPending()
        {
            return !_bSingleMode && !isServer && !isClient;
        }

        bool _bAutoQuit = false;
        protected bool bAutoQuit { get { return _bAutoQuit; } }
        /// <summary>
        /// Handles flag arguments and returns true only for -batchmode and -autoquit. Arguments are
        /// handled in command-line order, so "-batchmode -forceclient" ends with the auto server
        /// off but web mode on, which Initialize turns into an auto-started client.
        /// </summary>
        protected virtual bool ParseCommandLineArg(string arg)
        {
            if (arg == "-batchmode")
            {
                bAutoStartServer = true;
                _bSingleMode = false;

                _bWebMode = true;
                OnForceSetWebMode(true);
                return true;
            }

            if (arg == "-autoquit")
            {
                _bAutoQuit = true;
                return true;
            }

            if (arg == "-quicktest")
            {
                _bWebMode = false;
                OnForceSetWebMode(false);
            }
            else
            if (arg == "-forceclient")
            {
                bAutoStartServer = false;
            }

            return false;
        }
        /// <summary>
        /// Handles key=value arguments; only "playernum" is known. Convert.ToInt32 throws
        /// FormatException on a non-numeric value, and the exception propagates out of Initialize.
        /// </summary>
        protected virtual bool ParseCommandLineArgWithPreAndPost(string pre, string post)
        {
            if (pre == "playernum")
            {
                _matchPlayerNum = System.Convert.ToInt32(post);
                return true;
            }
            return false;
        }
        protected virtual void OnForceSetWebMode(bool inIsWebMode = true)
        {

        }

        protected virtual bool IsForceSingleMode()
        {
            return false;
        }
        [SerializeField]
        protected int MaxPlayerCount = 4;

        /// <summary>
        /// Records that the HUD was meant to be shown; Initialize hides it and
        /// OnResourceCheckComplete shows it again.
        /// </summary>
        bool bWithNetworkManagerHUD = false;
        private void ShowNetworkManagerHUD(bool bShow)
        {
            NetworkManagerHUD networkManagerHUD = GetComponent<NetworkManagerHUD>();
            networkManagerHUD.showGUI = bShow;
        }

        public static SingleNetworkManager SNMInstance;
        /// <summary>
        /// A HUD with showGUI on means networked play, and no HUD or a hidden one means single
        /// mode. Command-line arguments then adjust this, and web mode without an auto server
        /// switches to an auto-started client. This must run before anything reads bSingleMode.
        /// </summary>
        protected virtual void Initialize()
        {
            SNMInstance = this;
            if (gameRuleGOPrefab != null)
            {
                ClientScene.RegisterPrefab(gameRuleGOPrefab);
            }
            NetworkManagerHUD networkManagerHUD = GetComponent<NetworkManagerHUD>();
            if (networkManagerHUD != null)
            {
                if (bForceUseNetworkHUD)
                {
                    networkManagerHUD.showGUI = true;
                }
                _bSingleMode = !networkManagerHUD.showGUI;
                bWithNetworkManagerHUD = networkManagerHUD.showGUI;
            }
            else
            {
                _bSingleMode = true;
            }

            // Arguments are skipped on mobile platforms, so there the HUD alone decides the mode.
            if (!Application.isMobilePlatform)
            {
                string[] args = GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    int startIdx = args[i].IndexOf('=');
                    if (startIdx >= 0)
                    {
                        // Skips the first character and splits at '=': "-playernum=4" gives pre
                        // "playernum" and post "4".
                        string pre = args[i].Substring(1, startIdx - 1);
                        string post = args[i].Substring(startIdx + 1);
                        ParseCommandLineArgWithPreAndPost(pre, post);
                    }
                    else
                    {
                        ParseCommandLineArg(args[i]);
                    }
                }
            }

            if (!IsForceSingleMode() && _bWebMode && !bAutoStartServer)
            {
                bAutoStartClient = true;
                _bSingleMode = false;
            }

            if (bWithNetworkManagerHUD)
            {
                ShowNetworkManagerHUD(false);
            }
        }

        /// <summary>
        /// Lets the start-up work in OnResourceCheckComplete run once; OnClientReconnect clears it
        /// to allow a rerun.
        /// </summary>
        bool bDoResourceCheckComplete = false;

        protected virtual void PreStartServer()
        {

        }

        protected virtual void UpdateWebInfo()
        {

        }

        /// <summary>
        /// Clearing the guard lets OnResourceCheckComplete start the client again when
        /// bAutoStartClient is set.
        /// </summary>
        public void OnClientReconnect()
        {
            bDoResourceCheckComplete = false;
            OnResourceCheckComplete();
        }

        /// <summary>
        /// Deferred start-up that runs once resources are ready: server preparation, client start
        /// and HUD display.
        /// </summary>
        protected void OnResourceCheckComplete()
        {
            // The -autoquit check comes before the guard, so with that flag every call quits
            // instead of starting anything.
            if (_bAutoQuit)
            {
                Log("auto quit OnResourceCheckComplete!");
                Application.Quit();
                return;
            }
            //warning: OnResourceCheckComplete should call only once

            if (bDoResourceCheckComplete)
            {
                return;
            }

            bDoResourceCheckComplete = true;
            if (bAutoStartServer)
            {
                PreStartServer();
            }

            if (bAutoStartClient)
            {
                UpdateWebInfo();
                // The returned client is kept so IsConnectedToGameServer can report its connection
                // state.
                clientToGameServer = StartClient();
            }

            if (bWithNetworkManagerHUD)
            {
                ShowNetworkManagerHUD(true);
            }
        }

        protected virtual Transform GetPlayerRootTransform() { return null; }

        public string SingleModeLocalPlayerID { get; set; }

        /// <summary>
        /// Gives the spawn pose for an avatar ID; one static handler is shared by all managers.
        /// </summary>
        public delegate void OnGetPlayerSpawnTransformDelegate(string avatarGUID, out Vector3 playerPos, out Quaternion playerRot);
        public static void RegisterOnGetPlayerSpawnTransform(OnGetPlayerSpawnTransformDelegate inDel)
        {
            // Plain assignment replaces any earlier handler instead of adding one.
            onGetPlayerSpawnTransform = inDel;
        }
        static event OnGetPlayerSpawnTransformDelegate onGetPlayerSpawnTransform;

        /// <summary>
        /// Moves an existing player to the pose for its ID; with no registered handler it does
        /// nothing.
        /// </summary>
        public void OnSpawnedPlayer(string avatarGUID, Transform inPlayer)
        {
            if (onGetPlayerSpawnTransform != null)
            {
                Vector3 spawnLoc;
                Quaternion spawnRot;
                onGetPlayerSpawnTransform(avatarGUID, out spawnLoc, out spawnRot);
                inPlayer.position = spawnLoc;
                inPlayer.rotation = spawnRot;
            }
        }
        /// <summary>
        /// Needs a registered spawn handler and an IAvatarWithID component on the prefab. The pose
        /// is also stored through IStartTransformSavable so the object can later be reset to where
        /// it spawned.
        /// </summary>
        public GameObject SpawnPlayer(GameObject inPrefab, string inAvatarID, Transform inParent)
        {
            Vector3 spawnLoc;
            Quaternion spawnRot;
            onGetPlayerSpawnTransform(inAvatarID, out spawnLoc, out spawnRot);
            GameObject go = GameObject.Instantiate<GameObject>(inPrefab, spawnLoc, spawnRot);
            IAvatarWithID avatarIDObj = go.GetComponent<IAvatarWithID>();
            avatarIDObj.SetAvatarID(inAvatarID);
            if (inParent != null)
            {
                go.transform.SetParent(inParent);
            }
            IStartTransformSavable startTransformSave = go.GetComponent<IStartTransformSavable>();
            if (startTransformSave != null)
            {
                startTransformSave.SaveStartPos(spawnLoc, spawnRot);
            }
            return go;
        }

        /// <summary>
        /// In single mode the rule object stays local; otherwise NetworkServer.Spawn also creates
        /// it on clients from the prefab registered in Initialize.
        /// </summary>
        private void SpawnGameRule()
        {
            if (gameRuleGOPrefab != null)
            {
                GameObject ruleGO = GameObject.Instantiate(gameRuleGOPrefab);
                if (!bSingleMode)
                {
                    NetworkServer.Spawn(ruleGO);
                }
                gameRuleInstance = ruleGO.GetComponent<IGameRule>();
                if (onSpawnedGameRule != null)
                {
                    onSpawnedGameRule(ruleGO);
                }
            }
        }

        public System.Action<GameObject> onSpawnedGameRule;

        /// <summary>
        /// Countdown length armed when the first human avatar spawns; OnServerStarted replaces it
        /// with 30 in web mode.
        /// </summary>
        public float totalDelayStartGameTime = 8f;

        /// <summary>
        /// When true at Start, OnResourceCheckComplete runs at once; otherwise it waits for a later
        /// call.
        /// </summary>
        protected bool bResourceComplete = false;

        #region single mode
        private void RunWithClientModeWithNoHost()
        {
            SpawnGameRule();

            StartCoroutine(DelaySpawnSelfPlayerInSingleMode());
        }

        /// <summary>
        /// Waits for the end of three frames before touching the scene. UNET keeps scene objects
        /// that carry a NetworkIdentity disabled until a server spawns them, and no server runs
        /// here, so they are enabled by hand before the game starts and the local player spawns.
        /// </summary>
        private System.Collections.IEnumerator DelaySpawnSelfPlayerInSingleMode()
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            Scene activeScene = SceneManager.GetActiveScene();
            GameObject[] roots = activeScene.GetRootGameObjects();

            foreach (GameObject r in roots)
            {
                ActiveAllChildren(r);
            }

            StartGame();

            SpawnPlayer(playerPrefab, SingleModeLocalPlayerID, GetPlayerRootTransform());
        }

        /// <summary>
        /// Recurses into every child, even below objects it leaves alone, but only enables objects
        /// that have a NetworkIdentity.
        /// </summary>
        private void ActiveAllChildren(GameObject go)
        {
            NetworkIdentity ni = go.GetComponent<NetworkIdentity>();
            if (ni != null)
            {
                go.SetActive(true);
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject sub = go.transform.GetChild(i).gameObject;
                ActiveAllChildren(sub);
            }
        }

        #endregion

        /// <summary>
        /// Raised at the end of Start with bAutoStartClient, which tells listeners whether a client
        /// was started automatically.
        /// </summary>
        public event System.Action<SingleNetworkManager, bool> onStarted;

        #region startgame
        /// <summary>
        /// Initialize must come first, because the single-mode branch and the bResourceComplete
        /// check depend on the mode it selects.
        /// </summary>
        protected virtual void Start()
        {
            Initialize();
            
            Log("=============================start LobbyManager");
            if (_bSingleMode)
            {
                RunWithClientModeWithNoHost();
            }
            if(bResourceComplete)
            {
                OnResourceCheckComplete();
            }

            if(onStarted != null)
            {
                onStarted(this, bAutoStartClient);
            }
        }

        public event System.Action onStartGame;
        bool hasGameStarted = false;
        /// <summary>
        /// Reached from the server countdown and from single-mode start-up. onStartGame is cleared
        /// after the call, so each subscriber is notified once.
        /// </summary>
        protected void StartGame()
        {
            hasGameStarted = true;
            if (onStartGame != null)
            {
                onStartGame();
                
                onStartGame = null;
            }
            if (gameRuleInstance != null)
            {
                gameRuleInstance.StartGame();
            }
        }

        float currentDelayStartTime = 0;
        /// <summary>
        /// Arms the start countdown when the first human avatar spawns; web mode uses 30 seconds
        /// instead of the configured value.
        /// </summary>
        private void OnServerStarted()
        {
            if (_bWebMode)
            {
                totalDelayStartGameTime = 30;
            }
            currentDelayStartTime = totalDelayStartGameTime;

        }

        /// <summary>
        /// Counts down only while the value is positive and calls StartGame once it drops below
        /// zero. The value then stays negative, so each arming starts the game once; 8 seconds at
        /// 60 frames per second fire after about 480 frames.
        /// </summary>
        private void ConditionalUpdateServerStart()
        {
            if (currentDelayStartTime > 0)
            {
                currentDelayStartTime -= Time.deltaTime;
                if (currentDelayStartTime < 0)
                {
                    StartGame();
                }
            }
        }
        private void Update()
        {
            ConditionalUpdateServerStart();
        }
        #endregion


        protected virtual void ConditionalGenerateAIData(int inMaxPlayerCount)
        {

        }

        /// <summary>
        /// Server-side record for one account: its pre-spawned avatar, the connection controlling
        /// it, if any, and the simulator ID assigned at spawn.
        /// </summary>
        class PlayerAvatarSession
        {
            public bool bPlayerControlling = false;
            public GameObject spawnedAvatar;
            public NetworkConnection conn;
            public int worldSimulatorID;
        }

        /// <summary>
        /// Keyed by avatar ID; entries are added at spawn and kept after disconnects, so the
        /// account can reconnect.
        /// </summary>
        Dictionary<string, PlayerAvatarSession> spawnedPlayerIDAvatarMap = new Dictionary<string, PlayerAvatarSession>();
        /// <summary>
        /// Maps connection IDs to world simulator IDs and is filled in OnServerAddPlayer.
        /// </summary>
        Dictionary<int, int> playerConnectionIDSimulatorIDMap = new Dictionary<int, int>();

        protected virtual void SendLoginResultToClient(NetworkConnection conn, string avatarID, bool bSuccess)
        {

        }
        private bool HasGameStarted()
        {
            return hasGameStarted;
        }
        /// <summary>
        /// Handles the LoginMsg a client sends in OnClientConnect. A login is refused when the
        /// player count equals MaxPlayerCount or the game has started, unless the account already
        /// has a spawned avatar. With 4 of 4 players, a new account gets false and a known one gets
        /// true.
        /// </summary>
        private void OnServerLogin(NetworkMessage netMsg)
        {
            LoginMsg loginMsg = netMsg.ReadMessage<LoginMsg>();
            Log("OnServerLogin " + netMsg.conn + " id:" + loginMsg.account +" fin");
            bool bSuccess = true;
            if (numPlayers == MaxPlayerCount || HasGameStarted())
            {
                bSuccess =false;
                    
                PlayerAvatarSession session = null;
                if (spawnedPlayerIDAvatarMap.TryGetValue(loginMsg.account, out session))
                {
                    if(session.bPlayerControlling)
                    {
                        session.bPlayerControlling = true;
                    }
                    bSuccess = true;
                }
            }

            SendLoginResultToClient(netMsg.conn, loginMsg.account, bSuccess);
        }

        /// <summary>
        /// Also true when a player count was given on the command line, even before any human
        /// avatar exists.
        /// </summary>
        public bool HasHumanPlayer()
        {
            return currentHumanPlayerCount > 0 || MatchPlayerNum > 0;
        }
        protected virtual List<string> GetHumanPlayerAvatarIDs()
        {
            return null;
        }

        /// <summary>
        /// The server flag is set before the base call; AI data is then generated and the login
        /// handler is registered.
        /// </summary>
        public override void OnStartServer()
        {
            _isServer = true;
            base.OnStartServer();

            ConditionalGenerateAIData(MaxPlayerCount);

            NetworkServer.RegisterHandler(LoginMsg.MsgId, OnServerLogin);
            StartCoroutine(DelaySpawnGameRuleOnServer());
        }

        /// <summary>
        /// One end-of-frame after the server starts, spawns the game rule and an avatar for each ID
        /// from GetHumanPlayerAvatarIDs; a null list spawns no avatars.
        /// </summary>
        private System.Collections.IEnumerator DelaySpawnGameRuleOnServer()
        {
            yield return new WaitForEndOfFrame();

            SpawnGameRule();

            List<string> avatarIDs = GetHumanPlayerAvatarIDs();
            if(avatarIDs != null)
            {
                foreach(string id in avatarIDs)
                {
                    SpawnHumanPlayerByAvatarID(id);
                }
            }
        }

        int currentHumanPlayerCount = 0;
        const float allPlayerReadyWaitingTime = 5f;
        public override void OnStopServer()
        {
            base.OnStopServer();
            _isServer = false;
        }

        /// <summary>
        /// True in single mode or before any client exists; otherwise it follows the stored
        /// client's isConnected.
        /// </summary>
        public bool IsConnectedToGameServer()
        {
            return bSingleMode || (clientToGameServer == null || clientToGameServer.isConnected);
        }

        NetworkClient clientToGameServer;
        public override void OnStartClient(NetworkClient client)
        {
            Log("OnStartClient");
            
            clientToGameServer = client;

            _isClient = true;
            base.OnStartClient(client);
        }

        /// <summary>
        /// Address and port are set first because StartClient connects using the values in effect
        /// when it is called.
        /// </summary>
        public void StartClientInReconnectionWithHUD(string lastClientAddress, int lastClientPort)
        {
            networkAddress = lastClientAddress;
            networkPort = lastClientPort;
            clientToGameServer = StartClient();
        }

        public event System.Action onFinishGame;

        bool bHasGameFinished = false;
        /// <summary>
        /// onFinishGame subscribers are called once and then cleared, as with onStartGame.
        /// </summary>
        public void FinishGame()
        {
            bHasGameFinished = true;

            if (onFinishGame != null)
            {
                onFinishGame();

                onFinishGame = null;
            }
        }

        public bool HasGameFinished()
        {
            return bHasGameFinished;
        }

        /// <summary>
        /// Stopping the client always finishes the game.
        /// </summary>
        public override void OnStopClient()
        {
            base.OnStopClient();
            _isClient = false;
            Log("OnStopClient");
            FinishGame();
        }

        protected virtual void SyncPlayerInfoToAllClients(NetworkConnection conn, NetworkInstanceId NetID)
        {

        }

        /// <summary>
        /// Sends the avatar ID as the extra message of an AddPlayer request with controller ID 0;
        /// OnServerAddPlayer reads it back as a LoginMsg.
        /// </summary>
        protected void ClientRequestToSpawnPlayer(string avatarID)
        {
            LoginMsg msg = new LoginMsg();
            msg.account = avatarID;
            
            ClientScene.AddPlayer(client.connection, 0, msg);
        }
        /// <summary>
        /// Keys are connection IDs from OnServerAddPlayer; an unknown key returns 0 because
        /// TryGetValue sets the out value to its default.
        /// </summary>
        public int GetWorldSimulatorIDByNetID(int inNetID)
        {
            int ret = 0;
            playerConnectionIDSimulatorIDMap.TryGetValue(inNetID, out ret);
            return ret;
        }

        int currentSimulatorID = -1;
        /// <summary>
        /// Hands out -1, -2, -3 and so on: the post-decrement returns the current value, then
        /// lowers the counter for the next call.
        /// </summary>
        public int AssignPlayerSimulatorID(GameObject player)
        {
            return currentSimulatorID--;
        }

        /// <summary>
        /// The first human avatar arms the start countdown, and reaching MatchPlayerNum shortens it
        /// to 5 seconds. That check comes after OnServerStarted, so it wins when both happen at
        /// once, as with MatchPlayerNum 1. A repeated avatar ID overwrites the earlier session
        /// entry.
        /// </summary>
        private void SpawnHumanPlayerByAvatarID(string avatarID)
        {
            currentHumanPlayerCount++;
            if (currentHumanPlayerCount == 1)
            {
                OnServerStarted();
            }
            if (currentHumanPlayerCount == MatchPlayerNum)
            {
                currentDelayStartTime = allPlayerReadyWaitingTime;
            }

            GameObject go = SpawnPlayer(playerPrefab, avatarID, GetPlayerRootTransform());

            NetworkServer.Spawn(go);

            PlayerAvatarSession session = new PlayerAvatarSession();
            session.bPlayerControlling = true;
            session.spawnedAvatar = go;
            session.worldSimulatorID = AssignPlayerSimulatorID(go);
            spawnedPlayerIDAvatarMap[avatarID] = session;
        }

        public System.Action<int> onPlayerConnectOrDisconnect;
         
        /// <summary>
        /// Attaches the connecting player to the avatar already spawned for its account instead of
        /// creating one, and records its simulator ID under the connection ID. An unknown account
        /// is logged as an error, and foundGo stays null.
        /// </summary>
        public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader)
        {
            LoginMsg loginMsg = extraMessageReader.ReadMessage<LoginMsg>();
            Log("loginmsg.account="+loginMsg.account);
            PlayerAvatarSession session = null;
            GameObject foundGo = null;
            if (spawnedPlayerIDAvatarMap.TryGetValue(loginMsg.account, out session))
            {
                session.bPlayerControlling = true;
                session.conn = conn;
                playerConnectionIDSimulatorIDMap[conn.connectionId] = session.worldSimulatorID;
                foundGo = session.spawnedAvatar;
            }
            else
            {
                Debug.LogError("failed to find spawned avatar for: " + loginMsg.account);
            }

            if (onPlayerConnectOrDisconnect != null)
            {
                onPlayerConnectOrDisconnect(conn.connectionId);
            }
            NetworkServer.AddPlayerForConnection(conn, foundGo, playerControllerId);
        }

        /// <summary>
        /// Reads the ID from the first player controller's IAvatarWithID; returns an empty string
        /// when there is no controller or no such component.
        /// </summary>
        static string GetUserIDByConnnection(NetworkConnection connection)
        {
            if (connection.playerControllers.Count == 0)
            {
                return string.Empty;
            }
            IAvatarWithID avatarWithID = connection.playerControllers[0].gameObject.GetComponent<IAvatarWithID>();
            if (avatarWithID != null)
            {
                return avatarWithID.GetAvatarID();
            }
            return string.Empty;
        }

        /// <summary>
        /// Linear search over all sessions by connection reference; returns null when no session
        /// uses this connection.
        /// </summary>
        private PlayerAvatarSession GetPlayerSessionByConnection(NetworkConnection connection)
        {
            foreach (PlayerAvatarSession session in spawnedPlayerIDAvatarMap.Values)
            {
                if (session.conn == connection)
                {
                    return session;
                }
            }
            return null;
        }

        /// <summary>
        /// Only marks the session as not controlled; the session and its avatar stay in the map, so
        /// OnServerLogin still accepts that account later.
        /// </summary>
        public override void OnServerDisconnect(NetworkConnection conn)
        {
            string userId = GetUserIDByConnnection(conn);
            PlayerAvatarSession session = GetPlayerSessionByConnection(conn);
            if (session != null)
            {
                session.bPlayerControlling = false;
            }
            if (onPlayerConnectOrDisconnect != null)
            {
                onPlayerConnectOrDisconnect(conn.connectionId);
            }
        }

        protected string SelfUserId;
        protected virtual void SendPlayerData()
        {
        }
        protected virtual string GetAvatarID() { return ""; }
        public event System.Action onClientConnected;
        /// <summary>
        /// Raises onClientConnected, reads the avatar ID, sends player data only for clients not
        /// started automatically, sends the LoginMsg handled by OnServerLogin, then marks the
        /// connection ready.
        /// </summary>
        public override void OnClientConnect(NetworkConnection conn)
        {
            if (onClientConnected != null)
            {
                onClientConnected();
            }
            SelfUserId = GetAvatarID();
            if (SelfUserId == null)
            {
                Log("selfuserid is null!");
            }
            else
            {
                Log("OnClientConnect " + SelfUserId);
            }

            if (!bAutoStartClient)
            {
                SendPlayerData();
            }
            LoginMsg loginMsg = new LoginMsg();
            loginMsg.account = SelfUserId;
            client.connection.Send(LoginMsg.MsgId, loginMsg);
            Log("OnClientConnect, account=" + loginMsg.account);
            ClientScene.Ready(conn);
        }

        /// <summary>
        /// After shutting down client, server and manager networking, clears the static instance
        /// and spawn handler so a later manager does not see this one's state.
        /// </summary>
        protected virtual void OnDestroy()
        {
            SNMInstance = null;

            NetworkClient.ShutdownAll();
            NetworkServer.Shutdown();
            NetworkManager.Shutdown();


            FlushResources();

            onGetPlayerSpawnTransform = null;
        }

        /// <summary>
        /// Outside editor mode, destroys the player prefab and all spawn prefabs as assets, since
        /// DestroyImmediate is called with allowDestroyingAssets true. bInEditorMode stays false
        /// unless a subclass sets it.
        /// </summary>
        void FlushResources()
        {
            if (!bInEditorMode)
            {
                UnityEngine.Object.DestroyImmediate(playerPrefab, true);
                foreach (GameObject spn in spawnPrefabs)
                {
                    UnityEngine.Object.DestroyImmediate(spn, true);
                }
            }
        }
        #endregion
    }
}
