// Stand-in for the game's services: the game handler that holds them, the connection state, each
// player's persistent data, the save file, the check-in kiosk that starts a climb, and the GUI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameHandler : MonoBehaviour
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static GameHandler Instance { get; private set; }
    public static bool Initialized => Instance;
    void Awake() { Instance = this; services.Clear(); }
    public static T GetService<T>() where T : class
    {
        if (!services.TryGetValue(typeof(T), out object service)) services[typeof(T)] = service = Activator.CreateInstance(typeof(T));
        return (T)service;
    }
}

public class ConnectionService
{
    public class ConnectionStateMachine { public object CurrentState = new InRoomState(); }
    public ConnectionStateMachine StateMachine = new ConnectionStateMachine();
}
public class InRoomState { public bool hasLoadedCustomization; }

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData { get; set; } = new CharacterCustomizationData();
}

// Each player's persistent data; setting it is how the game shares a player's cosmetics with the room.
public class PersistentPlayerDataService
{
    readonly Dictionary<int, PersistentPlayerData> data = new Dictionary<int, PersistentPlayerData>();
    public int sends;
    public PersistentPlayerData GetPlayerData(Player player)
    {
        if (!data.TryGetValue(player.ActorNumber, out PersistentPlayerData d)) data[player.ActorNumber] = d = new PersistentPlayerData();
        return d;
    }
    public void SetPlayerData(Player player, PersistentPlayerData value) { data[player.ActorNumber] = value; sends++; }
}

namespace Peak
{
    // The host's save: the segment reached, written by SaveNow and read back by LoadSavedGameScene.
    public static class Quicksave
    {
        [Serializable] public class HostState { public int mapSegment; }
        public static bool ShouldUseSaveData;
        public static HostState SavedHostState = new HostState();
        public static string SavePath => Path.Combine(Application.persistentDataPath, "Quicksave", "save.json");
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SaveNow()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllText(SavePath, JsonUtility.ToJson(new HostState { mapSegment = MapHandler.Instance ? MapHandler.Instance.currentSegment : 0 }));
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void LoadSavedGameScene()
        {
            ShouldUseSaveData = File.Exists(SavePath);
            if (ShouldUseSaveData) SavedHostState = JsonUtility.FromJson<HostState>(File.ReadAllText(SavePath));
            SceneManager.LoadScene("WilIsland");
        }
    }
}

// The master's check-in starts the climb for the room: every client loads the island.
public class AirportCheckInKiosk : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadIslandMaster(int ascent, byte[] data) => photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", ascent, data);
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] data)
    {
        Ascents.currentAscent = ascent;
        SceneManager.LoadScene(sceneName);
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public string heroTitle;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHeroTitle(string text, AudioClip stinger, bool show) => heroTitle = text;
    public StaminaBar bar;
}

public static class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
}

public class Item : MonoBehaviourPun
{
    public Character holderCharacter;
    public bool isUsingPrimary, isUsingSecondary;
    public float castProgress;
    public int uses;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartUsePrimary() { isUsingPrimary = true; castProgress = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartUseSecondary() => isUsingSecondary = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ContinueUsePrimary() { if (isUsingPrimary) castProgress += Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ContinueUseSecondary() { if (isUsingSecondary) castProgress += Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FinishCastPrimary() { if (!isUsingPrimary) return; isUsingPrimary = false; castProgress = 0f; uses++; }
    public void CancelUsePrimary() { isUsingPrimary = false; castProgress = 0f; }
    public void CancelUseSecondary() => isUsingSecondary = false;
    public ushort itemID;
    public ItemInstanceData data = new ItemInstanceData();

    // The body, hold pose, uses and UI data of the item; its state, its data entries (made when first
    // asked for) and the calls the network makes on it.
    public Rigidbody rig;
    public Vector3 centerOfMass, defaultPos, defaultForward = Vector3.forward;
    public int totalUses = 1;
    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
    public int thrownBy;
    public float throwPower;
    public bool hovered;
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null) data = new ItemInstanceData();
        if (!data.TryGetDataEntry(key, out T value)) data.data[key] = value = new T();
        return value;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddPhysics() { rig = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>(); rig.centerOfMass = centerOfMass; }
    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) => photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, value, position, rotation);
    [PunRPC] void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation) { if (rig) rig.isKinematic = value; transform.SetPositionAndRotation(position, rotation); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetState(ItemState state, Character character)
    {
        itemState = state;
        holderCharacter = state == ItemState.Held ? character : null;
        if (rig) rig.isKinematic = state == ItemState.Held;
    }
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)] public void RPC_SetThrownData(int throwerViewID, float power) { thrownBy = throwerViewID; throwPower = power; }
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)] public void SetItemInstanceDataRPC(ItemInstanceData instanceData) => data = instanceData;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetName() => UIData.itemName;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetItemName(ItemInstanceData instanceData) => GetName();
    [MethodImpl(MethodImplOptions.NoInlining)] public void HoverEnter() => hovered = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void HoverExit() => hovered = false;
}
