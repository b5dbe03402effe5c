// The game's part in the island scene, for the tests: the map with its segments, the custom biome
// that the level loader builds from the Mivanix bundle (named after the prepared layout), and
// characters built like the game's player prefab.
using System.IO;
using System.Linq;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class World
{
    public const int Segment = 2;
    public const int TerrainLayer = 20;
    public static readonly Vector3 Origin = new Vector3(0f, 100f, 1000f);

    public static Shader Shader(string name, params string[] properties) => UnityEngine.Shader.Find(name) ?? new Shader(name, properties);
    public static Material Rock()
    {
        Material m = new Material(Shader("W/Peak_Rock", "_Texture1")) { name = "M_Rock" };
        m.SetTexture("_Texture1", new Texture2D(4, 4) { name = "Rock_Albedo" });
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

    public static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(Session.Plugins, "Mivanix", "MilaLioGeneratedData", name));

    // Map/Global with five segments; the third is the custom biome, whose root holds FloorRoot,
    // CampfireRoot and RuntimeMarkers as the bundle authors them. Returns the biome root.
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
            GameObject camp = Node("CampfireRoot", parent.transform, new Vector3(0, 10, 800));
            camp.AddComponent<Campfire>();
            segments[i] = new MapHandler.MapSegment { segmentParent = parent, segmentCampfire = camp };
        }
        Transform root = segments[Segment].segmentParent.transform;
        root.position = Origin;
        Transform floor = Node("FloorRoot", root).transform, roots = Node("RootsTerrain", floor).transform;
        Transform frame = Node("PF_HybridTerrain", roots).transform;
        Solid(layout.ground.name, frame, rock, true);
        foreach (LayoutPacket.Geometry g in layout.mountain) Solid(g.name, frame, rock, true);
        Material water = new Material(Shader("GD/Water-GD", "_WaterColorPrimary")) { name = "M_Water" };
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
        Lightning.Forest(root);
        Solid("RetainedHybridSummit", camp0, rock, true);
        Transform markers = Node("RuntimeMarkers", root).transform;
        Node("FogBeginAnchor", markers, new Vector3(0, 0, 150));
        Node("PlayerFormationRoot", markers, new Vector3(0, 3, 160));
        GameObject handler = new GameObject("MapHandler");
        MapHandler mapHandler = handler.AddComponent<MapHandler>();
        mapHandler.segments = segments;
        mapHandler.currentSegment = activeSegment ? Segment : Segment - 1;
        return root;
    }

    // A player character as the game's prefab has it: view, data, ragdoll bodies and colliders,
    // customization, then Character.
    public static Character Character(string name, Vector3 position, int owner = 0, bool bot = false)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = 100 + Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
        view.TransferOwnership(owner == 0 ? PhotonNetwork.LocalPlayer.ActorNumber : owner);
        go.AddComponent<CharacterData>();
        GameObject body = Node("Scout", go.transform);
        foreach (string part in new[] { "Hip", "Torso", "Head" })
        {
            GameObject bone = Node(part, body.transform, new Vector3(0, part == "Hip" ? 1f : part == "Torso" ? 1.4f : 1.8f, 0));
            bone.AddComponent<Rigidbody>();
            bone.AddComponent<CapsuleCollider>().radius = 0.25f;
        }
        body.AddComponent<CharacterRagdoll>();
        Node("Customization", go.transform).AddComponent<CharacterCustomization>();
        Character c = go.AddComponent<Character>();
        c.isBot = bot;
        return c;
    }

    // A solo climb as the game starts it: Title, Airport, an offline room, then the island scene
    // with the biome built, and frames until the prepared map is assembled.
    public static Game Solo(int frames = 20, System.Action<string> prepare = null)
    {
        Game game = Session.Start(prepare);
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        game.Load("WilIsland", 1);
        BuildIsland();
        Engine.Frames(frames);
        return game;
    }
}
