// Stand-in for the game's light-giving items and item instance data: a lantern with its light and its
// glow and fire particles, a flare with its colour, the network tracker that carries a thrown flare's
// sparks, and the typed data entries an item carries (lit, colour).
using System.Collections.Generic;
using UnityEngine;

public class Lantern : MonoBehaviour
{
    public Light lanternLight;
    public ParticleSystem lightParticle, fireParticle;
    public float lightIntensity = 1f;
}

public class Flare : MonoBehaviour
{
    public Color flareColor = Color.white;
}

public class TrackableNetworkObject : MonoBehaviour
{
    public Transform currentTracker;
}

public enum DataEntryKey { Lit, Color, ItemCookedAmount, ItemUses, ToolDurability, TotalItemUses }

public abstract class DataEntryValue { }
public class BoolItemData : DataEntryValue { public bool Value; }
public class ColorItemData : DataEntryValue { public Color Value; }

public class ItemInstanceData
{
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();
    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue v) ? v as T : null;
        return value != null;
    }
}
