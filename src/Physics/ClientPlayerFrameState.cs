/*
 * Keeps one player's input states and a step counter beside the collision object they belong to.
 * With an active NetworkClient, inputs join an ascending list; otherwise only the latest input is
 * kept, stamped with the current client frame index. Lookups by frame go through StateSyncBase.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Diagnostics;
using debug = UnityEngine.Debug;

namespace SOLROREL.Physics
{
    public class ClientPlayerFrameState
    {
        public List<InputState> inputs;
        public CollisionObjectFrameState linkedRigidBody;
        public int deltaFrame;
        public int unSyncStateFrameCount;
        public bool bServerTakeAuthority;

        /// <summary>
        /// Returns true once every totalSendCount + 1 calls: with totalSendCount 2 the counter
        /// reaches 3 on the third call, exceeds 2, resets to 0 and returns true.
        /// </summary>
        public bool OnWorldSimulatorStepSimulate(int totalSendCount) {
            unSyncStateFrameCount++;
            if(unSyncStateFrameCount > totalSendCount)
            {
                unSyncStateFrameCount = 0;
                return true;
            }
            return false;
        }

        public ClientPlayerFrameState(CollisionObjectFrameState lrb) {
            inputs = new List<InputState>();
            linkedRigidBody = lrb;
        }

        public bool isPlayer (CollisionObjectFrameState lrb) { return linkedRigidBody == lrb; }

        public bool OnClientHandledInput(InputState input)
        {
            if (NetworkClient.active) {
                // Drops inputs ahead of the current client frame or not newer than the last stored
                // one, so the list stays strictly ascending without duplicates.
                if (input.clientIndex <= WorldSimulatorBase.WSBInstance.clientGameFrameIndex
                     &&  (inputs.Count == 0 || input.clientIndex > inputs[inputs.Count - 1].clientIndex))
                {
                    inputs.Add(input);
                }
            } else {
                // For example, input index 105 against frame 100 gives deltaFrame 5.
                deltaFrame = input.clientIndex - WorldSimulatorBase.WSBInstance.clientGameFrameIndex;
                input.serverIndex = WorldSimulatorBase.WSBInstance.clientGameFrameIndex;

                if (inputs.Count == 0) { inputs.Add(input); }
                else { inputs[0] = input; }
            }

            return true;
        }

        public InputState GetInputStateByFrameIndex(int frameIndex) 
        {
            InputState retState = null;
            // Both out arguments alias retState, so it holds whichever result the call assigns
            // last.
            StateSyncBase.GetStateByFrameIndex<InputState>(inputs, frameIndex, out retState, out retState, false, true);
            return retState;
        }
    }
}
