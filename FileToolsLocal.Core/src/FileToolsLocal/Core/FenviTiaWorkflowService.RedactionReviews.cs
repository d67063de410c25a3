/*
 * Records which redaction findings a user chose to ignore for one source asset, and redacts chunk
 * metadata before it is indexed. A save runs under the project work lease and is rejected unless
 * the asset hash, the policy fingerprint and the private scan evidence all still match what the
 * caller reviewed. Saving a review or editing metadata deletes per-artifact receipts and the local
 * chunk index, then queues a full index rebuild. Metadata strings and property names are redacted
 * in one batched call, split back apart by a boundary marker and cached by input text. Source
 * paths are reduced to a hashed key, which is used both in chunk metadata and as the review file
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFExtractor;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    public async System.Threading.Tasks.Task SaveRedactionReviewAsync(FenviTiaProject project, string sourcePath, string expectedSourceSha, string expectedPolicyFingerprint, IReadOnlyCollection<string> ignoredFindingIds, System.Threading.CancellationToken token = default)
    {
        RequireProject(project);
        using var leaseRoot = await FenviTiaProjectWorkLock.AcquireAsync(project, token, _workLeaseRoot).ConfigureAwait(false);
        var file = _state.GetFile(project, sourcePath) ?? throw new InvalidOperationException("This asset is no longer available.");
        var current = file.Redaction;
        // The expected fingerprint is checked against the stored receipt and also against one
        // recomputed from the current project settings, so a policy change made after the scan
        // also rejects the save.
        if (project.Redaction?.Enabled != true || file.SourceSha256 != expectedSourceSha || current.SourceSha256 != expectedSourceSha || current.PolicyFingerprint != expectedPolicyFingerprint || expectedPolicyFingerprint != LocalRedactionProtection.PolicyFingerprint(project))
        {
            throw new InvalidOperationException("This asset or its protection settings changed. Review the current findings again.");
        }

        var known = current.Findings.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        // A null list clears all ignores; duplicate ids collapse into the set.
        var ignored = ignoredFindingIds?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        // Each ignored id must still be one of the receipt's findings; an empty set passes.
        if (ignored.Any(id => !known.Contains(id)))
        {
            throw new InvalidOperationException("A finding is no longer available. Review the current findings again.");
        }
        // The private evidence file must exist, because File.ReadAllText throws when it is
        // missing; a JSON "null" yields empty evidence, which then fails the checks below.
        var privateEvidence = JsonConvert.DeserializeObject<LocalRedactionPrivateEvidence>(File.ReadAllText(LocalRedactionReviewEvidence.GetPath(project, sourcePath))) ?? new();
        if (!File.Exists(Path.Combine(LocalRedactionReviewEvidence.GetFolder(project), "review.key"))) throw new InvalidOperationException("These findings need to be scanned again before a review decision can be saved.");
        // The stamp covers the whole extracted metadata JSON (offset 0, full length), so the
        // comparison is tied to the metadata text as it is now.
        var expectedReceiptStamp = LocalRedactionReviewEvidence.Stamp(LocalRedactionReviewEvidence.GetKey(project), expectedSourceSha, expectedPolicyFingerprint, "public-receipt", 0, file.ExtractedMetadataJson.Length, file.ExtractedMetadataJson);
        // Each ignored id also needs a stored match in the private evidence, because that match is
        // copied into the private review below.
        if (privateEvidence.SourceSha256 != expectedSourceSha || privateEvidence.PolicyFingerprint != expectedPolicyFingerprint || !LocalRedactionReviewEvidence.Matches(privateEvidence.ReceiptStamp, expectedReceiptStamp) || ignored.Any(id => !privateEvidence.Matches.ContainsKey(id)))
        {
            throw new InvalidOperationException("These findings need to be scanned again before a review decision can be saved.");
        }
        var reviews = ReadProtectionReviewStore(project);
        // The store is rewritten only when this asset actually had an entry.
        if (reviews.Reviews.Remove(sourcePath)) WriteProtectionReviewStore(project, reviews);
        current.IgnoredFindingIds = ignored.ToList();
        // The receipt object itself is changed before being written; the private review keeps
        // matches for the ignored ids only.
        LocalRedactionReviewEvidence.Write(GetReviewPath(project, sourcePath), new LocalRedactionPrivateReview { Receipt = current, Matches = ignored.ToDictionary(id => id, id => privateEvidence.Matches[id], StringComparer.Ordinal) });
        foreach (var path in ArtifactPaths(file))
        {
            var receiptPath = LocalRedactionProtection.GetReceiptPath(project, path);
            if (File.Exists(receiptPath)) File.Delete(receiptPath);
        }
        InvalidateStaleRedactionIndex(project, force: true);
        // An empty path with "FullRebuild" queues the whole project, with 5 retries when automatic
        // indexing has no setting.
        new FenviTiaIndexQueueStore(_registry).Enqueue(project, "", "FullRebuild", DateTime.UtcNow, project.AutomaticIndexing?.MaxRetryAttempts ?? 5, "", true);
    }

    /// <summary>
    /// Deleting the private evidence makes a later SaveRedactionReviewAsync fail on the file read
    /// until the asset is scanned again.
    /// </summary>
    private void InvalidateRedactionReviewForMetadataEdit(FenviTiaProject project, string sourcePath)
    {
        if (project.Redaction?.Enabled != true) return;
        var reviewPath = GetReviewPath(project, sourcePath);
        if (File.Exists(reviewPath)) File.Delete(reviewPath);
        var privateReviewPath = LocalRedactionReviewEvidence.GetPath(project, sourcePath);
        if (File.Exists(privateReviewPath)) File.Delete(privateReviewPath);
        var state = _state.GetFile(project, sourcePath);
        if (state is not null)
        {
            foreach (var path in ArtifactPaths(state))
            {
                var receiptPath = LocalRedactionProtection.GetReceiptPath(project, path);
                if (File.Exists(receiptPath)) File.Delete(receiptPath);
            }
        }
        InvalidateStaleRedactionIndex(project, force: true);
        new FenviTiaIndexQueueStore(_registry).Enqueue(project, "", "FullRebuild", DateTime.UtcNow, project.AutomaticIndexing?.MaxRetryAttempts ?? 5, "", true);
    }

    /// <summary>
    /// The result is "asset:" followed by 64 lowercase hex characters of the SHA-256 of the UTF-8
    /// path.
    /// </summary>
    private static string ProtectedSourceKey(string sourcePath) => "asset:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourcePath))).ToLowerInvariant();
    private async System.Threading.Tasks.Task ProtectChunkMetadataAsync(FenviTiaProject project, PDFExtractor.ChunkRecord record, string sourcePath, Dictionary<string, string> cache, System.Threading.CancellationToken token)
    {
        if (project.Redaction?.Enabled != true) return;
        var metadata = JObject.FromObject(record.metadata);
        // Both rewritten keys are in the structural set, so their values are not sent to
        // redaction; source_path is set afterwards so the hashed key reaches the record unchanged.
        metadata["prepared_llm_path"] = LocalRedactionProtection.GetArtifactIdentity(project, record.metadata.prepared_llm_path);
        await ProtectJsonStringsAsync(project, metadata, cache, token).ConfigureAwait(false);
        metadata["source_path"] = ProtectedSourceKey(sourcePath);
        record.metadata = metadata.ToObject<PDFExtractor.Metadata>()!;
    }

    private static string RedactionContext(JValue value)
    {
        // Uses the nearest enclosing property, so items in an array under "tags" get "tags = ".
        // Replacing '=' and line breaks keeps the appended " = " as the first delimiter in the
        // text.
        var key = ((JToken)value).Ancestors().OfType<JProperty>().FirstOrDefault()?.Name;
        return string.IsNullOrEmpty(key) ? "" : key.Replace('=', '_').Replace('\r', '_').Replace('\n', '_') + " = ";
    }

    private static string RemoveRedactionContext(string scanned, string context)
    {
        if (context.Length == 0) return scanned;
        // Example: "title = Jane Doe" redacts to "title = [NAME]", which returns "[NAME]". If
        // redaction removed the delimiter, the asset is treated as unfinished.
        var delimiter = scanned.IndexOf(" = ", StringComparison.Ordinal);
        if (delimiter < 0) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
        return scanned[(delimiter + 3)..];
    }

    private async System.Threading.Tasks.Task ProtectJsonStringsAsync(FenviTiaProject project, JObject metadata, Dictionary<string, string> cache, System.Threading.CancellationToken token)
    {
        // Only these values skip redaction; their property names are still sent with the rest.
        var structural = new HashSet<string>(StringComparer.Ordinal) { "hash_sha256", "doc_id", "created_at", "prepared_llm_path", "source_path" };
        var values = metadata.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String && !structural.Contains((v.Parent as JProperty)?.Name ?? "")).Select(value => (value, Context: RedactionContext(value), Text: (string)value.Value!)).ToArray();
        var properties = metadata.Descendants().OfType<JProperty>().ToArray();
        // Value keys include their context and property keys are bare names, so the same text
        // under different properties is redacted separately.
        var missing = values.Select(v => v.Context + v.Text).Concat(properties.Select(p => p.Name)).Where(text => !cache.ContainsKey(text)).Distinct(StringComparer.Ordinal).ToArray();
        if (missing.Length > 0)
        {
            // Text that already contains the boundary would split into extra parts and shift every
            // later result.
            if (missing.Any(text => text.Contains("\n\nCBREDACTIONMETADATABOUNDARY\n\n", StringComparison.Ordinal))) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
            var batch = string.Join("\n\nCBREDACTIONMETADATABOUNDARY\n\n", missing);
            // The RedactTextAsync hook, when set, replaces the local engine.
            var redacted = RedactTextAsync is null
                ? await new LocalRedactionEngine().RedactAsync(batch, project.Redaction!, new HashSet<string>(StringComparer.Ordinal), LocalRedactionReviewEvidence.GetProtectedTerms(project), token).ConfigureAwait(false)
                : await RedactTextAsync(batch, project.Redaction!, token).ConfigureAwait(false);
            var redactedParts = redacted.Text.Split("\n\nCBREDACTIONMETADATABOUNDARY\n\n");
            // A changed part count means results cannot be matched back to their inputs.
            if (redactedParts.Length != missing.Length) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
            for (var i = 0; i < missing.Length; i++) cache[missing[i]] = redactedParts[i];
        }
        // Values are written back before any property is renamed, while the collected JValue
        // references are still in the tree.
        foreach (var item in values) item.value.Value = RemoveRedactionContext(cache[item.Context + item.Text], item.Context);
        // Deepest properties are handled first, so inner renames are already done when an outer
        // property is rebuilt around its value.
        foreach (var property in properties.OrderByDescending(p => ((JToken)p).Ancestors().Count()))
        {
            if (property.Name == cache[property.Name]) continue;
            property.Replace(new JProperty(cache[property.Name], property.Value));
        }
    }

    /// <summary>
    /// Paths that are empty or whitespace are left out.
    /// </summary>
    private static IEnumerable<string> ArtifactPaths(ProjectFileState state) => new[] { state.PreparedTextPath, state.MarkdownPath, state.MetadataJsonPath, state.OcrTextPath, state.OcrJsonPath }.Where(p => !string.IsNullOrWhiteSpace(p));
    private static string GetReviewPath(FenviTiaProject project, string sourcePath)
    {
        // The "asset:" prefix is removed, so the file is named with the 64 hex characters.
        var key = ProtectedSourceKey(sourcePath)[(ProtectedSourceKey(sourcePath).IndexOf(':') + 1)..];
        return Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, "redaction-reviews", key + ".json");
    }
    private static void InvalidateStaleRedactionIndex(FenviTiaProject project, bool force = false)
    {
        // Without force, the index is kept when redaction is off or the index is already current.
        if (!force && (project.Redaction?.Enabled != true || LocalRedactionProtection.IsCurrentIndex(project))) return;
        var path = Path.Combine(GetLocalVectorFolder(project), "chunks.local.jsonl");
        if (File.Exists(path)) File.Delete(path);
        var receipt = LocalRedactionProtection.GetReceiptPath(project, path);
        if (File.Exists(receipt)) File.Delete(receipt);
    }
}
