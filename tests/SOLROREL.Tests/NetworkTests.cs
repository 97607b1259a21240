using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using SOLROREL.Network;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLROREL.Tests
{
    public class NetworkTests : StandInTest
    {
        /// <summary>
        /// Polls at most 1000 times, 10 ms apart, so about 10 s, then asserts isDone; a ping that
        /// never ends fails the test instead of hanging it.
        /// </summary>
        static Ping Finished(Ping ping)
        {
            for (int i = 0; i < 1000 && !ping.isDone; i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(ping.isDone);
            return ping;
        }

        [Fact]
        public void PingAveragesLoopbackTimesOutASilentHostAndGivesMinusOneForANonAddress()
        {
            // Two pings to loopback must give a non-negative average.
            Assert.True(Finished(Ping.NewPing("127.0.0.1", 2)).averagePingTime >= 0);
            // A documentation address (RFC 5737) that no host answers.
            Assert.Equal(1000, Finished(Ping.NewPing("203.0.113.1", 1)).averagePingTime);
            // A host string that is not an address gives -1 rather than a timeout value.
            Assert.Equal(-1, Finished(Ping.NewPing("not an address", 1)).averagePingTime);
        }

        [Fact]
        public void NameLookupGivesAnIPv4Entry()
        {
            // Resolves localhost and requires at least one IPv4 address among the results.
            var entry = Finished(Ping.NewPing("127.0.0.1", 1)).GetEndPointFormHostName("localhost", 5000);
            Assert.Contains(entry.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        [Fact]
        public void PingPacketRefusesAWrongSizeAndSumsKnownWords()
        {
            Ping.IcmpPacket packet = new Ping.IcmpPacket { Type = 8, Identifier = 45, Data = new byte[24] };
            byte[] buffer = new byte[32];
            // 24 data bytes plus the 8-byte ICMP header need 32 bytes, so a size of 31 is refused
            // with -1.
            Assert.Equal(-1, Ping.Serialize(packet, buffer, 31, 24));
            Assert.Equal(32, Ping.Serialize(packet, buffer, 32, 24));
            // The type lands in byte 0 and the identifier at offset 4, in the byte order
            // BitConverter uses on this machine.
            Assert.Equal(8, buffer[0]);
            Assert.Equal(BitConverter.GetBytes((ushort)45), buffer.Skip(4).Take(2).ToArray());
            // An IPv4 header whose words carry past 16 bits; its checksum is 0xb861.
            ushort[] header = { 0x4500, 0x0073, 0x0000, 0x4000, 0x4011, 0x0000, 0xc0a8, 0x0001, 0xc0a8, 0x00c7 };
            // The second argument is the count of 16-bit words, 10 here.
            Assert.Equal(0xb861, Ping.checksum(header, header.Length));
        }

        [Fact]
        public void LaunchOptionsPickServerWithAHudAndSingleWithout()
        {
            // A HUD with -batchmode and -playernum=2 makes a server, not a single session,
            // expecting two players.
            StartScene(hud: true, resourceComplete: false, args: new[] { "-batchmode", "-playernum=2" });
            Assert.True(manager.isServer);
            Assert.False(manager.bSingleMode);
            Assert.Equal(2, manager.MatchPlayerNum);

            Engine.Reset();
            // Without a HUD and with no arguments the manager falls back to single mode.
            StartScene(hud: false);
            Assert.True(manager.bSingleMode);
            Assert.False(manager.isServer);
        }

        [Fact]
        public void AutoQuitQuitsAndForceClientStartsAClientOnceResourcesAreChecked()
        {
            StartScene(hud: true, resourceComplete: true, args: new[] { "-autoquit" });
            // With -autoquit the first step already returns false, which the test takes as the
            // quit.
            Assert.False(Engine.Step());

            Engine.Reset();
            StartScene(hud: true, resourceComplete: true, args: new[] { "-batchmode", "-forceclient" });
            Assert.False(NetworkServer.active);
            Assert.True(manager.isClient);
            Assert.False(manager.IsConnectedToGameServer());
            // Reconnecting makes a second NetworkClient; the first stays in allClients because
            // only NetworkClient.Shutdown removes an entry, so the count is 2.
            manager.OnClientReconnect();
            Assert.Equal(2, NetworkClient.allClients.Count);
        }

        [Fact]
        public void SingleSessionStartsTheGameAndSpawnsThePlayerThreeFramesIn()
        {
            StartScene(hud: false);
            bool onStartGame = false;
            manager.onStartGame += () => onStartGame = true;
            // After one step neither the rule has started nor a player exists; the second step
            // brings both.
            Steps(1);
            Assert.False(Find<TestRule>().started);
            Assert.Null(Find<TestPlayer>());
            Steps(1);

            Assert.True(Find<TestRule>().started);
            Assert.True(onStartGame);
            TestPlayer player = Find<TestPlayer>();
            // The player is placed at the spawn point and also saves it in savedPos.
            Assert.Equal(spawnPoint, player.transform.position);
            Assert.Equal(spawnPoint, player.savedPos);
            Assert.Equal("p1", player.GetAvatarID());
        }

        [Theory]
        [InlineData("-playernum=3", 30f)]
        [InlineData("-playernum=1", 5f)]
        public void ServerSpawnsItsHumansAndStartsTheGameAfterTheDelay(string playerNum, float delay)
        {
            StartScene(hud: true, resourceComplete: true, args: new[] { "-batchmode", playerNum });
            Steps(1);
            TestPlayer player = Find<TestPlayer>();
            Assert.Equal("p1", player.GetAvatarID());
            Assert.NotEqual(0u, player.GetComponent<NetworkIdentity>().netId.Value);

            // Stops 0.1 s short of the delay; if the fixed step were 0.02 s, a 30 s delay gives
            // RoundToInt(29.9 / 0.02) = 1495 steps. The 10 further steps must then carry the game
            // past the delay.
            Steps(Mathf.RoundToInt((delay - 0.1f) / Time.fixedDeltaTime));
            Assert.False(Find<TestRule>().started);
            Steps(10);
            Assert.True(Find<TestRule>().started);
        }

        [Fact]
        public void LoginBindsThePlayerAndStoppingTheClientFinishesTheGame()
        {
            int connectOrDisconnect = 0;
            bool finished = false;
            StartScene(hud: true);
            manager.onPlayerConnectOrDisconnect += id => connectOrDisconnect++;
            manager.onFinishGame += () => finished = true;
            manager.StartHost();
            // A message sent in one frame reaches its handler only in the next, so login,
            // add-player and spawn need several steps.
            Steps(4);

            Assert.Equal(new[] { "p1 accepted" }, manager.logins);
            TestPlayer player = Find<TestPlayer>();
            NetworkConnection conn = player.GetComponent<NetworkIdentity>().connectionToClient;
            Assert.Same(player.gameObject, conn.playerControllers[0].gameObject);
            Assert.Equal(1, manager.numPlayers);
            Assert.Equal(1, connectOrDisconnect);
            // The human player's connection maps to no world simulator, so the lookup gives -1.
            Assert.Equal(-1, manager.GetWorldSimulatorIDByNetID(conn.connectionId));

            // StopClient finishes the game and reports the disconnect at once, without a step.
            manager.StopClient();
            Assert.True(finished);
            Assert.Equal(2, connectOrDisconnect);

            // Reconnecting logs the same account in again, so the login log grows to two accepted
            // entries.
            manager.StartClientInReconnectionWithHUD("localhost", 7777);
            Steps(4);
            Assert.True(manager.IsConnectedToGameServer());
            Assert.Equal(new[] { "p1 accepted", "p1 accepted" }, manager.logins);
        }

        [Fact]
        public void StartedGameRefusesAnUnknownAccountAndAcceptsAKnownOne()
        {
            StartScene(hud: true);
            // Shortening the start delay to 0.15 s lets the ten steps below start the game.
            manager.totalDelayStartGameTime = 0.15f;
            manager.StartHost();
            Steps(10);
            Assert.True(Find<TestRule>().started);

            // Both logins are posted before one step; the expected log shows them handled in send
            // order, the unknown account refused even after the game has started.
            manager.client.connection.Send(LoginMsg.MsgId, new LoginMsg { account = "stranger" });
            manager.client.connection.Send(LoginMsg.MsgId, new LoginMsg { account = "p1" });
            Steps(1);
            Assert.Equal(new[] { "p1 accepted", "stranger refused", "p1 accepted" }, manager.logins);
        }

        /// <summary>
        /// Score carries its own id through IStructWithID, which the helper sets.
        /// </summary>
        public struct Score : IStructWithID
        {
            public int id, points;
            public void SetID(int inID) { id = inID; }
            public int GetID() { return id; }
        }

        public class ScoreList : SyncListStruct<Score>
        {
        }

        class ScoreHelper : SyncStructListHelper<Score, ScoreList>
        {
            public ScoreHelper(int id, ScoreList list) : base(id, list, true) { }

            public void Set(int points)
            {
                // Changes the helper's own copy of the struct; ServerSyncDataToClient then writes
                // that copy back into the list.
                _toSyncStruct.points = points;
                ServerSyncDataToClient();
            }
        }

        [Fact]
        public void SyncStructListHelperAddsItsStructAndWritesUpdatesBack()
        {
            ScoreList list = new ScoreList();
            list.Add(new Score());
            // Constructing the helper appends a new Score with id 7, so it sits at index 1 after
            // the existing entry.
            ScoreHelper helper = new ScoreHelper(7, list);
            Assert.Equal(2, list.Count);
            Assert.Equal(7, list[1].GetID());

            // The write-back keeps the id and only touches the helper's own entry, leaving index 0
            // at zero points.
            helper.Set(42);
            Assert.Equal(42, list[1].points);
            Assert.Equal(7, list[1].id);
            Assert.Equal(0, list[0].points);
        }
    }
}
