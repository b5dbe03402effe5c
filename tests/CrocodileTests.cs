using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using MilaLioCrocodile;
using MilaLioSolo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class CrocodileTests
{
    // The part's types come from the plug-in the chain loader loads, so a game is started before a test names them.
    public CrocodileTests() => Session.Start();

    const string Settings = "{\"nestCount\":5,\"cooldown\":1}";
    static Game Solo() => Session.Solo(prepare: root => File.WriteAllText(Session.PluginFile(root, "MilaLioCrocodile", "MilaLioCrocodile.settings.json"), Settings));
    static Flock Room() => CrocodileSnapshot.Decode(CrocodileSnapshot.Packet(PhotonNetwork.CurrentRoom.CustomProperties["PF_CState"] as string));
    static string Protocol => PhotonNetwork.LocalPlayer.CustomProperties["PF_CProtocol"] as string;
    static Vector3 World3(P p) => Body.Frame(p.x, p.y, p.z);
    static void Run(float seconds) => Engine.Frames((int)(seconds / 0.05f), 0.05f);

    // A remote peer takes over as master with the same protocol; its flock of four starts at the first nests.
    static Flock Host()
    {
        Player host = PhotonHost.AddRemotePlayer(2, "Host");
        host.SetCustomProperties(new Hashtable { { "PF_CProtocol", Protocol } });
        PhotonHost.SetMaster(host);
        NavGrid nav = NavGrid.Read(Session.Data("crocodile-navigation.bin"));
        return new Flock { epoch = "remote-run", protocol = Protocol, owner = 2, agents = Enumerable.Range(0, 4).Select(i => Brain.Spawn(i, nav.nests[i])).ToArray() };
    }
    static void Publish(Flock f)
    {
        f.at = PhotonNetwork.Time;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_CState", CrocodileSnapshot.Room(CrocodileSnapshot.Encode(f)) } });
    }
    static Transform Croc(int id) => GameObject.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(t => t.name == "PF_Crocodile_" + id.ToString("D2"));

    [Fact]
    public void MasterFlockChasesBitesDragsHomeReleasesAndReturns()
    {
        Game game = Solo();
        Flock flock = Room();
        Assert.Equal(5, flock.agents.Length);
        Assert.Contains("Spawned 5 crocodiles at interior pool nests", game.Log);
        Agent a = flock.agents[0];
        Character c = Body.Player(World3(a.pos) + new Vector3(4, 0, 0));
        Run(9);
        string log = game.Log;
        string croc = log.Split('\n').First(l => l.Contains("Lunge -> Drag")).Split(' ').SkipWhile(w => w != "Croc").ElementAt(1);
        string[] steps = { "Wander -> Chase target=" + c.photonView.ViewID, "Chase -> Windup", "Windup -> Lunge", "Lunge -> Drag target=" + c.photonView.ViewID + " bit player", "Drag -> Cooldown target=-1 released at nest", "Cooldown -> Return target=-1 cooldown over", "Return -> Wander target=-1 home at nest" };
        int at = 0;
        foreach (string step in steps) { at = log.IndexOf("Croc " + croc + " " + step, at); Assert.True(at >= 0, step + "\n" + log); }
        Assert.Contains("Croc " + croc + " nest release: native knockdown", log);
        Agent home = Room().agents[int.Parse(croc)];
        Assert.Equal(c.photonView.ViewID, home.releasedView);
        Assert.True(home.releasedAtNest);
    }

    [Fact]
    public void ClientAdoptsNewerHostSnapshotsFromTheRoomAndMessagesAndPausesOnAnotherProtocol()
    {
        Game game = Solo();
        Flock flock = Host();
        Publish(flock);
        Run(0.5f);
        Assert.Equal(4, Enumerable.Range(0, 4).Count(i => Croc(i)));
        Assert.Equal(World3(flock.agents[1].nest), Croc(1).position);

        flock.agents[1].pos = flock.agents[2].nest;
        flock.at = PhotonNetwork.Time + 1;
        SharedWorld.Emit("crocodiles", new object[] { CrocodileSnapshot.Encode(flock) });
        Run(0.2f);
        Assert.Equal(World3(flock.agents[2].nest), Croc(1).position);

        flock.agents[1].pos = flock.agents[3].nest;
        Publish(flock);
        Run(0.2f);
        Assert.Equal(World3(flock.agents[2].nest), Croc(1).position);
        Assert.DoesNotContain("Crocodile snapshot rejected", game.Log);

        flock.protocol = "0.4.4:another";
        flock.at = PhotonNetwork.Time + 2;
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "PF_CState", CrocodileSnapshot.Room(CrocodileSnapshot.Encode(flock)) } });
        Run(0.2f);
        Assert.Contains("Crocodile snapshot rejected: room: protocol mismatch", game.Log);
        Assert.Equal(World3(flock.agents[2].nest), Croc(1).position);

        PhotonNetwork.MasterClient.SetCustomProperties(new Hashtable { { "PF_CProtocol", "0.4.4:another" } });
        Run(0.2f);
        Assert.False(Croc(1).gameObject.activeSelf);
        Assert.StartsWith("0.4.4:", Protocol);
    }

    [Fact]
    public void CrocodileBodiesAnimateSwimWithRipplesAndSnapOnABite()
    {
        Solo();
        Flock flock = Host();
        Agent swimmer = flock.agents[0];
        NavGrid nav = NavGrid.Read(Session.Data("crocodile-navigation.bin"));
        swimmer.pos.y = nav.water[nav.Index(swimmer.pos)] - 0.3f; swimmer.speed = 1;
        Publish(flock);
        Run(0.5f);
        Transform croc = Croc(0), body = croc.Find("AnimatedBody");
        Assert.Equal((2, Vector3.one * 1.25f), (croc.gameObject.layer, croc.localScale));
        Assert.NotNull(body.Find("JawPivot/LowerJaw"));
        Assert.All(new[] { "LFront", "LRear", "RFront", "RRear" }, s => Assert.NotNull(body.Find(s + "Shoulder/" + s + "Foot")));
        MeshRenderer[] parts = croc.GetComponentsInChildren<MeshRenderer>(true);
        Assert.Equal(42, parts.Length);
        Assert.All(parts, r => Assert.Equal(("PF_Crocodile_OliveSkin", "MilaLio/TwistedTreeLit"), (r.sharedMaterial.name, r.sharedMaterial.shader.name)));
        Mesh Part(int id, string name) => Croc(id).GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == name).sharedMesh;
        Assert.Same(Part(0, "Body"), Part(1, "Body"));
        Assert.NotSame(Part(0, "Tail"), Part(1, "Tail"));
        Assert.NotEqual(Part(1, "Tail").vertices, Part(0, "Tail").vertices);
        Assert.All(croc.GetComponentsInChildren<LineRenderer>(true), r => Assert.True(r.enabled));
        Assert.All(Croc(1).GetComponentsInChildren<LineRenderer>(true), r => Assert.False(r.enabled));
        AudioSource sound = croc.GetComponent<AudioSource>();
        Assert.Equal((1f, 2f, 25f, 0), (sound.spatialBlend, sound.minDistance, sound.maxDistance, sound.oneShots));

        swimmer.mode = Mode.Drag; swimmer.serial = 1; swimmer.target = 999;
        Publish(flock);
        Run(0.2f);
        Assert.Equal(1, sound.oneShots);
    }

    [Fact]
    public void DraggedFootIsTetheredAndAcknowledgedThenKnockedDownOnceAfterTheNestRelease()
    {
        Solo();
        Flock flock = Host();
        Agent captor = flock.agents[0];
        Character c = Body.Player(World3(captor.nest) + new Vector3(0, 0, 1.6f));
        captor.mode = Mode.Drag; captor.serial = 3; captor.target = c.photonView.ViewID;
        Publish(flock);
        Run(0.3f);
        Rigidbody anchor = GameObject.FindObjectsByType<Rigidbody>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(r => r.name == "PF_Crocodile_LegAnchor");
        ConfigurableJoint joint = c.refs.ragdoll.partDict[BodypartType.Foot_L].GetComponent<ConfigurableJoint>();
        Assert.Same(anchor, joint.connectedBody);
        Assert.Equal("remote-run:0:3", PhotonNetwork.LocalPlayer.CustomProperties["PF_CGrab"]);
        Assert.Equal(0.3f, c.refs.movement.fallDamageCap);
        Assert.True(Vector3.Distance(anchor.position, World3(Brain.Mouth(captor))) < 0.1f);

        captor.mode = Mode.Cooldown; captor.target = -1; captor.releasedView = c.photonView.ViewID; captor.releaseSerial = 1; captor.releasedAtNest = true; captor.releasedAt = PhotonNetwork.Time;
        Publish(flock);
        Run(0.3f);
        Assert.False(joint);
        Assert.False(anchor);
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties["PF_CGrab"]);
        PhotonHost.SentRpc fall = PhotonHost.Rpcs.Single(r => r.Method == "RPCA_Fall");
        Assert.Equal((RpcTarget.All, 0f), (fall.Target, (float)fall.Parameters[1]));
        Assert.InRange((float)fall.Parameters[0], 4.5f, 5f);
        Assert.Equal((float)fall.Parameters[0] + 0.5f, c.refs.movement.fallDamageCap);
        Assert.True(c.data.fallSeconds > 4f);
        Publish(flock);
        Run(0.3f);
        Assert.Single(PhotonHost.Rpcs, r => r.Method == "RPCA_Fall");
    }

    [Fact]
    public void ChaseBlockedByAWallGivesUpAndTheDiagnosticsTellWhy()
    {
        Session.Diagnosed(() =>
        {
            Game game = Solo();
            Flock flock = Room();
            Vector3 at = World3(flock.agents[0].pos), other = flock.agents.Skip(1).Select(x => World3(x.pos)).OrderBy(p => Vector3.Distance(p, at)).First();
            Vector3 away = Vector3.Scale(at - other, new Vector3(1, 0, 1)).normalized;
            foreach (Vector3 side in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                GameObject wall = new GameObject("Wall");
                wall.transform.position = at + side * 1.3f + Vector3.up;
                wall.AddComponent<BoxCollider>().size = new Vector3(side.x == 0 ? 3 : 0.2f, 3, side.z == 0 ? 3 : 0.2f);
            }
            Body.Player(at + away * 7);
            Run(6);
            Assert.Contains("Croc 0 Chase -> Return target=-1 stuck while chasing", game.Log);
            string state = File.ReadAllText(Path.Combine(Application.persistentDataPath, "MilaLioCrocodile", "crocodile-runtime-state.json"));
            Assert.Contains("\"lastObstacle\": \"Wall at ", state);
            Assert.DoesNotContain("\"temporaryBlockedCells\": 0", state);
            Assert.DoesNotContain("\"collisionBlocks\": 0", state);
            Assert.Contains("\"ready\": true", state);
            Assert.Contains("\"protocol\": \"" + Protocol + "\"", state);
            Assert.Equal(state, File.ReadAllText(Path.Combine(Application.persistentDataPath, "MilaLioCrocodile", "crocodile-last-active.json")));
        });
    }
}
