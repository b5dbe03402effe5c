/*
 * Asks the item trial to resync whenever a player joins, the master client changes or a player's
 * TF_Peer1 property changes. Other property updates are ignored.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace LannoBex;

public sealed class RoomDataSync : MonoBehaviourPunCallbacks
{
    public override void OnPlayerEnteredRoom(Player player) => ItemsTrial.Instance?.ScheduleResync();
    public override void OnPlayerPropertiesUpdate(Player player, Hashtable changed) { if (changed != null && changed.ContainsKey("TF_Peer1")) ItemsTrial.Instance?.ScheduleResync(); }
    public override void OnMasterClientSwitched(Player master) => ItemsTrial.Instance?.ScheduleResync();
}
