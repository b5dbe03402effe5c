// Climbs for the electrical status (007): the local player holding an item, solo or in an online
// room whose shared world is committed.
using System.IO;
using MilaLioSolo;
using Photon.Pun;
using UnityEngine;

static class Electrical
{
    // A solo climb with the local player on the island.
    public static Character Solo()
    {
        Session.Solo();
        Character c = Holding(World.Spawn());
        Engine.Frames(2);
        return c;
    }

    // The player with an item in hand.
    static Character Holding(Character c)
    {
        c.data.currentItem = World.Node("Item", c.transform).AddComponent<Item>();
        c.data.currentItem.holderCharacter = c;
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
        Character c = Holding(World.Spawn());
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
