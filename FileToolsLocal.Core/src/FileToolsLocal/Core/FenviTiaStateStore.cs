/*
 * Keeps a per-project SQLite database that tracks each source file's preparation and embedding
 * state, its chunk rows, and a JSON snapshot of its last embedded state. Every public method
 * except GetDatabasePath first calls EnsureCreated and then opens its own unpooled connection.
 * Those methods work through the private helpers GetFileState, UpsertFileState and Execute.
 * ScanAndUpdate reconciles the file_state table with the files on disk and with the asset catalog.
 * MarkPrepared, MarkEmbedded, MarkIndexingFailed and MarkDeleted move single rows through statuses
 * such as New, Changed, Processed, Embedded, Failed and Removed, and the last_good_file_state
 * snapshots let a failed run or a restore fall back to the last successful embedding.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using PDFExtractor;

namespace FileToolsLocal.Core;

/// <summary>
/// The only instance state is the registry, and the project is passed to each method rather than
/// held, so every call reopens the database file for that project.
/// </summary>
public sealed class FenviTiaStateStore
{
    /// <summary>
    /// Supplies the project's internal folder, which is where the database path is derived from.
    /// </summary>
    private readonly FenviTiaRegistryService _registry;

    public FenviTiaStateStore(FenviTiaRegistryService registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// Only builds the path; the folder is created by EnsureCreated and the file by the first Open.
    /// </summary>
    public string GetDatabasePath(FenviTiaProject project)
        => Path.Combine(_registry.GetProjectInternalFolder(project), "project-state.db");

    /// <summary>
    /// Schema setup that can run any number of times. The folder is created first because SQLite
    /// creates a missing database file but not its parent directory. CREATE TABLE IF NOT EXISTS
    /// leaves an existing table unchanged, so columns missing from an existing table are added by
    /// EnsureColumn. asset_id and asset_revision_id appear only through EnsureColumn, even on a
    /// fresh database, and both UpsertFileState and ReadFileState depend on them.
    /// </summary>
    public void EnsureCreated(FenviTiaProject project)
    {
        Directory.CreateDirectory(_registry.GetProjectInternalFolder(project));
        using var connection = Open(project);
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS file_state (
              source_path TEXT PRIMARY KEY,
              relative_path TEXT NOT NULL,
              status TEXT NOT NULL,
              file_type TEXT NOT NULL,
              source_bytes INTEGER NOT NULL,
              modified_utc TEXT NOT NULL,
              source_sha256 TEXT NOT NULL,
              prepared_text_path TEXT NOT NULL DEFAULT '',
              markdown_path TEXT NOT NULL DEFAULT '',
              metadata_json_path TEXT NOT NULL DEFAULT '',
              ocr_text_path TEXT NOT NULL DEFAULT '',
              ocr_json_path TEXT NOT NULL DEFAULT '',
              ocr_status TEXT NOT NULL DEFAULT '',
              ocr_average_confidence REAL NOT NULL DEFAULT 0,
              ocr_page_count INTEGER NOT NULL DEFAULT 0,
              extracted_metadata_json TEXT NOT NULL DEFAULT '{}',
              user_metadata_json TEXT NOT NULL DEFAULT '{}',
              last_processed_utc TEXT NOT NULL DEFAULT '',
              last_embedded_utc TEXT NOT NULL DEFAULT '',
              embedding_provider TEXT NOT NULL DEFAULT '',
              embedding_model TEXT NOT NULL DEFAULT '',
              embedding_dimensions INTEGER NOT NULL DEFAULT 0,
              chunk_count INTEGER NOT NULL DEFAULT 0,
              error TEXT NOT NULL DEFAULT '',
              updated_utc TEXT NOT NULL
            );
            """);
        EnsureColumn(connection, "file_state", "asset_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "file_state", "asset_revision_id", "TEXT NOT NULL DEFAULT ''");
        // The OCR columns are already in the CREATE statement, so on a new table these checks find
        // them and return; they only add columns to a file_state table that lacks them.
        EnsureColumn(connection, "file_state", "ocr_text_path", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "file_state", "ocr_json_path", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "file_state", "ocr_status", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, "file_state", "ocr_average_confidence", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(connection, "file_state", "ocr_page_count", "INTEGER NOT NULL DEFAULT 0");
        // One row per embedded chunk, keyed by chunk id. MarkDeleted does not remove these rows;
        // it stamps deleted_utc on them.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS chunk_state (
              chunk_id TEXT PRIMARY KEY,
              source_path TEXT NOT NULL,
              chunk_index INTEGER NOT NULL,
              text_hash TEXT NOT NULL,
              embedding_provider TEXT NOT NULL,
              embedding_model TEXT NOT NULL,
              embedding_dimensions INTEGER NOT NULL,
              deleted_utc TEXT NOT NULL DEFAULT '',
              updated_utc TEXT NOT NULL
            );
            """);
    }


    /// <summary>
    /// Created on demand by each method that reads or writes snapshots, not in EnsureCreated; the
    /// statement does nothing once the table exists.
    /// </summary>
    private static void EnsureLastGoodTable(SqliteConnection connection)
    {
        Execute(connection, "CREATE TABLE IF NOT EXISTS last_good_file_state(source_path TEXT PRIMARY KEY, state_json TEXT NOT NULL);");
    }

    /// <summary>
    /// Reconciles file_state with the supported files on disk and returns the whole table
    /// afterwards. contentPaths maps a source path to a prepared content file; size, timestamp and
    /// hash are then taken from that file instead of the source. A file whose content file does not
    /// exist is skipped by both loops, so its row stays exactly as it was.
    /// </summary>
    public List<ProjectFileState> ScanAndUpdate(
        FenviTiaProject project,
        IReadOnlyCollection<string> supportedFiles,
        IReadOnlyDictionary<string, string>? contentPaths = null)
    {
        EnsureCreated(project);
        // The round-trip "o" format with the invariant culture keeps timestamps comparable as
        // plain strings.
        var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // Full paths deduplicated with the asset service's comparer, so a file listed twice is
        // scanned once.
        var files = new HashSet<string>(supportedFiles.Select(Path.GetFullPath), ProjectAssetService.PathComparer);
        // Only non-removed assets are keyed by source path. Two such assets with the same path
        // make ToDictionary throw before any row is written.
        var assets = new ProjectAssetService(project.ProjectFolder)
            .GetCatalog()
            .Assets
            .Where(asset => !asset.IsRemoved)
            .ToDictionary(asset => asset.SourcePath, ProjectAssetService.PathComparer);
        using var connection = Open(project);
        // Sorted case-insensitively so rows are written in the same order on every run.
        foreach (var path in files.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // Without an entry in contentPaths, the source file itself is measured and hashed.
            string content = contentPaths != null && contentPaths.TryGetValue(path, out var preparedContent) ? preparedContent : path;
            var info = new FileInfo(content);
            if (!info.Exists) continue;
            var relative = GetProjectRelativePath(project, path);
            // Looks up by exact path and falls back to the normalized form, so rows stored under
            // either spelling are found.
            var existing = GetFileState(connection, path);
            assets.TryGetValue(path, out var asset);
            // Before the row is rewritten with a new status, an Embedded row is copied into
            // last_good_file_state. INSERT OR IGNORE keeps any snapshot already present, so the
            // scan only seeds a missing one; MarkEmbedded and RestoreFile replace it.
            if (existing?.Status == "Embedded")
            {
                EnsureLastGoodTable(connection);
                Execute(connection, "INSERT OR IGNORE INTO last_good_file_state(source_path, state_json) VALUES($source,$json);",
                    new Dictionary<string, object?> { ["$source"] = path, ["$json"] = JsonConvert.SerializeObject(existing) });
            }
            var modified = info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
            // The stored hash is reused without reading the file only when the size and the exact
            // timestamp string both match and a hash is present. For example, a 1024-byte file
            // with the same modified_utc skips hashing, while a touched file of the same size is
            // hashed again.
            string hash = existing != null && existing.SourceBytes == info.Length &&
                string.Equals(existing.ModifiedUtc, modified, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(existing.SourceSha256)
                ? existing.SourceSha256
                : PDFExtractor.HashUtils.ComputeFileSha256(content);
            // Status rules, in order. No row gives New. A catalog asset whose current revision
            // differs from the stored revision gives Changed. The same hash and size keep the
            // stored status, except that Removed, Removed from source or Source unavailable become
            // Changed. Any other difference gives Changed. So an unchanged Embedded file stays
            // Embedded, while a Source unavailable file that reappears unchanged becomes Changed.
            var status = existing == null
                ? "New"
                : asset != null && existing.AssetRevisionId != asset.CurrentRevisionId
                    ? "Changed"
                    : existing.SourceSha256 == hash && existing.SourceBytes == info.Length
                        ? existing.Status is "Removed from source" or "Removed" or "Source unavailable"
                            ? "Changed"
                            : existing.Status
                        : "Changed";
            // When LocalRedactionProtection.IsCurrentPreparation returns false for the stored row,
            // the status is forced to Changed even if the file itself is unchanged.
            if (existing != null && status is not "Removed" and not "Removed from source" &&
                !LocalRedactionProtection.IsCurrentPreparation(project, existing))
            {
                status = "Changed";
            }
            // The whole row is rewritten. Output paths, OCR data, metadata and embedding details
            // are copied from the existing row so a scan does not drop them; identity, size,
            // timestamp, hash and status come from this pass.
            UpsertFileState(connection, new ProjectFileState
            {
                SourcePath = path,
                AssetId = asset?.Id ?? (string.IsNullOrWhiteSpace(existing?.AssetId) ? Guid.NewGuid().ToString("N") : existing.AssetId),
                AssetRevisionId = asset?.CurrentRevisionId ?? hash,
                RelativePath = asset == null
                    ? relative
                    : Path.Combine("_assets", asset.Id, asset.CurrentRevisionId, Path.GetFileName(path)),
                Status = status,
                FileType = Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
                SourceBytes = info.Length,
                ModifiedUtc = modified,
                SourceSha256 = hash,
                PreparedTextPath = existing?.PreparedTextPath ?? "",
                MarkdownPath = existing?.MarkdownPath ?? "",
                MetadataJsonPath = existing?.MetadataJsonPath ?? "",
                OcrTextPath = existing?.OcrTextPath ?? "",
                OcrJsonPath = existing?.OcrJsonPath ?? "",
                OcrStatus = existing?.OcrStatus ?? "",
                OcrAverageConfidence = existing?.OcrAverageConfidence ?? 0,
                OcrPageCount = existing?.OcrPageCount ?? 0,
                ExtractedMetadataJson = existing?.ExtractedMetadataJson ?? "{}",
                UserMetadataJson = existing?.UserMetadataJson ?? "{}",
                LastProcessedUtc = existing?.LastProcessedUtc ?? "",
                LastEmbeddedUtc = existing?.LastEmbeddedUtc ?? "",
                EmbeddingProvider = existing?.EmbeddingProvider ?? "",
                EmbeddingModel = existing?.EmbeddingModel ?? "",
                EmbeddingDimensions = existing?.EmbeddingDimensions ?? 0,
                ChunkCount = existing?.ChunkCount ?? 0,
                Error = existing?.Error ?? ""
            });
        }

        // Rows whose paths were not in this scan become Source unavailable, with the error
        // cleared. Removed rows keep their status, so a deleted file is not turned back into an
        // unavailable one.
        foreach (var existing in ListFiles(connection))
        {
            if (files.Contains(existing.SourcePath)) continue;
            if (existing.Status == "Removed")
                continue;
            existing.Status = "Source unavailable";
            existing.Error = "";
            UpsertFileState(connection, existing);
        }
        // Fills the scan time into any row whose updated_utc is empty.
        Execute(connection, "UPDATE file_state SET updated_utc = $updated WHERE updated_utc = '';", new Dictionary<string, object?> { ["$updated"] = now });
        // Read back on the same connection so the result includes every write above, ordered by
        // relative path.
        return ListFiles(connection);
    }

    /// <summary>
    /// Returns every row, including Removed and Source unavailable ones.
    /// </summary>
    public List<ProjectFileState> ListFiles(FenviTiaProject project)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        return ListFiles(connection);
    }

    /// <summary>
    /// Returns null when no row matches either the given path or its normalized form.
    /// </summary>
    public ProjectFileState? GetFile(FenviTiaProject project, string sourcePath)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        return GetFileState(connection, sourcePath);
    }

    /// <summary>
    /// Only updates an existing row; for an untracked path the UPDATE matches nothing and no row is
    /// created. Blank input is stored as {} so the column holds an empty JSON object instead of
    /// blank text.
    /// </summary>
    public void SaveUserMetadata(FenviTiaProject project, string sourcePath, string userMetadataJson)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        // Uses the spelling of the path that is stored in the table, so the UPDATE hits the row
        // that GetFileState found; the same step recurs in the methods below.
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        Execute(connection, "UPDATE file_state SET user_metadata_json = $json, updated_utc = $updated WHERE source_path = $path;", new Dictionary<string, object?>
        {
            ["$json"] = string.IsNullOrWhiteSpace(userMetadataJson) ? "{}" : userMetadataJson,
            ["$updated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["$path"] = sourcePath
        });
    }

    /// <summary>
    /// Records the outcome of preparing one file. When contentPath is given, that file's timestamp
    /// is stored; otherwise the source file's timestamp is used.
    /// </summary>
    public void MarkPrepared(FenviTiaProject project, ProcessedFileRecord record, string? contentPath = null)
    {
        EnsureCreated(project);
        var info = new FileInfo(contentPath ?? record.SourcePath);
        using var connection = Open(project);
        var existing = GetFileState(connection, record.SourcePath);
        var asset = new ProjectAssetService(project.ProjectFolder).FindBySourcePath(record.SourcePath);
        // A failed preparation of a tracked file only changes status and error, keeping earlier
        // outputs and embedding details. With no existing row, execution falls through and a full
        // row is inserted with status Failed.
        if (record.Status != "Processed" && existing != null)
        {
            existing.Status = "Failed";
            existing.Error = record.Error;
            UpsertFileState(connection, existing);
            return;
        }
        UpsertFileState(connection, new ProjectFileState
        {
            SourcePath = record.SourcePath,
            AssetId = asset?.Id ?? (string.IsNullOrWhiteSpace(existing?.AssetId) ? Guid.NewGuid().ToString("N") : existing.AssetId),
            AssetRevisionId = asset?.CurrentRevisionId ?? existing?.AssetRevisionId ?? record.SourceSha256,
            RelativePath = record.RelativePath,
            Status = record.Status == "Processed" ? "Processed" : "Failed",
            FileType = record.FileType,
            SourceBytes = record.SourceBytes,
            ModifiedUtc = info.Exists ? info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) : existing?.ModifiedUtc ?? "",
            SourceSha256 = record.SourceSha256,
            PreparedTextPath = record.PreparedTextPath,
            MarkdownPath = record.MarkdownPath,
            MetadataJsonPath = record.MetadataJsonPath,
            OcrTextPath = record.OcrTextPath,
            OcrJsonPath = record.OcrJsonPath,
            OcrStatus = record.OcrStatus,
            OcrAverageConfidence = record.OcrAverageConfidence,
            OcrPageCount = record.OcrPageCount,
            ExtractedMetadataJson = record.ExtractedMetadataJson,
            UserMetadataJson = existing?.UserMetadataJson ?? (string.IsNullOrWhiteSpace(record.UserMetadataJson) ? "{}" : record.UserMetadataJson),
            LastProcessedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            LastEmbeddedUtc = existing?.LastEmbeddedUtc ?? "",
            EmbeddingProvider = existing?.EmbeddingProvider ?? "",
            EmbeddingModel = existing?.EmbeddingModel ?? "",
            EmbeddingDimensions = existing?.EmbeddingDimensions ?? 0,
            ChunkCount = existing?.ChunkCount ?? 0,
            Error = record.Error
        });
    }

    /// <summary>
    /// Replaces a file's chunk rows and marks it Embedded inside one transaction, then snapshots
    /// the resulting row as its last good state. chunks is enumerated once, and the number of items
    /// seen becomes chunk_count.
    /// </summary>
    public void MarkEmbedded(FenviTiaProject project, string sourcePath, IEnumerable<ChunkRecord> chunks, EmbeddingSettings embedding)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        using var transaction = connection.BeginTransaction();
        // Old chunk rows are deleted first so chunks that no longer exist do not remain. A chunk
        // id repeated in the input replaces its earlier row through INSERT OR REPLACE, yet both
        // occurrences still add to the count.
        Execute(connection, "DELETE FROM chunk_state WHERE source_path = $source;", new Dictionary<string, object?> { ["$source"] = sourcePath });
        int index = 0;
        foreach (var chunk in chunks)
        {
            Execute(connection, """
                INSERT OR REPLACE INTO chunk_state(chunk_id, source_path, chunk_index, text_hash, embedding_provider, embedding_model, embedding_dimensions, deleted_utc, updated_utc)
                VALUES($id, $source, $index, $hash, $provider, $model, $dimensions, '', $updated);
                """, new Dictionary<string, object?>
            {
                ["$id"] = chunk.id,
                ["$source"] = sourcePath,
                ["$index"] = chunk.metadata?.chunk_index ?? index,
                ["$hash"] = PDFExtractor.HashUtils.ComputeSha256(chunk.text ?? ""),
                ["$provider"] = embedding.Provider,
                ["$model"] = embedding.ModelName,
                ["$dimensions"] = embedding.Dimensions,
                ["$updated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            });
            index++;
        }
        // Only status and the embedding columns change, so paths and metadata written by
        // MarkPrepared stay. If no file_state row exists, this UPDATE matches nothing, but the
        // chunk rows are still written.
        Execute(connection, """
            UPDATE file_state
            SET status = 'Embedded',
                last_embedded_utc = $embedded,
                embedding_provider = $provider,
                embedding_model = $model,
                embedding_dimensions = $dimensions,
                chunk_count = $count,
                updated_utc = $embedded
            WHERE source_path = $source;
            """, new Dictionary<string, object?>
        {
            ["$embedded"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["$provider"] = embedding.Provider,
            ["$model"] = embedding.ModelName,
            ["$dimensions"] = embedding.Dimensions,
            ["$count"] = index,
            ["$source"] = sourcePath
        });
        // The snapshot is read back after the update, so it holds the new Embedded values. INSERT
        // OR REPLACE overwrites any earlier snapshot, unlike the scan's insert.
        EnsureLastGoodTable(connection);
        Execute(connection, "INSERT OR REPLACE INTO last_good_file_state(source_path, state_json) VALUES($source,$json);",
            new Dictionary<string, object?> { ["$source"] = sourcePath, ["$json"] = JsonConvert.SerializeObject(GetFileState(connection, sourcePath)) });
        // None of the steps above are stored until this commit; an exception earlier disposes the
        // transaction, which rolls them all back.
        transaction.Commit();
    }

    /// <summary>
    /// Returns the saved snapshot, or null when none has been recorded for the file.
    /// </summary>
    public ProjectFileState? GetLastGoodFile(FenviTiaProject project, string sourcePath)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        EnsureLastGoodTable(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT state_json FROM last_good_file_state WHERE source_path = $source;";
        command.Parameters.AddWithValue("$source", sourcePath);
        string? json = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ProjectFileState>(json);
    }
    /// <summary>
    /// Puts a file back to a given state. With a state, MarkEmbedded rebuilds the chunk rows using
    /// the state's own provider, model and dimensions. The file row and the snapshot are then
    /// overwritten with the state itself, so its status and fields replace the Embedded row that
    /// MarkEmbedded wrote. With null, the file's rows are deleted from all three tables.
    /// </summary>
    public void RestoreFile(FenviTiaProject project,string sourcePath,ProjectFileState? state,IReadOnlyCollection<ChunkRecord> chunks)
    {
        EnsureCreated(project);
        if(state != null) MarkEmbedded(project,sourcePath,chunks,new EmbeddingSettings{Provider=state.EmbeddingProvider,ModelName=state.EmbeddingModel,Dimensions=state.EmbeddingDimensions});
        using var connection=Open(project); EnsureLastGoodTable(connection);
        // This delete matches sourcePath exactly as given, without the normalized lookup. The
        // three statements run in one command.
        if(state == null){Execute(connection,"DELETE FROM file_state WHERE source_path = $source; DELETE FROM chunk_state WHERE source_path = $source; DELETE FROM last_good_file_state WHERE source_path = $source;",new Dictionary<string,object?>{["$source"]=sourcePath});return;}
        UpsertFileState(connection,state);EnsureLastGoodTable(connection);Execute(connection,"INSERT OR REPLACE INTO last_good_file_state(source_path,state_json) VALUES($source,$json);",new Dictionary<string,object?>{["$source"]=sourcePath,["$json"]=JsonConvert.SerializeObject(state)});
    }

    /// <summary>
    /// Soft delete: the row stays with status Removed and its chunk rows get a deleted_utc stamp,
    /// which keeps ScanAndUpdate from marking the file Source unavailable. A later scan that finds
    /// the file again marks it Changed.
    /// </summary>
    public void MarkDeleted(FenviTiaProject project, string sourcePath)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        Execute(connection, "UPDATE file_state SET status = 'Removed', updated_utc = $updated WHERE source_path = $source;", new Dictionary<string, object?>
        {
            ["$updated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["$source"] = sourcePath
        });
        Execute(connection, "UPDATE chunk_state SET deleted_utc = $updated WHERE source_path = $source;", new Dictionary<string, object?>
        {
            ["$updated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["$source"] = sourcePath
        });
    }

    /// <summary>
    /// Moves a tracked row and its chunks to a renamed file in one transaction, keeping the stored
    /// hash instead of hashing the new file. Throws FileNotFoundException when the new file is
    /// missing, before the database is opened, and InvalidOperationException when the old path is
    /// not tracked.
    /// </summary>
    public void RelinkFile(FenviTiaProject project, string oldSourcePath, string newSourcePath)
    {
        EnsureCreated(project);
        oldSourcePath = Path.GetFullPath(oldSourcePath);
        newSourcePath = Path.GetFullPath(newSourcePath);
        if (!File.Exists(newSourcePath))
            throw new FileNotFoundException("Renamed source file was not found.", newSourcePath);
        using var connection = Open(project);
        using var transaction = connection.BeginTransaction();
        var existing = GetFileState(connection, oldSourcePath) ?? throw new InvalidOperationException("The original source file is not tracked.");
        oldSourcePath = existing.SourcePath;
        var info = new FileInfo(newSourcePath);
        var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // Any row already stored under the new path is dropped first; otherwise the primary key on
        // source_path would reject the UPDATE below.
        Execute(connection, "DELETE FROM file_state WHERE source_path = $source;", new Dictionary<string, object?> { ["$source"] = newSourcePath });
        // Size and timestamp come from the new file. Status is reset from chunk_count: a file with
        // chunks, such as 12, returns to Embedded, and one with none returns to Processed, which
        // replaces a Failed or unavailable status.
        Execute(connection, """
            UPDATE file_state
            SET source_path = $new_source,
                relative_path = $relative,
                source_bytes = $bytes,
                modified_utc = $modified,
                source_sha256 = $sha,
                status = CASE WHEN chunk_count > 0 THEN 'Embedded' ELSE 'Processed' END,
                error = '',
                updated_utc = $updated
            WHERE source_path = $old_source;
            """, new Dictionary<string, object?>
        {
            ["$new_source"] = newSourcePath, ["$relative"] = GetProjectRelativePath(project, newSourcePath),
            ["$bytes"] = info.Length, ["$modified"] = info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture),
            ["$sha"] = existing.SourceSha256, ["$updated"] = now, ["$old_source"] = oldSourcePath
        });
        // Chunk rows follow the file so they stay attached to the row's new key.
        Execute(connection, "UPDATE chunk_state SET source_path = $new_source, updated_utc = $updated WHERE source_path = $old_source;", new Dictionary<string, object?>
        {
            ["$new_source"] = newSourcePath, ["$updated"] = now, ["$old_source"] = oldSourcePath
        });
        transaction.Commit();
    }

    /// <summary>
    /// Keeps every stored field and only sets the status and a fixed explanatory error; updated_utc
    /// is left as it was.
    /// </summary>
    public void MarkSourceUnavailable(FenviTiaProject project, string sourcePath)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        Execute(connection, "UPDATE file_state SET status = 'Source unavailable', error = 'The source is unavailable; the last good search content is retained.' WHERE source_path = $source;", new Dictionary<string, object?>
        {
            ["$source"] = sourcePath
        });
    }

    /// <summary>
    /// Marks a file Failed after indexing broke. It first points the file's output paths and
    /// extracted metadata back to the last good snapshot, so they refer to content from the last
    /// successful embedding. OCR status, confidence, page count and embedding fields are not
    /// copied. Without a snapshot or a row, only the final UPDATE runs, and that does nothing for
    /// an untracked path.
    /// </summary>
    public void MarkIndexingFailed(FenviTiaProject project, string sourcePath, string error)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var existing = GetFileState(connection, sourcePath);
        sourcePath = existing?.SourcePath ?? ProjectAssetService.NormalizePath(sourcePath);
        EnsureLastGoodTable(connection);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT state_json FROM last_good_file_state WHERE source_path = $source;";
            command.Parameters.AddWithValue("$source", sourcePath);
            var json = command.ExecuteScalar() as string;
            var last = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ProjectFileState>(json);
            var current = GetFileState(connection, sourcePath);
            if (last != null && current != null)
            {
                current.PreparedTextPath = last.PreparedTextPath;
                current.MarkdownPath = last.MarkdownPath;
                current.MetadataJsonPath = last.MetadataJsonPath;
                current.OcrTextPath = last.OcrTextPath;
                current.OcrJsonPath = last.OcrJsonPath;
                current.ExtractedMetadataJson = last.ExtractedMetadataJson;
                // This upsert rewrites the whole row with its old status, so the Failed update has
                // to come after it or the status would be overwritten.
                UpsertFileState(connection, current);
            }
        }
        // A null error is stored as an empty string.
        Execute(connection, """
            UPDATE file_state
            SET status = 'Failed', error = $error, updated_utc = $updated
            WHERE source_path = $source;
            """, new Dictionary<string, object?>
        {
            ["$error"] = error ?? "",
            ["$updated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["$source"] = sourcePath
        });
    }

    /// <summary>
    /// Returns the file row to a saved earlier state, or deletes it by exact path when there was
    /// none. Chunk rows and snapshots are left as they are.
    /// </summary>
    public void RestoreFleetPreparedFile(FenviTiaProject project,string sourcePath,ProjectFileState? previous)
    {
        EnsureCreated(project);
        using var connection=Open(project);
        if(previous!=null)UpsertFileState(connection,previous);
        else Execute(connection,"DELETE FROM file_state WHERE source_path = $source;",new Dictionary<string,object?>{["$source"]=sourcePath});
    }

    /// <summary>
    /// Pooling is off, so disposing the connection releases the database file at once. SQLite
    /// creates the file on the first open if it is missing.
    /// </summary>
    private SqliteConnection Open(FenviTiaProject project)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = GetDatabasePath(project),
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// INSERT OR REPLACE on the source_path key replaces the entire row, so callers must pass every
    /// field they want kept. updated_utc is set to the current time, and blank metadata JSON is
    /// stored as {}.
    /// </summary>
    private static void UpsertFileState(SqliteConnection connection, ProjectFileState state)
    {
        Execute(connection, """
            INSERT OR REPLACE INTO file_state(
              source_path, asset_id, asset_revision_id, relative_path, status, file_type, source_bytes, modified_utc, source_sha256,
              prepared_text_path, markdown_path, metadata_json_path, ocr_text_path, ocr_json_path, ocr_status,
              ocr_average_confidence, ocr_page_count, extracted_metadata_json, user_metadata_json,
              last_processed_utc, last_embedded_utc, embedding_provider, embedding_model, embedding_dimensions,
              chunk_count, error, updated_utc)
            VALUES(
              $source_path, $asset_id, $asset_revision_id, $relative_path, $status, $file_type, $source_bytes, $modified_utc, $source_sha256,
              $prepared_text_path, $markdown_path, $metadata_json_path, $ocr_text_path, $ocr_json_path, $ocr_status,
              $ocr_average_confidence, $ocr_page_count, $extracted_metadata_json, $user_metadata_json,
              $last_processed_utc, $last_embedded_utc, $embedding_provider, $embedding_model, $embedding_dimensions,
              $chunk_count, $error, $updated_utc);
            """, new Dictionary<string, object?>
        {
            ["$source_path"] = state.SourcePath,
            ["$asset_id"] = state.AssetId,
            ["$asset_revision_id"] = state.AssetRevisionId,
            ["$relative_path"] = state.RelativePath,
            ["$status"] = state.Status,
            ["$file_type"] = state.FileType,
            ["$source_bytes"] = state.SourceBytes,
            ["$modified_utc"] = state.ModifiedUtc,
            ["$source_sha256"] = state.SourceSha256,
            ["$prepared_text_path"] = state.PreparedTextPath,
            ["$markdown_path"] = state.MarkdownPath,
            ["$metadata_json_path"] = state.MetadataJsonPath,
            ["$ocr_text_path"] = state.OcrTextPath,
            ["$ocr_json_path"] = state.OcrJsonPath,
            ["$ocr_status"] = state.OcrStatus,
            ["$ocr_average_confidence"] = state.OcrAverageConfidence,
            ["$ocr_page_count"] = state.OcrPageCount,
            ["$extracted_metadata_json"] = string.IsNullOrWhiteSpace(state.ExtractedMetadataJson) ? "{}" : state.ExtractedMetadataJson,
            ["$user_metadata_json"] = string.IsNullOrWhiteSpace(state.UserMetadataJson) ? "{}" : state.UserMetadataJson,
            ["$last_processed_utc"] = state.LastProcessedUtc,
            ["$last_embedded_utc"] = state.LastEmbeddedUtc,
            ["$embedding_provider"] = state.EmbeddingProvider,
            ["$embedding_model"] = state.EmbeddingModel,
            ["$embedding_dimensions"] = state.EmbeddingDimensions,
            ["$chunk_count"] = state.ChunkCount,
            ["$error"] = state.Error,
            ["$updated_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// When rows exist under both the given spelling and the normalized spelling, the ORDER BY puts
    /// the exact match first and LIMIT 1 returns it.
    /// </summary>
    private static ProjectFileState? GetFileState(SqliteConnection connection, string sourcePath)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM file_state WHERE source_path = $source OR source_path = $normalized ORDER BY CASE WHEN source_path = $source THEN 0 ELSE 1 END LIMIT 1;";
        command.Parameters.AddWithValue("$source", sourcePath);
        command.Parameters.AddWithValue("$normalized", ProjectAssetService.NormalizePath(sourcePath));
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadFileState(reader) : null;
    }

    /// <summary>
    /// Sorts by relative_path using SQLite's default binary collation, so the order is
    /// case-sensitive.
    /// </summary>
    private static List<ProjectFileState> ListFiles(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM file_state ORDER BY relative_path;";
        using var reader = command.ExecuteReader();
        var files = new List<ProjectFileState>();
        while (reader.Read())
            files.Add(ReadFileState(reader));
        return files;
    }

    /// <summary>
    /// Reads columns by name, so their order in the table does not matter. The numeric Convert
    /// calls depend on those columns being NOT NULL in the schema.
    /// </summary>
    private static ProjectFileState ReadFileState(SqliteDataReader reader)
        => new()
        {
            SourcePath = Convert.ToString(reader["source_path"], CultureInfo.InvariantCulture) ?? "",
            AssetId = Convert.ToString(reader["asset_id"], CultureInfo.InvariantCulture) ?? "",
            AssetRevisionId = Convert.ToString(reader["asset_revision_id"], CultureInfo.InvariantCulture) ?? "",
            RelativePath = Convert.ToString(reader["relative_path"], CultureInfo.InvariantCulture) ?? "",
            Status = Convert.ToString(reader["status"], CultureInfo.InvariantCulture) ?? "",
            FileType = Convert.ToString(reader["file_type"], CultureInfo.InvariantCulture) ?? "",
            SourceBytes = Convert.ToInt64(reader["source_bytes"], CultureInfo.InvariantCulture),
            ModifiedUtc = Convert.ToString(reader["modified_utc"], CultureInfo.InvariantCulture) ?? "",
            SourceSha256 = Convert.ToString(reader["source_sha256"], CultureInfo.InvariantCulture) ?? "",
            PreparedTextPath = Convert.ToString(reader["prepared_text_path"], CultureInfo.InvariantCulture) ?? "",
            MarkdownPath = Convert.ToString(reader["markdown_path"], CultureInfo.InvariantCulture) ?? "",
            MetadataJsonPath = Convert.ToString(reader["metadata_json_path"], CultureInfo.InvariantCulture) ?? "",
            OcrTextPath = Convert.ToString(reader["ocr_text_path"], CultureInfo.InvariantCulture) ?? "",
            OcrJsonPath = Convert.ToString(reader["ocr_json_path"], CultureInfo.InvariantCulture) ?? "",
            OcrStatus = Convert.ToString(reader["ocr_status"], CultureInfo.InvariantCulture) ?? "",
            OcrAverageConfidence = Convert.ToDouble(reader["ocr_average_confidence"], CultureInfo.InvariantCulture),
            OcrPageCount = Convert.ToInt32(reader["ocr_page_count"], CultureInfo.InvariantCulture),
            ExtractedMetadataJson = Convert.ToString(reader["extracted_metadata_json"], CultureInfo.InvariantCulture) ?? "{}",
            UserMetadataJson = Convert.ToString(reader["user_metadata_json"], CultureInfo.InvariantCulture) ?? "{}",
            LastProcessedUtc = Convert.ToString(reader["last_processed_utc"], CultureInfo.InvariantCulture) ?? "",
            LastEmbeddedUtc = Convert.ToString(reader["last_embedded_utc"], CultureInfo.InvariantCulture) ?? "",
            EmbeddingProvider = Convert.ToString(reader["embedding_provider"], CultureInfo.InvariantCulture) ?? "",
            EmbeddingModel = Convert.ToString(reader["embedding_model"], CultureInfo.InvariantCulture) ?? "",
            EmbeddingDimensions = Convert.ToInt32(reader["embedding_dimensions"], CultureInfo.InvariantCulture),
            ChunkCount = Convert.ToInt32(reader["chunk_count"], CultureInfo.InvariantCulture),
            Error = Convert.ToString(reader["error"], CultureInfo.InvariantCulture) ?? ""
        };

    /// <summary>
    /// Binds each named parameter, turning null values into DBNull.Value so they reach SQLite as
    /// NULL. The sql text may hold several statements.
    /// </summary>
    private static void Execute(
        SqliteConnection connection,
        string sql,
        Dictionary<string, object?>? parameters = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (parameters != null)
        {
            foreach (var pair in parameters)
                command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
    }

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(Convert.ToString(reader["name"], CultureInfo.InvariantCulture), column, StringComparison.OrdinalIgnoreCase))
                return;
        }
        Execute(connection, $"ALTER TABLE {table} ADD COLUMN {column} {definition};");
    }

    /// <summary>
    /// Returns the part of path below root, or just the file name when root is blank or path lies
    /// outside it. The separator appended to root keeps a sibling such as C:\Data2\a.txt from
    /// matching root C:\Data. With root C:\Data and path C:\Data\x\a.txt the result is x\a.txt,
    /// provided normalization leaves both unchanged. Case is ignored only on Windows.
    /// </summary>
    internal static string GetRelativePath(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root))
            return Path.GetFileName(path);
        var normalizedRoot = ProjectAssetService.NormalizePath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = ProjectAssetService.NormalizePath(path);
        return normalizedPath.StartsWith(normalizedRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            ? normalizedPath[normalizedRoot.Length..]
            : Path.GetFileName(path);
    }

    /// <summary>
    /// Maps a path to a project-relative name by checking the source roots in order. The first
    /// source gives the bare relative path, and later ones are prefixed, so a file under the third
    /// root becomes _sources/source-3/... . Files under the project's cloud-sources folder get
    /// _cloud/..., and anything else keeps only its file name, so two outside files with the same
    /// name share a relative path.
    /// </summary>
    internal static string GetProjectRelativePath(FenviTiaProject project, string path)
    {
        var sources = FenviTiaProjectSources.Get(project);
        for (int i = 0; i < sources.Count; i++)
        {
            if (!IsUnderRoot(sources[i], path)) continue;
            var relative = GetRelativePath(sources[i], path);
            return i == 0 ? relative : Path.Combine("_sources", "source-" + (i + 1).ToString(CultureInfo.InvariantCulture), relative);
        }
        var cloudRoot = Path.Combine(project.ProjectFolder, "cloud-sources");
        return IsUnderRoot(cloudRoot, path)
            ? Path.Combine("_cloud", GetRelativePath(cloudRoot, path))
            : Path.GetFileName(path);
    }

    /// <summary>
    /// Blank input, or any exception thrown while normalizing, counts as not under the root, so
    /// GetProjectRelativePath moves on to the next root.
    /// </summary>
    private static bool IsUnderRoot(string root, string path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var normalizedRoot=ProjectAssetService.NormalizePath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            return ProjectAssetService.NormalizePath(path).StartsWith(normalizedRoot,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal);
        }
        catch { return false; }
    }
}
