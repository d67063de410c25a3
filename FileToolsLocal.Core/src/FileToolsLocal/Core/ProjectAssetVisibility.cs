// Shared, read-only projection policy for project-owned assets.
// It deliberately lives in Core so future/current MCP adapters reuse one
// implementation instead of reclassifying an index path independently.
using System.Text.Json;

namespace FileToolsLocal.Core;

public static class ProjectAssetVisibility
{
    /// <summary>Applies protection, preparation, and asset visibility to one record.</summary>
    public static bool IsRecordVisible(string projectRoot, string source, string? prepared)
    {
        // A protected root shows only the prepared transcript, never the raw source, so an empty
        // prepared path hides the record.
        if (LocalRedactionVisibility.IsProtected(projectRoot))
        {
            // Never expose a raw workbook/source if its generated transcript hasn't appeared
            // yet; a prepared transcript may still be parsed for project-owned candidates.
            return !string.IsNullOrWhiteSpace(prepared)
                && IsVisible(projectRoot, Path.IsPathFullyQualified(prepared) ? prepared : Path.Combine(projectRoot, prepared));
        }

        // An empty source or prepared path counts as visible; only a non-empty path must pass the
        // asset check, and relative paths are resolved against the project root.
        return (string.IsNullOrWhiteSpace(source)
                || IsVisible(projectRoot, Path.IsPathFullyQualified(source) ? source : Path.Combine(projectRoot, source)))
            && (string.IsNullOrWhiteSpace(prepared)
                || IsVisible(projectRoot, Path.IsPathFullyQualified(prepared) ? prepared : Path.Combine(projectRoot, prepared)));
    }

    /// <summary>
    /// True when an absolute project-local index path is not owned by .lorranor,
    /// not an opaque internal chunk, and not a current derivative/source of a
    /// retained asset revision. Missing or malformed catalogs fail closed for
    /// managed .lorranor descendants, so a lost authority file cannot expose
    /// assets through a plain file-manager path. Undone backup revisions remain
    /// visible; current rebuildable workbook manifests remain internal. A
    /// non-missing error fails closed only while .lorranor still appears to be
    /// holding managed authority.
    /// </summary>
    public static bool IsVisible(string projectRoot, string fullPath)
    {
        // The redaction policy is checked first; the asset rules below can only narrow visibility
        // further, never widen it.
        if (!LocalRedactionVisibility.IsVisible(projectRoot, fullPath)) return false;
        // Splitting on '/' after normalising backslashes gives segments such as ".lorranor",
        // "assets", "catalog.json" on every platform.
        var parts = Path.GetRelativePath(projectRoot, fullPath).Replace('\\', '/').Split('/');
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var pathComparer = StringComparer.OrdinalIgnoreCase;
        // Anything under .lorranor/assets or .lorranor/asset-recovery is hidden before the catalog
        // is read, so a corrupt catalog cannot expose it.
        if (parts.Length >= 2 && pathComparer.Equals(parts[0], ".lorranor")
            && (pathComparer.Equals(parts[1], "assets")
                || pathComparer.Equals(parts[1], "asset-recovery")))
            return false;
        var control = Path.Combine(projectRoot, ".lorranor");
        var catalog = Path.Combine(control, "assets", "catalog.json");
        // A leftover catalog.json.tmp or either managed folder means authority was once
        // established, so a missing catalog then hides everything instead of showing everything.
        var managedAuthority = Directory.Exists(Path.Combine(control, "assets"))
            || Directory.Exists(Path.Combine(control, "asset-recovery"))
            || File.Exists(catalog) || File.Exists(catalog + ".tmp");
        try
        {
            if (!File.Exists(catalog)) return !managedAuthority;
            var c = JsonSerializer.Deserialize<ProjectAssetCatalog>(File.ReadAllBytes(catalog));
            // This is taken before validation so the walk below starts as hidden whenever a list
            // is absent; the throw makes that path unreachable today.
            var optional = c?.Assets is null || c.Exclusions is null || c.Operations is null;
            // Only schema version 1 with all three lists present is accepted; anything else is
            // thrown into the catch and hidden.
            if (c is null || c.SchemaVersion != 1 || c.Assets is null
                || c.Exclusions is null || c.Operations is null)
                throw new InvalidDataException("Malformed project asset authority.");
            if (parts.Length > 0 && pathComparer.Equals(parts[0], "chunks"))
                return false;
            // If any current revision has returned to the source folder after
            // an asset was removed, hiding its derivative paths could leave that
            // restored source as an untracked duplicate. Missing optional
            // authority metadata also fails closed so a deliberately restored
            // revision cannot be mistaken for plain source data.
            var listed = optional;
            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The walk visits every nested object, so a RelativePath under the redaction folder
            // anywhere in the catalog hides every path, not just the matching one.
            void Walk(JsonElement element)
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.Object:
                        var name = element.TryGetProperty("RelativePath", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                        if (name?.StartsWith(RedactionPolicy.Folder + "/", comparison) == true) listed = true;
                        foreach (var child in element.EnumerateObject()) Walk(child.Value);
                        break;
                    case JsonValueKind.Array:
                        foreach (var child in element.EnumerateArray()) Walk(child);
                        break;
                }
            }
            // The catalog is walked in its serialized form, so only properties that the catalog
            // type keeps take part.
            Walk(JsonSerializer.SerializeToElement(c));
            if (listed) return false;
            var full = ProjectAssetService.NormalizePath(fullPath);
            // Absolute exclusions identify generated content regardless of folder.
            var excluded = new HashSet<string>(c.Exclusions.Select(p => ProjectAssetService.NormalizePath(Path.IsPathFullyQualified(p) ? p : Path.Combine(projectRoot, p))), comparer);
            // Exclusions are compared after normalisation, so relative and absolute spellings of
            // one file match.
            if (excluded.Contains(full)) return false;
            // Some index families intentionally retain immutable raw copies under
            // the project rather than only under .lorranor. Hide any current
            // source or auxiliary copy of such a document.
            foreach (var operation in c.Operations.Where(o => !o.Undone && !string.IsNullOrEmpty(o.WorkflowUndoJson)))
            {
                // Only operations that are not undone count; undone revisions stay visible, as the
                // summary states.
                using var doc = JsonDocument.Parse(operation.WorkflowUndoJson!);
                if (!doc.RootElement.TryGetProperty("Files", out var files)) continue;
                foreach (var file in files.EnumerateObject())
                {
                    // Derivative paths are hidden only for files that are themselves excluded,
                    // matched by the file name used as the JSON key.
                    if (!excluded.Contains(ProjectAssetService.NormalizePath(file.Name))) continue;
                    foreach (var key in new[] { "PreparedTextPath", "MarkdownPath", "MetadataJsonPath", "OcrTextPath", "OcrJsonPath" })
                        if (file.Value.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(p.GetString())
                            && comparer.Equals(ProjectAssetService.NormalizePath(p.GetString()!), full)) return false;
                }
            }
            // A generated-content path must belong to a current asset revision.
            if (parts.Length < 3 || !pathComparer.Equals(parts[1], "_assets")) return true;
            // SingleOrDefault throws InvalidOperationException on duplicate asset ids, which the
            // catch turns into hidden.
            var asset = c.Assets.SingleOrDefault(a => a.Id == parts[2]);
            if (asset == null || asset.IsRemoved || string.IsNullOrEmpty(asset.ActiveRevisionId)) return false;
            // For <top>/_assets/<id>/<rev>/..., only the active revision is shown; the asset
            // folder itself (three segments) is shown when that asset is live.
            return parts.Length == 3 || parts[3] == asset.ActiveRevisionId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            // No authoritative catalog or an unreadable one means project-owned
            // generated content cannot be classified; fail closed rather than
            // fall back to the ordinary file index for the content folders.
            return false;
        }
    }
}
