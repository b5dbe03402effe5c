// Stand-in for the game's body parts and afflictions: each ragdoll part registers with its
// character's ragdoll, and the afflictions on a character keep one amount per status, capped at 1.
using System.Collections.Generic;
using UnityEngine;

public enum BodypartType { Hip, Torso, Head, Knee, Foot }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
    void Awake() { CharacterRagdoll ragdoll = GetComponentInParent<CharacterRagdoll>(true); if (ragdoll && !ragdoll.partList.Contains(this)) ragdoll.partList.Add(this); }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Poison, Hot }
    readonly Dictionary<STATUSTYPE, float> current = new Dictionary<STATUSTYPE, float>();

    void Awake() { Character character = GetComponentInParent<Character>(true); if (character && character.refs != null) character.refs.afflictions = this; }
    public float GetCurrentStatus(STATUSTYPE type) => current.TryGetValue(type, out float value) ? value : 0f;
    // Refused when the character is dead or the status is already full.
    public bool AddStatus(STATUSTYPE type, float amount)
    {
        Character character = GetComponentInParent<Character>(true);
        if (character && character.data && character.data.dead || GetCurrentStatus(type) >= 1f) return false;
        current[type] = Mathf.Min(1f, GetCurrentStatus(type) + amount);
        return true;
    }
}
