using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Core;

/// <summary>One row of project-state.db's file table: a source file and what was prepared from it.</summary>
public sealed class ProjectFileState
{
    public string SourcePath { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string AssetRevisionId { get; set; } = "";
    public string RelativePath { get; set; } = "";
    /// <summary>
    /// A new row starts as Pending, and ToString shows this value after the file name.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string FileType { get; set; } = "";
    public long SourceBytes { get; set; }
    public string ModifiedUtc { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string PreparedTextPath { get; set; } = "";
    public string MarkdownPath { get; set; } = "";
    public string MetadataJsonPath { get; set; } = "";
    public string OcrTextPath { get; set; } = "";
    public string OcrJsonPath { get; set; } = "";
    public string OcrStatus { get; set; } = "";
    public double OcrAverageConfidence { get; set; }
    public int OcrPageCount { get; set; }
    /// <summary>
    /// Both metadata fields default to an empty JSON object, so readers such as Redaction can parse
    /// them without a null check.
    /// </summary>
    public string ExtractedMetadataJson { get; set; } = "{}";
    public string UserMetadataJson { get; set; } = "{}";
    public string LastProcessedUtc { get; set; } = "";
    public string LastEmbeddedUtc { get; set; } = "";
    public string EmbeddingProvider { get; set; } = "";
    public string EmbeddingModel { get; set; } = "";
    public int EmbeddingDimensions { get; set; }
    public int ChunkCount { get; set; }
    public string Error { get; set; } = "";
    public string OriginalSourcePath { get; set; } = "";
    public string OriginalDeviceName { get; set; } = "";
    public bool OriginalSourceUnavailable { get; set; }

    /// <summary>The redaction receipt that preparation stored under "_local_redaction" in the extracted metadata.</summary>
    public LocalRedactionReceipt Redaction
    {
        get
        {
            // This is parsed again on every read. Blank metadata is read as {}, and a missing key
            // or JSON the parser rejects yields an empty receipt instead of an exception.
            try { return JObject.Parse(string.IsNullOrWhiteSpace(ExtractedMetadataJson) ? "{}" : ExtractedMetadataJson)["_local_redaction"]?.ToObject<LocalRedactionReceipt>() ?? new(); }
            catch (Newtonsoft.Json.JsonException) { return new(); }
        }
    }

    /// <summary>A list row: the file's name (of SourcePath, else RelativePath) and its status, e.g. "notes.txt · Embedded".</summary>
    public override string ToString() =>
        (string.IsNullOrWhiteSpace(SourcePath) ? RelativePath : Path.GetFileName(SourcePath)) + " · " + Status;
}
