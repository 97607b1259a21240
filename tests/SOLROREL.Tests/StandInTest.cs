/*
 * Supplies the game-side classes the library calls through its interfaces, plus a base class that
 * resets the engine around each test and builds scenes. StartScene configures an inactive manager
 * with rule and player prefabs and a spawn callback, activates it, adds the world simulator and
 * runs one frame. Body then registers bodies with that world and keeps the player frame state it
 * returns. Recorder fields on the test bodies let tests compare frames, inputs and jump states
 * with what the library passed in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SOLROREL.Network;
using SOLROREL.Physics;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.StandIn;
using Xunit;

namespace SOLROREL.Tests
{
    // The game's part, as the example plays it: the classes the library asks its caller for.

    public class TestInput : InputState
    {
    }

    /// <summary>
    /// Records that the library started the game.
    /// </summary>
    public class TestRule : MonoBehaviour, IGameRule
    {
        public bool started;
        public void StartGame() { started = true; }
    }

    /// <summary>
    /// Records each world step and replay frame, gives its optional visual one state per step, and
    /// exchanges its jump state with physics state recording and restore.
    /// </summary>
    public class TestBody : MonoBehaviour, IWorldStepSimulator, IJumpable
    {
        public int id;
        public ClientSimulator visual;
        public List<int> steppedFrames = new List<int>();
        public List<int> redoFrames = new List<int>();
        public int jumpState;
        public float jumpDegree;

        public int GetID() { return id; }

        /// <summary>
        /// Runs once per world step; the visual receives a state only while one is attached.
        /// </summary>
        public void OnWorldStepSimulate(int frame)
        {
            steppedFrames.Add(frame);
            if (visual != null)
            {
                visual.ClientSimulateReceiveBulletPhysicsState();
            }
        }

        public void OnRedoStepSimulate(int frame) { redoFrames.Add(frame); }
        public void ForceSetTransformInfo(Vector3 loc, Quaternion rot) { }

        /// <summary>
        /// Copies out the stored values so recorded physics states carry them; RestoreJumpState
        /// writes them back.
        /// </summary>
        public void TakeJumpState(ref int jumpState, ref float totalSecondJumpDegree)
        {
            jumpState = this.jumpState;
            totalSecondJumpDegree = jumpDegree;
        }

        public void RestoreJumpState(int jumpState, float totalSecondJumpDegree)
        {
            this.jumpState = jumpState;
            jumpDegree = totalSecondJumpDegree;
        }
    }

    public class TestPlayer : TestBody, IInputStateHandler, IAvatarWithID, IStartTransformSavable
    {
        // Each handled input with the frame it was handled on.
        public List<KeyValuePair<int, InputState>> handled = new List<KeyValuePair<int, InputState>>();
        public string avatarID;
        public Vector3 savedPos;

        /// <summary>
        /// Stamps each input with the current frame, read from the shared simulator instance.
        /// </summary>
        public void HandleByInputState(InputState state)
        {
            handled.Add(new KeyValuePair<int, InputState>(WorldSimulatorBase.WSBInstance.clientGameFrameIndex, state));
        }

        public string GetAvatarID() { return avatarID; }
        public void SetAvatarID(string id) { avatarID = id; }
        public void SaveStartPos(Vector3 inPos, Quaternion inRot) { savedPos = inPos; }
        public void ResetToStartPos() { }
    }

    /// <summary>
    /// A manager whose only human avatar is p1; a successful login leads straight to a spawn
    /// request.
    /// </summary>
    public class TestManager : SingleNetworkManager
    {
        public List<string> humans = new List<string> { "p1" };
        public List<string> logins = new List<string>();

        /// <summary>
        /// Write-only bridge to the protected bResourceComplete flag.
        /// </summary>
        public bool resourceComplete { set { bResourceComplete = value; } }

        protected override List<string> GetHumanPlayerAvatarIDs() { return humans; }
        protected override string GetAvatarID() { return "p1"; }
        /// <summary>
        /// Starting the server is the whole pre-start step.
        /// </summary>
        protected override void PreStartServer() { StartServer(); }

        protected override void SendLoginResultToClient(NetworkConnection conn, string avatarID, bool bSuccess)
        {
            logins.Add(avatarID + (bSuccess ? " accepted" : " refused"));
            if (bSuccess)
            {
                ClientRequestToSpawnPlayer(avatarID);
            }
        }
    }

    /// <summary>
    /// Each test starts from a clean stand-in and builds its scene as the example does.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected static readonly Vector3 spawnPoint = new Vector3(2f, 0f, 3f);
        protected TestManager manager;
        protected WorldSimulatorBase world;
        protected ClientPlayerFrameState playerState;

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test
        /// starts and ends on a reset engine.
        /// </summary>
        protected StandInTest()
        {
            Engine.Reset();
        }

        public void Dispose()
        {
            Engine.Reset();
        }

        /// <summary>
        /// A manager (single without a HUD) with its rule and player prefabs and a spawn point, then
        /// the world simulator; runs the first frame.
        /// </summary>
        protected void StartScene(bool hud, bool resourceComplete = false, params string[] args)
        {
            // Command-line arguments are set before the manager is activated.
            SingleNetworkManager.DebugCommandLineArgs = args;
            GameObject rule = Engine.CreatePrefab("Rule");
            rule.AddComponent<NetworkIdentity>();
            rule.AddComponent<TestRule>();
            GameObject player = Engine.CreatePrefab("Player");
            player.AddComponent<Rigidbody>();
            player.AddComponent<NetworkIdentity>();
            player.AddComponent<TestPlayer>();

            GameObject go = new GameObject("Manager");
            // Kept inactive until every field is set, because Unity defers Awake on an inactive
            // object until it is activated.
            go.SetActive(false);
            if (hud)
            {
                go.AddComponent<NetworkManagerHUD>();
            }
            manager = go.AddComponent<TestManager>();
            // The rule prefab field is not public, so it is set by reflection.
            typeof(SingleNetworkManager).GetField("gameRuleGOPrefab", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, rule);
            manager.playerPrefab = player;
            manager.SingleModeLocalPlayerID = "p1";
            manager.resourceComplete = resourceComplete;
            // Every player spawns at spawnPoint with no rotation.
            SingleNetworkManager.RegisterOnGetPlayerSpawnTransform((string id, out Vector3 pos, out Quaternion rot) =>
            {
                pos = spawnPoint;
                rot = Quaternion.identity;
            });
            go.SetActive(true);
            // Created after the manager is active, then one frame runs so both have started.
            world = new GameObject("World").AddComponent<WorldSimulatorBase>();
            Engine.Step();
        }

        /// <summary>
        /// A scene body with a unit box, registered with the world simulator.
        /// </summary>
        protected T Body<T>(int id, Vector3 position, string tag = "Untagged") where T : TestBody
        {
            GameObject go = new GameObject("Body" + id);
            go.tag = tag;
            go.transform.position = position;
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<NetworkIdentity>();
            T body = go.AddComponent<T>();
            body.id = id;
            // The previous playerState is kept when AddCollisionObject returns null, so it holds
            // the last non-null result.
            playerState = world.AddCollisionObject(go.GetComponent<Rigidbody>()) ?? playerState;
            return body;
        }

        protected static void Steps(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Step();
            }
        }

        /// <summary>
        /// What the stand-in's log printed while run ran.
        /// </summary>
        protected static string Log(Action run)
        {
            // Console output goes to a buffer and is restored in finally, even when run throws.
            System.IO.TextWriter console = Console.Out;
            System.IO.StringWriter log = new System.IO.StringWriter();
            Console.SetOut(log);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        protected static T Find<T>()
        {
            // Only root objects are searched, and default is returned when none has the component.
            foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            {
                T found = root.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        protected static BulletPhysicsState State(int frame, Vector3 position, Vector3 velocity, Vector3 spin)
        {
            // Built without a rigidbody, so the fields are filled by hand, with rotation fixed at
            // identity.
            BulletPhysicsState state = new BulletPhysicsState(null);
            state.clientIndex = frame;
            state.position = position;
            state.rotation = Quaternion.identity;
            state.linearVelocity = velocity;
            state.angularVelocity = spin;
            return state;
        }

        /// <summary>
        /// Compares by the length of the difference, within 0.001 unless given.
        /// </summary>
        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude < tolerance, string.Format("expected ({0}, {1}, {2}), got ({3}, {4}, {5})", expected.x, expected.y, expected.z, actual.x, actual.y, actual.z));
        }
    }
}
