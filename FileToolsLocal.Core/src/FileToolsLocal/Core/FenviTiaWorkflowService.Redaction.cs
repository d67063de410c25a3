/*
 * Serves raw and redacted text for a protection finding and stores project redaction settings. The
 * artifact is read only when the file's hash and policy fingerprint still match what the caller
 * reviewed and the redacted output is current. A settings change that alters the policy
 * fingerprint invalidates the index, rescans sources and queues a full rebuild.
 */
namespace FileToolsLocal.Core;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using PDFExtractor;
using Path = System.IO.Path;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Settable asynchronous redaction hook taking text, settings and a cancellation token; it may
    /// be null.
    /// </summary>
    public Func<string, LocalRedactionSettings, CancellationToken, Task<LocalRedactionResult>>? RedactTextAsync { get; set; }

    public RedactionReviewArtifact GetRedactionReviewArtifact(FenviTiaProject project, string sourcePath, string artifactRelativePath, string expectedSourceSha, string expectedPolicyFingerprint) {
        RequireProject(project);
        var state = _state.GetFile(project, sourcePath) ?? throw new InvalidOperationException("This asset is no longer available.");
        // All four checks must hold: the stored source hash and policy fingerprint match the
        // caller's, the current policy still has that fingerprint, and the artifact path belongs
        // to one of the file's findings.
        if (state.SourceSha256 != expectedSourceSha || state.Redaction.PolicyFingerprint != expectedPolicyFingerprint || LocalRedactionProtection.PolicyFingerprint(project) != expectedPolicyFingerprint || !state.Redaction.Findings.Any(f => f.ArtifactRelativePath == artifactRelativePath)) {
            throw new InvalidOperationException("This asset changed. Review the current findings again.");
        }
        // Anything after '#' in the relative path is dropped to get the file path.
        string artifactPath = artifactRelativePath.Split('#')[0];
        // The trailing separator keeps a sibling folder from passing the prefix test, e.g. root
        // C:\p\ does not prefix C:\p2\x; comparison ignores case only on Windows.
        string root = Path.GetFullPath(project.ProjectFolder) + Path.DirectorySeparatorChar;
        string redacted = Path.GetFullPath(Path.Combine(project.ProjectFolder, artifactPath));
        if (!redacted.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || !LocalRedactionProtection.IsCurrentOutput(project, redacted))
        {
            throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
        }
        // The unredacted copy sits under a review folder keyed by the source hash and is refused
        // above 8 MiB (8,388,608 bytes).
        string raw = Path.Combine(project.ProjectFolder, ".lorranor", "redaction-review", expectedSourceSha, artifactPath);
        if (!File.Exists(raw) || new FileInfo(raw).Length > 8 * 1024 * 1024) throw new InvalidOperationException("This preview is unavailable. Prepare the asset again.");
        return new RedactionReviewArtifact {
            RawText = File.ReadAllText(raw, Encoding.UTF8),
            RedactedText = File.ReadAllText(redacted, Encoding.UTF8)
        };
    }

    public LocalRedactionReceipt GetRedactionReview(FenviTiaProject project, string sourcePath) {
        RequireProject(project);
        // Unknown files yield an empty receipt rather than null.
        return _state.GetFile(project, sourcePath)?.Redaction ?? new LocalRedactionReceipt();
    }

    public async Task SaveRedactionSettingsAsync(FenviTiaProject project, LocalRedactionSettings? settings, CancellationToken token = default) {
        RequireProject(project);
        // Enabling protection needs at least one category or a protected term, checked before the
        // lock is taken.
        if (settings?.Enabled == true && !settings.Ssns && !settings.Phones && !settings.Emails && !settings.Secrets && !settings.Accounts && LocalRedactionReviewEvidence.GetProtectedTerms(project).Count == 0)
            throw new LocalRedactionException(LocalRedactionFailureReason.NoCategoriesSelected);
        using var _ = await FenviTiaProjectWorkLock.AcquireAsync(project, token, _workLeaseRoot).ConfigureAwait(false);
        string fingerprintBefore = LocalRedactionProtection.PolicyFingerprint(project);
        // The protected-terms fingerprint carries over from the current settings, so a caller
        // can't change it here; null settings reset to defaults with that fingerprint.
        if (settings != null) settings.ProtectedTermsFingerprint = project.Redaction?.ProtectedTermsFingerprint ?? "";
        project.Redaction = settings ?? new LocalRedactionSettings { ProtectedTermsFingerprint = project.Redaction?.ProtectedTermsFingerprint ?? "" };
        _registry.SaveProject(project);
        LocalRedactionProtection.WritePolicy(project);
        // If the policy fingerprint is unchanged, saving ends here without invalidating or
        // rebuilding.
        if (fingerprintBefore == LocalRedactionProtection.PolicyFingerprint(project)) return;
        InvalidateStaleRedactionIndex(project, true);
        _state.ScanAndUpdate(project, GetSupportedSourceFiles(project, false),
            GetAssetContentPaths(project));
        new FenviTiaIndexQueueStore(_registry).Enqueue(project, "", "FullRebuild", DateTime.UtcNow, project.AutomaticIndexing?.MaxRetryAttempts ?? 5, "", true);
    }
}
