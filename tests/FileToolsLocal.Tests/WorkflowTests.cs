using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using FileToolsLocal.Core;
using Newtonsoft.Json;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class WorkflowTests : IDisposable
{
    private const string Secret = "ghp_4f9Kq2ZxB7mN1pR8sT3vW6yA0cD5eH2jL9uQ";
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-workflow-").FullName;
    private readonly string _source;
    private readonly string _leases;
    private readonly FenviTiaRegistryService _registry;
    private readonly FenviTiaWorkflowService _workflow;

    public WorkflowTests()
    {
        _source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        _leases = Path.Combine(_root, "leases");
        _registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        _workflow = new FenviTiaWorkflowService(_registry, _leases);
        // PDF text comes from the worker program, as in the app; the tests run its stand-in host.
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "FileToolsLocal.sln"))) root = root.Parent!;
        PdfTextExtraction.WorkerHostPath = Path.Combine(root.FullName, "tests", "PdfTextWorkerHost", "bin", bin.Parent!.Name, bin.Name, "PdfTextWorkerHost.dll");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task PrepareGivesEveryFileItsTextAndManifestEntry()
    {
        var project = CreateProjectWithFiles();

        var manifest = await _workflow.PrepareProjectAsync(project);

        Assert.Equal(5, manifest.Files.Count);
        Assert.All(manifest.Files, file => Assert.True(file.Status == "Processed", file.Error));
        Assert.Contains("quarterly budget", PreparedText(manifest, "budget.pdf"));
        Assert.Contains("laptops", PreparedText(manifest, "onboarding.docx"));
        Assert.Contains("snow leopard", PreparedText(manifest, "species.csv"));
        Assert.Contains("starter", PreparedText(manifest, "sourdough.md"));
        if (OcrService.GetRuntimeInfo().IsAvailable)
            Assert.Contains("HARBOR", PreparedText(manifest, "sign.png").ToUpperInvariant());
        var saved = JsonConvert.DeserializeObject<PreparedFileManifest>(File.ReadAllText(_registry.LoadProject(_registry.GetProjectFilePath(project)).LastRun.LastPreparedManifestPath))!;
        Assert.Equal(5, saved.Files.Count);
    }

    [Fact]
    public async Task SearchFindsTheRightFileForAQuestionInOtherWords()
    {
        var project = CreateProjectWithFiles();
        await _workflow.PrepareProjectAsync(project);

        var chunks = await _workflow.ChunkAndEmbedProjectAsync(project, new Dictionary<string, string>());

        Assert.True(chunks.ChunkCount >= 5);
        Assert.Equal(Path.Combine(project.ProjectFolder, "vectors", "chunks.local.jsonl"), chunks.LocalVectorJsonlPath);
        using var search = await ProjectSemanticSearchSession.CreateAsync(project.ProjectFolder);
        var results = await search.SearchAsync("How do I bake bread with a natural yeast culture?", 3);
        Assert.Equal("sourdough.md", Path.GetFileName(results[0].SourcePath));
    }

    [Fact]
    public async Task CoordinatorReindexesAChangedFileOnceAndRecordsAFailedExtraction()
    {
        var project = CreateProject();
        var notes = Write("notes.txt", "The warehouse inventory lists forty pallets of ceramic tiles.");
        Write("ledger.txt", "The ledger records every invoice paid to suppliers in March.");
        project.AutomaticIndexing.MaxRetryAttempts = 1;
        _registry.SaveProject(project);
        using var coordinator = new FenviTiaIndexCoordinator(_registry, new FenviTiaIndexCoordinatorOptions
        {
            EnableWatchers = false,
            ForceImmediateChanges = true,
            WorkLeaseRoot = _leases,
            SecretsStore = new ProjectSecretsStore(Path.Combine(_root, "appdata"))
        });
        var upserts = new List<string>();
        coordinator.StatusChanged += (_, update) => { if (update.Operation == IndexQueueOperations.Upsert) upserts.Add(update.Message); };

        await coordinator.RunProjectOnceAsync(project);
        Assert.Equal("Up to date", coordinator.GetStatus(project).State);
        var ledgerEmbedded = _workflow.ListProjectFiles(project).Single(file => file.SourcePath.EndsWith("ledger.txt")).LastEmbeddedUtc;

        File.WriteAllText(notes, "The warehouse inventory now lists ninety pallets of marble slabs.");
        File.WriteAllBytes(Path.Combine(_source, "broken.pdf"), "%PDF-1.4 this is not a readable document"u8.ToArray());
        upserts.Clear();
        await coordinator.RunProjectOnceAsync(project);
        await coordinator.RunProjectOnceAsync(project);

        Assert.Single(upserts);
        var files = _workflow.ListProjectFiles(project);
        Assert.Equal("Embedded", files.Single(file => file.SourcePath.EndsWith("notes.txt")).Status);
        Assert.Equal(ledgerEmbedded, files.Single(file => file.SourcePath.EndsWith("ledger.txt")).LastEmbeddedUtc);
        Assert.Contains("marble slabs", File.ReadAllText(Path.Combine(project.ProjectFolder, "vectors", "chunks.local.jsonl")));
        Assert.Equal("Failed", files.Single(file => file.SourcePath.EndsWith("broken.pdf")).Status);
        var status = coordinator.GetStatus(project);
        Assert.Equal(1, status.FailedChanges);
        Assert.Equal("Attention required", status.State);
    }

    [Fact]
    public async Task ADueScheduleRunsItsStagesAndAdvancesWhileANotDueOneDoesNothing()
    {
        var project = CreateProject();
        var service = new ScheduledWorkflowService(_registry);
        var stages = new List<string>();
        Task Run(FenviTiaProject _, string stage, CancellationToken __) { stages.Add(stage); return Task.CompletedTask; }
        var projectFile = _registry.GetProjectFilePath(project);
        project.Schedule.Mode = "Hourly";
        project.Schedule.NextRunUtc = DateTime.UtcNow.AddHours(1);
        _registry.SaveProject(project);

        Assert.Null(await service.ExecuteDueAsync(projectFile, DateTime.UtcNow, Run, default, _leases, () => false));
        Assert.Empty(stages);

        var due = DateTime.UtcNow.AddMinutes(-1);
        project.Schedule.NextRunUtc = due;
        _registry.SaveProject(project);
        var attempt = await service.ExecuteDueAsync(projectFile, DateTime.UtcNow, Run, default, _leases, () => false);

        Assert.Equal("Completed", attempt!.State);
        Assert.Equal(["Prepare", "Chunk and embed", "Publish", "Refresh MCP files"], stages);
        var next = _registry.LoadProject(projectFile).Schedule.NextRunUtc!.Value;
        Assert.True(next > DateTime.UtcNow.AddMinutes(50), "next run " + next.ToString("o"));
    }

    [Fact]
    public async Task ProtectionKeepsASecretOutOfPreparedTextAndChunks()
    {
        var project = CreateProject();
        Write("deploy.txt", "Deployment runbook: push the release with token " + Secret + " and then restart the web tier.");
        project.Redaction = new LocalRedactionSettings { Enabled = true };
        _registry.SaveProject(project);

        var manifest = await _workflow.PrepareProjectAsync(project);
        await _workflow.ChunkAndEmbedProjectAsync(project, new Dictionary<string, string>());

        var prepared = PreparedText(manifest, "deploy.txt");
        Assert.Contains("restart the web tier", prepared);
        Assert.DoesNotContain(Secret, prepared);
        var vectors = File.ReadAllText(Path.Combine(project.ProjectFolder, "vectors", "chunks.local.jsonl"));
        Assert.Contains("restart the web tier", vectors);
        Assert.DoesNotContain(Secret, vectors);
    }

    private FenviTiaProject CreateProject() =>
        _registry.CreateProject(new ProjectCreateRequest { Name = "Workflow " + Guid.NewGuid().ToString("N")[..6], SourceFolder = _source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false);

    private FenviTiaProject CreateProjectWithFiles()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(595, 842);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        page.AddText("The quarterly budget review shows marketing spending rose by twelve percent this year,", 11, new PdfPoint(40, 780), font);
        page.AddText("while travel costs fell and the finance team kept the remaining departments within their agreed limits.", 11, new PdfPoint(40, 764), font);
        File.WriteAllBytes(Path.Combine(_source, "budget.pdf"), builder.Build());
        using (var docx = WordprocessingDocument.Create(Path.Combine(_source, "onboarding.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            docx.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(
                "The onboarding checklist explains how new employees receive laptops, badges and payroll forms.")))));
        }
        Write("species.csv", "species,habitat\nemperor penguin,antarctic sea ice\nsnow leopard,himalayan mountains\n");
        Write("sourdough.md", "# Sourdough\n\nFeed the starter with flour and water, let the dough rise overnight, then bake it in a hot oven.\n");
        File.WriteAllBytes(Path.Combine(_source, "sign.png"), TextPng("HARBOR LIGHT"));
        return CreateProject();
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_source, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static string PreparedText(PreparedFileManifest manifest, string fileName) =>
        File.ReadAllText(manifest.Files.Single(file => Path.GetFileName(file.SourcePath) == fileName).PreparedTextPath);

    /// <summary>Black capitals from a 5x7 pixel font, scaled up on white, as an 8-bit grey PNG.</summary>
    private static byte[] TextPng(string text)
    {
        var glyphs = new Dictionary<char, string>
        {
            ['A'] = "01110100011000111111100011000110001", ['B'] = "11110100011000111110100011000111110",
            ['G'] = "01110100011000010111100011000101111", ['H'] = "10001100011000111111100011000110001",
            ['I'] = "01110001000010000100001000010001110", ['L'] = "10000100001000010000100001000011111",
            ['O'] = "01110100011000110001100011000101110", ['R'] = "11110100011000111110101001001010001",
            ['T'] = "11111001000010000100001000010000100", [' '] = "00000000000000000000000000000000000"
        };
        const int scale = 10, margin = 40;
        int width = margin * 2 + text.Length * 6 * scale, height = margin * 2 + 7 * scale;
        var pixels = new byte[height, width];
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) pixels[y, x] = 255;
        for (var c = 0; c < text.Length; c++)
            for (var row = 0; row < 7; row++)
                for (var col = 0; col < 5; col++)
                    if (glyphs[text[c]][row * 5 + col] == '1')
                        for (var dy = 0; dy < scale; dy++)
                            for (var dx = 0; dx < scale; dx++)
                                pixels[margin + row * scale + dy, margin + (c * 6 + col) * scale + dx] = 0;
        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                for (var x = 0; x < width; x++) zlib.WriteByte(pixels[y, x]);
            }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian((uint)data.Length));
            png.Write(body);
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian(crc ^ 0xFFFFFFFFu));
        }
        Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 0, 0, 0, 0]);
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
