// Stand-in for the game's body parts: one per ragdoll bone, with its type and rigidbody.
using UnityEngine;

public enum BodypartType { Hip, Torso, Head, Knee_L, Knee_R, Foot_L, Foot_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
}
