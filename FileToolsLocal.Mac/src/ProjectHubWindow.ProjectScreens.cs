/*
 * Builds the project screens of the hub window. These are a cached new-project form, a host
 * control whose content is swapped according to the `_projectPanel` key, an overview dashboard
 * with metric tiles and action buttons, and a small chooser for file work areas. The form's create
 * button runs `CreateProjectFromNewScreenAsync`. That method guards against re-entry, calls
 * `CreateProjectAsync`, clears part of the form, and then either stays on the form or navigates to
 * the project overview, depending on `_isBusy`. `BuildProjectScreen` must run before
 * `ShowProjectPanel` can display anything, because `ShowProjectPanel` writes into the host that
 * `BuildProjectScreen` creates. The two OCR helpers turn the combo box display text into a mode
 * string and a DPI number.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FileToolsLocal.Core;
using QRCoder;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// The finished form is cached in `_newProjectScreen`, so later calls return the same control
    /// and anything typed into it survives navigating away and back. The `??=` on the combo boxes
    /// likewise keeps earlier selections.
    /// </summary>
    private Control BuildNewProjectScreen()
    {
        if (_newProjectScreen is not null)
        {
            return _newProjectScreen;
        }

        // The source box is multi-line because it holds several folders, one per line, as the
        // form's own help text tells the user.
        _newSourceText.AcceptsReturn = true;
        _newSourceText.TextWrapping = TextWrapping.Wrap;
        _newSourceText.MinHeight = 82;
        // These display strings must match the cases in `NewProjectOcrMode` exactly. Any text that
        // does not match falls through to the automatic mode.
        _newOcrModeCombo ??= new ComboBox
        {
            ItemsSource = new[] { "Automatic (recommended)", "Always use OCR", "Do not use OCR" },
            SelectedItem = "Automatic (recommended)",
            MinHeight = 34
        };
        // These strings are matched in `NewProjectOcrDpi`, where "Faster" and "Best quality" map
        // to 200 and 400 and everything else maps to 300.
        _newOcrQualityCombo ??= new ComboBox
        {
            ItemsSource = new[] { "Standard quality (recommended)", "Faster", "Best quality" },
            SelectedItem = "Standard quality (recommended)",
            MinHeight = 34
        };
        // The button is stored in a field so that `CreateProjectFromNewScreenAsync` can disable
        // and relabel it while a creation is running.
        _newProjectCreateButton = PrimaryButton("Create Project", async (_, _) =>
        {
            await CreateProjectFromNewScreenAsync();
        });

        var heading = PageHeading("New Project", "Choose the files and OCR setting. Central Brain handles the normal processing automatically.");
        // The form takes all remaining width, and the side panel gets a fixed 300-pixel column.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,300"),
            ColumnSpacing = 16
        };
        var flow = new StackPanel { Spacing = 14 };
        flow.Children.Add(Section("Project details",
            Label("Project name"), _newNameText,
            Label("Where are the files?"), _individualAssetsOnly,
            InfoText("Choose a normal folder, or a Google Drive, OneDrive, or SharePoint folder that is already synced to this computer. No sign-in or app approval is needed."),
            Row(Button("Add Source Folder", async (_, _) => await PickFolderIntoAsync(_newSourceText, "Add a source folder", true)),
                Button("Clear Folders", (_, _) => _newSourceText.Text = "")),
            InfoText("Add as many folders as you need. Each selected folder appears on its own line. Original files are never changed."),
            _newSourceText,
            Label("Output location"),
            Row(Button("Choose Output Location", async (_, _) => await PickFolderIntoAsync(_newOutputText, "Choose folder", false))),
            _newOutputText));
        flow.Children.Add(Section("Make scanned files readable (OCR)",
            InfoText("Automatic works for most people. Use Always use OCR for scanned PDFs, photographed forms, and images that contain words."),
            Label("OCR setting"),
            _newOcrModeCombo,
            Label("Scan quality"),
            _newOcrQualityCombo,
            InfoText("English OCR is included and everything runs on this computer.")));
        flow.Children.Add(Section("Create project",
            InfoText("Central Brain will organize the files, make them searchable, and save the finished AI files locally."),
            _newProjectCreateButton));

        // Horizontal scrolling is disabled so that the wrapping info text and the text boxes fit
        // the column width instead of widening it.
        var scroll = new ScrollViewer
        {
            Content = flow,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        layout.Children.Add(scroll);

        var side = new StackPanel { Spacing = 14 };
        side.Children.Add(Section("What happens next",
            InfoText("After creation, Central Brain indexes the project in the background using the recommended local settings. You can immediately create another project. The project overview gives you buttons for files, settings, health, and AI connections."),
            Button("Open Existing Project", async (_, _) =>
            {
                // Navigation happens only if a project is current after the open attempt; if none
                // is set, the new-project form stays on screen.
                await OpenProjectFileAsync();
                if (_currentProject is not null)
                {
                    await NavigateAsync(HubRoute.Project, "overview", addToHistory: true);
                }
            })));
        side.Children.Add(Section("Easy file sources",
            InfoText("Google Drive for desktop and OneDrive can keep your cloud folders synced automatically. Pick one of those folders above and Central Brain treats it like any other folder. No Google review, app registration, tenant ID, or API key is needed."),
            DisabledAction("Choose after project creation")));
        side.Children.Add(Section("Scheduling",
            InfoText("Scheduling is configured per project after it is created."),
            DisabledAction("Configure Schedule")));
        var sideScroll = new ScrollViewer
        {
            Content = side,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Without this column assignment the side panel would sit in column 0 on top of the form.
        Grid.SetColumn(sideScroll, 1);
        layout.Children.Add(sideScroll);

        // The heading sits in an auto-sized row, and the two-column layout fills the rest of the
        // height.
        var outer = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 16
        };
        outer.Children.Add(heading);
        Grid.SetRow(layout, 1);
        outer.Children.Add(layout);
        _newProjectScreen = outer;
        return _newProjectScreen;
    }

    private async Task CreateProjectFromNewScreenAsync()
    {
        // A second click while a creation is in flight, or any click while `ProjectSwitchBlocked`
        // returns true, does nothing.
        if (_isCreatingProject || ProjectSwitchBlocked())
        {
            return;
        }

        // The flag is set before the first await, so the guard above already sees it on any click
        // that arrives during creation.
        _isCreatingProject = true;
        if (_newProjectCreateButton is not null)
        {
            _newProjectCreateButton.IsEnabled = false;
            _newProjectCreateButton.Content = "Creating Project...";
        }

        try
        {
            var createdProject = await CreateProjectAsync(deferAutomaticIndexing: false);
            // A null result means no project was created. The form keeps what the user entered so
            // it can be corrected, and the `finally` block still re-enables the button.
            if (createdProject is null)
            {
                return;
            }

            // Only the name, the source folders and the checkbox are reset. The output location
            // and both OCR choices are kept for the next project.
            _newNameText.Text = "";
            _newSourceText.Text = "";
            _individualAssetsOnly.IsChecked = false;
            // While `_isBusy` is set, the user stays on the form with a status message. Otherwise
            // the window opens the new project's overview, and the status text depends on whether
            // the project has any sources.
            if (_isBusy)
            {
                SetStatus($"Created {createdProject.Name}. Indexing is queued in the background. You can create another project.", percent: 0);
            }
            else
            {
                await NavigateAsync(HubRoute.Project, "overview", addToHistory: true);
                SetStatus(FenviTiaProjectSources.Get(createdProject).Count == 0
                    ? "Project ready. Add files from Files & Assets."
                    : "Project created. Indexing will run in the background; you can create another project now.", percent: 0);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown in a banner rather than rethrown, so the async
            // button handler never raises out of the UI.
            AppSupportLog.Error("New project setup could not finish.", ex);
            SetStatus("Project setup needs attention", percent: 0);
            ShowErrorBanner($"Check the project list and reopen the project to continue setup. {ex.Message}", "Project setup needs attention");
        }
        finally
        {
            // These lines run on every exit path, including the early return on a null project and
            // the error path, so the button is never left disabled.
            _isCreatingProject = false;
            if (_newProjectCreateButton is not null)
            {
                _newProjectCreateButton.IsEnabled = true;
                _newProjectCreateButton.Content = "Create Project";
            }
        }
    }

    /// <summary>
    /// `Convert.ToString` of a null selection gives an empty string, so no selection, or an unknown
    /// item, maps to "Auto-detect scans and photos".
    /// </summary>
    private string NewProjectOcrMode() => Convert.ToString(_newOcrModeCombo?.SelectedItem, CultureInfo.InvariantCulture) switch
    {
        "Always use OCR" => "Force OCR",
        "Do not use OCR" => "Off",
        _ => "Auto-detect scans and photos"
    };

    /// <summary>
    /// For example, "Faster" gives 200, "Best quality" gives 400, and "Standard quality
    /// (recommended)" or no selection gives 300.
    /// </summary>
    private int NewProjectOcrDpi() => Convert.ToString(_newOcrQualityCombo?.SelectedItem, CultureInfo.InvariantCulture) switch
    {
        "Faster" => 200,
        "Best quality" => 400,
        _ => 300
    };

    /// <summary>
    /// Each call creates a new title and a new host and replaces the fields. The title text comes
    /// from the project that is current at build time.
    /// </summary>
    private Control BuildProjectScreen()
    {
        _projectTitle = new TextBlock
        {
            Text = _currentProject?.Name ?? "No project selected",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        };
        _projectDetailHost = new ContentControl
        {
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        ShowProjectPanel();
        return _projectDetailHost;
    }

    private void ShowProjectPanel()
    {
        // This returns nothing to show until `BuildProjectScreen` has created the host.
        if (_projectDetailHost is null)
        {
            return;
        }
        if (_currentProject is null)
        {
            _projectDetailHost.Content = Section("Project", InfoText("No project is selected. Return Home and open a project, or create a new one."));
            return;
        }

        // Some keys go through `GetProjectPanel` with a key and a builder, while "files",
        // "settings" and "memory" call their builders directly on every switch. Any key not
        // listed, such as "overview", shows the overview screen.
        Control content = _projectPanel switch
        {
            "run" => GetProjectPanel("run", BuildRunTab),
            "files" => BuildProjectWorkScreen(),
            "health" => GetProjectPanel("health", BuildHealthTab),
            "edit" => GetProjectPanel("edit", BuildSetupTab),
            "settings" => BuildProjectSettingsScreen(),
            "connections" => GetProjectPanel("connections", BuildPublishTab),
            "memory" => ShowMemoryPanel(),
            "log" => GetProjectPanel("log", BuildLogTab),
            _ => BuildProjectOverviewScreen()
        };
        _projectDetailHost.Content = content;
    }

    private Control BuildProjectOverviewScreen()
    {
        var project = _currentProject!;
        // With no last status, the text is "No run recorded yet". With a status and a finish time,
        // it reads "<status> · <local time>", where "g" is the current culture's short date and
        // time format.
        var lastRun = string.IsNullOrWhiteSpace(project.LastRun.LastStatus)
            ? "No run recorded yet"
            : project.LastRun.LastStatus + (project.LastRun.LastFinishedAtUtc is null ? "" : " · " + project.LastRun.LastFinishedAtUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));

        // This is a three-by-two grid of tiles, and each `AddOverviewMetric` call below places one
        // tile at the given row and column.
        var metricGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10
        };
        AddOverviewMetric(metricGrid, "Last run", lastRun, 0, 0);
        AddOverviewMetric(metricGrid, "Schedule", FenviTiaScheduler.HumanDescription(project.Schedule), 0, 1);
        AddOverviewMetric(metricGrid, "Project folder", project.ProjectFolder, 1, 0);
        // Sharing state is read once, when the overview is built, so the tile shows the value at
        // that moment.
        AddOverviewMetric(metricGrid, "Secure sharing", _lanSharing.IsRunning ? "Running" : "Not enabled", 1, 1);
        AddOverviewMetric(metricGrid, "Indexing", DescribeIndexingMetric(project), 2, 0);
        AddOverviewMetric(metricGrid, "AI memory", DescribeMemoryMetric(project), 2, 1);

        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(PageHeading(project.Name, "A clean read on the project before you start work."));
        panel.Children.Add(metricGrid);
        panel.Children.Add(BuildProjectRedactionControls());
        panel.Children.Add(Section("Quick actions",
            Row(PortableSourceAction(PrimaryButton("Run Project", async (_, _) => await RunCheckedStepsAsync())),
                PortableSourceAction(Button("Configure Schedule", async (_, _) => await NavigateAsync(HubRoute.Project, "settings", addToHistory: true))),
                Button("Open Output", (_, _) => OpenPath(project.ProjectFolder)))));
        panel.Children.Add(Section("Connect your AI",
            Row(PrimaryButton("Create MCP Files", async (_, _) => await DeployMcpAsync()),
                Button("Add MCP To Claude", async (_, _) => await ConnectClaudeMcpAsync()),
                Button("Add To Copilot", async (_, _) => await ConnectCopilotMcpAsync()),
                Button("Add To ChatGPT Desktop", async (_, _) => await ConnectChatGptMcpAsync()),
                Button("Add To OpenClaw", async (_, _) => await ConnectOpenClawMcpAsync()),
                Button("Add To Hermes", async (_, _) => await ConnectHermesMcpAsync())),
            Row(Button("Remove From Claude", async (_, _) => await RemoveClaudeMcpAsync()),
                Button("Remove From Copilot", async (_, _) => await RemoveCopilotMcpAsync()),
                Button("Remove From ChatGPT Desktop", async (_, _) => await RemoveChatGptMcpAsync()),
                Button("Remove From OpenClaw", async (_, _) => await RemoveOpenClawMcpAsync()),
                Button("Remove From Hermes", async (_, _) => await RemoveHermesMcpAsync()))));
        panel.Children.Add(BuildPortableProjectSummary(project));
        // The callback passed to the sharing window returns the current project only while the
        // window is on the Project route, and null otherwise.
        panel.Children.Add(Section("Secure collaboration",
            InfoText(_lanSharing.IsRunning ? "Sharing is ready on this device." : "Sharing is currently off."),
            Button("Manage Sharing", (_, _) => new LanSharingWindow(_lanSharing, _registry, () => _route == HubRoute.Project ? _currentProject : null, false, null).Show(this))));
        panel.Children.Add(Section("Delete project",
            InfoText("Permanently delete this project's generated output, project file, settings, MCP files, chunks, vectors, and registry entry. Original source folders are always left untouched."),
            DangerButton("Delete Project", async (_, _) => await DeleteSelectedProjectAsync())));
        return Scroll(panel);
    }

    /// <summary>
    /// Reduces the index coordinator's status to one line of text for the overview tile.
    /// </summary>
    private string DescribeIndexingMetric(FenviTiaProject project)
    {
        ProjectIndexStatus status;
        // Any exception from `GetStatus` is shown as "Unavailable" so that it cannot stop the
        // overview from being built.
        try
        {
            status = _indexCoordinator.GetStatus(project);
        }
        catch
        {
            return "Unavailable";
        }
        if (!status.IsAvailable)
        {
            return "Unavailable";
        }
        if (status.FullRebuildRequired)
        {
            return "Full rebuild required";
        }

        // The last successful index time is stored as text. An empty or unparsable value counts as
        // never indexed, and a value without an offset is read as UTC.
        var hasSuccessfulIndex = DateTimeOffset.TryParse(
            status.LastSuccessfulIndexUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var lastSuccessfulIndex);
        var hasOpenWork = status.PendingChanges > 0 || status.FailedChanges > 0;
        // For example, with 0 pending, 0 failed and a parsed timestamp, this returns "Up to date ·
        // last indexed <age> ago".
        if (hasSuccessfulIndex && !hasOpenWork)
        {
            return $"Up to date · last indexed {DescribeAge(lastSuccessfulIndex.UtcDateTime)} ago";
        }

        var suffix = hasSuccessfulIndex
            ? $" · last indexed {DescribeAge(lastSuccessfulIndex.UtcDateTime)} ago"
            : " · not indexed yet";
        // For example, with 3 pending, 1 failed and no parsed timestamp, this returns "3 pending ·
        // 1 failed · not indexed yet".
        if (hasOpenWork)
        {
            return $"{status.PendingChanges.ToString(CultureInfo.InvariantCulture)} pending · {status.FailedChanges.ToString(CultureInfo.InvariantCulture)} failed{suffix}";
        }
        // This is reached only when no timestamp could be parsed and no changes are pending or
        // failed.
        return "Not indexed yet";
    }

    /// <summary>
    /// Builds one label-and-value tile, adds it to the grid at the given cell, and also returns it.
    /// The overview ignores the return value.
    /// </summary>
    private static Border AddOverviewMetric(Grid grid, string label, string value, int row, int column)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Brush("#AEB8C2") });
        panel.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold });
        var border = new Border
        {
            Background = Brush("#11151B"),
            BorderBrush = Brush("#2D3742"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = panel
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
        return border;
    }

    /// <summary>
    /// Each button replaces the panel with a sub-panel through `ShowProjectSubPanel`, passing a key
    /// and the builder for that area.
    /// </summary>
    private Control BuildProjectWorkScreen()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(PageHeading("Files & Assets", "Choose a focused work area instead of switching top-level tabs."));
        panel.Children.Add(Section("File status", InfoText("Review source-file status, metadata, and document details."), Button("Open File Status", (_, _) => ShowProjectSubPanel("file-status", BuildFilesTab))));
        panel.Children.Add(Section("Assets", InfoText("Review prepared assets, open records, remove documents, or re-embed content."), Button("Open Assets", (_, _) => ShowProjectSubPanel("assets", BuildAssetsTab))));
        return Scroll(panel);
    }
}
