using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ArrivalTests
{
    // A solo climb on the island scene before the biome is built, with the game's spawner and its
    // player prefab (kept inactive, as an asset; its ragdoll starts kinematic).
    static CharacterSpawner Spawner(out Game game)
    {
        game = Session.Start();
        game.Load("Title", 2);
        game.Load("Airport", 2);
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        game.Load("WilIsland", 1);
        CharacterSpawner spawner = World.Spawner();
        foreach (Rigidbody body in spawner.characterPrefab.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        return spawner;
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < .01f, "expected " + expected + ", was " + actual);

    // A rejoin at the last known spot, which lies just inside the custom ground once it is built.
    [Fact]
    public void ArrivalIsHeldUntilTheMapIsBuiltThenMovedOntoTheAssembledTerrain()
    {
        CharacterSpawner spawner = Spawner(out Game game);
        spawner.SpawnSelfAtSpecificPosition(CharacterSpawner.SpawnFlavor.Normal, World.Origin + new Vector3(0, 1.1f, 160), true);
        Character scout = Character.localCharacter;
        Rigidbody[] bodies = scout.GetComponentsInChildren<Rigidbody>();
        Engine.Frames(5);
        scout.refs.ragdoll.ToggleKinematic(false);
        Engine.Frames(2);
        Assert.All(bodies, b => Assert.True(b.isKinematic));
        World.BuildIsland();
        Engine.Frames(30);
        Assert.All(bodies, b => Assert.False(b.isKinematic));
        // The formation anchor (0, 3, 160) stands on ground of height 1.2 there; the player lands 1.5 above it.
        Near(World.Origin + new Vector3(0, 2.7f, 160), scout.transform.position);
        Assert.Contains("Mivanix resume placement: corrected arrival", game.Log);
    }

    // The host continuing a save made in the custom biome waits for the game to reach the saved
    // segment, then is placed at the previous camp.
    [Fact]
    public void ContinueWaitsForTheSavedSegmentThenLandsAtThePreviousCamp()
    {
        try
        {
            CharacterSpawner spawner = Spawner(out Game game);
            Quicksave.ShouldUseSaveData = true;
            Quicksave.SavedHostState = new Quicksave.HostState { mapSegment = World.Segment };
            World.BuildIsland(activeSegment: false);
            Transform camp = MapHandler.GetCampfireRoot(World.Segment - 1).transform;
            GameObject ground = World.Node("CampGround", camp);
            ground.layer = World.TerrainLayer;
            ground.AddComponent<MeshCollider>().sharedMesh = World.Quad("CampGround", 6f);
            spawner.SpawnHostCharacter();
            Character scout = Character.localCharacter;
            Engine.Frames(30);
            Assert.All(scout.GetComponentsInChildren<Rigidbody>(), b => Assert.True(b.isKinematic));
            Near(Vector3.zero, scout.transform.position);
            MapHandler.Instance.currentSegment = World.Segment;
            Engine.Frames(30);
            Near(camp.position + new Vector3(0, 1.5f, 0), scout.transform.position);
            Assert.Contains("Mivanix resume placement: corrected arrival", game.Log);
        }
        finally { Quicksave.ShouldUseSaveData = false; }
    }
}
