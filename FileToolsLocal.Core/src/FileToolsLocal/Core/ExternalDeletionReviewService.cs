namespace FileToolsLocal.Core;

/// <summary>A project asset whose original file is missing; it may have been deleted or moved.</summary>
public sealed class ExternalDeletionCandidate
{
    public string AssetId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    /// <summary>True when the project still holds its own copy of the original's bytes.</summary>
    public bool HasRetainedOriginal { get; set; }
    public string? SuggestedSourcePath { get; set; }
}

/// <summary>
/// Original-file retention: lists assets whose originals are missing, saves the project's
/// deletion policy, and removes from the project only the assets a user confirms were deleted.
/// Original files are never touched.
/// </summary>
public sealed class ExternalDeletionReviewService
{
    private readonly FenviTiaRegistryService _registry;

    public ExternalDeletionReviewService(FenviTiaRegistryService registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public List<ExternalDeletionCandidate> Preview(FenviTiaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var assets = new ProjectAssetService(project.ProjectFolder);
        return assets.GetCatalog().Assets
            .Where(asset => !asset.IsRemoved && IsOriginalMissing(asset))
            .Select(asset =>
            {
                var processing = assets.GetProcessingPath(asset);
                return new ExternalDeletionCandidate
                {
                    AssetId = asset.Id,
                    Name = asset.Name,
                    SourcePath = asset.SourcePath,
                    HasRetainedOriginal = !ProjectAssetService.PathComparer.Equals(processing, asset.SourcePath) && File.Exists(processing),
                    SuggestedSourcePath = asset.SuggestedSourcePath
                };
            })
            .OrderBy(candidate => candidate.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Saves the policy on the stored project under the project work lock and returns the saved
    /// project, so edits made elsewhere are kept.
    /// </summary>
    public async Task<FenviTiaProject> SavePolicyAsync(FenviTiaProject project, bool deleteFromProjectOnDelete, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        using var lease = await FenviTiaProjectWorkLock.AcquireAsync(project, cancellationToken).ConfigureAwait(false);
        var current = _registry.LoadProject(_registry.GetProjectFilePath(project));
        current.ExternalDeletionPolicy ??= new ExternalDeletionPolicySettings();
        current.ExternalDeletionPolicy.DeleteFromProjectOnDelete = deleteFromProjectOnDelete;
        _registry.SaveProject(current);
        return current;
    }

    /// <summary>
    /// Removes the selected assets from the project through the workflow's asset commit, which
    /// also drops their vectors and prepared files and can be undone. An asset whose original has
    /// come back is not removed and is reported as needing attention.
    /// </summary>
    public async Task<ProjectAssetBatchResult> ApplyAsync(FenviTiaProject project, IEnumerable<ExternalDeletionCandidate> selected, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        var missing = Preview(project).Select(candidate => candidate.AssetId).ToHashSet(StringComparer.Ordinal);
        var chosen = (selected ?? []).ToList();
        var decisions = chosen
            .Where(candidate => missing.Contains(candidate.AssetId))
            .Select(candidate => new ProjectAssetDecision
            {
                SourcePath = candidate.SourcePath,
                ExistingAssetId = candidate.AssetId,
                Action = ProjectAssetAction.Remove
            })
            .ToList();
        var result = decisions.Count == 0
            ? new ProjectAssetBatchResult()
            : await new FenviTiaWorkflowService(_registry).CommitAssetsAsync(project, decisions, cancellationToken).ConfigureAwait(false);
        foreach (var candidate in chosen.Where(candidate => !missing.Contains(candidate.AssetId)))
            result.Outcomes.Add(new ProjectAssetOutcome
            {
                SourcePath = candidate.SourcePath,
                AssetId = candidate.AssetId,
                Action = ProjectAssetAction.Remove,
                Error = "The original is available again or the asset changed; it was kept."
            });
        return result;
    }

    private static bool IsOriginalMissing(ProjectAsset asset)
    {
        var revision = asset.Revisions.FirstOrDefault(item => item.Id == asset.CurrentRevisionId);
        var original = string.IsNullOrWhiteSpace(revision?.SourcePath) ? asset.SourcePath : revision.SourcePath;
        return asset.SourceUnavailable || !File.Exists(original);
    }
}
