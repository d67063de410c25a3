/*
 * Builds the project hub's left project column and its tabbed workspace, wiring each button to a
 * handler elsewhere in the partial class. Most inputs are instance fields created once and shared,
 * so what a user types on one tab is the same control state that other handlers read. The Run tab
 * places the step check boxes and OCR inputs themselves, while the Setup tab reaches the same
 * fields only through the Bound* helpers. The Connectors and Run tabs build their advanced
 * sections eagerly, hide them, and let a check box toggle their visibility.
 */
using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// The window's layout choice is made here: the shell is whatever BuildStreamlinedShell
    /// returns, so switching layouts means changing this one delegation.
    /// </summary>
    private Control BuildShell() => BuildStreamlinedShell();

    /// <summary>
    /// Stacks two sections: a form for creating a new project above the list of existing projects.
    /// Folder pickers write the chosen path into the text box passed to PickFolderIntoAsync. Source
    /// pickers pass true and output pickers pass false, and that pairing holds for every picker in
    /// this class.
    /// </summary>
    private Control BuildProjectColumn()
    {
        var panel = new StackPanel { Spacing = 14 };
        // The new-project inputs (_newNameText, _newSourceText, _newOutputText) are separate
        // fields from the Setup tab's inputs for the open project, so filling this form does not
        // touch the current project.
        panel.Children.Add(Section("Create Project", Label("Project name"), _newNameText,
            Button("Add Source Folder", async (_, _) => await PickFolderIntoAsync(_newSourceText, "Add a source folder", true)),
            _newSourceText,
            Button("Output Location", async (_, _) => await PickFolderIntoAsync(_newOutputText, "Choose folder", false)),
            _newOutputText,
            PrimaryButton("Create Project", async (_, _) => await CreateProjectAsync(false))));
        // Refresh rebuilds _projectList synchronously. Delete acts on the list's selection, and it
        // is styled as a danger button set apart from the harmless Refresh/Open row.
        panel.Children.Add(Section("Projects", _projectList,
            Row(Button("Refresh", (_, _) => RefreshProjectList()), Button("Open Project File", async (_, _) => await OpenProjectFileAsync())),
            DangerButton("Delete Project", async (_, _) => await DeleteSelectedProjectAsync())));
        return panel;
    }

    /// <summary>
    /// Tabs appear in the order they are added. Every tab except Log is wrapped in Scroll, so long
    /// forms scroll inside the tab; Log is inserted as built. Each tab body is built once, when
    /// this method runs.
    /// </summary>
    private Control BuildTabs()
    {
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Setup", Content = Scroll(BuildSetupTab()) });
        tabs.Items.Add(new TabItem { Header = "Health", Content = Scroll(BuildHealthTab()) });
        tabs.Items.Add(new TabItem { Header = "Connectors", Content = Scroll(BuildConnectorsTab()) });
        tabs.Items.Add(new TabItem { Header = "Assets", Content = Scroll(BuildAssetsTab()) });
        tabs.Items.Add(new TabItem { Header = "Files", Content = Scroll(BuildFilesTab()) });
        tabs.Items.Add(new TabItem { Header = "Run", Content = Scroll(BuildRunTab()) });
        tabs.Items.Add(new TabItem { Header = "Publish", Content = Scroll(BuildPublishTab()) });
        tabs.Items.Add(new TabItem { Header = "Environment", Content = Scroll(BuildEnvironmentTab()) });
        tabs.Items.Add(new TabItem { Header = "Schedule", Content = Scroll(BuildScheduleTab()) });
        // Log is the only tab added without the Scroll wrapper.
        tabs.Items.Add(new TabItem { Header = "Log", Content = BuildLogTab() });
        return tabs;
    }

    /// <summary>
    /// Edits the open project's name, source folders, output root and step and OCR choices. Nothing
    /// is persisted until Save Project Settings calls SaveCurrentProjectFromUi. Clear Folders only
    /// empties the text box.
    /// </summary>
    private Control BuildSetupTab()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Section("Project", Label("Name"), _projectNameText,
            Label("Source folders for this project"),
            Row(
                Button("Add Source Folder", async (_, _) => await PickFolderIntoAsync(_sourceFolderText, "Add a source folder", true)),
                Button("Clear Folders", (_, _) => _sourceFolderText.Text = "")),
            _sourceFolderText,
            new TextBlock { Text = "Add as many normal or synced Google Drive, OneDrive, or SharePoint folders as this project needs. Put one folder on each line.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2") },
            Label("Where Central Brain saves this project's work"), Button("Change Output Root", async (_, _) => await PickFolderIntoAsync(_outputRootText, "Choose folder", false)), _outputRootText,
            Label("Project output folder"), _projectFolderText,
            PrimaryButton("Save Project Settings", (_, _) => SaveCurrentProjectFromUi())));
        // The three step check boxes are owned by the Run tab, which adds them directly. Here they
        // go through BoundProjectCheckEditor, because an Avalonia control can have only one
        // logical parent and adding the same control to a second panel throws.
        panel.Children.Add(Section("What the checked boxes do",
            BoundProjectCheckEditor(_stepPrepare),
            BoundProjectCheckEditor(_stepChunk),
            BoundProjectCheckEditor(_stepPublish),
            new TextBlock { Text = "Each step is optional. Prepare organizes the files. Make searchable creates the local AI search files. Save locally keeps the finished files in this project and is the recommended default.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2") }));
        // Same OCR fields the Run tab hosts directly, reached here through the Bound* choice, text
        // and status helpers for the same single-parent reason.
        panel.Children.Add(Section("Make scanned files readable (OCR)",
            new TextBlock { Text = "Use OCR for scanned PDFs, photographed forms, or files where you cannot highlight and copy the words. Auto is best for most teams.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Field("OCR setting", BoundProjectChoiceEditor(_ocrModeCombo)),
            Row(Field("Language", BoundProjectTextEditor(_ocrLanguageText)), Field("Scan quality", BoundProjectTextEditor(_ocrDpiText))),
            BoundProjectStatus(_ocrRuntimeText)));
        return panel;
    }

    /// <summary>
    /// Health tab: refresh and connection-check buttons above two text fields that the refresh
    /// handlers fill. RefreshHealthDashboard is called with null from the button.
    /// </summary>
    private Control BuildHealthTab()
    {
        var panel = new StackPanel { Spacing = 14 };
        // Both Open buttons pass an empty string when no project is selected, since
        // _currentProject may be null. The backup button picks its folder by a nested conditional.
        // With no project it opens "". With a project whose Mcp.LastConfigBackupFolder is blank or
        // whitespace, it opens GetMcpBackupFolder(project). Otherwise it opens the recorded last
        // backup folder.
        panel.Children.Add(Section("Project Health",
            new TextBlock { Text = "A plain-English readiness check for the selected project. Use this before handing a folder to Claude Desktop, Copilot, or another AI tool.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Row(
                Button("Refresh Health", (_, _) => RefreshHealthDashboard(null)),
                Button("Verify MCP Connection", async (_, _) => await VerifyMcpConnectionAsync()),
                Button("Open Output", (_, _) => OpenPath(_currentProject?.ProjectFolder ?? "")),
                Button("Open Backup Folder", (_, _) => OpenPath(_currentProject == null ? "" : string.IsNullOrWhiteSpace(_currentProject.Mcp.LastConfigBackupFolder) ? GetMcpBackupFolder(_currentProject) : _currentProject.Mcp.LastConfigBackupFolder))),
            _healthSummaryText,
            _healthDetailsText));
        return panel;
    }

    /// <summary>
    /// Connectors tab: a simple synced-folder chooser on top, and the full cloud-API connector UI
    /// from BuildConnectorsTabLegacy below it, hidden behind a check box.
    /// </summary>
    private Control BuildConnectorsTab()
    {
        var panel = new StackPanel { Spacing = 14 };
        // The three choices all call ChooseSyncedFolderAsync and differ only in the label string
        // passed to it, so they share one code path after the folder is picked.
        panel.Children.Add(Section("Bring in your files",
            new TextBlock { Text = "Keep this simple: choose the folder where your files already live. Central Brain reads that local folder. If Google Drive, OneDrive, or SharePoint is already syncing it to this computer, there is no separate sign-in, API setup, or Google app review needed.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            BuildEasySourceChoice("Files on this computer", "Use a regular folder of documents, forms, PDFs, spreadsheets, or photos on this PC.", "Choose a folder", async (_, _) => await ChooseSyncedFolderAsync("folder on this computer")),
            BuildEasySourceChoice("Google Drive folder", "If Google Drive for desktop already keeps your files synced, choose the right My Drive or Shared drives folder. Central Brain reads the synced copy and leaves Google Drive alone.", "Choose Google Drive folder", async (_, _) => await ChooseSyncedFolderAsync("Google Drive")),
            BuildEasySourceChoice("Microsoft files: OneDrive or SharePoint", "If OneDrive already syncs your team folder or SharePoint library, choose that local folder. Your normal Microsoft sync keeps doing the rest.", "Choose OneDrive or SharePoint folder", async (_, _) => await ChooseSyncedFolderAsync("OneDrive or SharePoint")),
            new TextBlock { Text = "Can't find the folder? Open Google Drive for desktop or OneDrive first and let it finish syncing. Then come back here and choose the folder.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#A7D8FF") }));

        var showAdvanced = new CheckBox { Content = "Show IT / advanced connection tools", Foreground = Brush("#D7DEE6"), Margin = new Thickness(2, 4, 0, 0) };
        var advanced = BuildConnectorsTabLegacy();
        // Hidden by default; the IT tools appear only after the user ticks the box.
        advanced.IsVisible = false;
        // IsChecked is a nullable bool, so comparing with true keeps the panel hidden for both
        // unchecked and indeterminate states.
        showAdvanced.IsCheckedChanged += (_, _) => advanced.IsVisible = showAdvanced.IsChecked == true;
        panel.Children.Add(Section("Need something more technical?",
            new TextBlock { Text = "Only use these tools when your IT team specifically needs a direct cloud API connection. They are optional and not needed for the simple synced-folder setup above.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            showAdvanced,
            advanced));
        return panel;
    }

    /// <summary>
    /// Builds the two cloud connector sections. It fills the shared _connectorAdvancedPanel field
    /// instead of a local panel, so that panel's contents are rebuilt on every call.
    /// </summary>
    private Control BuildConnectorsTabLegacy()
    {
        var panel = new StackPanel { Spacing = 14 };
        // Clearing first keeps repeated builds from stacking duplicate rows in the shared panel.
        // Adding the same field controls again without the clear would also fail, since they would
        // already have a parent.
        _connectorAdvancedPanel.Children.Clear();
        _connectorAdvancedPanel.Children.Add(new TextBlock
        {
            Text = "Advanced settings are for admins and power users. Most teams should only need these when their Microsoft or Google tenant requires a custom app, a known SharePoint site, a drive/library ID, or manually pasted OAuth tokens.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#B8C1CA")
        });
        _connectorAdvancedPanel.Children.Add(Row(Field("Microsoft tenant", _connectorTenantText), Field("OAuth client ID", _connectorClientIdText)));
        // The label says the secret is stored encrypted. That is done by whatever code saves
        // _connectorClientSecretText, not by this layout.
        _connectorAdvancedPanel.Children.Add(Field("Client secret (optional; stored encrypted)", _connectorClientSecretText));
        _connectorAdvancedPanel.Children.Add(Row(Field("SharePoint host", _connectorSiteHostText), Field("SharePoint site path", _connectorSitePathText)));
        _connectorAdvancedPanel.Children.Add(Row(Field("SharePoint site ID", _connectorSiteIdText), Field("Drive or library ID", _connectorDriveIdText)));
        _connectorAdvancedPanel.Children.Add(Field("Folder ID", _connectorFolderIdText));
        _connectorAdvancedPanel.Children.Add(Row(Field("Advanced access token", _connectorAccessTokenText), Field("Advanced refresh token", _connectorRefreshTokenText)));

        // List-level actions: add a connector of a given provider type, sync or preview all of
        // them, and act on the connector selected in _connectorList. _syncCloudBeforePrepare is
        // the option read elsewhere when Prepare runs.
        panel.Children.Add(Section("Cloud Sources",
            new TextBlock { Text = "Add OneDrive, SharePoint, or Google Drive as simple project sources. Sync copies only new or changed cloud files into this project's cloud-sources folder, then Prepare handles them like normal documents.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            _syncCloudBeforePrepare,
            Row(Button("Add OneDrive", (_, _) => AddConnector("OneDrive")), Button("Add SharePoint", (_, _) => AddConnector("SharePoint")), Button("Add Google Drive", (_, _) => AddConnector("Google Drive"))),
            Row(Button("Sync All Cloud Sources", async (_, _) => await SyncAllCloudSourcesAsync()), Button("Preview Cloud Changes", async (_, _) => await PreviewCloudChangesAsync()), Button("Preview Inventory", (_, _) => PreviewSelectedConnectorInventory()), Button("Remove Connector", (_, _) => RemoveSelectedConnector())),
            _connectorList, _connectorSummaryText,
            Label("Connector health center"), _connectorHealthText));

        // Per-connector editor for the _connectorList selection. Sign-in is split into Start and
        // Finish calls, so Finish must follow a Start. Preview Local Cache and Preview Inventory
        // both call PreviewSelectedConnectorInventory.
        panel.Children.Add(Section("Selected Connector",
            new TextBlock { Text = "1. Name the source. 2. Sign in. 3. Pick the folder or library. 4. Test, preview, then sync.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#A7D8FF"), FontWeight = FontWeight.SemiBold },
            Label("Friendly name"), _connectorNameText,
            _connectorEnabled,
            Label("Connector type"), _connectorProviderCombo,
            Label("Folder or library path"), _connectorFolderPathText,
            _connectorIncludeSubfolders,
            Row(Field("Preview size", _connectorPreviewSizeCombo), Field("Preview depth", _connectorPreviewDepthCombo)),
            new TextBlock { Text = "Tip: OneDrive can usually use a friendly folder path like Clients/Acme. SharePoint often needs a site host and path in Advanced settings. Google Drive can use the root drive or a folder ID in Advanced settings. Enterprise previews are capped by size and depth so huge libraries stay responsive.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Row(PrimaryButton("Save Connector", (_, _) => SaveSelectedConnector()), Button("Test Connector", (_, _) => TestSelectedConnector()), Button("Start Sign-In", async (_, _) => await StartConnectorSignInAsync()), Button("Finish Sign-In", async (_, _) => await FinishConnectorSignInAsync())),
            Row(Button("Browse Cloud Source", async (_, _) => await BrowseCloudSourceAsync()), Button("Preview Cloud Changes", async (_, _) => await PreviewCloudChangesAsync()), Button("Sync Selected Connector", async (_, _) => await SyncSelectedConnectorAsync()), Button("Preview Local Cache", (_, _) => PreviewSelectedConnectorInventory())),
            Row(Button("Open Cloud Cache", (_, _) => OpenSelectedConnectorFolder()), Button("View Permissions", async (_, _) => await ShowConnectorPermissionsAsync()), Button("Disconnect Connector", (_, _) => DisconnectSelectedConnector())),
            _connectorAdvancedToggle,
            _connectorAdvancedPanel,
            _connectorStatusText,
            Label("Local inventory preview"), _connectorPreviewText));
        return panel;
    }

    /// <summary>
    /// Run tab: the step check boxes with captions, the OCR inputs, and a hidden "more actions"
    /// section from BuildRunTabLegacy.
    /// </summary>
    private Control BuildRunTab()
    {
        var panel = new StackPanel { Spacing = 14 };
        // The captions use a 28 left margin and a -5 top margin to tuck under their check box. The
        // step boxes themselves are the shared fields the Setup tab reaches through
        // BoundProjectCheckEditor, so ticking one here is the same state the run handlers read.
        panel.Children.Add(Section("Run this project",
            new TextBlock { Text = "Check what you want Central Brain to do, then press Run project. The normal setup keeps everything on this computer and saves it to your project.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            _stepPrepare,
            new TextBlock { Text = "Organize and read the files in your chosen folder.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), Margin = new Thickness(28, -5, 0, 4) },
            _stepChunk,
            new TextBlock { Text = "Make the information searchable so an AI can find the right answer.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), Margin = new Thickness(28, -5, 0, 4) },
            _stepPublish,
            new TextBlock { Text = "Save the finished local AI files inside this project. This is selected by default and does not send files to the cloud.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), Margin = new Thickness(28, -5, 0, 8) },
            Row(PrimaryButton("Run project", async (_, _) => await RunCheckedStepsAsync()), Button("Continue last run", async (_, _) => await ResumeNextStepAsync()), Button("Open project folder", (_, _) => OpenPath(_currentProject?.ProjectFolder ?? "")))));
        // This is the only place the OCR combo, language and DPI fields are added directly. The
        // Setup tab's copies go through the Bound* helpers, and RunOcrSuggestedAsync reads these
        // same fields.
        panel.Children.Add(Section("Make scanned files readable (OCR)",
            new TextBlock { Text = "Turn this on for scanned PDFs, photographed forms, or documents where you cannot highlight and copy the words. OCR makes those files readable and searchable. Your files stay on this computer.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Field("OCR setting", _ocrModeCombo),
            Row(Field("Language", _ocrLanguageText), Field("Scan quality", _ocrDpiText)),
            _ocrRuntimeText,
            PrimaryButton("Check for scanned files and run OCR", async (_, _) => await RunOcrSuggestedAsync())));

        var showMore = new CheckBox { Content = "Show more run and handoff actions", Foreground = Brush("#D7DEE6") };
        var advanced = BuildRunTabLegacy();
        // Built eagerly like the connector tools but kept invisible until the check box below is
        // ticked.
        advanced.IsVisible = false;
        // Same nullable-bool comparison as the connector toggle: only an explicit true shows the
        // extra actions.
        showMore.IsCheckedChanged += (_, _) => advanced.IsVisible = showMore.IsChecked == true;
        panel.Children.Add(Section("More actions",
            new TextBlock { Text = "These are useful for IT handoff, troubleshooting, reports, and connecting a specific AI application.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            showMore,
            advanced));
        return panel;
    }
}
