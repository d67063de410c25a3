/*
 * Carries a project's documents through relinking, removal, preparation and chunk-and-embed
 * indexing. Every public entry point checks the project and holds a portable source lock while it
 * works on the shared per-file state in _state, the project asset catalog and project.LastRun, and
 * the runs save the project through _registry once their output is written. Preparation turns
 * selected sources into prepared files, records each outcome in a manifest written as indented
 * JSON, and writes reports. Chunk and embed first re-prepares files whose preparation no longer
 * matches the current redaction policy. It then embeds every chunk of each prepared text, writes a
 * chunk JSONL and merges local vector records before it marks sources embedded and Ready. If it
 * fails, sources whose asset revision is not yet active are marked as failed indexing.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFExtractor;

namespace FileToolsLocal.Core
{
    public sealed partial class FenviTiaWorkflowService
    {
        /// <summary>
        /// Both paths are made absolute before use, so relative or differently written inputs
        /// resolve to one form. Only the new file must exist. Vector records are rewritten before
        /// the state is relinked, so if the rewrite throws, the tracked state still points at the
        /// old path.
        /// </summary>
        public async Task RelinkDocumentAsync(FenviTiaProject project, string oldSourcePath, string newSourcePath, CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            // The using declaration keeps the lock until the method returns or throws, covering
            // both the vector rewrite and the state update.
            using var portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            oldSourcePath = Path.GetFullPath(oldSourcePath);
            newSourcePath = Path.GetFullPath(newSourcePath);
            if (!File.Exists(newSourcePath))
                throw new FileNotFoundException("Renamed source file was not found.", newSourcePath);
            await RewriteVectorSourcePathAsync(project, oldSourcePath, newSourcePath, cancellationToken);
            _state.RelinkFile(project, oldSourcePath, newSourcePath);
        }

        /// <summary>
        /// Takes one of two paths. A live catalog asset is removed through CommitAssetsAsync as a
        /// single Remove decision, and the method returns at once. Otherwise the source is added as
        /// an exclusion with a captured undo, its legacy OCR pages and local vector records are
        /// removed, its state is marked deleted and its generated files are retired.
        /// </summary>
        public async Task RemoveDocumentAsync(FenviTiaProject project, string sourcePath, IProgress<FileToolsProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            using var portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            // An untracked path throws. The stored state's SourcePath then replaces the argument,
            // so every later lookup uses the spelling the state store holds.
            var state = _state.GetFile(project, sourcePath) ?? throw new InvalidOperationException("Document is not tracked yet.");
            sourcePath = state.SourcePath;
            var assetService = new ProjectAssetService(project.ProjectFolder);
            var asset = assetService.FindBySourcePath(sourcePath);
            if (asset is not null && !asset.IsRemoved)
            {
                await CommitAssetsAsync(project, new[]
                {
                    new ProjectAssetDecision { SourcePath = sourcePath, ExistingAssetId = asset.Id, Action = ProjectAssetAction.Remove }
                }, cancellationToken).ConfigureAwait(false);
                return;
            }
            // The undo is captured before the exclusion is written, so it records the asset state
            // as it was before this removal.
            var undo = CaptureAssetUndo(project, new[] { sourcePath });
            await assetService.AddExclusionAsync(sourcePath, cancellationToken, undo).ConfigureAwait(false);
            PdfScratchCleanup.RemoveLegacyPages(GetProjectOutputFolder(project, "ocr"), state.OcrTextPath);
            // Progress starts at step 2 of 3; no step 1 is reported on this path.
            progress?.Report(new FileToolsProgress { Message = "Removing local vector records", Current = 2, Total = 3 });
            await RemoveLocalVectorRecordsAsync(project, sourcePath, cancellationToken);

            progress?.Report(new FileToolsProgress { Message = "Updating project state", Current = 3, Total = 3 });
            _state.MarkDeleted(project, sourcePath);
            // The embedding path passes the newly embedded state as the third argument; removal
            // passes null because there is no replacing state.
            RetireGeneratedFiles(project, state, null);
        }

        /// <summary>
        /// Writes the redaction policy, retains folder sources and rescans state. It then prepares
        /// only sources whose state is New, Changed or Failed; unchanged Processed files are
        /// skipped. A Failed file therefore gets retried on each run. The manifest, reports and
        /// LastRun are written only after the loop, so an exception that escapes the loop leaves
        /// the project unsaved.
        /// </summary>
        public async Task<PreparedFileManifest> PrepareProjectAsync(
            FenviTiaProject project,
            IProgress<FileToolsProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            RequireProject(project);
            LocalRedactionProtection.WritePolicy(project);
            using var portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            _registry.EnsureProjectFolders(project);
            await RetainFolderSourcesAsync(project, cancellationToken).ConfigureAwait(false);
            var runId = NewRunId();
            var manifest = new PreparedFileManifest
            {
                RunId = runId,
                ProjectId = project.ProjectId,
                ProjectName = project.Name,
                SourceFolder = project.SourceFolder,
                SourceFolders = FenviTiaProjectSources.Get(project).ToList(),
                ProjectFolder = project.ProjectFolder,
                StartedAtUtc = DateTime.UtcNow
            };

            var files = GetSupportedSourceFiles(project);
            // ToDictionary throws if two scanned items share a path under PathComparer. Keying
            // with that comparer lets the filter below find states for paths that differ only as
            // the comparer allows.
            var states = _state.ScanAndUpdate(project, files, GetAssetContentPaths(project)).ToDictionary(
                item => item.SourcePath,
                ProjectAssetService.PathComparer);
            // A file with no entry in the scan result is dropped here as well as one whose status
            // does not match.
            files = files
                .Where(path => states.TryGetValue(path, out var item) && item.Status is "New" or "Changed" or "Failed")
                .ToArray();
            for (var index = 0; index < files.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourcePath = files[index];
                progress?.Report(new FileToolsProgress
                {
                    Message = $"Preparing {Path.GetFileName(sourcePath)}",
                    Current = index + 1,
                    Total = files.Length
                });

                // Size and SHA-256 come from the processing source path rather than sourcePath, so
                // the record describes the bytes that are actually prepared.
                var record = new ProcessedFileRecord
                {
                    SourcePath = sourcePath,
                    RelativePath = GetProjectInputRelativePath(project, sourcePath),
                    FileType = GetFileKind(sourcePath),
                    SourceBytes = new FileInfo(GetProcessingSourcePath(project, sourcePath)).Length,
                    SourceSha256 = PDFExtractor.HashUtils.ComputeFileSha256(GetProcessingSourcePath(project, sourcePath)),
                    ProcessedAtUtc = DateTime.UtcNow
                };

                // One failing file does not stop the run. Its record is marked Failed with the
                // message, its partial outputs are deleted, and its asset is set Failed with
                // CancellationToken.None so that status is written even when the run is being
                // cancelled. A cancellation thrown inside PrepareOneFileAsync is also caught here.
                // The check at the top of the next iteration then stops the loop.
                try
                {
                    await PrepareOneFileAsync(project, GetProcessingSourcePath(project, sourcePath), record, cancellationToken);
                    record.Status = "Processed";
                }
                catch (Exception ex)
                {
                    record.Status = "Failed";
                    record.Error = ex.Message;
                    DeleteFailedPreparation(project, record, _state.GetFile(project, sourcePath));
                    await SetAssetStatusAsync(project, sourcePath, ProjectAssetStatus.Failed, ex.Message, CancellationToken.None).ConfigureAwait(false);
                }

                // MarkPrepared runs for both outcomes, so a Failed status reaches the state store
                // and makes the file eligible on the next run.
                _state.MarkPrepared(project, record, GetProcessingSourcePath(project, sourcePath));
                manifest.Files.Add(record);
            }

            manifest.FinishedAtUtc = DateTime.UtcNow;
            var manifestPath = GetPreparedManifestPath(project);
            // If the manifest path has no directory part, the project folder is created instead.
            // The JSON is written as UTF-8 without a byte order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath) ?? project.ProjectFolder);
            await File.WriteAllTextAsync(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false), cancellationToken);
            var reportFolder = await WriteDesktopReportsAsync(project, manifest, cancellationToken);

            // LastRun is filled and saved only after the manifest and reports are written.
            project.LastRun.LastRunId = runId;
            project.LastRun.LastStatus = "Prepared";
            project.LastRun.LastPreparedManifestPath = manifestPath;
            project.LastRun.LastReportFolder = reportFolder;
            project.LastRun.LastStartedAtUtc = manifest.StartedAtUtc;
            project.LastRun.LastFinishedAtUtc = manifest.FinishedAtUtc;
            _registry.SaveProject(project);

            return manifest;
        }

        /// <summary>
        /// Unlike PrepareProjectAsync, this method does not rescan state or check status. Every
        /// requested path that passes the filters is prepared again. In normal mode, sources are
        /// retained first and a path must be a currently supported source file. With
        /// retainedSnapshotsOnly, retention is skipped and a path only has to belong to a
        /// non-removed asset in the catalog. The chunk path uses that mode to re-prepare stale
        /// files.
        /// </summary>
        public async Task<PreparedFileManifest> PrepareSpecificFilesAsync(
            FenviTiaProject project,
            IReadOnlyCollection<string> sourcePaths,
            IProgress<FileToolsProgress>? progress = null,
            CancellationToken cancellationToken = default,
            bool copyReportsToDesktop = true,
            bool retainedSnapshotsOnly = false)
        {
            RequireProject(project);
            LocalRedactionProtection.WritePolicy(project);
            using var portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            _registry.EnsureProjectFolders(project);
            if (!retainedSnapshotsOnly)
                await RetainFolderSourcesAsync(project, cancellationToken).ConfigureAwait(false);
            var supportedFilesEnumerable = retainedSnapshotsOnly
                ? new ProjectAssetService(project.ProjectFolder).GetCatalog().Assets.Where(asset => !asset.IsRemoved).Select(asset => asset.SourcePath)
                : GetSupportedSourceFiles(project);
            var supportedFiles = new HashSet<string>(
                supportedFilesEnumerable,
                ProjectAssetService.PathComparer);
            // A null list counts as empty, which still produces and saves an empty manifest. Blank
            // paths, paths without a processing file, unsupported paths and duplicates are
            // dropped, and the rest are sorted. For example, "", "b.pdf" and "a.pdf", both
            // existing and supported, become "a.pdf" then "b.pdf".
            var files = (sourcePaths ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Where(path => File.Exists(GetProcessingSourcePath(project, path)))
                .Where(path => supportedFiles.Contains(path))
                .Distinct(ProjectAssetService.PathComparer)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var runId = NewRunId();
            var manifest = new PreparedFileManifest
            {
                RunId = runId,
                ProjectId = project.ProjectId,
                ProjectName = project.Name,
                SourceFolder = project.SourceFolder,
                SourceFolders = FenviTiaProjectSources.Get(project).ToList(),
                ProjectFolder = project.ProjectFolder,
                StartedAtUtc = DateTime.UtcNow
            };

            for (var index = 0; index < files.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourcePath = files[index];
                progress?.Report(new FileToolsProgress
                {
                    Message = $"Preparing {Path.GetFileName(sourcePath)}",
                    Current = index + 1,
                    Total = files.Length
                });

                var record = new ProcessedFileRecord
                {
                    SourcePath = sourcePath,
                    RelativePath = GetProjectInputRelativePath(project, sourcePath),
                    FileType = GetFileKind(sourcePath),
                    SourceBytes = new FileInfo(GetProcessingSourcePath(project, sourcePath)).Length,
                    SourceSha256 = PDFExtractor.HashUtils.ComputeFileSha256(GetProcessingSourcePath(project, sourcePath)),
                    ProcessedAtUtc = DateTime.UtcNow
                };

                try
                {
                    await PrepareOneFileAsync(project, GetProcessingSourcePath(project, sourcePath), record, cancellationToken);
                    record.Status = "Processed";
                }
                catch (Exception ex)
                {
                    record.Status = "Failed";
                    record.Error = ex.Message;
                    DeleteFailedPreparation(project, record, _state.GetFile(project, sourcePath));
                    await SetAssetStatusAsync(project, sourcePath, ProjectAssetStatus.Failed, ex.Message, CancellationToken.None).ConfigureAwait(false);
                }

                _state.MarkPrepared(project, record, GetProcessingSourcePath(project, sourcePath));
                manifest.Files.Add(record);
            }

            manifest.FinishedAtUtc = DateTime.UtcNow;
            var manifestPath = GetPreparedManifestPath(project);
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath) ?? project.ProjectFolder);
            await File.WriteAllTextAsync(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false), cancellationToken);
            // copyReportsToDesktop is forwarded; the re-preparation from chunking passes false.
            var reportFolder = await WriteDesktopReportsAsync(project, manifest, cancellationToken, copyReportsToDesktop);

            project.LastRun.LastRunId = runId;
            // This status text is what separates a targeted run from a full PrepareProjectAsync
            // run in LastRun.
            project.LastRun.LastStatus = "Prepared OCR Suggested";
            project.LastRun.LastPreparedManifestPath = manifestPath;
            project.LastRun.LastReportFolder = reportFolder;
            project.LastRun.LastStartedAtUtc = manifest.StartedAtUtc;
            project.LastRun.LastFinishedAtUtc = manifest.FinishedAtUtc;
            _registry.SaveProject(project);

            return manifest;
        }

        /// <summary>
        /// Wraps the core run so a failure can mark assets before the exception is rethrown.
        /// Marking happens only for a project with a folder whose portable mode is disabled or not
        /// imported. It covers the given filter, or else every source whose state is Processed. A
        /// source is marked only when its asset's current and active revision ids differ. With no
        /// asset both are null, so nothing is marked.
        /// </summary>
        public async Task<ChunkManifest> ChunkAndEmbedProjectAsync(
            FenviTiaProject project,
            Dictionary<string, string> secrets,
            IProgress<FileToolsProgress>? progress = null,
            CancellationToken cancellationToken = default,
            IReadOnlyCollection<string>? sourcePathFilter = null)
        {
            try
            {
                return await ChunkAndEmbedProjectCoreAsync(project, secrets, progress, cancellationToken, sourcePathFilter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (project is not null && !string.IsNullOrWhiteSpace(project.ProjectFolder)
                    && (!(project.Portable?.Enabled ?? false) || !project.Portable.Imported))
                {
                    // The ?? binds after the whole LINQ chain, so ToList applies only to the state
                    // branch; the caller's filter is used as given.
                    foreach (var sourcePath in sourcePathFilter ?? _state.ListFiles(project)
                        .Where(state => state.Status == "Processed")
                        .Select(state => state.SourcePath)
                        .ToList())
                    {
                        var asset = new ProjectAssetService(project.ProjectFolder).FindBySourcePath(sourcePath);
                        if (asset?.CurrentRevisionId != asset?.ActiveRevisionId)
                            await MarkAssetIndexingFailedAsync(project, sourcePath, ex.Message).ConfigureAwait(false);
                    }
                }
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        private async Task<ChunkManifest> ChunkAndEmbedProjectCoreAsync(
            FenviTiaProject project,
            Dictionary<string, string> secrets,
            IProgress<FileToolsProgress>? progress,
            CancellationToken cancellationToken,
            IReadOnlyCollection<string>? sourcePathFilter)
        {
            RequireProject(project);
            using var portableSourceLock = AcquirePortableSourceLock(project, cancellationToken);
            // A null filter means every tracked file is considered.
            var sourceFilter = sourcePathFilter is null
                ? null
                : new HashSet<string>(sourcePathFilter, ProjectAssetService.PathComparer);
            if (project.Redaction?.Enabled == true
                && !LocalRedactionProtection.IsCurrentIndex(project))
            {
                // Never chunk or embed from an older protection policy. Use the
                // retained source snapshots for the current masked mode.
                sourceFilter = null;
            }
            // Stale sources are tracked, not removed, and prepared under a policy that is not
            // current. Failed ones are included, so they get another preparation attempt. They are
            // re-prepared from retained snapshots without copying reports to the desktop.
            var staleSources = _state.ListFiles(project)
                .Where(state => sourceFilter is null || sourceFilter.Contains(state.SourcePath))
                .Where(state => state.Status != "Removed" && state.Status != "Removed from source")
                .Where(state => !LocalRedactionProtection.IsCurrentPreparation(project, state))
                .Select(state => state.SourcePath)
                .ToArray();
            if (staleSources.Length > 0)
                await PrepareSpecificFilesAsync(project, staleSources, progress, cancellationToken,
                        copyReportsToDesktop: false, retainedSnapshotsOnly: true)
                    .ConfigureAwait(false);
            // The policy is written again and a stale index is invalidated after any
            // re-preparation, before inputs are collected, so the input filter below checks
            // against the policy in force.
            LocalRedactionProtection.WritePolicy(project);
            InvalidateStaleRedactionIndex(project);
            // Failed states are excluded here. Each remaining state contributes its prepared text
            // and markdown files when they exist, so one source can yield two inputs.
            // Deduplicating by file path keeps a single input when both paths name the same file,
            // and ordinal-ignore-case ordering gives a stable processing order.
            var preparedInputs = _state.ListFiles(project)
                .Where(state => sourceFilter is null || sourceFilter.Contains(state.SourcePath))
                .Where(state => state.Status != "Removed" && state.Status != "Removed from source" && state.Status != "Failed")
                .Where(state => LocalRedactionProtection.IsCurrentPreparation(project, state))
                .SelectMany(state => new[] { state.PreparedTextPath, state.MarkdownPath }
                    .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    .Select(path => (FilePath: path, SourcePath: state.SourcePath)))
                .DistinctBy(item => item.FilePath, ProjectAssetService.PathComparer)
                .OrderBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var embeddingSettings = project.Embedding;
            var apiKey = GetSecret(secrets, project.Embedding.ApiKeySecretName);
            // For built-in cloud embedding, the base URL and key come from the license. They are
            // set on a clone, so project.Embedding, which is saved at the end, never holds them.
            if (IsBuiltInCloudEmbedding(project.Embedding))
            {
                var licensedSecrets = await LicenseValidator.GetLicensedSecretsAsync(cancellationToken).ConfigureAwait(false);
                embeddingSettings = CloneEmbeddingSettings(project.Embedding);
                embeddingSettings.BaseUrl = licensedSecrets.BaseUrl;
                apiKey = licensedSecrets.ApiKey;
            }

            // The provider is disposed when the method ends. Its actual provider name, model and
            // dimensions are copied back so the saved project and MarkEmbedded record what was
            // really used.
            using var embedding = EmbeddingProviderFactory.Create(embeddingSettings, apiKey);
            project.Embedding.Provider = embedding.ProviderName;
            project.Embedding.ModelName = embedding.ModelName;
            project.Embedding.Dimensions = embedding.Dimensions;

            var runId = NewRunId();
            var chunkFolder = GetProjectOutputFolder(project, "chunks");
            Directory.CreateDirectory(chunkFolder);
            // Each run writes its own chunk file named by run id; the writer opened below
            // overwrites any file at that path.
            var chunkPath = Path.Combine(chunkFolder, $"chunks-{runId}.jsonl");
            var manifest = new ChunkManifest
            {
                RunId = runId,
                ProjectId = project.ProjectId,
                ProjectName = project.Name,
                StartedAtUtc = DateTime.UtcNow,
                ChunkJsonlPath = chunkPath,
                SourceFileCount = preparedInputs.Count,
                SourceFiles = preparedInputs.Select(item => item.FilePath).ToList()
            };

            // This cache is shared by every chunk of the run and is passed to
            // ProtectChunkMetadataAsync.
            var redactedMetadataCache = new Dictionary<string, string>(StringComparer.Ordinal);
            var localVectorRecords = new List<JObject>();
            var localVectorSourcePaths = new HashSet<string>(ProjectAssetService.PathComparer);
            var embeddedSources = new Dictionary<string, List<ChunkRecord>>(ProjectAssetService.PathComparer);
            using var writer = new StreamWriter(chunkPath, false, new UTF8Encoding(false));

            for (var i = 0; i < preparedInputs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var inputPath = preparedInputs[i].FilePath;
                var sourcePath = preparedInputs[i].SourcePath;
                progress?.Report(new FileToolsProgress
                {
                    Message = $"Chunking {Path.GetFileName(inputPath)}",
                    Current = i + 1,
                    Total = preparedInputs.Count
                });

                var text = await File.ReadAllTextAsync(inputPath, Encoding.UTF8, cancellationToken);
                var chunks = ChunkUtils.ChunkText(text, 1200, 200);
                // The source is added before any chunk is embedded. The set handed to
                // UpdateLocalVectorJsonlAsync therefore also includes sources whose text produced
                // no chunks.
                if (!string.IsNullOrWhiteSpace(sourcePath))
                    localVectorSourcePaths.Add(sourcePath);
                var relativePath = GetRelativePath(project.ProjectFolder, inputPath);
                var originalRelativePath = GetProjectInputRelativePath(project, sourcePath);
                // docId hashes the project id and the prepared file's project-relative path, so
                // the same prepared file keeps the same id across runs. Chunk ids append "_c" and
                // the index padded to at least four digits; chunk 7 becomes docId + "_c0007".
                var docId = PDFExtractor.HashUtils.ComputeSha256(project.ProjectId + "|" + relativePath);
                var userMetadata = ParseUserMetadata(_state.GetFile(project, sourcePath)?.UserMetadataJson);
                var cloudMetadata = ReadCloudSourceSidecar(sourcePath);
                // User metadata keys are tried first, in the order listed. Only if none gives a
                // value is the cloud sidecar consulted.
                var sourceLink = FirstMetadataValue(userMetadata, "source_link", "retrieval_link", "url", "link");
                if (string.IsNullOrWhiteSpace(sourceLink))
                    sourceLink = FirstCloudMetadataValue(cloudMetadata, "source_link", "web_url");
                var recordsForSource = new List<ChunkRecord>();

                for (var chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var chunk = chunks[chunkIndex];
                    progress?.Report(new FileToolsProgress
                    {
                        Message = $"Embedding {Path.GetFileName(inputPath)} chunk {chunkIndex + 1}",
                        Current = i + 1,
                        Total = preparedInputs.Count
                    });

                    // Chunks are embedded one at a time in order, and cancellation is checked only
                    // between chunks.
                    var vector = await embedding.EmbedAsync(chunk.Text);
                    var record = new ChunkRecord
                    {
                        id = docId + "_c" + chunkIndex.ToString("D4", CultureInfo.InvariantCulture),
                        text = chunk.Text,
                        embedding = vector,
                        metadata = new Metadata
                        {
                            doc_id = docId,
                            source_path = sourcePath,
                            original_source_path = sourcePath,
                            original_source_filename = Path.GetFileName(sourcePath),
                            original_source_relative_path = originalRelativePath,
                            prepared_llm_path = inputPath,
                            source_link = sourceLink,
                            retrieval_link = sourceLink,
                            filename = Path.GetFileName(sourcePath),
                            file_stem = Path.GetFileNameWithoutExtension(sourcePath),
                            file_ext = Path.GetExtension(sourcePath),
                            dir_name = Path.GetFileName(Path.GetDirectoryName(sourcePath) ?? ""),
                            page = GuessPage(chunk.Text),
                            chunk_index = chunkIndex,
                            char_start = chunk.Start,
                            char_end = chunk.End,
                            doc_type = GetFileKind(sourcePath),
                            doc_version = "unknown",
                            corpus = "central_brain_project",
                            environment = "local",
                            language = "en",
                            user_metadata = userMetadata,
                            tags = new List<string>
                            {
                                "project:" + project.Slug,
                                "doc_type:" + GetFileKind(sourcePath),
                                "relative_path:" + originalRelativePath
                            },
                            created_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                            hash_sha256 = PDFExtractor.HashUtils.ComputeSha256(chunk.Text),
                            security = new SecurityMeta
                            {
                                classification = "local",
                                allowed_roles = new List<string> { "user", "admin" }
                            },
                            total_pages = 0
                        }
                    };

                    // Protection runs before serialization, so whatever it changes on the record
                    // is what the JSONL line, the local vector record and the per-source list
                    // receive.
                    await ProtectChunkMetadataAsync(
                        project,
                        record,
                        sourcePath,
                        redactedMetadataCache,
                        cancellationToken).ConfigureAwait(false);
                    var line = JsonConvert.SerializeObject(record);
                    await writer.WriteLineAsync(line);
                    // Parsing the serialized line back makes each local vector record match the
                    // written JSONL exactly.
                    localVectorRecords.Add(JObject.Parse(line));
                    recordsForSource.Add(record);
                    manifest.ChunkCount++;
                }

                // A source with two prepared inputs gathers both inputs' chunks under one key. A
                // source whose text gave no chunks still gets an empty entry and is later marked
                // embedded.
                if (!embeddedSources.TryGetValue(sourcePath, out var embeddedChunks))
                    embeddedSources[sourcePath] = embeddedChunks = new List<ChunkRecord>();
                embeddedChunks.AddRange(recordsForSource);
            }

            // Before anything is committed, each embedded source is checked against the catalog.
            // The check passes when there is no asset, or when the asset is live and the state's
            // relative path still equals the current one. Any other case throws, which the wrapper
            // turns into failed-indexing marks, and no vector records or states are updated.
            foreach (var sourcePath in embeddedSources.Keys)
            {
                var assetService = new ProjectAssetService(project.ProjectFolder);
                var asset = assetService.FindBySourcePath(sourcePath);
                var state = _state.GetFile(project, sourcePath);
                if (asset is null || (!asset.IsRemoved && state?.RelativePath == GetProjectInputRelativePath(project, sourcePath)))
                    continue;
                throw new InvalidOperationException("The asset changed during indexing; its newer revision will be retried.");
            }

            manifest.FinishedAtUtc = DateTime.UtcNow;
            // Vector records are merged, with the BeforeIndexCommit callback, before the chunk
            // writer is flushed and closed; the returned path is kept in the manifest.
            manifest.LocalVectorJsonlPath = await UpdateLocalVectorJsonlAsync(
                project,
                localVectorRecords,
                localVectorSourcePaths,
                cancellationToken,
                BeforeIndexCommit);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            await writer.DisposeAsync().ConfigureAwait(false);
            LocalRedactionProtection.RecordOutput(project, chunkPath, 0);
            LocalRedactionProtection.RecordOutput(project, manifest.LocalVectorJsonlPath, 0);
            foreach (var embedded in embeddedSources)
            {
                // The last good state is read before MarkEmbedded overwrites it, so
                // RetireGeneratedFiles can compare the old files with the new ones.
                var previousState = _state.GetLastGoodFile(project, embedded.Key);
                _state.MarkEmbedded(project, embedded.Key, embedded.Value, project.Embedding);
                var currentState = _state.GetFile(project, embedded.Key);
                await SetAssetStatusAsync(project, embedded.Key, ProjectAssetStatus.Ready, null, cancellationToken).ConfigureAwait(false);
                RetireGeneratedFiles(project, previousState, currentState);
            }

            // The chunk manifest is written after states and asset statuses are updated. LastRun
            // fields set by any nested preparation run are overwritten here, except
            // LastPreparedManifestPath and LastReportFolder, which keep that run's values.
            var manifestPath = GetChunkManifestPath(project);
            await File.WriteAllTextAsync(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false), cancellationToken);
            project.LastRun.LastRunId = runId;
            project.LastRun.LastStatus = "Chunked";
            project.LastRun.LastChunkManifestPath = manifestPath;
            project.LastRun.LastStartedAtUtc = manifest.StartedAtUtc;
            project.LastRun.LastFinishedAtUtc = manifest.FinishedAtUtc;
            _registry.SaveProject(project);

            return manifest;
        }
    }
}
