/*
 * Builds the hub window's project and global settings screens, keeps project sub-panels in a
 * cache, tracks unsaved project edits and refreshes the home dashboard text. Settings buttons call
 * ShowProjectSubPanel, which goes through GetProjectPanel, so a sub-panel builder runs only when
 * its key is not yet cached and later requests reuse the same control. AttachProjectDirtyTracking
 * snapshots the tracked text boxes, check boxes and combo boxes into _projectUiBaseline, each edit
 * recomputes _projectUiDirty against that snapshot, and ResetNavigationDirtyState takes a new
 * snapshot. The event handlers forward UI events to loaders, field-state updates or MCP connect
 * and remove actions, and a timer tick runs license, schedule and portable-sync checks in turn.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using QRCoder;
using Avalonia.Controls.Documents;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Reads _currentProject with a null-forgiving operator for the memory folder text, so this
    /// screen must only be built while a project is loaded. Most buttons swap the content of
    /// _projectDetailHost through ShowProjectSubPanel instead of changing the route.
    /// </summary>
    private Control BuildProjectSettingsScreen()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(PageHeading("Project Settings", "Configuration is grouped by the job it performs."));
        stack.Children.Add(Section("Project and processing", [
            PortableSourceAction(Button("Edit Project Details", (_, _) => ShowProjectSubPanel("edit", BuildSetupTab))),
            PortableSourceAction(Button("Bring In Files", (_, _) => ShowProjectSubPanel("connectors", BuildConnectorsTab)))]));
        stack.Children.Add(BuildLiveInventoryCard());
        stack.Children.Add(BuildProjectRedactionControls());
        stack.Children.Add(Section("Knowledge delivery", [
            Button("Original File Retention", async (_, _) => await ShowOriginalRetentionReviewAsync()),
            Button("Export Project Inventory", async (_, _) => await ShowInventoryExportWindowAsync(false)),
            Button("Save Locally & Connect an AI", (_, _) => ShowProjectSubPanel("connections", BuildPublishTab)),
            Button("Environment & Secrets", (_, _) => ShowProjectSubPanel("environment", BuildEnvironmentTab))]));
        stack.Children.Add(Section("Automation and sharing", [
            PortableSourceAction(Button("Schedule", (_, _) => ShowProjectSubPanel("schedule", BuildScheduleTab))),
            Button("Sharing", (_, _) => new LanSharingWindow(_lanSharing, _registry, () => _route == HubRoute.Project ? _currentProject : null).Show(this))]));
        // The same _memoryEnabledCheck instance is reused each time this screen is built, and an
        // Avalonia control can have only one parent, so it is detached from its previous panel
        // before being added to the new section.
        Unparent(_memoryEnabledCheck);
        stack.Children.Add(Section("AI memory", [
            _memoryEnabledCheck,
            InfoText("Notes are stored locally in " + Path.Combine(_currentProject!.ProjectFolder, "memory") + " and are readable by every assistant connected to this project. Owner-approved paired devices can read or contribute shared project memory. Personal memory stays private."),
            Row(PrimaryButton("Save AI Memory Setting", (_, _) => SaveCurrentProjectFromUi()), Button("Open Memory", async (_, _) => await NavigateAsync(HubRoute.Project, "memory")))]));
        return Scroll(stack);
    }

    /// <summary>
    /// The panel may come from the cache, so RefreshMemoryPanel runs after every fetch to bring its
    /// contents up to date instead of showing what was loaded when it was first built.
    /// </summary>
    private Control ShowMemoryPanel()
    {
        var panel = GetProjectPanel("memory", BuildMemoryTab);
        RefreshMemoryPanel();
        return panel;
    }

    /// <summary>
    /// Only a Panel parent is handled; a control hosted by any other kind of parent is left
    /// attached.
    /// </summary>
    private static void Unparent(Control control)
    {
        if (control.Parent is Panel host)
        {
            host.Children.Remove(control);
        }
    }

    /// <summary>
    /// When the detail host has not been created yet nothing happens, and the builder is not called
    /// either, so the panel is neither built nor cached.
    /// </summary>
    private void ShowProjectSubPanel(string key, Func<Control> build)
    {
        if (_projectDetailHost is not null)
        {
            _projectDetailHost.Content = GetProjectPanel(key, build);
        }
    }

    /// <summary>
    /// Builders run at most once per key while their entry stays in _projectPanelCache; for example
    /// the first "edit" request calls BuildSetupTab and stores the result, and the next "edit"
    /// request returns that same control with its current state.
    /// </summary>
    private Control GetProjectPanel(string key, Func<Control> build)
    {
        if (_projectPanelCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var control = build();
        // Wrapping everything that is not already a ScrollViewer means every cached panel can
        // scroll, and a builder that returns its own ScrollViewer is not nested inside a second
        // one.
        if (control is not ScrollViewer)
        {
            control = Scroll(control);
        }

        // Add cannot hit a duplicate key here because the TryGetValue check above returned false
        // for this key.
        _projectPanelCache.Add(key, control);
        return control;
    }

    /// <summary>
    /// Builds the global screen, which does not depend on a loaded project; the background-mode
    /// sentence is fixed at build time, and a missing _backgroundHost is treated the same as
    /// background mode being off.
    /// </summary>
    private Control BuildGlobalSettingsScreen()
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(PageHeading("Central Brain Settings", "Global utilities that do not change a specific project."));
        stack.Children.Add(Section("Application",
        [
            WindowsUpdateButton(),
            InfoText((_backgroundHost?.Preferences.KeepRunningWhenClosed == true ? "Closing the main window keeps background work running. Use the tray or menu-bar icon to reopen it, or Quit to stop it. " : "Background mode is currently off; closing the main window quits this app. ") + "App and project inventories are generated automatically; live CSVs can be stopped anytime."),
            Button("Advanced Tools", (_, _) => new MainWindow().Show()),
            Button("About Central Brain", async (_, _) => await ShowAboutThisBuildAsync()),
            Button("Quick Add Shortcut", async (_, _) => await ConfigureQuickAddAsync()),
            Button("Background & Activity", async (_, _) => await ConfigureBackgroundAsync()),
            Button("Scheduled Tasks", (_, _) => _backgroundHost?.ShowScheduledTasks()),
            Button("Export App Inventory", async (_, _) => await ShowInventoryExportWindowAsync(true)),
            Button("Manage Living Exports", async (_, _) => await ShowInventoryLinksAsync()),
            Button("Open User Guide", (_, _) => OpenBundledDocument("LorraNor-Central-Brain-User-Guide.docx"))]));
        stack.Children.Add(Section("Advanced",
        [
            InfoText("Fleet Mode connects one coordinator and up to 11 workers for approved project processing."),
            Button("Fleet Mode", async (_, _) => await NavigateAsync(HubRoute.Fleet))
        ]));
        stack.Children.Add(Section("Secure local sharing",
        [
            InfoText(_lanSharing.IsRunning ? "Sharing is ready." : "Sharing is off."),
            Button("Share Brain", async (_, _) => await NavigateAsync(HubRoute.ShareBrain)),
            Button("Open LAN Security Audit", (_, _) => OpenPath(_lanSharing.Store.Folder))
        ]));
        stack.Children.Add(Section("Support",
        [
            Button("Export Support Log", (_, _) => ExportSupportLog()),
            Button("Open Log Folder", (_, _) => OpenPath(AppSupportLog.LogFolder))
        ]));
        stack.Children.Add(Section("License",
        [
            InfoText("Release this computer's activation before uninstalling or moving your license. An internet connection is required. Your projects and documents are kept."),
            DangerButton("Unbind from this machine", async (_, _) => await UnbindMachineAsync())
        ]));
        return Scroll(stack);
    }

    private static StackPanel PageHeading(string title, string subtitle)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 25, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = subtitle, Foreground = Brush("#AEB8C2"), TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    private static TextBlock InfoText(string text)
        => new() { Text = text, Foreground = Brush("#D7DEE6"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Produces a button that cannot be clicked, with a no-op handler and a tooltip giving the
    /// steps needed before an AI client can be connected.
    /// </summary>
    private static Button DisabledAction(string text)
    {
        var button = Button(text, (_, _) => { });
        button.IsEnabled = false;
        ToolTip.SetTip(button, "Create this project first, then finish the MCP setup requirements to connect an AI client.");
        return button;
    }

    /// <summary>
    /// Updates the project count first, then returns early if the status block does not exist, so
    /// the count can refresh even when the status text cannot.
    /// </summary>
    private void RefreshHomeDashboard()
    {
        var projects = _registry.ListProjectsForHome();
        if (_homeProjectCount is not null)
        {
            // Pluralises by exact count: 1 gives "1 project", while 0 or 3 give "0 projects" and
            // "3 projects"; the invariant culture keeps the digits independent of the user's
            // locale.
            _homeProjectCount.Text = projects.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (projects.Count == 1 ? " project" : " projects");
        }

        if (_homeStatus is null)
        {
            return;
        }

        var run = _isBusy ? "A project run is active." : "No project run is active.";
        var lastProblem = _currentProject is not null && !string.IsNullOrWhiteSpace(_currentProject.LastRun.LastStatus)
            ? $"Most recent project result: {_currentProject.LastRun.LastStatus}."
            : "No recent project problem is recorded.";
        // Walks every file under each listed project folder on each refresh, so this line grows
        // with the number of files in all projects.
        var storage = "Tracked project storage: " + FormatHomeBytes(projects.Sum(project => SafeDirectorySize(project.ProjectFolder))) + ".";
        var sharing = _lanSharing.IsRunning ? "Sharing: ready." : "Sharing: off.";
        _homeStatus.Text = $"{run}{Environment.NewLine}{lastProblem}{Environment.NewLine}{storage}{Environment.NewLine}License: enforced by the Central Brain license gate.{Environment.NewLine}{sharing}";
    }

    /// <summary>
    /// Any exception during the walk, such as a denied folder or a file removed mid-scan, makes the
    /// whole folder count as 0 rather than a partial total; a missing folder also counts as 0.
    /// </summary>
    private static long SafeDirectorySize(string path)
    {
        try
        {
            return Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length)
                : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Negative input is clamped to 0, then the amount is divided by 1024 until it is below 1024 or
    /// the unit reaches TB; for example 1536 gives "1.5 KB", 500 gives "500 B" with no decimal, and
    /// anything of 1024 TB or more stays in TB.
    /// </summary>
    private static string FormatHomeBytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double amount = Math.Max(0L, value);
        var index = 0;
        while (amount >= 1024 && index < units.Length - 1)
        {
            amount /= 1024;
            index++;
        }
        return amount.ToString(index == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[index];
    }
    /// <summary>
    /// Records each tracked control's current value as the baseline and subscribes it to
    /// MarkProjectUiDirty; it must run after these controls exist and after their values are
    /// loaded, or the baseline will not match what the user sees.
    /// </summary>
    private void AttachProjectDirtyTracking()
    {
        var texts = new[] { _projectNameText, _sourceFolderText, _outputRootText, _embeddingUrlText, _ocrLanguageText, _ocrDpiText, _localVectorFolderText, _pineconeHostText, _pineconeNamespaceText, _postgresSchemaText, _postgresVectorTableText, _postgresJsonbTableText, _redisConnectionText, _redisRestUrlText, _redisRestTokenText, _redisPrefixText, _envText, _secretText, _tagText, _cronText, _mcpServerNameText, _chatGptTunnelIdText };
        foreach (var text in texts)
        {
            _projectUiBaseline[text] = text.Text;
            text.TextChanged += (_, _) => MarkProjectUiDirty(text);
        }

        CheckBox[] checks = [_syncCloudBeforePrepare, _stepPrepare, _stepChunk, _stepPublish, _targetLocal, _targetPinecone, _targetPgVector, _targetPgJsonb, _targetRedis, _mcpAutoDeploySchedule, _memoryEnabledCheck];
        foreach (var check in checks)
        {
            _projectUiBaseline[check] = check.IsChecked;
            // Check boxes use Click, so only user clicks trigger a recompute; a value set in code
            // is still compared against the baseline at the next recompute from any tracked
            // control.
            check.Click += (_, _) => MarkProjectUiDirty(check);
        }

        ComboBox[] combos = [_embeddingProviderCombo, _ocrModeCombo, _redisModeCombo, _scheduleMode];
        foreach (var combo in combos)
        {
            _projectUiBaseline[combo] = combo.SelectedItem;
            combo.SelectionChanged += (_, _) => MarkProjectUiDirty(combo);
        }
    }

    /// <summary>
    /// Returns the value that dirty tracking compares for each supported control type; any other
    /// control yields null.
    /// </summary>
    private static object? TrackedProjectUiValue(Control control)
        => control switch
        {
            TextBox text => text.Text,
            CheckBox check => check.IsChecked,
            ComboBox combo => combo.SelectedItem,
            _ => null
        };

    /// <summary>
    /// Rescans every baseline entry with Equals instead of flipping a flag, so editing a field and
    /// then restoring its original value clears the dirty state again; with no current project the
    /// result is always false.
    /// </summary>
    private void MarkProjectUiDirty(Control? control = null)
        => _projectUiDirty = _currentProject is not null && _projectUiBaseline.Any(pair => !Equals(pair.Value, TrackedProjectUiValue(pair.Key)));

    /// <summary>
    /// Accepts the current UI values as the new clean state, for example after a save or after
    /// loading a project, and the keys are copied first so the loop does not enumerate the
    /// dictionary while writing to it.
    /// </summary>
    private void ResetNavigationDirtyState()
    {
        foreach (var control in _projectUiBaseline.Keys.ToArray())
        {
            _projectUiBaseline[control] = TrackedProjectUiValue(control);
        }

        _projectUiDirty = false;
    }

    /// <summary>
    /// On the home route the whole page is rendered again so the project list matches the registry;
    /// on any other route only the dashboard text fields are refreshed.
    /// </summary>
    private void RefreshNavigationAfterProjectListChange()
    {
        if (_route == HubRoute.Home)
        {
            RenderRoute();
        }
        else
        {
            RefreshHomeDashboard();
        }
    }

    /// <summary>
    /// Clears the back history first so navigation cannot return to the deleted project, then
    /// clears the list selection, resets route, panel key and page index, and renders only after
    /// all of that state is consistent.
    /// </summary>
    private void ReturnHomeAfterProjectDeletion()
    {
        _navigationHistory.Clear();
        _projectList.SelectedItem = null;
        _route = HubRoute.Home;
        _projectPanel = "";
        _homePage = 0;
        RenderRoute();
    }
    /// <summary>
    /// These synchronous handlers only forward list, combo and check box events to the matching
    /// loader or field-state update.
    /// </summary>
    void OnProjectListSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        LoadSelectedProject();
    }

    void OnConnectorSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        LoadSelectedConnectorIntoUi();
    }

    void OnConnectorTypeSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        UpdateConnectorFieldStates();
    }

    void OnConnectorOptionClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdateConnectorFieldStates();
    }

    void OnEmbeddingProviderSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        UpdateEmbeddingProviderUi();
    }

    void OnTargetLocalClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnTargetPineconeClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnTargetPgVectorClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnTargetPgJsonbClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnTargetRedisClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnRedisModeSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        UpdatePublishFieldStates();
    }

    void OnFileSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        LoadSelectedFileMetadata();
    }

    void OnAssetSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        LoadSelectedAssetDetails();
    }

    void OnScheduleModeSelectionChanged(object c, SelectionChangedEventArgs d)
    {
        UpdateScheduleNote();
    }

    /// <summary>
    /// Primary, secondary and quick-action buttons share the same connect and remove methods, so
    /// each client's MCP action behaves the same whichever button started it.
    /// </summary>
    async void OnConnectClaudeClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectClaudeMcpAsync();
    }

    async void OnRemoveClaudeClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveClaudeMcpAsync();
    }

    async void OnConnectClaudeSecondaryClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectClaudeMcpAsync();
    }

    async void OnRemoveClaudeSecondaryClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveClaudeMcpAsync();
    }

    async void OnConnectCopilotClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectCopilotMcpAsync();
    }

    async void OnRemoveCopilotClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveCopilotMcpAsync();
    }

    async void OnConnectChatGptClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectChatGptMcpAsync();
    }

    async void OnRemoveChatGptClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveChatGptMcpAsync();
    }

    async void OnConnectOpenClawClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectOpenClawMcpAsync();
    }

    async void OnRemoveOpenClawClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveOpenClawMcpAsync();
    }

    async void OnConnectHermesClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectHermesMcpAsync();
    }

    async void OnRemoveHermesClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveHermesMcpAsync();
    }

    /// <summary>
    /// Passes an empty string when there is no project or no recorded config path.
    /// </summary>
    void OnOpenMcpConfigClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        OpenFileOrFolder(_currentProject?.Mcp.LastConfigPath ?? "");
    }

    async void OnQuickConnectClaudeClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectClaudeMcpAsync();
    }

    async void OnQuickRemoveClaudeClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveClaudeMcpAsync();
    }

    async void OnQuickConnectCopilotClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectCopilotMcpAsync();
    }

    async void OnQuickRemoveCopilotClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveCopilotMcpAsync();
    }

    async void OnQuickConnectChatGptClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectChatGptMcpAsync();
    }

    async void OnQuickRemoveChatGptClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveChatGptMcpAsync();
    }

    async void OnQuickConnectOpenClawClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectOpenClawMcpAsync();
    }

    async void OnQuickRemoveOpenClawClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveOpenClawMcpAsync();
    }

    async void OnQuickConnectHermesClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await ConnectHermesMcpAsync();
    }

    async void OnQuickRemoveHermesClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await RemoveHermesMcpAsync();
    }

    void OnQuickOpenMcpConfigClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        OpenFileOrFolder(_currentProject?.Mcp.LastConfigPath ?? "");
    }

    /// <summary>
    /// Handled is set before the await because routed event dispatch continues as soon as the
    /// handler yields, and setting it afterwards would not stop the Enter key from being processed
    /// elsewhere.
    /// </summary>
    async void OnMemorySearchKeyDown(object c, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            await SearchMemoryNotesAsync();
        }
    }

    async void OnOpenProjectSettingsClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        await NavigateAsync(HubRoute.Project, "settings");
    }

    /// <summary>
    /// Does nothing when no cancellation source exists; otherwise it signals the token that the
    /// running work observes.
    /// </summary>
    void OnCancelRunClicked(object c, Avalonia.Interactivity.RoutedEventArgs d)
    {
        _cancellation?.Cancel();
    }

    Window GetOwnerWindow()
    {
        return this;
    }

    FenviTiaProject? GetCurrentProject()
    {
        return _currentProject;
    }

    /// <summary>
    /// Runs the offline license note, then due schedules, then portable project sync, in that
    /// order, so a failure in schedules skips the sync for this tick. Because this is async void,
    /// the catches keep exceptions from leaving the handler; cancellation is ignored only while
    /// portable sync is stopping, and everything else is logged and shown in the run log.
    /// </summary>
    private async void OnScheduleTimerTick(object c, EventArgs d)
    {
        try
        {
            RefreshOfflineLicenseNote();
            await RunDueSchedulesAsync();
            await SyncPortableProjectsAsync();
        }
        catch (OperationCanceledException) when (_portableSyncStopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Scheduled project check failed.", ex);
            AppendLog("Scheduled check needs attention: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks the token only before and after the action, so a running action is never interrupted.
    /// A token cancelled before Task.Run starts means the action never runs, and a token cancelled
    /// during the action lets it finish before OperationCanceledException reaches the awaiting
    /// caller. Exceptions thrown by the action are surfaced through the await.
    /// </summary>
    internal static async Task RunCancellableAsync(Action action, CancellationToken token)
    {
        await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            action();
            token.ThrowIfCancellationRequested();
        }, token);
    }}
