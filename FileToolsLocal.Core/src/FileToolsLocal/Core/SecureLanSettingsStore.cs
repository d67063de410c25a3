using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Keeps SecureLanSettings in settings.json inside Folder (by default the "secure-lan" folder
/// under the app-data folder) and appends audit events to audit.jsonl beside it. Update runs
/// load, change and save under one cross-process lock.
/// </summary>
public sealed class SecureLanSettingsStore
{
    private const long MaxAuditBytes = 4L * 1024 * 1024;
    private static readonly object AuditGate = new();
    public string Folder { get; }
    private string SettingsPath => Path.Combine(Folder, "settings.json");
    private string AuditPath => Path.Combine(Folder, "audit.jsonl");

    public SecureLanSettingsStore(string? folder = null)
    {
        Folder = Path.GetFullPath(string.IsNullOrWhiteSpace(folder)
            ? Path.Combine(new FenviTiaRegistryService("").AppDataFolder, "secure-lan")
            : folder);
        FileSystemPathSafety.RejectRedirectedAncestors(Folder, "Secure sharing settings cannot use links");
        Directory.CreateDirectory(Folder);
        SecureFilePermissions.TryRestrictToCurrentUser(Folder);
    }

    public SecureLanSettings Load()
    {
        if (!File.Exists(SettingsPath) && !File.Exists(SettingsPath + ".bak")) return new SecureLanSettings();
        return AtomicJsonFile.ReadWithRecovery<SecureLanSettings>(SettingsPath) ?? new SecureLanSettings();
    }

    public void Save(SecureLanSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using var _ = AtomicJsonFile.AcquireLock(SettingsPath);
        Write(settings);
    }

    /// <summary>
    /// An exception thrown by change leaves the stored settings as they were. Returns the
    /// settings as saved.
    /// </summary>
    public SecureLanSettings Update(Action<SecureLanSettings> change)
    {
        using var _ = AtomicJsonFile.AcquireLock(SettingsPath);
        var settings = Load();
        change(settings);
        Write(settings);
        return settings;
    }

    public void Audit(string eventName, bool success, string deviceId = "", string projectId = "", string detail = "")
    {
        var line = JsonConvert.SerializeObject(new
        {
            atUtc = DateTime.UtcNow,
            eventName,
            success,
            deviceId,
            projectId,
            detail = detail?.Length > 1000 ? detail[..1000] : detail ?? ""
        }, Formatting.None);
        lock (AuditGate)
        {
            try
            {
                // One older file is kept, so the audit trail stays bounded at about twice the limit.
                if (File.Exists(AuditPath) && new FileInfo(AuditPath).Length > MaxAuditBytes)
                    File.Move(AuditPath, AuditPath + ".1", true);
                File.AppendAllText(AuditPath, line + Environment.NewLine);
                SecureFilePermissions.TryRestrictToCurrentUser(AuditPath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Installs a new access code: its salted hash, the expiry (which also bounds the pairing
    /// window) and, for quick connect, the SRP verifier of the six-digit code. A new code clears
    /// the failure count and any earlier quick-connect target.
    /// </summary>
    public static void ConfigureAccessCode(SecureLanSettings settings, string code, DateTime? expiresAtUtc, bool quickConnect)
    {
        ArgumentNullException.ThrowIfNull(settings);
        (settings.AccessCodeSalt, settings.AccessCodeHash) = SecureLanCrypto.HashAccessCode(code, checkStrength: false);
        (settings.QuickConnectSrpSalt, settings.QuickConnectSrpVerifier) = quickConnect
            ? QuickConnectPake.CreateVerifier(code)
            : ("", "");
        settings.QuickConnectCode = quickConnect;
        settings.QuickConnectAttempts = 0;
        settings.QuickConnectTargetDeviceId = "";
        settings.QuickConnectTargetFingerprint = "";
        settings.AccessCodeExpiresAtUtc = expiresAtUtc;
        settings.PairingModeExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// Installs code (a fresh one when null) into settings, saves them and returns the code.
    /// </summary>
    public string SetAccessCode(SecureLanSettings settings, string? code, DateTime? expiresAtUtc, bool quickConnect)
    {
        code ??= SecureLanCrypto.GenerateAccessCode();
        ConfigureAccessCode(settings, code, expiresAtUtc, quickConnect);
        Save(settings);
        return code;
    }

    private void Write(SecureLanSettings settings)
    {
        AtomicJsonFile.Write(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        SecureFilePermissions.TryRestrictToCurrentUser(SettingsPath);
    }
}
