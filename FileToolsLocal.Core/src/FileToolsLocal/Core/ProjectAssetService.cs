/*
 * Keeps a per-project store of file snapshots copied from user sources, together with a JSON
 * catalog of assets, revisions, watch folders, exclusions and undoable operations. Every method
 * that touches the catalog takes an exclusive lock file, reads the catalog fresh, changes it in
 * memory and writes it back through a temporary file, so no catalog state is kept between calls.
 * User selections go through PreviewAsync, which hashes files and classifies conflicts, and then
 * through CommitAsync, which stages verified copies with StageAsync and records an operation
 * holding the prior state for UndoAsync. Folder adoption and the tracked and watch refreshes reuse
 * the same staging, and refresh commits are marked automatic so undo skips them. Paths are
 * compared after NormalizePath, and RejectLinks guards the catalog, lock, staging, enumerated and
 * hashed paths.
 */
namespace FileToolsLocal.Core;

using System.Text.Json;

/// <summary>
/// Owns a project's copied assets, Git-friendly catalog, and revision/snapshot consistency.
/// Operations are serialized across resumed app instances by an operating-system file lock.
/// </summary>
public sealed partial class ProjectAssetService(string projectRoot)
{
    /// <summary>
    /// Snapshots, the lock file and the catalog all live under this folder, and GetContentPath
    /// treats it as the boundary that stored paths may not leave.
    /// </summary>
    private readonly string root = Path.Combine(NormalizePath(projectRoot), FenviTiaDefaults.ProjectFolderName, "assets");
    /// <summary>
    /// The catalog sits directly in root, which is also where Write creates its temporary sibling,
    /// so the final move stays inside one folder.
    /// </summary>
    private readonly string catalogPath = Path.Combine(NormalizePath(projectRoot), FenviTiaDefaults.ProjectFolderName, "assets", "catalog.json");

    /// <summary>
    /// Normalized once so that IsInside checks in EnumerateFolder compare like with like against
    /// normalized child paths.
    /// </summary>
    public string ProjectRoot { get; } = NormalizePath(projectRoot);
    /// <summary>
    /// On Windows "C:\A.txt" and "c:\a.txt" compare equal; elsewhere they are different paths. All
    /// sets, dictionaries and Contains calls here use this comparer.
    /// </summary>
    public static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Indented output keeps the catalog readable in diffs, and Clone uses the same options so a
    /// round trip keeps the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Blocks the calling thread until the lock is free and the catalog has been read.
    /// </summary>
    public ProjectAssetCatalog GetCatalog()
        => GetCatalogAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Reads the whole catalog on every call, and normalizes the argument first so relative or
    /// aliased paths still match stored entries.
    /// </summary>
    public bool IsExcluded(string path)
        => GetCatalog().Exclusions.Contains(NormalizePath(path), PathComparer);

    /// <summary>
    /// Matches only an asset's original SourcePath, not the source path of its current revision,
    /// and ignores removed assets.
    /// </summary>
    public ProjectAsset? FindBySourcePath(string path)
        => GetCatalog().Assets.FirstOrDefault(a => !a.IsRemoved && PathComparer.Equals(a.SourcePath, NormalizePath(path)));

    /// <summary>
    /// The stored relative path is resolved against root and must land strictly below root plus a
    /// separator, so "../x" or an empty path that resolves to root itself is rejected before any
    /// file is touched.
    /// </summary>
    public string GetContentPath(ProjectAsset asset, ProjectAssetRevision revision)
    {
        var path = NormalizePath(Path.Combine(root, revision.StoredRelativePath));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar,
                PathComparer == StringComparer.OrdinalIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Asset snapshot escapes project storage.");
        RejectLinks(path);
        return path;
    }

    /// <summary>
    /// The current revision is the newest one staged and may still be Pending; Single throws if
    /// CurrentRevisionId does not match exactly one revision.
    /// </summary>
    public string GetProcessingPath(ProjectAsset asset)
        => GetContentPath(asset, asset.Revisions.Single(r => r.Id == asset.CurrentRevisionId));

    /// <summary>
    /// The active revision is the last one marked Ready by SetRevisionStatusAsync, so it can lag
    /// behind the current one and is null until the first one is ready.
    /// </summary>
    public string? GetActiveContentPath(ProjectAsset asset)
        => asset.ActiveRevisionId is null ? null : GetContentPath(asset, asset.Revisions.Single(r => r.Id == asset.ActiveRevisionId));

    /// <summary>
    /// The lock is held only while reading; the returned catalog is a detached copy, and changes
    /// made to it are not saved.
    /// </summary>
    public async Task<ProjectAssetCatalog> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        using var gate = await LockAsync(cancellationToken).ConfigureAwait(false);
        return Read();
    }

    /// <summary>
    /// Reconciles a complete list of source files with the catalog: unknown files become
    /// TrackedOriginal assets, and watched assets whose source vanished get a rename suggestion.
    /// previousStates carry earlier per-file ids and hashes so unchanged drafts keep their ids.
    /// </summary>
    public async Task AdoptFolderSourcesAsync(
        IEnumerable<string> sources,
        IEnumerable<ProjectAssetAdoptionState> previousStates,
        CancellationToken cancellationToken = default,
        IEnumerable<string>? sourceRoots = null)
    {
        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var catalog = Read();
        // ToDictionary throws if two previous states normalize to the same path under
        // PathComparer.
        var previous = previousStates.ToDictionary(state => NormalizePath(state.SourcePath), PathComparer);
        var changed = false;
        // Duplicate sources that differ only in form or, on Windows, in case collapse to one entry
        // here.
        var incoming = sources.Select(NormalizePath).Distinct(PathComparer).ToArray();
        var roots = (sourceRoots ?? []).Select(NormalizePath).ToArray();
        // These files exist, are not excluded and are unknown to every asset (removed assets still
        // count through their original SourcePath); they only serve as rename candidates.
        var editableIncoming = incoming.Where(source =>
            File.Exists(source) &&
            !catalog.Exclusions.Contains(source, PathComparer) &&
            !catalog.Assets.Any(asset => PathComparer.Equals(asset.SourcePath, source) ||
                (!asset.IsRemoved && PathComparer.Equals(asset.Revisions.Single(revision =>
                    revision.Id == asset.CurrentRevisionId).SourcePath, source)))).ToArray();
        // Live assets under a watch root whose current revision's source file is gone; only these
        // can receive a suggestion.
        var missing = catalog.Assets
            .Where(asset => !asset.IsRemoved && asset.WatchRoot is not null &&
                !File.Exists(asset.Revisions.Single(revision => revision.Id == asset.CurrentRevisionId).SourcePath))
            .ToArray();
        // Keep only suggestions the current full source reconciliation proves to be a rename.
        foreach (var asset in catalog.Assets.Where(asset =>
                     !asset.IsRemoved && asset.SuggestedSourcePath is not null &&
                     !missing.Contains(asset)))
        {
            // An asset whose source has come back, or that has no watch root, loses its stale
            // suggestion, and the catalog must then be rewritten.
            asset.SuggestedSourcePath = null;
            changed = true;
        }
        var hashes = new Dictionary<string, string>(PathComparer);
        // Hashing is skipped entirely when nothing is missing, since the hashes feed only rename
        // matching and each hash costs at least a 100 ms settle delay.
        if (missing.Length > 0)
        {
            foreach (var source in editableIncoming)
            {
                // Files that are locked, unreadable or still changing are just left out of rename
                // matching.
                try { hashes[source] = await HashStableAsync(source, cancellationToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        // Suggested targets are collected so the add loop below does not also adopt them as new
        // assets.
        var possibleMoves = new HashSet<string>(PathComparer);
        foreach (var asset in missing)
        {
            var revision = asset.Revisions.Single(item => item.Id == asset.CurrentRevisionId);
            // Candidates must have the missing revision's exact hash and lie under that asset's
            // own watch root.
            var matches = hashes.Where(item => item.Value == revision.ContentHash && IsInside(item.Key, asset.WatchRoot!)).ToArray();
            // A suggestion is made only for one matching file and one missing asset with that hash
            // in the same watch; with two missing assets both hashing to X and one new file
            // hashing to X, the count is 2 and neither gets a suggestion.
            var suggestion = matches.Length == 1 && missing.Count(other =>
                other.Revisions.Single(item => item.Id == other.CurrentRevisionId).ContentHash == revision.ContentHash &&
                // Restricting cardinality to the same watch keeps this deterministic and
                // avoids one logical asset's two revisions suppressing another suggestion.
                PathComparer.Equals(other.WatchRoot, asset.WatchRoot)) == 1 ? matches[0].Key : null;
            // The assignment and the rewrite happen only when the suggestion actually differs.
            if (asset.SuggestedSourcePath != suggestion)
            {
                asset.SuggestedSourcePath = suggestion;
                changed = true;
            }
            if (suggestion is not null) possibleMoves.Add(suggestion);
        }
        // Loops over every incoming path and repeats the known-path, exclusion and existence
        // checks, adding the possibleMoves filter.
        foreach (var source in incoming)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (possibleMoves.Contains(source) || catalog.Exclusions.Contains(source, PathComparer) ||
                catalog.Assets.Any(asset => PathComparer.Equals(asset.SourcePath, source) ||
                    (!asset.IsRemoved && PathComparer.Equals(asset.Revisions.Single(revision =>
                        revision.Id == asset.CurrentRevisionId).SourcePath, source))) ||
                !File.Exists(source))
                continue;
            // state stays null when the caller had no earlier record for this file.
            previous.TryGetValue(source, out var state);
            // A file the caller marked Removed is never adopted again.
            if (state?.Status == "Removed") continue;
            // Reuses the caller's asset id so outside references stay valid; otherwise a
            // 32-character hex GUID without hyphens is generated.
            var id = string.IsNullOrWhiteSpace(state?.AssetId) ? Guid.NewGuid().ToString("N") : state.AssetId;
            try
            {
                // A null expected hash means staging does not compare against an earlier preview.
                var revision = await StageAsync(source, id, null, cancellationToken).ConfigureAwait(false);
                // Compared case-insensitively because the staged hash is uppercase hex, while the
                // recorded hash may use either case.
                var sameDraft = state is not null && string.Equals(state.SourceSha256, revision.ContentHash, StringComparison.OrdinalIgnoreCase);
                // An unchanged draft keeps its earlier revision id as well as its asset id.
                if (sameDraft && !string.IsNullOrWhiteSpace(state!.AssetRevisionId)) revision.Id = state.AssetRevisionId!;
                // Earlier prepared text is still valid only if the content is identical, the
                // earlier status was "Embedded" and the text file still exists; the revision is
                // then Ready and active at once, with no new processing.
                var preservePreparedText = sameDraft && state!.Status == "Embedded" &&
                    !string.IsNullOrWhiteSpace(state.PreparedTextPath) && File.Exists(state.PreparedTextPath);
                if (preservePreparedText) revision.Status = ProjectAssetStatus.Ready;
                catalog.Assets.Add(new()
                {
                    Id = id,
                    Name = Path.GetFileName(source),
                    SourcePath = source,
                    DeviceName = Environment.MachineName,
                    AddedUtc = DateTime.UtcNow,
                    StorageMode = ProjectAssetStorageMode.TrackedOriginal,
                    CurrentRevisionId = revision.Id,
                    ActiveRevisionId = preservePreparedText ? revision.Id : null,
                    Revisions = [revision],
                    WatchRoot = roots.FirstOrDefault(folder => IsInside(source, folder))
                });
                changed = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Files deleted or filtered between enumeration and staging are expected.
                // Preserve staging failures after the original remains available.
                if (File.Exists(source)) throw new IOException($"Could not retain a project copy of {Path.GetFileName(source)}. {ex.Message}", ex);
            }
        }
        // The catalog is written once at the end, and only if an asset was added or a suggestion
        // changed.
        if (changed) Write(catalog);
    }

    /// <summary>
    /// Rehashes each live asset's current source. TrackedOriginal assets whose content differs
    /// become Replace decisions; other storage modes are only checked for existence. After the
    /// automatic commit, SourceUnavailable flags are set under a second lock.
    /// </summary>
    public async Task<ProjectAssetBatchResult> RefreshTrackedAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        var decisions = new List<ProjectAssetDecision>();
        var unavailable = new HashSet<string>();
        foreach (var asset in catalog.Assets.Where(asset => !asset.IsRemoved))
        {
            try
            {
                var trackedSource = asset.Revisions.Single(r => r.Id == asset.CurrentRevisionId).SourcePath;
                // An empty revision source path falls back to the asset's original path.
                if (string.IsNullOrEmpty(trackedSource)) trackedSource = asset.SourcePath;
                if (asset.StorageMode != ProjectAssetStorageMode.TrackedOriginal)
                {
                    // Non-tracked assets are never re-imported here; only their availability is
                    // recorded.
                    if (!File.Exists(trackedSource)) unavailable.Add(asset.Id);
                    continue;
                }
                // This hash becomes ExpectedContentHash, so staging fails if the file changes
                // again before it is copied.
                var hash = await HashStableAsync(trackedSource, cancellationToken).ConfigureAwait(false);
                // Rehashes live assets and builds Replace decisions for TrackedOriginal assets
                // whose content differs from the current revision.
                if (hash != asset.Revisions.Single(r => r.Id == asset.CurrentRevisionId).ContentHash)
                    decisions.Add(new()
                    {
                        Action = ProjectAssetAction.Replace,
                        SourcePath = trackedSource,
                        ExistingAssetId = asset.Id,
                        ExpectedContentHash = hash,
                        ExpectedRevisionId = asset.CurrentRevisionId,
                        StorageMode = asset.StorageMode
                    });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing, locked or still-changing source all count as unavailable.
                unavailable.Add(asset.Id);
            }
        }
        // Committed as automatic, so UndoAsync never picks this batch and the decisions never lift
        // exclusions.
        var result = await CommitCoreAsync(decisions, true, cancellationToken).ConfigureAwait(false);
        // The commit has written a new catalog, so it is read again under a fresh lock; every live
        // asset's flag is overwritten, which also clears earlier flags, and the catalog is written
        // even when nothing changed.
        await using var mark = await LockAsync(cancellationToken).ConfigureAwait(false);
        catalog = Read();
        foreach (var asset in catalog.Assets.Where(asset => !asset.IsRemoved)) asset.SourceUnavailable = unavailable.Contains(asset.Id);
        Write(catalog);
        return result;
    }

    public async Task<List<ProjectAssetCandidate>> GetWatchCandidatesAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        // Previews every watch folder and keeps new files, unreadable entries and files whose hash
        // differs from the current revision of the matched asset; identical content and excluded
        // paths are dropped.
        return (await PreviewAsync(catalog.Watches.Select(w => new ProjectAssetSelection
        {
            SourcePath = w.SourcePath,
            Kind = ProjectAssetSelectionKind.FolderWatch,
            StorageMode = w.StorageMode
        }), cancellationToken).ConfigureAwait(false)).Where(p => !catalog.Exclusions.Contains(p.SourcePath, PathComparer) &&
            (p.ExistingAssetId is null || p.Error != null ||
             catalog.Assets.First(a => a.Id == p.ExistingAssetId).Revisions.Single(r => r.Id == catalog.Assets.First(a => a.Id == p.ExistingAssetId).CurrentRevisionId).ContentHash != p.ContentHash)) .ToList();
    }

    /// <summary>
    /// Records that the caller has reverted its own workflow state for an operation already undone;
    /// Single throws for an unknown id.
    /// </summary>
    public async Task MarkWorkflowUndoAppliedAsync(string operationId, CancellationToken cancellationToken = default)
    {
        await using var gate = await LockAsync(cancellationToken).ConfigureAwait(false);
        var catalog = Read();
        var operation = catalog.Operations.Single(o => o.Id == operationId);
        if (!operation.Undone) throw new InvalidOperationException("This operation has not been undone.");
        operation.WorkflowUndoApplied = true;
        Write(catalog);
    }

    /// <summary>
    /// Error candidates and identical content are skipped; a path already in the catalog becomes a
    /// Replace guarded by the previewed revision, and everything else, including same-name files,
    /// becomes an Add. The batch is automatic, so excluded paths stay out.
    /// </summary>
    public async Task<ProjectAssetBatchResult> RefreshWatchesAsync(CancellationToken cancellationToken = default)
    {
        var proposals = await GetWatchCandidatesAsync(cancellationToken).ConfigureAwait(false);
        return await CommitCoreAsync(proposals.Where(c => c.Error is null && c.Conflict != ProjectAssetConflict.IdenticalContent)
            .Select(c => new ProjectAssetDecision
            {
                SourcePath = c.SourcePath,
                Action = c.Conflict == ProjectAssetConflict.SourceAlreadyPresent ? ProjectAssetAction.Replace : ProjectAssetAction.Add,
                ExistingAssetId = c.Conflict == ProjectAssetConflict.SourceAlreadyPresent ? c.ExistingAssetId : null,
                ExpectedRevisionId = c.ExpectedRevisionId,
                ExpectedContentHash = c.ContentHash,
                StorageMode = c.StorageMode,
                WatchRoot = c.WatchRoot
            }), true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Status reports for a removed asset or a superseded revision are dropped without error, so a
    /// late result from an older revision cannot overwrite a newer one.
    /// </summary>
    public async Task SetRevisionStatusAsync(string assetId, string revisionId, ProjectAssetStatus status, string? error = null, CancellationToken cancellationToken = default)
    {
        await using var gate = await LockAsync(cancellationToken).ConfigureAwait(false);
        var c = Read();
        var asset = c.Assets.SingleOrDefault(a => a.Id == assetId && !a.IsRemoved);
        if (asset is null || asset.CurrentRevisionId != revisionId) return;
        var revision = asset.Revisions.Single(r => r.Id == revisionId);
        // Ready requires the snapshot to exist, and GetContentPath also checks again that the
        // stored path stays inside storage.
        if (status == ProjectAssetStatus.Ready && !File.Exists(GetContentPath(asset, revision))) throw new FileNotFoundException("Cannot activate a missing snapshot.");
        revision.Status = status; revision.Error = error;
        if (status == ProjectAssetStatus.Ready)
        {
            // Only Ready moves the active pointer; Pending or failed statuses leave the earlier
            // active revision in use.
            asset.ActiveRevisionId = revisionId;
        }
        Write(c);
    }

    /// <summary>
    /// Undoes the latest manual operation that is not yet undone. A given operationId only confirms
    /// that target: with manual operations A then B, asking for A throws while B is still in
    /// effect.
    /// </summary>
    public async Task<string?> UndoAsync(string? operationId = null, CancellationToken cancellationToken = default)
    {
        await using var gate = await LockAsync(cancellationToken).ConfigureAwait(false);
        var c = Read();
        var op = c.Operations.LastOrDefault(o => !o.Undone && !o.IsAutomatic) ?? throw new InvalidOperationException("There is no operation to undo.");
        if (operationId is not null && op.Id != operationId) throw new InvalidOperationException("Undo the latest operation first to preserve subsequent changes.");
        // Only catalog entries are removed; nothing here deletes snapshot directories.
        foreach (var id in op.AddedAssetIds) c.Assets.RemoveAll(a => a.Id == id);
        // Stored copies replace the live entries, dropping revisions added later; they are cloned
        // so the operation keeps its own copy.
        foreach (var previous in op.PreviousAssets) { c.Assets.RemoveAll(a => a.Id == previous.Id); c.Assets.Add(Clone(previous)); }
        // Exclusions and watches go back wholesale to what NewOperation captured before the
        // operation ran.
        c.Exclusions = [.. op.PreviousExclusions];
        c.Watches = Clone(op.PreviousWatches);
        // The operation stays in history marked Undone, so the next undo targets the one before
        // it.
        op.Undone = true; Write(c); return op.Id;
    }

    /// <summary>
    /// Captures exclusions and watches before any change; asset states are captured later by
    /// KeepPrevious, only for assets the batch touches.
    /// </summary>
    private ProjectAssetOperation NewOperation(ProjectAssetCatalog catalog) => new() { Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow, PreviousExclusions = [.. catalog.Exclusions], PreviousWatches = Clone(catalog.Watches) };
    /// <summary>
    /// Deep copy by JSON round trip with the same options, so only what the serializer writes
    /// survives.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;
    /// <summary>
    /// Same checks as RegisterWatchAsync: the folder must exist, contain no redirect, and neither
    /// contain asset storage nor lie inside it; watching the project root itself therefore fails.
    /// </summary>
    private void ValidateWatch(string path) { var p = NormalizePath(path); RejectLinks(p); if (!Directory.Exists(p)) throw new DirectoryNotFoundException(p); if (IsInside(p, root) || IsInside(root, p)) throw new IOException("Watch folders cannot contain project asset storage."); }

    /// <summary>
    /// A missing file yields a new empty catalog; JSON reading "null" throws, and any schema
    /// version other than 1 is refused so that an unknown format is never rewritten.
    /// </summary>
    private ProjectAssetCatalog Read()
    {
        RejectLinks(catalogPath);
        if (!File.Exists(catalogPath)) return new();
        var bytes = File.ReadAllBytes(catalogPath);
        var c = JsonSerializer.Deserialize<ProjectAssetCatalog>(bytes, Json);
        if (c is null) throw new InvalidDataException("Asset catalog is empty.");
        if (c.SchemaVersion != 1) throw new InvalidDataException("Unsupported asset catalog version; no changes were made.");
        return c;
    }

    /// <summary>
    /// Replaces the catalog as a whole, so readers see either the old file or the new one.
    /// </summary>
    private void Write(ProjectAssetCatalog catalog)
    {
        RejectLinks(catalogPath);
        // Write a complete sibling before replacing the authoritative file.
        var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        // The temporary name is a fresh GUID opened with CreateNew and flushed to disk before the
        // move; the finally deletes it only when serialization or the move failed.
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, catalog, Json); stream.Flush(flushToDisk: true); }
            File.Move(temporary, catalogPath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The lock is the open FileStream on catalog.lock with FileShare.None and is held until the
    /// caller disposes it. It retries every 25 ms, and after 200 delays (about 5 seconds) the
    /// IOException propagates. It is not reentrant, so a caller must release it before calling
    /// another locking method.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken cancellationToken)
    {
        RejectLinks(root);
        // Creating root here lets locking work before any asset exists.
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "catalog.lock");
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RejectLinks(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 200) { await Task.Delay(25, cancellationToken).ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Copies the source to versions/assetId/newRevisionId/filename and checks that the source hash
    /// before the copy, the copy's hash and the source hash after the copy all agree; if an editor
    /// saves during the copy, the hashes differ and the whole revision directory is deleted.
    /// </summary>
    private async Task<ProjectAssetRevision> StageAsync(string source, string assetId, string? expectedHash, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid().ToString("N");
        var directory = Path.Combine(root, "versions", assetId, id);
        RejectLinks(directory);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, Path.GetFileName(source));
        var completed = false;
        try
        {
            // A set expectedHash ties staging to the content that was previewed.
            var before = await HashStableAsync(source, cancellationToken).ConfigureAwait(false);
            if (expectedHash is not null && expectedHash != before) throw new IOException("The source changed after preview; preview again.");
            // Size and modification time are taken after the first stable hash and stored with the
            // revision.
            var info = new FileInfo(source); var length = info.Length; var modified = info.LastWriteTimeUtc;
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) { await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false); await output.FlushAsync(cancellationToken).ConfigureAwait(false); output.Flush(flushToDisk: true); }
            var copied = await HashStableAsync(destination, cancellationToken).ConfigureAwait(false);
            var after = await HashStableAsync(source, cancellationToken).ConfigureAwait(false);
            if (before != copied || before != after) throw new IOException("The source changed while being copied; retry when saving finishes.");
            completed = true;
            // StoredRelativePath is relative to root, for example "versions/a/r/report.pdf", which
            // GetContentPath resolves back; new revisions start Pending.
            return new()
            {
                Id = id, SourcePath = source, DeviceName = Environment.MachineName, StoredRelativePath = Path.GetRelativePath(root, destination),
                ContentHash = copied, Size = length, SourceModifiedUtc = modified, CreatedUtc = DateTime.UtcNow, Status = ProjectAssetStatus.Pending
            };
        }
        finally { if (!completed && Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
    }


    /// <summary>
    /// Validation happens before locking; an already watched folder returns null and records
    /// nothing. Only the watch entry is stored here, and files under it are picked up by
    /// RefreshWatchesAsync.
    /// </summary>
    public async Task<string?> RegisterWatchAsync(
        string sourcePath,
        ProjectAssetStorageMode mode = ProjectAssetStorageMode.ManagedCopy,
        CancellationToken cancellationToken = default)
    {
        var source = NormalizePath(sourcePath);
        RejectLinks(source);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        if (IsInside(source, root) || IsInside(root, source)) throw new IOException("Watch folders cannot contain project asset storage.");

        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var catalog = Read();
        if (catalog.Watches.Any(w => PathComparer.Equals(w.SourcePath, source))) return null;
        var operation = NewOperation(catalog);
        catalog.Watches.Add(new() { SourcePath = source, StorageMode = mode });
        catalog.Operations.Add(operation);
        Write(catalog);
        return operation.Id;
    }

    /// <summary>
    /// The path is not required to exist; an existing exclusion returns null, and workflowUndoJson
    /// is stored as given with the operation.
    /// </summary>
    public async Task<string?> AddExclusionAsync(string sourcePath, CancellationToken cancellationToken = default, string? workflowUndoJson = null)
    {
        var source = NormalizePath(sourcePath);
        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var catalog = Read();
        if (catalog.Exclusions.Contains(source, PathComparer)) return null;
        var operation = NewOperation(catalog);
        operation.WorkflowUndoJson = workflowUndoJson;
        catalog.Exclusions.Add(source);
        catalog.Operations.Add(operation);
        Write(catalog);
        return operation.Id;
    }

    /// <summary>
    /// Changes nothing. The catalog is read once, so later changes are caught at commit by the
    /// expected revision and hash. seen removes duplicates across selections, and the first
    /// selection's storage mode and watch root win.
    /// </summary>
    public async Task<List<ProjectAssetCandidate>> PreviewAsync(
        IEnumerable<ProjectAssetSelection> selections,
        CancellationToken cancellationToken = default)
    {
        var catalog = await GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<ProjectAssetCandidate>();
        var seen = new HashSet<string>(PathComparer);
        foreach (var selection in selections)
        {
            var source = NormalizePath(selection.SourcePath);
            IEnumerable<string> files;
            // Missing or inaccessible selections should not hide valid siblings.
            // Report each selection independently while preserving cancellation.
            try
            {
                // ToArray forces the lazy iterator inside this try, so enumeration errors are
                // reported for this selection alone.
                files = selection.Kind == ProjectAssetSelectionKind.File
                    ? [source]
                    : EnumerateFolder(source).ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Add(new() { SourcePath = source, Error = ex.Message });
                continue;
            }
            foreach (var path in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // HashSet.Add returns false for a path already listed by an earlier selection.
                if (!seen.Add(path)) continue;
                var item = new ProjectAssetCandidate
                {
                    SourcePath = path,
                    StorageMode = selection.StorageMode,
                    WatchRoot = selection.Kind == ProjectAssetSelectionKind.FolderWatch ? source : null
                };
                try
                {
                    // A failed hash still lists the file, carrying the error message and no
                    // conflict.
                    item.ContentHash = await HashStableAsync(path, cancellationToken).ConfigureAwait(false);
                    // Checks run in order: same path, original or current; identical content in
                    // any live asset's current revision; then same file name. A renamed file with
                    // unchanged content is IdenticalContent, and an edited file at a known path is
                    // SourceAlreadyPresent.
                    var existing = catalog.Assets.FirstOrDefault(a => !a.IsRemoved &&
                        (PathComparer.Equals(a.SourcePath, path) ||
                         PathComparer.Equals(a.Revisions.Single(r => r.Id == a.CurrentRevisionId).SourcePath, path)));
                    if (existing is not null) item.Conflict = ProjectAssetConflict.SourceAlreadyPresent;
                    else if ((existing = catalog.Assets.FirstOrDefault(a => !a.IsRemoved &&
                        a.Revisions.Any(r => r.Id == a.CurrentRevisionId && r.ContentHash == item.ContentHash))) is not null)
                        item.Conflict = ProjectAssetConflict.IdenticalContent;
                    else if ((existing = catalog.Assets.FirstOrDefault(a => !a.IsRemoved && PathComparer.Equals(a.Name, Path.GetFileName(path)))) is not null)
                        item.Conflict = ProjectAssetConflict.SameNameDifferentContent;
                    // The ids come from whichever check matched and stay null when nothing did.
                    item.ExistingAssetId = existing?.Id;
                    item.ExpectedRevisionId = existing?.CurrentRevisionId;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    item.Error = ex.Message;
                }
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Public commits are manual: they are undoable, and an explicit Add lifts an exclusion.
    /// </summary>
    public async Task<ProjectAssetBatchResult> CommitAsync(
        IEnumerable<ProjectAssetDecision> decisions,
        CancellationToken cancellationToken = default,
        IEnumerable<ProjectAssetWatch>? watches = null,
        string? workflowUndoJson = null)
        => await CommitCoreAsync(decisions, false, cancellationToken, watches, workflowUndoJson).ConfigureAwait(false);

    /// <summary>
    /// Applies new watches and decisions under the lock as one operation. Each decision succeeds
    /// or fails on its own; the operation is recorded only when something changed, so a batch
    /// that changed nothing returns no operation id. Automatic batches are never undo targets.
    /// </summary>
    private async Task<ProjectAssetBatchResult> CommitCoreAsync(
        IEnumerable<ProjectAssetDecision> decisions,
        bool automatic,
        CancellationToken cancellationToken,
        IEnumerable<ProjectAssetWatch>? watches = null,
        string? workflowUndoJson = null)
    {
        // Decisions are materialized and watches validated before locking, so a bad watch fails
        // the whole call before the catalog is touched.
        var requested = decisions.ToList();
        var newWatches = (watches ?? []).ToList();
        foreach (var watch in newWatches) ValidateWatch(watch.SourcePath);
        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var catalog = Read();
        // Built for every call but stored only if the batch changes something.
        var operation = NewOperation(catalog);
        operation.IsAutomatic = automatic;
        operation.WorkflowUndoJson = workflowUndoJson;
        var result = new ProjectAssetBatchResult();
        var changed = false;
        // Watches are stored normalized, and ones already present are skipped silently.
        foreach (var watch in newWatches.Select(w => new ProjectAssetWatch { SourcePath = NormalizePath(w.SourcePath), StorageMode = w.StorageMode }))
        {
            if (catalog.Watches.Any(w => PathComparer.Equals(w.SourcePath, watch.SourcePath))) continue;
            catalog.Watches.Add(watch);
            changed = true;
        }
        foreach (var decision in requested)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = NormalizePath(decision.SourcePath);
            // The outcome starts with the requested action and the given asset id; adds replace
            // the id with the new one.
            var outcome = new ProjectAssetOutcome { SourcePath = source, Action = decision.Action, AssetId = decision.ExistingAssetId };
            result.Outcomes.Add(outcome);
            try
            {
                switch (decision.Action)
                {
                    case ProjectAssetAction.Add:
                        if (catalog.Exclusions.Contains(source, PathComparer))
                        {
                            // An exclusion keeps automatic imports out; only an explicit add lifts it.
                            if (automatic) { outcome.Action = ProjectAssetAction.Skip; break; }
                            catalog.Exclusions.RemoveAll(path => PathComparer.Equals(path, source));
                        }
                        // Adds always create a new asset id; any ExistingAssetId on an Add
                        // decision is not used.
                        var id = Guid.NewGuid().ToString("N");
                        var added = await StageAsync(source, id, decision.ExpectedContentHash, cancellationToken).ConfigureAwait(false);
                        catalog.Assets.Add(new()
                        {
                            Id = id,
                            Name = Path.GetFileName(source),
                            SourcePath = source,
                            DeviceName = Environment.MachineName,
                            AddedUtc = DateTime.UtcNow,
                            StorageMode = decision.StorageMode,
                            CurrentRevisionId = added.Id,
                            Revisions = [added],
                            WatchRoot = decision.WatchRoot is null ? null : NormalizePath(decision.WatchRoot)
                        });
                        // Recorded so undo deletes the entry and KeepPrevious never stores a prior
                        // state for it.
                        operation.AddedAssetIds.Add(id);
                        outcome.AssetId = id;
                        changed = true;
                        break;
                    case ProjectAssetAction.Replace:
                    {
                        // An unknown or removed asset throws InvalidOperationException, which
                        // becomes this decision's error below.
                        var asset = FindLive(catalog, decision.ExistingAssetId);
                        // The revision seen at preview must still be current, or a newer change
                        // would be overwritten unseen.
                        if (decision.ExpectedRevisionId is not null && decision.ExpectedRevisionId != asset.CurrentRevisionId)
                            throw new InvalidOperationException("The project asset changed after preview; preview again.");
                        var revision = await StageAsync(source, asset.Id, decision.ExpectedContentHash, cancellationToken).ConfigureAwait(false);
                        // Called before the revision list changes, so the stored clone holds the
                        // state from before the replace.
                        KeepPrevious(operation, asset);
                        asset.Revisions.Add(revision);
                        asset.CurrentRevisionId = revision.Id;
                        changed = true;
                        break;
                    }
                    case ProjectAssetAction.Remove:
                    {
                        // The asset stays in the catalog flagged as removed, and its snapshots
                        // stay on disk.
                        var asset = FindLive(catalog, decision.ExistingAssetId);
                        KeepPrevious(operation, asset);
                        asset.IsRemoved = true;
                        // Removed assets stay excluded until they are added again, so watches and
                        // folder adoption do not bring them back.
                        foreach (var path in new[] { asset.SourcePath, asset.Revisions.Single(r => r.Id == asset.CurrentRevisionId).SourcePath })
                            if (!catalog.Exclusions.Contains(path, PathComparer)) catalog.Exclusions.Add(path);
                        changed = true;
                        break;
                    }
                }
                // Reached only when the switch finished without throwing.
                outcome.Succeeded = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Other exception types, such as cancellation, leave the loop and abandon the
                // batch without writing the catalog.
                outcome.Error = ex.Message;
            }
        }
        // A batch with no change records no operation and leaves OperationId null.
        if (!changed) return result;
        catalog.Operations.Add(operation);
        Write(catalog);
        result.OperationId = operation.Id;
        return result;
    }

    /// <summary>
    /// A null id, an unknown id or a removed asset all throw the same error.
    /// </summary>
    private static ProjectAsset FindLive(ProjectAssetCatalog catalog, string? assetId)
        => catalog.Assets.SingleOrDefault(a => a.Id == assetId && !a.IsRemoved)
            ?? throw new InvalidOperationException("The project asset no longer exists; preview again.");

    /// <summary>
    /// Undo restores the first saved state of each changed asset; assets added by the same
    /// operation are removed by undo instead.
    /// </summary>
    private static void KeepPrevious(ProjectAssetOperation operation, ProjectAsset asset)
    {
        // If one asset is replaced twice in a batch, the first call stores the original and the
        // second finds it already stored.
        if (!operation.AddedAssetIds.Contains(asset.Id) && operation.PreviousAssets.All(a => a.Id != asset.Id))
            operation.PreviousAssets.Add(Clone(asset));
    }

    /// <summary>
    /// Hashes a file after verifying it is not being modified. The length check
    /// catches tail growth; comparing the timestamp after hashing catches metadata changes.
    /// </summary>
    private static async Task<string> HashStableAsync(string path, CancellationToken cancellationToken)
    {
        RejectLinks(path);
        var before = new FileInfo(path);
        if (!before.Exists) throw new FileNotFoundException("Source unavailable.", path);
        var length = before.Length;
        var modified = before.LastWriteTimeUtc;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hashBytes = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        var hash = Convert.ToHexString(hashBytes);
        // After the delay, length and timestamp are compared with the values from before hashing.
        // A missing file throws FileNotFoundException, a subtype of IOException, so callers'
        // IOException filters catch it. The result is 64 uppercase hex characters.
        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        var after = new FileInfo(path);
        if (!after.Exists || length != after.Length || modified != after.LastWriteTimeUtc)
            throw new IOException("The file is still changing; retry when saving finishes.");
        return hash;
    }

    private IEnumerable<string> EnumerateFolder(string folder)
    {
        // The lazy recursion lists files in PathComparer order at each level, so results are
        // repeatable.
        RejectLinks(folder);
        // Selecting a folder inside the project, or the project root itself, throws; a parent of
        // the project is allowed, but entries inside the project are skipped below.
        if (IsInside(folder, ProjectRoot)) throw new IOException("The project's output folder cannot be imported as a source folder.");
        foreach (var child in Directory.EnumerateFileSystemEntries(folder).OrderBy(p => p, PathComparer))
        {
            // An exception from RejectLinks for any entry ends the enumeration of the whole
            // selection.
            RejectLinks(child);
            if (IsInside(child, ProjectRoot)) continue;
            if (Directory.Exists(child)) foreach (var nested in EnumerateFolder(child)) yield return nested;
            else yield return NormalizePath(child);
        }
    }

    public static string NormalizePath(string path)
    {
        // GetFullPath resolves relative paths against the current directory and collapses "." and
        // "..".
        var full = Path.GetFullPath(path);
        // On macOS, Finder/realpath may expose canonical /private aliases for
        // historical /tmp, /var, and /etc roots. Normalize those aliases so
        // selection and watch comparisons do not depend on which API returned a path.
        if (OperatingSystem.IsMacOS())
            foreach (var prefix in (string[])["/tmp", "/var", "/etc"])
                if (full == prefix || full.StartsWith(prefix + '/', StringComparison.Ordinal))
                    return "/private" + full;
        return full;
    }
    /// <summary>
    /// True for the directory itself or anything below it plus a separator, so "/a/bc" is not
    /// inside "/a/b"; both arguments are expected to be normalized already.
    /// </summary>
    private static bool IsInside(string path, string directory) => PathComparer.Equals(path, directory) || path.StartsWith(directory + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    // Validation happens at every planning, commit, undo, and reconciliation boundary;
    // this delegates to the shared file guard's final checks.
    private static void RejectLinks(string path) =>
        FileSystemPathSafety.RejectRedirectedAncestors(NormalizePath(path), "Symbolic links and junctions are not imported or followed");
}
