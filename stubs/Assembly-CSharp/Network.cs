// Stand-in for the game's networking: the connector that receives Photon's room callbacks, and the
// session wrapper over the current room's custom properties.
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public class NetworkConnector : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCreatedRoom() => Debug.Log("Created room " + PhotonNetwork.CurrentRoom.Name);
}

namespace Peak.Network.NetCode
{
    public static class Session
    {
        public static bool TryGetCustomProperty<T>(string key, out T value)
        {
            if (PhotonNetwork.CurrentRoom?.CustomProperties[key] is T v) { value = v; return true; }
            value = default;
            return false;
        }
        public static void SetCustomProperty(string key, object value) => PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable { [key] = value });
    }
}
