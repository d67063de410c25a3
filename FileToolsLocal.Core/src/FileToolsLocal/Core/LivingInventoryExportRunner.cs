/*
 * Keeps a persisted list of inventory CSV export targets and rewrites each target's file when the
 * captured inventory changes. Each target belongs to one scope: null means the whole application,
 * and any other value is a project id. Configuration methods change the list under _sync, save the
 * whole list to a JSON settings file, and restore the prior entry if saving fails. Every saved
 * change bumps a version counter and stamps a dirty time. RefreshAsync lets one run proceed at a
 * time, waits for a quiet period, and checks that each output file still matches its last recorded
 * write hash before capturing and replacing it. If settings fail to load, configuration calls
 * throw until restart.
 */
namespace FileToolsLocal.Core;

public sealed class LivingInventoryExportRunner : IDisposable
{
    /// <summary>
    /// Guards _targets, _configurationVersion, _dirtyAt and the _disposed checks made during
    /// configuration and refresh.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Has a single permit, and RefreshAsync waits on it with a zero timeout, so a second
    /// concurrent refresh returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly InventoryExportService _exports;
    private readonly FenviTiaRegistryService _registry;
    private readonly CancellationTokenSource _stopping = new();
    private readonly string _settingsPath;
    /// <summary>
    /// Removed targets stay in this list, flagged IsRemoved, so their scope and path still count
    /// for the uniqueness and limit checks; callers only ever receive clones.
    /// </summary>
    private List<LivingInventoryExportTarget> _targets;
    /// <summary>
    /// Incremented after each successfully saved configuration change; a refresh that started under
    /// an older value stops before touching any target.
    /// </summary>
    private int _configurationVersion;
    /// <summary>
    /// UTC time of the last change; DateTime.MinValue means no change is pending.
    /// </summary>
    private DateTime _dirtyAt = DateTime.MinValue;
    private DateTime _lastFullProbe = DateTime.MinValue;
    private string _lastProbeSignature = "";
    private bool _disposed;

    public event Action<LivingInventoryExportTarget>? TargetUpdated;

    public IReadOnlyList<LivingInventoryExportTarget> Targets
    {
        get
        {
            // Clone makes a JSON round-trip copy, so edits by callers never reach the stored
            // targets.
            lock (_sync) return _targets.Where(t => !t.IsRemoved).Select(Clone).ToArray();
        }
    }
    public bool HasEnabledTargets
    {
        get { lock (_sync) return _targets.Any(t => t.Enabled && !t.IsRemoved); }
    }
    public string DefaultTargetError { get; private set; } = "";
    public string ConfigurationError { get; private set; } = "";

    public LivingInventoryExportRunner(FenviTiaRegistryService registry, string? settingsPath = null)
    {
        _registry = registry;
        _exports = new(registry);
        _settingsPath = settingsPath ?? Path.Combine(registry.AppDataFolder, "living-inventory-exports.json");
        _targets = [];
        try
        {
            // A missing settings file is not an error and leaves the list empty.
            if (!File.Exists(_settingsPath)) return;
            InventoryExportService.RejectLinks(_settingsPath);
            // 1L << 20 is 1,048,576 bytes.
            if (new FileInfo(_settingsPath).Length > 1L << 20)
                throw new InvalidDataException("Inventory export preferences exceed their size limit.");
            List<LivingInventoryExportTarget> loaded = System.Text.Json.JsonSerializer.Deserialize<List<LivingInventoryExportTarget>>(File.ReadAllBytes(_settingsPath))
                ?? throw new InvalidDataException("Inventory export preferences are empty.");
            // The whole file is rejected if it has more than 1,000 entries, any null entry, a
            // blank Id or Path, a path that is not fully qualified, or a repeated Id.
            if (loaded.Count > 1_000
                || loaded.Any(t => t == null || string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Path) || !Path.IsPathFullyQualified(t.Path))
                || loaded.Select(t => t.Id).Distinct().Count() != loaded.Count)
                throw new InvalidDataException("Inventory export preferences are invalid.");
            _targets = loaded;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ConfigurationError = "Living inventory settings could not be loaded: " + ex.Message +
                " Updates are disabled. Restore or move the settings file and restart Central Brain to recover: " + _settingsPath;
        }
    }

    public LivingInventoryExportTarget ConfigureTarget(string? scopeProjectId, string path, bool enabled, bool adoptExistingFile = false)
    {
        ThrowIfDisposed();
        ThrowIfConfigurationBlocked();
        // Normalizing first lets the path comparisons below match relative and absolute forms of
        // the same file.
        path = Path.GetFullPath(path);
        _exports.ValidateDestination(path);
        lock (_sync)
        {
            // There is at most one target per scope, so configuring an existing scope replaces its
            // entry, even a removed one, and keeps its Id.
            var previous = _targets.FirstOrDefault(t => t.ScopeProjectId == scopeProjectId);
            // The 1,000 limit applies only when a new scope would be added.
            if (previous == null && _targets.Count >= 1_000)
                throw new InvalidOperationException("The 1,000 generated inventory scope limit was reached.");
            // Keeping the same path keeps the previous record's hashes and external-change flag
            // through the clone below.
            bool sameFile = previous != null && ProjectAssetService.PathComparer.Equals(previous.Path, path);
            // The path must not be used by any other target, including removed ones, because
            // _targets still holds them.
            if (_targets.Any(t => t.Id != previous?.Id && ProjectAssetService.PathComparer.Equals(t.Path, path)))
                throw new InvalidOperationException("Another generated inventory already uses this location.");
            // Pointing at a different, already existing file needs adoptExistingFile, so a file
            // that was not written here is never replaced silently.
            if (!sameFile && File.Exists(path) && !adoptExistingFile)
                throw new IOException("The file already exists. Choose a new location or explicitly adopt the generated export.");
            // A changed path starts a fresh record with empty hashes but keeps the previous Id, if
            // there was one.
            var candidate = !sameFile
                ? new LivingInventoryExportTarget { Id = previous?.Id ?? Guid.NewGuid().ToString("N"), ScopeProjectId = scopeProjectId, Path = path }
                : Clone(previous!);
            // Adoption records the file's current hash as if it were the last write, so
            // VerifyOwnership accepts it. Clearing LastSnapshotHash makes the next refresh write
            // the file.
            if (adoptExistingFile && File.Exists(path))
            {
                candidate.LastWrittenHash = HashExisting(path);
                candidate.LastSnapshotHash = "";
                candidate.StoppedForExternalChange = false;
                candidate.LastError = "";
            }
            candidate.Enabled = enabled;
            candidate.IsRemoved = false;
            // This check runs after adoption, so adopting clears the flag. It also runs before the
            // list is touched, so a failure leaves the list unchanged.
            if (candidate.StoppedForExternalChange && enabled)
                throw new InvalidOperationException("This generated file was edited externally. Choose a new location or explicitly resume replacement.");
            if (previous != null) _targets.Remove(previous);
            _targets.Add(candidate);
            try { SaveLocked(); }
            catch { _targets.Remove(candidate); if (previous != null) _targets.Add(previous); throw; }
            _configurationVersion++;
            // Marking the list dirty makes the next refresh, after its one-second quiet window,
            // write the new target.
            _dirtyAt = DateTime.UtcNow;
            return Clone(candidate);
        }
    }

    public void DisableTarget(string id) => SetEnabled(id, false, false);
    public void ResumeTarget(string id, bool overwriteExternalChanges = false) => SetEnabled(id, true, overwriteExternalChanges);
    /// <summary>
    /// Shared by DisableTarget and ResumeTarget. A clone taken first is swapped back into the same
    /// list slot if saving fails.
    /// </summary>
    private void SetEnabled(string id, bool enabled, bool overwriteExternalChanges)
    {
        ThrowIfDisposed();
        ThrowIfConfigurationBlocked();
        lock (_sync)
        {
            var target = Find(id); var previous = Clone(target);
            // A target stopped for external edits can only be resumed with explicit overwrite
            // permission.
            if (enabled && target.StoppedForExternalChange && !overwriteExternalChanges)
                throw new InvalidOperationException("The generated file was edited externally. Explicit replacement permission is required.");
            if (enabled && overwriteExternalChanges)
            {
                _exports.ValidateDestination(target.Path);
                // Taking over the file re-hashes its current content. If the file is gone, the
                // empty hash lets VerifyOwnership allow a fresh write.
                target.LastWrittenHash = File.Exists(target.Path) ? HashExisting(target.Path) : "";
                target.LastSnapshotHash = "";
                target.StoppedForExternalChange = false;
                target.LastError = "";
            }
            target.Enabled = enabled;
            // Enabling also restores a removed target.
            if (enabled) target.IsRemoved = false;
            try { SaveLocked(); }
            catch { _targets[_targets.IndexOf(target)] = previous; throw; }
            _configurationVersion++;
            _dirtyAt = DateTime.UtcNow;
        }
    }
    /// <summary>
    /// Removal is a soft delete: the entry stays with Enabled false and IsRemoved true, and its
    /// file on disk is not touched. Unlike the other changes, it does not stamp _dirtyAt.
    /// </summary>
    public void RemoveTarget(string id)
    {
        ThrowIfDisposed();
        ThrowIfConfigurationBlocked();
        lock (_sync)
        {
            var target = Find(id); var previous = Clone(target);
            target.Enabled = false;
            target.IsRemoved = true;
            try { SaveLocked(); }
            catch { _targets[_targets.IndexOf(target)] = previous; throw; }
            _configurationVersion++;
        }
    }
    public LivingInventoryExportTarget? GetTargetForScope(string? scopeProjectId, bool includeRemoved = true)
    {
        lock (_sync)
        {
            // By default removed targets are returned too, so callers can see a scope that was
            // configured and then removed.
            var target = _targets.FirstOrDefault(t => t.ScopeProjectId == scopeProjectId && (includeRemoved || !t.IsRemoved));
            return target == null ? null : Clone(target);
        }
    }
    public string GetDefaultTargetPath(string? scopeProjectId)
    {
        if (scopeProjectId == null)
            return Path.Combine(_registry.AppDataFolder, "inventory", "app-inventory.csv");
        var item = _exports.ReadRegisteredProjects().FirstOrDefault(p => p.ProjectId == scopeProjectId);
        return PreferredDefaultTargetPath(scopeProjectId, item);
    }
    /// <summary>
    /// The path is chosen in this order. The application scope gets app-inventory.csv. An
    /// unregistered project gets the local per-project file. A portable project also gets the local
    /// file. Otherwise the project file's folder gets reports/inventory.csv. If the project file
    /// cannot be read, the registry item's folder is used, and the local file is the last resort.
    /// </summary>
    private string PreferredDefaultTargetPath(string? scopeProjectId, ProjectRegistryItem? item)
    {
        if (scopeProjectId == null)
            return Path.Combine(_registry.AppDataFolder, "inventory", "app-inventory.csv");
        if (item == null)
            return LocalProjectDefaultPath(scopeProjectId);
        try
        {
            var project = _exports.ReadProject(item.ProjectFilePath);
            // Never choose a location from a portable manifest.
            if (project.Portable?.Enabled == true) return LocalProjectDefaultPath(scopeProjectId);
            if (!string.IsNullOrWhiteSpace(project.ProjectFolder))
                return Path.Combine(project.ProjectFolder, "reports", "inventory.csv");
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(item.ProjectFolder))
            return Path.Combine(item.ProjectFolder, "reports", "inventory.csv");
        return LocalProjectDefaultPath(scopeProjectId);
    }
    public void EnsureDefaultTargets()
    {
        // Skipped, rather than thrown, after dispose or a settings load failure.
        if (_disposed || ConfigurationError.Length > 0) return;
        List<string> errors = [];
        IReadOnlyList<ProjectRegistryItem> projects;
        // Project discovery runs before taking _sync. If it fails, it is recorded as an error and
        // only the application scope is considered.
        try { projects = _exports.ReadRegisteredProjects(); }
        catch (Exception ex) { projects = []; errors.Add("Project discovery failed: " + ex.Message); }
        // Projects with a repeated ProjectId keep only the first entry.
        var byScope = projects
            .Where(p => !string.IsNullOrWhiteSpace(p.ProjectId))
            .GroupBy(p => p.ProjectId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var added = new List<LivingInventoryExportTarget>();
        lock (_sync)
        {
            // Checked again under the lock, because Dispose may have run during discovery.
            if (_disposed) return;
            // The null scope, meaning the application inventory, is handled first, then each
            // registered project.
            foreach (string? scope in new string?[] { null }.Concat(byScope.Keys))
            {
                // Any existing entry for the scope, including a removed one, suppresses a default.
                // Removing a default target therefore does not bring it back.
                if (_targets.Any(t => t.ScopeProjectId == scope)) continue;
                if (_targets.Count >= 1_000)
                {
                    errors.Add("The 1,000 generated inventory scope limit was reached; additional projects were left unchanged.");
                    break;
                }
                var project = scope != null && byScope.TryGetValue(scope, out var knownProject) ? knownProject : null;
                string preferred = PreferredDefaultTargetPath(scope, project);
                Exception? selectionFailure = null;
                // A path selection failure is kept and rethrown inside the next try, so the
                // fallback below still gets a chance.
                try { preferred = SelectUnusedDefaultPath(preferred); }
                catch (Exception ex) { selectionFailure = ex; }
                var target = new LivingInventoryExportTarget { ScopeProjectId = scope, Path = preferred, Enabled = true, IsDefaultTarget = true };
                try
                {
                    if (selectionFailure != null) throw selectionFailure;
                    EnsureDefaultDirectory(target, project);
                }
                catch (Exception ex)
                {
                    target.LastError = "Automatic inventory is pending: " + ex.Message;
                    // A project target that failed outside the local inventory folder is retried
                    // at its local per-project path. Success clears the error; failure appends
                    // both messages.
                    if (scope != null && !InventoryExportService.IsInside(Path.Combine(_registry.AppDataFolder, "inventory"), target.Path))
                    {
                        try
                        {
                            target.Path = SelectUnusedDefaultPath(LocalProjectDefaultPath(scope));
                            EnsureDefaultDirectory(target, project);
                            target.LastError = "";
                        }
                        catch (Exception fallbackEx) { target.LastError += " Local inventory location is also unavailable: " + fallbackEx.Message; }
                    }
                }
                // The target is added even when LastError is set. It stays enabled, and later
                // refreshes retry it.
                _targets.Add(target);
                added.Add(target);
            }
            if (added.Count > 0)
            {
                try { SaveLocked(); _configurationVersion++; _dirtyAt = DateTime.UtcNow; }
                catch (Exception ex)
                {
                    // If saving fails, every target added in this pass is taken out again.
                    foreach (var target in added) _targets.Remove(target);
                    errors.Add("Automatic inventory settings could not be saved: " + ex.Message);
                }
            }
            // Repeated messages are collapsed, and an empty list clears any earlier error text.
            DefaultTargetError = string.Join(" | ", errors.Distinct());
        }
    }

    private string LocalProjectDefaultPath(string scopeProjectId)
    {
        // A short id such as "proj_1" is used as is and becomes "proj_1-inventory.csv". An id
        // longer than 64 characters, or with any other character such as a space, is replaced by
        // its lowercased hash.
        string safe = scopeProjectId.Length <= 64 && scopeProjectId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? scopeProjectId
            : InventoryExportService.Hash(System.Text.Encoding.UTF8.GetBytes(scopeProjectId)).ToLowerInvariant();
        return Path.Combine(_registry.AppDataFolder, "inventory", "projects", safe + "-inventory.csv");
    }
    /// <summary>
    /// With inventory.csv taken, this tries inventory-2.csv, then inventory-3.csv, up to suffix
    /// 10,000. The first try is the preferred path unchanged, but every later try uses a .csv
    /// extension. A candidate is taken if it exists as a file or folder, or if any target, removed
    /// ones included, already uses it.
    /// </summary>
    private string SelectUnusedDefaultPath(string preferred)
    {
        string? directory = Path.GetDirectoryName(preferred);
        string? fileName = Path.GetFileNameWithoutExtension(preferred);
        for (int suffix = 1; suffix <= 10_000; suffix++)
        {
            string candidate = suffix == 1 ? preferred : Path.Combine(directory!, fileName + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".csv");
            InventoryExportService.RejectLinks(candidate);
            if (!File.Exists(candidate) && !Directory.Exists(candidate)
                && !_targets.Any(t => ProjectAssetService.PathComparer.Equals(t.Path, candidate)))
                return candidate;
        }
        throw new IOException("No unused inventory filename is available.");
    }
    /// <summary>
    /// Only default targets are checked here. Each must sit in the local inventory folder, or for a
    /// project scope in its reports folder, and a portable project may not use its own folder. The
    /// target directory is created last.
    /// </summary>
    private void EnsureDefaultDirectory(LivingInventoryExportTarget target, ProjectRegistryItem? knownProject = null)
    {
        if (!target.IsDefaultTarget) return;
        _exports.ValidateDestination(target.Path);
        string directory = Path.GetDirectoryName(target.Path)!;
        if (target.ScopeProjectId != null)
        {
            ProjectRegistryItem item = knownProject
                ?? _exports.ReadRegisteredProjects().FirstOrDefault(p => p.ProjectId == target.ScopeProjectId)
                ?? throw new IOException("The selected project is no longer registered.");
            var project = _exports.ReadProject(item.ProjectFilePath);
            // A missing project folder is reported, not recreated.
            if (!Directory.Exists(project.ProjectFolder))
                throw new DirectoryNotFoundException("Project storage is unavailable; its folders were not recreated.");
            if (project.Portable?.Enabled == true && InventoryExportService.IsInside(project.ProjectFolder, target.Path))
                throw new IOException("Portable project inventories must use a local export location.");
            bool localInventories = InventoryExportService.IsInside(Path.Combine(_registry.AppDataFolder, "inventory"), target.Path);
            bool projectReports = InventoryExportService.IsInside(Path.Combine(project.ProjectFolder, "reports"), target.Path);
            if (!localInventories && !projectReports)
                throw new IOException("The automatic inventory location is outside supported local reports folders.");
        }
        else if (!InventoryExportService.IsInside(Path.Combine(_registry.AppDataFolder, "inventory"), target.Path))
        {
            throw new IOException("The automatic application inventory location is outside the local inventory folder.");
        }
        // Links are rejected on the directory before it is created.
        InventoryExportService.RejectLinks(directory);
        Directory.CreateDirectory(directory);
    }
    /// <summary>
    /// Restamping the dirty time restarts the one-second quiet window that RefreshAsync waits for.
    /// </summary>
    public void NotifyChanged() { lock (_sync) { if (!_disposed) _dirtyAt = DateTime.UtcNow; } }
    public async Task RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Linking to _stopping lets Dispose cancel a refresh that is running.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopping.Token);
        // A false result means another refresh holds the gate, so this call does nothing.
        if (!await _refreshGate.WaitAsync(0, linked.Token).ConfigureAwait(false)) return;
        try
        {
            LivingInventoryExportTarget[] targets; int version; DateTime dirtyAt;
            lock (_sync)
            {
                // Capturing works on clones and the version taken under the lock, so the slow work
                // runs without holding _sync.
                targets = _targets.Where(t => t.Enabled && !t.IsRemoved).Select(Clone).ToArray();
                version = _configurationVersion; dirtyAt = _dirtyAt;
            }
            if (targets.Length == 0) return;
            // A change less than a second ago skips this pass. For example, a change at t and a
            // call at t+0.4s returns early, while a call at t+1.2s proceeds.
            if (!force && dirtyAt != DateTime.MinValue && DateTime.UtcNow - dirtyAt < TimeSpan.FromSeconds(1)) return;
            string signature = await Task.Run(ProbeSignature, linked.Token).ConfigureAwait(false);
            // When nothing is dirty and the file signature is unchanged, passes are skipped until
            // five minutes have passed since the last complete pass.
            if (!force && dirtyAt == DateTime.MinValue && signature == _lastProbeSignature && DateTime.UtcNow - _lastFullProbe < TimeSpan.FromMinutes(5)) return;
            foreach (var target in targets)
            {
                linked.Token.ThrowIfCancellationRequested();
                try
                {
                    // This first ownership check avoids capturing data for a file that was already
                    // edited externally.
                    VerifyOwnership(target);
                    var snapshot = await Task.Run(() => Capture(target, linked.Token), linked.Token).ConfigureAwait(false);
                    string fingerprint = InventoryExportService.StableFingerprint(snapshot);
                    lock (_sync)
                    {
                        // A configuration change during capture ends the whole refresh. The dirty
                        // stamp and probe signature stay as they were, so a later refresh repeats
                        // the work.
                        if (_disposed || version != _configurationVersion) return;
                        var current = Find(target.Id);
                        // Checking again under the lock, just before writing, catches edits made
                        // while the capture ran.
                        VerifyOwnership(current);
                        // The file is rewritten only when the snapshot fingerprint changed or the
                        // file is missing.
                        if (fingerprint != current.LastSnapshotHash || !File.Exists(current.Path))
                        {
                            if (current.IsDefaultTarget) EnsureDefaultDirectory(current);
                            else _exports.ValidateDestination(current.Path);
                            // Passes whether a write was recorded before and, if so, its hash. The
                            // returned hash becomes the ownership hash for the next check.
                            current.LastWrittenHash = InventoryExportService.WriteCsvAtomic(snapshot, current.Path, !string.IsNullOrEmpty(current.LastWrittenHash), string.IsNullOrEmpty(current.LastWrittenHash) ? null : current.LastWrittenHash);
                            current.LastSnapshotHash = fingerprint;
                            current.LastUpdatedUtc = DateTime.UtcNow;
                        }
                        // The error text follows snapshot completeness even when no write was
                        // needed.
                        current.LastError = snapshot.IsComplete ? "" : "Inventory is incomplete: " + string.Join(" | ", snapshot.Diagnostics);
                        SaveLocked();
                        // Results are copied onto the clone so the event can be raised outside the
                        // lock.
                        target.LastUpdatedUtc = current.LastUpdatedUtc; target.LastError = current.LastError;
                    }
                    TargetUpdated?.Invoke(target);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        if (_disposed || version != _configurationVersion) return;
                        var current = Find(target.Id);
                        current.LastError = ex.Message;
                        // Only an external edit or a changed destination disables the target and
                        // flags it. Any other failure just records its message, and the target is
                        // retried on later refreshes.
                        if (ex is InventoryExternallyEditedException or InventoryExportService.InventoryDestinationChangedException)
                        { current.Enabled = false; current.StoppedForExternalChange = true; }
                        SaveLocked();
                        target.LastUpdatedUtc = current.LastUpdatedUtc; target.LastError = current.LastError; target.Enabled = current.Enabled; target.StoppedForExternalChange = current.StoppedForExternalChange;
                    }
                    TargetUpdated?.Invoke(target);
                }
            }
            // The dirty stamp is cleared only if no change arrived during this pass; otherwise it
            // stays for the next refresh.
            lock (_sync) { if (_dirtyAt == dirtyAt) _dirtyAt = DateTime.MinValue; }
            // Recorded only after every target was processed, and used by the five-minute skip
            // check.
            _lastProbeSignature = signature; _lastFullProbe = DateTime.UtcNow;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// The project is looked up in the registry again on each capture, so a project that was
    /// unregistered meanwhile fails with an error.
    /// </summary>
    private InventorySnapshot Capture(LivingInventoryExportTarget target, CancellationToken token)
    {
        if (target.ScopeProjectId == null) return _exports.CaptureApplication(token);
        var item = _exports.ReadRegisteredProjects().FirstOrDefault(p => p.ProjectId == target.ScopeProjectId)
            ?? throw new InvalidOperationException("The selected project is no longer registered.");
        return _exports.CaptureProject(_exports.ReadProject(item.ProjectFilePath), token);
    }
    /// <summary>
    /// Builds an ordinal-sorted string of entries in the form path:length:ticks, or path:missing,
    /// or path:unavailable. It covers the registry, the project files and metadata, and every
    /// enabled target file. Any change to these changes the string, which defeats the five-minute
    /// skip.
    /// </summary>
    private string ProbeSignature()
    {
        List<string> paths = [_registry.RegistryPath];
        foreach (var item in _exports.ReadRegisteredProjects())
        {
            paths.Add(item.ProjectFilePath);
            if (string.IsNullOrEmpty(item.ProjectFolder)) continue;
            string metadata = Path.Combine(item.ProjectFolder, ".lorranor");
            paths.Add(Path.Combine(metadata, "assets", "catalog.json"));
            string local = Path.Combine(metadata, "project-state.db");
            paths.Add(local); paths.Add(local + "-wal");
        }
        lock (_sync) paths.AddRange(_targets.Where(t => t.Enabled && !t.IsRemoved).Select(t => t.Path));
        return string.Join("|", paths.OrderBy(p => p, StringComparer.Ordinal).Select(path =>
        {
            try { var f = new FileInfo(path); return path + ":" + (f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : "missing"); }
            catch { return path + ":unavailable"; }
        }));
    }
    /// <summary>
    /// The rules: no file and no recorded hash allows a first write. No file with a recorded hash
    /// means the file was moved or deleted. An existing file with no hash, or with a different
    /// hash, means it was edited. Each of these failures stops the target.
    /// </summary>
    private static void VerifyOwnership(LivingInventoryExportTarget target)
    {
        if (!File.Exists(target.Path))
        {
            if (!string.IsNullOrEmpty(target.LastWrittenHash))
                throw new InventoryExternallyEditedException("Generated inventory was moved or deleted. Updates stopped; choose a new location or explicitly resume.");
            return;
        }
        if (string.IsNullOrEmpty(target.LastWrittenHash) || HashExisting(target.Path) != target.LastWrittenHash)
            throw new InventoryExternallyEditedException("Generated inventory was edited outside Central Brain. Updates stopped to preserve those edits.");
    }
    /// <summary>
    /// Returns an uppercase hex SHA-256 of the file, reading with sharing that still lets others
    /// read or delete it.
    /// </summary>
    private static string HashExisting(string path)
    {
        InventoryExportService.RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Searches all targets, removed ones included, and throws if the Id is unknown.
    /// </summary>
    private LivingInventoryExportTarget Find(string id) => _targets.FirstOrDefault(t => t.Id == id)
        ?? throw new InvalidOperationException("Inventory target not found.");
    /// <summary>
    /// Callers hold _sync. The full list, removed entries included, is written atomically over the
    /// settings file.
    /// </summary>
    private void SaveLocked()
    {
        ThrowIfConfigurationBlocked();
        InventoryExportService.RejectLinks(_settingsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsPath))!);
        InventoryExportService.WriteAtomic(_settingsPath, System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(_targets, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })), overwrite: true);
    }
    /// <summary>
    /// A JSON round trip copies every serialized property, giving a separate instance.
    /// </summary>
    private static LivingInventoryExportTarget Clone(LivingInventoryExportTarget target)
        => System.Text.Json.JsonSerializer.Deserialize<LivingInventoryExportTarget>(System.Text.Json.JsonSerializer.Serialize(target))!;
    private void ThrowIfConfigurationBlocked()
    {
        if (ConfigurationError.Length > 0) throw new InvalidOperationException(ConfigurationError);
    }
    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(LivingInventoryExportRunner)); }
    /// <summary>
    /// Marks the runner disposed, cancels any running refresh through the linked token, and drops
    /// event handlers so no further updates are raised.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _stopping.Cancel();
            TargetUpdated = null;
        }
    }
    /// <summary>
    /// An IOException subtype that RefreshAsync recognizes in order to stop a target for external
    /// edits.
    /// </summary>
    private sealed class InventoryExternallyEditedException(string message) : IOException(message);
}
