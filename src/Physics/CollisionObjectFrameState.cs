using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Diagnostics;
using debug = UnityEngine.Debug;

namespace SOLROREL.Physics
{
    public class CollisionObjectFrameState
    {
        /// <summary>
        /// how many frames each validation would be apart
        /// small value would achieve instant correct when object is out of sync
        /// big value should be faster ( the same package per 1 sec as last compare )
        /// </summary>
        public static int validateFrameIndexInterval = 20;
        public Rigidbody rigidBody;
        public CollisionObjectFrameState(Rigidbody rb) { rigidBody = rb; }

        /// <summary>
        /// store frame client movements
        /// </summary>
        protected List<BulletPhysicsState> clientMoves = new List<BulletPhysicsState>();

        /// <summary>
        /// store client movements when replaying a frame
        /// </summary>
        protected List<BulletPhysicsState> replaySimulatedMoves = new List<BulletPhysicsState>();

        protected List<BulletPhysicsState> tempDisabledMoves;

        /// <summary>
        /// store cached force infos that might be added later
        /// </summary>
        protected List<AdditionalForceState> ForceInfos = new List<AdditionalForceState>();

        /// <summary>
        /// it will discard all client side move history after updated frame
        /// usually used in desync situation, since we assume all prediction at/after desync frame is wrong
        /// </summary>
        /// <param name="frame"></param>
        public void DiscardMoveHistoryAfterFrame(int frame) {

            // Replaced with a new empty list here.
            tempDisabledMoves = new List<BulletPhysicsState>();
            // Client predictions after the given frame are removed and the replay buffer is
            // emptied, so a re-simulation starts from clean history.
            StateSyncBase.RemoveStatesAfterFrame<BulletPhysicsState>(clientMoves, frame);

            replaySimulatedMoves.Clear();
        }

        /// <summary>
        /// it will discard all client side move history before updated frame
        /// usually used for cleaning useless unsynced history
        /// </summary>
        /// <param name="frame"></param>
        public void DiscardMoveHistoryBeforeFrame(int frame) {
            RemoveFramesBefore(frame);
        }
        #region [Used for send/generate message for sync]

        #region [used by bullet physics callback]
        public delegate void PreWorldStepDel();
        public event PreWorldStepDel PreWorldStep;
        #endregion

        #region [used by world simulator call]
        public void OnWorldStepSimulate(int frame)
        {
            IWorldStepSimulator sim = GetObjectProxy();
            if(sim != null) { sim.OnWorldStepSimulate(frame); }
        }

        /// <summary>
        /// rewind to last frame, all client side move are done,
        /// including all client side force cached
        /// </summary>
        public void OnWorldRewind() {
            // Restores the rigidbody saved by PushMoveState. It does nothing if nothing was
            // pushed, so repeated rewinds cannot restore twice.
            PopMoveState();
            bTaggedAsRedo = false;
        }
        
        public void OnRedoStepSimulate(int frame) 
        {
            IWorldStepSimulator sim = GetObjectProxy();
            if (sim != null) { sim.OnRedoStepSimulate(frame); }
        }

        private IWorldStepSimulator GetObjectProxy() {
            return rigidBody.GetComponent<IWorldStepSimulator>();
        }

        #endregion
        public void RecoverAllMoveHistory() 
        {
        }

        private void RemoveFramesBefore(int frame) {
            StateSyncBase.RemoveStatesBeforeFrame<BulletPhysicsState>(clientMoves, frame, false);
        }

        /// <summary>
        /// record simulated result to use to update later
        /// </summary>
        public void OnClientSimulatePhysics(bool bReplayMode)
        {
            BulletPhysicsState state = new BulletPhysicsState(rigidBody);
            if (bReplayMode) { replaySimulatedMoves.Add(state); }
            else
            {
                if (clientMoves.Count >= 1)
                {
                    //normal, connection is not lagging
                    if (state.clientIndex > clientMoves[clientMoves.Count - 1].clientIndex)
                    {
                        clientMoves.Add(state);
                    }
                    //race condition, connection is lagging or have received a redo request
                    else
                    {
                        //update previousState right away
                        for (int index = 0; index < clientMoves.Count; index++)
                        {
                            if (clientMoves[index].clientIndex == state.clientIndex)
                            {
                                clientMoves[index] = state;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    clientMoves.Add(state);
                }
            }

            // Checks the ordering after every update and logs any entry whose index is not
            // strictly greater than the one before it.
            if(clientMoves.Count > 1)
            {
                for(int index = 0; index < clientMoves.Count - 1;index++)
                {
                    if(clientMoves[index].clientIndex >= clientMoves[index + 1].clientIndex)
                    {
                        UnityEngine.Debug.LogError("clientmove index error!");
                    }
                }
            }
        }

        public void SetMoveStateByFrameIndex(int frameIndex, float frameDeltaTime, bool bServerAdjust) 
        {
            BulletPhysicsState s1 = null;
            BulletPhysicsState s2 = null;
            // Only the first state returned is applied; the second is ignored.
            StateSyncBase.GetStateByFrameIndex<BulletPhysicsState>(clientMoves, frameIndex, out s1, out s2, true, true);

            if(s1 == null) { 
                UnityEngine.Debug.Log("error! fail to fetch client movement for " + rigidBody.name 
                + " from index" + frameIndex);
                return;
            }

            s1.Recover(rigidBody, true);
        }

        public void GenerateObjectStateInfo(bool bNeedForceInfo, int selfID, int otherID, int targetClientIndex, out ObjectStateInfo state)
        {
            state = new ObjectStateInfo();
            // Sends a copy of the newest client move stamped with the target index, so the stored
            // entry keeps its own. Throws if clientMoves is empty.
            state.PhysicsState = clientMoves[clientMoves.Count - 1].Clone();
            state.PhysicsState.clientIndex = targetClientIndex;
            if (bNeedForceInfo)
            {
                foreach (AdditionalForceState forceInfo in ForceInfos)
                {
                    if (forceInfo.NeedSync()) { state.AddForces.Add(forceInfo); }
                }
            }
        }

        public void ClearClientMoves() {
            clientMoves.Clear();
        }

        public BulletPhysicsState GetLastState() { return clientMoves[clientMoves.Count - 1];}
        public void MergeServerResult(int netId, ObjectStateInfo serverState,
            ref int redoIndex, bool bForceMerge, bool isPlayer)
        {
            if (serverState == null) { return; }

            BulletPhysicsState state = serverState.PhysicsState;
            // Remote objects are always checked. The local one is checked only when the server
            // frame is within validateFrameIndexInterval of the current client frame.
            if ( 
                netId != WorldSimulatorBase.WSBInstance.selfId
                || Mathf.Abs(state.clientIndex - 
                    WorldSimulatorBase.WSBInstance.clientGameFrameIndex) < validateFrameIndexInterval)
            {
                ValidateServerResult(netId, state, isPlayer);
            }

            // bTaggedAsRedo is set only by ValidateServerResult in this class and stays set until
            // OnWorldRewind clears it, so one mismatch keeps later merges on the redo path.
            if (!bTaggedAsRedo)
            {
                ackGoodMoveCount++;
            }
            else
            {
                //update all records
                for (int index = 0; index < clientMoves.Count; index++)
                {
                    // Server states overwrite the client predictions for that frame, and redoIndex
                    // tells the caller where re-simulation must begin.
                    if (clientMoves[index].clientIndex == serverState.PhysicsState.clientIndex)
                    {
                        clientMoves[index] = serverState.PhysicsState;
                    }
                }

                state = serverState.PhysicsState;
                redoIndex = state.clientIndex;

                ackBadMoveCount++;
            }
            //clear old force cache as it's server's new time
            //actually everything except server states can be discarded 
            //because of the seperation of client sim and physically correct sim
            ClearForceInfos(ClearFlag.NextPackage);
            foreach (AdditionalForceState forceInfo in serverState.AddForces)
            {
                ForceInfos.Add(forceInfo); 
            }

            //update move stat check
            totalACKMoveCount++;
        }

        private BulletPhysicsState GetClientMoveByFrameIndex(int frameIndex)
        {
            for (int index = clientMoves.Count - 1; index >= 0; index--)
            {
                if (clientMoves[index].clientIndex == frameIndex)
                {
                    return clientMoves[index];
                }
            }
            return null;
        }

        private void ValidateServerResult(int netId, BulletPhysicsState state, bool isPlayer) {
            //find the state in similar time
            bool findOne = false;

            // Accepts the server state if any client state within plus or minus
            // validateFrameIndexInterval frames matches. With 20, that is 41 frames around the
            // server index.
            for (int index = state.clientIndex - validateFrameIndexInterval; index <= state.clientIndex + validateFrameIndexInterval; index++)
            {
                BulletPhysicsState myState = GetClientMoveByFrameIndex(index);
                if (myState != null && myState.Equal(state, isPlayer))
                {
                    findOne = true; break;
                }
            }

            if (!findOne)
            {
                bTaggedAsRedo = true;
            }
        }

        public bool bTaggedAsRedo { get { return _bTaggedAsRedo; } set { _bTaggedAsRedo = value; } }
        #endregion

        /// <summary>
        /// store move state before recover for replay
        /// </summary>
        private BulletPhysicsState restoreMoveState;

        /// <summary>
        /// issue on server, this is a max sync time frame
        /// we need to sync back the object information according state
        /// </summary>
        public bool bServerNeedForceSync = false;

        private bool bHasPushedState;
        private bool _bTaggedAsRedo;
        private int totalACKMoveCount;
        private int ackGoodMoveCount;
        private int ackBadMoveCount;
        private int moveMissCount;

        /// <summary>
        /// physic recover point: pop from here and replay when merge with the state, physics state
        /// and re move back after merged
        /// </summary>
        public void PushMoveState()
        {
            // Pushes are not nested. A second push before a pop logs an error and overwrites the
            // saved state.
            if (bHasPushedState)
            {
                debug.LogError("error push state");
            }
            bHasPushedState = true;

            // The snapshot object is created once and reused, being re-recorded on every push.
            if ( restoreMoveState == null) {
                restoreMoveState = new BulletPhysicsState(rigidBody);
            }
            restoreMoveState.Record(rigidBody, true);
        }

        private void PopMoveState()
        {
            if (bHasPushedState)
            {
                if (restoreMoveState == null || rigidBody == null)
                {
                    debug.LogError("wtf");
                }
                restoreMoveState.Recover(rigidBody, true);
                bHasPushedState = false;
            }
        }

        #region [Used for ForceInfo management]

        public void ApplyCachedForce(int targetFrameIndex)
        {
            // Every cached force is applied; targetFrameIndex is not used.
            foreach (AdditionalForceState forceInfo in ForceInfos) {
                forceInfo.Exec(rigidBody);
            }
        }
        #endregion

        public void RunPreWorldStep() {
            if (PreWorldStep != null) { PreWorldStep(); }
        }

        #region [phsics callbacks store interface]

        /// <summary>
        /// some states with force applied are needed when sync at clients
        /// store on add force event, ref updated from the physics callback
        /// </summary>
        /// <param name="force"></param>
        public void CacheForce(Vector3 force, ForceFlag fType, ExecuteFlag eType, ClearFlag cType)
        {
            ForceInfos.Add(new AdditionalForceState(force, fType, eType, cType));
        }

        /// <summary>
        /// clear useless force that is no more used
        /// </summary>
        public void RemoveCachedForceBefore(int frame) {
            StateSyncBase.RemoveStatesBeforeFrame<AdditionalForceState>(ForceInfos, frame, false);
        }

        public void ClearForceInfos(ClearFlag flag)
        {
            // Iterates backwards so that RemoveAt does not skip elements.
            for (int index = ForceInfos.Count - 1; index >= 0; index--) {
                if (ForceInfos[index].ClearType == flag)
                {
                    ForceInfos.RemoveAt(index);
                }
            }
        }

        #endregion

        public void ClearExecuted() {
            foreach (AdditionalForceState forceInfo in ForceInfos) {
                forceInfo.ClearExecuted();
            }
        }
    }
}
