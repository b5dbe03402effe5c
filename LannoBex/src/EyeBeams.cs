/*
 * Lets a local player publish a timed eye-beam state as a Photon player property, and draws lights
 * and camera-facing beam strips at the head of every character whose published state checks out.
 * It also loads fixed-size item icons from embedded PNGs and applies food effects, which can grant
 * that eye state. Harmony patches hook native item, AOE and PhotonView methods to sync custom item
 * data before handoffs and ownership changes, refresh item models, rename custom items, limit
 * cooking to once, and turn an orb's blast into an electrical charge dose for the local character.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace LannoBex {
public sealed class EyeBeams : IDisposable {
    const string Key = "TF_ItemEyes1";
    /// <summary>
    /// Found by reflection and may be null; the head lookup in TickForCamera then yields no head
    /// and hides that character's beams.
    /// </summary>
    static readonly MethodInfo getHead = AccessTools.Method(typeof(Character), "GetBodypart", new[] { typeof(BodypartType) });
    private Character local;
    /// <summary>
    /// Absolute expiry in PhotonNetwork.Time seconds, so every client compares it against the same
    /// shared clock.
    /// </summary>
    private double expires;
    /// <summary>
    /// World epoch captured at grant time; the grant is dropped once SharedWorld.Epoch moves on,
    /// and remote beams are shown only when their epoch matches.
    /// </summary>
    private string epoch;
    private Material shaftMaterial;
    /// <summary>
    /// One root object per character, keyed by PhotonView ViewID and holding a left and a right eye
    /// child.
    /// </summary>
    private readonly Dictionary<int, GameObject> lights = new Dictionary<int, GameObject>();

    public EyeBeams() { RenderPipelineManager.beginCameraRendering += BeforeCamera; }
    /// <summary>
    /// Runs before each camera renders, so beam strips are re-aimed at the camera that is about to
    /// draw them.
    /// </summary>
    private void BeforeCamera(ScriptableRenderContext context, Camera camera) { if (EyeBeamResources.GameCamera(camera)) TickForCamera(camera); }
    /// <summary>
    /// Only the owned local character can be granted; durations are capped at 300 s, so Grant(c,
    /// 900) is passed on as 300, which keeps the expiry inside the 301 s window remote clients
    /// accept.
    /// </summary>
    public void Grant(Character c, float seconds) {
        if (!c || c != Character.localCharacter || !c.photonView.IsMine) return;
        local = c; expires = ItemRules.RefreshExpiry(PhotonNetwork.Time, Math.Min(300f, seconds)); epoch = MilaLioSolo.SharedWorld.Epoch; Publish();
    }
    /// <summary>
    /// Publishes [ViewID, expiry, epoch] while the grant is live and null otherwise; receivers
    /// treat any value that is not a three-element array as inactive.
    /// </summary>
    private void Publish() { if (PhotonNetwork.LocalPlayer != null) { var h = new Hashtable(); h.Add(Key, local && expires > PhotonNetwork.Time ? new object[] { local.photonView.ViewID, expires, epoch ?? "" } : null); PhotonNetwork.LocalPlayer.SetCustomProperties(h); } }
    public int ObservedPlayers { get { return lights.Count; } }
    /// <summary>
    /// Counts enabled shaft renderers only, and the local character's shafts are always drawn
    /// disabled, so only remote players' beams are counted.
    /// </summary>
    public int VisibleShafts { get { int count = 0; foreach (var item in lights.Values) if (item) foreach (var shaft in item.GetComponentsInChildren<EyeBeamShaft>()) if (shaft.GetComponent<Renderer>().enabled) ++count; return count; } }

    public double Remaining { get { return Math.Max(0, expires - PhotonNetwork.Time); } }
    /// <summary>
    /// Called every tick, so a shader that loads late is still picked up; until then RenderStatus
    /// reports waiting-loaded-shader.
    /// </summary>
    private void EnsureMaterial() {
        if (shaftMaterial) return;
        Shader shader = EyeBeamResources.FindShader(Shader.Find, Resources.FindObjectsOfTypeAll<Shader>);
        if (shader && shader.isSupported) {
            // Queue 3100 draws after the standard transparent queue of 3000; HideAndDontSave keeps
            // the material alive across scenes until Dispose destroys it.
            shaftMaterial = new Material(shader) { name = "Mivanix_Owlberry_Beams_Private", hideFlags = HideFlags.HideAndDontSave, renderQueue = 3100 };
            shaftMaterial.SetColor("_BaseColor", Color.white);
        }
    }
    public string RenderStatus { get { return !shaftMaterial ? "waiting-loaded-shader" : !EyeBeamResources.FindCamera() ? "waiting-game-camera" : "ready"; } }

    public void Tick() { TickForCamera(EyeBeamResources.FindCamera()); }
    private void TickForCamera(Camera viewer) {
        // Drops the local grant once the character changes or dies, the time runs out, or the
        // world epoch changes. Clearing local here means the null state is published once, not on
        // every tick.
        if (local && (local != Character.localCharacter || local.data == null || local.data.dead || expires <= PhotonNetwork.Time || epoch != MilaLioSolo.SharedWorld.Epoch)) { local = null; expires = 0; Publish(); }
        // live gathers the ViewIDs drawn this pass; roots not in it are destroyed at the end.
        EnsureMaterial(); var live = new HashSet<int>();
        if (!PhotonNetwork.InRoom) { Clear(); return; }
        foreach (var c in Character.AllCharacters) {
            if (!c || !c.photonView || c.data == null || c.data.dead || c.photonView.Owner == null || c.photonView.Owner.IsInactive) continue;
            // The local character's state comes from fields, not from its own property, so beams
            // show without waiting for the property round trip.
            var id = c.photonView.ViewID; var active = c == local && expires > PhotonNetwork.Time;
            if (c != Character.localCharacter) {
                // A remote value counts only if the ViewID matches, the expiry is in the future
                // but at most 301 s ahead, and the epoch matches. With the time at 1000, an expiry
                // of 1250 passes and one of 1302 fails.
                var value = c.photonView.Owner.CustomProperties[Key] as object[]; active = value != null && value.Length == 3 && value[0] is int && (int)value[0] == id && value[1] is double && (double)value[1] > PhotonNetwork.Time && (double)value[1] <= PhotonNetwork.Time + 300 + 1 && (value[2] as string) == (MilaLioSolo.SharedWorld.Epoch ?? "");
            }
            if (!active) continue;
            live.Add(id);
            GameObject root;
            // Also rebuilds when the cached root was destroyed elsewhere.
            if (!lights.TryGetValue(id, out root) || !root) {
                root = new GameObject("TF_Owlberry_EyeBeams_" + id);
                // Child order matters: index 0 is the left eye and index 1 the right, and the loop
                // below reaches them through GetChild(i).
                for (int i = 0; i < 2; ++i) { var eye = new GameObject(i == 0 ? "LeftEye" : "RightEye"); eye.transform.SetParent(root.transform, false); eye.transform.localPosition = Vector3.zero;
                    eye.AddComponent<EyeBeamShaft>();
                    var light = eye.AddComponent<Light>(); light.type = LightType.Spot; light.spotAngle = 65; light.innerSpotAngle = 35;
                    light.range = 36; light.intensity = 1.6f; light.color = new Color(.82f,.94f,.72f); light.shadows = LightShadows.None;
                    light.renderMode = LightRenderMode.ForcePixel;
                }
                lights[id] = root;
            }
            var head = getHead == null ? null : getHead.Invoke(c, new object[] { BodypartType.Head }) as Bodypart;
            // The root is hidden but its id is already in live, so it is kept for the next tick.
            if (!head) { root.SetActive(false); continue; }
            root.SetActive(true);
            // The local player's beams follow the camera view; remote beams use the synced look
            // direction, with the body's forward as a fallback when that is near zero.
            var direction = c.data.lookDirection; if (c == Character.localCharacter && viewer) direction = viewer.transform.forward;
            if (direction.sqrMagnitude < .001f) direction = c.transform.forward;
            root.transform.SetPositionAndRotation(head.transform.position, Quaternion.LookRotation(direction, Vector3.up));
            var cards = c.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < 2; ++i) {
                // Matches eye card renderers by exact name; Array.Find runs at once, so the lambda
                // sees the current i.
                var eye = root.transform.GetChild(i); var card = Array.Find(cards, r => r && r.enabled && r.gameObject.activeInHierarchy && r.name == (i == 0 ? "Eye Card L" : "Eye Card R"));
                // Without a card, each eye sits at ±0.18 sideways, 1 up and 0.35 forward in head
                // space.
                eye.position = card ? card.bounds.center + direction * .008f : head.transform.TransformPoint(new Vector3(i == 0 ? -.18f : .18f, 1, .35f));
                eye.rotation = Quaternion.LookRotation(direction, Vector3.up);
                // Radius is 22% of the card's bounds diagonal, clamped to 0.025–0.1, so 0.3 gives
                // 0.066 and 0.05 gives 0.025. Shafts are drawn only for remote characters.
                var shaft = eye.GetComponent<EyeBeamShaft>(); shaft.StartRadius = card ? Mathf.Clamp(card.bounds.size.magnitude * .22f, .025f, .1f) : .055f; shaft.Draw(shaftMaterial, viewer, c != Character.localCharacter);
            }
        }
        // Stale keys are gathered first because a Dictionary cannot be changed while it is being
        // enumerated.
        var stale = new List<int>(); foreach (var item in lights) if (!live.Contains(item.Key)) { if (item.Value) UnityEngine.Object.Destroy(item.Value); stale.Add(item.Key); }
        foreach (var key in stale) lights.Remove(key);
    }
    private void Clear() { foreach (var item in lights.Values) if (item) UnityEngine.Object.Destroy(item); lights.Clear(); }
    /// <summary>
    /// Publishes the inactive state on the way out, so other clients stop drawing this player's
    /// beams.
    /// </summary>
    public void Dispose() { RenderPipelineManager.beginCameraRendering -= BeforeCamera; local = null; expires = 0; Publish(); Clear(); if (shaftMaterial) UnityEngine.Object.Destroy(shaftMaterial); }
}

/// A true three-dimensional cone around the visible beam axis: a radial profile,
/// an attenuating axial fade and a bounded raycast to the first obstacle.
public sealed class EyeBeamShaft : MonoBehaviour {
    /// <summary>
    /// Segments steps run along the beam and Bands steps across its width, giving a 19 by 17 grid
    /// of 323 vertices.
    /// </summary>
    private const int Segments = 18, Bands = 16;
    /// <summary>
    /// Fixed buffer so RaycastNonAlloc does not allocate on every frame.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[64];
    private readonly Vector3[] vertices = new Vector3[(Segments + 1) * (Bands + 1)];
    private readonly Color[] colors = new Color[(Segments + 1) * (Bands + 1)];
    private readonly Vector2[] uv = new Vector2[(Segments + 1) * (Bands + 1)];
    private readonly int[] indices = new int[Segments * Bands * 6];
    private Mesh mesh; private MeshRenderer renderer;
    public float StartRadius = .055f; public float Length { get; private set; }

    private void Awake() {
        mesh = new Mesh { name = "Mivanix_Owlberry_SoftCone" }; mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        // Two triangles per grid cell; for s=0 and b=0 they are (0,17,1) and (1,17,18).
        for (int s = 0; s < Segments; ++s) for (int b = 0; b < Bands; ++b) {
            var a = s * (Bands + 1) + b; var d = (s * Bands + b) * 6;
            indices[d] = a; indices[d + 1] = a + Bands + 1; indices[d + 2] = a + 1;
            indices[d + 3] = a + 1; indices[d + 4] = a + Bands + 1; indices[d + 5] = a + Bands + 2;
        }
        // The UVs are constant at the texture centre, so the look comes from vertex colours.
        for (int i = 0; i < uv.Length; ++i) uv[i] = new Vector2(.5f, .5f);
        mesh.vertices = vertices; mesh.triangles = indices; mesh.uv = uv;
    }
    public void Draw(Material material, Camera camera, bool visible) {
        // The renderer is on only when the beam is visible and both a material and a camera exist;
        // otherwise the mesh is left as it is.
        renderer.sharedMaterial = material; renderer.enabled = visible && material && camera;
        if (!renderer.enabled) return;
        Vector3 origin = transform.position, direction = transform.forward;
        Length = 18;
        // Mask ~4 skips layer 2, Unity's Ignore Raycast layer; triggers are ignored too.
        int hitCount = Physics.RaycastNonAlloc(origin, direction, hits, Length, ~4, QueryTriggerInteraction.Ignore);
        // A full buffer is treated as blocked, and the beam is cut to 0.1.
        if (hitCount == hits.Length) Length = .1f;
        else for (int i = 0; i < hitCount; ++i) { var hit = hits[i]; if (!hit.collider || hit.collider.GetComponentInParent<Character>() || hit.collider.GetComponentInParent<Bodypart>() || hit.collider.GetComponentInParent<Item>()) continue; Length = Mathf.Min(Length, Mathf.Max(.05f, hit.distance - .025f)); }
        // This axis is perpendicular both to the beam and to the view of its midpoint, so the flat
        // strip stays broadside to the camera.
        var axis = Vector3.Cross(direction, camera.transform.position - (origin + direction * Length * .5f)).normalized;
        // The cross product vanishes when the camera looks straight down the beam, so the camera's
        // right vector is used instead.
        if (axis.sqrMagnitude < .001f) axis = camera.transform.right;
        var local = transform.worldToLocalMatrix;
        for (int s = 0; s <= Segments; ++s) {
            // Half-width grows 0.22 per unit of length, from 0.055 at the eye to 4.015 at the full
            // 18.
            float along = s / (float)Segments, z = Length * along, radius = StartRadius + z * .22f;
            Vector3 center = origin + direction * z;
            for (int edge = 0; edge <= Bands; ++edge) {
                // twist runs from −1 to 1 across the strip, with 0 on the beam axis.
                float twist = edge / (float)Bands * 2 - 1; int index = s * (Bands + 1) + edge;
                vertices[index] = local.MultiplyPoint3x4(center + axis * (radius * twist));
                // Alpha peaks on the axis and falls to zero at the edges. The axial term stays
                // whole until 60% of the length, then eases to zero at the tip, and is divided by
                // 1+0.18z; at along 0.5 and z 9 it is 1/2.62, about 0.38.
                float core = 1 - Mathf.SmoothStep(0, 1, Mathf.Abs(twist)), axialFade = (1 - Mathf.SmoothStep(0, 1, (along - .6f) / .4f)) / (1 + z * .18f);
                colors[index] = new Color(.75f, .91f, 1, .16f * core * core * axialFade);
            }
        }
        // Bounds are recalculated because the vertices move every frame and culling uses them.
        mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
    }
    private void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); }
}

/// Item icons loaded from embedded resources. No Unity AssetBundle is loaded or generated.
public sealed class IconLibrary : IDisposable {
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    /// <summary>
    /// A reader can supply bytes instead of the embedded resources named "LannoBex.Icon." plus the
    /// file name.
    /// </summary>
    public IconLibrary(Func<string, byte[]> reader = null) {
        foreach (var name in new[] { "charged-milk-icon.png", "charged-milk-charged-icon.png", "charged-ball-icon.png", "charged-ball-charged-icon.png", "cold-lantern-icon.png", "owlberry-icon.png", "storm-fruit-icon.png", "storm-fruit-charged-icon.png", "takoyaki-icon.png" }) {
            byte[] bytes;
            if (reader != null) bytes = reader(name);
            else using (var stream = typeof(IconLibrary).Assembly.GetManifestResourceStream("LannoBex.Icon." + name)) {
                if (stream == null) throw new System.IO.InvalidDataException("Item icon missing: " + name);
                using (var buffer = new System.IO.MemoryStream()) { stream.CopyTo(buffer); bytes = buffer.ToArray(); }
            }
            // Null data and anything over 2,000,000 bytes are rejected before decoding.
            if (bytes == null || bytes.Length > 2000000) throw new System.IO.InvalidDataException("Item icon size: " + name);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "TFItem_" + name, hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // Each icon must decode to exactly 512×512; a failed texture is destroyed before the
            // throw.
            if (!texture.LoadImage(bytes, true) || texture.width != 512 || texture.height != 512) { UnityEngine.Object.Destroy(texture); throw new System.IO.InvalidDataException("Invalid item icon: " + name); }
            textures.Add(name, texture);
        }
    }
    /// <summary>
    /// Only milk, orb and storm fruit have a charged variant. Owlberry, takoyaki and lantern ignore
    /// full, and any other kind gets null.
    /// </summary>
    public Texture2D Get(Kind kind, bool full) { var key = kind == Kind.Milk ? "charged-milk" + (full ? "-charged" : "") : kind == Kind.StormOrb ? "charged-ball" + (full ? "-charged" : "") : kind == Kind.StormFruit ? "storm-fruit" + (full ? "-charged" : "") : kind == Kind.Owlberry ? "owlberry" : kind == Kind.Takoyaki ? "takoyaki" : kind == Kind.ColdlightLantern ? "cold-lantern" : null; return key != null ? textures[key + "-icon.png"] : null; }
    public void Dispose() { foreach (var item in textures.Values) if (item) UnityEngine.Object.Destroy(item); textures.Clear(); }
}

/// <summary>
/// Food use for custom items: it applies the native food effect and passes any eye time on to
/// ItemsTrial.
/// </summary>
public sealed class FoodAction : ItemAction {
    private float lastUse = -1;
    public override void RunAction() {
        var item = GetComponent<Item>();
        if (!ItemData.IsCustom(item)) return;
        var holder = item.holderCharacter;
        if (!holder || holder != Character.localCharacter || !holder.photonView || !holder.photonView.IsMine) return;
        // Uses within 0.1 s of unscaled time are ignored, so one input cannot apply the effect
        // twice.
        if (Time.unscaledTime - lastUse < .1f) return; lastUse = Time.unscaledTime;
        // The effect depends on kind, on whether the item has been cooked at least once, and on
        // whether its charge counts as full.
        var effect = ItemRules.Food(ItemData.KindOf(item), ItemData.Cooked(item) > 0, ItemRules.Full(ItemData.Charge(item)));
        NativeEffects.Food(holder, effect);
        if (effect.eyeSeconds > 0) ItemsTrial.Instance?.GrantEyes(holder, effect.eyeSeconds);
        ItemsTrial.Event("food", ItemData.KindOf(item) + " cooked=" + ItemData.Cooked(item) + " full=" + ItemRules.Full(ItemData.Charge(item)) + " uses=" + ItemData.Uses(item));
    }
}

///<summary>Grants one electrical charge dose when the native blast hits the local character.</summary>
public sealed class ElectricalBlast : MonoBehaviour {
    private bool applied;
    public void Apply() {
        // Only the first call does anything for each blast component, even if Explode fires again.
        if (applied) return;
        applied = true;
        var aoe = GetComponentInChildren<AOE>(true); var local = Character.localCharacter;
        // Every client checks only its own character, so each player grants their own dose after a
        // cheap distance check first.
        if (!aoe || !local || !local.photonView || !local.photonView.IsMine || !MilaLio.ElectricalTrial.CanReceive(local) || Vector3.Distance(aoe.transform.position, local.Center) > aoe.range) return;
        bool inZone = false;
        // Confirms the local character has a collider inside the AOE's own mask and radius.
        foreach (var hit in Physics.OverlapSphere(aoe.transform.position, aoe.range, HelperFunctions.GetMask(aoe.mask))) { Character target; if (CharacterRagdoll.TryGetCharacterFromCollider(hit, out target) && target == local) { inZone = true; break; } }
        if (!inZone) return;
        // When the AOE needs line of sight, any terrain between blast and character blocks the
        // dose.
        if (aoe.requireLineOfSigh && HelperFunctions.LineCheck(aoe.transform.position, local.Center, HelperFunctions.LayerType.Terrain, 0, QueryTriggerInteraction.Ignore).transform) return;
        MilaLio.ElectricalTrial.AddCharge(local, .35f);
        ItemsTrial.Event("orb-cooked-dose", "electrical=.35 radius=" + aoe.range);
    }
}

/// <summary>
/// Marker component; only spheres carrying it are network-destroyed by OrbFieldCleanupPatch.
/// </summary>
public sealed class NativeOrbField : MonoBehaviour {
}

[HarmonyPatch(typeof(Peak.AntiSphere), "Delete", new Type[] { })]
internal static class OrbFieldCleanupPatch {
    private static void Postfix(Peak.AntiSphere __instance) {
        if (!__instance || !__instance.GetComponent<NativeOrbField>()) return;
        var view = __instance.GetComponent<PhotonView>();
        // Only the owner destroys it over the network, and only for a valid, assigned ViewID.
        if (PhotonNetwork.InRoom && view && view.IsMine && view.ViewID > 0) PhotonNetwork.Destroy(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(AOE), "Explode", new Type[] { })]
internal static class OrbCookBlastPatch {
    // Finds the ElectricalBlast on the exploding AOE or one of its parents; Apply guards against
    // repeats.
    private static void Postfix(AOE __instance) { __instance.GetComponentInParent<ElectricalBlast>()?.Apply(); }
}

[HarmonyPatch(typeof(Item), "RPC_SetThrownData", new Type[] { typeof(int), typeof(float) })]
internal static class OrbThrowPatch {
    // __1 is the float argument of RPC_SetThrownData, passed to Arm for storm orbs only.
    private static void Postfix(Item __instance, float __1) {
        if (ItemData.IsCustom(__instance) && ItemData.KindOf(__instance) == Kind.StormOrb) __instance.GetComponent<ItemStateBehaviour>()?.Arm(__1);
    }
}

[HarmonyPatch(typeof(Item), "SetState", new Type[] { typeof(ItemState), typeof(Character) })]
internal static class ItemHandoffPatch {
    private static void Prefix(Item __instance) {
        // Syncs custom data before the state change, so the new state starts from current values.
        if (ItemData.IsCustom(__instance)) ItemData.Sync(__instance);
    }
    private static void Postfix(Item __instance, ItemState __0, Character __1) {
        if (!ItemData.IsCustom(__instance)) return;
        if (__0 == ItemState.Held) __instance.GetComponent<ItemStateBehaviour>()?.PickedUp();
        // The reset below runs only when a character takes part and this client owns the item.
        if (!__1 || !__instance.photonView.IsMine) return;
        var kind = ItemData.KindOf(__instance);
        // Storm fruit has its tool durability set to −1 and owlberry its total uses; other kinds
        // return without syncing.
        if (kind == Kind.StormFruit) ItemData.SetInteger(__instance, DataEntryKey.ToolDurability, -1);
        else if (kind == Kind.Owlberry) ItemData.SetInteger(__instance, DataEntryKey.TotalItemUses, -1);
        else return;
        // Sync and model refresh follow the write, so other clients and the held model show the
        // new value.
        ItemData.Sync(__instance);
        __instance.GetComponent<ItemModelView>()?.Apply(ItemData.Charge(__instance), ItemData.Uses(__instance), true);
    }
}

/// Flushes custom item state before the native ownership transfer.
[HarmonyPatch(typeof(PhotonView), "TransferOwnership", new Type[] { typeof(int) })]
internal static class ItemOwnershipFlushPatch {
    private static void Prefix(PhotonView __instance) {
        var item = __instance.GetComponent<Item>();
        if (ItemData.IsCustom(item)) ItemData.Sync(item);
    }
}

[HarmonyPatch(typeof(Item), "GetItemName", new Type[] { typeof(ItemInstanceData) })]
internal static class ItemSlotNamePatch {
    // Returning false skips the native method and keeps __result; a null instance data argument
    // falls back to the item's own data.
    private static bool Prefix(Item __instance, ItemInstanceData __0, ref string __result) {
        if (!ItemData.IsCustom(__instance)) return true;
        __0 = __0 ?? __instance.data; var full = ItemRules.Full(ItemData.Charge(__0)); var china = Naming.Chinese;
        var badge = ItemRules.Name(ItemData.KindOf(__instance), full, china); var cooked = ItemData.Cooked(__0);
        // Cooked items get a localized "Cooked" prefix in front of the name.
        __result = cooked > 0 ? (china ? "烹饪的" : "Cooked ") + badge : badge; return false;
    }
}

[HarmonyPatch(typeof(Item), "GetName", new Type[] { })]
internal static class ItemNamePatch {
    // Same naming as the slot patch, but without the cooked prefix.
    private static bool Prefix(Item __instance, ref string __result) {
        if (!ItemData.IsCustom(__instance)) return true;
        var full = ItemRules.Full(ItemData.Charge(__instance));
        __result = ItemRules.Name(ItemData.KindOf(__instance), full, Naming.Chinese);
        return false;
    }
}

[HarmonyPatch(typeof(ItemCooking), "get_canBeCooked", new Type[] { })]
internal static class SingleCookPatch {
    private static void Postfix(ItemCooking __instance, ref bool __result) {
        // Once cooked, a custom item cannot be cooked again; the coldlight lantern is exempt.
        var item = __instance.GetComponent<Item>(); if (ItemData.IsCustom(item) && ItemData.KindOf(item) != Kind.ColdlightLantern && ItemData.Cooked(item) > 0) __result = false;
    }
}

/// <summary>
/// True for any current language whose enum name contains "Chinese", ignoring case.
/// </summary>
internal static class Naming { public static bool Chinese { get { return LocalizedText.CURRENT_LANGUAGE.ToString().IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0; } } }

[HarmonyPatch(typeof(Item), "SetItemInstanceDataRPC", new Type[] { typeof(ItemInstanceData) })]
internal static class ItemModelDataPatch {
    // Refreshes the model after instance data arrives by RPC, so charge and uses match the synced
    // values.
    private static void Postfix(Item __instance) { if (ItemData.IsCustom(__instance)) __instance.GetComponent<ItemModelView>()?.Apply(ItemData.Charge(__instance), ItemData.Uses(__instance), true); }
}
[HarmonyPatch(typeof(Item), "HoverEnter", new Type[] { })]
internal static class ItemModelHoverEnterPatch {
    // Refreshes the model when hovering starts.
    private static void Postfix(Item __instance) { if (ItemData.IsCustom(__instance)) __instance.GetComponent<ItemModelView>()?.Apply(ItemData.Charge(__instance), ItemData.Uses(__instance), true); }
}
[HarmonyPatch(typeof(Item), "HoverExit", new Type[] { })]
internal static class ItemModelHoverExitPatch {
    // Refreshes the model when hovering ends.
    private static void Postfix(Item __instance) { if (ItemData.IsCustom(__instance)) __instance.GetComponent<ItemModelView>()?.Apply(ItemData.Charge(__instance), ItemData.Uses(__instance), true); }
}
}
