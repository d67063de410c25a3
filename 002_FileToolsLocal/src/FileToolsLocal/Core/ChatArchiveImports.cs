using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>One provider/id project boundary. The ID is the identity; the name is only display metadata.</summary>
public sealed class ChatSourceProject
{
    public string Key => Provider + ":" + Id;
    public string Provider { get; init; } = "";
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<ChatArchiveConversation> Conversations { get; init; } = [];
}

public sealed class ChatProjectImportRequest
{
    public ChatSourceProject Source { get; init; } = new();
    public string ProjectFilePath { get; init; } = "";
    public string NewProjectName { get; init; } = "";
}

public sealed class ChatProjectImportOutcome
{
    public string SourceKey { get; init; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// An empty Error alone is not success; Import must also be set.
    /// </summary>
    public bool Succeeded => Import is not null && Error.Length == 0;
    public FenviTiaProject? Project { get; set; }
    public ChatArchiveImportResult? Import { get; set; }
}

/// <summary>Imports confirmed project-only chats into one or more project roots and remembers their destinations.</summary>
public sealed class ChatProjectImportService
{
    private FenviTiaRegistryService registry;
    private string? leaseRoot;
    private readonly string mappingPath;

    public ChatProjectImportService(FenviTiaRegistryService registry, string? leaseRoot = null)
    { this.registry = registry; this.leaseRoot = leaseRoot; mappingPath = Path.Combine(registry.AppDataFolder, "chat-project-mappings.json"); }

    /// <summary>
    /// Groups by provider and ID together, so equal IDs from different providers stay separate;
    /// disagreeing names fall back to "Unnamed project".
    /// </summary>
    public static IReadOnlyList<ChatSourceProject> GroupProjects(IEnumerable<ChatArchiveConversation> conversations) =>
        conversations.Where(c => c.ProjectMembership == ChatArchiveMembership.Project && !string.IsNullOrWhiteSpace(c.SourceProjectId))
            .GroupBy(c => (c.Provider, c.SourceProjectId))
            .Select(group =>
            {
                var names = group.Select(c => c.SourceProjectName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToArray();
                return new ChatSourceProject { Provider = group.Key.Provider, Id = group.Key.SourceProjectId, Name = names.Length == 1 ? names[0] : "Unnamed project", Conversations = group.ToArray() };
            })
            .OrderBy(g => g.Provider, StringComparer.Ordinal).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Id, StringComparer.Ordinal)
            .ToArray();

    public IReadOnlyDictionary<string, string> GetSavedDestinations()
    {
        using var lockHandle = PortableProjectLocalLock.Acquire(ProjectAssetService.NormalizePath(registry.AppDataFolder));
        var map = ReadMappings();
        var projects = registry.ListProjects();
        // Routes whose project is no longer registered are dropped from the result but stay in the
        // saved file.
        return map.Where(route => projects.Any(p => p.ProjectId == route.Value)).ToDictionary(route => route.Key, route => projects.First(p => p.ProjectId == route.Value).ProjectFilePath, StringComparer.Ordinal);
    }

    public void ValidatePlan(IReadOnlyList<ChatProjectImportRequest> requests, string outputRoot)
    {
        if (requests.Count == 0) throw new InvalidOperationException("Select at least one detected project.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(ProjectAssetService.PathComparer);
        var projects = registry.ListProjects();
        foreach (var request in requests)
        {
            var source = request.Source;
            // Source keys must be unique within one plan, so a project cannot be imported twice in
            // one run.
            if (source.Provider is not ("ChatGPT" or "Claude") || string.IsNullOrWhiteSpace(source.Id) || source.Id.Length > 1024 || !keys.Add(source.Key))
                throw new InvalidDataException("Every selected project needs a unique provider and source project ID.");
            if (source.Conversations.Count == 0 || source.Conversations.Any(c => c.Provider != source.Provider || c.SourceProjectId != source.Id || c.ProjectMembership != ChatArchiveMembership.Project))
                throw new InvalidDataException("Only confirmed members of this source project can be imported through Projects only.");
            if (!string.IsNullOrWhiteSpace(request.ProjectFilePath))
            {
                var existing = projects.FirstOrDefault(p => ProjectAssetService.PathComparer.Equals(Path.GetFullPath(p.ProjectFilePath), Path.GetFullPath(request.ProjectFilePath))) ?? throw new InvalidOperationException("The destination project is no longer registered. Choose a destination again.");
                var portable = registry.LoadProject(existing.ProjectFilePath).Portable;
                // Received portable copies are rejected here and checked again under the work
                // lease during import.
                if (portable is { Enabled: true, Imported: true }) throw new InvalidOperationException("Choose an owner project; received project copies cannot accept chat imports.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(request.NewProjectName) || string.IsNullOrWhiteSpace(outputRoot)) throw new InvalidOperationException("Enter a name for each new project and choose its output location.");
                var folder = Path.Combine(Path.GetFullPath(outputRoot), FenviTiaRegistryService.SafeSlug(request.NewProjectName) + "-llmfiles");
                // Two new names can collapse to the same slug; comparing folders catches that
                // before anything is created.
                if (!folders.Add(folder)) throw new InvalidOperationException("Two new destinations have the same folder name. Give them different names, or explicitly choose an existing project to combine them.");
                if (Directory.Exists(folder) || File.Exists(folder)) throw new InvalidOperationException("A folder already exists for " + request.NewProjectName + ". Choose its existing project, or enter a different name.");
            }
        }
    }

    public async Task<IReadOnlyList<ChatProjectImportOutcome>> ImportAsync(IReadOnlyList<ChatProjectImportRequest> requests, string outputRoot, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ValidatePlan(requests, outputRoot);
        var outcomes = new List<ChatProjectImportOutcome>();
        foreach (var request in requests)
        {
            token.ThrowIfCancellationRequested();
            var outcome = new ChatProjectImportOutcome { SourceKey = request.Source.Key };
            outcomes.Add(outcome);
            try
            {
                var project = string.IsNullOrWhiteSpace(request.ProjectFilePath)
                    ? registry.CreateProject(new ProjectCreateRequest { Name = request.NewProjectName.Trim(), OutputRootFolder = outputRoot, AllowIndividualAssetsOnly = true }, true)
                    : registry.LoadProject(request.ProjectFilePath);
                outcome.Project = project;
                // The destination is remembered before the lease is taken, so a busy project can
                // be retried into the same place.
                SaveMapping(request.Source.Key, project.ProjectId);
                using var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(project, token, leaseRoot).ConfigureAwait(false) ?? throw new IOException("This project is being processed. Wait for it to finish, then retry the import into the remembered destination.");
                // Reloaded under the lease so the import works on the latest saved state, not the
                // copy loaded before locking.
                project = registry.LoadProject(registry.GetProjectFilePath(project));
                outcome.Project = project;
                var portable = project.Portable;
                if (portable is { Enabled: true, Imported: true }) throw new InvalidOperationException("Received project copies cannot accept chat imports.");
                outcome.Import = await new ChatArchiveImportService().ImportAsync(project, request.Source.Conversations, token).ConfigureAwait(false);
                registry.SaveProject(project);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { outcome.Error = exception.Message; }
        }
        return outcomes;
    }

    private Dictionary<string, string> ReadMappings()
    {
        // A symbolic link at the mapping path is refused instead of followed.
        if (new FileInfo(mappingPath).LinkTarget is not null) throw new IOException("Chat project mappings cannot use a symbolic link.");
        return File.Exists(mappingPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(mappingPath)) ?? throw new InvalidDataException("Saved chat project mappings are invalid.") : new(StringComparer.Ordinal);
    }

    private void SaveMapping(string key, string projectId)
    {
        using var lockHandle = PortableProjectLocalLock.Acquire(ProjectAssetService.NormalizePath(registry.AppDataFolder));
        var map = ReadMappings();
        // Skips the write when the key already points at this project.
        if (map.TryGetValue(key, out var previous) && previous == projectId) return;
        map[key] = projectId;
        var temporary = mappingPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Written to a unique temporary file and moved over the target so readers never see a
        // half-written map; the finally removes the temporary file if the move did not happen.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(map)); File.Move(temporary, mappingPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
