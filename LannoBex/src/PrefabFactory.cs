/*
 * Builds the custom item templates from the game's own items and keeps them. Prepare looks up
 * native source items and the AntiSphere projectile, makes private copies under a hidden,
 * persistent storage object, builds one template per Kind and registers each one in the item
 * database. Prepare can be called again until it returns true, because each piece that is already
 * finished is skipped. Gravity spawns a networked field by its resource path, and Dispose removes
 * the database registrations and destroys the stored copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LannoBex;

public sealed partial class PrefabFactory : IPunPrefabPool, IDisposable
{
    /// <summary>
    /// This is the resource path prefix for the networked objects, and FieldId is the path that
    /// Gravity spawns.
    /// </summary>
    public const string Prefix = "0_Items/TFItems/";
    public const string FieldId = Prefix + "_AntiField";
    private readonly ModelLibrary models;
    private readonly IconLibrary icons;
    private readonly GameObject storage;
    private readonly Dictionary<Kind, Item> prefabs = new();
    /// <summary>
    /// Holds the private copy of the AntiSphere projectile, and Ready stays false until it exists.
    /// </summary>
    private GameObject gravity;
    public GameObject OrbExplosion { get; private set; }
    public IEnumerable<Item> Templates => prefabs.Values;
    public ModelPart[] ModelParts(Kind kind) => models.Parts(kind);
    public Material ModelMaterial(string key, bool glow) => models.Material(key, glow);
    public PrefabFactory(ModelLibrary models, IconLibrary icons = null)
    {
        this.models = models; this.icons = icons;
        // Storage is kept inactive so that copies parented under it don't run, and
        // DontDestroyOnLoad keeps the templates across scene loads.
        storage = new GameObject("Mivanix_ItemTemplates"); storage.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(storage);
    }
    /// <summary>
    /// Matches by name while ignoring case, and skips custom items so that templates registered
    /// earlier are never picked up as sources.
    /// </summary>
    private static Item Source(string name) => ItemDatabase.Instance.itemLookup.Values.FirstOrDefault(i => i && !ItemData.IsCustom(i) && string.Equals(i.name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Six is the number of Kind members, one template for each Kind.
    /// </summary>
    public bool Ready => prefabs.Count == 6 && gravity;
    public bool Prepare()
    {
        var db = ItemDatabase.Instance;
        // Returns false while the database isn't loaded, so the caller can retry later.
        if (!db || db.itemLookup == null || db.itemLookup.Count == 0) return false;
        if (Ready) return true;
        var milk = Source("Sports Drink"); var lantern = Source("Lantern"); var takoyaki = Source("ScoutCookies"); var orb = Source("Snowball"); var owlberry = Source("Napberry");
        if (!milk || !lantern || !takoyaki || !orb || !owlberry) return false;
        // An object whose scene is not valid is a loaded asset rather than a scene instance, so
        // this finds the projectile prefab itself.
        var sphere = Resources.FindObjectsOfTypeAll<Peak.AntiSphere>().FirstOrDefault(s => s && !s.gameObject.scene.IsValid() && s.gameObject.name == "AntiSphere_Projectile");
        if (!sphere) return false;
        if (!gravity)
        {
            gravity = UnityEngine.Object.Instantiate(sphere.gameObject, storage.transform);
            gravity.name = "TFItem_AntiSphere_Private";
            // The end scale of 20 is set only on the copy, and the native projectile keeps its
            // own.
            gravity.SetActive(false); gravity.GetComponent<Peak.GrowOverTime>().endScale = 20f;
        }
        if (!OrbExplosion)
        {
            var sourceExplosion = lantern.GetComponent<ItemCooking>().explosionPrefab;
            if (!sourceExplosion) throw new InvalidOperationException("Native Lantern cooking explosion missing");
            OrbExplosion = UnityEngine.Object.Instantiate(sourceExplosion, storage.transform);
            OrbExplosion.name = "TFItem_OrbCookExplosion"; OrbExplosion.SetActive(false);
            var native = OrbExplosion.GetComponentInChildren<AOE>(true);
            if (!native) throw new InvalidOperationException("Native cooking AOE missing");
            // The copy's blast deals 0.15 Injury, and its extra statuses and affliction are
            // cleared. The lantern's own explosion prefab is not changed.
            native.statusType = CharacterAfflictions.STATUSTYPE.Injury; native.statusAmount = .15f;
            native.addtlStatus = Array.Empty<CharacterAfflictions.STATUSTYPE>(); native.addlStatusAmountOverrides = new List<float>();
            native.hasAffliction = false; native.ignoreFactor = true; native.minFactor = 0f;
            // The copy is active itself but stays inactive in the hierarchy under storage, so
            // copies instantiated from it start active.
            OrbExplosion.AddComponent<ElectricalBlast>(); OrbExplosion.SetActive(true);
        }
        foreach (Kind kind in Enum.GetValues(typeof(Kind)))
        {
            if (prefabs.ContainsKey(kind)) continue;
            // StormFruit and Owlberry both fall through to the Napberry source.
            var source = kind == Kind.Milk ? milk : kind == Kind.StormOrb ? orb : kind == Kind.Takoyaki ? takoyaki : kind == Kind.ColdlightLantern ? lantern : owlberry;
            Build(kind, source);
        }
        foreach (var item in prefabs.Values)
        {
            // Aborts if a different item already holds the ID. Registering the same object again
            // is allowed, so repeated Prepare calls don't throw.
            if (db.itemLookup.TryGetValue(item.itemID, out var existing) && existing != item) throw new InvalidOperationException("Mivanix item ID collision " + item.itemID);
            db.itemLookup[item.itemID] = item;
        }
        return Ready;
    }
    /// <summary>
    /// Places the hand anchors at the left and right edges of the tray mesh, inset .025 in x, .07
    /// lower and .08 back from the centre. A tray spanning x from -0.2 to 0.2 puts the hands at
    /// -0.175 and 0.175. The forward (0, .32, 1) normalizes to about (0, 0.30, 0.95), which tilts
    /// the tray up.
    /// </summary>
    private static void TakoyakiGrip(Item item, GameObject root)
    {
        var bounds = root.transform.Find("Tray").GetComponent<MeshFilter>().sharedMesh.bounds;
        var left = item.transform.Find("Hand_L"); var right = item.transform.Find("Hand_R");
        if (!left || !right) throw new InvalidOperationException("Native Scout Cookie hand anchors missing");
        left.localPosition = new Vector3(bounds.min.x + .025f, bounds.center.y - .07f, bounds.center.z - .08f);
        right.localPosition = new Vector3(bounds.max.x - .025f, bounds.center.y - .07f, bounds.center.z - .08f);
        item.defaultPos = new Vector3(0, -.12f, .75f); item.defaultForward = new Vector3(0, .32f, 1).normalized;
    }
    /// <summary>
    /// Places the anchors the same way as TakoyakiGrip, but from the Rind mesh and with a flat
    /// forward.
    /// </summary>
    private static void FruitGrip(Item item, GameObject model)
    {
        var rind = model.transform.Find("Rind");
        if (!rind) throw new InvalidOperationException("Owlberry rind mesh missing");
        var bounds = rind.GetComponent<MeshFilter>().sharedMesh.bounds;
        var left = item.transform.Find("Hand_L"); var right = item.transform.Find("Hand_R");
        if (!left || !right) throw new InvalidOperationException("Native fruit hand anchors missing");
        left.localPosition = new Vector3(bounds.min.x + .025f, bounds.center.y - .07f, bounds.center.z - .08f);
        right.localPosition = new Vector3(bounds.max.x - .025f, bounds.center.y - .07f, bounds.center.z - .08f);
        item.defaultPos = new Vector3(0, -.12f, .75f); item.defaultForward = Vector3.forward;
    }
    private static void TintLantern(GameObject go)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            var mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (!mat) continue;
                bool glass = mat.name.StartsWith("LanternGlass", StringComparison.Ordinal);
                if (!glass && !mat.name.StartsWith("M_GasLantern", StringComparison.Ordinal)) continue;
                // Each material is copied before it is tinted, so the shared native lantern
                // materials stay unchanged. Only materials whose names match the glass or lantern
                // body prefixes are replaced.
                var tinted = new Material(mat) { name = "TFItem_Coldlight_" + mat.name };
                if (tinted.HasProperty("_BaseColor")) tinted.SetColor("_BaseColor", glass ? new Color(.78f, .92f, 1f, .4f) : new Color(.13f, .18f, .28f, 1f));
                if (tinted.HasProperty("_Color1")) tinted.SetColor("_Color1", new Color(.78f, .9f, 1f, .3f));
                mats[i] = tinted;
            }
            // sharedMaterials returns a copy of the array, so the edited array has to be assigned
            // back.
            renderer.sharedMaterials = mats;
        }
        foreach (var particles in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main; main.startColor = new Color(.5f, .78f, 1f);
            var overLifetime = particles.colorOverLifetime;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(.8f, .95f, 1f), 0f), new GradientColorKey(new Color(.25f, .6f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .15f), new GradientAlphaKey(0f, 1f) });
            overLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true)) light.color = new Color(.6f, .82f, 1f);
    }
    public void Destroy(GameObject obj) { if (obj) UnityEngine.Object.Destroy(obj); }
    public void Gravity(Vector3 position)
    {
        if (!gravity) throw new InvalidOperationException("Native AntiSphere unavailable");
        // Only the master client in a room spawns the field, and it does so as a room object, so
        // the field belongs to the room rather than to one player.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.InstantiateRoomObject(FieldId, position, Quaternion.identity);
    }
    public void Dispose()
    {
        foreach (var pair in prefabs)
        {
            var db = ItemDatabase.Instance;
            // Removes only entries that still point to this factory's template, and leaves alone
            // any ID that was reassigned in the meantime.
            if (db && db.itemLookup.TryGetValue(pair.Value.itemID, out var item) && item == pair.Value) db.itemLookup.Remove(pair.Value.itemID);
        }
        prefabs.Clear();
        // Destroying storage also destroys the AntiSphere and explosion copies parented under it.
        if (storage) UnityEngine.Object.Destroy(storage);
    }
}
