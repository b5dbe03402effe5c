// Stand-in for what a character does: its input (the host presses by setting the fields), climbing,
// movement and jumping, its items, and the ragdoll's body parts.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterInput : MonoBehaviour
{
    public bool jumpWasPressed, jumpIsPressed, sprintIsPressed;
    public bool usePrimaryWasPressed;
    public bool pauseWasPressed, pushToTalkPressed, itemSwitchBlocked;
    public Vector2 movementInput;
    public float scrollInput;
    public int slotPressed = -1, hotbarKeyPressed = -1;

    void Update() => Sample(true);
    // The fields are the devices here; with player movement off, moving and jumping are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)] public void Sample(bool playerMovementActive)
    {
        if (playerMovementActive) return;
        movementInput = Vector2.zero;
        jumpWasPressed = jumpIsPressed = sprintIsPressed = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool SelectSlotWasPressed(int slot) => slotPressed == slot;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool SelectSlotIsPressed(int slot) => slotPressed == slot;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HotbarKeyWasPressed(int key) => hotbarKeyPressed == key;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HotbarKeyIsPressed(int key) => hotbarKeyPressed == key;
}

public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    void Awake() => character = GetComponentInParent<Character>();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CanClimb() => character && !character.data.dead && character.data.fullyConscious;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopAnyClimbing() { character.data.isClimbing = character.data.isClimbingAnything = false; character.data.climbNormal = Vector3.zero; }
}

// Movement values the plug-ins read, the modifiers that ResetFixedVars puts back to their defaults
// at every physics step (effects such as water then set them for that step), and the fall-damage cap.
public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementForce = 10f, drag = 3f, sprintMultiplier = 2f, jumpSpeed = 6f;
    public float movementModifier = 1f, jumpModifier = 1f;
    public bool waterFlag;
    public int fallDamageCapMode;
    public float fallDamageCap = 1f;
    void Awake() => character = GetComponentInParent<Character>();
    [MethodImpl(MethodImplOptions.NoInlining)] void FixedUpdate() => ResetFixedVars();
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetFixedVars() { movementModifier = 1f; jumpModifier = 1f; waterFlag = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetWaterMovementModifier(float movement, float jump, bool flag) { movementModifier = movement; jumpModifier = jump; waterFlag = flag; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CapFallDamage(int mode, float cap) { fallDamageCapMode = mode; fallDamageCap = cap; }
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementForce() => movementForce * (character.data.isSprinting ? sprintMultiplier : 1f);
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryToJump()
    {
        if (character.data.isClimbing) return;
        foreach (Rigidbody body in character.refs.ragdoll.rigidbodies) if (body) body.AddForce(Vector3.up * jumpSpeed, ForceMode.VelocityChange);
    }
}

public class CharacterItems : MonoBehaviour
{
    public bool placingClimbingSpike;
    [MethodImpl(MethodImplOptions.NoInlining)] public void CancelClimbingSpike() => placingClimbingSpike = false;
}

public enum BodypartType { Hip, Torso, Head, Knee_L, Knee_R, Foot_L, Foot_R }

// A ragdoll part; it registers with its character's ragdoll.
public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
    void Awake()
    {
        Rig = GetComponent<Rigidbody>();
        CharacterRagdoll ragdoll = GetComponentInParent<CharacterRagdoll>(true);
        if (ragdoll && !ragdoll.partList.Contains(this)) ragdoll.partList.Add(this);
    }
}
