/*
 * Holds the settings and bookkeeping for one project as plain mutable classes whose defaults are
 * set by property initializers, so a freshly constructed FenviTiaProject is already fully
 * populated. FenviTiaProject is the root: it owns one instance of each settings class plus a
 * ProjectRunState describing the latest run. ProjectRegistry and ProjectRegistryItem keep a
 * lighter list entry per project that points at its project file, and ProjectCreateRequest carries
 * the inputs for a new project. FenviTiaProjectSources is the only logic here; it merges the
 * single-path and multi-path source fields into one ordered list without duplicates.
 */
namespace FileToolsLocal.Core;
public sealed class FenviTiaProject {
    /// <summary>
    /// Each new instance draws a fresh Guid formatted with "N", which is 32 hex digits with no
    /// hyphens or braces.
    /// </summary>
    public string ProjectId { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    /// <summary>
    /// FenviTiaProjectSources.Get reads this path first and SourceFolders after it, so a folder
    /// present in both appears once, in this position.
    /// </summary>
    public string SourceFolder { get; set; } = "";
    /// <summary>May include multiple mounted external drives or folders. SourceFolder stays as the legacy primary path.</summary>
    public List<string> SourceFolders { get; set; } = [];
    public string OutputRootFolder { get; set; } = "";
    public string ProjectFolder { get; set; } = "";
    /// <summary>
    /// Every nested settings object starts as a new instance, so a freshly built project has no
    /// null sections; the public setters still allow null to be assigned later.
    /// </summary>
    public ExternalDeletionPolicySettings ExternalDeletionPolicy { get; set; } = new();
    public LocalRedactionSettings Redaction { get; set; } = new();
    public ProcessingSettings Processing { get; set; } = new();
    public WorkflowStepSettings Workflow { get; set; } = new();
    public EmbeddingSettings Embedding { get; set; } = new();
    public PublishSettings Publish { get; set; } = new();
    public EnvironmentSettings Environment { get; set; } = new();
    public ScheduleSettings Schedule { get; set; } = new();
    public McpSettings Mcp { get; set; } = new();
    public CloudSourceSettings CloudSources { get; set; } = new();
    public AutomaticIndexingSettings AutomaticIndexing { get; set; } = new();
    public LanProjectSharingSettings LanSharing { get; set; } = new();
    public ProjectMemorySettings Memory { get; set; } = new();
    public PortableProjectSettings Portable { get; set; } = new();
    public ProjectRunState LastRun { get; set; } = new();
    /// <summary>
    /// Both timestamps are taken at construction by separate DateTime.UtcNow reads, so they can
    /// differ by a tick; nothing in this class refreshes UpdatedAtUtc on change.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
public sealed class ProjectMemorySettings {
    public bool Enabled { get; set; } = true;
    public int MaxNotes { get; set; } = 5000;
}
/// <summary>
/// The units are carried only by the property names (seconds, minutes, milliseconds), and no range
/// is checked here, so zero or negative values are stored as given.
/// </summary>
public sealed class AutomaticIndexingSettings {
    public bool Enabled { get; set; } = true;
    public int DebounceSeconds { get; set; } = 3;
    public int ReconcileMinutes { get; set; } = 5;
    public int StableFileMilliseconds { get; set; } = 750;
    public int MaxRetryAttempts { get; set; } = 5;
}
public sealed class LanProjectSharingSettings {
    /// <summary>LAN viewing/downloading for this project copy. Off by default.</summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// These access flags default to false along with Enabled, while the two Share flags below
    /// default to true and AllowedDeviceIds starts empty.
    /// </summary>
    public bool AllowReadOnlyAccess { get; set; }
    public bool AllowIndividualDownloads { get; set; }
    public bool AllowFullProjectTransfer { get; set; }
    public bool RestrictToSelectedDevices { get; set; }
    public bool ShareSourceFiles { get; set; } = true;
    public bool ShareProcessedFiles { get; set; } = true;
    public List<string> AllowedDeviceIds { get; set; } = [];
}
public sealed class CloudSourceSettings {
    public bool SyncBeforePrepare { get; set; } = true;
    public List<CloudSourceConnector> Connectors { get; set; } = [];
}
public sealed class ProcessingSettings {
    public bool Recursive { get; set; } = true;
    public bool MirrorFolders { get; set; } = true;
    public bool IncludePdf { get; set; } = true;
    public bool IncludeDocx { get; set; } = true;
    public bool IncludeText { get; set; } = true;
    public bool IncludeMarkdown { get; set; } = true;
    public bool IncludeTables { get; set; } = true;
    public bool IncludeMediaMetadata { get; set; } = true;
    /// <summary>
    /// The mode is stored as free text rather than an enum, so any string is accepted here.
    /// </summary>
    public string OcrMode { get; set; } = "Auto-detect scans and photos";
    public string OcrLanguage { get; set; } = "eng";
    public int OcrPdfDpi { get; set; } = 300;
    public int OcrMinimumWords { get; set; } = 25;
}
public sealed class WorkflowStepSettings {
    public bool PrepareFiles { get; set; } = true;
    public bool ChunkAndEmbed { get; set; } = true;
    public bool Publish { get; set; } = true;
}
public sealed class EmbeddingSettings {
    public string Provider { get; set; } = "Local MiniLM (airgapped)";
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// Holds the name of a secret rather than the secret itself; the default is an identifier-style
    /// name, and the same pattern applies to every SecretName property in PublishSettings.
    /// </summary>
    public string ApiKeySecretName { get; set; } = "EMBEDDING_API_KEY";
    public int Dimensions { get; set; } = 384;
    public string ModelName { get; set; } = "sentence-transformers/all-MiniLM-L6-v2";
}
public sealed class PublishSettings {
    public bool LocalJsonlEnabled { get; set; } = true;
    /// <summary>
    /// Only the local JSONL target starts enabled; every other publish target defaults to false.
    /// </summary>
    public bool PineconeEnabled { get; set; }
    public bool PostgresPgVectorEnabled { get; set; }
    public bool PostgresJsonbEnabled { get; set; }
    public bool RedisStructuredEnabled { get; set; }
    public string LocalVectorFolder { get; set; } = "";
    public string PineconeHost { get; set; } = "";
    public string PineconeNamespace { get; set; } = "";
    public string PineconeApiKeySecretName { get; set; } = "PINECONE_API_KEY";
    public string PostgresConnectionSecretName { get; set; } = "POSTGRES_CONNECTION_STRING";
    public string PostgresSchema { get; set; } = "public";
    public string PostgresVectorTable { get; set; } = "central_brain_vectors";
    public string PostgresJsonbTable { get; set; } = "central_brain_documents";
    public string RedisConnectionSecretName { get; set; } = "REDIS_CONNECTION_STRING";
    public string RedisMode { get; set; } = "Upstash REST";
    public string RedisRestUrlSecretName { get; set; } = "UPSTASH_REDIS_REST_URL";
    public string RedisRestTokenSecretName { get; set; } = "UPSTASH_REDIS_REST_TOKEN";
    public string RedisKeyPrefix { get; set; } = "fenvitia";
    /// <summary>
    /// The default dictionary compares keys case-insensitively, so "Team" and "team" are the same
    /// entry; a dictionary assigned through the setter keeps its own comparer instead.
    /// </summary>
    public Dictionary<string, string> RetrievalMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
public sealed class EnvironmentSettings {
    public Dictionary<string, string> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> SecretNames { get; set; } = [];
}
public sealed class ScheduleSettings {
    /// <summary>
    /// Mode is free text defaulting to "Manual" and CronExpression starts empty; both run
    /// timestamps stay null until something sets them.
    /// </summary>
    public string Mode { get; set; } = "Manual";
    public string CronExpression { get; set; } = "";
    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public bool RunWhileAppOpenOnly { get; set; } = true;
}
public sealed class McpSettings {
    public string ServerName { get; set; } = "lorranor-central-brain";
    public bool AutoDeployAfterSchedule { get; set; } = true;
    public bool OpenClawConnected { get; set; }
    public bool HermesConnected { get; set; }
    /// <summary>
    /// Every recorded path and hash starts empty and LastDeployedUtc starts null, so a new project
    /// reads as never deployed.
    /// </summary>
    public string LastConfigHash { get; set; } = "";
    public string LastConfigPath { get; set; } = "";
    public string LastDesktopConfigPath { get; set; } = "";
    public string LastClaudeDesktopConfigPath { get; set; } = "";
    public string LastClaudeMcpBundlePath { get; set; } = "";
    public string LastCopilotWorkspaceConfigPath { get; set; } = "";
    public string LastOpenClawConfigPath { get; set; } = "";
    public string LastHermesConfigPath { get; set; } = "";
    public string ChatGptTunnelId { get; set; } = "";
    public string LastChatGptSetupConfigPath { get; set; } = "";
    public string LastConfigBackupFolder { get; set; } = "";
    public DateTime? LastDeployedUtc { get; set; }
}
public sealed class ProjectRunState {
    /// <summary>
    /// All fields start empty or null until a run records them, so an empty LastRunId marks a
    /// project with no run yet.
    /// </summary>
    public string LastRunId { get; set; } = "";
    public string LastStatus { get; set; } = "";
    public string LastReportFolder { get; set; } = "";
    public string LastPreparedManifestPath { get; set; } = "";
    public string LastChunkManifestPath { get; set; } = "";
    public string LastPublishManifestPath { get; set; } = "";
    public DateTime? LastStartedAtUtc { get; set; }
    public DateTime? LastFinishedAtUtc { get; set; }
}
/// <summary>
/// Each entry copies a few identifying fields from a project and points to its file through
/// ProjectFilePath; these are not synced with the project object in this class.
/// </summary>
public sealed class ProjectRegistry {
    public List<ProjectRegistryItem> Projects { get; set; } = [];
}
public sealed class ProjectRegistryItem {
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string ProjectFilePath { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public string ProjectFolder { get; set; } = "";
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Null means the entry has no recorded open time.
    /// </summary>
    public DateTime? LastOpenedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
/// <summary>
/// Mirrors the project's split between one SourceFolder and a SourceFolders list, so callers can
/// merge them the same way FenviTiaProjectSources.Get does.
/// </summary>
public sealed class ProjectCreateRequest {
    public string Name { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public List<string> SourceFolders { get; set; } = [];
    public string OutputRootFolder { get; set; } = "";
    public bool AllowIndividualAssetsOnly { get; set; }
}
public static class FenviTiaProjectSources {
    /// <summary>Deduplicated source folder list. Preserves the order SourceFolder, then SourceFolders.</summary>
    public static IReadOnlyList<string> Get(FenviTiaProject project) {
        // The list keeps first-seen order and the set rejects repeats; using both gives ordered,
        // duplicate-free output.
        List<string> result = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        Add(project.SourceFolder, result, seen);
        // Guards against a null list assigned through the setter, which would otherwise throw in
        // the foreach; a null SourceFolder needs no guard because Add handles null.
        if (project.SourceFolders != null)
            foreach (string? folder in project.SourceFolders) Add(folder, result, seen);
        return result;
    }

    /// <summary>
    /// Trims each entry, drops null or blank ones, and keeps only the first spelling of a
    /// case-insensitive match. Example: SourceFolder " D:\Docs " and SourceFolders ["d:\docs", "",
    /// "E:\Media"] give ["D:\Docs", "E:\Media"]. Only surrounding whitespace and letter case are
    /// folded, so "D:\Docs\" with a trailing slash still counts as a separate folder.
    /// </summary>
    static void Add(string? folder, List<string> result, HashSet<string> seen) {
        string normalized = folder?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(normalized)) return;
        if (seen.Add(normalized)) result.Add(normalized);
    }
}
