/*
 * Tests the project asset service: previewing selected files, folder snapshots and watched
 * folders, committing decisions, refreshing tracked originals and watches, undoing the latest
 * operation, and keeping removed or excluded paths out. xUnit builds a new class instance for
 * every test, so each test starts with a fresh temp root, a new project and an empty asset
 * catalog. Changes always go in two steps: PreviewAsync returns candidates with conflicts, hashes
 * and expected ids, and CommitAsync applies decisions built from them. Dispose deletes the whole
 * temp root.
 */
using System.Text.Json;
using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class ProjectAssetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-assets-").FullName;
    private readonly ProjectAssetService _assets;

    public ProjectAssetTests()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        var project = new FenviTiaRegistryService(Path.Combine(_root, "appdata")).CreateProject(
            new ProjectCreateRequest { Name = "Assets", SourceFolder = source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false);
        // The service works on the project's folder, which holds the catalog and the stored
        // copies.
        _assets = new ProjectAssetService(project.ProjectFolder);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes text to a path relative to the temp root, creating parent folders as needed, and
    /// returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Previews each path as a single file in the given storage mode, then commits every candidate
    /// as an Add that carries the content hash seen at preview.
    /// </summary>
    private async Task<ProjectAssetBatchResult> AddAsync(ProjectAssetStorageMode mode, params string[] paths)
    {
        var preview = await _assets.PreviewAsync(paths.Select(p => new ProjectAssetSelection { SourcePath = p, Kind = ProjectAssetSelectionKind.File, StorageMode = mode }));
        return await _assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        {
            SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, StorageMode = c.StorageMode, ExpectedContentHash = c.ContentHash
        }));
    }

    [Fact]
    public async Task PreviewThenCommitListsEachAssetWithItsRevisionAndStorageMode()
    {
        var a = Write("in/a.txt", "alpha");
        var b = Write("in/b.txt", "bravo");
        var folder = Path.GetDirectoryName(Write("in/docs/sub/c.txt", "charlie"))!;
        // File a gives no storage mode, file b asks for TrackedOriginal, and the "docs" folder is
        // taken as a snapshot.
        var preview = await _assets.PreviewAsync([
            new() { SourcePath = a, Kind = ProjectAssetSelectionKind.File },
            new() { SourcePath = b, Kind = ProjectAssetSelectionKind.File, StorageMode = ProjectAssetStorageMode.TrackedOriginal },
            new() { SourcePath = Path.Combine(_root, "in", "docs"), Kind = ProjectAssetSelectionKind.FolderSnapshot }]);
        // Candidates follow the selection order, and the folder snapshot expands to the file in
        // its nested subfolder.
        Assert.Equal([a, b, Path.Combine(folder, "c.txt")], preview.Select(c => c.SourcePath));
        Assert.All(preview, c => { Assert.Null(c.Error); Assert.Equal(ProjectAssetConflict.None, c.Conflict); });

        var result = await _assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        {
            SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, StorageMode = c.StorageMode, ExpectedContentHash = c.ContentHash
        }));

        Assert.NotNull(result.OperationId);
        Assert.All(result.Outcomes, o => Assert.True(o.Succeeded, o.Error));
        var catalog = _assets.GetCatalog();
        Assert.Equal(["a.txt", "b.txt", "c.txt"], catalog.Assets.Select(x => x.Name));
        // a and c, which were given no mode, come out as ManagedCopy.
        Assert.Equal([ProjectAssetStorageMode.ManagedCopy, ProjectAssetStorageMode.TrackedOriginal, ProjectAssetStorageMode.ManagedCopy],
            catalog.Assets.Select(x => x.StorageMode));
        foreach (var asset in catalog.Assets)
        {
            var revision = Assert.Single(asset.Revisions);
            Assert.Equal(asset.CurrentRevisionId, revision.Id);
            Assert.Equal(ProjectAssetStatus.Pending, revision.Status);
            // Each asset has one pending revision that is current, and its processing path holds
            // the same text as its source.
            Assert.Equal(File.ReadAllText(asset.SourcePath), File.ReadAllText(_assets.GetProcessingPath(asset)));
        }
    }

    [Fact]
    public async Task ChangedTrackedSourceGetsANewRevisionAndANameClashIsReported()
    {
        var a = Write("in/a.txt", "first");
        await AddAsync(ProjectAssetStorageMode.TrackedOriginal, a);
        var first = Assert.Single(_assets.GetCatalog().Assets).CurrentRevisionId;
        File.WriteAllText(a, "second, longer");

        // Refreshing tracked originals notices the edited source and replaces the asset's content.
        var refresh = await _assets.RefreshTrackedAsync();

        Assert.Equal(ProjectAssetAction.Replace, Assert.Single(refresh.Outcomes).Action);
        var asset = Assert.Single(_assets.GetCatalog().Assets);
        // The old revision is kept beside the new one, and the current revision id changes.
        Assert.Equal(2, asset.Revisions.Count);
        Assert.NotEqual(first, asset.CurrentRevisionId);
        Assert.Equal("second, longer", File.ReadAllText(_assets.GetProcessingPath(asset)));
        // A refresh is automatic, so it is not an undo target.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _assets.UndoAsync(refresh.OperationId));

        // A file from another folder with the same name but different content is flagged as a
        // clash. The existing asset and revision ids come back so a later Replace can target them.
        var clash = Assert.Single(await _assets.PreviewAsync([new() { SourcePath = Write("other/a.txt", "unrelated"), Kind = ProjectAssetSelectionKind.File }]));
        Assert.Equal(ProjectAssetConflict.SameNameDifferentContent, clash.Conflict);
        Assert.Equal(asset.Id, clash.ExistingAssetId);
        Assert.Equal(asset.CurrentRevisionId, clash.ExpectedRevisionId);
    }

    [Fact]
    public async Task WatchedFolderPicksUpAFileAddedLater()
    {
        var watch = Path.GetDirectoryName(Write("watch/x.txt", "x"))!;
        var preview = await _assets.PreviewAsync([new() { SourcePath = watch, Kind = ProjectAssetSelectionKind.FolderWatch }]);
        // The candidates are committed with their WatchRoot, and the folder itself is registered
        // as a watch.
        await _assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        {
            SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, ExpectedContentHash = c.ContentHash, WatchRoot = c.WatchRoot
        }), watches: [new() { SourcePath = watch }]);
        // Added after the commit, one level deeper than the first file.
        var y = Write("watch/later/y.txt", "y");

        // Refreshing watches adopts only the new file, so there is exactly one outcome.
        var result = await _assets.RefreshWatchesAsync();

        Assert.True(Assert.Single(result.Outcomes).Succeeded);
        var catalog = _assets.GetCatalog();
        Assert.Equal(watch, Assert.Single(catalog.Watches).SourcePath);
        // Assets list in the order they were added, and both record the watched folder as their
        // WatchRoot.
        Assert.Equal([Path.Combine(watch, "x.txt"), y], catalog.Assets.Select(a => a.SourcePath));
        Assert.All(catalog.Assets, a => Assert.Equal(watch, a.WatchRoot));
    }

    [Fact]
    public async Task UndoRestoresTheCatalogAndStoredFilesAsTheyWere()
    {
        var a = Write("in/a.txt", "original");
        await AddAsync(ProjectAssetStorageMode.ManagedCopy, a);
        // The catalog's assets are serialised before the change so the undo can be compared
        // exactly.
        var before = JsonSerializer.Serialize(_assets.GetCatalog().Assets);
        File.WriteAllText(a, "edited text");
        var candidate = Assert.Single(await _assets.PreviewAsync([new() { SourcePath = a, Kind = ProjectAssetSelectionKind.File }]));
        // Previewing the same source path again reports it as already present, with the ids needed
        // for a Replace.
        Assert.Equal(ProjectAssetConflict.SourceAlreadyPresent, candidate.Conflict);
        var replace = await _assets.CommitAsync([new()
        {
            SourcePath = a, Action = ProjectAssetAction.Replace, ExistingAssetId = candidate.ExistingAssetId,
            ExpectedRevisionId = candidate.ExpectedRevisionId, ExpectedContentHash = candidate.ContentHash
        }]);
        Assert.Equal("edited text", File.ReadAllText(_assets.GetProcessingPath(Assert.Single(_assets.GetCatalog().Assets))));

        // Called with no id, undo reverts the latest operation and returns its id.
        Assert.Equal(replace.OperationId, await _assets.UndoAsync());

        var catalog = _assets.GetCatalog();
        // The catalog and the stored copy return to the state before the replace, while the edited
        // source file itself is left as it is.
        Assert.Equal(before, JsonSerializer.Serialize(catalog.Assets));
        Assert.Equal("original", File.ReadAllText(_assets.GetProcessingPath(Assert.Single(catalog.Assets))));
        Assert.Equal("edited text", File.ReadAllText(a));
    }

    [Fact]
    public async Task ARemovedOrExcludedPathStaysOutOfWatchesAndAdoption()
    {
        var watch = Path.GetDirectoryName(Write("watch/x.txt", "x"))!;
        var z = Write("watch/z.txt", "z");
        await _assets.RegisterWatchAsync(watch);
        // The first refresh adopts x.txt and z.txt from the watched folder.
        await _assets.RefreshWatchesAsync();
        var x = _assets.FindBySourcePath(Path.Combine(watch, "x.txt"))!;
        // Removes x by its asset id.
        await _assets.CommitAsync([new() { SourcePath = x.SourcePath, ExistingAssetId = x.Id, Action = ProjectAssetAction.Remove }]);
        // w.txt is written and excluded before any refresh sees it.
        await _assets.AddExclusionAsync(Write("watch/w.txt", "w"));

        // Neither the removed x nor the excluded w is re-added, either by a watch refresh or by
        // explicit adoption under the watched root.
        var refresh = await _assets.RefreshWatchesAsync();
        await _assets.AdoptFolderSourcesAsync([x.SourcePath, Path.Combine(watch, "w.txt")], [], sourceRoots: [watch]);

        Assert.Empty(refresh.Outcomes);
        // After removal, x counts as excluded.
        Assert.True(_assets.IsExcluded(x.SourcePath));
        // The catalog listing still has x's entry alongside z, but FindBySourcePath no longer
        // returns x.
        Assert.Equal([x.SourcePath, z], _assets.GetCatalog().Assets.Select(a => a.SourcePath));
        Assert.Null(_assets.FindBySourcePath(x.SourcePath));
    }
}
