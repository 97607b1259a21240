/*
 * Contracts used by the network manager: a game rule it can start, avatars holding an ID, and
 * objects that remember their spawn pose.
 */
using UnityEngine;

namespace SOLROREL.Network
{
    public interface IGameRule
    {
        void StartGame(); 
    }

    public interface IAvatarWithID
    {
        string GetAvatarID();
        void SetAvatarID(string id);
    }

    public interface IStartTransformSavable
    {
        void SaveStartPos(Vector3 inPos, Quaternion inRot);
        void ResetToStartPos();
    }
}
