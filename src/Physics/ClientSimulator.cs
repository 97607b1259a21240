using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Diagnostics;
using debug = UnityEngine.Debug;

namespace SOLROREL.Physics
{
    /// <summary>
    /// Visualizes/Lerp Objects according to Authentic Client Side Movements
    /// A system to correct/lerp local client side object movement according to past history
    /// Separate logic part from physics simulation
    /// </summary>
    public class ClientSimulator : MonoBehaviour
    {
        /// <summary>
        /// Default length of one visual lerp segment in seconds; ScaleVisualInterpTotalTime scales
        /// from this value.
        /// </summary>
        private static float standardVisualInterpTotalTime = 0.1f;
        /// <summary>
        /// Overwritten in Awake with Time.fixedDeltaTime, so 0.02 only holds until the first Awake.
        /// </summary>
        private static float engineFixedDeltaTime = 0.02f;

        [Serializable]
        public class MoveHistory
        {
            public Vector3 pos;
            public Quaternion rot;
            public int clientIndex;
            public float frameTime;
        };

        public GameObject RealGameObj { get; set; }
        //ordered Containning beginning point
        List<MoveHistory> authenticMoveHistory = new List<MoveHistory>();

        /// <summary>
        /// time taken for visual lerp completion
        /// </summary>
        float visualInterpTotalTime = standardVisualInterpTotalTime;

        /// <summary>
        /// current interp start time from game start
        /// set interpTime together with game.fixedTime together
        /// </summary>
        private float _currentInterpStartTime = -1.0f;
        /// <summary>
        /// Setting the start time also stores its offset from Time.fixedTime, so currentInterpTime
        /// counts up from the start value as game time passes.
        /// </summary>
        private float interpStartTime { set { _currentInterpStartTime = value; interpStartTimeToGameTime = Time.fixedTime - value; } }
        /// <summary>
        /// offset of interp start time from game start
        /// </summary>
        private float interpStartTimeToGameTime = -1.0f;

        private int _continousInterpCount = 0;
        /// <summary>
        /// Every write, including the ++ in IntervalBasedLerp, retakes the lerp start and end
        /// points, so the snapshot always matches the current end time.
        /// </summary>
        private int continousInterpCount { get { return _continousInterpCount; } set { _continousInterpCount = value; TakeLerpSnapshot(); } }


        /// <summary>
        /// current interping time
        /// </summary>
        private float currentInterpTime { get { return Time.time - interpStartTimeToGameTime; } }
       
        /// <summary>
        /// current interp ending time endTime = startTime + lerpCount * 0.1f
        /// </summary>
        private float currentInterpEndTime { get { return _currentInterpStartTime + continousInterpCount * visualInterpTotalTime; } }

        public void ScaleVisualInterpTotalTime(float scale) { visualInterpTotalTime = standardVisualInterpTotalTime * scale; }

        /// <summary>
        /// Both fields start at -1, so interpolation counts as started only after the offset is set
        /// to a positive value.
        /// </summary>
        private bool HasInterpStarted() { return interpStartTimeToGameTime > 0f; }
        /// <summary>
        /// Frames one lerp segment spans, plus 2 for margin. With 0.1 s and a 0.02 s step: round(5)
        /// + 2 = 7 entries.
        /// </summary>
        private int GetLeastBufferCount() { return Mathf.RoundToInt(visualInterpTotalTime / engineFixedDeltaTime) + 2; }
        private bool IsMoveHistoryBufferEnough() { return authenticMoveHistory.Count >= GetLeastBufferCount(); }

        Vector3 sp; Quaternion sr; 
        Vector3 ep; Quaternion er;

        void TakeLerpSnapshot() 
        {
            // The start point is the currently shown transform, not a history entry, so a new
            // segment continues smoothly from wherever the object is drawn.
            sp = transform.position; sr = transform.rotation;
            GetPosAndRotByFrameTime(currentInterpEndTime, ref ep, ref er);
        }

        /// <summary>
        /// get pos and rot according to frame time
        /// lerp/find it in between if possible
        /// </summary>
        /// <param name="frameTime">target frame time</param>
        /// <param name="pos">target position</param>
        /// <param name="rot">target rotation</param>
        private void GetPosAndRotByFrameTime(float frameTime, ref Vector3 pos, ref Quaternion rot)
        {
            if (authenticMoveHistory.Count == 0) { return; }

            // Scans newest to oldest. An exact time match returns that entry, and a time strictly
            // between two neighbours is interpolated. For example, 0.05 between entries at 0.04
            // and 0.06 gives percent 0.5.
            for (int index = authenticMoveHistory.Count - 1; index >= 0; index--)
            {
                MoveHistory mh = authenticMoveHistory[index];
                if (Mathf.Abs(frameTime - mh.frameTime) < Mathf.Epsilon)
                {
                    pos = mh.pos;
                    rot = mh.rot;
                    return;
                }

                if (index > 0)
                {
                    MoveHistory mhBack = authenticMoveHistory[index - 1];
                    if (mh.frameTime > frameTime && mhBack.frameTime < frameTime)
                    {
                        float percent = (frameTime - mhBack.frameTime) / (mh.frameTime - mhBack.frameTime);
                        pos = Vector3.Lerp(mhBack.pos, mh.pos, percent);
                        rot = Quaternion.Slerp(mhBack.rot, mh.rot, percent);
                        return;
                    }
                }
            }

            // When no entry matches, the newest entry is used. That is only expected when
            // frameTime is past the end of the history.
            if (frameTime < authenticMoveHistory[authenticMoveHistory.Count - 1].frameTime)
            {
                debug.LogError("frame time should be very large here");
            }

            pos = authenticMoveHistory[authenticMoveHistory.Count - 1].pos;
            rot = authenticMoveHistory[authenticMoveHistory.Count - 1].rot;
        }

        public void ClientSimulateReceiveBulletPhysicsState()
        {
            OnReceiveBulletPhysicsState(RealGameObj.transform.position, RealGameObj.transform.rotation, WorldSimulatorBase.WSBInstance.clientGameFrameIndex);
        }

        /// <summary>
        /// Event to receive simulated physics state 
        /// </summary>
        /// <param name="pos">physics transform</param>
        /// <param name="rot">physics rotation</param>
        /// <param name="frameIndex">physics simulate frame index</param>
        public void OnReceiveBulletPhysicsState(Vector3 pos, Quaternion rot, int frameIndex)
        {
            if (bTestMode) { return; }

            MoveHistory newMH = null;

            // Finds the entry with this frame index, or inserts a new one between its neighbours
            // to keep the list sorted. Otherwise a new entry is appended at the end.
            for (int index = 0; index < authenticMoveHistory.Count; index++)
            {
                if (authenticMoveHistory[index].clientIndex == frameIndex)
                {
                    newMH = authenticMoveHistory[index]; break;
                }
                else if (index < authenticMoveHistory.Count - 1)
                {
                    if (authenticMoveHistory[index].clientIndex < frameIndex
                        && authenticMoveHistory[index+1].clientIndex > frameIndex)
                    {
                        newMH = new MoveHistory();
                        authenticMoveHistory.Insert(index + 1, newMH);
                        break;
                    }
                }
            }
            if (newMH == null)
            {
                newMH = new MoveHistory();
                authenticMoveHistory.Add(newMH);
            }

            newMH.pos = pos; newMH.rot = rot;
            newMH.clientIndex = frameIndex;
            // frameTime comes from the frame index, e.g. frame 50 at a 0.02 s step gives 1.0 s. It
            // is not the time the state arrived.
            newMH.frameTime = newMH.clientIndex * Time.fixedDeltaTime;
        }

        #region [control interp status]
        /// <summary>
        /// set interp context to latest done 0.1 second ago (approximately)
        /// </summary>
        private void SetInterpContextToLatest() {
            // Starts at the entry GetLeastBufferCount places from the end, so playback trails the
            // newest state by about one segment plus margin. Callers must make sure Count is at
            // least that size, or the index goes negative.
            interpStartTime = authenticMoveHistory[authenticMoveHistory.Count - GetLeastBufferCount()].frameTime;
            continousInterpCount = 1;
        }
        #endregion

        /// <summary>
        /// flag to indicate should print debug log of the object
        /// </summary>
        private bool bShouldDebugPrint { get { return DebugChannelIndex == TargetDebugIndex; } }
        private static int TargetDebugIndex = -1;
        /// <summary>
        /// get debug output string (for print debug)
        /// </summary>
        private string GetDebugString() { 
            string debugLog = "ClientSimualtor:" + authenticMoveHistory.Count.ToString() + "pos:" + this.transform.position.ToString();
            debugLog += "ict:" + currentInterpTime.ToString() + "iet:" + currentInterpEndTime.ToString() 
            + "endFrame:" + authenticMoveHistory[authenticMoveHistory.Count - 1].frameTime;
            return debugLog;
        }

        public int DebugChannelIndex = 0;

        /// <summary>
        /// force to set tranform
        /// used to recover from bad desync states
        /// </summary>
        public void OnForceSetTransform(Vector3 pos, Quaternion rot) {
            // Uses strictly greater than here, while the kickoff check uses greater or equal. With
            // exactly the minimum count, the start time is set to the newest entry instead.
            if (authenticMoveHistory.Count > GetLeastBufferCount()) {
                SetInterpContextToLatest();
            } else if (authenticMoveHistory.Count > 0) {
                interpStartTime = authenticMoveHistory[authenticMoveHistory.Count - 1].frameTime;
            }
            continousInterpCount = 1;
            // Start and end points are equal, so the lerp holds the object still at the forced
            // pose until the segment ends.
            sp = pos; ep = pos; sr = rot;  er = rot;
            transform.position = pos; transform.rotation = rot;
            if (bShouldDebugPrint) { UnityEngine.Debug.LogWarning("OnForceSetTransform:" + pos.ToString()); }
        }

        private float visualInterpAdjustTime = 0.0f;

        /// <summary>
        /// Fraction of the current segment that has elapsed. The adjust time stretches the segment
        /// to absorb the overshoot from the previous frame.
        /// </summary>
        private float GetLerpPercent() { return (currentInterpTime - (currentInterpEndTime - visualInterpTotalTime - visualInterpAdjustTime)) / (visualInterpTotalTime + visualInterpAdjustTime); }

        /// <summary>
        /// interpolation pos and rot
        /// Interval based means history only divided by time and 
        /// </summary>
        void IntervalBasedLerp()
        {
            //lerp kickoff
            if (!HasInterpStarted() && IsMoveHistoryBufferEnough()) {
                SetInterpContextToLatest();
            }

            if (HasInterpStarted())
            {
                // More than one whole segment behind the end time means playback has stalled, so
                // it jumps back to the latest buffered context, holding still until history refills.
                if (currentInterpTime > currentInterpEndTime + visualInterpTotalTime)
                {
                    if (!IsMoveHistoryBufferEnough()) { return; }
                    UnityEngine.Debug.Log(String.Format("sic in when lag enough, {0} , {1}, {2}, {3}, {4}, {5} ", Time.fixedDeltaTime, Time.fixedTime,
                    currentInterpTime, currentInterpEndTime, authenticMoveHistory[authenticMoveHistory.Count - 1].frameTime,
                    RealGameObj.GetComponent<NetworkIdentity>().netId.ToString()));
                    SetInterpContextToLatest();
                }
                //lag behind too much, catch up by kickoff immediately
                else if(authenticMoveHistory.Count - GetLeastBufferCount() > 0 && currentInterpEndTime < authenticMoveHistory[authenticMoveHistory.Count - GetLeastBufferCount()].frameTime - 0.1f){
                        SetInterpContextToLatest();
                //fix interp time to adjust delta lag
                } else if (currentInterpTime > currentInterpEndTime) {
                    // The segment has just run out. The overshoot is carried into the next
                    // segment's length, and the count is incremented to move the end point
                    // forward.
                    visualInterpAdjustTime = (Time.deltaTime - (currentInterpTime - currentInterpEndTime));
                    continousInterpCount++;
                } 

                float lerpPercent = GetLerpPercent();

                transform.position = Vector3.Lerp(sp, ep, lerpPercent);
                transform.rotation = Quaternion.Slerp(sr, er, lerpPercent);

                if (bShouldDebugPrint) { UnityEngine.Debug.LogWarning("CurrentState:" + GetDebugString()); }
            }
        }

        /// <summary>
        /// remove useless MoveHistory that would never interp any more
        /// </summary>
        void DiscardUselessHistory()
        {
            if(!HasInterpStarted()){ return; }

            int curHistoryCount = authenticMoveHistory.Count;
            for (int index = curHistoryCount - 1; index >= 0; index--)
            {
                // Drops entries more than one segment older than the current play time. Iterating
                // backwards keeps the indices valid while removing.
                if (authenticMoveHistory[index].frameTime < currentInterpTime - visualInterpTotalTime)
                {
                    authenticMoveHistory.RemoveAt(index);
                }
            }
        }

        void Awake()
        {
            // Uses the project's fixed timestep, so the buffer size matches the real physics rate.
            engineFixedDeltaTime = Time.fixedDeltaTime;
        }

        void UpdateVisualLerp() {
            IntervalBasedLerp();

            DiscardUselessHistory();
        }

        #region [Used for Testing Purpose]
        //Simulate Simulator, testmode generate client movement events
        float testAngularSpeed = 90f;

        int currentFrameCount = 0;
        float startRecordMHTime = 0.0f;
        void UpdateTest()
        {
            if (bTestMode)
            {
                currentFrameCount++;

                RecordNewMoveHistory();
            }
        }

        void Update()
        {
            if (RealGameObj != null)
            {
                UpdateVisualLerp();
            }
        }

        /// <summary>
        /// restore to target object directly
        /// usable when init the sim
        /// </summary>
        public void ResetToTarget(Transform target) 
        {
            OnForceSetTransform(target.position, target.rotation);
        }

        private void GenerateTestXZPlaneTrajectoryByFrameCount(int frameCount, ref Vector3 pos, ref Quaternion rot)
        {
            // Frames per full loop at testAngularSpeed degrees per second. At 90 deg/s and 0.02 s
            // this is floor(4 / 0.02) = 200.
            int cycleFrameCount = Mathf.FloorToInt(360.0f / testAngularSpeed / Time.fixedDeltaTime);

            float frameAngle = (float)(frameCount % cycleFrameCount) / cycleFrameCount * 2.0f * 3.14f;
            // The radius swings between 0 and 20 twice per loop.
            float radius = 10.0f + Mathf.Cos(frameAngle * 2.0f) * 10.0f;
            pos.x = Mathf.Cos(frameAngle) * radius;
            pos.z = Mathf.Sin(frameAngle) * radius;
            rot = Quaternion.LookRotation(Vector3.Cross(-pos.normalized, Vector3.up), Vector3.up);
        }

        private void GenerateStraightLineTrajectory(int frameCount, ref Vector3 pos, ref Quaternion rot) 
        {
            int cycleFrameCount = Mathf.FloorToInt(360.0f / testAngularSpeed / Time.fixedDeltaTime);
            float percent = (float)(frameCount % cycleFrameCount) / cycleFrameCount;

            pos.x = percent * 20.0f; pos.z = percent * 20.0f; 
            rot = Quaternion.AngleAxis(percent * 360.0f, Vector3.up);
        }

        void RecordNewMoveHistory() 
        {
            if (currentFrameCount == 1) { startRecordMHTime = Time.time; }

            MoveHistory newMH = new MoveHistory();
            newMH.frameTime = startRecordMHTime + currentFrameCount * engineFixedDeltaTime;
            GenerateTestXZPlaneTrajectoryByFrameCount(currentFrameCount, ref newMH.pos, ref newMH.rot);
            authenticMoveHistory.Add(newMH);
        }

        /// <summary>
        /// randomly reset object pos and rot each 1 second
        /// </summary>
        IEnumerator TestForceSetLoc()
        {
            yield return new WaitForSeconds(1.0f);
            Vector3 vec = Vector3.zero;
            vec.x = UnityEngine.Random.Range(-20, 20);
            vec.z = UnityEngine.Random.Range(-20, 20);
            Quaternion rot = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Vector3.up);
            OnForceSetTransform(vec, rot);
            // Restarts itself, so the reset repeats every second once started.
            StartCoroutine(TestForceSetLoc());
        }

        #endregion


        /// <summary>
        /// a flag to indicate if the simulator is fed with predefined input for unit test purpose
        /// </summary>
        private bool bTestMode
        {
            get { return false; }
        }
    }
}
