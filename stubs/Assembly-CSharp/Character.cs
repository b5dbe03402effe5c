// Stand-in for the game's characters: Character with its data, refs, customization, ragdoll and the
// spawner that makes the local player. The host builds a character rig; Awake wires the refs from the
// components found on it, as the game's prefab does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();
    public bool isBot;
    public CharacterData data;
    public CharacterRefs refs;

    public class CharacterRefs
    {
        public CharacterCustomization customization;
        public CharacterRagdoll ragdoll;
        public CharacterAfflictions afflictions;
        public CharacterClimbing climbing;
        public CharacterItems items;
        public CharacterMovement movement;
    }

    void Awake()
    {
        data = GetComponent<CharacterData>() ?? gameObject.AddComponent<CharacterData>();
        refs = new CharacterRefs { customization = GetComponentInChildren<CharacterCustomization>(true), ragdoll = GetComponentInChildren<CharacterRagdoll>(true),
            afflictions = GetComponent<CharacterAfflictions>(), climbing = GetComponent<CharacterClimbing>(), items = GetComponent<CharacterItems>(), movement = GetComponent<CharacterMovement>() };
        input = GetComponent<CharacterInput>();
        AllCharacters.Add(this);
        if (photonView && photonView.IsMine && !isBot) localCharacter = this;
    }
    void OnDestroy() { AllCharacters.Remove(this); if (localCharacter == this) localCharacter = null; }

    [PunRPC]
    void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;

    public CharacterInput input;
    public Vector3 Center
    {
        get
        {
            Vector3 sum = Vector3.zero; int n = 0;
            if (refs != null && refs.ragdoll) foreach (Rigidbody body in refs.ragdoll.rigidbodies) if (body) { sum += body.position; n++; }
            return n > 0 ? sum / n : transform.position;
        }
    }
    // Stamina never exceeds what the afflictions leave of the bar.
    public void ClampStamina() { if (refs != null && refs.afflictions) data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, Mathf.Max(0f, 1f - refs.afflictions.statusSum)); }
    void Fall(float seconds, float screenShake) => data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
    void AddForce(Vector3 force, float minRandomMultiplier, float maxRandomMultiplier)
    {
        foreach (Rigidbody body in refs.ragdoll.rigidbodies) if (body) body.AddForce(force * Random.Range(minRandomMultiplier, maxRandomMultiplier));
    }
    // A fall that knocks the character down for the given seconds.
    [PunRPC]
    void RPCA_Fall(float seconds, float extra) => data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);

    Bodypart GetBodypart(BodypartType type) => refs.ragdoll && refs.ragdoll.partDict.TryGetValue(type, out Bodypart part) ? part : null;
    void AddExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(data.extraStamina + amount);
}

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool fullyConscious = true, isSprinting, isClimbing, isClimbingAnything;
    public Vector3 climbNormal;
    public Item currentItem;
    public float currentStamina = 1f, fallSeconds, inWater;
    public float extraStamina;
    public Vector3 lookDirection;
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Rigidbody> rigidbodies = new List<Rigidbody>();
    void Awake() => rigidbodies = GetComponentsInChildren<Rigidbody>(true).ToList();
    [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleKinematic(bool kinematic) { foreach (Rigidbody body in rigidbodies) if (body) body.isKinematic = kinematic; }
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict => GetComponentsInChildren<Bodypart>(true).ToDictionary(p => p.partType, p => p);

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider ? collider.GetComponentInParent<Character>() : null;
        return character;
    }
}

[System.Serializable]
public class CharacterCustomizationData
{
    public int currentSkin, currentEyes, currentMouth, currentOutfit, currentHat, currentAccessory, currentSash, currentMedal;
}

// The customization of one character. Its owner asks Steam for the saved cosmetics at Start; the
// stand-in's "Steam" answer is whatever the player's persistent data already holds, sent to the room.
public class CharacterCustomization : MonoBehaviour
{
    public static string MainTex = "_MainTex";
    public CustomizationRefs refs = new CustomizationRefs();
    public int steamFetches;

    public class CustomizationRefs { public Renderer[] PlayerRenderers = new Renderer[0]; }

    [MethodImpl(MethodImplOptions.NoInlining)] void Start()
    {
        Character character = GetComponentInParent<Character>();
        if (character && character.photonView && character.photonView.IsMine) TryGetCosmeticsFromSteam();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryGetCosmeticsFromSteam() => StartCoroutine(GetCosmeticsFromSteamRoutine());
    IEnumerator GetCosmeticsFromSteamRoutine()
    {
        yield return null;
        steamFetches++;
        PersistentPlayerDataService service = GameHandler.GetService<PersistentPlayerDataService>();
        service.SetPlayerData(PhotonNetwork.LocalPlayer, service.GetPlayerData(PhotonNetwork.LocalPlayer));
        if (GameHandler.GetService<ConnectionService>().StateMachine.CurrentState is InRoomState state) state.hasLoadedCustomization = true;
    }
}

// Spawns the local player's character from its prefab, as the game does on arriving at a scene.
public class CharacterSpawner : MonoBehaviour
{
    public enum SpawnFlavor { Normal, Revive, Start }
    public GameObject characterPrefab;
    public Transform spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)] public Character SpawnMyPlayerCharacter(SpawnFlavor flavor, Transform at, Vector3 position, bool exact)
    {
        Vector3 target = at ? at.position : position;
        GameObject go = Object.Instantiate(characterPrefab, target, at ? at.rotation : Quaternion.identity);
        PhotonView view = go.GetComponent<PhotonView>();
        if (view) { PhotonNetwork.AllocateViewID(view); view.TransferOwnership(PhotonNetwork.LocalPlayer.ActorNumber); }
        go.SetActive(true);
        return go.GetComponent<Character>();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnHostCharacter() => SpawnMyPlayerCharacter(SpawnFlavor.Start, spawnPoint, Vector3.zero, false);
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnSelfAtSpecificPosition(SpawnFlavor flavor, Vector3 position, bool exact) => SpawnMyPlayerCharacter(flavor, null, position, false);
}
