// The game's part in the island scene: the map with its segments, the custom biome that the level
// loader builds from the Mivanix bundle (named after the prepared layout) with its forest, camp
// clearing and markers, what the scene holds beside them (the light volume, the main camera, the HUD,
// the Tropics storm and the materials the parts look up by name), and the player as the game's prefab
// has it, spawned by the game's CharacterSpawner.
using System;
using System.IO;
using BepInEx;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

public static class World
{
    public const int Segment = 2;
    public const int TerrainLayer = 20;
    public static readonly Vector3 Origin = new Vector3(0f, 100f, 1000f);

    public static Shader Shader(string name, params string[] properties) => UnityEngine.Shader.Find(name) ?? new Shader(name, properties);
    public static Material Rock()
    {
        Material m = new Material(Shader("W/Peak_Rock", "_Texture1", "_TopColor")) { name = "M_Rock" };
        m.SetTexture("_Texture1", new Texture2D(4, 4) { name = "Rock_Albedo" });
        m.SetColor("_TopColor", new Color(.5f, .5f, .5f, .25f));
        return m;
    }

    public static Mesh Quad(string name, float size = 1f)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-size, 0, -size), new Vector3(size, 0, -size), new Vector3(size, 0, size), new Vector3(-size, 0, size) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        return mesh;
    }

    public static GameObject Node(string name, Transform parent, Vector3 localPosition = default)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static GameObject Solid(string name, Transform parent, Material material, bool collider, Vector3 localPosition = default)
    {
        GameObject go = Node(name, parent, localPosition);
        go.layer = TerrainLayer;
        go.AddComponent<MeshFilter>().sharedMesh = Quad(name + "_Authored");
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (collider) go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        return go;
    }

    static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(Paths.PluginPath, "Mivanix", "MilaLioGeneratedData", name));

    // Map/Global with five segments; the third is the custom biome, whose root holds FloorRoot,
    // CampfireRoot and RuntimeMarkers as the bundle authors them; then the rest of the scene. Returns
    // the biome root.
    public static Transform BuildIsland(bool activeSegment = true)
    {
        LayoutPacket layout = LayoutPacket.Read(Data("runtime-layout.bin"));
        GameObject map = new GameObject("Map");
        Transform global = Node("Global", map.transform).transform;
        string[] names = { "Beach", "Tropics", "prototype-first-ridge", "Volcano", "Nadir" };
        MapHandler.MapSegment[] segments = new MapHandler.MapSegment[names.Length];
        Material rock = Rock();
        for (int i = 0; i < names.Length; i++)
        {
            GameObject parent = Node(names[i], global, new Vector3(0, 0, i * 1000f));
            GameObject camp = Node("CampfireRoot", parent.transform, new Vector3(0, 80, 800));
            camp.AddComponent<Campfire>();
            segments[i] = new MapHandler.MapSegment { segmentParent = parent, segmentCampfire = camp };
        }
        Transform root = segments[Segment].segmentParent.transform;
        root.position = Origin;
        Transform floor = Node("FloorRoot", root).transform, roots = Node("RootsTerrain", floor).transform;
        Transform frame = Node("PF_HybridTerrain", roots).transform;
        Solid(layout.ground.name, frame, rock, true);
        foreach (LayoutPacket.Geometry g in layout.mountain) Solid(g.name, frame, rock, true);
        Material water = new Material(Shader("GD/Water-GD", "_WaterColorPrimary", "_WaterColorSecodary", "_WaterColorShallow", "_FoamTint", "_WaterTint", "_WaterTintPreFoam", "_UseRadialMask", "_VertexOffset", "_CloudIntensity", "_SpecularIntensity", "_FoamDepth", "_Foam", "_SeaNoise")) { name = "M_Water" };
        foreach (LayoutPacket.Geometry g in layout.water) Solid(g.name, frame, water, false);
        foreach (LayoutPacket.Prop p in layout.props) Solid(p.name, frame, rock, true);
        Transform trees = Node("PF_TwistedFanTrees", roots).transform;
        Shader treeShader = Shader("MilaLio/TwistedTreeLit", "_NoiseTex", "_DetailTex", "_BaseColor");
        Material bark = new Material(treeShader) { name = "TwistedBark" }, leaves = new Material(treeShader) { name = "TwistedLeaves" };
        foreach (LayoutPacket.Tree t in layout.trees)
        {
            GameObject tree = Solid(t.name, trees, bark, true);
            tree.GetComponent<MeshRenderer>().sharedMaterials = new[] { bark, leaves };
            tree.GetComponent<MeshFilter>().sharedMesh.name = "TwistedTrunk_V" + t.variant;
        }
        Transform camp0 = root.Find("CampfireRoot");
        Transform campTrees = Node("PF_CampTrees", camp0).transform;
        for (int i = 0; i < 12; i++) Solid("PF_CampTree_" + i, campTrees, bark, true);
        Forest(root);
        Solid("RetainedHybridSummit", camp0, rock, true);
        Clearing(root);
        Transform markers = Node("RuntimeMarkers", root).transform;
        Node("FogBeginAnchor", markers, new Vector3(0, 0, 150));
        Node("PlayerFormationRoot", markers, new Vector3(0, 3, 160));
        GameObject handler = new GameObject("MapHandler");
        MapHandler mapHandler = handler.AddComponent<MapHandler>();
        mapHandler.segments = segments;
        mapHandler.currentSegment = activeSegment ? Segment : Segment - 1;
        Scene(segments[1].segmentParent.transform);
        return root;
    }

    // The biome's twisted trees as the bundle authors them: a trunk child whose mesh name ends in the
    // variant, a foliage canopy (a renderer with the leaves, no mesh of its own); the camp trees with
    // the same meshes.
    static void Forest(Transform biome)
    {
        foreach (Transform tree in biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees"))
        {
            Node("TwistedTrunk", tree).AddComponent<MeshFilter>().sharedMesh = Quad("TwistedTrunk_" + int.Parse(tree.name.Substring(14)) % 12);
            Node("FoliageCanopy", tree).AddComponent<MeshRenderer>().sharedMaterial = tree.GetComponent<MeshRenderer>().sharedMaterials[1];
        }
        foreach (Transform camp in biome.Find("CampfireRoot/PF_CampTrees")) Node("TwistedTrunk", camp).AddComponent<MeshFilter>();
    }

    // The biome's camp clearing: the campfire as a child of CampfireRoot, and under the retained
    // summit the wall (a top-coloured rock) and its cap.
    static void Clearing(Transform biome)
    {
        Transform camp = biome.Find("CampfireRoot");
        UnityEngine.Object.DestroyImmediate(camp.GetComponent<Campfire>());
        Node("Campfire", camp).AddComponent<Campfire>();
        Transform summit = camp.Find("RetainedHybridSummit");
        GameObject wall = Node("PF_RetainedSummitWall", summit);
        wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader("W/Peak_RockTop", "_TopColor")) { name = "M_RockSummit" };
        wall.AddComponent<BoxCollider>();
        Node("PF_Summit_WallTop_0", summit);
    }

    // The rest of the island scene: the baked light volume as the game's lighting publishes it (the
    // _LightMap texture of 4 m voxels over the whole island, world x -200..200, y 80..240, z
    // 1080..1880, with its grid globals), the main camera, the HUD, the Tropics storm (its particles
    // with a gameplay script, and its fog) with the heavy-rain ambience and the campfire particle
    // shader, and the game's bark, water and foliage materials.
    static void Scene(Transform tropics)
    {
        UnityEngine.Shader.SetGlobalTexture("_LightMap", new Texture3D(100, 40, 200, GraphicsFormat.R16G16B16A16_SFloat, 1) { name = "LightVolume", wrapMode = TextureWrapMode.Clamp });
        UnityEngine.Shader.SetGlobalVector("_GridOffset", new Vector4(-200, 80, 1080, 0));
        UnityEngine.Shader.SetGlobalFloat("_RaySpacing", 4f);
        UnityEngine.Shader.SetGlobalFloat("_AmbienceMin", .05f);
        new GameObject("MainCamera") { tag = "MainCamera" }.AddComponent<Camera>();
        Hud();
        GameObject storm = Node("RainStorm", tropics);
        FogConfig fog = storm.AddComponent<FogConfig>();
        fog.windFogDensity = 80f; fog.windTint = new Color(.5f, .5f, .6f, 1f); fog.straightDown = true;
        GameObject drops = Node("Rain", storm.transform);
        drops.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader("GD/Particles")) { name = "M_VFX_Rain" };
        drops.AddComponent<Campfire>();
        AudioClip.Create("Au_Ambience_Rain_Heavy", 44100, 1, 44100, false);
        Shader("FirstRidge/CampfireParticle", "_BaseColor");
        Material redWood = new Material(Shader("W/Peak_Bark", "_Texture1", "_Texture2")) { name = "RedWood" };
        redWood.SetTexture("_Texture1", new Texture2D(4, 4) { name = "A_Texture 30" });
        redWood.SetTexture("_Texture2", new Texture2D(4, 4) { name = "A_Texture 70" });
        Material onsen = new Material(Shader("GD/Water-GD")) { name = "M_Water_Onsen (Instance)" };
        onsen.SetColor("_WaterTint", new Color(1, 1, 1, 0.4f));
        onsen.SetFloat("_FoamDepth", 0.2f);
        onsen.SetTexture("_Foam", new Texture2D(4, 4));
        onsen.SetTexture("_SeaNoise", new Texture2D(4, 4));
        onsen.EnableKeyword("_USERADIALMASK_ON");
        foreach (string name in new[] { "M_Grass_GD 1", "Fern", "Fern Dark purple" }) Foliage(name);
    }

    // A foliage material of the game, on a foliage shader with dither, squish, culling, wind and top
    // colours.
    static Material Foliage(string name)
    {
        Material m = new Material(Shader("GD/Foliage", "_UseCloseDither", "_UsePlayerSquish", "_PlayerPushAmount", "_Cull", "_VertexWindAmount", "_TopColor", "_TopColorSecondary")) { name = name };
        m.EnableKeyword("_USECLOSEDITHER_ON");
        m.SetFloat("_Cull", 2f);
        m.SetVector("_VertexWindAmount", new Vector4(1f, 2f, 3f, 4f));
        m.SetColor("_TopColor", new Color(.2f, .8f, .2f, .5f));
        return m;
    }

    // The HUD: GUIManager's stamina bar beside an Injury and a Poison segment, each with an icon, a
    // fill and an outline image.
    static void Hud()
    {
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        GUIManager gui = hud.AddComponent<GUIManager>();
        gui.bar = Node("Bar", hud.transform).AddComponent<StaminaBar>();
        gui.bar.afflictions = Array.ConvertAll(new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison }, type =>
        {
            GameObject segment = new GameObject(type.ToString(), typeof(RectTransform));
            segment.transform.SetParent(hud.transform, false);
            BarAffliction a = segment.AddComponent<BarAffliction>();
            a.afflictionType = type;
            a.rtf = (RectTransform)segment.transform;
            foreach (string part in new[] { "Icon", "Fill", "Outline" }) { Image image = Node(part, segment.transform).AddComponent<Image>(); if (part == "Icon") a.icon = image; }
            return a;
        });
    }

    // The game's CharacterSpawner in the island scene with the player prefab (an inactive asset): view,
    // data, input, afflictions, climbing, movement, items, the ragdoll's bones each a body part of its
    // type with a body and a collider, the personal light (off) under Scout/Misc, customization, then
    // Character.
    public static CharacterSpawner Spawner()
    {
        GameObject go = Natives.Asset("Character");
        go.SetActive(false);
        go.AddComponent<PhotonView>();
        go.AddComponent<CharacterData>();
        go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterClimbing>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterItems>();
        GameObject body = Node("Scout", go.transform);
        foreach (BodypartType part in Enum.GetValues<BodypartType>())
        {
            string name = part.ToString();
            Vector3 at = part < BodypartType.Knee_L ? new Vector3(0, new[] { 1f, 1.4f, 1.8f }[(int)part], 0) : new Vector3(name.EndsWith("_L") ? -0.15f : 0.15f, name.StartsWith("Knee") ? 0.5f : 0.08f, 0);
            GameObject bone = Node(name, body.transform, at);
            bone.AddComponent<Rigidbody>();
            bone.AddComponent<CapsuleCollider>().radius = part < BodypartType.Knee_L ? 0.25f : 0.1f;
            bone.AddComponent<Bodypart>().partType = part;
        }
        body.AddComponent<CharacterRagdoll>();
        Light personal = Node("CharacterLight", Node("Misc", body.transform).transform).AddComponent<Light>();
        personal.intensity = 2f; personal.range = 15f; personal.shadows = LightShadows.Soft; personal.enabled = false;
        Node("Customization", go.transform).AddComponent<CharacterCustomization>();
        go.AddComponent<Character>();
        CharacterSpawner spawner = new GameObject("CharacterSpawner").AddComponent<CharacterSpawner>();
        spawner.characterPrefab = go;
        return spawner;
    }

    // The local player, spawned at the biome's formation root.
    public static Character Spawn() => Spawner().SpawnMyPlayerCharacter(CharacterSpawner.SpawnFlavor.Start, MapHandler.Instance.segments[Segment].segmentParent.transform.Find("RuntimeMarkers/PlayerFormationRoot"), Vector3.zero, false);
}
