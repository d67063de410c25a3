/*
 * Builds the control trees for several tabs of the project hub window: a legacy run tab, assets,
 * files, publish, environment, schedule and log. Each builder creates a new StackPanel, fills it
 * with Section and Row groups, and returns it. Those groups hold text, buttons and controls that
 * are fields of the partial class and are created and filled elsewhere. Button handlers only call
 * or await other methods on the same window, so this code wires actions and does no work itself.
 * An Avalonia control can have only one parent, and these panels place field controls such as
 * _assetList or _logText, so each builder is meant to be called once per window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using FileToolsLocal.Core;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window {
    /// <summary>
    /// Builds the guided-run panel with two sections: run actions and help. Both "4. Connect To AI"
    /// and "Create MCP Files" call DeployMcpAsync, so they do the same thing. The per-client
    /// connect and remove buttons are fields created elsewhere, so their handlers and enabled state
    /// live with those fields, not here.
    /// </summary>
    private Control BuildRunTabLegacy() {
        var root = new StackPanel { Spacing = 14 };
        // "Open Output" and "Open Reports" fall back to an empty string when no project is loaded.
        // OpenPath therefore always gets a non-null argument, and what an empty path does is left
        // to OpenPath.
        root.Children.Add(Section("Guided Run", new Control[] {
            new TextBlock { Text = "Prepare cleans and organizes files. Make searchable chunks and embeds prepared content. Connect to AI creates MCP setup files for Claude Desktop, Copilot, and ChatGPT. Publish sends records to selected destinations.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2") },
            _runOcrSuggestionText,
            Row(PrimaryButton("Run OCR Suggested", async (_, _) => await RunOcrSuggestedAsync())),
            Row(PrimaryButton("Run Checked Steps", async (_, _) => await RunCheckedStepsAsync()), Button("Resume Next Step", async (_, _) => await ResumeNextStepAsync()), Button("Open Output", (_, _) => OpenPath(_currentProject?.ProjectFolder ?? ""))),
            Row(Button("1. Prepare", async (_, _) => await PrepareAsync()), Button("2. Make Searchable", async (_, _) => await ChunkAsync()), Button("3. Publish", async (_, _) => await PublishAsync()), Button("4. Connect To AI", async (_, _) => await DeployMcpAsync())),
            Row(Button("Create Run Receipt", async (_, _) => await CreateRunReceiptAsync("Manual receipt")), Button("Create IT/Admin Package", async (_, _) => await CreateItAdminPackageAsync())),
            Row(Button("Open Reports", (_, _) => OpenPath(_currentProject?.LastRun.LastReportFolder ?? "")), PrimaryButton("Create MCP Files", async (_, _) => await DeployMcpAsync()), _runConnectClaudeMcpButton, _runConnectCopilotMcpButton, _runConnectChatGptMcpButton, _runConnectOpenClawMcpButton, _runConnectHermesMcpButton),
            Row(_runRemoveClaudeMcpButton, _runRemoveCopilotMcpButton, _runRemoveChatGptMcpButton, _runRemoveOpenClawMcpButton, _runRemoveHermesMcpButton, _runOpenMcpConfigButton, Button("Download Agent Payload", async (_, _) => await DownloadAgentPayloadAsync()))
        }));
        // The help row mixes a document opener, the platform-dependent update button from
        // WindowsUpdateButton and the log folder from AppSupportLog. Only the update button can be
        // hidden.
        root.Children.Add(Section("Help, Version && Updates", new Control[] {
            new TextBlock { Text = "Optional guidance for new users and admin handoff. The workflow above is still the fastest path once the team knows the rhythm.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            BuildRunHelpText(),
            Row(Button("Open User Guide", (_, _) => OpenBundledDocument("LorraNor-Central-Brain-User-Guide.docx")), WindowsUpdateButton(), Button("About This Build", async (_, _) => await ShowAboutThisBuildAsync()), Button("Open Log Folder", (_, _) => OpenPath(AppSupportLog.LogFolder)))
        }));
        return root;
    }

    /// <summary>
    /// Creates the update button on every platform so the Row layout is the same everywhere. It is
    /// only shown on Windows when WindowsUpdateService.IsEnabled is true.
    /// </summary>
    private Button WindowsUpdateButton() {
        var button = Button("Check for Windows Updates", async (_, _) => await CheckForWindowsUpdatesAsync());
        // The check runs once, when the button is built. If IsEnabled changes later, the
        // visibility stays the same until the panel is built again. A hidden control takes no
        // space in the row.
        button.IsVisible = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && WindowsUpdateService.IsEnabled;
        ToolTip.SetTip(button, "Check the signed Windows release feed, then download and restart if an update is available.");
        return button;
    }

    /// <summary>
    /// Static and field-free, so it can be built on its own. The last sentence has three outcomes:
    /// Windows with direct updates enabled gets the "Check for Windows Updates" hint. Windows with
    /// them disabled gets the Store or external-installer note. Any other OS gets the generic
    /// platform note.
    /// </summary>
    private static TextBlock BuildRunHelpText() {
        // The two strings are joined once, at build time, so the text is fixed for the life of
        // this TextBlock.
        return new TextBlock {
            Text = "Quick meaning: Prepare copies and cleans project content. Make Searchable creates chunks and local vectors. Publish sends those records to selected storage. Connect To AI creates MCP setup files for Claude Desktop, Copilot, and ChatGPT Desktop. ChatGPT Desktop launches the local MCP server through the shared Codex config; ChatGPT web requires a separately configured remote connector or optional Secure MCP Tunnel. " +
                (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? WindowsUpdateService.IsEnabled
                        ? "Use Check for Windows Updates to install a signed direct-download release."
                        : "This build receives application updates through Microsoft Store or its external installer."
                    : "Install newer signed application releases through the platform's supported update path."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#AEB8C2")
        };
    }

    /// <summary>
    /// Builds the assets tab. Each call also replaces the item template on the shared _assetList
    /// field.
    /// </summary>
    private Control BuildAssetsTab() {
        // The template reads _currentProject each time an item is realized, not when the tab is
        // built. So turning redaction on or off affects items rendered afterwards. The
        // null-conditional chain treats a missing project or a missing Redaction object as
        // disabled. For example, with Enabled true an item renders as its ToString() followed by "
        // | " and BuildRedactionStateSummary(state); with Enabled false only the ToString() part
        // shows. A null item renders as empty text.
        _assetList.ItemTemplate = new FuncDataTemplate<ProjectFileState>((state, _) => new TextBlock { Text = state is null ? "" : state.ToString() + ((_currentProject?.Redaction?.Enabled == true) ? " | " + BuildRedactionStateSummary(state) : ""), TextWrapping = TextWrapping.Wrap });
        var root = new StackPanel { Spacing = 14 };
        // The live inventory card is added first, so it sits above the asset controls in the
        // vertical stack.
        root.Children.Add(BuildLiveInventoryCard());
        // Three asset-add buttons share AddIndividualAssetsAsync and differ only in the
        // ProjectAssetSelectionKind they pass: File, FolderSnapshot or FolderWatch. "Export
        // Inventory" passes false to ShowInventoryExportWindowAsync.
        root.Children.Add(Section("Assets", new Control[]
        {
            new TextBlock { Text = "Manage the documents and assets in this project. Select an asset below, then remove it, re-embed it, or open the original source.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Row(Button("Add Files", async (_, _) => await AddIndividualAssetsAsync(ProjectAssetSelectionKind.File)), Button("Add Folder Once", async (_, _) => await AddIndividualAssetsAsync(ProjectAssetSelectionKind.FolderSnapshot)), Button("Watch Folder", async (_, _) => await AddIndividualAssetsAsync(ProjectAssetSelectionKind.FolderWatch)), Button("Undo Last Asset Change", async (_, _) => await UndoIndividualAssetsAsync()), Button("Export Inventory", async (_, _) => await ShowInventoryExportWindowAsync(false)), Button("Original File Retention", async (_, _) => await ShowOriginalRetentionReviewAsync()), Button("Open Quick Add", async (_, _) => await OpenQuickAddAsync())),
            Row(Button("Scan Assets", async (_, _) => await ScanFileStatusAsync()), Button("Remove Selected Asset", async (_, _) => await RemoveSelectedDocumentAsync()), Button("Re-embed Selected", async (_, _) => await ReEmbedSelectedAsync())),
            Row(Button("Open Original Document", (_, _) => OpenSelectedOriginalDocument()), Button("Open Project Copy", (_, _) => OpenSelectedProjectCopy()), Button("Open Prepared LLM File", (_, _) => OpenSelectedPreparedFile()), Button("Review sensitive information", async (_, _) => await OpenProtectionReviewAsync())),
            _assetSummaryText,
            _redactionSummaryText,
            _assetList
        }));
        // _assetDetailsText is only placed here. Its content for the selected asset is filled in
        // elsewhere.
        root.Children.Add(Section("Selected Asset Details", new Control[] { _assetDetailsText }));
        return root;
    }

    /// <summary>
    /// Builds the files tab in three sections: status review, per-document retrieval labels and
    /// project-wide tags. "Scan File Status" and "Re-embed Selected" call the same methods as the
    /// matching buttons on the assets tab.
    /// </summary>
    private Control BuildFilesTab() {
        var root = new StackPanel { Spacing = 14 };
        // The three re-embed buttons differ in scope: the selected item, new and changed files, or
        // everything. Each maps to its own async method.
        root.Children.Add(Section("File Status Review", new Control[]
        {
            new TextBlock { Text = "Review pending, processed, ready, failed, and unavailable originals. Project copies remain until you remove them here. Prepare only processes files that need work.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Row(Button("Scan File Status", async (_, _) => await ScanFileStatusAsync()), Button("Prepare New + Changed", async (_, _) => await PrepareAsync()), Button("Re-embed Selected", async (_, _) => await ReEmbedSelectedAsync()), Button("Re-embed New + Changed", async (_, _) => await ReEmbedNewChangedAsync()), Button("Re-embed All", async (_, _) => await ReEmbedAllAsync())),
            _fileSummaryText,
            _fileList
        }));
        // Per-document fields are saved by the synchronous SaveSelectedFileMetadata. They apply to
        // whichever file is selected in _fileList when Save is clicked. Row and Field pair two
        // editors side by side to keep the form short.
        root.Children.Add(Section("Document Details For Retrieval", new Control[]
        {
            new TextBlock { Text = "Select a file, then add plain-English labels that help Claude, Copilot, or any RAG system answer where an answer came from. No JSON required.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Label("Where this answer came from"),
            _metadataRawText,
            Row(Button("Open Original Document", (_, _) => OpenSelectedOriginalDocument()), Button("Open Prepared LLM File", (_, _) => OpenSelectedPreparedFile())),
            Label("Source link to return in answers"),
            _documentSourceLinkText,
            Row(Field("Department or team", _documentDepartmentText), Field("Document type", _documentTypeText)),
            Row(Field("Owner or contact", _documentOwnerText), Field("Access level", _documentAccessText)),
            Label("Helpful search words"),
            _documentSearchWordsText,
            Label("Plain-English notes"),
            _documentNotesText,
            Row(Button("Save Document Details", (_, _) => SaveSelectedFileMetadata()), Button("Remove Selected Document", async (_, _) => await RemoveSelectedDocumentAsync()))
        }));
        // Project-wide tags are saved by SaveCurrentProjectFromUi, the same parameterless call
        // used by the save buttons on the publish, environment and schedule tabs. What gets saved
        // does not depend on which tab's button was clicked.
        root.Children.Add(Section("Project Metadata && Tags", new Control[]
        {
            new TextBlock { Text = "Add labels that apply to the whole project. Write them like normal labels: Department: Sales, Client: Contoso, Helpful search words: SOW, contract, renewal.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            _tagText,
            PrimaryButton("Save Project Metadata && Tags", (_, _) => SaveCurrentProjectFromUi())
        }));
        return root;
    }

    /// <summary>
    /// Builds the publish tab, ordered from the local default, through AI connection and
    /// continuity, to IT-only external targets. This puts the optional network destinations last.
    /// </summary>
    private Control BuildPublishTab() {
        var root = new StackPanel { Spacing = 14 };
        // _targetLocal and _localVectorFolderText are fields, so their values are read when
        // saving, not captured here.
        root.Children.Add(Section("Save locally for your AI", new Control[]
        {
            new TextBlock { Text = "This is the recommended setting for every project. Central Brain saves its finished searchable files in your project folder. Nothing is uploaded to a cloud service unless an IT person deliberately turns on an external destination below.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            _targetLocal,
            Label("Optional save folder (leave blank to use this project's folder)"), _localVectorFolderText,
            PrimaryButton("Save local settings", (_, _) => SaveCurrentProjectFromUi())
        }));
        // The AI-connection section places both the general deploy actions and the per-client
        // connect and remove pairs. The pairs are laid out client by client, unlike the run tab,
        // which groups all connect buttons in one row and all remove buttons in another.
        root.Children.Add(Section("Connect an AI", new Control[]
        {
            new TextBlock { Text = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "When you are ready, Central Brain can create the small connection files an AI app needs to use this project. It backs up any existing settings first. You do not need to do this just to run and save the project locally." : "When you are ready, Central Brain can create the small connection files an AI app needs to use this project. It backs up any existing settings first. You do not need to do this just to run and save the project locally.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Label("A friendly name for this AI connection"), _mcpServerNameText,
            Label("Optional ChatGPT web Secure MCP Tunnel ID (not needed for Desktop)"), _chatGptTunnelIdText,
            _mcpAutoDeploySchedule,
            _mcpStatusText,
            Row(PrimaryButton("Create AI connection files", async (_, _) => await DeployMcpAsync()), _openMcpConfigButton, Button("Check AI connection", async (_, _) => await VerifyMcpConnectionAsync()), Button("Download AI handoff file", async (_, _) => await DownloadAgentPayloadAsync())),
            Row(_connectClaudeMcpButton, _removeClaudeMcpButton, _connectCopilotMcpButton, _removeCopilotMcpButton, _connectChatGptMcpButton, _removeChatGptMcpButton, _connectOpenClawMcpButton, _removeOpenClawMcpButton, _connectHermesMcpButton, _removeHermesMcpButton),
            Button("Create IT/admin handoff package", async (_, _) => await CreateItAdminPackageAsync())
        }));
        // The continuity section comes from a separate builder and is inserted between the AI
        // connection and the external destinations.
        root.Children.Add(BuildContinuitySection());
        // Each external destination has a target toggle followed by its settings fields. Postgres
        // has two toggles (vector and JSONB) that share one schema field but have separate table
        // fields. Redis offers both Upstash REST fields and a plain connection string, with a mode
        // combo to choose between them.
        root.Children.Add(Section("External destinations (IT only)", new Control[]
        {
            new TextBlock { Text = "Most people should leave this alone. These optional settings send project data to systems such as Pinecone, Postgres, or Redis and usually require an IT-managed account and credentials.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            _targetPinecone,
            Label("Pinecone host"), _pineconeHostText,
            Label("Pinecone namespace"), _pineconeNamespaceText,
            Label("Pinecone API key"), _pineconeApiKeyText,
            _targetPgVector,
            _targetPgJsonb,
            Label("Postgres schema"), _postgresSchemaText,
            Label("Postgres vector table"), _postgresVectorTableText,
            Label("Postgres JSONB table"), _postgresJsonbTableText,
            _targetRedis,
            Label("Redis mode"), _redisModeCombo,
            Label("Upstash REST URL"), _redisRestUrlText,
            Label("Upstash REST token"), _redisRestTokenText,
            Label("Redis connection string"), _redisConnectionText,
            Label("Redis key prefix"), _redisPrefixText,
            Row(PrimaryButton("Test Publish Targets", async (_, _) => await TestPublishTargetsAsync()), Button("Initialize Postgres Schema", async (_, _) => await InitializePostgresAsync()), Button("Save Publish Settings", (_, _) => SaveCurrentProjectFromUi()))
        }));
        return root;
    }

    /// <summary>
    /// Builds the environment tab: embedding provider choice, plain environment variables and
    /// secrets. A single save button at the bottom covers the whole tab.
    /// </summary>
    private Control BuildEnvironmentTab() {
        var root = new StackPanel { Spacing = 14 };
        // _embeddingUrlText is shown no matter which provider is selected. The help text says the
        // custom URL is meant for the Custom choice.
        root.Children.Add(Section("Embedding Provider", new Control[]
        {
            Label("Provider"),
            _embeddingProviderCombo,
            new TextBlock { Text = "Local MiniLM runs fully airgapped from the bundled ONNX model. LorraNor Cloud uses the API key from Secrets and keeps the built-in endpoint hidden. Choose Custom to use your own chunk/embed service.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") },
            Label("Custom embedding base URL"),
            _embeddingUrlText
        }));
        root.Children.Add(Section("Non-secret Environment Variables", new Control[]
        {
            new TextBlock { Text = "Stored in the project JSON.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2") },
            _envText
        }));
        // The save button uses SaveCurrentProjectFromUi, so secrets are saved by the same call as
        // the project fields. Per the help text, the split between the JSON file and the encrypted
        // store happens inside that save, not here.
        root.Children.Add(Section("Secrets", new Control[]
        {
            new TextBlock { Text = "Stored in the local encrypted secrets store. Values are editable here and are not written into the visible project JSON.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2") },
            _secretText,
            Button("Save Environment && Secrets", (_, _) => SaveCurrentProjectFromUi())
        }));
        return root;
    }

    /// <summary>
    /// Builds the schedule tab with mode, cron and indexing controls. Saving is separate from "Run
    /// Due Schedules Now", so a schedule edited but not saved is not what the run-now button acts
    /// on unless the run method reads the UI itself.
    /// </summary>
    private Control BuildScheduleTab() {
        var root = new StackPanel { Spacing = 14 };
        root.Children.Add(Section("Schedule", new Control[]
        {
            Label("Mode"),
            _scheduleMode,
            Label("Custom cron expression"),
            _cronText,
            _scheduleNote,
            _automaticIndexingCheck,
            _indexStatusText,
            Row(Button("Check For Index Changes Now", async (_, _) => await RunIndexCoordinatorNowAsync()), Button("Retry Failed Index Work", async (_, _) => await RetryFailedIndexWorkAsync()), Button("Rebuild Search Index", async (_, _) => await RequestFullIndexRebuildAsync())),
            Row(Button("Save Schedule", (_, _) => SaveCurrentProjectFromUi()), Button("Run Due Schedules Now", async (_, _) => await RunDueSchedulesAsync())),
            Row(Button("Scheduled Tasks", (_, _) => _backgroundHost?.ShowScheduledTasks()), Button("Background Settings", async (_, _) => await ConfigureBackgroundAsync()))
        }));
        return root;
    }

    /// <summary>
    /// Builds the log tab: an action row above two framed text areas, run history first and then
    /// the live log.
    /// </summary>
    private Control BuildLogTab() {
        var root = new StackPanel { Spacing = 10 };
        // "Clear Screen Log" only empties _logText.Text. The run history view, the exported
        // support log and the files in the log folder are left as they are.
        root.Children.Add(Row(Button("Refresh Run History", (_, _) => RefreshRunHistoryTimeline()), Button("Export Support Log", (_, _) => ExportSupportLog()), Button("Open Log Folder", (_, _) => OpenPath(AppSupportLog.LogFolder)), Button("Clear Screen Log", (_, _) => _logText.Text = "")));
        // Both frames use the same dark background, border, corner radius and padding, so the
        // history and log panes look alike and differ only in the field they wrap.
        root.Children.Add(new Border { Background = Brush("#0C0F13"), BorderBrush = Brush("#283039"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = _runHistoryText });
        root.Children.Add(new Border { Background = Brush("#0C0F13"), BorderBrush = Brush("#283039"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = _logText });
        return root;
    }
}
