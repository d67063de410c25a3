// Stands in for PdfiumViewer's PdfDocument (the PdfiumViewer package is not served): only the members
// FileToolsLocal.PdfRenderer's Program.cs calls. PDFium does the work through the PDFtoImage package; the
// rendered SkiaSharp bitmap is copied into a System.Drawing image, the type PdfiumViewer hands back.
using System.Drawing;
using System.Drawing.Imaging;
using PDFtoImage;
using SkiaSharp;

namespace PdfiumViewer;

public sealed class PdfDocument : IDisposable
{
    private readonly Stream _stream;

    private PdfDocument(Stream stream)
    {
        _stream = stream;
        // Sizes are in points (72 per inch); reading them also fails fast on a file that is not a PDF.
        PageSizes = Conversion.GetPageSizes(_stream, leaveOpen: true).ToList();
    }

    public int PageCount => PageSizes.Count;

    public IList<SizeF> PageSizes { get; }

    public static PdfDocument Load(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            return new PdfDocument(stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renders one page (from 0) to an image of exactly width by height pixels, stamped with the
    /// given resolution.
    /// </summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
    {
        var options = new RenderOptions(Width: width, Height: height, WithAspectRatio: false,
            WithAnnotations: (flags & PdfRenderFlags.Annotations) != 0, BackgroundColor: SKColors.White);
        using var rendered = Conversion.ToImage(_stream, page, leaveOpen: true, options: options);
        using var pixels = rendered.PeekPixels();
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            if (!pixels.ReadPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul), data.Scan0, data.Stride, 0, 0))
                throw new InvalidOperationException("PDF page " + (page + 1) + " could not be rendered.");
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        bitmap.SetResolution(dpiX, dpiY);
        return bitmap;
    }

    public void Dispose() => _stream.Dispose();
}
