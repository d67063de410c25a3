/*
 * Turns prepared-file manifests, CSV files, Excel workbooks, Word documents and media files into
 * text outputs: CSV and Markdown reports, Markdown tables and JSON metadata. Spreadsheets take one
 * of two routes, ReadCsvToDataTable or WorksheetToDataTable, and both feed DataTableToMarkdown.
 * Media goes through BuildMediaMetadata, which runs the external ffprobe tool once and passes its
 * JSON to the video or audio reader. It then derives a "common" block from whichever detail
 * section was added. All helpers are static and share no mutable state, so they can be called in
 * any order.
 */
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml.Packaging;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Joins the elements in brackets with commas, formatting each with the invariant culture so
    /// decimals keep a dot whatever the machine locale; for example [0.5, 1.25] becomes
    /// "[0.5,1.25]". A null array gives "[]".
    /// </summary>
    private static string ToVectorLiteral(JArray vector)
    {
        if (vector == null)
        {
            return "[]";
        }

        return "[" + string.Join(",", vector.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))) + "]";
    }



    /// <summary>
    /// Wraps the identifier in double quotes and doubles any embedded quote, so my"tbl becomes
    /// "my""tbl". A null or blank identifier falls back to "public" rather than producing an empty
    /// quoted name.
    /// </summary>
    private static string Q(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            identifier = "public";
        }

        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Writes one header line and then one line per manifest record; the sixteen values must stay
    /// in the same order as the header columns. Text fields go through Csv, so they are always
    /// quoted. Numbers are left unquoted in invariant format: confidence to one decimal and the
    /// timestamp in round-trip "o" form.
    /// </summary>
    private static string BuildProcessedCsv(PreparedFileManifest manifest)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("source_path,relative_path,file_type,status,error,prepared_text_path,markdown_path,metadata_json_path,ocr_status,ocr_text_path,ocr_json_path,ocr_confidence,ocr_pages,source_bytes,source_sha256,processed_at_utc");
        foreach (ProcessedFileRecord file in manifest.Files)
        {
            sb.AppendLine(string.Join(",", new string[]
            {
                Csv(file.SourcePath),
                Csv(file.RelativePath),
                Csv(file.FileType),
                Csv(file.Status),
                Csv(file.Error),
                Csv(file.PreparedTextPath),
                Csv(file.MarkdownPath),
                Csv(file.MetadataJsonPath),
                Csv(file.OcrStatus),
                Csv(file.OcrTextPath),
                Csv(file.OcrJsonPath),
                file.OcrAverageConfidence.ToString("0.0", CultureInfo.InvariantCulture),
                file.OcrPageCount.ToString(CultureInfo.InvariantCulture),
                file.SourceBytes.ToString(CultureInfo.InvariantCulture),
                Csv(file.SourceSha256),
                file.ProcessedAtUtc.ToString("o", CultureInfo.InvariantCulture)
            }));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The Processed and Failed counts match Status exactly and case-sensitively, while the OCR
    /// count compares "Completed" ignoring case.
    /// </summary>
    private static string BuildProcessedMarkdown(FenviTiaProject project, PreparedFileManifest manifest)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# " + project.Name + " processed files");
        sb.AppendLine();
        foreach (string source in FenviTiaProjectSources.Get(project))
        {
            sb.AppendLine("- Source: `" + source + "`");
        }
        sb.AppendLine("- Output: `" + project.ProjectFolder + "`");
        sb.AppendLine("- Processed: " + manifest.Files.Count(file => file.Status == "Processed").ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("- Failed: " + manifest.Files.Count(file => file.Status == "Failed").ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("- OCR completed: " + manifest.Files.Count(file => string.Equals(file.OcrStatus, "Completed", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture));
        sb.AppendLine();
        sb.AppendLine("| Status | Type | OCR | Original | Prepared |");
        sb.AppendLine("| --- | --- | --- | --- | --- |");
        foreach (ProcessedFileRecord file in manifest.Files)
        {
            // The Prepared column shows the first non-blank path in the order prepared text, then
            // markdown, then metadata JSON.
            string prepared = !string.IsNullOrWhiteSpace(file.PreparedTextPath) ? file.PreparedTextPath : (!string.IsNullOrWhiteSpace(file.MarkdownPath) ? file.MarkdownPath : file.MetadataJsonPath);
            // A confidence of 0 or less is left out of the cell, so "Completed" with 87.6 renders
            // as "Completed 88%", while a zero-confidence record shows just its status.
            string ocr = string.IsNullOrWhiteSpace(file.OcrStatus) ? "" : file.OcrStatus + (file.OcrAverageConfidence > 0 ? " " + file.OcrAverageConfidence.ToString("0", CultureInfo.InvariantCulture) + "%" : "");
            sb.AppendLine("| " + Md(file.Status) + " | " + Md(file.FileType) + " | " + Md(ocr) + " | " + Md(file.RelativePath) + " | " + Md(prepared) + " |");
        }
        return sb.ToString();
    }



    /// <summary>
    /// Every value is quoted, even when it has no comma, and null becomes an empty quoted field;
    /// a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? value)
    {
        if (value == null) value = "";
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Makes a value fit in one Markdown table cell. It escapes pipes so they do not split the cell
    /// and turns line breaks into spaces; EscapeMd turns them into &lt;br&gt; instead.
    /// </summary>
    private static string Md(string? value)
    {
        return (value ?? "").Replace("|", "\\|").Replace("\r\n", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Returns an empty string for a table with no columns, because a header-less Markdown table
    /// would be invalid. Otherwise it emits a header row, a separator row of "---" cells and one
    /// line per data row.
    /// </summary>
    private static string DataTableToMarkdown(DataTable dt)
    {
        if (dt.Columns.Count == 0) return "";
        StringBuilder sb = new StringBuilder();
        sb.Append("| ");
        sb.Append(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(column => EscapeMd(column.ColumnName))));
        sb.AppendLine(" |");
        sb.Append("| ");
        sb.Append(string.Join(" | ", Enumerable.Repeat("---", dt.Columns.Count)));
        sb.AppendLine(" |");
        foreach (DataRow row in dt.Rows)
        {
            sb.Append("| ");
            // Convert.ToString turns DBNull cells into an empty string, and EscapeMd keeps
            // multi-line cells on a single table row.
            sb.Append(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(column => EscapeMd(Convert.ToString(row[column]) ?? ""))));
            sb.AppendLine(" |");
        }
        return sb.ToString();
    }

    private static string EscapeMd(string value)
    {
        // Unlike Md, line breaks become <br> so multi-line spreadsheet cells keep their line
        // structure when rendered.
        return (value ?? "").Replace("|", "\\|").Replace("\r\n", "<br>").Replace("\n", "<br>");
    }

    private static DataTable ReadCsvToDataTable(string path)
    {
        // Malformed quoting, short rows and header validation are all tolerated instead of
        // throwing, the delimiter is guessed from the content, and fields are trimmed.
        CsvConfiguration cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            BadDataFound = null,
            MissingFieldFound = null,
            HeaderValidated = null,
            DetectDelimiter = true,
            TrimOptions = TrimOptions.Trim
        };

        DataTable dt = new DataTable();
        using (StreamReader sr = new StreamReader(path, Encoding.UTF8, true))
        using (CsvReader csv = new CsvReader(sr, cfg))
        {
            // CsvHelper needs a Read before ReadHeader so the first record is loaded and then
            // taken as the header.
            csv.Read();
            csv.ReadHeader();
            foreach (string header in csv.HeaderRecord ?? Array.Empty<string>())
            {
                // A blank header is named after its position, and repeated names get numeric
                // suffixes. Headers "Name,Name,,Name" become Name, Name_2, Column3, Name_3: the
                // second Name finds Name taken and moves to _2, and the fourth finds both Name and
                // Name_2 taken and settles on _3.
                string name = string.IsNullOrWhiteSpace(header) ? "Column" + (dt.Columns.Count + 1).ToString(CultureInfo.InvariantCulture) : header.Trim();
                string unique = name;
                int i = 1;
                while (dt.Columns.Contains(unique))
                {
                    unique = name + "_" + (++i).ToString(CultureInfo.InvariantCulture);
                }
                dt.Columns.Add(unique);
            }

            // Only as many fields as there are header columns are read. Extra trailing fields are
            // dropped, and a short row's missing fields come back null and are stored as "".
            while (csv.Read())
            {
                DataRow row = dt.NewRow();
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    row[i] = csv.GetField(i) ?? "";
                }
                dt.Rows.Add(row);
            }
        }
        return dt;
    }

    /// <summary>
    /// Each worksheet becomes a "# name" heading followed by its table. Sheets with no used cells
    /// are skipped entirely, and the workbook is disposed after the text is built.
    /// </summary>
    private static string WorkbookToMarkdown(string path)
    {
        StringBuilder sb = new StringBuilder();
        using (XLWorkbook wb = new XLWorkbook(path))
        {
            foreach (IXLWorksheet ws in wb.Worksheets)
            {
                IXLRange? used = ws.RangeUsed();
                if (used == null) continue;
                sb.AppendLine("# " + ws.Name);
                sb.AppendLine();
                sb.AppendLine(DataTableToMarkdown(WorksheetToDataTable(used)));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The first row of the used range supplies headers and every later row becomes a data row.
    /// Cells are read through their formatted display text, so dates and numbers appear as they do
    /// in Excel.
    /// </summary>
    private static DataTable WorksheetToDataTable(IXLRange used)
    {
        DataTable dt = new DataTable();
        for (int col = 1; col <= used.ColumnCount(); col++)
        {
            string header = used.Cell(1, col).GetFormattedString(null).Trim();
            // The number is the column's position inside the used range, not the sheet letter; if
            // the range starts at column C, its first blank header is Column1.
            if (string.IsNullOrWhiteSpace(header)) header = "Column" + col.ToString(CultureInfo.InvariantCulture);
            string unique = header;
            int i = 1;
            while (dt.Columns.Contains(unique))
            {
                unique = header + "_" + (++i).ToString(CultureInfo.InvariantCulture);
            }
            dt.Columns.Add(unique);
        }

        for (int row = 2; row <= used.RowCount(); row++)
        {
            DataRow dr = dt.NewRow();
            for (int col = 1; col <= used.ColumnCount(); col++)
            {
                // The used range is 1-based but DataRow columns are 0-based, so range column 1
                // fills table column 0.
                dr[col - 1] = used.Cell(row, col).GetFormattedString(null);
            }
            dt.Rows.Add(dr);
        }
        return dt;
    }

    private static string ExtractDocx(string path)
    {
        using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
        {
            // Opens the document read-only and concatenates the body's text with no separators
            // added between paragraphs. A missing part, document or body yields "".
            return doc.MainDocumentPart?.Document?.Body?.InnerText ?? "";
        }
    }

    /// <summary>
    /// For a missing file, size is reported as 0 and both dates as empty strings instead of
    /// throwing.
    /// </summary>
    private static JObject BuildMediaMetadata(string path)
    {
        FileInfo info = new FileInfo(path);
        string type = GetMediaType(path);
        JObject result = new JObject
        {
            ["filename"] = info.Name,
            ["source_path"] = path,
            ["extension"] = info.Extension,
            ["media_type"] = type,
            ["bytes"] = info.Exists ? info.Length : 0,
            ["created_at"] = info.Exists ? info.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture) : "",
            ["modified_at"] = info.Exists ? info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) : ""
        };

        // ffprobe runs once here and its result is handed to the video and audio readers, so the
        // external process is not started twice.
        JObject? ffprobe = ReadFfprobeMetadata(path);
        if (ffprobe != null)
        {
            result["ffprobe"] = ffprobe;
        }

        // The branches are exclusive, so at most one of image, video or audio is added.
        if (type == "image")
        {
            result["image"] = ReadImageMetadata(path);
        }
        else if (type == "video")
        {
            result["video"] = ReadVideoMetadata(path, ffprobe);
        }
        else if (type == "audio")
        {
            result["audio"] = ReadAudioMetadata(path, ffprobe);
        }

        // The common block is built last because it reads values back out of the detail section
        // added above.
        result["common"] = BuildMediaCommonMetadata(path, result);
        return result;
    }

    private static JObject BuildMediaCommonMetadata(string path, JObject media)
    {
        FileInfo info = new FileInfo(path);
        // Candidates are passed to FirstNonEmpty in priority order: an audio title tag wins over
        // the file name, video duration over audio, and image dimensions over video.
        string title = FirstNonEmpty(TokenString(media, "audio", "title"), Path.GetFileNameWithoutExtension(path));
        string duration = FirstNonEmpty(TokenString(media, "video", "duration"), TokenString(media, "audio", "duration"));
        string dimensions = FirstNonEmpty(TokenString(media, "image", "dimensions"), TokenString(media, "video", "dimensions"));
        bool transcriptAvailable = TokenBool(media, "video", "transcriptAvailable") || TokenBool(media, "audio", "transcriptAvailable");
        return new JObject
        {
            ["title"] = title,
            ["author"] = FirstNonEmpty(TokenString(media, "audio", "artist")),
            ["description"] = "",
            ["language"] = "",
            ["keywords"] = new JArray(),
            ["createdDate"] = info.Exists ? info.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture) : "",
            ["modifiedDate"] = info.Exists ? info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) : "",
            ["source"] = path,
            ["license"] = "",
            ["duration"] = string.IsNullOrWhiteSpace(duration) ? JValue.CreateNull() : JToken.FromObject(duration),
            ["dimensions"] = string.IsNullOrWhiteSpace(dimensions) ? JValue.CreateNull() : JToken.FromObject(dimensions),
            ["pageCount"] = JValue.CreateNull(),
            ["wordCount"] = JValue.CreateNull(),
            ["transcriptAvailable"] = transcriptAvailable,
            ["thumbnailUrl"] = ""
        };
    }

    private static string BuildMediaMetadataMarkdown(string path, OcrResult? ocr = null)
    {
        // This re-runs the full metadata build, including ffprobe, just to render the detail
        // section.
        JObject metadata = BuildMediaMetadata(path);
        FileInfo info = new FileInfo(path);
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# Media asset");
        sb.AppendLine();
        sb.AppendLine("- Filename: " + info.Name);
        sb.AppendLine("- Media type: " + GetMediaType(path));
        sb.AppendLine("- Extension: " + info.Extension);
        sb.AppendLine("- Bytes: " + (info.Exists ? info.Length.ToString(CultureInfo.InvariantCulture) : "0"));
        sb.AppendLine("- Source path: " + path);
        sb.AppendLine("- Created UTC: " + (info.Exists ? info.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture) : ""));
        sb.AppendLine("- Modified UTC: " + (info.Exists ? info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) : ""));
        // Takes whichever detail section exists; BuildMediaMetadata only ever adds one.
        JObject? detail = metadata["image"] as JObject ?? metadata["video"] as JObject ?? metadata["audio"] as JObject;
        if (detail != null)
        {
            sb.AppendLine();
            foreach (JProperty p in detail.Properties())
            {
                // Nested values such as the detectedObjects array are skipped because they do not
                // fit on a single bullet line.
                if (p.Value.Type == JTokenType.Object || p.Value.Type == JTokenType.Array) continue;
                sb.AppendLine("- " + p.Name + ": " + p.Value);
            }
        }
        sb.AppendLine();
        if (ocr == null)
        {
            sb.AppendLine("This record preserves searchable metadata for a local media asset.");
        }
        else
        {
            sb.AppendLine("OCR status: " + ocr.Status);
            sb.AppendLine("OCR language: " + ocr.Language);
            sb.AppendLine("OCR confidence: " + ocr.AverageConfidence.ToString("0.0", CultureInfo.InvariantCulture));
            sb.AppendLine("OCR text file: " + ocr.TextPath);
        }
        return sb.ToString();
    }

    private static JObject ReadImageMetadata(string path)
    {
        // Zero or negative width or height from the header reader becomes null, and dimensions are
        // only set when both are positive, giving strings such as "1920x1080".
        var image = ReadImageHeader(path);
        JObject result = new JObject();
        result["width"] = image.Item1 > 0 ? JToken.FromObject(image.Item1) : JValue.CreateNull();
        result["height"] = image.Item2 > 0 ? JToken.FromObject(image.Item2) : JValue.CreateNull();
        result["dimensions"] = image.Item1 > 0 && image.Item2 > 0 ? JToken.FromObject(image.Item1 + "x" + image.Item2) : JValue.CreateNull();
        // When the header reader reports no format, the upper-cased extension is used as the
        // candidate, so photo.jpeg yields "JPEG".
        result["format"] = FirstNonEmpty(image.Item3, Path.GetExtension(path).TrimStart('.').ToUpperInvariant());
        result["colorProfile"] = image.Item4;
        result["hasAlpha"] = image.Item5;
        result["exif"] = image.Item6;
        result["ocrText"] = "";
        result["caption"] = "";
        result["detectedObjects"] = new JArray();
        return result;
    }

    private static JObject ReadVideoMetadata(string path, JObject? ffprobe)
    {
        // Without ffprobe output, the streams and format objects are empty, so text fields come
        // out empty or null and the track counts are 0.
        JArray streams = ffprobe?["streams"] as JArray ?? new JArray();
        JObject format = ffprobe?["format"] as JObject ?? new JObject();
        JObject? video = streams.OfType<JObject>().FirstOrDefault(stream => string.Equals(stream.Value<string>("codec_type"), "video", StringComparison.OrdinalIgnoreCase)) ?? new JObject();
        int width = ParseIntText(video.Value<string>("width"));
        int height = ParseIntText(video.Value<string>("height"));
        JObject result = new JObject();
        result["duration"] = FormatDuration(format.Value<string>("duration"));
        result["width"] = width > 0 ? JToken.FromObject(width) : JValue.CreateNull();
        result["height"] = height > 0 ? JToken.FromObject(height) : JValue.CreateNull();
        result["dimensions"] = width > 0 && height > 0 ? JToken.FromObject(width + "x" + height) : JValue.CreateNull();
        // The average frame rate is preferred, with the nominal r_frame_rate as the fallback; the
        // bitrate likewise prefers the stream value over the container's.
        result["fps"] = ParseFps(FirstNonEmpty(video.Value<string>("avg_frame_rate"), video.Value<string>("r_frame_rate")));
        result["codec"] = video.Value<string>("codec_name") ?? "";
        result["bitrate"] = FirstNonEmpty(video.Value<string>("bit_rate"), format.Value<string>("bit_rate"));
        result["audioTracks"] = streams.OfType<JObject>().Count(stream => string.Equals(stream.Value<string>("codec_type"), "audio", StringComparison.OrdinalIgnoreCase));
        result["subtitleTracks"] = streams.OfType<JObject>().Count(stream => string.Equals(stream.Value<string>("codec_type"), "subtitle", StringComparison.OrdinalIgnoreCase));
        result["thumbnailUrl"] = "";
        result["sceneCount"] = JValue.CreateNull();
        result["transcriptAvailable"] = false;
        return result;
    }

    private static JObject ReadAudioMetadata(string path, JObject? ffprobe)
    {
        JArray streams = ffprobe?["streams"] as JArray ?? new JArray();
        JObject format = ffprobe?["format"] as JObject ?? new JObject();
        JObject? audio = streams.OfType<JObject>().FirstOrDefault(stream => string.Equals(stream.Value<string>("codec_type"), "audio", StringComparison.OrdinalIgnoreCase)) ?? new JObject();
        // The case-insensitive keys mean "ARTIST" and "artist" land in the same entry.
        Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        JObject? formatTags = format["tags"] as JObject;
        if (formatTags != null)
        {
            foreach (JProperty tag in formatTags.Properties())
            {
                // Non-string tag values are kept as compact JSON text.
                tags[tag.Name] = tag.Value.Value<string>() ?? tag.Value.ToString(Newtonsoft.Json.Formatting.None);
            }
        }
        // ID3 tags are applied after the container tags, so for any key found in both the ID3
        // value wins.
        foreach (KeyValuePair<string, string> tag in ReadId3Tags(path))
        {
            tags[tag.Key] = tag.Value;
        }

        JObject result = new JObject();
        result["duration"] = FormatDuration(format.Value<string>("duration"));
        // With no stream codec, the lower-cased extension is used, so song.MP3 gives "mp3".
        result["codec"] = FirstNonEmpty(audio.Value<string>("codec_name"), Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
        result["bitrate"] = FirstNonEmpty(audio.Value<string>("bit_rate"), format.Value<string>("bit_rate"));
        result["sampleRate"] = audio.Value<string>("sample_rate") ?? "";
        result["channels"] = audio.Value<string>("channels") ?? "";
        // Each lookup tries the readable key first and then the ID3 frame name.
        result["artist"] = FirstTag(tags, "artist", "TPE1");
        result["album"] = FirstTag(tags, "album", "TALB");
        result["title"] = FirstTag(tags, "title", "TIT2");
        result["transcriptUrl"] = "";
        result["speakerCount"] = JValue.CreateNull();
        result["transcriptAvailable"] = false;
        return result;
    }

    /// <summary>
    /// Returns null on any failure: the tool cannot be started, it times out, it exits non-zero, it
    /// prints nothing, or its output is not valid JSON. Passing the path through ArgumentList keeps
    /// spaces and quotes in it from splitting the argument.
    /// </summary>
    private static JObject? ReadFfprobeMetadata(string path)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = "ffprobe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path }
            });
            if (process == null) return null;
            // Standard error is drained so the child cannot stall on a full error pipe while
            // stdout is being read.
            _ = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            // The 7-second limit only starts once standard output has been read to its end, so a
            // probe that stalls while still writing blocks on the read above and never reaches
            // this timeout. Standard error is read in the background and discarded.
            if (!process.WaitForExit(7000))
            {
                // Kill can throw if the process has exited in the meantime, so any exception here
                // is ignored.
                try { process.Kill(); } catch { }
                return null;
            }
            // A successful exit with blank output is treated as no metadata rather than handed to
            // the JSON parser.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output)) return null;
            return JObject.Parse(output);
        }
        catch
        {
            return null;
        }
    }
}
