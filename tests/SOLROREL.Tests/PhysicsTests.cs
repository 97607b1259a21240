using System.Collections.Generic;
using SOLROREL.Physics;
using UnityEngine;
using Xunit;

namespace SOLROREL.Tests
{
    public class PhysicsTests : StandInTest
    {
        [Fact]
        public void StateRestoreIsExactInterpolatedOrExtrapolated()
        {
            StartScene(hud: true);
            TestBody body = Body<TestBody>(1, Vector3.zero);
            Rigidbody rb = body.GetComponent<Rigidbody>();
            Vector3 spin = new Vector3(0f, 2f, 0f);
            BulletPhysicsState from = State(10, Vector3.zero, Vector3.right, spin);
            from.jumpState = 3;
            BulletPhysicsState to = State(14, new Vector3(4f, 0f, 0f), Vector3.right, spin);

            BulletPhysicsState.RestorePhysicsState(rb, 10, 0.02f, from, to, false);
            Near(Vector3.zero, rb.position);
            Assert.Equal(3, body.jumpState);

            BulletPhysicsState.RestorePhysicsState(rb, 12, 0.02f, from, to, false);
            Near(new Vector3(2f, 0f, 0f), rb.position);
            Near(spin, rb.angularVelocity);

            BulletPhysicsState.RestorePhysicsState(rb, 15, 0.02f, from, null, false);
            Near(new Vector3(0.1f, 0f, 0f), rb.position);
            Near(spin, rb.angularVelocity);
            float angle;
            Vector3 axis;
            rb.rotation.ToAngleAxis(out angle, out axis);
            Assert.Equal(0.2f, angle * Mathf.Deg2Rad, 4);
            Near(Vector3.up, axis);

            Vector3 pos = Vector3.zero, vel = Vector3.zero, angular = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            Assert.False(BulletPhysicsState.GetRestorePhysicsState(15, 0.02f, from, null, true, ref pos, ref rot, ref vel, ref angular));

            body.jumpState = 7;
            BulletPhysicsState recorded = new BulletPhysicsState(rb);
            body.jumpState = 0;
            rb.position = new Vector3(9f, 9f, 9f);
            recorded.Recover(rb);
            Near(new Vector3(0.1f, 0f, 0f), rb.position);
            Assert.Equal(7, body.jumpState);
        }
    }
}
