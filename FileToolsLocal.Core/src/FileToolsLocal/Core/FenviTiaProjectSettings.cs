namespace FileToolsLocal.Core;
public sealed class ExternalDeletionPolicySettings {
    /// <summary>When an original file is deleted outside the app, remove it from the project after review.</summary>
    public bool DeleteFromProjectOnDelete { get; set; }
}
public sealed class PortableProjectSettings {
    public bool Enabled { get; set; }
    /// <summary>True for a copy opened from a package; the owner project keeps false.</summary>
    public bool Imported { get; set; }
    public string ProjectId { get; set; } = "";
    public string OwnerPublicKey { get; set; } = "";
    /// <summary>"Snapshot" (offline copy) or "Sync" (kept in step through SharedFolder).</summary>
    public string Mode { get; set; } = "Snapshot";
    public string SharedFolder { get; set; } = "";
    public string CurrentDocumentVersionId { get; set; } = "";
    public string CurrentSnapshotId { get; set; } = "";
    public string JoinStatus { get; set; } = "";
    public string LastSyncStatus { get; set; } = "";
    public DateTime? LastSyncUtc { get; set; }
}
public sealed class CloudSourceConnector {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Provider { get; set; } = CloudSourceProviders.OneDrive;
    public bool Enabled { get; set; } = true;
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string SiteHost { get; set; } = "";
    public string SitePath { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string FolderId { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>Where synced files are cached inside the project (cloud-sources/...).</summary>
    public string LocalFolder { get; set; } = "";
    public string LastSyncStatus { get; set; } = "";
    public string LastSyncMessage { get; set; } = "";
    public DateTime? LastSyncUtc { get; set; }
    public int LastSyncFileCount { get; set; }
    public int LastDownloadedCount { get; set; }
}
public sealed class PublishTargetResult {
    public string Target { get; set; } = "";
    public string Status { get; set; } = "Skipped";
    public int Records { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
}
