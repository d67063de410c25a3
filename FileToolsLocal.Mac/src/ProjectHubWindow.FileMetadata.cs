/*
 * Builds the plain-text panels of the project hub window that describe a project's files: an OCR
 * hint naming scanned PDFs and images that may need text reading, a run history timeline, and a
 * per-file summary with editable document details. The OCR hint and the timeline both start from
 * the project's file states, which TryListProjectFiles turns into an empty collection when listing
 * throws. Document details go one way on load, where stored user metadata JSON is flattened and
 * matched against several alias keys to fill text boxes. On save they go the other way: text boxes
 * are gathered under fixed keys, serialized, handed to the workflow, and the file status is
 * refreshed. Extracted metadata is read with Newtonsoft.Json, while user metadata is read with
 * System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using FileToolsLocal.Core;
using Newtonsoft.Json.Linq;
using Velopack;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Callers that already hold the file list can pass it to skip a second listing. With null, the
    /// states are fetched here, and a listing failure shows up as the empty-list hint.
    /// </summary>
    private void UpdateRunOcrSuggestion(IReadOnlyCollection<ProjectFileState>? knownStates = null)
    {
        if (_currentProject is null)
        {
            _runOcrSuggestionText.Text = "OCR check: select or scan a project to see scanned PDFs and photos that may need OCR.";
            return;
        }

        IReadOnlyCollection<ProjectFileState> states = knownStates ?? TryListProjectFiles(_currentProject);
        _runOcrSuggestionText.Text = BuildRunOcrSuggestion(_currentProject, states);
    }

    /// <summary>
    /// The message depends on three checks in order: no states at all, then no flagged files, then
    /// which OCR action applies. Example: 5 flagged files with OCR enabled and a runtime present
    /// give "OCR suggested: 5 file(s) ..." followed by the first three names and ", +2 more".
    /// </summary>
    private string BuildRunOcrSuggestion(FenviTiaProject project, IReadOnlyCollection<ProjectFileState> states)
    {
        if (states.Count == 0)
            return "OCR check: scan file status or run 1. Prepare. Scanned PDFs and photos that need OCR will be called out here.";

        var suggestedStates = GetOcrSuggestedStates(project, states).ToList();
        // Completed files are counted over all states, not only flagged ones, and the count
        // appears only in the nothing-flagged message.
        int completedCount = states.Count(state => string.Equals(state.OcrStatus, "Completed", StringComparison.OrdinalIgnoreCase));

        if (suggestedStates.Count == 0)
        {
            return "OCR check: no scanned documents or photos are flagged right now."
                + (completedCount > 0 ? $" OCR completed for {completedCount.ToString(CultureInfo.InvariantCulture)} file(s)." : "");
        }

        string ocrMode;
        // OCR being off in the project settings wins even when a runtime exists. A local
        // pre-deploy run counts as available, so the runtime-missing text appears only when
        // neither holds.
        if (!OcrService.IsOcrEnabled(project.Processing))
            ocrMode = "Turn OCR on in Setup, then run 1. Prepare.";
        else if (OcrService.GetRuntimeInfo().IsAvailable || IsLocalPreDeployRun())
            ocrMode = "Run 1. Prepare again with OCR mode on. Use Force OCR only when a PDF is definitely scanned.";
        else
            ocrMode = "OCR runtime is missing, so scanned text cannot be read until the packaged OCR runtime is available.";

        // Files without a relative path are named by their source file name. The states arrive
        // sorted by relative path, so the same three examples are shown on each refresh while the
        // file set is unchanged.
        string examples = string.Join(", ", suggestedStates.Take(3).Select(state => string.IsNullOrWhiteSpace(state.RelativePath) ? Path.GetFileName(state.SourcePath) : state.RelativePath));
        if (suggestedStates.Count > 3)
            examples += $", +{(suggestedStates.Count - 3).ToString(CultureInfo.InvariantCulture)} more";

        return $"OCR suggested: {suggestedStates.Count.ToString(CultureInfo.InvariantCulture)} file(s) may need scanned-text reading. {ocrMode} Examples: {examples}.";
    }

    /// <summary>
    /// A state is flagged when it is an image not yet OCR-completed, or a PDF with a non-completed
    /// OCR status or too few words in its prepared text. The minimum word setting is clamped to at
    /// least 1, so a setting of 0 or below still flags prepared text with no qualifying words.
    /// </summary>
    private static IEnumerable<ProjectFileState> GetOcrSuggestedStates(FenviTiaProject project, IReadOnlyCollection<ProjectFileState> states)
    {
        int minimumWords = Math.Max(1, project.Processing.OcrMinimumWords);
        return states
            .Where(state => IsImageOcrCandidate(state) || IsPdfOcrAttention(state, minimumWords))
            .OrderBy(state => state.RelativePath, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Images count as candidates whether or not OCR was ever attempted, so a blank status is
    /// treated like a failed one. Only "Completed", in any letter case, clears them.
    /// </summary>
    private static bool IsImageOcrCandidate(ProjectFileState state)
    {
        if (!IsOcrImageFile(state.SourcePath))
            return false;

        return !string.Equals(state.OcrStatus, "Completed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The status test runs first, so a PDF with an attention status is flagged without reading its
    /// prepared text file.
    /// </summary>
    private static bool IsPdfOcrAttention(ProjectFileState state, int minimumWords)
    {
        if (!string.Equals(Path.GetExtension(state.SourcePath), ".pdf", StringComparison.OrdinalIgnoreCase))
            return false;

        if (IsOcrAttentionStatus(state.OcrStatus))
            return true;

        return HasLowPreparedWordCount(state.PreparedTextPath, minimumWords);
    }

    /// <summary>
    /// A blank status means no OCR result is recorded, which for a PDF is not on its own a reason
    /// to flag. Any other value except "Completed" is.
    /// </summary>
    private static bool IsOcrAttentionStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return false;

        return !string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The extension is lowercased before matching, so "Scan.HEIC" and "scan.heic" are both treated
    /// as images.
    /// </summary>
    private static bool IsOcrImageFile(string? path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".tif" or ".tiff" or ".webp" or ".heic" => true,
            _ => false
        };
    }

    /// <summary>
    /// A blank path or a file that does not exist returns false, so the file is not flagged. An
    /// existing but empty file returns true. Read or pattern errors also return false.
    /// </summary>
    private static bool HasLowPreparedWordCount(string? path, int minimumWords)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // Only the first 200,000 characters are read, so a long prepared file is judged on its
            // opening text alone.
            char[] buffer = new char[200_000];
            int length = reader.ReadBlock(buffer, 0, buffer.Length);
            if (length == 0)
                return true;

            string text = new string(buffer, 0, length);
            // A word is a run of two or more letters or digits between word boundaries. For
            // example, "a 12 ok" counts 2 words, because the single "a" is too short.
            int wordCount = System.Text.RegularExpressions.Regex.Matches(text, @"\b[\p{L}\p{N}]{2,}\b").Count;
            return wordCount < minimumWords;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every exception from the workflow listing is swallowed, so refresh paths get an empty
    /// collection instead of failing.
    /// </summary>
    private IReadOnlyCollection<ProjectFileState> TryListProjectFiles(FenviTiaProject project)
    {
        try
        {
            return _workflow.ListProjectFiles(project);
        }
        catch
        {
            return Array.Empty<ProjectFileState>();
        }
    }

    /// <summary>
    /// Errors are logged and shown in the panel text instead of being thrown, so a bad receipt
    /// folder or manifest leaves the rest of the window usable.
    /// </summary>
    private void RefreshRunHistoryTimeline()
    {
        if (_currentProject is null)
        {
            _runHistoryText.Text = "Select a project to view run history.";
            return;
        }

        try
        {
            _runHistoryText.Text = BuildRunHistoryTimeline(_currentProject);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Run history refresh failed.", ex);
            _runHistoryText.Text = $"Run history could not be loaded: {ex.Message}";
        }
    }

    /// <summary>
    /// Sections are written in a fixed order: summary, artifacts, receipts, cloud connectors, MCP.
    /// Receipts are the eight most recently written .md files directly in the receipt folder,
    /// newest first; subfolders are not searched, and a missing folder yields the no-receipts line.
    /// </summary>
    private string BuildRunHistoryTimeline(FenviTiaProject project)
    {
        var files = TryListProjectFiles(project);
        var receipts = Directory.Exists(GetRunReceiptFolder(project))
            ? Directory.EnumerateFiles(GetRunReceiptFolder(project), "*.md", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Take(8)
                .ToList()
            : new List<FileInfo>();

        var sb = new StringBuilder();
        sb.AppendLine("Run history timeline");
        sb.AppendLine("Project: " + project.Name);
        sb.AppendLine("Last status: " + (string.IsNullOrWhiteSpace(project.LastRun.LastStatus) ? "not run yet" : project.LastRun.LastStatus));
        sb.AppendLine("Started: " + FormatLocalTime(project.LastRun.LastStartedAtUtc));
        sb.AppendLine("Finished: " + FormatLocalTime(project.LastRun.LastFinishedAtUtc));
        // The chunk total sums ChunkCount over all listed files. When listing failed, both the
        // file count and the chunk total read 0.
        sb.AppendLine("Files: " + files.Count.ToString(CultureInfo.InvariantCulture) + " | Chunks: " + files.Sum(file => file.ChunkCount).ToString(CultureInfo.InvariantCulture));
        sb.AppendLine();

        sb.AppendLine("Latest workflow artifacts");
        sb.AppendLine("  Prepared manifest: " + ExistingPathOrMissing(project.LastRun.LastPreparedManifestPath));
        sb.AppendLine("  Chunk manifest: " + ExistingPathOrMissing(project.LastRun.LastChunkManifestPath));
        sb.AppendLine("  Publish manifest: " + ExistingPathOrMissing(project.LastRun.LastPublishManifestPath));
        AppendPublishManifestSummary(sb, project.LastRun.LastPublishManifestPath);
        sb.AppendLine();

        sb.AppendLine("Recent receipts");
        if (receipts.Count == 0)
        {
            sb.AppendLine("  No run receipts yet.");
        }
        else
        {
            foreach (var receipt in receipts)
            {
                // Receipts are sorted by UTC write time but displayed in local time, using the
                // current culture's short "g" pattern.
                sb.AppendLine("  " + receipt.LastWriteTime.ToString("g", CultureInfo.CurrentCulture) + " - " + receipt.Name);
            }
        }
        sb.AppendLine();

        sb.AppendLine("Cloud connectors");
        if (project.CloudSources.Connectors.Count == 0)
        {
            sb.AppendLine("  No cloud connectors configured.");
        }
        else
        {
            foreach (var connector in project.CloudSources.Connectors)
            {
                sb.AppendLine(
                    "  "
                    + connector.Name
                    + " ("
                    + connector.Provider
                    + "): "
                    + (connector.Enabled ? "enabled" : "disabled")
                    + ", last sync "
                    + FormatLocalTime(connector.LastSyncUtc)
                    + ", status "
                    + (string.IsNullOrWhiteSpace(connector.LastSyncStatus) ? "not synced" : connector.LastSyncStatus));
            }
        }
        sb.AppendLine();

        string mcpServerName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
        sb.AppendLine("MCP");
        sb.AppendLine("  Server: " + mcpServerName);
        sb.AppendLine("  Project files: " + (HasProjectMcpFile(project) ? "ready" : "not created"));
        sb.AppendLine("  Last deployed: " + FormatLocalTime(project.Mcp.LastDeployedUtc));
        sb.AppendLine("  Backups: " + GetLastMcpBackupFolder(project));
        // TrimEnd drops the newline left by the last AppendLine, so the panel text does not end
        // with a blank line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Adds one line per target object found under "Targets" or "targets" in the publish manifest.
    /// A missing file, a missing array or an empty array adds nothing, not even the heading. Each
    /// property is tried in PascalCase and then camelCase. Any read or parse error appends a single
    /// could-not-be-summarized line instead of throwing.
    /// </summary>
    private static void AppendPublishManifestSummary(StringBuilder sb, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        try
        {
            JsonNode? root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8));
            JsonArray? targets = root?["Targets"] as JsonArray ?? root?["targets"] as JsonArray;
            if (targets is null || targets.Count == 0)
                return;

            sb.AppendLine("  Last publish targets:");
            foreach (JsonNode? item in targets)
            {
                // Entries that are not JSON objects, such as bare strings or numbers, are skipped.
                if (item is not JsonObject obj)
                    continue;

                string targetName = Convert.ToString(obj["Target"] ?? obj["target"], CultureInfo.InvariantCulture) ?? "Target";
                string status = Convert.ToString(obj["Status"] ?? obj["status"], CultureInfo.InvariantCulture) ?? "Unknown";
                string records = Convert.ToString(obj["Records"] ?? obj["records"], CultureInfo.InvariantCulture) ?? "0";
                sb.AppendLine("    - " + targetName + ": " + status + " (" + records + " records)");
            }
        }
        catch
        {
            sb.AppendLine("  Last publish targets: manifest could not be summarized.");
        }
    }

    /// <summary>
    /// Accepts either a file or a folder. A recorded path that no longer exists is still shown,
    /// with " (missing)" appended.
    /// </summary>
    private static string ExistingPathOrMissing(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "(not created yet)";

        if (!File.Exists(path) && !Directory.Exists(path))
            return path + " (missing)";

        return path;
    }

    /// <summary>
    /// Fills the read-only summary and the editable fields from the file list selection, and does
    /// nothing when no file is selected. Each field takes the first non-blank value among its alias
    /// keys, so stored metadata under other key names still shows; for example {"team":"Legal"}
    /// fills the department box. The user JSON box is rewritten from the flattened dictionary, so
    /// nested objects and arrays in the stored JSON do not appear there.
    /// </summary>
    private void LoadSelectedFileMetadata()
    {
        if (_fileList.SelectedItem is not ProjectFileState state)
            return;

        _metadataRawText.Text = BuildFriendlyMetadataSummary(state);

        var flatMetadata = ParseFlatMetadata(state.UserMetadataJson);
        _metadataUserText.Text = JsonSerializer.Serialize(flatMetadata, new JsonSerializerOptions { WriteIndented = true });
        _documentSourceLinkText.Text = FirstValue(flatMetadata, "source_link", "retrieval_link", "url", "link");
        _documentDepartmentText.Text = FirstValue(flatMetadata, "department", "team", "business_unit");
        _documentTypeText.Text = FirstValue(flatMetadata, "document_type", "doc_type", "type");
        _documentOwnerText.Text = FirstValue(flatMetadata, "owner", "contact", "client", "vendor");
        _documentAccessText.Text = FirstValue(flatMetadata, "access_level", "classification", "visibility");
        // Access falls back to "local" when no alias has a value. That value then sits in the box
        // and goes into the next save.
        if (string.IsNullOrWhiteSpace(_documentAccessText.Text))
            _documentAccessText.Text = "local";
        _documentSearchWordsText.Text = FirstValue(flatMetadata, "helpful_search_words", "keywords", "search_words");
        _documentNotesText.Text = FirstValue(flatMetadata, "notes", "description", "summary");
    }

    private void LoadSelectedAssetDetails()
    {
        if (_assetList.SelectedItem is not ProjectFileState state)
            return;

        _assetDetailsText.Text = BuildFriendlyMetadataSummary(state);
    }

    /// <summary>
    /// When both lists have a selection, the asset list selection wins over the file list
    /// selection.
    /// </summary>
    private ProjectFileState? GetSelectedAssetOrFile()
    {
        if (_assetList.SelectedItem is ProjectFileState asset)
            return asset;

        if (_fileList.SelectedItem is ProjectFileState state)
            return state;

        return null;
    }

    /// <summary>
    /// The JSON passed to the workflow holds only the form fields, so keys in the stored metadata
    /// that have no form field are not part of it. If saving throws, the JSON box and the file
    /// status stay as they were, and the error is logged and shown.
    /// </summary>
    private void SaveSelectedFileMetadata()
    {
        if (_currentProject is null || _fileList.SelectedItem is not ProjectFileState state)
        {
            AppendLog("Select a file first.");
            return;
        }

        try
        {
            var metadata = BuildDocumentUserMetadata();
            string json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
            _workflow.SaveDocumentUserMetadata(_currentProject, state.SourcePath, json);
            _metadataUserText.Text = json;
            RefreshFileStatus(true);
            AppendLog("Saved document details for " + state.RelativePath);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Saving file metadata failed.", ex);
            AppendLog("Metadata save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// For an imported portable project, the original is opened only when the source file exists on
    /// this device and has an extension from the supported list. Otherwise a notice points to the
    /// prepared copy instead. Outside that case, OriginalSourcePath is opened when set, and
    /// SourcePath otherwise.
    /// </summary>
    private void OpenSelectedOriginalDocument()
    {
        ProjectFileState? state = GetSelectedAssetOrFile();
        if (state is null)
        {
            AppendLog("Select a file first.");
            return;
        }

        if (_currentProject?.Portable?.Enabled == true && _currentProject.Portable.Imported)
        {
            string ext = Path.GetExtension(state.SourcePath);
            var supported = new[] { ".txt", ".md", ".markdown", ".pdf", ".docx", ".xlsx", ".pptx", ".csv", ".tsv", ".json", ".jsonl", ".rtf", ".odt", ".ods", ".odp", ".png", ".jpg", ".jpeg", ".webp", ".tif", ".tiff", ".bmp" };
            if (!File.Exists(state.SourcePath) || !supported.Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                // The notice task is discarded, so the method returns without waiting for the
                // dialog to close.
                _ = ShowNoticeAsync("Original document location", "Original location: " + state.SourcePath + "\n\nThis original is not available as a supported document on this device. Use Open Prepared LLM File to read the copy included with this project.");
                return;
            }
        }

        OpenFileOrFolder(string.IsNullOrWhiteSpace(state.OriginalSourcePath) ? state.SourcePath : state.OriginalSourcePath);
    }

    /// <summary>
    /// Opens the first non-blank path among prepared text, Markdown output and metadata JSON, in
    /// that order. The summary's "Prepared LLM file" line uses the same order.
    /// </summary>
    private void OpenSelectedPreparedFile()
    {
        ProjectFileState? state = GetSelectedAssetOrFile();
        if (state is null)
        {
            AppendLog("Select a file first.");
            return;
        }

        string path = !string.IsNullOrWhiteSpace(state.PreparedTextPath)
            ? state.PreparedTextPath
            : !string.IsNullOrWhiteSpace(state.MarkdownPath)
                ? state.MarkdownPath
                : state.MetadataJsonPath;
        OpenFileOrFolder(path);
    }

    /// <summary>
    /// Each key matches the first alias LoadSelectedFileMetadata reads for its field, so a saved
    /// value reloads into the same box. The single link box is written under both source_link and
    /// retrieval_link. Search words pass through NormalizeWordList before being stored.
    /// </summary>
    private Dictionary<string, string> BuildDocumentUserMetadata()
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddIfPresent(metadata, "source_link", _documentSourceLinkText.Text);
        AddIfPresent(metadata, "retrieval_link", _documentSourceLinkText.Text);
        AddIfPresent(metadata, "department", _documentDepartmentText.Text);
        AddIfPresent(metadata, "document_type", _documentTypeText.Text);
        AddIfPresent(metadata, "owner", _documentOwnerText.Text);
        AddIfPresent(metadata, "access_level", _documentAccessText.Text);
        AddIfPresent(metadata, "helpful_search_words", NormalizeWordList(_documentSearchWordsText.Text));
        AddIfPresent(metadata, "notes", _documentNotesText.Text);
        return metadata;
    }

    /// <summary>
    /// The summary opens with provenance and redaction text, then fixed labelled blocks separated
    /// by blank lines. It ends with up to 18 extracted facts when any were found. Missing values
    /// show placeholders such as "(not prepared yet)" or "(not calculated yet)".
    /// </summary>
    private string BuildFriendlyMetadataSummary(ProjectFileState state)
    {
        string preparedPath = !string.IsNullOrWhiteSpace(state.PreparedTextPath)
            ? state.PreparedTextPath
            : !string.IsNullOrWhiteSpace(state.MarkdownPath)
                ? state.MarkdownPath
                : state.MetadataJsonPath;

        var sb = new StringBuilder();
        sb.Append(BuildIndividualAssetProvenance(state));
        sb.AppendLine(BuildRedactionStateSummary(state));
        sb.AppendLine();
        sb.AppendLine("Original document");
        sb.AppendLine(string.IsNullOrWhiteSpace(state.SourcePath) ? "(not tracked yet)" : state.SourcePath);
        sb.AppendLine();
        sb.AppendLine("Original file name");
        sb.AppendLine(string.IsNullOrWhiteSpace(state.SourcePath) ? state.RelativePath : Path.GetFileName(state.SourcePath));
        sb.AppendLine();
        sb.AppendLine("Prepared LLM file");
        sb.AppendLine(string.IsNullOrWhiteSpace(preparedPath) ? "(not prepared yet)" : preparedPath);
        sb.AppendLine();
        sb.AppendLine("OCR");
        if (string.IsNullOrWhiteSpace(state.OcrStatus))
        {
            sb.AppendLine("(not used)");
        }
        else
        {
            // Confidence and page count are appended only when positive. For example, status
            // "Completed" with confidence 91.46 and 0 pages gives "Completed | confidence 91.5".
            sb.AppendLine(state.OcrStatus
                + (state.OcrAverageConfidence > 0 ? " | confidence " + state.OcrAverageConfidence.ToString("0.0", CultureInfo.InvariantCulture) : "")
                + (state.OcrPageCount > 0 ? " | pages " + state.OcrPageCount.ToString(CultureInfo.InvariantCulture) : ""));
            if (!string.IsNullOrWhiteSpace(state.OcrTextPath))
                sb.AppendLine("Text: " + state.OcrTextPath);
            if (!string.IsNullOrWhiteSpace(state.OcrJsonPath))
                sb.AppendLine("Details: " + state.OcrJsonPath);
        }
        sb.AppendLine();
        sb.AppendLine("Status");
        sb.AppendLine(state.Status + " | " + state.FileType);
        sb.AppendLine();
        sb.AppendLine("Size");
        sb.AppendLine(FormatBytes(state.SourceBytes));
        sb.AppendLine();
        sb.AppendLine("Last modified");
        sb.AppendLine(FormatDate(state.ModifiedUtc));
        sb.AppendLine();
        sb.AppendLine("Fingerprint");
        sb.AppendLine(string.IsNullOrWhiteSpace(state.SourceSha256) ? "(not calculated yet)" : state.SourceSha256);

        var facts = BuildReadableMetadataFacts(state.ExtractedMetadataJson);
        if (facts.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Useful extracted details");
            foreach (string fact in facts)
                sb.AppendLine("- " + fact);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads facts from fixed sections of the extracted metadata JSON: "common", "ocr", the image,
    /// video and audio objects, and "markdown". A parse error or a non-object root stops reading
    /// but keeps the facts gathered so far. The result is capped at 18 facts, taken in the order
    /// they were added.
    /// </summary>
    private static List<string> BuildReadableMetadataFacts(string? json)
    {
        var facts = new List<string>();
        if (string.IsNullOrWhiteSpace(json))
            return facts;

        try
        {
            var root = JObject.Parse(json);
            var common = root["common"] as JObject;
            AddFact(facts, "Title", TokenText(common, "title"));
            AddFact(facts, "Author", TokenText(common, "author"));
            AddFact(facts, "Description", TokenText(common, "description"));
            AddFact(facts, "Language", TokenText(common, "language"));
            AddFact(facts, "Keywords", KeywordsText(common?["keywords"]));
            AddFact(facts, "Created", FriendlyDate(TokenText(common, "createdDate")));
            AddFact(facts, "Modified", FriendlyDate(TokenText(common, "modifiedDate")));
            AddFact(facts, "Duration", TokenText(common, "duration"));
            AddFact(facts, "Dimensions", TokenText(common, "dimensions"));
            AddFact(facts, "Pages", TokenText(common, "pageCount"));
            AddFact(facts, "Words", TokenText(common, "wordCount"));

            var ocr = root["ocr"] as JObject;
            if (ocr != null)
            {
                AddFact(facts, "OCR status", TokenText(ocr, "status"));
                AddFact(facts, "OCR confidence", TokenText(ocr, "average_confidence"));
                AddFact(facts, "OCR text", TokenText(ocr, "text_path"));
            }

            // SelectToken looks for an "image" object inside "media" first. The root-level "image"
            // object is used only when that path does not give an object; video and audio below
            // follow the same rule.
            var image = root.SelectToken("media.image") as JObject ?? root["image"] as JObject;
            if (image != null)
            {
                AddFact(facts, "Image format", TokenText(image, "format"));
                AddFact(facts, "Color profile", TokenText(image, "colorProfile"));
                AddFact(facts, "Has alpha", TokenText(image, "hasAlpha"));
            }

            var video = root.SelectToken("media.video") as JObject ?? root["video"] as JObject;
            if (video != null)
            {
                AddFact(facts, "Video codec", TokenText(video, "codec"));
                AddFact(facts, "FPS", TokenText(video, "fps"));
                AddFact(facts, "Audio tracks", TokenText(video, "audioTracks"));
                AddFact(facts, "Subtitle tracks", TokenText(video, "subtitleTracks"));
            }

            var audio = root.SelectToken("media.audio") as JObject ?? root["audio"] as JObject;
            if (audio != null)
            {
                AddFact(facts, "Artist", TokenText(audio, "artist"));
                AddFact(facts, "Album", TokenText(audio, "album"));
                AddFact(facts, "Audio codec", TokenText(audio, "codec"));
                AddFact(facts, "Sample rate", TokenText(audio, "sampleRate"));
            }

            var markdown = root["markdown"] as JObject;
            if (markdown != null)
            {
                // Headings and links are reported as array counts, not their contents. Reading
                // time gets " min" appended only when a value is present.
                AddFact(facts, "Headings", CountText(markdown["headings"]));
                AddFact(facts, "Links", CountText(markdown["links"]));
                string readingTime = TokenText(markdown, "readingTime");
                AddFact(facts, "Reading time", string.IsNullOrWhiteSpace(readingTime) ? "" : readingTime + " min");
            }
        }
        catch
        {
        }

        return facts.Take(18).ToList();
    }

    /// <summary>
    /// Blank values, "0" and the literal text "null" are dropped, so a zero page count or word
    /// count never appears as a fact.
    /// </summary>
    private static void AddFact(List<string> facts, string label, string value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value != "0" && value != "null")
            facts.Add(label + ": " + value);
    }

    /// <summary>
    /// Returns "" for a missing object, a missing key or a JSON null. Arrays become comma lists;
    /// other tokens are written compactly with surrounding quotes trimmed, so the string "PDF"
    /// becomes PDF and an object becomes its compact JSON text.
    /// </summary>
    private static string TokenText(JObject? obj, string key)
    {
        if (obj == null)
            return "";

        var token = obj[key];
        if (token == null || token.Type == JTokenType.Null)
            return "";

        if (token.Type == JTokenType.Array)
            return KeywordsText(token);

        return token.ToString(Newtonsoft.Json.Formatting.None).Trim('"');
    }

    /// <summary>
    /// Array items that are blank after trimming quotes are skipped; for example ["tax","","audit"]
    /// gives "tax, audit". A non-array value is returned as its text.
    /// </summary>
    private static string KeywordsText(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null)
            return "";

        if (token is JArray array)
        {
            return string.Join(", ", array.Select(item => item.ToString().Trim('"')).Where(item => !string.IsNullOrWhiteSpace(item)));
        }

        return token.ToString().Trim('"');
    }

    /// <summary>
    /// A non-array gives "" and an empty array gives "0", and AddFact drops both, so only non-empty
    /// lists are reported.
    /// </summary>
    private static string CountText(JToken? token)
    {
        if (token is not JArray array)
            return "";

        return array.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Dates without an offset are read as UTC, then shown in local time using the current
    /// culture's short pattern. Text that does not parse is returned unchanged, so the raw value
    /// still appears.
    /// </summary>
    private static string FriendlyDate(string value)
    {
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            return value;

        return date.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Keeps only top-level string, number and boolean properties; nested objects, arrays and nulls
    /// are skipped. Invalid JSON or a non-object root gives an empty dictionary. Keys ignore letter
    /// case, so a later key that differs only in case overwrites the earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseFlatMetadata(string? json)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
            return values;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return values;

            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                    values[property.Name] = property.Value.GetString() ?? "";
                else if (property.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    values[property.Name] = property.Value.ToString();
            }
        }
        catch
        {
        }

        return values;
    }

    /// <summary>
    /// Keys are tried in the order given, and blank values are passed over. For example, with
    /// {"url":"","link":"x"} and keys source_link, retrieval_link, url, link, the result is "x".
    /// When nothing matches, the result is "".
    /// </summary>
    private static string FirstValue(Dictionary<string, string> values, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        return "";
    }
}
