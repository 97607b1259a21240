/*
 * Converts between axis-angle form and Unity quaternions.
 */
using System;
using UnityEngine;

namespace SOLROREL.Physics
{
    public static class QuaternionHelper
    {
        public static void RotationAxis(ref Vector3 axis, float angle, out Quaternion result)
        {
            Vector3 normalizedAxis = axis.normalized;

            // Angle is in radians, as System.Math.Sin expects; for axis (0,0,2) and angle π this
            // gives s = 1 and w ≈ 0, so the result is (0,0,1,0).
            float halfAngle = angle * .5f;
            float s = (float)System.Math.Sin(halfAngle);

            float w = (float)System.Math.Cos(halfAngle);

            result.x = normalizedAxis.x * s;
            result.y = normalizedAxis.y * s;
            result.z = normalizedAxis.z * s;
            result.w = w;
        }


        public static Vector3 Axis(this Quaternion value)
        {
            // The length of the axis part. Values below 1e-5 fall back to the x axis.
            float length = (float)System.Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
            if (length < 1e-5f)
            {
                return Vector3.right;
            }

            // For (0, 0.6, 0, 0.8) the length is 0.6, giving (0,1,0); w is ignored.
            return new Vector3(value.x / length, value.y / length, value.z / length);
        }
    }
}
