/*
 * Shared helpers for preparing project files. They cover where outputs and manifests live under
 * the project folder, which files are processed and what media type they are, and small readers
 * that take facts from ID3 tags, image headers, cloud sidecar files and markdown tables by reading
 * bytes or text directly. The readers swallow read and parse errors and return empty or zero
 * values, so one damaged file gives blank fields instead of stopping a run. WriteMetadataAsync
 * combines a format's details with the prepared text and with the OCR fields that ApplyOcrResult
 * copied onto the record. PdfScratchCleanup deletes old OCR page images, limited to the OCR
 * folder.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFExtractor;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Lower-case with the leading dot, to match Path.GetExtension after ToLowerInvariant in
    /// GetMediaType; an extension found in none of the lists has no media type.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic"];
    private static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v", ".avi", ".mkv", ".webm", ".wmv"];
    private static readonly string[] AudioExtensions = [".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma"];

    /// <summary>
    /// Generated outputs live in named folders directly under the project folder (prepared,
    /// metadata, ocr, chunks, reports).
    /// </summary>
    private static string GetProjectOutputFolder(FenviTiaProject project, string name) =>
        Path.Combine(project.ProjectFolder, name);

    /// <summary>
    /// The configured local vector folder wins; otherwise the project's "vectors" folder.
    /// </summary>
    private static string GetLocalVectorFolder(FenviTiaProject project) =>
        string.IsNullOrWhiteSpace(project.Publish?.LocalVectorFolder)
            ? Path.Combine(project.ProjectFolder, FenviTiaDefaults.VectorsFolderName)
            : project.Publish.LocalVectorFolder;

    /// <summary>
    /// Unlike the static path helpers, this one needs the instance because the registry decides the
    /// internal folder.
    /// </summary>
    private string GetProjectInternalFolder(FenviTiaProject project) =>
        _registry.GetProjectInternalFolder(project);

    /// <summary>
    /// The three manifests share the internal folder named by FenviTiaDefaults.ProjectFolderName
    /// inside the project folder.
    /// </summary>
    private static string GetPreparedManifestPath(FenviTiaProject project) =>
        Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, FenviTiaDefaults.PreparedManifestFileName);

    private static string GetChunkManifestPath(FenviTiaProject project) =>
        Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, FenviTiaDefaults.ChunkManifestFileName);

    private static string GetPublishManifestPath(FenviTiaProject project) =>
        Path.Combine(project.ProjectFolder, FenviTiaDefaults.ProjectFolderName, FenviTiaDefaults.PublishManifestFileName);

    /// <summary>
    /// The last prepared manifest, or an empty one when the project was never prepared.
    /// </summary>
    private static PreparedFileManifest LoadPreparedManifest(FenviTiaProject project)
    {
        // A file that deserializes to null gives a blank manifest without the project's id, name
        // and folder; the missing-file branch does fill these in.
        var path = GetPreparedManifestPath(project);
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<PreparedFileManifest>(File.ReadAllText(path, Encoding.UTF8)) ?? new PreparedFileManifest()
            : new PreparedFileManifest { ProjectId = project.ProjectId, ProjectName = project.Name, ProjectFolder = project.ProjectFolder };
    }

    /// <summary>
    /// A tracked asset is addressed by its stored revision ("_assets/id/revision/name"), the same
    /// form the state store records; other files by their place under the project's sources.
    /// </summary>
    private static string GetProjectInputRelativePath(FenviTiaProject project, string sourcePath)
    {
        // A blank path gives an empty string rather than an error.
        if (string.IsNullOrWhiteSpace(sourcePath)) return "";
        // The asset lookup goes first, so a file registered as an asset is keyed by revision, and
        // a new revision of the same source gets a new path.
        var asset = new ProjectAssetService(project.ProjectFolder).FindBySourcePath(sourcePath);
        return asset is not null
            ? Path.Combine("_assets", asset.Id, asset.CurrentRevisionId, Path.GetFileName(asset.SourcePath))
            : FenviTiaStateStore.GetProjectRelativePath(project, sourcePath);
    }

    private static string GetRelativePath(string root, string path) => FenviTiaStateStore.GetRelativePath(root, path);

    /// <summary>The upper-case extension without its dot, as the state store records file types.</summary>
    private static string GetFileKind(string path) =>
        Path.GetExtension(path).TrimStart('.').ToUpperInvariant();

    private static string GetMediaType(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Case-insensitive through the lower-casing above: "clip.MOV" is "video" and "notes.pdf"
        // gives "".
        return ImageExtensions.Contains(extension) ? "image"
            : VideoExtensions.Contains(extension) ? "video"
            : AudioExtensions.Contains(extension) ? "audio"
            : "";
    }

    private static bool IsImage(string path) => GetMediaType(path) == "image";

    /// <summary>
    /// True for any image, video or audio extension.
    /// </summary>
    private static bool IsMedia(string path) => GetMediaType(path).Length > 0;

    /// <summary>
    /// A file is prepared only when its type is one the project's processing settings include.
    /// </summary>
    private static bool ShouldProcess(FenviTiaProject project, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // A project without processing settings uses a fresh ProcessingSettings, so its defaults
        // decide.
        var processing = project.Processing ?? new ProcessingSettings();
        // Document types have their own cases. Any other extension is processed only if it is a
        // known media type and media metadata is enabled, so an unlisted type such as ".zip" is
        // never processed.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => processing.IncludePdf,
            ".docx" => processing.IncludeDocx,
            ".txt" => processing.IncludeText,
            ".md" or ".markdown" => processing.IncludeMarkdown,
            ".csv" or ".xlsx" => processing.IncludeTables,
            _ => IsMedia(path) && processing.IncludeMediaMetadata
        };
    }

    /// <summary>
    /// The uid depends only on project id, source path and chunk index, so chunking the same file
    /// again gives the same uids position by position, and a changed source path gives new ones.
    /// </summary>
    private static string BuildChunkUid(FenviTiaProject project, string sourcePath, int chunkIndex) =>
        HashUtils.ComputeSha256(project.ProjectId + "|" + sourcePath + "|" + chunkIndex.ToString(CultureInfo.InvariantCulture));

    /// <summary>The first "page N" marker in a chunk, or 0 when the chunk names no page.</summary>
    private static int GuessPage(string text)
    {
        // Case-insensitive, and takes the first match: "See Page 12, then page 14" gives 12; a
        // number too large for int gives 0.
        var match = Regex.Match(text ?? "", "page\\s+(\\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var page) ? page : 0;
    }

    /// <summary>The ".cloudsource.json" sidecar a cloud sync writes beside a downloaded file.</summary>
    private static JObject? ReadCloudSourceSidecar(string sourcePath)
    {
        try
        {
            // The sidecar name is the full source file name plus ".cloudsource.json", as in
            // "a.pdf.cloudsource.json". Any read or JSON error returns null, so a corrupt sidecar
            // looks like a missing one.
            var path = sourcePath + ".cloudsource.json";
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : null;
        }
        catch
        {
            return null;
        }
    }

    private static string FirstCloudMetadataValue(JObject? metadata, params string[] keys)
    {
        if (metadata is null) return "";
        foreach (var key in keys)
        {
            // Only string tokens count; a key whose value is a number or an object is skipped and
            // the next key is tried, in the order given.
            var value = metadata[key]?.Type == JTokenType.String ? metadata.Value<string>(key) : null;
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }

    private static string FirstTag(Dictionary<string, string> tags, params string[] keys)
    {
        // The first non-blank tag in the given key order wins, trimmed.
        foreach (var key in keys)
            if (tags.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return "";
    }

    /// <summary>Seconds as "h:mm:ss"; blank or unreadable input gives "".</summary>
    private static string FormatDuration(string? seconds)
    {
        // Negative, NaN and infinite values are rejected as well as text that is not a number.
        if (!double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0 || double.IsNaN(value) || double.IsInfinity(value))
            return "";
        var span = TimeSpan.FromSeconds(value);
        // Hours are not wrapped at 24 and fractions of a second are dropped: "3725.4" gives
        // "1:02:05" and "90000" gives "25:00:00".
        return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + span.ToString("\\:mm\\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>A frame rate such as "30000/1001" as a number rounded to 3 places, else null.</summary>
    private static JToken ParseFps(string rate)
    {
        // A single number counts as a rate over 1. "30000/1001" gives 29.97 and "25" gives 25,
        // while "0/0", "abc" or "1/2/3" give a JSON null.
        var parts = (rate ?? "").Split('/');
        var denominator = 1d;
        if (parts.Length is 1 or 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
            && (parts.Length == 1 || double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator))
            && denominator > 0 && numerator > 0)
            return Math.Round(numerator / denominator, 3);
        return JValue.CreateNull();
    }

    /// <summary>
    /// Text frames of an ID3v2.3/2.4 header (TIT2, TPE1, TALB, ...) and the title, artist and
    /// album of an ID3v1 trailer. Unreadable tags give an empty set.
    /// </summary>
    private static Dictionary<string, string> ReadId3Tags(string path)
    {
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[10];
            // Only version 3 and 4 headers are read. The tag size in bytes 6 to 9 uses seven bits
            // per byte, so 00 00 02 01 means 2 × 128 + 1 = 257 bytes.
            if (stream.Read(header, 0, 10) == 10 && header[0] == 'I' && header[1] == 'D' && header[2] == '3' && header[3] is 3 or 4)
            {
                var size = (header[6] << 21) | (header[7] << 14) | (header[8] << 7) | header[9];
                // At most 1 MiB of frames is read, and the loop below stays within the bytes
                // actually read.
                var body = new byte[Math.Min(size, 1 << 20)];
                var read = stream.Read(body, 0, body.Length);
                for (var offset = 0; offset + 10 <= read;)
                {
                    var id = Encoding.ASCII.GetString(body, offset, 4);
                    // A zero byte where a frame id should be marks padding, so the walk ends.
                    if (id[0] == '\0') break;
                    // Each frame has a 10-byte header: a 4-byte id, a 4-byte size and two flag
                    // bytes. Version 4 sizes use the same seven-bit form as the tag header;
                    // version 3 sizes are plain 32-bit big-endian.
                    var frameSize = header[3] == 4
                        ? (body[offset + 4] << 21) | (body[offset + 5] << 14) | (body[offset + 6] << 7) | body[offset + 7]
                        : (body[offset + 4] << 24) | (body[offset + 5] << 16) | (body[offset + 6] << 8) | body[offset + 7];
                    // A zero, negative or overrunning size ends the walk, which keeps every slice
                    // inside the buffer.
                    if (frameSize <= 0 || offset + 10 + frameSize > read) break;
                    // Text frames have ids starting with T. Their first data byte names the
                    // encoding, with unknown codes read as Latin-1, and the text follows. A later
                    // frame with the same id replaces an earlier one.
                    if (id[0] == 'T' && frameSize > 1)
                    {
                        var encoding = body[offset + 10] switch
                        {
                            1 => Encoding.Unicode,
                            2 => Encoding.BigEndianUnicode,
                            3 => Encoding.UTF8,
                            _ => Encoding.Latin1
                        };
                        // Trimming removes terminators, a decoded byte-order mark and spaces.
                        var text = encoding.GetString(body, offset + 11, frameSize - 1).Trim('\0', '\uFEFF', ' ');
                        if (text.Length > 0) tags[id] = text;
                    }
                    offset += 10 + frameSize;
                }
            }
            // ID3v1 is a fixed 128-byte trailer starting with "TAG". Its 30-byte title, artist and
            // album fields at offsets 3, 33 and 63 fill TIT2, TPE1 and TALB only where the v2 tag
            // gave nothing.
            if (stream.Length >= 128)
            {
                var trailer = new byte[128];
                stream.Seek(-128, SeekOrigin.End);
                if (stream.Read(trailer, 0, 128) == 128 && trailer[0] == 'T' && trailer[1] == 'A' && trailer[2] == 'G')
                {
                    void Add(string key, int start, int length)
                    {
                        var value = Encoding.Latin1.GetString(trailer, start, length).Trim('\0', ' ');
                        if (value.Length > 0 && !tags.ContainsKey(key)) tags[key] = value;
                    }
                    Add("TIT2", 3, 30);
                    Add("TPE1", 33, 30);
                    Add("TALB", 63, 30);
                }
            }
        }
        catch
        {
        }
        // An exception part-way through keeps whatever tags were collected before it.
        return tags;
    }

    /// <summary>
    /// Width, height, format, colour model, alpha and EXIF facts read from the header of a PNG,
    /// JPEG, GIF or BMP file. Values that cannot be read stay 0 or empty.
    /// </summary>
    private static (int, int, string, string, bool, JObject) ReadImageHeader(string path)
    {
        // The returned tuple holds width, height, format, colour model, whether there is alpha,
        // and an EXIF object that only ever gets a "present" flag.
        var exif = new JObject();
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[32];
            var read = stream.Read(head, 0, head.Length);
            if (read >= 26 && head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
            {
                // PNG's IHDR chunk follows the 8-byte signature and 8-byte chunk header, so width
                // and height are big-endian at offsets 16 and 20 and the colour type is at 25.
                var width = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                var height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                var colorType = head[25];
                // Colour types 0 and 4 are greyscale, 3 is palette, and 2 and 6 are RGB; types 4
                // and 6 carry alpha.
                var model = colorType switch { 0 or 4 => "Grayscale", 3 => "Indexed", _ => "RGB" };
                return (width, height, "PNG", model, colorType is 4 or 6, exif);
            }
            // GIF stores the logical screen size little-endian at offsets 6 and 8.
            if (read >= 10 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F')
                return (head[6] | (head[7] << 8), head[8] | (head[9] << 8), "GIF", "Indexed", false, exif);
            // BMP width and height sit in the info header at 18 and 22. A negative height marks a
            // top-down bitmap, hence the absolute value, and 32 bits per pixel at offset 28 is
            // taken as alpha.
            if (read >= 26 && head[0] == 'B' && head[1] == 'M')
                return (BitConverter.ToInt32(head, 18), Math.Abs(BitConverter.ToInt32(head, 22)), "BMP", "RGB", BitConverter.ToInt16(head, 28) == 32, exif);
            if (read >= 4 && head[0] == 0xFF && head[1] == 0xD8)
            {
                // Walk the JPEG segments to the first start-of-frame marker.
                stream.Position = 2;
                var segment = new byte[4];
                // Each segment starts with FF and a marker byte, then a big-endian length that
                // counts its own two bytes; that is why the skip below is the length minus 2. The
                // walk stops at the first segment not starting with FF.
                while (stream.Read(segment, 0, 4) == 4 && segment[0] == 0xFF)
                {
                    var marker = segment[1];
                    var length = (segment[2] << 8) | segment[3];
                    // Markers C0 to CF are start-of-frame except C4, C8 and CC, which are other
                    // segment kinds. The frame data holds precision, height, width and component
                    // count, so width comes from bytes 3 and 4. One component means greyscale and
                    // four mean CMYK.
                    if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                    {
                        var frame = new byte[6];
                        if (stream.Read(frame, 0, 6) != 6) break;
                        var components = frame[5];
                        return ((frame[3] << 8) | frame[4], (frame[1] << 8) | frame[2], "JPEG", components == 1 ? "Grayscale" : components == 4 ? "CMYK" : "RGB", false, exif);
                    }
                    // Any APP1 segment sets the flag; its content is not inspected.
                    if (marker == 0xE1) exif["present"] = true;
                    stream.Position += length - 2;
                }
                // A JPEG whose frame marker was never reached keeps its format but has no size.
                return (0, 0, "JPEG", "", false, exif);
            }
        }
        catch
        {
        }
        // Formats not recognised here, such as TIFF, WebP or HEIC, and any read error give zeros
        // and empty strings.
        return (0, 0, "", "", false, exif);
    }

    /// <summary>
    /// Data rows of the pipe tables in a markdown text, each as a JSON object keyed by the table's
    /// header cells. Header and separator lines are not rows.
    /// </summary>
    private static IEnumerable<string> ExtractMarkdownTableRows(string markdown)
    {
        string[]? header = null;
        var separatorSeen = false;
        // A table is a run of consecutive lines that begin with "|" after trimming. Any other line
        // ends it and resets the header, so the next pipe line starts a new table.
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith('|'))
            {
                header = null;
                separatorSeen = false;
                continue;
            }
            // Outer pipes are trimmed first; cells then split on pipes not preceded by a
            // backslash, and "\|" inside a cell is unescaped.
            var cells = Regex.Split(line.Trim('|'), "(?<!\\\\)\\|").Select(cell => cell.Trim().Replace("\\|", "|")).ToArray();
            if (header is null)
            {
                header = cells;
                continue;
            }
            // Only the first line whose every cell is three or more dashes, optionally with
            // colons, is skipped. A table without such a line still yields its second line as a
            // row.
            if (!separatorSeen && cells.All(cell => Regex.IsMatch(cell, "^:?-{3,}:?$")))
            {
                separatorSeen = true;
                continue;
            }
            var row = new JObject();
            // Cells past the header, or under a blank header cell, are keyed "Column" plus their
            // 1-based position, and a repeated header name keeps the last cell. "| a | b |"
            // followed by "| 1 | 2 | 3 |" gives {"a":"1","b":"2","Column3":"3"}.
            for (var i = 0; i < cells.Length; i++)
                row[i < header.Length && header[i].Length > 0 ? header[i] : "Column" + (i + 1).ToString(CultureInfo.InvariantCulture)] = cells[i];
            // Rows are produced lazily, one compact JSON string each.
            yield return row.ToString(Formatting.None);
        }
    }

    private static void ApplyOcrResult(ProcessedFileRecord record, OcrResult ocr)
    {
        // Nulls become empty strings, so the later blank check on OcrStatus decides whether the
        // metadata gets an OCR block.
        record.OcrStatus = ocr.Status ?? "";
        record.OcrTextPath = ocr.TextPath ?? "";
        record.OcrJsonPath = ocr.JsonPath ?? "";
        record.OcrAverageConfidence = ocr.AverageConfidence;
        record.OcrPageCount = ocr.PageCount;
    }

    /// <summary>
    /// Reads the OCR fields from the record, so ApplyOcrResult must run first or the object shows
    /// the record's earlier values; language, used_ocr and warnings come straight from the result.
    /// </summary>
    private static JObject BuildOcrMetadataObject(ProcessedFileRecord record, OcrResult ocr) => new()
    {
        ["status"] = record.OcrStatus,
        ["used_ocr"] = ocr.UsedOcr,
        ["language"] = ocr.Language ?? "",
        ["average_confidence"] = record.OcrAverageConfidence,
        ["page_count"] = record.OcrPageCount,
        ["text_path"] = record.OcrTextPath,
        ["json_path"] = record.OcrJsonPath,
        ["warnings"] = new JArray((ocr.Warnings ?? []).Cast<object>().ToArray())
    };

    /// <summary>
    /// Writes "&lt;base&gt;.metadata.json" for a document: file facts, the format's own properties
    /// (DOCX package properties, markdown front matter, table shape), a common block with title,
    /// author, keywords, page and word counts, and the OCR outcome when OCR ran.
    /// </summary>
    private static async Task WriteMetadataAsync(string sourcePath, ProcessedFileRecord record, string metadataDir, string outputBaseName, CancellationToken cancellationToken)
    {
        var info = new FileInfo(sourcePath);
        var extension = info.Extension.ToLowerInvariant();
        // Only DOCX, markdown and table files get format details. PDF and other types get an empty
        // object, so their title falls back to the file name.
        var details = extension switch
        {
            ".docx" => ReadDocxMetadata(sourcePath),
            ".md" or ".markdown" => ReadMarkdownMetadata(sourcePath),
            ".csv" or ".xlsx" => ReadTableMetadata(sourcePath),
            _ => new JObject()
        };
        // The prepared text must already be written for the word count to use it; a missing file
        // counts as empty text.
        var preparedText = File.Exists(record.PreparedTextPath) ? await File.ReadAllTextAsync(record.PreparedTextPath, Encoding.UTF8, cancellationToken) : "";
        var metadata = new JObject
        {
            ["filename"] = info.Name,
            ["source_path"] = sourcePath,
            ["extension"] = info.Extension,
            ["file_type"] = record.FileType,
            ["bytes"] = info.Exists ? info.Length : 0,
            ["sha256"] = record.SourceSha256,
            ["created_at"] = info.Exists ? info.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture) : "",
            ["modified_at"] = info.Exists ? info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) : "",
            ["details"] = details,
            ["common"] = new JObject
            {
                ["title"] = FirstNonEmpty(TokenString(details, "title"), Path.GetFileNameWithoutExtension(sourcePath)),
                ["author"] = FirstNonEmpty(TokenString(details, "author"), TokenString(details, "creator")),
                ["keywords"] = SplitKeywords(TokenString(details, "keywords")),
                ["pageCount"] = extension == ".pdf"
                    ? FirstPositive(record.OcrPageCount, CountPdfPageMarkers(record.PreparedTextPath))
                    : TokenInt(details, "pages"),
                ["wordCount"] = FirstPositive(TokenInt(details, "words"), TokenInt(details, "wordCount"), CountWords(preparedText))
            }
        };
        if (!string.IsNullOrWhiteSpace(record.OcrStatus))
        {
            metadata["ocr"] = new JObject
            {
                ["status"] = record.OcrStatus,
                ["average_confidence"] = record.OcrAverageConfidence,
                ["page_count"] = record.OcrPageCount,
                ["text_path"] = record.OcrTextPath,
                ["json_path"] = record.OcrJsonPath
            };
        }
        // The folder is created on demand, and an earlier file with the same base name is
        // overwritten. The written path and the JSON text are both kept on the record.
        Directory.CreateDirectory(metadataDir);
        var metadataPath = Path.Combine(metadataDir, $"{outputBaseName}.metadata.json");
        var json = metadata.ToString(Formatting.Indented);
        await File.WriteAllTextAsync(metadataPath, json, new UTF8Encoding(false), cancellationToken);
        record.MetadataJsonPath = metadataPath;
        record.ExtractedMetadataJson = json;
    }

    /// <summary>Extracts one file into the project's output folders.</summary>
    private static Task PrepareOneFileCoreAsync(FenviTiaProject project, string sourcePath, ProcessedFileRecord record, CancellationToken token) =>
        ProcessOneAsync(sourcePath, record, project, token);
}

/// <summary>
/// Removes page images an older OCR run left beside its text output ("&lt;name&gt;-page-N.*" files
/// and a "&lt;name&gt;-pages" folder), only inside the project's OCR folder.
/// </summary>
public static class PdfScratchCleanup
{
    /// <summary>
    /// Both arguments must be non-blank, and the OCR text file's folder must be the OCR folder or
    /// lie below it; otherwise nothing is deleted.
    /// </summary>
    public static void RemoveLegacyPages(string ocrFolder, string? ocrTextPath)
    {
        if (string.IsNullOrWhiteSpace(ocrFolder) || string.IsNullOrWhiteSpace(ocrTextPath)) return;
        // The trailing separator stops a sibling such as "ocr2" from passing as inside "ocr". The
        // text file's folder gets one too, so the root itself passes. The comparison is ordinal
        // and case-sensitive.
        var root = Path.GetFullPath(ocrFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var text = Path.GetFullPath(ocrTextPath);
        var folder = Path.GetDirectoryName(text);
        if (folder is null || !(folder + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal) || !Directory.Exists(folder)) return;
        var stem = Path.GetFileName(text);
        // ".ocr.txt" is tried before ".txt", and only one suffix is removed: "report.ocr.txt" and
        // "report.txt" both give "report".
        foreach (var suffix in new[] { ".ocr.txt", ".txt" })
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { stem = stem[..^suffix.Length]; break; }
        if (stem.Length == 0) return;
        // An IO or access error stops the cleanup quietly, and anything already deleted stays
        // deleted.
        try
        {
            // Deletes every file whose name begins with the stem plus "-page-", then the whole
            // "-pages" folder with its contents.
            foreach (var page in Directory.EnumerateFiles(folder, stem + "-page-*"))
                File.Delete(page);
            var pages = Path.Combine(folder, stem + "-pages");
            if (Directory.Exists(pages)) Directory.Delete(pages, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
