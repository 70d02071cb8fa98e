using Rhino;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// The whole publish pipeline for one model: export the drawing to a GLB, upload it to Cesium ion, wait for tiling,
/// publish it, and register it in the per-project model list. If the pipeline fails or is cancelled, the ion upload is
/// cancelled; a model that was already published by then is kept.
/// </summary>
public sealed class ExportUploadOrchestrator
{
    public async Task<AssetRecord> RunAsync(
        RhinoDoc doc,
        string projectKey,
        string? projectPath,
        string modelName,
        double lon, double lat, double height,
        long? replaceAssetId,
        ISet<long>? selectedLinkedBlocks,
        IProgress<PipelineProgress> progress,
        CancellationToken ct,
        string? replaceCloudFrontUrl = null)
    {
        // Publishing needs an account.

        if (!AuthManager.IsSignedIn)
            throw new InvalidOperationException("Sign in to your MiroNo account first (AI Studio panel → Sign In).");

        progress.Report(new PipelineProgress(PipelineStage.Exporting, double.NaN, "Exporting geometry…"));

        // The .glb is written under the sanitized model name.

        var safeName = SanitizeFileName(modelName);

        var dir = Path.Combine(PluginPaths.TempDir, "gltf");
        // A later export under the same sanitized name writes to the same path.
        var uploadPath = Path.Combine(dir, safeName + ".glb");
        var exporter = new GltfExporter();
        exporter.Export(doc, uploadPath, selectedLinkedBlocks, ct);
        var stats = exporter.LastStats!;

        progress.Report(new PipelineProgress(PipelineStage.Exporting, double.NaN,
            $"Exported {stats.Triangles:N0} triangles, {stats.Materials} materials " +
            $"({stats.Bytes / 1_048_576.0:0.0} MB)."));
        ViewerPanel.Log($"GLTF-EXPORT {uploadPath} | {stats}");

        // Checked after export so a cancel stops the pipeline before any backend call is made.
        ct.ThrowIfCancellationRequested();

        // Refuse the upload while the account is at its model-storage cap.

        var (usedBytes, limitBytes) = await BackendClient.GetStorageUsageAsync(ct);
        // Equal counts as full, so a zero limit blocks every upload. Only current usage is
        // checked, not whether this file fits in what is left.
        if (usedBytes >= limitBytes)
            throw new InvalidOperationException(
                $"Model storage is full ({usedBytes / 1_073_741_824.0:0.00} GB of {limitBytes / 1_073_741_824.0:0.0} GB " +
                $"used). Delete models in the Models panel's manager to free space.");

        progress.Report(new PipelineProgress(PipelineStage.Uploading, 0, "Starting upload…"));

        // The size is read from the written file and declared to the backend when the upload is
        // created.
        var fileBytes = new FileInfo(uploadPath).Length;
        var (assetId, location) = await BackendClient.CreateIonUploadAsync(
            modelName, "Exported from Rhino by MiroNo", fileBytes, lon, lat, height, ct);

        // A cancel can lose the race against publish. Before rethrowing a failure, the backend is asked whether the
        // model was published anyway; if so it is kept and registered.

        Exception? publishedDespite = null;

        // Assigned either by a successful finalize or by the published URL found after a failed
        // cancel, so it is always set when the record is built.
        string cloudFrontUrl;

        try
        {
            var uploadProgress = new Progress<double>(f =>
                progress.Report(new PipelineProgress(PipelineStage.Uploading, f, $"Uploading… {f * 100.0:0}%")));

            await IonUploader.UploadToS3Async(location, uploadPath, uploadProgress, ct);

            progress.Report(new PipelineProgress(PipelineStage.Uploading, 1.0, "Finalizing upload…"));
            await BackendClient.CompleteIonUploadAsync(assetId, ct);

            progress.Report(new PipelineProgress(PipelineStage.Tiling, 0, "Tiling… this can take a few minutes, depending on file size."));
            // A tiling fraction at or below 0.01 keeps the generic wait message; 0.005 shows the
            // "few minutes" text rather than "Tiling… 1%".
            var tilingProgress = new Progress<(string stage, double frac, string message)>(p =>
            {
                // "tiling" reports ion's tiling progress; any other stage belongs to storing the published model.
                if (p.stage == "tiling")
                    progress.Report(new PipelineProgress(PipelineStage.Tiling, p.frac,
                        p.frac > 0.01 ? $"Tiling… {p.frac * 100.0:0}%" : "Tiling… this can take a few minutes, depending on file size."));
                else
                    progress.Report(new PipelineProgress(PipelineStage.Storing, p.frac, p.message));
            });

            cloudFrontUrl = await BackendClient.FinalizeIonAssetAsync(assetId, modelName, tilingProgress, ct);
        }
        catch (Exception ex)
        {
            // Cancel the ion upload; if that is not possible, the original failure stands.

            if (!await BackendClient.CancelIonUploadAsync(assetId))
                throw;

            // Called without the token, because the token may already be cancelled and this check
            // must still run after a cancel.
            var publishedUrl = await BackendClient.WaitForPublishedModelUrlAsync(assetId);

            if (publishedUrl == null)
                throw new InvalidOperationException(BackendClient.AlreadyPublishedMessage, ex);

            cloudFrontUrl = publishedUrl;
            // Holds the original failure so it can become the inner exception once the model has
            // been registered and any replacement finished.
            publishedDespite = ex;
        }

        var record = new AssetRecord
        {
            AssetId = assetId,
            Name = modelName,
            UploadedUtc = DateTime.UtcNow,
            Status = "COMPLETE",
            ProjectPath = projectPath,
            Lon = lon, Lat = lat, Height = height,
            Pipeline = "gltf",
            CloudFrontUrl = cloudFrontUrl,
            // The pose the geometry was exported at, for the panel to restore.
            HeadingDeg = exporter.HeadingDeg,
            BasePointM = exporter.BasePointM,
        };
        // The new record is stored before the old model is removed, so a failed delete can never
        // leave the project without the new model.
        AssetStore.Add(projectKey, record);

        // A successful replace removes the original model: its published copy is deleted on the backend (best-effort)
        // and its entry is dropped from the project's list.

        if (replaceAssetId is { } oldId && oldId != assetId)
        {
            // A failed backend delete is only logged, so the replace still completes.
            try
            {
                if (!string.IsNullOrEmpty(replaceCloudFrontUrl))
                    await BackendClient.DeleteModelAsync(replaceCloudFrontUrl, oldId, ct);
            }
            catch (Exception ex)
            {
                ViewerPanel.Log($"REPLACE-DELETE-FAILED asset {oldId}: {ex.Message}");
            }

            // The old entry is dropped even when the backend delete failed or no URL for the old
            // model was given.
            AssetStore.Remove(projectKey, oldId);
        }

        // The export file was uploaded and is no longer needed.

        try { File.Delete(uploadPath); } catch { }

        // Publish won the race with the cancel: the model is kept and registered, and the caller is told so.
        if (publishedDespite != null)
            throw new AlreadyPublishedException(record, publishedDespite);

        // Reached only when nothing failed; a model kept after a late cancel leaves by the
        // exception above instead.
        progress.Report(new PipelineProgress(PipelineStage.Placing, double.NaN, "Placing…"));

        return record;
    }

    private static string SanitizeFileName(string name)
    {
        // An empty or whitespace name falls back to a default. Trimming runs after the
        // replacement, so " a/b " becomes "a_b" on platforms where '/' is invalid.
        if (string.IsNullOrWhiteSpace(name)) return "RhinoModel";
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return name.Trim();
    }
}

/// <summary>
/// Cancellation that lost the race against publish: the model was already published and has been registered in the
/// project's model list as <see cref="Record"/>. The caller can finish its work with the record and then note the
/// cancellation.
/// </summary>
public sealed class AlreadyPublishedException : Exception
{
    public AssetRecord Record { get; }

    public AlreadyPublishedException(AssetRecord record, Exception inner)
        : base(BackendClient.StagedAfterCancelMessage, inner)
    {
        // The caller reads this to finish its work with the registered model.
        Record = record;
    }
}
