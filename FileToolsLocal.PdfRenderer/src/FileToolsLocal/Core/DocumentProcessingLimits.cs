/*
 * Central caps on page count, image size, rendered output bytes, OCR output, helper memory and
 * elapsed time that document processing is checked against.
 */
namespace FileToolsLocal.Core;

public static class DocumentProcessingLimits
{
    public const int MaximumPdfPages = 500;
    public const int MaximumImageDimension = 16_384;
    public const long MaximumPagePixels = 40_000_000;
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes, shared by all pages of one render rather than applied
    /// per page.
    /// </summary>
    public const long MaximumRenderedBytes = 512L * 1024 * 1024;
    public const long MaximumOcrTextBytes = 16L * 1024 * 1024;
    public const long MaximumOcrTsvBytes = 64L * 1024 * 1024;
    public const long MaximumHelperPrivateBytes = 1024L * 1024 * 1024;
    public static readonly TimeSpan RenderTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan OcrPageTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan OcrDocumentTimeout = TimeSpan.FromMinutes(30);
}
