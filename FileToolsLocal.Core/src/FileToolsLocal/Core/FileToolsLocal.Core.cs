/*
 * Coordinates a project's tracked source files across the asset catalog, the per-file state store,
 * the local vector JSONL file, generated outputs under the prepared, metadata and ocr folders, and
 * the indexing queue. Most entry points that change sources take the portable source lock and
 * apply pending asset undo first, then delegate to ProjectAssetService and the state store, and
 * finally queue reconcile or delete jobs. Before a commit, CaptureAssetUndo serializes file
 * states, vector records and backups of generated outputs. RecoverAssetUndo replays records of
 * that shape found on undone catalog operations and then flags them applied. Retirement always
 * backs up a generated file before deleting it.
 */
using PDFExtractor;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ClosedXML.Excel;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

namespace FileToolsLocal.Core
{
    public sealed partial class FenviTiaWorkflowService
    {
        private readonly FenviTiaRegistryService _registry;
        /// <summary>
        /// State store built from the same registry in the constructor; it holds the per-source
        /// ProjectFileState records that every workflow here reads and rewrites.
        /// </summary>
        private readonly FenviTiaStateStore _state;
        private readonly string? _workLeaseRoot;

        public Action? BeforeIndexCommit { get; set; }

        public FenviTiaWorkflowService(
            FenviTiaRegistryService registry,
            string? workLeaseRoot = null)
        {
            _registry = registry;
            _workLeaseRoot = workLeaseRoot;
            _state = new FenviTiaStateStore(registry);
        }

        public List<ProjectFileState> ScanProjectFiles(
            FenviTiaProject project,
            CancellationToken cancellationToken = default)
        {
            // Blocks the calling thread until the asynchronous scan finishes, so it inherits every
            // step and lock of ScanProjectFilesAsync.
            return ScanProjectFilesAsync(project, cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<List<ProjectFileState>> ScanProjectFilesAsync(
            FenviTiaProject project,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            LocalRedactionProtection.WritePolicy(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            // Any pending undo is applied before sources are adopted, so adoption and the scan
            // start from the restored states; the lock taken above stays held until the method
            // returns because the using declaration disposes it there.
            RecoverAssetUndo(project);
            // Adoption is given relocation candidates as well, while the list handed to
            // ScanAndUpdate at the next step excludes them.
            await RetainFolderSourcesAsync(project, cancellationToken).ConfigureAwait(false);
            string[] sourcePaths = GetSupportedSourceFiles(project, includeRelocationCandidates: false);
            return _state.ScanAndUpdate(project, sourcePaths, GetAssetContentPaths(project));
        }

        private async Task RetainFolderSourcesAsync(FenviTiaProject project, CancellationToken cancellationToken)
        {
            ProjectAssetService assetService = new(project.ProjectFolder);
            // Each stored file state is copied into an adoption record, so the asset service
            // receives current asset ids, revisions, hashes, statuses and prepared text paths
            // without touching the state store.
            IEnumerable<ProjectAssetAdoptionState> existing = _state.ListFiles(project).Select(state =>
                new ProjectAssetAdoptionState
                {
                    SourcePath = state.SourcePath,
                    AssetId = state.AssetId,
                    AssetRevisionId = state.AssetRevisionId,
                    SourceSha256 = state.SourceSha256,
                    Status = state.Status,
                    PreparedTextPath = state.PreparedTextPath
                });
            // The last argument is the set of roots: the project's configured sources plus the
            // cloud-sources folder inside the project folder.
            await assetService.AdoptFolderSourcesAsync(
                GetSupportedSourceFiles(project, includeRelocationCandidates: true),
                existing,
                cancellationToken,
                FenviTiaProjectSources.Get(project).Append(Path.Combine(project.ProjectFolder, "cloud-sources"))).ConfigureAwait(false);
            // The refresh result is discarded here.
            _ = await assetService.RefreshTrackedAsync(cancellationToken).ConfigureAwait(false);
        }

        public List<ProjectFileState> ListProjectFiles(FenviTiaProject project)
        {
            // Imported portable projects take their list from PortableProjectFiles and skip the
            // catalog enrichment below.
            if (project?.Portable?.Enabled == true && project.Portable.Imported)
                return PortableProjectFiles.List(project, _state.ListFiles(project));

            List<ProjectFileState> files = _state.ListFiles(project);
            // The catalog is read once and then searched for each state, so the work grows with
            // the number of files times the number of assets.
            ProjectAssetCatalog assets = new ProjectAssetService(project.ProjectFolder).GetCatalog();
            foreach (ProjectFileState state in files)
            {
                // Removed assets are ignored, paths match under the asset service's comparer, and
                // the first live match wins if several share a path.
                ProjectAsset? asset = assets.Assets.FirstOrDefault(e =>
                    !e.IsRemoved && ProjectAssetService.PathComparer.Equals(e.SourcePath, state.SourcePath));
                if (asset is not null)
                {
                    state.AssetId = asset.Id;
                    state.AssetRevisionId = asset.CurrentRevisionId;
                    state.OriginalSourceUnavailable = asset.SourceUnavailable;
                    // Single throws when the current revision id is absent from the asset's
                    // revisions or appears more than once.
                    ProjectAssetRevision revision = asset.Revisions
                        .Single(revision => revision.Id == asset.CurrentRevisionId);
                    state.OriginalDeviceName = revision.DeviceName;
                    state.OriginalSourcePath = revision.SourcePath;
                }
                else if (state.Status != "Removed")
                {
                    // A state without a live asset counts as its own original; a Removed state
                    // with no asset keeps whatever original fields it already had.
                    state.OriginalSourcePath = state.SourcePath;
                    // Availability is checked on disk at call time, so the flag only reflects the
                    // moment of listing.
                    state.OriginalSourceUnavailable = !File.Exists(state.SourcePath);
                }
            }
            return files;
        }

        public async Task<List<ProjectAssetCandidate>> PreviewAssetsAsync(
            FenviTiaProject project,
            IEnumerable<ProjectAssetSelection> selections,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            List<ProjectAssetCandidate> candidates =
                await new ProjectAssetService(project.ProjectFolder)
                    .PreviewAsync(selections, cancellationToken)
                    .ConfigureAwait(false);
            // Only candidates without an earlier error are checked, so an error already set by the
            // asset service is never replaced by the processing-settings message.
            foreach (ProjectAssetCandidate candidate in candidates)
                if (candidate.Error is null && !ShouldProcess(project, candidate.SourcePath))
                    candidate.Error = "This file type is unsupported or disabled in the project's processing settings.";
            return candidates;
        }

        public async Task<ProjectAssetBatchResult> CommitAssetsAsync(
            FenviTiaProject project,
            IEnumerable<ProjectAssetDecision> decisions,
            CancellationToken cancellationToken = default,
            IEnumerable<ProjectAssetWatch>? watches = null)
        {
            RequireProject(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            RecoverAssetUndo(project);
            ProjectAssetService assetService = new(project.ProjectFolder);
            List<ProjectAssetDecision> requestedDecisions = decisions.ToList();
            // Only Replace and Remove decisions are filtered through ShouldProcess; any other
            // action passes regardless of file type.
            List<ProjectAssetDecision> rejected = requestedDecisions
                .Where(decision => decision.Action is ProjectAssetAction.Replace or ProjectAssetAction.Remove)
                .Where(decision => !ShouldProcess(project, decision.SourcePath))
                .ToList();
            // Except keeps the order but yields each decision once, so decisions that compare
            // equal collapse into one.
            List<ProjectAssetDecision> acceptedDecisions = requestedDecisions.Except(rejected).ToList();
            // This query is deferred and runs inside CaptureAssetUndo, before CommitAsync, so an
            // existing asset id resolves to the path the catalog held before the change. For
            // example, a Replace of asset A cataloged at old.pdf with decision path new.pdf
            // captures old.pdf, while an unknown id falls back to new.pdf.
            IEnumerable<string> undoPaths = acceptedDecisions
                .Where(decision => decision.Action != ProjectAssetAction.Skip)
                .Select(decision => decision.ExistingAssetId is null
                    ? decision.SourcePath
                    : assetService.GetCatalog().Assets
                        .SingleOrDefault(asset => asset.Id == decision.ExistingAssetId)
                        ?.SourcePath is string sourcePath
                      ? sourcePath
                      : decision.SourcePath);
            // The serialized undo record, not a bare id, is what CommitAsync receives under its
            // undoOperationId argument.
            string undoOperationId = CaptureAssetUndo(project, undoPaths);
            ProjectAssetBatchResult result = await assetService.CommitAsync(
                acceptedDecisions,
                cancellationToken,
                watches,
                undoOperationId).ConfigureAwait(false);
            // Rejected decisions are appended after the commit with the unsupported-type error, so
            // the single outcome list covers every requested decision.
            foreach (ProjectAssetDecision decision in rejected)
                result.Outcomes.Add(new ProjectAssetOutcome
                {
                    SourcePath = decision.SourcePath,
                    Action = decision.Action,
                    Error = "This file type is unsupported or disabled in the project's processing settings."
                });
            // Each successful removal is mirrored outside the catalog: vector records, file state,
            // a queued Delete job and generated outputs.
            foreach (ProjectAssetOutcome outcome in result.Outcomes.Where(outcome =>
                outcome.Succeeded && outcome.Action == ProjectAssetAction.Remove))
            {
                // Single requires the removed asset to still be listed in the catalog after the
                // commit, and the catalog path is used rather than the decision path.
                string source = assetService.GetCatalog().Assets.Single(asset => asset.Id == outcome.AssetId).SourcePath;
                await RemoveLocalVectorRecordsAsync(project, source, cancellationToken).ConfigureAwait(false);
                // The state is read before MarkDeleted so its generated paths are still known for
                // the retirement below.
                ProjectFileState? previousFile = _state.GetFile(project, source);
                _state.MarkDeleted(project, source);
                // The retry limit falls back to 5 when the project has no automatic-indexing
                // settings.
                new FenviTiaIndexQueueStore(_registry).Enqueue(
                    project,
                    source,
                    "Delete",
                    DateTime.UtcNow,
                    project.AutomaticIndexing?.MaxRetryAttempts ?? 5);
                // With no current state nothing is retained, so every existing generated file of
                // the previous state is backed up and deleted.
                RetireGeneratedFiles(project, previousFile, null);
            }
            QueueAssetReconcile(project);
            return result;
        }

        public async Task<string> UndoAssetsAsync(
            FenviTiaProject project,
            string? operationId = null,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            ProjectAssetService assetService = new(project.ProjectFolder);
            // UndoAsync reverses the catalog side and returns the id it undid; the recovery call
            // after it then restores file states, vectors and artifacts for that now-undone
            // operation.
            string undoneOperationId = await assetService.UndoAsync(operationId, cancellationToken)
                .ConfigureAwait(false);
            RecoverAssetUndo(project);
            // With redaction enabled, the redaction index is invalidated with force after every
            // undo.
            if (project.Redaction?.Enabled == true)
                InvalidateStaleRedactionIndex(project, force: true);
            QueueAssetReconcile(project);
            return undoneOperationId;
        }

        private string CaptureAssetUndo(
            FenviTiaProject project,
            IEnumerable<string> paths)
        {
            // Files maps each normalized, distinct path to its current state, which can be null
            // for an untracked path; that null is kept and later handed to RestoreFile.
            AssetWorkflowUndo undo = new();
            foreach (string path in paths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(ProjectAssetService.NormalizePath)
                .Distinct(ProjectAssetService.PathComparer))
                undo.Files[path] = _state.GetFile(project, path);
            // Vector records are read one JSON object per non-blank line; a missing file leaves
            // the vector list empty.
            string vectorFile = Path.Combine(GetLocalVectorFolder(project), "chunks.local.jsonl");
            if (File.Exists(vectorFile))
            {
                foreach (string line in File.ReadLines(vectorFile).Where(line => !string.IsNullOrWhiteSpace(line)))
                {
                    JObject record = JObject.Parse(line);
                    // A record belongs to a captured path when its metadata.source_path equals the
                    // path under the asset comparer, or equals the path's ProtectedSourceKey
                    // exactly.
                    if (undo.Files.Keys.Any(source => ProjectAssetService.PathComparer.Equals(
                        source,
                        record["metadata"]?["source_path"]?.Value<string>() ?? "") ||
                        ProtectedSourceKey(source) == record["metadata"]?["source_path"]?.Value<string>()))
                        undo.Vectors.Add(record);
                }
            }
            if (undo.Vectors.Count > 0)
            {
                // The backup is content-addressed: its name is the SHA-256 of the serialized
                // records, so an identical set is written once and later checked against the same
                // hash.
                string vectorJson = JsonConvert.SerializeObject(undo.Vectors);
                undo.VectorBackupSha256 = HashUtils.ComputeSha256(vectorJson);
                undo.VectorBackupRelativePath = Path.Combine(
                    "asset-recovery",
                    "vectors",
                    undo.VectorBackupSha256 + ".json");
                string vectorBackup = Path.Combine(GetProjectInternalFolder(project), undo.VectorBackupRelativePath!);
                Directory.CreateDirectory(Path.GetDirectoryName(vectorBackup)!);
                if (!File.Exists(vectorBackup))
                {
                    // Writing a uniquely named temporary file, flushing it to disk and then moving
                    // it keeps a partial write from ever appearing under the final name.
                    string temporaryBackup = vectorBackup + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (FileStream stream = new(
                        temporaryBackup,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes(vectorJson);
                        stream.Write(bytes);
                        stream.Flush(true);
                    }
                    File.Move(temporaryBackup, vectorBackup, overwrite: true);
                }
                // Records are cleared after the backup, so the returned JSON carries only the
                // backup path and hash; RecoverAssetUndo reloads the records from the file.
                undo.Vectors.Clear();
            }
            // Null states add no artifacts; each generated file still on disk is mapped to the
            // path of its backup copy.
            foreach (ProjectFileState state in undo.Files.Values.Where(state => state is not null))
                foreach (string artifact in GetGeneratedPaths(state).Where(File.Exists))
                    undo.Artifacts[artifact] = BackupGeneratedFile(project, artifact);
            return JsonConvert.SerializeObject(undo);
        }

        private void RecoverAssetUndo(FenviTiaProject project)
        {
            ProjectAssetService assets = new(project.ProjectFolder);
            // Only operations that the catalog has marked undone, whose workflow side is not yet
            // applied and which carry an undo record, are processed.
            foreach (ProjectAssetOperation operation in assets.GetCatalog().Operations
                .Where(operation => operation.Undone && !operation.WorkflowUndoApplied &&
                    !string.IsNullOrWhiteSpace(operation.WorkflowUndoJson)))
            {
                AssetWorkflowUndo undo = JsonConvert.DeserializeObject<AssetWorkflowUndo>(operation.WorkflowUndoJson!)
                    ?? throw new InvalidDataException("The asset Undo recovery record is invalid.");
                if (undo.VectorBackupRelativePath is not null)
                {
                    // The stored relative path is resolved and must stay under
                    // asset-recovery/vectors, and the file's hash must match the captured one,
                    // before its records are used; either check failing throws.
                    string path = Path.GetFullPath(Path.Combine(
                        GetProjectInternalFolder(project),
                        undo.VectorBackupRelativePath));
                    if (!IsPathInside(Path.Combine(GetProjectInternalFolder(project), "asset-recovery", "vectors"), path))
                        throw new InvalidDataException("The asset recovery vector path is invalid.");
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    if (HashUtils.ComputeSha256(text) != undo.VectorBackupSha256)
                        throw new InvalidDataException("The asset recovery vector backup failed verification.");
                    undo.Vectors = JsonConvert.DeserializeObject<List<JObject>>(text)
                        ?? throw new InvalidDataException("The asset recovery vectors are invalid.");
                }
                // Outputs listed by the current state but not by the captured state are backed up
                // and deleted; a captured null state retires every current output.
                foreach (KeyValuePair<string, ProjectFileState?> file in undo.Files)
                    RetireGeneratedFiles(project, _state.GetFile(project, file.Key), file.Value);
                // Each artifact must point into a generated folder and its backup must lie under
                // asset-recovery; the backup is then copied back over whatever file is there.
                foreach (KeyValuePair<string, string> artifact in undo.Artifacts)
                {
                    if (!IsGeneratedPath(project, artifact.Key) ||
                        !IsPathInside(Path.Combine(GetProjectInternalFolder(project), "asset-recovery"), artifact.Value))
                        throw new InvalidDataException("The asset recovery artifact path is invalid.");
                    Directory.CreateDirectory(Path.GetDirectoryName(artifact.Key)!);
                    File.Copy(artifact.Value, artifact.Key, overwrite: true);
                }
                // The vector JSONL is rewritten for the captured paths with the restored records,
                // blocking on the async call.
                UpdateLocalVectorJsonlAsync(
                    project,
                    undo.Vectors,
                    undo.Files.Keys.ToList(),
                    CancellationToken.None).GetAwaiter().GetResult();
                // Each path gets back its captured state together with the restored records whose
                // source_path matches it by comparer or by protected key.
                foreach (KeyValuePair<string, ProjectFileState?> item in undo.Files)
                    _state.RestoreFile(project, item.Key, item.Value, undo.Vectors
                        .Where(record => ProjectAssetService.PathComparer.Equals(
                            record["metadata"]?["source_path"]?.Value<string>(),
                            item.Key) ||
                            record["metadata"]?["source_path"]?.Value<string>() == ProtectedSourceKey(item.Key))
                        .Select(record => record.ToObject<ChunkRecord>()!)
                        .ToList());
                // Marking the operation applied comes last, so if any step above throws, the
                // operation stays pending and the next recovery pass repeats it.
                assets.MarkWorkflowUndoAppliedAsync(operation.Id).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Null, blank and duplicate paths are dropped, so callers can compare and back up the
        /// result without further checks.
        /// </summary>
        private static IEnumerable<string> GetGeneratedPaths(ProjectFileState? state) =>
            state is null
                ? Array.Empty<string>()
                : new[]
                {
                    state.PreparedTextPath,
                    state.MarkdownPath,
                    state.MetadataJsonPath,
                    state.OcrTextPath,
                    state.OcrJsonPath
                }.Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(ProjectAssetService.PathComparer)!;

        /// <summary>
        /// True only for paths inside the project's prepared, metadata or ocr folder; backups,
        /// artifact restores and failed-output deletes in this class all pass through this check.
        /// </summary>
        private static bool IsGeneratedPath(FenviTiaProject project, string path) =>
            new[] { "prepared", "metadata", "ocr" }.Any(folder =>
                IsPathInside(Path.Combine(project.ProjectFolder, folder), path));

        private string BackupGeneratedFile(FenviTiaProject project, string path)
        {
            // Throws rather than skipping, so RetireGeneratedFiles stops before deleting a path
            // outside the output folders.
            if (!IsGeneratedPath(project, path))
                throw new InvalidDataException("A generated artifact is outside the project output folders.");
            // Backups are grouped by a hash of the artifact's full path and named by a hash of its
            // content plus the original extension: prepared/a.txt goes to a folder named after the
            // path hash, as the content hash followed by .txt, so each distinct content of one
            // path is stored once.
            string directory = Path.Combine(
                GetProjectInternalFolder(project),
                "asset-recovery",
                HashUtils.ComputeSha256(path));
            Directory.CreateDirectory(directory);
            string backup = Path.Combine(directory, HashUtils.ComputeFileSha256(path) + Path.GetExtension(path));
            // An existing backup of the same content is reused as it is.
            if (!File.Exists(backup))
            {
                string temporaryBackup = backup + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new(
                    temporaryBackup,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                }
                File.Move(temporaryBackup, backup, overwrite: true);
            }
            return backup;
        }

        private void RetireGeneratedFiles(
            FenviTiaProject project,
            ProjectFileState? previous,
            ProjectFileState? current = null)
        {
            // Paths the current state still lists are kept; with current null, nothing is
            // retained.
            HashSet<string> retained = GetGeneratedPaths(current).ToHashSet(ProjectAssetService.PathComparer);
            foreach (string path in GetGeneratedPaths(previous).Where(path =>
                !retained.Contains(path)).Where(File.Exists))
            {
                // The backup comes first; if it throws, the file is left in place.
                BackupGeneratedFile(project, path);
                File.Delete(path);
            }
        }

        private static void DeleteFailedPreparation(
            FenviTiaProject project,
            ProcessedFileRecord failed,
            ProjectFileState? previous)
        {
            // Outputs still referenced by the previous state are spared, so a failed rerun does
            // not delete files of the last stored preparation.
            HashSet<string> retained = GetGeneratedPaths(previous).ToHashSet(ProjectAssetService.PathComparer);
            foreach (string path in new[]
            {
                failed.PreparedTextPath,
                failed.MarkdownPath,
                failed.MetadataJsonPath,
                failed.OcrTextPath,
                failed.OcrJsonPath
            }.Where(path => !string.IsNullOrWhiteSpace(path) && !retained.Contains(path)))
            {
                // Unlike retirement, these files are deleted without a backup, and only when they
                // lie inside a generated folder.
                if (IsGeneratedPath(project, path)) DeleteIfExists(path);
            }
        }

        public async Task MarkAssetIndexingFailedAsync(
            FenviTiaProject project,
            string sourcePath,
            string error)
        {
            // The state is read both before and after MarkIndexingFailed, so outputs that the
            // failed state no longer lists are retired.
            ProjectFileState? previous = _state.GetFile(project, sourcePath);
            _state.MarkIndexingFailed(project, sourcePath, error);
            RetireGeneratedFiles(project, previous, _state.GetFile(project, sourcePath));
            await SetAssetStatusAsync(project, sourcePath, ProjectAssetStatus.Failed, error)
                .ConfigureAwait(false);
        }

        private void QueueAssetReconcile(FenviTiaProject project)
        {
            // A full rebuild with an empty source path is queued only when redaction is on and its
            // index is not current, while the reconcile for all sources ("*") is queued every
            // time.
            if (project.Redaction?.Enabled == true && !LocalRedactionProtection.IsCurrentIndex(project))
                new FenviTiaIndexQueueStore(_registry).Enqueue(
                    project,
                    "",
                    "FullRebuild",
                    DateTime.UtcNow,
                    project.AutomaticIndexing?.MaxRetryAttempts ?? 5);
            new FenviTiaIndexQueueStore(_registry).Enqueue(
                project,
                "*",
                "Reconcile",
                DateTime.UtcNow,
                project.AutomaticIndexing?.MaxRetryAttempts ?? 5);
        }

        public void SaveDocumentUserMetadata(
            FenviTiaProject project,
            string sourcePath,
            string userMetadataJson)
        {
            RequireWritableSourceProject(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, default);
            // The texts are compared ordinally, with a missing state or value counted as "{}":
            // saving "{}" for a new file keeps the redaction review, while any other text, even
            // reformatted whitespace, invalidates it.
            if (!string.Equals(
                _state.GetFile(project, sourcePath)?.UserMetadataJson ?? "{}",
                userMetadataJson,
                StringComparison.Ordinal))
                InvalidateRedactionReviewForMetadataEdit(project, sourcePath);
            // Invalidation runs before the save, so the review is already cleared if saving then
            // fails.
            _state.SaveUserMetadata(project, sourcePath, userMetadataJson);
        }

        public Task<ChunkManifest> ReEmbedDocumentsAsync(
            FenviTiaProject project,
            Dictionary<string, string> secrets,
            IReadOnlyCollection<string> sourcePaths,
            IProgress<FileToolsProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The caller's paths go straight to chunking and embedding, with no project check,
            // lock, scan or preparation first.
            return ChunkAndEmbedProjectAsync(project, secrets, progress, cancellationToken, sourcePaths);
        }

        public async Task<ChunkManifest> RebuildAllVectorsAsync(
            FenviTiaProject project,
            Dictionary<string, string> secrets,
            IProgress<FileToolsProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            // Files need preparation when their processing source exists and they are New, Changed
            // or Failed, or when their prepared text path is blank or missing on disk.
            string[] sourcePaths = (await ScanProjectFilesAsync(project, cancellationToken).ConfigureAwait(false))
                .Where(state => File.Exists(GetProcessingSourcePath(project, state.SourcePath)))
                .Where(state => state.Status == "New" ||
                                state.Status == "Changed" ||
                                state.Status == "Failed" ||
                                string.IsNullOrWhiteSpace(state.PreparedTextPath) ||
                                !File.Exists(state.PreparedTextPath))
                .Select(state => state.SourcePath)
                .Distinct(ProjectAssetService.PathComparer)
                .ToArray();

            // Preparation is skipped entirely when no file qualifies.
            if (sourcePaths.Length > 0)
                await PrepareSpecificFilesAsync(
                    project,
                    sourcePaths,
                    progress,
                    cancellationToken);

            // The embed set is rebuilt from state after preparation: any file with its processing
            // source, prepared text or markdown on disk, minus removed ones; File.Exists is false
            // for null paths, so a state without outputs qualifies through its source alone.
            string[] indexedPaths = _state.ListFiles(project)
                .Where(state => File.Exists(GetProcessingSourcePath(project, state.SourcePath)) ||
                                File.Exists(state.PreparedTextPath) ||
                                File.Exists(state.MarkdownPath))
                .Where(state => state.Status != "Removed" && state.Status != "Removed from source")
                .Select(state => state.SourcePath)
                .Distinct(ProjectAssetService.PathComparer)
                .ToArray();

            return await ChunkAndEmbedProjectAsync(
                project,
                secrets,
                progress,
                cancellationToken,
                indexedPaths);
        }

        public async Task RemoveMissingDocumentAsync(
            FenviTiaProject project,
            string sourcePath,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            using IDisposable? portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            ProjectFileState? state = _state.GetFile(project, sourcePath);
            // Unknown paths and already removed files return without change.
            if (state is null) return;

            if (state.Status == "Removed") return;
            // The stored path replaces the argument, so later calls use the state's own spelling
            // of the path.
            sourcePath = state.SourcePath;

            ProjectAssetService assetService = new(project.ProjectFolder);
            // A missing file that the asset service has not excluded is only flagged unavailable,
            // and its vectors, state and outputs stay.
            if (!assetService.IsExcluded(sourcePath))
            {
                _state.MarkSourceUnavailable(project, sourcePath);
                return;
            }

            // Excluded files are fully removed in order: vectors, then state, then generated
            // outputs, then legacy page scratch files beside the OCR text; no Delete job is queued
            // here.
            await RemoveLocalVectorRecordsAsync(project, sourcePath, cancellationToken);
            _state.MarkDeleted(project, sourcePath);
            RetireGeneratedFiles(project, state);
            PdfScratchCleanup.RemoveLegacyPages(GetProjectOutputFolder(project, "ocr"), state.OcrTextPath);
        }
    }
}
