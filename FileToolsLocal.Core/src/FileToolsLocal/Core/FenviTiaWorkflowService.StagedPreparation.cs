/*
 * Prepares one file inside a private staging copy of the project when redaction is on, then
 * redacts every artifact produced there in a single combined pass and writes the protected results
 * back under the real project folder. JSON artifacts are split into property-name and scalar-value
 * units, and other artifacts are taken whole. All units are joined with a boundary marker so that
 * finding offsets can be mapped back to each unit. Ignored findings carry over only when a keyed
 * stamp of the same text still matches. Group review choices count only while their match revision
 * agrees, and a keyed private report is written next to the public receipt on the record.
 */
using System.Text;
using System.Diagnostics.CodeAnalysis;
using FileToolsLocal.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Updates record in place: paths move from staging to the project folder and Redaction is
    /// replaced. Cancellation is rethrown as is, and so is a LocalRedactionException whose reason
    /// is not PolicyChanged. Every other failure becomes one generic held-for-review
    /// LocalRedactionException. Deletion of the staging folder is attempted on every exit, and
    /// errors from that deletion are swallowed.
    /// </summary>
    private async Task PrepareOneFileAsync(FenviTiaProject project, string sourcePath, ProcessedFileRecord record, CancellationToken token)
    {
        // A null Redaction counts as disabled, and the core step then runs straight against the
        // real project.
        if (project.Redaction?.Enabled != true)
        {
            await PrepareOneFileCoreAsync(project, sourcePath, record, token).ConfigureAwait(false);
            return;
        }
        var policy = LocalRedactionProtection.PolicyFingerprint(project);
        // A new GUID folder per call means every file found there afterwards was written by this
        // run's core step.
        var staging = Path.Combine(project.ProjectFolder, ".lorranor", "redaction-staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // On Unix the staging folder is limited to its owner before any output is written into it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(staging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The JSON round trip yields a separate project object, so pointing its ProjectFolder at
        // staging leaves the caller's project unchanged.
        var candidate = JsonConvert.DeserializeObject<FenviTiaProject>(JsonConvert.SerializeObject(project))!;
        candidate.ProjectFolder = staging;
        var privateReview = new LocalRedactionPrivateReview();
        var review = new LocalRedactionReceipt();
        try
        {
            var reviewFolder = LocalRedactionReviewEvidence.GetFolder(project);
            // When JSON evidence exists but review.key does not, the reviews of every listed file
            // are invalidated before a key is obtained.
            if (Directory.Exists(reviewFolder) && !File.Exists(Path.Combine(reviewFolder, "review.key")) && Directory.EnumerateFiles(reviewFolder, "*.json").Any())
                foreach (var rebindFile in _state.ListFiles(project)) InvalidateRedactionReviewForMetadataEdit(project, rebindFile.SourcePath);
            byte[] reviewKey;
            // If the key cannot be read, every listed file's review is invalidated and the error
            // goes on to the catch blocks below.
            try { reviewKey = LocalRedactionReviewEvidence.GetKey(project); } catch { foreach (var rebindFile in _state.ListFiles(project)) InvalidateRedactionReviewForMetadataEdit(project, rebindFile.SourcePath); throw; }
            var reviewPath = GetReviewPath(project, record.SourcePath);
            if (File.Exists(reviewPath)) privateReview = JsonConvert.DeserializeObject<LocalRedactionPrivateReview>(File.ReadAllText(reviewPath)) ?? new();
            // The central review store takes precedence over the per-file review file.
            var projectReviews = ReadProtectionReviewStore(project); if (projectReviews.Reviews.TryGetValue(record.SourcePath, out var centralReview)) privateReview = centralReview;
            review = privateReview.Receipt ?? new LocalRedactionReceipt();
            // A review made for other source bytes or another policy is dropped, so none of its
            // ignored findings carry over.
            if (review.PolicyFingerprint != policy || review.SourceSha256 != record.SourceSha256) { privateReview = new(); review = new LocalRedactionReceipt(); }
            var report = new LocalRedactionPrivateEvidence { SourceSha256 = record.SourceSha256, PolicyFingerprint = policy };
            // IgnoredFindingIds starts from the old review and is recomputed from the engine's
            // findings further down.
            var evidence = new LocalRedactionReceipt { PolicyFingerprint = policy, SourceSha256 = record.SourceSha256, ScannedAtUtc = DateTime.UtcNow, IgnoredFindingIds = review.IgnoredFindingIds.ToList() };
            // Core preparation runs against the staging copy, so all of its outputs land in the
            // staging folder.
            await PrepareOneFileCoreAsync(candidate, sourcePath, record, token).ConfigureAwait(false);
            var artifacts = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToArray();
            var protectedContents = new Dictionary<string, string>(ProjectAssetService.PathComparer);
            var jsonArtifacts = new Dictionary<string, JToken>(ProjectAssetService.PathComparer);
            var units = new List<(string Path, string Rel, string Text, JValue? Token, string Context)>();
            var propertyNames = new Dictionary<JProperty, JValue>();
            // Ordinal ordering keeps the unit order, and so the combined text, the same from run
            // to run.
            foreach (var artifact in artifacts.OrderBy(path => path, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(staging, artifact).Replace('\\', '/');
                // Staging paths inside the text are rewritten to the project folder, so redaction
                // and stamps see the final paths.
                var raw = (await File.ReadAllTextAsync(artifact, Encoding.UTF8, token).ConfigureAwait(false)).Replace(staging, project.ProjectFolder, StringComparison.Ordinal);
                // An unredacted preview copy goes under redaction-review/<source hash>/<relative
                // path>, limited to the current user.
                var preview = Path.Combine(project.ProjectFolder, ".lorranor", "redaction-review", record.SourceSha256, relative); Directory.CreateDirectory(Path.GetDirectoryName(preview)!); if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.GetDirectoryName(preview)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); await File.WriteAllTextAsync(preview, raw, new UTF8Encoding(false), token).ConfigureAwait(false); SecureFilePermissions.TryRestrictToCurrentUser(preview);
                if (Path.GetExtension(artifact).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    var json = JToken.Parse(raw);
                    jsonArtifacts[artifact] = json;
                    // Each property name becomes its own unit through a detached JValue, whose
                    // redacted text is applied later by the rename loop. The unit key hashes the
                    // JSON path, so a property at path a.b in out.json gets the key
                    // out.json#key-<sha256 hex of "a.b">.
                    foreach (var property in ((json as JContainer)?.DescendantsAndSelf() ?? [json]).OfType<JProperty>().ToArray())
                    {
                        var nameValue = new JValue(property.Name); propertyNames[property] = nameValue;
                        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(property.Path))).ToLowerInvariant();
                        units.Add((artifact, relative + "#key-" + id, property.Name, nameValue, ""));
                    }
                    // Only string, integer and float scalars are scanned; booleans and nulls are
                    // never sent for redaction.
                    foreach (var value in ((json as JContainer)?.DescendantsAndSelf() ?? [json]).OfType<JValue>().Where(v => v.Type is JTokenType.String or JTokenType.Integer or JTokenType.Float).ToArray())
                    {
                        // String values are also rewritten in the tree itself, so unredacted JSON
                        // output carries the final paths too.
                        var text = value.Type == JTokenType.String ? (string)value.Value! : value.ToString(System.Globalization.CultureInfo.InvariantCulture); text = text.Replace(staging, project.ProjectFolder, StringComparison.Ordinal); if (value.Type == JTokenType.String) value.Value = text;
                        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value.Path))).ToLowerInvariant();
                        units.Add((artifact, relative + "#value-" + id, text, value, RedactionContext(value)));
                    }
                }
                else units.Add((artifact, relative, raw, null, ""));
            }
            // A unit that already contains the boundary would split into extra pieces and break
            // the mapping of pieces to units.
            if (units.Any(unit => unit.Text.Contains("\n\nCBREDACTIONARTIFACTBOUNDARY\n\n", StringComparison.Ordinal))) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
            // Each unit adds its context prefix followed by its text, and the boundary sits
            // between units.
            var combined = string.Join("\n\nCBREDACTIONARTIFACTBOUNDARY\n\n", units.Select(unit => unit.Context + unit.Text));
            var currentContents = units.ToDictionary(unit => unit.Rel, unit => unit.Text, StringComparer.Ordinal);
            var skipped = new HashSet<string>(StringComparer.Ordinal);
            // A previously ignored finding is skipped only when its stored stamp still matches the
            // text now at the same place in the same artifact. Out-of-range or missing entries are
            // passed over and detected again.
            // Findings the stored review kept visible.
            bool IsHalfFinding(LocalRedactionArtifactFinding finding) => review.IgnoredFindingIds.Contains(finding.Id, StringComparer.Ordinal);
            foreach (var half in review.Findings.Where(IsHalfFinding))
            {
                // The long addition keeps Start plus Length from overflowing int. A finding with
                // no stored match, an unknown artifact or a range outside the current text is
                // passed over.
                if (!privateReview.Matches.TryGetValue(half.Id, out var expected) || !currentContents.TryGetValue(half.ArtifactRelativePath, out var currentContent) || half.Start < 0 || half.Length < 0 || half.Start + (long)half.Length > currentContent.Length) continue;
                var stamp = LocalRedactionReviewEvidence.Stamp(reviewKey, record.SourceSha256, policy, half.ArtifactRelativePath, half.Start, half.Length, currentContent.Substring(half.Start, half.Length));
                if (LocalRedactionReviewEvidence.Matches(expected, stamp)) skipped.Add(half.DetectorFindingId);
            }
            LocalRedactionResult redacted;
            // The injected delegate receives neither the skipped set nor the protected terms.
            if (RedactTextAsync != null)
                redacted = await RedactTextAsync(combined, project.Redaction!, token).ConfigureAwait(false);
            else
                redacted = await new LocalRedactionEngine().RedactAsync(combined, project.Redaction!, skipped, LocalRedactionReviewEvidence.GetProtectedTerms(project), token).ConfigureAwait(false);
            var pieces = redacted.Text.Split("\n\nCBREDACTIONARTIFACTBOUNDARY\n\n", StringSplitOptions.None);
            // If redaction removed or added a boundary, the pieces can no longer be matched one to
            // one with units.
            if (pieces.Length != units.Count) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
            // offset is where the current unit begins in the combined text as it was before
            // redaction, and finding Start values are read in those coordinates.
            var offset = 0;
            for (var index = 0; index < units.Count; index++)
            {
                var unit = units[index];
                if (unit.Token != null)
                {
                    var restored = RemoveRedactionContext(pieces[index], unit.Context);
                    // A numeric token is only overwritten when redaction changed its text, and it
                    // then holds the redacted string.
                    if (unit.Token.Type == JTokenType.String || restored != unit.Text) unit.Token.Value = restored;
                }
                else protectedContents[unit.Path] = pieces[index];
                // A finding belongs to this unit when it starts inside the unit's own text.
                bool IsFinding(LocalRedactionFinding finding) =>
                    finding.Start - offset - unit.Context.Length >= 0 && finding.Start - offset - unit.Context.Length < unit.Text.Length;
                foreach (var finding in redacted.Findings.Where(IsFinding))
                {
                    // The stored finding id hashes the unit key with the engine's id, so the same
                    // engine id in two units gives two entries.
                    var detector = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(unit.Rel + ":" + finding.Id))).ToLowerInvariant();
                    // If a unit begins at offset 41 with an empty context and a finding starts at
                    // 50, localStart is 9. A length that runs past the unit's text aborts the run.
                    var localStart = finding.Start - offset - unit.Context.Length; if (finding.Length > unit.Text.Length - localStart) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
                    report.Matches[detector] = LocalRedactionReviewEvidence.Stamp(reviewKey, record.SourceSha256, policy, unit.Rel, localStart, finding.Length, unit.Text.Substring(localStart, finding.Length));
                    // The group stamp uses only the category and the raw value, so equal values
                    // match across files. For a 100-character text with localStart 10 and length
                    // 5, the context window runs from 0 to 70.
                    var rawValue = unit.Text.Substring(localStart, finding.Length); report.Groups[detector] = new LocalProtectionMatch { GroupId = LocalRedactionReviewEvidence.Stamp(reviewKey, "", "", finding.Category, 0, 0, rawValue), Value = rawValue, Context = unit.Text.Substring(Math.Max(0, localStart - 55), Math.Min(unit.Text.Length, localStart + finding.Length + 55) - Math.Max(0, localStart - 55)) };
                    evidence.Findings.Add(new LocalRedactionArtifactFinding { Id = detector, DetectorFindingId = finding.Id, ArtifactRelativePath = unit.Rel, Category = finding.Category, RuleId = finding.RuleId, Placeholder = finding.Placeholder, Start = localStart, Length = finding.Length, IsIgnored = finding.IsIgnored, NeedsReview = finding.NeedsReview, Confidence = finding.Confidence, Reason = finding.Reason });
                }
                // The boundary is 31 characters long, so a unit with an empty context and 10
                // characters of text moves offset from 0 to 41.
                offset += unit.Context.Length + unit.Text.Length + "\n\nCBREDACTIONARTIFACTBOUNDARY\n\n".Length;
            }
            // Deepest properties are renamed first, so inner renames are in place before their
            // parent property is rebuilt around its value.
            foreach (var pair in propertyNames.OrderByDescending(pair => pair.Key.Ancestors().Count()))
                if (pair.Key.Name != (string)pair.Value.Value!) pair.Key.Replace(new JProperty((string)pair.Value.Value!, pair.Key.Value));
            // Serializing the JSON trees after the renames picks up both the redacted values and
            // the redacted names.
            foreach (var artifact in jsonArtifacts) protectedContents[artifact.Key] = artifact.Value.ToString(Formatting.Indented);
            // If the project's policy changed during the run, the outputs are not written, and the
            // error is wrapped as the generic held-for-review failure.
            if (LocalRedactionProtection.PolicyFingerprint(project) != policy) throw new InvalidOperationException("Sensitive-information protection needs to finish processing this asset before it can be used.");
            // The ignored list now comes from the engine's IsIgnored flags rather than from the
            // old review.
            evidence.IgnoredFindingIds = evidence.Findings.Where(finding => finding.IsIgnored).Select(finding => finding.Id).ToList();
            foreach (var group in evidence.Findings.GroupBy(finding => report.Groups[finding.Id].GroupId))
            {
                // A stored choice applies only when it is not DecideLater.
                if (projectReviews.Choices.TryGetValue(group.Key, out var choice) && choice.Decision != ProtectionReviewDecision.DecideLater)
                {
                    var stateForRevision = new ProjectFileState { SourcePath = record.SourcePath, SourceSha256 = record.SourceSha256 };
                    var occurrences = ProtectionOccurrences(project).Where(item => item.Match.GroupId == group.Key).ToList();
                    occurrences.AddRange(group.Select(finding => new ProtectionOccurrence(stateForRevision, finding, report, report.Groups[finding.Id])));
                    // The revision is computed over this group's existing project occurrences plus
                    // this file's new ones; if it differs from the stored one, findings stay
                    // unreviewed.
                    if (choice.MatchRevision == MatchRevision(reviewKey, occurrences)) foreach (var finding in group) finding.IsReviewed = true;
                }
            }
            record.Redaction = evidence;
            // Every JSON artifact except a .manifest file receives the receipt under
            // _local_redaction, and JObject.Parse requires its root to be an object.
            foreach (var artifact in artifacts.Where(path => Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase) && !Path.GetFileNameWithoutExtension(path).EndsWith(".manifest", StringComparison.Ordinal)))
            {
                var root = JObject.Parse(protectedContents[artifact]);
                root["_local_redaction"] = JObject.FromObject(evidence);
                protectedContents[artifact] = root.ToString(Formatting.Indented);
            }
            foreach (var item in protectedContents)
            {
                var destination = Path.Combine(project.ProjectFolder, Path.GetRelativePath(staging, item.Key));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Writing to a temp file and then moving it over the destination means the
                // destination is replaced in one step. The finally block removes the temp file if
                // the write or the move failed.
                var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { await File.WriteAllTextAsync(temp, item.Value, new UTF8Encoding(false), token).ConfigureAwait(false); File.Move(temp, destination, true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // Paths written in staging are taken over at the same place under the project folder.
            string Adopt(string path) => string.IsNullOrWhiteSpace(path) || !IsPathInside(staging, path)
                ? path
                : Path.Combine(project.ProjectFolder, Path.GetRelativePath(staging, path));
            record.PreparedTextPath = Adopt(record.PreparedTextPath);
            record.MarkdownPath = Adopt(record.MarkdownPath);
            record.MetadataJsonPath = Adopt(record.MetadataJsonPath);
            record.OcrTextPath = Adopt(record.OcrTextPath);
            record.OcrJsonPath = Adopt(record.OcrJsonPath);
            // The metadata is read back after the overwrite, so the record holds the redacted JSON
            // with its embedded receipt.
            if (File.Exists(record.MetadataJsonPath)) record.ExtractedMetadataJson = await File.ReadAllTextAsync(record.MetadataJsonPath, Encoding.UTF8, token).ConfigureAwait(false);
            // The receipt stamp covers the full metadata text under the source hash and policy, so
            // later edits to that text no longer match.
            report.ReceiptStamp = LocalRedactionReviewEvidence.Stamp(reviewKey, record.SourceSha256, policy, "public-receipt", 0, record.ExtractedMetadataJson.Length, record.ExtractedMetadataJson);
            LocalRedactionReviewEvidence.Write(LocalRedactionReviewEvidence.GetPath(project, record.SourcePath), report);
            // Each output is recorded under its adopted path in the project folder, together with
            // this run's finding count.
            foreach (var artifact in artifacts)
                LocalRedactionProtection.RecordOutput(project, Adopt(artifact), evidence.FindingCount);
        }
        catch (OperationCanceledException) { throw; }
        catch (LocalRedactionException ex) when (ex.Reason != LocalRedactionFailure.PolicyChanged) { throw; }
        catch (Exception) { throw new LocalRedactionException("Local redaction could not finish. This asset is held for review; its original is unchanged."); }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }
    /// <summary>
    /// Holds one semaphore per path, with keys compared by the project's path comparer.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> VectorFileLocks = new(ProjectAssetService.PathComparer);

    /// <summary>
    /// JSON state kept so a workflow step on assets can be undone: per-path file states, a vector
    /// backup path with its hash, vector records and artifact text.
    /// </summary>
    [SuppressMessage("Design", "CA1812:Avoid uninstantiated internal classes", Justification = "Private JSON state record loaded by the workflow service.")]
    private sealed class AssetWorkflowUndo
    {
        public Dictionary<string, ProjectFileState> Files { get; set; } = new(ProjectAssetService.PathComparer);
        public string? VectorBackupRelativePath { get; set; }
        public string? VectorBackupSha256 { get; set; }
        public List<JObject> Vectors { get; set; } = [];
        /// <summary>
        /// Keys use the project path comparer, the same as Files.
        /// </summary>
        public Dictionary<string, string> Artifacts { get; set; } = new(ProjectAssetService.PathComparer);
    }


    /// <summary>
    /// JSON record tying a job and attempt to the hashes of its input and result.
    /// </summary>
    [SuppressMessage("Design", "CA1812:Avoid uninstantiated internal classes", Justification = "Private JSON state record loaded by the workflow service.")]
    private sealed class FleetAcceptedReceipt
    {
        public string JobId { get; set; } = "";
        public string AttemptId { get; set; } = "";
        public string InputHash { get; set; } = "";
        public string ResultHash { get; set; } = "";
    }

    /// <summary>
    /// Public shape of the review inbox: the current revision, the grouped findings and the history
    /// entries.
    /// </summary>
    public sealed class ProtectionReviewInbox
    {
        public string Revision { get; set; } = "";
        public List<ProtectionReviewGroup> Groups { get; set; } = [];
        public List<ProtectionReviewHistory> History { get; set; } = [];
    }

    /// <summary>
    /// One group of findings that share a group id, with counts, flags and a preview for display.
    /// </summary>
    public sealed class ProtectionReviewGroup
    {
        public string Id { get; set; } = "";
        public string Category { get; set; } = "";
        public string Reason { get; set; } = "";
        /// <summary>
        /// OccurrenceCount counts findings, while DocumentCount counts the distinct documents they
        /// appear in.
        /// </summary>
        public int OccurrenceCount { get; set; }
        public int DocumentCount { get; set; }
        public bool NeedsReview { get; set; }
        public bool IsKeptVisible { get; set; }
        public bool IsReviewed { get; set; }
        /// <summary>
        /// Set when the group's occurrences do not all share one decision.
        /// </summary>
        public bool HasMixedDecisions { get; set; }
        public string Preview { get; set; } = "";
        public string Context { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string FindingId { get; set; } = "";
    }

    /// <summary>
    /// One entry in the review history; CanUndo and IsLatest drive the undo choices offered.
    /// </summary>
    public sealed class ProtectionReviewHistory
    {
        public string Id { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime AtUtc { get; set; }
        public bool CanUndo { get; set; }
        public bool IsLatest { get; set; }
    }

    /// <summary>
    /// A stored decision for a finding group. Preparation marks the group's findings reviewed only
    /// when MatchRevision equals the revision computed from the current occurrences.
    /// </summary>
    private sealed class ProtectionChoice
    {
        public ProtectionReviewDecision Decision { get; set; }
        public string MatchRevision { get; set; } = "";
    }

    private sealed partial class ProtectionHistoryEntry
    {
        public DateTime AtUtc { get; set; }
        public bool Undone { get; set; }
        /// <summary>
        /// The protected terms as they stood before this entry, kept as null when the entry did not
        /// change them.
        /// </summary>
        public List<string>? ProtectedTermsBefore { get; set; }
    }
}
