/*
 * Stores window size, position, maximized state and last project id as JSON in the app data
 * folder, or in a folder the caller supplies. Load returns defaults when the file is missing,
 * deserializes to null, or fails to read. Save writes to a temporary file and moves it over the
 * target. Both log failures instead of throwing.
 */
using System.Text;
using FileToolsLocal.Core;
using Newtonsoft.Json;

namespace FileToolsLocal.Mac;

public sealed class UiState
{
    /// <summary>
    /// A null size or position means that no value was saved.
    /// </summary>
    public int? Width { get; set; }

    public int? Height { get; set; }

    public int? X { get; set; }

    public int? Y { get; set; }

    public bool IsMaximized { get; set; }

    public int Version { get; set; } = 1;

    public string LastProjectId { get; set; } = "";
}

internal static class UiStateStore
{
    public static string FilePath
    {
        get
        {
            var appData = FenviTiaRegistryService.GetAppDataFolder();
            return Path.Combine(appData, "ui-state.json");
        }
    }

    public static UiState Load(string? appDataFolder = null)
    {
        try
        {
            var path = appDataFolder is null
                ? FilePath
                : Path.Combine(appDataFolder, "ui-state.json");

            if (!File.Exists(path))
            {
                return new UiState();
            }

            var json = File.ReadAllText(path, Encoding.UTF8);
            // A file holding JSON null deserializes to null, and that case also falls back to
            // defaults.
            return JsonConvert.DeserializeObject<UiState>(json) ?? new UiState();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("ui-state.json could not be read; using defaults.", ex);

            return new UiState();
        }
    }

    public static void Save(UiState state, string? appDataFolder = null)
    {
        try
        {
            var path = appDataFolder is null
                ? FilePath
                : Path.Combine(appDataFolder, "ui-state.json");

            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);

            var json = JsonConvert.SerializeObject(
                state,
                Formatting.Indented);

            // Writing to ".tmp" and then moving it with overwrite keeps a half-written file from
            // ever sitting at the real path. A leftover temporary file is overwritten on the next
            // save.
            var temporaryPath = path + ".tmp";

            File.WriteAllText(
                temporaryPath,
                json,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("UI state could not be saved.", ex);
        }
    }
}
