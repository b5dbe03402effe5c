// Stand-in for the game's item classes beyond Item itself: the item database (a loaded asset), item
// states and typed data entries, the item's UI data, its actions and cooking, the cooking blast
// (AOE) with the layer helpers it uses, the inventory slot UI, the loot tables drawn from the
// database's items, and the anti-gravity sphere with its growth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace Zorro.Core
{
    // A singleton asset: the loaded instance of T.
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        static T instance;
        public static T Instance => instance ? instance : instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
    }
}

// The game's serialization namespace, which the items part imports.
namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable { }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

public enum ItemState { Ground, Held, InBackpack }

public class FloatItemData : DataEntryValue { public float Value; }
public class IntItemData : DataEntryValue { public int Value; }
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }

[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
}

public class ItemAction : MonoBehaviour
{
    public virtual void RunAction() { }
}

public class ItemCooking : MonoBehaviour
{
    public GameObject explosionPrefab;
    public bool cookable = true;
    public bool canBeCooked { [MethodImpl(MethodImplOptions.NoInlining)] get => cookable; }
}

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, Terrain }
    public const int TerrainLayer = 20;
    // Everything but Ignore Raycast, or the terrain's layer.
    public static LayerMask GetMask(LayerType layerType) => layerType == LayerType.Terrain ? 1 << TerrainLayer : ~(1 << 2);
    // The first hit between the two points (a swept sphere when the radius is positive).
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius, QueryTriggerInteraction triggers)
    {
        RaycastHit[] hits = new RaycastHit[1];
        Vector3 d = to - from;
        int n = radius > 0 ? Physics.SphereCastNonAlloc(from, radius, d, hits, d.magnitude, GetMask(layerType), triggers) : Physics.RaycastNonAlloc(from, d, hits, d.magnitude, GetMask(layerType), triggers);
        return n > 0 ? hits[0] : default;
    }
}

// A blast that gives each character in range (and in sight, when asked) its status, scaled by the
// distance unless the factor is ignored; it goes off when it starts.
public class AOE : MonoBehaviour
{
    public float range = 5f, statusAmount, minFactor;
    public HelperFunctions.LayerType mask;
    public bool requireLineOfSigh, hasAffliction, ignoreFactor, auto = true;
    public CharacterAfflictions.STATUSTYPE statusType;
    public CharacterAfflictions.STATUSTYPE[] addtlStatus = new CharacterAfflictions.STATUSTYPE[0];
    public List<float> addlStatusAmountOverrides = new List<float>();

    void Start() { if (auto) Explode(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Explode()
    {
        HashSet<Character> hit = new HashSet<Character>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, range, HelperFunctions.GetMask(mask)))
        {
            if (!CharacterRagdoll.TryGetCharacterFromCollider(c, out Character target) || !hit.Add(target) || target.refs == null || !target.refs.afflictions) continue;
            if (requireLineOfSigh && HelperFunctions.LineCheck(transform.position, target.Center, HelperFunctions.LayerType.Terrain, 0, QueryTriggerInteraction.Ignore).transform) continue;
            float factor = ignoreFactor ? 1f : Mathf.Max(minFactor, 1f - Vector3.Distance(transform.position, target.Center) / range);
            target.refs.afflictions.AddStatus(statusType, statusAmount * factor);
            for (int i = 0; i < addtlStatus.Length; i++) target.refs.afflictions.AddStatus(addtlStatus[i], (i < addlStatusAmountOverrides.Count ? addlStatusAmountOverrides[i] : statusAmount) * factor);
        }
    }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
}

// One inventory slot on the HUD: the item's icon and the fuel bar.
public class InventoryItemUI : MonoBehaviour
{
    public RawImage icon;
    public GameObject fuelBar;
    public Image fuelBarFill;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetItem(ItemSlot slot) { if (icon) icon.texture = slot != null && slot.prefab ? slot.prefab.UIData.icon : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Clear() { if (icon) icon.texture = null; }
}

// An item's weights in the spawn pools (its own, not copied to clones); the tables of all pools are
// gathered from the database's items and drawn from by weight.
public class LootData : MonoBehaviour
{
    [NonSerialized] public Dictionary<SpawnPool, int> weights = new Dictionary<SpawnPool, int>();
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    public static void PopulateLootData()
    {
        AllSpawnWeightData = Enum.GetValues(typeof(SpawnPool)).Cast<SpawnPool>().ToDictionary(p => p, p => new Dictionary<ushort, int>());
        foreach (Item item in ItemDatabase.Instance.itemLookup.Values)
            if (item && item.TryGetComponent(out LootData loot)) foreach (KeyValuePair<SpawnPool, int> w in loot.weights) AllSpawnWeightData[w.Key][item.itemID] = w.Value;
    }
    // Without repeats an item is drawn once at most; a draw from an empty table gives the fallback.
    public static List<GameObject> GetRandomItems(SpawnPool pool, int count, bool canRepeat, GameObject fallback)
    {
        Dictionary<ushort, int> left = new Dictionary<ushort, int>(AllSpawnWeightData[pool]);
        List<GameObject> result = new List<GameObject>();
        for (int i = 0; i < count; i++)
        {
            int total = left.Values.Sum();
            if (total <= 0) { if (fallback) result.Add(fallback); continue; }
            float roll = UnityEngine.Random.Range(0f, total);
            ushort id = left.Last(e => e.Value > 0).Key;
            foreach (KeyValuePair<ushort, int> e in left) if ((roll -= e.Value) < 0) { id = e.Key; break; }
            result.Add(ItemDatabase.Instance.itemLookup[id].gameObject);
            if (!canRepeat) left.Remove(id);
        }
        return result;
    }
}

namespace Peak
{
    // The anti-gravity sphere: Delete removes it.
    public class AntiSphere : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Delete() => Destroy(gameObject);
    }

    public class GrowOverTime : MonoBehaviour
    {
        public float endScale = 1f;
    }
}
