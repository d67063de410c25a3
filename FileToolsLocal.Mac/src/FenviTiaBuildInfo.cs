using System.Reflection;

namespace FileToolsLocal.Mac;

/// <summary>
/// The version this build of the app reports; "unknown" when the assembly carries none.
/// </summary>
internal static class FenviTiaBuildInfo
{
    public static string DisplayVersion { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(FenviTiaBuildInfo).Assembly;
        // The informational version may carry a "+commit" suffix from source link; only the
        // version part is shown.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational.Split('+')[0];
        }
        return assembly.GetName().Version?.ToString(3) ?? "unknown";
    }
}
