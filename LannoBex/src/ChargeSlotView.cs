/*
 * Adds a custom charge bar and icon to inventory slots that hold custom items, steers how chests
 * spawn Takoyaki and what loot they hold, and logs chest draws. The SetItem and Clear patches
 * attach, bind and clear a ChargeSlotView, which rebuilds its display every frame. ChestSpawnScope
 * publishes the spawner being filled in ChestItemRotation.Current while SpawnItems runs, and the
 * instantiation and OffsetSpawn patches read it to set the Takoyaki rotation. ChestLootPatch sends
 * owned luggage draws to ChestLoot, which copies the native weight tables and adds entries under
 * private pool keys, and it falls back to the native draw whenever ChestLoot declines.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LannoBex
{
    // Custom per-slot item and charge presentation. The native item-name SDF and timed/fuel bar are
    // deliberately left to MilaLio; a separate UGUI image avoids mutating that material.
    public sealed class ChargeSlotView : MonoBehaviour
    {
        /// <summary>
        /// Bind sets ui and slot. Build creates bar, background and fill the first time they are
        /// needed, and fallbackSprite belongs to this component, which destroys it in OnDestroy.
        /// </summary>
        private InventoryItemUI? ui;
        private ItemSlot? slot;
        private Image? background;
        private Image? fill;
        private RectTransform? bar;
        private Sprite? fallbackSprite;

        /// <summary>
        /// Refreshes at once so the slot is right on the frame SetItem binds it, without waiting
        /// for LateUpdate.
        /// </summary>
        public void Bind(InventoryItemUI owner, ItemSlot value) { this.ui = owner; slot = value; Refresh(); }
        /// <summary>
        /// Polling every frame lets the icon and fill follow charge changes in slot data without
        /// any event hook.
        /// </summary>
        private void LateUpdate() => Refresh();

        /// <summary>
        /// Expects ui to be set. The bar becomes a sibling of the native fuel bar when one exists,
        /// otherwise a child of the slot UI, so the layout Refresh copies from the fuel bar is in
        /// the same parent space.
        /// </summary>
        private void Build()
        {
            var source = ui!.fuelBar ? ui.fuelBar!.transform as RectTransform : null;
            var go = new GameObject("Mivanix_ChargeBar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            bar = go.GetComponent<RectTransform>();
            bar!.SetParent(source ? source!.parent : ui!.transform, false);
            background = go.GetComponent<Image>();
            background!.color = new Color(0.12f, 0.06f, 0.18f, 0.95f);
            background.raycastTarget = false;

            var childGo = new GameObject("Charge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var child = childGo.GetComponent<RectTransform>();
            child.SetParent(bar, false);
            // These anchors and offsets stretch the fill to cover the whole bar rect.
            child.anchorMin = Vector2.zero; child.anchorMax = Vector2.one;
            child.offsetMin = Vector2.zero; child.offsetMax = Vector2.zero;
            fill = childGo.GetComponent<Image>();
            fill!.color = new Color(0.68f, 0.30f, 1f, 1f);
            fill.raycastTarget = false;
            // A horizontal fill with origin 0 grows from the left, so fillAmount directly sets the
            // visible share of the bar.
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal; fill.fillOrigin = 0;

            // A Filled image needs a sprite to draw its fill, so the native fuel-fill sprite is
            // reused. Without one, a sprite is made from the white texture and kept so OnDestroy
            // can free it.
            var sprite = ui!.fuelBarFill ? ui.fuelBarFill!.sprite : null;
            if (!sprite)
            {
                var white = Texture2D.whiteTexture;
                fallbackSprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(.5f, .5f));
                sprite = fallbackSprite;
            }
            background.sprite = sprite;
            fill.sprite = sprite;
        }

        public void Refresh()
        {
            var item = slot?.prefab;
            // The Unity bool check also treats a destroyed ui as absent.
            bool custom = ui && ItemData.IsCustom(item);
            var icons = ItemsTrial.Instance?.Icons;
            if (custom && icons != null && ui!.icon)
            {
                // The icon texture depends on the item kind and on whether its charge counts as
                // full. It is only replaced when the lookup returns a texture.
                var tex = icons.Get(ItemData.KindOf(item), ItemRules.Full(ItemData.Charge(slot!.data)));
                if (tex) ui.icon!.texture = tex;
            }

            bool showCharge = custom && ItemRules.ManualCharge(ItemData.KindOf(item));
            if (!showCharge)
            {
                // The bar is hidden rather than destroyed, so a later custom item reuses it.
                if (bar) bar.gameObject.SetActive(false);
                return;
            }

            // The bar is built lazily, so slots that never show a chargeable item create no
            // objects.
            if (!bar) Build();
            bar!.gameObject.SetActive(true);

            var source = ui!.fuelBar ? ui.fuelBar!.transform as RectTransform : null;
            if (source)
            {
                bar.anchorMin = source!.anchorMin; bar.anchorMax = source.anchorMax;
                bar.pivot = source.pivot; bar.sizeDelta = source.sizeDelta;
                bar.localRotation = source.localRotation; bar.localScale = source.localScale;
                bar.anchoredPosition = source.anchoredPosition;
                // While the native fuel bar is active, this bar moves up by the fuel bar's height,
                // at least 3, plus 3, so the two stack. A 6-high fuel bar gives a shift of 9.
                float height = Mathf.Max(3f, source.rect.height);
                if (ui!.fuelBar!.activeSelf) bar.anchoredPosition += Vector2.up * (height + 3f);
            }
            else
            {
                // With no fuel bar, a 4-high strip sits at 5% of the slot height. Since
                // sizeDelta.x is 0, it spans exactly 12% to 88% of the width.
                bar.anchorMin = new Vector2(.12f, .05f); bar.anchorMax = new Vector2(.88f, .05f);
                bar.pivot = new Vector2(.5f, 0); bar.sizeDelta = new Vector2(0, 4); bar.anchoredPosition = Vector2.zero;
            }
            // The ratio is clamped to 0..1, so a charge above ChargeCost still shows a full bar.
            fill!.fillAmount = Mathf.Clamp01(ItemData.Charge(slot!.data) / ItemRules.ChargeCost);
        }

        /// <summary>
        /// The component stays on the slot and is bound again by the next SetItem. Only the slot
        /// reference and the bar's visibility are reset.
        /// </summary>
        public void Clear()
        {
            slot = null;
            if (bar) bar.gameObject.SetActive(false);
        }

        /// <summary>
        /// The bar can live under the fuel bar's parent rather than under this GameObject, so it is
        /// destroyed explicitly along with the sprite made here.
        /// </summary>
        private void OnDestroy()
        {
            if (bar) Destroy(bar.gameObject);
            if (fallbackSprite) Destroy(fallbackSprite);
        }
    }

    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.SetItem), new[] { typeof(ItemSlot) })]
    internal static class ItemSlotPresentationPatch
    {
        private static void Postfix(InventoryItemUI __instance, ItemSlot __0)
        {
            var view = __instance.GetComponent<ChargeSlotView>();
            // A view is only added for custom items. Once it exists, it is bound even for null or
            // ordinary slots so that Refresh hides its bar.
            if (!view && (__0 == null || !ItemData.IsCustom(__0.prefab))) return;
            if (!view) view = __instance.gameObject.AddComponent<ChargeSlotView>();
            view.Bind(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.Clear), new System.Type[] { })]
    internal static class ItemSlotClearPatch
    {
        private static void Postfix(InventoryItemUI __instance) => __instance.GetComponent<ChargeSlotView>()?.Clear();
    }

    /// <summary>
    /// Current holds the chest spawner being filled, or null. Upward currently returns the chest
    /// rotation unchanged.
    /// </summary>
    public static class ChestItemRotation
    {
        internal static Spawner? Current;
        public static Quaternion Upward(Quaternion chest) => chest;
    }

    // The native coroutine can suspend; the scope must follow the exact private chest, not a shared stack.
    [HarmonyPatch(typeof(Spawner), "SpawnItems", new[] { typeof(System.Collections.Generic.List<Transform>) })]
    internal static class ChestSpawnScope
    {
        // The previous scope goes into __state. Current becomes this spawner only for an owned
        // Luggage, so other spawners clear the scope instead of inheriting it.
        private static void Prefix(Spawner __instance, out Spawner? __state)
        {
            __state = ChestItemRotation.Current;
            var owned = __instance.GetComponent<MilaLioNativeProps.OwnedNativeProp>();
            ChestItemRotation.Current = __instance is Luggage && owned ? __instance : null;
        }

        // Harmony runs the finalizer even when SpawnItems throws. It restores the earlier scope
        // and returns the exception unchanged, so it is still rethrown.
        private static System.Exception? Finalizer(System.Exception? __exception, Spawner? __state)
        {
            ChestItemRotation.Current = __state;
            return __exception;
        }
    }

    // Apply rotation at the instantiation boundary.
    [HarmonyPatch(typeof(Photon.Pun.PhotonNetwork), "InstantiateItemRoom",
        new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(bool) })]
    internal static class ChestTakoyakiRotation
    {
        // Only while a chest scope is active, and only for the Takoyaki prefab name, is the
        // rotation argument replaced with the chest-based rotation.
        private static void Prefix(string __0, ref Quaternion __2)
        {
            var spawner = ChestItemRotation.Current;
            if (spawner && __0 == ItemData.Prefab(Kind.Takoyaki)) __2 = ChestItemRotation.Upward(spawner!.transform.rotation);
        }
    }

    [HarmonyPatch(typeof(Spawner), "OffsetSpawn", new[] { typeof(Item) })]
    internal static class ChestTakoyakiPose
    {
        // After the native offset step, the chest-based rotation is applied again to the transform
        // and, if present, the rig. This happens only for a custom Takoyaki spawned by the scoped
        // chest.
        private static void Postfix(Spawner __instance, Item __0)
        {
            if (!__instance || ChestItemRotation.Current != __instance || !ItemData.IsCustom(__0) ||
                ItemData.KindOf(__0) != Kind.Takoyaki) return;
            var rotation = ChestItemRotation.Upward(__instance.transform.rotation);
            __0.transform.rotation = rotation; if (__0.rig) __0.rig!.rotation = rotation;
        }
    }

    // Private pools = copies of the native tables with targeted Mivanix additions. The native
    // pools themselves are never mutated.
    public sealed class ChestLoot : System.IDisposable
    {
        /// <summary>
        /// Negative values serve as private keys in the native weight dictionary. Ensure throws if
        /// either key is already held by a table it did not insert.
        /// </summary>
        public const SpawnPool Ordinary = (SpawnPool)(-62101), Epic = (SpawnPool)(-62102);
        /// <summary>
        /// cache is the native dictionary the private tables were inserted into. normalSource and
        /// epicSource are the native tables they were copied from, so Ensure can tell when any of
        /// them has been replaced.
        /// </summary>
        private readonly PrefabFactory factory; private System.Collections.Generic.Dictionary<SpawnPool, System.Collections.Generic.Dictionary<ushort, int>>? cache;
        private System.Collections.Generic.Dictionary<ushort, int>? normal, epic, normalSource, epicSource;
        public int Draws { get; private set; } public int Fallbacks { get; private set; }
        public ChestLoot(PrefabFactory factory) { this.factory = factory; }

        // Synchronously preload only the server-owned chest's draw using native selection/repeat semantics.
        public bool TryDraw(Spawner spawner, int count, bool repeat, out System.Collections.Generic.List<UnityEngine.GameObject>? result)
        {
            result = null;
            if (!(spawner is Luggage) || !MilaLioSolo.SharedWorld.Ready || !MilaLioSolo.SharedWorld.Authority) return false;
            var owner = spawner.GetComponent<MilaLioNativeProps.OwnedNativeProp>();
            if (!owner || owner!.epoch != MilaLioSolo.SharedWorld.Epoch || string.IsNullOrEmpty(owner.site) ||
                (!owner.site.StartsWith("world:", System.StringComparison.Ordinal) && !owner.site.StartsWith("camp:", System.StringComparison.Ordinal))) return false;
            if (spawner.spawnPool != SpawnPool.Items && spawner.spawnPool != SpawnPool.LuggageItems) return false;
            try
            {
                // Throwing here sends control to the catch block, which counts a fallback, logs
                // the message and declines the draw.
                if (!factory.Prepare()) throw new System.InvalidOperationException("Item prefabs not ready");
                Ensure();
                var pool = spawner.spawnPool == SpawnPool.LuggageItems ? Epic : Ordinary;
                // The native random selection runs over the private copy, keeping its count,
                // repeat and fallback behaviour.
                result = LootData.GetRandomItems(pool, count, repeat, spawner.fallbackSpawn);
                Draws++; ItemsTrial.Event("chest-loot", "site=" + owner.site + " epic=" + (pool == Epic) +
                    " count=" + result.Count + " ids=" + string.Join(",", result.Select(o => o.GetComponent<Item>().itemID.ToString()).ToArray()));
                return true;
            }
            catch (System.Exception e) { Fallbacks++; ItemsTrial.Event("chest-loot-fallback", "site=" + owner.site + " " + e.Message); return false; }
        }

        /// <summary>
        /// Does nothing while the native dictionary, both native tables and both private entries
        /// are still the same instances. Otherwise the private tables are rebuilt and registered
        /// again.
        /// </summary>
        private void Ensure()
        {
            if (LootData.AllSpawnWeightData == null) LootData.PopulateLootData();
            var all = LootData.AllSpawnWeightData!;
            var nativeNormal = all[SpawnPool.Items]; var nativeEpic = all[SpawnPool.LuggageItems];
            System.Collections.Generic.Dictionary<ushort, int> knownNormal, knownEpic;
            if (ReferenceEquals(cache, all) && ReferenceEquals(nativeNormal, normalSource) && ReferenceEquals(nativeEpic, epicSource) &&
                all.TryGetValue(Ordinary, out knownNormal) && ReferenceEquals(knownNormal, normal) &&
                all.TryGetValue(Epic, out knownEpic) && ReferenceEquals(knownEpic, epic)) return;
            if ((all.TryGetValue(Ordinary, out var occupied) && !ReferenceEquals(occupied, normal)) ||
                (all.TryGetValue(Epic, out var occupiedEpic) && !ReferenceEquals(occupiedEpic, epic)))
                throw new System.InvalidOperationException("Private Mivanix loot key collision");
            var items = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values;
            // Single throws unless exactly one item has the name. TryDraw turns that into a
            // fallback.
            var lantern = items.Single(i => i && i.name == "Lantern"); var cookies = items.Single(i => i && i.name == "ScoutCookies");
            var nextNormal = new System.Collections.Generic.Dictionary<ushort, int>(nativeNormal);
            var nextEpic = new System.Collections.Generic.Dictionary<ushort, int>(nativeEpic);
            // Every id in the custom range is stripped from both copies, so only the weights set
            // below remain.
            for (int id = ItemData.FirstId; id <= ItemData.LastId; id++) { nextNormal.Remove((ushort)id); nextEpic.Remove((ushort)id); }
            nextNormal.Remove(lantern.itemID); nextNormal.Remove(cookies.itemID);
            nextNormal[ItemData.Id(Kind.Takoyaki)] = 15;
            nextNormal[ItemData.Id(Kind.ColdlightLantern)] = 20; nextNormal[ItemData.Id(Kind.StormOrb)] = 20; nextNormal[ItemData.Id(Kind.Milk)] = 15;
            nextEpic[ItemData.Id(Kind.StormOrb)] = 20;
            // Removes entries registered in an earlier cache before the new tables are recorded.
            Dispose();
            cache = all; normalSource = nativeNormal; epicSource = nativeEpic;
            normal = nextNormal; epic = nextEpic;
            all[Ordinary] = normal; all[Epic] = epic;
        }

        /// <summary>
        /// Only entries that are still the instances this object inserted are removed, so a table
        /// put there by anything else is left alone.
        /// </summary>
        public void Dispose()
        {
            if (cache != null)
            {
                if (cache.TryGetValue(Ordinary, out var n) && ReferenceEquals(n, normal)) cache.Remove(Ordinary);
                if (cache.TryGetValue(Epic, out var e) && ReferenceEquals(e, epic)) cache.Remove(Epic);
            }
            cache = null;
        }
    }

    // Draw private chest loot first; anything not handled falls back to the native draw.
    [HarmonyPatch(typeof(Spawner), "GetObjectsToSpawn", new[] { typeof(int), typeof(bool) })]
    internal static class ChestLootPatch
    {
        // A false return skips the native method and uses selected as its result. Any refusal or
        // failure returns true.
        private static bool Prefix(Spawner __instance, int __0, bool __1, ref System.Collections.Generic.List<GameObject>? __result)
        {
            var mod = ItemsTrial.Instance;
            if (!mod || !mod!.ChestLootEnabled || mod.Chests == null || !mod.Chests.TryDraw(__instance, __0, __1, out var selected)) return true;
            __result = selected; return false;
        }

        // Logs every Luggage selection, whether or not the native draw ran, with at most 8 prefab
        // names. Any exception is swallowed so logging cannot interrupt spawning.
        private static void Postfix(Spawner __instance, System.Collections.Generic.List<GameObject>? __result, bool __runOriginal)
        {
            if (!(__instance is Luggage)) return;
            try
            {
                var tables = LootData.AllSpawnWeightData;
                ItemsTrial.Event("chest-selection", "chest=" + __instance.name + " nativeRan=" + __runOriginal +
                    " owned=" + ((bool)__instance.GetComponent<MilaLioNativeProps.OwnedNativeProp>()) +
                    " mode=" + __instance.spawnMode + " pool=" + __instance.spawnPool +
                    " selected=" + (__result == null ? "null" : __result.Count.ToString()) +
                    " prefabs=" + (__result == null ? "none" : string.Join(",", __result.Take(8).Select(o => o ? o.name : "null").ToArray())) +
                    " nativeTables=" + (tables == null ? "null" : string.Join(",", tables.Keys.Select(k => k.ToString()).ToArray())));
            }
            catch { }
        }
    }
}
