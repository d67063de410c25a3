/*
 * Defines plain settable data classes for LAN sharing: the device's own settings, the devices it
 * trusts, the peers it knows, and how projects are shared and summarised. None of them carries
 * behaviour; other code reads these properties. SecureLanDiscovery.BroadcastAsync, for example,
 * reads Enabled, PairingModeExpiresAtUtc, DeviceName and Port on every pass.
 */
namespace FileToolsLocal.Core;

using Newtonsoft.Json;

public sealed class SecureLanSettings
{
    public bool QuickConnectCode { get; set; }
    public int QuickConnectAttempts { get; set; }
    /// <summary>
    /// Broadcasting happens only while Enabled is true and this time lies in the future. A null
    /// value means pairing mode is off.
    /// </summary>
    public DateTime? PairingModeExpiresAtUtc { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to the machine name. The name is signed into discovery beacons and is used to sort
    /// discovery results.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Same default as LanKnownPeer.Port. Discovery receivers drop beacons that advertise a port
    /// below 1024.
    /// </summary>
    public int Port { get; set; } = 45831;
    public string AccessCodeSalt { get; set; } = "";
    public string AccessCodeHash { get; set; } = "";
    public string QuickConnectSrpSalt { get; set; } = "";
    public string QuickConnectSrpVerifier { get; set; } = "";
    public string QuickConnectTargetDeviceId { get; set; } = "";
    public string QuickConnectTargetFingerprint { get; set; } = "";
    public DateTime? AccessCodeExpiresAtUtc { get; set; }
    /// <summary>
    /// Both lists start out empty when an instance is constructed.
    /// </summary>
    public List<LanTrustedDevice> TrustedDevices { get; set; } = [];
    public List<LanKnownPeer> KnownPeers { get; set; } = [];
    public string PendingInvitationProjectId { get; set; } = "";
    public DateTime? PendingInvitationExpiresAtUtc { get; set; }
}

/// <summary>
/// Describes a device this one has paired with, identified by its id and certificate data.
/// </summary>
public sealed class LanTrustedDevice
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CertificateSha256 { get; set; } = "";
    public string CertificateBase64 { get; set; } = "";
    public string PublicKeyBase64 { get; set; } = "";
    public string InvitationProjectId { get; set; } = "";
    public bool ProjectAccessPending { get; set; }
    public bool PairingCommitPending { get; set; }
    public LanKeyAlgorithm KeyAlgorithm { get; set; }
    public LanApprovalMode ApprovalMode { get; set; }
    /// <summary>
    /// Defaults to the moment the object is constructed unless a value is assigned.
    /// </summary>
    public DateTime PairedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastConnectedUtc { get; set; }
}

/// <summary>
/// Describes a remote device this one can connect to, with its address, port and certificate hash.
/// </summary>
public sealed class LanKnownPeer
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 45831;
    public string CertificateSha256 { get; set; } = "";
    public bool ReverseEndpointRegistered { get; set; }
    public DateTime PairedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// SecureLanClient.PairAsync finishes pairing in one call, so a stored peer is Paired; Pending
    /// with its expiry and challenge id describes a pairing the other computer has yet to approve.
    /// </summary>
    public PairingStatus Status { get; set; } = PairingStatus.Paired;
    /// <summary>
    /// Non-nullable, so it stays DateTime.MinValue when no pending pairing has been recorded.
    /// </summary>
    public DateTime PendingPairingExpiresUtc { get; set; }
    public string PairingChallengeId { get; set; } = "";
}

/// <summary>
/// Paired is the first member and so the enum's default value.
/// </summary>
public enum PairingStatus { Paired, Pending }

public sealed class LanSharedProject
{
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public string ProjectFolder { get; set; } = "";
    public bool IsLocallyOwned { get; set; }
    public bool ExcludePrivateConfiguration { get; set; }
    public LanProjectSharingSettings Sharing { get; set; } = new();
    public string CollectionFolder { get; set; } = "";
    public FileToolsLocalOptions QueryOptions { get; set; } = new();
}

/// <summary>
/// Element type of the list returned by SecureLanClientSession.ListProjectsAsync, including the
/// access flags the peer reports for each project.
/// </summary>
public sealed class LanProjectSummary
{
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool AllowReadOnlyAccess { get; set; }
    public bool AllowIndividualDownloads { get; set; }
    public bool AllowFullProjectTransfer { get; set; }
    public bool HasSourceFiles { get; set; }
    public bool HasProcessedFiles { get; set; }
}
