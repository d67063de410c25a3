using System.Diagnostics;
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
        PdfTextExtraction.WorkerHostPath = BuiltFile("tests", "PdfTextWorkerHost", "PdfTextWorkerHost.dll");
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
    public async Task AQueuedReconcileIsScannedByTheLoopsNextIdlePass()
    {
        var project = CreateProject();
        Write("ledger.txt", "The ledger records every invoice paid to suppliers in March.");
        using var coordinator = new FenviTiaIndexCoordinator(_registry, new FenviTiaIndexCoordinatorOptions
        {
            EnableWatchers = false,
            ForceImmediateChanges = true,
            WorkLeaseRoot = _leases,
            SecretsStore = new ProjectSecretsStore(Path.Combine(_root, "appdata")),
            ProcessInterval = TimeSpan.FromMilliseconds(50),
            ChangePollInterval = TimeSpan.FromHours(1),
            IdleProcessInterval = TimeSpan.FromMilliseconds(100)
        });
        var reconciles = 0;
        var queued = false;
        coordinator.StatusChanged += (_, update) =>
        {
            if (update.Operation == IndexQueueOperations.Reconcile) Interlocked.Increment(ref reconciles);
            // Once the first pass is done, a Reconcile is queued as an asset change queues it.
            else if (update.Message == "Search index is up to date." && !queued)
            {
                queued = true;
                new FenviTiaIndexQueueStore(_registry).Enqueue(project, "*", IndexQueueOperations.Reconcile, DateTime.UtcNow, 5);
            }
        };

        await coordinator.StartAsync();
        for (var waited = 0; Volatile.Read(ref reconciles) < 2 && waited < 300; waited++) await Task.Delay(100);

        Assert.Equal(2, Volatile.Read(ref reconciles));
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
        WritePdf(Path.Combine(_source, "budget.pdf"), 11,
            "The quarterly budget review shows marketing spending rose by twelve percent this year,",
            "while travel costs fell and the finance team kept the remaining departments within their agreed limits.");
        using (var docx = WordprocessingDocument.Create(Path.Combine(_source, "onboarding.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            docx.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(
                "The onboarding checklist explains how new employees receive laptops, badges and payroll forms.")))));
        }
        Write("species.csv", "species,habitat\nemperor penguin,antarctic sea ice\nsnow leopard,himalayan mountains\n");
        Write("sourdough.md", "# Sourdough\n\nFeed the starter with flour and water, let the dough rise overnight, then bake it in a hot oven.\n");
        // The PNG with printed text is a page the project's renderer drew from a PDF.
        var pages = Path.Combine(_root, "pages");
        Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [BuiltFile("FileToolsLocal.PdfRenderer", "fenvitia-pdf-renderer.dll"), WritePdf(Path.Combine(_root, "sign.pdf"), 28, "HARBOR LIGHT"), pages, "200"])!.WaitForExit();
        File.Copy(Path.Combine(pages, "page-0001.png"), Path.Combine(_source, "sign.png"));
        return CreateProject();
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_source, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static string WritePdf(string path, int fontSize, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(595, 842);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], fontSize, new PdfPoint(40, 780 - i * 2 * fontSize), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>A file built beside this test assembly's configuration, under another project folder.</summary>
    private static string BuiltFile(params string[] parts)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "FileToolsLocal.sln"))) root = root.Parent!;
        return Path.Combine([root.FullName, .. parts[..^1], "bin", bin.Parent!.Name, bin.Name, parts[^1]]);
    }

    private static string PreparedText(PreparedFileManifest manifest, string fileName) =>
        File.ReadAllText(manifest.Files.Single(file => Path.GetFileName(file.SourcePath) == fileName).PreparedTextPath);
}
