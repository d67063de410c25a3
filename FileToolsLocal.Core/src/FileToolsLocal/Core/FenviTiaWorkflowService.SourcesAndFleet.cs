/*
 * Collects the source files a project should process, maps source paths to stored asset copies,
 * accepts text prepared by a fleet job, and supplies helpers for metadata, embedding settings,
 * project guards and protection-review evidence. Source listing merges configured folders, the
 * project's cloud-sources folder and catalog assets, then filters, remaps, normalizes and sorts
 * them. Fleet acceptance stages the text and a receipt, verifies both, updates state and the
 * prepared manifest, and queues a rebuild, restoring state and manifest if any step fails.
 * Protection helpers keep only findings whose evidence still matches the current source, policy
 * and receipt, and stamp revisions over them.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Candidates come from three places: configured source folders, the project's cloud-sources
    /// folder, and non-removed catalog assets. Every candidate must pass ShouldProcess before it is
    /// added.
    /// </summary>
    private string[] GetSupportedSourceFiles(FenviTiaProject project, bool includeRelocationCandidates = false)
    {
        var files = new List<string>();
        foreach (var sourceFolder in FenviTiaProjectSources.Get(project))
        {
            if (Directory.Exists(sourceFolder))
            {
                // Files under the project folder are dropped so a source folder that contains the
                // project does not feed its own outputs back in; cloud-sources sits inside the
                // project folder, so it is scanned separately below without this filter.
                files.AddRange(EnumerateSafeFiles(
                        sourceFolder,
                        project.Processing.Recursive)
                    .Where(path => !IsPathInside(project.ProjectFolder, path))
                    .Where(path => ShouldProcess(project, path)));
            }
        }

        var cloudSourceFolder = Path.Combine(project.ProjectFolder, "cloud-sources");
        if (Directory.Exists(cloudSourceFolder))
        {
            files.AddRange(EnumerateSafeFiles(
                    cloudSourceFolder,
                    project.Processing.Recursive)
                .Where(path => ShouldProcess(project, path)));
        }

        var assets = new ProjectAssetService(project.ProjectFolder);
        var catalog = assets.GetCatalog();
        // An asset adds its SourcePath only when its processing copy exists on disk; the same path
        // may still arrive from a folder scan.
        files.AddRange(catalog.Assets
            .Where(asset => !asset.IsRemoved)
            .Where(asset => ShouldProcess(project, asset.SourcePath))
            .Where(asset => File.Exists(assets.GetProcessingPath(asset)))
            .Select(asset => asset.SourcePath));
        // Exclusions are matched against the normalized path with the catalog's path comparer.
        files = files.Where(path => !catalog.Exclusions.Contains(ProjectAssetService.NormalizePath(path), ProjectAssetService.PathComparer))
            .ToList();
        // Unless relocation candidates are requested, any path an asset suggests as its new
        // location is hidden, so a moved file is not listed under both its old and new path.
        if (!includeRelocationCandidates)
        {
            var suggested = catalog.Assets
                .Where(asset => !asset.IsRemoved && asset.SuggestedSourcePath is not null)
                .Select(asset => asset.SuggestedSourcePath!)
                .ToHashSet(ProjectAssetService.PathComparer);
            files = files.Where(path => !suggested.Contains(ProjectAssetService.NormalizePath(path))).ToList();
        }
        // A path equal to the source path of an asset's current revision is replaced by that
        // asset's SourcePath; Single throws unless exactly one revision carries CurrentRevisionId.
        files = files
            .Select(path => catalog.Assets.FirstOrDefault(asset =>
                    !asset.IsRemoved
                    && ProjectAssetService.PathComparer.Equals(
                        asset.Revisions.Single(revision => revision.Id == asset.CurrentRevisionId).SourcePath,
                        ProjectAssetService.NormalizePath(path)))?.SourcePath
                ?? path)
            .ToList();

        // Paths are normalized, deduplicated with the path comparer and sorted case-insensitively,
        // so callers get a stable order.
        return files
            .Select(ProjectAssetService.NormalizePath)
            .Distinct(ProjectAssetService.PathComparer)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Known, non-removed assets resolve to their stored processing copy; any other path is
    /// returned unchanged, so callers can read from the result either way.
    /// </summary>
    public string GetProcessingSourcePath(FenviTiaProject project, string sourcePath)
    {
        var assets = new ProjectAssetService(project.ProjectFolder);
        var asset = assets.FindBySourcePath(sourcePath);
        return asset is null || asset.IsRemoved ? sourcePath : assets.GetProcessingPath(asset);
    }

    /// <summary>
    /// Keys use the catalog path comparer; ToDictionary throws if two non-removed assets share a
    /// source path under that comparer.
    /// </summary>
    private static Dictionary<string, string> GetAssetContentPaths(FenviTiaProject project)
    {
        var service = new ProjectAssetService(project.ProjectFolder);
        return service.GetCatalog().Assets.Where(asset => !asset.IsRemoved).ToDictionary(
            asset => asset.SourcePath,
            service.GetProcessingPath,
            ProjectAssetService.PathComparer);
    }

    /// <summary>
    /// The revision status changes only when the state record for this source points at the current
    /// revision's stored copy; an unknown or removed asset, or a state record with a different
    /// relative path, leaves everything untouched.
    /// </summary>
    public async Task SetAssetStatusAsync(
        FenviTiaProject project,
        string sourcePath,
        ProjectAssetStatus status,
        string? error = null,
        CancellationToken cancellationToken = default)
    {
        var service = new ProjectAssetService(project.ProjectFolder);
        var asset = service.FindBySourcePath(sourcePath);
        // For asset "a1", revision "r2" and source "docs/report.pdf" this gives
        // "_assets/a1/r2/report.pdf" with the platform separator.
        var expectedRelativePath = asset is null
            ? string.Empty
            : Path.Combine(
                "_assets",
                asset.Id,
                asset.CurrentRevisionId,
                Path.GetFileName(asset.SourcePath));
        if (asset is not null
            && !asset.IsRemoved
            && _state.GetFile(project, sourcePath)?.RelativePath == expectedRelativePath)
        {
            await service.SetRevisionStatusAsync(
                asset.Id,
                asset.CurrentRevisionId,
                status,
                error,
                cancellationToken).ConfigureAwait(false);
        }
    }

    private static IEnumerable<string> EnumerateSafeFiles(string root, bool recursive) =>
        FileSystemPathSafety.EnumerateFiles(root, recursive);

    /// <summary>
    /// True only when the candidate lies below the root; the root itself gives false because the
    /// prefix ends with a separator. Comparison ignores case on Windows only.
    /// </summary>
    private static bool IsPathInside(string root, string candidate)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        try
        {
            var normalizedRoot = ProjectAssetService.NormalizePath(root).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // The trailing separator keeps "/data/proj2/x" from counting as inside root
            // "/data/proj".
            var prefix = normalizedRoot + Path.DirectorySeparatorChar;
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return ProjectAssetService.NormalizePath(candidate).StartsWith(
                prefix,
                comparison);
        }
        catch
        {
            // If normalizing fails, the candidate is treated as inside, so the source-folder
            // filter drops it instead of processing it.
            return true;
        }
    }

    /// <summary>
    /// Fourteen UTC timestamp digits, a hyphen and eight hex characters from a new GUID;
    /// equal-length ids sort by start time.
    /// </summary>
    private static string NewRunId() =>
        DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
        + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns an empty string for a null dictionary, a blank name or a missing entry, so callers
    /// cannot tell a missing secret from an empty one.
    /// </summary>
    private static string GetSecret(
        Dictionary<string, string>? secrets,
        string? name) =>
        secrets is not null
        && !string.IsNullOrWhiteSpace(name)
        && secrets.TryGetValue(name, out var secret)
            ? secret
            : "";

    /// <summary>
    /// Flattens a top-level JSON object into a case-insensitive map; non-string values are kept as
    /// compact JSON, so {"year":2020} gives "2020" and {"tags":["a"]} gives ["a"]. Invalid JSON or
    /// a non-object root leaves the map empty.
    /// </summary>
    private static Dictionary<string, string> ParseUserMetadata(string? json)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
        {
            return values;
        }

        try
        {
            foreach (var property in JObject.Parse(json).Properties())
            {
                var text = property.Value.Type != JTokenType.String
                    ? property.Value.ToString(Formatting.None)
                    : property.Value.Value<string>() ?? "";
                if (!string.IsNullOrWhiteSpace(property.Name) &&
                    !string.IsNullOrWhiteSpace(text))
                {
                    // Names that differ only by case share one entry, and the later property wins.
                    values[property.Name] = text;
                }
            }
        }
        catch
        {
        }

        return values;
    }

    /// <summary>
    /// Keys are tried in the order given; for keys ("title","name") and values {name:" X "} the
    /// result is "X". An empty string means no key had a non-blank value.
    /// </summary>
    private static string FirstMetadataValue(
        Dictionary<string, string> values,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// A blank path or missing file is a no-op; errors from File.Delete itself still propagate.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Only these five properties are copied into the new instance; edits to the copy do not reach
    /// the original settings.
    /// </summary>
    private static EmbeddingSettings CloneEmbeddingSettings(EmbeddingSettings settings) =>
        new()
        {
            Provider = settings.Provider,
            BaseUrl = settings.BaseUrl,
            ApiKeySecretName = settings.ApiKeySecretName,
            Dimensions = settings.Dimensions,
            ModelName = settings.ModelName
        };

    /// <summary>
    /// Compares the normalized provider name with the built-in cloud provider name, ignoring case.
    /// </summary>
    private static bool IsBuiltInCloudEmbedding(EmbeddingSettings settings) =>
        string.Equals(
            EmbeddingProviderFactory.NormalizeProvider(settings.Provider),
            "LorraNor Cloud",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-blank BaseUrl wins after trimming; without one, both remaining branches throw, with a
    /// separate message for the built-in cloud provider.
    /// </summary>
    private static string ResolveEmbeddingBaseUrl(EmbeddingSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            return settings.BaseUrl.Trim();
        }

        if (string.Equals(
                EmbeddingProviderFactory.NormalizeProvider(settings.Provider),
                "LorraNor Cloud",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "LorraNor Cloud settings are supplied by the licensed secrets service.");
        }

        throw new InvalidOperationException(
            "Custom embedding providers need an embedding base URL.");
    }

    /// <summary>
    /// Checks run in order: null project, portable-copy guard, then missing project folder.
    /// </summary>
    private static void RequireProject(FenviTiaProject project)
    {
        if (project is null)
        {
            throw new ArgumentNullException(nameof(project));
        }
        RequireWritableSourceProject(project);

        if (string.IsNullOrWhiteSpace(project.ProjectFolder))
        {
            throw new InvalidOperationException("Project folder is missing.");
        }
    }

    private static void RequireWritableSourceProject(FenviTiaProject project)
    {
        // Only imported portable copies are blocked; a null project passes because of the
        // null-conditional access.
        if (project?.Portable?.Enabled == true && project.Portable.Imported)
        {
            throw new InvalidOperationException(
                "This is a portable project copy. Its prepared documents and search data are ready to use. " +
                "Receive a published update from the owner to change the document collection; re-ingestion and " +
                "source-file changes are disabled on this copy.");
        }
    }

    /// <summary>
    /// Only portable-enabled projects take the lock; others get null, which a using statement
    /// accepts.
    /// </summary>
    private static IDisposable? AcquirePortableSourceLock(
        FenviTiaProject project,
        CancellationToken cancellationToken = default) =>
        project?.Portable?.Enabled == true
            ? PortableProjectLocalLock.Acquire(project.ProjectFolder, cancellationToken)
            : null;
    public async Task AcceptFleetPreparedTextAsync(FenviTiaProject project,ProjectAsset asset,FleetJob job,string verifiedTextPath,Action revalidate,CancellationToken token=default)
        {
        // The revalidate callback is invoked again before each commit point, so a change in
        // permission or job state aborts the acceptance before the next write.
        RequireProject(project);
        revalidate();
        // Delegated results are refused when the project is not owned on this device, has
        // redaction enabled, or is locally protected.
        if (!DeviceProjectOwnership.IsLocallyOwned(project)||
            project.Redaction?.Enabled==true||
            LocalRedactionVisibility.IsProtected(project.ProjectFolder))
            throw new FleetFault("fleet_permission_revoked","This project cannot accept delegated preparation.");
        // The job must target the asset's current revision and carry a 32-character hex id, which
        // also keeps the id usable as one folder name.
        if (asset.Id!=job.AssetId||asset.CurrentRevisionId!=job.RevisionId||job.JobId.Length!=32||!job.JobId.All(char.IsAsciiHexDigit))
            throw new FleetFault("fleet_stale","The prepared result no longer matches this asset.");
        var folder=Path.Combine(project.ProjectFolder,".lorranor","fleet-results",job.JobId);
        FleetSettingsStore.RejectLinks(folder);
        Directory.CreateDirectory(folder);
        var text=Path.Combine(folder,"prepared.txt");
        var receiptPath=Path.Combine(folder,"accepted.json");
        var resultHash=FleetSettingsStore.HashFile(verifiedTextPath);
        // An existing receipt means this job was already accepted; the copy is skipped and the
        // stored receipt is checked instead, so repeating the call with the same result succeeds
        // without rewriting.
        if(!File.Exists(receiptPath))
        {
            // The text is copied to a .pending file and then moved over prepared.txt, so the final
            // file is replaced in one step; on non-Windows systems the staged copy is restricted
            // to owner read and write first.
            var pending=text+".pending";
            File.Copy(verifiedTextPath,pending,true);
            if(!OperatingSystem.IsWindows())File.SetUnixFileMode(pending,UnixFileMode.UserRead|UnixFileMode.UserWrite);
            token.ThrowIfCancellationRequested();
            revalidate();
            File.Move(pending,text,true);
            FleetSettingsStore.WriteAtomic(receiptPath,new FleetAcceptedReceipt
            {
            JobId=job.JobId,AttemptId=job.AttemptId,InputHash=job.InputHash,ResultHash=resultHash
            });
        }
        var receipt=System.Text.Json.JsonSerializer.Deserialize<FleetAcceptedReceipt>(
            File.ReadAllText(receiptPath),FleetSettingsStore.Json)??
            throw new InvalidDataException("Missing accepted result receipt.");
        // Any difference in job id, attempt, input hash or result hash, or a prepared.txt that no
        // longer hashes to this result, is reported as a conflicting accepted result.
        if(receipt.JobId!=job.JobId||receipt.AttemptId!=job.AttemptId||
            !FleetSettingsStore.HashEquals(receipt.InputHash,job.InputHash)||
            !FleetSettingsStore.HashEquals(receipt.ResultHash,resultHash)||
            !FleetSettingsStore.HashEquals(
            FleetSettingsStore.HashFile(text),resultHash))
            throw new FleetFault(
                "fleet_result_conflict",
                "Another result was already accepted for this job.");
        token.ThrowIfCancellationRequested();revalidate();
        var assets=new ProjectAssetService(project.ProjectFolder);
        var processing=assets.GetProcessingPath(asset);
        // Size and hash come from the job rather than from reading the source, and the record
        // points at the accepted prepared text.
        var record=new ProcessedFileRecord
        {
        SourcePath=asset.SourcePath,RelativePath=Path.Combine("_assets",asset.Id,asset.CurrentRevisionId,asset.Name),
        FileType=Path.GetExtension(asset.Name).TrimStart('.').ToUpperInvariant(),SourceBytes=job.TotalBytes,
        SourceSha256=job.InputHash,PreparedTextPath=text,Status="Processed",ProcessedAtUtc=DateTime.UtcNow
        };
        // The previous state record and the raw manifest bytes are captured before any change so
        // the catch block can restore both.
        var previousState=_state.GetFile(project, asset.SourcePath);
        var manifestPath = GetPreparedManifestPath(project);
        var previousManifest = File.Exists(manifestPath)
            ? File.ReadAllBytes(manifestPath)
            : null;
        try
        {
            _state.MarkPrepared(project,record,processing);
            // An existing manifest is patched; otherwise a new one is created with run id "fleet-"
            // plus the job id.
            var manifest = File.Exists(manifestPath)
                ? LoadPreparedManifest(project)
                : new PreparedFileManifest
                {
                    RunId = "fleet-" + job.JobId,
                    ProjectId = project.ProjectId,
                    ProjectName = project.Name,
                    ProjectFolder = project.ProjectFolder,
                    SourceFolder = project.SourceFolder,
                    SourceFolders = FenviTiaProjectSources.Get(project).ToList(),
                    StartedAtUtc = DateTime.UtcNow
                };
            // Any earlier entry for the same source is removed first, so the manifest holds one
            // entry per asset.
            manifest.Files.RemoveAll(
                file => ProjectAssetService.PathComparer.Equals(file.SourcePath, asset.SourcePath));
            manifest.Files.Add(record);
            manifest.FinishedAtUtc = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
            // The manifest is written as UTF-8 without BOM to a temporary file and moved over the
            // real one.
            var temporaryManifest = manifestPath + ".fleet.tmp";
            await File.WriteAllTextAsync(
                    temporaryManifest,
                    JsonConvert.SerializeObject(manifest, Formatting.Indented),
                    new UTF8Encoding(false),
                    token)
                .ConfigureAwait(false);
            File.Move(temporaryManifest, manifestPath, true);
            revalidate();
            // Queues a full rebuild with scope "*", due three seconds from now.
            new FenviTiaIndexQueueStore(_registry).Enqueue(
                project,
                "*",
                "FullRebuild",
                DateTime.UtcNow.AddSeconds(3),
                3,
                "",
                false);
        }
        catch
        {
            // Any failure, cancellation included, restores the previous state record and manifest
            // bytes, or deletes a manifest this call created; prepared.txt and the receipt stay,
            // so a retry passes through the receipt check.
            _state.RestoreFleetPreparedFile(project, asset.SourcePath, previousState);
            if (previousManifest is not null)
            {
                File.WriteAllBytes(manifestPath, previousManifest);
            }
            else if (File.Exists(manifestPath))
            {
                File.Delete(manifestPath);
            }
            throw;
        }
        }
    /// <summary>
    /// Review decisions are stored as project-decisions.json in the review evidence folder.
    /// </summary>
    private static string ProtectionReviewStorePath(FenviTiaProject project) =>
        Path.Combine(LocalRedactionReviewEvidence.GetFolder(project), "project-decisions.json");

    /// <summary>
    /// A missing file or a JSON null yields an empty store.
    /// </summary>
    private static ProtectionReviewStore ReadProtectionReviewStore(FenviTiaProject project) =>
        File.Exists(ProtectionReviewStorePath(project))
            ? JsonConvert.DeserializeObject<ProtectionReviewStore>(
                File.ReadAllText(ProtectionReviewStorePath(project))) ?? new ProtectionReviewStore()
            : new ProtectionReviewStore();

    private static void WriteProtectionReviewStore(FenviTiaProject project, ProtectionReviewStore store)
    {
        // Only the newest 40 history entries are kept; with 45 entries the first 5 are removed.
        if (store.History.Count > 40)
        {
            store.History.RemoveRange(0, store.History.Count - 40);
        }
        LocalRedactionReviewEvidence.Write(ProtectionReviewStorePath(project), store);
    }

    /// <summary>
    /// Deep copy by JSON round trip; only members the serializer handles are carried over.
    /// </summary>
    private static T ProtectionCopy<T>(T value) =>
        JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;

    /// <summary>
    /// Lists findings whose evidence is current: the state's redaction hash and policy fingerprint
    /// must match the source and current policy, the evidence file must exist and agree, and its
    /// receipt stamp must match the state's metadata.
    /// </summary>
    private List<ProtectionOccurrence> ProtectionOccurrences(FenviTiaProject project)
    {
        var occurrences = new List<ProtectionOccurrence>();
        var protection = LocalRedactionProtection.PolicyFingerprint(project);
        foreach (var state in _state.ListFiles(project))
        {
            if (state.Redaction.SourceSha256 != state.SourceSha256 || state.Redaction.PolicyFingerprint != protection)
            {
                continue;
            }
            var path = LocalRedactionReviewEvidence.GetPath(project, state.SourcePath);
            if (!File.Exists(path))
            {
                continue;
            }
            var evidence = JsonConvert.DeserializeObject<LocalRedactionPrivateEvidence>(File.ReadAllText(path));
            if (evidence is null || evidence.SourceSha256 != state.SourceSha256 || evidence.PolicyFingerprint != protection)
            {
                continue;
            }
            var key = LocalRedactionReviewEvidence.GetKey(project);
            var publicReceipt = state.ExtractedMetadataJson;
            // The stamp covers the whole public receipt, so if the extracted metadata changed
            // after the evidence was written, that file's findings are left out.
            if (!LocalRedactionReviewEvidence.Matches(evidence.ReceiptStamp, LocalRedactionReviewEvidence.Stamp(
                key, state.SourceSha256, protection, "public-receipt", 0, publicReceipt.Length, publicReceipt)))
            {
                continue;
            }
            foreach (var finding in state.Redaction.Findings)
            {
                // Findings without both a group and a match entry in the evidence are skipped.
                if (!evidence.Groups.TryGetValue(finding.Id, out var group) ||
                    !evidence.Matches.ContainsKey(finding.Id))
                {
                    continue;
                }
                occurrences.Add(new ProtectionOccurrence(state, finding, evidence, group));
            }
        }
        return occurrences;
    }

    /// <summary>
    /// Each occurrence becomes [path, hash, finding id, match]; the tuples are sorted by their
    /// joined text before stamping, so the result does not depend on input order.
    /// </summary>
    private static string MatchRevision(byte[] key, IEnumerable<ProtectionOccurrence> occurrences) =>
        LocalRedactionReviewEvidence.Stamp(
            key,
            "",
            "",
            "group-revision",
            0,
            0,
            JsonConvert.SerializeObject(occurrences
                .Select(o => new[] { o.State.SourcePath, o.State.SourceSha256, o.Finding.Id, o.Evidence.Matches[o.Finding.Id] })
                .OrderBy(o => string.Join("|", o), StringComparer.Ordinal)));

    /// <summary>
    /// Combines the match revision with the serialized review store under the current policy
    /// fingerprint, so a change to occurrences, decisions or policy gives a different revision.
    /// </summary>
    private string ProtectionRevision(
        FenviTiaProject project,
        List<ProtectionOccurrence> occurrences,
        ProtectionReviewStore store) =>
        LocalRedactionReviewEvidence.Stamp(
            LocalRedactionReviewEvidence.GetKey(project),
            "",
            LocalRedactionProtection.PolicyFingerprint(project),
            "inbox-revision",
            0,
            0,
            JsonConvert.SerializeObject(new { MatchRevision = MatchRevision(LocalRedactionReviewEvidence.GetKey(project), occurrences), store }));

    /// <summary>
    /// Primary when the finding's artifact path before '#' equals the prepared text path relative
    /// to the project with forward slashes; project "/p", prepared "/p/out/a.txt" and artifact
    /// "out/a.txt#12" match.
    /// </summary>
    private static bool IsPrimaryProtectionOccurrence(
        FenviTiaProject project,
        ProtectionOccurrence occurrence) =>
        !string.IsNullOrWhiteSpace(occurrence.State.PreparedTextPath) &&
        string.Equals(
            occurrence.Finding.ArtifactRelativePath.Split('#', StringSplitOptions.None)[0],
            Path.GetRelativePath(project.ProjectFolder, occurrence.State.PreparedTextPath).Replace('\\', '/'),
            StringComparison.Ordinal);

    /// <summary>
    /// Per source file, primary occurrences are counted, or all of them when none is primary; a
    /// file with three occurrences (one primary) plus a file with two (none primary) gives 1 + 2 =
    /// 3.
    /// </summary>
    private static int ProtectionDisplayCount(
        FenviTiaProject project,
        IEnumerable<ProtectionOccurrence> occurrences) =>
        occurrences.GroupBy(o => o.State.SourcePath, ProjectAssetService.PathComparer)
            .Sum(group =>
            {
                var primary = group.Count(o => IsPrimaryProtectionOccurrence(project, o));
                return primary > 0 ? primary : group.Count();
            });
}
