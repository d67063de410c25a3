/*
 * Immutable record of selected paths with their source and status, plus an optional error, a drag
 * flag and a pointer position.
 */
namespace FileToolsLocal.Mac;

using System.Collections.Generic;

public sealed record AssetSelectionSnapshot(
    IReadOnlyList<string> Paths,
    string Source,
    AssetSelectionStatus Status,
    string? Error = null,
    bool IsDragActive = false,
    double? PointerX = null,
    double? PointerY = null);
