/*
 * Supplies the game-side objects that the networking and physics library works with: a game rule
 * that logs the start, a body that registers its rigidbody with the world simulator and keeps a
 * saveable jump state, a player that turns scripted input into velocity, and a host network
 * manager. On each frame in which the manager counts as a client, the player builds a MoveInput
 * and passes it to the world simulator under its net id, and HandleByInputState applies such input
 * to the rigidbody. The statics ExamplePlayer.visual and ExampleBody.replayedFrames are shared
 * state: visual must be assigned before any player starts, and replayedFrames is counted by every
 * body and cleared by the manager. The manager records the frame carried by incoming server
 * states, hands them to MergeServerResult, and reports on a later world late update whether frames
 * were replayed.
 */
using System.Collections.Generic;
using SOLROREL.Network;
using SOLROREL.Physics;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLROREL.Example
{
    // The game's part: the classes that the library asks its caller for.

    public class ExampleGameRule : MonoBehaviour, IGameRule
    {
        public void StartGame()
        {
            Debug.Log("game rule: the game starts at " + Time.time.ToString("F2") + " s");
        }
    }

    /// <summary>
    /// Carries only a direction; HandleByInputState casts every InputState it receives to this
    /// type, so any other subclass arriving there throws an InvalidCastException.
    /// </summary>
    public class MoveInput : InputState
    {
        public Vector3 direction;
    }

    /// <summary>
    /// A body of the world simulator; its id is its net id.
    /// </summary>
    public class ExampleBody : MonoBehaviour, IWorldStepSimulator, IJumpable
    {
        /// <summary>
        /// Static, so it is shared by every body: each OnRedoStepSimulate call on any body adds
        /// one, and only ReportMerge sets it back to zero.
        /// </summary>
        public static int replayedFrames;
        int jumpState;
        float secondJumpDegree;

        public int GetID()
        {
            // The network id narrowed to int is the key this body uses with the world simulator,
            // as in CacheForce and HandleByInputState.
            return (int)GetComponent<NetworkIdentity>().netId.Value;
        }

        protected virtual void Start()
        {
            // Virtual so that ExamplePlayer can extend it; the override calls this first, so the
            // player's rigidbody is registered before the upward force is cached for it.
            WorldSimulatorBase.WSBInstance.AddCollisionObject(GetComponent<Rigidbody>());
        }

        public virtual void OnWorldStepSimulate(int frame)
        {
        }

        public void OnRedoStepSimulate(int frame)
        {
            replayedFrames++;
        }

        public void ForceSetTransformInfo(Vector3 loc, Quaternion rot)
        {
            transform.position = loc;
            transform.rotation = rot;
        }

        /// <summary>
        /// Copies the two fields out through the ref parameters; RestoreJumpState writes the same
        /// pair back, so a caller can save and roll back this body's jump state.
        /// </summary>
        public void TakeJumpState(ref int jumpState, ref float totalSecondJumpDegree)
        {
            jumpState = this.jumpState;
            totalSecondJumpDegree = secondJumpDegree;
        }

        public void RestoreJumpState(int jumpState, float totalSecondJumpDegree)
        {
            this.jumpState = jumpState;
            secondJumpDegree = totalSecondJumpDegree;
        }
    }

    public class ExamplePlayer : ExampleBody, IAvatarWithID, IStartTransformSavable, IInputStateHandler
    {
        /// <summary>
        /// Dereferenced in Start and OnWorldStepSimulate with no null check, so it must be set
        /// before the first player starts; Program assigns it before its first Engine.Step.
        /// </summary>
        public static ClientSimulator visual;
        /// <summary>
        /// Overwritten by each player whose Start runs, so with several players it holds the last
        /// one to start.
        /// </summary>
        public static ExamplePlayer local;
        public float speed = 2f;
        string avatarID;
        Vector3 startPos;
        Quaternion startRot;

        public string GetAvatarID() { return avatarID; }
        public void SetAvatarID(string id) { avatarID = id; }

        public void SaveStartPos(Vector3 inPos, Quaternion inRot)
        {
            startPos = inPos;
            startRot = inRot;
        }

        public void ResetToStartPos()
        {
            transform.position = startPos;
            transform.rotation = startRot;
        }

        protected override void Start()
        {
            base.Start();
            local = this;
            Debug.Log("player " + avatarID + " spawned at " + transform.position + ", start pose saved: " + startPos + " " + startRot);
            // The visual is linked to this object before it is reset to this transform, so both
            // refer to the spawned pose.
            visual.RealGameObj = gameObject;
            visual.ResetToTarget(transform);
            // One push upward; there is no gravity to bring it down.
            WorldSimulatorBase.WSBInstance.CacheForce(GetID(), new Vector3(0f, 1f, 0f));
        }

        void Update()
        {
            if (SingleNetworkManager.SNMInstance.ConsiderAsClient())
            {
                MoveInput input = new MoveInput();
                // Scripted input: before 1.5 s the direction is (1, 0, 0), afterwards (0, 0, 1).
                input.direction = Time.time < 1.5f ? Vector3.right : new Vector3(0f, 0f, 1f);
                WorldSimulatorBase.WSBInstance.HandleByInputState(GetID(), input);
            }
        }

        public void HandleByInputState(InputState state)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            Vector3 direction = ((MoveInput)state).direction;
            // Only x and z are replaced and the current y is kept, so the cached upward push
            // survives; with speed 2 and direction (1, 0, 0) the velocity becomes (2, y, 0).
            body.velocity = new Vector3(direction.x * speed, body.velocity.y, direction.z * speed);
        }

        public override void OnWorldStepSimulate(int frame)
        {
            visual.ClientSimulateReceiveBulletPhysicsState();
        }
    }

    /// <summary>
    /// The host's manager: its resources are ready, its one human player is "p1", and a login that
    /// succeeds asks for that player.
    /// </summary>
    public class ExampleNetworkManager : SingleNetworkManager
    {
        /// <summary>
        /// Minus one means no server state is waiting to be reported; any other value is the client
        /// frame of the last received state.
        /// </summary>
        int mergingFrame = -1;

        protected override void Start()
        {
            // Both fields are set before base.Start, so they are already in place when the base
            // start-up runs.
            bResourceComplete = true;
            onLog = Debug.Log;
            base.Start();
        }

        /// <summary>
        /// The single avatar id here matches the SingleModeLocalPlayerID that Program gives the
        /// manager.
        /// </summary>
        protected override List<string> GetHumanPlayerAvatarIDs() { return new List<string> { "p1" }; }
        protected override string GetAvatarID() { return "p1"; }

        protected override void SendLoginResultToClient(NetworkConnection conn, string avatarID, bool bSuccess)
        {
            Debug.Log("login of " + avatarID + (bSuccess ? " accepted" : " refused"));
            if (bSuccess)
            {
                // Only an accepted login asks for a player; a refused one is just logged.
                ClientRequestToSpawnPlayer(avatarID);
            }
        }

        protected override void PreStartServer()
        {
            StartServer();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // A slow crate beside the player.
            GameObject crate = new GameObject("Crate");
            // Deactivated before its components are added, so all of them, including the initial x
            // velocity of 0.5, are in place before the object wakes.
            crate.SetActive(false);
            crate.AddComponent<Rigidbody>().velocity = new Vector3(0.5f, 0f, 0f);
            crate.AddComponent<BoxCollider>();
            crate.AddComponent<NetworkIdentity>();
            crate.AddComponent<ExampleBody>();
            NetworkServer.Spawn(crate);
        }

        public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId, NetworkReader extraMessageReader)
        {
            base.OnServerAddPlayer(conn, playerControllerId, extraMessageReader);
            // Reads the first player controller, so it relies on the base call having added a
            // player to this connection; with none it throws.
            Debug.Log("player " + conn.playerControllers[0].gameObject.GetComponent<IAvatarWithID>().GetAvatarID() + " added to connection " + conn.connectionId);
        }

        public override void OnStartClient(NetworkClient client)
        {
            base.OnStartClient(client);
            client.RegisterHandler(CollisionObjectStateMsg.MsgId, OnObjectStates);
            // Subscribed on client start, so merge reports only happen where a client runs.
            WorldSimulatorBase.WSBInstance.OnWorldLateUpdateDel += ReportMerge;
        }

        void OnObjectStates(NetworkMessage netMsg)
        {
            CollisionObjectStateMsg msg = netMsg.ReadMessage<CollisionObjectStateMsg>();
            foreach (KeyValuePair<int, ObjectStateInfo> state in msg.coStates)
            {
                // Overwritten for each entry, so when one message carries several bodies the frame
                // of the last entry enumerated is the one reported.
                mergingFrame = state.Value.PhysicsState.clientIndex;
                Debug.Log("state of body " + state.Key + " at frame " + mergingFrame + ": " + state.Value.PhysicsState.position);
            }
            WorldSimulatorBase.WSBInstance.MergeServerResult(msg.coStates);
        }

        void ReportMerge()
        {
            // Waits until the client has moved past the merged frame: for states of frame 40,
            // nothing is logged until clientGameFrameIndex reaches 41; then the replay count is
            // reported and both values are reset.
            if (mergingFrame >= 0 && WorldSimulatorBase.WSBInstance.clientGameFrameIndex > mergingFrame)
            {
                Debug.Log("merged frame " + mergingFrame + (ExampleBody.replayedFrames > 0 ? ": rewound, " + ExampleBody.replayedFrames + " frames replayed" : ": good"));
                mergingFrame = -1;
                ExampleBody.replayedFrames = 0;
            }
        }
    }
}
