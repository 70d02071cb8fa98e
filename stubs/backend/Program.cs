// Stand-in for the MiroNo cloud backend, its Firebase sign-in and Cesium ion, which can't be had here: an ASP.NET Core
// minimal API on 127.0.0.1 that keeps its state while it runs. It serves every endpoint that BackendClient names
// (bearer tokens checked), Firebase's password sign-in and token refresh in the emulator's URL layout, a folder of
// static files (update manifest, installer), and the published tilesets. ion's upload target is s3rver (npm), started
// beside it with one bucket. Publishing reads the uploaded GLB, reports "tiling" then "storing", and writes a
// tileset.json whose root content is that GLB.
//
// Usage: dotnet Backend.dll --port 5005 --s3-port 5006 --users me@example.com:secret[,...] --quota 1000000000
//                           --static <folder> --data <folder>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;

var port = int.Parse(Opt("port", "5005"));
var s3Port = int.Parse(Opt("s3-port", (port + 1).ToString()));
var quota = long.Parse(Opt("quota", "5368709120"));
var dataDir = Path.GetFullPath(Opt("data", Path.Combine(Path.GetTempPath(), "mirono-backend")));
var staticDir = Path.GetFullPath(Opt("static", Path.Combine(dataDir, "static")));
var users = Opt("users", "me@example.com:secret").Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(u => u.Split(':', 2)).ToDictionary(u => u[0].Trim().ToLowerInvariant(), u => u[1]);
var baseUrl = $"http://127.0.0.1:{port}";
var s3Url = $"http://127.0.0.1:{s3Port}";
const string Bucket = "ion-uploads";
Directory.CreateDirectory(staticDir);
// State lasts while the server runs: uploads and published models of an earlier run are dropped.
foreach (var old in new[] { "s3", "published" })
    if (Directory.Exists(Path.Combine(dataDir, old))) Directory.Delete(Path.Combine(dataDir, old), true);
Directory.CreateDirectory(Path.Combine(dataDir, "published"));

var s3 = StartS3rver(Path.Combine(dataDir, "s3"), s3Port);

var idTokens = new ConcurrentDictionary<string, string>();      // id token -> email
var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh token -> email
var assets = new ConcurrentDictionary<long, Asset>();
var jobs = new ConcurrentDictionary<string, Job>();
var projects = new ConcurrentDictionary<string, Project>();
long nextAssetId = 1000;
var http = new HttpClient();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(baseUrl);
// The login page, served by the plug-in's loopback listener, calls the sign-in routes from another origin.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(staticDir),
    ServeUnknownFileTypes = true,
});

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static IResult FirebaseError(string message) => Results.Json(new { error = new { code = 400, message } }, statusCode: 400);

string? Caller(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && idTokens.TryGetValue(header[7..], out var email) ? email : null;
}

// Every backend endpoint: the caller's token is checked, then the JSON body handed on.
void Post(string path, Func<string, JsonObject, Task<IResult>> handler) =>
    app.MapPost(path, async ctx =>
    {
        var email = Caller(ctx);
        IResult result;
        if (email == null) result = Error(401, "Your sign-in is not valid. Sign in again.");
        else
        {
            JsonObject body;
            try { body = (await JsonNode.ParseAsync(ctx.Request.Body))?.AsObject() ?? new JsonObject(); }
            catch (JsonException) { body = new JsonObject(); }
            result = await handler(email, body);
        }
        await result.ExecuteAsync(ctx);
    });

// ---- Firebase (emulator layout) ----

app.MapPost("/identitytoolkit.googleapis.com/v1/accounts:signInWithPassword", async (HttpContext ctx) =>
{
    var body = (await JsonNode.ParseAsync(ctx.Request.Body))?.AsObject() ?? new JsonObject();
    var email = body["email"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "";
    var password = body["password"]?.GetValue<string>() ?? "";
    if (!users.TryGetValue(email, out var expected) || expected != password) return FirebaseError("INVALID_LOGIN_CREDENTIALS");
    // Tokens are random hex strings rather than signed JWTs, and nothing ever removes them from
    // idTokens or refreshTokens. The expiresIn of 3600 is only reported, so an id token stays
    // valid for as long as the server runs, unlike a Firebase ID token, which expires after an
    // hour.
    string idToken = NewToken(), refreshToken = NewToken();
    idTokens[idToken] = email;
    refreshTokens[refreshToken] = email;
    // localId is the email here, where Firebase returns a generated user id.
    return Results.Json(new { kind = "identitytoolkit#VerifyPasswordResponse", localId = email, email, idToken, refreshToken, expiresIn = "3600", registered = true });
});

app.MapPost("/securetoken.googleapis.com/v1/token", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    if (form["grant_type"] != "refresh_token" || !refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var email))
        return FirebaseError("INVALID_REFRESH_TOKEN");
    var idToken = NewToken();
    idTokens[idToken] = email;
    return Results.Json(new { access_token = idToken, id_token = idToken, refresh_token = form["refresh_token"].ToString(), expires_in = "3600", token_type = "Bearer", user_id = email });
});

// ---- ion upload ----

Post("/ion-upload/create", (email, body) =>
{
    var id = Interlocked.Increment(ref nextAssetId);
    var coordinates = body["coordinates"]?.AsArray().Select(c => c!.GetValue<double>()).ToArray() ?? Array.Empty<double>();
    var asset = new Asset(id, email, body["name"]?.GetValue<string>() ?? $"Asset {id}", $"sources/{id}/",
        body["fileSizeBytes"]?.GetValue<long>() ?? 0);
    assets[id] = asset;
    Console.WriteLine($"create {id} \"{asset.Name}\" at [{string.Join(",", coordinates)}] declared {asset.DeclaredBytes} bytes");
    // The upload keys are s3rver's fixed default credentials. The session token is a fresh random
    // string that this server does not keep, where ion hands out temporary credentials for its own
    // bucket.
    return Task.FromResult(Results.Json(new
    {
        assetId = id,
        uploadLocation = new { endpoint = s3Url, bucket = Bucket, prefix = asset.Prefix, accessKey = "S3RVER", secretAccessKey = "S3RVER", sessionToken = NewToken() },
    }));
});

Post("/ion-upload/complete", async (email, body) =>
{
    if (Owned(email, body) is not { } asset) return Error(404, "No such upload.");
    if (await ReadUploadAsync(asset) == null) return Error(409, "Nothing was uploaded for this asset.");
    asset.Completed = true;
    return Results.Json(new { ok = true });
});

Post("/ion-upload/cancel", (email, body) =>
{
    if (Owned(email, body) is not { } asset) return Task.FromResult(Error(404, "No such upload."));
    if (asset.CloudFrontUrl != null) return Task.FromResult(Results.Json(new { alreadyPublished = true }));
    asset.Job?.Cancel.Cancel();
    assets.TryRemove(asset.Id, out _);
    Console.WriteLine($"cancel {asset.Id}");
    return Task.FromResult(Results.Json(new { alreadyPublished = false }));
});

Post("/finalize-ion-asset-async", (email, body) =>
{
    if (Owned(email, body) is not { } asset) return Task.FromResult(Error(404, "No such asset."));
    if (!asset.Completed) return Task.FromResult(Error(409, "The upload of this asset is not complete."));
    var job = new Job(NewToken());
    asset.Job = job;
    jobs[job.Id] = job;
    _ = PublishAsync(asset, job);
    return Task.FromResult(Results.Json(new { uploadId = job.Id }));
});

app.MapGet("/upload-progress/{id}", (string id) => jobs.TryGetValue(id, out var job)
    ? Results.Json(new { stage = job.Stage, percent = job.Percent, message = job.Message, result = job.Url == null ? null : new { cloudFrontUrl = job.Url } })
    : Error(404, "No such upload."));

app.MapGet("/published/{id:long}/{file}", (long id, string file) =>
{
    var path = Path.Combine(dataDir, "published", id.ToString(), Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, file.EndsWith(".json") ? "application/json" : "model/gltf-binary") : Results.NotFound();
});

// ---- models ----

Post("/model-manager/list", (email, _) =>
{
    var mine = assets.Values.Where(a => a.Email == email && a.CloudFrontUrl != null).OrderBy(a => a.Id).ToList();
    return Task.FromResult(Results.Json(new
    {
        models = mine.Select(a => new { assetId = a.Id, fileName = a.Name, totalBytes = a.StoredBytes, cloudFrontUrl = a.CloudFrontUrl }),
        totalBytes = mine.Sum(a => a.StoredBytes),
        limitBytes = quota,
    }));
});

Post("/delete-model", (email, body) =>
{
    if (Owned(email, body) is not { } asset || asset.CloudFrontUrl == null) return Task.FromResult(Error(404, "No such model."));
    assets.TryRemove(asset.Id, out _);
    Directory.Delete(Path.Combine(dataDir, "published", asset.Id.ToString()), true);
    Console.WriteLine($"delete {asset.Id}");
    return Task.FromResult(Results.Json(new { ok = true }));
});

// ---- projects ----

Post("/addin/project/get", (email, body) =>
{
    var key = body["revitKey"]?.GetValue<string>() ?? "";
    var project = projects.Values.FirstOrDefault(p => p.Email == email && p.Key == key);
    if (project == null)
    {
        project = new Project(email, key, new JsonObject
        {
            ["projectId"] = "p-" + NewToken()[..12], ["key"] = key, ["name"] = body["projectName"]?.GetValue<string>() ?? "",
            ["createdUtc"] = DateTime.UtcNow, ["models"] = new JsonArray(),
        });
        projects[project.Data["projectId"]!.GetValue<string>()] = project;
    }
    lock (project) return Task.FromResult(Results.Json(new { project = project.Data.DeepClone() }));
});

Post("/addin/project/update", (email, body) =>
{
    if (OwnedProject(email, body) is not { } project) return Task.FromResult(Error(404, "No such project."));
    lock (project)
        foreach (var (name, value) in body["set"]?.AsObject() ?? new JsonObject())
            if (name is not ("projectId" or "key" or "models")) project.Data[name] = value?.DeepClone();
    return Task.FromResult(Results.Json(new { ok = true }));
});

Post("/addin/project/delete", (email, body) =>
{
    if (OwnedProject(email, body) is not { } project) return Task.FromResult(Error(404, "No such project."));
    projects.TryRemove(project.Data["projectId"]!.GetValue<string>(), out _);
    return Task.FromResult(Results.Json(new { ok = true }));
});

Post("/addin/project/upsert-model", (email, body) =>
{
    if (OwnedProject(email, body) is not { } project) return Task.FromResult(Error(404, "No such project."));
    if (body["model"] is not JsonObject model || model["assetId"] is not { } assetId) return Task.FromResult(Error(400, "A model needs an assetId."));
    lock (project)
    {
        var models = project.Data["models"]!.AsArray();
        var existing = models.FirstOrDefault(m => m?["assetId"]?.ToJsonString() == assetId.ToJsonString());
        if (existing != null) models.Remove(existing);
        models.Add(model.DeepClone());
    }
    return Task.FromResult(Results.Json(new { ok = true }));
});

Asset? Owned(string email, JsonObject body) =>
    body["assetId"] is JsonValue v && v.TryGetValue<long>(out var id) && assets.TryGetValue(id, out var a) && a.Email == email ? a : null;

Project? OwnedProject(string email, JsonObject body) =>
    projects.TryGetValue(body["projectId"]?.GetValue<string>() ?? "", out var p) && p.Email == email ? p : null;

// The first object under the asset's prefix in the bucket, read from s3rver.
async Task<byte[]?> ReadUploadAsync(Asset asset)
{
    var listing = await http.GetStringAsync($"{s3Url}/{Bucket}?list-type=2&prefix={Uri.EscapeDataString(asset.Prefix)}");
    var key = Regex.Match(listing, "<Key>([^<]+)</Key>");
    if (!key.Success) return null;
    return await http.GetByteArrayAsync($"{s3Url}/{Bucket}/{System.Net.WebUtility.HtmlDecode(key.Groups[1].Value)}");
}

// Tiling (about 4.5 s), then storing (about 3 s), then the model is published.
async Task PublishAsync(Asset asset, Job job)
{
    try
    {
        job.Set("tiling", 0, "Tiling…");
        var glb = await ReadUploadAsync(asset);
        if (glb == null || glb.Length < 12 || BitConverter.ToUInt32(glb, 0) != 0x46546C67)
        {
            job.Set("error", 0, "The uploaded file is not a GLB.");
            return;
        }
        for (var pct = 0; pct <= 100; pct += 25)
        {
            job.Set("tiling", pct, $"Tiling… {pct}%");
            await Task.Delay(900, job.Cancel.Token);
        }
        for (var pct = 0; pct < 100; pct += 34)
        {
            job.Set("storing", pct, "Storing the tileset…");
            await Task.Delay(1000, job.Cancel.Token);
        }
        var folder = Path.Combine(dataDir, "published", asset.Id.ToString());
        Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(Path.Combine(folder, "model.glb"), glb);
        // Nothing is tiled. The root holds the whole GLB with zero geometric error and a fixed
        // bounding sphere of radius 1000 at the origin, whatever the model's size. The coordinates
        // sent to create are only logged and do not place the model, while ion builds bounding
        // volumes from the geometry.
        var tileset = new JsonObject
        {
            ["asset"] = new JsonObject { ["version"] = "1.1" },
            ["geometricError"] = 100,
            ["root"] = new JsonObject
            {
                ["boundingVolume"] = new JsonObject { ["sphere"] = new JsonArray(0, 0, 0, 1000) },
                ["geometricError"] = 0, ["refine"] = "ADD",
                ["content"] = new JsonObject { ["uri"] = "model.glb" },
            },
        };
        await File.WriteAllTextAsync(Path.Combine(folder, "tileset.json"), tileset.ToJsonString());
        asset.StoredBytes = Directory.GetFiles(folder).Sum(f => new FileInfo(f).Length);
        asset.CloudFrontUrl = $"{baseUrl}/published/{asset.Id}/tileset.json";
        job.Url = asset.CloudFrontUrl;
        job.Set("complete", 100, "Published.");
        Console.WriteLine($"published {asset.Id} at {asset.CloudFrontUrl}");
    }
    catch (OperationCanceledException)
    {
        job.Set("error", job.Percent, "The upload was cancelled.");
    }
    catch (Exception ex)
    {
        job.Set("error", job.Percent, ex.Message);
    }
}

Process StartS3rver(string folder, int s3port)
{
    Directory.CreateDirectory(folder);
    // s3rver is installed by npm in this project's folder, above the build output.
    var dir = new DirectoryInfo(AppContext.BaseDirectory);
    while (dir != null && !File.Exists(Path.Combine(dir.FullName, "node_modules", "s3rver", "bin", "s3rver.js"))) dir = dir.Parent;
    var script = Path.Combine(dir?.FullName ?? ".", "node_modules", "s3rver", "bin", "s3rver.js");
    var start = new ProcessStartInfo("node", $"\"{script}\" -d \"{folder}\" -a 127.0.0.1 -p {s3port} --silent --configure-bucket {Bucket}")
    {
        UseShellExecute = false,
    };
    var process = Process.Start(start)!;
    // Wait until s3rver answers before taking requests.
    for (var i = 0; i < 100; i++)
    {
        try { using var c = new HttpClient(); c.GetAsync($"http://127.0.0.1:{s3port}/").Wait(); break; }
        catch { Thread.Sleep(100); }
    }
    return process;
}

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"backend listening on {baseUrl} (s3rver on {s3Url}, static files from {staticDir})"));
try { app.Run(); }
finally { try { s3.Kill(true); } catch { } }

sealed class Asset(long id, string email, string name, string prefix, long declaredBytes)
{
    public long Id => id;
    public string Email => email;
    public string Name => name;
    public string Prefix => prefix;
    public long DeclaredBytes => declaredBytes;
    public bool Completed { get; set; }
    public Job? Job { get; set; }
    public string? CloudFrontUrl { get; set; }
    public long StoredBytes { get; set; }
}

sealed class Job(string id)
{
    public string Id => id;
    public CancellationTokenSource Cancel { get; } = new();
    public string Stage { get; private set; } = "queued";
    public double Percent { get; private set; }
    public string Message { get; private set; } = "";
    public string? Url { get; set; }
    public void Set(string stage, double percent, string message) => (Stage, Percent, Message) = (stage, percent, message);
}

sealed record Project(string Email, string Key, JsonObject Data);
