/*
 * Drives automatic search indexing for the registered projects. The options decide how often the
 * background loop ticks, whether watchers or polling find changes, and whether work is skipped or
 * handed to an external runner. Each project gets a slot under _sync holding its watchers, a Dirty
 * flag and pass timestamps, while a shared semaphore lets watchers and public requests wake the
 * loop early. Every pass goes through RunProjectCoreAsync, which takes the project's work lease,
 * optionally reconciles and then drains due queue items. Progress and failures reach listeners
 * through StatusChanged, each event carrying a fresh status snapshot.
 */
namespace FileToolsLocal.Core;

public sealed class FenviTiaIndexCoordinatorOptions
{
    /// <summary>
    /// When true, the loop queues reconciled changes as due at once instead of after the project's
    /// debounce delay.
    /// </summary>
    public bool ForceImmediateChanges { get; set; }
    /// <summary>
    /// When true, every pass returns early while the default runtime folder holds a paused or
    /// explicit-quit marker.
    /// </summary>
    public bool RespectBackgroundRuntimeState { get; set; }
    /// <summary>
    /// When set, it replaces locking, reconciling and queue processing for each pass.
    /// </summary>
    public Func<FenviTiaProject, CancellationToken, Task>? ExternalProjectRunner { get; set; }
    public ProjectSecretsStore? SecretsStore { get; set; }
    public string? WorkLeaseRoot { get; set; }
    /// <summary>
    /// The longest the loop waits between ticks when nothing wakes it.
    /// </summary>
    public TimeSpan ProcessInterval { get; set; } = TimeSpan.FromSeconds(5);
    public bool EnableWatchers { get; set; } = true;
    /// <summary>
    /// Reconcile interval used only when watchers are disabled; with watchers, the project's
    /// ReconcileMinutes applies.
    /// </summary>
    public TimeSpan ChangePollInterval { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Without a reconcile, a project's queue is processed at most once per this interval.
    /// </summary>
    public TimeSpan IdleProcessInterval { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class IndexCoordinatorUpdateEventArgs : EventArgs
{
    public string ProjectId { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string Message { get; init; } = "";
    public ProjectIndexStatus Status { get; init; } = new();
    /// <summary>
    /// Empty for general status messages; otherwise the queue operation the message is about.
    /// </summary>
    public string Operation { get; init; } = "";
}

/// <summary>
/// Keeps each registered project's search index in step with its files. A pass reconciles the
/// project (scans its sources and queues an Upsert for each new or changed file, a Delete for each
/// file whose source went away, and a full rebuild when the index settings changed), then works
/// through the due queue items: prepare and embed for Upserts, removal for Deletes. Failed items
/// are retried with backoff by the queue and end as failed, not dropped. Once started, a loop runs
/// passes when watched source folders change, on a polling interval, and for due retries.
/// </summary>
public sealed class FenviTiaIndexCoordinator : IDisposable
{
    private readonly FenviTiaRegistryService _registry;
    private readonly FenviTiaIndexCoordinatorOptions _options;
    private readonly FenviTiaIndexQueueStore _queue;
    private readonly FenviTiaWorkflowService _workflow;
    private readonly ProjectSecretsStore _secrets;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by ProjectId ignoring case and only touched under _sync; the loop iterates a copy.
    /// </summary>
    private readonly Dictionary<string, ProjectSlot> _projects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at zero with no practical upper bound, so each Release ends one wait early and
    /// several releases give several quick ticks.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private CancellationTokenSource? _stopping;
    private Task? _loop;
    private bool _disposed;

    public FenviTiaIndexCoordinator(FenviTiaRegistryService registry, FenviTiaIndexCoordinatorOptions? options = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _options = options ?? new FenviTiaIndexCoordinatorOptions();
        _queue = new FenviTiaIndexQueueStore(registry);
        _workflow = new FenviTiaWorkflowService(registry, _options.WorkLeaseRoot);
        _secrets = _options.SecretsStore ?? new ProjectSecretsStore(registry.AppDataFolder);
    }

    public event EventHandler<IndexCoordinatorUpdateEventArgs>? StatusChanged;

    /// <summary>Starts the background loop once; later calls do nothing.</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            if (_loop is not null) return Task.CompletedTask;
            // Linked, so either the caller's token or Dispose stops the loop.
            _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // _stopping is set first because RefreshProjectsCore only arms watchers once it is
            // non-null.
            RefreshProjectsCore();
            var token = _stopping.Token;
            // CancellationToken.None makes Task.Run always start the loop, which then exits by
            // itself if the token is already cancelled.
            _loop = Task.Run(() => LoopAsync(token), CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    /// <summary>One pass over every registered project with automatic indexing on.</summary>
    public async Task RunOnceAsync(bool forceImmediate = false, CancellationToken cancellationToken = default)
    {
        Exception? failure = null;
        foreach (var item in _registry.ListProjects())
        {
            cancellationToken.ThrowIfCancellationRequested();
            FenviTiaProject project;
            try
            {
                // Projects whose file cannot be loaded are skipped without being reported.
                project = _registry.LoadProject(item.ProjectFilePath);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                continue;
            }
            // A project without AutomaticIndexing settings counts as enabled.
            if (project.AutomaticIndexing?.Enabled == false) continue;
            // One project's failure is published and does not keep the others from their pass;
            // the first failure is raised once every project had its turn.
            try
            {
                await RunProjectCoreAsync(project, reconcile: true, forceImmediate, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failure ??= ex;
            }
        }
        // ExceptionDispatchInfo keeps the first failure's original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>One reconcile and processing pass for a project, with changes taken at once.</summary>
    public Task RunProjectOnceAsync(FenviTiaProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        return RunProjectCoreAsync(project, reconcile: true, forceImmediate: true, cancellationToken);
    }

    /// <summary>
    /// Re-reads the registry, re-arms the folder watchers and asks the loop to check every project
    /// soon. Never throws.
    /// </summary>
    public void RefreshProjects()
    {
        if (_disposed) return;
        try
        {
            // Every listed slot becomes Dirty, so the woken loop reconciles each project.
            lock (_sync) RefreshProjectsCore();
            _wake.Release();
        }
        catch
        {
            // The next loop tick re-reads the registry.
        }
    }

    public ProjectIndexStatus GetStatus(FenviTiaProject project) => _queue.GetStatusReadOnly(project);

    /// <summary>Queues a project-wide rebuild; the previous index stays until it is replaced.</summary>
    public Task RequestFullRebuildAsync(FenviTiaProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        cancellationToken.ThrowIfCancellationRequested();
        // "*" marks a project-wide item, due immediately.
        _queue.Enqueue(project, "*", IndexQueueOperations.FullRebuild, DateTime.UtcNow, MaxAttempts(project), "", true);
        // Records the current fingerprint with the rebuild flag raised, as ReconcileAsync does
        // when it queues a rebuild itself.
        _queue.MarkReconciled(project, FenviTiaIndexFingerprint.Compute(project), true);
        Publish(project, "A full search-index rebuild was queued.", "");
        Wake();
        return Task.CompletedTask;
    }

    /// <summary>Returns failed index work to the queue with a fresh attempt budget.</summary>
    public Task RetryFailuresAsync(FenviTiaProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        cancellationToken.ThrowIfCancellationRequested();
        _queue.RetryFailures(project);
        Publish(project, "Failed index work was queued again.", "");
        Wake();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before the lock so RefreshProjects and StartAsync callers see disposal early.
        _disposed = true;
        Task? loop;
        lock (_sync)
        {
            _stopping?.Cancel();
            loop = _loop;
            // Disposing the watchers stops further wake-ups from file events.
            foreach (var slot in _projects.Values) slot.DisposeWatchers();
            _projects.Clear();
        }
        // Waits at most 5 seconds for the loop to finish its current step; a faulted or cancelled
        // loop is ignored.
        try { loop?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _stopping?.Dispose();
    }

    private async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A timeout and a release both lead to a tick; only cancellation ends the loop
                // here.
                await _wake.WaitAsync(_options.ProcessInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            List<ProjectSlot> slots;
            // The copy lets RefreshProjects change the dictionary while this tick runs.
            lock (_sync) slots = _projects.Values.ToList();
            var now = DateTime.UtcNow;
            foreach (var slot in slots)
            {
                if (token.IsCancellationRequested) return;
                FenviTiaProject project;
                try
                {
                    project = _registry.LoadProject(slot.ProjectFilePath);
                }
                catch
                {
                    continue;
                }
                if (project.AutomaticIndexing?.Enabled == false) continue;
                // With watchers, ReconcileMinutes is clamped to at least 1 and defaults to 5, so 0
                // means one minute; without them, ChangePollInterval applies.
                var reconcileEvery = _options.EnableWatchers
                    ? TimeSpan.FromMinutes(Math.Max(1, project.AutomaticIndexing?.ReconcileMinutes ?? 5))
                    : _options.ChangePollInterval;
                // Example with the defaults: Dirty false, last reconcile 2 minutes ago and last
                // processing 10 seconds ago give no reconcile, and 10 s < 30 s skips the project
                // this tick.
                var reconcile = slot.Dirty || now - slot.LastReconcileUtc >= reconcileEvery;
                if (!reconcile && now - slot.LastProcessUtc < _options.IdleProcessInterval) continue;
                // Cleared before the pass, so a file event during the pass sets it again for the
                // next tick.
                slot.Dirty = false;
                try
                {
                    await RunProjectCoreAsync(project, reconcile, _options.ForceImmediateChanges, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // The failure was published; the next tick tries again.
                }
                // Timestamps advance even after a failure or a busy lease, so the project waits
                // its normal interval before the next attempt.
                if (reconcile) slot.LastReconcileUtc = DateTime.UtcNow;
                slot.LastProcessUtc = DateTime.UtcNow;
            }
        }
    }

    private async Task RunProjectCoreAsync(FenviTiaProject project, bool reconcile, bool forceImmediate, CancellationToken token)
    {
        // Reads the default runtime folder on every pass, so pausing takes effect without
        // restarting.
        if (_options.RespectBackgroundRuntimeState && BackgroundRuntimeState.Read().WorkSuspended) return;
        // Imported portable copies are read-only: their index comes from the owner.
        if (project.Portable?.Enabled == true && project.Portable.Imported) return;
        if (_options.ExternalProjectRunner is not null)
        {
            await _options.ExternalProjectRunner(project, token).ConfigureAwait(false);
            return;
        }
        // A null lease means another holder is working on this project.
        using var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(project, token, _options.WorkLeaseRoot).ConfigureAwait(false);
        if (lease is null)
        {
            Publish(project, "Still processing another task for this project; index changes will follow.", "");
            return;
        }
        try
        {
            // Computed once, so reconcile and processing compare against the same settings.
            var fingerprint = FenviTiaIndexFingerprint.Compute(project);
            // A queued Reconcile item (asset changes, undo) asks for a scan in any pass.
            if (reconcile || _queue.GetDue(project, DateTime.UtcNow, 500).Any(item => item.Operation == IndexQueueOperations.Reconcile))
                await ReconcileAsync(project, fingerprint, forceImmediate, token).ConfigureAwait(false);
            await ProcessDueAsync(project, fingerprint, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without a status message.
            throw;
        }
        catch (Exception ex)
        {
            // Published, then rethrown: the loop swallows it, while RunOnceAsync collects it.
            Publish(project, "Automatic indexing needs attention: " + ex.Message, "");
            throw;
        }
    }

    private async Task ReconcileAsync(FenviTiaProject project, string fingerprint, bool forceImmediate, CancellationToken token)
    {
        // Read before queuing anything, so the fingerprint compared is the one stored by an
        // earlier pass.
        var status = _queue.GetStatus(project);
        var states = await _workflow.ScanProjectFilesAsync(project, token).ConfigureAwait(false);
        // DebounceSeconds is clamped to at least 0 and defaults to 3. A null value delays items 3
        // s, and -2 makes them due at once.
        var notBefore = forceImmediate
            ? DateTime.UtcNow
            : DateTime.UtcNow.AddSeconds(Math.Max(0, project.AutomaticIndexing?.DebounceSeconds ?? 3));
        var maxAttempts = MaxAttempts(project);
        foreach (var state in states)
        {
            // Files already prepared ("Processed") are queued too, since UpsertAsync still embeds
            // them. Other statuses, such as "Embedded", queue nothing.
            if (state.Status is "New" or "Changed" or "Processed")
                _queue.Enqueue(project, state.SourcePath, IndexQueueOperations.Upsert, notBefore, maxAttempts, state.SourceSha256);
            else if (state.Status == "Source unavailable")
                _queue.Enqueue(project, state.SourcePath, IndexQueueOperations.Delete, notBefore, maxAttempts, state.SourceSha256);
        }
        // Index settings that differ from the last good index make every vector stale.
        var rebuild = !string.IsNullOrEmpty(status.Fingerprint) && status.Fingerprint != fingerprint;
        if (rebuild)
            _queue.Enqueue(project, "*", IndexQueueOperations.FullRebuild, DateTime.UtcNow, maxAttempts, fingerprint);
        // A rebuild requirement already recorded stays set until a rebuild succeeds.
        _queue.MarkReconciled(project, fingerprint, rebuild || status.FullRebuildRequired);
        Publish(project, "Checked source folders for changes.", IndexQueueOperations.Reconcile);
    }

    private async Task ProcessDueAsync(FenviTiaProject project, string fingerprint, CancellationToken token)
    {
        var worked = false;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Claims repeat until none are due, so items that become due during the pass are
            // handled in the same call.
            var items = _queue.ClaimDue(project, DateTime.UtcNow, TimeSpan.FromMinutes(30));
            if (items.Count == 0) break;
            worked = true;
            _queue.SetProcessing(project);
            var secrets = _secrets.LoadSecrets(project);
            // Reconcile requests are complete because RunProjectCoreAsync reconciles before
            // processing.
            foreach (var item in items.Where(item => item.Operation == IndexQueueOperations.Reconcile))
                _queue.Complete(project, item.Id);
            // Only the first rebuild item in a batch is run.
            var rebuild = items.FirstOrDefault(item => item.Operation == IndexQueueOperations.FullRebuild);
            if (rebuild is not null)
            {
                Publish(project, "Rebuilding the search index.", IndexQueueOperations.FullRebuild);
                // On success the batch's Upserts and any pending Upserts count as done, and the
                // next claim starts; on failure the Deletes and Upserts below still run.
                if (await TryAsync(project, rebuild, () => _workflow.RebuildAllVectorsAsync(project, secrets, null, token)).ConfigureAwait(false))
                {
                    _queue.Complete(project, rebuild.Id);
                    // The rebuild covered every pending file.
                    foreach (var item in items.Where(item => item.Operation == IndexQueueOperations.Upsert))
                        _queue.Complete(project, item.Id);
                    _queue.RemovePendingUpserts(project);
                    _queue.MarkSuccessful(project, fingerprint);
                    continue;
                }
            }
            foreach (var item in items.Where(item => item.Operation == IndexQueueOperations.Delete))
            {
                Publish(project, "Removing " + Path.GetFileName(item.SourcePath) + " from the search index.", IndexQueueOperations.Delete);
                if (await TryAsync(project, item, () => _workflow.RemoveMissingDocumentAsync(project, item.SourcePath, token)).ConfigureAwait(false))
                    _queue.Complete(project, item.Id);
            }
            var upserts = items.Where(item => item.Operation == IndexQueueOperations.Upsert).ToList();
            if (upserts.Count > 0)
                await UpsertAsync(project, upserts, secrets, token).ConfigureAwait(false);
        }
        var status = _queue.GetStatus(project);
        // Records the fingerprint only when this pass worked and left nothing pending, failed or
        // awaiting a rebuild.
        if (worked && status.PendingChanges == 0 && status.FailedChanges == 0 && !status.FullRebuildRequired)
            _queue.MarkSuccessful(project, fingerprint);
        else if (!worked && string.IsNullOrEmpty(status.Fingerprint) && status.PendingChanges == 0 && status.FailedChanges == 0
                 && _workflow.ListProjectFiles(project).Any(state => state.Status == "Embedded"))
            _queue.MarkSuccessful(project, fingerprint);
        // A summary is published after every processing pass, even when nothing was claimed.
        Publish(project, BuildMessage(_queue.GetStatus(project)), "");
    }

    /// <summary>
    /// Prepares the due files, then embeds those that prepared. A file that fails to prepare or
    /// embed is failed in the queue, which schedules its retry or records it as failed.
    /// </summary>
    private async Task UpsertAsync(FenviTiaProject project, List<IndexQueueItem> items, Dictionary<string, string> secrets, CancellationToken token)
    {
        Publish(project, "Indexing " + items.Count + " changed file(s).", IndexQueueOperations.Upsert);
        var paths = items.Select(item => item.SourcePath).ToList();
        try
        {
            // Files already "Processed" skip preparation; paths absent from the file list are not
            // prepared.
            var needPreparing = _workflow.ListProjectFiles(project)
                .Where(state => paths.Contains(state.SourcePath, ProjectAssetService.PathComparer) && state.Status != "Processed")
                .Select(state => state.SourcePath)
                .ToList();
            if (needPreparing.Count > 0)
                await _workflow.PrepareSpecificFilesAsync(project, needPreparing, null, token, copyReportsToDesktop: false).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One preparation error fails the whole batch.
            foreach (var item in items) Fail(project, item, ex);
            return;
        }
        // Re-read after preparing so each item's new status is visible.
        var states = _workflow.ListProjectFiles(project).ToDictionary(state => state.SourcePath, ProjectAssetService.PathComparer);
        var prepared = new List<IndexQueueItem>();
        foreach (var item in items)
        {
            // Looks up the normalized path first, then the path as queued.
            if (!states.TryGetValue(ProjectAssetService.NormalizePath(item.SourcePath), out var state) && !states.TryGetValue(item.SourcePath, out state))
            {
                // The file left the project before it was indexed.
                _queue.Complete(project, item.Id);
            }
            else if (state.Status == "Failed")
                Fail(project, item, new InvalidOperationException(string.IsNullOrWhiteSpace(state.Error) ? "The file could not be prepared." : state.Error));
            else
                prepared.Add(item);
        }
        if (prepared.Count == 0) return;
        try
        {
            // Passes the file list's spelling of the path where the raw path matches, otherwise
            // the queued path.
            await _workflow.ReEmbedDocumentsAsync(project, secrets, prepared.Select(item => states.TryGetValue(item.SourcePath, out var s) ? s.SourcePath : item.SourcePath).ToList(), null, token).ConfigureAwait(false);
            foreach (var item in prepared) _queue.Complete(project, item.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Embedding is one call, so a single error fails every prepared item.
            foreach (var item in prepared) Fail(project, item, ex);
        }
    }

    private async Task<bool> TryAsync(FenviTiaProject project, IndexQueueItem item, Func<Task> work)
    {
        try
        {
            await work().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Fail(project, item, ex);
            return false;
        }
    }

    private void Fail(FenviTiaProject project, IndexQueueItem item, Exception error)
    {
        // True means the queue recorded the item as finally failed; false means a retry was
        // scheduled.
        var terminal = _queue.Fail(project, item, error, DateTime.UtcNow);
        Publish(project, (terminal ? "Indexing failed for " : "Indexing will retry ") + DisplayName(item) + ": " + error.Message, "");
    }

    private static string DisplayName(IndexQueueItem item) =>
        item.SourcePath == "*" ? "the project" : Path.GetFileName(item.SourcePath);

    /// <summary>
    /// Failures outrank pending changes, which outrank a required rebuild. Example: 2 failed and 3
    /// pending give "2 file(s) could not be indexed. " followed by the last error.
    /// </summary>
    private static string BuildMessage(ProjectIndexStatus status) =>
        status.FailedChanges > 0 ? status.FailedChanges + " file(s) could not be indexed. " + status.LastError
        : status.PendingChanges > 0 ? status.PendingChanges + " change(s) waiting to be indexed."
        : status.FullRebuildRequired ? "A full rebuild is required."
        : "Search index is up to date.";

    private static int MaxAttempts(FenviTiaProject project) => project.AutomaticIndexing?.MaxRetryAttempts ?? 5;

    private void Publish(FenviTiaProject project, string message, string operation)
    {
        // The local copy keeps the handler from changing between the null check and the call.
        var handler = StatusChanged;
        if (handler is null) return;
        try
        {
            handler(this, new IndexCoordinatorUpdateEventArgs
            {
                ProjectId = project.ProjectId,
                ProjectName = project.Name,
                Message = message,
                Operation = operation,
                Status = _queue.GetStatusReadOnly(project)
            });
        }
        catch
        {
            // A failing listener does not stop indexing.
        }
    }

    private void Wake()
    {
        // Watcher events can call this from their own threads, so a disposed semaphore is ignored.
        try { _wake.Release(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Callers hold _sync.
    /// </summary>
    private void RefreshProjectsCore()
    {
        var items = _registry.ListProjects();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            seen.Add(item.ProjectId);
            if (!_projects.TryGetValue(item.ProjectId, out var slot))
                _projects[item.ProjectId] = slot = new ProjectSlot(item.ProjectFilePath);
            // Updated for existing slots as well, so a moved project file is loaded from its new
            // path.
            slot.ProjectFilePath = item.ProjectFilePath;
            slot.Dirty = true;
            // Watchers are armed only after StartAsync; with watchers disabled, the empty list
            // removes any existing ones.
            if (_stopping is not null) slot.Watch(_options.EnableWatchers ? WatchedFolders(item) : [], Wake);
        }
        // ToList takes the removed ids before the dictionary changes, since removing while
        // enumerating its keys would throw.
        foreach (var gone in _projects.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            _projects[gone].DisposeWatchers();
            _projects.Remove(gone);
        }
    }

    private IReadOnlyList<string> WatchedFolders(ProjectRegistryItem item)
    {
        try
        {
            var project = _registry.LoadProject(item.ProjectFilePath);
            // Disabled or unloadable projects get no watchers; the loop still checks them.
            if (project.AutomaticIndexing?.Enabled == false) return [];
            // Watches the project's sources plus its cloud sources folder, but only folders that
            // exist now.
            return FenviTiaProjectSources.Get(project)
                .Append(Path.Combine(project.ProjectFolder, FenviTiaDefaults.CloudSourcesFolderName))
                .Where(Directory.Exists)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    private sealed class ProjectSlot(string projectFilePath)
    {
        private readonly List<FileSystemWatcher> _watchers = [];
        private string _watchKey = "";
        public string ProjectFilePath { get; set; } = projectFilePath;
        /// <summary>
        /// Volatile because watcher threads set it while the loop thread reads and clears it.
        /// </summary>
        public volatile bool Dirty;
        /// <summary>
        /// MinValue makes the first tick reconcile and process the project.
        /// </summary>
        public DateTime LastReconcileUtc { get; set; } = DateTime.MinValue;
        public DateTime LastProcessUtc { get; set; } = DateTime.MinValue;

        public void Watch(IReadOnlyList<string> folders, Action wake)
        {
            var key = string.Join("|", folders);
            // The same folders in the same order keep the current watchers.
            if (key == _watchKey) return;
            DisposeWatchers();
            _watchKey = key;
            foreach (var folder in folders)
            {
                try
                {
                    var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                    // Any change marks the project for reconcile and wakes the loop at once.
                    FileSystemEventHandler changed = (_, _) => { Dirty = true; wake(); };
                    watcher.Changed += changed;
                    watcher.Created += changed;
                    watcher.Deleted += changed;
                    // Renamed needs its own handler because its delegate type differs from the
                    // other events'.
                    watcher.Renamed += (_, _) => { Dirty = true; wake(); };
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch
                {
                    // Folders that cannot be watched are still polled.
                }
            }
        }

        public void DisposeWatchers()
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            // Resetting the key makes the next Watch call recreate watchers even for the same
            // folders.
            _watchKey = "";
        }
    }
}
