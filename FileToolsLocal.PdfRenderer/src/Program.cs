/*
 * Renders every page of a PDF to numbered PNG files at a clamped dpi, reporting through standard
 * error and the exit code: 0 for success, 1 for any exception, 2 for the wrong argument count, 3
 * for a missing PDF. All pages are size-checked before any image is written, and together they
 * share one byte budget.
 */
using System.Drawing.Imaging;
using System.Globalization;
using PdfiumViewer;
using FileToolsLocal.PdfRenderer.Windows;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("Usage: fenvitia-pdf-renderer.exe <pdf-path> <output-folder> <dpi>");
            return 2;
        }

        try
        {
            var pdfPath = Path.GetFullPath(args[0]);
            var outputFolder = Path.GetFullPath(args[1]);
            if (!File.Exists(pdfPath))
            {
                Console.Error.WriteLine("PDF file does not exist: " + pdfPath);
                return 3;
            }
            // An unparsable dpi falls back to 300, and any value is then clamped to 72–600, so
            // "1000" renders at 600.
            if (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dpi))
                dpi = 300;
            dpi = Math.Clamp(dpi, 72, 600);

            Directory.CreateDirectory(outputFolder);
            using var document = PdfDocument.Load(pdfPath);
            FileToolsLocal.PdfRenderer.Windows.PdfRenderBudget.ValidatePageCount(document.PageCount);
            // Validates all page sizes first, so a page that is too large fails before any PNG is
            // written.
            for (var i = 0; i < document.PageCount; i++)
            {
                var size = document.PageSizes[i];
                FileToolsLocal.PdfRenderer.Windows.PdfRenderBudget.GetDimensions(size.Width, size.Height, dpi);
            }

            var remainingBudget = FileToolsLocal.Core.DocumentProcessingLimits.MaximumRenderedBytes;
            for (var pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                var size = document.PageSizes[pageIndex];
                var (width, height) = FileToolsLocal.PdfRenderer.Windows.PdfRenderBudget.GetDimensions(size.Width, size.Height, dpi);
                using var image = document.Render(pageIndex, width, height, dpi, dpi, PdfRenderFlags.Annotations);
                // Zero-padded to four digits, so page index 0 becomes page-0001.png.
                var pagePath = Path.Combine(outputFolder, "page-" + (pageIndex + 1).ToString("D4", CultureInfo.InvariantCulture) + ".png");
                // Each page's stream gets only the bytes still left of the 512 MiB budget; its
                // written length is subtracted afterwards, before disposal at the end of the
                // iteration.
                using var pageStream = new LimitedOutputStream(new FileStream(pagePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None), remainingBudget);
                image.Save(pageStream, ImageFormat.Png);
                remainingBudget -= pageStream.Length;
            }

            Console.Error.WriteLine("Rendered " + document.PageCount.ToString(CultureInfo.InvariantCulture) + " PDF page(s) to " + outputFolder);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }
    }
}
