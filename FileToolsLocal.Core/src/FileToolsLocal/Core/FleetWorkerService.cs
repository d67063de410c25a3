/*
 * Runs the Worker side of fleet document preparation. A Coordinator offers a job, streams the
 * input in ordered chunks, starts processing, polls status, downloads the prepared text in chunks,
 * and finally acknowledges or cancels. Each attempt has its own folder under the storage root,
 * holding a job.json record that serves as the shared state. Changes to these records are
 * serialized through the settings store lock, and every Coordinator call is re-authorized against
 * current settings and trusted devices. Processing runs on a background task tracked in _running,
 * with a monitor that cancels it on cancel, deadline, suspension or lost authorization.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class FleetWorkerService
{
    private readonly FenviTiaRegistryService _registry;
    private readonly SecureLanSettingsStore _lan;
    private readonly FleetSettingsStore _settings;
    /// <summary>
    /// Queried at each decision point rather than cached, so a suspension that begins mid-job is
    /// seen at the next check; the default reads BackgroundRuntimeState on every call.
    /// </summary>
    private readonly Func<bool> _workSuspended;
    /// <summary>
    /// Cancelled only by StopAsync. Each processing run links its own token to it, and a
    /// cancellation caused here returns the attempt to Sending rather than Failed.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Background tasks keyed by job ID concatenated with attempt ID. Completed tasks stay in the
    /// map and count as idle; guarded by _runningGate.
    /// </summary>
    private readonly Dictionary<string, Task> _running = [];
    private readonly object _runningGate = new();
    public FleetWorkerService(FenviTiaRegistryService registry, SecureLanSettingsStore lan, FleetSettingsStore settings, Func<bool>? workSuspended = null)
    { _registry = registry; _lan = lan; _settings = settings; _workSuspended = workSuspended ?? (() => BackgroundRuntimeState.Read().WorkSuspended); }
    string Root => Path.Combine(_settings.StorageRoot, "worker");
    /// <summary>
    /// Both IDs must be exactly 32 ASCII hex characters, so the folder name can hold no separators
    /// or dots and stays directly under Root.
    /// </summary>
    string Folder(string job, string attempt)
    {
        if (job.Length != 32 || attempt.Length != 32 || !job.All(char.IsAsciiHexDigit) || !attempt.All(char.IsAsciiHexDigit)) throw new FleetFault("invalid_fleet_job", "Invalid job identity.");
        var candidate = Path.Combine(Root, job + "-" + attempt);
        FleetSettingsStore.RejectLinks(candidate); return candidate;
    }
    string RecordPath(string job, string attempt) => Path.Combine(Folder(job, attempt), "job.json");
    FleetWorkerRecord Read(string job, string attempt)
    {
        // A missing record and one over 128 KiB are both reported as unavailable, which caps what
        // deserialization reads.
        var path = RecordPath(job, attempt); if (!File.Exists(path) || new FileInfo(path).Length > 131_072) throw new FleetFault("fleet_job_unavailable", "This processing attempt is unavailable.");
        return JsonSerializer.Deserialize<FleetWorkerRecord>(File.ReadAllText(path), FleetSettingsStore.Json) ?? throw new InvalidDataException("Missing worker record.");
    }
    /// <summary>
    /// Every save refreshes UpdatedUtc, which GetLocalStatusAsync sorts on.
    /// </summary>
    void Write(FleetWorkerRecord record) { record.UpdatedUtc = DateTime.UtcNow; FleetSettingsStore.WriteAtomic(RecordPath(record.Offer.JobId, record.Offer.AttemptId), record); }
    (FleetSettings settings, LanTrustedDevice registry) Authorize(string coordinator, FleetWorkerRecord? record = null, bool newWork = false)
    {
        // Settings and trusted devices are loaded fresh on every call. The Coordinator must be the
        // configured one and match exactly one trusted device that uses RSA-PSS, is not pending
        // and has no invitation project. With a record, the device fingerprint and consent epoch
        // captured at BeginAsync must still match, so re-pairing or a consent change revokes
        // existing attempts.
        var settings = _settings.Load();
        var registry = _lan.Load().TrustedDevices.SingleOrDefault(p => p.DeviceId == coordinator && !p.ProjectAccessPending && p.KeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256 && string.IsNullOrEmpty(p.InvitationProjectId));
        if (settings.Role != FleetRole.Worker || !settings.ResourcesEnabled || settings.CoordinatorDeviceId != coordinator || registry is null || (record is not null && (record.CoordinatorFingerprint != FleetSettingsStore.PeerFingerprint(registry) || record.SettingsEpoch != FleetSettingsStore.ConsentEpoch(settings)))) throw new FleetFault("fleet_permission_revoked", "This computer is not accepting processing from that Coordinator.");
        // Only new work is refused while paused; status, download and cleanup of existing attempts
        // still pass.
        if (newWork && (settings.PauseNewWork || _workSuspended())) throw new FleetFault("fleet_paused", "This Worker is paused.");
        return (settings, registry);
    }
    public FleetWorkerCapabilities Capabilities(string coordinator)
    {
        var settings = Authorize(coordinator).settings;
        // Any unfinished background task marks the Worker busy; the lock keeps this read
        // consistent with StartAsync adding entries.
        bool busy; lock (_runningGate) busy = _running.Values.Any(t => !t.IsCompleted);
        // Available needs not paused, not suspended and not busy; the message reports Paused ahead
        // of Busy.
        return new() { Available = !settings.PauseNewWork && !_workSuspended() && !busy, Busy = busy, Message = settings.PauseNewWork || _workSuspended() ? "Paused" : busy ? "Busy" : "Available" };
    }
    public async Task<FleetWorkerRecord> BeginAsync(string coordinator, FleetWorkOffer offer, CancellationToken token = default)
    {
        // Folder is called only to validate the IDs, throwing before any other work.
        ArgumentNullException.ThrowIfNull(offer); Folder(offer.JobId, offer.AttemptId);
        // Bounds on the carried OCR settings: a DPI of 50 or 700, or a language such as "eng-fra",
        // is rejected, while "eng+fra" passes.
        if (offer.Processing is null || offer.Processing.OcrLanguage is null || offer.Processing.OcrLanguage.Length > 64 || !offer.Processing.OcrLanguage.All(c => char.IsAsciiLetter(c) || c == '+') || offer.Processing.OcrPdfDpi is < 72 or > 600 || offer.Processing.OcrMinimumWords is < 0 or > 1000 || offer.Processing.OcrMode is null || offer.Processing.OcrMode.Length > 100) throw new FleetFault("invalid_fleet_offer", "Invalid document preparation settings.");
        // Input must be 1 byte to 64 MiB with a 64-character hex hash, and the deadline must carry
        // a Kind, lie in the future and be at most two days ahead.
        if (offer.Version != 1 || !FleetLimits.Extensions.Contains(offer.Extension, StringComparer.OrdinalIgnoreCase) || offer.InputBytes is < 1 or > 67_108_864 || offer.InputHash.Length != 64 || !offer.InputHash.All(char.IsAsciiHexDigit) || offer.DeadlineUtc.Kind == DateTimeKind.Unspecified || offer.DeadlineUtc <= DateTime.UtcNow || offer.DeadlineUtc > DateTime.UtcNow.AddDays(2)) throw new FleetFault("invalid_fleet_offer", "The preparation request is invalid or incompatible.");
        using var store = await _settings.LockAsync(token).ConfigureAwait(false);
        // Checked before the duplicate lookup, so even a retried offer for an existing attempt is
        // refused while paused.
        var auth = Authorize(coordinator, newWork: true);
        if (File.Exists(RecordPath(offer.JobId, offer.AttemptId)))
        {
            // The same IDs with the same offer fingerprint make BeginAsync idempotent, returning
            // the stored record unchanged; a different offer under those IDs is a conflict.
            var existing = Read(offer.JobId, offer.AttemptId); Authorize(coordinator, existing);
            if (FleetSettingsStore.Fingerprint(existing.Offer) != FleetSettingsStore.Fingerprint(offer)) throw new FleetFault("fleet_attempt_conflict", "Attempt ID already refers to another input."); return existing;
        }
        Directory.CreateDirectory(Root); FleetSettingsStore.RejectLinks(Root);
        // Counts job.json files one level down; at 10,000 no new attempt is accepted until old
        // ones are removed.
        var records = Directory.EnumerateDirectories(Root).SelectMany(d => Directory.EnumerateFiles(d, "job.json", SearchOption.TopDirectoryOnly)).ToArray();
        if (records.Length >= 10_000) throw new FleetFault("fleet_capacity", "Worker history capacity reached; review stored tasks.");
        foreach (var path in records)
        {
            FleetSettingsStore.RejectLinks(path); var old = JsonSerializer.Deserialize<FleetWorkerRecord>(File.ReadAllText(path), FleetSettingsStore.Json);
            // Only one attempt may be in Sending or Processing. An active record from an older
            // consent epoch does not block; it is marked PermissionRevoked instead.
            if (old is not null && old.State is FleetJobState.Sending or FleetJobState.Processing)
            {
                if (old.SettingsEpoch != FleetSettingsStore.ConsentEpoch(auth.settings)) { old.State = FleetJobState.PermissionRevoked; old.Message = "Previous processing permission was revoked"; Write(old); continue; }
                throw new FleetFault("fleet_busy", "This Worker already has an assigned task; wait for it to finish.");
            }
        }
        // Reserves three times the input plus fixed 64 MiB and 512 MiB margins on top of current
        // usage. For a 10 MiB input with 100 MiB stored, 100 + 30 + 64 + 512 = 706 MiB must fit
        // within MaxStorageBytes.
        if (FleetStorageScan.Measure(Root) + offer.InputBytes * 3 + 67_108_864 + 512L * 1024 * 1024 > auth.settings.MaxStorageBytes) throw new FleetFault("fleet_storage_full", "This Worker's temporary storage limit has been reached.");
        // The fingerprint and epoch captured here are what later Authorize calls compare against.
        var record = new FleetWorkerRecord { Offer = offer, CoordinatorDeviceId = coordinator, CoordinatorFingerprint = FleetSettingsStore.PeerFingerprint(auth.registry), SettingsEpoch = FleetSettingsStore.ConsentEpoch(auth.settings) };
        Write(record); return record;
    }
    public async Task<FleetWorkerRecord> UploadAsync(string coordinator, FleetWirePayload chunk, CancellationToken token = default)
    {
        byte[] bytes;
        // Base64 text over 524,288 characters is rejected before decoding; a decoding failure
        // becomes a chunk fault.
        try { if (chunk.DataBase64.Length > 524_288) throw new FormatException(); bytes = Convert.FromBase64String(chunk.DataBase64); }
        catch (FormatException) { throw new FleetFault("invalid_fleet_chunk", "Invalid transfer chunk."); }
        if (bytes.Length is < 1 or > 262_144) throw new FleetFault("invalid_fleet_chunk", "Transfer chunk exceeds its bound.");
        using var store = await _settings.LockAsync(token).ConfigureAwait(false);
        var record = Read(chunk.JobId, chunk.AttemptId); Authorize(coordinator, record);
        // Chunks must arrive in order from the confirmed offset. For a 600,000-byte input the
        // offsets are 0, 262,144 and 524,288, the last carrying 75,712 bytes; a repeated or
        // skipped offset is refused.
        if (record.State != FleetJobState.Sending || chunk.Offset != record.ReceivedBytes || chunk.Offset + bytes.Length > record.Offer.InputBytes) throw new FleetFault("fleet_offset_mismatch", "Resume from the Worker's confirmed transfer offset.");
        var path = Path.Combine(Folder(chunk.JobId, chunk.AttemptId), "input" + record.Offer.Extension.ToLowerInvariant()); FleetSettingsStore.RejectLinks(path);
        // Truncating to the confirmed length drops bytes left by a write whose record was never
        // saved. Flushing to disk before ReceivedBytes is saved keeps the record from claiming
        // more than is stored.
        await using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) { stream.SetLength(record.ReceivedBytes); stream.Position = record.ReceivedBytes; await stream.WriteAsync(bytes, token).ConfigureAwait(false); stream.Flush(true); }
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        record.ReceivedBytes += bytes.Length; Write(record); return record;
    }
    /// <summary>
    /// Ready, Failed and Cancelled attempts are returned unchanged. Otherwise the full input must
    /// be present and its hash must match the offer before the state becomes Processing.
    /// Authorization counts as new work only while the record is Sending. A task is launched only
    /// if none for this attempt is still running, so repeated calls don't run it twice;
    /// cancellation is handled inside ProcessAsync, hence CancellationToken.None.
    /// </summary>
    public async Task<FleetWorkerRecord> StartAsync(string coordinator, string job, string attempt, CancellationToken token = default)
    { FleetWorkerRecord record; using (var store = await _settings.LockAsync(token).ConfigureAwait(false)) { record = Read(job, attempt); Authorize(coordinator, record, record.State == FleetJobState.Sending); if (record.State is FleetJobState.Ready or FleetJobState.Failed or FleetJobState.Cancelled) return record; if (record.ReceivedBytes != record.Offer.InputBytes) throw new FleetFault("fleet_input_incomplete", "The asset transfer is incomplete."); if (!FleetSettingsStore.HashEquals(FleetSettingsStore.HashFile(Path.Combine(Folder(job, attempt), "input" + record.Offer.Extension.ToLowerInvariant())), record.Offer.InputHash)) throw new FleetFault("fleet_input_changed", "The transferred asset did not match its fingerprint."); record.State = FleetJobState.Processing; record.Message = "Processing"; Write(record); } lock (_runningGate) if (!_running.TryGetValue(job + attempt, out var running) || running.IsCompleted) _running[job + attempt] = Task.Run(() => ProcessAsync(job, attempt), CancellationToken.None); return record; }
    /// <summary>
    /// Any exception ends in one recorded outcome, written under a lock taken without a token so it
    /// still runs during shutdown. A Cancelled record is left alone, and failed authorization
    /// becomes PermissionRevoked. A cancellation from shutdown or suspension returns the record to
    /// Sending so StartAsync can rerun it from the retained input. Anything else, including a
    /// passed deadline, becomes Failed; errors while recording are ignored.
    /// </summary>
    async Task ProcessAsync(string job, string attempt)
    {
        // The monitor starts before the try block so the finally block can always stop and await
        // it.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token); var monitor = MonitorAsync(job, attempt, stop);
        try
        {
            // Authorization is checked before waiting for the device lease, so a revoked attempt
            // does not queue.
            var started = Read(job, attempt); Authorize(started.CoordinatorDeviceId, started);
            using (await DeviceHeavyWorkLease.AcquireAsync(_registry, stop.Token).ConfigureAwait(false))
            {
                // Waiting for the lease can take long, so the state is re-read; if a cancel
                // arrived meanwhile, the run ends without changes.
                using (var stateLock = await _settings.LockAsync(stop.Token).ConfigureAwait(false)) { var current = Read(job, attempt); Authorize(current.CoordinatorDeviceId, current); if (current.State != FleetJobState.Processing) return; }
                if (_workSuspended()) throw new OperationCanceledException("Background work is paused.");
                // Scratch left by an interrupted run is removed so each run starts empty.
                var folder = Folder(job, attempt); var scratch = Path.Combine(folder, "scratch"); if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
                // Preparation uses a throwaway registry and project kept inside scratch,
                // configured with the offer's processing settings.
                var registry = new FenviTiaRegistryService(Path.Combine(scratch, "registry"));
                var project = registry.CreateProject(new() { Name = "Fleet preparation", OutputRootFolder = scratch, AllowIndividualAssetsOnly = true }, true);
                project.Processing = started.Offer.Processing; registry.SaveProject(project);
                var input = Path.Combine(folder, "input" + started.Offer.Extension.ToLowerInvariant());
                // The container check runs before the file is committed as an asset.
                await FleetInputSafety.VerifyContainerAsync(input, stop.Token).ConfigureAwait(false);
                await new ProjectAssetService(project.ProjectFolder).CommitAsync([new() { SourcePath = input, Action = ProjectAssetAction.Add }], stop.Token).ConfigureAwait(false);
                var batch = await new FenviTiaWorkflowService(registry).PrepareSpecificFilesAsync(project, [input], null, stop.Token, false, true).ConfigureAwait(false);
                // Single throws unless exactly one file comes back, which the catch records as
                // Failed.
                var record = batch.Files.Single();
                if (record.Status != "Processed" || string.IsNullOrEmpty(record.PreparedTextPath)) throw new FleetFault("fleet_prepare_failed", "Document preparation failed on this Worker.");
                // Prepared text over 32 MiB (33,554,432 bytes) fails the attempt.
                var info = new FileInfo(record.PreparedTextPath); if (info.Length > 33_554_432) throw new FleetFault("fleet_result_too_large", "Prepared text exceeds the output limit.");
                // The result is copied out of scratch before scratch is deleted.
                var result = Path.Combine(folder, "result.txt"); File.Copy(record.PreparedTextPath, result, true); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(result, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // A cancel that arrived during preparation throws here, and the catch leaves the
                // Cancelled record as is. Otherwise the size and hash that downloads rely on are
                // stored and the state becomes Ready.
                using (await _settings.LockAsync(stop.Token).ConfigureAwait(false)) { var current = Read(job, attempt); Authorize(current.CoordinatorDeviceId, current); if (current.State == FleetJobState.Cancelled) throw new OperationCanceledException(); current.ResultBytes = info.Length; current.ResultHash = FleetSettingsStore.HashFile(result); current.State = FleetJobState.Ready; current.Message = "Results ready"; Write(current); Directory.Delete(scratch, true); }
            }
        }
        catch (Exception ex) { try { using var handle = await _settings.LockAsync().ConfigureAwait(false); var record = Read(job, attempt); if (record.State == FleetJobState.Cancelled) return; var revoked = false; try { Authorize(record.CoordinatorDeviceId, record); } catch (FleetFault) { revoked = true; } var waiting = ex is OperationCanceledException && (_stopping.IsCancellationRequested || _workSuspended()); record.State = revoked ? FleetJobState.PermissionRevoked : waiting ? FleetJobState.Sending : FleetJobState.Failed; record.Message = revoked ? "Processing permission was revoked" : waiting ? "Uploaded input retained; waiting for Worker to resume" : "Processing failed; review this task."; Write(record); } catch { } }
        finally { stop.Cancel(); try { await monitor.ConfigureAwait(false); } catch (OperationCanceledException) { } }
    }
    /// <summary>
    /// Once a second, re-reads and re-authorizes the record. Cancellation, a passed deadline or
    /// suspension cancels the shared token, and so does any other error, such as failed
    /// authorization or an unreadable record. Cancellation of its own token ends the loop quietly.
    /// </summary>
    async Task MonitorAsync(string job, string attempt, CancellationTokenSource stop)
    {
        try { while (!stop.IsCancellationRequested) { await Task.Delay(1000, stop.Token).ConfigureAwait(false); var record = Read(job, attempt); Authorize(record.CoordinatorDeviceId, record); if (record.State == FleetJobState.Cancelled || DateTime.UtcNow >= record.Offer.DeadlineUtc || _workSuspended()) { stop.Cancel(); return; } } }
        catch (OperationCanceledException) { } catch { stop.Cancel(); }
    }
    /// <summary>
    /// Read-only and taken without the lock; it still re-checks the stored fingerprint and epoch.
    /// </summary>
    public FleetWorkerRecord Status(string coordinator, string job, string attempt) { var record = Read(job, attempt); Authorize(coordinator, record); return record; }
    /// <summary>
    /// Serves slices of at most 262,144 bytes from the requested offset. For a 300,000-byte result
    /// the offsets are 0 and 262,144, the second returning 37,856 bytes. An offset equal to
    /// ResultBytes returns empty data; offsets past it, or a record not Ready, are refused.
    /// </summary>
    public async Task<FleetWirePayload> DownloadAsync(string coordinator, FleetWirePayload request, CancellationToken token = default)
    { var record = Status(coordinator, request.JobId, request.AttemptId); if (record.State != FleetJobState.Ready || request.Offset < 0 || request.Offset > record.ResultBytes) throw new FleetFault("fleet_result_unavailable", "This result is not ready."); var path = Path.Combine(Folder(request.JobId, request.AttemptId), "result.txt"); FleetSettingsStore.RejectLinks(path); await using var stream = File.OpenRead(path); stream.Position = request.Offset; var buffer = new byte[(int)Math.Min(262_144L, record.ResultBytes - request.Offset)]; var count = await stream.ReadAsync(buffer, token).ConfigureAwait(false); return new() { JobId = request.JobId, AttemptId = request.AttemptId, Offset = request.Offset, DataBase64 = Convert.ToBase64String(buffer, 0, count) }; }
    /// <summary>
    /// Sets Cancelled in any state, including Ready. A running attempt sees it through its monitor
    /// within about a second, and its final check keeps it from overwriting the cancel.
    /// </summary>
    public async Task<FleetWorkerRecord> CancelAsync(string coordinator, string job, string attempt, CancellationToken token = default) { using var store = await _settings.LockAsync(token).ConfigureAwait(false); var record = Read(job, attempt); Authorize(coordinator, record); record.State = FleetJobState.Cancelled; record.Message = "Cancelled"; Write(record); return record; }
    /// <summary>
    /// Local view with no Coordinator authorization. Active attempts come first, then newest first,
    /// capped at 500 records, with storage summed over up to 10,000 attempt folders.
    /// </summary>
    public async Task<FleetLocalStatus> GetLocalStatusAsync(CancellationToken token = default)
    {
        using var store = await _settings.LockAsync(token).ConfigureAwait(false);
        var records = new List<FleetWorkerRecord>(); long bytes = 0;
        if (Directory.Exists(Root))
            foreach (var directory in Directory.EnumerateDirectories(Root).Take(10_000))
            {
                FleetSettingsStore.RejectLinks(directory); var path = Path.Combine(directory, "job.json");
                // Oversized or empty records are left out, but their folder's storage is still
                // counted.
                if (File.Exists(path)) { FleetSettingsStore.RejectLinks(path); if (new FileInfo(path).Length <= 131_072 && JsonSerializer.Deserialize<FleetWorkerRecord>(File.ReadAllText(path), FleetSettingsStore.Json) is { } record) records.Add(record); }
                bytes += FleetStorageScan.Measure(directory);
            }
        bool busy; lock (_runningGate) busy = _running.Values.Any(t => !t.IsCompleted);
        return new() { Jobs = records.OrderBy(j => j.State is FleetJobState.Sending or FleetJobState.Processing ? 0 : 1).ThenByDescending(j => j.UpdatedUtc).Take(500).ToArray(), StoredBytes = bytes, Busy = busy };
    }
    public async Task StopAsync()
    {
        // Signals every running attempt through its linked token before collecting tasks to wait
        // on.
        _stopping.Cancel();
        Task[] current; lock (_runningGate) current = [.. _running.Values];
        // Waits at most five seconds; a timeout or task fault is swallowed, so tasks may still be
        // finishing on return.
        try { await Task.WhenAll(current).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
    }
    /// <summary>
    /// Purges attempts whose deadline has passed or whose consent epoch no longer matches, skipping
    /// any with an unfinished background task.
    /// </summary>
    public async Task CleanupExpiredAsync(CancellationToken token = default)
    {
        if (!Directory.Exists(Root)) return;
        using var lockHandle = await _settings.LockAsync(token).ConfigureAwait(false);
        foreach (var directory in Directory.EnumerateDirectories(Root).Take(10_000))
        {
            FleetSettingsStore.RejectLinks(directory); var path = Path.Combine(directory, "job.json");
            if (!File.Exists(path)) continue; FleetSettingsStore.RejectLinks(path); if (new FileInfo(path).Length > 131_072) continue;
            var record = JsonSerializer.Deserialize<FleetWorkerRecord>(File.ReadAllText(path), FleetSettingsStore.Json); if (record is null) continue;
            // Settings are loaded per record, so a change during the scan applies to later
            // folders.
            var revoked = record.SettingsEpoch != FleetSettingsStore.ConsentEpoch(_settings.Load());
            var expired = DateTime.UtcNow > record.Offer.DeadlineUtc;
            if (!revoked && !expired) continue;
            lock (_runningGate) if (_running.TryGetValue(record.Offer.JobId + record.Offer.AttemptId, out var running) && !running.IsCompleted) continue;
            // Everything but job.json is deleted, including input and result.
            foreach (var file in Directory.EnumerateFiles(directory)) if (Path.GetFileName(file) != "job.json") { FleetSettingsStore.RejectLinks(file); File.Delete(file); }
            var scratch = Path.Combine(directory, "scratch"); if (Directory.Exists(scratch)) { FleetSettingsStore.RejectLinks(scratch); Directory.Delete(scratch, true); }
            // Expired attempts lose their whole folder. Revoked but unexpired ones keep job.json
            // as an acknowledged record, with Ready left as Ready and any other state set to
            // Failed.
            if (expired) Directory.Delete(directory, true);
            else
            {
                record.State = record.State == FleetJobState.Ready ? FleetJobState.Ready : FleetJobState.Failed;
                record.Message = "Temporary files expired and were cleaned";
                record.Acknowledged = true;
                Write(record);
            }
        }
    }
    public async Task AcknowledgeAsync(string coordinator, string job, string attempt, CancellationToken token = default)
    {
        using var store = await _settings.LockAsync(token).ConfigureAwait(false);
        var record = Read(job, attempt); Authorize(coordinator, record);
        // Only a terminal state may be cleaned. Input, result and scratch are deleted, while
        // job.json stays and is marked acknowledged, so Status still answers for the attempt.
        if (record.State is not (FleetJobState.Ready or FleetJobState.Failed or FleetJobState.Cancelled or FleetJobState.PermissionRevoked)) throw new FleetFault("fleet_cleanup_busy", "This task is still running.");
        var directory = Folder(job, attempt); foreach (var file in Directory.EnumerateFiles(directory)) if (Path.GetFileName(file) != "job.json") { FleetSettingsStore.RejectLinks(file); File.Delete(file); }
        var scratch = Path.Combine(directory, "scratch"); if (Directory.Exists(scratch)) { FleetSettingsStore.RejectLinks(scratch); Directory.Delete(scratch, true); }
        record.Message = "Temporary files cleaned"; record.Acknowledged = true; Write(record);
    }
}
