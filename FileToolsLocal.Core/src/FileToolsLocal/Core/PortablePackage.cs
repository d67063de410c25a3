/*
 * Serializes access to a portable project directory within this process and across processes, and
 * declares the limits and result records for package preview, export and import. Acquire takes a
 * per-root in-process semaphore, then opens a sibling lock file exclusively, and returns a lease
 * whose disposal closes the file and releases the semaphore. An async-local chain of held entries
 * lets the same flow re-enter a root it already holds by raising a depth count.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace FileToolsLocal.Core;
/// <summary>Interprocess snapshot serialization for a published portable project directory.</summary>
public static class PortableProjectLocalLock
{
    /// <summary>
    /// Windows paths compare case-insensitively, so differently cased spellings of one root share
    /// one gate and one held entry.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(PathComparer);
    private static readonly AsyncLocal<HashSet<string>?> ForkedRoots = new();
    /// <summary>
    /// The callback runs when the context moves to another thread; inside a task other than the one
    /// that took a still-held lock, that root is marked forked so re-entry from there is refused.
    /// </summary>
    private static readonly AsyncLocal<Held?> Current = new(change =>
    {
        if (change.ThreadContextChanged && Task.CurrentId is not null)
            for (Held? held = change.CurrentValue; held is not null; held = held.Parent)
                if (Volatile.Read(ref held.Depth) > 0 && held.TaskId != Task.CurrentId)
                    ForkedRoots.Value = new HashSet<string>(ForkedRoots.Value ?? [], PathComparer) { held.Root };
    });

    /// <summary>
    /// Depth starts at 1 for the first lease; each nested Acquire adds one and each lease disposal
    /// subtracts one.
    /// </summary>
    private sealed class Held { public string Root = ""; public FileStream? Stream; public SemaphoreSlim? Gate; public Held? Parent; public int? TaskId; public int Depth = 1; }
    private sealed class Lease(Held held) : IDisposable {
        private Held? value = held;
        /// <summary>
        /// Exchange makes a second Dispose of one lease do nothing; only the disposal that brings
        /// Depth to zero closes the file, frees the gate and pops the entry.
        /// </summary>
        public void Dispose() { var current = Interlocked.Exchange(ref value, null); if (current is null) return; if (Interlocked.Decrement(ref current.Depth) == 0) { current.Stream!.Dispose(); current.Gate!.Release(); if (ReferenceEquals(Current.Value, current)) Current.Value = current.Parent; } }
    }
    public static IDisposable Acquire(string root, CancellationToken token = default)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        for (var ancestor = new DirectoryInfo(root); ancestor is not null; ancestor = ancestor.Parent)
            if (ancestor.LinkTarget is not null) throw new IOException("Portable project lock ancestors cannot be symbolic links.");
        for (var current = Current.Value; current is not null; current = current.Parent)
            if (PathComparer.Equals(current.Root, root) && Volatile.Read(in current.Depth) > 0) {
                if (ForkedRoots.Value?.Contains(root) ?? false)
                    throw new InvalidOperationException("A portable project lock may be nested sequentially, but cannot be inherited by parallel tasks. Start independent work outside the held scope.");
                Interlocked.Increment(ref current.Depth); return new Lease(current);
            }
        var gate = Gates.GetOrAdd(root, _ => new SemaphoreSlim(1, 1));
        // Waits up to 15 seconds for other flows in this process; a cancelled token throws from
        // Wait.
        if (!gate.Wait(TimeSpan.FromSeconds(15), token)) throw new IOException("Portable project is busy; retry after the current local operation completes.");
        // The lock sits beside the root, so root /data/proj gives /data/.proj-portable.lock.
        var path = Path.Combine(Directory.GetParent(root)?.FullName ?? throw new IOException("Project root cannot be a filesystem root."), "." + Path.GetFileName(root) + "-portable.lock");
        if (new FileInfo(path).LinkTarget is not null) { gate.Release(); throw new IOException("Portable project lock cannot be a symbolic link."); }
        var deadline = DateTime.UtcNow.AddSeconds(15);
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Open failures are retried every 25 ms until the deadline; after it the
                // IOException propagates and the outer catch releases the gate.
                try
                {
                    // FileShare.None makes this open fail while another process holds the file; on
                    // Unix a new file is readable and writable only by its owner.
                    var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None, UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite });
                    var held = new Held { Root = root, Stream = stream, Gate = gate, Parent = Current.Value, TaskId = Task.CurrentId };
                    Current.Value = held;
                    return new Lease(held);
                }
                catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
            }
        }
        catch { gate.Release(); throw; }
    }
}

public sealed class PortablePackageLimits
{ public int MaxFiles { get; init; } = 20_000; public long MaxFileBytes { get; init; } = 64L * 1024 * 1024;
  public long MaxTotalBytes { get; init; } = 256L * 1024 * 1024; public long MaxArchiveBytes { get; init; } = 256L * 1024 * 1024; public int MaxCompressionRatio { get; init; } = 200; }
public sealed record PortablePackagePreview(int FileCount, long TotalBytes, int ExcludedFileCount,
    IReadOnlyList<string> ContentPaths);
public sealed record PortablePackageExportResult(string ArchivePath, string SnapshotId, int FileCount,
    long TotalBytes, string OwnerId, string DocumentVersionId = "");
public sealed record PortablePackageImportResult(FenviTiaProject Project, string SnapshotId,
    string OwnerId, string OwnerPublicKey, int FileCount, string DocumentVersionId = "");
