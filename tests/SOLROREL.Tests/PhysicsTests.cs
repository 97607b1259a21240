/*
 * Drives the physics layer end to end through the base class's scene helpers. Each test builds a
 * scene, registers bodies with the world simulator, steps the engine frame by frame and checks the
 * results against worked numbers. The areas covered are inputs, cached forces, serialized force
 * and body states, server packages and client rewinds. Bodies record every stepped and replayed
 * frame, so frame indices can be compared directly with the world's clientGameFrameIndex. Most
 * numbers assume the default unit mass, a unit box collider and a 0.02 s step.
 */
using System.Collections.Generic;
using System.Linq;
using SOLROREL.Physics;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.StandIn;
using Xunit;

namespace SOLROREL.Tests
{
    public class PhysicsTests : StandInTest
    {
        /// <summary>
        /// Wraps one physics state as the server result for a single body id, the map shape
        /// MergeServerResult takes.
        /// </summary>
        static Dictionary<int, ObjectStateInfo> ServerStates(int id, BulletPhysicsState state)
        {
            return new Dictionary<int, ObjectStateInfo> { { id, new ObjectStateInfo { PhysicsState = state } } };
        }

        [Fact]
        public void WorldStepsBodiesWithInputForcesAndCallbacks()
        {
            StartScene(hud: false);
            TestPlayer player = Body<TestPlayer>(1, Vector3.zero);
            Rigidbody rb = player.GetComponent<Rigidbody>();
            int preSteps = 0;
            // The callback counts world steps, so its total can be compared with the frames body 1
            // was stepped on.
            world.RegisterPreWorldStep(1, () => preSteps++);
            // Steps until the world accepts input, since outside its input interval a plain
            // HandleByInputState call is not kept.
            while (!world.ReadyToTakeInput())
            {
                Engine.Step();
            }
            TestInput input = new TestInput();
            world.HandleByInputState(1, input);
            world.CacheForce(1, Vector3.right);
            world.bNeedDebugGUI = true;
            // Two steps run under the log capture so the debug GUI line for the current frame can
            // be searched afterwards.
            string log = Log(() => Steps(2));

            // The player must have handled the input on the very frame stamped in its clientIndex.
            Assert.Equal(input.clientIndex, player.handled[0].Key);
            Assert.Same(input, player.handled[0].Value);
            // A unit velocity after two steps on a unit mass means the default-flag force acted
            // once, not on both steps.
            Near(Vector3.right, rb.velocity);
            Assert.Equal(player.steppedFrames.Count, preSteps);
            // When Steps returns, the index has already moved one past the last simulated frame.
            Assert.Equal(world.clientGameFrameIndex - 1, player.steppedFrames.Last());
            Assert.Contains("<color=#00FF00FF>" + world.clientGameFrameIndex + " -1 0 0</color>", log);

            // After unregistering, the pre-step callback total must still match the body's stepped
            // frame count.
            world.UnregisterCollisionObject(1);
            Steps(1);
            Assert.Equal(preSteps, player.steppedFrames.Count);
        }

        [Fact]
        public void InputIsTakenOnlyOnTheInputIntervalUnlessForced()
        {
            StartScene(hud: false);
            Body<TestPlayer>(1, Vector3.zero);
            int taken = 0;
            // A fresh input is offered on each of 12 frames; only frames on the input interval
            // keep one, two in all here.
            for (int i = 0; i < 12; i++)
            {
                Engine.Step();
                TestInput input = new TestInput();
                world.HandleByInputState(1, input);
                taken += playerState.inputs.Contains(input) ? 1 : 0;
            }
            Assert.Equal(2, taken);

            // As server, the third argument true makes the input kept regardless of the interval,
            // so it becomes the first stored input.
            manager.StartServer();
            Engine.Step();
            TestInput forced = new TestInput();
            world.HandleByInputState(1, forced, true);
            Assert.Same(forced, playerState.inputs[0]);
        }

        [Fact]
        public void ClientKeepsAscendingInputsUpToItsFrameAndServerKeepsTheNewestWithItsOffset()
        {
            StartScene(hud: true);
            Body<TestPlayer>(1, Vector3.zero);
            // Four frames ahead of the server frame: the earlier input is replaced by this newest
            // one, deltaFrame records the offset of 4, and serverIndex gets the server's own
            // frame.
            TestInput later = new TestInput { clientIndex = world.clientGameFrameIndex + 4 };
            playerState.OnClientHandledInput(new TestInput());
            playerState.OnClientHandledInput(later);
            Assert.Same(later, playerState.inputs.Single());
            Assert.Equal(4, playerState.deltaFrame);
            Assert.Equal(world.clientGameFrameIndex, later.serverIndex);

            // As client, an input one frame past the first and one before it are both refused,
            // leaving only the first.
            manager.StartClient();
            playerState.inputs.Clear();
            TestInput now = new TestInput();
            playerState.OnClientHandledInput(now);
            playerState.OnClientHandledInput(new TestInput { clientIndex = now.clientIndex + 1 });
            playerState.OnClientHandledInput(new TestInput { clientIndex = now.clientIndex - 1 });
            Assert.Same(now, playerState.inputs.Single());
        }

        [Fact]
        public void CachedForcesAreClearedByTheirFlag()
        {
            StartScene(hud: false);
            Rigidbody once = Body<TestBody>(1, Vector3.zero).GetComponent<Rigidbody>();
            Rigidbody endOfFrame = Body<TestBody>(2, Vector3.zero).GetComponent<Rigidbody>();
            Rigidbody nextPackage = Body<TestBody>(3, Vector3.zero).GetComponent<Rigidbody>();
            // Each body gets a unit impulse; only the clear flag differs.
            world.CacheForce(1, Vector3.right, ForceFlag.Impluse, ExecuteFlag.RunLocal, ClearFlag.Once);
            world.CacheForce(2, Vector3.right, ForceFlag.Impluse, ExecuteFlag.RunLocal, ClearFlag.EndOfFrame);
            world.CacheForce(3, Vector3.right, ForceFlag.Impluse, ExecuteFlag.RunLocal, ClearFlag.NextPackage);
            // After 3 steps on unit masses, Once and EndOfFrame applied a single time (velocity 1)
            // and NextPackage on every step (1 × 3 = 3).
            Steps(3);
            Near(Vector3.right, once.velocity);
            Near(Vector3.right, endOfFrame.velocity);
            Near(Vector3.right * 3f, nextPackage.velocity);
        }

        [Fact]
        public void ForceStateSerializesSyncToOtherAsRunLocalOnce()
        {
            StartScene(hud: true);
            Vector3 force = new Vector3(1f, 2f, 3f);
            foreach (AdditionalForceState sent in new[] {
                new AdditionalForceState(force, ForceFlag.Torque, ExecuteFlag.SyncToOther, ClearFlag.NextPackage),
                new AdditionalForceState(force, ForceFlag.Force, ExecuteFlag.RunLocal, ClearFlag.EndOfFrame) })
            {
                // Round trip through the network writer and reader, as between peers.
                NetworkWriter writer = new NetworkWriter();
                sent.Serialize(writer);
                AdditionalForceState received = new AdditionalForceState();
                received.Deserialize(new NetworkReader(writer.ToArray()));
                Assert.Equal(force, received.CachedForce);
                Assert.Equal(sent.ForceType, received.ForceType);
                Assert.Equal(ExecuteFlag.RunLocal, received.ExeType);
                // A SyncToOther force arrives cleared Once, so the receiver applies it a single
                // time; a local force keeps its clear flag, and both arrive as RunLocal.
                Assert.Equal(sent.NeedSync() ? ClearFlag.Once : sent.ClearType, received.ClearType);
            }
        }

        [Fact]
        public void ForceStateRunsOnceUntilClearedAndOnlyWhenRunLocal()
        {
            StartScene(hud: true);
            Rigidbody rb = Body<TestBody>(1, Vector3.zero).GetComponent<Rigidbody>();
            AdditionalForceState impulse = new AdditionalForceState(Vector3.right, ForceFlag.Impluse, ExecuteFlag.RunLocal, ClearFlag.EndOfFrame);
            // The second Exec on the same state does nothing until ClearExecuted, so the impulse
            // counts once.
            impulse.Exec(rb);
            impulse.Exec(rb);
            // Over 0.5 s a force of 2 on a unit mass gives velocity 1 on y, and a torque of 4
            // gives angular velocity 2 on z.
            new AdditionalForceState(new Vector3(0f, 2f, 0f), ForceFlag.Force, ExecuteFlag.RunLocal, ClearFlag.EndOfFrame).Exec(rb);
            new AdditionalForceState(new Vector3(0f, 0f, 4f), ForceFlag.Torque, ExecuteFlag.RunLocal, ClearFlag.EndOfFrame).Exec(rb);
            // A SyncToOther force is not run locally, so z velocity stays 0.
            new AdditionalForceState(new Vector3(0f, 0f, 9f), ForceFlag.Impluse, ExecuteFlag.SyncToOther, ClearFlag.EndOfFrame).Exec(rb);
            UnityEngine.Physics.Simulate(0.5f);
            Near(new Vector3(1f, 1f, 0f), rb.velocity);
            Near(new Vector3(0f, 0f, 2f), rb.angularVelocity);

            // After ClearExecuted the same impulse applies again and x becomes 2; the earlier
            // Simulate used up the force, so y stays 1.
            impulse.ClearExecuted();
            impulse.Exec(rb);
            UnityEngine.Physics.Simulate(0.5f);
            Near(new Vector3(2f, 1f, 0f), rb.velocity);
        }

        [Fact]
        public void ServerBelievesAFarClientStateUnlessItOverlapsAPlayer()
        {
            StartScene(hud: true);
            // Player at the origin, another Player-tagged unit box at x = 10.
            Rigidbody rb = Body<TestPlayer>(1, Vector3.zero).GetComponent<Rigidbody>();
            Body<TestBody>(2, new Vector3(10f, 0f, 0f), "Player");
            TestInput input = new TestInput();
            // A client state at x = 5 overlaps nothing, so the server moves the body there, needs
            // no force sync and keeps the input.
            world.HandleInputFromClientToServer(1, State(0, new Vector3(5f, 0f, 0f), Vector3.zero, Vector3.zero), input);
            Near(new Vector3(5f, 0f, 0f), rb.position);
            Assert.False(playerState.linkedRigidBody.bServerNeedForceSync);
            Assert.Same(input, playerState.inputs.Single());

            // At x = 10.5 the unit box would overlap the Player box at 10, so the server keeps x =
            // 5 and flags a force sync instead.
            world.HandleInputFromClientToServer(1, State(0, new Vector3(10.5f, 0f, 0f), Vector3.zero, Vector3.zero), new TestInput());
            Near(new Vector3(5f, 0f, 0f), rb.position);
            Assert.True(playerState.linkedRigidBody.bServerNeedForceSync);
        }

        [Fact]
        public void ClientStateIsAppliedOnlyBeyondFourTolerancesAndNeverUnderServerAuthority()
        {
            StartScene(hud: true);
            Rigidbody rb = Body<TestPlayer>(1, Vector3.zero).GetComponent<Rigidbody>();
            // A 3.9 gap is still within the allowance, so the body stays put and nothing is
            // flagged.
            world.HandleInputFromClientToServer(1, State(0, new Vector3(3.9f, 0f, 0f), Vector3.zero, Vector3.zero), new TestInput());
            Near(Vector3.zero, rb.position);
            Assert.False(playerState.linkedRigidBody.bServerNeedForceSync);

            // With server authority even a gap of 9 is not applied; a force sync is flagged
            // instead.
            playerState.bServerTakeAuthority = true;
            world.HandleInputFromClientToServer(1, State(0, new Vector3(9f, 0f, 0f), Vector3.zero, Vector3.zero), new TestInput());
            Near(Vector3.zero, rb.position);
            Assert.True(playerState.linkedRigidBody.bServerNeedForceSync);
        }

        [Fact]
        public void OverlapFindsOnlyAnotherPlayerTaggedCollider()
        {
            StartScene(hud: true);
            // Self is Player-tagged, an overlapping untagged box sits at 0.5, another Player box
            // at 5.
            BoxCollider self = Body<TestBody>(1, Vector3.zero, "Player").GetComponent<BoxCollider>();
            Body<TestBody>(2, new Vector3(0.5f, 0f, 0f));
            Collider other = Body<TestBody>(3, new Vector3(5f, 0f, 0f), "Player").GetComponent<BoxCollider>();
            // At the origin only self and the untagged box overlap and neither counts; at 4.5 the
            // Player box at 5 is found.
            Assert.Null(WorldSimulatorBase.FindOverlapWithPlayer(self, Vector3.zero));
            Assert.Same(other, WorldSimulatorBase.FindOverlapWithPlayer(self, new Vector3(4.5f, 0f, 0f)));
        }

        [Fact]
        public void ServerSendsOtherBodiesStatesAndSyncForcesOnThe11thStep()
        {
            StartScene(hud: true);
            // Host mode runs server and client together, so the client handler sees what the
            // server sends.
            manager.StartHost();
            Steps(4);
            List<CollisionObjectStateMsg> received = new List<CollisionObjectStateMsg>();
            manager.client.RegisterHandler(CollisionObjectStateMsg.MsgId, msg => received.Add(msg.ReadMessage<CollisionObjectStateMsg>()));
            TestPlayer player = Find<TestPlayer>();
            // The spawned player takes its netId as id, and its frame state gets a deltaFrame of 3
            // that offsets the frames stamped into packages.
            player.id = (int)player.GetComponent<NetworkIdentity>().netId.Value;
            world.AddCollisionObject(player.GetComponent<Rigidbody>()).deltaFrame = 3;
            Body<TestBody>(100, new Vector3(1f, 2f, 3f));
            world.CacheForce(100, Vector3.up, ForceFlag.Force, ExecuteFlag.SyncToOther, ClearFlag.NextPackage);
            int firstFrame = world.clientGameFrameIndex;

            // No package arrives in the first 11 steps; exactly one arrives on the 12th.
            Steps(11);
            Assert.Empty(received);
            Steps(1);
            ObjectStateInfo crate = received.Single().coStates.Single(s => s.Key == 100).Value;
            // The crate's state is stamped with the frame 10 steps after firstFrame plus the
            // deltaFrame of 3, and its position survives quantization within 0.01.
            Assert.Equal(firstFrame + 10 + 3, crate.PhysicsState.clientIndex);
            Near(new Vector3(1f, 2f, 3f), crate.PhysicsState.position, 0.01f);
            // The SyncToOther force travels with the state and arrives as a run-once local force.
            AdditionalForceState force = crate.AddForces.Single();
            Assert.Equal(Vector3.up, force.CachedForce);
            Assert.Equal(ExecuteFlag.RunLocal, force.ExeType);
            Assert.Equal(ClearFlag.Once, force.ClearType);

            // A fresh frame state records the current frame when simulated, while an explicit
            // index passed to GenerateObjectStateInfo, 999 here, is what the generated info
            // carries.
            CollisionObjectFrameState stored = new CollisionObjectFrameState(player.GetComponent<Rigidbody>());
            stored.OnClientSimulatePhysics(false);
            stored.GenerateObjectStateInfo(false, 1, 100, 999, out crate);
            Assert.Equal(999, crate.PhysicsState.clientIndex);
            Assert.Equal(world.clientGameFrameIndex, stored.GetLastState().clientIndex);
        }

        [Fact]
        public void ClientRewindsAndReplaysOnADisagreeingServerStateOnly()
        {
            StartScene(hud: true);
            manager.StartClient();
            TestBody crate = Body<TestBody>(5, Vector3.zero);
            Rigidbody rb = crate.GetComponent<Rigidbody>();
            rb.velocity = Vector3.right;
            // Thirty steps at velocity 1 record a trail; index 20 is the 21st step, so the body
            // sat at 21 × 0.02 = 0.42 on x.
            Steps(30);
            int frame = crate.steppedFrames[20];
            Vector3 atFrame = new Vector3(21 * 0.02f, 0f, 0f);

            // A server state that matches the recorded one causes no replay.
            world.MergeServerResult(ServerStates(5, State(frame, atFrame, Vector3.right, Vector3.zero)));
            Steps(1);
            Assert.Empty(crate.redoFrames);

            // For a state 5 higher on y, the one further step adds 0.02 on x and the correction
            // adds 5 on y.
            Vector3 expected = rb.position + new Vector3(0.02f, 5f, 0f);
            world.MergeServerResult(ServerStates(5, State(frame, atFrame + new Vector3(0f, 5f, 0f), Vector3.right, Vector3.zero)));
            Steps(1);
            int present = world.clientGameFrameIndex - 1;
            // Every frame after the corrected one up to the present is replayed; for frame 120
            // with present 131, frames 121 to 131 run again with 11 redo calls.
            Assert.Equal(Enumerable.Range(frame + 1, present - frame), crate.steppedFrames.Skip(crate.steppedFrames.Count - (present - frame)));
            Assert.Equal(present - frame, crate.redoFrames.Count);
            Near(expected, rb.position);
        }

        [Fact]
        public void ServerResultIsHeldUntilTheClientHasPassedItsFrame()
        {
            StartScene(hud: true);
            manager.StartClient();
            Rigidbody rb = Body<TestBody>(5, Vector3.zero).GetComponent<Rigidbody>();
            Steps(5);
            // A state stamped one frame ahead of the client is held on the next step and applied
            // on the one after.
            world.MergeServerResult(ServerStates(5, State(world.clientGameFrameIndex + 1, new Vector3(0f, 5f, 0f), Vector3.zero, Vector3.zero)));
            Steps(1);
            Near(Vector3.zero, rb.position);
            Steps(1);
            Near(new Vector3(0f, 5f, 0f), rb.position);
        }

        [Fact]
        public void StateRestoreIsExactInterpolatedOrExtrapolated()
        {
            StartScene(hud: true);
            TestBody body = Body<TestBody>(1, Vector3.zero);
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Vector3 spin = new Vector3(0f, 2f, 0f);
            // States at frames 10 and 14, 4 apart on x, both moving at 1 with a spin of 2 about y.
            BulletPhysicsState from = State(10, Vector3.zero, Vector3.right, spin);
            from.jumpState = 3;
            BulletPhysicsState to = State(14, new Vector3(4f, 0f, 0f), Vector3.right, spin);

            // Frame 10 hits the first state exactly, restoring its position and, through
            // RestoreJumpState, its jump state.
            BulletPhysicsState.RestorePhysicsState(rb, 10, 0.02f, from, to, false);
            Near(Vector3.zero, rb.position);
            Assert.Equal(3, body.jumpState);

            // Frame 12 is halfway from 10 to 14, so the position is halfway: x = 2.
            BulletPhysicsState.RestorePhysicsState(rb, 12, 0.02f, from, to, false);
            Near(new Vector3(2f, 0f, 0f), rb.position);
            Near(spin, rb.angularVelocity);

            // Without a later state frame 15 is extrapolated 5 × 0.02 = 0.1 s from frame 10: x =
            // 0.1, and a spin of 2 turns 0.2 radians about up.
            BulletPhysicsState.RestorePhysicsState(rb, 15, 0.02f, from, null, false);
            Near(new Vector3(0.1f, 0f, 0f), rb.position);
            Near(spin, rb.angularVelocity);
            float angle;
            Vector3 axis;
            rb.rotation.ToAngleAxis(out angle, out axis);
            Assert.Equal(0.2f, angle * Mathf.Deg2Rad, 4);
            Near(Vector3.up, axis);
            // Axis yields the rotation axis, and right for the identity.
            Near(Vector3.up, Quaternion.AngleAxis(90f, Vector3.up).Axis());
            Near(Vector3.right, Quaternion.identity.Axis());

            Vector3 pos = Vector3.zero, vel = Vector3.zero, angular = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            // With the fifth argument true, the same request past the last state returns false.
            Assert.False(BulletPhysicsState.GetRestorePhysicsState(15, 0.02f, from, null, true, ref pos, ref rot, ref vel, ref angular));

            body.jumpState = 7;
            // Recording reads position and jump state from the body; Recover puts both back after
            // they are changed.
            BulletPhysicsState recorded = new BulletPhysicsState(rb);
            body.jumpState = 0;
            rb.position = new Vector3(9f, 9f, 9f);
            recorded.Recover(rb);
            Near(new Vector3(0.1f, 0f, 0f), rb.position);
            Assert.Equal(7, body.jumpState);
        }

        [Fact]
        public void QuantizationCoversItsRangeAndRoundTripsWithinHalfAStep()
        {
            // Positions span −360 to 360 over 0 to 65535, quaternion parts −1 to 1 over 0 to 255.
            Assert.Equal(0, BulletPhysicsState.FloatToShort_Position(-360f));
            Assert.Equal(ushort.MaxValue, BulletPhysicsState.FloatToShort_Position(360f));
            Assert.Equal(0, BulletPhysicsState.FloatToShort_Quaternion(-1f));
            Assert.Equal(byte.MaxValue, BulletPhysicsState.FloatToShort_Quaternion(1f));
            foreach (float v in new[] { -359.9f, -1.234f, 0f, 77.7f, 359.9f })
            {
                // One position step is 720 / 65535 ≈ 0.011, so a round trip is off by at most half
                // of it, ≈ 0.0055.
                Assert.InRange(BulletPhysicsState.ShortToFloat_Position(BulletPhysicsState.FloatToShort_Position(v)) - v, -0.0056f, 0.0056f);
            }
            foreach (float q in new[] { -0.9f, -0.3f, 0f, 0.70710677f, 1f })
            {
                // One quaternion step is 2 / 255 ≈ 0.0078, so half of it is ≈ 0.0039.
                Assert.InRange(BulletPhysicsState.ShortToFloat_Quaternion(BulletPhysicsState.FloatToShort_Quaternion(q)) - q, -0.004f, 0.004f);
            }
        }

        [Fact]
        public void EqualUsesPlayerOrObjectToleranceVelocityDirectionAndSpeed()
        {
            StartScene(hud: true);
            BulletPhysicsState still = State(0, Vector3.zero, Vector3.zero, Vector3.zero);
            BulletPhysicsState halfAway = State(0, new Vector3(0.5f, 0f, 0f), Vector3.zero, Vector3.zero);
            // The second argument true applies the player tolerance: 0.5 apart is equal for a
            // player but not for an object.
            Assert.True(still.Equal(halfAway, true));
            Assert.False(still.Equal(halfAway, false));

            BulletPhysicsState east = State(0, Vector3.zero, new Vector3(10f, 0f, 0f), Vector3.zero);
            BulletPhysicsState north = State(0, Vector3.zero, new Vector3(0f, 0f, 10f), Vector3.zero);
            // Equal speeds in perpendicular directions differ as objects but pass as players; rest
            // against 10 east fails as objects on speed.
            Assert.False(east.Equal(north, false));
            Assert.True(east.Equal(north, true));
            Assert.False(still.Equal(east, false));

            BulletPhysicsState fast = State(0, Vector3.zero, new Vector3(80f, 0f, 0f), Vector3.zero);
            // At speed 80 a 1.5 gap still counts as equal for players, while at rest the same gap
            // does not.
            Assert.True(fast.Equal(State(0, new Vector3(1.5f, 0f, 0f), new Vector3(80f, 0f, 0f), Vector3.zero), true));
            Assert.False(still.Equal(State(0, new Vector3(1.5f, 0f, 0f), Vector3.zero, Vector3.zero), true));
        }

        [Fact]
        public void StatesAreFoundByFrameAndRemovedAroundIt()
        {
            StartScene(hud: true);
            List<BulletPhysicsState> states = new[] { 10, 12, 15 }.Select(f => State(f, Vector3.zero, Vector3.zero, Vector3.zero)).ToList();
            BulletPhysicsState from, to;
            // With frames 10, 12 and 15, frame 13 lies between 12 and 15; without the
            // interpolation flag only the earlier state is returned.
            StateSyncBase.GetStateByFrameIndex(states, 13, out from, out to, true);
            Assert.Same(states[1], from);
            Assert.Same(states[2], to);
            StateSyncBase.GetStateByFrameIndex(states, 13, out from, out to, false);
            Assert.Same(states[1], from);
            Assert.Null(to);
            // Past the last state that state is returned unless the sixth argument is false;
            // before the first, nothing is.
            StateSyncBase.GetStateByFrameIndex(states, 20, out from, out to, true);
            Assert.Same(states[2], from);
            StateSyncBase.GetStateByFrameIndex(states, 20, out from, out to, true, false);
            Assert.Null(from);
            StateSyncBase.GetStateByFrameIndex(states, 5, out from, out to, true);
            Assert.Null(from);

            List<BulletPhysicsState> kept = states.ToList();
            // Removing after 12 keeps 10 and 12; removing before 13 with true leaves 10 and 15,
            // and without it only 15.
            StateSyncBase.RemoveStatesAfterFrame(kept, 12);
            Assert.Equal(new[] { 10, 12 }, kept.Select(s => s.clientIndex));
            kept = states.ToList();
            StateSyncBase.RemoveStatesBeforeFrame(kept, 13, true);
            Assert.Equal(new[] { 10, 15 }, kept.Select(s => s.clientIndex));
            StateSyncBase.RemoveStatesBeforeFrame(states, 13);
            Assert.Equal(new[] { 15 }, states.Select(s => s.clientIndex));
        }

        [Fact]
        public void VisualTrailsTheRecordedStatesAndSnapsToAForcedTransform()
        {
            StartScene(hud: false);
            TestBody body = Body<TestBody>(1, Vector3.zero);
            TestBody twin = Body<TestBody>(2, Vector3.zero);
            // Both bodies move at 1 on x; the twin's visual interpolates over twice the time, so
            // it trails further.
            body.GetComponent<Rigidbody>().velocity = twin.GetComponent<Rigidbody>().velocity = Vector3.right;
            body.visual = new GameObject("Visual").AddComponent<ClientSimulator>();
            twin.visual = new GameObject("SlowVisual").AddComponent<ClientSimulator>();
            body.visual.RealGameObj = body.gameObject;
            twin.visual.RealGameObj = twin.gameObject;
            twin.visual.ScaleVisualInterpTotalTime(2f);
            Steps(40);

            float shown = body.visual.transform.position.x;
            // The visual has moved past 0.1 yet lags the real body by more than 0.1, and the
            // slower visual lags at least 0.05 more.
            Assert.InRange(shown, 0.1f, body.transform.position.x - 0.1f);
            Assert.True(twin.visual.transform.position.x < shown - 0.05f);

            body.transform.position = new Vector3(0f, 9f, 0f);
            // ResetToTarget puts the visual onto the given transform at once.
            body.visual.ResetToTarget(body.transform);
            Assert.Equal(body.transform.position, body.visual.transform.position);

            // States stop coming until the history is trimmed, then a frame hitches longer than a
            // segment: the visuals hold still.
            Transform slow = twin.visual.transform;
            // slow still points at the twin's visual transform after both references are dropped.
            body.visual = twin.visual = null;
            Steps(20);
            Vector3 held = slow.position;
            Time.fixedDeltaTime = 0.5f;
            string log = Log(() => Steps(1));
            // The step length goes back to 0.02 s right after the single long step.
            Time.fixedDeltaTime = 0.02f;
            Assert.DoesNotContain("Error", log);
            Assert.Equal(held, slow.position);
        }

        [Fact]
        public void DllCheckLogsOnAwakeAndStartAndAnErrorEachInterval()
        {
            string log = Log(() =>
            {
                GameObject go = new GameObject("Check");
                // Kept inactive while configured, so Awake and Start already see the property and
                // the interval once activated.
                go.SetActive(false);
                TestSOLRORELDll check = go.AddComponent<TestSOLRORELDll>();
                check.stringProperty = "loaded";
                check.printInterval = 0.1f;
                go.SetActive(true);
                // At 0.02 s a step, 8 steps span 0.16 s, which holds one 0.1 s interval, hence one
                // error line.
                Steps(8);
            });
            Assert.Contains("TestSOLRORELDll.Awake loaded", log);
            Assert.Contains("TestSOLRORELDll.Start loaded", log);
            Assert.Single(log.Split('\n'), line => line.StartsWith("Error: TestSOLRORELDll update loaded"));
        }
    }
}
