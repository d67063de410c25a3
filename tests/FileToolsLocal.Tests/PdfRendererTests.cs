/*
 * Drives the PDF renderer as a separate dotnet process against small PDFs generated in memory, and
 * checks its exit codes and the pixel size of the PNGs it writes. Run finds the solution root by
 * walking up from the test output folder and starts the renderer built under the same
 * configuration and framework folder names. WritePdf builds a minimal valid PDF by hand, and
 * PngSize reads width and height from the PNG header, so the tests need no PDF or image library.
 * Each test class instance uses its own temp folder, which Dispose deletes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>
/// Runs the 003 renderer program (built through the project reference) on PDFs written here.
/// </summary>
public sealed class PdfRendererTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pdf-renderer-").FullName;

    [Fact]
    public void RendersEveryPageToAPngSizedByTheDpi()
    {
        var output = Path.Combine(_folder, "out");
        // At 150 DPI a page of w × h points renders to w/72·150 pixels wide: 288×144 gives
        // 600×300, and 144×432 gives 300×900.
        Assert.Equal(0, Run(WritePdf((288, 144), (144, 432)), output, "150"));
        Assert.Equal((600, 300), PngSize(Path.Combine(output, "page-0001.png")));
        Assert.Equal((300, 900), PngSize(Path.Combine(output, "page-0002.png")));
    }

    [Theory]
    [InlineData(501, 72)]
    [InlineData(2, 14400)]
    public void PagesPastTheBudgetFailWithoutWritingAnyPng(int pageCount, int lastPageSide)
    {
        // Either 501 pages of 72 points each, or two pages whose last side is 14400 points (30000
        // pixels at 150 DPI). Both must fail with exit code 1 before any PNG exists.
        var pages = Enumerable.Repeat((72, 72), pageCount - 1).Append((lastPageSide, lastPageSide)).ToArray();
        var output = Path.Combine(_folder, "out");
        Assert.Equal(1, Run(WritePdf(pages), output, "150"));
        Assert.Empty(Directory.GetFiles(output, "*.png"));
    }

    [Fact]
    public void BadUsageGives2AndAMissingPdfGives3()
    {
        // Two arguments without a DPI is bad usage, code 2, while a valid call naming a file that
        // does not exist gives 3.
        Assert.Equal(2, Run(Path.Combine(_folder, "a.pdf"), _folder));
        Assert.Equal(3, Run(Path.Combine(_folder, "missing.pdf"), Path.Combine(_folder, "out"), "150"));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private static int Run(params string[] args)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        // Walks up parent folders until the solution file appears. If it is never found, Parent
        // becomes null and the loop throws.
        while (!File.Exists(Path.Combine(root.FullName, "FileToolsLocal.sln")))
            root = root.Parent!;
        // Uses the dotnet host named in DOTNET_HOST_PATH, or "dotnet" from PATH when the variable
        // is unset. Stderr is redirected so the renderer's messages do not mix into the test
        // output.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardError = true };
        // Reuses this test's two innermost output folder names, the configuration and the target
        // framework, to locate the renderer's built dll.
        start.ArgumentList.Add(Path.Combine(root.FullName, "FileToolsLocal.PdfRenderer", "bin", bin.Parent!.Name, bin.Name, "fenvitia-pdf-renderer.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Draining stderr before WaitForExit keeps the child from blocking on a full pipe buffer.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Writes a PDF with one blue-filled page per (width, height) in points.</summary>
    private string WritePdf(params (int Width, int Height)[] pages)
    {
        // Object numbers are list index + 1. The catalog is object 1, and slot 2 is held for the
        // page tree until the kids are known.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new StringBuilder();
        foreach (var (width, height) in pages)
        {
            // Sets the fill colour to pure blue (0 0 1 rg) and fills a rectangle covering the
            // whole page.
            var content = $"0 0 1 rg 0 0 {width} {height} re f";
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            // The content stream was just added, so objects.Count is its object number. After this
            // Add the count equals the page's own number, which goes into kids.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents {objects.Count} 0 R >>");
            kids.Append($"{objects.Count} 0 R ");
        }
        objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {pages.Length} >>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the required free entry with generation 65535. Each entry is 20 bytes, and
        // offsets are character counts, which equal byte offsets because the text is written as
        // ASCII.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        // For one page this gives objects 1 to 4 and /Size 5, counting the free entry 0.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(_folder, "in.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    private static (int Width, int Height) PngSize(string path)
    {
        // The 8-byte PNG signature is followed by the IHDR chunk's length and type fields, so
        // width and height are the big-endian 32-bit values at byte offsets 16 and 20.
        var header = File.ReadAllBytes(path).AsSpan(16, 8);
        return (BinaryPrimitives.ReadInt32BigEndian(header), BinaryPrimitives.ReadInt32BigEndian(header[4..]));
    }
}
