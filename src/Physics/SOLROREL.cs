/*
 * Shared physics vocabulary: flags for how an action executes, which kind of force applies and
 * when state clears, plus interfaces for saving and restoring jump state, reacting to InputState,
 * and stepping or redoing a simulation frame.
 */
using UnityEngine;

namespace SOLROREL.Physics
{
    public enum ExecuteFlag
    {
        None,
        SyncToOther,
        RunLocal,
    }

    public enum ForceFlag
    {
        Impluse,
        Force,
        Torque
    }

    public enum ClearFlag
    {
        EndOfFrame,
        NextPackage,
        Once
    }

    public interface IJumpable
    {
        void TakeJumpState(ref int jumpState, ref float totalSecondJumpDegree);
        void RestoreJumpState(int jumpState, float totalSecondJumpDegree);
    }

    public interface IInputStateHandler
    {
        void HandleByInputState(InputState state);
    }

    public interface IWorldStepSimulator
    {
        int GetID();

        void OnWorldStepSimulate(int frame);
        void OnRedoStepSimulate(int frame);
        void ForceSetTransformInfo(Vector3 loc, Quaternion rot);
    }
}
