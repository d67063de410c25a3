/*
 * Tracks whether each redacted output, and the local vector index, was produced under the current
 * redaction policy. It does this with one JSON receipt per artifact, named by a hash of the
 * artifact's project-relative identity. A receipt records the policy fingerprint, the artifact
 * identity and the file's SHA-256, and a check passes only while all three still match. The policy
 * fingerprint folds in an HMAC over a private protected-terms list, so editing that list
 * invalidates every receipt. Private evidence, including a random 32-byte key, lives in a folder
 * narrowed to the current user, and JSON is written through a temp file and then moved into place.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFExtractor;

namespace FileToolsLocal.Core;

public static class LocalRedactionProtection
{
    /// <summary>
    /// Used as the message for every failure raised in this document, so callers see one uniform
    /// message instead of the underlying cause.
    /// </summary>
    public const string SafeHoldMessage = "Sensitive-information protection needs to finish processing this asset before it can be used.";
    /// <summary>
    /// Returns "disabled" when redaction is off or unset. With no protected terms it returns the
    /// settings fingerprint as is; otherwise it hashes it together with the terms fingerprint. This
    /// call can throw LocalRedactionException when the terms file disagrees with the stored
    /// fingerprint.
    /// </summary>
    public static string PolicyFingerprint(FenviTiaProject project)
    {
        if (project.Redaction?.Enabled != true) return "disabled";
        var terms = LocalRedactionReviewEvidence.GetProtectedTermsFingerprint(project);
        return string.IsNullOrEmpty(terms) ? project.Redaction.Fingerprint :
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project.Redaction.Fingerprint + ";private-rules=" + terms))).ToLowerInvariant();
    }
    public static string GetReceiptPath(FenviTiaProject project, string path)
    {
        // The file name is 64 lowercase hex characters, so it never shows the artifact's name, and
        // the same identity always maps to the same receipt.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GetArtifactIdentity(project, path)))).ToLowerInvariant();
        return Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, "redaction-receipts", id + ".json");
    }
    /// <summary>
    /// Forward slashes keep the identity the same across platforms; for example, project /p and
    /// path /p/out/a.md give "out/a.md".
    /// </summary>
    public static string GetArtifactIdentity(FenviTiaProject project, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(project.ProjectFolder),
            Path.GetFullPath(path)).Replace('\\', '/');
        // A ".." prefix means the path leaves the project folder; a rooted result comes back when
        // the two paths share no common root.
        if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            var vectorFolder = project.Publish?.LocalVectorFolder;
            // The configured vector chunks file is the only outside path accepted, and it gets a
            // fixed identity.
            if (!string.IsNullOrWhiteSpace(vectorFolder) && ProjectAssetService.PathComparer.Equals(
                Path.GetFullPath(path), Path.GetFullPath(Path.Combine(vectorFolder, "chunks.local.jsonl"))))
                return "vectors/chunks.local.jsonl";
            throw new InvalidOperationException(SafeHoldMessage);
        }
        return relative;
    }
    public static void WritePolicy(FenviTiaProject project)
    {
        // A null settings object is serialized as defaults, while PolicyFingerprint still sees no
        // settings and records "disabled".
        var settings = project.Redaction ?? new();
        var path = Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, "redaction-policy.json");
        WriteAtomic(path, new { Enabled = settings.Enabled, PolicyFingerprint = PolicyFingerprint(project), Settings = settings });
    }
    public static bool IsCurrentOutput(FenviTiaProject project, string path)
    {
        // With redaction off every output counts as current.
        if (project.Redaction?.Enabled != true) return true;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        // Any failure here gives false: a missing receipt, bad JSON, a path outside the project,
        // or a terms mismatch.
        try
        {
            var o = JObject.Parse(File.ReadAllText(GetReceiptPath(project, path), Encoding.UTF8));
            // The hash is compared ignoring case; the fingerprint and identity must match exactly.
            return (string)o["PolicyFingerprint"] == PolicyFingerprint(project) &&
                string.Equals((string)o["Path"], GetArtifactIdentity(project, path), StringComparison.Ordinal) &&
                string.Equals((string)o["Sha256"], HashUtils.ComputeFileSha256(path), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    public static bool IsCurrentPreparation(FenviTiaProject project, ProjectFileState state)
    {
        // With redaction off, a preparation is current unless its metadata carries a receipt with
        // a real fingerprint. Output prepared under redaction is therefore reported stale;
        // metadata that cannot be parsed counts as current.
        if (PolicyFingerprint(project) == "disabled")
        {
            try
            {
                var receipt = JObject.Parse(state.ExtractedMetadataJson ?? "{}")["_local_redaction"]?
                    ["PolicyFingerprint"];
                return string.IsNullOrEmpty((string?)receipt) || (string?)receipt == "disabled";
            }
            catch { return true; }
        }
        // Empty path slots are dropped, and at least one output must remain, so a state with no
        // outputs is never current.
        var paths = new[] { state.PreparedTextPath, state.MarkdownPath, state.MetadataJsonPath, state.OcrTextPath, state.OcrJsonPath }
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        // The redaction's recorded source hash must equal the state's source hash, so a changed
        // source fails even if its outputs still have receipts.
        return state.Redaction.SourceSha256 == state.SourceSha256 && paths.Length > 0 && paths.All(p => IsCurrentOutput(project, p!));
    }
    public static void RequireCurrentOutput(FenviTiaProject project, string path)
    {
        if (!IsCurrentOutput(project, path)) throw new InvalidOperationException(SafeHoldMessage);
    }
    public static bool IsCurrentIndex(FenviTiaProject project)
    {
        if (project.Redaction?.Enabled != true) return true;
        // The default folder is "vectors" under the project, which resolves to the identity
        // "vectors/chunks.local.jsonl".
        var vectorFolder = string.IsNullOrWhiteSpace(project.Publish?.LocalVectorFolder)
            ? Path.Combine(project.ProjectFolder, "vectors") : project.Publish.LocalVectorFolder;
        return IsCurrentOutput(project, Path.Combine(vectorFolder, "chunks.local.jsonl"));
    }
    public static void RequireCurrentIndex(FenviTiaProject project)
    { if (!IsCurrentIndex(project)) throw new InvalidOperationException(SafeHoldMessage); }
    /// <summary>
    /// Same check as RequireCurrentIndex under another name.
    /// </summary>
    public static void EnsureCurrent(FenviTiaProject project) => RequireCurrentIndex(project);
    public static bool IsCurrent(FenviTiaProject project) => IsCurrentIndex(project);
    public static void RecordOutput(FenviTiaProject project, string path, int findingCount)
    {
        // Does nothing when redaction is off or the file is missing, so no receipt exists and
        // IsCurrentOutput later returns false.
        if (project.Redaction?.Enabled != true || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // Call this only after the file's final bytes are written, because any later change breaks
        // the hash match. ScannedAtUtc and FindingCount are stored but never checked by
        // IsCurrentOutput.
        var receipt = new
        {
            PolicyFingerprint = PolicyFingerprint(project),
            Path = GetArtifactIdentity(project, path),
            Sha256 = HashUtils.ComputeFileSha256(path),
            ScannedAtUtc = DateTime.UtcNow,
            FindingCount = findingCount
        };
        WriteAtomic(GetReceiptPath(project, path), receipt);
    }
    internal static void WriteAtomic(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name in the same folder keeps concurrent writers apart and keeps the move
        // inside one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented), new UTF8Encoding(false));
            // Permissions are narrowed before the move so the target never appears with wider
            // access, and again after it.
            SecureFilePermissions.TryRestrictToCurrentUser(temp);
            File.Move(temp, path, overwrite: true);
            SecureFilePermissions.TryRestrictToCurrentUser(path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>
/// Ordinal dictionaries make key lookups case-sensitive and independent of culture.
/// </summary>
internal sealed class LocalRedactionPrivateEvidence
{
    public string SourceSha256 { get; set; } = "";
    public string PolicyFingerprint { get; set; } = "";
    public string ReceiptStamp { get; set; } = "";
    public Dictionary<string, string> Matches { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, LocalProtectionMatch> Groups { get; set; } = new(StringComparer.Ordinal);
}

internal sealed class LocalRedactionPrivateReview
{
    public LocalRedactionReceipt Receipt { get; set; } = new();
    public Dictionary<string, string> Matches { get; set; } = new(StringComparer.Ordinal);
}

internal sealed class LocalProtectionMatch
{
    public string GroupId { get; set; } = "";
    public string Value { get; set; } = "";
    public string Context { get; set; } = "";
}

/// <summary>
/// Manages the private review folder, the protected-terms list and the HMAC key behind its stamps.
/// </summary>
internal static class LocalRedactionReviewEvidence
{
    internal static string GetFolder(FenviTiaProject project)
        => Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, "redaction-review-private");
    /// <summary>
    /// Hashes the path string exactly as given, so two spellings of the same file map to different
    /// evidence files.
    /// </summary>
    internal static string GetPath(FenviTiaProject project, string sourcePath)
        => Path.Combine(GetFolder(project), Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(sourcePath))).ToLowerInvariant() + ".json");
    internal static string ProtectedTermsPath(FenviTiaProject project)
        => Path.Combine(GetFolder(project), "protected-terms.json");
    /// <summary>
    /// A missing file gives no terms, and a JSON null gives an empty list.
    /// </summary>
    static IReadOnlyCollection<string> ReadProtectedTerms(FenviTiaProject project)
        => File.Exists(ProtectedTermsPath(project))
            ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(
                ProtectedTermsPath(project))) ?? [] : Array.Empty<string>();
    /// <summary>
    /// Returns the terms only when their computed fingerprint equals the one stored in settings; an
    /// empty list matches an empty or absent stored value. Read and parse errors are turned into
    /// LocalRedactionException, while that exception itself passes through unchanged.
    /// </summary>
    internal static IReadOnlyCollection<string> GetProtectedTerms(FenviTiaProject project)
    {
        try
        {
            var terms = ReadProtectedTerms(project);
            if ((project.Redaction?.ProtectedTermsFingerprint ?? "") !=
                ComputeProtectedTermsFingerprint(project, terms))
                throw new LocalRedactionException(LocalRedactionProtection.SafeHoldMessage);
            return terms;
        }
        catch (LocalRedactionException) { throw; }
        catch { throw new LocalRedactionException(LocalRedactionProtection.SafeHoldMessage); }
    }
    internal static string ComputeProtectedTermsFingerprint(
        FenviTiaProject project, IReadOnlyCollection<string> terms)
        => terms.Count == 0 ? "" : Stamp(GetKey(project), "", "", "private-protection-rules", 0, 0,
            JsonConvert.SerializeObject(terms));
    internal static string GetProtectedTermsFingerprint(FenviTiaProject project)
    {
        var terms = GetProtectedTerms(project);
        return ComputeProtectedTermsFingerprint(project, terms);
    }
    internal static byte[] GetKey(FenviTiaProject project)
    {
        var folder = GetFolder(project);
        Directory.CreateDirectory(folder);
        Restrict(folder, true);
        var path = Path.Combine(folder, "review.key");
        // CreateNew lets only one caller create the key; a loser whose IOException finds the file
        // already present goes on to read the winner's key.
        if (!File.Exists(path))
        {
            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var bytes = RandomNumberGenerator.GetBytes(32);
                stream.Write(bytes);
                // Flushing to disk makes the key durable before it is read back.
                stream.Flush(true);
            }
            catch (IOException) when (File.Exists(path)) { }
        }
        Restrict(path, false);
        var key = File.ReadAllBytes(path);
        // A key of any length other than 32 bytes blocks all stamping instead of being
        // regenerated.
        return key.Length == 32 ? key :
            throw new LocalRedactionException(LocalRedactionProtection.SafeHoldMessage);
    }
    internal static string Stamp(byte[] key, string sourceSha, string policy, string location,
        int start, int length, string matchedValue)
    {
        // Serializing the fields as one JSON array keeps their boundaries apart; for example,
        // ("ab","c") and ("a","bc") give different stamps.
        var context = JsonConvert.SerializeObject(new object[]
        { sourceSha, policy, location, start, length, matchedValue });
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(context))).ToLowerInvariant();
    }
    internal static bool Matches(string expected, string actual)
    {
        // Compares decoded bytes in fixed time, so hex case does not matter. Invalid hex or
        // unequal lengths give false.
        try { return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual)); }
        catch { return false; }
    }
    internal static void Write(string path, object value)
    {
        var folder = Path.GetDirectoryName(path)!;
        // The folder is restricted before the file is written into it.
        Directory.CreateDirectory(folder); Restrict(folder, true);
        LocalRedactionProtection.WriteAtomic(path, value);
        Restrict(path, false);
    }
    static void Restrict(string path, bool directory)
    {
        // Unix gets mode 0700 for directories and 0600 for files.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, directory
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
        else
        {
            // On Windows the ACL is replaced outright: inherited rules are dropped and only the
            // current user keeps full control.
            var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User ??
                throw new LocalRedactionException(LocalRedactionProtection.SafeHoldMessage);
            if (directory)
            {
                var existingOwner = new System.IO.DirectoryInfo(path).GetAccessControl(
                    System.Security.AccessControl.AccessControlSections.Owner)
                    .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
                var security = new System.Security.AccessControl.DirectorySecurity();
                if (!owner.Equals(existingOwner)) security.SetOwner(owner);
                security.SetAccessRuleProtection(true, false);
                // The directory rule inherits to subfolders and files, so files created inside
                // start out user-only.
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(owner,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                new System.IO.DirectoryInfo(path).SetAccessControl(security);
            }
            else
            {
                var existingOwner = new System.IO.FileInfo(path).GetAccessControl(
                    System.Security.AccessControl.AccessControlSections.Owner)
                    .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
                var security = new System.Security.AccessControl.FileSecurity();
                if (!owner.Equals(existingOwner)) security.SetOwner(owner);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(owner,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                new System.IO.FileInfo(path).SetAccessControl(security);
            }
        }
    }
}
