/*
 * Checks for, downloads and applies Windows updates through Velopack. CheckAsync runs in a fixed
 * order: platform, feed URL, HTTPS scheme, installed state, and finally the feed itself. The State
 * of the returned WindowsUpdateCheck shows the step where it stopped. Only an Available result
 * carries both the UpdateManager and the UpdateInfo, so callers must check, then download, then
 * apply with that same result. The feed URL comes from an environment variable, or else from
 * entry-assembly metadata.
 */
using System.Reflection;
using Velopack;
namespace FileToolsLocal.Mac;

internal enum WindowsUpdateState
{
    Available,
    Current,
    NotConfigured,
    NotInstalled,
    NotWindows
}

/// <summary>
/// Manager and Update are typed as object and cast back when used. A Current result carries the
/// manager but no update.
/// </summary>
internal sealed record WindowsUpdateCheck(
    WindowsUpdateState State,
    string Message,
    object? Manager = null,
    object? Update = null);

internal static class WindowsUpdateService
{
    private const string UpdateUrlMetadataName = "FenviTiaWindowsUpdateUrl";
    private const string UpdateUrlEnvironmentName = "CENTRAL_BRAIN_WINDOWS_UPDATE_URL";

    /// <summary>Windows update discovery is always available.</summary>
    public static bool IsEnabled => true;

    /// <summary>
    /// The URL is resolved again on every read, so a changed environment variable takes effect on
    /// the next check.
    /// </summary>
    public static string UpdateUrl => ResolveUpdateUrl();

    public static async Task<WindowsUpdateCheck> CheckAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new WindowsUpdateCheck(
                WindowsUpdateState.NotWindows,
                "Windows updates are only available in the Windows build.");
        }

        var url = UpdateUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return new WindowsUpdateCheck(
                WindowsUpdateState.NotConfigured,
                "This build does not have a Windows update feed configured yet.");
        }

        // Only absolute HTTPS update feeds are accepted, whether they come from
        // build metadata or the environment override.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var feedUri) ||
            !string.Equals(feedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return new WindowsUpdateCheck(
                WindowsUpdateState.NotConfigured,
                "The Windows update feed must be a valid HTTPS address.");
        }

        // Manager construction waits until the URL has passed the HTTPS check.
        var manager = new UpdateManager(url, options: null);
        if (!manager.IsInstalled)
        {
            return new WindowsUpdateCheck(
                WindowsUpdateState.NotInstalled,
                "Update checks work after Central Brain is installed with its Velopack Setup program. Developer and portable builds do not update themselves.");
        }

        // A null result means the feed has no newer release than the installed one.
        var update = await manager.CheckForUpdatesAsync();
        if (update is null)
        {
            return new WindowsUpdateCheck(
                WindowsUpdateState.Current,
                $"Central Brain is up to date. Installed version: {manager.CurrentVersion}",
                manager);
        }

        return new WindowsUpdateCheck(
            WindowsUpdateState.Available,
            $"Central Brain {update.TargetFullRelease.Version} is available. Installed version: {manager.CurrentVersion}",
            manager,
            update);
    }

    public static async Task DownloadAsync(
        WindowsUpdateCheck check,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // These patterns both check the types and cast the stored objects back to Velopack types.
        if (check.State != WindowsUpdateState.Available ||
            check.Manager is not UpdateManager manager ||
            check.Update is not UpdateInfo update)
        {
            throw new InvalidOperationException("There is no checked Windows update to download.");
        }

        // The progress callback and cancellation token are passed straight to Velopack.
        await manager.DownloadUpdatesAsync(update, progress, cancellationToken);
    }

    public static void ApplyAndRestart(WindowsUpdateCheck check)
    {
        if (check.State != WindowsUpdateState.Available ||
            check.Manager is not UpdateManager manager ||
            check.Update is not UpdateInfo update)
        {
            throw new InvalidOperationException("There is no downloaded Windows update to apply.");
        }

        // This step does not check that DownloadAsync ran; it applies the target full release and
        // restarts.
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    private static string ResolveUpdateUrl()
    {
        // The environment variable wins over metadata. Whitespace is trimmed and every trailing
        // slash is removed, so a value ending in "//" loses both.
        var environmentValue = Environment.GetEnvironmentVariable(UpdateUrlEnvironmentName);
        if (!string.IsNullOrWhiteSpace(environmentValue))
            return environmentValue.Trim().TrimEnd('/');

        var assembly = Assembly.GetEntryAssembly();
        // The metadata key is matched case-sensitively, and the first matching attribute is used.
        var value = assembly?
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute =>
                string.Equals(
                    attribute.Key,
                    UpdateUrlMetadataName,
                    StringComparison.Ordinal))?
            .Value;

        // With neither source set the result is an empty string, which CheckAsync reports as
        // NotConfigured.
        return value?.Trim().TrimEnd('/') ?? "";
    }
}
