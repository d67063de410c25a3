using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;

namespace FileToolsLocal.AppTests;

/// <summary>The hub's "Files & Assets" jobs, in a hub opened as ApplicationBackgroundHost opens it behind the licence gate.</summary>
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
        // Headless has no picker (its provider answers nothing), so "Add Files" stops quietly; the
        // app has no seam past the picker, so the test then runs what AddIndividualAssetsAsync does
        // after it: preview, the AssetBatchReviewDialog (driven by its buttons), commit.
        await Click(hub, "Add Files");
        Assert.Empty(assets.GetCatalog().Assets);
        var workflow = Field<FenviTiaWorkflowService>(hub, "_workflow");
        async Task<AssetBatchReviewDecision?> Review(string path, ProjectAssetSelectionKind kind, params string[] buttons)
        {
            var candidates = await workflow.PreviewAssetsAsync(project, [new ProjectAssetSelection { SourcePath = path, Kind = kind }]);
            var shown = AssetBatchReviewDialog.ShowAsync(project, candidates, kind, [path], hub);
            Window? dialog = null;
            await Wait(() => (dialog = hub.OwnedWindows.FirstOrDefault(w => w.Title == "Add assets to " + project.Name)) is not null);
            foreach (var button in buttons) await Click(dialog!, button);
            return await shown;
        }
        async Task Commit(AssetBatchReviewDecision review)
            => Assert.All((await workflow.CommitAssetsAsync(project, review.Decisions, default, review.Watches)).Outcomes, o => Assert.True(o.Succeeded, o.Error));
        // Cancelling the review adds nothing.
        Assert.Null(await Review(a, ProjectAssetSelectionKind.File, "Cancel"));
        Assert.Empty(assets.GetCatalog().Assets);

        await Commit((await Review(a, ProjectAssetSelectionKind.File, "Apply Changes"))!);
        Assert.Single(assets.GetCatalog().Assets, x => !x.IsRemoved);
        // Once: a.txt is already there and is skipped, b.txt is added; no watch.
        await Commit((await Review(folder, ProjectAssetSelectionKind.FolderSnapshot, "Skip All Conflicts", "Apply Changes"))!);
        Assert.Equal(2, assets.GetCatalog().Assets.Count(x => !x.IsRemoved));
        Assert.Empty(assets.GetCatalog().Watches);
        // Watch: a.txt changed, its conflict is replaced, and the folder is watched.
        File.WriteAllText(a, "apples and plums");
        await Commit((await Review(folder, ProjectAssetSelectionKind.FolderWatch, "Replace All Conflicts", "Apply Changes"))!);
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
        await Wait(() => !Field<bool>(hub, "_isBusy"));
        await Click(hub, "Re-embed New + Changed");
        await Wait(() => log.Text!.Contains("Re-embedded new/changed documents: ") && !Field<bool>(hub, "_isBusy"));
        await Click(hub, "Re-embed All");
        await Wait(() => log.Text!.Contains("Re-embedded all documents: ") && !Field<bool>(hub, "_isBusy"));
        Assert.DoesNotContain("Error:", log.Text);

        var files = Field<ListBox>(hub, "_fileList");
        files.SelectedItem = files.Items.OfType<ProjectFileState>().Single(f => f.RelativePath.EndsWith("garden.txt"));
        await Settle();
        Field<TextBox>(hub, "_documentDepartmentText").Text = "Allotment";
        await Click(hub, "Save Document Details");
        Assert.Contains("Saved document details for ", log.Text);
        Assert.Contains("Allotment", Field<FenviTiaWorkflowService>(hub, "_workflow").ListProjectFiles(project).Single(f => f.RelativePath.EndsWith("garden.txt")).UserMetadataJson);
        Close(host, hub);
    });

    [Fact]
    public Task RetentionReviewListsADeletedOriginalAndRemovesItOnConfirmation() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenProjectAsync("Keep");
        var gone = Path.Combine(Folder("old"), "gone.txt");
        File.WriteAllText(gone, "old notes");
        await new FenviTiaWorkflowService(host.Registry).CommitAssetsAsync(project, [new ProjectAssetDecision { SourcePath = gone, Action = ProjectAssetAction.Add }]);
        File.Delete(gone);
        await Click(hub, "Files & Assets");
        await Click(hub, "Open Assets");
        await Click(hub, "Original File Retention");
        Window? review = null;
        await Wait(() => (review = hub.OwnedWindows.FirstOrDefault(w => w.Title == "Original file retention")) is not null);
        string Said() => string.Join("\n", review!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        await Click(review!, "Check missing originals");
        await Wait(() => Said().Contains("1 originals are missing"));
        // Nothing ticked: removing only says so.
        await Click(review!, "Remove selected from project");
        Assert.Contains("Select the deleted originals you want removed.", Said());
        var assets = new ProjectAssetService(project.ProjectFolder);
        Assert.NotNull(assets.FindBySourcePath(gone));

        review!.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content is string s && s.Contains(gone)).IsChecked = true;
        await Click(review!, "Remove selected from project");
        Window? confirm = null;
        await Wait(() => (confirm = hub.OwnedWindows.FirstOrDefault(w => w.Title == "Remove selected project assets")) is not null);
        await Click(confirm!, "Remove selected assets");
        await Wait(() => Said().Contains("1 removed from this project; 0 need attention."));
        Assert.Null(assets.FindBySourcePath(gone));
        await Click(review!, "Close");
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
        cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.DoesNotContain("Canceled.", log.Text);
        FindButton(hub, "Run project").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(cancel.IsEnabled);
        cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait(() => !Field<bool>(hub, "_isBusy"));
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
        var project = registry.CreateProject(new ProjectCreateRequest { Name = prefix + " " + Guid.NewGuid().ToString("N")[..6], SourceFolder = source, SourceFolders = [source], OutputRootFolder = Folder("out") }, overwrite: false);
        project.Workflow.PrepareFiles = project.Workflow.ChunkAndEmbed = true;
        project.AutomaticIndexing.Enabled = false;
        registry.SaveProject(project);
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var host = new ApplicationBackgroundHost(lifetime);
        _ = host.StartAsync(false);
        await Settle();
        var hub = Assert.IsType<ProjectHubWindow>(lifetime.MainWindow);
        await Click(hub, "Home");
        var card = (ILogical)hub.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == project.Name && t.IsEffectivelyVisible);
        Button? open = null;
        while (open is null && (card = card.LogicalParent!) is not null)
            open = card.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => Text(b.Content) == "Open");
        open!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
        return (host, hub, project);
    }

    private static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(target)!;

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("ftl-hub3-").FullName, name)).FullName;

    private static void Close(ApplicationBackgroundHost host, Window hub) { hub.Close(); host.Dispose(); }

    private static string Text(object? content) => content switch
    {
        string s => s.Trim(),
        TextBlock t => t.Text?.Trim() ?? "",
        ContentControl c => Text(c.Content),
        Panel p => string.Join(" ", p.Children.Select(Text)),
        _ => ""
    };

    private static Button FindButton(Window window, string text)
        => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => Text(b.Content) == text && b.IsEffectivelyVisible)
           ?? throw new Xunit.Sdk.XunitException($"No button '{text}' in {window.Title}");

    private static async Task Click(Window window, string text)
    {
        try { await Wait(() => window.GetLogicalDescendants().OfType<Button>().Any(b => Text(b.Content) == text && b.IsEffectivelyVisible), 10); }
        catch (TimeoutException) { }
        FindButton(window, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
    }

    private static async Task Wait(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The hub did not finish the job in time.");
            await Task.Delay(25);
        }
    }

    private static async Task Settle()
    {
        for (var i = 0; i < 4; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }
}
