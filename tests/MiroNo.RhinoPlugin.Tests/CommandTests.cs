/*
 * Runs the MiroNo, MiroNoSyncView and MiroNoLiveSync commands in a RhinoHost opened on the sample
 * or on a JSON document, and checks the events the panel receives and the lines written to the
 * command line. The sync commands refuse until MiroNo has opened the panel, so tests send MiroNo
 * first. Camera events carry the eye in metres, unit vectors, and either a vertical FOV or, for
 * parallel views, an orthographic width.
 */
using System.Text.Json;
using Xunit;

namespace MiroNo.RhinoPlugin.Tests;

/// <summary>The three commands, run in the Rhino stand-in as Rhino runs them.</summary>
public class CommandTests
{
    /// <summary>
    /// Writes the JSON into a fresh temp folder as Doc.json and returns its path for RhinoHost to
    /// open.
    /// </summary>
    static string Document(string json)
    {
        var path = Path.Combine(Stage.Temp("doc"), "Doc.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void MiroNo_opens_the_panel_which_pushes_the_documents_splash_state()
    {
        // The splash key is the document path in lower case.
        var key = RhinoHost.Sample.ToLowerInvariant();
        using var host = new RhinoHost(RhinoHost.Sample, history: new object[]
        {
            new { Name = "Old", AssetId = 7, UploadedUtc = "2026-01-01T00:00:00Z" },
            new { Name = "New", AssetId = 8, UploadedUtc = "2026-02-01T00:00:00Z" },
        });
        host.Send("MiroNo");
        var splash = host.Event("splash");
        Assert.Equal(key, splash.GetProperty("key").GetString());
        Assert.Equal("house", splash.GetProperty("name").GetString());
        Assert.Equal(RhinoHost.Sample, splash.GetProperty("path").GetString());
        Assert.Equal(52.37, splash.GetProperty("lat").GetDouble());
        Assert.Equal(4.9, splash.GetProperty("lon").GetDouble());
        Assert.Equal(2, splash.GetProperty("alt").GetDouble());
        // Of the two history entries, the splash reports asset 8, the later one, as the last
        // import.
        Assert.Equal(8, splash.GetProperty("lastImport").GetProperty("assetId").GetInt64());
        var block = Assert.Single(splash.GetProperty("linkedBlocks").EnumerateArray());
        Assert.Equal("Tree", block.GetProperty("name").GetString());
        Assert.Equal("trees/oak.3dm", block.GetProperty("sourcePath").GetString());
        // The first MiroNo opens the panel, and this push does not reveal the state.
        Assert.False(splash.GetProperty("reveal").GetBoolean());

        // Once the page is loaded, the command pushes the state itself and reveals it.
        var mark = host.Mark;
        host.Send("MiroNo");
        Assert.True(host.Event("splash", mark).GetProperty("reveal").GetBoolean());
    }

    [Fact]
    public void MiroNo_without_a_document_pushes_the_no_document_state()
    {
        // Started with "-", the host has no document open, as the no-document key shows.
        using var host = new RhinoHost("-");
        host.Send("MiroNo");
        var splash = host.Event("splash");
        Assert.Equal("no-document", splash.GetProperty("key").GetString());
        Assert.Empty(splash.GetProperty("linkedBlocks").EnumerateArray());
        host.Send("MiroNoSyncView");
        host.WaitFor(l => l == "MiroNo: Open a Rhino document first.");
        host.Send("MiroNoLiveSync");
        // LiveSync reports its refusal as a command Failure rather than as a message.
        host.WaitFor(l => l == "[rhino] MiroNoLiveSync: Failure");
    }

    [Fact]
    public void MiroNoSyncView_posts_the_camera_in_metres_in_the_tiles_frame()
    {
        using var host = new RhinoHost(Document("""
            { "units": "Feet",
              "camera": { "location": [10, -20, 5], "direction": [0, 2, 0], "up": [0, 0, 3], "lens": 24, "aspect": 2 } }
            """));
        // Before MiroNo has opened the panel, sync only prints a message.
        host.Send("MiroNoSyncView");
        host.WaitFor(l => l == "MiroNo: Open the MiroNo panel first.");
        host.Send("MiroNo").Send("MiroNoSyncView");
        var camera = host.Event("camera");
        // In feet, (10, -20, 5) × 0.3048 = (3.048, -6.096, 1.524) m.
        Assert.Equal(new[] { 3.048, -6.096, 1.524 }, camera.GetProperty("eye").EnumerateArray().Select(e => Math.Round(e.GetDouble(), 6)));
        // Direction (0, 2, 0) and up (0, 0, 3) are sent as unit vectors.
        Assert.Equal(new[] { 0.0, 1, 0 }, camera.GetProperty("dir").EnumerateArray().Select(e => e.GetDouble()));
        Assert.Equal(new[] { 0.0, 0, 1 }, camera.GetProperty("up").EnumerateArray().Select(e => e.GetDouble()));
        // A 24 mm lens gives fovY = 2·atan(12/24) ≈ 0.927 rad.
        Assert.Equal(2 * Math.Atan(12.0 / 24), camera.GetProperty("fovY").GetDouble(), 9);
        Assert.True(camera.GetProperty("perspective").GetBoolean());
    }

    [Fact]
    public void MiroNoSyncView_of_a_parallel_view_sends_its_width_in_metres()
    {
        using var host = new RhinoHost(Document("""
            { "units": "Centimeters", "camera": { "location": [0, 0, 100], "direction": [0, 0, -1], "up": [0, 1, 0], "parallel": true, "width": 500 } }
            """));
        host.Send("MiroNo").Send("MiroNoSyncView");
        var camera = host.Event("camera");
        Assert.False(camera.GetProperty("perspective").GetBoolean());
        // The 500 cm width is sent as 5 m, and fovY is 0 for a parallel view.
        Assert.Equal(5, camera.GetProperty("orthoWidth").GetDouble(), 9);
        Assert.Equal(0, camera.GetProperty("fovY").GetDouble());
    }

    [Fact]
    public void MiroNoSyncView_without_a_view_or_a_usable_camera_says_why()
    {
        using (var host = new RhinoHost(Document("""{ "views": 0 }""")))
        {
            host.Send("MiroNo").Send("MiroNoSyncView");
            // A document with no views has no active viewport.
            host.WaitFor(l => l == "MiroNo: No active viewport to sync from.");
        }
        // Direction and up are the same vector here, so together they give no usable camera frame.
        using (var host = new RhinoHost(Document("""{ "camera": { "direction": [0, 0, 1], "up": [0, 0, 1] } }""")))
        {
            host.Send("MiroNo").Send("MiroNoSyncView");
            host.WaitFor(l => l == "MiroNo: That viewport has no usable camera.");
        }
    }

    [Fact]
    public void MiroNoLiveSync_follows_the_camera_until_toggled_off()
    {
        using var host = new RhinoHost(RhinoHost.Sample);
        host.Send("MiroNoLiveSync");
        host.WaitFor(l => l == "MiroNo: Open the MiroNo panel first.");
        host.Send("MiroNo").Send("MiroNoLiveSync");
        host.WaitFor(l => l == "MiroNo Live Sync is ON — the viewer now follows this viewport.");
        // Turning live sync on pushes liveSync on and a first camera event.
        Assert.True(host.Event("liveSync").GetProperty("on").GetBoolean());
        host.Event("camera");

        var mark = host.Mark;
        // Moves the viewport to (1000, -5000, 2000) mm; the filter waits for the camera event
        // whose eye x is 1 m.
        host.Send("Camera 1000 -5000 2000 0 1 0");
        var moved = host.Event("camera", mark, where: c => c.GetProperty("eye")[0].GetDouble() == 1);
        Assert.Equal(new[] { 1.0, -5, 2 }, moved.GetProperty("eye").EnumerateArray().Select(e => e.GetDouble()));

        host.Send("MiroNoLiveSync");
        host.WaitFor(l => l == "MiroNo Live Sync is OFF.");
        // Turning it off pushes liveSync off, and the filter skips the earlier on event after the
        // mark.
        Assert.False(host.Event("liveSync", mark, where: e => !e.GetProperty("on").GetBoolean()).GetProperty("on").GetBoolean());
        // An unchanged camera is not sent again, and nothing is sent once off.
        Thread.Sleep(600);
        // Exactly two camera events in all: the one sent on turning on and the one sent after the
        // move.
        Assert.Single(host.Events("camera").Skip(1));
    }
}
