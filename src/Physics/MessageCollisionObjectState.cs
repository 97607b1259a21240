/*
 * Defines the wire format for per-object physics updates. ObjectStateInfo writes its physics
 * state, then an Int32 force count and each force; CollisionObjectStateMsg writes an Int32 entry
 * count, then each net id followed by its ObjectStateInfo. Each Deserialize reads fields in the
 * exact order its Serialize writes them, so both sides must change together.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;
using SOLROREL.Network;

namespace SOLROREL.Physics
{
    public class ObjectStateInfo
    {
        public BulletPhysicsState PhysicsState;
        public List<AdditionalForceState> AddForces = new List<AdditionalForceState>();
        public void Deserialize(NetworkReader reader)
        {
            // Built with a null rigid body; only the data read below fills it.
            PhysicsState = new BulletPhysicsState(null);
            PhysicsState.Deserialize(reader);

            int count = reader.ReadInt32();
            for (int index = 0; index < count; index++)
            {
                AdditionalForceState tempState = new AdditionalForceState();
                tempState.Deserialize(reader);
                // Appends to the existing list, so an instance already holding forces keeps them.
                AddForces.Add(tempState);
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            PhysicsState.Serialize(writer);

            writer.Write(AddForces.Count);
            foreach (AdditionalForceState forceInfo in AddForces)
            {
                forceInfo.Serialize(writer);
            }
        }
    }

    /// <summary>
    /// packaged collision object states (move states, force states)
    /// used to update bullet objects at client server
    /// </summary>
    public class CollisionObjectStateMsg : MessageBase
    {
        public static short MsgId = (short)MessageID.ObjectStateMsg;
        public Dictionary<int, ObjectStateInfo> coStates = new Dictionary<int, ObjectStateInfo>();

        public override void Deserialize(NetworkReader reader)
        {
            int count = reader.ReadInt32();
            for (int index = 0; index < count; index++)
            {
                int netId = reader.ReadInt32();
                ObjectStateInfo ist = new ObjectStateInfo();
                ist.Deserialize(reader);
                // Dictionary.Add throws if the same net id appears twice in one message.
                coStates.Add(netId, ist);
            }
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(coStates.Count);
            foreach (KeyValuePair<int, ObjectStateInfo> pair in coStates)
            {
                writer.Write(pair.Key);
                pair.Value.Serialize(writer);
            }
        }
    }
}
