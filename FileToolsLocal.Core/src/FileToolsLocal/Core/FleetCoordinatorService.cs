/*
 * Coordinates fleet processing for projects owned by this computer. Each supported asset becomes a
 * job for an approved, paired Worker, and jobs are kept in a JSON ledger under the fleet storage
 * root. RunNextAsync picks Workers that have due jobs and drains each one concurrently. RunAsync
 * sends the input over a secure LAN session, polls the Worker until it finishes, downloads and
 * verifies the result, and hands it to the workflow service. Every ledger read-modify-write
 * happens under the settings lock. Validate and CheckAsync re-check permissions and fingerprints
 * before each network step, and the catch in RunAsync maps failures onto job states.
 */
namespace FileToolsLocal.Core;

public sealed class FleetCoordinatorService
{
    private readonly FenviTiaRegistryService _registry;
    private readonly SecureLanSettingsStore _lan;
    private readonly SecureLanIdentity _identity;
    private readonly FleetSettingsStore _settings;
    /// <summary>
    /// Checked before each run, each chunk and each poll; when it returns true, the job is requeued
    /// rather than failed.
    /// </summary>
    private readonly Func<bool> _workSuspended;
    private readonly DeviceAccessPolicyStore _policies;
    /// <summary>
    /// Computed on every access, so it follows whatever StorageRoot the settings store currently
    /// reports.
    /// </summary>
    private string Ledger => Path.Combine(_settings.StorageRoot, "coordinator-jobs.json");
    /// <summary>
    /// Allows only one RunNextAsync pass at a time; a concurrent caller returns at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);
    /// <summary>
    /// Limits the data-moving phases (input upload and result download) to two at once across all
    /// Workers, while connection setup and polling run freely.
    /// </summary>
    private readonly SemaphoreSlim _transfers = new(2, 2);

    public FleetCoordinatorService(FenviTiaRegistryService registry, SecureLanSettingsStore lanStore,
        SecureLanIdentity identity, FleetSettingsStore settings, Func<bool>? workSuspended = null)
    {
        _registry = registry; _lan = lanStore; _identity = identity; _settings = settings;
        _workSuspended = workSuspended ?? (() => BackgroundRuntimeState.Read().WorkSuspended);
        // The resolver maps a project id to its folder and ownership. It yields null when no
        // registry entry matches or the project fails to load, and SingleOrDefault throws if two
        // entries share the id.
        _policies = new(lanStore)
        {
            ProjectResolver = id => _registry.ListProjects().SingleOrDefault(p => p.ProjectId == id) is { } r
                ? _registry.LoadProject(r.ProjectFilePath) is { } project
                    ? new LanSharedProject { ProjectId = project.ProjectId, ProjectFolder = project.ProjectFolder,
                        IsLocallyOwned = DeviceProjectOwnership.IsLocallyOwned(project) }
                : null : null
        };
    }

    private List<FleetJob> Read()
    {
        // Every caller in this class holds the settings lock around Read, so ledger reads never
        // interleave with writes from this service.
        FleetSettingsStore.RejectLinks(Ledger);
        if (!File.Exists(Ledger)) return [];
        // Ledgers over 4 MiB (4,194,304 bytes) are refused rather than parsed; a missing file
        // means an empty ledger, and a literal JSON null is an error.
        if (new FileInfo(Ledger).Length > 4 * 1024 * 1024)
            throw new FleetFault("fleet_ledger_invalid", "Fleet history needs review.");
        return System.Text.Json.JsonSerializer.Deserialize<List<FleetJob>>(File.ReadAllText(Ledger), FleetSettingsStore.Json)
               ?? throw new InvalidDataException("Missing fleet ledger.");
    }

    private void Write(List<FleetJob> jobs) => FleetSettingsStore.WriteAtomic(Ledger, jobs);

    /// <summary>
    /// Resolves the registered project and rejects it unless this device owns it and it is neither
    /// redacted nor locally protected. Both queuing and every validation go through here.
    /// </summary>
    private FenviTiaProject Resolve(string projectId)
    {
        var regItem = _registry.ListProjects().SingleOrDefault(p => p.ProjectId == projectId) ??
            throw new FleetFault("fleet_project_unavailable", "The project is unavailable.");
        var project = _registry.LoadProject(regItem.ProjectFilePath);
        if (!DeviceProjectOwnership.IsLocallyOwned(project))
            throw new FleetFault("fleet_owner_required", "Run fleet processing from the computer that owns this project.");
        if (project.Redaction?.Enabled == true || LocalRedactionVisibility.IsProtected(project.ProjectFolder))
            throw new FleetFault("fleet_protected_project", "Protected projects stay on their owning computer; fleet preparation does not transfer their originals.");
        return project;
    }

    /// <summary>
    /// Stored on each job at queue time and compared in Validate, so a change to the project id,
    /// normalized folder or portable data marks running jobs stale.
    /// </summary>
    private static string OwnerFingerprint(FenviTiaProject project) =>
        FleetSettingsStore.Fingerprint(new { project.ProjectId,
            Folder = ProjectAssetService.NormalizePath(project.ProjectFolder), project.Portable });

    private static string ProcessingFingerprint(FenviTiaProject project) =>
        FleetSettingsStore.Fingerprint(new { project.Processing, project.Redaction });

    /// <summary>
    /// Re-checks everything a job depended on when it was queued. It returns the live project,
    /// asset, content path and peer, or throws a FleetFault whose code later decides the job state.
    /// </summary>
    private (FenviTiaProject Project, ProjectAsset Asset, string Path, LanKnownPeer Peer) Validate(FleetJob job)
    {
        // Settings are reloaded on each call, so demoting the Coordinator, removing the Worker's
        // approval or changing the consent epoch stops the job at its next check.
        var settings = _settings.Load();
        if (settings.Role != FleetRole.Coordinator || !settings.ApprovedWorkerIds.Contains(job.WorkerDeviceId) ||
            job.SettingsEpoch != FleetSettingsStore.ConsentEpoch(settings))
            throw new FleetFault("fleet_permission_revoked", "Fleet participation changed; this task will not be applied.");
        // The Worker must be fully paired as a computer (RSA), have no pending project access, not come
        // from a project invitation, and its stored certificate hash must match the known peer's.
        var trusted = _lan.Load().TrustedDevices.SingleOrDefault(p => p.DeviceId == job.WorkerDeviceId && !p.ProjectAccessPending &&
                       p.KeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256 && string.IsNullOrEmpty(p.InvitationProjectId));
        // The peer supplies the address used to connect, and its certificate hash must equal the
        // trusted record's so that the session targets the paired identity.
        var peer = _lan.Load().KnownPeers.SingleOrDefault(k => k.DeviceId == job.WorkerDeviceId);
        if (trusted == null || peer == null || !FleetSettingsStore.HashEquals(trusted.CertificateSha256, peer.CertificateSha256))
            throw new FleetFault("fleet_permission_revoked", "The approved Worker's paired identity is unavailable.");
        var project = Resolve(job.ProjectId);
        // Passes the epoch captured when the job was queued, whereas queuing itself authorized
        // with null.
        if (!_policies.Authorize(job.WorkerDeviceId, job.ProjectId, DeviceAccessCapability.Processing, job.PermissionEpoch).Allowed)
            throw new FleetFault("fleet_permission_revoked", "Processing permission changed for this project.");
        if (OwnerFingerprint(project) != job.OwnerFingerprint || ProcessingFingerprint(project) != job.ProcessingFingerprint)
            throw new FleetFault("fleet_stale", "Project ownership or processing settings changed.");
        var assets = new ProjectAssetService(project.ProjectFolder);
        var asset = assets.GetCatalog().Assets.SingleOrDefault(a => a.Id == job.AssetId && !a.IsRemoved) ??
                    throw new FleetFault("fleet_stale", "The asset changed or was removed while processing.");
        // A new revision of the same asset makes this job stale; queuing again creates a job for
        // the new revision.
        if (asset.CurrentRevisionId != job.RevisionId)
            throw new FleetFault("fleet_stale", "The asset changed or was removed while processing.");
        // Single throws if the revision record is gone, which the RunAsync catch treats as a
        // non-retryable failure.
        var revision = asset.Revisions.Single(r => r.Id == job.RevisionId);
        if (!FleetSettingsStore.HashEquals(revision.ContentHash, job.InputHash))
            throw new FleetFault("fleet_stale", "The asset revision fingerprint changed.");
        return (project, asset, assets.GetContentPath(asset, revision), peer);
    }

    /// <summary>
    /// Creates one job per supported, non-removed asset, spread across eligible Workers. Nothing is
    /// written unless every asset passes its checks and the ledger stays within 500 entries.
    /// </summary>
    public async Task<IReadOnlyList<FleetJob>> QueueProjectAsync(string projectId, string? workerDeviceId = null,
        CancellationToken token = default)
    {
        var settings = _settings.Load();
        if (settings.Role != FleetRole.Coordinator || settings.PauseNewWork)
            throw new FleetFault("fleet_not_coordinator", "Enable Coordinator mode and resume new work first.");
        var project = Resolve(projectId);
        // With a workerDeviceId, only that approved Worker is considered; otherwise every approved
        // Worker with processing permission for this project is used.
        var workers = settings.ApprovedWorkerIds
            .Where(id => workerDeviceId == null || id == workerDeviceId)
            .Where(id => _policies.Authorize(id, projectId, DeviceAccessCapability.Processing, null).Allowed)
            .ToArray();
        if (workers.Length == 0)
            throw new FleetFault("fleet_no_workers", "Approve a paired Worker and allow processing for this project before sending files.");
        // Matching compares extensions case-insensitively against FleetLimits.Extensions, so a
        // file named "Scan.PDF" matches ".pdf" if that extension is listed.
        var assets = new ProjectAssetService(project.ProjectFolder).GetCatalog().Assets
            .Where(a => !a.IsRemoved && FleetLimits.Extensions.Contains(Path.GetExtension(a.Name), StringComparer.OrdinalIgnoreCase)).ToArray();
        if (assets.Length == 0)
            throw new FleetFault("fleet_no_assets", "This project has no supported retained assets for fleet preparation.");
        // Held until the ledger is written, so concurrent queue calls cannot both miss each
        // other's jobs in the duplicate check.
        using var lock_ = await _settings.LockAsync(token).ConfigureAwait(false);
        var ledger = Read();
        var added = new List<FleetJob>();
        var index = 0;
        foreach (var asset in assets)
        {
            // Round-robin assignment: with workers A and B and three assets, they go to A, B, A.
            // The index advances before the duplicate skip, so skipped assets still consume a
            // turn.
            var worker = workers[index++ % workers.Length];
            // Skips an asset that already has an unfinished job for its current revision, so
            // queuing twice does not duplicate work.
            if (ledger.Any(j => !j.IsTerminal && j.ProjectId == projectId && j.AssetId == asset.Id && j.RevisionId == asset.CurrentRevisionId)) continue;
            var revision = asset.Revisions.Single(r => r.Id == asset.CurrentRevisionId);
            // Sizes must be from 1 byte to 64 MiB (67,108,864 bytes); one out-of-range asset
            // aborts the whole call with nothing written.
            if (revision.Size < 1 || revision.Size > 64L * 1024 * 1024)
                throw new FleetFault("fleet_asset_too_large", "Fleet preparation currently accepts files up to 64 MiB.");
            var permission = _policies.Authorize(worker, projectId, DeviceAccessCapability.Processing, null);
            var job = new FleetJob
            {
                JobId = Guid.NewGuid().ToString("N"), ProjectId = projectId, WorkerDeviceId = worker,
                AssetId = asset.Id, RevisionId = revision.Id, InputHash = revision.ContentHash, FileName = asset.Name,
                TotalBytes = revision.Size, SettingsEpoch = FleetSettingsStore.ConsentEpoch(settings),
                PermissionEpoch = permission.Epoch, OwnerFingerprint = OwnerFingerprint(project),
                ProcessingFingerprint = ProcessingFingerprint(project)
            };
            // Validating the fresh job at once surfaces pairing, epoch or fingerprint problems at
            // queue time instead of on the first run.
            Validate(job);
            added.Add(job);
        }
        // Capacity is 500 entries. For example, with 495 existing jobs and 10 new ones, pruneCount
        // is 5 and the five oldest prunable entries are dropped.
        var pruneCount = ledger.Count + added.Count - 500;
        if (pruneCount > 0)
        {
            // Only finished entries with no cleanup still owed to a Worker are pruned, and only if
            // they ended Ready or their deadline has passed; the oldest by UpdatedUtc go first.
            var prune = ledger.Where(j => j.IsTerminal && !j.CleanupPending &&
                    (j.State == FleetJobState.Ready || j.DeadlineUtc <= DateTime.UtcNow))
                .OrderBy(j => j.UpdatedUtc).Take(pruneCount).Select(j => j.JobId).ToHashSet(StringComparer.Ordinal);
            ledger.RemoveAll(j => prune.Contains(j.JobId));
        }
        // If there are too few prunable entries to free the space, the call fails and the
        // in-memory pruning is discarded along with the new jobs.
        if (ledger.Count + added.Count > 500)
            throw new FleetFault("fleet_capacity", "Fleet history capacity reached; review completed tasks before queuing more.");
        ledger.AddRange(added);
        Write(ledger);
        return added;
    }

    public async Task<IReadOnlyList<FleetJob>> ListJobsAsync(CancellationToken token = default)
    { using var _ = await _settings.LockAsync(token).ConfigureAwait(false); return Read().OrderByDescending(j => j.UpdatedUtc).ToArray(); }

    /// <summary>
    /// Reads, mutates and writes the ledger under the lock, and stamps UpdatedUtc. It returns the
    /// freshly read job, so callers pick up fields changed elsewhere; Single throws if the id is
    /// absent.
    /// </summary>
    private async Task<FleetJob> UpdateAsync(string id, Action<FleetJob> change, CancellationToken token = default)
    {
        using var _ = await _settings.LockAsync(token).ConfigureAwait(false);
        var jobs = Read(); var job = jobs.Single(j => j.JobId == id);
        change(job); job.UpdatedUtc = DateTime.UtcNow; Write(jobs); return job;
    }

    /// <summary>
    /// A running attempt notices the cancellation at its next CheckAsync. Finished jobs keep their
    /// state, but their UpdatedUtc is still refreshed.
    /// </summary>
    public async Task CancelAsync(string jobId, CancellationToken token = default) =>
        await UpdateAsync(jobId, job => { if (!job.IsTerminal) { job.State = FleetJobState.Cancelled; job.Message = "Cancelled"; } }, token).ConfigureAwait(false);

    /// <summary>
    /// Runs before each chunk, poll and acceptance step. It checks the deadline and pause first
    /// without the lock, then the ledger copy for cancellation or replacement, then full
    /// validation.
    /// </summary>
    private async Task CheckAsync(FleetJob job, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (DateTime.UtcNow >= job.DeadlineUtc) throw new FleetFault("fleet_expired", "The processing deadline expired.");
        // Thrown as a cancellation, not a fault, so the catch in RunAsync requeues the job with a
        // 30-second delay.
        if (_workSuspended()) throw new OperationCanceledException("Background work is paused.");
        using var _ = await _settings.LockAsync(token).ConfigureAwait(false);
        var current = Read().Single(j => j.JobId == job.JobId);
        if (current.State == FleetJobState.Cancelled) throw new FleetFault("fleet_cancelled", "Cancelled");
        // The ledger's AttemptId is compared with this run's copy, so a run holding an outdated
        // attempt stops instead of writing a second result.
        if (current.AttemptId != job.AttemptId) throw new FleetFault("fleet_stale", "Another attempt replaced this task.");
        Validate(job);
    }

    public async Task RunNextAsync(CancellationToken token = default)
    {
        if (!_run.Wait(0)) return;
        try
        {
            // Cleanup acknowledgements are retried even when new work is paused or the role has
            // changed.
            await RetryCleanupAsync(token).ConfigureAwait(false);
            var settings = _settings.Load();
            if (settings.Role != FleetRole.Coordinator || settings.PauseNewWork || _workSuspended()) return;
            var jobs = await ListJobsAsync(token).ConfigureAwait(false);
            // At most 11 distinct Workers with due, unfinished jobs are drained in one pass.
            var workers = jobs.Where(j => !j.IsTerminal && j.RetryAfterUtc <= DateTime.UtcNow)
                .Select(j => j.WorkerDeviceId).Distinct(StringComparer.Ordinal).Take(11).ToArray();
            await Task.WhenAll(workers.Select(worker => DrainWorkerAsync(worker, token))).ConfigureAwait(false);
        }
        finally { _run.Release(); }
    }

    /// <summary>
    /// Runs this Worker's due jobs one at a time, oldest UpdatedUtc first. The loop continues only
    /// while each job ends in a final state; a job requeued for retry ends the loop until a later
    /// pass.
    /// </summary>
    private async Task DrainWorkerAsync(string worker, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Settings are reloaded per job, so pausing mid-pass stops each Worker after its
            // current job.
            var latestSettings = _settings.Load();
            if (latestSettings.Role != FleetRole.Coordinator || latestSettings.PauseNewWork || _workSuspended()) return;
            var jobs = await ListJobsAsync(token).ConfigureAwait(false);
            var job = jobs.Where(j => j.WorkerDeviceId == worker && !j.IsTerminal && j.RetryAfterUtc <= DateTime.UtcNow)
                .OrderBy(j => j.UpdatedUtc).FirstOrDefault();
            if (job == null) return;
            await RunAsync(job, token).ConfigureAwait(false);
            var final = (await ListJobsAsync(token).ConfigureAwait(false)).Single(j => j.JobId == job.JobId);
            if (!final.IsTerminal) return;
        }
    }

    /// <summary>
    /// Re-sends the cleanup acknowledgement for up to two Ready jobs whose earlier acknowledgement
    /// failed, each bounded to 5 seconds. Any failure other than outer cancellation is ignored, and
    /// the flag stays set for the next pass.
    /// </summary>
    private async Task RetryCleanupAsync(CancellationToken token)
    {
        foreach (var job in (await ListJobsAsync(token).ConfigureAwait(false)).Where(j => j.CleanupPending && j.State == FleetJobState.Ready).Take(2))
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var peer = _lan.Load().KnownPeers.SingleOrDefault(p => p.DeviceId == job.WorkerDeviceId);
                if (peer == null) continue;
                await using var session = await new SecureLanClient(_lan, _identity).ConnectAsync(peer, timeout.Token).ConfigureAwait(false);
                await session.FleetRequestAsync<Dictionary<string, bool>>("fleet_ack", new FleetWirePayload
                { JobId = job.JobId, AttemptId = job.AttemptId }, timeout.Token).ConfigureAwait(false);
                await UpdateAsync(job.JobId, j => j.CleanupPending = false, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { }
        }
    }

    /// <summary>
    /// Runs one attempt end to end: validate, upload, start, poll, download, verify, accept,
    /// acknowledge. Any exception is converted into a ledger state in the catch below, and the
    /// session is always disposed.
    /// </summary>
    private async Task RunAsync(FleetJob job, CancellationToken token)
    {
        SecureLanClientSession? session = null;
        try
        {
            try
            {
                // An attempt id is created only for a job that has none, so a requeued job resumes
                // the same attempt and the Worker can report how much it already received.
                if (string.IsNullOrEmpty(job.AttemptId))
                    job = await UpdateAsync(job.JobId, j => { j.AttemptId = Guid.NewGuid().ToString("N"); j.Attempts++; }, token).ConfigureAwait(false);
                await CheckAsync(job, token).ConfigureAwait(false);
                var validated = Validate(job);
                var (project, asset, inputPath, peer) = validated;
                // Hashes the file on disk, not just the catalog entry, so a content change after
                // cataloguing is caught before anything is sent.
                if (!FleetSettingsStore.HashEquals(FleetSettingsStore.HashFile(inputPath), job.InputHash))
                    throw new FleetFault("fleet_stale", "The retained asset snapshot changed.");
                session = await new SecureLanClient(_lan, _identity).ConnectAsync(peer, token).ConfigureAwait(false);
                var capabilities = await session.FleetRequestAsync<FleetWorkerCapabilities>("fleet_capabilities", null, token).ConfigureAwait(false);
                if (capabilities.Version != 1 || capabilities.ProcessingProfile != "local-document-preparation-v1" ||
                    !capabilities.Extensions.Contains(Path.GetExtension(inputPath), StringComparer.OrdinalIgnoreCase))
                    throw new FleetFault("fleet_incompatible", "This Worker cannot prepare this file type or needs an update.");
                // An unavailable Worker becomes an IOException and so a counted retry, but only
                // before any bytes were sent; a partly sent job continues so the Worker can resume
                // it.
                if (!capabilities.Available && job.ProgressBytes == 0) throw new IOException(capabilities.Busy ? "Worker busy; waiting." : "Worker paused; waiting.");
                var offer = new FleetWorkOffer { JobId = job.JobId, AttemptId = job.AttemptId, InputHash = job.InputHash,
                    InputBytes = job.TotalBytes, Processing = project.Processing, Extension = Path.GetExtension(job.FileName).ToLowerInvariant(),
                    DeadlineUtc = job.DeadlineUtc };
                var payload = new FleetWirePayload { JobId = job.JobId, AttemptId = job.AttemptId, Offer = offer };
                // The Worker's reply carries its state and ReceivedBytes, which decide whether to
                // upload and from which offset.
                var record = await session.FleetRequestAsync<FleetWorkerRecord>("fleet_begin", payload, token).ConfigureAwait(false);
                await _transfers.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    await UpdateAsync(job.JobId, j => { if (!j.IsTerminal) { j.State = FleetJobState.Sending; j.Message = "Sending files"; } }, token).ConfigureAwait(false);
                    if (record.State == FleetJobState.Sending)
                    {
                        // A reported offset outside 0..TotalBytes is rejected rather than used to
                        // seek the input.
                        if (record.ReceivedBytes < 0 || record.ReceivedBytes > job.TotalBytes)
                            throw new FleetFault("fleet_result_invalid", "Invalid transfer offset.");
                        await using var input = File.OpenRead(inputPath); input.Position = record.ReceivedBytes;
                        // Chunks are 256 KiB. For example, a 600 KiB (614,400-byte) file resumed
                        // from 0 sends reads at offsets 0, 262,144 and 524,288, the last one
                        // 90,112 bytes long.
                        var buffer = new byte[256 * 1024];
                        while (input.Position < input.Length)
                        {
                            await CheckAsync(job, token).ConfigureAwait(false);
                            var offset = input.Position;
                            var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                            payload.Offset = offset; payload.DataBase64 = Convert.ToBase64String(buffer, 0, read);
                            record = await session.FleetRequestAsync<FleetWorkerRecord>("fleet_chunk", payload, token).ConfigureAwait(false);
                            // The acknowledged byte count must equal the local position after the
                            // read, keeping both sides' offsets in step.
                            if (record.ReceivedBytes != input.Position)
                                throw new FleetFault("fleet_result_invalid", "The Worker returned an invalid transfer acknowledgement.");
                            // The progress saved here is what the availability check above
                            // consults when the job is retried.
                            await UpdateAsync(job.JobId, j => j.ProgressBytes = input.Position, token).ConfigureAwait(false);
                        }
                    }
                }
                finally { _transfers.Release(); }
                // Clears the last chunk so that the start, status and result requests do not carry
                // upload data.
                payload.DataBase64 = "";
                if (record.State is FleetJobState.Sending or FleetJobState.Processing)
                    record = await session.FleetRequestAsync<FleetWorkerRecord>("fleet_start", payload, token).ConfigureAwait(false);
                await UpdateAsync(job.JobId, j => { if (!j.IsTerminal) { j.State = FleetJobState.Processing; j.Message = "Processing on Worker"; } }, token).ConfigureAwait(false);
                // Polls once a second. If the Worker falls back to Sending, for example after a
                // restart, the start request is sent again.
                while (record.State is FleetJobState.Sending or FleetJobState.Processing)
                {
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    await CheckAsync(job, token).ConfigureAwait(false);
                    record = await session.FleetRequestAsync<FleetWorkerRecord>("fleet_status", payload, token).ConfigureAwait(false);
                    if (record.State == FleetJobState.Sending)
                        record = await session.FleetRequestAsync<FleetWorkerRecord>("fleet_start", payload, token).ConfigureAwait(false);
                }
                if (record.State != FleetJobState.Ready) throw new FleetFault("fleet_worker_failed", "Worker preparation did not complete; review this task.");
                // The result must echo this job, attempt and input hash, be 0 to 32 MiB
                // (33,554,432 bytes), and carry a 64-character hash.
                if (record.Offer.JobId != job.JobId || record.Offer.AttemptId != job.AttemptId || !FleetSettingsStore.HashEquals(record.Offer.InputHash, job.InputHash) || record.ResultBytes is < 0 or > 32L * 1024 * 1024 || record.ResultHash.Length != 64)
                    throw new FleetFault("fleet_result_invalid", "The Worker result does not match the assigned input.");
                // The folder is per job and the file per attempt, so a later attempt of the same
                // job writes a separate file.
                var incoming = Path.Combine(_settings.StorageRoot, "incoming", job.JobId); FleetSettingsStore.RejectLinks(incoming);
                Directory.CreateDirectory(incoming); var output = Path.Combine(incoming, job.AttemptId + ".txt");
                await _transfers.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    await UpdateAsync(job.JobId, j => { if (!j.IsTerminal) { j.State = FleetJobState.Returning; j.Message = "Returning results"; } }, token).ConfigureAwait(false);
                    using (var _ = await _settings.LockAsync(token).ConfigureAwait(false))
                    {
                        var settings = _settings.Load();
                        // The current size of this output is subtracted from the measured total so
                        // that a retried download is not counted twice against the quota.
                        var existing = FleetStorageScan.Measure(_settings.StorageRoot) - (File.Exists(output) ? new FileInfo(output).Length : 0);
                        if (existing + record.ResultBytes > settings.MaxStorageBytes)
                            throw new FleetFault("fleet_storage_full", "The Coordinator's fleet temporary storage limit has been reached.");
                        // Preallocates the full result size while still holding the lock, so the
                        // space is claimed before another download measures storage.
                        await using var file = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None); file.SetLength(record.ResultBytes);
                    }
                    await using (var file = new FileStream(output, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        file.Position = 0;
                        while (file.Position < record.ResultBytes)
                        {
                            await CheckAsync(job, token).ConfigureAwait(false);
                            payload.Offset = file.Position;
                            var chunk = await session.FleetRequestAsync<FleetWirePayload>("fleet_result", payload, token).ConfigureAwait(false);
                            // The encoded length is bounded before decoding. A full 256 KiB chunk
                            // encodes to 349,528 characters, under the 524,288 limit.
                            if (chunk.DataBase64.Length > 512 * 1024)
                                throw new FleetFault("fleet_result_invalid", "Result chunk exceeds its bound.");
                            var data = Convert.FromBase64String(chunk.DataBase64);
                            // Each chunk must match the job and attempt, start exactly at the
                            // current write position, be non-empty and at most 256 KiB, and not
                            // run past the announced size.
                            if (chunk.JobId != job.JobId || chunk.AttemptId != job.AttemptId || chunk.Offset != file.Position || data.Length is 0 or > 256 * 1024 || file.Position + data.Length > record.ResultBytes)
                                throw new FleetFault("fleet_result_invalid", "Invalid result transfer.");
                            await file.WriteAsync(data, token).ConfigureAwait(false);
                        }
                        // Flush(true) asks the OS to write the data to disk before the file is
                        // hashed and accepted.
                        file.Flush(true);
                    }
                }
                finally { _transfers.Release(); }
                // On non-Windows systems the downloaded file is restricted to owner read and
                // write.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(output, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                if (!FleetSettingsStore.HashEquals(FleetSettingsStore.HashFile(output), record.ResultHash))
                    throw new FleetFault("fleet_result_invalid", "The returned result fingerprint did not match.");
                // Decodes the whole file with a UTF-8 decoder that throws on invalid bytes. That
                // exception is none of the retryable kinds, so the catch marks the job Failed.
                using (var text = new StreamReader(output, new System.Text.UTF8Encoding(false, true), false, 8192))
                {
                    var chars = new char[8192];
                    while (await text.ReadAsync(chars.AsMemory(), token).ConfigureAwait(false) > 0) { }
                }
                await CheckAsync(job, token).ConfigureAwait(false);
                validated = Validate(job);
                var (latestProject, latestAsset, _, _) = validated;
                // The heavy-work lease and project lock may wait, so CheckAsync runs again after
                // both are held.
                using var transfer = await DeviceHeavyWorkLease.AcquireAsync(_registry, token).ConfigureAwait(false);
                using var projectLock = await FenviTiaProjectWorkLock.AcquireAsync(latestProject, token).ConfigureAwait(false);
                await CheckAsync(job, token).ConfigureAwait(false);
                // Acceptance runs inside the ledger lock, so no other ledger update can land
                // between the final checks and the Ready write.
                using (var _ = await _settings.LockAsync(token).ConfigureAwait(false))
                {
                    var jobs = Read(); var current = jobs.Single(j => j.JobId == job.JobId);
                    if (current.State == FleetJobState.Cancelled)
                        throw new FleetFault("fleet_cancelled", "Cancelled before result acceptance.");
                    if (current.AttemptId != job.AttemptId)
                        throw new FleetFault("fleet_stale", "Another attempt replaced this task.");
                    Validate(job); token.ThrowIfCancellationRequested();
                    current.State = FleetJobState.Checking; current.Message = "Checking results"; Write(jobs);
                    // The Validate callback lets the workflow service re-check the job during
                    // acceptance.
                    await new FenviTiaWorkflowService(_registry).AcceptFleetPreparedTextAsync(
                        latestProject, latestAsset, job, output, () => Validate(job), token).ConfigureAwait(false);
                    // CleanupPending records that the Worker still has to be told it may discard
                    // its copy.
                    current.State = FleetJobState.Ready; current.Message = "Prepared; final indexing queued on owner";
                    current.CleanupPending = true; current.UpdatedUtc = DateTime.UtcNow; Write(jobs);
                }
                // A failed acknowledgement is ignored here; the flag stays set and
                // RetryCleanupAsync sends it later.
                try { await session.FleetRequestAsync<Dictionary<string, bool>>("fleet_ack", payload, token).ConfigureAwait(false);
                    await UpdateAsync(job.JobId, j => j.CleanupPending = false, token).ConfigureAwait(false); } catch { }
                Directory.Delete(incoming, true);
            }
            catch (Exception ex)
            {
                // CancellationToken.None ensures the outcome is still recorded when the run was
                // cancelled.
                await UpdateAsync(job.JobId, current =>
                {
                    // A Ready or Cancelled job keeps its state even when a later step such as the
                    // acknowledgement or folder deletion throws.
                    if (current.State == FleetJobState.Ready || current.State == FleetJobState.Cancelled) return;
                    if (ex is SecureLanRemoteException remote && remote.ErrorCode == "fleet_permission_revoked")
                        current.State = FleetJobState.PermissionRevoked;
                    else if (ex is SecureLanRemoteException { ErrorCode: "fleet_paused" or "fleet_busy" })
                    { current.State = FleetJobState.Queued; current.RetryAfterUtc = DateTime.UtcNow.AddSeconds(30); }
                    else if (ex is FleetFault fault)
                        current.State = fault.Code == "fleet_stale" ? FleetJobState.Stale :
                            fault.Code == "fleet_permission_revoked" ? FleetJobState.PermissionRevoked :
                            fault.Code == "fleet_cancelled" ? FleetJobState.Cancelled : FleetJobState.Failed;
                    else if (ex is OperationCanceledException)
                    { current.State = FleetJobState.Queued; current.RetryAfterUtc = DateTime.UtcNow.AddSeconds(30); }
                    else if (current.Attempts < 3 && (ex is IOException or HttpRequestException or TimeoutException))
                    { current.State = FleetJobState.Queued; current.Attempts++; current.RetryAfterUtc = DateTime.UtcNow.AddSeconds(30 * current.Attempts); }
                    else current.State = FleetJobState.Failed;
                    current.Message = current.State == FleetJobState.Queued ? "Waiting to reconnect" : ex is FleetFault f ? f.Message : "Processing interrupted; review this task.";
                }, CancellationToken.None).ConfigureAwait(false);
                // The settled state is re-read from the ledger because the update above may have
                // left the state unchanged.
                var settled = (await ListJobsAsync().ConfigureAwait(false)).Single(j => j.JobId == job.JobId).State;
                // Downloaded files are kept only for Ready or requeued jobs; every other outcome
                // removes the job's incoming folder.
                if (settled is not (FleetJobState.Ready or FleetJobState.Queued))
                {
                    var directory = Path.Combine(_settings.StorageRoot, "incoming", job.JobId);
                    FleetSettingsStore.RejectLinks(directory);
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                }
                // For outcomes that will not resume, the Worker is asked to cancel the attempt.
                // This request is bounded to 3 seconds, and its errors are ignored.
                if (session is not null && !string.IsNullOrEmpty(job.AttemptId) &&
                    settled is not (FleetJobState.Ready or FleetJobState.Queued))
                    try { await session.FleetRequestAsync<FleetWorkerRecord>("fleet_cancel", new FleetWirePayload
                    { JobId = job.JobId, AttemptId = job.AttemptId }, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
            }
        }
        finally
        {
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
        }
    }
}
