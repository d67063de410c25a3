/*
 * Lets a user review protection findings grouped across a project's documents, preview one group's
 * raw and redacted text, apply or undo keep-visible, protect or defer decisions, and add
 * project-wide protected terms. Every preview and change first recomputes a revision from the
 * current occurrences and review store. A caller whose expected revision no longer matches is
 * refused, so decisions apply only to what the user last saw. Changes run under the project work
 * lock and snapshot the store into a history entry. They then revoke existing redaction receipts,
 * persist the store and queue a full index rebuild.
 */
namespace FileToolsLocal.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class FenviTiaWorkflowService {
    /// <summary>
    /// Builds one inbox group per match group id; the revision returned with it must be passed back
    /// to the preview, apply and undo calls.
    /// </summary>
    public ProtectionReviewInbox GetProtectionReviewInbox(FenviTiaProject project) {
        RequireProject(project);
        var occurrences = ProtectionOccurrences(project);
        var store = ReadProtectionReviewStore(project);
        byte[] key = LocalRedactionReviewEvidence.GetKey(project);
        var groups = new ProtectionReviewInbox {
            Revision = ProtectionRevision(project, occurrences, store),
        };
        foreach (var group in occurrences.GroupBy(static o => o.Match.GroupId)) {
            // Ordering by NeedsReview descending puts a finding that needs review first, so the
            // group's category, reason, preview and source come from such an occurrence whenever
            // the group has one.
            var first = group.OrderByDescending(o => o.Finding.NeedsReview).First();
            // A stored choice counts as reviewed only if it is not DecideLater and its match
            // revision equals the hash of the group's current occurrences; once the group's
            // matches change, the old decision no longer hides it from review.
            bool reviewed = store.Choices.TryGetValue(group.Key, out var choice)
                            && choice.Decision != ProtectionReviewDecision.DecideLater
                            && choice.MatchRevision == MatchRevision(key, group);
            groups.Groups.Add(new ProtectionReviewGroup {
                Id = group.Key,
                Category = first.Finding.Category,
                OccurrenceCount = ProtectionDisplayCount(project, group),
                DocumentCount = group.Select(o => o.State.SourcePath).Distinct(ProjectAssetService.PathComparer).Count(),
                NeedsReview = group.Any(o => o.Finding.NeedsReview) && !reviewed,
                Reason = first.Finding.Reason,
                Preview = first.Match.Value[..Math.Min(160, first.Match.Value.Length)],
                Context = first.Match.Context[..Math.Min(260, first.Match.Context.Length)],
                SourcePath = first.State.SourcePath,
                FindingId = first.Finding.Id,
                IsKeptVisible = group.All(static o => o.IsKept),
                IsReviewed = reviewed,
                HasMixedDecisions = group.Any(static o => o.IsKept) && !group.All(static o => o.IsKept),
            });
        }
        // Groups still needing review come first (true sorts after false, hence descending), then
        // by category and id for a stable order.
        groups.Groups = groups.Groups.OrderByDescending(static g => g.NeedsReview).ThenBy(static g => g.Category).ThenBy(static g => g.Id).ToList();
        // History is shown newest first, and only the most recent entry not yet undone is flagged
        // IsLatest, matching the single entry UndoProtectionReviewAsync accepts.
        var latest = store.History.LastOrDefault(static h => !h.Undone);
        groups.History = store.History.AsEnumerable().Reverse().Select(h => new ProtectionReviewHistory {
            Id = h.Id, AtUtc = h.AtUtc, Description = h.Description, IsLatest = latest?.Id == h.Id
        }).ToList();
        return groups;
    }

    public RedactionReviewArtifact GetProtectionReviewPreview(FenviTiaProject project, string groupId, string revision) {
        RequireProject(project);
        var occurrences = ProtectionOccurrences(project);
        // Refuses to show a preview when the inbox the caller saw is stale.
        if (ProtectionRevision(project, occurrences, ReadProtectionReviewStore(project)) != revision) {
            throw new InvalidOperationException("These findings changed. Refresh the review inbox and try again.");
        }
        // Prefers the group's primary occurrence and falls back to any occurrence of the group;
        // the hash and policy checks on the artifact happen in GetRedactionReviewArtifact.
        var occurrence = occurrences.Where(o => o.Match.GroupId == groupId)
            .OrderByDescending(o => IsPrimaryProtectionOccurrence(project, o))
            .FirstOrDefault() ?? throw new InvalidOperationException("This finding is no longer available.");
        return GetRedactionReviewArtifact(project, occurrence.State.SourcePath, occurrence.Finding.ArtifactRelativePath,
            occurrence.State.SourceSha256, occurrence.State.Redaction.PolicyFingerprint);
    }

    public async Task ApplyProtectionReviewAsync(
        FenviTiaProject project, string expectedRevision, IReadOnlyCollection<string> groupIds,
        ProtectionReviewDecision decision, CancellationToken token = default)
    {
        // The lock is taken before the revision is read, so no other project work can change
        // findings between the check and the write.
        RequireProject(project); using var _ = await FenviTiaProjectWorkLock.AcquireAsync(project, token, _workLeaseRoot).ConfigureAwait(false);
        if (!Enum.IsDefined(decision)) throw new ArgumentOutOfRangeException(nameof(decision));
        var all = ProtectionOccurrences(project);
        var store = ReadProtectionReviewStore(project);
        if (ProtectionRevision(project, all, store) != expectedRevision) {
            throw new InvalidOperationException("These findings changed. Refresh the review inbox and try again.");
        }
        var ids = groupIds.ToHashSet(StringComparer.Ordinal);
        // An empty selection is a no-op: no history entry, store write or rebuild.
        if (ids.Count == 0) return;
        if (ids.Any(id => !all.Any(o => o.Match.GroupId == id))) {
            throw new InvalidOperationException("A finding is no longer available. Refresh the review inbox.");
        }
        var selected = all.Where(o => ids.Contains(o.Match.GroupId)).ToArray();
        // Each source file touched by the selection is rehashed once; if it was edited or removed
        // since it was prepared, the decision is refused rather than applied to findings from
        // older content.
        foreach (var state in selected.Select(static o => o.State).DistinctBy(static s => s.SourcePath)) {
            string source = GetProcessingSourcePath(project, state.SourcePath);
            if (!File.Exists(source) || PDFExtractor.HashUtils.ComputeFileSha256(source) != state.SourceSha256) {
                throw new InvalidOperationException("A document changed. Prepare it again before reviewing these findings.");
            }
        }
        var history = new ProtectionHistoryEntry {
            Id = Guid.NewGuid().ToString("N"), AtUtc = DateTime.UtcNow,
            Description = $"{(decision == ProtectionReviewDecision.KeepVisible ? "Kept visible" : decision == ProtectionReviewDecision.ProtectNow ? "Protected" : "Deferred")} {ids.Count} group(s), {ProtectionDisplayCount(project, selected)} occurrence(s)."
        };
        // Copies of reviews and choices taken before any change become the undo snapshot.
        var beforeReviews = ProtectionCopy(store.Reviews);
        var beforeChoices = ProtectionCopy(store.Choices);
        history.Before = beforeReviews;
        history.ChoicesBefore = beforeChoices;
        foreach (var sourceGroup in selected.GroupBy(o => o.State.SourcePath, ProjectAssetService.PathComparer)) {
            var state = sourceGroup.First().State;
            // An existing private review is reused only when its receipt matches the file's
            // current hash and policy fingerprint; otherwise it is rebuilt from a copy of the
            // current receipt, keeping evidence for already-kept finding ids that the evidence
            // still holds.
            if (!store.Reviews.TryGetValue(state.SourcePath, out var review) || review.Receipt.SourceSha256 != state.SourceSha256 || review.Receipt.PolicyFingerprint != state.Redaction.PolicyFingerprint) {
                review = new LocalRedactionPrivateReview { Receipt = ProtectionCopy(state.Redaction) };
                var evidence = sourceGroup.First().Evidence;
                review.Matches = review.Receipt.IgnoredFindingIds.Where(evidence.Matches.ContainsKey).ToDictionary(id => id, id => evidence.Matches[id]);
            }
            // Kept finding ids live in the receipt's IgnoredFindingIds; KeepVisible adds each
            // occurrence's id with its evidence match, while ProtectNow and DecideLater both
            // remove it so the finding is redacted again.
            var kept = review.Receipt.IgnoredFindingIds.ToHashSet(StringComparer.Ordinal);
            foreach (var occurrence in sourceGroup) {
                if (decision == ProtectionReviewDecision.KeepVisible) {
                    kept.Add(occurrence.Finding.Id);
                    review.Matches[occurrence.Finding.Id] = occurrence.Evidence.Matches[occurrence.Finding.Id];
                } else {
                    kept.Remove(occurrence.Finding.Id);
                    review.Matches.Remove(occurrence.Finding.Id);
                }
            }
            review.Receipt.IgnoredFindingIds = kept.ToList();
            store.Reviews[state.SourcePath] = review;
        }
        byte[] key = LocalRedactionReviewEvidence.GetKey(project);
        // Each group's choice stores a match revision so the inbox can later tell whether the
        // group's occurrences changed.
        foreach (var group in selected.GroupBy(static o => o.Match.GroupId)) {
            store.Choices[group.Key] = new ProtectionChoice {
                Decision = decision, MatchRevision = MatchRevision(key, group)
            };
        }
        store.History.Add(history);
        // History keeps the newest 40 entries; with 45, the first 5 are dropped.
        if (store.History.Count > 40) store.History.RemoveRange(0, store.History.Count - 40);
        // Receipts are revoked before the store is written and the rebuild queued, so outputs
        // built under the old decisions are not treated as current.
        RevokeProtectionReviewOutputs(project);
        WriteProtectionReviewStore(project, store);
        QueueProtectionRebuild(project);
    }

    public async Task UndoProtectionReviewAsync(FenviTiaProject project, string expectedRevision, string historyId, CancellationToken token = default) {
        RequireProject(project); using var _ = await FenviTiaProjectWorkLock.AcquireAsync(project, token, _workLeaseRoot).ConfigureAwait(false);
        var all = ProtectionOccurrences(project);
        var store = ReadProtectionReviewStore(project);
        if (ProtectionRevision(project, all, store) != expectedRevision) {
            throw new InvalidOperationException("These findings changed. Refresh the review inbox and try again.");
        }
        var latest = store.History.LastOrDefault(static h => !h.Undone);
        // Only the latest entry not yet undone can be undone; repeated undo walks back one entry
        // at a time, since each undone entry is skipped on the next lookup.
        if (latest == null || latest.Id != historyId) throw new InvalidOperationException("Undo the latest decision first.");
        store.Reviews = ProtectionCopy(latest.Before);
        store.Choices = ProtectionCopy(latest.ChoicesBefore);
        // The entry stays in history, marked undone, rather than being removed.
        latest.Undone = true;
        RevokeProtectionReviewOutputs(project);
        // Only entries from AddProtectedTextAsync carry ProtectedTermsBefore; for them the terms
        // file, its fingerprint, the saved project and the policy are restored too.
        if (latest.ProtectedTermsBefore != null) {
            LocalRedactionReviewEvidence.Write(LocalRedactionReviewEvidence.ProtectedTermsPath(project), latest.ProtectedTermsBefore);
            project.Redaction.ProtectedTermsFingerprint = LocalRedactionReviewEvidence.ComputeProtectedTermsFingerprint(project, latest.ProtectedTermsBefore);
            _registry.SaveProject(project);
            LocalRedactionProtection.WritePolicy(project);
        }
        WriteProtectionReviewStore(project, store);
        QueueProtectionRebuild(project);
    }

    public async Task AddProtectedTextAsync(FenviTiaProject project, string text, CancellationToken token = default) {
        RequireProject(project);
        // Input is checked before the lock is taken: the trimmed text needs at least 3 characters,
        // the untrimmed text at most 512, and no control characters.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 3 || text.Length > 512 || text.Any(char.IsControl)) {
            throw new InvalidOperationException("Enter between 3 and 512 characters to protect throughout this project.");
        }
        using var _ = await FenviTiaProjectWorkLock.AcquireAsync(project, token, _workLeaseRoot).ConfigureAwait(false);
        if (project.Redaction?.Enabled != true) {
            throw new InvalidOperationException("Turn on sensitive information protection before adding a project rule.");
        }
        var terms = LocalRedactionReviewEvidence.GetProtectedTerms(project).ToList();
        // An exact ordinal duplicate returns without recording history; matching is
        // case-sensitive, so a different casing counts as a new term.
        if (terms.Contains(text, StringComparer.Ordinal)) return;
        if (terms.Count >= 200) throw new InvalidOperationException("This project already has 200 custom protection rules.");
        var store = ReadProtectionReviewStore(project);
        // The history entry records the term list before the addition, which lets
        // UndoProtectionReviewAsync restore it.
        store.History.Add(new ProtectionHistoryEntry {
            Id = Guid.NewGuid().ToString("N"), AtUtc = DateTime.UtcNow,
            Description = "Added a custom protection rule throughout this project.",
            Before = ProtectionCopy(store.Reviews), ChoicesBefore = ProtectionCopy(store.Choices),
            ProtectedTermsBefore = terms.ToList(),
        });
        terms.Add(text); RevokeProtectionReviewOutputs(project);
        LocalRedactionReviewEvidence.Write(LocalRedactionReviewEvidence.ProtectedTermsPath(project), terms);
        // The fingerprint is recomputed from the new term list and saved before the policy is
        // rewritten; the null-forgiving operator relies on the enabled check above.
        project.Redaction!.ProtectedTermsFingerprint = LocalRedactionReviewEvidence.ComputeProtectedTermsFingerprint(project, terms);
        _registry.SaveProject(project);
        LocalRedactionProtection.WritePolicy(project);
        WriteProtectionReviewStore(project, store); QueueProtectionRebuild(project);
    }

    /// <summary>
    /// Deletes the redaction receipt for every artifact of every tracked file in the project, then
    /// marks the redaction index stale.
    /// </summary>
    private void RevokeProtectionReviewOutputs(FenviTiaProject project) {
        foreach (var state in _state.ListFiles(project)) {
            foreach (var path in ArtifactPaths(state)) {
                string receipt = LocalRedactionProtection.GetReceiptPath(project, path);
                if (File.Exists(receipt)) File.Delete(receipt);
            }
        }
        InvalidateStaleRedactionIndex(project, true);
    }

    /// <summary>
    /// Enqueues a project-wide FullRebuild, using the project's retry limit or 5 when automatic
    /// indexing settings are absent.
    /// </summary>
    private void QueueProtectionRebuild(FenviTiaProject project) =>
        new FenviTiaIndexQueueStore(_registry).Enqueue(project, "", "FullRebuild", DateTime.UtcNow,
            project.AutomaticIndexing?.MaxRetryAttempts ?? 5, "", true);
}
