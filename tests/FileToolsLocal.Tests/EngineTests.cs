using System.Diagnostics;
using FileToolsLocal.Core;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>The engines of file preparation: PDF text, OCR, embeddings and redaction.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("engines-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task PdfTextComesThroughTheWorkerProcess()
    {
        PdfTextExtraction.WorkerHostPath = BuiltFile("tests", "PdfTextWorkerHost", "PdfTextWorkerHost.dll");
        var pdf = WritePdf(12, "Quarterly revenue report", "Warehouse inventory audit");

        var document = await PdfTextExtraction.ExtractAsync(pdf, CancellationToken.None);

        Assert.Equal(2, document.Pages.Count);
        Assert.Contains("Quarterly revenue report", document.Pages[0].Text);
        Assert.Contains("Warehouse inventory audit", document.Pages[1].Text);
        Assert.Contains("Warehouse inventory audit", document.Text);
    }

    [Fact]
    public async Task APdfPastThePageLimitIsRefusedByTheWorkerAsInvalidData()
    {
        PdfTextExtraction.WorkerHostPath = BuiltFile("tests", "PdfTextWorkerHost", "PdfTextWorkerHost.dll");
        var pdf = WritePdf(12, Enumerable.Repeat("page", DocumentProcessingLimits.MaximumPdfPages + 1).ToArray());

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => PdfTextExtraction.ExtractAsync(pdf, CancellationToken.None));
        Assert.Contains("500-page", error.Message);
    }

    [Fact]
    public async Task OcrReadsTheWordsOfAPngWithPrintedText()
    {
        if (!OcrService.GetRuntimeInfo().IsAvailable)
            return;
        var pages = Path.Combine(_folder, "pages");
        var render = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [BuiltFile("FileToolsLocal.PdfRenderer", "fenvitia-pdf-renderer.dll"), WritePdf(28, "INVOICE PAID IN FULL"), pages, "200"]);
        render.WaitForExit();

        var ocr = await OcrService.TryRunAsync(Path.Combine(pages, "page-0001.png"), new ProcessingSettings(), Path.Combine(_folder, "ocr"), "scan", CancellationToken.None);

        Assert.Equal("Completed", ocr.Status);
        Assert.True(ocr.UsedOcr);
        Assert.Contains("INVOICE PAID IN FULL", ocr.Text);
        Assert.Equal(ocr.Text, File.ReadAllText(ocr.TextPath));
        Assert.True(ocr.AverageConfidence > 50);
    }

    [Fact]
    public async Task ChunkAndEmbedThenAskRanksTheRightFilesChunkFirst()
    {
        PdfTextExtraction.WorkerHostPath = BuiltFile("tests", "PdfTextWorkerHost", "PdfTextWorkerHost.dll");
        var docs = Directory.CreateDirectory(Path.Combine(_folder, "docs")).FullName;
        File.Move(WritePdf(10, "Annual sales income rose to four million dollars."), Path.Combine(docs, "results.pdf"));
        File.WriteAllText(Path.Combine(docs, "trail.txt"), "The mountain trail is closed after heavy snow.");
        using var service = new FileToolsLocalService(new FileToolsLocalOptions());

        Assert.Equal(2, (await service.ChunkAndEmbedAsync(docs)).Written);
        service.PublishKnowledgeCollection(docs);
        var results = await service.AskCollectionAsync(docs, "How much money did the company earn this year?");

        Assert.Equal("results.pdf", results[0].FileName);
        Assert.Equal(1, results[0].Rank);
    }

    [Fact]
    public async Task RedactionReplacesASecretAndAnEmailAndKeepsIgnoredFindings()
    {
        var text = "Send to dana.lee@example.org with key ghp_abcdefghijklmnopqrstuvwxyz0123456789 today.";
        var engine = new LocalRedactionEngine();
        var settings = new LocalRedactionSettings { Enabled = true };

        var result = await engine.RedactAsync(text, settings, new HashSet<string>(), []);

        Assert.Equal("Send to [EMAIL] with key [API_KEY] today.", result.Text);
        Assert.Equal(["EMAIL", "API_KEY"], result.Findings.Select(f => f.Category));
        Assert.Equal("dana.lee@example.org", text.Substring(result.Findings[0].Start, result.Findings[0].Length));

        var kept = await engine.RedactAsync(text, settings, new HashSet<string> { result.Findings[0].Id }, []);
        Assert.Equal("Send to dana.lee@example.org with key [API_KEY] today.", kept.Text);
        Assert.True(kept.Findings[0].IsIgnored);
    }

    [Fact]
    public async Task RedactionNeverTakesTheMarkerBetweenJoinedParts()
    {
        const string marker = "\n\nCBPROTECTEDOUTWARDMETADATABOUNDARY\n\n";
        var joined = "token = " + marker + "password = hunter2hunter2" + marker + "note = -----BEGIN RSA PRIVATE KEY-----" + marker + "-----END RSA PRIVATE KEY-----";

        var result = await new LocalRedactionEngine().RedactAsync(joined, new LocalRedactionSettings { Enabled = true }, new HashSet<string>(), []);

        Assert.Equal(["token = ", "password = [API_KEY]", "note = -----BEGIN RSA PRIVATE KEY-----", "-----END RSA PRIVATE KEY-----"], result.Text.Split(marker));
    }

    [Fact]
    public void AProtectedProjectsTextIsSanitisedFromItsLorranorSettings()
    {
        var project = new FenviTiaProject { ProjectFolder = _folder, Redaction = new LocalRedactionSettings { Enabled = true } };
        Directory.CreateDirectory(Path.Combine(_folder, FenviTiaDefaults.ProjectFolderName));
        File.WriteAllText(Path.Combine(_folder, FenviTiaDefaults.ProjectFolderName, "project.json"), Newtonsoft.Json.JsonConvert.SerializeObject(project));
        LocalRedactionProtection.WritePolicy(project);

        Assert.True(LocalRedactionVisibility.IsProtected(_folder));
        Assert.Equal("Write to [EMAIL] today", LocalRedactionVisibility.SanitizeText(_folder, "Write to bob@example.com today"));
        Assert.Equal("{\"born\":\"1990-05-04T10:30:00+02:00\",\"note\":\"Write to [EMAIL]\"}", LocalRedactionVisibility.SanitizeResponseText(_folder, "{\"born\":\"1990-05-04T10:30:00+02:00\",\"note\":\"Write to bob@example.com\"}"));
    }

    private string WritePdf(int fontSize, params string[] pageTexts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pageTexts)
            builder.AddPage(PageSize.A5).AddText(text, fontSize, new PdfPoint(40, 400), font);
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>A file built beside this test assembly's configuration, under another project folder.</summary>
    private static string BuiltFile(params string[] parts)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "FileToolsLocal.sln")))
            root = root.Parent!;
        var project = Path.Combine([root.FullName, .. parts[..^1]]);
        return Path.Combine(project, "bin", bin.Parent!.Name, bin.Name, parts[^1]);
    }
}
