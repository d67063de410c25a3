/*
 * Enforces the render limits, throwing InvalidOperationException for a bad page count or for a
 * page too large in pixels at the chosen dpi.
 */
namespace FileToolsLocal.PdfRenderer.Windows;

public static class PdfRenderBudget
{
    public static void ValidatePageCount(int count)
    {
        if (count < 1 || count > FileToolsLocal.Core.DocumentProcessingLimits.MaximumPdfPages)
            throw new InvalidOperationException("PDF must contain between 1 and " + FileToolsLocal.Core.DocumentProcessingLimits.MaximumPdfPages.ToString() + " pages. Split larger documents before importing.");
    }

    /// <summary>
    /// Points are 1/72 inch and are rounded up; a 612 by 792 point Letter page at 300 dpi gives
    /// 2550 by 3300, or 8,415,000 pixels, under the 40,000,000 cap.
    /// </summary>
    public static (int Width, int Height) GetDimensions(double widthPoints, double heightPoints, int dpi)
    {
        var width = Math.Ceiling(widthPoints / 72.0 * dpi);
        var height = Math.Ceiling(heightPoints / 72.0 * dpi);
        // Checking before the cast rejects NaN or infinite sizes and keeps both values within int
        // range.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > FileToolsLocal.Core.DocumentProcessingLimits.MaximumImageDimension || height > FileToolsLocal.Core.DocumentProcessingLimits.MaximumImageDimension || width * height > FileToolsLocal.Core.DocumentProcessingLimits.MaximumPagePixels)
            throw new InvalidOperationException("PDF page exceeds the rendering size limit. Lower the OCR resolution or split/resize the source document.");
        return ((int)width, (int)height);
    }
}
