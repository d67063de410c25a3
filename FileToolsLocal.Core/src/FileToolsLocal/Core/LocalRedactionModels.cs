/*
 * Data shapes for local redaction: the settings and the fingerprint derived from them, what one
 * scan returns, the exception carrying a failure reason, and a receipt that records findings per
 * artifact and sums up their state for display.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileToolsLocal.Core;

public sealed class LocalRedactionSettings
{
    /// <summary>
    /// Part of the fingerprint; the engine's category check does not read this flag.
    /// </summary>
    public bool Enabled { get; set; }
    public bool Ssns { get; set; } = true;
    public bool Phones { get; set; } = true;
    public bool Emails { get; set; } = true;
    public bool Secrets { get; set; } = true;
    public bool Accounts { get; set; } = true;
    /// <summary>
    /// Stands for the protected-term list inside the fingerprint, so changing the terms changes the
    /// policy value without listing them.
    /// </summary>
    public string ProtectedTermsFingerprint { get; set; } = "";
    /// <summary>
    /// Recomputed on every read as lowercase SHA-256 hex of a text naming each setting, so any flag
    /// or term change gives a different value; it is left out of JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes($"local-redaction-v4;gitleaks=8.30.1-stdlib-v1;phone=9.0.41;enabled={Enabled};ssn={Ssns};phone={Phones};email={Emails};secret={Secrets};accounts={Accounts};private-rules={ProtectedTermsFingerprint}"))).ToLowerInvariant();
}

public sealed class LocalRedactionFinding
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public int Start { get; set; }
    public int Length { get; set; }
    public string Confidence { get; set; } = "high";
    public string Reason { get; set; } = "";
    public bool IsIgnored { get; set; }
    public bool NeedsReview { get; set; }
}

public sealed class LocalRedactionResult
{
    public string Text { get; set; } = "";
    public string PolicyFingerprint { get; set; } = "";
    public IReadOnlyList<LocalRedactionFinding> Findings { get; set; } = Array.Empty<LocalRedactionFinding>();
    /// <summary>
    /// Counts only findings that were replaced; ignored ones stay in Findings.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int AppliedCount => Findings.Count(f => !f.IsIgnored);
}

public sealed class LocalRedactionException(string message) : Exception(message)
{
    /// <summary>
    /// Only NoCategoriesSelected has its own message; every other reason shares one generic
    /// message, so callers must tell them apart by Reason.
    /// </summary>
    public LocalRedactionException(LocalRedactionFailureReason reason) : this(reason == LocalRedactionFailureReason.NoCategoriesSelected
        ? "Choose at least one kind of sensitive information to protect, or add text you want protected."
        : "Sensitive-information protection needs to finish processing this asset before it can be used.")
        => Reason = reason;

    public LocalRedactionFailureReason Reason { get; }
}

public sealed class LocalRedactionReceipt
{
    public string PolicyFingerprint { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public DateTime ScannedAtUtc { get; set; }
    public List<LocalRedactionArtifactFinding> Findings { get; set; } = [];
    public int FindingCount => Findings.Count(f => !f.IsIgnored);
    /// <summary>
    /// Findings that are ignored or already reviewed no longer count.
    /// </summary>
    public int NeedsReviewCount => Findings.Count(f => !f.IsIgnored && !f.IsReviewed && f.NeedsReview);
    public List<string> IgnoredFindingIds { get; set; } = [];
    /// <summary>
    /// Checked in order: an empty or 'disabled' fingerprint gives Off, then open review items, then
    /// applied findings; findings that are all ignored give Reviewed, so a single ignored finding
    /// reads Reviewed.
    /// </summary>
    public string Status => string.IsNullOrEmpty(PolicyFingerprint) || PolicyFingerprint == "disabled" ? "Off" : NeedsReviewCount > 0 ? "Needs review" : FindingCount > 0 ? "Redacted" : Findings.Count > 0 ? "Reviewed" : "No matches found";
}

public sealed class LocalRedactionArtifactFinding
{
    public string Id { get; set; } = "";
    public string DetectorFindingId { get; set; } = "";
    public string ArtifactRelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public int Start { get; set; }
    public int Length { get; set; }
    public string Confidence { get; set; } = "high";
    public string Reason { get; set; } = "";
    public bool IsIgnored { get; set; }
    public bool IsReviewed { get; set; }
    public bool NeedsReview { get; set; }
}
