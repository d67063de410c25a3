namespace FileToolsLocal.Core;

/// <summary>Refuses paths that are reached through symbolic links or junctions.</summary>
public static class FileSystemPathSafety
{
    /// <summary>Throws an IOException with the given message when the path or any ancestor is a link.</summary>
    public static void RejectRedirectedAncestors(string path, string message)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && info.LinkTarget is not null) throw new IOException(message + ": " + current);
        }
    }

    /// <summary>Files under the root, never following a linked file or folder out of it.</summary>
    public static IEnumerable<string> EnumerateFiles(string root, bool recursive)
    {
        RejectRedirectedAncestors(root, "Source folders cannot use symbolic links or junctions");
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                if (entry.LinkTarget is not null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (entry is DirectoryInfo directory) { if (recursive) pending.Push(directory); }
                else yield return entry.FullName;
            }
        }
    }
}

/// <summary>Narrows a file or folder to its owner where the platform allows it.</summary>
public static class SecureFilePermissions
{
    public static bool TryRestrictToCurrentUser(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return false;
            if (Directory.Exists(path)) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            else if (File.Exists(path)) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            else return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
