/*
 * Hosts the bundled page in WebView2 and bridges its requests to the rest of the plug-in.
 * InitializeAsync navigates to the page and hooks the message and navigation events.
 * HandleMessageAsync parses each message and DispatchAsync routes it by type to the auth, store,
 * backend, camera, update or export code. The result or error goes back as a reply carrying the
 * request's id. The push methods send events through the same Post path. The static Instance and
 * placed pose are shared with other code, and the running upload's cancellation source sits in a
 * field so a later cancelUpload request can reach it.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Rhino;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// The MiroNo panel: a WebView2 showing Resources/viewer.html. The page sends one JSON request per
/// web message, {"type", "id", ...}, and gets one reply {"id", "ok", "result"|"error"}; the panel
/// also sends events {"event": "splash"|"camera"|"liveSync"|"progress", ...}.
/// </summary>
[Guid("6E3C2A1B-5D4F-4B7A-9C8E-2F1A0B3C4D5E")]
public sealed class ViewerPanel : WebView2
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Set only while UploadAsync runs so a cancelUpload request can reach the running export; null
    /// otherwise.
    /// </summary>
    CancellationTokenSource? _uploadCts;

    /// <summary>
    /// The most recently constructed panel; MiroNoPlugin.ShowPanel returns it after opening the
    /// panel.
    /// </summary>
    public static ViewerPanel? Instance { get; private set; }

    /// <summary>Pose of the placed model (from its record), used to map cameras into the tiles frame.</summary>
    public static double PlacedHeadingDeg { get; set; }
    /// <summary>
    /// Both are set only by Place and keep their values until another model is placed.
    /// </summary>
    public static double[]? PlacedBasePointM { get; set; }

    /// <summary>True once the page has finished loading.</summary>
    public bool IsViewerReady { get; private set; }

    /// <summary>
    /// The page ships beside the plug-in assembly, so the path follows wherever the assembly was
    /// loaded from.
    /// </summary>
    static string PagePath => Path.Combine(Path.GetDirectoryName(typeof(ViewerPanel).Assembly.Location) ?? "", "Resources", "viewer.html");

    public ViewerPanel()
    {
        Instance = this;
        // The task is discarded: initialization finishes later, and until it does Post drops
        // messages and IsViewerReady stays false.
        _ = InitializeAsync();
    }

    async Task InitializeAsync()
    {
        await EnsureCoreWebView2Async();
        var core = CoreWebView2!;
        // Each message is handled without waiting for earlier ones, so replies can come back out
        // of request order; the id pairs them up.
        core.WebMessageReceived += async (_, e) => await HandleMessageAsync(e.WebMessageAsJson);
        core.NavigationCompleted += (_, e) =>
        {
            // Set on every navigation, so a failed reload turns it back off.
            IsViewerReady = e.IsSuccess;
            if (e.IsSuccess) PlaceFlow.PushSplashState(this, RhinoDoc.ActiveDoc, reveal: false);
        };
        core.Navigate(new Uri(PagePath).AbsoluteUri);
    }

    /// <summary>
    /// Every reply and event goes through here; before CoreWebView2 exists the message is dropped
    /// silently.
    /// </summary>
    void Post(object message) => CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, JsonOpts));

    internal void UpdateSplashState(string key, string name, string path, double lat, double lon, double alt,
        AssetRecord? lastImport, IReadOnlyList<RhinoDocumentContext.LinkedBlock> linkedBlocks, bool reveal) =>
        Post(new { @event = "splash", key, name, path, lat, lon, alt, lastImport, linkedBlocks, reveal });

    /// <summary>
    /// Posts synchronously and returns an already completed task.
    /// </summary>
    internal Task SyncCameraAsync(double[] eye, double[] dir, double[] up, double fovY, double orthoWidth, bool perspective)
    {
        Post(new { @event = "camera", eye, dir, up, fovY, orthoWidth, perspective });
        return Task.CompletedTask;
    }

    internal void NotifyLiveSyncState(bool on) => Post(new { @event = "liveSync", on });

    /// <summary>Appends to the debug log; does nothing unless debug mode is on.</summary>
    public static void Log(string message) => UpdateService.Log(message, "PANEL");

    async Task HandleMessageAsync(string json)
    {
        JsonElement message;
        try
        {
            using var parsed = JsonDocument.Parse(json);
            // Clone detaches the root from the parsed document, which is disposed when this block
            // ends; later reads of message depend on the clone.
            message = parsed.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            Log("BRIDGE-BAD-MESSAGE " + ex.Message);
            // The id is unknown when the JSON is unreadable, so the error goes out with a null id.
            Post(new { id = (long?)null, ok = false, error = "The panel could not read that message." });
            return;
        }

        // Only a numeric id is echoed: {"type":"signOut","id":"7"} is answered with id null.
        var id = message.ValueKind == JsonValueKind.Object && message.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number
            ? i.GetInt64()
            : (long?)null;
        try
        {
            // A missing type becomes the empty string and falls to the unknown-type error.
            var result = await DispatchAsync(UpdateService.Str(message, "type") ?? string.Empty, message);
            Post(new { id, ok = true, result });
        }
        catch (AlreadyPublishedException ex)
        {
            // Publishing something already published still counts as success: the page gets the
            // existing record plus the exception's message.
            Post(new { id, ok = true, result = ex.Record, message = ex.Message });
        }
        catch (Exception ex)
        {
            Post(new { id, ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Document-bound requests fail with this text as the reply's error when no document is open.
    /// </summary>
    static RhinoDoc ActiveDocument => RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("Open a Rhino document first.");

    async Task<object?> DispatchAsync(string type, JsonElement m)
    {
        switch (type)
        {
            case "update":
                return await UpdateService.HandleBridgeAsync(m);
            case "signIn":
                return await AuthManager.SignInAsync();
            case "signOut":
                AuthManager.SignOut();
                return null;
            case "setLocation":
                {
                    var key = RhinoDocumentContext.ProjectKey(ActiveDocument);
                    AssetStore.SetPendingLocation(key, Num(m, "lon"), Num(m, "lat"), Num(m, "height"));
                    return AssetStore.GetPendingLocation(key);
                }
            case "clearLocation":
                AssetStore.ClearPendingLocation(RhinoDocumentContext.ProjectKey(ActiveDocument));
                return null;
            case "upload":
                return await UploadAsync(m);
            case "cancelUpload":
                // Only signals cancellation; the upload's own reply reports how it ended, and this
                // result tells the page whether one was running.
                _uploadCts?.Cancel();
                return _uploadCts != null;
            case "place":
                return Place(m);
            case "listModels":
                {
                    var (models, totalBytes, limitBytes) = await BackendClient.ListModelsAsync(CancellationToken.None);
                    return new { models, totalBytes, limitBytes };
                }
            case "deleteModel":
                {
                    // Numbers arrive as doubles and are truncated to a long; a missing assetId
                    // gives 0.
                    var assetId = (long)Num(m, "assetId");
                    await BackendClient.DeleteModelAsync(UpdateService.Str(m, "cloudFrontUrl") ?? string.Empty, assetId, CancellationToken.None);
                    // The local history entry goes only after the backend deletion returns without
                    // throwing.
                    AssetStore.Remove(RhinoDocumentContext.ProjectKey(ActiveDocument), assetId);
                    return null;
                }
            case "project":
                return await ProjectAsync(m);
            case "syncView":
                // SyncOnce returns an error text or null; a text is thrown so it reaches the page
                // as a failed reply.
                return CameraSync.SyncOnce(RhinoDoc.ActiveDoc, this) is { } syncError ? throw new InvalidOperationException(syncError) : null;
            case "liveSync":
                return CameraSync.ToggleLive(RhinoDoc.ActiveDoc, this) is { } liveError ? throw new InvalidOperationException(liveError) : CameraSync.IsLive;
            case "saveView":
                // eye, dir and up must each be three numbers; fov and aspect go through
                // VerticalFov before the view is made.
                CameraSync.CreateRhinoView(ActiveDocument, Nums(m, "eye"), Nums(m, "dir"), Nums(m, "up"),
                    CameraSync.VerticalFov(Num(m, "fov"), Num(m, "aspect")), UpdateService.Str(m, "name") ?? string.Empty);
                return null;
            default:
                throw new InvalidOperationException($"Unknown request type '{type}'.");
        }
    }

    async Task<AssetRecord> UploadAsync(JsonElement m)
    {
        // Checked before touching the document, so a required update stops the request ahead of
        // any export.
        UpdateService.ThrowIfUpdateRequired();
        var doc = ActiveDocument;
        var key = RhinoDocumentContext.ProjectKey(doc);
        double lon, lat, height;
        // A location set in the panel takes priority over the document's earth anchor.
        if (AssetStore.GetPendingLocation(key) is { } pending)
            (lon, lat, height) = (pending.Lon, pending.Lat, pending.Height);
        else
            RhinoDocumentContext.TryGetEarthAnchor(doc, out lat, out lon, out height);

        // Indices of linked blocks to include; absent or not an array gives an empty set, and a
        // non-integer entry fails the request.
        var linked = m.TryGetProperty("linkedBlocks", out var blocks) && blocks.ValueKind == JsonValueKind.Array
            ? blocks.EnumerateArray().Select(b => b.GetInt64()).ToHashSet()
            : new HashSet<long>();
        var replaceAssetId = m.TryGetProperty("replaceAssetId", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : (long?)null;
        // Progress<T> raises its callbacks on the synchronization context current here, the thread
        // that received the message; a NaN fraction goes out as null because the serializer
        // rejects NaN by default.
        var progress = new Progress<PipelineProgress>(p => Post(new
        {
            @event = "progress",
            stage = p.Stage.ToString(),
            fraction = double.IsNaN(p.Fraction) ? (double?)null : p.Fraction,
            message = p.Message,
        }));

        using var cts = new CancellationTokenSource();
        _uploadCts = cts;
        try
        {
            // The page's name wins over the file name without extension; the replace URL is passed
            // on as given and may be null.
            return await new ExportUploadOrchestrator().RunAsync(doc, key, doc.Path, UpdateService.Str(m, "name") ?? RhinoDocumentContext.DisplayName(doc),
                lon, lat, height, replaceAssetId, linked, progress, cts.Token, UpdateService.Str(m, "replaceCloudFrontUrl"));
        }
        finally
        {
            // Cleared before the using disposes the source at method exit, so a late cancelUpload
            // finds null and answers false.
            _uploadCts = null;
        }
    }

    static AssetRecord Place(JsonElement m)
    {
        var key = RhinoDocumentContext.ProjectKey(ActiveDocument);
        // An explicit assetId is looked up in AssetStore.All() rather than by this document's key;
        // without one, this document's latest upload is used.
        var record = m.TryGetProperty("assetId", out var a) && a.ValueKind == JsonValueKind.Number
            ? AssetStore.All().FirstOrDefault(x => x.AssetId == a.GetInt64())
            : AssetStore.GetLatest(key);
        if (record == null) throw new InvalidOperationException("There is no uploaded model to place yet.");
        // A record without a heading is placed with heading 0.
        PlacedHeadingDeg = record.HeadingDeg ?? 0;
        PlacedBasePointM = record.BasePointM;
        return record;
    }

    static async Task<object?> ProjectAsync(JsonElement m)
    {
        var doc = ActiveDocument;
        var projectId = UpdateService.Str(m, "projectId") ?? string.Empty;
        switch (UpdateService.Str(m, "op"))
        {
            case "get":
                return await BackendClient.GetOrCreateProjectAsync(RhinoDocumentContext.ProjectKey(doc), RhinoDocumentContext.DisplayName(doc), CancellationToken.None);
            case "update":
                // GetProperty throws when set is missing, which fails the request with that
                // exception's message.
                await BackendClient.UpdateProjectAsync(projectId, m.GetProperty("set"), CancellationToken.None);
                return null;
            case "delete":
                await BackendClient.DeleteProjectAsync(projectId, CancellationToken.None);
                return null;
            case "upsertModel":
                await BackendClient.UpsertProjectModelAsync(projectId, m.GetProperty("model"), CancellationToken.None);
                return null;
            default:
                throw new InvalidOperationException($"Unknown project operation '{UpdateService.Str(m, "op")}'.");
        }
    }

    /// <summary>
    /// Lenient: anything missing or non-numeric reads as 0, so setLocation without height stores
    /// height 0.
    /// </summary>
    static double Num(JsonElement m, string name) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// Strict, unlike Num: anything but an array of exactly three numbers throws, as does a
    /// non-numeric entry.
    /// </summary>
    static double[] Nums(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3
            ? v.EnumerateArray().Select(e => e.GetDouble()).ToArray()
            : throw new InvalidOperationException($"'{name}' must be three numbers.");
}
