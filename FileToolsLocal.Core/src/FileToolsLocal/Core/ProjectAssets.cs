/*
 * Enums for project asset status, storage mode, selection kind, action and conflict; they have no
 * converters, so default JSON serializers write them as numbers.
 */
namespace FileToolsLocal.Core;

public enum ProjectAssetStatus
{
    Pending,
    Processing,
    Ready,
    Failed,
    SourceUnavailable
}

public enum ProjectAssetStorageMode
{
    ManagedCopy,
    TrackedOriginal
}

public enum ProjectAssetSelectionKind
{
    File,
    FolderSnapshot,
    FolderWatch
}

public enum ProjectAssetAction
{
    Add,
    Replace,
    Skip,
    Remove
}

public enum ProjectAssetConflict
{
    None,
    IdenticalContent,
    SameNameDifferentContent,
    SourceAlreadyPresent
}
