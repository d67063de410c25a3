/*
 * Lets paired LAN devices read shared project memory or add a note to it, after the per-project
 * device policy allows them. Both public operations authorize the device, reject symbolic links on
 * the memory and control paths, and read the project's redaction settings before building a
 * ProjectMemoryStore. After the work they re-check the policy version and authorize again with the
 * epoch from the first decision. Checkpoint keeps one receipt file per device and request ID,
 * written as Pending before the append and Complete after it, under an exclusive lock file, so a
 * repeated request replays the stored outcome.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>Device-scoped human memory exposed to LAN workers.</summary>
public sealed class RemoteProjectMemoryService
{
    /// <summary>
    /// Consulted through Require, at least twice per public call: once before the work and again
    /// after it.
    /// </summary>
    private readonly DeviceAccessPolicyStore Policies;
    /// <summary>
    /// May be null; handed unchanged to every ProjectMemoryStore built here.
    /// </summary>
    private readonly PortableProjectIdentity? Identity;

    public RemoteProjectMemoryService(
        DeviceAccessPolicyStore policies,
        PortableProjectIdentity? identity = null)
    {
        Policies = policies;
        Identity = identity;
    }

    /// <summary>
    /// Treats null as empty, turns backslashes into slashes and matches whole segments without
    /// regard to case, so "a\Memory\x.md" returns true, "memorybank/x" returns false, and null or
    /// "" return false.
    /// </summary>
    public static bool IsMemoryPath(string? path) => (path ?? "")
        .Replace('\\', '/')
        .Split('/')
        .Any(segment =>
            segment.Equals("memory", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("portable-shared-memory.json", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws RemoteMemoryException with the policy's reason code on denial. Later checks pass the
    /// epoch from the first decision, so they are judged against the epoch the request began with.
    /// </summary>
    private DeviceAccessDecision Require(
        string? device,
        LanSharedProject project,
        DeviceAccessCapability capability,
        string? epoch)
    {
        var decision = Policies.Authorize(device, project, capability, epoch);
        if (!decision.Allowed)
            throw new RemoteMemoryException(decision.ReasonCode, decision.Reason);
        return decision;
    }

    public object Recall(
        string? device,
        LanSharedProject project,
        LanMemoryRequest input)
    {
        var decision = Require(device, project, DeviceAccessCapability.MemoryRead, input.ExpectedOwnerEpoch);
        // A null query is rejected, but an empty or whitespace query passes and yields a resume
        // instead of a search. MaxResults must still be 1 to 30 even when it goes unused.
        if (input.Query == null || input.Query.Length > 4096 || input.MaxResults is < 1 or > 30)
            throw new RemoteMemoryException(
                "invalid_memory_request",
                "Use a query of at most 4096 characters and 1 to 30 results.");

        // Runs before the policy version and settings are read, because those reads go through the
        // same control files.
        RequireSafeMemoryPaths(project.ProjectFolder);
        // Captured before the settings are read and compared after sanitizing, so a result is not
        // returned if the redaction policy changed while it was being built.
        var policyVersion = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);
        var settings = LocalRedactionVisibility.ReadProject(project.ProjectFolder);
        var store = new ProjectMemoryStore(
            project.ProjectFolder,
            settings.Memory,
            settings.Portable,
            Identity);
        // A whitespace-only query gives a resume; any other query searches, capped at MaxResults.
        object result = string.IsNullOrWhiteSpace(input.Query)
            ? new { Scope = "Shared", Resume = store.BuildResume() }
            : new { Scope = "Shared", Results = store.Search(input.Query, input.MaxResults) };
        result = LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder, result);
        LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, policyVersion);
        // A device whose access was withdrawn while the recall ran gets an exception here instead
        // of the result.
        Require(device, project, DeviceAccessCapability.MemoryRead, decision.Epoch);
        return result;
    }

    public LanMemoryCheckpointResult Checkpoint(
        string? device,
        LanSharedProject project,
        LanMemoryRequest input)
    {
        var decision = Require(device, project, DeviceAccessCapability.MemoryContribute, input.ExpectedOwnerEpoch);
        // The \A and \z anchors cover the whole ID, so "abc12345\n" fails. Tags must be present
        // but may be empty: at most eight, each non-null and at most 40 characters.
        if (input.RequestId == null ||
            !System.Text.RegularExpressions.Regex.IsMatch(input.RequestId, "\\A[a-zA-Z0-9._:-]{8,128}\\z") ||
            !ProjectMemoryStore.NoteTypes.Contains(input.Type) ||
            string.IsNullOrWhiteSpace(input.Text) ||
            input.Text.Length > 2000 ||
            input.Tags == null || input.Tags.Count > 8 ||
            input.Tags.Any(t => t == null || t.Length > 40))
            throw new RemoteMemoryException(
                "invalid_memory_request",
                "Supply a stable 8–128 character request_id, supported note type, 1–2000 character text, and up to eight short tags.");

        RequireSafeMemoryPaths(project.ProjectFolder);
        var policyVersion = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);
        var settings = LocalRedactionVisibility.ReadProject(project.ProjectFolder);
        // Missing memory settings count as disabled, as does Enabled being false or null.
        if (settings.Memory?.Enabled != true)
            throw new ProjectMemoryException("memory_disabled", "Enable AI memory in this project's settings before contributing.");
        // The hash covers type, text and tags but neither the device nor the request ID. Resending
        // identical content replays, and changed content under the same ID is a conflict.
        var body = Hash(JsonSerializer.Serialize(new { input.Type, input.Text, input.Tags }));
        var receiptDirectory = Path.Combine(project.ProjectFolder, ".lorranor", "remote-memory");
        // Checked both before and after CreateDirectory, so a link that appears at this path while
        // it is being created is still rejected.
        RejectLinks(receiptDirectory);
        Directory.CreateDirectory(receiptDirectory);
        RejectLinks(receiptDirectory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(receiptDirectory,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

        // Device and request ID are joined by a newline and hashed, so one request ID from two
        // devices maps to two receipt files, and neither value appears in the file name.
        var key = Hash(device + "\n" + input.RequestId);
        var receiptPath = Path.Combine(receiptDirectory, key + ".json");
        var checkpointLockPath = Path.Combine(receiptDirectory, "checkpoint.lock");
        RejectLinks(receiptPath);
        RejectLinks(checkpointLockPath);
        // Hold one exclusive receipt-directory lock file for the whole
        // check → append → receipt sequence without ever awaiting it.
        var lockOptions = new FileStreamOptions {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            lockOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // Held until the method returns. With FileShare.None, another checkpoint for this project
        // cannot open the lock while the receipt check, append and final receipt write run.
        using var checkpointLock = new FileStream(checkpointLockPath, lockOptions);
        SecureFilePermissions.TryRestrictToCurrentUser(checkpointLockPath);
        if (File.Exists(receiptPath))
        {
            // The size is checked before the receipt is read into memory. An oversized receipt, or
            // one that deserializes to null, is reported as needing owner review.
            if (new FileInfo(receiptPath).Length > 4096)
                throw new RemoteMemoryException("memory_receipt_unavailable", "The memory receipt needs owner review.");
            var existing = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receiptPath))
                           ?? throw new RemoteMemoryException("memory_receipt_unavailable", "The memory receipt needs owner review.");
            if (existing.BodyHash != body)
                throw new RemoteMemoryException(
                    "request_conflict",
                    "This request_id belongs to a different memory checkpoint. Use a new ID for different content.");
            // A Pending receipt means an earlier attempt wrote it but may or may not have appended
            // the note. A blind retry could duplicate the note, so the owner has to decide.
            if (existing.State != "Complete")
                throw new RemoteMemoryException(
                    "memory_outcome_uncertain",
                    "A previous attempt was interrupted. Ask the owner to review project memory before submitting again.");
            // Replays still require current authorization before the stored result is handed back.
            Require(device, project, DeviceAccessCapability.MemoryContribute, decision.Epoch);
            return new LanMemoryCheckpointResult {
                NoteId = existing.NoteId,
                Created = existing.Created,
                Replayed = true,
                AuthenticatedDeviceId = device!
            };
        }
        // Take(10001) bounds the scan. Once 10000 or more receipt files exist, new request IDs are
        // refused, while replays above still work.
        if (Directory.EnumerateFiles(receiptDirectory, "*.json").Take(10001).Count() >= 10000)
            throw new RemoteMemoryException(
                "memory_receipt_limit",
                "The owner must review the remote checkpoint receipt limit before more contributions.");

        // Saved as Pending before the append. A crash after the note is written leaves Pending,
        // and the uncertain-outcome branch above then blocks a retry.
        var receipt = new Receipt { BodyHash = body };
        SaveReceipt(receiptPath, receipt);
        LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, policyVersion);
        Require(device, project, DeviceAccessCapability.MemoryContribute, decision.Epoch);
        var store = new ProjectMemoryStore(
            project.ProjectFolder,
            settings.Memory,
            settings.Portable,
            Identity);
        // The note is attributed to "paired-device:" plus the device ID, and its session is the
        // request ID.
        var created = store.Append(input.Type, input.Text, input.Tags, "paired-device:" + device,
            new MemoryWriteContext { Scope = "Shared", Session = input.RequestId });
        receipt.NoteId = created.Note.Id;
        receipt.Created = created.Created;
        receipt.State = "Complete";
        SaveReceipt(receiptPath, receipt);
        // If this final check throws, the note and the Complete receipt remain. A later retry with
        // the same ID replays them, or fails at the replay authorization.
        Require(device, project, DeviceAccessCapability.MemoryContribute, decision.Epoch);
        return new LanMemoryCheckpointResult {
            NoteId = receipt.NoteId,
            Created = receipt.Created,
            AuthenticatedDeviceId = device!
        };
    }

    /// <summary>
    /// Per-request JSON record: State stays "Pending" until the note is appended, then becomes
    /// "Complete" together with the note ID and Created flag.
    /// </summary>
    private sealed class Receipt
    {
        public string BodyHash { get; set; } = "";
        public string State { get; set; } = "Pending";
        public string NoteId { get; set; } = "";
        public bool Created { get; set; }
    }

    /// <summary>
    /// Adds its own check after InventoryExportService.RejectLinks: a link target on either the
    /// file or the directory view of the path throws IOException.
    /// </summary>
    private static void RejectLinks(string path)
    {
        InventoryExportService.RejectLinks(path);
        if (new FileInfo(path).LinkTarget != null || new DirectoryInfo(path).LinkTarget != null)
            throw new IOException("Remote memory cannot follow symbolic links.");
    }

    /// <summary>
    /// Checks the root, three control paths, the memory folder and each top-level entry of that
    /// folder. It throws once there are more than 10000 entries, or once file sizes exceed 64 MiB
    /// (67,108,864 bytes). Directories count as entries but add no bytes.
    /// </summary>
    private static void RequireSafeMemoryPaths(string root)
    {
        // Policy evaluation reads these paths too, so reject symlinked
        // control files as well as memory contents.
        void Safe(string path)
        {
            RejectLinks(path);
        }
        Safe(root);
        Safe(Path.Combine(root, ".lorranor", "project.json"));
        Safe(Path.Combine(root, ".lorranor", "redaction-policy.json"));
        Safe(Path.Combine(root, ".lorranor", "portable"));
        var folder = Path.Combine(root, "memory");
        Safe(folder);
        if (!Directory.Exists(folder))
            return;
        long bytes = 0;
        var entries = 0;
        foreach (var path in Directory.EnumerateFileSystemEntries(folder))
        {
            if (++entries > 10000)
                throw new IOException("Remote memory exceeds its safety limit.");
            Safe(path);
            if (File.Exists(path))
                bytes += new FileInfo(path).Length;
            if (bytes > 64L * 1024 * 1024)
                throw new IOException("Remote memory exceeds its safety limit.");
        }
    }

    /// <summary>
    /// Writes the JSON to a fresh temp file, which CreateNew keeps from reusing an existing one. It
    /// flushes that file to disk and renames it over the receipt, so readers see either the old
    /// whole receipt or the new one. The finally block removes the temp file if the move did not
    /// happen.
    /// </summary>
    private static void SaveReceipt(string path, Receipt receipt)
    {
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        RejectLinks(path);
        RejectLinks(tempPath);
        var options = new FileStreamOptions {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var stream = new FileStream(tempPath, options))
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(receipt));
                stream.Write(bytes);
                stream.Flush(true);
            }
            // The target is checked again right before the move, in case a link was placed there
            // while the temp file was written.
            RejectLinks(path);
            File.Move(tempPath, path, true);
            SecureFilePermissions.TryRestrictToCurrentUser(path);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8 bytes, always 64 characters, which also makes it usable
    /// as a file name.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
