using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiroNo.RhinoPlugin;

/// <summary>One uploaded asset, as recorded in the local history.</summary>
public sealed class AssetRecord
{
    public string Name { get; set; } = string.Empty;
    public long AssetId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime UploadedUtc { get; set; }
    public string ProjectPath { get; set; } = string.Empty;
    public string ThumbnailPath { get; set; } = string.Empty;
    public string CloudFrontUrl { get; set; } = string.Empty;

    /// <summary>Source pipeline of the asset; defaults to "gltf".</summary>
    public string Pipeline { get; set; } = "gltf";

    public double Lon { get; set; }
    public double Lat { get; set; }
    public double Height { get; set; }
    public double? HeadingDeg { get; set; }
    public double[]? BasePointM { get; set; }
}

/// <summary>
/// Location picked per document before upload; kept until cleared.
/// </summary>
public sealed class PendingLocation
{
    public double Lon { get; set; }
    public double Lat { get; set; }
    public double Height { get; set; }
    public DateTime PickedUtc { get; set; }
}

/// <summary>
/// Persists the uploaded-asset history per project key, as a plain dictionary.
/// </summary>
public static class AssetStore
{
    /// <summary>
    /// Every public member reloads and rewrites the whole file under this lock, so concurrent
    /// callers in one process never interleave a read-modify-write.
    /// </summary>
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(PluginPaths.AppDataDir, "assets.json");

    private sealed class Db
    {
        public Dictionary<string, List<AssetRecord>> Projects { get; set; } = new();
        public Dictionary<string, PendingLocation> PendingLocations { get; set; } = new();

        /// <summary>Set when the file exists but could not be read; such a Db is never saved over it.</summary>
        [JsonIgnore] public bool Unreadable { get; init; }
    }

    /// <summary>
    /// Empty or null key yields null without touching the file.
    /// </summary>
    public static PendingLocation? GetPendingLocation(string projectKey)
    {
        if (string.IsNullOrEmpty(projectKey)) return null;
        lock (Gate) return Load().PendingLocations.TryGetValue(projectKey, out PendingLocation? location) ? location : null;
    }

    /// <summary>
    /// Replaces any earlier pick for the same key and stamps it with the current UTC time.
    /// </summary>
    public static void SetPendingLocation(string projectKey, double lon, double lat, double height)
    {
        if (string.IsNullOrEmpty(projectKey)) return;
        lock (Gate)
        {
            Db db = Load();
            db.PendingLocations[projectKey] = new PendingLocation { Lon = lon, Lat = lat, Height = height, PickedUtc = DateTime.UtcNow };
            Save(db);
        }
    }

    public static void ClearPendingLocation(string projectKey)
    {
        if (string.IsNullOrEmpty(projectKey)) return;
        lock (Gate)
        {
            Db db = Load();
            // Writes only when something was actually removed.
            if (db.PendingLocations.Remove(projectKey)) Save(db);
        }
    }

    /// <summary>Latest uploaded asset for this project, or null if nothing has been uploaded yet.</summary>
    public static AssetRecord? GetLatest(string projectKey)
    {
        lock (Gate)
        {
            Db db = Load();
            // Picks by UploadedUtc, not insertion order, so records added out of order still
            // return the newest.
            return db.Projects.TryGetValue(projectKey, out List<AssetRecord>? list) && list.Count > 0
                ? list.OrderByDescending(r => r.UploadedUtc).First()
                : null;
        }
    }

    /// <summary>Append one uploaded asset record to the history.</summary>
    public static void Add(string projectKey, AssetRecord record)
    {
        lock (Gate)
        {
            Db db = Load();
            if (!db.Projects.TryGetValue(projectKey, out List<AssetRecord>? list))
            {
                list = new List<AssetRecord>();
                db.Projects[projectKey] = list;
            }
            // No duplicate check: adding the same AssetId twice keeps both records.
            list.Add(record);
            Save(db);
        }
    }

    /// <summary>Drop one asset from this project's history.</summary>
    public static void Remove(string projectKey, long assetId)
    {
        lock (Gate)
        {
            Db db = Load();
            if (db.Projects.TryGetValue(projectKey, out List<AssetRecord>? list))
            {
                // Removes every record with this id; if the list empties, the project key is
                // dropped too.
                list.RemoveAll(r => r.AssetId == assetId);
                if (list.Count == 0) db.Projects.Remove(projectKey);
                Save(db);
            }
        }
    }

    /// <summary>Drop this project's whole history.</summary>
    public static void RemoveAll(string projectKey)
    {
        lock (Gate)
        {
            Db db = Load();
            if (db.Projects.Remove(projectKey)) Save(db);
        }
    }

    public static void UpdateStatus(string projectKey, long assetId, string status)
    {
        lock (Gate)
        {
            Db db = Load();
            if (db.Projects.TryGetValue(projectKey, out List<AssetRecord>? list))
            {
                // Only the first record with this id is updated when duplicates exist.
                AssetRecord? record = list.FirstOrDefault(r => r.AssetId == assetId);
                if (record != null) { record.Status = status; Save(db); }
            }
        }
    }

    public static void UpdateThumbnail(string projectKey, long assetId, string thumbnailPath)
    {
        lock (Gate)
        {
            Db db = Load();
            if (db.Projects.TryGetValue(projectKey, out List<AssetRecord>? list))
            {
                AssetRecord? record = list.FirstOrDefault(r => r.AssetId == assetId);
                if (record != null) { record.ThumbnailPath = thumbnailPath; Save(db); }
            }
        }
    }

    /// <summary>All uploaded assets across every project.</summary>
    public static IReadOnlyList<AssetRecord> All()
    {
        lock (Gate) return Load().Projects.Values.SelectMany(v => v).ToList();
    }

    /// <summary>
    /// A missing or malformed file gives an empty Db, so the next Save overwrites it. A file that
    /// is there but can't be read (locked by another process) gives an empty Db that Save skips,
    /// so its history is kept.
    /// </summary>
    private static Db Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Db>(File.ReadAllText(FilePath)) ?? new Db();
        }
        catch (IOException) { return new Db { Unreadable = true }; }
        catch { }
        return new Db();
    }

    /// <summary>
    /// Write failures are swallowed; callers cannot tell whether the change reached disk. The file
    /// is written beside its place and then moved over it, so a reader never sees it half written.
    /// </summary>
    private static void Save(Db db)
    {
        if (db.Unreadable) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(db, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch { }
    }
}
