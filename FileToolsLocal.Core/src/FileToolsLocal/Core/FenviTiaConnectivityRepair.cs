/*
 * Opens a semantic search session over a project folder and hands out per-project work leases.
 * CreateAsync starts from built-in MiniLM defaults, or from the project manifest under .lorranor
 * if it exists, to resolve the embedding provider, credentials and vector folder. It wraps them in
 * a FileToolsLocalService that SearchAsync queries and Dispose releases. FenviTiaProjectWorkLock
 * pairs an in-process semaphore per project with an exclusive lock file in a per-user folder, so
 * work on one project is serialized inside this process and across processes. Each returned lease
 * must be disposed to free both.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Holds one project's service and resolved collection folder; the session owns the service and
/// disposes it with itself.
/// </summary>
public sealed class ProjectSemanticSearchSession : IDisposable
{
    private readonly FileToolsLocalService _service;

    /// <summary>
    /// Set only through the object initializer in CreateAsync and passed along with every search.
    /// </summary>
    private string? _projectRoot;

    private ProjectSemanticSearchSession(
        FileToolsLocalService service,
        string collectionFolder,
        string providerName,
        ProjectIndexStatus indexStatus)
    {
        _service = service;
        CollectionFolder = collectionFolder;
        ProviderName = providerName;
        IndexStatus = indexStatus;
    }

    public string CollectionFolder { get; }

    public string ProviderName { get; }

    public ProjectIndexStatus IndexStatus { get; }

    public static async Task<ProjectSemanticSearchSession> CreateAsync(
        string projectRoot,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            throw new ArgumentException("Project root is required.", nameof(projectRoot));
        }

        // Relative roots become absolute against the current directory here, so the existence
        // check and every derived path share one full form.
        var root = Path.GetFullPath(projectRoot);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Project root was not found: " + root);
        }

        var settings = new EmbeddingSettings
        {
            Provider = "Local MiniLM (airgapped)",
            ModelName = "sentence-transformers/all-MiniLM-L6-v2",
            Dimensions = 384
        };
        var apiKey = "";
        // Used when no manifest exists: the root's vectors folder if it is present, otherwise what
        // FileToolsLocalService resolves for the root.
        var collectionFolder = ResolveDefaultCollectionFolder(root);
        var indexStatus = new ProjectIndexStatus();
        var projectManifest = Path.Combine(root, ".lorranor", "project.json");

        if (File.Exists(projectManifest))
        {
            var registry = new FenviTiaRegistryService("");
            var project = registry.LoadProject(projectManifest);
            indexStatus = new FenviTiaIndexQueueStore(registry).GetStatusReadOnly(project);
            // With a manifest, the project's own embedding settings replace the defaults. Clone
            // copies them, so the later BaseUrl assignment does not alter the loaded project
            // object.
            settings = Clone(project.Embedding);
            // A blank LocalVectorFolder falls back to root/vectors without checking that it
            // exists, unlike ResolveDefaultCollectionFolder.
            collectionFolder = string.IsNullOrWhiteSpace(project.Publish.LocalVectorFolder)
                ? Path.Combine(root, "vectors")
                : Path.GetFullPath(project.Publish.LocalVectorFolder);

            var normalizedProvider = EmbeddingProviderFactory.NormalizeProvider(settings.Provider);
            // An imported portable copy whose settings name the bundled MiniLM provider but
            // another model name, or a dimension count other than 384, is refused with an
            // explanatory message. A non-imported project with the same settings passes.
            if (project.Portable?.Enabled == true &&
                project.Portable.Imported &&
                string.Equals(normalizedProvider, "Local MiniLM (airgapped)", StringComparison.OrdinalIgnoreCase) &&
                (settings.ModelName != "sentence-transformers/all-MiniLM-L6-v2" ||
                 settings.Dimensions != 384))
            {
                throw new InvalidOperationException(
                    "This project copy uses a different search model from the MiniLM model bundled with this device. " +
                    "Its files and keyword search remain available offline. Use a compatible embedding provider for " +
                    "semantic search; the imported documents have not been re-ingested.");
            }

            // The credential source depends on the normalized provider. The cloud provider takes
            // its base URL and key from the license, the local MiniLM provider needs neither, and
            // any other provider reads its key from project secrets under ApiKeySecretName.
            if (string.Equals(normalizedProvider, "LorraNor Cloud", StringComparison.OrdinalIgnoreCase))
            {
                var licensedSecrets = await LicenseValidator.GetLicensedSecretsAsync(cancellationToken)
                    .ConfigureAwait(false);
                settings.BaseUrl = licensedSecrets.BaseUrl;
                apiKey = licensedSecrets.ApiKey;
            }
            else if (!string.Equals(normalizedProvider, "Local MiniLM (airgapped)", StringComparison.OrdinalIgnoreCase))
            {
                var secrets = new ProjectSecretsStore(null).LoadSecrets(project);
                if (!string.IsNullOrWhiteSpace(settings.ApiKeySecretName))
                {
                    secrets.TryGetValue(settings.ApiKeySecretName, out apiKey);
                }
                // Ensures the options always receive a non-null key, even when the lookup found
                // nothing.
                apiKey ??= "";
            }
        }

        var options = new FileToolsLocalOptions
        {
            EmbeddingProvider = settings.Provider,
            EmbeddingBaseUrl = settings.BaseUrl,
            EmbeddingApiKey = apiKey
        };
        // ProviderName is reported in normalized form, while the service options get the provider
        // text as stored in the settings.
        return new ProjectSemanticSearchSession(
            new FileToolsLocalService(options),
            collectionFolder,
            EmbeddingProviderFactory.NormalizeProvider(settings.Provider),
            indexStatus)
        {
            _projectRoot = root
        };
    }

    public Task<IReadOnlyList<LocalSearchResult>> SearchAsync(
        string query,
        int topK = 6,
        CancellationToken cancellationToken = default)
    {
        // topK is clamped to 1..20, so 0 becomes 1 and 50 becomes 20.
        return _service.AskCollectionAsync(CollectionFolder, query, Math.Clamp(topK, 1, 20), cancellationToken, _projectRoot);
    }

    public void Dispose()
    {
        _service.Dispose();
    }

    /// <summary>
    /// root/vectors wins whenever that directory exists; otherwise the service's own resolution for
    /// the root is used.
    /// </summary>
    private static string ResolveDefaultCollectionFolder(string root)
    {
        var manifestVectorFolder = Path.Combine(root, "vectors");
        return Directory.Exists(manifestVectorFolder)
            ? manifestVectorFolder
            : FileToolsLocalService.ResolveCollectionFolder(root);
    }

    private static EmbeddingSettings Clone(EmbeddingSettings source)
    {
        // A project with no embedding settings yields fresh default settings instead of a null
        // reference.
        source ??= new EmbeddingSettings();
        return new EmbeddingSettings
        {
            Provider = source.Provider,
            BaseUrl = source.BaseUrl,
            ApiKeySecretName = source.ApiKeySecretName,
            Dimensions = source.Dimensions,
            ModelName = source.ModelName
        };
    }
}

/// <summary>
/// A process-wide registry holding one semaphore per project key; entries are created on first use
/// and never removed.
/// </summary>
public static class FenviTiaProjectWorkLock
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(ProjectAssetService.PathComparer);

    /// <summary>
    /// The key is the normalized project folder with its trailing separator trimmed, or ProjectId
    /// when the folder is blank. On Windows it is upper-cased, so paths that differ only by case
    /// share one lock. A blank folder together with a blank id throws.
    /// </summary>
    private static string Key(FenviTiaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var folder = string.IsNullOrWhiteSpace(project.ProjectFolder)
            ? project.ProjectId
            : Path.TrimEndingDirectorySeparator(ProjectAssetService.NormalizePath(project.ProjectFolder));
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ArgumentException("Project identity is required.", nameof(project));
        }

        return OperatingSystem.IsWindows() ? folder.ToUpperInvariant() : folder;
    }

    public static SemaphoreSlim Get(FenviTiaProject project)
    {
        // If two threads race, GetOrAdd may build an extra semaphore, but every caller receives
        // the single stored instance.
        return Locks.GetOrAdd(Key(project), _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Non-blocking: returns null when the in-process gate is taken or the lock file is held
    /// elsewhere.
    /// </summary>
    public static Task<System.IDisposable?> TryAcquireAsync(
        FenviTiaProject project,
        CancellationToken token = default,
        string? leaseRoot = null)
    {
        return AcquireCoreAsync(project, wait: false, token, leaseRoot);
    }

    public static async Task<System.IDisposable> AcquireAsync(
        FenviTiaProject project,
        CancellationToken token = default,
        string? leaseRoot = null)
    {
        // With wait true, the core either returns a lease or throws, so the null-forgiving result
        // is never null.
        return (await AcquireCoreAsync(project, wait: true, token, leaseRoot).ConfigureAwait(false))!;
    }

    private static async Task<System.IDisposable?> AcquireCoreAsync(
        FenviTiaProject project,
        bool wait,
        CancellationToken token,
        string? leaseRoot)
    {
        var key = Key(project);
        var gate = Get(project);
        // A zero timeout makes WaitAsync return false at once when busy; the infinite timeout
        // waits until release or cancellation.
        var localWait = wait ? Timeout.InfiniteTimeSpan : TimeSpan.Zero;
        if (!await gate.WaitAsync(localWait, token).ConfigureAwait(false))
        {
            return null;
        }

        // From here the gate is held, so every exit that returns no lease must release it. The
        // try-mode contention path and the catch-all for any exception, including cancellation,
        // both do so.
        try
        {
            var root = leaseRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "LorraNor", "FenviTia", "work-leases");
            // Ancestors are checked before the folder is created and again afterwards, so
            // directories that CreateDirectory just made are covered too.
            RejectLinkedAncestors(root);
            Directory.CreateDirectory(root);
            RejectLinkedAncestors(root);
            // The file name is the uppercase hex SHA-256 of the key, giving a fixed 64-character
            // name plus .lock whatever the path's length or characters.
            var path = Path.Combine(
                root,
                Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))) + ".lock");
            // The retry delay in milliseconds doubles after each contention up to a 1000 cap: 50,
            // 100, 200, 400, 800, 1000, 1000.
            var delay = 50;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (new FileInfo(path).LinkTarget != null)
                    {
                        throw new InvalidOperationException("Project work lease cannot be a symbolic link.");
                    }
                    // FileShare.None provides the cross-process exclusion: while a lease keeps the
                    // stream open, another open of the same path fails as a sharing violation.
                    var options = new FileStreamOptions
                    {
                        Mode = FileMode.OpenOrCreate,
                        Access = FileAccess.ReadWrite,
                        Share = FileShare.None
                    };
                    if (!OperatingSystem.IsWindows())
                    {
                        // Preserve the owner-only lease contract on systems other than Windows.
                        options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    }

                    // The lease owns both the stream and the gate; disposing it closes the file
                    // and then releases the gate.
                    return new Lease(new FileStream(path, options), gate);
                }
                catch (IOException exception) when (IsSharingViolation(exception))
                {
                    // In try mode, contention ends the attempt at once and gives the gate back.
                    if (!wait)
                    {
                        gate.Release();
                        return null;
                    }
                    await Task.Delay(delay, token).ConfigureAwait(false);
                    delay = Math.Min(1000, delay * 2);
                }
            }
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    private static bool IsSharingViolation(IOException exception)
    {
        // Only the low 16 bits of HResult are matched against a fixed set of codes treated as
        // contention. Any other IOException propagates to the outer catch.
        var code = exception.HResult & 0xFFFF;
        return code is 32 or 33 or 11 or 35;
    }

    private static void RejectLinkedAncestors(string folder)
    {
        // Walks from the normalized folder up to the filesystem root, rejecting any directory that
        // has a link target.
        DirectoryInfo? directory = new(ProjectAssetService.NormalizePath(folder));
        while (directory != null)
        {
            if (directory.LinkTarget != null)
            {
                throw new IOException("Project work lease directories cannot be symbolic links.");
            }

            directory = directory.Parent;
        }
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim _gate;
        private FileStream? _stream;

        public Lease(FileStream stream, SemaphoreSlim gate)
        {
            _gate = gate;
            _stream = stream;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call gets the stream, so the gate
            // is released exactly once.
            var stream = Interlocked.Exchange(ref _stream, null);
            if (stream == null)
            {
                return;
            }
            // The finally block releases the gate even if closing the stream throws.
            try { stream.Dispose(); }
            finally { _gate.Release(); }
        }
    }
}
