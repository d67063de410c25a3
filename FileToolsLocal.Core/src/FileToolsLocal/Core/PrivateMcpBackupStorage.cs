using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace FileToolsLocal.Core;

/// <summary>
/// Backups of AI-client configuration files, kept in local app data and readable by the current
/// user only, taken before Central Brain changes a client's MCP settings.
/// </summary>
public static class PrivateMcpBackupStorage
{
    /// <summary>The project's backup folder under the app-data "mcp-backups" folder; not created here.</summary>
    public static string GetFolder(string projectId) =>
        Path.Combine(FenviTiaRegistryService.GetAppDataFolder(), "mcp-backups", FenviTiaRegistryService.SafeSlug(projectId));

    /// <summary>
    /// Writes a new file that only the current user can read; an existing file is never replaced.
    /// With createFolder the parent folder is made (owner-only) when missing.
    /// </summary>
    public static async Task WritePrivateBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken, bool createFolder)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new InvalidOperationException("The backup folder could not be determined.");
        if (createFolder && !Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
            SecureFilePermissions.TryRestrictToCurrentUser(folder);
        }
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        await using (var stream = new FileStream(path, options))
        {
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(true);
        }
        SecureFilePermissions.TryRestrictToCurrentUser(path);
    }

    /// <summary>The file's access rules in SDDL form, so a restored copy can get them back.</summary>
    [SupportedOSPlatform("windows")]
    public static string CaptureAccessDacl(string path) =>
        new FileInfo(path).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access);

    [SupportedOSPlatform("windows")]
    public static void RestoreAccessDacl(string path, string sddl)
    {
        var security = new FileSecurity();
        security.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);
        new FileInfo(path).SetAccessControl(security);
    }
}
