using System;
using System.Linq;
using UnityEngine;

namespace LannoBex;

public sealed partial class PrefabFactory
{
    /// <summary>
    /// A template is an inactive clone of its native source under the storage, named by its item
    /// prefab so native spawners and loot ask for it by that name. The model replaces the native look,
    /// except on the lantern, whose native body is kept and tinted cold.
    /// </summary>
    private void Build(Kind kind, Item source)
    {
        var item = UnityEngine.Object.Instantiate(source, storage.transform);
        var go = item.gameObject;
        go.SetActive(false); go.name = ItemData.Prefab(kind); item.itemID = ItemData.Id(kind);
        if (kind != Kind.ColdlightLantern) foreach (var renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        var model = models.Build(kind, go.transform);
        go.AddComponent<ItemModelView>();
        go.AddComponent<ItemStateBehaviour>();
        // Only food kinds have an effect; ItemRules.Food throws for the orb and the lantern.
        if (kind != Kind.StormOrb && kind != Kind.ColdlightLantern) go.AddComponent<FoodAction>();
        if (kind == Kind.Owlberry) { go.AddComponent<OwlberryPlant>().Prepare(); FruitGrip(item, model); }
        if (kind == Kind.Takoyaki) TakoyakiGrip(item, model);
        if (kind == Kind.ColdlightLantern) TintLantern(go);
        // The orb's cooking blast is the private explosion that carries the electrical dose.
        if (kind == Kind.StormOrb) go.GetComponent<ItemCooking>().explosionPrefab = OrbExplosion;
        item.UIData.icon = icons?.Get(kind, false);
        NativeEffects.InitializeTemplatePhysics(item);
        prefabs[kind] = item;
    }
    /// <summary>
    /// PUN's pool contract: an inactive copy at the given pose, outside the storage; PUN assigns the
    /// views and activates it. The field id gives a copy of the private sphere marked as an orb field.
    /// </summary>
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (prefabId == FieldId)
        {
            var field = UnityEngine.Object.Instantiate(gravity, position, rotation);
            field.AddComponent<NativeOrbField>();
            return field;
        }
        var template = prefabs.Values.FirstOrDefault(i => i && Prefix + ItemData.KindOf(i) == prefabId);
        if (!template) throw new InvalidOperationException("Mivanix item template unavailable: " + prefabId);
        return UnityEngine.Object.Instantiate(template.gameObject, position, rotation);
    }
}
