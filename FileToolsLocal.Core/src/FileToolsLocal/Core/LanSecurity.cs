/*
 * Holds the LAN permission settings stored for one paired device, along with the allow-or-deny
 * result of checking them; both types only carry values.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace FileToolsLocal.Core;

public sealed class DeviceAccessGrant
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// A new grant starts enabled, while every other permission flag starts false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool DataAccess { get; set; }
    public bool AllowProcessing { get; set; }
    public bool MemoryRead { get; set; }
    public bool MemoryContribute { get; set; }
    public bool AllOwnedProjects { get; set; }
    /// <summary>
    /// Both project ID lists start empty rather than null.
    /// </summary>
    public List<string> IncludedProjectIds { get; set; } = [];
    public List<string> ExcludedProjectIds { get; set; } = [];
    public string Epoch { get; set; } = "";
    public string CertificateSha256 { get; set; } = "";
    public string PublicKeyBase64 { get; set; } = "";
    public LanKeyAlgorithm KeyAlgorithm { get; set; }
    public DateTime PairedAtUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

public sealed record DeviceAccessDecision(bool Allowed, string Epoch, string ReasonCode, string Reason);
