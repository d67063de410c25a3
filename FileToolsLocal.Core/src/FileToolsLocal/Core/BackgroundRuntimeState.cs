/*
 * Keeps two flags, paused and explicit quit, as empty marker files in a runtime folder; a flag is
 * set exactly when its file exists. Read samples both markers at once, and the setters create or
 * delete them.
 */
namespace FileToolsLocal.Core;

public sealed class BackgroundRuntimeState
{
    public bool Paused { get; init; }
    public bool ExplicitQuit { get; init; }
    public bool WorkSuspended => Paused || ExplicitQuit;

    /// <summary>
    /// A null root means the per-user local application data folder; DoNotVerify avoids creating or
    /// checking it on lookup.
    /// </summary>
    private static string Folder(string? root) => root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "LorraNor", "FenviTia", "runtime");
    public static BackgroundRuntimeState Read(string? root = null)
    {
        var folder = Folder(root);
        return new()
        {
            Paused = File.Exists(Path.Combine(folder, "paused")),
            ExplicitQuit = File.Exists(Path.Combine(folder, "explicit-quit")),
        };
    }

    public static void SetPaused(bool paused, string? root = null) =>
        SetMarker("paused", paused, root);

    public static void SetExplicitQuit(string? root = null) =>
        SetMarker("explicit-quit", true, root);

    public static void ClearExplicitQuit(string? root = null) =>
        SetMarker("explicit-quit", false, root);

    public static void RecordPlatformShutdown(bool isOsShutdown, string? root = null)
    {
        // A process end on Windows, or any operating-system shutdown, is not treated as a user
        // quit. Other ends set the marker so work stays suspended.
        if (OperatingSystem.IsWindows() || isOsShutdown)
            ClearExplicitQuit(root);
        else
            SetExplicitQuit(root);
    }

    private static void SetMarker(string name, bool enabled, string? root)
    {
        var folder = Folder(root);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // File.Delete does not fail when the marker is already absent.
        if (!enabled) { File.Delete(path); return; }
        // OpenOrCreate leaves an existing marker untouched, so setting a flag twice has the same
        // effect as once.
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        stream.Flush(true);
    }
}
