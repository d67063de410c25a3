/*
 * Holds the window's document-level actions and the text helpers they use. Free-form metadata text
 * is parsed into a case-insensitive key/value dictionary: NormalizeMetadataKey maps label aliases
 * to canonical keys, and ToFriendlyMetadataText turns the keys back into labels through
 * FriendlyMetadataLabel. Other helpers format byte sizes and dates and compute a fingerprint of a
 * folder tree. Most actions first check the selection or the current project, then run their work
 * inside RunWithProjectAsync, which supplies the project, progress and cancellation token. Inside,
 * they call _workflow with secrets from _secrets, log through AppendLog, and usually write a run
 * receipt. Removal asks for confirmation in a window first, then writes Markdown and JSON
 * certificates.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Trims the value and stores it only when something is left. A blank or null value leaves any
    /// existing entry for the key untouched rather than clearing it, while a non-blank value
    /// overwrites it.
    /// </summary>
    private static void AddIfPresent(Dictionary<string, string> values, string key, string? value)
    {
        value = value?.Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            values[key] = value;
        }
    }

    /// <summary>
    /// Splits on newlines and commas, trims each item, drops empty items and case-insensitive
    /// repeats, then joins the rest with ", ". For example, "Alpha, beta\nALPHA,," becomes "Alpha,
    /// beta". Blank input gives "".
    /// </summary>
    private static string NormalizeWordList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var items = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split(['\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return string.Join(", ", items);
    }

    /// <summary>
    /// Each non-blank line that does not start with "#" is either a "key separator value" pair or a
    /// bare word. Bare words are merged into helpful_search_words at the end. Keys are
    /// case-insensitive and a later line with the same key overwrites an earlier one. For example,
    /// "Team: Sales" gives department=Sales, "Keywords = a, b" gives helpful_search_words="a, b",
    /// and a lone "contract" line is appended to that list.
    /// </summary>
    private static Dictionary<string, string> ParseFriendlyMetadataLines(string? text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var extraWords = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return values;
        }

        foreach (var rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // FirstSeparator never returns 0, so -1 here means no usable separator. A line such as
            // ":foo", whose only separator sits at the start, is treated as a bare search word.
            var separatorIndex = FirstSeparator(line);
            if (separatorIndex <= 0)
            {
                extraWords.Add(line);
                continue;
            }

            var key = NormalizeMetadataKey(line[..separatorIndex]);
            // Strips every leading and trailing double quote after trimming, so "\"Sales\"" is
            // stored as Sales.
            var value = line[(separatorIndex + 1)..].Trim().Trim('"');
            // A pair whose key normalizes to empty (such as "-") or whose value is empty is
            // dropped entirely. It is not treated as a search word.
            if (key.Length > 0 && value.Length > 0)
            {
                values[key] = key == "helpful_search_words" ? NormalizeWordList(value) : value;
            }
        }

        if (extraWords.Count > 0)
        {
            // A missing current entry becomes "", which leaves a leading empty item that
            // NormalizeWordList discards. For example, current "a, b" plus extra words "c" and "A"
            // yields "a, b, c".
            values.TryGetValue("helpful_search_words", out var current);
            values["helpful_search_words"] = NormalizeWordList(string.Join(", ", new[] { current ?? "" }.Concat(extraWords)));
        }

        return values;
    }

    /// <summary>
    /// With no entries it returns an editing template. Parsing that template back yields only
    /// access_level=local, because the other labels have empty values. Otherwise it writes one
    /// "Label: value" line per entry, sorted by the display label rather than by key.
    /// </summary>
    private static string ToFriendlyMetadataText(Dictionary<string, string>? values)
    {
        if (values is null || values.Count == 0)
        {
            return "Department: " + Environment.NewLine
                + "Document family: " + Environment.NewLine
                + "Access level: local" + Environment.NewLine
                + "Product: " + Environment.NewLine
                + "Version: " + Environment.NewLine
                + "Helpful search words: ";
        }

        return string.Join(Environment.NewLine, values
            .OrderBy(pair => FriendlyMetadataLabel(pair.Key))
            .Select(pair => FriendlyMetadataLabel(pair.Key) + ": " + pair.Value));
    }

    /// <summary>
    /// Returns the earliest position among '=', ':' and the hyphen of " - ", ignoring matches at
    /// index 0, or -1 if there is none. For example, in "Version - 2: beta" the hyphen at 8 beats
    /// ':' at 11, giving key "Version" and value "2: beta".
    /// </summary>
    private static int FirstSeparator(string line)
    {
        var separators = new[]
        {
            line.IndexOf('='),
            line.IndexOf(':'),
            line.IndexOf(" - ", StringComparison.Ordinal) < 0 ? -1 : line.IndexOf(" - ", StringComparison.Ordinal) + 1
        };
        var found = -1;
        foreach (var separator in separators)
        {
            if (separator <= 0)
            {
                continue;
            }

            if (found < 0 || separator < found)
            {
                found = separator;
            }
        }

        return found;
    }

    /// <summary>
    /// Lowercases the key, turns '&amp;' into " and ", turns '/', '-' and '_' into spaces, and
    /// collapses runs of spaces. The alias table then picks a canonical key. Unmatched keys are
    /// joined with underscores, so "Business/Unit" gives department and "Cost-Center" gives
    /// cost_center.
    /// </summary>
    private static string NormalizeMetadataKey(string key)
    {
        var normalized = key.Trim().ToLowerInvariant()
            .Replace("&", " and ", StringComparison.Ordinal)
            .Replace("/", " ", StringComparison.Ordinal)
            .Replace("-", " ", StringComparison.Ordinal)
            .Replace("_", " ", StringComparison.Ordinal);
        // Only space characters are used as separators here, so tabs inside a key survive into the
        // result.
        normalized = string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return normalized switch
        {
            "department" or "team" or "business unit" => "department",
            "doc family" or "document family" or "document group" => "document_family",
            "visibility" or "classification" or "access" or "access level" => "access_level",
            "product line" or "product" => "product",
            "version" or "revision" => "version",
            "client" or "account" or "customer" => "client",
            "contact" or "owner" => "owner",
            "sector" or "industry" => "industry",
            "region" or "market" => "region",
            "tags" or "search words" or "keywords" or "helpful search words" => "helpful_search_words",
            _ => string.Join("_", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        };
    }

    /// <summary>
    /// Canonical keys get fixed labels. Any other key is split on underscores and each word is
    /// title-cased with the current culture, so cost_center becomes "Cost Center". That label
    /// normalizes back to cost_center when the text is parsed again.
    /// </summary>
    private static string FriendlyMetadataLabel(string key)
    {
        return key switch
        {
            "department" => "Department",
            "document_family" => "Document family",
            "access_level" => "Access level",
            "product" => "Product",
            "version" => "Version",
            "client" => "Client",
            "owner" => "Owner",
            "industry" => "Industry",
            "region" => "Region",
            "helpful_search_words" => "Helpful search words",
            _ => string.Join(" ", key.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(CultureInfo.CurrentCulture.TextInfo.ToTitleCase))
        };
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the TB unit is reached. Plain bytes
    /// print with no decimals and larger units with one, using the invariant culture. For example,
    /// 1023 gives "1023 bytes", 1536 gives "1.5 KB", and anything past the TB range stays in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            return "Unknown";
        }
        if (bytes == 0)
        {
            return "0 bytes";
        }

        string[] units = { "bytes", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return value.ToString(unitIndex == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unitIndex];
    }

    /// <summary>
    /// Recursively counts subfolders and files and sums file lengths. It builds a listing of
    /// "D|relative" lines followed by "F|relative|length|utc-write-time" lines, each group sorted
    /// case-insensitively, and returns the lowercase hex SHA-256 of that listing. The signature
    /// therefore changes when any path, size or write time changes, but not with enumeration order.
    /// A blank or missing folder returns zeros and an empty signature.
    /// </summary>
    private static (int Count, int FolderCount, long Bytes, string Signature) InventoryFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return (0, 0, 0, "");
        }

        var fileCount = 0;
        var folderCount = 0;
        long totalBytes = 0;
        var builder = new StringBuilder();
        try
        {
            // OrderBy buffers the entire enumeration before the loop body runs. If listing fails,
            // the outer catch keeps whatever lines were already appended, and the signature is
            // still computed from that partial listing.
            foreach (var directory in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                folderCount++;
                builder.AppendLine("D|" + SafeRelative(folder, directory));
            }
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                fileCount++;
                long length = 0;
                // These defaults stay in place when FileInfo fails. The file then contributes 0
                // bytes and a minimum timestamp but is still counted and listed.
                var modified = DateTime.MinValue;
                try
                {
                    var info = new FileInfo(file);
                    length = info.Length;
                    modified = info.LastWriteTimeUtc;
                }
                catch
                {
                    // Count unreadable entries by name when metadata is unavailable.
                }

                totalBytes += length;
                builder.AppendLine("F|" + SafeRelative(folder, file) + "|" + length.ToString(CultureInfo.InvariantCulture) + "|" + modified.ToString("o", CultureInfo.InvariantCulture));
            }
        }
        catch
        {
        }

        var signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
        return (fileCount, folderCount, totalBytes, signature);
    }

    /// <summary>
    /// Parses with the invariant culture and treats text without an offset as UTC. It then shows
    /// the result in local time using the current culture's short date and time pattern. Blank
    /// input gives "Unknown" and unparseable text is returned unchanged.
    /// </summary>
    private static string FormatDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var dto)
            ? dto.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : value;
    }

    /// <summary>
    /// Re-embeds only the selected entry's source path, passed as a one-item list.
    /// </summary>
    private async Task ReEmbedSelectedAsync()
    {
        var selected = GetSelectedAssetOrFile();
        if (selected is null)
        {
            AppendLog("Select a file first.");
            return;
        }

        await ReEmbedSourcesAsync([selected.SourcePath], "selected document");
    }

    private async Task ReEmbedNewChangedAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("No project selected.");
            return;
        }

        // Picks tracked files whose status is exactly New, Changed or Processed. Status
        // comparisons are ordinal and case-sensitive.
        var sources = _workflow.ListProjectFiles(_currentProject)
            .Where(file => file.Status == "New" || file.Status == "Changed" || file.Status == "Processed")
            .Select(file => file.SourcePath)
            .ToList();
        await ReEmbedSourcesAsync(sources, "new/changed documents");
    }

    private async Task ReEmbedAllAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("No project selected.");
            return;
        }

        // Includes every tracked file except those marked Removed or Removed from source.
        var sources = _workflow.ListProjectFiles(_currentProject)
            .Where(file => file.Status != "Removed" && file.Status != "Removed from source")
            .Select(file => file.SourcePath)
            .ToList();
        await ReEmbedSourcesAsync(sources, "all documents");
    }

    /// <summary>
    /// An empty list returns before RunWithProjectAsync, so no workflow run or receipt happens.
    /// Otherwise it re-embeds the paths, logs the chunk count and vector file, writes a receipt
    /// with the same summary, and refreshes file status without saving the UI first.
    /// </summary>
    private async Task ReEmbedSourcesAsync(IReadOnlyCollection<string> sourcePaths, string label)
    {
        if (sourcePaths.Count == 0)
        {
            AppendLog("No files are ready to re-embed.");
            return;
        }

        await RunWithProjectAsync(async (project, progress, token) =>
        {
            var manifest = await _workflow.ReEmbedDocumentsAsync(project, _secrets.LoadSecrets(project), sourcePaths, progress, token);
            AppendLog("Re-embedded " + label + ": " + manifest.ChunkCount.ToString(CultureInfo.InvariantCulture) + " chunk(s)." + Environment.NewLine + "Local vectors: " + manifest.LocalVectorJsonlPath);
            var receipt = await WriteRunReceiptAsync(project, "Re-embed " + label, "Rebuilt " + manifest.ChunkCount.ToString(CultureInfo.InvariantCulture) + " chunk(s). Local vectors: " + manifest.LocalVectorJsonlPath, token);
            AppendLog("Run receipt: " + receipt);
            RefreshFileStatus(saveFirst: false);
        });
    }

    /// <summary>
    /// Captures the project before the confirmation window, because the user can switch projects
    /// while it is open. A cancelled dialog or a changed project ends the action with nothing
    /// removed.
    /// </summary>
    private async Task RemoveSelectedDocumentAsync()
    {
        if (_currentProject is null || GetSelectedAssetOrFile() is not { } state)
        {
            AppendLog("Select a file first.");
            return;
        }

        var promptedProject = _currentProject;
        var confirmed = await ShowRemoveDocumentWizardAsync(state);
        if (!confirmed || ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, progress, token) =>
        {
            // RunWithProjectAsync supplies its own project at run time, so the ID is checked again
            // to avoid removing a file from a different project.
            if (project.ProjectId != promptedProject.ProjectId)
            {
                return;
            }

            await _workflow.RemoveDocumentAsync(project, state.SourcePath, progress, token);
            // The certificate is written only after removal completes. If RemoveDocumentAsync
            // throws, no certificate is produced.
            var certificatePath = await WriteDocumentDeletionCertificateAsync(project, state, token);
            AppendLog("Removed document: " + state.RelativePath + Environment.NewLine + "Deletion certificate: " + certificatePath);
            RefreshFileStatus(saveFirst: false);
        });
    }

    /// <summary>
    /// Writes a Markdown certificate and a JSON sibling with the same base name under
    /// reports/deletion-certificates, creating that folder if needed. The JSON repeats the paths
    /// and chunk count and adds the source SHA-256 and the Markdown path. Both files are UTF-8
    /// without a BOM. Returns the Markdown path.
    /// </summary>
    private async Task<string> WriteDocumentDeletionCertificateAsync(FenviTiaProject project, ProjectFileState state, CancellationToken cancellationToken)
    {
        var reportFolder = Path.Combine(project.ProjectFolder, "reports", "deletion-certificates");
        Directory.CreateDirectory(reportFolder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Builds a slug from the file name: it is lowercased and each run of characters outside
        // a-z0-9 becomes '-', including accented letters. Edge hyphens are then trimmed, so "Q3
        // Report (final).pdf" gives "q3-report-final".
        var safeName = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(state.RelativePath).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "document";
        }

        var mdPath = Path.Combine(reportFolder, stamp + "-" + safeName + "-document-removal.md");
        var jsonPath = Path.ChangeExtension(mdPath, ".json");
        var builder = new StringBuilder();
        builder.AppendLine("# Central Brain Document Removal Certificate");
        builder.AppendLine();
        builder.AppendLine("Project: " + project.Name);
        builder.AppendLine("Project ID: " + project.ProjectId);
        builder.AppendLine("Removed at: " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
        builder.AppendLine("Removed at UTC: " + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        builder.AppendLine();
        builder.AppendLine("## Removed From Project");
        builder.AppendLine("- Asset: " + state.RelativePath);
        builder.AppendLine("- Prepared LLM file: " + EmptyToNone(state.PreparedTextPath));
        builder.AppendLine("- Markdown file: " + EmptyToNone(state.MarkdownPath));
        builder.AppendLine("- Metadata sidecar: " + EmptyToNone(state.MetadataJsonPath));
        builder.AppendLine("- Local vector/chunk records for this source: " + state.ChunkCount.ToString(CultureInfo.InvariantCulture));
        builder.AppendLine();
        builder.AppendLine("## Not Deleted");
        builder.AppendLine("- Original source document: " + EmptyToNone(state.SourcePath));

        var json = new JsonObject
        {
            ["certificate_type"] = "document_removal",
            ["project_id"] = project.ProjectId,
            ["project_name"] = project.Name,
            ["removed_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["relative_path"] = state.RelativePath,
            ["source_path_not_deleted"] = state.SourcePath,
            ["prepared_text_path_removed"] = state.PreparedTextPath,
            ["markdown_path_removed"] = state.MarkdownPath,
            ["metadata_json_path_removed"] = state.MetadataJsonPath,
            ["chunk_records_removed"] = state.ChunkCount,
            ["source_sha256"] = state.SourceSha256,
            ["certificate_markdown_path"] = mdPath
        };
        await File.WriteAllTextAsync(mdPath, builder.ToString(), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(jsonPath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false), cancellationToken);
        return mdPath;
    }

    /// <summary>
    /// Null, empty or whitespace-only values print as "(none)".
    /// </summary>
    private static string EmptyToNone(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "(none)" : value;
    }

    /// <summary>
    /// Shows a non-modal window owned by this one and completes a TaskCompletionSource. Remove
    /// gives true, while Cancel or closing the window gives false. TrySetResult keeps the first
    /// answer, so the Closed event raised by Remove's own Close call cannot turn true into false.
    /// </summary>
    private async Task<bool> ShowRemoveDocumentWizardAsync(ProjectFileState state)
    {
        var tcs = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = "Remove Document",
            Width = 680,
            Height = 520,
            MinWidth = 600,
            MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };

        // Shows the first available derived file: prepared text, then Markdown, then the metadata
        // JSON.
        var preparedPath = !string.IsNullOrWhiteSpace(state.PreparedTextPath)
            ? state.PreparedTextPath
            : (!string.IsNullOrWhiteSpace(state.MarkdownPath) ? state.MarkdownPath : state.MetadataJsonPath);
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Remove this document from the project?", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock
        {
            Text = "This removes the asset from project search and file browsing. Recovery copies are kept privately for Undo. The original source document stays intact.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#D7DEE6")
        });
        panel.Children.Add(RemoveWizardBox("Selected asset", state.RelativePath));
        panel.Children.Add(RemoveWizardBox("Original document", string.IsNullOrWhiteSpace(state.SourcePath) ? "(not tracked)" : state.SourcePath));
        panel.Children.Add(RemoveWizardBox("Prepared LLM file", string.IsNullOrWhiteSpace(preparedPath) ? "(not prepared yet)" : preparedPath));
        panel.Children.Add(RemoveWizardBox("Chunks tracked", state.ChunkCount.ToString(CultureInfo.InvariantCulture)));
        panel.Children.Add(new TextBlock
        {
            Text = "The document is marked Removed and stays excluded from automatic folder scans. Use Undo Last Asset Change to restore it, or explicitly add it again.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#B8C1CA")
        });
        var confirm = Check("Remove this asset from the project and keep the original source file.", false);
        panel.Children.Add(confirm);

        var removeButton = Button("Remove From Project", (_, _) =>
        {
            tcs.TrySetResult(true);
            window.Close();
        });
        removeButton.IsEnabled = false;
        // The handler reads IsChecked after the click has toggled it, so the Remove button is
        // enabled exactly while the box is ticked.
        confirm.Click += (_, _) => removeButton.IsEnabled = confirm.IsChecked == true;
        panel.Children.Add(Row(
            Button("Cancel", (_, _) =>
            {
                tcs.TrySetResult(false);
                window.Close();
            }),
            removeButton));

        window.Content = Scroll(panel);
        window.Closed += (_, _) => tcs.TrySetResult(false);
        window.Show(this);
        return await tcs.Task;
    }

    /// <summary>
    /// Chunks and embeds the whole project. It logs the chunk file and vector file, then records a
    /// receipt labelled "Make Searchable".
    /// </summary>
    private async Task ChunkAsync()
    {
        await RunWithProjectAsync(async (project, progress, token) =>
        {
            var manifest = await _workflow.ChunkAndEmbedProjectAsync(project, _secrets.LoadSecrets(project), progress, token);
            AppendLog("Chunked " + manifest.ChunkCount.ToString(CultureInfo.InvariantCulture) + " chunk(s): " + manifest.ChunkJsonlPath + Environment.NewLine + "Local vectors: " + manifest.LocalVectorJsonlPath);
            var receipt = await WriteRunReceiptAsync(project, "Make Searchable", "Chunked " + manifest.ChunkCount.ToString(CultureInfo.InvariantCulture) + " chunk(s). Local vectors: " + manifest.LocalVectorJsonlPath, token);
            AppendLog("Run receipt: " + receipt);
        });
    }

    /// <summary>
    /// Saves the UI into the project first, so the publish request and warnings reflect the current
    /// settings. The same BuildPublishLog text is both logged and used as the receipt body.
    /// </summary>
    private async Task PublishAsync()
    {
        await RunWithProjectAsync(async (project, progress, token) =>
        {
            SaveCurrentProjectFromUi();
            AppendPublishSetupWarnings(project, _secrets.LoadSecrets(project));
            var manifest = await _workflow.PublishProjectAsync(project, _secrets.LoadSecrets(project), BuildPublishRequest(), progress, token);
            var log = BuildPublishLog(manifest);
            AppendLog(log);
            var receipt = await WriteRunReceiptAsync(project, "Publish", log, token);
            AppendLog("Run receipt: " + receipt);
        });
    }

    /// <summary>
    /// Ignores progress. The results text is logged, stored as a receipt and shown in a notice that
    /// is awaited inside the run.
    /// </summary>
    private async Task TestPublishTargetsAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            var results = await _workflow.TestPublishTargetsAsync(project, _secrets.LoadSecrets(project), BuildPublishRequest(), token);
            var log = BuildPublishTargetTestLog(results);
            AppendLog(log);
            var receipt = await WriteRunReceiptAsync(project, "Publish Target Test", log, token);
            AppendLog("Run receipt: " + receipt);
            await ShowNoticeAsync("Publish Target Test", log);
        });
    }

    /// <summary>
    /// Runs the enabled steps in a fixed order: cloud sync and prepare, then chunk and embed, then
    /// publish. Each step is gated by its flag in project.Workflow. The "Local vectors" line is
    /// added only when chunking ran. The returned bool is whatever RunWithProjectAsync reports.
    /// </summary>
    private async Task<bool> RunCheckedStepsAsync()
    {
        return await RunWithProjectAsync(async (project, progress, token) =>
        {
            SaveCurrentProjectFromUi();
            if (project.Workflow.PrepareFiles)
            {
                await SyncCloudSourcesIfNeededAsync(project, progress, token);
                await _workflow.PrepareProjectAsync(project, progress, token);
            }
            ChunkManifest? chunkManifest = null;
            if (project.Workflow.ChunkAndEmbed)
            {
                chunkManifest = await _workflow.ChunkAndEmbedProjectAsync(project, _secrets.LoadSecrets(project), progress, token);
            }
            if (project.Workflow.Publish)
            {
                await _workflow.PublishProjectAsync(project, _secrets.LoadSecrets(project), BuildPublishRequest(), progress, token);
            }
            AppendLog("Checked workflow finished." + (chunkManifest is null ? "" : Environment.NewLine + "Local vectors: " + chunkManifest.LocalVectorJsonlPath));
            var receipt = await WriteRunReceiptAsync(project, "Run Checked Steps", "Checked workflow finished." + (chunkManifest is null ? "" : " Local vectors: " + chunkManifest.LocalVectorJsonlPath), token);
            AppendLog("Run receipt: " + receipt);
        });
    }

    private async Task ResumeNextStepAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("No project selected.");
            return;
        }

        // Null is treated like a blank status. Blank or Created goes to prepare, Prepared to
        // chunk, and Chunked to publish. Any other status, compared case-sensitively, only logs a
        // hint.
        var status = _currentProject.LastRun.LastStatus ?? "";
        if (string.IsNullOrWhiteSpace(status) || status == "Created")
        {
            await PrepareAsync();
        }
        else if (status == "Prepared")
        {
            await ChunkAsync();
        }
        else if (status == "Chunked")
        {
            await PublishAsync();
        }
        else
        {
            AppendLog("Project is at status '" + status + "'. Use Run Checked Steps if you want to run it again.");
        }
    }

    private async Task InitializePostgresAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            // A checkbox that is unchecked or indeterminate is passed as false for that target.
            await _workflow.InitializePostgresSchemaAsync(project, _secrets.LoadSecrets(project), _targetPgVector.IsChecked == true, _targetPgJsonb.IsChecked == true, token);
            AppendLog("Postgres schema initialized.");
        });
    }
}
