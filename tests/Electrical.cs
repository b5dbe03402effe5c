// The game's part for the electrical status (007): a player rig with the parts the plug-in acts on,
// the HUD's stamina bar, and an online room whose shared world is committed.
using System.IO;
using System.Linq;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

static class Electrical
{
    // World.Character's rig with afflictions, input, climbing, movement, items, a held item and a body
    // part on each ragdoll bone, wired as the game's prefab has them.
    public static Character Player(string name, Vector3 position, int owner = 0)
    {
        Character c = World.Character(name, position, owner);
        GameObject go = c.gameObject;
        c.input = go.AddComponent<CharacterInput>();
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.climbing = go.AddComponent<CharacterClimbing>();
        c.refs.items = go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterMovement>();
        foreach (Rigidbody body in c.refs.ragdoll.rigidbodies) body.gameObject.AddComponent<Bodypart>();
        c.data.currentItem = World.Node("Item", c.transform).AddComponent<Item>();
        c.data.currentItem.holderCharacter = c;
        return c;
    }

    // The HUD: GUIManager's stamina bar beside an Injury and a Poison segment, each with an icon, a
    // fill and an outline image.
    public static StaminaBar Bar()
    {
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        GUIManager gui = hud.AddComponent<GUIManager>();
        gui.bar = World.Node("Bar", hud.transform).AddComponent<StaminaBar>();
        gui.bar.afflictions = new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison }.Select(type =>
        {
            GameObject segment = new GameObject(type.ToString(), typeof(RectTransform));
            segment.transform.SetParent(hud.transform, false);
            BarAffliction a = segment.AddComponent<BarAffliction>();
            a.afflictionType = type;
            a.rtf = (RectTransform)segment.transform;
            foreach (string part in new[] { "Icon", "Fill", "Outline" }) { Image image = World.Node(part, segment.transform).AddComponent<Image>(); if (part == "Icon") a.icon = image; }
            return a;
        }).ToArray();
        return gui.bar;
    }

    // A solo climb with the local player on the island.
    public static Character Solo()
    {
        World.Solo();
        Character c = Player("Scout", World.Origin + new Vector3(0, 3, 160));
        Engine.Frames(2);
        return c;
    }

    // An online room with this client as master, on the island, once the shared world is committed
    // (the native props, 001, report ready), with the local player.
    public static Character Online()
    {
        Game game = Session.Start();
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.CreateRoom("room");
        game.Load("WilIsland", 1);
        World.BuildIsland();
        Commit();
        Character c = Player("Scout", World.Origin + new Vector3(0, 3, 160));
        Engine.Frames(2);
        return c;
    }

    // A method of its own: the shared world's assembly loads only once the game has started.
    static void Commit() { for (int i = 0; i < 100 && !SharedWorld.Ready; i++) Engine.Frames(5); }

    public static string Log => File.ReadAllText(Path.Combine(Session.Root, "BepInEx", "LogOutput.log"));
    // Runs frames for the given seconds of game time.
    public static void Run(float seconds, float step = 0.05f) => Engine.Frames(Mathf.CeilToInt(seconds / step - 0.001f), step);
    // Runs frames until the local player's lock begins (within the limit); returns the time it began.
    public static float UntilLocked(float limit)
    {
        for (float end = Time.time + limit; !MilaLio.ElectricalTrial.Instance.Model.Locked && Time.time < end;) Engine.Frame(0.05f);
        Xunit.Assert.True(MilaLio.ElectricalTrial.Instance.Model.Locked);
        return Time.time;
    }
}
