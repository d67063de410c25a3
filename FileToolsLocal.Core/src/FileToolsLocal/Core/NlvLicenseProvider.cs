/*
 * Plain data holders for a license activation outcome, a license check outcome and a locally
 * reported license state; they enforce no rules themselves.
 */
namespace FileToolsLocal.Core;

public sealed class LicenseActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Stays TransportAuth until a caller assigns another reason.
    /// </summary>
    public InactiveReason Reason { get; set; } = InactiveReason.TransportAuth;
    public LicenseStatus Status { get; set; }
    public int MaxTasks { get; set; }
}

public sealed class LicenseCheckResult
{
    public LicenseStatus Status { get; set; }
    public bool UsedOfflineCache { get; set; }
    public DateTime LastVerifiedUtc { get; set; }
    public int MaxTasks { get; set; }
    /// <summary>
    /// Derived from Status alone; UsedOfflineCache does not affect it.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid;
}

public sealed class LocalLicenseStatus
{
    public const string SourceOnline = "online";
    public const string SourceOfflineCache = "offline-cache";
    public const string SourceNone = "none";

    public bool Licensed { get; set; }
    /// <summary>
    /// Expected to hold one of the three constants above; it starts as SourceNone.
    /// </summary>
    public string Source { get; set; } = SourceNone;
    public string Message { get; set; } = "";
}
