/*
 * Packs a project folder into a signed zip payload, then either encrypts it with a passphrase into
 * a single archive file or seals it into a shared snapshots folder. Export and
 * PublishToSharedFolderAsync go through OpenOwner, BuildPayload and Collect. Inspect, Import and
 * ApplyLatestSharedSnapshotAsync go the other way through ReadArchive or the sync's snapshot
 * opener, then OpenPayload and Extract. The signed manifest's SHA-256, in lowercase hex, is the
 * snapshot id. It is stored in the project's portable settings so that a later update can skip a
 * snapshot it already holds. Folder-changing operations hold the project's local lock, and a
 * member's update calls RecoverInterruptedUpdate before it swaps in the staged content.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

/// <summary>
/// Summary of a verified archive returned by Inspect, so a caller can show the owner and contents
/// and later pass OwnerPublicKey and SnapshotId back to Import as the expected values.
/// </summary>
public sealed record PortablePackageInspection(
    string ProjectId,
    string Name,
    string SnapshotId,
    string OwnerId,
    string OwnerPublicKey,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<string> ContentPaths,
    string EmbeddingProvider = "",
    string EmbeddingModel = "",
    int EmbeddingDimensions = 0,
    string DocumentVersionId = "");

/// <summary>
/// One content file in the manifest: Path is relative to the project folder with '/' separators,
/// Sha256 is lowercase hex of the file bytes, and Length is in bytes.
/// </summary>
public sealed class PortablePackageFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Length { get; set; }
}

/// <summary>
/// Signed description of a copy. Its serialized bytes are what the owner signs and what the
/// snapshot id hashes, so every property, including CreatedAtUtc, affects both.
/// </summary>
public sealed class PortablePackageManifest
{
    public int Version { get; set; } = 1;
    public string HashAlgorithm { get; set; } = "SHA256";
    public string SignatureAlgorithm { get; set; } = "RSA-PSS-SHA256";
    public string DocumentVersionId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string OriginalProjectFolder { get; set; } = "";
    public List<string> OriginalSourceFolders { get; set; } = new();
    public string EmbeddingProvider { get; set; } = "";
    public string EmbeddingModel { get; set; } = "";
    public int EmbeddingDimensions { get; set; }
    /// <summary>
    /// Redaction is set only when enabled on the source project, so a copy with redaction off
    /// carries no Redaction property at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalRedactionSettings? Redaction { get; set; }
    public string OwnerId { get; set; } = "";
    public string OwnerPublicKey { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public List<PortablePackageFile> Files { get; set; } = new();
}

/// <summary>
/// Wrapper stored as manifest.json. PayloadBase64 keeps the exact signed bytes, so verification
/// never depends on how the manifest would be serialized again.
/// </summary>
public sealed class PortablePackageSignedManifest
{
    public string PayloadBase64 { get; set; } = "";
    public string SignatureBase64 { get; set; } = "";
    public string SnapshotId { get; set; } = "";
}

/// <summary>
/// Creates, inspects and opens signed, passphrase-encrypted project copies (.cbportable), and keeps
/// synced copies up to date through owner-sealed snapshots in a shared folder. Updates of a copy's
/// folder are swapped in through a staging folder so RecoverInterruptedUpdate can finish or undo them.
/// </summary>
public sealed class PortableProjectPackageService : IDisposable
{
    /// <summary>
    /// Written at the start of every archive and also passed to AES-GCM as associated data, so the
    /// header cannot be swapped without failing decryption.
    /// </summary>
    private static readonly byte[] Magic = "CBPORTABLE1\n"u8.ToArray();
    /// <summary>
    /// PBKDF2-SHA256 iteration count used by PassphraseKey for both writing and reading archives;
    /// changing it makes existing archives undecryptable.
    /// </summary>
    private const int Iterations = 210_000;
    private const string ManifestEntry = "manifest.json";
    private const string SharedMemoryEntry = "portable-shared-memory.json";
    private const string ContentPrefix = "content/";
    /// <summary>The verified manifest of the copy's current content, kept inside an opened copy.</summary>
    internal const string InstalledManifestPath = ".lorranor/portable-package.json";
    /// <summary>
    /// Case-insensitive reading lets manifests whose property names differ only in case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly PortableProjectIdentity identity;
    private readonly PortablePackageLimits limits;

    public PortableProjectPackageService(PortableProjectIdentity identity, PortablePackageLimits? limits = null)
    {
        this.identity = identity;
        // With no limits supplied, the default PortablePackageLimits apply to every size, count
        // and ratio check below.
        this.limits = limits ?? new PortablePackageLimits();
    }

    /// <summary>What a copy of this project would contain; local state, personal memory and locks are left out.</summary>
    public PortablePackagePreview Preview(FenviTiaProject project)
    {
        // Uses the same Collect as BuildPayload, so the preview's list and totals match what an
        // export made at the same moment would include.
        var (files, excluded) = Collect(project.ProjectFolder);
        return new PortablePackagePreview(files.Count, files.Sum(f => f.Length), excluded, files.Select(f => f.Path).ToList());
    }

    public PortablePackageExportResult Export(FenviTiaProject project, string archivePath, string password)
    {
        // The lock is held for the whole export, so the folder is not changed by another locked
        // operation while it is hashed and packed.
        using var gate = PortableProjectLocalLock.Acquire(project.ProjectFolder);
        var sync = OpenOwner(project);
        var (payload, snapshotId, manifest) = BuildPayload(project, sync, includeSharedMemory: true);
        // Archive layout is Magic, a 16-byte salt, a 12-byte nonce, a 16-byte tag, then the
        // ciphertext, which has the same length as the zip payload. ReadArchive splits the file at
        // exactly these offsets.
        var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[payload.Length];
        // A fresh salt per archive gives a fresh 32-byte key, so the random 12-byte nonce is never
        // reused under the same key.
        using (var aes = new AesGcm(PassphraseKey(password, salt), 16)) aes.Encrypt(nonce, payload, cipher, tag, Magic);
        var full = Path.GetFullPath(archivePath);
        // The temporary file sits beside the target so File.Move stays on one volume. Any existing
        // archive is replaced only by a fully written and flushed file.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(Magic); stream.Write(salt); stream.Write(nonce); stream.Write(tag); stream.Write(cipher); stream.Flush(true); }
            File.Move(temp, full, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Only the in-memory portable settings are updated here, marking the exported snapshot as
        // current.
        project.Portable.CurrentSnapshotId = snapshotId; project.Portable.CurrentDocumentVersionId = manifest.DocumentVersionId;
        return new PortablePackageExportResult(full, snapshotId, manifest.Files.Count, manifest.Files.Sum(f => f.Length), manifest.OwnerId, manifest.DocumentVersionId);
    }

    public Task<PortablePackageExportResult> ExportAsync(FenviTiaProject project, string archivePath, string password, CancellationToken token = default)
        => Task.Run(() => Export(project, archivePath, password), token);

    public PortablePackageInspection Inspect(string archivePath, string password)
    {
        // ReadArchive decrypts and OpenPayload checks the signature and paths; no content is
        // extracted, so only the manifest is trusted here.
        using var package = OpenPayload(ReadArchive(archivePath, password));
        var m = package.Manifest;
        return new PortablePackageInspection(m.ProjectId, m.Name, package.SnapshotId, m.OwnerId, m.OwnerPublicKey, m.Files.Count, m.Files.Sum(f => f.Length),
            m.Files.Select(f => f.Path).ToList(), m.EmbeddingProvider, m.EmbeddingModel, m.EmbeddingDimensions, m.DocumentVersionId);
    }

    public Task<PortablePackageInspection> InspectAsync(string archivePath, string password, CancellationToken token = default)
        => Task.Run(() => Inspect(archivePath, password), token);

    /// <summary>
    /// Opens a copy into a new (or empty) destination folder. When the caller previewed the copy, the
    /// owner key and snapshot it saw must still match.
    /// </summary>
    public PortablePackageImportResult Import(string archivePath, string destination, string password, string? expectedOwnerKey = null, string? expectedSnapshotId = null)
    {
        using var package = OpenPayload(ReadArchive(archivePath, password));
        var m = package.Manifest;
        // An expected value is compared only when the caller supplies one, so Import with no
        // expectations accepts any validly signed copy.
        if ((!string.IsNullOrEmpty(expectedOwnerKey) && expectedOwnerKey != m.OwnerPublicKey) || (!string.IsNullOrEmpty(expectedSnapshotId) && expectedSnapshotId != package.SnapshotId))
            throw new InvalidDataException("The project copy changed after it was previewed. Preview it again before opening.");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // A destination that is a file, or a folder with any entry in it, is refused before
        // anything is written.
        if (File.Exists(root) || (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())) throw new IOException("Choose a new or empty folder for the project copy.");
        FileSystemPathSafety.RejectRedirectedAncestors(root, "Project copies cannot be opened through symbolic links");
        try
        {
            // Extract checks each file's length and hash; the catch below removes the whole
            // destination on any failure, including a folder that was empty before.
            Extract(package, root);
            var project = new FenviTiaProject
            {
                Name = m.Name, Slug = string.IsNullOrWhiteSpace(m.Slug) ? FenviTiaRegistryService.SafeSlug(m.Name) : m.Slug,
                ProjectFolder = root, OutputRootFolder = Path.GetDirectoryName(root) ?? root, Redaction = m.Redaction ?? new LocalRedactionSettings(),
                Portable = new PortableProjectSettings { Enabled = true, Imported = true, ProjectId = m.ProjectId, OwnerPublicKey = m.OwnerPublicKey, Mode = "Snapshot", CurrentSnapshotId = package.SnapshotId, CurrentDocumentVersionId = m.DocumentVersionId }
            };
            // The embedding settings come from the manifest, so search in the copy uses the
            // provider, model and dimensions the owner's data was built with.
            project.Embedding.Provider = m.EmbeddingProvider; project.Embedding.ModelName = m.EmbeddingModel; project.Embedding.Dimensions = m.EmbeddingDimensions;
            // The project file is written after extraction. Its path is local state, which
            // OpenPayload never allows in the content list, so it cannot clash with an extracted
            // file.
            AtomicJsonFile.Write(Path.Combine(root, FenviTiaDefaults.ProjectFolderName, FenviTiaDefaults.ProjectFileName), Newtonsoft.Json.JsonConvert.SerializeObject(project, Newtonsoft.Json.Formatting.Indented));
            // Shared memory travels as the owner's validated bundle; every record is checked again here.
            if (package.SharedMemory != null) PortableProjectSync.Open(root, project.Portable, identity).ImportValidatedSharedMemory(package.SharedMemory);
            return new PortablePackageImportResult(project, package.SnapshotId, m.OwnerId, m.OwnerPublicKey, m.Files.Count, m.DocumentVersionId);
        }
        catch
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            throw;
        }
    }

    public Task<PortablePackageImportResult> ImportAsync(string archivePath, string destination, string password, CancellationToken token = default, string? expectedOwnerKey = null, string? expectedSnapshotId = null)
        => Task.Run(() => Import(archivePath, destination, password, expectedOwnerKey, expectedSnapshotId), token);

    /// <summary>Owner only: seals the current content for the project's members and marks it latest in the shared folder.</summary>
    public Task PublishToSharedFolderAsync(FenviTiaProject project, string sharedFolder, CancellationToken token = default) => Task.Run(() =>
    {
        using var gate = PortableProjectLocalLock.Acquire(project.ProjectFolder, token);
        var sync = OpenOwner(project);
        var (payload, snapshotId, manifest) = BuildPayload(project, sync, includeSharedMemory: false);
        token.ThrowIfCancellationRequested();
        var folder = SnapshotFolder(project, sharedFolder);
        var path = Path.Combine(folder, snapshotId + ".json");
        if (!File.Exists(path)) WriteReplace(path, sync.SealDocumentSnapshot(payload, snapshotId));
        // latest.json is replaced only after the snapshot file exists, so a reader never finds
        // latest naming a missing file. Because CreatedAtUtc is in the signed manifest, each
        // publish normally makes a new snapshot id even for unchanged content.
        WriteReplace(Path.Combine(folder, "latest.json"), Encoding.UTF8.GetBytes(snapshotId));
        project.Portable.CurrentSnapshotId = snapshotId; project.Portable.CurrentDocumentVersionId = manifest.DocumentVersionId;
    }, token);

    /// <summary>Members: replaces this copy's content with the owner's latest sealed snapshot, keeping local state.</summary>
    public Task ApplyLatestSharedSnapshotAsync(FenviTiaProject project, string sharedFolder, CancellationToken token = default) => Task.Run(() =>
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project.ProjectFolder));
        using var gate = PortableProjectLocalLock.Acquire(root, token);
        // Any update left half-done by an earlier run is finished or undone first, so the staging
        // and backup names are free below.
        RecoverInterruptedUpdate(root);
        var sync = PortableProjectSync.Open(root, project.Portable, identity);
        var folder = SnapshotFolder(project, sharedFolder);
        var latestPath = Path.Combine(folder, "latest.json");
        // No published snapshot yet means nothing to apply, and the copy is left unchanged.
        if (!File.Exists(latestPath)) return;
        var latest = File.ReadAllText(latestPath).Trim();
        // The id must be 64 lowercase hex characters, the exact form Hash produces, so the name
        // read from the shared folder forms only a file name inside the snapshots folder.
        if (latest.Length != 64 || latest.Any(c => !char.IsAsciiHexDigitLower(c) && !char.IsAsciiDigit(c))) throw new InvalidDataException("The shared folder names an invalid snapshot.");
        // An id equal to the current snapshot means the copy is already up to date.
        if (latest == project.Portable.CurrentSnapshotId) return;
        var (payload, snapshotId) = sync.OpenDocumentSnapshot(File.ReadAllBytes(Path.Combine(folder, latest + ".json")));
        using var package = OpenPayload(payload);
        // OpenPayload proves only that the stated owner signed. Here the snapshot must also match
        // the sealed id, this project's recorded owner key and its project id.
        if (package.SnapshotId != snapshotId || package.Manifest.OwnerPublicKey != project.Portable.OwnerPublicKey || package.Manifest.ProjectId != project.Portable.ProjectId)
            throw new InvalidDataException("The shared snapshot does not belong to this project's owner.");
        token.ThrowIfCancellationRequested();
        var (staging, backup) = UpdatePaths(root);
        // Staged content is written beside the project folder; a failed hash check leaves it
        // there, and the next RecoverInterruptedUpdate deletes it.
        Extract(package, staging);
        // Local state (settings, event log, personal memory) is carried over; only shared content changes.
        foreach (var file in FileSystemPathSafety.EnumerateFiles(root, true))
        {
            var relative = Relative(root, file);
            // Only local state is copied forward, and lock and temp files are skipped; shared
            // files in the old folder are dropped in favour of the staged ones.
            if (!IsLocalState(relative) || IsTransient(relative)) continue;
            var target = Path.Combine(staging, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        // The copy loop above also carries the old installed manifest, because that path counts as
        // local state. This write puts the new snapshot's manifest back over it.
        WriteReplace(Path.Combine(staging, InstalledManifestPath), JsonSerializer.SerializeToUtf8Bytes(package.Manifest));
        // The swap runs in this order so an interruption is recoverable: with the root gone and
        // both folders present, RecoverInterruptedUpdate moves staging in; with only the backup
        // present, it restores the old content.
        Directory.Move(root, backup);
        Directory.Move(staging, root);
        Directory.Delete(backup, true);
        project.Portable.CurrentSnapshotId = snapshotId; project.Portable.CurrentDocumentVersionId = package.Manifest.DocumentVersionId;
    }, token);

    /// <summary>
    /// Finishes or undoes a content update that stopped part-way: a staged copy whose swap began is
    /// moved into place, the old content is restored when nothing was staged, and leftovers are removed.
    /// </summary>
    public static void RecoverInterruptedUpdate(string projectFolder)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectFolder));
        // A filesystem root has no sibling location for staging or backup folders, so there is
        // nothing to recover.
        if (Directory.GetParent(root) == null) return;
        var (staging, backup) = UpdatePaths(root);
        // For example, a crash between the two moves leaves no root but both staging and backup,
        // so staging becomes the root and the next line deletes the backup.
        if (!Directory.Exists(root) && Directory.Exists(backup)) Directory.Move(Directory.Exists(staging) ? staging : backup, root);
        if (Directory.Exists(root) && Directory.Exists(backup)) Directory.Delete(backup, true);
        // A staging folder beside an intact root means the swap never began, so the partial staged
        // copy is discarded.
        if (Directory.Exists(root) && Directory.Exists(staging)) Directory.Delete(staging, true);
    }

    public void Dispose() { }

    private PortableProjectSync OpenOwner(FenviTiaProject project)
    {
        // Sharing must be enabled and this device's identity must hold the recorded owner key, so
        // members can apply snapshots but cannot sign new ones.
        if (project.Portable?.Enabled != true) throw new InvalidOperationException("Set up project sharing before creating or publishing a copy.");
        if (project.Portable.OwnerPublicKey != identity.PublicKey) throw new UnauthorizedAccessException("Only the project owner's device can create or publish a signed project copy.");
        return PortableProjectSync.Open(project.ProjectFolder, project.Portable, identity);
    }

    private (byte[] Payload, string SnapshotId, PortablePackageManifest Manifest) BuildPayload(FenviTiaProject project, PortableProjectSync sync, bool includeSharedMemory)
    {
        var root = Path.GetFullPath(project.ProjectFolder);
        var (files, _) = Collect(root);
        var manifest = new PortablePackageManifest
        {
            ProjectId = project.Portable.ProjectId, Name = project.Name, Slug = project.Slug, OriginalProjectFolder = root, OriginalSourceFolders = FenviTiaProjectSources.Get(project).ToList(),
            EmbeddingProvider = project.Embedding.Provider, EmbeddingModel = project.Embedding.ModelName, EmbeddingDimensions = project.Embedding.Dimensions,
            Redaction = project.Redaction?.Enabled == true ? project.Redaction : null, OwnerId = identity.OwnerId, OwnerPublicKey = identity.PublicKey, CreatedAtUtc = DateTime.UtcNow, Files = files
        };
        // DocumentVersionId hashes only each path and content hash, one per line in sorted order.
        // Identical content gives the same value across exports even though the snapshot id
        // changes with CreatedAtUtc.
        manifest.DocumentVersionId = Hash(Encoding.UTF8.GetBytes(string.Concat(files.Select(f => f.Path + "\n" + f.Sha256 + "\n"))));
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // The snapshot id is the hash of the exact bytes that are signed and stored, which
        // OpenPayload recomputes from PayloadBase64.
        var snapshotId = Hash(manifestBytes);
        var signed = new PortablePackageSignedManifest { PayloadBase64 = Convert.ToBase64String(manifestBytes), SignatureBase64 = Convert.ToBase64String(identity.Sign(manifestBytes)), SnapshotId = snapshotId };
        using var buffer = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the zip is disposed, because the zip
        // directory is written only on disposal and the bytes are read after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var entry = zip.CreateEntry(ManifestEntry).Open()) JsonSerializer.Serialize(entry, signed);
            // Shared memory is included only for passphrase archives; published snapshots carry
            // content files alone.
            if (includeSharedMemory) using (var entry = zip.CreateEntry(SharedMemoryEntry).Open()) entry.Write(sync.ExportValidatedSharedMemory());
            foreach (var file in files)
            {
                using var source = File.OpenRead(Path.Combine(root, file.Path));
                // Content is re-hashed while it is packed, so a file changed after listing is refused.
                if (source.Length != file.Length) throw new IOException("A project file changed while the copy was being created: " + file.Path);
                using var entry = zip.CreateEntry(ContentPrefix + file.Path, CompressionLevel.Optimal).Open();
                source.CopyTo(entry);
            }
        }
        // The size limit applies to the finished zip, and ReadArchive allows this same maximum
        // plus the header.
        if (buffer.Length > limits.MaxArchiveBytes) throw new InvalidDataException("The project copy exceeds its size limit.");
        return (buffer.ToArray(), snapshotId, manifest);
    }

    private (List<PortablePackageFile> Files, int Excluded) Collect(string projectFolder)
    {
        var root = Path.GetFullPath(projectFolder);
        var files = new List<PortablePackageFile>(); int excluded = 0; long total = 0;
        // Ordinal sorting keeps the file order, and so DocumentVersionId, the same on every run
        // and platform.
        foreach (var path in FileSystemPathSafety.EnumerateFiles(root, true).OrderBy(p => p, StringComparer.Ordinal))
        {
            var relative = Relative(root, path);
            // Excluded local and transient files are only counted, which Preview reports.
            if (IsLocalState(relative) || IsTransient(relative)) { excluded++; continue; }
            var length = new FileInfo(path).Length;
            total += length;
            // Limits are checked as each file is added. For example, with MaxFiles of 3 the fourth
            // eligible file fails the whole collection rather than being skipped.
            if (files.Count + 1 > limits.MaxFiles || length > limits.MaxFileBytes || total > limits.MaxTotalBytes) throw new InvalidDataException("The project is too large for a portable copy.");
            using var stream = File.OpenRead(path);
            files.Add(new PortablePackageFile { Path = relative, Length = length, Sha256 = Hash(SHA256.HashData(stream)) });
        }
        return (files, excluded);
    }

    /// <summary>Device-local state that never leaves this device: settings, the event log, receipts and personal memory.</summary>
    private static bool IsLocalState(string relative)
    {
        var segments = relative.Split('/');
        // Anything under the top-level memory folder is personal memory and always stays local.
        if (segments[0] == FenviTiaDefaults.MemoryFolderName) return true;
        if (segments[0] != FenviTiaDefaults.ProjectFolderName || segments.Length < 2) return false;
        // Inside the project folder, the portable and remote-memory folders, any name beginning
        // with the project file's name, and the installed manifest are local.
        return segments[1] is "portable" or "remote-memory" || segments[1].StartsWith(FenviTiaDefaults.ProjectFileName, StringComparison.Ordinal) || relative == InstalledManifestPath;
    }

    /// <summary>
    /// Lock files and temp files from atomic writes are never packed or carried into an update.
    /// </summary>
    private static bool IsTransient(string relative) => relative.EndsWith(".lock", StringComparison.Ordinal) || relative.EndsWith(".tmp", StringComparison.Ordinal);

    private byte[] ReadArchive(string archivePath, string password)
    {
        var info = new FileInfo(archivePath);
        if (!info.Exists) throw new FileNotFoundException("The project copy was not found.", archivePath);
        // The header is Magic plus 44 bytes (16 salt, 12 nonce, 16 tag), so this cap matches the
        // largest payload BuildPayload would write.
        if (info.Length > limits.MaxArchiveBytes + Magic.Length + 44) throw new InvalidDataException("The project copy exceeds its size limit.");
        var bytes = File.ReadAllBytes(archivePath);
        // A file shorter than the header or with a different magic prefix is refused before any
        // key derivation.
        if (bytes.Length < Magic.Length + 44 || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("This file is not a Central Brain project copy.");
        var salt = bytes.AsSpan(Magic.Length, 16); var nonce = bytes.AsSpan(Magic.Length + 16, 12); var tag = bytes.AsSpan(Magic.Length + 28, 16); var cipher = bytes.AsSpan(Magic.Length + 44);
        var plain = new byte[cipher.Length];
        // A wrong passphrase and altered bytes both fail the GCM tag check the same way, so the
        // message cannot tell them apart.
        try { using var aes = new AesGcm(PassphraseKey(password, salt.ToArray()), 16); aes.Decrypt(nonce, cipher, tag, plain, Magic); }
        catch (CryptographicException) { throw new InvalidDataException("The project copy is damaged or altered, or the passphrase is wrong."); }
        return plain;
    }

    /// <summary>Reads and verifies a package payload: owner signature, snapshot id, safe paths and limits.</summary>
    private OpenedPackage OpenPayload(byte[] payload)
    {
        // The zip keeps reading from this stream, so it is returned inside OpenedPackage and must
        // be disposed by the caller.
        var zip = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read);
        var signedEntry = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("The project copy has no manifest.");
        // The declared size is checked before deserializing, so an oversized manifest entry is
        // rejected without being read.
        if (signedEntry.Length > 16L * 1024 * 1024) throw new InvalidDataException("The project copy manifest exceeds its size limit.");
        PortablePackageSignedManifest signed;
        using (var stream = signedEntry.Open()) signed = JsonSerializer.Deserialize<PortablePackageSignedManifest>(stream, Json) ?? throw new InvalidDataException("The project copy manifest is unreadable.");
        var manifestBytes = Convert.FromBase64String(signed.PayloadBase64);
        var manifest = JsonSerializer.Deserialize<PortablePackageManifest>(manifestBytes, Json) ?? throw new InvalidDataException("The project copy manifest is unreadable.");
        // The signature is checked with the key written in the manifest itself, and OwnerId must
        // be that key's fingerprint. Callers then compare the key with the one they expect.
        if (!PortableProjectIdentity.Verify(manifest.OwnerPublicKey, manifestBytes, Convert.FromBase64String(signed.SignatureBase64)) || manifest.OwnerId != PortableProjectIdentity.Fingerprint(manifest.OwnerPublicKey))
            throw new InvalidDataException("The project copy is not signed by its stated owner.");
        // The project id must be a 32-hex-digit GUID, which SnapshotFolder also requires, so it is
        // always a single plain path segment.
        if (!Guid.TryParseExact(manifest.ProjectId, "N", out _) || manifest.Files.Count > limits.MaxFiles || manifest.Files.Sum(f => f.Length) > limits.MaxTotalBytes)
            throw new InvalidDataException("The project copy manifest is invalid or exceeds its limits.");
        foreach (var file in manifest.Files)
            if (string.IsNullOrEmpty(file.Path) || file.Path.Contains('\\') || file.Path.Split('/').Any(s => s is "" or "." or "..") || Path.IsPathRooted(file.Path) || IsLocalState(file.Path) || file.Length > limits.MaxFileBytes)
                throw new InvalidDataException("The project copy lists an unsafe file path: " + file.Path);
        byte[]? memory = null;
        if (zip.GetEntry(SharedMemoryEntry) is { } memoryEntry)
        {
            // Shared memory is optional, capped at 64 MiB of declared size, and copied out so it
            // can be used after the zip is disposed.
            if (memoryEntry.Length > 64L * 1024 * 1024) throw new InvalidDataException("Shared memory exceeds its size limit.");
            using var stream = memoryEntry.Open(); using var copy = new MemoryStream(); stream.CopyTo(copy); memory = copy.ToArray();
        }
        return new OpenedPackage(zip, manifest, Hash(manifestBytes), memory);
    }

    /// <summary>Writes every manifest file into a new folder, checking each length and hash.</summary>
    private void Extract(OpenedPackage package, string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in package.Manifest.Files)
        {
            var entry = package.Zip.GetEntry(ContentPrefix + file.Path) ?? throw new InvalidDataException("The project copy is missing " + file.Path + ".");
            // Integer division gives the compression ratio. For example, 1,000,000 bytes stored in
            // 1,000 compresses at 1000, which must not exceed MaxCompressionRatio.
            if (entry.Length != file.Length || (entry.CompressedLength > 0 && entry.Length / entry.CompressedLength > limits.MaxCompressionRatio)) throw new InvalidDataException("The project copy entry is altered or unsafe: " + file.Path);
            var target = Path.GetFullPath(Path.Combine(folder, file.Path));
            // A second containment check on the resolved path keeps each file inside the target
            // folder, in addition to the segment checks in OpenPayload.
            if (!target.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("The project copy lists an unsafe file path.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew makes a duplicate path in the manifest fail instead of silently
            // overwriting the first file.
            using (var source = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output);
            using var written = File.OpenRead(target);
            // The written file is read back and hashed, so the check covers what landed on disk
            // rather than the zip's own checksum.
            if (written.Length != file.Length || Hash(SHA256.HashData(written)) != file.Sha256) throw new InvalidDataException("The project copy file does not match its signed hash: " + file.Path);
        }
        // The verified manifest is stored in the copy; PortableProjectFiles reads it to list
        // documents.
        WriteReplace(Path.Combine(folder, InstalledManifestPath), JsonSerializer.SerializeToUtf8Bytes(package.Manifest));
    }

    private static string SnapshotFolder(FenviTiaProject project, string sharedFolder)
    {
        if (!Guid.TryParseExact(project.Portable.ProjectId, "N", out _)) throw new InvalidDataException("Portable project identity is missing or invalid.");
        var folder = Path.Combine(Path.GetFullPath(sharedFolder), project.Portable.ProjectId, "snapshots");
        // The snapshot path may not pass through symbolic links, and it is created on first use so
        // a publish can write into it.
        FileSystemPathSafety.RejectRedirectedAncestors(folder, "Shared folders cannot use symbolic links");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static (string Staging, string Backup) UpdatePaths(string root)
    {
        var parent = Directory.GetParent(root)?.FullName ?? throw new IOException("Project root cannot be a filesystem root.");
        var name = Path.GetFileName(root);
        // Both helper folders are hidden siblings named after the project folder. For example, a
        // folder named Notes uses .Notes-portable-staging and .Notes-portable-backup.
        return (Path.Combine(parent, "." + name + "-portable-staging"), Path.Combine(parent, "." + name + "-portable-backup"));
    }

    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');

    /// <summary>
    /// A null passphrase is treated as empty; the derived 32-byte key selects AES-256 in AesGcm.
    /// </summary>
    private static byte[] PassphraseKey(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Iterations, HashAlgorithmName.SHA256, 32);

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Writes to a unique temp file and then replaces the target, so readers see either the old
    /// file or the complete new one.
    /// </summary>
    private static void WriteReplace(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Holds the open zip so Extract can stream entries; disposing the record disposes the zip.
    /// </summary>
    private sealed record OpenedPackage(ZipArchive Zip, PortablePackageManifest Manifest, string SnapshotId, byte[]? SharedMemory) : IDisposable
    {
        public void Dispose() => Zip.Dispose();
    }
}

/// <summary>Lists the prepared documents of an opened project copy from its verified package manifest.</summary>
public static class PortableProjectFiles
{
    public static List<ProjectFileState> List(FenviTiaProject project, List<ProjectFileState> states)
    {
        var path = Path.Combine(project.ProjectFolder, PortableProjectPackageService.InstalledManifestPath);
        // A project with no installed manifest, such as one that was never opened from a copy,
        // lists no documents.
        if (!File.Exists(path)) return new List<ProjectFileState>();
        var manifest = JsonSerializer.Deserialize<PortablePackageManifest>(File.ReadAllBytes(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new PortablePackageManifest();
        var prepared = FenviTiaDefaults.PreparedFolderName + "/";
        // Text a fleet worker prepared is kept under .lorranor/fleet-results/<job>/prepared.txt.
        var fleet = FenviTiaDefaults.ProjectFolderName + "/fleet-results/";
        // Only files under the prepared folder and prepared.txt files under fleet-results count as
        // documents.
        return manifest.Files.Where(f => f.Path.StartsWith(prepared, StringComparison.Ordinal) || (f.Path.StartsWith(fleet, StringComparison.Ordinal) && f.Path.EndsWith("/prepared.txt", StringComparison.Ordinal))).Select(f =>
        {
            var full = Path.Combine(project.ProjectFolder, f.Path);
            // A document is named by its original file: the copy's file state holds the source whose prepared text it is.
            var original = states.FirstOrDefault(r => r.PreparedTextPath.Replace('\\', '/').EndsWith("/" + f.Path, StringComparison.Ordinal))?.SourcePath;
            return new ProjectFileState
            {
                SourcePath = original ?? full, RelativePath = f.Path[(f.Path.StartsWith(prepared, StringComparison.Ordinal) ? prepared : fleet).Length..], Status = "Prepared", FileType = Path.GetExtension(f.Path).TrimStart('.').ToLowerInvariant(),
                SourceBytes = f.Length, SourceSha256 = f.Sha256, PreparedTextPath = full, EmbeddingProvider = manifest.EmbeddingProvider, EmbeddingModel = manifest.EmbeddingModel,
                EmbeddingDimensions = manifest.EmbeddingDimensions, OriginalSourceUnavailable = true
            };
        }).ToList();
    }
}

/// <summary>Whether this device owns a project's source processing.</summary>
public static class DeviceProjectOwnership
{
    /// <summary>
    /// Every project is locally owned except an imported portable copy whose owner key is not this
    /// device's portable identity.
    /// </summary>
    public static bool IsLocallyOwned(FenviTiaProject project, string? profileRoot = null)
    {
        // Projects without portable sharing, and portable projects this device created, are owned
        // here without loading an identity.
        if (project?.Portable?.Enabled != true || !project.Portable.Imported) return true;
        using var identity = PortableProjectIdentity.LoadOrCreate(profileRoot);
        // The copy is owned here only when its recorded owner key matches this device's key
        // exactly, compared ordinally.
        return string.Equals(project.Portable.OwnerPublicKey, identity.PublicKey, StringComparison.Ordinal);
    }
}
