/*
 * Catalogs, identifies and resolves files that a project shares read-only over the LAN, and checks
 * where received files may be written. Build lists the visible files in the source and processed
 * roots, and each file gets an ID that GetFileId hashes from project, scope and relative path.
 * ResolveFile and ResolveReadOnlyFile map an ID back to a path through a shared cache of ID
 * indexes, kept per project and root set, and TryDescribeFile checks a path against an ID. Every
 * path passes the same tests: it lies under an allowed root, no ancestor is redirected, it is
 * LAN-visible and, when requested, it is not private configuration.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FileToolsLocal.Core;

public static class SecureLanFileCatalog
{
    /// <summary>
    /// Returns an empty list when sharing or read-only access is off, so nothing is listed. Entries
    /// are sorted by scope, then case-insensitively by relative path, before being passed through
    /// SanitizeMetadata.
    /// </summary>
    public static IReadOnlyList<LanFileEntry> Build(LanSharedProject project, bool includeHashes) { var entries = new List<LanFileEntry>(); if (!project.Sharing.Enabled || !project.Sharing.AllowReadOnlyAccess) return entries; if (project.Sharing.ShareSourceFiles) AddRoot(entries, project, "source", project.SourceFolder, includeHashes); if (project.Sharing.ShareProcessedFiles) AddRoot(entries, project, "processed", project.ProjectFolder, includeHashes); return LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder, entries.OrderBy(x => x.Scope).ThenBy(x => x.RelativePath, StringComparer.OrdinalIgnoreCase).ToList()); }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the bracket holds when either enabled root contains the
    /// existing file. Visibility and the private-configuration filter then apply to both scopes.
    /// </summary>
    public static bool IsQuerySourceAllowed(LanSharedProject project, string sourcePath) { if (project is null || !project.Sharing.Enabled || !project.Sharing.AllowReadOnlyAccess || string.IsNullOrWhiteSpace(sourcePath)) return false; return (project.Sharing.ShareSourceFiles && IsSafeExistingPath(project.SourceFolder, sourcePath) || project.Sharing.ShareProcessedFiles && IsSafeExistingPath(project.ProjectFolder, sourcePath)) && IsLanVisible(project.ProjectFolder, sourcePath, project.CollectionFolder) && !(project.ExcludePrivateConfiguration && IsPrivateConfiguration(project, sourcePath)); }
    /// <summary>
    /// Compares full paths through GetRelativePath rather than a prefix test. For root C:\a and
    /// path C:\ab\x the relative path is ..\ab\x, which is rejected, while a plain StartsWith would
    /// accept it. A fully qualified result means another drive, and "." means the root itself. Any
    /// exception from path parsing yields false.
    /// </summary>
    private static bool IsSameOrChildPath(string root, string path) { if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false; try { var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); var fullPath = Path.GetFullPath(path); var relative = Path.GetRelativePath(fullRoot, fullPath); return relative is "." || !Path.IsPathFullyQualified(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal); } catch { return false; } }
    /// <summary>
    /// Hashes "projectId\nscope\nrelativePath" with backslashes turned into forward slashes, so an
    /// ID stays the same across separator styles and rebuilds. The same file gets two different IDs
    /// when both roots contain it, because the scope differs.
    /// </summary>
    public static string GetFileId(string projectId, string scope, string relativePath) { return SecureLanCrypto.Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(projectId + "\n" + scope + "\n" + relativePath.Replace('\\', '/')))); }
    /// <summary>
    /// Full transfers are refused outright while the project folder is protected. After that, the
    /// flag checked depends on the request: AllowFullProjectTransfer for full transfers,
    /// AllowIndividualDownloads otherwise.
    /// </summary>
    public static string? ResolveFile(LanSharedProject project, string fileId, bool fullTransfer) { if (!project.Sharing.Enabled || !project.Sharing.AllowReadOnlyAccess) return null; if (fullTransfer && LocalRedactionVisibility.IsProtected(project.ProjectFolder)) return null; if (fullTransfer ? !project.Sharing.AllowFullProjectTransfer : !project.Sharing.AllowIndividualDownloads) return null; return ResolveAllowedFile(project, fileId); }
    public static string? ResolveReadOnlyFile(LanSharedProject project, string fileId) { if (!project.Sharing.Enabled || !project.Sharing.AllowReadOnlyAccess) return null; return ResolveAllowedFile(project, fileId); }
    /// <summary>
    /// Drops every cached index, so the next lookup for any project rescans its roots.
    /// </summary>
    public static void InvalidateFileIdIndexes() => _fileIdIndexes.Clear();

    /// <summary>
    /// Keyed by the cache key built in ResolveAllowedFile, so each combination of project, private
    /// flag and root set has its own index.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FileIdIndex> _fileIdIndexes = new(StringComparer.Ordinal);
    /// <summary>
    /// Index age after which the next lookup rebuilds it, whether or not the ID is found.
    /// </summary>
    private static readonly TimeSpan IndexTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Indexes not accessed for this long are removed during any later lookup.
    /// </summary>
    private static readonly TimeSpan IndexEvictAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum gap between rebuilds triggered by unknown IDs, unless a root folder has changed.
    /// </summary>
    private static readonly TimeSpan MissRebuildMinInterval = TimeSpan.FromSeconds(1);
    private sealed class FileIdIndex
    {
        /// <summary>
        /// Maps file ID to full path. It holds only files that passed the visibility and private
        /// filters at build time.
        /// </summary>
        public Dictionary<string, string> Map = new(StringComparer.Ordinal);
        public DateTime BuiltUtc;
        public DateTime LastAccessUtc;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first miss on a new index can always trigger a
        /// rebuild.
        /// </summary>
        public DateTime LastMissRebuildUtc;
    }

    private static string? ResolveAllowedFile(LanSharedProject project, string fileId) {
        if (string.IsNullOrEmpty(fileId)) return null;
        List<(string Scope, string Root)> roots = AllowedRoots(project).ToList();
        if (roots.Count == 0) return null;
        // The key includes the private flag and each scope=root pair. For example,
        // "p1\nprivate=True\nsource=C:\src\nprocessed=C:\proj" differs from the key made when
        // processed sharing is off, so a change in settings never reuses an index built under
        // other rules.
        string cacheKey = project.ProjectId + "\nprivate=" + project.ExcludePrivateConfiguration + "\n"
                          + string.Join("\n", roots.Select(x => x.Scope + "=" + x.Root));
        DateTime now = DateTime.UtcNow;
        // Takes a snapshot with ToList before removing entries, so the sweep does not modify the
        // dictionary while it is still being enumerated.
        foreach (var stale in _fileIdIndexes.Where(x => now - x.Value.LastAccessUtc > IndexEvictAfter).ToList()) {
            _fileIdIndexes.TryRemove(stale.Key, out _);
        }
        bool rebuilt = false;
        // The rebuilt flag stops the miss branch below from scanning a second time in the same
        // call.
        if (!_fileIdIndexes.TryGetValue(cacheKey, out FileIdIndex? index) || now - index.BuiltUtc > IndexTtl) {
            _fileIdIndexes[cacheKey] = index = BuildFileIdIndex(project, roots, now);
            rebuilt = true;
        }
        index.LastAccessUtc = now;
        // On a miss the index is rebuilt when at least a second has passed since the last miss
        // rebuild, or when a root folder's timestamp is newer than the build. Only the root
        // folders' own timestamps are checked.
        if (!index.Map.TryGetValue(fileId, out string? path) && !rebuilt
            && (now - index.LastMissRebuildUtc >= MissRebuildMinInterval || RootsChangedSince(roots, index.BuiltUtc))) {
            _fileIdIndexes[cacheKey] = index = BuildFileIdIndex(project, roots, now);
            index.LastAccessUtc = now;
            index.LastMissRebuildUtc = now;
            index.Map.TryGetValue(fileId, out path);
        }

        // Checks the path again, because a cached entry can be up to 30 seconds old and the file
        // may since have been removed or have become hidden or redirected.
        if (path is null || !roots.Any(x => IsSafeExistingPath(x.Root, path))
            || !IsLanVisible(project.ProjectFolder, path, project.CollectionFolder)
            || project.ExcludePrivateConfiguration && IsPrivateConfiguration(project, path)) return null;
        return path;
    }

    /// <summary>
    /// Directories that vanish or cannot be read are skipped silently and count as unchanged.
    /// </summary>
    private static bool RootsChangedSince(List<(string Scope, string Root)> roots, DateTime builtUtc) {
        foreach ((string scope, string rootRaw) in roots) {
            string root = rootRaw;
            try {
                if (Directory.Exists(root) && Directory.GetLastWriteTimeUtc(root) > builtUtc) return true;
            } catch { }
        }
        return false;
    }

    /// <summary>
    /// IDs are built exactly as in AddRoot, so an ID from a Build listing resolves here while its
    /// file still passes the same filters. If the same ID appears again, the later path overwrites
    /// the earlier one.
    /// </summary>
    private static FileIdIndex BuildFileIdIndex(LanSharedProject project, List<(string Scope, string Root)> roots, DateTime now) {
        var index = new FileIdIndex { BuiltUtc = now, LastAccessUtc = now };
        foreach ((string scope, string rootRaw) in roots) {
            string root = rootRaw;
            if (!Directory.Exists(root)) continue;
            // EnumerateSafeFiles throws past 100,000 files, and the exception passes out of the
            // build and the lookup.
            foreach (string candidate in EnumerateSafeFiles(root, project.ProjectFolder, project.CollectionFolder)) {
                if (!IsLanVisible(project.ProjectFolder, candidate, project.CollectionFolder)) continue;
                if (project.ExcludePrivateConfiguration && IsPrivateConfiguration(project, candidate)) continue;
                string rel = Path.GetRelativePath(root, candidate).Replace('\\', '/');
                index.Map[GetFileId(project.ProjectId, scope, rel)] = candidate;
            }
        }
        return index;
    }

    /// <summary>
    /// Reverse check that a given path is the file an ID names. The ID is recomputed for each
    /// enabled root, and the first root whose scope and relative path reproduce it supplies the
    /// outputs.
    /// </summary>
    public static bool TryDescribeFile(LanSharedProject project, string fileId, string path, out string scope, out string relativePath) {
        scope = ""; relativePath = ""; if (string.IsNullOrEmpty(fileId) || string.IsNullOrWhiteSpace(path)) return false;
        foreach ((string allowedScope, string root) in AllowedRoots(project)) {
            if (!IsSafeExistingPath(root, path)) continue;
            string rel; try { rel = Path.GetRelativePath(root, path).Replace('\\', '/'); } catch { continue; }
            if (GetFileId(project.ProjectId, allowedScope, rel) != fileId) continue;
            scope = allowedScope; relativePath = rel; return true;
        }
        return false;
    }
    /// <summary>
    /// Rejects names Windows cannot store: reserved characters, control characters, a trailing dot
    /// or space, and device names such as CON, NUL, COM1 or LPT1. The device check uses only the
    /// part before the first dot, so "nul.txt" is rejected too.
    /// </summary>
    public static bool IsPortableFileName(string name) { if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ') || name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c))) return false; string basename = name.Split('.')[0].TrimEnd(' '); if (basename.Equals("CON", StringComparison.OrdinalIgnoreCase) || basename.Equals("PRN", StringComparison.OrdinalIgnoreCase) || basename.Equals("AUX", StringComparison.OrdinalIgnoreCase) || basename.Equals("NUL", StringComparison.OrdinalIgnoreCase)) return false; return !(basename.Length == 4 && (basename.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || basename.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && basename[3] is >= '1' and (<= '9' or '\uFFFD')); }
    /// <summary>
    /// The file must exist and lie under the root, and none of its ancestors may be redirected. An
    /// exception from the redirect check becomes false.
    /// </summary>
    private static bool IsSafeExistingPath(string root, string path) { if (!IsSameOrChildPath(root, path) || !File.Exists(path)) return false; try { FileSystemPathSafety.RejectRedirectedAncestors(path, "Shared files cannot be reached through redirected paths"); return true; } catch { return false; } }
    /// <summary>
    /// Scope must be "source" or "processed", and every path component must be a portable name,
    /// which already rejects "." and "..". The resolved path must then start with root/scope plus a
    /// separator, compared case-insensitively on Windows, so it cannot equal or escape that folder.
    /// </summary>
    public static bool IsSafeDestination(string destinationRoot, string scope, string relativePath, out string destination) { destination = ""; if (scope is not ("source" or "processed") || string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return false; if (relativePath.Split(['/', '\\']).Any(component => !IsPortableFileName(component))) return false; try { var root = Path.GetFullPath(destinationRoot); var candidate = Path.GetFullPath(Path.Combine(root, scope, relativePath.Replace('/', Path.DirectorySeparatorChar))); if (!candidate.StartsWith(Path.Combine(root, scope) + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return false; FileSystemPathSafety.RejectRedirectedAncestors(candidate, "Shared destinations cannot use redirected paths"); destination = candidate; return true; } catch { return false; } }
    /// <summary>
    /// Order is source first, then processed. This order decides which scope TryDescribeFile tries
    /// first.
    /// </summary>
    private static IEnumerable<(string Scope, string Root)> AllowedRoots(LanSharedProject project) { if (project.Sharing.ShareSourceFiles) yield return ("source", project.SourceFolder); if (project.Sharing.ShareProcessedFiles) yield return ("processed", project.ProjectFolder); }
    /// <summary>
    /// Folders that do not exist add nothing. Hashes are computed only on request, and otherwise
    /// Sha256 is an empty string.
    /// </summary>
    private static void AddRoot(List<LanFileEntry> entries, LanSharedProject project, string scope, string root, bool includeHashes) { if (!Directory.Exists(root)) return; foreach (var path in EnumerateSafeFiles(root, project.ProjectFolder, project.CollectionFolder)) { if (!IsLanVisible(project.ProjectFolder, path, project.CollectionFolder)) continue; if (project.ExcludePrivateConfiguration && IsPrivateConfiguration(project, path)) continue; var info = new FileInfo(path); var rel = Path.GetRelativePath(root, path).Replace('\\', '/'); entries.Add(new LanFileEntry { FileId = GetFileId(project.ProjectId, scope, rel), Scope = scope, RelativePath = rel, Length = info.Length, ModifiedUtc = info.LastWriteTimeUtc, Sha256 = includeHashes ? HashFile(path) : "" }); } }
    /// <summary>
    /// The relative path is taken from the project folder even for source files, so every segment,
    /// including the ones leading out of the project (for example ..\q\secrets\f), is tested
    /// against the folder list. File-name and extension rules apply wherever the file sits.
    /// </summary>
    private static bool IsPrivateConfiguration(LanSharedProject project, string path) { var relative = Path.GetRelativePath(project.ProjectFolder, path).Replace('\\', '/'); var parts = relative.Split('/'); string[] privateFolders = [".lorranor", ".git", ".aws", ".ssh", ".codex", ".agents", "secrets", "credentials", "vectors"]; if (parts.Any(part => privateFolders.Contains(part, StringComparer.OrdinalIgnoreCase))) return true; var name = Path.GetFileName(path); return name.Equals(".env", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase) || new[]{"credentials.json","secrets.json","device-identity.json","settings.json"}.Contains(name, StringComparer.OrdinalIgnoreCase) || new[]{".pem",".key",".pfx",".p12"}.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Hides any path with a "memory" segment and two .lorranor subtrees. Once
    /// .lorranor/assets/catalog.json exists, it also hides the vectors folder and the collection
    /// folder. When the collection folder is the project folder itself, only .jsonl files are
    /// hidden. Whatever is left is decided by ProjectAssetVisibility.
    /// </summary>
    private static bool IsLanVisible(string projectRoot, string path, string collectionFolder) { string rel = Path.GetRelativePath(projectRoot, path).Replace('\\', '/'); if (rel.Split('/').Any(segment => segment.Equals("memory", StringComparison.OrdinalIgnoreCase))) return false; if (rel.StartsWith(".lorranor/portable", StringComparison.OrdinalIgnoreCase) || rel.StartsWith(".lorranor/remote-memory", StringComparison.OrdinalIgnoreCase)) return false; if (rel.Equals("vectors", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("vectors/", StringComparison.OrdinalIgnoreCase)) { var sharedCatalog = Path.Combine(projectRoot, ".lorranor", "assets", "catalog.json"); if (File.Exists(sharedCatalog)) return false; } if (!string.IsNullOrWhiteSpace(collectionFolder) && File.Exists(Path.Combine(projectRoot, ".lorranor", "assets", "catalog.json"))) { var collection = Path.GetFullPath(collectionFolder).TrimEnd(Path.DirectorySeparatorChar); var candidate = Path.GetFullPath(path); var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; var isCollection = candidate.Equals(collection, comparison) || candidate.StartsWith(collection + Path.DirectorySeparatorChar, comparison); var isProject = collection.Equals(Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar), comparison); if (isCollection && (!isProject || Path.GetExtension(candidate).Equals(".jsonl", StringComparison.OrdinalIgnoreCase))) return false; } return ProjectAssetVisibility.IsVisible(projectRoot, path); }
    /// <summary>
    /// Walks depth-first with an explicit stack instead of recursion. A directory that fails the
    /// redirect check or cannot be enumerated is skipped. A hidden directory is never pushed, so
    /// its whole subtree is pruned. The method is a lazy iterator, so the file-limit exception is
    /// raised while the caller enumerates.
    /// </summary>
    private static IEnumerable<string> EnumerateSafeFiles(string root, string projectRoot, string collectionFolder) {
        var pending = new Stack<string>(); pending.Push(Path.GetFullPath(root));
        int count = 0;
        while (pending.Count > 0) {
            var directory = pending.Pop(); DirectoryInfo info;
            try { FileSystemPathSafety.RejectRedirectedAncestors(directory, "Shared folders cannot use redirected paths"); info = new DirectoryInfo(directory); }
            catch { continue; }
            IEnumerable<FileSystemInfo> entries;
            try { entries = info.EnumerateFileSystemInfos(); }
            catch { continue; }
            foreach (var entry in entries) {
                try { FileSystemPathSafety.RejectRedirectedAncestors(entry.FullName, "Shared files cannot use redirected paths"); }
                catch { continue; }
                if (!IsLanVisible(projectRoot, entry.FullName, collectionFolder)) continue;
                if (entry is DirectoryInfo subdirectory) pending.Push(subdirectory.FullName);
                else if (entry is FileInfo file) { if (++count > 100000) throw new InvalidOperationException("The project exceeds the 100,000-file LAN sharing safety limit."); yield return file.FullName; }
            }
        }
    }
    /// <summary>
    /// Opens with read and write sharing so other readers and writers are not blocked, and returns lowercase hex.
    /// </summary>
    private static string HashFile(string path) { using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.ReadWrite, BufferSize = 131072, Options = FileOptions.SequentialScan }); return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(); }
}
