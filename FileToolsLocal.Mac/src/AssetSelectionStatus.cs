/*
 * Defines the five outcomes an asset selection can end with.
 */
namespace FileToolsLocal.Mac;

public enum AssetSelectionStatus
{
    Captured,
    Empty,
    Unsupported,
    PermissionDenied,
    Failed
}
