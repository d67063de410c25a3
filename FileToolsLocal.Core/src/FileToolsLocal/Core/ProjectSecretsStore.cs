using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// A project's secrets (API keys, connection strings), kept encrypted outside the project folder in
/// &lt;app data&gt;/secrets/&lt;project id&gt;.json.
/// </summary>
public sealed class ProjectSecretsStore(string? appDataFolder = null)
{
    private readonly string _folder = Path.Combine(
        string.IsNullOrWhiteSpace(appDataFolder) ? FenviTiaRegistryService.GetAppDataFolder() : appDataFolder, "secrets");

    private string PathFor(FenviTiaProject project) => Path.Combine(_folder, FenviTiaRegistryService.SafeSlug(project.ProjectId) + ".json");
    /// <summary>
    /// The purpose string includes the project id and is passed to both Protect and Unprotect, so
    /// both calls must build it the same way.
    /// </summary>
    private static string Purpose(FenviTiaProject project) => "project-secrets|" + project.ProjectId;

    public Dictionary<string, string> LoadSecrets(FenviTiaProject project)
    {
        var path = PathFor(project);
        // A project with no secrets file gets an empty, case-insensitive dictionary instead of an
        // error.
        if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
        var payload = JsonConvert.DeserializeObject<ProtectedDataPayload>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Project secrets are unreadable.");
        var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(ProtectedLocalData.Unprotect(payload, Purpose(project)));
        // Keys are matched case-insensitively, so stored keys that differ only by case make this
        // constructor throw. A null result becomes an empty map.
        return new(values ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public void SaveSecrets(FenviTiaProject project, IDictionary<string, string> secrets)
    {
        Directory.CreateDirectory(_folder);
        // The folder is restricted before the file is written. The result of the Try call is not
        // checked.
        SecureFilePermissions.TryRestrictToCurrentUser(_folder);
        var payload = ProtectedLocalData.Protect(JsonConvert.SerializeObject(secrets), Purpose(project));
        var path = PathFor(project);
        AtomicJsonFile.Write(path, JsonConvert.SerializeObject(payload));
        SecureFilePermissions.TryRestrictToCurrentUser(path);
    }

    public void DeleteSecrets(FenviTiaProject project)
    {
        var path = PathFor(project);
        if (File.Exists(path)) File.Delete(path);
        // A leftover ".bak" copy beside the file is removed too, so no older copy of these secrets
        // stays on disk.
        if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
    }
}
