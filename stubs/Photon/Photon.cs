// Stand-in for Photon (PUN 2, Realtime and ExitGames): one local client in an in-process room.
// Offline mode and online rooms work; custom properties (with expected-value compare-and-set) apply
// at once and raise the callbacks; events and RPCs reach local receivers when the target includes
// them. PhotonHost lets the host (tests) add remote players and play their properties and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // Reading a missing key gives null, as Photon's Hashtable does.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out object v) ? v : null; set => base[key] = value; }
    }

    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
    public class RaiseEventOptions { public ReceiverGroup Receivers; }
    public class RoomOptions { }
    public class TypedLobby { }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData data) => EventReceived?.Invoke(data);
    }

    public class Player
    {
        internal Room room;
        internal Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsInactive { get; internal set; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (room == null && !IsLocal) return false;
            if (!Pun.PhotonHost.Expected(CustomProperties, expectedValues)) return true;
            Pun.PhotonHost.Apply(CustomProperties, propertiesToSet);
            if (room != null) Pun.PhotonNetwork.Callbacks(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        internal readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        internal Room(string name) { Name = name; }
        public string Name { get; }
        public int PlayerCount => players.Count;
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (!Pun.PhotonHost.Expected(CustomProperties, expectedProperties)) return true;
            Pun.PhotonHost.Apply(CustomProperties, propertiesToSet);
            Pun.PhotonNetwork.Callbacks(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; internal set; }
        public PhotonView photonView { get; internal set; }
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    // The pool PUN uses unless a plug-in sets its own: prefabs registered by name in ResourceCache,
    // returned as inactive copies.
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab)) { Debug.LogError("DefaultPool failed to load \"" + prefabId + "\"."); return null; }
            bool active = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(active);
            return copy;
        }
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public class InstantiateParameters
    {
        public string prefabName;
        public Vector3 position;
        public Quaternion rotation;
        public Player creator;
        internal InstantiateParameters(string prefabName, Vector3 position, Quaternion rotation, Player creator) { this.prefabName = prefabName; this.position = position; this.rotation = rotation; this.creator = creator; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public int OwnerActorNr { get; internal set; }
        public bool IsRoomView => OwnerActorNr == 0;
        public Player Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.players.TryGetValue(IsRoomView ? PhotonNetwork.CurrentRoom.MasterClientId : OwnerActorNr, out Player p) ? p : PhotonNetwork.LocalPlayer;
        public bool IsMine => PhotonNetwork.OfflineMode || (IsRoomView ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);
        public void TransferOwnership(int newOwnerId) => OwnerActorNr = newOwnerId;
        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonHost.SendRpc(this, methodName, target, parameters, PhotonNetwork.LocalPlayer);
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;
        public PhotonView photonView => view ? view : view = GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    }

    public static class PhotonNetwork
    {
        static bool offline;
        static int lastViewId = 1000;
        internal static Room room;
        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player(-1, "", true);
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        public static string CloudRegion { get; internal set; }
        public static bool OfflineMode { get => offline; set { if (room != null) LeaveRoom(); offline = value; CloudRegion = value ? null : CloudRegion; } }
        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static bool IsMasterClient => room != null && room.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => room != null && room.players.TryGetValue(room.MasterClientId, out Player p) ? p : null;
        public static Player[] PlayerList => room == null ? new Player[0] : room.players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static double Time => Math.Round(UnityEngine.Time.unscaledTime + PhotonHost.ServerClockOffset, 3);

        // Creates and joins a room in which the local client is actor 1 and master.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            if (room != null) return false;
            room = new Room(roomName ?? Guid.NewGuid().ToString());
            LocalPlayer.ActorNumber = 1;
            PhotonHost.Join(LocalPlayer);
            room.MasterClientId = 1;
            Callbacks(c => c.OnCreatedRoom());
            Callbacks(c => c.OnJoinedRoom());
            return true;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null) =>
            CreateRoom(roomName, roomOptions, typedLobby, expectedUsers);
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (room == null) return false;
            room = null;
            LocalPlayer = new Player(-1, LocalPlayer.NickName, true);
            Callbacks(c => c.OnLeftRoom());
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (room == null && !offline) return false;
            ReceiverGroup receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            PhotonHost.Sent.Add(new PhotonHost.SentEvent { Code = eventCode, Content = eventContent, Receivers = receivers, Reliable = sendOptions.Reliability });
            if (receivers == ReceiverGroup.All || receivers == ReceiverGroup.MasterClient && IsMasterClient)
                NetworkingClient.Receive(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static bool AllocateViewID(PhotonView view) { view.ViewID = ++lastViewId; return true; }
        public static PhotonView GetPhotonView(int viewID) => UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (room == null || !IsMasterClient) { Debug.LogError("Failed to InstantiateRoomObject: only the master client can do this."); return null; }
            return NetworkInstantiate(new InstantiateParameters(prefabName, position, rotation, LocalPlayer), true, false);
        }

        // The pool makes the object inactive; its views get ids and owner, then it is activated.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject, bool instantiateEvent)
        {
            GameObject go = PrefabPool.Instantiate(parameters.prefabName, parameters.position, parameters.rotation);
            if (go == null) { Debug.LogError("Failed to network-Instantiate: " + parameters.prefabName); return null; }
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++lastViewId;
                view.OwnerActorNr = roomObject ? 0 : parameters.creator.ActorNumber;
            }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo) => RemoveInstantiatedGO(targetGo, false);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            if (go == null) { Debug.LogError("Failed to 'network-remove' GameObject because it's null."); return; }
            PrefabPool.Destroy(go);
        }

        internal static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks target in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (target.isActiveAndEnabled)
                    try { call(target); } catch (Exception e) { Debug.LogException(e); }
        }

        // The game's room item: its prefab under 0_Items, with its body kinematic or not.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool isKinematic)
        {
            GameObject go = InstantiateRoomObject("0_Items/" + itemName, position, rotation);
            if (go && go.TryGetComponent(out Rigidbody body)) body.isKinematic = isKinematic;
            return go;
        }
    }

    // Host side of the stand-in: the other peers of the room, the server clock and what this client sent.
    public static class PhotonHost
    {
        public sealed class SentEvent { public byte Code; public object Content; public ReceiverGroup Receivers; public bool Reliable; }
        public sealed class SentRpc { public PhotonView View; public string Method; public RpcTarget Target; public object[] Parameters; }
        public static readonly List<SentEvent> Sent = new List<SentEvent>();
        public static readonly List<SentRpc> Rpcs = new List<SentRpc>();
        public static double ServerClockOffset { get; set; }

        public static void Reset()
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.CloudRegion = "eu";
            PhotonNetwork.PrefabPool = new DefaultPool();
            Sent.Clear(); Rpcs.Clear();
            ServerClockOffset = 0;
        }

        internal static void Join(Player player)
        {
            player.room = PhotonNetwork.room;
            PhotonNetwork.room.players[player.ActorNumber] = player;
        }

        public static Player AddRemotePlayer(int actorNumber, string nickName)
        {
            Player player = new Player(actorNumber, nickName, false);
            Join(player);
            PhotonNetwork.Callbacks(c => c.OnPlayerEnteredRoom(player));
            return player;
        }
        public static void RemovePlayer(Player player, bool inactive = false)
        {
            if (inactive) player.IsInactive = true; else PhotonNetwork.room.players.Remove(player.ActorNumber);
            PhotonNetwork.Callbacks(c => c.OnPlayerLeftRoom(player));
        }
        public static void SetMaster(Player player)
        {
            PhotonNetwork.room.MasterClientId = player.ActorNumber;
            PhotonNetwork.Callbacks(c => c.OnMasterClientSwitched(player));
        }
        // Joins an existing room as a client: the remote players already there, the local one last.
        public static void JoinRoom(string name, int localActor, params Player[] others)
        {
            PhotonNetwork.room = new Room(name);
            foreach (Player p in others) Join(p);
            PhotonNetwork.LocalPlayer.ActorNumber = localActor;
            Join(PhotonNetwork.LocalPlayer);
            PhotonNetwork.room.MasterClientId = others.Length > 0 ? others.Min(p => p.ActorNumber) : localActor;
            PhotonNetwork.Callbacks(c => c.OnJoinedRoom());
        }
        public static Player NewPlayer(int actorNumber, string nickName) => new Player(actorNumber, nickName, false);
        // A remote peer's event, as the local client receives it.
        public static void Deliver(int sender, byte code, object content) => PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, CustomData = content, Sender = sender });

        internal static bool Expected(Hashtable current, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (KeyValuePair<object, object> e in expected)
                if (!Equals(current[e.Key], e.Value)) return false;
            return true;
        }
        // A null value removes the key.
        internal static void Apply(Hashtable current, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> c in changes)
                if (c.Value == null) current.Remove(c.Key); else current[c.Key] = c.Value;
        }

        // Calls the [PunRPC] methods of the view's object when the target includes this client.
        public static void SendRpc(PhotonView view, string method, RpcTarget target, object[] parameters, Player sender)
        {
            if (sender.IsLocal) Rpcs.Add(new SentRpc { View = view, Method = method, Target = target, Parameters = parameters });
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer
                || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient || !sender.IsLocal && (target == RpcTarget.Others || target == RpcTarget.OthersBuffered);
            if (!local) return;
            foreach (MonoBehaviour behaviour in view.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject == view.gameObject))
                foreach (MethodInfo m in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != method || !m.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] p = m.GetParameters();
                    object[] args = p.Length == parameters.Length + 1 && p[p.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Concat(new object[] { new PhotonMessageInfo { Sender = sender, photonView = view } }).ToArray() : parameters;
                    if (args.Length != p.Length) continue;
                    try { m.Invoke(behaviour, args); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }
    }
}
