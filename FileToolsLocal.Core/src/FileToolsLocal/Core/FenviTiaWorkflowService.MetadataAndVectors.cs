/*
 * Pulls metadata out of Markdown, Word and spreadsheet or CSV files into JObjects, offers small
 * helpers for reading JSON paths and choosing first usable values, writes processed-file reports,
 * and maintains a per-project local JSONL vector file with one chunk record per line. The metadata
 * readers catch exceptions and return whatever they have filled in, plus a "warning" field,
 * instead of throwing. Apart from creating an empty file, every write to chunks.local.jsonl goes
 * through WriteAtomicVectorSnapshotAsync. That method serializes writers per full path, builds the
 * new content in a temp file, validates it and then moves it over the target. The update, removal
 * and rename methods stream the current file inside that callback and decide line by line, using
 * metadata.source_path, what to keep, drop or rewrite.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ClosedXML.Excel;
using CsvHelper;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Collections.Concurrent;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Starts from defaults so every key exists even if reading fails partway; "keywords" is only
    /// added once the whole read has succeeded.
    /// </summary>
    private static JObject ReadMarkdownMetadata(string path)
    {
        var metadata = new JObject
        {
            ["title"] = "",
            ["headings"] = new JArray(),
            ["links"] = new JArray(),
            ["frontmatter"] = new JObject(),
            ["wordCount"] = 0,
            ["readingTime"] = 0
        };
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            // Frontmatter is cut off first, so its lines are never taken as headings, links or
            // words.
            var frontmatter = ExtractFrontmatter(text, out var body);
            metadata["frontmatter"] = frontmatter;
            var headings = new JArray();
            foreach (Match heading in Regex.Matches(body, "^(#{1,6})\\s+(.+)$", RegexOptions.Multiline))
            {
                // Trimming drops trailing whitespace, including a leftover \r when the text was
                // not normalized, and closing hashes, so "## Setup ##" gives level 2 and text
                // "Setup".
                var headingText = heading.Groups[2].Value.Trim().Trim('#').Trim();
                headings.Add(new JObject
                {
                    ["level"] = heading.Groups[1].Value.Length,
                    ["text"] = headingText
                });
            }
            metadata["headings"] = headings;
            // The frontmatter title wins; a missing or blank one falls back to the first heading's
            // text.
            var title = frontmatter.Value<string>("title") ?? "";
            if (string.IsNullOrWhiteSpace(title) && headings.Count > 0)
            {
                title = headings[0]?["text"]?.Value<string>() ?? "";
            }
            metadata["title"] = title;

            var links = new JArray();
            // Matches inline [text](url) links; the leading "!" is not excluded, so image syntax
            // is captured here as well.
            foreach (Match link in Regex.Matches(body, "\\[(?<text>[^\\]]+)\\]\\((?<url>[^)]+)\\)"))
            {
                links.Add(new JObject
                {
                    ["text"] = link.Groups["text"].Value.Trim(),
                    ["url"] = link.Groups["url"].Value.Trim()
                });
            }
            metadata["links"] = links;
            // Words are counted on the markup-stripped body. Reading time assumes 200 words per
            // minute, rounded up, with a minimum of 1: 450 words gives 2.25 and becomes 3, and 0
            // words gives 1.
            var words = Regex.Matches(StripMarkdown(body), "\\b[\\p{L}\\p{N}_]+\\b").Count;
            metadata["wordCount"] = words;
            metadata["readingTime"] = Math.Max(1, (int)Math.Ceiling(words / 200d));
            // "keywords" is preferred over "tags"; the value is trimmed, or "" when both are
            // blank.
            metadata["keywords"] = FirstNonEmpty(frontmatter.Value<string>("keywords"), frontmatter.Value<string>("tags"));
        }
        catch (Exception ex)
        {
            // The message is kept next to any fields already set, so callers get partial metadata.
            metadata["warning"] = ex.Message;
        }
        return metadata;
    }

    /// <summary>
    /// Frontmatter is recognized only when the text starts with "---" and a later line starts with
    /// "---". When it is found, body is the newline-normalized text after the closing delimiter.
    /// For example, "---\ntitle: A\n---\n# H" gives raw "\ntitle: A" and body "\n# H". Otherwise
    /// body is the original text and the object is empty.
    /// </summary>
    private static JObject ExtractFrontmatter(string text, out string body)
    {
        body = text;
        var frontmatter = new JObject();
        if (!text.StartsWith("---", StringComparison.Ordinal))
        {
            return frontmatter;
        }
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        // The search starts at 3, so the opening dashes cannot count as the closing delimiter.
        var end = normalized.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (end < 0)
        {
            return frontmatter;
        }
        var raw = normalized.Substring(3, end - 3);
        body = normalized[(end + 4)..];
        foreach (var line in raw.Split('\n'))
        {
            var trimmed = line.Trim();
            // Blank lines and lines starting with "#" are skipped.
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            var colon = trimmed.IndexOf(':');
            // Lines with no colon, or with a colon in first place and so no key, are ignored.
            if (colon <= 0)
            {
                continue;
            }

            var key = trimmed[..colon].Trim();
            var value = trimmed[(colon + 1)..].Trim().Trim('"', '\'');
            if (key.Length > 0)
            {
                frontmatter[key] = value;
            }
        }
        return frontmatter;
    }

    /// <summary>
    /// The order matters. Fenced blocks go before inline code so that triple backticks are not
    /// paired as inline spans. Images go before links so alt text is dropped, while link text is
    /// kept. Markup characters then become spaces, so "well-known" counts as two words.
    /// </summary>
    private static string StripMarkdown(string text)
    {
        var result = Regex.Replace(text, "```[\\s\\S]*?```", " ");
        result = Regex.Replace(result, "`[^`]*`", " ");
        result = Regex.Replace(result, "!\\[[^\\]]*\\]\\([^)]+\\)", " ");
        result = Regex.Replace(result, "\\[(?<text>[^\\]]+)\\]\\([^)]+\\)", "${text}");
        return Regex.Replace(result, "[#>*_\\-~|]", " ");
    }

    /// <summary>
    /// Walks the path one property name at a time and returns "" as soon as a step is missing. A
    /// JSON null also gives ""; other tokens give their string value, or compact JSON when that
    /// value is null.
    /// </summary>
    private static string TokenString(JObject root, params string[] path)
    {
        JToken? token = root;
        foreach (var part in path)
        {
            token = token?[part];
            if (token is null)
            {
                return "";
            }
        }
        return token.Type == JTokenType.Null ? "" : token.Value<string>() ?? token.ToString(Formatting.None);
    }

    private static int TokenInt(JObject root, params string[] path)
    {
        // Missing or non-integer text gives 0: "12" gives 12, but "1.5" gives 0.
        return int.TryParse(TokenString(root, path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static bool TokenBool(JObject root, params string[] path)
    {
        // True only when the text parses as a boolean that is true; missing or unparsable values
        // give false.
        return bool.TryParse(TokenString(root, path), out var value) && value;
    }

    /// <summary>
    /// Null and whitespace entries are skipped; the first usable one is returned trimmed, or "" if
    /// none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return "";
    }

    /// <summary>
    /// Zero and negative values are skipped; 0 means no value was positive.
    /// </summary>
    private static int FirstPositive(params int[] values)
    {
        foreach (var value in values)
        {
            if (value > 0)
            {
                return value;
            }
        }
        return 0;
    }

    /// <summary>
    /// Splits on commas, semicolons and newlines and drops empty pieces, so "a; b,,c" gives
    /// ["a","b","c"].
    /// </summary>
    private static JArray SplitKeywords(string keywords)
    {
        var array = new JArray();
        if (string.IsNullOrWhiteSpace(keywords))
        {
            return array;
        }
        foreach (var keyword in keywords.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (keyword.Length > 0)
            {
                array.Add(keyword);
            }
        }
        return array;
    }

    /// <summary>
    /// Counts every case-insensitive "page N" in the prepared text, including mentions in prose
    /// such as "see page 3"; a blank or missing path gives 0.
    /// </summary>
    private static int CountPdfPageMarkers(string? preparedPath)
    {
        if (string.IsNullOrWhiteSpace(preparedPath) || !File.Exists(preparedPath))
        {
            return 0;
        }
        var text = File.ReadAllText(preparedPath, Encoding.UTF8);
        return Regex.Matches(text, "page\\s+\\d+", RegexOptions.IgnoreCase).Count;
    }

    private static int CountWords(string text)
    {
        // Uses the same word pattern as the Markdown word count; null text counts as 0.
        return Regex.Matches(text ?? "", "\\b[\\p{L}\\p{N}_]+\\b").Count;
    }

    /// <summary>
    /// Core package properties default to ""; dates use the round-trip "o" format. "author" repeats
    /// the creator value.
    /// </summary>
    private static JObject ReadDocxMetadata(string path)
    {
        var result = new JObject();
        try
        {
            using var document = WordprocessingDocument.Open(path, false);
            result["title"] = document.PackageProperties.Title ?? "";
            result["creator"] = document.PackageProperties.Creator ?? "";
            result["subject"] = document.PackageProperties.Subject ?? "";
            result["keywords"] = document.PackageProperties.Keywords ?? "";
            result["description"] = document.PackageProperties.Description ?? "";
            result["created"] = document.PackageProperties.Created?.ToString("o", CultureInfo.InvariantCulture) ?? "";
            result["modified"] = document.PackageProperties.Modified?.ToString("o", CultureInfo.InvariantCulture) ?? "";
            result["author"] = document.PackageProperties.Creator ?? "";
            var extendedProperties = document.ExtendedFilePropertiesPart?.Properties;
            if (extendedProperties is not null)
            {
                // Counts are set only when the extended-properties part exists, and each becomes 0
                // when absent or not an integer.
                result["pages"] = ParseIntText(extendedProperties.Pages?.Text);
                result["words"] = ParseIntText(extendedProperties.Words?.Text);
                result["characters"] = ParseIntText(extendedProperties.Characters?.Text);
                result["application"] = extendedProperties.Application?.Text ?? "";
            }
        }
        catch (Exception ex)
        {
            result["warning"] = ex.Message;
        }
        return result;
    }

    private static int ParseIntText(string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;

    /// <summary>
    /// Files are routed by extension only: a .csv file counts as one table, and any other file is
    /// opened as an Excel workbook. Any failure, including an unreadable workbook, ends up in
    /// "warning".
    /// </summary>
    private static JObject ReadTableMetadata(string path)
    {
        var result = new JObject();
        try
        {
            if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                var table = ReadCsvToDataTable(path);
                result["tables"] = 1;
                result["rows"] = table.Rows.Count;
                result["columns"] = table.Columns.Count;
                result["column_names"] = new JArray(table.Columns.Cast<DataColumn>().Select(col => col.ColumnName));
            }
            else
            {
                using var workbook = new XLWorkbook(path);
                result["tables"] = workbook.Worksheets.Count;
                result["sheets"] = new JArray(workbook.Worksheets.Select(ws =>
                {
                    // An empty sheet has no used range, so it reports 0 rows and 0 columns.
                    var used = ws.RangeUsed();
                    return new JObject
                    {
                        ["name"] = ws.Name,
                        ["rows"] = used?.RowCount() ?? 0,
                        ["columns"] = used?.ColumnCount() ?? 0
                    };
                }));
            }
        }
        catch (Exception ex)
        {
            result["warning"] = ex.Message;
        }
        return result;
    }

    private async Task<string> WriteDesktopReportsAsync(FenviTiaProject project, PreparedFileManifest manifest, CancellationToken cancellationToken, bool copyToDesktop = true)
    {
        // The folder name uses the local time down to the second, so two runs within the same
        // second share a folder and overwrite each other's files.
        var folderName = project.Slug + "-processed-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var projectReportFolder = Path.Combine(GetProjectOutputFolder(project, "reports"), folderName);
        Directory.CreateDirectory(projectReportFolder);
        // Reports are always written under the project output folder first; the desktop copy is
        // extra.
        await WriteProcessedReportFilesAsync(project, manifest, projectReportFolder, cancellationToken);
        if (!copyToDesktop)
        {
            return projectReportFolder;
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            return projectReportFolder;
        }

        // Any failure while copying falls back to the project folder, possibly leaving a partly
        // filled desktop folder behind.
        try
        {
            var outputFolder = Path.Combine(Path.Combine(desktop, "LorraNor Central Brain Reports"), folderName);
            Directory.CreateDirectory(outputFolder);
            foreach (var path in Directory.GetFiles(projectReportFolder))
            {
                File.Copy(path, Path.Combine(outputFolder, Path.GetFileName(path)), true);
            }
            return outputFolder;
        }
        catch
        {
            return projectReportFolder;
        }
    }

    /// <summary>
    /// Writes the same manifest three ways (indented JSON, CSV and Markdown), all as UTF-8 without
    /// a byte order mark.
    /// </summary>
    private static async Task WriteProcessedReportFilesAsync(FenviTiaProject project, PreparedFileManifest manifest, string reportFolder, CancellationToken cancellationToken)
    {
        var jsonPath = Path.Combine(reportFolder, project.Slug + "-processed-files.json");
        var csvPath = Path.Combine(reportFolder, project.Slug + "-processed-files.csv");
        var mdPath = Path.Combine(reportFolder, project.Slug + "-processed-files.md");
        await File.WriteAllTextAsync(jsonPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(csvPath, BuildProcessedCsv(manifest), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(mdPath, BuildProcessedMarkdown(project, manifest), new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// Replaces the whole file with exactly these records, one compact JSON object per line, and
    /// reports progress per record. Exceptions, including cancellation, are turned into a "Failed"
    /// result rather than thrown; on failure the existing file stays as it was.
    /// </summary>
    private async Task<PublishTargetResult> PublishLocalJsonlAsync(FenviTiaProject project, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Local JSONL" };
        try
        {
            var folder = GetLocalVectorFolder(project);
            Directory.CreateDirectory(folder);
            var outputPath = Path.Combine(folder, "chunks.local.jsonl");
            await WriteAtomicVectorSnapshotAsync(outputPath, async writer =>
            {
                for (var i = 0; i < records.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new FileToolsProgress
                    {
                        Message = "Publishing local JSONL",
                        Current = i + 1,
                        Total = records.Count
                    });
                    await writer.WriteLineAsync(records[i].ToString(Formatting.None));
                }
            }, cancellationToken);
            LocalRedactionProtection.RecordOutput(project, outputPath, 0);
            result.Status = "Published";
            result.Records = records.Count;
            result.Output = outputPath;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Merges records into the file. Existing lines survive only if their source_path is blank or
    /// not touched, and the new records are appended after them. For example, with existing lines
    /// for A and B and new records for A, the output holds B's lines followed by the new A lines.
    /// When there is nothing to do, the file is created empty if it is missing.
    /// </summary>
    private static async Task<string> UpdateLocalVectorJsonlAsync(FenviTiaProject project, IReadOnlyCollection<JObject> records, IReadOnlyCollection<string> touchedSourcePaths, CancellationToken cancellationToken, Action? beforeCommit = null)
    {
        var folder = GetLocalVectorFolder(project);
        Directory.CreateDirectory(folder);
        var outputPath = Path.Combine(folder, "chunks.local.jsonl");
        if (records.Count == 0 && touchedSourcePaths.Count == 0)
        {
            if (!File.Exists(outputPath))
            {
                await File.WriteAllTextAsync(outputPath, "", new UTF8Encoding(false), cancellationToken);
            }
            return outputPath;
        }
        // The touched set holds each given path in its raw form and in its ProtectedSourceKey
        // form, plus the source of every incoming record, so their old chunks are replaced rather
        // than duplicated.
        var touchedSources = touchedSourcePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(ProjectAssetService.PathComparer);
        foreach (var path in touchedSourcePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            touchedSources.Add(ProtectedSourceKey(path));
        }
        foreach (var sourcePath in records.Select(@record => @record["metadata"]?["source_path"]?.Value<string>() ?? "").Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            touchedSources.Add(sourcePath);
        }

        await WriteAtomicVectorSnapshotAsync(outputPath, async writer =>
        {
                // Reading the live file inside the callback is consistent because the gate is held
                // and output goes to a separate temp file.
                if (File.Exists(outputPath))
                {
                    using var reader = new StreamReader(outputPath, Encoding.UTF8);
                    while (!reader.EndOfStream)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var line = await reader.ReadLineAsync() ?? "";
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }
                        // A malformed line throws here and aborts the whole update; the temp file
                        // is discarded and the target is left unchanged.
                        var existing = JObject.Parse(line);
                        var sourcePath = existing["metadata"]?["source_path"]?.Value<string>() ?? "";
                        if (string.IsNullOrWhiteSpace(sourcePath) || !touchedSources.Contains(sourcePath))
                        {
                            await writer.WriteLineAsync(line);
                        }
                    }
                }
                foreach (var record in records)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync(record.ToString(Formatting.None));
                }
        }, cancellationToken, beforeCommit);
        return outputPath;
    }

    /// <summary>
    /// Without a configured folder, both the default folder and the project's .lorranor\vectors
    /// folder are purged, so records left in either place are removed. Distinct stops the same file
    /// being rewritten twice when the two paths resolve alike.
    /// </summary>
    private static async Task RemoveLocalVectorRecordsAsync(FenviTiaProject project, string sourcePath, CancellationToken cancellationToken)
    {
        var folders = new List<string>();
        if (string.IsNullOrWhiteSpace(project.Publish.LocalVectorFolder))
        {
            folders.Add(GetLocalVectorFolder(project));
            folders.Add(Path.Combine(project.ProjectFolder, ".lorranor", "vectors"));
        }
        else
        {
            folders.Add(project.Publish.LocalVectorFolder);
        }

        foreach (var folder in folders.Distinct(ProjectAssetService.PathComparer))
        {
            await RemoveLocalVectorRecordsFromFolderAsync(folder, sourcePath, cancellationToken);
        }
    }

    /// <summary>
    /// Drops lines whose source matches sourcePath under the path comparer, or equals its
    /// ProtectedSourceKey form exactly. A missing file means nothing to remove.
    /// </summary>
    private static async Task RemoveLocalVectorRecordsFromFolderAsync(string folder, string sourcePath, CancellationToken cancellationToken)
    {
        var outputPath = Path.Combine(folder, "chunks.local.jsonl");
        if (!File.Exists(outputPath))
        {
            return;
        }

        await WriteAtomicVectorSnapshotAsync(outputPath, async writer =>
        {
            using var reader = new StreamReader(outputPath, Encoding.UTF8);
            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync() ?? "";
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                var existing = JObject.Parse(line);
                var existingSource = existing["metadata"]?["source_path"]?.Value<string>() ?? "";
                if (!ProjectAssetService.PathComparer.Equals(existingSource, sourcePath) &&
                    existingSource != ProtectedSourceKey(sourcePath))
                {
                    await writer.WriteLineAsync(line);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Uses the same folder choice as removal. Matching records get the new source_path and a
    /// chunk_uid rebuilt from the new path and their chunk_index (0 when absent); all other lines
    /// are copied through unchanged.
    /// </summary>
    private static async Task RewriteVectorSourcePathAsync(FenviTiaProject project, string oldSourcePath, string newSourcePath, CancellationToken cancellationToken)
    {
        var folders = new List<string>();
        if (string.IsNullOrWhiteSpace(project.Publish.LocalVectorFolder))
        {
            folders.Add(GetLocalVectorFolder(project));
            folders.Add(Path.Combine(project.ProjectFolder, ".lorranor", "vectors"));
        }
        else
        {
            folders.Add(project.Publish.LocalVectorFolder);
        }

        foreach (var folder in folders.Distinct(ProjectAssetService.PathComparer))
        {
            var outputPath = Path.Combine(folder, "chunks.local.jsonl");
            if (!File.Exists(outputPath))
            {
                continue;
            }

            await WriteAtomicVectorSnapshotAsync(outputPath, async writer =>
            {
                using var reader = new StreamReader(outputPath, Encoding.UTF8);
                while (!reader.EndOfStream)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = await reader.ReadLineAsync() ?? "";
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var record = JObject.Parse(line);
                    var metadata = record["metadata"] as JObject;
                    var existingSource = metadata?["source_path"]?.Value<string>() ?? "";
                    if (ProjectAssetService.PathComparer.Equals(existingSource, oldSourcePath))
                    {
                        metadata!["source_path"] = newSourcePath;
                        record["metadata"] = metadata;
                        record["chunk_uid"] = BuildChunkUid(project, newSourcePath, record["chunk_index"]?.Value<int>() ?? 0);
                        line = record.ToString(Formatting.None);
                    }
                    await writer.WriteLineAsync(line);
                }
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Holds one semaphore per full path, so relative and absolute spellings of the same file
    /// serialize together within this process. The gate is taken before the try block, so a
    /// cancelled wait never releases it.
    /// </summary>
    private static async Task WriteAtomicVectorSnapshotAsync(string outputPath, Func<StreamWriter, Task> write, CancellationToken cancellationToken, Action? beforeCommit = null)
    {
        var fullOutputPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath) ?? ".");
        var gate = VectorFileLocks.GetOrAdd(fullOutputPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        // A random suffix keeps temp names unique, and CreateNew fails rather than overwrite an
        // existing file.
        var tempPath = fullOutputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // leaveOpen keeps the stream alive after the writer is disposed, so it can still
                // be flushed to disk.
                await using (var writer = new StreamWriter(stream, new UTF8Encoding(false), bufferSize: 64 * 1024, leaveOpen: true))
                {
                    await write(writer);
                    await writer.FlushAsync(cancellationToken);
                }
                stream.Flush(flushToDisk: true);
            }
            // Validation, a last cancellation check and the beforeCommit callback all run before
            // the move; any of them throwing leaves the target untouched.
            ValidateVectorSnapshot(tempPath);
            cancellationToken.ThrowIfCancellationRequested();
            beforeCommit?.Invoke();
            // The move with overwrite swaps the new content in as a whole, so readers never see a
            // half-written file.
            File.Move(tempPath, fullOutputPath, overwrite: true);
        }
        finally
        {
            try
            {
                // Only the failure path leaves the temp file behind; it is deleted before the gate
                // is released.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best-effort temp cleanup.
            }
            gate.Release();
        }
    }
}
