namespace FileToolsLocal.Core;

/// <summary>
/// The project's asset catalog, stored as .lorranor/assets/catalog.json. Only schema version 1 is
/// read.
/// </summary>
public sealed class ProjectAssetCatalog
{
    public int SchemaVersion { get; set; } = 1;
    public List<ProjectAsset> Assets { get; set; } = [];
    /// <summary>
    /// Normalized source paths that imports, watches and folder adoption leave out.
    /// </summary>
    public List<string> Exclusions { get; set; } = [];
    public List<ProjectAssetWatch> Watches { get; set; } = [];
    public List<ProjectAssetOperation> Operations { get; set; } = [];
}

public sealed class ProjectAsset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The path the asset was first added from. It stays the asset's key when later revisions come
    /// from another path.
    /// </summary>
    public string SourcePath { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime AddedUtc { get; set; }
    public ProjectAssetStorageMode StorageMode { get; set; }
    public string CurrentRevisionId { get; set; } = "";
    /// <summary>
    /// The revision search serves; null until a revision has become Ready.
    /// </summary>
    public string? ActiveRevisionId { get; set; }
    public List<ProjectAssetRevision> Revisions { get; set; } = [];
    public string? WatchRoot { get; set; }
    public string? SuggestedSourcePath { get; set; }
    public bool IsRemoved { get; set; }
    public bool SourceUnavailable { get; set; }
    public List<string> Tags { get; set; } = [];
    public Dictionary<string, string> Metadata { get; set; } = [];
}

public sealed class ProjectAssetRevision
{
    public string Id { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// The snapshot's path relative to the project's asset storage folder.
    /// </summary>
    public string StoredRelativePath { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public long Size { get; set; }
    public DateTime SourceModifiedUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public ProjectAssetStatus Status { get; set; }
    public string? Error { get; set; }
}

public sealed class ProjectAssetWatch
{
    public string SourcePath { get; set; } = "";
    public ProjectAssetStorageMode StorageMode { get; set; }
}

/// <summary>
/// One undoable change to the catalog. The Previous* lists hold the state before the change.
/// </summary>
public sealed class ProjectAssetOperation
{
    public string Id { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Automatic operations (refreshes of tracked files and watches) are never undo targets.
    /// </summary>
    public bool IsAutomatic { get; set; }
    public bool Undone { get; set; }
    public bool WorkflowUndoApplied { get; set; }
    public string? WorkflowUndoJson { get; set; }
    public List<string> AddedAssetIds { get; set; } = [];
    public List<ProjectAsset> PreviousAssets { get; set; } = [];
    public List<string> PreviousExclusions { get; set; } = [];
    public List<ProjectAssetWatch> PreviousWatches { get; set; } = [];
}

public sealed class ProjectAssetSelection
{
    public string SourcePath { get; set; } = "";
    public ProjectAssetSelectionKind Kind { get; set; }
    public ProjectAssetStorageMode StorageMode { get; set; }
}

public sealed class ProjectAssetCandidate
{
    public string SourcePath { get; set; } = "";
    public ProjectAssetStorageMode StorageMode { get; set; }
    public string? WatchRoot { get; set; }
    public string? ContentHash { get; set; }
    public ProjectAssetConflict Conflict { get; set; }
    public string? ExistingAssetId { get; set; }
    public string? ExpectedRevisionId { get; set; }
    public string? Error { get; set; }
}

public sealed class ProjectAssetDecision
{
    public string SourcePath { get; set; } = "";
    public ProjectAssetAction Action { get; set; }
    public ProjectAssetStorageMode StorageMode { get; set; }
    public string? ExistingAssetId { get; set; }
    /// <summary>
    /// The hash seen at preview; staging fails when the source no longer matches it.
    /// </summary>
    public string? ExpectedContentHash { get; set; }
    /// <summary>
    /// The existing asset's current revision at preview; a Replace fails when it moved on.
    /// </summary>
    public string? ExpectedRevisionId { get; set; }
    public string? WatchRoot { get; set; }
}

public sealed class ProjectAssetOutcome
{
    public string SourcePath { get; set; } = "";
    public ProjectAssetAction Action { get; set; }
    public string? AssetId { get; set; }
    public bool Succeeded { get; set; }
    public string? Error { get; set; }
}

public sealed class ProjectAssetBatchResult
{
    /// <summary>
    /// Null when the batch changed nothing, so there is nothing to undo.
    /// </summary>
    public string? OperationId { get; set; }
    public List<ProjectAssetOutcome> Outcomes { get; set; } = [];
}

/// <summary>
/// What the workflow state already knows about a folder source, handed to folder adoption.
/// </summary>
public sealed class ProjectAssetAdoptionState
{
    public string SourcePath { get; set; } = "";
    public string? AssetId { get; set; }
    public string? AssetRevisionId { get; set; }
    public string? SourceSha256 { get; set; }
    public string? Status { get; set; }
    public string? PreparedTextPath { get; set; }
}
