using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using System.Reflection;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;

namespace FileToolsLocal.AppTests;

/// <summary>The hub's "Files & Assets" jobs, the hub opened as ApplicationBackgroundHost opens it behind the licence gate.</summary>
public sealed class HubAssetJobsTests
{
    [Fact]
    public Task AddFilesAddFolderOnceAndWatchFolderGoThroughTheReview() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenProjectAsync("Add");
        await Click(hub, "Files & Assets");
        await Click(hub, "Open Assets");
        var folder = Folder("add");
        var a = Path.Combine(folder, "a.txt");
        File.WriteAllText(a, "apples");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "pears");
        var assets = new ProjectAssetService(project.ProjectFolder);
        // Headless has no picker (its provider answers nothing) and the app no seam past it, so "Add Files"
        // stops quietly and the test runs what AddIndividualAssetsAsync does next: preview, review dialog, commit.
        await Click(hub, "Add Files");
        Assert.Empty(assets.GetCatalog().Assets);
        Assert.DoesNotContain("Assets were not added", Field<TextBox>(hub, "_logText").Text);
        var workflow = Field<FenviTiaWorkflowService>(hub, "_workflow");
        async Task Add(string path, ProjectAssetSelectionKind kind, params string[] buttons)
        {
            var shown = AssetBatchReviewDialog.ShowAsync(project, await workflow.PreviewAssetsAsync(project, [new() { SourcePath = path, Kind = kind }]), kind, [path], hub);
            foreach (var button in buttons) await Click(await Owned(hub, "Add assets to " + project.Name), button);
            if (await shown is { } review)
                Assert.All((await workflow.CommitAssetsAsync(project, review.Decisions, default, review.Watches)).Outcomes, o => Assert.True(o.Succeeded, o.Error));
        }
        int Count() => assets.GetCatalog().Assets.Count(x => !x.IsRemoved);
        // Cancelling the review adds nothing.
        await Add(a, ProjectAssetSelectionKind.File, "Cancel");
        Assert.Equal(0, Count());
        await Add(a, ProjectAssetSelectionKind.File, "Apply Changes");
        Assert.Equal(1, Count());
        // Once: a.txt is there already and skipped, b.txt added, nothing watched.
        await Add(folder, ProjectAssetSelectionKind.FolderSnapshot, "Skip All Conflicts", "Apply Changes");
        Assert.Equal(2, Count());
        Assert.Empty(assets.GetCatalog().Watches);
        // Watch: changed a.txt replaces its project version and the folder is watched.
        File.WriteAllText(a, "apples and plums");
        await Add(folder, ProjectAssetSelectionKind.FolderWatch, "Replace All Conflicts", "Apply Changes");
        Assert.Single(assets.GetCatalog().Watches);
        Assert.Equal("apples and plums", File.ReadAllText(assets.GetProcessingPath(assets.FindBySourcePath(a)!)));
        Close(host, hub);
    });

    [Fact]
    public Task ReEmbedChangedAndAllAndSaveDocumentDetails() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenProjectAsync("Embed");
        await Click(hub, "Files & Assets");
        await Click(hub, "Open File Status");
        var log = Field<TextBox>(hub, "_logText");
        // Nothing selected: saving details only says so.
        await Click(hub, "Save Document Details");
        Assert.Contains("Select a file first.", log.Text);
        // Not scanned yet: re-embedding only says so.
        await Click(hub, "Re-embed New + Changed");
        Assert.Contains("No files are ready to re-embed.", log.Text);
        await Click(hub, "Scan File Status");
        await Wait(() => !Busy(hub));
        await Click(hub, "Re-embed New + Changed");
        await Wait(() => log.Text!.Contains("Re-embedded new/changed documents: ") && !Busy(hub));
        await Click(hub, "Re-embed All");
        await Wait(() => log.Text!.Contains("Re-embedded all documents: ") && !Busy(hub));
        Assert.DoesNotContain("Error:", log.Text);

        var files = Field<ListBox>(hub, "_fileList");
        files.SelectedItem = files.Items.OfType<ProjectFileState>().Single();
        await Settle();
        Field<TextBox>(hub, "_documentDepartmentText").Text = "Allotment";
        await Click(hub, "Save Document Details");
        Assert.Contains("Saved document details for ", log.Text);
        // ListProjectFiles reads project-state.db.
        Assert.Contains("Allotment", new FenviTiaWorkflowService(host.Registry).ListProjectFiles(project).Single().UserMetadataJson);
        Close(host, hub);
    });

    [Fact]
    public Task RetentionReviewListsADeletedOriginalAndRemovesItOnConfirmation() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenProjectAsync("Keep");
        var gone = Path.Combine(Folder("old"), "gone.txt");
        File.WriteAllText(gone, "old notes");
        await new FenviTiaWorkflowService(host.Registry).CommitAssetsAsync(project, [new() { SourcePath = gone, Action = ProjectAssetAction.Add }]);
        File.Delete(gone);
        await Click(hub, "Files & Assets");
        await Click(hub, "Open Assets");
        await Click(hub, "Original File Retention");
        var review = await Owned(hub, "Original file retention");
        string Said() => string.Join("\n", review.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        await Click(review, "Check missing originals");
        await Wait(() => Said().Contains("1 originals are missing"));
        // Nothing ticked: removing only says so.
        await Click(review, "Remove selected from project");
        Assert.Contains("Select the deleted originals you want removed.", Said());
        var assets = new ProjectAssetService(project.ProjectFolder);
        Assert.NotNull(assets.FindBySourcePath(gone));

        review.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content is string s && s.Contains(gone)).IsChecked = true;
        await Click(review, "Remove selected from project");
        await Click(await Owned(hub, "Remove selected project assets"), "Remove selected assets");
        await Wait(() => Said().Contains("1 removed from this project; 0 need attention."));
        Assert.Null(assets.FindBySourcePath(gone));
        await Click(review, "Close");
        Close(host, hub);
    });

    [Fact]
    public Task CancelStopsARunningProjectRun() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenProjectAsync("Cancel");
        await Click(hub, "Run Project");
        var log = Field<TextBox>(hub, "_logText");
        var cancel = Field<Button>(hub, "_cancelButton");
        // Cancel with nothing running does nothing.
        Press(cancel);
        Assert.DoesNotContain("Canceled.", log.Text);
        Press(Find(hub, "Run project")!);
        Assert.True(cancel.IsEnabled);
        Press(cancel);
        await Wait(() => !Busy(hub));
        Assert.Contains("Canceled.", log.Text);
        Assert.DoesNotContain("Run receipt: ", log.Text);
        Assert.False(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "chunk-manifest.json")));
        Close(host, hub);
    });

    // ---- helpers

    private static async Task<(ApplicationBackgroundHost, ProjectHubWindow, FenviTiaProject)> OpenProjectAsync(string prefix)
    {
        var registry = new FenviTiaRegistryService("");
        var source = Folder("src");
        File.WriteAllText(Path.Combine(source, "garden.txt"), "The tomatoes go by the south fence.");
        var name = prefix + " " + Guid.NewGuid().ToString("N")[..6];
        var project = registry.CreateProject(new() { Name = name, SourceFolder = source, SourceFolders = [source], OutputRootFolder = Folder("out") }, false);
        project.Workflow.PrepareFiles = project.Workflow.ChunkAndEmbed = true;
        project.AutomaticIndexing.Enabled = false;
        registry.SaveProject(project);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var host = new ApplicationBackgroundHost(lifetime);
        _ = host.StartAsync(false);
        await Settle();
        var hub = Assert.IsType<ProjectHubWindow>(lifetime.MainWindow);
        await Click(hub, "Home");
        // The project's card: the nearest "Open" button around its name.
        ILogical card = hub.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == name && t.IsEffectivelyVisible);
        Button? open = null;
        while (open is null) open = (card = card.LogicalParent!).GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => Text(b.Content) == "Open");
        Press(open);
        await Settle();
        return (host, hub, project);
    }

    private static bool Busy(Window hub) => Field<bool>(hub, "_isBusy");

    private static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static async Task<Window> Owned(Window owner, string title)
    {
        Window? window = null;
        await Wait(() => (window = owner.OwnedWindows.FirstOrDefault(w => w.Title == title)) is not null);
        return window!;
    }

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("ftl-hub3-").FullName, name)).FullName;

    private static void Close(ApplicationBackgroundHost host, Window hub) { hub.Close(); host.Dispose(); }

    private static string Text(object? content) => content switch
    {
        string s => s.Trim(),
        TextBlock t => t.Text?.Trim() ?? "",
        ContentControl c => Text(c.Content),
        _ => ""
    };

    private static Button? Find(Window window, string text)
        => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => Text(b.Content) == text && b.IsEffectivelyVisible);

    private static async Task Click(Window window, string text)
    {
        Button? button = null;
        await Wait(() => (button = Find(window, text)) is not null, 10);
        Press(button!);
        await Settle();
    }

    private static async Task Wait(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The hub did not finish in time.");
            await Task.Delay(25);
        }
    }

    private static async Task Settle()
    {
        for (var i = 0; i < 4; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }
}
