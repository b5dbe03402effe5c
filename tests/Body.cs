// The game's player prefab beyond World.Character: knees and feet, each bone a Bodypart of its type,
// and the movement and climbing components that the prefab's refs point at.
using System;
using UnityEngine;

static class Body
{
    public static Character Character(string name, Vector3 feet, int owner = 0, bool bot = false)
    {
        Character c = World.Character(name, feet, owner, bot);
        Transform scout = c.transform.Find("Scout");
        foreach (string part in new[] { "Knee_L", "Knee_R", "Foot_L", "Foot_R" })
        {
            GameObject bone = World.Node(part, scout, new Vector3(part.EndsWith("_L") ? -0.15f : 0.15f, part.StartsWith("Knee") ? 0.5f : 0.08f, 0));
            bone.AddComponent<Rigidbody>();
            bone.AddComponent<CapsuleCollider>().radius = 0.1f;
        }
        foreach (Transform bone in scout) bone.gameObject.AddComponent<Bodypart>().partType = Enum.Parse<BodypartType>(bone.name);
        c.refs.movement = c.gameObject.AddComponent<CharacterMovement>();
        c.refs.climbing = c.gameObject.AddComponent<CharacterClimbing>();
        return c;
    }

    // A point of the island's terrain frame (PF_HybridTerrain) in world space.
    public static Vector3 Frame(float x, float y, float z) => World.Origin + new Vector3(x, y, z);
}
