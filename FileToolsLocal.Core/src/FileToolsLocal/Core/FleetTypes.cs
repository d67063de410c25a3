/*
 * Data shapes for fleet work: offers and chunked wire payloads, job records that track a worker, a
 * state and retries, the records and capabilities that workers report, local status, and shared
 * size limits. Each is a mutable property bag with defaults. When JSON deserialization leaves a
 * field out, it keeps its initializer value, such as an empty string, instead of null.
 */
namespace FileToolsLocal.Core;

public sealed class FleetWorkOffer
{
    public int Version { get; set; } = 1;
    public string JobId { get; set; } = "";
    public string AttemptId { get; set; } = "";
    public string InputHash { get; set; } = "";
    public long InputBytes { get; set; }
    public string Extension { get; set; } = "";
    public ProcessingSettings Processing { get; set; } = new();
    public DateTime DeadlineUtc { get; set; }
}

public sealed class FleetJob
{
    public string JobId { get; set; } = "";
    public string AttemptId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string WorkerDeviceId { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string RevisionId { get; set; } = "";
    public string InputHash { get; set; } = "";
    public string FileName { get; set; } = "";
    public string SettingsEpoch { get; set; } = "";
    public string PermissionEpoch { get; set; } = "";
    public string OwnerFingerprint { get; set; } = "";
    public string ProcessingFingerprint { get; set; } = "";
    public FleetJobState State { get; set; }
    public long ProgressBytes { get; set; }
    public long TotalBytes { get; set; }
    public string Message { get; set; } = "Queued";
    public bool CleanupPending { get; set; }
    public int Attempts { get; set; }
    public DateTime RetryAfterUtc { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The default deadline is 24 hours after the object is created; a deserialized value replaces
    /// it.
    /// </summary>
    public DateTime DeadlineUtc { get; set; } = DateTime.UtcNow.AddHours(24);
    /// <summary>
    /// Only these five states end a job; any other state, such as Sending, counts as still active.
    /// </summary>
    public bool IsTerminal => State is FleetJobState.Ready or FleetJobState.Failed or FleetJobState.Stale or FleetJobState.Cancelled or FleetJobState.PermissionRevoked;
}

public sealed class FleetWirePayload
{
    public string JobId { get; set; } = "";
    public string AttemptId { get; set; } = "";
    public FleetWorkOffer? Offer { get; set; }
    public long Offset { get; set; }
    /// <summary>
    /// Base64 grows data by a third; a full 262,144-byte ChunkBytes chunk encodes to 349,528
    /// characters.
    /// </summary>
    public string DataBase64 { get; set; } = "";
}

public sealed class FleetWorkerCapabilities
{
    public int Version { get; set; } = 1;
    public bool Available { get; set; }
    public bool Busy { get; set; }
    /// <summary>
    /// Defaults advertise the extensions and input limit from FleetLimits.
    /// </summary>
    public string[] Extensions { get; set; } = FleetLimits.Extensions;
    public long MaxInputBytes { get; set; } = FleetLimits.MaxInputBytes;
    public string ProcessingProfile { get; set; } = "local-document-preparation-v1";
    public string Message { get; set; } = "";
}

public sealed class FleetWorkerRecord
{
    public FleetWorkOffer Offer { get; set; } = new();
    public string CoordinatorDeviceId { get; set; } = "";
    public string CoordinatorFingerprint { get; set; } = "";
    public string SettingsEpoch { get; set; } = "";
    public bool Acknowledged { get; set; }
    public long ReceivedBytes { get; set; }
    /// <summary>
    /// A new worker record begins in Sending with the matching message.
    /// </summary>
    public FleetJobState State { get; set; } = FleetJobState.Sending;
    public string ResultHash { get; set; } = "";
    public long ResultBytes { get; set; }
    public string Message { get; set; } = "Sending files";
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class FleetLocalStatus
{
    public IReadOnlyList<FleetWorkerRecord> Jobs { get; set; } = [];
    public long StoredBytes { get; set; }
    public bool Busy { get; set; }
}

/// <summary>
/// Deriving from InvalidOperationException lets handlers for that type also catch fleet faults,
/// while Code carries a stable identifier such as "fleet_container_limit".
/// </summary>
public sealed class FleetFault(string code, string message) : InvalidOperationException(message)
{ public string Code { get; } = code; }

public static class FleetLimits
{
    public const int ChunkBytes = 256 * 1024;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes; output is capped at half that.
    /// </summary>
    public const long MaxInputBytes = 64L * 1024 * 1024;
    public const long MaxOutputBytes = 32L * 1024 * 1024;
    public const int MaximumJobs = 500;
    public const int MaximumWorkerReceipts = 10_000;
    public static readonly string[] Extensions = [".txt", ".md", ".markdown", ".pdf", ".docx", ".csv", ".xlsx"];
}
