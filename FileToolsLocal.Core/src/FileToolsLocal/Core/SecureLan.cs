/*
 * Protocol constants and enums for the secure LAN feature. MaxFrameBytes is 2,097,152 bytes and
 * DownloadChunkBytes is 196,608, the same size as SecureLanSubmissionStore.MaxChunkBytes. Only
 * LanSubmissionStatus carries a converter.
 */
using System.Security.Claims;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FileToolsLocal.Core;

public static class SecureLanConstants
{
    public const int ProtocolVersion = 1;
    public const int DiscoveryPort = 45830;
    public const int DefaultServicePort = 45831;
    public const string LegacyUnknownInvitationScope = "legacy-scope-unknown";
    public const string MulticastAddress = "239.255.42.99";
    public const int MaxFrameBytes = 2 * 1024 * 1024;
    public const int DownloadChunkBytes = 192 * 1024;
}

public enum LanApprovalMode { EverySession, TrustedUntilRevoked }
public enum InactiveReason { Suspended, Expired, Revoked, TransportAuth }
public enum LanProofFailure { None, MissingNonce, ClockSkew, CertificateNotValid, WeakKey, BadSignature, Malformed }
public enum LanKeyAlgorithm { RsaX509PssSha256, P256EcdsaSha256 }

/// <summary>
/// Newtonsoft.Json writes these as names, so the staging manifest stores text like Pending rather
/// than numbers.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum LanSubmissionStatus { Uploading, Pending, Accepted, Rejected }
