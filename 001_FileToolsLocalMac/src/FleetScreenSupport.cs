using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// Supporting types of the inline Fleet screen (BuildFleetScreenCore in ProjectHubWindow.23.cs).
// Each is a view over what Core already keeps: the coordinator's job ledger, this Worker's own
// attempt records, the fleet settings and the paired computers in the secure LAN settings.

/// <summary>A fleet job's state as the Fleet screen shows it.</summary>
public enum DurableJobState { Queued, RetryWaiting, Leased, Running, ReviewRequired, Completed, Failed, Cancelled, SourceUnavailable }

/// <summary>What a computer takes part in: its fleet role, or Off when it offers no resources.</summary>
public enum SchedulingRole { Off, Worker, CoordinatorAndWorker }

/// <summary>One fleet job, from the coordinator's ledger or from this Worker's attempt records.</summary>
public sealed class DurableFleetJob
{
    public string JobId { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string Kind { get; init; } = "";
    public DurableJobState State { get; init; }
    public bool ReviewRequired => State == DurableJobState.ReviewRequired;
    public DateTime? LastHeartbeatUtc { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? RetryAtUtc { get; init; }
    public int Attempts { get; init; }
    public string WorkerDeviceId { get; init; } = "";
    public string FileManifestJson { get; init; } = "";
    public string? ResultJson { get; init; }
    public string LastError { get; init; } = "";

    /// <summary>
    /// Maps a ledger state: a queued job with a retry time ahead waits for its retry, sending is
    /// the lease on the Worker, checking is the owner's check before the result is applied, and a
    /// stale job's source changed under it.
    /// </summary>
    internal static DurableJobState Map(FleetJobState state, DateTime retryAfterUtc) => state switch
    {
        FleetJobState.Queued => retryAfterUtc > DateTime.UtcNow ? DurableJobState.RetryWaiting : DurableJobState.Queued,
        FleetJobState.Sending => DurableJobState.Leased,
        FleetJobState.Processing or FleetJobState.Returning => DurableJobState.Running,
        FleetJobState.Checking => DurableJobState.ReviewRequired,
        FleetJobState.Ready => DurableJobState.Completed,
        FleetJobState.Cancelled => DurableJobState.Cancelled,
        FleetJobState.Stale => DurableJobState.SourceUnavailable,
        _ => DurableJobState.Failed
    };

    internal static DurableFleetJob From(FleetJob job)
    {
        var state = Map(job.State, job.RetryAfterUtc);
        var failed = state is DurableJobState.Failed or DurableJobState.SourceUnavailable;
        return new()
        {
            JobId = job.JobId, RequestId = job.AttemptId, Kind = "Prepare " + job.FileName, State = state,
            // The ledger keeps one time per job, its last update.
            LastHeartbeatUtc = job.UpdatedUtc, CreatedUtc = job.UpdatedUtc,
            RetryAtUtc = job.RetryAfterUtc > DateTime.UtcNow ? job.RetryAfterUtc : null,
            Attempts = job.Attempts, WorkerDeviceId = job.WorkerDeviceId,
            // The file counts as prepared for the Worker once every byte has been sent.
            FileManifestJson = job.TotalBytes > 0 && job.ProgressBytes >= job.TotalBytes
                ? JsonSerializer.Serialize(new { fileName = job.FileName, bytes = job.TotalBytes, inputHash = job.InputHash }) : "",
            ResultJson = state is DurableJobState.ReviewRequired or DurableJobState.Completed
                ? JsonSerializer.Serialize(new Dictionary<string, string?>
                {
                    ["detail"] = job.Message,
                    ["workInputHash"] = job.InputHash.Length >= 12 ? job.InputHash : null,
                    ["checkedUtc"] = state == DurableJobState.Completed ? job.UpdatedUtc.ToString("O", CultureInfo.InvariantCulture) : null
                }.Where(p => p.Value != null).ToDictionary()) : null,
            LastError = failed ? job.Message : ""
        };
    }

    internal static DurableFleetJob From(FleetWorkerRecord record, string workerDeviceId)
    {
        var state = Map(record.State, default);
        return new()
        {
            JobId = record.Offer.JobId, RequestId = record.Offer.AttemptId, Kind = "Prepare " + record.Offer.Extension + " file",
            State = state, LastHeartbeatUtc = record.UpdatedUtc, CreatedUtc = record.UpdatedUtc,
            WorkerDeviceId = workerDeviceId,
            ResultJson = record.ResultHash.Length >= 12
                ? JsonSerializer.Serialize(new { detail = record.Message, workInputHash = record.Offer.InputHash, proposedOutputHash = record.ResultHash }) : null,
            LastError = state is DurableJobState.Failed or DurableJobState.SourceUnavailable ? record.Message : ""
        };
    }
}

/// <summary>The host's fleet jobs: the coordinator's ledger, then this Worker's own attempts.</summary>
public sealed class FleetJobsView(ApplicationBackgroundHost host)
{
    public DurableFleetJob[] LoadJobs() =>
        Task.Run(() => host.FleetCoordinator.ListJobsAsync()).GetAwaiter().GetResult().Select(DurableFleetJob.From).ToArray();

    public DurableFleetJob? LoadJob(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId)) return null;
        var job = LoadJobs().FirstOrDefault(j => j.JobId == jobId);
        if (job != null) return job;
        var local = Task.Run(() => host.FleetWorker.GetLocalStatusAsync()).GetAwaiter().GetResult();
        var record = local.Jobs.FirstOrDefault(r => r.Offer.JobId == jobId);
        return record == null ? null : DurableFleetJob.From(record, host.Identity.DeviceId);
    }
}

/// <summary>A Worker's part in the fleet as the coordinator or the Worker itself sees it.</summary>
public sealed class FleetMembershipRecord
{
    public string WorkerDeviceId { get; init; } = "";
    public string WorkerDeviceName { get; init; } = "";
    public string CoordinatorDeviceId { get; init; } = "";
    public string CoordinatorDeviceName { get; init; } = "";
    public string CurrentStatusDetail { get; init; } = "";
    public string LastJobId { get; init; } = "";
    public string LastJobState { get; init; } = "";
    public int ActiveJobCount { get; init; }
    public string ResourceSchedulingState { get; init; } = "";
    public DateTime StatusObservedAtUtc { get; init; }
    public DateTime? OldestActiveJobLane { get; init; }
}

/// <summary>
/// Membership read from the fleet settings: a coordinator lists its approved Workers with their
/// ledger jobs; a Worker lists itself with its own attempt records.
/// </summary>
public sealed class FleetMembershipView(ApplicationBackgroundHost host)
{
    public async Task<FleetMembershipRecord[]> LoadWorkerRecordsAsync()
    {
        var settings = host.FleetSettings.Load();
        var peers = host.LanSharing.Store.Load().KnownPeers;
        string Name(string id) => id == host.Identity.DeviceId ? "This computer" :
            peers.FirstOrDefault(p => p.DeviceId == id)?.DeviceName ?? id;
        if (settings.Role == FleetRole.Coordinator)
        {
            var jobs = await host.FleetCoordinator.ListJobsAsync();
            return settings.ApprovedWorkerIds.Select(id =>
            {
                var own = jobs.Where(j => j.WorkerDeviceId == id).OrderByDescending(j => j.UpdatedUtc).ToArray();
                var active = own.Where(j => !j.IsTerminal).ToArray();
                var last = own.FirstOrDefault();
                return new FleetMembershipRecord
                {
                    WorkerDeviceId = id, WorkerDeviceName = Name(id),
                    CoordinatorDeviceId = host.Identity.DeviceId, CoordinatorDeviceName = Name(host.Identity.DeviceId),
                    CurrentStatusDetail = last?.Message ?? "No fleet jobs yet",
                    LastJobId = last?.JobId ?? "",
                    LastJobState = last == null ? "" : DurableFleetJob.Map(last.State, last.RetryAfterUtc).ToString(),
                    ActiveJobCount = active.Length,
                    ResourceSchedulingState = SchedulingRole.Worker.ToString(),
                    StatusObservedAtUtc = last?.UpdatedUtc ?? DateTime.MinValue,
                    OldestActiveJobLane = active.Length == 0 ? null : active.Min(j => j.UpdatedUtc)
                };
            }).ToArray();
        }
        if (settings.Role != FleetRole.Worker || string.IsNullOrWhiteSpace(settings.CoordinatorDeviceId)) return [];
        var status = await host.FleetWorker.GetLocalStatusAsync();
        var running = status.Jobs.Where(r => r.State is FleetJobState.Sending or FleetJobState.Processing).ToArray();
        var latest = status.Jobs.OrderByDescending(r => r.UpdatedUtc).FirstOrDefault();
        return
        [
            new FleetMembershipRecord
            {
                WorkerDeviceId = host.Identity.DeviceId, WorkerDeviceName = Name(host.Identity.DeviceId),
                CoordinatorDeviceId = settings.CoordinatorDeviceId, CoordinatorDeviceName = Name(settings.CoordinatorDeviceId),
                CurrentStatusDetail = !settings.ResourcesEnabled ? "Not offering resources" : settings.PauseNewWork ? "Paused" : status.Busy ? "Busy" : "Available",
                LastJobId = latest?.Offer.JobId ?? "",
                LastJobState = latest == null ? "" : DurableFleetJob.Map(latest.State, default).ToString(),
                ActiveJobCount = running.Length,
                ResourceSchedulingState = (settings.ResourcesEnabled ? SchedulingRole.Worker : SchedulingRole.Off).ToString(),
                // This computer's own records are read now.
                StatusObservedAtUtc = DateTime.UtcNow,
                OldestActiveJobLane = running.Length == 0 ? null : running.Min(r => r.UpdatedUtc)
            }
        ];
    }

    /// <summary>Settles this Worker's expired attempts so its stored status is current again.</summary>
    public Task PublishCurrentSnapshotAsync() => host.FleetWorker.CleanupExpiredAsync();
}

public static class FleetScreenHostExtensions
{
    extension(ApplicationBackgroundHost host)
    {
        public FleetJobsView Jobs => new(host);
        public FleetMembershipView Membership => new(host);
    }
}

/// <summary>A connection state for a paired computer as the Fleet screen shows it.</summary>
public enum DeviceConnectionState { Unknown, Connected, Busy, TemporarilyOffline, VersionMismatch, CapabilityMissing }

/// <summary>A paired computer's presence, read from its last secure connection.</summary>
public sealed class FleetMemberPresenceRecord
{
    public string DeviceId { get; init; } = "";
    public string StatusDetail { get; init; } = "";
    public string AdvertisedUntilUtc { get; init; } = "";
    public int SchemaVersion { get; init; }
    public string[] Capabilities { get; init; } = [];
}

public static class DeviceRecordSchema
{
    /// <summary>Fleet work needs the RSA certificate pairing (see FleetCoordinatorService.Validate).</summary>
    public const int LocalSchemaVersion = 2;
    public static readonly string[] DefaultCapabilities = [nameof(DeviceAccessCapability.Processing)];

    internal static int For(LanTrustedDevice device) => device.KeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256 ? 2 : 1;
}

public static class TransientStatusMapper
{
    public static DeviceConnectionState PeerAvailableConnection(int localSchema, int peerSchema,
        IReadOnlyCollection<string> required, IReadOnlyCollection<string> offered) =>
        localSchema != peerSchema ? DeviceConnectionState.VersionMismatch :
        required.Except(offered, StringComparer.Ordinal).Any() ? DeviceConnectionState.CapabilityMissing :
        DeviceConnectionState.Connected;

    public static string LabelFor(DeviceConnectionState state) => state switch
    {
        DeviceConnectionState.Connected => "CONNECTED",
        DeviceConnectionState.Busy => "BUSY",
        DeviceConnectionState.TemporarilyOffline => "OFFLINE",
        DeviceConnectionState.VersionMismatch => "NEEDS UPDATE",
        DeviceConnectionState.CapabilityMissing => "PROCESSING NOT ALLOWED",
        _ => "UNKNOWN"
    };
}

/// <summary>The app-data folder on macOS.</summary>
public sealed class MacPlatformPaths
{
    public string AppDataFolder { get; } = new FenviTiaRegistryService("").AppDataFolder;
}

public static class LocalDeviceStorage
{
    /// <summary>The secure LAN settings folder that records the paired computers.</summary>
    public static string ResolveRegistryPath(string? path, MacPlatformPaths? paths) =>
        !string.IsNullOrWhiteSpace(path) ? path :
        paths != null ? Path.Combine(paths.AppDataFolder, "secure-lan") : new SecureLanSettingsStore().Folder;
}

/// <summary>Presence of the paired computers: a computer counts as present for five minutes after its last secure connection.</summary>
public sealed class StrictLocalRegistrySnapshot
{
    private static readonly TimeSpan PresenceWindow = TimeSpan.FromMinutes(5);
    public FleetMemberPresenceRecord[] Members { get; init; } = [];

    public static StrictLocalRegistrySnapshot LoadFromPath(string path, MacPlatformPaths? paths)
    {
        var store = new SecureLanSettingsStore(LocalDeviceStorage.ResolveRegistryPath(path, paths));
        var grants = new DeviceAccessPolicyStore(store).ListGrants();
        return new()
        {
            Members = store.Load().TrustedDevices.Where(d => d.LastConnectedUtc.HasValue && !d.PairingCommitPending).Select(d =>
            {
                var grant = grants.FirstOrDefault(g => g.DeviceId == d.DeviceId && g.Enabled);
                var capabilities = new List<string>();
                if (grant?.DataAccess == true) capabilities.Add(nameof(DeviceAccessCapability.DataAccess));
                if (grant?.AllowProcessing == true) capabilities.Add(nameof(DeviceAccessCapability.Processing));
                if (grant?.MemoryRead == true) capabilities.Add(nameof(DeviceAccessCapability.MemoryRead));
                if (grant?.MemoryContribute == true) capabilities.Add(nameof(DeviceAccessCapability.MemoryContribute));
                return new FleetMemberPresenceRecord
                {
                    DeviceId = d.DeviceId,
                    StatusDetail = "Last connected " + d.LastConnectedUtc!.Value.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt", CultureInfo.CurrentCulture),
                    AdvertisedUntilUtc = (d.LastConnectedUtc.Value + PresenceWindow).ToString("O", CultureInfo.InvariantCulture),
                    SchemaVersion = DeviceRecordSchema.For(d),
                    Capabilities = capabilities.ToArray()
                };
            }).ToArray()
        };
    }
}

public static class DeviceJobError
{
    /// <summary>The first line of a stored error, without a leading "code:" token.</summary>
    public static string ReadableMessage(string error)
    {
        var line = error.Trim().Split('\n')[0].Trim();
        var colon = line.IndexOf(':');
        return colon > 0 && line[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-') ? line[(colon + 1)..].Trim() : line;
    }
}

/// <summary>A job result: its JSON object, or the plain text an older result stored.</summary>
public sealed class ResultEnvelope
{
    public JsonElement Payload { get; init; }

    public static ResultEnvelope FromJsonOrLegacyText(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return new() { Payload = document.RootElement.Clone() };
        }
        catch (JsonException) { }
        return new() { Payload = JsonSerializer.SerializeToElement(new { detail = text }) };
    }
}

public sealed class JsonMetadataReportService
{
    /// <summary>One "name: value" line per field of the result, nested objects indented.</summary>
    public IReadOnlyList<string> BuildFinalReport(JsonElement payload)
    {
        var lines = new List<string>();
        void Add(JsonElement element, string indent)
        {
            foreach (var property in element.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Object) { lines.Add(indent + property.Name + ":"); Add(property.Value, indent + "  "); }
                else lines.Add(indent + property.Name + ": " + (property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText()));
        }
        if (payload.ValueKind == JsonValueKind.Object) Add(payload, "");
        return lines.Count == 0 ? ["No report details."] : lines;
    }
}

public sealed partial class ProjectHubWindow
{
    /// <summary>Reads a stored time; one without a zone counts as UTC.</summary>
    private static bool TryParseDateTimeRecord(string value, out DateTime utc) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);

    /// <summary>
    /// Shows what the coordinator's ledger holds for a result the owner is checking; the check
    /// itself runs in the coordinator before the prepared text is applied to the project.
    /// </summary>
    private async Task ReviewFleetResultAsync(string jobId)
    {
        try
        {
            var job = (await _backgroundHost!.FleetCoordinator.ListJobsAsync()).FirstOrDefault(j => j.JobId == jobId)
                ?? throw new InvalidOperationException("This job is no longer in the fleet history.");
            await ShowTextAsync("Review results", string.Join("\n",
                "File: " + job.FileName,
                "Worker: " + FleetWorkerName(job.WorkerDeviceId),
                "State: " + job.State + " · " + job.Message,
                "Input fingerprint: " + job.InputHash,
                "Transferred: " + job.ProgressBytes + " of " + job.TotalBytes + " bytes",
                "Attempts: " + job.Attempts,
                "Updated: " + job.UpdatedUtc.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt")));
        }
        catch (Exception ex) { await ShowNoticeAsync("Fleet Mode", "Could not open the result: " + ex.Message); }
    }

    /// <summary>
    /// The coordinator keeps no per-job retry, so a failed job is retried by queuing its project
    /// again for the same Worker; assets that still have open jobs are skipped there.
    /// </summary>
    private async Task RetryFleetJobAsync(string jobId)
    {
        try
        {
            var job = (await _backgroundHost!.FleetCoordinator.ListJobsAsync()).FirstOrDefault(j => j.JobId == jobId)
                ?? throw new InvalidOperationException("This job is no longer in the fleet history.");
            await _backgroundHost.FleetCoordinator.QueueProjectAsync(job.ProjectId, job.WorkerDeviceId);
            _backgroundHost.WakeFleetWork();
        }
        catch (Exception ex) { await ShowNoticeAsync("Fleet Mode", "Could not retry job: " + ex.Message); }
    }

    /// <summary>
    /// A project invitation whose withdrawal was interrupted leaves its project offered in the
    /// secure LAN settings; before a computer invitation is made, an expired one is withdrawn.
    /// </summary>
    private Task RecoverInterruptedSystemProjectVisibilityDisableAsync(ApplicationBackgroundHost? host)
    {
        var store = host?.LanSharing.Store ?? _lanSharing.Store;
        var settings = store.Load();
        if (!string.IsNullOrEmpty(settings.PendingInvitationProjectId) &&
            (settings.PendingInvitationExpiresAtUtc ?? DateTime.MinValue) <= DateTime.UtcNow)
        {
            store.Update(current =>
            {
                current.PendingInvitationProjectId = "";
                current.PendingInvitationExpiresAtUtc = null;
            });
            AppSupportLog.Info("Withdrew an expired project invitation before creating a computer invitation.");
        }
        return Task.CompletedTask;
    }
}
