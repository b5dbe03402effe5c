// Stand-in for the game's character movement and climbing: the movement values the plug-ins read,
// the modifiers that ResetFixedVars puts back to their defaults at every physics step (effects such
// as water then set them for that step), and the fall-damage cap.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterMovement : MonoBehaviour
{
    public float movementForce = 10f, drag = 3f, sprintMultiplier = 1.8f;
    public float movementModifier = 1f, jumpModifier = 1f;
    public bool waterFlag;
    public int fallDamageCapMode;
    public float fallDamageCap = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)] void FixedUpdate() => ResetFixedVars();
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetFixedVars() { movementModifier = 1f; jumpModifier = 1f; waterFlag = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetWaterMovementModifier(float movement, float jump, bool flag) { movementModifier = movement; jumpModifier = jump; waterFlag = flag; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CapFallDamage(int mode, float cap) { fallDamageCapMode = mode; fallDamageCap = cap; }
}

public class CharacterClimbing : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopAnyClimbing() { Character c = GetComponentInParent<Character>(); if (c) c.data.isClimbingAnything = false; }
}
