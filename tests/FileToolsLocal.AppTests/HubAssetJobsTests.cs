/*
 * Drives the hub's Files & Assets and Run Project screens as a user would and checks what each job
 * leaves behind. The checks cover the asset catalog, the log text and the project folder. Each
 * test opens its own project through AppUi.OpenHubAsync, presses buttons with ClickAsync or Press,
 * and waits on the hub's private _isBusy flag for background jobs. State the screens keep hidden
 * is read through AppUi.Field. Results are checked against separate ProjectAssetService or
 * FenviTiaWorkflowService instances, so what is asserted is what was stored. The hub itself may
 * report only what it shows.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>The hub's "Files & Assets" jobs, the hub opened as ApplicationBackgroundHost opens it behind the licence gate.</summary>
public sealed class HubAssetJobsTests
{
    [Fact]
    public Task AddFilesAddFolderOnceAndWatchFolderGoThroughTheReview() => AppSession.RunAsync(async () =>
    {
        // The project comes with garden.txt in its source folder. That file is not in the asset
        // catalog: Count() is asserted 0 before the first add.
        var (host, hub, project) = await OpenHubAsync("Add");
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open Assets");
        var folder = Folder("add");
        var a = Path.Combine(folder, "a.txt");
        File.WriteAllText(a, "apples");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "pears");
        // Reads the catalog straight from the project folder, separate from the hub, so every
        // count below reflects what was committed.
        var assets = new ProjectAssetService(project.ProjectFolder);
        // Headless has no picker (its provider answers nothing) and the app no seam past it, so "Add Files"
        // stops quietly and the test runs what AddIndividualAssetsAsync does next: preview, review dialog, commit.
        await ClickAsync(hub, "Add Files");
        Assert.Empty(assets.GetCatalog().Assets);
        // Add Files must end without adding anything and without logging a failure.
        Assert.DoesNotContain("Assets were not added", Field<TextBox>(hub, "_logText").Text);
        var workflow = Field<FenviTiaWorkflowService>(hub, "_workflow");
        // The review dialog is started without awaiting it, because its window has to be found and
        // its buttons pressed while it is open. Only then is its result awaited. A null result, as
        // a Cancel gives, skips the commit.
        async Task Add(string path, ProjectAssetSelectionKind kind, params string[] buttons)
        {
            var shown = AssetBatchReviewDialog.ShowAsync(project, await workflow.PreviewAssetsAsync(project, [new() { SourcePath = path, Kind = kind }]), kind, [path], hub);
            foreach (var button in buttons) await ClickAsync(await OwnedAsync(hub, "Add assets to " + project.Name), button);
            if (await shown is { } review)
                Assert.All((await workflow.CommitAssetsAsync(project, review.Decisions, default, review.Watches)).Outcomes, o => Assert.True(o.Succeeded, o.Error));
        }
        // Removed assets stay in the catalog with IsRemoved set, so they are filtered out of the
        // count.
        int Count() => assets.GetCatalog().Assets.Count(x => !x.IsRemoved);
        // Cancelling the review adds nothing.
        await Add(a, ProjectAssetSelectionKind.File, "Cancel");
        // Cancel returned no review, so nothing was committed and the count stays 0.
        Assert.Equal(0, Count());
        await Add(a, ProjectAssetSelectionKind.File, "Apply Changes");
        Assert.Equal(1, Count());
        // Once: a.txt is there already and skipped, b.txt added, nothing watched.
        await Add(folder, ProjectAssetSelectionKind.FolderSnapshot, "Skip All Conflicts", "Apply Changes");
        // The snapshot skips the conflicting a.txt and adds b.txt, taking the count from 1 to 2.
        Assert.Equal(2, Count());
        Assert.Empty(assets.GetCatalog().Watches);
        // Watch: changed a.txt replaces its project version and the folder is watched.
        File.WriteAllText(a, "apples and plums");
        // a.txt now differs from its project copy, so the watch run meets a conflict again. This
        // time it is replaced, not skipped.
        await Add(folder, ProjectAssetSelectionKind.FolderWatch, "Replace All Conflicts", "Apply Changes");
        Assert.Single(assets.GetCatalog().Watches);
        // The processing copy must hold the new text, which shows that Replace overwrote the
        // earlier version.
        Assert.Equal("apples and plums", File.ReadAllText(assets.GetProcessingPath(assets.FindBySourcePath(a)!)));
        // Scan Assets lists each asset's row by its file name.
        await ClickAsync(hub, "Scan Assets");
        // Scanning runs in the background. The list is only read once the hub is no longer busy.
        await WaitAsync(() => !Busy(hub));
        // The list shows only the rows in view, so the page is scrolled to it as a user would.
        var list = Field<ListBox>(hub, "_assetList");
        list.BringIntoView();
        hub.UpdateLayout();
        // Rows begin with the file name followed by " · ". Matching that prefix finds b.txt's row.
        Assert.Contains("b.txt · ", Texts(list));
        Close(host, hub);
    });

    [Fact]
    public Task ReEmbedChangedAndAllAndSaveDocumentDetails() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Embed");
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open File Status");
        var log = Field<TextBox>(hub, "_logText");
        // Nothing selected: saving details only says so.
        await ClickAsync(hub, "Save Document Details");
        Assert.Contains("Select a file first.", log.Text);
        // Not scanned yet: re-embedding only says so.
        await ClickAsync(hub, "Re-embed New + Changed");
        // Before any scan, re-embedding finds no file and logs this instead of starting a job.
        Assert.Contains("No files are ready to re-embed.", log.Text);
        await ClickAsync(hub, "Scan File Status");
        await WaitAsync(() => !Busy(hub));
        await ClickAsync(hub, "Re-embed New + Changed");
        // Both conditions are needed. The log line can appear before the job has cleared the busy
        // flag, and the next click would then find a disabled button.
        await WaitAsync(() => log.Text!.Contains("Re-embedded new/changed documents: ") && !Busy(hub));
        await ClickAsync(hub, "Re-embed All");
        await WaitAsync(() => log.Text!.Contains("Re-embedded all documents: ") && !Busy(hub));
        // One "Error:" anywhere in the log, from either re-embed, fails the test.
        Assert.DoesNotContain("Error:", log.Text);

        var files = Field<ListBox>(hub, "_fileList");
        // garden.txt is the project's only file, so Single both checks that and selects it. Settle
        // lets the selection fill the detail fields.
        files.SelectedItem = files.Items.OfType<ProjectFileState>().Single();
        await Settle();
        Field<TextBox>(hub, "_documentDepartmentText").Text = "Allotment";
        await ClickAsync(hub, "Save Document Details");
        Assert.Contains("Saved document details for ", log.Text);
        // ListProjectFiles reads project-state.db.
        Assert.Contains("Allotment", new FenviTiaWorkflowService(host.Registry).ListProjectFiles(project).Single().UserMetadataJson);
        Close(host, hub);
    });

    [Fact]
    public Task RetentionReviewListsADeletedOriginalAndRemovesItOnConfirmation() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Keep");
        // The original sits in its own temp folder, outside the project, so deleting it leaves
        // only the project's copy.
        var gone = Path.Combine(Folder("old"), "gone.txt");
        File.WriteAllText(gone, "old notes");
        await new FenviTiaWorkflowService(host.Registry).CommitAssetsAsync(project, [new() { SourcePath = gone, Action = ProjectAssetAction.Add }]);
        // With its original gone, the asset becomes a missing original for the retention review to
        // find.
        File.Delete(gone);
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open Assets");
        await ClickAsync(hub, "Original File Retention");
        var review = await OwnedAsync(hub, "Original file retention");
        string Said() => string.Join("\n", review.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        await ClickAsync(review, "Check missing originals");
        // The check runs asynchronously, so the count message is waited for.
        await WaitAsync(() => Said().Contains("1 originals are missing"));
        // Nothing ticked: removing only says so.
        await ClickAsync(review, "Remove selected from project");
        // Without a ticked box, removing only asks for a selection, and the asset stays in the
        // catalog, as the next line checks.
        Assert.Contains("Select the deleted originals you want removed.", Said());
        var assets = new ProjectAssetService(project.ProjectFolder);
        Assert.NotNull(assets.FindBySourcePath(gone));

        // Each missing original gets a check box whose caption includes its source path. Single
        // also checks that only gone.txt is listed.
        review.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content is string s && s.Contains(gone)).IsChecked = true;
        await ClickAsync(review, "Remove selected from project");
        // Removal asks for confirmation in a second window owned by the hub. Nothing is removed
        // until that window's button is pressed.
        await ClickAsync(await OwnedAsync(hub, "Remove selected project assets"), "Remove selected assets");
        await WaitAsync(() => Said().Contains("1 removed from this project; 0 need attention."));
        // After confirmation, the source path no longer resolves to an asset.
        Assert.Null(assets.FindBySourcePath(gone));
        await ClickAsync(review, "Close");
        Close(host, hub);
    });

    [Fact]
    public Task CancelStopsARunningProjectRun() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Cancel");
        await ClickAsync(hub, "Run Project");
        var log = Field<TextBox>(hub, "_logText");
        var cancel = Field<Button>(hub, "_cancelButton");
        // Cancel with nothing running does nothing.
        Press(cancel);
        Assert.DoesNotContain("Canceled.", log.Text);
        // Pressed with no Settle after it, so the cancel lands while the run has only just
        // started.
        Press(FindButton(hub, "Run project"));
        // Starting the run enables Cancel at once, before any queued UI work runs.
        Assert.True(cancel.IsEnabled);
        Press(cancel);
        await WaitAsync(() => !Busy(hub));
        Assert.Contains("Canceled.", log.Text);
        Assert.DoesNotContain("Run receipt: ", log.Text);
        // No run receipt and no chunk manifest show that the run stopped before it finished.
        Assert.False(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "chunk-manifest.json")));
        Close(host, hub);
    });

    // ---- helpers

    private static bool Busy(Window hub) => Field<bool>(hub, "_isBusy");
}
