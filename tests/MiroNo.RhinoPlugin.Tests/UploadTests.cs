/*
 * Drives the plugin's panel through a RhinoHost by sending JSON requests and reading replies,
 * progress events and the assets.json history. It also checks the Backend's text log and listing
 * API for the expected side effects. Each test signs in a fresh host through SignedIn, then covers
 * upload and replace, deletion, cancelling at two moments, a storage refusal and project
 * operations. Most tests share Backend.Shared and keep apart by using a different email each, so
 * they look for their own asset ids in the shared log.
 */
using System.Text.Json;
using Xunit;

namespace MiroNo.RhinoPlugin.Tests;

/// <summary>Upload &amp; Place through the panel in the Rhino stand-in, against the backend stand-in and its s3rver.</summary>
public class UploadTests
{
    /// <summary>
    /// Rereads assets.json from the host's AppData on every call and returns its Projects object,
    /// keyed by the lowercased document name. A missing file makes this throw, so the cancel test
    /// checks File.Exists instead.
    /// </summary>
    static JsonElement History(RhinoHost host) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(host.AppData, "assets.json"))).RootElement.GetProperty("Projects");

    static async Task<RhinoHost> SignedIn(Backend backend, string email)
    {
        var host = new RhinoHost(RhinoHost.Sample, backend);
        // The MiroNo command is sent and its splash event awaited before sign-in starts.
        host.Send("MiroNo").Event("splash");
        await host.SignInAsync(backend, email);
        return host;
    }

    [Fact]
    public async Task Upload_publishes_the_document_and_a_replace_removes_the_old_model()
    {
        var backend = Backend.Shared;
        using var host = await SignedIn(backend, "u1@example.com");
        // This pending location must show up in the create log line as [5.1,52,7], since 52.0 is
        // printed as 52.
        host.Request("""{"type":"setLocation","id":1,"lon":5.1,"lat":52.0,"height":7}""");
        var first = host.Request("""{"type":"upload","id":2,"name":"House"}""", 60);
        var record = first.GetProperty("result");
        var firstId = record.GetProperty("assetId").GetInt64();
        Assert.Contains(backend.Log, l => l.StartsWith($"create {firstId} \"House\" at [5.1,52,7]"));
        // Distinct collapses repeated events per stage, so this requires exactly these five
        // stages, first seen in this order.
        Assert.Equal(new[] { "Exporting", "Uploading", "Tiling", "Storing", "Placing" },
            host.Events("progress").Select(p => p.GetProperty("stage").GetString()).Distinct());
        Assert.Equal(0, record.GetProperty("headingDeg").GetDouble());
        Assert.Equal("[1,2,0]", record.GetProperty("basePointM").GetRawText());

        // The tileset URL serves a tileset whose root content is the exported GLB.
        using var http = new HttpClient();
        var url = record.GetProperty("cloudFrontUrl").GetString()!;
        var tileset = JsonDocument.Parse(await http.GetStringAsync(url)).RootElement;
        // The root content uri is resolved against the tileset URL, and the first four bytes must
        // be the GLB magic "glTF".
        var glb = await http.GetByteArrayAsync(new Uri(new Uri(url), tileset.GetProperty("root").GetProperty("content").GetProperty("uri").GetString()));
        Assert.Equal("glTF"u8.ToArray(), glb[..4]);
        // After one upload the document's history holds exactly one entry.
        var latest = Assert.Single(History(host).GetProperty(RhinoHost.Sample.ToLowerInvariant()).EnumerateArray());
        Assert.Equal(firstId, latest.GetProperty("AssetId").GetInt64());

        // Without a pending location the earth anchor is used; the replaced model goes from the backend and the history.
        host.Request("""{"type":"clearLocation","id":3}""");
        // With $$ only double braces interpolate, so the single braces remain literal JSON.
        var second = host.Request($$"""{"type":"upload","id":4,"name":"House 2","replaceAssetId":{{firstId}},"replaceCloudFrontUrl":"{{url}}"}""", 60).GetProperty("result");
        var secondId = second.GetProperty("assetId").GetInt64();
        Assert.Contains(backend.Log, l => l.StartsWith($"create {secondId} \"House 2\" at [4.9,52.37,2]"));
        Assert.Contains($"delete {firstId}", backend.Log);
        Assert.Equal(secondId, Assert.Single(History(host).GetProperty(RhinoHost.Sample.ToLowerInvariant()).EnumerateArray()).GetProperty("AssetId").GetInt64());

        var list = host.Request("""{"type":"listModels","id":5}""").GetProperty("result");
        var model = Assert.Single(list.GetProperty("models").EnumerateArray());
        Assert.Equal("House 2", model.GetProperty("fileName").GetString());
        // The expected total adds the first upload's GLB length to the byte length of the document
        // served at the second cloudFrontUrl.
        Assert.Equal(glb.Length + (await http.GetByteArrayAsync(second.GetProperty("cloudFrontUrl").GetString())).Length, model.GetProperty("totalBytes").GetInt64());
        Assert.Equal(model.GetProperty("totalBytes").GetInt64(), list.GetProperty("totalBytes").GetInt64());
        // The shared backend reports a limit of 1,000,000,000 bytes.
        Assert.Equal(1_000_000_000, list.GetProperty("limitBytes").GetInt64());

        host.Request($$"""{"type":"deleteModel","id":6,"assetId":{{secondId}},"cloudFrontUrl":"{{second.GetProperty("cloudFrontUrl").GetString()}}"}""");
        Assert.Empty(host.Request("""{"type":"listModels","id":7}""").GetProperty("result").GetProperty("models").EnumerateArray());
        // Once the last model is deleted, Projects is an empty object rather than holding an empty
        // array for the document.
        Assert.Equal("{}", History(host).GetRawText());
    }

    [Fact]
    public async Task A_cancel_during_tiling_cancels_the_ion_upload_and_records_nothing()
    {
        var backend = Backend.Shared;
        using var host = await SignedIn(backend, "u2@example.com");
        // Send posts without waiting, so the cancel can arrive while tiling runs, and Reply(1)
        // later collects the upload's reply by its id.
        host.Send("""Page {"type":"upload","id":1,"name":"Cancelled"}""");
        host.Event("progress", where: p => p.GetProperty("stage").GetString() == "Tiling");
        Assert.True(host.Request("""{"type":"cancelUpload","id":2}""").GetProperty("result").GetBoolean());
        var reply = host.Reply(1);
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Contains(backend.Log, l => l.StartsWith("cancel "));
        // A fresh id token queries the backend directly, so the check does not depend on the
        // panel's own listing.
        Assert.Empty((await backend.ListAsync(await backend.IdTokenAsync("u2@example.com"))).GetProperty("models").EnumerateArray());
        Assert.False(File.Exists(Path.Combine(host.AppData, "assets.json")));
    }

    [Fact]
    public void A_cancel_that_arrives_after_publishing_keeps_the_model()
    {
        var backend = Backend.Shared;
        // Blocks on .Result because this test is synchronous.
        using var host = SignedIn(backend, "u3@example.com").Result;
        host.Send("""Page {"type":"upload","id":1,"name":"Late"}""");
        var created = backend.WaitFor(l => l.StartsWith("create ") && l.Contains("\"Late\""));
        // Log lines read create <id> "name" ..., so the second space-separated token is the asset
        // id.
        var id = created.Split(' ')[1];
        // Waiting for the published line makes the cancel below arrive after publishing.
        backend.WaitFor(l => l.StartsWith($"published {id} "));
        host.Send("""Page {"type":"cancelUpload","id":2}""");
        var reply = host.Reply(1);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Already published before the cancel arrived", reply.GetProperty("message").GetString());
        // The history has a single document key holding only this asset.
        Assert.Equal(long.Parse(id), Assert.Single(History(host).EnumerateObject().Single().Value.EnumerateArray()).GetProperty("AssetId").GetInt64());
    }

    [Fact]
    public async Task Full_storage_refuses_before_any_upload()
    {
        // Built with 0 as its second argument, the refusal reports a 0.0 GB limit, and no create
        // may reach this backend's log.
        using var full = new Backend(Stage.FreePort(), 0);
        using var host = await SignedIn(full, "u4@example.com");
        var reply = host.Request("""{"type":"upload","id":1,"name":"Too much"}""");
        Assert.StartsWith("Model storage is full (0.00 GB of 0.0 GB used)", reply.GetProperty("error").GetString());
        Assert.DoesNotContain(full.Log, l => l.StartsWith("create "));
    }

    [Fact]
    public async Task Projects_are_created_once_per_document_and_keep_updates()
    {
        var backend = Backend.Shared;
        using var host = await SignedIn(backend, "u5@example.com");
        var project = host.Request("""{"type":"project","id":1,"op":"get"}""").GetProperty("result");
        var projectId = project.GetProperty("projectId").GetString();
        Assert.Equal("house", project.GetProperty("name").GetString());
        // A second get returns the same id, so get creates a project only once per document.
        Assert.Equal(projectId, host.Request("""{"type":"project","id":2,"op":"get"}""").GetProperty("result").GetProperty("projectId").GetString());

        host.Request($$"""{"type":"project","id":3,"op":"update","projectId":"{{projectId}}","set":{"name":"Villa","note":"north wing"} }""");
        host.Request($$"""{"type":"project","id":4,"op":"upsertModel","projectId":"{{projectId}}","model":{"assetId":42,"name":"Wing"} }""");
        // Upserting the same assetId replaces the earlier entry, leaving one model named Wing v2.
        host.Request($$"""{"type":"project","id":5,"op":"upsertModel","projectId":"{{projectId}}","model":{"assetId":42,"name":"Wing v2"} }""");
        var updated = host.Request("""{"type":"project","id":6,"op":"get"}""").GetProperty("result");
        Assert.Equal(("Villa", "north wing"), (updated.GetProperty("name").GetString(), updated.GetProperty("note").GetString()));
        Assert.Equal("Wing v2", Assert.Single(updated.GetProperty("models").EnumerateArray()).GetProperty("name").GetString());

        host.Request($$"""{"type":"project","id":7,"op":"delete","projectId":"{{projectId}}"}""");
        // After deletion, get yields a project with a different id, and deleting the old id again
        // returns an error.
        Assert.NotEqual(projectId, host.Request("""{"type":"project","id":8,"op":"get"}""").GetProperty("result").GetProperty("projectId").GetString());
        Assert.Equal("No such project.", host.Request($$"""{"type":"project","id":9,"op":"delete","projectId":"{{projectId}}"}""").GetProperty("error").GetString());
    }
}
