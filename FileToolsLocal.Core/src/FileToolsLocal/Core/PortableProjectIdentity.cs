using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// This device's portable signing identity: an RSA key pair kept in a private profile folder outside
/// every project (by default &lt;app data&gt;/portable-profile). The public key is shared as base64
/// SubjectPublicKeyInfo; the device id is its SHA-256 fingerprint.
/// </summary>
public sealed class PortableProjectIdentity : IPortableSnapshotSigner, IDisposable
{
    private const string IdentityFileName = "identity.json";
    private const string KeyPurpose = "portable-identity";
    private readonly RSA key;

    private PortableProjectIdentity(string profileRoot, RSA key, StoredIdentity stored)
    {
        ProfileRoot = profileRoot; this.key = key;
        PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        DeviceId = Fingerprint(PublicKey);
        HumanProfileId = stored.HumanProfileId; MachineId = stored.MachineId; HumanLabel = stored.HumanLabel;
    }

    public string ProfileRoot { get; }
    public string PublicKey { get; }
    public string DeviceId { get; }
    public string OwnerId => DeviceId;
    public string HumanProfileId { get; }
    public string MachineId { get; }
    public string HumanLabel { get; private set; }

    public static string DefaultProfileRoot => Path.Combine(FenviTiaRegistryService.GetAppDataFolder(), "portable-profile");

    /// <summary>Loads the identity from the profile root, creating a new key pair on first use.</summary>
    public static PortableProjectIdentity LoadOrCreate(string? profileRoot = null)
    {
        var root = Path.GetFullPath(string.IsNullOrWhiteSpace(profileRoot) ? DefaultProfileRoot : profileRoot);
        EnsurePrivateProfileDirectory(root);
        var path = Path.Combine(root, IdentityFileName);
        if (!File.Exists(path))
        {
            var rsa = RSA.Create(3072);
            var stored = new StoredIdentity
            {
                HumanProfileId = Guid.NewGuid().ToString("N"), MachineId = Guid.NewGuid().ToString("N"), HumanLabel = Environment.UserName,
                PrivateKey = ProtectedLocalData.Protect(Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()), KeyPurpose)
            };
            // A second process creating the identity at the same moment loses the CreateNew race
            // and loads the winner's key below.
            try { WritePrivateProfileNew(path, JsonSerializer.SerializeToUtf8Bytes(stored)); return new PortableProjectIdentity(root, rsa, stored); }
            catch (IOException) when (File.Exists(path)) { rsa.Dispose(); }
        }
        ProtectExistingPrivateProfileFile(path);
        var loaded = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Portable identity is unreadable.");
        var key = RSA.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(ProtectedLocalData.Unprotect(loaded.PrivateKey, KeyPurpose)), out _);
        return new PortableProjectIdentity(root, key, loaded);
    }

    public void SetHumanLabel(string name)
    {
        var label = (name ?? "").Trim();
        if (label.Length is < 1 or > 120) throw new ArgumentException("Enter a name of 1 to 120 characters.");
        var path = Path.Combine(ProfileRoot, IdentityFileName);
        var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Portable identity is unreadable.");
        stored.HumanLabel = label;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { WritePrivateProfileNew(temp, JsonSerializer.SerializeToUtf8Bytes(stored)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        HumanLabel = label;
    }

    public byte[] Sign(byte[] payload) => key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    public byte[] Decrypt(byte[] cipher) => key.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256);

    public static bool Verify(string publicKey, byte[] payload, byte[] signature)
    {
        try
        {
            using var rsa = ImportPublic(publicKey);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { return false; }
    }

    public static byte[] EncryptFor(string publicKey, byte[] plain)
    {
        using var rsa = ImportPublic(publicKey);
        return rsa.Encrypt(plain, RSAEncryptionPadding.OaepSHA256);
    }

    /// <summary>Lowercase SHA-256 hex of the public key bytes; throws for a key that does not import.</summary>
    public static string Fingerprint(string publicKey)
    {
        using var rsa = ImportPublic(publicKey);
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKey))).ToLowerInvariant();
    }

    public static void EnsurePrivateProfileDirectory(string path)
    {
        FileSystemPathSafety.RejectRedirectedAncestors(path, "Private profile folders cannot use symbolic links");
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
        else Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        SecureFilePermissions.TryRestrictToCurrentUser(path);
    }

    /// <summary>Creates a new owner-only file; throws IOException when the file already exists.</summary>
    public static void WritePrivateProfileNew(string path, byte[] bytes)
    {
        EnsurePrivateProfileDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        WriteNewFile(path, bytes);
    }

    public static void ProtectExistingPrivateProfileFile(string path)
    {
        if (new FileInfo(path).LinkTarget != null) throw new InvalidDataException("Private profile files cannot be symbolic links.");
        SecureFilePermissions.TryRestrictToCurrentUser(path);
    }

    /// <summary>Creates a new owner-only record file in project or transport storage.</summary>
    public static void WriteSecretNew(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        WriteNewFile(path, bytes);
    }

    public void Dispose() => key.Dispose();

    private static void WriteNewFile(string path, byte[] bytes)
    {
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        stream.Write(bytes);
        stream.Flush(true);
    }

    private static RSA ImportPublic(string publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey)) throw new CryptographicException("Portable public key is missing.");
        var rsa = RSA.Create();
        try { rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _); return rsa; }
        catch { rsa.Dispose(); throw; }
    }

    private sealed class StoredIdentity
    {
        public string HumanProfileId { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string HumanLabel { get; set; } = "";
        public ProtectedDataPayload PrivateKey { get; set; } = new();
    }
}
