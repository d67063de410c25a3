/*
 * Holds the private data behind protection review: per-path reviews and choices, history
 * snapshots, single finding occurrences, and a raw/redacted text pair.
 */
namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    private sealed partial class ProtectionHistoryEntry
    {
        public string Id { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Holds reviews and choices as they stood before the described change.
        /// </summary>
        public Dictionary<string, LocalRedactionPrivateReview> Before { get; set; } = new();
        public Dictionary<string, ProtectionChoice> ChoicesBefore { get; set; } = new();
    }

    private sealed class ProtectionReviewStore
    {
        public Dictionary<string, LocalRedactionPrivateReview> Reviews { get; set; } = new(ProjectAssetService.PathComparer);
        /// <summary>
        /// Choice keys compare ordinally, so keys that differ only in case are distinct.
        /// </summary>
        public Dictionary<string, ProtectionChoice> Choices { get; set; } = new(StringComparer.Ordinal);
        public List<ProtectionHistoryEntry> History { get; set; } = [];
    }

    /// <summary>
    /// IsKept also checks the file state's ignored ID list with ordinal matching, so a finding
    /// counts as kept even when its own flag is false.
    /// </summary>
    private sealed record ProtectionOccurrence(
        ProjectFileState State,
        LocalRedactionArtifactFinding Finding,
        LocalRedactionPrivateEvidence Evidence,
        LocalProtectionMatch Match)
    {
        /// <summary>A finding is kept visible when the receipt lists it as ignored.</summary>
        public bool IsKept => Finding.IsIgnored || State.Redaction.IgnoredFindingIds.Contains(Finding.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Pairs the text before redaction with its redacted form.
    /// </summary>
    public sealed class RedactionReviewArtifact
    {
        public string RawText { get; set; } = "";
        public string RedactedText { get; set; } = "";
    }
}
