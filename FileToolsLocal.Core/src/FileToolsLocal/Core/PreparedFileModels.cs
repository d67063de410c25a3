/*
 * Describes what one run records at each stage: the prepared-file manifest with a record per
 * source file, the chunk manifest, the request choosing publish targets, and the publish manifest
 * collecting per-target results. Each manifest repeats RunId, ProjectId and ProjectName so it can
 * be read on its own. The timestamps have no initializer and stay at DateTime.MinValue until set.
 */
namespace FileToolsLocal.Core;
public sealed class PreparedFileManifest {
    public string RunId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    /// <summary>
    /// Kept beside SourceFolder like the project model, so a manifest can list every source root
    /// used in the run.
    /// </summary>
    public List<string> SourceFolders { get; set; } = [];
    public string ProjectFolder { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public DateTime FinishedAtUtc { get; set; }
    public List<ProcessedFileRecord> Files { get; set; } = [];
}
public sealed class ProcessedFileRecord {
    public string SourcePath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string FileType { get; set; } = "";
    public long SourceBytes { get; set; }
    public string SourceSha256 { get; set; } = "";
    public string PreparedTextPath { get; set; } = "";
    public string MarkdownPath { get; set; } = "";
    public string MetadataJsonPath { get; set; } = "";
    public string OcrTextPath { get; set; } = "";
    public string OcrJsonPath { get; set; } = "";
    public double OcrAverageConfidence { get; set; }
    public int OcrPageCount { get; set; }
    public string OcrStatus { get; set; } = "";
    /// <summary>
    /// Both metadata fields default to "{}", an empty JSON object, so a record that was never
    /// filled still holds parseable JSON rather than an empty string.
    /// </summary>
    public string ExtractedMetadataJson { get; set; } = "{}";
    public string UserMetadataJson { get; set; } = "{}";
    public LocalRedactionReceipt Redaction { get; set; } = new();
    /// <summary>
    /// Starts as "Pending" with an empty Error; both are free strings that nothing in this class
    /// restricts.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string Error { get; set; } = "";
    public DateTime ProcessedAtUtc { get; set; }
}
public sealed class ChunkManifest {
    public string RunId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    /// <summary>
    /// These counts are plain integers set independently, and nothing here keeps SourceFileCount
    /// equal to SourceFiles.Count.
    /// </summary>
    public int SourceFileCount { get; set; }
    public int ChunkCount { get; set; }
    public string ChunkJsonlPath { get; set; } = "";
    public string LocalVectorJsonlPath { get; set; } = "";
    public List<string> SourceFiles { get; set; } = [];
    public DateTime StartedAtUtc { get; set; }
    public DateTime FinishedAtUtc { get; set; }
}
public sealed class PublishRequest {
    /// <summary>
    /// Defaults match PublishSettings: only the local JSONL target is on. RetrievalTags compares
    /// keys case-insensitively.
    /// </summary>
    public bool LocalJsonl { get; set; } = true;
    public bool Pinecone { get; set; }
    public bool PostgresPgVector { get; set; }
    public bool PostgresJsonb { get; set; }
    public bool RedisStructured { get; set; }
    public Dictionary<string, string> RetrievalTags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
public sealed class PublishManifest {
    public string RunId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public DateTime FinishedAtUtc { get; set; }
    public List<PublishTargetResult> Targets { get; set; } = [];
}
