using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

/// <summary>
/// Optional embedding fields default to empty or zero when a package has none.
/// </summary>
public sealed record PortablePackageInspection(
    string ProjectId,
    string Name,
    string SnapshotId,
    string OwnerId,
    string OwnerPublicKey,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<string> ContentPaths,
    string EmbeddingProvider = "",
    string EmbeddingModel = "",
    int EmbeddingDimensions = 0,
    string DocumentVersionId = "");

public sealed class PortablePackageFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Length { get; set; }
}

public sealed class PortablePackageManifest
{
    /// <summary>
    /// Defaults record the algorithms the manifest declares for file hashes and for the signature
    /// over the payload.
    /// </summary>
    public int Version { get; set; } = 1;
    public string HashAlgorithm { get; set; } = "SHA256";
    public string SignatureAlgorithm { get; set; } = "RSA-PSS-SHA256";
    public string DocumentVersionId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string OriginalProjectFolder { get; set; } = "";
    public List<string> OriginalSourceFolders { get; set; } = new();
    public string EmbeddingProvider { get; set; } = "";
    public string EmbeddingModel { get; set; } = "";
    public int EmbeddingDimensions { get; set; }
    /// <summary>
    /// Omitted from the serialized manifest when null, so packages without redaction hints carry no
    /// Redaction property at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalRedactionSettings? Redaction { get; set; }
    public string OwnerId { get; set; } = "";
    public string OwnerPublicKey { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public List<PortablePackageFile> Files { get; set; } = new();
}

public sealed class PortablePackageSignedManifest
{
    /// <summary>
    /// Holds the serialized manifest bytes, so the signature covers this exact payload rather than
    /// a re-serialized copy.
    /// </summary>
    public string PayloadBase64 { get; set; } = "";
    public string SignatureBase64 { get; set; } = "";
    /// <summary>
    /// Sits outside the signed payload, so it is not covered by the signature.
    /// </summary>
    public string SnapshotId { get; set; } = "";
}
