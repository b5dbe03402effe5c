using System.Linq;
using MilaLioSolo;
using UnityEngine;
using Xunit;

public class TerrainTests
{
    static Transform Biome => MapHandler.Instance.segments[World.Segment].segmentParent.transform;
    static Transform Frame => Biome.Find("FloorRoot/RootsTerrain/PF_HybridTerrain");

    [Fact]
    public void SoloRunAssemblesThePreparedLayoutIntoTheBiomeAndBindsTheBark()
    {
        // The bark textures are not loaded yet while the map is assembled.
        Game game = Session.Solo(0);
        Material redWood = Resources.FindObjectsOfTypeAll<Material>().Single(m => m.name == "RedWood");
        Texture first = redWood.GetTexture("_Texture1"), second = redWood.GetTexture("_Texture2");
        first.name = second.name = "Loading";
        Engine.Frames(20);
        LayoutPacket layout = LayoutPacket.Read(Session.Data("runtime-layout.bin"));
        Transform frame = Frame, library = Biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees");
        Assert.True(SoloGenerationPlugin.LocalMapReady && RunData.Dynamic && !RunData.Pending);
        Assert.Equal(20261214, RunData.Seed);
        foreach (LayoutPacket.Geometry g in layout.mountain.Append(layout.ground).Concat(layout.water))
        {
            Mesh mesh = frame.Find(g.name).GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal((g.name + "_FreshSolo", g.vertices.Length, g.vertices[1].z * .12f), (mesh.name, mesh.vertexCount, mesh.uv[1].y));
            if (g.name.StartsWith("PF_PoolWater_")) Assert.True(frame.Find(g.name).GetComponent<MeshRenderer>().enabled);
            else Assert.Same(mesh, frame.Find(g.name).GetComponent<MeshCollider>().sharedMesh);
        }
        foreach (LayoutPacket.Prop p in layout.props) Assert.True(frame.Find(p.name).localPosition == (Vector3)p.matrix.GetColumn(3));
        foreach (LayoutPacket.Tree t in layout.trees) Assert.True(Vector3.Distance(library.Find(t.name).position, frame.TransformPoint(t.position)) < .01f);
        foreach (PreparedCampTrees.Tree t in PreparedCampTrees.Read(Session.Data("native-props.bin")))
        {
            Transform camp = Biome.Find("CampfireRoot/PF_CampTrees/PF_CampTree_" + t.site);
            Assert.Same(library.Find("PF_TwistedFan_" + t.model.ToString("D3")).GetComponent<MeshFilter>().sharedMesh, camp.GetComponent<MeshFilter>().sharedMesh);
            Assert.True(Vector3.Distance(camp.position, frame.TransformPoint(t.position - Vector3.up * 3.5f * t.scale)) < .01f);
        }

        Assert.DoesNotContain("bark textures", game.Log);
        first.name = "A_Texture 30";
        second.name = "A_Texture 70";
        // The lookup that found nothing during assembly is retried after 2 s of unscaled time.
        Engine.Frames(1, 2f);
        Material[] tree = library.Find("PF_TwistedFan_000").GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Equal(new Texture[] { first, second, second, first }, new[] { tree[0].GetTexture("_NoiseTex"), tree[0].GetTexture("_DetailTex"), tree[1].GetTexture("_NoiseTex"), tree[1].GetTexture("_DetailTex") });
        Assert.Contains("Mivanix bound the installed PEAK bark textures.", game.Log);
    }

    [Fact]
    public void AssemblyWaitsForTheBiomeToBeTheActiveSegmentWithoutCallingItAStall()
    {
        Session.Solo(0);
        MapHandler.Instance.currentSegment = World.Segment - 1;
        Engine.Frames(30, 1f);
        Assert.False(SoloGenerationPlugin.LocalMapReady);
        Assert.Equal("PF_PoolRaisedGround_Authored", Frame.Find("PF_PoolRaisedGround").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Null(Rooms.Notice);
        MapHandler.Instance.currentSegment = World.Segment;
        Engine.Frames(20);
        Assert.True(SoloGenerationPlugin.LocalMapReady);
    }

    [Fact]
    public void AMisnamedTreeStopsTheAssemblyBeforeAnythingIsChanged()
    {
        // Same tree count, one name out of the packet's roster.
        Game game = Session.Solo(0);
        Biome.Find("FloorRoot/RootsTerrain/PF_TwistedFanTrees/PF_TwistedFan_000").name = "PF_TwistedFan_000b";
        Engine.Frames(20);
        Assert.False(SoloGenerationPlugin.LocalMapReady);
        Assert.Contains("Runtime tree roster mismatch", game.Log);
        Assert.Equal("PF_PoolRaisedGround_Authored", Frame.Find("PF_PoolRaisedGround").GetComponent<MeshFilter>().sharedMesh.name);
    }
}
