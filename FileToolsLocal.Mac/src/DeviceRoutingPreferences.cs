using System.Text.Json;

namespace FileToolsLocal.Mac;

/// <summary>
/// Which paired computer device tools send work to when a request names none; empty means this
/// computer. Stored as device-routing.json in the app data folder.
/// </summary>
public sealed class DeviceRoutingPreferences
{
    public string PreferredWorkerDeviceId { get; set; } = "";

    private static string PathIn(string appDataFolder) => Path.Combine(appDataFolder, "device-routing.json");

    /// <summary>
    /// A missing file gives no preference.
    /// </summary>
    public static DeviceRoutingPreferences Load(string appDataFolder)
    {
        var path = PathIn(appDataFolder);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<DeviceRoutingPreferences>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public void Save(string appDataFolder)
    {
        Directory.CreateDirectory(appDataFolder);
        var path = PathIn(appDataFolder);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
