/*
 * Drives the hub window's project jobs end to end inside AppSession.RunAsync: each test opens the
 * hub, usually with a seeded project, presses buttons by caption and sets control fields directly
 * where a picker would be needed. It then waits on the log text, a status line or the _isBusy flag
 * before checking the registry and the files on disk. Most tests first try a refused mistake
 * (empty name, nothing selected, no category) and check that nothing was written, then run the
 * working path. The two private helpers fill the New Project form by field position and answer a
 * dialog the hub opened.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>
/// The hub window's project jobs, driven through its own controls in a window opened as
/// ApplicationBackgroundHost opens it once the licence gate has passed.
/// </summary>
public sealed class HubProjectJobsTests
{
    /// <summary>
    /// Checks both sides of project creation: an empty name is refused with a notice, and a named
    /// project is created with the chosen OCR choice stored, then favourited and opened from Home.
    /// </summary>
    [Fact]
    public Task NewProjectCreatesTheProjectAndAnEmptyNameChangesNothing() => AppSession.RunAsync(async () =>
    {
        // The project count is taken as a baseline because projects left by other tests stay in
        // the registry; later checks compare against it rather than a fixed number.
        var (host, hub) = await OpenHubAsync();
        var before = host.Registry.ListProjects().Count;
        // The source folder gets one file so the new project has something to point at.
        var source = Folder("src");
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        var output = Folder("out");
        // Opens the New Project form, whose three visible text boxes SetNewProjectFields fills by
        // position.
        await ClickAsync(hub, "New Project");
        // An empty name: the notice lists it and no project is made.
        SetNewProjectFields(hub, "", source, output);
        // The refusal is checked twice: AnswerAsync returns the notice text and dismisses it, and
        // the unchanged count shows no project was registered.
        await ClickAsync(hub, "Create Project");
        Assert.Contains("Enter a project name.", await AnswerAsync(hub, "OK"));
        Assert.Equal(before, host.Registry.ListProjects().Count);

        // A six-character hex suffix keeps the name unique across runs, so the Home list has
        // exactly one entry with this caption to click.
        var name = "Hub " + Guid.NewGuid().ToString("N")[..6];
        SetNewProjectFields(hub, name, source, output);
        // The combo is found by one of its items, not by a name, and "Always use OCR" is expected
        // to be stored as the value "Force OCR".
        var combo = hub.GetLogicalDescendants().OfType<ComboBox>().First(c => c.Items.Contains("Always use OCR"));
        combo.SelectedItem = "Always use OCR";
        await ClickAsync(hub, "Create Project");
        // Creation finishes asynchronously, so the test waits for the count to grow by one and
        // then takes the last listed project as the new one.
        await WaitAsync(() => host.Registry.ListProjects().Count == before + 1);
        var item = host.Registry.ListProjects()[^1];
        var project = host.Registry.LoadProject(item.ProjectFilePath);
        Assert.Equal(name, project.Name);
        Assert.Equal("Force OCR", project.Processing.OcrMode);
        // The project folder must sit under the chosen output folder.
        Assert.StartsWith(output, project.ProjectFolder);
        Assert.True(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "project.json")));

        // Home: favourite the project, then open it.
        await ClickAsync(hub, "Home");
        // The favourite flag is read back from the registry, not from the button, so the check
        // holds whatever caption the star shows afterwards.
        await ClickAsync(hub, name, "Add Favorite", "☆ Favorite");
        Assert.True(host.Registry.ListProjects().Single(p => p.ProjectId == item.ProjectId).IsFavorite);
        await ClickAsync(hub, name, "Open");
        // Finding the Files & Assets button is the check that opening the project switched the hub
        // to the project screen.
        FindButton(hub, "Files & Assets");
        Close(host, hub);
    });

    /// <summary>
    /// Feeds a one-conversation chat export through the Import Chats screen: importing without a
    /// project name is refused, and with a name a new project holds the chat's text.
    /// </summary>
    [Fact]
    public Task ImportChatsPreviewsAClaudeExportAndImportsItsChats() => AppSession.RunAsync(async () =>
    {
        var (host, hub) = await OpenHubAsync();
        // The export holds one conversation of two messages, so a correct import reports exactly
        // one added.
        var export = Path.Combine(Folder("export"), "conversations.json");
        File.WriteAllText(export, """
            [{"uuid":"c1","name":"Garden plans","updated_at":"2026-01-02T10:00:00Z","chat_messages":[
              {"uuid":"m1","sender":"human","text":"Where do the tomatoes go?","created_at":"2026-01-02T10:00:00Z"},
              {"uuid":"m2","sender":"assistant","text":"By the south fence.","created_at":"2026-01-02T10:01:00Z"}]}]
            """);
        // Project ids, not a count, are kept so the single new project can be picked out below.
        var before = host.Registry.ListProjects().Select(p => p.ProjectId).ToList();
        await ClickAsync(hub, "Import Chats");
        // "Choose Backup…" opens a file picker; this is what PreviewChatExportAsync does with the chosen file.
        var preview = await new ChatArchiveImportService().ReadExportAsync(export);
        Call(hub, "ApplyChatArchivePreview", preview);
        // Settle lets the UI apply the preview before the review list is filtered.
        await Settle();
        // The chat is not in a project: pick it from the review list for a new project.
        Field<ComboBox>(hub, "_chatReviewFilter").SelectedItem = "All chats";
        await Settle();
        Field<ListBox>(hub, "_chatConversationList").SelectAll();
        // No project name yet: the import says so and nothing is made.
        Field<TextBox>(hub, "_chatOutputFolder").Text = Folder("chats");
        await ClickAsync(hub, "Import Selected Chats");
        Assert.StartsWith("Enter a project name", Field<TextBlock>(hub, "_chatImportStatus").Text);
        Assert.Equal(before.Count, host.Registry.ListProjects().Count);

        Field<TextBox>(hub, "_chatProjectName").Text = "Garden chats";
        await ClickAsync(hub, "Import Selected Chats");
        // "1 added" matches the single conversation in the export.
        await WaitAsync(() => Field<TextBlock>(hub, "_chatImportStatus").Text!.StartsWith("Garden chats: 1 added"));
        // Exactly one project may exist whose id was not in the baseline; Assert.Single fails on
        // none or on two.
        var project = Assert.Single(host.Registry.ListProjects(), p => !before.Contains(p.ProjectId));
        // Every file under the project is searched except .db files, which are skipped rather than
        // read as text.
        Assert.Contains(Directory.EnumerateFiles(project.ProjectFolder, "*", SearchOption.AllDirectories),
            f => !f.EndsWith(".db") && File.ReadAllText(f).Contains("By the south fence."));
        Close(host, hub);
    });

    /// <summary>
    /// Runs a seeded project, checks that a second start is turned away while the first is active,
    /// then checks the receipt, prepared files, chunk manifest and stored status, and finally
    /// continues the last run.
    /// </summary>
    [Fact]
    public Task RunProjectPreparesChunksAndPublishesTheCheckedSteps() => AppSession.RunAsync(async () =>
    {
        // The "Run" project comes seeded with source text; the checks below expect the word
        // "tomatoes" from it to reach the prepared output.
        var (host, hub, project) = await OpenHubAsync("Run");
        // "Run Project" opens the run screen; the "Run project" button on it starts the run.
        await ClickAsync(hub, "Run Project");
        // A second click while the run is active only says so.
        FindButton(hub, "Run project").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        FindButton(hub, "Run project").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("A project run is already active.", Field<TextBox>(hub, "_logText").Text);
        // The receipt line is the last thing the run logs, so its appearance marks the run as
        // finished.
        await WaitAsync(() => Field<TextBox>(hub, "_logText").Text!.Contains("Run receipt: "));
        var log = Field<TextBox>(hub, "_logText").Text!;
        Assert.DoesNotContain("Error:", log);
        // 13 is the length of "Run receipt: "; the path is the rest of that line, trimmed. For
        // "Run receipt: /p/run.md\nnext", the result is "/p/run.md".
        var receipt = log[(log.LastIndexOf("Run receipt: ", StringComparison.Ordinal) + 13)..].Split('\n')[0].Trim();
        Assert.True(File.Exists(receipt), receipt);
        var internalFolder = Path.Combine(project.ProjectFolder, ".lorranor");
        // prepared-files.json and every .jsonl file are joined into one string, so the word may be
        // in either place.
        Assert.Contains("tomatoes", File.ReadAllText(Path.Combine(internalFolder, "prepared-files.json")) + string.Concat(
            Directory.EnumerateFiles(project.ProjectFolder, "*.jsonl", SearchOption.AllDirectories).Select(File.ReadAllText)));
        Assert.True(File.Exists(Path.Combine(internalFolder, "chunk-manifest.json")));
        // The project is reloaded from disk so the check sees the stored last-run status, not an
        // in-memory copy.
        Assert.NotEqual("", host.Registry.LoadProject(host.Registry.GetProjectFilePath(project)).LastRun.LastStatus);

        // Continue last run goes on from the recorded step and finishes without an error.
        await ClickAsync(hub, "Continue last run");
        // Continuing has no receipt to wait on here, so the wait ends when the hub leaves its busy
        // state.
        await WaitAsync(() => !Field<bool>(hub, "_isBusy"));
        Assert.DoesNotContain("Error:", Field<TextBox>(hub, "_logText").Text);
        Close(host, hub);
    });

    /// <summary>
    /// Builds a PDF whose only content is an image of text and checks that a run writes a prepared
    /// text file holding a recognised word.
    /// </summary>
    [Fact]
    public Task RunProjectReadsAScannedPdfWithOcr() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Scan");
        // A scanned page: the words are pixels of an image; the PDF has no text layer.
        using (var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(1000, 200)))
        using (var pdf = SkiaSharp.SKDocument.CreatePdf(Path.Combine(project.SourceFolder, "scan.pdf")))
        {
            surface.Canvas.Clear(SkiaSharp.SKColors.White);
            surface.Canvas.DrawText("Plant the marrows early", 40, 120, new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 64), new SkiaSharp.SKPaint());
            pdf.BeginPage(500, 100).DrawImage(surface.Snapshot(), new SkiaSharp.SKRect(0, 0, 500, 100));
            pdf.EndPage();
        }
        // Under the test host the PDF text worker is the app's own program, as the app runs it.
        PdfTextExtraction.WorkerHostPath = Path.Combine(AppContext.BaseDirectory, "LorraNor.FenviTia.dll");
        await ClickAsync(hub, "Run Project");
        await ClickAsync(hub, "Run project");
        // OCR is slow, so this wait gets a longer timeout, and it waits for both the receipt and
        // the end of the busy state.
        await WaitAsync(() => Field<TextBox>(hub, "_logText").Text!.Contains("Run receipt: ") && !Field<bool>(hub, "_isBusy"), 60);
        // Single fails if the run wrote no prepared file for scan.pdf or more than one.
        var prepared = Directory.EnumerateFiles(project.ProjectFolder, "scan.llm.txt", SearchOption.AllDirectories).Single();
        Assert.Contains("marrows", File.ReadAllText(prepared));
        Close(host, hub);
    });

    /// <summary>
    /// Walks the Files &amp; Assets jobs: re-embed with nothing selected, a status scan,
    /// re-embedding one file, removing it through the wizard and undoing that removal.
    /// </summary>
    [Fact]
    public Task FilesAndAssetsScansFileStatusAndReEmbedsTheSelectedFile() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Files");
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open File Status");
        var log = Field<TextBox>(hub, "_logText");
        // Nothing selected: the hub says so and builds nothing.
        await ClickAsync(hub, "Re-embed Selected");
        Assert.Contains("Select a file first.", log.Text);
        // Directory.EnumerateFiles throws for a missing folder, so this also requires the vectors
        // folder to exist before any embedding.
        var vectors = Path.Combine(project.ProjectFolder, "vectors");
        Assert.Empty(Directory.EnumerateFiles(vectors, "*", SearchOption.AllDirectories));

        // The scan fills _fileList with ProjectFileState items; garden.txt has never been
        // embedded, so its status is "New".
        await ClickAsync(hub, "Scan File Status");
        await WaitAsync(() => !Field<bool>(hub, "_isBusy"));
        var files = Field<ListBox>(hub, "_fileList");
        var garden = files.Items.OfType<ProjectFileState>().Single(f => f.RelativePath.EndsWith("garden.txt"));
        Assert.Equal("New", garden.Status);
        files.SelectedItem = garden;
        await ClickAsync(hub, "Re-embed Selected");
        // The wait also ends on "Error:", so a failed re-embed shows up in the next assertion
        // instead of a timeout.
        await WaitAsync(() => log.Text!.Contains("Run receipt: ") || log.Text.Contains("Error:"));
        Assert.Contains("Re-embedded selected document: ", log.Text);
        Assert.NotEmpty(Directory.EnumerateFiles(vectors, "*", SearchOption.AllDirectories));

        // Remove the document through its wizard (tick the confirmation, then remove), then undo.
        files.SelectedItem = files.Items.OfType<ProjectFileState>().Single(f => f.RelativePath.EndsWith("garden.txt"));
        await ClickAsync(hub, "Remove Selected Document");
        var wizard = await OwnedAsync(hub, "Remove Document");
        // The wizard has one checkbox; setting IsChecked alone raises no click, so the click event
        // is raised as well for its handlers to run.
        var confirm = wizard.GetLogicalDescendants().OfType<CheckBox>().Single();
        confirm.IsChecked = true;
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ClickAsync(wizard, "Remove From Project");
        // Removal logs a deletion certificate, and its .md file is checked on disk below.
        await WaitAsync(() => log.Text!.Contains("Deletion certificate: ") && !Field<bool>(hub, "_isBusy"));
        Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(project.ProjectFolder, "reports", "deletion-certificates"), "*.md"));
        // Removing takes the document out of the project only; the source file stays where it was.
        Assert.True(File.Exists(Path.Combine(project.SourceFolder, "garden.txt")));
        Assert.Equal("Removed", Field<ListBox>(hub, "_fileList").Items.OfType<ProjectFileState>().Single(f => f.RelativePath.EndsWith("garden.txt")).Status);
        // Leaving for the overview and coming back opens the Assets screen afresh before the undo.
        await ClickAsync(hub, "Project Overview");
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open Assets");
        await ClickAsync(hub, "Undo Last Asset Change");
        // The wait ends on either outcome, and the next line rules out the error.
        await WaitAsync(() => (log.Text!.Contains("Last asset change undone.") || log.Text.Contains("Error:")) && !Field<bool>(hub, "_isBusy"));
        Assert.DoesNotContain("Error:", log.Text);
        // After the undo the file's status is anything but "Removed".
        Assert.NotEqual("Removed", Field<ListBox>(hub, "_fileList").Items.OfType<ProjectFileState>().Single(f => f.RelativePath.EndsWith("garden.txt")).Status);
        Close(host, hub);
    });

    /// <summary>
    /// In the protection dialog, turning protection on with every category cleared is refused with
    /// a message, and ticking one category saves just that category.
    /// </summary>
    [Fact]
    public Task ProtectionSettingsSaveTheChosenCategoriesAndAnEmptyChoiceIsRefused() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Protect");
        await ClickAsync(hub, "Protection settings");
        var dialog = await OwnedAsync(hub, "Sensitive information protection");
        var boxes = dialog.GetLogicalDescendants().OfType<CheckBox>().ToList();
        // Finds a checkbox by its caption text.
        CheckBox Box(string text) => boxes.Single(b => Text(b.Content) == text);
        // The status line is found by its first text and kept, because the same TextBlock shows
        // each later message.
        var status = dialog.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text!.StartsWith("Choose the categories"));
        // On, with no category: refused with its message, nothing saved.
        Box("Protect sensitive information before AI access and sharing").IsChecked = true;
        dialog.GetLogicalDescendants().OfType<RadioButton>().Single(r => r.Name == "CustomizeProtection").IsChecked = true;
        // Every box after the first, the on switch, is cleared, leaving protection on with no
        // category.
        boxes.Skip(1).ToList().ForEach(b => b.IsChecked = false);
        await ClickAsync(dialog, "Save protection settings");
        Assert.Equal("Select at least one category, or turn protection off.", status.Text);
        // NotEqual(true, …) passes when Redaction is null or disabled, so it holds both before and
        // after any save.
        Assert.NotEqual(true, Reload(host, project).Redaction?.Enabled);

        Box("Email addresses").IsChecked = true;
        await ClickAsync(dialog, "Save protection settings");
        await WaitAsync(() => status.Text!.StartsWith("Protection saved."));
        var saved = Reload(host, project).Redaction!;
        // Only the ticked category is stored: emails on, phones off.
        Assert.True(saved.Enabled && saved.Emails && !saved.Phones);
        await ClickAsync(dialog, "Close");
        Close(host, hub);
    });

    /// <summary>
    /// After a protected run, the review window reports one finding, refuses the bulk action with
    /// no selection, and stores a manual exact-text rule.
    /// </summary>
    [Fact]
    public Task ProtectionReviewDecidesFindingsAndAddsAManualRule() => AppSession.RunAsync(async () =>
    {
        // protect: true starts the project with protection on, and the seeded sentence holds one
        // email address for the review to find.
        var (host, hub, project) = await OpenHubAsync("Review", "Write to alice@example.com about the south fence.", protect: true);
        await ClickAsync(hub, "Run Project");
        await ClickAsync(hub, "Run project");
        await WaitAsync(() => Field<TextBox>(hub, "_logText").Text!.Contains("Run receipt: ") && !Field<bool>(hub, "_isBusy"), 60);
        await ClickAsync(hub, "Project Overview");
        // The run saved what was on screen, so leaving asks nothing.
        await Task.Delay(300);
        Assert.DoesNotContain(hub.OwnedWindows, w => w.Title == "Leave this screen?");
        await ClickAsync(hub, "Review sensitive information");
        var review = await OwnedAsync(hub, "Review sensitive findings · " + project.Name);
        string Shown() => string.Join("\n", review.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        // The summary reports one occurrence in one group, which matches the single address in the
        // seeded text.
        await WaitAsync(() => Shown().Contains("1 occurrence across 1 identical-value group"));
        // Nothing selected: the bulk action only says so.
        await ClickAsync(review, "Protect selected");
        Assert.Contains("Select one or more finding groups first.", Shown());

        // The phrase box is found by its watermark prefix.
        review.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark?.StartsWith("Paste an exact phrase") == true).Text = "south fence";
        await ClickAsync(review, "Add protection rule");
        await WaitAsync(() => Shown().Contains("Your exact-text protection rule was saved"));
        // The rule counts as stored when a .json file outside the prepared files contains the
        // phrase.
        Assert.Contains(Directory.EnumerateFiles(project.ProjectFolder, "*", SearchOption.AllDirectories),
            f => f.EndsWith(".json") && File.ReadAllText(f).Contains("south fence") && !f.Contains("prepared"));
        await ClickAsync(review, "Close");
        Close(host, hub);
    });

    /// <summary>
    /// The export dialog names the live inventory file, and the test waits for the host's runner to
    /// write it with the project's file listed.
    /// </summary>
    [Fact]
    public Task ExportInventoryShowsTheProjectsLivingInventory() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Inventory");
        await ClickAsync(hub, "Files & Assets");
        await ClickAsync(hub, "Open Assets");
        await ClickAsync(hub, "Export Inventory");
        var dialog = await OwnedAsync(hub, "Export " + project.Name + " inventory");
        var said = Texts(dialog);
        Assert.Contains("Your live inventory is already generated at:", said);
        // The path is the line right after "generated at:" in the dialog's text.
        var path = said.Split("generated at:\n")[1].Split('\n')[0];
        // "Choose location & export CSV" opens a save picker; the living inventory is written by the
        // host's runner on its next sweep (every 30 s).
        await WaitAsync(() => File.Exists(path) && File.ReadAllText(path).Contains("garden.txt"), 50);
        await ClickAsync(dialog, "Close");
        Close(host, hub);
    });

    // ---- helpers

    private static void SetNewProjectFields(Window hub, string name, string source, string output)
    {
        // Only visible boxes count, in tree order: name, then source folder, then output folder.
        var boxes = hub.GetLogicalDescendants().OfType<TextBox>().Where(b => b.IsEffectivelyVisible).ToList();
        boxes[0].Text = name;
        boxes[1].Text = source;
        boxes[2].Text = output;
    }

    /// <summary>Finds the dialog the hub opened with this button, clicks it and returns the dialog's text.</summary>
    private static async Task<string> AnswerAsync(Window hub, string button)
    {
        // The lambda assigns dialog on each poll; LastOrDefault takes the newest owned window that
        // has the button.
        Window? dialog = null;
        await WaitAsync(() => (dialog = hub.OwnedWindows.LastOrDefault(w => w.GetLogicalDescendants().OfType<Button>().Any(b => Text(b.Content) == button))) is not null);
        // The text is read before the click, which closes the dialog.
        var said = Texts(dialog!);
        await ClickAsync(dialog, button);
        return said;
    }
}
