using System;
using System.IO;
using UnityEngine;
using Xunit;

public class DiagnosticsTests
{
    [Fact]
    public void SnapshotsAreWrittenOnlyWhileTheSwitchIsOn()
    {
        string folder = Path.Combine(Session.Root, "AppData", "Mivanix");
        Session.Diagnosed(() =>
        {
            Session.Solo();
            Engine.Frames(1, 2f);
            string solo = File.ReadAllText(Path.Combine(folder, "solo-generation-state.json"));
            Assert.Contains("\"status\": \"Mivanix ready — seed 20261214\"", solo);
            Assert.Contains("\"localMapReady\": true", solo);
            Assert.Contains("\"online\": false", File.ReadAllText(Path.Combine(folder, "multiplayer-state.json")));
            Environment.SetEnvironmentVariable("MIVANIX_DIAGNOSTICS", null);
            Directory.Delete(folder, true);
            Engine.Frames(3, 2f);
            Assert.False(Directory.Exists(folder));
        });
    }
}
