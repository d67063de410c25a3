// Stands in for PdfiumViewer's PdfRenderFlags (the PdfiumViewer package is not served): only the flags
// FileToolsLocal.PdfRenderer's Program.cs passes.
namespace PdfiumViewer;

[Flags]
public enum PdfRenderFlags
{
    None = 0,
    /// <summary>Draws the page's annotations too.</summary>
    Annotations = 0x1
}
