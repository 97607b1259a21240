/*
 * Numbers custom network messages from 10000, so ObjectStateMsg is 10001.
 */
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLROREL.Network
{
    public enum MessageID
    {
        LoginMsg = 10000,
        ObjectStateMsg,
    }

}
