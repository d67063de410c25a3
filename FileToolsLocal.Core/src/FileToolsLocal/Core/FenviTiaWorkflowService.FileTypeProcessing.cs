/*
 * Turns one source file into LLM-ready text plus markdown and metadata, choosing a branch by the
 * lowercased extension. It first works out an asset subfolder and an output base name, creates
 * matching folders under the project's "prepared", "metadata" and "ocr" outputs, then runs exactly
 * one branch. PDFs can switch to OCR when the text layer is judged unusable, and images are OCRed
 * when OCR is enabled. Each branch stores the paths it wrote on the record. Text-like branches
 * finish with WriteMetadataAsync, while the image and media branches write their metadata JSON
 * themselves and read it back into the record.
 */
using PDFExtractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// The last three members are aliases with the same underlying values as Protect or
    /// DecideLater, so comparisons treat ProtectNow, ConfirmProtected and Protect as equal, and one
    /// switch cannot have case labels for both an alias and its target.
    /// </summary>
    public enum ProtectionReviewDecision
    {
        Protect,
        KeepVisible,
        DecideLater,
        ProtectNow = Protect,
        ConfirmProtected = Protect,
        RemainReview = DecideLater
    }

    /// <summary>
    /// Mutates record with output paths and OCR details and returns nothing; an unsupported
    /// extension or an unavailable OCR runtime ends in an exception after the output folders
    /// already exist.
    /// </summary>
    private static async Task ProcessOneAsync(
        string sourcePath,
        ProcessedFileRecord record,
        FenviTiaProject project,
        CancellationToken cancellationToken)
    {
        // Lowercasing lets ".PDF" or ".Docx" match the branch tests below.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var relativeDir = record.RelativePath;
        var redactionMode = project.Redaction?.Enabled == true;
        // Files under "_assets" keep their directory, e.g. "_assets/x/a.png" gives "_assets/x";
        // other files keep their directory only when MirrorFolders is set and otherwise land
        // directly in each output root.
        var assetFolder = relativeDir.StartsWith($"_assets{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            ? Path.GetDirectoryName(relativeDir) ?? ""
            : project.Processing.MirrorFolders
                ? Path.GetDirectoryName(relativeDir) ?? ""
                : "";

        if (project.Redaction?.Enabled == true)
        {
            // Redaction replaces folder names outside "_assets" with "asset-" plus the first 20
            // lowercase hex characters of the SHA-256 of record.SourcePath, so the same source
            // path always maps to the same folder without showing its name.
            assetFolder = relativeDir.StartsWith($"_assets{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                ? Path.GetDirectoryName(relativeDir) ?? ""
                : $"asset-{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(record.SourcePath))).ToLowerInvariant()[..20]}";
        }

        // Combining with an empty assetFolder yields the output root itself.
        var preparedDir = Path.Combine(GetProjectOutputFolder(project, "prepared"), assetFolder);
        var metadataDir = Path.Combine(GetProjectOutputFolder(project, "metadata"), assetFolder);
        var ocrDir = Path.Combine(GetProjectOutputFolder(project, "ocr"), assetFolder);
        Directory.CreateDirectory(preparedDir);
        Directory.CreateDirectory(metadataDir);
        Directory.CreateDirectory(ocrDir);
        // In redaction mode every output is named "content.*", relying on the per-file asset
        // folder to keep files apart.
        var outputBaseName = redactionMode ? "content" : Path.GetFileNameWithoutExtension(sourcePath);

        if (extension is ".pdf" or ".docx")
        {
            // Forced OCR skips the text-layer pass, leaving pdfDoc null; DOCX never uses
            // PdfTextExtraction.
            PdfTextDocument? pdfDoc = extension == ".pdf" && !OcrService.IsForceOcr(project.Processing)
                ? await PdfTextExtraction.ExtractAsync(sourcePath, cancellationToken)
                : null;
            var extractedText = extension == ".pdf" ? pdfDoc?.Text ?? "" : ExtractDocx(sourcePath);
            // Null for DOCX or when OCR is forced, so the OCR decision and run get no per-page
            // text in those cases.
            var pdfPages = pdfDoc?.Pages.Select(page => page.Text).ToList();
            if (extension == ".pdf" && OcrService.ShouldUseOcrForExtractedText(project.Processing, sourcePath, extractedText, pdfPages))
            {
                var ocr = await OcrService.TryRunAsync(sourcePath, project.Processing, ocrDir, outputBaseName, cancellationToken, pdfPages);
                // The OCR outcome is recorded before the availability check, so a failed run still
                // leaves its status on the record.
                ApplyOcrResult(record, ocr);
                // Throwing here stops an empty prepared file from being written for a PDF that
                // needs OCR.
                if (ocr.Status == "Unavailable")
                {
                    throw new InvalidOperationException($"This PDF needs OCR, but the OCR runtime is unavailable. {string.Join(" ", ocr.Warnings)}");
                }
                // If OCR ran but was not used, the text-layer result is kept.
                if (ocr.UsedOcr)
                {
                    extractedText = ocr.Text;
                }
            }

            var prepared = LLMTextFormatter.Format(extractedText, Path.GetFileName(sourcePath));
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            await File.WriteAllTextAsync(preparedPath, prepared, System.Text.Encoding.UTF8, cancellationToken);
            record.PreparedTextPath = preparedPath;
            await WriteMetadataAsync(sourcePath, record, metadataDir, outputBaseName, cancellationToken);
            return;
        }

        if (extension == ".txt")
        {
            var text = await File.ReadAllTextAsync(sourcePath, System.Text.Encoding.UTF8, cancellationToken);
            var prepared = LLMTextFormatter.Format(text, Path.GetFileName(sourcePath));
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            await File.WriteAllTextAsync(preparedPath, prepared, System.Text.Encoding.UTF8, cancellationToken);
            record.PreparedTextPath = preparedPath;
            await WriteMetadataAsync(sourcePath, record, metadataDir, outputBaseName, cancellationToken);
            return;
        }

        if (extension is ".md" or ".markdown")
        {
            // Markdown is copied unchanged, renamed to content.md under redaction, and also
            // formatted into prepared text.
            var markdownPath = Path.Combine(preparedDir, redactionMode ? "content.md" : Path.GetFileName(sourcePath));
            File.Copy(sourcePath, markdownPath, overwrite: true);
            var text = await File.ReadAllTextAsync(sourcePath, System.Text.Encoding.UTF8, cancellationToken);
            var prepared = LLMTextFormatter.Format(text, Path.GetFileName(sourcePath));
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            await File.WriteAllTextAsync(preparedPath, prepared, System.Text.Encoding.UTF8, cancellationToken);
            record.MarkdownPath = markdownPath;
            record.PreparedTextPath = preparedPath;
            await WriteMetadataAsync(sourcePath, record, metadataDir, outputBaseName, cancellationToken);
            return;
        }

        if (extension == ".csv")
        {
            var table = ReadCsvToDataTable(sourcePath);
            var markdown = DataTableToMarkdown(table);
            var markdownPath = Path.Combine(preparedDir, $"{outputBaseName}.md");
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            // Markdown tables are written as UTF-8 without a byte-order mark, while the prepared
            // text uses Encoding.UTF8, which writes one.
            await File.WriteAllTextAsync(markdownPath, markdown, new System.Text.UTF8Encoding(false), cancellationToken);
            await File.WriteAllTextAsync(preparedPath, LLMTextFormatter.Format(markdown, Path.GetFileName(sourcePath)), System.Text.Encoding.UTF8, cancellationToken);
            record.MarkdownPath = markdownPath;
            record.PreparedTextPath = preparedPath;
            await WriteMetadataAsync(sourcePath, record, metadataDir, outputBaseName, cancellationToken);
            return;
        }

        if (extension == ".xlsx")
        {
            // Workbook conversion yields markdown, then goes through the same two-file output as
            // CSV.
            var markdown = WorkbookToMarkdown(sourcePath);
            var markdownPath = Path.Combine(preparedDir, $"{outputBaseName}.md");
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            await File.WriteAllTextAsync(markdownPath, markdown, new System.Text.UTF8Encoding(false), cancellationToken);
            await File.WriteAllTextAsync(preparedPath, LLMTextFormatter.Format(markdown, Path.GetFileName(sourcePath)), System.Text.Encoding.UTF8, cancellationToken);
            record.MarkdownPath = markdownPath;
            record.PreparedTextPath = preparedPath;
            await WriteMetadataAsync(sourcePath, record, metadataDir, outputBaseName, cancellationToken);
            return;
        }

        // With OCR disabled, an image goes on to the IsMedia check instead of this branch.
        if (IsImage(sourcePath) && OcrService.IsOcrEnabled(project.Processing))
        {
            var ocr = await OcrService.TryRunAsync(sourcePath, project.Processing, ocrDir, outputBaseName, cancellationToken);
            ApplyOcrResult(record, ocr);
            var mediaMetadata = BuildMediaMetadataMarkdown(sourcePath, ocr);
            var mediaPath = Path.Combine(preparedDir, $"{outputBaseName}.media.md");
            var preparedPath = Path.Combine(preparedDir, $"{outputBaseName}.llm.txt");
            var metadataPath = Path.Combine(metadataDir, $"{outputBaseName}.metadata.json");
            // The "# OCR text" section is appended only when OCR returned non-blank text;
            // otherwise the prepared text is the media metadata alone.
            var prepared = string.IsNullOrWhiteSpace(ocr.Text)
                ? mediaMetadata
                : $"{mediaMetadata}{Environment.NewLine}{Environment.NewLine}# OCR text{Environment.NewLine}{Environment.NewLine}{ocr.Text}";
            await File.WriteAllTextAsync(mediaPath, mediaMetadata, new System.Text.UTF8Encoding(false), cancellationToken);
            await File.WriteAllTextAsync(preparedPath, LLMTextFormatter.Format(prepared, Path.GetFileName(sourcePath)), System.Text.Encoding.UTF8, cancellationToken);
            var mediaInfo = BuildMediaMetadata(sourcePath);
            // The "ocr" entry is always added, but "ocrText" is set only when BuildMediaMetadata
            // produced an "image" object.
            mediaInfo["ocr"] = BuildOcrMetadataObject(record, ocr);
            if (mediaInfo["image"] is JObject imageMetadata)
            {
                imageMetadata["ocrText"] = ocr.Text ?? "";
            }
            await File.WriteAllTextAsync(metadataPath, JsonConvert.SerializeObject(mediaInfo, Formatting.Indented), new System.Text.UTF8Encoding(false), cancellationToken);
            record.MarkdownPath = mediaPath;
            record.PreparedTextPath = preparedPath;
            record.MetadataJsonPath = metadataPath;
            // Reading the file back makes the record hold exactly the JSON written to disk; this
            // branch does not call WriteMetadataAsync.
            record.ExtractedMetadataJson = await File.ReadAllTextAsync(metadataPath, System.Text.Encoding.UTF8, cancellationToken);
            return;
        }

        // Non-image media, and images when OCR is off if IsMedia accepts them, get only markdown
        // and JSON metadata; PreparedTextPath stays unset.
        if (IsMedia(sourcePath))
        {
            var markdown = BuildMediaMetadataMarkdown(sourcePath);
            var markdownPath = Path.Combine(preparedDir, $"{outputBaseName}.media.md");
            var metadataPath = Path.Combine(metadataDir, $"{outputBaseName}.metadata.json");
            await File.WriteAllTextAsync(markdownPath, markdown, new System.Text.UTF8Encoding(false), cancellationToken);
            await File.WriteAllTextAsync(
                metadataPath,
                JsonConvert.SerializeObject(BuildMediaMetadata(sourcePath), Formatting.Indented),
                new System.Text.UTF8Encoding(false),
                cancellationToken);
            record.MarkdownPath = markdownPath;
            record.MetadataJsonPath = metadataPath;
            record.ExtractedMetadataJson = await File.ReadAllTextAsync(metadataPath, System.Text.Encoding.UTF8, cancellationToken);
            return;
        }

        // Reached by any extension no branch accepted, after all three output folders were
        // created.
        throw new NotSupportedException($"Unsupported file type: {extension}");
    }
}
