// Stand-in for the Unity engine: plain rigid bodies and box colliders, with no collisions and no
// gravity.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1
    }

    public class Rigidbody : Component
    {
        Vector3 force, impulse, torque;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse)
            {
                impulse += force;
            }
            else
            {
                this.force += force;
            }
        }

        public void AddTorque(Vector3 torque)
        {
            this.torque += torque;
        }

        /// <summary>
        /// Spends the accumulated forces on the velocities (the mass is 1), then moves and turns the body.
        /// </summary>
        internal void Simulate(float step)
        {
            velocity += force * step + impulse;
            angularVelocity += torque * step;
            force = impulse = torque = Vector3.zero;
            position += velocity * step;
            float radians = angularVelocity.magnitude * step;
            if (radians > 0f)
            {
                rotation = Quaternion.AngleAxis(radians / Mathf.Deg2Rad, angularVelocity) * rotation;
            }
        }
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public abstract class Collider : Component
    {
        public Rigidbody attachedRigidbody { get { return GetComponent<Rigidbody>(); } }
        public abstract Bounds bounds { get; }
    }

    /// <summary>
    /// A unit box at the transform's position; rotation and scale are not applied.
    /// </summary>
    public class BoxCollider : Collider
    {
        public override Bounds bounds { get { return new Bounds(transform.position, new Vector3(1f, 1f, 1f)); } }
    }

    public static class Physics
    {
        public static bool autoSimulation = true;

        public static void Simulate(float step)
        {
            foreach (Component c in Engine.Live())
            {
                Rigidbody body = c as Rigidbody;
                if (body != null)
                {
                    body.Simulate(step);
                }
            }
        }

        /// <summary>
        /// Fills results with the colliders whose bounds overlap the box, and returns their count.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results)
        {
            int count = 0;
            foreach (Component c in Engine.Live())
            {
                Collider collider = c as Collider;
                if (collider != null && count < results.Length)
                {
                    Bounds b = collider.bounds;
                    if (Math.Abs(b.center.x - center.x) <= b.extents.x + halfExtents.x
                        && Math.Abs(b.center.y - center.y) <= b.extents.y + halfExtents.y
                        && Math.Abs(b.center.z - center.z) <= b.extents.z + halfExtents.z)
                    {
                        results[count++] = collider;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Collisions are left out, so a box cast hits nothing.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance)
        {
            hitInfo = new RaycastHit();
            return false;
        }
    }
}
