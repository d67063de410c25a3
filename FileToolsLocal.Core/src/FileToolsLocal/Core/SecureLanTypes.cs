using System.Text;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// One request frame. The first request of a session carries the signed device proof
/// (ClientKeyAlgorithm, certificate or public key, ClientNonce, SignatureBase64); the proof
/// signs every other field, so a changed field fails verification.
/// </summary>
public sealed class LanWireRequest
{
    public int Version { get; set; } = SecureLanConstants.ProtocolVersion;
    /// <summary>
    /// Each new request gets 32 lowercase hex digits with no hyphens.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public string Operation { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string InvitationProjectId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public int? ServicePort { get; set; }
    public string NonceBase64 { get; set; } = "";
    public string OwnerNonceBase64 { get; set; } = "";
    public LanKeyAlgorithm ClientKeyAlgorithm { get; set; }
    public string ClientCertificateBase64 { get; set; } = "";
    public string ClientPublicKeyBase64 { get; set; } = "";
    public string ClientNonce { get; set; } = "";
    public string SignatureBase64 { get; set; } = "";
    public string FileId { get; set; } = "";
    public string Query { get; set; } = "";
    public bool CaseSensitive { get; set; }
    /// <summary>
    /// These defaults apply when a client leaves the fields unset: 6 query results, 25,000
    /// characters, 25 search results.
    /// </summary>
    public int TopK { get; set; } = 6;
    public int MaxChars { get; set; } = 25_000;
    public int MaxResults { get; set; } = 25;
    public long Offset { get; set; }
    public bool FullTransfer { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long TotalLength { get; set; }
    public string Sha256 { get; set; } = "";
    public string SubmissionId { get; set; } = "";
    public string DataBase64 { get; set; } = "";
    public string JobJson { get; set; } = "";
}

public sealed class LanWireResponse
{
    public string RequestId { get; set; } = "";
    public bool Ok { get; set; }
    public string ErrorCode { get; set; } = "";
    public string Message { get; set; } = "";
    public string DataJson { get; set; } = "";
    public string NonceBase64 { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

/// <summary>
/// A private invitation: where the owner listens, the certificate it must present and the
/// one-time access code. Encoded as "CBLAN1-" followed by base64url JSON.
/// </summary>
public sealed class LanInvitation
{
    public const string Prefix = "CBLAN1-";
    /// <summary>
    /// Parse rejects any version other than 1, so the two must change together.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Host { get; set; } = "";
    public int Port { get; set; } = SecureLanConstants.DefaultServicePort;
    public string CertificateSha256 { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// Base64url only encodes. The whole JSON, access code included, can be read back from the
    /// text.
    /// </summary>
    public string Encode() => Prefix + SecureLanCrypto.Base64UrlEncode(
        Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.None)));

    /// <summary>
    /// Throws FormatException for anything that is not a complete, unexpired invitation; the
    /// message names expiry when that is the cause.
    /// </summary>
    public static LanInvitation Parse(string text)
    {
        // Null is treated as empty and then fails the prefix check, so the caller gets a
        // FormatException, not an ArgumentNullException.
        var value = (text ?? "").Trim();
        // The length cap is checked before any decoding, which bounds the work done on oversized
        // input.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal) || value.Length > 4096)
            throw new FormatException("The text is not a private invitation.");
        LanInvitation? invitation;
        try
        {
            // Decoding and UTF-8 errors are turned into the same "incomplete" message as JSON
            // errors.
            invitation = JsonConvert.DeserializeObject<LanInvitation>(
                Encoding.UTF8.GetString(SecureLanCrypto.Base64UrlDecode(value[Prefix.Length..])));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            throw new FormatException("The invitation is incomplete.", ex);
        }
        // Properties missing from the JSON keep their initializer values, so an invitation without
        // Version or Port still passes as version 1 on the default port. The hash must be 64 hex
        // digits, either case, which is the 32 bytes of a SHA-256 digest.
        if (invitation is null || invitation.Version != 1 || string.IsNullOrWhiteSpace(invitation.Host)
            || invitation.Port is < 1024 or > 65535 || string.IsNullOrWhiteSpace(invitation.AccessCode)
            || invitation.CertificateSha256.Length != 64 || !invitation.CertificateSha256.All(Uri.IsHexDigit))
            throw new FormatException("The invitation is incomplete.");
        // No expiry means the invitation never expires. An expiry equal to the current time
        // already counts as expired.
        if (invitation.ExpiresAtUtc is { } expires && expires <= DateTime.UtcNow)
            throw new FormatException("The invitation expired.");
        return invitation;
    }
}

/// <summary>
/// What the owner is asked to approve when a device pairs.
/// </summary>
public sealed class LanPairingRequest
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CertificateSha256 { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
    public LanKeyAlgorithm KeyAlgorithm { get; set; }
    public string PublicKeyBase64 { get; set; } = "";
    public string ComparisonCode { get; set; } = "";
    public string InvitationProjectId { get; set; } = "";
    public DateTime? InvitationExpiresAtUtc { get; set; }
    /// <summary>
    /// Any id that is not blank or whitespace counts, with no check that the project exists.
    /// </summary>
    public bool IsProjectInvitation => !string.IsNullOrWhiteSpace(InvitationProjectId);
}

public sealed class LanPairingDecision
{
    /// <summary>
    /// Defaults to false, so a decision that is never filled in refuses the pairing.
    /// </summary>
    public bool Approve { get; set; }
    public LanApprovalMode ApprovalMode { get; set; } = LanApprovalMode.TrustedUntilRevoked;
    public DeviceAccessGrant? DeviceAccessGrant { get; set; }
}

/// <summary>
/// The owner's answer to an approved pairing. Names are camel-case on the wire because the
/// device reads invitationProjectId by its exact name.
/// </summary>
public sealed class LanPairingResult
{
    [JsonProperty("approved")] public bool Approved { get; set; }
    [JsonProperty("nonceBase64")] public string NonceBase64 { get; set; } = "";
    [JsonProperty("deviceId")] public string DeviceId { get; set; } = "";
    [JsonProperty("deviceName")] public string DeviceName { get; set; } = "";
    [JsonProperty("certificateSha256")] public string CertificateSha256 { get; set; } = "";
    /// <summary>
    /// On the wire this is "publicKey", not the PublicKeyBase64 name used by the request types.
    /// </summary>
    [JsonProperty("publicKey")] public string PublicKey { get; set; } = "";
    [JsonProperty("deviceEndpointAccepted")] public bool DeviceEndpointAccepted { get; set; }
    [JsonProperty("invitationProjectId")] public string InvitationProjectId { get; set; } = "";
}

public sealed class LanPairingApproved
{
    public string TargetDeviceId { get; set; } = "";
}

/// <summary>
/// What the owner is asked to approve when a device set to EverySession connects.
/// </summary>
public sealed class LanSessionRequest
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CertificateSha256 { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Operation { get; set; } = "";
    public LanKeyAlgorithm KeyAlgorithm { get; set; }
    public string PublicKeyBase64 { get; set; } = "";
}

public sealed class LanFileEntry
{
    public string FileId { get; set; } = "";
    public string Scope { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Length { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Derived and never sent. For example, "docs/a.PDF" gives ".PDF", with case kept, and a path
    /// without a dot gives "".
    /// </summary>
    [JsonIgnore]
    public string Extension => Path.GetExtension(RelativePath);
}

public sealed class LanQueryResult
{
    public int Rank { get; set; }
    public double Score { get; set; }
    public string Text { get; set; } = "";
    public string FileName { get; set; } = "";
    public int? Page { get; set; }
    public int ChunkIndex { get; set; }
}

public sealed class LanTextFileResult
{
    public string Scope { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Truncated { get; set; }
}

public sealed class LanTextSearchMatch
{
    public string FileId { get; set; } = "";
    public string Scope { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Position { get; set; }
    public string CaseMode { get; set; } = "";
    public string Snippet { get; set; } = "";
}

public sealed class LanTextSearchResponse
{
    public List<LanTextSearchMatch> Results { get; set; } = [];
    public bool Truncated { get; set; }
}

/// <summary>
/// Signed by the owner's certificate over every other field, so a client can trust the paths
/// and hashes it lists.
/// </summary>
public sealed class LanTransferManifest
{
    public string ProjectId { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string OwnerDeviceId { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<LanFileEntry> Files { get; set; } = [];
    public string SignatureBase64 { get; set; } = "";
}

public sealed class LanDownloadChunk
{
    public string FileId { get; set; } = "";
    public long Offset { get; set; }
    public long TotalLength { get; set; }
    public string DataBase64 { get; set; } = "";
    public bool EndOfFile { get; set; }
}

public sealed class LanStagedSubmission
{
    public string SubmissionId { get; set; } = "";
    public string RemoteDeviceId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long TotalLength { get; set; }
    public long ReceivedLength { get; set; }
    public string Sha256 { get; set; } = "";
    public LanSubmissionStatus Status { get; set; }
    public string AcceptedProjectId { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? DecisionAtUtc { get; set; }
}

/// <summary>
/// Derives from InvalidOperationException, so a catch for that type placed earlier also catches
/// this one and its ErrorCode.
/// </summary>
public sealed class LanSubmissionException(string errorCode, string message) : InvalidOperationException(message)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// A project this device may process on the owner, with the grant epoch to pin jobs to.
/// </summary>
public sealed class LanDeviceProjectCapability
{
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string OwnerEpoch { get; set; } = "";
}

public sealed class LanDeviceCapabilities
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool SupportsProcessing { get; set; }
    public string ProcessingScope { get; set; } = "";
    public List<LanDeviceProjectCapability> Projects { get; set; } = [];
    public List<LanMemoryProjectCapability> MemoryProjects { get; set; } = [];
}

public sealed class LanDeviceJobReference
{
    public string JobId { get; set; } = "";
}
