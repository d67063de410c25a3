/*
 * Builds two parts of the project hub window: a modal dialog for background-running preferences,
 * and the chat import screen. The import screen is built once and cached in _chatImportScreen, and
 * later calls only refresh its destination list. Choosing a backup goes through
 * PreviewChatExportAsync, which clears the old preview, marks the screen busy, reads the archive
 * and passes the result to ApplyChatArchivePreview. SetChatImportWorking is the shared busy gate:
 * it sets _chatImportWorking, disables the form and the open-project button, and recomputes button
 * states through the refresh methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Builds the dialog from the host's current preferences. Nothing is stored until Save, but
    /// Pause and Quit act on the host at once.
    /// </summary>
    async Task ConfigureBackgroundAsync()
    {
        // Without a background host there is nothing to configure, so only a notice is shown.
        if (_backgroundHost is null)
        {
            await ShowNoticeAsync("Background activity", "Background controls are available when Central Brain is started normally.");
            return;
        }

        // The order of these entries matters. Save casts the selected index to ActivityOverlayMode
        // and treats index 1 as "overlay off".
        var activityModes = new[]
        {
            "Show activity while working",
            "Tray / menu-bar only",
            "Show errors and required actions only"
        };
        var current = _backgroundHost.Preferences;
        var keepRunning = new CheckBox
        {
            Content = "Keep running when the main window closes (default)",
            IsChecked = current.KeepRunningWhenClosed
        };
        var launchAtLogin = new CheckBox
        {
            Content = "Start quietly when I sign in",
            IsChecked = current.LaunchAtLogin
        };
        // A hidden overlay always selects index 1, whatever OverlayMode holds. Otherwise the
        // enum's integer value is used as the index. Example: ShowActivityOverlay false selects
        // "Tray / menu-bar only".
        var overlayMode = new ComboBox
        {
            ItemsSource = activityModes,
            SelectedIndex = current.ShowActivityOverlay ? (int)current.OverlayMode : 1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray };
        var settingsWindow = new Window
        {
            Title = "Background & Activity",
            Width = 550,
            Height = 520,
            MinWidth = 430,
            MinHeight = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var save = new Button { Content = "Save", MinWidth = 95 };
        var cancel = new Button { Content = "Cancel", MinWidth = 95 };
        // The label reflects the host's paused state when the dialog opens, and the click handler
        // keeps it in step after each toggle.
        var pause = new Button { Content = _backgroundHost.IsPaused ? "Resume background work" : "Pause background work" };
        var quit = new Button { Content = "Quit Central Brain" };

        // Launch at login is only offered while keep-running is checked. Unchecking keep-running
        // also clears launch-at-login, so that combination is not saved from a user change.
        void RefreshLoginAvailability()
        {
            launchAtLogin.IsEnabled = keepRunning.IsChecked == true;
            if (!launchAtLogin.IsEnabled)
            {
                launchAtLogin.IsChecked = false;
            }
        }

        keepRunning.IsCheckedChanged += (_, _) => RefreshLoginAvailability();
        // Sets the initial enabled state, because IsCheckedChanged fires only on later changes.
        launchAtLogin.IsEnabled = keepRunning.IsChecked == true;
        cancel.Click += (_, _) => settingsWindow.Close();
        // Toggling takes effect immediately and does not wait for Save. A failure is shown in the
        // feedback text, and the dialog stays open.
        pause.Click += (_, _) =>
        {
            try
            {
                _backgroundHost.SetPaused(!_backgroundHost.IsPaused);
                pause.Content = _backgroundHost.IsPaused ? "Resume background work" : "Pause background work";
                feedback.Text = _backgroundHost.IsPaused
                    ? "Scheduled work and indexing pause at safe boundaries. Sharing and Quick Add remain available."
                    : "Background work resumed.";
            }
            catch (Exception exception)
            {
                feedback.Text = "Could not change indexing: " + exception.Message;
            }
        };
        quit.Click += (_, _) => _backgroundHost.Quit();
        save.Click += (_, _) =>
        {
            try
            {
                // Preferences are read again at save time, so the overlay position is copied from
                // the host's latest state rather than from when the dialog opened.
                var latest = _backgroundHost.Preferences;
                var updated = new BackgroundPreferences
                {
                    KeepRunningWhenClosed = keepRunning.IsChecked == true,
                    LaunchAtLogin = launchAtLogin.IsChecked == true,
                    OverlayMode = (ActivityOverlayMode)Math.Max(0, overlayMode.SelectedIndex),
                    ShowActivityOverlay = overlayMode.SelectedIndex != 1,
                    OverlayX = latest.OverlayX,
                    OverlayY = latest.OverlayY
                };
                // The dialog closes only after ApplyPreferences returns. On an exception it stays
                // open and shows the reason.
                _backgroundHost.ApplyPreferences(updated);
                settingsWindow.Close();
            }
            catch (Exception exception)
            {
                feedback.Text = "Settings were not saved: " + exception.Message;
            }
        };
        settingsWindow.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Background & Activity", FontSize = 22, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = "Keep shortcuts, indexing, and enabled sharing available without leaving the main window open. Use the tray or menu-bar icon to reopen it.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    keepRunning,
                    launchAtLogin,
                    new TextBlock { Text = "Activity display", FontWeight = FontWeight.SemiBold },
                    overlayMode,
                    new TextBlock
                    {
                        Text = "Background mode is on by default. Closing the main window keeps schedules, indexing, and live inventories running. Use the tray/menu-bar icon to reopen the app, or Quit to stop. Turning this setting off restores close-to-quit behavior. Independently launched MCP connections have their own lifetime.",
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = .75
                    },
                    new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { pause, quit }
                    },
                    feedback,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancel, save }
                    }
                }
            }
        };

        // Shown modally over this window. The task completes when the dialog closes by Save,
        // Cancel or the window frame.
        await settingsWindow.ShowDialog(this);
    }

    /// <summary>
    /// Returns the cached screen after the first build. The destination list is refreshed on reuse,
    /// except while an import or preview is running, so it isn't replaced mid-operation.
    /// </summary>
    Control BuildChatImportScreen()
    {
        if (_chatImportScreen is not null)
        {
            if (!_chatImportWorking)
            {
                RefreshChatImportDestinations();
            }

            return _chatImportScreen;
        }

        // Falls back to the user profile when the platform reports no Documents folder.
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            documents = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        // The output folder reuses the new-project output text if it has any. Otherwise it
        // defaults to <documents>/Central Brain/Projects.
        _chatOutputFolder.Text = string.IsNullOrWhiteSpace(_newOutputText.Text)
            ? Path.Combine(documents, "Central Brain", "Projects")
            : _newOutputText.Text;

        // A null row renders as an empty Border. The false argument turns off template recycling,
        // so each row control is built fresh.
        _chatSourceProjectList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ChatProjectImportRow>((row, _) =>
            row is null ? new Border() : BuildChatProjectImportRow(row),
            false);

        // These handlers are attached once, because this code runs only on the first build.
        _chatReviewFilter.SelectionChanged += (_, _) => RefreshChatManualReview();
        _chatReviewSearch.TextChanged += (_, _) => RefreshChatManualReview();
        _chatConversationList.SelectionChanged += (_, _) => RefreshChatSelectionStatus();
        // The project name applies only to the "Create a new project" entry, whose ProjectFilePath
        // is null. Any existing project disables the name box.
        _chatDestination.SelectionChanged += (_, _) =>
        {
            _chatProjectName.IsEnabled = (_chatDestination.SelectedItem as ChatImportDestination)?.ProjectFilePath is null;
        };
        // Both import buttons start disabled. RefreshChatSelectionStatus enables the chat button
        // once at least one conversation is selected.
        _chatImportButton = PrimaryButton("Import Selected Chats", async (_, _) => await ImportSelectedChatsAsync());
        _chatImportButton.IsEnabled = false;

        _chatImportProjectsButton = PrimaryButton("Import Projects", async (_, _) => await ImportChatProjectsAsync());
        _chatImportProjectsButton.IsEnabled = false;
        _chatOpenProjectButton = Button("Open Imported Project", async (_, _) => await OpenLastChatImportProjectAsync("overview"));
        _chatOpenProjectButton.IsVisible = false;

        // The whole form is kept in a field so SetChatImportWorking can disable every control in
        // it with one IsEnabled change.
        _chatImportForm = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                Section("1. Choose your backup",
                    InfoText("Choose your ChatGPT or Claude backup. You'll see what will be imported before anything is saved."),
                    Row(
                        Button("Choose Backup…", async (_, _) => await PreviewChatExportAsync()),
                        Button("How do I get a backup?", (_, _) => OpenBundledDocument("CHAT-IMPORT-GUIDE.txt")))),
                (_chatProjectStep = Section("2. Choose projects",
                    InfoText("Projects only is selected. Your projects will stay separate and one-off chats will be left out. Uncheck anything you don't want."),
                    _chatSourceProjectList,
                    new Expander
                    {
                        Header = "Save location (optional)",
                        Content = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                InfoText("Your projects are saved on this computer. You can choose a different folder here."),
                                Button("Choose Folder", async (_, _) => await PickFolderIntoAsync(_chatOutputFolder, "Choose folder", false)),
                                _chatOutputFolder
                            }
                        }
                    },
                    _chatProjectPlanSummary,
                    _chatImportProjectsButton)),
                (_chatManualReview = new Expander
                {
                    Header = "Review other chats (optional)",
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            Section("Choose chats manually",
                                InfoText("Search for chats that belong together, select them, and choose the project to put them in. Nothing here is selected automatically."),
                                _chatReviewFilter,
                                _chatReviewSearch,
                                Row(
                                    Button("Select All", (_, _) => _chatConversationList.SelectAll()),
                                    Button("Clear Selection", (_, _) => _chatConversationList.UnselectAll())),
                                _chatConversationList,
                                _chatSelectionStatus),
                            Section("Destination for the manually selected chats",
                                Label("Destination"),
                                _chatDestination,
                                Label("New project name"),
                                _chatProjectName,
                                InfoText("New projects use the output location above. This action sends only the manually selected chats to this destination."),
                                InfoText("Reimport into the same project to update existing conversations. Unchanged chats are skipped; importing a group into a different project creates a separate copy there."),
                                _chatImportButton)
                        }
                    },
                    IsExpanded = false,
                    IsVisible = false
                })
            }
        };

        // The project step stays hidden until a backup has been previewed.
        _chatProjectStep.IsVisible = false;

        _chatImportStatus.Text = "Choose an export to see its conversations. Text history is imported; attachments remain in the original export.";
        // These refreshes run after the buttons are created, so RefreshChatSelectionStatus finds
        // _chatImportButton set and applies the initial disabled state.
        RefreshChatImportDestinations();
        RefreshChatSelectionStatus();
        RefreshChatProjectSummary();
        var layout = new StackPanel
        {
            Spacing = 16,
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                PageHeading("Import Chats", "Bring ChatGPT and Claude history into the projects where it belongs."),
                _chatImportForm,
                Section("Status", _chatImportStatus, _chatOpenProjectButton),
                new Expander
                {
                    Header = "Continue in ChatGPT or Claude",
                    IsExpanded = false,
                    Content = Section("Keep the conversation going",
                        InfoText("An export is a snapshot. To keep useful memory current after importing, open Agent Connections in the destination project and connect ChatGPT or Claude. In connected chats, ask the assistant to recall project memory and save decisions, facts, and next steps as checkpoints."),
                        InfoText("Connected memory avoids repeated full-history imports. It stores short updates and retrieves relevant files when needed. It does not automatically mirror every new message, attachment, or edit from your GPT or Claude account."),
                        Button("Set Up Project Connection", async (_, _) => await OpenLastChatImportProjectAsync("connections")))
                }
            }
        };

        // Cached here, so every later call returns this same control tree.
        _chatImportScreen = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        return _chatImportScreen;
    }

    /// <summary>
    /// Rebuilds the list with "Create a new project" first, followed by every project in the
    /// registry. The previous choice is kept by matching project file path. If that project is
    /// gone, the selection falls back to index 0.
    /// </summary>
    void RefreshChatImportDestinations()
    {
        var selectedPath = (_chatDestination.SelectedItem as ChatImportDestination)?.ProjectFilePath;
        var destinations = new[] { new ChatImportDestination("Create a new project", null) }
            .Concat(_registry.ListProjects().Select(project => new ChatImportDestination(project.Name, project.ProjectFilePath)))
            .ToArray();
        _chatDestination.ItemsSource = destinations;
        // A null previous path matches the first entry, so the "Create a new project" choice is
        // also kept this way.
        _chatDestination.SelectedItem = destinations.FirstOrDefault(item => item.ProjectFilePath == selectedPath) ?? destinations[0];
    }

    void RefreshChatSelectionStatus()
    {
        // SelectedItems may be null, and that counts as zero. Example: 3 selected of 40 shows "3
        // of 40 conversations selected".
        var selectedCount = _chatConversationList.SelectedItems?.Count ?? 0;
        _chatSelectionStatus.Text = selectedCount + " of " + _chatConversationList.ItemCount + " conversations selected";
        if (_chatImportButton is not null)
        {
            // Importing needs at least one selection and no running operation, so the button is
            // re-evaluated here on every selection change or busy change.
            _chatImportButton.IsEnabled = selectedCount > 0 && !_chatImportWorking;
        }
    }

    /// <summary>
    /// Fields may still be null if this runs before the screen is built, hence the checks.
    /// </summary>
    void SetChatImportWorking(bool working)
    {
        _chatImportWorking = working;
        if (_chatImportForm is not null)
        {
            _chatImportForm.IsEnabled = !working;
        }

        if (_chatOpenProjectButton is not null)
        {
            _chatOpenProjectButton.IsEnabled = !working;
        }

        RefreshChatSelectionStatus();
        RefreshChatProjectSummary();
    }

    /// <summary>
    /// Ignored while another preview or import is running.
    /// </summary>
    async Task PreviewChatExportAsync()
    {
        if (_chatImportWorking)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a ChatGPT or Claude export",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Chat exports") { Patterns = new[] { "*.zip", "*.json" } } }
        });
        // A cancelled picker returns no files, and a non-local item may give no path. Either case
        // returns without touching the current preview.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The busy state is set and the old preview cleared before reading, so stale
        // conversations, project rows or sections can't stay visible if the read fails.
        SetChatImportWorking(true);
        _chatConversationList.ItemsSource = null;
        _chatArchivePreview = null;
        _chatProjectRows.Clear();
        _chatSourceProjectList.ItemsSource = null;
        if (_chatProjectStep is not null) _chatProjectStep.IsVisible = false;
        if (_chatManualReview is not null) _chatManualReview.IsVisible = false;
        _chatImportStatus.Text = "Reading export…";
        try
        {
            // A new service is created for each read, and no reader state is shared between
            // previews.
            var preview = await new ChatArchiveImportService().ReadExportAsync(path);
            ApplyChatArchivePreview(preview);
            // Any warnings from the preview are appended to the ready message by
            // FormatChatImportWorkings.
            _chatImportStatus.Text = "Backup ready: " + Path.GetFileName(path) + ". Choose the projects you want to bring over." + FormatChatImportWarnings(preview.Warnings);
        }
        catch (Exception exception)
        {
            // On failure the error is logged and shown. The cleared preview is not restored, so
            // both sections stay hidden.
            AppSupportLog.Error("Chat export preview failed.", exception);
            _chatImportStatus.Text = "Could not read this export: " + exception.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag and the disabled form never stay
            // stuck.
            SetChatImportWorking(false);
        }
    }
}
