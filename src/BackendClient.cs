using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// Cloud backend over plain HTTPS/JSON. Every request carries the signed-in account's
/// bearer token.
///
/// Endpoints: POST /ion-upload/create, /ion-upload/complete, /ion-upload/cancel,
/// POST /model-manager/list, POST /finalize-ion-asset-async, GET /upload-progress/{id},
/// POST /delete-model, and the project endpoints under /addin/project/*.
/// </summary>
public static class BackendClient
{
    /// <summary>
    /// One shared client for every call; the 2-minute timeout bounds each single request, not the
    /// finalize polling loop as a whole.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    static async Task<HttpRequestMessage> NewRequestAsync(HttpMethod method, string path, object? body = null)
    {
        // A missing token fails before any network traffic, so every endpoint surfaces the same
        // sign-in message.
        var token = await AuthManager.GetIdTokenAsync() ??
                    throw new InvalidOperationException("Sign in to your MiroNo account first.");
        var request = new HttpRequestMessage(method, AiConfig.ApiBaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        return request;
    }

    /// <summary>Send and return the parsed JSON body; throws with the server's error text on a non-2xx status.</summary>
    static async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = await NewRequestAsync(method, path, body);
        using var response = await Http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonDocument doc;
        // Parsing happens before the status check so an error body can supply its "error" text; a
        // non-JSON body of any status ends up here with only the status code.
        try { doc = JsonDocument.Parse(text); }
        catch { throw new InvalidOperationException($"{path} returned an unexpected response ({(int)response.StatusCode})."); }
        if (!response.IsSuccessStatusCode)
        {
            var msg = doc.RootElement.TryGetProperty("error", out var e)
                ? (e.GetString() ?? $"{path} failed")
                : $"{path} failed ({(int)response.StatusCode})";
            // The document is disposed by hand because it is not returned on this path and the
            // caller never sees it.
            doc.Dispose();
            throw new InvalidOperationException(msg);
        }
        return doc;
    }

    // ---- Upload & place of a real Cesium ion asset (ion-upload/* endpoints) ----

    /// <summary>
    /// Reserves an ion asset and returns its id together with the upload location the
    /// files are uploaded to directly.
    /// </summary>
    public static async Task<(long AssetId, IonUploadLocation Location)> CreateIonUploadAsync(
        string name, string description, long fileSizeBytes, double lon, double lat, double height,
        CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/ion-upload/create", new
        {
            name,
            description,
            fileSizeBytes,
            sourceType = "BIM_CAD",
            coordinates = new[] { lon, lat, height },
        }, ct);
        var assetId = doc.RootElement.GetProperty("assetId").GetInt64();
        var location = doc.RootElement.GetProperty("uploadLocation")
            .Deserialize<IonUploadLocation>(JsonOpts);
        // Bucket and session token are both required for the direct upload, so a partial location
        // fails here rather than midway through sending files.
        if (location == null || string.IsNullOrEmpty(location.Bucket) || string.IsNullOrEmpty(location.SessionToken))
        {
            throw new InvalidOperationException("The server returned an incomplete upload location.");
        }
        return (assetId, location);
    }

    /// <summary>Marks an ion asset upload COMPLETE so ion starts converting it.</summary>
    public static async Task CompleteIonUploadAsync(long assetId, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/ion-upload/complete", new
        {
            assetId,
        }, ct);
    }

    /// <summary>Removes the just-created asset after an upload failure; true when the server says it already published before the cancel arrived.</summary>
    public static async Task<bool> CancelIonUploadAsync(long assetId)
    {
        try
        {
            // Own 20-second limit with no caller token, so cleanup after a failed or cancelled
            // upload still runs and cannot hang.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var doc = await SendAsync(HttpMethod.Post, "/ion-upload/cancel", new
            {
                assetId,
            }, cts.Token);
            // Only a literal JSON true counts; a missing field, another type, or any exception
            // reads as not published.
            return doc.RootElement.TryGetProperty("alreadyPublished", out var a) && a.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Best effort.
            return false;
        }
    }

    /// <summary>A just-placed finished model's tileset URL can land slightly before it appears in model-manager/list.</summary>
    public static async Task<string?> WaitForPublishedModelUrlAsync(long assetId)
    {
        // Polls every 3 seconds for up to about 60 seconds; null means the model never showed a
        // URL in that window, and failures are treated as transient.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var (models, _, _) = await ListModelsAsync(cts.Token);
                var match = models.Find(m => m.AssetId == assetId);
                if (!string.IsNullOrEmpty(match?.CloudFrontUrl)) return match.CloudFrontUrl;
            }
            catch
            {
                // transient — keep waiting
            }
            // The deadline is checked after each attempt, so at least one list call always runs
            // even once time is up.
            if (DateTime.UtcNow >= deadline) return null;
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>The tenant's total stored bytes + its quota, for the Rhino-side space meter.</summary>
    public static async Task<(long TotalBytes, long LimitBytes)> GetStorageUsageAsync(CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/model-manager/list", new { email = AuthManager.CurrentEmail }, ct);
        var totalBytes = doc.RootElement.TryGetProperty("totalBytes", out var tb) ? tb.GetInt64() : 0;
        // Without limitBytes the quota defaults to 5 GiB (5 × 1024³ = 5,368,709,120 bytes).
        var limitBytes = doc.RootElement.TryGetProperty("limitBytes", out var lb) ? lb.GetInt64() : 5L * 1024 * 1024 * 1024;
        return (totalBytes, limitBytes);
    }

    public sealed record CloudModel(long AssetId, string FileName, long TotalBytes, string? CloudFrontUrl);

    /// <summary>The tenant's uploaded ion assets (with tilesets) plus its storage bytes and quota limit.</summary>
    public static async Task<(List<CloudModel> Models, long TotalBytes, long LimitBytes)> ListModelsAsync(CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/model-manager/list", new { email = AuthManager.CurrentEmail }, ct);
        var totalBytes = doc.RootElement.TryGetProperty("totalBytes", out var tb) ? tb.GetInt64() : 0;
        var limitBytes = doc.RootElement.TryGetProperty("limitBytes", out var lb) ? lb.GetInt64() : 5L * 1024 * 1024 * 1024;
        var models = new List<CloudModel>();
        if (doc.RootElement.TryGetProperty("models", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in arr.EnumerateArray())
            {
                // Missing or non-numeric fields become 0, empty name or null URL rather than
                // throwing, so one malformed entry cannot drop the whole list.
                var assetId = m.TryGetProperty("assetId", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0;
                var fileName = m.TryGetProperty("fileName", out var f) ? (f.GetString() ?? "") : "";
                var size = m.TryGetProperty("totalBytes", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
                var url = m.TryGetProperty("cloudFrontUrl", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
                models.Add(new CloudModel(assetId, fileName, size, url));
            }
        }
        return (models, totalBytes, limitBytes);
    }

    static readonly TimeSpan FinalizePollInterval = TimeSpan.FromSeconds(3);
    static readonly TimeSpan FinalizeStallTimeout = TimeSpan.FromMinutes(20);
    static readonly TimeSpan FinalizeMaxDuration = TimeSpan.FromHours(2);
    /// <summary>
    /// At the 3-second interval, 40 consecutive failed polls come to about 2 minutes.
    /// </summary>
    const int FinalizeMaxFailedPolls = 40;   // ~2 min of consecutive HTTP failures

    /// <summary>
    /// Kicks off backend publishing of an ion asset and polls its progress until it returns
    /// the tileset URL. Reports (stage, fraction, label) updates along the way.
    /// </summary>
    public static async Task<string> FinalizeIonAssetAsync(
        long assetId, string fileName, IProgress<(string stage, double fraction, string label)>? progress, CancellationToken ct)
    {
        string uploadId;
        using (var doc = await SendAsync(HttpMethod.Post, "/finalize-ion-asset-async", new
        {
            assetId,
            fileName,
            email = AuthManager.CurrentEmail,
        }, ct))
        {
            uploadId = doc.RootElement.GetProperty("uploadId").GetString() ??
                throw new InvalidOperationException("Finalize job returned no uploadId.");
        }

        // The plugin polls upload-progress until the job reports complete/error, with a
        // stall timeout and a hard time cap.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Stall time is measured from the last change in the stage/percent/message snapshot, not
        // from the last successful poll.
        var lastChange = TimeSpan.Zero;
        string? lastSnapshot = null;
        var failures = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Waiting before the first poll gives the job a moment to register; cancellation
            // during the wait throws OperationCanceledException.
            await Task.Delay(FinalizePollInterval, ct);

            if (clock.Elapsed > FinalizeMaxDuration)
                throw new InvalidOperationException("Publishing took far longer than expected and was stopped. Try Upload & Place again.");
            if (clock.Elapsed - lastChange > FinalizeStallTimeout)
                throw new InvalidOperationException("Publishing made no progress for 20 minutes and was stopped. Try Upload & Place again.");

            // A non-success status here is a lost poll, not a lost job, so ride out a
            // bounded run of consecutive failures instead of reporting a false "failed".
            using var response = await Http.GetAsync(
                AiConfig.ApiBaseUrl + "/upload-progress/" + Uri.EscapeDataString(uploadId), ct);
            if (!response.IsSuccessStatusCode)
            {
                if (++failures >= FinalizeMaxFailedPolls)
                    throw new InvalidOperationException(
                        $"Lost track of publishing (the server answered HTTP {(int)response.StatusCode} {failures} times in a row), so it was stopped. Try Upload & Place again.");
                continue;
            }
            // Any success resets the failure count, so only an unbroken run of failures reaches
            // the limit.
            failures = 0;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var stage = root.TryGetProperty("stage", out var st) ? (st.GetString() ?? "") : "";
            var percent = root.TryGetProperty("percent", out var pr) ? pr.GetDouble() : 0;
            var message = root.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "";

            // Invariant culture keeps the percent text stable, so a locale's decimal separator
            // cannot make equal values differ.
            var snapshot = $"{stage}|{percent.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{message}";
            if (snapshot != lastSnapshot) { lastSnapshot = snapshot; lastChange = clock.Elapsed; }

            // The server sends percent as 0–100, reported as a 0–1 fraction: 45 becomes 0.45.
            progress?.Report((stage, percent / 100.0, string.IsNullOrEmpty(message) ? "Publishing…" : message));

            if (stage == "error")
                throw new InvalidOperationException("Publishing failed: " + message);
            if (stage == "complete")
            {
                if (root.TryGetProperty("result", out var result) &&
                    result.TryGetProperty("cloudFrontUrl", out var url) &&
                    !string.IsNullOrEmpty(url.GetString()))
                {
                    return url.GetString()!;
                }
                throw new InvalidOperationException("Publishing finished but returned no tileset URL.");
            }
        }
    }

    // POST /addin/project/get — the project for this key, created on first use.
    public static async Task<JsonElement> GetOrCreateProjectAsync(string projectKey, string projectName, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/addin/project/get", new
        {
            revitKey = projectKey,
            projectName,
        }, ct);
        if (!doc.RootElement.TryGetProperty("project", out var project))
            throw new InvalidOperationException("Server returned no project.");
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return project.Clone();
    }

    // POST /addin/project/update
    public static async Task UpdateProjectAsync(string projectId, JsonElement set, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/addin/project/update", new
        {
            projectId,
            set,
        }, ct);
    }

    // POST /addin/project/delete
    public static async Task DeleteProjectAsync(string projectId, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/addin/project/delete", new
        {
            projectId,
        }, ct);
    }

    // POST /addin/project/upsert-model
    public static async Task UpsertProjectModelAsync(string projectId, object model, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/addin/project/upsert-model", new
        {
            projectId,
            model,
        }, ct);
    }

    // POST /delete-model
    public static async Task DeleteModelAsync(string cloudFrontUrl, long assetId, CancellationToken ct)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/delete-model", new
        {
            assetId,
            cloudFrontUrl,
            email = AuthManager.CurrentEmail,
        }, ct);
    }

    public const string AlreadyPublishedMessage =
        "Already published, so it was not cancelled. Delete it in Model Manager if you don't want it.";

    public const string StagedAfterCancelMessage =
        "Already published before the cancel arrived, so it was not cancelled. It is now the staged model: Place Staged Model shows it, or delete it in Model Manager.";
}
