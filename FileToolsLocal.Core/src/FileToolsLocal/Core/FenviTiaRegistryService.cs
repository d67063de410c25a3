/*
 * Keeps a central JSON index of projects in an app-data folder and a JSON settings file inside
 * each project's internal folder. SaveProject writes the project file and then refreshes that
 * project's index entry, so both carry the same UpdatedAtUtc. The favourite, last-opened and
 * removal methods change only the index. Every index change goes through UpdateRegistry, which
 * reads, changes and writes while holding one file lock.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// The project registry: projects.registry.json in the app-data folder lists every project, and each
/// project keeps its settings in &lt;project folder&gt;/.lorranor/project.json.
/// </summary>
public sealed class FenviTiaRegistryService
{
    /// <param name="appDataFolder">Blank for the default app-data folder.</param>
    public FenviTiaRegistryService(string? appDataFolder)
    {
        // A blank argument selects the default folder; a relative one is made absolute, and the
        // folder is created here, so later writes skip any folder check.
        AppDataFolder = Path.GetFullPath(string.IsNullOrWhiteSpace(appDataFolder) ? GetAppDataFolder() : appDataFolder);
        Directory.CreateDirectory(AppDataFolder);
    }

    public string AppDataFolder { get; }
    public string RegistryPath => Path.Combine(AppDataFolder, FenviTiaDefaults.RegistryFileName);
    public string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// DoNotVerify returns the path even when that folder does not exist yet.
    /// </summary>
    public static string GetAppDataFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LorraNor", "FenviTia");

    /// <summary>Lower-case letters, digits and single dashes; "project" when nothing is left.</summary>
    public static string SafeSlug(string? name)
    {
        // Every run of characters other than lower-case ASCII letters and digits becomes one dash:
        // " Q3 Reports! " gives "q3-reports", and "Café" gives "caf".
        var slug = Regex.Replace((name ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // A slug longer than 64 is cut to 64 and a dash left at the cut is trimmed, so the result
        // can be shorter than 64.
        return slug.Length == 0 ? "project" : slug.Length > 64 ? slug[..64].TrimEnd('-') : slug;
    }

    public string GetProjectInternalFolder(FenviTiaProject project)
        => Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName);

    public string GetProjectFilePath(FenviTiaProject project)
        => Path.Combine(GetProjectInternalFolder(project), FenviTiaDefaults.ProjectFileName);

    public FenviTiaProject CreateProject(ProjectCreateRequest request, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("Enter a project name.");
        if (string.IsNullOrWhiteSpace(request.OutputRootFolder)) throw new ArgumentException("Choose an output location for the project.");
        var project = new FenviTiaProject
        {
            Name = request.Name.Trim(),
            Slug = SafeSlug(request.Name),
            SourceFolder = request.SourceFolder?.Trim() ?? "",
            SourceFolders = request.SourceFolders?.ToList() ?? [],
            OutputRootFolder = Path.GetFullPath(request.OutputRootFolder.Trim())
        };
        // Projects that allow individual assets only may start with no source folder.
        if (!request.AllowIndividualAssetsOnly && FenviTiaProjectSources.Get(project).Count == 0)
            throw new ArgumentException("Add at least one source folder.");
        // Names with the same slug under the same output root map to the same folder, so the
        // overwrite flag decides the clash below.
        project.ProjectFolder = Path.Combine(project.OutputRootFolder, project.Slug + "-llmfiles");
        if (!overwrite && File.Exists(GetProjectFilePath(project)))
            throw new InvalidOperationException("A project already exists in " + project.ProjectFolder + ".");
        // Folders are made before saving so the project file's folder exists.
        EnsureProjectFolders(project);
        SaveProject(project);
        return project;
    }

    public void EnsureProjectFolders(FenviTiaProject project)
    {
        Directory.CreateDirectory(GetProjectInternalFolder(project));
        foreach (var folder in new[] { FenviTiaDefaults.PreparedFolderName, FenviTiaDefaults.MetadataFolderName, FenviTiaDefaults.OcrFolderName,
                     FenviTiaDefaults.ChunksFolderName, FenviTiaDefaults.VectorsFolderName, FenviTiaDefaults.ReportsFolderName, FenviTiaDefaults.McpFolderName })
            Directory.CreateDirectory(Path.Combine(project.ProjectFolder, folder));
    }

    public FenviTiaProject LoadProject(string projectFilePath)
    {
        var path = Path.GetFullPath(projectFilePath);
        var project = AtomicJsonFile.ReadWithRecovery<FenviTiaProject>(path)!;
        // A project file inside .lorranor belongs to the folder it sits in, wherever that folder was moved.
        var internalFolder = Path.GetDirectoryName(path)!;
        // Compared ordinally; a project file outside a folder with that exact name keeps its
        // stored ProjectFolder.
        if (string.Equals(Path.GetFileName(internalFolder), FenviTiaDefaults.ProjectFolderName, StringComparison.Ordinal))
            project.ProjectFolder = Path.GetDirectoryName(internalFolder)!;
        return project;
    }

    /// <summary>Loads a registered project by id; null when it is not registered or cannot be read.</summary>
    public FenviTiaProject? Load(string projectId)
    {
        var item = ListProjects().FirstOrDefault(p => p.ProjectId == projectId);
        if (item is null) return null;
        // Unreadable or corrupt files give null; other exceptions propagate.
        try { return LoadProject(item.ProjectFilePath); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    public void SaveProject(FenviTiaProject project)
    {
        // The timestamp is set before writing so the project file and its index entry carry the
        // same value.
        project.UpdatedAtUtc = DateTime.UtcNow;
        var path = GetProjectFilePath(project);
        // The project file and the index are written under separate locks, one after the other.
        using (AtomicJsonFile.AcquireLock(path))
            AtomicJsonFile.Write(path, JsonConvert.SerializeObject(project, Formatting.Indented));
        UpdateRegistry(registry =>
        {
            var item = registry.Projects.FirstOrDefault(p => p.ProjectId == project.ProjectId);
            // An unregistered project gets a new entry; only the fields below are copied, so
            // IsFavorite and LastOpenedAtUtc on an existing entry are kept.
            if (item is null) registry.Projects.Add(item = new ProjectRegistryItem { ProjectId = project.ProjectId });
            item.Name = project.Name;
            item.Slug = project.Slug;
            item.ProjectFilePath = path;
            item.SourceFolder = project.SourceFolder;
            item.ProjectFolder = project.ProjectFolder;
            item.UpdatedAtUtc = project.UpdatedAtUtc;
        });
    }

    /// <summary>
    /// A .bak file alone is enough to go through the recovery read instead of starting an empty
    /// registry.
    /// </summary>
    public ProjectRegistry LoadRegistry()
        => File.Exists(RegistryPath) || File.Exists(RegistryPath + ".bak")
            ? AtomicJsonFile.ReadWithRecovery<ProjectRegistry>(RegistryPath)!
            : new ProjectRegistry();

    public List<ProjectRegistryItem> ListProjects() => LoadRegistry().Projects;

    /// <summary>Favourites first, then the most recently opened, then by name.</summary>
    public List<ProjectRegistryItem> ListProjectsForHome()
        => ListProjects()
            .OrderByDescending(p => p.IsFavorite)
            .ThenByDescending(p => p.LastOpenedAtUtc ?? DateTime.MinValue)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public void MarkProjectOpened(string projectId)
        => UpdateRegistry(registry => { foreach (var p in registry.Projects.Where(p => p.ProjectId == projectId)) p.LastOpenedAtUtc = DateTime.UtcNow; });

    public void SetProjectFavorite(string projectId, bool favorite)
        => UpdateRegistry(registry => { foreach (var p in registry.Projects.Where(p => p.ProjectId == projectId)) p.IsFavorite = favorite; });

    /// <summary>Removes the registry entry only; the project folder is left as it is.</summary>
    public void RemoveProject(FenviTiaProject project)
        => UpdateRegistry(registry => registry.Projects.RemoveAll(p => p.ProjectId == project.ProjectId));

    private void UpdateRegistry(Action<ProjectRegistry> change)
    {
        using (AtomicJsonFile.AcquireLock(RegistryPath))
        {
            // The load happens after the lock is taken, so the change applies to the latest saved
            // index rather than one read earlier.
            var registry = LoadRegistry();
            change(registry);
            AtomicJsonFile.Write(RegistryPath, JsonConvert.SerializeObject(registry, Formatting.Indented));
        }
    }
}
