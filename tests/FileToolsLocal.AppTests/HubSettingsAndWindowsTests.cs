/*
 * Exercises the hub's settings, agent-connection, memory, schedule, overlay, quick-add,
 * portable-copy and advanced-tools jobs on the shared app that OpenHubAsync opens. The tests
 * mostly call the hub's handlers by name and set its fields, rather than clicking. Where a picker,
 * drag-and-drop or a global hotkey can't work headless, they run what the handler would run with
 * the chosen value. AnswerAsync pumps the dispatcher while a handler's task runs and presses the
 * proceed button of every visible owned dialog, returning the titles so tests can assert the exact
 * dialog sequence. IndexedAsync and SaveAsync retry while the host's own background indexing holds
 * the project.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>
/// The hub's project jobs (health, edit, settings, agent connections, memory, activity) and the
/// windows it opens, in a hub opened as ApplicationBackgroundHost opens it once the licence passed.
/// </summary>
public sealed class HubSettingsAndWindowsTests
{
    // The app of the test, opened by OpenHubAsync.
    private static ClassicDesktopStyleApplicationLifetime? _lifetime => AppLifetime;
    /// <summary>
    /// The host is shared by every test in this class; its preferences, pause state and overlay
    /// carry over from one test to the next.
    /// </summary>
    private static ApplicationBackgroundHost? _host => AppHost;

    /// <summary>
    /// Runs queued dispatcher jobs at once, so UI updates posted by handlers land before the next
    /// check.
    /// </summary>
    private static void Pump() => Dispatcher.UIThread.RunJobs();

    /// <summary>
    /// Runs a handler to its end, answering each dialog it opens with its last button other than
    /// the named ones (the proceed / OK button). Returns the titles of the dialogs seen.
    /// </summary>
    private static async Task<List<string>> AnswerAsync(object? handler, params string[] avoid)
    {
        var seen = new List<string>();
        // A handler that returns no Task counts as already finished, so the loop is skipped and
        // none of its dialogs is answered.
        var task = handler as Task ?? Task.CompletedTask;
        // After 90 seconds the wait fails, and the timeout message lists the dialog titles
        // answered so far.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Handler still running; dialogs: " + string.Join(", ", seen));
            Pump();
            foreach (var dialog in _host!.OpenMainWindow().OwnedWindows.Where(w => w.IsVisible).ToArray())
            {
                // The proceed button is taken to be the last button with plain string content that
                // is neither "Cancel" nor named in avoid; a dialog without one is left open and
                // unrecorded.
                var button = dialog.GetLogicalDescendants().OfType<Button>().LastOrDefault(b => b.Content is string text && !avoid.Contains(text) && text != "Cancel");
                if (button == null) continue;
                seen.Add(dialog.Title ?? "");
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            await Task.Delay(25);
        }
        // Awaiting the finished task rethrows any exception the handler raised.
        await task;
        return seen;
    }

    /// <summary>
    /// Checks for changes (the settings screen's button) until the file is indexed; the host's
    /// own automatic indexing may hold the project meanwhile.
    /// </summary>
    private static async Task IndexedAsync(ProjectHubWindow hub, FenviTiaProject project, string file)
    {
        // The loop asks the coordinator to run at most 60 times; each pass pumps the UI 20 times
        // at 50 ms, so the whole wait is about a minute.
        var store = new FenviTiaStateStore(_host!.Registry);
        for (var i = 0; i < 60 && !store.ListFiles(project).Any(f => f.SourcePath.EndsWith(file) && f.ChunkCount > 0); i++)
        {
            await CallAsync(hub, "RunIndexCoordinatorNowAsync");
            for (var j = 0; j < 20; j++) { Pump(); await Task.Delay(50); }
        }
        // Repeats the loop condition as an assertion, so running out of passes fails with a clear
        // message.
        Assert.Contains(store.ListFiles(project), f => f.SourcePath.EndsWith(file) && f.ChunkCount > 0);
    }

    /// <summary>Saves the form; while background indexing holds the project, waits and saves again as the message asks.</summary>
    private static async Task SaveAsync(ProjectHubWindow hub)
    {
        // SaveCurrentProjectFromUi returns false while indexing holds the project, so it is
        // retried up to 120 times at 250 ms, about 30 seconds. If it never succeeds, the log check
        // below fails.
        for (var i = 0; i < 120 && !(bool)Call(hub, "SaveCurrentProjectFromUi")!; i++) { Pump(); await Task.Delay(250); }
        Assert.EndsWith("Saved project settings.", Log(hub).TrimEnd());
    }

    /// <summary>
    /// A null log reads as an empty string, so Contains checks never see null.
    /// </summary>
    private static string Log(ProjectHubWindow hub) => Field<TextBox>(hub, "_logText").Text ?? "";

    /// <summary>
    /// Covers the health summary, a refused save, renaming with a secret, indexing controls,
    /// connector jobs without a sign-in service, the embedding provider and a synced source folder.
    /// </summary>
    [Fact]
    public Task HealthEditAndSettingsJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Heron Field Notes");

        // The null is wrapped in an array so the handler gets one null argument instead of no
        // arguments.
        Call(hub, "RefreshHealthDashboard", new object?[] { null });
        Assert.Contains("Files:", Field<TextBlock>(hub, "_healthSummaryText").Text);

        // Mistake: clearing every source folder of a folder project is refused and nothing is written.
        var before = File.ReadAllText(_host!.Registry.GetProjectFilePath(project));
        var sources = Field<TextBox>(hub, "_sourceFolderText");
        var sourceText = sources.Text;
        sources.Text = "";
        Assert.False((bool)Call(hub, "SaveCurrentProjectFromUi")!);
        Assert.Contains("At least one source folder is required", Log(hub));
        Assert.Equal(before, File.ReadAllText(_host.Registry.GetProjectFilePath(project)));
        // The original source folders are put back so that later saves pass the same check.
        sources.Text = sourceText;

        Field<TextBox>(hub, "_projectNameText").Text = "Heron Notes Renamed";
        // The secret box takes KEY=value lines; the value is stored through ProjectSecretsStore
        // and read back under its key.
        Field<TextBox>(hub, "_secretText").Text = "OPENAI_API_KEY=sk-test-123";
        await SaveAsync(hub);
        var saved = _host.Registry.LoadProject(_host.Registry.GetProjectFilePath(project));
        Assert.Equal("Heron Notes Renamed", saved.Name);
        Assert.Equal("sk-test-123", new ProjectSecretsStore(_host.Registry.AppDataFolder).LoadSecrets(saved)["OPENAI_API_KEY"]);
        Assert.Contains("Saved project settings.", Log(hub));

        // Schedule and automatic indexing, on the settings screen.
        await OpenPanelAsync(hub, "settings");
        // The project was renamed, so the reloaded copy is passed; IndexedAsync waits until
        // garden.txt has chunks.
        await IndexedAsync(hub, saved, "garden.txt");
        Assert.DoesNotContain("Automatic index check failed", Log(hub));
        Assert.StartsWith("Automatic indexing is", Field<TextBlock>(hub, "_indexStatusText").Text);
        await CallAsync(hub, "RetryFailedIndexWorkAsync");
        Assert.Contains("Failed index work was returned to the automatic retry queue.", Log(hub));
        await CallAsync(hub, "RequestFullIndexRebuildAsync");
        Assert.Contains("A full search-index rebuild was queued.", Log(hub));
        await CallAsync(hub, "RunDueSchedulesAsync");
        Assert.DoesNotContain("Scheduled run failed", Log(hub));

        // Cloud connectors: no sign-in service here, so sign-in ends in its error text.
        Call(hub, "TestSelectedConnector");
        Assert.Contains("Select a connector first.", Log(hub));
        // Adding a connector saves the project at once; the reload below sees exactly one.
        Call(hub, "AddConnector", "OneDrive");
        var withConnector = _host.Registry.LoadProject(_host.Registry.GetProjectFilePath(project));
        Assert.Single(withConnector.CloudSources.Connectors);
        Call(hub, "TestSelectedConnector");
        Assert.Contains("Connector test completed for OneDrive source.", Log(hub));
        await CallAsync(hub, "StartConnectorSignInAsync");
        Assert.Contains("Connector sign-in failed:", Log(hub));
        await CallAsync(hub, "FinishConnectorSignInAsync");
        Assert.Contains("Start sign-in first.", Log(hub));
        // Syncing with no drive service: its safety preview fails and nothing is downloaded.
        Assert.Equal(["Cloud sync safety check failed"], await AnswerAsync(Call(hub, "SyncSelectedConnectorAsync")));
        // A failed cloud run (the preview) reloads the project; Remove still takes the connector out of project.json.
        await AnswerAsync(Call(hub, "PreviewCloudChangesAsync"));
        Call(hub, "RemoveSelectedConnector");
        Assert.Empty(_host.Registry.LoadProject(_host.Registry.GetProjectFilePath(project)).CloudSources.Connectors);

        // Embedding provider: a custom endpoint is stored with the project.
        Field<ComboBox>(hub, "_embeddingProviderCombo").SelectedItem = "Custom";
        Field<TextBox>(hub, "_embeddingUrlText").Text = "http://127.0.0.1:9/embed";
        await SaveAsync(hub);
        var custom = _host.Registry.LoadProject(_host.Registry.GetProjectFilePath(project));
        Assert.Equal("Custom", custom.Embedding.Provider);
        // The local provider is set back before the next save, so that save stores it and the
        // indexing afterwards does not use the custom endpoint.
        Field<ComboBox>(hub, "_embeddingProviderCombo").SelectedItem = "Local MiniLM (airgapped)";

        // A synced local folder: no picker headless, so this is what Choose synced folder runs with the folder chosen.
        var synced = Directory.CreateTempSubdirectory("hub2-drive-").FullName;
        File.WriteAllText(Path.Combine(synced, "drive-note.txt"), "Synced from the drive folder.");
        sources.Text = synced;
        await SaveAsync(hub);
        Assert.Equal(synced, _host.Registry.LoadProject(_host.Registry.GetProjectFilePath(project)).SourceFolder);
        await IndexedAsync(hub, custom, "drive-note.txt");
    });

    /// <summary>
    /// Goes through MCP deployment and each agent's connect and remove, the missing command-line
    /// apps, verification, and publish-target tests against a Postgres schema created here.
    /// </summary>
    [Fact]
    public Task AgentConnectionJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Agent Links");
        await OpenPanelAsync(hub, "connections");
        // Every connected agent config is expected to contain this server name and lose it again
        // on removal.
        var server = "lorranor-central-brain-agent-links";
        // One config lives in the project's .vscode folder and two under the session's home
        // folder.
        var copilot = Path.Combine(project.ProjectFolder, ".vscode", "mcp.json");
        var claude = Path.Combine(AppSession.Home, ".config", "Claude", "claude_desktop_config.json");
        var codex = Path.Combine(AppSession.Home, ".codex", "config.toml");

        // Mistake: removing from Copilot before the MCP files exist says so and writes nothing.
        await AnswerAsync(Call(hub, "RemoveCopilotMcpAsync"));
        Assert.Contains("Create MCP files before removing this project from Copilot.", Log(hub));
        Assert.False(File.Exists(copilot));

        Assert.Equal(["MCP files ready"], await AnswerAsync(Call(hub, "DeployMcpAsync")));
        Assert.True(File.Exists(Path.Combine(project.ProjectFolder, "mcp", "claude-desktop-mcp-config.json")));
        // The files exist, so Agent Connections' Claude buttons take clicks.
        Assert.True(Field<Button>(hub, "_connectClaudeMcpButton").IsEffectivelyEnabled && Field<Button>(hub, "_removeClaudeMcpButton").IsEffectivelyEnabled);
        // Each pair is connect then remove on one config file; ReadAllText after removal also
        // requires the file to still exist.
        foreach (var (add, remove, config) in new[] { ("ConnectCopilotMcpAsync", "RemoveCopilotMcpAsync", copilot),
                     ("ConnectClaudeMcpAsync", "RemoveClaudeMcpAsync", claude), ("ConnectChatGptMcpAsync", "RemoveChatGptMcpAsync", codex) })
        {
            await AnswerAsync(Call(hub, add));
            Assert.Contains(server, File.ReadAllText(config));
            await AnswerAsync(Call(hub, remove));
            Assert.DoesNotContain(server, File.ReadAllText(config));
        }
        // Claude Desktop isn't installed: the config is still written and the bundle is left to install by hand.
        Assert.Contains("Claude Desktop MCP config inserted and verified.", Log(hub));
        Assert.True(File.Exists(Path.Combine(project.ProjectFolder, "mcp", server + ".mcpb")));
        // OpenClaw and Hermes are command-line apps that aren't installed: each says so and changes nothing.
        Assert.Equal(["OpenClaw is required"], await AnswerAsync(Call(hub, "ConnectOpenClawMcpAsync")));
        // Removing from Hermes shows its confirmation first, then the missing-app notice.
        Assert.Equal(["Remove Hermes MCP", "Hermes is required"], await AnswerAsync(Call(hub, "RemoveHermesMcpAsync")));
        Assert.Contains("could not find the Hermes command-line app", Log(hub));

        Assert.Equal(["MCP verified"], await AnswerAsync(Call(hub, "VerifyMcpConnectionAsync")));
        // The MCP server's memory tools are behind the licence, which this device lacks.
        await AnswerAsync(Call(hub, "VerifyLocalContinuityAsync"));
        Assert.Contains("Local check failed.", Field<TextBlock>(hub, "_continuityStatusText").Text);

        // Publish targets and the Postgres schema, on the .ci/services Postgres (JSONB target); FTL_TEST_POSTGRES (host:port) points elsewhere.
        var address = Environment.GetEnvironmentVariable("FTL_TEST_POSTGRES") is { Length: > 0 } value ? value : "127.0.0.1:55433";
        // host:port is split at the last colon: for example pg:5000 gives Host=pg and Port=5000.
        var postgres = $"Host={address[..address.LastIndexOf(':')]};Port={address[(address.LastIndexOf(':') + 1)..]};Username=postgres;Database=postgres";
        // A random eight-character suffix gives each run its own schema, so a table left by an
        // earlier run can't make the first check pass.
        var schema = "hub2_" + Guid.NewGuid().ToString("N")[..8];
        Field<CheckBox>(hub, "_targetPgJsonb").IsChecked = true;
        Field<TextBox>(hub, "_postgresSchemaText").Text = schema;
        // The connection string goes in as a secret, the same way an API key would.
        Field<TextBox>(hub, "_secretText").Text = "POSTGRES_CONNECTION_STRING=" + postgres;
        // Before initialization the target connects but has no table.
        Assert.Equal(["Publish Target Test"], await AnswerAsync(Call(hub, "TestPublishTargetsAsync")));
        Assert.Contains("Connected, but the table does not exist yet.", Log(hub));
        await AnswerAsync(Call(hub, "InitializePostgresAsync"));
        Assert.Contains("Postgres schema initialized.", Log(hub));
        await AnswerAsync(Call(hub, "TestPublishTargetsAsync"));
        Assert.Contains("All enabled publish targets are ready.", Log(hub));
        // The schema is checked directly: exactly one table must exist in it.
        await using var db = new Npgsql.NpgsqlConnection(postgres);
        await db.OpenAsync();
        await using var query = new Npgsql.NpgsqlCommand("select count(*) from information_schema.tables where table_schema = @schema", db);
        query.Parameters.AddWithValue("schema", schema);
        Assert.Equal(1L, (long)(await query.ExecuteScalarAsync())!);
    });

    /// <summary>
    /// Seeds memory notes through the hub's own store, then checks the memory panel's count, brief,
    /// search and delete-with-confirmation, and that a run's receipt shows in the run history.
    /// </summary>
    [Fact]
    public Task MemoryActivityAndLogJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Memory Garden");
        // Notes as a connected assistant leaves them, through the store the hub opens.
        var store = (ProjectMemoryStore)typeof(ProjectHubWindow).GetMethod("OpenMemoryStore", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [project])!;
        store.Append("decision", "Plant the tomatoes along the south fence.", ["garden"], "Claude");
        // Compact sets the brief that the resume text shows; the panel counts three notes, the
        // three appended.
        store.Compact("The garden is planned around the south fence.", null, "Claude");
        store.Append("todo", "Buy heron-proof netting for the pond.", ["pond"], "GPT");
        store.Append("fact", "The shed key hangs by the back door.", [], "you");

        await OpenPanelAsync(hub, "memory");
        Assert.StartsWith("3 notes · brief updated", Field<TextBlock>(hub, "_memoryStatusText").Text);
        Assert.Contains("The garden is planned around the south fence.", Field<TextBlock>(hub, "_memoryResumeText").Text);
        var notes = Field<StackPanel>(hub, "_memoryNotesPanel");
        Assert.Equal(3, notes.Children.Count);

        // Only the pond note mentions herons, so the search leaves one note on the panel.
        Field<TextBox>(hub, "_memorySearchText").Text = "heron";
        await CallAsync(hub, "SearchMemoryNotesAsync");
        Assert.StartsWith("1 result for \"heron\"", Field<TextBlock>(hub, "_memoryListCaption").Text);
        Assert.Single(notes.Children);

        // Mistake: Cancel in the delete confirmation keeps the note.
        var delete = notes.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Delete"));
        delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ClickAsync(await OwnedAsync(hub, "Delete this note?"), "Cancel");
        Pump();
        // The store's count ignores the search filter, so all three notes are still there.
        Assert.Equal(3, store.Count);
        // The same button is still on the panel after Cancel, so it can be clicked again.
        delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await ClickAsync(await OwnedAsync(hub, "Delete this note?"), "Remove");
        Pump();
        Assert.Equal(2, store.Count);
        Assert.Empty(store.Search("heron"));
        Assert.Contains("Deleted memory note", Log(hub));

        // Activity & Log: a run leaves a receipt that the run history lists.
        await AnswerAsync(Call(hub, "TestPublishTargetsAsync"));
        Call(hub, "RefreshRunHistoryTimeline");
        var history = Field<TextBox>(hub, "_runHistoryText").Text ?? "";
        Assert.Contains("Project: Memory Garden", history);
        Assert.Contains("publish-target-test.md", history);
    });

    /// <summary>
    /// Sets one project to hourly, checks the Scheduled Tasks window lists only it with a next run,
    /// toggles pausing, then drives the activity overlay's cancel and open buttons.
    /// </summary>
    [Fact]
    public Task ScheduledTasksAndActivityOverlayWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Hourly Orchard");
        // The second project keeps a manual schedule and is the case that must not be listed;
        // selecting the first project again makes the settings form edit it.
        var (_, manual) = await OpenHubAsync("Manual Meadow");
        Call(hub, "SelectProject", project.ProjectId);
        Pump();
        await OpenPanelAsync(hub, "settings");
        Field<ComboBox>(hub, "_scheduleMode").SelectedItem = "Hourly";
        await SaveAsync(hub);

        _host!.ShowScheduledTasks();
        var tasks = Field<ScheduledTasksWindow>(_host, "_scheduledTasks");
        await ClickAsync(tasks, "Refresh");
        // Refresh finishes asynchronously; the delay and pump let the list fill before its text is
        // read.
        await Task.Delay(300);
        Pump();
        var texts = tasks.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Hourly Orchard", texts);
        Assert.DoesNotContain(manual.Name, texts);
        // An hourly project must have a computed next run, not "Not set".
        Assert.Contains(texts, t => t?.StartsWith("Hourly · Next: ") == true && !t.Contains("Not set"));
        await ClickAsync(tasks, "Pause background work");
        Assert.True(_host.IsPaused);
        await ClickAsync(tasks, "Resume background work");
        Assert.False(_host.IsPaused);
        tasks.Close();

        // The overlay shows a running job; its buttons cancel it and open the app.
        var cancelled = false;
        // The snapshot can be cancelled, and the callback only sets a flag to show that Cancel job
        // reached it.
        _host.ReportForegroundActivity(new ActivitySnapshot { Id = "job1", ProjectName = project.Name, Message = "Indexing", State = ActivityState.Working, CanCancel = true }, () => cancelled = true);
        var overlay = Field<ActivityOverlayWindow>(_host, "_overlay");
        Pump();
        Assert.True(overlay.IsVisible);
        await ClickAsync(overlay, "Details");
        await ClickAsync(overlay, "Cancel job");
        Assert.True(cancelled);
        // Hiding the hub first means its visibility afterwards comes from the overlay's Open app
        // button.
        hub.Hide();
        await ClickAsync(overlay, "Open app");
        Assert.True(_host.OpenMainWindow().IsVisible);
        // Clearing the activity leaves no job in the overlay for the tests that follow.
        _host.ClearForegroundActivity();
    });

    /// <summary>
    /// Indexes a new file while the overlay shows the work, presses its Pause button mid-indexing,
    /// then checks that Scheduled Tasks reports the pause and resumes.
    /// </summary>
    [Fact]
    public Task BackgroundIndexingShowsInTheOverlayAndPauses() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Pine Ledger");
        var overlay = Field<ActivityOverlayWindow>(_host!, "_overlay");
        var pause = Field<Button>(overlay, "_pause");
        var seen = "";
        // Posted after the host's own update, so it runs while the overlay shows the file being indexed.
        EventHandler<IndexCoordinatorUpdateEventArgs> whileIndexing = (_, e) => Dispatcher.UIThread.Post(() =>
        {
            // Only the first upsert for this project is acted on; seen is no longer empty after
            // it, so later events are ignored.
            if (e.Operation != IndexQueueOperations.Upsert || e.ProjectId != project.ProjectId || seen != "") return;
            // Records the overlay's message and whether Pause shows, then the button's caption
            // after pressing it, e.g. "Indexing 1 changed file(s). · True · Resume".
            seen = overlay.CurrentSnapshot.Message + " · " + pause.IsVisible;
            pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            seen += " · " + pause.Content;
        });
        // The handler is removed once indexing is done, so it can't act in later tests on the
        // shared host.
        _host!.IndexCoordinator.StatusChanged += whileIndexing;
        File.WriteAllText(Path.Combine(project.SourceFolder, "pines.txt"), "The pines on the ridge were planted in 1962.");
        await IndexedAsync(hub, project, "pines.txt");
        _host.IndexCoordinator.StatusChanged -= whileIndexing;
        Assert.Matches(@"^Indexing \d+ changed file\(s\)\. · True · Resume$", seen);
        _host.ShowScheduledTasks();
        var tasks = Field<ScheduledTasksWindow>(_host, "_scheduledTasks");
        await Task.Delay(300);
        Pump();
        // The pause pressed mid-indexing still holds, and resuming afterwards leaves the shared
        // host running for later tests.
        Assert.StartsWith("Paused.", Field<TextBlock>(tasks, "_state").Text);
        await ClickAsync(tasks, "Resume background work");
        Assert.False(_host.IsPaused);
        tasks.Close();
    });

    /// <summary>
    /// Checks background preferences (Cancel keeps, Save stores), the support log export, the About
    /// window, the update check, and unbinding with no saved licence.
    /// </summary>
    [Fact]
    public Task CentralBrainSettingsJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, _) = await OpenHubAsync("Settings Pond");

        // Background and overlay preferences: Cancel keeps them, Save stores them.
        var before = _host!.Preferences;
        var job = (Task)Call(hub, "ConfigureBackgroundAsync")!;
        var dialog = await OwnedAsync(hub, "Background & Activity");
        // Index 2 is expected to be stored as ErrorsOnly, going by the check after Save.
        dialog.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;
        await ClickAsync(dialog, "Cancel");
        await job;
        Assert.Equal(before.OverlayMode, _host.Preferences.OverlayMode);
        job = (Task)Call(hub, "ConfigureBackgroundAsync")!;
        dialog = await OwnedAsync(hub, "Background & Activity");
        dialog.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;
        // The first checkbox maps to KeepRunningWhenClosed, expected false after Save.
        dialog.GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = false;
        await ClickAsync(dialog, "Save");
        await job;
        Assert.Equal(ActivityOverlayMode.ErrorsOnly, _host.Preferences.OverlayMode);
        Assert.False(_host.Preferences.KeepRunningWhenClosed);
        // The setting must also reach background-preferences.json, written with a space after the
        // colon.
        Assert.Contains("\"KeepRunningWhenClosed\": false", File.ReadAllText(Path.Combine(_host.Registry.AppDataFolder, "background-preferences.json")));

        Call(hub, "ExportSupportLog");
        // Exactly one log line may name the export; the path follows "exported: ", which is 10
        // characters.
        var exported = Log(hub).Split('\n').Single(l => l.Contains("Support log exported: "));
        Assert.True(File.Exists(exported[(exported.IndexOf("exported: ") + 10)..].Trim()));

        var about = (Task)Call(hub, "ShowAboutThisBuildAsync")!;
        var aboutWindow = await OwnedAsync(hub, "About Central Brain");
        Assert.Contains("License check: required at start", Texts(aboutWindow));
        aboutWindow.Close();
        await about;

        // The update check belongs to the Windows build; here it ends in its own message.
        await AnswerAsync(Call(hub, "CheckForWindowsUpdatesAsync"));
        Assert.Contains("Windows updates are only available in the Windows build.", Log(hub));

        // Unbind: no licence was ever activated here, so nothing is released and the app stays.
        var unbind = (Task)Call(hub, "UnbindMachineAsync")!;
        var unbindWindow = await OwnedAsync(hub, "Unbind from this machine");
        await ClickAsync(unbindWindow, "Unbind and close Central Brain");
        for (var i = 0; i < 400 && unbindWindow.GetLogicalDescendants().OfType<Button>().Any(b => !b.IsEnabled); i++) { Pump(); await Task.Delay(50); }
        Assert.Contains("No saved license key is available on this machine.", Texts(unbindWindow));
        await ClickAsync(unbindWindow, "Cancel");
        await unbind;
        // With nothing released, the hub stays open.
        Assert.True(hub.IsVisible);
    });

    /// <summary>
    /// Looks in the app's top-level windows and the main window's owned windows and takes the last
    /// visible one with the title; throws naming the title when none matches.
    /// </summary>
    private static Window OpenWindow(string title)
        => _lifetime!.Windows.Concat(_host!.OpenMainWindow().OwnedWindows).LastOrDefault(w => w.Title == title && w.IsVisible)
            ?? throw new InvalidOperationException("No window " + title);

    /// <summary>
    /// Quick add settings refuse a global shortcut on Linux and save with it off; the wheel refuses
    /// a project click with nothing selected and accepts a dropped file into the project's assets.
    /// </summary>
    [Fact]
    public Task QuickAddJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Quick Creek");
        var job = (Task)Call(hub, "ConfigureQuickAddAsync")!;
        // About 400 ms of pumping lets the editor open before OpenWindow looks for it.
        for (var i = 0; i < 20; i++) { Pump(); await Task.Delay(20); }
        var editor = OpenWindow("Quick add settings");
        editor.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        editor.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Ctrl+Shift+Space";
        await ClickAsync(editor, "Save");
        // A global hotkey can't be registered on Linux: the editor says so and nothing is saved.
        Assert.Contains("Global shortcuts cannot be registered on this Linux desktop", Texts(editor));
        var settings = Path.Combine(_host!.Registry.AppDataFolder, "asset-quick-add.json");
        // Passes when the settings file is absent or does not hold Enabled true.
        Assert.False(File.Exists(settings) && File.ReadAllText(settings).Contains("\"Enabled\": true"));
        editor.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = false;
        await ClickAsync(editor, "Save");
        // Saving with the shortcut off succeeds and closes the editor, which lets the configure
        // job finish.
        Assert.False(editor.IsVisible);
        await job;
        Assert.Contains("\"Enabled\": false", File.ReadAllText(settings));

        // Open Quick Add from the window: the wheel lists the projects.
        await CallAsync(hub, "OpenQuickAddAsync");
        var wheel = Field<AssetQuickAddWheel>(_host.QuickAdd, "_quickAddWheel");
        Assert.True(wheel.IsVisible);
        Assert.Contains("The selection in other apps can't be read here.", Texts(wheel));
        // Mistake: choosing a project with nothing selected only says to drop files.
        await ClickAsync(wheel, project.Name);
        Assert.Contains("Drop files onto a project to add them.", Texts(wheel));
        // Drag-and-drop can't be made headless: this is what the drop handler runs with the dropped file.
        var dropped = Path.Combine(Directory.CreateTempSubdirectory("hub2-drop-").FullName, "recipe.txt");
        File.WriteAllText(dropped, "Bake the bread at 220 degrees for forty minutes.");
        // Choose gets the project id and the dropped paths, as the drop handler would pass them.
        Call(wheel, "Choose", project.ProjectId, new List<string> { dropped });
        for (var i = 0; i < 20; i++) { Pump(); await Task.Delay(25); }
        // A short pump lets acceptance start, then the wait lasts while _quickAddAccepting is set,
        // up to 400 polls at 25 ms.
        for (var i = 0; i < 400 && Field<bool>(_host.QuickAdd, "_quickAddAccepting"); i++) { Pump(); await Task.Delay(25); }
        Pump();
        // Exactly one receipt is expected; its Text property holds a TextBlock, read by
        // reflection.
        var receipt = Field<System.Collections.IEnumerable>(_host.QuickAdd, "_quickAddReceipts").Cast<object>().Single();
        var receiptText = ((TextBlock)receipt.GetType().GetProperty("Text")!.GetValue(receipt)!).Text;
        Assert.StartsWith("1 accepted · 0 skipped · 0 failed · Quick Creek", receiptText);
        // The dropped file is copied into the project's .lorranor/assets tree.
        Assert.Single(Directory.EnumerateFiles(Path.Combine(project.ProjectFolder, ".lorranor", "assets"), "recipe.txt", SearchOption.AllDirectories));
    });

    /// <summary>
    /// Drives the portable project window: save before preview is refused, then preview,
    /// passphrase, encrypted export, opening the copy elsewhere, sync, and the people and activity
    /// lists.
    /// </summary>
    [Fact]
    public Task PortableProjectWindowJobsWork() => AppSession.RunAsync(async () =>
    {
        var (hub, project) = await OpenHubAsync("Portable Lake");
        var job = (Task)Call(hub, "OpenPortableProjectAsync", false)!;
        for (var i = 0; i < 20; i++) { Pump(); await Task.Delay(20); }
        // The portable window is owned by the hub, and there is exactly one.
        var window = hub.OwnedWindows.OfType<PortableProjectWindow>().Single();
        var feedback = Field<TextBlock>(window, "_feedback");
        // Clicks a caption, then waits while the Cancel button shows, up to 400 polls at 25 ms, so
        // each step finishes before the next check.
        async Task Press(string caption)
        {
            await ClickAsync(window, caption);
            for (var i = 0; i < 400 && Field<Button>(window, "_cancel").IsVisible; i++) { Pump(); await Task.Delay(25); }
            Pump();
        }

        // Mistake: saving before previewing says so and writes nothing.
        await Press("Save project copy…");
        Assert.Equal("Preview the copy before saving it.", feedback.Text);
        await Press("Preview contents");
        Assert.Contains(" files · ", Field<TextBlock>(window, "_preview").Text);
        // The generated passphrase is read from the export field and used again for the import.
        await Press("Generate a passphrase");
        var pass = Field<TextBox>(window, "_exportPass").Text!;
        // No file picker headless: this is what Save project copy runs with the chosen file.
        var archive = Path.Combine(Directory.CreateTempSubdirectory("hub2-copy-").FullName, "Lake.cbportable");
        var actions = Field<PortableProjectActions>(window, "_actions");
        // Run is given the busy text, the export work and the success text, the same work Save
        // project copy does with a chosen file.
        await CallAsync(window, "Run", "Creating your encrypted copy…", (Func<CancellationToken, Task>)(t => actions.Export(archive, pass, t)), "Project copy saved.");
        Assert.True(File.Exists(archive), feedback.Text);

        // Open a copy: the package and parent folder are what the pickers would fill in.
        Field<TextBox>(window, "_package").Text = archive;
        Field<TextBox>(window, "_importPass").Text = pass;
        await Press("Preview project copy");
        var parent = Directory.CreateTempSubdirectory("hub2-open-").FullName;
        Field<TextBox>(window, "_destination").Text = parent;
        Field<TextBox>(window, "_copyName").Text = "Lake Copy";
        // The copy is created under the parent folder, in a subfolder with the copy's name.
        await Press("Open project copy");
        Assert.StartsWith("Project copy ready.", feedback.Text);
        Assert.True(Directory.Exists(Path.Combine(parent, "Lake Copy")));

        await Press("Sync now");
        Assert.Equal("Done.", feedback.Text);
        await Press("Refresh people");
        await Press("Refresh activity");
        // The people list shows the current user as owner, and no collaboration activity exists
        // yet.
        Assert.Contains("· Owner", Texts(Field<Control>(window, "_people")));
        Assert.Contains("No collaboration activity recorded yet.", Texts(Field<Control>(window, "_activity")));
        window.Close();
        await job;
    });

    /// <summary>
    /// Drives the Advanced Tools window on a folder with one text file and one CSV: convert with no
    /// file, folder conversion, table-to-Markdown, status, chunk and embed, publish, a question,
    /// and both MCP config writers, with the outputs checked at the end.
    /// </summary>
    [Fact]
    public Task AdvancedToolsJobsWork() => AppSession.RunAsync(async () =>
    {
        await OpenHubAsync("Tools Harbor");
        // The window is constructed and shown directly rather than opened through the hub.
        var tools = new MainWindow(); // what the hub's "Advanced Tools" button opens
        tools.Show();
        var output = Field<TextBox>(tools, "_outputText");
        var folder = Directory.CreateTempSubdirectory("hub2-tools-").FullName;
        File.WriteAllText(Path.Combine(folder, "harbor.txt"), "The harbor master logs every ship that docks after midnight.");
        var table = Path.Combine(folder, "ships.csv");
        File.WriteAllText(table, "Ship,Berth\nAurora,4\nNimbus,7\n");

        // Mistake: converting with no file chosen reports it and writes nothing.
        await CallAsync(tools, "ConvertFileAsync");
        Assert.Contains("Error: File not found.", output.Text);
        Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length);

        Field<TextBox>(tools, "_selectedFolderText").Text = folder;
        await CallAsync(tools, "ConvertFolderAsync");
        // No file picker headless: this is what Choose Tables runs with the chosen files.
        await CallAsync(tools, "RunServiceAsync", (Func<FileToolsLocalService, IProgress<FileToolsProgress>, CancellationToken, Task>)(async (service, progress, token) =>
            Call(tools, "AppendSummary", await service.ConvertTablesToMarkdownAsync([table], progress, token))));
        await CallAsync(tools, "ShowFolderStatusAsync");
        // Chunking runs after the folder conversion, so the converted text from harbor.txt is
        // there to chunk.
        await CallAsync(tools, "ChunkAndEmbedAsync");
        await CallAsync(tools, "PublishAsync");
        Field<TextBox>(tools, "_questionText").Text = "Who logs the ships?";
        await CallAsync(tools, "AskCollectionAsync");
        await CallAsync(tools, "WriteClaudeMcpConfigAsync");
        await CallAsync(tools, "WriteChatGptMcpConfigAsync");
        // The two-row CSV becomes a Markdown table in ships.md beside it.
        Assert.Contains("| Aurora | 4 |", File.ReadAllText(Path.Combine(folder, "ships.md")));
        Assert.Contains("CSV files:        1", output.Text);
        Assert.True(File.Exists(Path.Combine(folder, "harbor.jsonl")));
        Assert.True(File.Exists(Path.Combine(folder, "neuro_local_collection", "chunks.local.jsonl")));
        // Only the text before "#2", the first answer, is searched, so harbor.txt's first chunk
        // must rank first.
        Assert.Contains("harbor.txt | page 0 | chunk 0", output.Text.Split("#2")[0]);
        // Both config writers put their files in the session's home folder.
        Assert.Contains("neuro_local_collection", File.ReadAllText(Path.Combine(AppSession.Home, "LorraNor-Claude-Desktop-MCP-config.json")));
        Assert.True(File.Exists(Path.Combine(AppSession.Home, "LorraNor-ChatGPT-Codex-MCP-config.toml")));
        tools.Close();
    });
}
