/*
 * Defines the records for background jobs that paired devices submit: the request, the stored job
 * with fingerprints, progress, attempts and timing, and an authorization result. It also defines
 * options that plug in authorize and execute delegates plus limits, an exception carrying an error
 * code, and a machine-wide heavy-work lease. Authorization denies by default with a
 * processing-permission reason.
 */
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

public sealed class DeviceJobAuthorization
{
    public bool Allowed { get; init; }
    public string Epoch { get; init; } = "";
    public string Reason { get; init; } = "Processing permission is required.";
}

public sealed class DeviceJobRequest
{
    /// <summary>
    /// JsonRequired makes deserialization fail when these are absent, so their defaults only matter
    /// for requests built in code.
    /// </summary>
    [JsonRequired]
    public string RequestId { get; set; } = "";
    [JsonRequired]
    public string ProjectId { get; set; } = "";
    [JsonRequired]
    public DeviceJobKind Kind { get; set; }=DeviceJobKind.IndexProject;
    public string? ExpectedOwnerEpoch { get; set; }
    public DateTime? DeadlineUtc { get; set; }
}

public sealed class DeviceJob
{
    public string JobId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string RequesterDeviceId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public DeviceJobKind Kind { get; set; }
    public string OwnerEpoch { get; set; } = "";
    public string OwnerKeyFingerprint { get; set; } = "";
    public string ProjectRootFingerprint { get; set; } = "";
    public Dictionary<string,string> RevisionManifest { get; set; } = new(StringComparer.Ordinal);
    public string RevisionFingerprint { get; set; } = "";
    public string RequestFingerprint { get; set; } = "";
    public DeviceJobState State { get; set; } = DeviceJobState.Queued;
    public int ProgressCurrent { get; set; }
    public int ProgressTotal { get; set; }
    public string Message { get; set; } = "Queued";
    public string Error { get; set; } = "";
    public int Attempts { get; set; }
    public bool CancellationRequested { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime DeadlineUtc { get; set; }
    public DateTime NotBeforeUtc { get; set; }
    /// <summary>
    /// Every state other than Queued and Running counts as terminal, including any state added
    /// later.
    /// </summary>
    public bool IsTerminal => State is not (DeviceJobState.Queued or DeviceJobState.Running);
}

public sealed class DeviceJobServiceOptions
{
    public string? StorageRoot { get; set; }
    public Func<string,string,DeviceJobKind,DeviceJobAuthorization>? Authorize { get; set; }
    public Func<FenviTiaProject,DeviceJob,IProgress<FileToolsProgress>,CancellationToken,Task>? Execute { get; set; }
    public int MaxJobs { get; set; } = 500;
    public int MaxAttempts { get; set; } = 3;
}

public sealed class DeviceJobException(string code,string message):InvalidOperationException(message)
{
    public string ErrorCode { get; } = code;
}

public static class DeviceHeavyWorkLease
{
    /// <summary>
    /// The lease key is a synthetic project folder under AppDataFolder. All callers using the same
    /// registry folder therefore compete for one project work lock, whatever project they process.
    /// </summary>
    private static FenviTiaProject Key(FenviTiaRegistryService registry)=>new(){ProjectFolder=Path.Combine(registry.AppDataFolder,"background-worker-owner")};
    public static Task<IDisposable> AcquireAsync(FenviTiaRegistryService registry,CancellationToken token=default)
        =>FenviTiaProjectWorkLock.AcquireAsync(Key(registry),token,null);
    public static Task<IDisposable> TryAcquireAsync(FenviTiaRegistryService registry,CancellationToken token=default)
        =>FenviTiaProjectWorkLock.TryAcquireAsync(Key(registry),token,null);
}
