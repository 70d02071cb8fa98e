/*
 * Sends page requests to the MiroNo panel running in a RhinoHost and checks the replies, the
 * command-line output and the events the panel pushes back. Each test opens the panel with the
 * MiroNo command and waits for its splash event before sending requests. Later events are read
 * from a Mark so that earlier ones are not matched.
 */
using System.Text.Json;
using Xunit;

namespace MiroNo.RhinoPlugin.Tests;

/// <summary>The page's requests, delivered to the panel in the Rhino stand-in.</summary>
public class BridgeTests
{
    /// <summary>
    /// Rounds to six places so vectors that went through trigonometry compare equal to exact
    /// values.
    /// </summary>
    static double[] Numbers(JsonElement array) => array.EnumerateArray().Select(e => Math.Round(e.GetDouble(), 6)).ToArray();

    [Fact]
    public void SaveView_creates_the_named_view_from_the_viewer_camera_and_moves_the_viewport_there()
    {
        using var host = new RhinoHost(RhinoHost.Sample);
        host.Send("MiroNo").Event("splash");

        // Wider than tall: the width-based FOV becomes a vertical one; taller than wide: it is kept.
        Assert.True(host.Request("""{"type":"saveView","id":1,"eye":[1,2,3],"dir":[0,2,0],"up":[0,0,1],"fov":0.8,"aspect":1.5,"name":"Street"}""").GetProperty("ok").GetBoolean());
        host.WaitFor(l => l == "MiroNo: saved named view \"Street\".");
        // Tall has aspect 0.5, so the 0.8 FOV is kept and the lens is 12/tan(0.4) ≈ 28.38.
        host.Request("""{"type":"saveView","id":2,"eye":[0,0,10],"dir":[1,0,0],"up":[0,0,1],"fov":0.8,"aspect":0.5,"name":"Tall"}""");
        host.Send("NamedViews");
        var vertical = 2 * Math.Atan(Math.Tan(0.4) / 1.5);
        host.WaitFor(l => l == $"[rhino] named view \"Street\": eye 1000,2000,3000 dir 0,1,0 lens {12 / Math.Tan(vertical / 2):0.###}");
        host.WaitFor(l => l == $"[rhino] named view \"Tall\": eye 0,0,10000 dir 1,0,0 lens {12 / Math.Tan(0.4):0.###}");

        var mark = host.Mark;
        // Syncing reads the viewport that the last saved view moved, so the camera comes back with
        // Tall's eye and its 0.8 FOV.
        host.Send("MiroNoSyncView");
        var camera = host.Event("camera", mark);
        Assert.Equal(new[] { 0.0, 0, 10 }, Numbers(camera.GetProperty("eye")));
        Assert.Equal(0.8, camera.GetProperty("fovY").GetDouble(), 9);

        // An eye with only two numbers is rejected with a reason instead of an ok reply.
        var bad = host.Request("""{"type":"saveView","id":3,"eye":[1,2],"dir":[0,1,0],"up":[0,0,1],"fov":0.8,"aspect":1}""");
        Assert.Equal("'eye' must be three numbers.", bad.GetProperty("error").GetString());
    }

    [Fact]
    public void Requests_that_fail_reply_with_the_reason_and_the_panel_keeps_answering()
    {
        using var host = new RhinoHost(RhinoHost.Sample);
        host.Send("MiroNo").Event("splash");
        // Pending locations are stored in this file, keyed by the lower-cased document path.
        var assets = Path.Combine(host.AppData, "assets.json");

        host.Request("""{"type":"setLocation","id":1,"lon":4.5,"lat":51.9,"height":3}""");
        var pending = JsonDocument.Parse(File.ReadAllText(assets)).RootElement.GetProperty("PendingLocations").GetProperty(RhinoHost.Sample.ToLowerInvariant());
        Assert.Equal((4.5, 51.9, 3.0), (pending.GetProperty("Lon").GetDouble(), pending.GetProperty("Lat").GetDouble(), pending.GetProperty("Height").GetDouble()));
        // clearLocation removes the document's entry and leaves an empty object.
        host.Request("""{"type":"clearLocation","id":2}""");
        Assert.Equal("{}", JsonDocument.Parse(File.ReadAllText(assets)).RootElement.GetProperty("PendingLocations").GetRawText());

        var upload = host.Request("""{"type":"upload","id":3,"name":"House"}""");
        Assert.False(upload.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Sign in to your MiroNo account first", upload.GetProperty("error").GetString());
        // Upload fails on sign-in before any glTF folder is created in the temp directory.
        Assert.False(Directory.Exists(Path.Combine(host.TempDir, "MiroNo_Rhino", "gltf")));

        Assert.StartsWith("Unknown update operation", host.Request("""{"type":"update","id":4,"op":"fly"}""").GetProperty("error").GetString());
        Assert.Equal("There is no uploaded model to place yet.", host.Request("""{"type":"place","id":5}""").GetProperty("error").GetString());
        Assert.Equal("Unknown request type 'dance'.", host.Request("""{"type":"dance","id":6}""").GetProperty("error").GetString());

        // Text after Page that is not JSON gets a reply with a null id, since no id could be read
        // from it.
        host.Send("Page {not json");
        host.WaitFor(l => l == RhinoHost.PagePrefix + """{"id":null,"ok":false,"error":"The panel could not read that message."}""");
        // The panel still answers requests after the bad message.
        var status = host.Request("""{"type":"update","id":8,"op":"status"}""");
        Assert.Equal("1.0.0", status.GetProperty("result").GetProperty("current").GetString());
    }

    [Fact]
    public void Place_sets_the_pose_that_camera_sync_maps_with()
    {
        // History holds an upload of asset 5 with heading 90° and base point (1, 2, 0) m, which
        // place will use.
        using var host = new RhinoHost(RhinoHost.Sample, history: new object[] { new { Name = "Placed", AssetId = 5, HeadingDeg = 90.0, BasePointM = new[] { 1.0, 2, 0 } } });
        host.Send("MiroNo").Event("splash");
        host.Send("MiroNoSyncView");
        // Before place, the camera is sent without that pose, with eye (4, -20, 8).
        var before = host.Event("camera");
        Assert.Equal(new[] { 4.0, -20, 8 }, Numbers(before.GetProperty("eye")));

        var placed = host.Request("""{"type":"place","id":1,"assetId":5}""");
        Assert.Equal("Placed", placed.GetProperty("result").GetProperty("name").GetString());
        var mark = host.Mark;
        host.Send("MiroNoSyncView");
        var after = host.Event("camera", mark);
        // Minus the base point (1, 2, 0) m, then turned 90° counter-clockwise.
        Assert.Equal(new[] { 22.0, 3, 8 }, Numbers(after.GetProperty("eye")));
        // The direction is turned by the same pose.
        Assert.Equal(-0.957826, Numbers(after.GetProperty("dir"))[0]);
    }
}
