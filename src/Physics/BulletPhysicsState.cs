/*
 * Holds a rigidbody's position, rotation, velocities and jump state for one frame, packs it
 * compactly for the network, and rebuilds rigidbody state from stored snapshots. Record and
 * Recover copy between a rigidbody and the snapshot, with an IJumpable component supplying jump
 * data when present. Serialize quantizes vector components to 16 bits and quaternion components to
 * 8 bits, and Deserialize reads the same layout. Equal decides whether two snapshots are close
 * enough, and GetRestorePhysicsState picks, interpolates or extrapolates a state for a given
 * frame, which RestorePhysicsState then writes into a rigidbody.
 */
using UnityEngine;
using System;
using UnityEngine.Networking;

namespace SOLROREL.Physics
{
    public class BulletPhysicsState : StateSyncBase
    {   
        /// <summary>
        /// These are computed once when the class initializes, so changing unifiedToleranceScale
        /// later leaves the two derived tolerances as they were. Equal uses them as base distances,
        /// raised up to toleranceMaxScale times as speed approaches maxGameMoveSpeed.
        /// </summary>
        public static float unifiedToleranceScale = 1.0f;
        public static float otherPlayerTolerance =              1.0f * unifiedToleranceScale;
        public static float otherCollisionObjectTolerance =     0.2f * unifiedToleranceScale;
        public static float toleranceMaxScale = 2.0f;
        public static float maxGameMoveSpeed = 80.0f;

        public Vector3 position;
        public Quaternion rotation;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public int    jumpState;
        public float  secondJumpRotateDegree;

	    /// <summary>
	    /// Width of the encodable range: positions, velocity components and the jump angle map
	    /// [-360, 360] onto 0..65535, a step of about 0.011.
	    /// </summary>
	    const float doublePosMaxValue = 360.0f * 2;
	
	    /// <summary>
	    /// Example: 0 becomes round(32767.5) = 32768, since Math.Round rounds halves to even, and
	    /// decodes to about 0.0055, so values come back within about half a step.
	    /// </summary>
	    public static ushort FloatToShort_Position(float inPos)
	    {
		    return (ushort)System.Math.Round(((double)ushort.MaxValue * (inPos / doublePosMaxValue + 0.5)));
	    }

	    public static float ShortToFloat_Position(ushort inShortPos)
	    {
		    return ((float)inShortPos / ushort.MaxValue) * doublePosMaxValue - 360.0f;
	    }

	    /// <summary>
	    /// Maps a component in [-1, 1] onto 0..255, a step of about 0.0078; 0 becomes round(127.5)
	    /// = 128 and decodes to about 0.0039.
	    /// </summary>
	    public static byte FloatToShort_Quaternion(float inQuat)
	    {
		    return (byte)System.Math.Round(byte.MaxValue * (inQuat + 1.0f) / 2.0f);
	    }
	    public static float ShortToFloat_Quaternion(byte inByteQuat)
	    {
		    return ((float)inByteQuat / byte.MaxValue) * 2.0f - 1.0f;
	    }
	
	    static void SerializeVector3(NetworkWriter writer, Vector3 inVec)
	    {
		    writer.Write(FloatToShort_Position(inVec.x));
		    writer.Write(FloatToShort_Position(inVec.y));
		    writer.Write(FloatToShort_Position(inVec.z));
	    }
	
	    static Vector3 DeserializeVector3(NetworkReader reader)
	    {
            Vector3 rtPos = Vector3.zero;
            rtPos.x = ShortToFloat_Position(reader.ReadUInt16());
            rtPos.y = ShortToFloat_Position(reader.ReadUInt16());
            rtPos.z = ShortToFloat_Position(reader.ReadUInt16());

		    return rtPos;
	    }
	
	    static void SerializeQuaternion(NetworkWriter writer, Quaternion inQuat)
	    {
		    writer.Write(FloatToShort_Quaternion(inQuat.x));
		    writer.Write(FloatToShort_Quaternion(inQuat.y));
		    writer.Write(FloatToShort_Quaternion(inQuat.z));
		    writer.Write(FloatToShort_Quaternion(inQuat.w));
	    }
	
	    static Quaternion DeserializeQuaternion(NetworkReader reader)
	    {
		    Quaternion rt = Quaternion.identity;
		    rt.x = ShortToFloat_Quaternion(reader.ReadByte());
		    rt.y = ShortToFloat_Quaternion(reader.ReadByte());
		    rt.z = ShortToFloat_Quaternion(reader.ReadByte());
		    rt.w = ShortToFloat_Quaternion(reader.ReadByte());
		    return rt;
	    }
	
	    public static void FWVector3Serialize()
	    {
	    }
	
	    /// <summary>
	    /// Layout after the base fields: 6 bytes position, 4 bytes rotation, 6 each for the two
	    /// velocities, a 4-byte jumpState and 2 bytes for the angle, 28 bytes in all; Deserialize
	    /// must read in this order.
	    /// </summary>
	    public override void Serialize(NetworkWriter writer)
	    {
		    base.Serialize(writer);
		
		    SerializeVector3(writer, position);
		    SerializeQuaternion(writer, rotation);
		    SerializeVector3(writer, linearVelocity);
		    SerializeVector3(writer, angularVelocity);
		    writer.Write(jumpState);
		    writer.Write(FloatToShort_Position(secondJumpRotateDegree));
	    }
	
	    public override void Deserialize(NetworkReader reader)
	    {
            base.Deserialize(reader);

            this.position = DeserializeVector3(reader);
            this.rotation = DeserializeQuaternion(reader);
            this.linearVelocity = DeserializeVector3(reader);
            this.angularVelocity = DeserializeVector3(reader);
            this.jumpState = reader.ReadInt32();
            this.secondJumpRotateDegree = ShortToFloat_Position(reader.ReadUInt16());
        }

        /// <summary>
        /// Speeds under 0.1 carry no reliable direction, so two such vectors count as equal and a
        /// slow one against a clearly faster one counts as different. Otherwise the unit vectors
        /// must have a dot product above 0.95, that is, lie within about 18 degrees.
        /// </summary>
        static bool isVelocityDirEqual(Vector3 vel1, Vector3 vel2)
        {
            float umag1 = vel1.magnitude;
            float umag2 = vel2.magnitude;
            float minMagnitudeThreshold = 0.1f;
            if (umag1 < minMagnitudeThreshold)
            {
                if (umag2 <= minMagnitudeThreshold)
                    return true;
                else
                    return false;
            }
            else if (umag2 < minMagnitudeThreshold)
            {
                if (umag1 <= minMagnitudeThreshold)
                    return true;
                else
                    return false;
            }

            Vector3 vel1Normal = vel1.normalized;
            Vector3 vel2Normal = vel2.normalized;
            if (vel1Normal == vel2Normal)
                return true;

            float dotValue = Vector3.Dot(vel1Normal, vel2Normal);

            return dotValue > 0.95f;
        }
	
	    /// <summary>
	    /// Positions must be closer than a tolerance that grows with average speed, and objects
	    /// other than players must also move in a matching direction. Example for a non-player with
	    /// speeds 40 and 40: 0.5 * 80 / 80 = 0.5, so the tolerance is Lerp(0.2, 0.4, 0.5) = 0.3.
	    /// </summary>
	    public bool Equal(BulletPhysicsState otherState, bool isPlayer)
	    {
            float dis = (otherState.position - this.position).magnitude;
            if (!isPlayer)
            {
                if (isVelocityDirEqual(this.linearVelocity, otherState.linearVelocity) == false)
                    return false;
            }

            float expectPosTolerance = Mathf.Clamp(0.5f*(this.linearVelocity.magnitude + otherState.linearVelocity.magnitude) / maxGameMoveSpeed, 0, 1);
            float expectPosToleranceBasic = isPlayer ? otherPlayerTolerance : otherCollisionObjectTolerance;
            expectPosToleranceBasic = Mathf.Lerp(expectPosToleranceBasic, toleranceMaxScale * expectPosToleranceBasic, expectPosTolerance);
            return dis < expectPosToleranceBasic;
        }

	    /// <summary>
	    /// Overwrites every physics field from the rigidbody; jumpState and secondJumpRotateDegree
	    /// change only when an IJumpable component exists.
	    /// </summary>
	    public void Record(Rigidbody stateOwner, bool bOnlyBasicInfo = true)
	    {
            this.linearVelocity = stateOwner.velocity;
            this.angularVelocity = stateOwner.angularVelocity;
		    this.rotation = stateOwner.rotation;
		    this.position = stateOwner.position;
            var jumpSt = stateOwner.GetComponent<IJumpable>();
            if (jumpSt != null)
                jumpSt.TakeJumpState(ref jumpState, ref secondJumpRotateDegree);		    
	    }
	
        /// <summary>
        /// BoxCasts a box with inBC's extents and its rigidbody's rotation from fromPos in the
        /// direction of toPos, over twice the extents' length, and returns where the box first
        /// touches something, or fromPos when nothing is hit; toPos only sets the direction, and
        /// inBC must have an attached rigidbody.
        /// </summary>
        static Vector3 FindNearestPointToRigidBody(Vector3 fromPos, BoxCollider inBC, Vector3 toPos)
	    {
            Vector3 dir = (toPos - fromPos).normalized;
            RaycastHit hitInfo;
		    if (UnityEngine.Physics.BoxCast(fromPos, inBC.bounds.extents, dir, out hitInfo, inBC.attachedRigidbody.rotation, inBC.bounds.extents.magnitude * 2))
            {
                return fromPos + hitInfo.distance * dir;
            }
		    return fromPos;
	    }
	
	    public void Recover(Rigidbody stateOwner, bool bOnlyBasicInfo = true)
	    {
            stateOwner.velocity = linearVelocity;
            stateOwner.angularVelocity = angularVelocity;
		    stateOwner.rotation = rotation;
		    stateOwner.position = position;
		    var jump = stateOwner.GetComponent<IJumpable>();
		    if(jump != null)
			    jump.RestoreJumpState(jumpState, secondJumpRotateDegree);
	    }
	
	    /// <summary>
	    /// With a null rigidbody the fields keep their defaults: zero vectors and a zero
	    /// quaternion.
	    /// </summary>
	    public BulletPhysicsState(Rigidbody stateOwner)
	    {
		    if (stateOwner != null)
			    Record(stateOwner, false);
	    }

	    /// <summary>
	    /// A shallow copy; the fields declared here are all value types, so the copy shares none of
	    /// them with the original.
	    /// </summary>
	    public BulletPhysicsState Clone() { return (BulletPhysicsState)MemberwiseClone(); }
	
	    public static bool GetRestorePhysicsState(int frameIndex, float frameDeltaTime, BulletPhysicsState from, BulletPhysicsState to, bool bDisableExtrapolation, 
            ref Vector3 targetPosition,
            ref Quaternion targetRotation,
            ref Vector3 targetLinearVelocity,
            ref Vector3 targetAngularVelocity)
	    {
            // Fills the targets for frameIndex from the from snapshot when it is that frame, by
            // interpolating toward to when one is given, or by extrapolating from's velocities;
            // returns false only for a null from, or when to is null and extrapolation is
            // disabled.
            if (from == null)
                return false;
		    if (frameIndex == from.clientIndex)
		    {
                targetPosition = from.position;
                targetRotation = from.rotation;

                targetLinearVelocity = from.linearVelocity;
                targetAngularVelocity = from.angularVelocity;
		    }
            else if ( to != null )
		    {
                // Fraction of the way from from to to by frame number. Example: from at frame 10,
                // to at 14 and frameIndex 11 give 0.25.
                var lerp = (float)(frameIndex - from.clientIndex) / (to.clientIndex - from.clientIndex);
                targetPosition = Vector3.Lerp(from.position, to.position, lerp);
                targetRotation = Quaternion.Slerp(from.rotation, to.rotation, lerp);

                targetLinearVelocity = Vector3.Lerp(from.linearVelocity, to.linearVelocity, lerp);
                float magnitude_from = from.angularVelocity.magnitude;
                float magnitude_to = to.angularVelocity.magnitude;
                Vector3 axis_from = from.angularVelocity.normalized;
                Vector3 axis_to = to.angularVelocity.normalized;

                Quaternion from_lerpquat;
                // The angular velocities become axis-angle rotations so they can be slerped, then
                // turn back into axis * angle, the angle in radians.
                QuaternionHelper.RotationAxis(ref axis_from, magnitude_from, out from_lerpquat);

                Quaternion to_lerpquat;
                QuaternionHelper.RotationAxis(ref axis_to, magnitude_to, out to_lerpquat);

                Quaternion lerpqutt = Quaternion.Slerp(from_lerpquat, to_lerpquat, lerp);
                Vector3 resultAxis;
                float resultAngle;
                // ToAngleAxis returns degrees, hence the conversion, so the result is an axis
                // times radians per second like the inputs.
                lerpqutt.ToAngleAxis(out resultAngle, out resultAxis);
                targetAngularVelocity = resultAxis * resultAngle * Mathf.Deg2Rad;

            }
            else
            {
                if (bDisableExtrapolation) //if next state is not found, the next result would follow the velocity state, it can make the object more smooth while new state data exists.
                    return false;
                targetLinearVelocity = from.linearVelocity;
                targetAngularVelocity = from.angularVelocity;

                // Seconds since the snapshot, assuming a fixed frameDeltaTime. Example: 0.02 s per
                // frame at frameIndex 15 with from at 10 gives 0.1 s, so position moves by 0.1
                // times the velocity and the predicted turn for 0.1 s is composed with
                // from.rotation.
                var passedSecs = frameDeltaTime * (frameIndex - from.clientIndex);
                targetPosition = from.position + from.linearVelocity * passedSecs;
                Quaternion rotPredict;
                float deltaMagnitude = targetAngularVelocity.magnitude * passedSecs;
                QuaternionHelper.RotationAxis(ref targetAngularVelocity, deltaMagnitude, out rotPredict);
                targetRotation = from.rotation * rotPredict;
            }

            return true;
        }

        /// <summary>
        /// Writes the chosen state into stateOwner only when GetRestorePhysicsState succeeds;
        /// otherwise the rigidbody is left untouched. The jump state always comes from from, even
        /// when interpolating toward to.
        /// </summary>
        public static void RestorePhysicsState(Rigidbody stateOwner, int frameIndex, float frameDeltaTime, BulletPhysicsState from, BulletPhysicsState to, bool bDisableExtrapolation)
	    {
            if (from == null)
                return;
            Vector3 targetPosition = Vector3.zero;
            Quaternion targetRotation = Quaternion.identity;


            Vector3 targetLinearVelocity = Vector3.zero;
            Vector3 targetAngularVelocity = Vector3.zero;
            if (GetRestorePhysicsState(frameIndex, frameDeltaTime, from, to, bDisableExtrapolation,
                    ref targetPosition, ref targetRotation, ref targetLinearVelocity, ref targetAngularVelocity))
            {
                stateOwner.rotation = targetRotation;
                stateOwner.position = targetPosition;

                stateOwner.velocity = targetLinearVelocity;
                stateOwner.angularVelocity = targetAngularVelocity;

                var jumpSt = stateOwner.GetComponent<IJumpable>();
                if (jumpSt != null)
                    jumpSt.RestoreJumpState(from.jumpState, from.secondJumpRotateDegree);
            }
	    }
	
        public override string ToString()
        {
            return string.Format("clientIndex={0}, pos={1}, vel={2}", this.clientIndex, this.position,this.linearVelocity);
        }
    }
}
