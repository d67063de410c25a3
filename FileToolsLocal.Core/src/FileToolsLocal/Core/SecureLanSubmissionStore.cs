/*
 * Stages documents that a remote LAN device uploads in pieces, until the local owner moves them
 * into a project or discards them. An upload runs Begin, then Append once per chunk in order, then
 * Complete, which checks the SHA-256 digest; the owner then calls Accept or Reject. State is a
 * JSON manifest plus one payload file per submission. Each public call loads, changes and saves
 * the whole manifest under a lock shared per folder.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

public sealed class SecureLanSubmissionStore
{
    /// <summary>
    /// Per-file limit, 26,214,400 bytes.
    /// </summary>
    public const long MaxSubmissionBytes = 25 * 1024 * 1024L;
    /// <summary>
    /// Limit on the summed declared lengths of Uploading and Pending entries (104,857,600 bytes);
    /// decided entries don't count.
    /// </summary>
    public const long MaxPendingBytes = 100 * 1024 * 1024L;
    public const int MaxChunkBytes = 192 * 1024;
    /// <summary>
    /// Static and keyed by folder, so all store instances over one folder share a lock within the
    /// process; on Windows the keys ignore case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Lookup ignores extension case, but the declared content type must equal the mapped one, e.g.
    /// .PDF with application/pdf.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AllowedTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv",
        [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };
    private readonly SecureLanSettingsStore _settings;
    private readonly string _folder;
    private readonly string _manifestPath;
    private object Sync => Locks.GetOrAdd(_folder, static _ => new object());
    /// <summary>
    /// On non-Windows systems the folder is limited to owner read, write and execute; failures
    /// there are ignored.
    /// </summary>
    public SecureLanSubmissionStore(SecureLanSettingsStore settings) { _settings = settings; _folder = Path.Combine(settings.Folder, "staged-submissions"); _manifestPath = Path.Combine(_folder, "submissions.json"); Directory.CreateDirectory(_folder); try { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { } }
    /// <summary>
    /// Includes decided entries, newest CreatedAtUtc first.
    /// </summary>
    public IReadOnlyList<LanStagedSubmission> List() => WithLock(Load).OrderByDescending(x => x.CreatedAtUtc).ToList();
    /// <summary>
    /// Validates outside the lock, then checks the quota, creates an empty payload and records an
    /// Uploading entry.
    /// </summary>
    public LanStagedSubmission Begin(string remoteDeviceId, string projectId, string fileName, string contentType, long totalLength, string sha256)
    {
        ValidateBegin(projectId, fileName, contentType, totalLength, sha256);
        return WithLock(() =>
        {
            // Example: with 90 MiB staged, a 15 MiB file fails (90 > 85), while a 10 MiB file
            // passes (90 > 90 is false).
            var entries = Load(); if (entries.Where(x => x.Status is LanSubmissionStatus.Uploading or LanSubmissionStatus.Pending).Sum(x => x.TotalLength) > MaxPendingBytes - totalLength) throw new LanSubmissionException("quota_exceeded", "The owner staging quota is full.");
            var item = new LanStagedSubmission { SubmissionId = Guid.NewGuid().ToString("N"), RemoteDeviceId = remoteDeviceId, FileName = fileName, ContentType = contentType, TotalLength = totalLength, Sha256 = sha256.ToLowerInvariant(), Status = LanSubmissionStatus.Uploading };
            // CreateNew throws if the payload already exists; Append later extends this empty
            // file.
            using (var _ = new FileStream(PayloadPath(item.SubmissionId), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            SecureFilePermissions.TryRestrictToCurrentUser(PayloadPath(item.SubmissionId));
            entries.Add(item); Save(entries); _settings.Audit("submission_started", true, remoteDeviceId, "", $"{fileName}; bytes={totalLength}"); return Clone(item);
        });
    }
    /// <summary>
    /// Appends one base64 chunk to the caller's own Uploading submission and saves the new length.
    /// </summary>
    public LanStagedSubmission Append(string remoteDeviceId, string submissionId, long offset, string dataBase64)
    {
        return WithLock(() =>
        {
            var entries = Load(); var item = FindActive(entries, remoteDeviceId, submissionId);
            // Chunks must arrive in order; resending a stored chunk fails because ReceivedLength
            // has moved past its offset.
            if (offset != item.ReceivedLength) throw new LanSubmissionException("invalid_offset", "Submission chunks must be sequential.");
            byte[] chunk; try { chunk = Convert.FromBase64String(dataBase64 ?? ""); } catch { throw new LanSubmissionException("invalid_submission", "Submission chunk encoding is invalid."); }
            // Null or empty data decodes to zero bytes and fails; e.g. with 300,000 declared and
            // 196,608 received, only 1 to 103,392 bytes fit.
            if (chunk.Length == 0 || chunk.Length > MaxChunkBytes || chunk.Length > item.TotalLength - item.ReceivedLength) throw new LanSubmissionException("invalid_submission", "Submission chunk size is invalid.");
            using (var stream = new FileStream(PayloadPath(submissionId), FileMode.Append, FileAccess.Write, FileShare.None, MaxChunkBytes, FileOptions.SequentialScan))
                stream.Write(chunk);
            item.ReceivedLength += chunk.Length;
            entries[entries.FindIndex(x => x.SubmissionId == submissionId)] = item;
            Save(entries); return Clone(item);
        });
    }
    /// <summary>
    /// Moves the entry to Pending only when all declared bytes have arrived and the payload hash
    /// matches.
    /// </summary>
    public LanStagedSubmission Complete(string remoteDeviceId, string submissionId)
    {
        return WithLock(() =>
        {
            var entries = Load(); var item = FindActive(entries, remoteDeviceId, submissionId);
            if (item.ReceivedLength != item.TotalLength) throw new LanSubmissionException("incomplete_submission", "The submitted byte count is incomplete.");
            // A digest mismatch removes both the payload and the entry rather than marking it
            // Rejected.
            if (!FixedEquals(HashFile(PayloadPath(submissionId)), item.Sha256)) { TryDelete(PayloadPath(submissionId)); entries.RemoveAll(x => x.SubmissionId == submissionId); Save(entries); _settings.Audit("submission_hash_rejected", false, remoteDeviceId, "", item.FileName); throw new LanSubmissionException("hash_mismatch", "The staged document failed SHA-256 verification."); }
            item.Status = LanSubmissionStatus.Pending; item.CompletedAtUtc = DateTime.UtcNow;
            entries[entries.FindIndex(x => x.SubmissionId == submissionId)] = item;
            Save(entries); _settings.Audit("submission_staged", true, remoteDeviceId, "", item.FileName); return Clone(item);
        });
    }
    /// <summary>
    /// Owner-side, with no device check: copies a Pending payload into the project source folder
    /// under a free name and returns that path.
    /// </summary>
    public string Accept(string submissionId, FenviTiaProject project)
    {
        if (project == null || string.IsNullOrWhiteSpace(project.ProjectId) || string.IsNullOrWhiteSpace(project.SourceFolder)) throw new ArgumentException("An owner-selected project source folder is required.", nameof(project));
        return WithLock(() =>
        {
            var entries = Load(); var item = entries.SingleOrDefault(x => x.SubmissionId == submissionId) ?? throw new KeyNotFoundException("Staged submission was not found.");
            if (item.Status != LanSubmissionStatus.Pending) throw new InvalidOperationException("Only verified pending submissions can be accepted.");
            // Re-runs the Begin checks, with a blank project id, on the stored entry, so an entry
            // that no longer passes them is refused.
            ValidateBegin("", item.FileName, item.ContentType, item.TotalLength, item.Sha256);
            var payload = PayloadPath(submissionId);
            if (!File.Exists(payload) || new FileInfo(payload).Length != item.TotalLength || !FixedEquals(HashFile(payload), item.Sha256)) throw new CryptographicException("The staged submission integrity check failed.");
            Directory.CreateDirectory(project.SourceFolder); var destination = UniqueDestination(project.SourceFolder, item.FileName);
            // overwrite is false, so if a file appears at that name after UniqueDestination
            // checked it, the copy throws.
            File.Copy(payload, destination, false);
            SecureLanFileCatalog.InvalidateFileIdIndexes();
            item.Status = LanSubmissionStatus.Accepted; item.DecisionAtUtc = DateTime.UtcNow; item.AcceptedProjectId = project.ProjectId;
            entries[entries.FindIndex(x => x.SubmissionId == submissionId)] = item;
            // The entry is saved as Accepted before the payload is deleted; a failed delete is
            // ignored.
            Save(entries); TryDelete(payload); _settings.Audit("submission_accepted", true, item.RemoteDeviceId, project.ProjectId, item.FileName);
            return destination;
        });
    }
    public void Reject(string submissionId)
    {
        WithLock(() =>
        {
            var entries = Load(); var item = entries.SingleOrDefault(x => x.SubmissionId == submissionId) ?? throw new KeyNotFoundException("Staged submission was not found.");
            // Uploading and Pending entries can be rejected; the entry stays in the manifest as
            // Rejected.
            if (item.Status is LanSubmissionStatus.Accepted or LanSubmissionStatus.Rejected) throw new InvalidOperationException("This submission has already been decided.");
            TryDelete(PayloadPath(submissionId)); item.Status = LanSubmissionStatus.Rejected; item.DecisionAtUtc = DateTime.UtcNow;
            entries[entries.FindIndex(x => x.SubmissionId == submissionId)] = item; Save(entries); _settings.Audit("submission_rejected", true, item.RemoteDeviceId, "", item.FileName); return 0;
        });
    }
    /// <summary>
    /// Any non-blank projectId is rejected, so a submitter cannot choose the project; Accept passes
    /// a blank one.
    /// </summary>
    private static void ValidateBegin(string projectId, string fileName, string contentType, long totalLength, string sha256)
    {
        // Requires a bare name of 1 to 160 characters, with no separators or control characters,
        // and not . or ..; for example, sub/a.txt fails.
        if (!string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) || fileName.Contains('/') || fileName.Contains('\\') || fileName is "." or ".." || fileName.Length > 160 || fileName.Any(char.IsControl)) throw new LanSubmissionException("invalid_submission", "The submission filename is unsafe.");
        if (!SecureLanFileCatalog.IsPortableFileName(fileName)) throw new LanSubmissionException("invalid_submission", "The submission filename is not supported safely on Windows.");
        var extension = Path.GetExtension(fileName); if (!AllowedTypes.TryGetValue(extension, out var expectedType) || !string.Equals(expectedType, contentType, StringComparison.OrdinalIgnoreCase)) throw new LanSubmissionException("invalid_submission", "This submission file type is not allowed.");
        if (totalLength is < 1 or > MaxSubmissionBytes) throw new LanSubmissionException("quota_exceeded", "The submission exceeds the per-file quota.");
        // Exactly 64 hex digits in either case; null fails since null?.Length is not 64.
        if (sha256?.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new LanSubmissionException("invalid_submission", "A SHA-256 digest is required.");
    }
    /// <summary>
    /// Only Uploading entries of the calling device match, so a completed upload or another
    /// device's id gives submission_not_found.
    /// </summary>
    private static LanStagedSubmission FindActive(List<LanStagedSubmission> entries, string deviceId, string submissionId) => entries.SingleOrDefault(x => x.SubmissionId == submissionId && x.RemoteDeviceId == deviceId && x.Status == LanSubmissionStatus.Uploading) ?? throw new LanSubmissionException("submission_not_found", "The active submission was not found.");
    private T WithLock<T>(Func<T> action) { lock (Sync) return action(); }
    /// <summary>
    /// A missing or null manifest reads as an empty list.
    /// </summary>
    private List<LanStagedSubmission> Load() => File.Exists(_manifestPath) ? JsonConvert.DeserializeObject<List<LanStagedSubmission>>(File.ReadAllText(_manifestPath)) ?? [] : [];
    private void Save(List<LanStagedSubmission> entries)
    {
        // Writes a temp file and renames it over the manifest instead of rewriting the manifest in
        // place.
        var temp = _manifestPath + ".tmp"; File.WriteAllText(temp, JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.Indented)); File.Move(temp, _manifestPath, true);
        SecureFilePermissions.TryRestrictToCurrentUser(_manifestPath);
    }
    private string PayloadPath(string id) => Path.Combine(_folder, id + ".payload");
    private static string HashFile(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
    /// <summary>
    /// Fixed-time byte comparison; hex case is ignored and invalid hex returns false.
    /// </summary>
    private static bool FixedEquals(string left, string right) { try { return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left), Convert.FromHexString(right)); } catch { return false; } }
    private static LanStagedSubmission Clone(LanStagedSubmission item) => JsonConvert.DeserializeObject<LanStagedSubmission>(JsonConvert.SerializeObject(item))!;
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// If report.pdf exists, tries report (2).pdf, report (3).pdf and so on up to (9999), then
    /// throws.
    /// </summary>
    private static string UniqueDestination(string root, string fileName)
    {
        var target = Path.Combine(root, fileName); if (!File.Exists(target)) return target;
        var stem = Path.GetFileNameWithoutExtension(fileName); var extension = Path.GetExtension(fileName);
        for (var i = 2; i < 10000; i++) { target = Path.Combine(root, $"{stem} ({i}){extension}"); if (!File.Exists(target)) return target; }
        throw new IOException("Could not allocate a destination filename.");
    }
}
