/*
 * Reads project information from chat-archive JSON, groups project conversations by provider and
 * source project ID, and imports each group into a new or existing registered project.
 * ReadMembership marks a conversation as a project member or standalone only when all of its
 * evidence agrees. ResolveNames fills in missing names from a catalog, and GroupProjects turns the
 * members into selectable sources. ImportAsync validates the whole plan before creating anything,
 * then for each request creates or loads the project, records the source-to-project mapping, takes
 * a work lease, reloads the project and imports. Mappings live in a JSON file in the registry's
 * app data folder and are read and written under a local lock.
 */
using System.Text.Json;

namespace FileToolsLocal.Core;

internal static class ChatArchiveProjectMetadata
{
    internal sealed record CatalogEntry(string Provider, string Id, string Name);
    /// <summary>
    /// Accepts a bare array or an object whose "projects" property holds the array; any other shape
    /// yields nothing. Items without an ID or name, with an ID over 1024 characters or with a name
    /// over 512 characters are skipped. This is a lazy iterator, so the JSON is only read when the
    /// result is enumerated.
    /// </summary>
    internal static IEnumerable<CatalogEntry> ReadCatalog(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("projects", out var nested)) root = nested;
        if (root.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var id = Text(item, "uuid", "id", "project_uuid", "project_id");
            var name = Text(item, "name", "title");
            var provider = Text(item, "provider");
            // An item with no usable provider text but a "uuid" property is labelled Claude, so
            // {"uuid":"a","name":"X"} yields ("Claude","a","X").
            if (provider == "" && item.TryGetProperty("uuid", out _)) provider = "Claude";
            if (id.Length is 0 or > 1024 || name.Length is 0 or > 512) continue;
            yield return new(provider, id, name);
        }
    }
    /// <summary>
    /// Pools evidence from the item and from its "metadata" object. The chat becomes a Project
    /// member only when exactly one distinct ID is found and no null or unusable reference
    /// appeared. It becomes Standalone only when a null project field appeared with no IDs and
    /// nothing invalid. Mixed evidence leaves the membership unchanged: project_id "p1" with
    /// metadata.project null sets neither state.
    /// </summary>
    internal static void ReadMembership(JsonElement item, ChatArchiveConversation chat)
    {
        var evidence = new List<(string Id, string Name)>();
        bool standalone = false, invalid = false;
        void Inspect(JsonElement source)
        {
            if (source.ValueKind != JsonValueKind.Object) return;
            foreach (var propertyName in new[] { "project_id", "project_uuid", "project" })
            {
                if (!source.TryGetProperty(propertyName, out var value)) continue;
                // A JSON null marks the chat as explicitly outside a project, and the loop goes on
                // checking the other property names.
                if (value.ValueKind == JsonValueKind.Null) { standalone = true; continue; }
                // A string counts as an ID only for project_id and project_uuid; "project" must be
                // an object that carries an ID field. A string "project", a number, or an object
                // with no ID gives "" and is then treated as invalid.
                var id = value.ValueKind == JsonValueKind.String && propertyName != "project" ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Object ? Text(value, "uuid", "id", "project_id", "project_uuid") : "";
                var name = value.ValueKind == JsonValueKind.Object ? Text(value, "name", "title") : Text(source, "project_name", "project_title");
                // An invalid reference blocks both the Project and the Standalone outcome.
                if (id.Length is 0 or > 1024) invalid = true;
                else evidence.Add((id, name.Length is <= 512 ? name : ""));
            }
            // For ChatGPT, a gizmo_id starting with "g-p-" is taken as an extra project ID, paired
            // with any project_name found on the same object.
            if (chat.Provider == "ChatGPT")
            {
                var gizmo = Text(source, "gizmo_id");
                if (gizmo?.StartsWith("g-p-", StringComparison.Ordinal) == true && gizmo.Length <= 1024)
                    evidence.Add((gizmo, Text(source, "project_name")));
            }
        }
        Inspect(item); if (item.TryGetProperty("metadata", out var metadata)) Inspect(metadata);
        var ids = evidence.Select(e => e.Id).Distinct(StringComparer.Ordinal).ToArray();
        if (!invalid && !standalone && ids.Length == 1)
        {
            chat.ProjectMembership = ChatArchiveMembership.Project;
            chat.SourceProjectId = ids[0];
            // A name is kept only when the evidence agrees on a single non-empty name; otherwise
            // it stays "" so ResolveNames can fill it from the catalog.
            var names = evidence.Select(e => e.Name).Where(n => n.Length is > 0 and <= 512).Distinct(StringComparer.Ordinal).ToArray();
            chat.SourceProjectName = names.Length == 1 ? names[0] : "";
        }
        else if (!invalid && standalone && ids.Length == 0) chat.ProjectMembership = ChatArchiveMembership.Standalone;
    }
    /// <summary>
    /// Only fills names that are still empty, and only when exactly one distinct catalog name
    /// matches the chat's ID. A catalog entry with no provider matches chats of any provider unless
    /// the preview provider is "Mixed", where such entries are ignored.
    /// </summary>
    internal static void ResolveNames(ChatArchivePreview preview, IEnumerable<CatalogEntry> catalog)
    {
        var entries = catalog.ToArray();
        foreach (var chat in preview.Conversations.Where(c => c.ProjectMembership == ChatArchiveMembership.Project))
        {
            var names = entries.Where(e => e.Id == chat.SourceProjectId && (e.Provider == chat.Provider || (e.Provider == "" && preview.Provider != "Mixed"))).Select(e => e.Name).Distinct(StringComparer.Ordinal).ToArray();
            if (chat.SourceProjectName.Length == 0 && names.Length == 1) chat.SourceProjectName = names[0];
        }
    }
    /// <summary>
    /// Returns the first listed property that holds a non-blank string, untrimmed, or "" when none
    /// does. Callers rely on "" rather than null.
    /// </summary>
    private static string Text(JsonElement item, params string[] names)
    {
        foreach (var name in names) if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return value.GetString()!;
        return "";
    }
}

/// <summary>One provider/id project boundary. The ID is the identity; the name is only display metadata.</summary>
public sealed class ChatSourceProject
{
    /// <summary>
    /// "Provider:Id" is the duplicate check in ValidatePlan and the key in the saved mapping file.
    /// </summary>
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
    public bool Succeeded => Import is not null && Error.Length == 0;
    public FenviTiaProject? Project { get; set; }
    public ChatArchiveImportResult? Import { get; set; }
}

/// <summary>Imports confirmed project-only chats into one or more project roots and remembers their destinations.</summary>
public sealed class ChatProjectImportService
{
    private FenviTiaRegistryService registry;
    private string? leaseRoot;
    /// <summary>
    /// JSON object that maps a source Key to a registry project ID.
    /// </summary>
    private readonly string mappingPath;

    public ChatProjectImportService(FenviTiaRegistryService registry, string? leaseRoot = null)
    { this.registry = registry; this.leaseRoot = leaseRoot; mappingPath = Path.Combine(registry.AppDataFolder, "chat-project-mappings.json"); }

    /// <summary>
    /// Groups by the (Provider, SourceProjectId) pair. The name falls back to "Unnamed project"
    /// when the members give no name or several different names. The result is sorted by provider,
    /// then by name ignoring case, then by ID.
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

    /// <summary>
    /// Maps each saved source key to the file path of its project. Entries whose project ID is no
    /// longer registered are left out of the result but stay in the file.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSavedDestinations()
    {
        using var lockHandle = PortableProjectLocalLock.Acquire(ProjectAssetService.NormalizePath(registry.AppDataFolder));
        var map = ReadMappings();
        var projects = registry.ListProjects();
        return map.Where(route => projects.Any(p => p.ProjectId == route.Value)).ToDictionary(route => route.Key, route => projects.First(p => p.ProjectId == route.Value).ProjectFilePath, StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws on the first problem, so no project is created for a plan that is only partly valid.
    /// The provider must be ChatGPT or Claude. Each source key must be unique, and every
    /// conversation must be a confirmed member of exactly that source.
    /// </summary>
    public void ValidatePlan(IReadOnlyList<ChatProjectImportRequest> requests, string outputRoot)
    {
        if (requests.Count == 0) throw new InvalidOperationException("Select at least one detected project.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(ProjectAssetService.PathComparer);
        var projects = registry.ListProjects();
        foreach (var request in requests)
        {
            var source = request.Source;
            if (source.Provider is not ("ChatGPT" or "Claude") || string.IsNullOrWhiteSpace(source.Id) || source.Id.Length > 1024 || !keys.Add(source.Key))
                throw new InvalidDataException("Every selected project needs a unique provider and source project ID.");
            if (source.Conversations.Count == 0 || source.Conversations.Any(c => c.Provider != source.Provider || c.SourceProjectId != source.Id || c.ProjectMembership != ChatArchiveMembership.Project))
                throw new InvalidDataException("Only confirmed members of this source project can be imported through Projects only.");
            if (!string.IsNullOrWhiteSpace(request.ProjectFilePath))
            {
                // Both paths are made absolute before comparing, so relative and absolute
                // spellings of the same file match.
                var existing = projects.FirstOrDefault(p => ProjectAssetService.PathComparer.Equals(Path.GetFullPath(p.ProjectFilePath), Path.GetFullPath(request.ProjectFilePath))) ?? throw new InvalidOperationException("The destination project is no longer registered. Choose a destination again.");
                var portable = registry.LoadProject(existing.ProjectFilePath).Portable;
                // A portable project that is both enabled and imported is a received copy and is
                // rejected as a destination.
                if (portable is { Enabled: true, Imported: true }) throw new InvalidOperationException("Choose an owner project; received project copies cannot accept chat imports.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(request.NewProjectName) || string.IsNullOrWhiteSpace(outputRoot)) throw new InvalidOperationException("Enter a name for each new project and choose its output location.");
                // New projects go to outputRoot/<slug>-llmfiles. Two requests whose names give the
                // same slug collide, and a folder or file already at that path is also rejected.
                var folder = Path.Combine(Path.GetFullPath(outputRoot), FenviTiaRegistryService.SafeSlug(request.NewProjectName) + "-llmfiles");
                if (!folders.Add(folder)) throw new InvalidOperationException("Two new destinations have the same folder name. Give them different names, or explicitly choose an existing project to combine them.");
                if (Directory.Exists(folder) || File.Exists(folder)) throw new InvalidOperationException("A folder already exists for " + request.NewProjectName + ". Choose its existing project, or enter a different name.");
            }
        }
    }

    /// <summary>
    /// Each request gets its own outcome. Any failure other than cancellation is stored in the
    /// outcome's Error, and the loop moves on to the next request. Cancellation propagates and
    /// discards the outcome list, though projects already created or imported remain.
    /// </summary>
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
                // The mapping is saved before the lease is taken, so a newly created project is
                // remembered as the destination even if the lease below fails and the import must
                // be retried.
                SaveMapping(request.Source.Key, project.ProjectId);
                using var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(project, token, leaseRoot).ConfigureAwait(false) ?? throw new IOException("This project is being processed. Wait for it to finish, then retry the import into the remembered destination.");
                // The project is reloaded under the lease so the import starts from its latest
                // saved state. The received-copy check is repeated because the project may have
                // changed since ValidatePlan ran.
                project = registry.LoadProject(registry.GetProjectFilePath(project));
                outcome.Project = project;
                var portable = project.Portable;
                if (portable is { Enabled: true, Imported: true }) throw new InvalidOperationException("Received project copies cannot accept chat imports.");
                outcome.Import = await new ChatArchiveImportService().ImportAsync(project, request.Source.Conversations, token).ConfigureAwait(false);
                // The project is saved only after the chat import returns; an exception there
                // skips the save.
                registry.SaveProject(project);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { outcome.Error = exception.Message; }
        }
        return outcomes;
    }

    private Dictionary<string, string> ReadMappings()
    {
        // Refuses a mapping file that is a symbolic link. A missing file gives an empty map, while
        // a file containing JSON null throws.
        if (new FileInfo(mappingPath).LinkTarget is not null) throw new IOException("Chat project mappings cannot use a symbolic link.");
        return File.Exists(mappingPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(mappingPath)) ?? throw new InvalidDataException("Saved chat project mappings are invalid.") : new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs under the app-data lock and returns early when the key already maps to this project.
    /// The map is written to a uniquely named temporary file and moved over the real file, so
    /// readers never see a half-written file. The finally block removes the temporary file if the
    /// move did not happen.
    /// </summary>
    private void SaveMapping(string key, string projectId)
    {
        using var lockHandle = PortableProjectLocalLock.Acquire(ProjectAssetService.NormalizePath(registry.AppDataFolder));
        var map = ReadMappings();
        if (map.TryGetValue(key, out var previous) && previous == projectId) return;
        map[key] = projectId;
        var temporary = mappingPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(map)); File.Move(temporary, mappingPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
