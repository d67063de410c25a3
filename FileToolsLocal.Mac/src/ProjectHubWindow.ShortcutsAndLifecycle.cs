/*
 * Supplies tooltip text, small layout helpers, platform-aware keyboard shortcuts and the hub
 * window's lifecycle: restoring and saving window geometry, reopening the last project, holding
 * off a close while work runs, and stopping timers and services once closed. Shortcut bindings go
 * through RunShortcut, which logs failures instead of letting them escape. The shortcut entry
 * points check _currentProject and _isBusy before starting any work. OnOpened reads geometry from
 * _uiState, and SaveUiState writes it back from OnClosing; LastProjectId is kept only when the
 * Project route is showing, which is what RestoreLastProjectAsync later reads. OnClosed disposes
 * the index coordinator and LAN sharing only when there is no background host.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Maps an exact button caption to its tooltip, and any caption not listed comes back unchanged
    /// as its own tooltip. Captions written with "&amp;&amp;" must match that spelling exactly. The
    /// Claude entries vary by OS: the Windows text mentions verifying the config, and the other
    /// text mentions creating missing MCP files. Shortcut hints are built with ShortcutLabel so
    /// they show the current platform's keys.
    /// </summary>
    private static string ButtonTip(string text)
        => text switch
        {
            "Advanced Tools" => "Open power-user local collection and MCP export utilities.",
            "Run Project" => $"Run the checked workflow steps for this project ({ShortcutLabel("R")}).",
            "New Project" => $"Create a new project ({ShortcutLabel("N")}).",
            "Create MCP Files" => $"Create or refresh this project's local MCP snippets without changing Claude or Copilot configs ({ShortcutLabel("M", true)}).",
            "Add MCP To Claude" => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "Back up Claude Desktop's config, insert and verify this project-specific MCP server, then restart Claude."
                : "Create missing MCP files, back up Claude Desktop's config, add this project-specific server, and restart Claude.",
            "Remove MCP From Claude" => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "Back up Claude Desktop's config, remove this project's MCP server entry, verify the file, and restart Claude."
                : "Back up Claude Desktop's config, remove this project-specific MCP server, and restart Claude.",
            "Add To Claude" => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "Back up Claude Desktop's config, insert and verify this project-specific MCP server, then restart Claude."
                : "Create missing MCP files, back up Claude Desktop's config, add this project-specific server, and restart Claude.",
            "Remove From Claude" => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "Back up Claude Desktop's config, remove this project's MCP server entry, verify the file, and restart Claude."
                : "Back up Claude Desktop's config, remove this project-specific MCP server, and restart Claude.",
            "Add To Copilot" => "Create missing MCP files if needed, back up this VS Code workspace MCP config, then add this project-specific MCP server.",
            "Remove From Copilot" => "Back up this VS Code workspace MCP config, then remove this project-specific MCP server.",
            "Add To ChatGPT Desktop" => "Verify the local MCP server, back up and update the shared ChatGPT Desktop / Codex MCP config, then restart ChatGPT on macOS.",
            "Remove From ChatGPT Desktop" => "Back up the shared ChatGPT Desktop / Codex MCP config, remove this project's server, and restart ChatGPT on macOS.",
            "Add To OpenClaw" => "Verify the local MCP server, back up OpenClaw's active config, register this project through the OpenClaw CLI, and probe the connection.",
            "Remove From OpenClaw" => "Back up OpenClaw's active config, remove this project through the OpenClaw CLI, and verify removal.",
            "Add To Hermes" => "Verify the local MCP server, back up Hermes' active config, register this project through the Hermes CLI, and test the connection.",
            "Remove From Hermes" => "Back up Hermes' active config, remove this project through the Hermes CLI, and verify removal.",
            "Open Project Folder" => "Open the selected project's llmfiles output folder.",
            "Cancel" => "Cancel the current running operation.",
            "Source Folder" => "Choose the folder that contains the documents to prepare.",
            "Output Location" => "Choose where the project llmfiles folder will be created.",
            "Create Project" => "Create a new Central Brain project.",
            "Refresh" => "Reload the project list.",
            "Open Project File" => "Open an existing .lorranor project.json file.",
            "Delete Project" => "Delete the selected project's output, settings, secrets, MCP config, payload, chunks, and vectors after a warning.",
            "Delete Entire Project" => "Permanently delete this project's output and settings after confirmation.",
            "Add OneDrive" => "Add a OneDrive folder as a project source.",
            "Add SharePoint" => "Add a SharePoint document library or folder as a project source.",
            "Add Google Drive" => "Add a Google Drive folder as a project source.",
            "Sync All Cloud Sources" => "Download new or changed files from all enabled cloud connectors.",
            "Preview Inventory" => "Show the files already synced into the selected connector's local cache.",
            "Remove Connector" => "Remove the selected connector and its encrypted connector tokens.",
            "Save Connector" => "Save the selected cloud connector settings.",
            "Test Connector" => "Check the selected connector settings locally before syncing.",
            "Start Sign-In" => "Start a device-code sign-in flow for the selected connector.",
            "Finish Sign-In" => "Finish sign-in after the code has been approved in the browser.",
            "Sync Selected Connector" => "Download new or changed files from the selected cloud connector.",
            "Open Cloud Cache" => "Open the local folder where this connector syncs files.",
            "Disconnect Connector" => "Remove stored connector tokens while leaving the connector and local cache in place.",
            "Save Project Settings" => "Save the current project setup.",
            "Refresh Health" => "Update project readiness, file status, MCP, and handoff checks.",
            "Verify MCP Connection" => "Start the local MCP server, list tools, and call central_brain_ping.",
            "Open Backup Folder" => "Open the folder where Claude and Copilot config backups are saved.",
            "1. Prepare" => "Clean and organize new or changed source files.",
            "2. Make Searchable" => "Chunk prepared files, create embeddings, and write local searchable vectors.",
            "3. Publish" => "Publish chunks to selected local or external targets.",
            "4. Connect To AI" => "Create or refresh MCP setup files for Claude Desktop, Copilot, and ChatGPT.",
            "Run Checked Steps" => "Run the workflow steps currently checked in Setup.",
            "Resume Next Step" => "Continue from the last completed workflow step.",
            "Open Output" => "Open the current project output folder.",
            "Open Reports" => "Open the latest processed-file report folder.",
            "Scan Assets" => "Scan project assets so you can remove, open, or re-embed them.",
            "Scan File Status" => "Scan source files and update New, Changed, Embedded, Removed, or Failed status.",
            "Prepare New + Changed" => "Prepare only files that need work.",
            "Re-embed Selected" => "Rebuild embeddings and local vectors for the selected document.",
            "Re-embed New + Changed" => "Rebuild embeddings and local vectors for documents needing work.",
            "Re-embed All" => "Rebuild embeddings and local vectors for every tracked document.",
            "Open Original Document" => "Open the real source file this prepared content came from.",
            "Open Prepared LLM File" => "Open the cleaned LLM-ready text or markdown file.",
            "Save Document Details" => "Save plain-English labels, source link, and notes for the selected document.",
            "Remove Selected Document" => "Open a removal wizard for the selected document and its local chunks.",
            "Remove Selected Asset" => "Open a removal wizard for the selected asset and its local chunks.",
            "Remove From Project" => "Remove prepared outputs and chunks for this document from the project.",
            "Save Project Metadata && Tags" => "Save project-wide labels used during publish and retrieval.",
            "Test Publish Targets" => "Check every enabled publish target before uploading records.",
            "Initialize Postgres Schema" => "Create the configured Postgres tables/extensions.",
            "Save Publish Settings" => "Save target and credential settings.",
            "Open MCP Config" => "Open the last deployed MCP config snippet for this project.",
            "Download Agent Payload" => "Create a ZIP with MCP config, setup instructions, and an agent skill.",
            "Open User Guide" => "Open the bundled simple-use guide for Central Brain.",
            "About This Build" => "Show app version, runtime, license-gate mode, update status, and support log location.",
            "Save Environment && Secrets" => "Save environment variables and encrypted secrets.",
            "Save Schedule" => "Save the in-app schedule.",
            "Run Due Schedules Now" => "Run any scheduled projects that are due.",
            "Refresh Run History" => "Reload the run timeline, receipts, connectors, publish status, and MCP state.",
            "Export Support Log" => "Create a support zip that users can email for troubleshooting.",
            "Open Log Folder" => "Open the app's support log folder.",
            "Clear Screen Log" => "Clear the visible log text.",
            "Remove" => "Confirm removal.",
            "Continue Sync" => "Continue with the cloud sync after reviewing the safety preview.",
            _ => text
        };

    /// <summary>
    /// Lays controls left to right and wraps them onto new lines when space runs out.
    /// </summary>
    private static WrapPanel Row(params Control[] controls)
    {
        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (var control in controls)
        {
            // Overwrites any margin the caller set, giving each control an 8-unit gap on its right
            // and bottom so wrapped lines stay spaced.
            control.Margin = new Thickness(0, 0, 8, 8);
            panel.Children.Add(control);
        }
        return panel;
    }

    /// <summary>
    /// Places the control in the given cell and stretches it to fill the cell. The grid's row and
    /// column definitions must already cover the row and column passed in.
    /// </summary>
    private static void AddHeaderAction(Grid grid, Control control, int row, int column)
    {
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        control.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Color.Parse throws if the string is not a color it can read, so callers must pass valid
    /// color text.
    /// </summary>
    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Builds the hint shown in tooltips and log messages. For example, ("M", true) gives "⌘⇧M" on
    /// macOS and "Ctrl+Shift+M" elsewhere, matching the Shift+M binding used for MCP files.
    /// </summary>
    private static string ShortcutLabel(string key, bool shift = false)
        => RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? $"⌘{(shift ? "⇧" : "")}{key}"
            : $"Ctrl+{(shift ? "Shift+" : "")}{key}";

    /// <summary>
    /// Prefers the modifier from Avalonia's platform hotkey configuration. Falls back to Meta on
    /// macOS or Control elsewhere when there is no current application or no platform settings.
    /// </summary>
    internal static KeyModifiers CommandModifier()
    {
        var hotkeys = global::Avalonia.Application.Current?.PlatformSettings?.HotkeyConfiguration;
        return hotkeys?.CommandModifiers
            ?? (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? KeyModifiers.Meta : KeyModifiers.Control);
    }

    /// <summary>
    /// Every binding uses the same command modifier, so shortcuts follow the platform. OemComma
    /// gives the Command/Ctrl+Comma settings shortcut, and D1 is the top-row 1 key. Each action
    /// goes through RunShortcut so one that fails is logged rather than thrown.
    /// </summary>
    private void RegisterKeyboardShortcuts()
    {
        var command = CommandModifier();
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.R, command), Command = new RelayCommand(() => RunShortcut(RunProjectFromMenuAsync)) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.N, command), Command = new RelayCommand(() => RunShortcut(NavigateToNewProjectAsync)) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.OemComma, command), Command = new RelayCommand(() => RunShortcut(NavigateToSettingsAsync)) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.L, command), Command = new RelayCommand(() => RunShortcut(NavigateToActivityLogAsync)) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.M, command | KeyModifiers.Shift), Command = new RelayCommand(() => RunShortcut(CreateMcpFilesFromMenuAsync)) });
        KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.D1, command), Command = new RelayCommand(() => RunShortcut(NavigateToHomeAsync)) });
    }

    /// <summary>
    /// Escape cancels a run only while one is active and no child control has handled the key.
    /// Marking it handled stops later handlers from acting on it, and the base handler still runs
    /// in every case.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!e.Handled && e.Key == Key.Escape && _isBusy)
        {
            CancelActiveRun();
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// async void lets the parameterless command lambdas start the task without awaiting it.
    /// Without the catch, an exception would be rethrown on the synchronization context instead of
    /// being logged to the support log and the screen log.
    /// </summary>
    private async void RunShortcut(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Keyboard shortcut failed.", ex);
            AppendLog("Shortcut failed: " + ex.Message);
        }
    }

    /// <summary>Run the checked workflow steps for the open project (⌘/Ctrl+R).</summary>
    public Task RunProjectFromMenuAsync()
    {
        // With no project open there is nothing to run, so the user is told to open one first and
        // a finished task is returned.
        if (_currentProject is null)
        {
            AppendLog("Open a project first, then press " + ShortcutLabel("R") + " to run it.");
            return Task.CompletedTask;
        }

        // Prevents a second run from starting on top of an active one; the user is pointed to
        // Cancel instead.
        if (_isBusy)
        {
            AppendLog("A project run is already active. Wait for it to finish or press Cancel.");
            return Task.CompletedTask;
        }

        return RunCheckedStepsAsync();
    }

    public Task NavigateToNewProjectAsync()
    {
        return NavigateAsync(HubRoute.NewProject);
    }

    public Task NavigateToSettingsAsync()
    {
        return NavigateAsync(HubRoute.Settings);
    }

    public Task NavigateToHomeAsync()
    {
        return NavigateHomeAsync();
    }

    /// <summary>
    /// The activity log is a panel of the project page, so this opens the Project route with the
    /// "log" panel and needs an open project.
    /// </summary>
    public Task NavigateToActivityLogAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("Open a project first to view its Activity & Log.");
            return Task.CompletedTask;
        }

        return NavigateAsync(HubRoute.Project, "log");
    }

    public Task CreateMcpFilesFromMenuAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("Open a project first to create its MCP files.");
            return Task.CompletedTask;
        }

        return DeployMcpAsync();
    }

    /// <summary>Cancel the running job (Escape key).</summary>
    public void CancelActiveRun()
    {
        // Does nothing when idle. While busy, the token source may still be null, and then nothing
        // is cancelled.
        if (_isBusy)
        {
            _cancellation?.Cancel();
        }
    }

    /// <summary>
    /// Restores size and position only when both width and height were saved; otherwise the window
    /// keeps its defaults, including its default position.
    /// </summary>
    private void ApplyStoredWindowGeometry()
    {
        if (_uiState.Width is not { } width || _uiState.Height is not { } height)
        {
            return;
        }

        // Picks the screen holding the saved top-left point and falls back to the primary screen.
        // Errors from screen lookup are swallowed, leaving screen null, which removes the upper
        // size limit below.
        Screen? screen = null;
        try
        {
            if (_uiState.X is { } storedX && _uiState.Y is { } storedY)
            {
                screen = Screens.ScreenFromPoint(new PixelPoint(storedX, storedY));
            }

            screen ??= Screens.Primary;
        }
        catch
        {
        }

        // WorkingArea is in device pixels and Width/Height are in scaled units, so the area is
        // divided by the scaling. Example: a 2880×1800 area at scaling 2 gives 1440×900; saved
        // 1600×1000 becomes min(max(1600,1040),1440)=1440 by 900. Saved sizes below 1040×700 are
        // raised to that minimum, but the screen limit is applied last and wins.
        var scaling = DesktopScaling > 0 ? DesktopScaling : 1;
        var workingWidth = screen?.WorkingArea.Width / scaling ?? double.PositiveInfinity;
        var workingHeight = screen?.WorkingArea.Height / scaling ?? double.PositiveInfinity;
        Width = Math.Min(Math.Max(width, 1040), workingWidth);
        Height = Math.Min(Math.Max(height, 700), workingHeight);

        if (_uiState.X is { } x && _uiState.Y is { } y)
        {
            if (screen is not null)
            {
                var area = screen.WorkingArea;
                // Keeps the whole window inside the working area by limiting the left edge to
                // area.Right minus the window's pixel width. Math.Max stops the upper bound from
                // dropping below area.X when the window is wider than the area, because Math.Clamp
                // throws if min exceeds max. Example: area X 0, Right 1920, window 1440 units at
                // scaling 1, saved x 800 → 480.
                x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - (int)(Width * scaling)));
                y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - (int)(Height * scaling)));
            }

            Position = new PixelPoint(x, y);
        }

        // Maximizing comes after the normal bounds are set, so un-maximizing later returns to the
        // restored size.
        if (_uiState.IsMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Quick Add starts only for standalone services. Geometry is restored only if the window
    /// opened in Normal state, so an already maximized or minimized window is left as it is.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_startStandaloneServices)
        {
            InitializeQuickAdd();
        }

        if (WindowState == WindowState.Normal)
        {
            ApplyStoredWindowGeometry();
        }
    }

    /// <summary>
    /// Reopens the project saved at last close by matching its ID without regard to case. A blank
    /// ID does nothing.
    /// </summary>
    private async Task RestoreLastProjectAsync()
    {
        try
        {
            var lastProjectId = _uiState.LastProjectId;
            if (string.IsNullOrWhiteSpace(lastProjectId))
            {
                return;
            }

            var lastProject = _registry.ListProjects().FirstOrDefault(project =>
                string.Equals(project.ProjectId, lastProjectId, StringComparison.OrdinalIgnoreCase));
            if (lastProject is null)
            {
                // The saved project no longer exists, so the ID is cleared to stop it being looked
                // up on every launch.
                _uiState.LastProjectId = "";
                return;
            }

            await OpenHomeProjectAsync(lastProject);
        }
        catch (Exception ex)
        {
            // Any failure while reopening resets navigation to Home with the overview panel and
            // clears the saved ID, so the next launch does not try again. Rendering the recovery
            // screen is wrapped separately, so a second failure is only logged.
            AppSupportLog.Error("Could not reopen the last project.", ex);
            _uiState.LastProjectId = "";
            _navigationHistory.Clear();
            _route = HubRoute.Home;
            _projectPanel = "overview";
            try
            {
                RenderRoute();
                AppendLog("Could not reopen the last project; returned to Home. " + ex.Message);
            }
            catch (Exception recoveryException)
            {
                AppSupportLog.Error("Last-project recovery failed.", recoveryException);
            }
        }
    }

    /// <summary>
    /// Saves bounds only in Normal state, so a maximized or minimized window does not overwrite the
    /// last normal size and position. The maximized flag is always saved, and the last project is
    /// kept only when a project page is showing at save time.
    /// </summary>
    private void SaveUiState()
    {
        if (WindowState == WindowState.Normal)
        {
            _uiState.Width = (int)Math.Round(ClientSize.Width);
            _uiState.Height = (int)Math.Round(ClientSize.Height);
            _uiState.X = Position.X;
            _uiState.Y = Position.Y;
        }

        _uiState.IsMaximized = WindowState == WindowState.Maximized;
        _uiState.LastProjectId = _route == HubRoute.Project ? _currentProject?.ProjectId ?? "" : "";
        UiStateStore.Save(_uiState, _registry.AppDataFolder);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // While work runs and the background host is not quitting, the close is refused and
        // _closeAfterProjectWork is set. UI state is still saved even when the close is refused.
        if (_isBusy && _backgroundHost?.IsQuitting != true)
        {
            _closeAfterProjectWork = true;
            e.Cancel = true;
            AppendLog("Finishing current project work before closing. You can use Cancel to stop it safely.");
        }

        SaveUiState();
        base.OnClosing(e);
    }

    /// <summary>
    /// Stops the schedule timer, cancels portable sync and any active run, and unsubscribes from
    /// status events so nothing updates the closed window. The coordinator and LAN sharing are
    /// disposed here only without a background host; otherwise this method leaves them running.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        DisposeQuickAdd();
        _scheduleTimer.Stop();
        _portableSyncStopping.Cancel();
        _cancellation?.Cancel();
        _indexCoordinator.StatusChanged -= IndexCoordinatorStatusChanged;
        if (_backgroundHost is null)
        {
            _indexCoordinator.Dispose();
            _lanSharing.Dispose();
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// A failure to start LAN sharing is only reported in the screen log and does not stop the
    /// window.
    /// </summary>
    private async Task StartLanSharingAsync()
    {
        try
        {
            await _lanSharing.StartIfEnabledAsync();
        }
        catch (Exception ex)
        {
            AppendLog($"Sharing could not start: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-renders only when Devices &amp; Jobs is the current route, so updates from elsewhere
    /// don't rebuild another screen.
    /// </summary>
    private void RefreshDevicesAndJobsScreen()
    {
        if (_route == HubRoute.DevicesAndJobs)
        {
            RenderRoute();
        }
    }

    /// <summary>
    /// Without a background host, this shows a notice instead of the job and client panels.
    /// </summary>
    private Control BuildDevicesAndJobsScreen()
    {
        if (_backgroundHost is null)
        {
            var unavailable = new StackPanel { Spacing = 14 };
            unavailable.Children.Add(PageHeading("Devices & Jobs", "Start Central Brain normally to manage paired computers and background jobs."));
            return Scroll(unavailable);
        }

        var tabs = new TabControl
        {
            SelectedIndex = _devicesJobsTabIndex,
            Items =
            {
                new TabItem { Header = "Jobs", Content = BuildJobQueuePanel() },
                new TabItem { Header = "Connect an AI", Content = BuildDeviceClientsPanel() }
            }
        };
        // SelectionChanged bubbles up from selectors nested inside the tab content, so only events
        // from this TabControl are kept. The stored index reselects the same tab when the route is
        // rendered again.
        tabs.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Source, tabs))
            {
                _devicesJobsTabIndex = tabs.SelectedIndex;
            }
        };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(PageHeading("Devices & Jobs", "Review processing jobs and connect AI clients."));
        panel.Children.Add(Button("Pair devices and share projects in Share Brain", async (_, _) => await NavigateAsync(HubRoute.ShareBrain)));
        panel.Children.Add(InfoText("Project data, processing, and shared project memory have separate permissions. Credentials stay on the computer doing the work. A preferred worker never bypasses permissions."));
        panel.Children.Add(tabs);
        return Scroll(panel);
    }
}
