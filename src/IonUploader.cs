using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace MiroNo.RhinoPlugin;

/// <summary>Where ion wants an asset's source files: an S3 bucket and key prefix, with temporary credentials.</summary>
public sealed class IonUploadLocation
{
    public string Endpoint { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretAccessKey { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
}

/// <summary>Uploads an exported file straight to the upload location that ion handed out.</summary>
internal static class IonUploader
{
    /// <summary>Puts the file at Prefix + its file name; reports 0..1 as bytes go out.</summary>
    public static async Task UploadToS3Async(IonUploadLocation location, string filePath, IProgress<double> progress, CancellationToken ct)
    {
        var credentials = new SessionAWSCredentials(location.AccessKey, location.SecretAccessKey, location.SessionToken);
        var config = new AmazonS3Config
        {
            ServiceURL = location.Endpoint,
            AuthenticationRegion = "us-east-1",
            // The bucket goes in the path, and a checksum is only sent where the service asks for one.
            ForcePathStyle = true,
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
        };
        using var client = new AmazonS3Client(credentials, config);
        var request = new PutObjectRequest
        {
            BucketName = location.Bucket,
            Key = location.Prefix + Path.GetFileName(filePath),
            FilePath = filePath,
            ContentType = "model/gltf-binary",
            // The body is signed whole rather than in aws-chunked pieces, which s3rver would store as they are.
            UseChunkEncoding = false,
        };
        request.StreamTransferProgress += (_, e) =>
            progress.Report(e.TotalBytes > 0 ? (double)e.TransferredBytes / e.TotalBytes : 0);
        await client.PutObjectAsync(request, ct);
        progress.Report(1.0);
    }
}
