/*
 * Builds the example scene in code and drives it frame by frame through Engine.Step, or runs a
 * ping test instead. The mode comes from the first argument unless that argument starts with a
 * dash. A scene gets a game-rule prefab, a player prefab, a spawn point, a network manager (the
 * example subclass with a HUD for host, the library's own manager for single), a world simulator,
 * a DLL check component and the player's visual. Single mode then steps a fixed number of frames
 * while logging positions, and host mode starts a host and stops it one second after the game
 * starts.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading;
using SOLROREL.Network;
using SOLROREL.Physics;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.StandIn;

namespace SOLROREL.Example
{
    /// <summary>
    /// The engine's part: builds the scene as a scene file would and runs the stand-in's player loop.
    /// Modes: single (the default), host, ping ADDRESS [COUNT]. The other arguments reach
    /// SingleNetworkManager through the command line.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // A leading flag counts as no mode: "-batchmode" alone gives single, "host" gives
            // host, and "ping" without an address falls through to the usage text with exit code
            // 1.
            string mode = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : "single";
            if (mode == "ping" && args.Length > 1)
            {
                // COUNT defaults to 4; a value that is not an integer makes int.Parse throw and
                // ends the program.
                RunPing(args[1], args.Length > 2 ? int.Parse(args[2]) : 4);
            }
            else if (mode == "single" || mode == "host")
            {
                RunScene(mode == "host");
            }
            else
            {
                Console.WriteLine("usage: Example.exe [single | host | ping ADDRESS [COUNT]] [-batchmode] [-autoquit] [-quicktest] [-forceclient] [-playernum=N]");
                return 1;
            }
            return 0;
        }

        static void RunPing(string address, int count)
        {
            Ping ping = Ping.NewPing(address, count);
            // Polls every 10 ms until the ping reports done; the thread does nothing else
            // meanwhile.
            while (!ping.isDone)
            {
                Thread.Sleep(10);
            }
            Console.WriteLine("average ping time to " + address + ": " + ping.averagePingTime + " ms");
            IPHostEntry entry = ping.GetEndPointFormHostName("localhost", 2000);
            // A null entry from the lookup is printed as "no answer" instead of being
            // dereferenced.
            Console.WriteLine("localhost: " + (entry == null ? "no answer" : string.Join(", ", (object[])entry.AddressList)));
            Console.WriteLine("reverse lookup of " + address + ": " + ping.GetReverseDNS(address, 2000));
        }

        /// <summary>
        /// An inactive object gets its components and fields before it wakes, as from a scene file.
        /// </summary>
        static GameObject Loading(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        static void RunScene(bool host)
        {
            // Prefabs are created outside the scene, so they receive no messages and serve only as
            // templates for spawning.
            GameObject rulePrefab = Engine.CreatePrefab("GameRule");
            rulePrefab.AddComponent<NetworkIdentity>();
            rulePrefab.AddComponent<ExampleGameRule>();

            GameObject playerPrefab = Engine.CreatePrefab("Player");
            playerPrefab.tag = "Player";
            playerPrefab.AddComponent<Rigidbody>();
            playerPrefab.AddComponent<BoxCollider>();
            playerPrefab.AddComponent<NetworkIdentity>();
            playerPrefab.AddComponent<ExamplePlayer>();

            GameObject spawnPoint = new GameObject("SpawnPoint");
            spawnPoint.transform.position = new Vector3(2f, 0f, 3f);
            spawnPoint.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);

            GameObject managerGO = Loading("NetworkManager");
            SingleNetworkManager manager;
            if (host)
            {
                managerGO.AddComponent<NetworkManagerHUD>();
                manager = managerGO.AddComponent<ExampleNetworkManager>();
            }
            else
            {
                manager = managerGO.AddComponent<SingleNetworkManager>();
            }
            // gameRuleGOPrefab is non-public, so it is set by reflection; if no such instance
            // field existed, GetField would return null and SetValue would throw.
            typeof(SingleNetworkManager).GetField("gameRuleGOPrefab", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, rulePrefab);
            manager.playerPrefab = playerPrefab;
            manager.SingleModeLocalPlayerID = "p1";
            // Every avatar gets the same spawn pose, (2, 0, 3) turned 90 degrees about the up
            // axis; avatarGUID is ignored.
            SingleNetworkManager.RegisterOnGetPlayerSpawnTransform((string avatarGUID, out Vector3 playerPos, out Quaternion playerRot) =>
            {
                playerPos = spawnPoint.transform.position;
                playerRot = spawnPoint.transform.rotation;
            });
            bool started = false;
            manager.onStartGame += () => started = true;
            manager.onFinishGame += () => Debug.Log("game finished");
            manager.onPlayerConnectOrDisconnect += id => Debug.Log("connection " + id + ": player connected or disconnected");
            // Activated only after its fields and event handlers are set, so they are already in
            // place when the manager wakes.
            managerGO.SetActive(true);

            new GameObject("WorldSimulator").AddComponent<WorldSimulatorBase>();

            GameObject dllCheck = Loading("DllCheck");
            TestSOLRORELDll test = dllCheck.AddComponent<TestSOLRORELDll>();
            test.stringProperty = "from the example scene";
            test.printInterval = 1f;
            dllCheck.SetActive(true);

            // Assigned before the first Engine.Step, which is where the player's Start, reading
            // this field, can first run.
            ExamplePlayer.visual = new GameObject("PlayerVisual").AddComponent<ClientSimulator>();

            if (!host)
            {
                // Stops early if Engine.Step returns false; time advances 0.02 s per step, so 150
                // frames are 3 s, and every 25th frame (0.5 s) the player's real and shown
                // positions are logged.
                for (int frame = 1; frame <= 150 && Engine.Step(); frame++)
                {
                    if (frame % 25 == 0 && ExamplePlayer.local != null)
                    {
                        Debug.Log("t=" + Time.time.ToString("F2") + " player at " + ExamplePlayer.local.transform.position + ", shown at " + ExamplePlayer.visual.transform.position);
                    }
                }
                return;
            }

            // The first step has already sent Start to every live component, so a host is started
            // only if nothing started a server or client during that step.
            if (Engine.Step() && !NetworkServer.active && !NetworkClient.active)
            {
                // What the HUD's LAN Host button does.
                manager.StartHost();
            }
            // The 60 s default is replaced once, on the first frame that sees the game started: a
            // start seen at 0.40 s makes the loop end at 1.40 s.
            float stopAt = 60f;
            while (Engine.Step() && Time.time < stopAt)
            {
                if (started && stopAt == 60f)
                {
                    stopAt = Time.time + 1f;
                }
            }
            // Runs only when the time limit ended the loop, not after Application.Quit; the extra
            // step lets the frame after shutdown run.
            if (Time.time >= stopAt)
            {
                manager.StopHost();
                Engine.Step();
            }
            Debug.Log("the example ends at " + Time.time.ToString("F2") + " s");
        }
    }
}
