/*
 * Keeps a per-project SQLite work queue of indexing jobs, plus one status row that summarises
 * whether the search index matches the files and settings. Callers add jobs with Enqueue, take due
 * jobs with ClaimDue (which leases them) or peek with GetDue, then settle each job with Complete,
 * Fail or Defer. Most writes end with RefreshStateFromQueue, which derives the status text from
 * the queue counts unless a full rebuild is flagged. FenviTiaIndexFingerprint hashes every setting
 * that shapes index content, so a stored fingerprint that differs from a fresh one means the index
 * was built under other settings. Every public store method except GetStatusReadOnly first runs
 * EnsureCreated, so the tables exist before any query.
 */
namespace FileToolsLocal.Core;

/// <summary>
/// One queued job as read back from index_queue; NotBeforeUtc is the earliest time it may run, and
/// Attempts counts failures so far against MaxAttempts.
/// </summary>
public sealed class IndexQueueItem
{
    public long Id { get; set; }
    public string SourcePath { get; set; } = "";
    public string Operation { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public DateTime NotBeforeUtc { get; set; }
    public int Attempts { get; set; }
    public int MaxAttempts { get; set; } = 5;
    public string LastError { get; set; } = "";
}

/// <summary>
/// Snapshot of the index_status row joined with live queue counts; PendingChanges counts both
/// Pending and Leased jobs.
/// </summary>
public sealed class ProjectIndexStatus
{
    public const string UnavailableState = "Status unavailable";
    public string State { get; set; } = "Not indexed";
    public string Fingerprint { get; set; } = "";
    public string LastSuccessfulIndexUtc { get; set; } = "";
    public string LastReconcileUtc { get; set; } = "";
    public string LastError { get; set; } = "";
    public int PendingChanges { get; set; }
    public int FailedChanges { get; set; }
    public bool FullRebuildRequired { get; set; }

    /// <summary>
    /// Only the exact UnavailableState text, ignoring case, marks the status as unreadable; every
    /// other state counts as available.
    /// </summary>
    public bool IsAvailable => !string.Equals(State, UnavailableState, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for any state other than "Up to date", including "Indexing", "Not indexed" and the
    /// unavailable state, even when both counts are zero.
    /// </summary>
    public bool MayBeStale =>
        PendingChanges > 0 ||
        FailedChanges > 0 ||
        FullRebuildRequired ||
        !string.Equals(State, "Up to date", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The format version and chunk sizes are constants here so that changing any of them also changes
/// the fingerprint, which forces a mismatch with any stored one.
/// </summary>
public static class FenviTiaIndexFingerprint
{
    public const int IndexFormatVersion = 2;
    public const int ChunkMaxCharacters = 1200;
    public const int ChunkOverlapCharacters = 200;

    /// <summary>
    /// Serialises the settings into compact JSON in a fixed property order, hashes the UTF-8 bytes
    /// with SHA-256 and returns 64 lowercase hex characters. Missing Embedding or Processing
    /// sections hash as empty strings, zero or JSON nulls, so a project without them still gets a
    /// stable value.
    /// </summary>
    public static string Compute(FenviTiaProject project)
    {
        if (project is null)
        {
            throw new ArgumentNullException(nameof(project));
        }

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            IndexFormatVersion,
            Redaction = LocalRedactionProtection.PolicyFingerprint(project),
            ChunkMaxCharacters,
            ChunkOverlapCharacters,
            Provider = EmbeddingProviderFactory.NormalizeProvider(project.Embedding?.Provider ?? ""),
            ModelName = project.Embedding?.ModelName ?? "",
            Dimensions = project.Embedding?.Dimensions ?? 0,
            BaseUrl = NormalizeEndpoint(project.Embedding?.BaseUrl ?? ""),
            Processing = new
            {
                Recursive = project.Processing?.Recursive,
                MirrorFolders = project.Processing?.MirrorFolders,
                IncludePdf = project.Processing?.IncludePdf,
                IncludeDocx = project.Processing?.IncludeDocx,
                IncludeText = project.Processing?.IncludeText,
                IncludeMarkdown = project.Processing?.IncludeMarkdown,
                IncludeTables = project.Processing?.IncludeTables,
                IncludeMediaMetadata = project.Processing?.IncludeMediaMetadata,
                OcrMode = project.Processing?.OcrMode,
                OcrLanguage = project.Processing?.OcrLanguage,
                OcrPdfDpi = project.Processing?.OcrPdfDpi,
                OcrMinimumWords = project.Processing?.OcrMinimumWords
            }
        }, Newtonsoft.Json.Formatting.None);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    /// <summary>
    /// Trims whitespace and then strips every trailing slash, so an endpoint written with one or
    /// more trailing slashes hashes the same as the bare endpoint.
    /// </summary>
    private static string NormalizeEndpoint(string value)
    {
        value = (value ?? "").Trim();
        return value.EndsWith("/", StringComparison.Ordinal) ? value.TrimEnd('/') : value;
    }
}

/// <summary>
/// Stores its tables in the same database file as FenviTiaStateStore, whose GetDatabasePath picks
/// the file for each project.
/// </summary>
public sealed class FenviTiaIndexQueueStore
{
    private readonly FenviTiaStateStore _stateStore;

    public FenviTiaIndexQueueStore(FenviTiaRegistryService registry)
    {
        _stateStore = new FenviTiaStateStore(registry ?? throw new ArgumentNullException(nameof(registry)));
    }

    /// <summary>
    /// Safe to call repeatedly: both tables use IF NOT EXISTS and the singleton status row is
    /// inserted only when absent. The CHECK constraint allows just one status row, with id 1.
    /// </summary>
    public void EnsureCreated(FenviTiaProject project)
    {
        _stateStore.EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, """
CREATE TABLE IF NOT EXISTS index_queue (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  source_path TEXT NOT NULL,
  operation TEXT NOT NULL,
  content_hash TEXT NOT NULL DEFAULT '',
  not_before_utc TEXT NOT NULL,
  attempts INTEGER NOT NULL DEFAULT 0,
  max_attempts INTEGER NOT NULL DEFAULT 5,
  last_error TEXT NOT NULL DEFAULT '',
  state TEXT NOT NULL DEFAULT 'Pending',
  lease_until_utc TEXT NOT NULL DEFAULT '',
  created_utc TEXT NOT NULL,
  updated_utc TEXT NOT NULL,
  UNIQUE(source_path, operation)
);
CREATE TABLE IF NOT EXISTS index_status (
  singleton_id INTEGER PRIMARY KEY CHECK(singleton_id = 1),
  state TEXT NOT NULL DEFAULT 'Not indexed',
  fingerprint TEXT NOT NULL DEFAULT '',
  last_successful_index_utc TEXT NOT NULL DEFAULT '',
  last_reconcile_utc TEXT NOT NULL DEFAULT '',
  last_error TEXT NOT NULL DEFAULT '',
  full_rebuild_required INTEGER NOT NULL DEFAULT 0,
  updated_utc TEXT NOT NULL
);
INSERT OR IGNORE INTO index_status(singleton_id, updated_utc) VALUES(1, $updated);
""", new Dictionary<string, object?> { ["$updated"] = UtcText(DateTime.UtcNow) });
        // Adds lease_until_utc to an index_queue table that lacks it; the CREATE above skips an
        // existing table, so it would not add the column.
        EnsureColumn(connection, "index_queue", "lease_until_utc", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Adds or replaces a job; FullRebuild and Reconcile jobs share the path "*", so at most one of
    /// each can be queued. maxAttempts is clamped to 1..20.
    /// </summary>
    public void Enqueue(FenviTiaProject project, string sourcePath, string operation, DateTime notBeforeUtc, int maxAttempts, string contentHash = "", bool resetExisting = false)
    {
        EnsureCreated(project);
        sourcePath = NormalizeQueuePath(sourcePath, operation);
        using var connection = Open(project);
        // BEGIN IMMEDIATE takes the write lock up front, so the checks below and the insert see no
        // interleaved writer.
        Execute(connection, "BEGIN IMMEDIATE;");
        var now = UtcText(DateTime.UtcNow);
        // Unless a reset is requested, a job for the same path, operation and content hash is left
        // as it is, keeping its attempts and schedule.
        if (!resetExisting)
        {
            using var existingCommand = connection.CreateCommand();
            existingCommand.CommandText = """
SELECT COUNT(*) FROM index_queue
WHERE source_path = $path AND operation = $operation AND content_hash = $hash;
""";
            existingCommand.Parameters.AddWithValue("$path", sourcePath);
            existingCommand.Parameters.AddWithValue("$operation", operation);
            existingCommand.Parameters.AddWithValue("$hash", contentHash ?? "");
            if (Convert.ToInt32(existingCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0)
            {
                return;
            }
        }

        // Upsert and Delete for one path replace each other: the older of the pair is removed
        // before the new one goes in, so a path has at most one of them queued.
        if (operation is "Upsert" or "Delete")
        {
            using var unchangedCommand = connection.CreateCommand();
            unchangedCommand.CommandText = """
SELECT COUNT(*) FROM index_queue
WHERE source_path = $path AND operation = $operation AND content_hash = $hash;
""";
            unchangedCommand.Parameters.AddWithValue("$path", sourcePath);
            unchangedCommand.Parameters.AddWithValue("$operation", operation);
            unchangedCommand.Parameters.AddWithValue("$hash", contentHash ?? "");
            if (!resetExisting && Convert.ToInt32(unchangedCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0)
            {
                return;
            }

            Execute(connection, "DELETE FROM index_queue WHERE source_path = $path AND operation IN ('Upsert', 'Delete');", new Dictionary<string, object?> { ["$path"] = sourcePath });
        }
        // On a clash with an existing row for the same path and operation, the row is reset to a
        // fresh Pending job with zero attempts and the new hash, delay and limit.
        Execute(connection, """
INSERT INTO index_queue(source_path, operation, content_hash, not_before_utc, attempts, max_attempts, last_error, state, created_utc, updated_utc)
VALUES($path, $operation, $hash, $not_before, 0, $max_attempts, '', 'Pending', $created, $updated)
ON CONFLICT(source_path, operation) DO UPDATE SET
  content_hash = excluded.content_hash,
  not_before_utc = excluded.not_before_utc,
  attempts = 0,
  max_attempts = excluded.max_attempts,
  last_error = '',
  state = 'Pending',
  updated_utc = excluded.updated_utc;
""", new Dictionary<string, object?>
        {
            ["$path"] = sourcePath,
            ["$operation"] = operation,
            ["$hash"] = contentHash ?? "",
            ["$not_before"] = UtcText(notBeforeUtc),
            ["$max_attempts"] = Math.Clamp(maxAttempts, 1, 20),
            ["$created"] = now,
            ["$updated"] = now
        });
        RefreshStateFromQueue(connection);
        Execute(connection, "COMMIT;");
    }

    /// <summary>
    /// Leases up to maximum due jobs (clamped to 1..500) inside one write transaction. A zero or
    /// negative lease duration falls back to five minutes. For example, with nowUtc at 10:00 and a
    /// 2-minute lease, claimed rows get lease_until_utc 10:02 and return to Pending at the first
    /// claim at or after that time.
    /// </summary>
    public IReadOnlyList<IndexQueueItem> ClaimDue(FenviTiaProject project, DateTime nowUtc, TimeSpan leaseDuration, int maximum = 25)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, "BEGIN IMMEDIATE;");
        var now = UtcText(nowUtc);
        var leaseUntil = UtcText(nowUtc.Add(leaseDuration <= TimeSpan.Zero ? TimeSpan.FromMinutes(5) : leaseDuration));
        // Reclaims jobs whose lease has run out, so a worker that stopped without settling its
        // jobs does not block them for good. The text comparison works because UtcText always
        // writes the same fixed-width UTC layout.
        Execute(connection, "UPDATE index_queue SET state = 'Pending', lease_until_utc = '', updated_utc = $now WHERE state = 'Leased' AND lease_until_utc <= $now;", new Dictionary<string, object?> { ["$now"] = now });
        using var command = connection.CreateCommand();
        // FullRebuild jobs come first, then Delete, then Upsert, then any other operation, with
        // oldest id first within each group.
        command.CommandText = """
SELECT id, source_path, operation, content_hash, not_before_utc, attempts, max_attempts, last_error
FROM index_queue
WHERE state = 'Pending' AND not_before_utc <= $now
ORDER BY CASE operation WHEN 'FullRebuild' THEN 0 WHEN 'Delete' THEN 1 WHEN 'Upsert' THEN 2 ELSE 3 END, id
LIMIT $maximum;
""";
        command.Parameters.AddWithValue("$now", now);
        command.Parameters.AddWithValue("$maximum", Math.Clamp(maximum, 1, 500));
        using var reader = command.ExecuteReader();
        var result = new List<IndexQueueItem>();
        while (reader.Read())
        {
            result.Add(new IndexQueueItem
            {
                Id = reader.GetInt64(0),
                SourcePath = reader.GetString(1),
                Operation = reader.GetString(2),
                ContentHash = reader.GetString(3),
                NotBeforeUtc = ParseUtc(reader.GetString(4)),
                Attempts = reader.GetInt32(5),
                MaxAttempts = reader.GetInt32(6),
                LastError = reader.GetString(7)
            });
        }

        // All due rows are read into the list before any row is updated to Leased.
        reader.Close();
        foreach (var item in result)
        {
            // The state = 'Pending' guard keeps the update from touching a row whose state has
            // changed since it was selected.
            Execute(connection, "UPDATE index_queue SET state = 'Leased', lease_until_utc = $lease, updated_utc = $now WHERE id = $id AND state = 'Pending';", new Dictionary<string, object?>
            {
                ["$lease"] = leaseUntil,
                ["$now"] = now,
                ["$id"] = item.Id
            });
        }
        RefreshStateFromQueue(connection);
        Execute(connection, "COMMIT;");
        return result;
    }

    /// <summary>
    /// Same selection as ClaimDue but without leasing, so the returned jobs stay Pending and
    /// another caller may take them. It still resets expired leases, so it is not a pure read.
    /// </summary>
    public IReadOnlyList<IndexQueueItem> GetDue(FenviTiaProject project, DateTime nowUtc, int maximum = 25)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, "UPDATE index_queue SET state = 'Pending', lease_until_utc = '', updated_utc = $now WHERE state = 'Leased' AND lease_until_utc <= $now;", new Dictionary<string, object?> { ["$now"] = UtcText(nowUtc) });
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, source_path, operation, content_hash, not_before_utc, attempts, max_attempts, last_error
FROM index_queue
WHERE state = 'Pending' AND not_before_utc <= $now
ORDER BY CASE operation WHEN 'FullRebuild' THEN 0 WHEN 'Delete' THEN 1 WHEN 'Upsert' THEN 2 ELSE 3 END, id
LIMIT $maximum;
""";
        command.Parameters.AddWithValue("$now", UtcText(nowUtc));
        command.Parameters.AddWithValue("$maximum", Math.Clamp(maximum, 1, 500));
        using var reader = command.ExecuteReader();
        var result = new List<IndexQueueItem>();
        while (reader.Read())
        {
            result.Add(new IndexQueueItem
            {
                Id = reader.GetInt64(0),
                SourcePath = reader.GetString(1),
                Operation = reader.GetString(2),
                ContentHash = reader.GetString(3),
                NotBeforeUtc = ParseUtc(reader.GetString(4)),
                Attempts = reader.GetInt32(5),
                MaxAttempts = reader.GetInt32(6),
                LastError = reader.GetString(7)
            });
        }

        return result;
    }

    /// <summary>
    /// Removes the job outright. Once every job is gone, the status becomes "Up to date" unless a
    /// full rebuild is flagged.
    /// </summary>
    public void Complete(FenviTiaProject project, long id)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, "DELETE FROM index_queue WHERE id = $id;", new Dictionary<string, object?> { ["$id"] = id });
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// Records one failed attempt and returns true when the job has used up its attempts and is now
    /// Failed. A MaxAttempts below 1 counts as 1.
    /// </summary>
    public bool Fail(FenviTiaProject project, IndexQueueItem item, Exception error, DateTime nowUtc)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var attempts = item.Attempts + 1;
        var terminal = attempts >= Math.Max(1, item.MaxAttempts);
        // Backoff is 5 seconds times 2 to the attempt count, capped at 900 seconds: attempt 1
        // waits 10 s, attempt 3 waits 40 s, and attempts 8 and above wait 900 s.
        var delay = Math.Min(900, Math.Pow(2, Math.Min(attempts, 9)) * 5);
        Execute(connection, """
UPDATE index_queue
SET attempts = $attempts,
    last_error = $error,
    state = $state,
    not_before_utc = $not_before,
    updated_utc = $updated
WHERE id = $id;
""", new Dictionary<string, object?>
        {
            ["$attempts"] = attempts,
            ["$error"] = LimitError(error?.Message ?? "Unknown indexing failure."),
            ["$state"] = terminal ? "Failed" : "Pending",
            ["$not_before"] = UtcText(nowUtc.AddSeconds(delay)),
            ["$updated"] = UtcText(nowUtc),
            ["$id"] = item.Id
        });
        // Sets the status text directly rather than through RefreshStateFromQueue, so a pending
        // full rebuild flag does not change the state chosen here.
        SetStatus(connection, terminal ? "Attention required" : "Changes waiting", error?.Message ?? "", null, null, null);
        return terminal;
    }

    /// <summary>
    /// Reschedules a Pending or Leased job and releases its lease; a Failed job is not touched. The
    /// reason is stored as last_error, cut to 2000 characters.
    /// </summary>
    public void Defer(FenviTiaProject project, long id, DateTime notBeforeUtc, string reason = "")
    {
        EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, """
UPDATE index_queue
SET state = 'Pending', lease_until_utc = '', not_before_utc = $not_before, last_error = $reason, updated_utc = $updated
WHERE id = $id AND state IN ('Pending', 'Leased');
""", new Dictionary<string, object?>
        {
            ["$not_before"] = UtcText(notBeforeUtc),
            ["$reason"] = LimitError(reason),
            ["$updated"] = UtcText(DateTime.UtcNow),
            ["$id"] = id
        });
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// Drops only Pending Upsert jobs; Leased or Failed Upserts and every other operation stay
    /// queued.
    /// </summary>
    public void RemovePendingUpserts(FenviTiaProject project)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        Execute(connection, "DELETE FROM index_queue WHERE operation = 'Upsert' AND state = 'Pending';");
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// Sets the state to "Indexing" and clears the last error. The next RefreshStateFromQueue
    /// overwrites the state again.
    /// </summary>
    public void SetProcessing(FenviTiaProject project)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        SetStatus(connection, "Indexing", "", null, null, null);
    }

    /// <summary>
    /// With fullRebuildRequired true, sets the flag and the state text; with false, clears the flag
    /// and leaves the state to the refresh below. Either way the reconcile time is stamped.
    /// </summary>
    public void MarkReconciled(FenviTiaProject project, string fingerprint, bool fullRebuildRequired)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        SetStatus(connection, fullRebuildRequired ? "Full rebuild required" : null, null, null, UtcText(DateTime.UtcNow), fullRebuildRequired);
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// Stores the fingerprint, clears the error and rebuild flag and stamps the success time. The
    /// refresh below can still turn "Up to date" into "Changes waiting" or "Attention required"
    /// when jobs remain.
    /// </summary>
    public void MarkSuccessful(FenviTiaProject project, string fingerprint)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        SetStatus(connection, "Up to date", "", fingerprint, null, false, UtcText(DateTime.UtcNow));
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// The counts come from the queue at read time, not from the stored state, so they can differ
    /// from what the state text says.
    /// </summary>
    public ProjectIndexStatus GetStatus(FenviTiaProject project)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT state, fingerprint, last_successful_index_utc, last_reconcile_utc, last_error, full_rebuild_required,
       (SELECT COUNT(*) FROM index_queue WHERE state IN ('Pending', 'Leased')),
       (SELECT COUNT(*) FROM index_queue WHERE state = 'Failed')
FROM index_status WHERE singleton_id = 1;
""";
        using var reader = command.ExecuteReader();
        // EnsureCreated inserts the singleton row, so this default is only a guard.
        if (!reader.Read())
        {
            return new ProjectIndexStatus();
        }

        return new ProjectIndexStatus
        {
            State = reader.GetString(0),
            Fingerprint = reader.GetString(1),
            LastSuccessfulIndexUtc = reader.GetString(2),
            LastReconcileUtc = reader.GetString(3),
            LastError = reader.GetString(4),
            FullRebuildRequired = reader.GetInt32(5) != 0,
            PendingChanges = reader.GetInt32(6),
            FailedChanges = reader.GetInt32(7)
        };
    }

    /// <summary>
    /// Reads status without creating or changing anything, for callers that must not write to the
    /// database. A missing file or a missing status table gives the default "Not indexed" status.
    /// </summary>
    public ProjectIndexStatus GetStatusReadOnly(FenviTiaProject project)
    {
        var databasePath = _stateStore.GetDatabasePath(project);
        if (!File.Exists(databasePath))
        {
            return new ProjectIndexStatus();
        }

        try
        {
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            using var tableCommand = connection.CreateCommand();
            tableCommand.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'index_status';";
            if (Convert.ToInt32(tableCommand.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0)
            {
                return new ProjectIndexStatus();
            }

            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT state, fingerprint, last_successful_index_utc, last_reconcile_utc, last_error, full_rebuild_required,
       (SELECT COUNT(*) FROM index_queue WHERE state IN ('Pending', 'Leased')),
       (SELECT COUNT(*) FROM index_queue WHERE state = 'Failed')
FROM index_status WHERE singleton_id = 1;
""";
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return new ProjectIndexStatus();
            }

            return new ProjectIndexStatus
            {
                State = reader.GetString(0),
                Fingerprint = reader.GetString(1),
                LastSuccessfulIndexUtc = reader.GetString(2),
                LastReconcileUtc = reader.GetString(3),
                LastError = reader.GetString(4),
                FullRebuildRequired = reader.GetInt32(5) != 0,
                PendingChanges = reader.GetInt32(6),
                FailedChanges = reader.GetInt32(7)
            };
        }
        catch
        {
            // Any failure while opening or reading is reported as the unavailable state with a
            // full rebuild flagged, so callers treat the index as stale.
            return new ProjectIndexStatus { State = ProjectIndexStatus.UnavailableState, FullRebuildRequired = true };
        }
    }

    /// <summary>
    /// Gives every Failed job a fresh start: it becomes due at once with zero attempts and no
    /// error, keeping its own attempt limit.
    /// </summary>
    public void RetryFailures(FenviTiaProject project)
    {
        EnsureCreated(project);
        using var connection = Open(project);
        var now = UtcText(DateTime.UtcNow);
        Execute(connection, "UPDATE index_queue SET state = 'Pending', attempts = 0, last_error = '', not_before_utc = $now, updated_utc = $now WHERE state = 'Failed';", new Dictionary<string, object?> { ["$now"] = now });
        RefreshStateFromQueue(connection);
    }

    /// <summary>
    /// Pooling is off and each caller disposes its connection, so the file is not held open between
    /// calls.
    /// </summary>
    private Microsoft.Data.Sqlite.SqliteConnection Open(FenviTiaProject project)
    {
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = _stateStore.GetDatabasePath(project), Pooling = false };
        var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Failed jobs outrank waiting ones: one failed and three pending gives "Attention required",
    /// none of either gives "Up to date". The SQL CASE lets the full rebuild flag override
    /// whichever was chosen.
    /// </summary>
    private static void RefreshStateFromQueue(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        var pending = ScalarInt(connection, "SELECT COUNT(*) FROM index_queue WHERE state IN ('Pending', 'Leased');");
        var failed = ScalarInt(connection, "SELECT COUNT(*) FROM index_queue WHERE state = 'Failed';");
        var state = failed > 0 ? "Attention required" : pending > 0 ? "Changes waiting" : "Up to date";
        Execute(connection, """
UPDATE index_status
SET state = CASE WHEN full_rebuild_required = 1 THEN 'Full rebuild required' ELSE $state END,
    updated_utc = $updated
WHERE singleton_id = 1;
""", new Dictionary<string, object?> { ["$state"] = state, ["$updated"] = UtcText(DateTime.UtcNow) });
    }

    /// <summary>
    /// A null argument leaves its column unchanged through COALESCE, so callers pass only the
    /// fields they want to set; updated_utc is always stamped.
    /// </summary>
    private static void SetStatus(Microsoft.Data.Sqlite.SqliteConnection connection, string? state, string? error, string? fingerprint, string? reconcileUtc, bool? fullRebuild, string? successUtc = null)
    {
        Execute(connection, """
UPDATE index_status SET
  state = COALESCE($state, state),
  last_error = COALESCE($error, last_error),
  fingerprint = COALESCE($fingerprint, fingerprint),
  last_reconcile_utc = COALESCE($reconcile, last_reconcile_utc),
  full_rebuild_required = COALESCE($full_rebuild, full_rebuild_required),
  last_successful_index_utc = COALESCE($success, last_successful_index_utc),
  updated_utc = $updated
WHERE singleton_id = 1;
""", new Dictionary<string, object?>
        {
            ["$state"] = state ?? (object)DBNull.Value,
            ["$error"] = error is null ? DBNull.Value : LimitError(error),
            ["$fingerprint"] = fingerprint ?? (object)DBNull.Value,
            ["$reconcile"] = reconcileUtc ?? (object)DBNull.Value,
            ["$full_rebuild"] = fullRebuild is null ? DBNull.Value : fullRebuild.Value ? 1 : 0,
            ["$success"] = successUtc ?? (object)DBNull.Value,
            ["$updated"] = UtcText(DateTime.UtcNow)
        });
    }

    private static int ScalarInt(Microsoft.Data.Sqlite.SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null parameter value is sent as DBNull so SQLite receives NULL.
    /// </summary>
    private static void Execute(Microsoft.Data.Sqlite.SqliteConnection connection, string sql, Dictionary<string, object?>? parameters = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (parameters is not null)
        {
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches column names without regard to case, as SQLite does, and adds the column only when
    /// no existing one matches. The table name is put into the SQL text as given.
    /// </summary>
    private static void EnsureColumn(Microsoft.Data.Sqlite.SqliteConnection connection, string table, string column, string definition)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(Convert.ToString(reader["name"], System.Globalization.CultureInfo.InvariantCulture), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        Execute(connection, $"ALTER TABLE {table} ADD COLUMN {column} {definition};");
    }

    /// <summary>
    /// Global jobs share the path "*"; any other blank path becomes the empty string, and the rest
    /// go through ProjectAssetService.NormalizePath so one file always maps to one queue key.
    /// </summary>
    private static string NormalizeQueuePath(string sourcePath, string operation)
    {
        if (operation is "FullRebuild" or "Reconcile")
        {
            return "*";
        }

        return string.IsNullOrWhiteSpace(sourcePath) ? "" : ProjectAssetService.NormalizePath(sourcePath);
    }

    /// <summary>
    /// The round-trip "o" format on a UTC value always ends in Z and has a fixed width, which is
    /// what lets SQL compare these values as plain text.
    /// </summary>
    private static string UtcText(DateTime value)
    {
        return value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the stored value back as UTC; text that does not parse gives DateTime.MinValue rather
    /// than an exception.
    /// </summary>
    private static DateTime ParseUtc(string value)
    {
        return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var result) ? result : DateTime.MinValue;
    }

    /// <summary>
    /// Null becomes empty and anything over 2000 characters is cut to its first 2000.
    /// </summary>
    private static string LimitError(string value)
    {
        value ??= "";
        return value.Length <= 2000 ? value : value[..2000];
    }
}
