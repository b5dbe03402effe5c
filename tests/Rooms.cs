// Helpers for the map, room and notice tests: a check-in kiosk, Photon rooms with the other peers,
// prepared map variants and the load notice.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MilaLioGeneration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Hashtable = ExitGames.Client.Photon.Hashtable;

static class Rooms
{
    public static string Data => Path.Combine(Session.Plugins, "Mivanix", "MilaLioGeneratedData");
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    public static string Baseline => Hash(File.ReadAllBytes(Path.Combine(Data, "manifest.pfm")));
    public static readonly string[] Release = { "Mivanix/1", "1.0.7" };

    // The text of the Mivanix load notice, or null when none is shown.
    public static string Notice => UnityEngine.Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .SingleOrDefault(t => t.transform.parent && t.transform.parent.name == "Mivanix Load Notice")?.text;

    // A map variant under MivanixMaps: the baseline's files with a re-made manifest (another attempt).
    public static string Variant(string name, int attempt)
    {
        string folder = Path.Combine(Session.Plugins, "Mivanix", "MivanixMaps", name);
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(Data)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        GeneratedData.Manifest m = ManifestCodec.Read(File.ReadAllBytes(Path.Combine(Data, "manifest.pfm")));
        using MemoryStream bytes = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(bytes))
        {
            void Text(string s) { w.Write(Encoding.UTF8.GetByteCount(s)); w.Write(Encoding.UTF8.GetBytes(s)); }
            w.Write(0x314D4650u); w.Write(m.schema); w.Write(m.seed); w.Write(attempt); w.Write(m.treeCount);
            Text(m.biomeId); Text(m.gameSha256); Text(m.bundleSha256); w.Write(m.files.Length);
            foreach (GeneratedData.Entry e in m.files) { Text(e.name); Text(Hash(File.ReadAllBytes(Path.Combine(folder, e.name)))); }
        }
        File.WriteAllBytes(Path.Combine(folder, "manifest.pfm"), bytes.ToArray());
        return folder;
    }

    public static AirportCheckInKiosk Kiosk()
    {
        GameObject go = new GameObject("AirportCheckInKiosk");
        go.AddComponent<PhotonView>().ViewID = 7;
        return go.AddComponent<AirportCheckInKiosk>();
    }

    // An online room hosted here with one peer of the same release, checked in at the Airport: the
    // island is loaded and built, and the host waits for the peer's map inventory.
    public static Player Host(Game game)
    {
        game.Load("Title", 2);
        PhotonNetwork.CreateRoom("room");
        Player peer = PhotonHost.AddRemotePlayer(2, "Peer");
        peer.SetCustomProperties(new Hashtable { ["TF_Release"] = Release });
        game.Load("Airport", 2);
        Kiosk().LoadIslandMaster(1, null);
        Engine.Frames(1);
        World.BuildIsland();
        Engine.Frames(5);
        return peer;
    }

    // A guest of a room whose host (actor 1) still shows the last climb's run and choice: the host's
    // check-in sends this client to the island, which is built.
    public static Player Guest(Game game)
    {
        game.Load("Title", 2);
        Player host = PhotonHost.NewPlayer(1, "Host");
        PhotonHost.JoinRoom("room", 2, host);
        host.SetCustomProperties(new Hashtable { ["TF_Release"] = Release });
        string last = "N:" + Guid.NewGuid().ToString("N");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["TF_MapRun2"] = last, ["TF_MapChoice2"] = new[] { last, Baseline, "Bundled Mivanix" } });
        game.Load("Airport", 2);
        PhotonHost.SendRpc(Kiosk().photonView, "BeginIslandLoadRPC", RpcTarget.All, new object[] { "WilIsland", 1, null }, host);
        Engine.Frames(1);
        World.BuildIsland();
        Engine.Frames(5);
        return host;
    }

    // The host above once its peer sent the inventory of the same maps: the map is chosen and built.
    public static Player Chosen(Game game)
    {
        Player peer = Host(game);
        peer.SetCustomProperties(new Hashtable { ["TF_MapInventory2"] = PhotonNetwork.LocalPlayer.CustomProperties["TF_MapInventory2"] });
        Engine.Frames(30);
        return peer;
    }
}
