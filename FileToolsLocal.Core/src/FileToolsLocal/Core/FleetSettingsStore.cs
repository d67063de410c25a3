/*
 * Stores FleetSettings as JSON under a storage root, rejecting links or junctions on each path and
 * limiting permissions to the owner on non-Windows systems. Load returns defaults when no file
 * exists, and otherwise validates what it reads. Update holds a work lock across load, change,
 * validate and write. It issues a new ConsentRevision only when the consent-scope fingerprint
 * differs, issues a new Epoch on each call, and writes through a temp file that is then moved into
 * place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

public sealed class FleetSettingsStore
{
    /// <summary>
    /// Fingerprint serializes with these same options, so changing them (even indentation) changes
    /// every stored fingerprint. Unknown JSON members make deserialization fail instead of being
    /// dropped.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 16, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    public string StorageRoot { get; }
    private string SettingsFile => Path.Combine(StorageRoot, "settings.json");

    public FleetSettingsStore(string? storageRoot = null)
    {
        StorageRoot = ProjectAssetService.NormalizePath(storageRoot ?? Path.Combine(new FenviTiaRegistryService("").AppDataFolder, "fleet"));
        RejectLinks(StorageRoot);
        Directory.CreateDirectory(StorageRoot);
        // Owner-only read, write and execute on the root folder.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(StorageRoot, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public FleetSettings Load()
    {
        RejectLinks(SettingsFile);
        if (!File.Exists(SettingsFile)) return new();
        // An oversized file throws instead of returning defaults, so it is never treated as
        // missing.
        if (new FileInfo(SettingsFile).Length > 65_536) throw new FleetFault("fleet_settings_invalid", "Fleet settings need review; processing is disabled.");
        var value = JsonSerializer.Deserialize<FleetSettings>(File.ReadAllText(SettingsFile), Json) ?? throw new InvalidDataException("Missing fleet settings.");
        Validate(value); return value;
    }

    public void Update(Action<FleetSettings> change)
    {
        // Blocks on the async lock; holding it through the write keeps concurrent updates from
        // overwriting each other's changes.
        using var _ = LockAsync().GetAwaiter().GetResult();
        // Validate runs before the write, so a change that breaks a rule throws and leaves the
        // stored file as it was.
        var value = Load(); var beforeScope = ConsentScope(value); change(value); Validate(value); if (beforeScope != ConsentScope(value)) value.ConsentRevision = Guid.NewGuid().ToString("N"); value.Epoch = Guid.NewGuid().ToString("N"); WriteAtomic(SettingsFile, value);
    }

    private static void Validate(FleetSettings value)
    {
        // MaxStorageBytes must lie between 64 MiB and 16 GiB; worker IDs must be unique under
        // ordinal comparison, at most MaximumWorkers, and each must pass SafeId.
        if (value.SchemaVersion != 1 || !Enum.IsDefined(value.Role) || value.ApprovedWorkerIds == null || value.ApprovedWorkerIds.Count > FleetSettings.MaximumWorkers ||
            value.ApprovedWorkerIds.Distinct(StringComparer.Ordinal).Count() != value.ApprovedWorkerIds.Count || value.ApprovedWorkerIds.Any(id => !SafeId(id)) || value.MaxStorageBytes is < 64L << 20 or > 16L << 30)
            throw new FleetFault("invalid_fleet_settings", "Fleet supports one Coordinator and up to eleven distinct Workers; review resource limits.");
        if (value.Role == FleetRole.Worker && !SafeId(value.CoordinatorDeviceId)) throw new FleetFault("coordinator_required", "Choose the paired Coordinator this Worker accepts work from.");
    }

    internal Task<IDisposable> LockAsync(CancellationToken token = default) => FenviTiaProjectWorkLock.AcquireAsync(new FenviTiaProject { ProjectFolder = Path.Combine(StorageRoot, "fleet-store-lock") }, token);
    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, '-', '.', ':' or '_'; "worker-01" passes, while
    /// "a/b" and "" fail.
    /// </summary>
    internal static bool SafeId(string? value) => !string.IsNullOrEmpty(value) && value.Length <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');
    internal static void WriteAtomic<T>(string path, T value)
    {
        RejectLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temp file gets owner-only permissions before it replaces the target. The finally
        // block removes the temp file only when the move did not happen.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Json)); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static void RejectLinks(string path) => FileSystemPathSafety.RejectRedirectedAncestors(path, "Fleet storage cannot use links or junctions");
    internal static string HashFile(string path) { RejectLinks(path); using var f = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(f)); }
    /// <summary>
    /// Sorting the approved IDs means reordering them leaves the scope unchanged; Epoch,
    /// PauseNewWork and MaxStorageBytes are outside the scope, so changing them keeps
    /// ConsentRevision.
    /// </summary>
    internal static string ConsentScope(FleetSettings value) => Fingerprint(new { value.Role, value.CoordinatorDeviceId, value.ResourcesEnabled, Approved = value.ApprovedWorkerIds.OrderBy(x => x, StringComparer.Ordinal).ToArray() });
    internal static string ConsentEpoch(FleetSettings value) => Fingerprint(new { Scope = ConsentScope(value), value.ConsentRevision });
    internal static string PeerFingerprint(LanTrustedDevice peer) => Fingerprint(new { peer.DeviceId, peer.CertificateSha256, peer.PublicKeyBase64, peer.KeyAlgorithm, peer.PairedAtUtc });
    internal static string Fingerprint(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json))));
    /// <summary>
    /// Case-insensitive so uppercase hex from Convert.ToHexString matches lowercase hex for the
    /// same bytes.
    /// </summary>
    internal static bool HashEquals(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
