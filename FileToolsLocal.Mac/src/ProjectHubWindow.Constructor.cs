/*
 * Builds the project hub window in one pass: it picks shared services, creates every control as a
 * field, lays them out, then starts timers and background work. Each service comes from the
 * background host when one is given, otherwise from an explicit argument, otherwise it is created
 * here, so a window hosted by the app shares the host's state instead of keeping its own. Controls
 * are created before BuildShell lays them into Content, and the UpdateXxx state refreshes run
 * after that. Two switches, startStandaloneServices and whether a host exists, decide which timers
 * and services this window starts for itself.
 */
using FileToolsLocal.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Every parameter is optional. With startStandaloneServices false, the constructor still
    /// builds the full UI but skips the license note, the schedule timer start, LAN and index
    /// startup, and restoring the last project. workLeaseRoot only affects the workflow and index
    /// coordinator created here; a host's own instances are used as they are.
    /// </summary>
    public ProjectHubWindow(
        ApplicationBackgroundHost? backgroundHost = null,
        FenviTiaRegistryService? registry = null,
        SecureLanSettingsStore? lanStore = null,
        bool startStandaloneServices = true,
        string? workLeaseRoot = null)
    {
        _backgroundHost = backgroundHost;
        _startStandaloneServices = startStandaloneServices;
        _workLeaseRoot = workLeaseRoot;
        // Precedence is host registry, then the registry argument, then a new registry built with
        // an empty-string argument. Passing both a host and a registry means the argument is
        // ignored.
        _registry = backgroundHost?.Registry ?? registry ?? new FenviTiaRegistryService("");
        // The secrets store is rooted in the chosen registry's app-data folder, so it must come
        // after the registry line above.
        _secrets = new ProjectSecretsStore(_registry.AppDataFolder);
        // When there is no host, the new workflow shares the same registry instance and lease root
        // as the rest of this window.
        _workflow = backgroundHost?.Workflow
            ?? new FenviTiaWorkflowService(_registry, workLeaseRoot);
        // The locally built coordinator gets the same registry, and its options carry only the
        // lease root.
        _indexCoordinator = backgroundHost?.IndexCoordinator
            ?? new FenviTiaIndexCoordinator(_registry, new FenviTiaIndexCoordinatorOptions
            {
                WorkLeaseRoot = workLeaseRoot
            });

        Title = "LorraNor Central Brain";
        Icon = LoadWindowIcon("NewLogo2.png");
        // Defaults are set before ApplyStoredWindowGeometry runs, so saved geometry replaces them
        // rather than being overwritten by them.
        Width = 1240;
        Height = 820;
        MinWidth = 1040;
        MinHeight = 480;
        Background = Brush("#0E1013");

        // UI state is read from the same app-data folder as the secrets, and before geometry is
        // applied, because ApplyStoredWindowGeometry works from _uiState.
        _uiState = UiStateStore.Load(_registry.AppDataFolder);
        ApplyStoredWindowGeometry();

        _projectList = new ListBox { MinHeight = 220 };
        // The handler is attached while the list is still empty, so later selection changes,
        // including any made while RefreshProjectList fills it at the end of this constructor,
        // reach LoadSelectedProject.
        _projectList.SelectionChanged += (_, _) => LoadSelectedProject();
        _individualAssetsOnly = new CheckBox
        {
            Content = "Start empty and add individual assets later",
            Foreground = Brushes.White
        };
        _newNameText = TextBox("");
        _newSourceText = TextBox("");
        // Accepting Return and wrapping lets the new-project source field hold several lines of
        // text.
        _newSourceText.AcceptsReturn = true;
        _newSourceText.TextWrapping = TextWrapping.Wrap;
        _newOutputText = TextBox("");
        _projectNameText = TextBox("");
        _sourceFolderText = TextBox("");
        // The edit form's source field is multi-line in the same way, with a taller minimum so
        // several lines show without scrolling.
        _sourceFolderText.AcceptsReturn = true;
        _sourceFolderText.TextWrapping = TextWrapping.Wrap;
        _sourceFolderText.MinHeight = 82;
        _outputRootText = TextBox("");
        _projectFolderText = TextBox("");
        // Shown for reference only; the user cannot type into the project folder field.
        _projectFolderText.IsReadOnly = true;
        _connectorList = new ListBox { MinHeight = 230 };
        // Choosing a connector copies its saved values into the form fields below.
        _connectorList.SelectionChanged += (_, _) => LoadSelectedConnectorIntoUi();
        _syncCloudBeforePrepare = Check("Sync cloud sources before Prepare", true);
        _connectorNameText = TextBox("");
        _connectorNameText.PlaceholderText = "Example: Sales SharePoint, Client OneDrive, Research Drive";
        _connectorEnabled = Check("Use this connector", true);
        _connectorProviderCombo = new ComboBox
        {
            ItemsSource = new[] { "OneDrive", "SharePoint", "Google Drive" },
            SelectedItem = "OneDrive",
            MinHeight = 34
        };
        // Changing the provider re-runs UpdateConnectorFieldStates, which sets the connector
        // form's field states.
        _connectorProviderCombo.SelectionChanged += (_, _) => UpdateConnectorFieldStates();
        // Starts with the text "common", which matches the tenant placeholder shown beside it.
        _connectorTenantText = TextBox("common");
        _connectorTenantText.PlaceholderText = "Microsoft tenant ID or common";
        _connectorClientIdText = TextBox("");
        _connectorClientIdText.PlaceholderText = "OAuth app client ID";
        // Client secrets and the tokens further down use SecretTextBox rather than TextBox.
        _connectorClientSecretText = SecretTextBox("");
        _connectorClientSecretText.PlaceholderText = "Optional client secret";
        _connectorSiteHostText = TextBox("");
        _connectorSiteHostText.PlaceholderText = "contoso.sharepoint.com";
        _connectorSitePathText = TextBox("");
        _connectorSitePathText.PlaceholderText = "/sites/TeamName";
        _connectorSiteIdText = TextBox("");
        _connectorSiteIdText.PlaceholderText = "Optional: known SharePoint site ID";
        _connectorDriveIdText = TextBox("");
        _connectorDriveIdText.PlaceholderText = "Optional: known drive/document library ID";
        _connectorFolderIdText = TextBox("");
        _connectorFolderIdText.PlaceholderText = "Optional: folder/item ID";
        _connectorFolderPathText = TextBox("");
        _connectorFolderPathText.PlaceholderText = "Optional: folder path like Shared Documents/Policies";
        _connectorIncludeSubfolders = Check("Include subfolders", true);
        // The choices are plain display strings, so SelectedItem returns the label itself;
        // rewording a label changes the value read from this combo.
        _connectorPreviewSizeCombo = new ComboBox
        {
            ItemsSource = new[] { "Standard preview (2,000 files)", "Fast preview (500 files)", "Deep preview (10,000 files)" },
            SelectedItem = "Standard preview (2,000 files)",
            MinHeight = 34
        };
        _connectorPreviewDepthCombo = new ComboBox
        {
            ItemsSource = new[] { "3 folder levels", "Selected folder only", "6 folder levels", "All folders (capped)" },
            SelectedItem = "3 folder levels",
            MinHeight = 34
        };
        // Multiple plus Toggle lets each click add or remove one conversation from the selection
        // without holding a modifier key.
        _chatConversationList = new ListBox { MinHeight = 180, Height = 300, SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle };
        _chatDestination = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _chatProjectName = new TextBox { PlaceholderText = "For example: Research or Client Atlas" };
        _chatOutputFolder = new TextBox();
        _chatImportStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _chatSelectionStatus = new TextBlock();
        _chatSourceProjectList = new ListBox { Height = 330, SelectionMode = SelectionMode.Single };
        _chatProjectPlanSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // SelectedIndex 0 starts the filter on the first label, "Chats to review".
        _chatReviewFilter = new ComboBox
        {
            ItemsSource = new[] { "Chats to review", "One-off chats", "All chats" },
            SelectedIndex = 0
        };
        _chatReviewSearch = new TextBox { PlaceholderText = "Find chats by title…" };
        _chatProjectRows = new List<ChatProjectImportRow>();
        _continuityStatusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Not checked. Local verification and the check inside your AI app are separate steps."
        };
        // Keys compare ordinally, so two project keys that differ only in letter case get separate
        // status entries.
        _continuityStatusByProject = new Dictionary<string, string>(StringComparer.Ordinal);
        _cloudConnectors = new CloudConnectorService();
        // Unlike the status map above, pending sign-ins are keyed case-insensitively, so keys that
        // differ only in case refer to the same pending device-code sign-in.
        _pendingConnectorSignIns = new Dictionary<string, CloudConnectorDeviceCode>(StringComparer.OrdinalIgnoreCase);
        // The loaded connector credentials start as empty strings rather than null.
        _loadedConnectorAccessToken = "";
        _loadedConnectorRefreshToken = "";
        _loadedConnectorClientSecret = "";
        _foregroundActivityId = "";
        // Created once for the window's lifetime; the timer handler's catch filter checks this
        // source so it only ignores cancellations raised after portable sync has been told to
        // stop.
        _portableSyncStopping = new CancellationTokenSource();
        _redactionSummaryText = InfoText("Sensitive information protection status will appear here.");
        _navigationHistory = new Stack<HubLocation>();
        // The per-panel control cache and the current panel name start empty and at "overview".
        _projectPanelCache = new Dictionary<string, Control>(StringComparer.Ordinal);
        _projectPanel = "overview";
        // Keyed by the control instances themselves, so each entry belongs to one specific control
        // object.
        _projectUiBaseline = new Dictionary<Control, object?>();
        _fileList = new ListBox { MinHeight = 260 };
        _fileList.SelectionChanged += (_, _) => LoadSelectedFileMetadata();
        _assetList = new ListBox { MinHeight = 340 };
        _assetList.SelectionChanged += (_, _) => LoadSelectedAssetDetails();
        _fileSummaryText = new TextBlock { Text = "Scan a project to review file status.", Foreground = Brush("#B8C1CA"), TextWrapping = TextWrapping.Wrap };
        _assetSummaryText = new TextBlock { Text = "Scan assets to review or remove documents.", Foreground = Brush("#B8C1CA"), TextWrapping = TextWrapping.Wrap };
        _assetDetailsText = MultiText("");
        _assetDetailsText.IsReadOnly = true;
        _metadataRawText = MultiText("");
        _metadataRawText.IsReadOnly = true;
        // Starts as "{}", an empty JSON object, and uses a font list so whichever monospace font
        // the platform has is picked.
        _metadataUserText = MultiText("{}");
        _metadataUserText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");
        _documentSourceLinkText = TextBox("");
        _documentSourceLinkText.PlaceholderText = "Optional: Google Drive, SharePoint, local file link, or source system URL";
        _documentDepartmentText = TextBox("");
        _documentDepartmentText.PlaceholderText = "Example: Sales, Legal, HR";
        _documentTypeText = TextBox("");
        _documentTypeText.PlaceholderText = "Example: SOW, invoice, policy, article";
        _documentOwnerText = TextBox("");
        _documentOwnerText.PlaceholderText = "Optional: owner, contact, client, or vendor";
        // Defaults to "local", the same access level that the tag template below starts with.
        _documentAccessText = TextBox("local");
        _documentAccessText.PlaceholderText = "Example: public, internal, confidential";
        _documentSearchWordsText = MultiText("");
        _documentSearchWordsText.PlaceholderText = "Words people might ask for, one per line or comma separated";
        _documentNotesText = MultiText("");
        _documentNotesText.PlaceholderText = "Plain-English notes that should travel with this document";
        _envText = MultiText("");
        // The template lists each secret key with an empty value; PasswordChar masks the whole
        // box, key names included.
        _secretText = MultiText("EMBEDDING_API_KEY=\nPINECONE_API_KEY=\nPOSTGRES_CONNECTION_STRING=\nREDIS_CONNECTION_STRING=\nUPSTASH_REDIS_REST_URL=\nUPSTASH_REDIS_REST_TOKEN=");
        _secretText.PasswordChar = '*';
        // Each tag line starts with an empty value except the access level, which starts at local.
        _tagText = MultiText("Department: \nDocument family: \nAccess level: local\nProduct: \nVersion: \nHelpful search words: ");
        _scheduleMode = new ComboBox
        {
            ItemsSource = new[] { "Manual", "Hourly", "Daily", "Weekly", "Custom" },
            SelectedItem = "Manual",
            MinHeight = 34
        };
        // Changing the schedule mode refreshes the note text through UpdateScheduleNote.
        _scheduleMode.SelectionChanged += (_, _) => UpdateScheduleNote();
        // Standard five-field cron: minute 0, hour 8, any day of the month, any month, any
        // weekday, which means 08:00 every day.
        _cronText = TextBox("0 8 * * *");
        _scheduleNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), FontSize = 12 };
        _automaticIndexingCheck = Check("Keep the local AI search index automatically updated", true);
        _indexStatusText = new TextBlock
        {
            Text = "Automatic indexing starts after a project is selected.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#AEB8C2"),
            FontSize = 12
        };
        _mcpServerNameText = TextBox("lorranor-central-brain-project-name");
        _mcpServerNameText.PlaceholderText = "MCP server name used by Claude, Copilot, ChatGPT, OpenClaw, and Hermes";
        _chatGptTunnelIdText = TextBox("");
        _chatGptTunnelIdText.PlaceholderText = "Optional ChatGPT web tunnel ID; not needed for Desktop";
        _mcpAutoDeploySchedule = Check("Update MCP after scheduled runs when needed", true);
        _connectorAccessTokenText = SecretTextBox("");
        _connectorAccessTokenText.PlaceholderText = "Advanced: paste access token";
        _connectorRefreshTokenText = SecretTextBox("");
        _connectorRefreshTokenText.PlaceholderText = "Advanced: paste refresh token";
        _connectorStatusText = new TextBlock { Text = "Add or select a connector.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") };
        _connectorSummaryText = new TextBlock { Text = "No cloud sources connected yet.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#F2EAF0"), FontSize = 14, FontWeight = FontWeight.SemiBold };
        _connectorHealthText = MultiText("Connector health will appear after you add a cloud source.");
        _connectorHealthText.IsReadOnly = true;
        _connectorHealthText.MinHeight = 150;
        _connectorHealthText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");
        _connectorPreviewText = MultiText("Select a connector, then use Preview Inventory to see what is already synced into the local cache.");
        _connectorPreviewText.IsReadOnly = true;
        _connectorPreviewText.MinHeight = 150;
        _connectorPreviewText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");
        // Unchecked by default, and the advanced panel starts hidden. Click re-runs
        // UpdateConnectorFieldStates, the same method that provider changes call.
        _connectorAdvancedToggle = Check("Show advanced IDs and tokens", false);
        _connectorAdvancedToggle.Click += (_, _) => UpdateConnectorFieldStates();
        _connectorAdvancedPanel = new StackPanel { Spacing = 10, IsVisible = false };
        _embeddingProviderCombo = new ComboBox
        {
            ItemsSource = new[] { "Local MiniLM (airgapped)", "LorraNor Cloud", "Custom" },
            SelectedItem = "Local MiniLM (airgapped)",
            MinHeight = 34
        };
        // Picking an embedding provider refreshes the related fields through
        // UpdateEmbeddingProviderUi.
        _embeddingProviderCombo.SelectionChanged += (_, _) => UpdateEmbeddingProviderUi();
        _embeddingUrlText = TextBox("");
        _embeddingUrlText.PlaceholderText = "https://your-embedding-service";
        _ocrModeCombo = new ComboBox
        {
            ItemsSource = new[] { "Auto-detect scans and photos", "Off", "Force OCR" },
            SelectedItem = "Auto-detect scans and photos",
            MinHeight = 34
        };
        _ocrLanguageText = TextBox("eng");
        _ocrLanguageText.PlaceholderText = "eng";
        _ocrDpiText = TextBox("300");
        _ocrDpiText.PlaceholderText = "300";
        // The OCR runtime status is computed once, at construction, from
        // BuildOcrRuntimeStatusText.
        _ocrRuntimeText = new TextBlock { Text = BuildOcrRuntimeStatusText(), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") };
        // The three step boxes and the local target start checked; every external target starts
        // unchecked.
        _stepPrepare = Check("1. Prepare your files", true);
        _stepChunk = Check("2. Make them searchable", true);
        _stepPublish = Check("3. Save locally for your AI", true);
        _targetLocal = Check("Save locally for your AI", true);
        _targetPinecone = Check("Pinecone", false);
        _targetPgVector = Check("Postgres pgvector", false);
        _targetPgJsonb = Check("Postgres JSONB", false);
        _targetRedis = Check("Redis structured retrieval", false);
        // Click is raised by user interaction, not by setting IsChecked in code, so code that
        // changes these boxes must call UpdatePublishFieldStates itself.
        _targetLocal.Click += (_, _) => UpdatePublishFieldStates();
        _targetPinecone.Click += (_, _) => UpdatePublishFieldStates();
        _targetPgVector.Click += (_, _) => UpdatePublishFieldStates();
        _targetPgJsonb.Click += (_, _) => UpdatePublishFieldStates();
        _targetRedis.Click += (_, _) => UpdatePublishFieldStates();
        _localVectorFolderText = TextBox("");
        _pineconeHostText = TextBox("");
        _pineconeNamespaceText = TextBox("");
        _pineconeApiKeyText = SecretTextBox("");
        _postgresSchemaText = TextBox("public");
        _postgresVectorTableText = TextBox("central_brain_vectors");
        _postgresJsonbTableText = TextBox("central_brain_documents");
        _redisModeCombo = new ComboBox
        {
            ItemsSource = new[] { "Upstash REST", "Redis connection string" },
            SelectedItem = "Upstash REST",
            MinHeight = 34
        };
        // Switching between REST and connection-string mode re-runs UpdatePublishFieldStates, the
        // same refresh the target checkboxes use.
        _redisModeCombo.SelectionChanged += (_, _) => UpdatePublishFieldStates();
        _redisConnectionText = SecretTextBox("");
        _redisRestUrlText = SecretTextBox("");
        _redisRestTokenText = SecretTextBox("");
        _redisPrefixText = TextBox("fenvitia");
        _statusText = new TextBlock { Text = "Ready", Foreground = Brush("#D7DEE6"), VerticalAlignment = VerticalAlignment.Center };
        _offlineLicenseText = new TextBlock
        {
            Foreground = Brush("#D9B24C"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            IsVisible = false
        };
        _progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        // The null-conditional makes a click a no-op when no operation has set _cancellation. The
        // button starts disabled and hidden until a run shows it.
        _cancelButton = Button("Cancel", (_, _) => _cancellation?.Cancel());
        _cancelButton.MinWidth = 0;
        _cancelButton.IsEnabled = false;
        _cancelButton.IsVisible = false;
        ToolTip.SetTip(_cancelButton, "Cancel the current running operation (Esc).");
        _errorBannerText = new TextBlock { Foreground = Brush("#F6DADA"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // Built after _errorBannerText is assigned, so that text block exists when the banner is
        // built.
        _errorBanner = BuildErrorBanner();
        _logText = MultiText("");
        _logText.IsReadOnly = true;
        _logText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");
        _memoryEnabledCheck = Check("Let AI assistants save notes to this project (memory_checkpoint / memory_recall via MCP)", true);
        _memoryStatusText = new TextBlock { Text = "Select a project to view its memory.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), FontSize = 12 };
        _memoryResumeText = new SelectableTextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6"), FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace"), FontSize = 12 };
        _memorySearchText = TextBox("");
        _memorySearchText.PlaceholderText = "Search saved notes (text, tags, type, client)";
        // Only Enter starts a search; other keys pass through to the text box.
        _memorySearchText.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled before the await, so the key event is finished synchronously and
                // no other handler sees the key.
                e.Handled = true;
                await SearchMemoryNotesAsync();
            }
        };
        _memoryListCaption = new TextBlock { Text = "Newest notes", FontSize = 12, Foreground = Brush("#AEB8C2") };
        _memoryNotesPanel = new StackPanel { Spacing = 6 };
        // Hidden by default. Its button opens the project's "settings" panel, where the memory
        // switch is found.
        _memoryDisabledNotice = new Border
        {
            Background = Brush("#1B1320"),
            BorderBrush = Brush("#8E2B66"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            IsVisible = false,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    InfoText("AI memory is turned off for this project. Assistants cannot save new notes or update the brief until it is enabled; existing notes stay readable."),
                    Button("Enable in Project Settings", async (_, _) => await NavigateAsync(HubRoute.Project, "settings", true))
                }
            }
        };
        // Default texts for MCP and health status before any project is loaded.
        _mcpStatusText = new TextBlock { Text = "MCP has not been deployed for this project yet.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA") };
        _healthSummaryText = new TextBlock { Text = "Select a project to see readiness, file status, and MCP connection health.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#F2EAF0"), FontSize = 15, FontWeight = FontWeight.SemiBold };
        _healthDetailsText = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B8C1CA"), FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace") };
        // The header, the panel and the run view each get their own copy of these buttons, because
        // a control can have only one parent. All copies call the same async methods.
        _headerConnectClaudeMcpButton = PrimaryButton("Add MCP To Claude", async (_, _) => await ConnectClaudeMcpAsync());
        _headerRemoveClaudeMcpButton = DangerButton("Remove MCP From Claude", async (_, _) => await RemoveClaudeMcpAsync());
        _connectClaudeMcpButton = PrimaryButton("Add To Claude", async (_, _) => await ConnectClaudeMcpAsync());
        _removeClaudeMcpButton = DangerButton("Remove From Claude", async (_, _) => await RemoveClaudeMcpAsync());
        _connectCopilotMcpButton = PrimaryButton("Add To Copilot", async (_, _) => await ConnectCopilotMcpAsync());
        _removeCopilotMcpButton = DangerButton("Remove From Copilot", async (_, _) => await RemoveCopilotMcpAsync());
        _connectChatGptMcpButton = PrimaryButton("Add To ChatGPT Desktop", async (_, _) => await ConnectChatGptMcpAsync());
        _removeChatGptMcpButton = DangerButton("Remove From ChatGPT Desktop", async (_, _) => await RemoveChatGptMcpAsync());
        _connectOpenClawMcpButton = PrimaryButton("Add To OpenClaw", async (_, _) => await ConnectOpenClawMcpAsync());
        _removeOpenClawMcpButton = DangerButton("Remove From OpenClaw", async (_, _) => await RemoveOpenClawMcpAsync());
        _connectHermesMcpButton = PrimaryButton("Add To Hermes", async (_, _) => await ConnectHermesMcpAsync());
        _removeHermesMcpButton = DangerButton("Remove From Hermes", async (_, _) => await RemoveHermesMcpAsync());
        // With no current project or no recorded config path, an empty string is passed to
        // OpenFileOrFolder.
        _openMcpConfigButton = Button("Open MCP Config", (_, _) => OpenFileOrFolder(_currentProject?.Mcp.LastConfigPath ?? ""));
        // The run-view copies of the same buttons call the same methods as the copies above.
        _runConnectClaudeMcpButton = PrimaryButton("Add To Claude", async (_, _) => await ConnectClaudeMcpAsync());
        _runRemoveClaudeMcpButton = DangerButton("Remove From Claude", async (_, _) => await RemoveClaudeMcpAsync());
        _runConnectCopilotMcpButton = PrimaryButton("Add To Copilot", async (_, _) => await ConnectCopilotMcpAsync());
        _runRemoveCopilotMcpButton = DangerButton("Remove From Copilot", async (_, _) => await RemoveCopilotMcpAsync());
        _runConnectChatGptMcpButton = PrimaryButton("Add To ChatGPT Desktop", async (_, _) => await ConnectChatGptMcpAsync());
        _runRemoveChatGptMcpButton = DangerButton("Remove From ChatGPT Desktop", async (_, _) => await RemoveChatGptMcpAsync());
        _runConnectOpenClawMcpButton = PrimaryButton("Add To OpenClaw", async (_, _) => await ConnectOpenClawMcpAsync());
        _runRemoveOpenClawMcpButton = DangerButton("Remove From OpenClaw", async (_, _) => await RemoveOpenClawMcpAsync());
        _runConnectHermesMcpButton = PrimaryButton("Add To Hermes", async (_, _) => await ConnectHermesMcpAsync());
        _runRemoveHermesMcpButton = DangerButton("Remove From Hermes", async (_, _) => await RemoveHermesMcpAsync());
        _runOpenMcpConfigButton = Button("Open MCP Config", (_, _) => OpenFileOrFolder(_currentProject?.Mcp.LastConfigPath ?? ""));
        _runOcrSuggestionText = new TextBlock { Text = "OCR check: select or scan a project to see scanned PDFs and photos that may need OCR.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#F1C97A"), FontWeight = FontWeight.SemiBold };
        // Runs only after every MCP button field above is assigned, and sets their states for the
        // no-project case.
        UpdateMcpButtonStates(null);
        _runHistoryText = MultiText("Select a project to view run history.");
        _runHistoryText.IsReadOnly = true;
        _runHistoryText.MinHeight = 180;
        _runHistoryText.FontFamily = new FontFamily("Consolas, Menlo, Monaco, monospace");

        // Without a host, this window creates its own coordinator and passes a callback that
        // returns this window, plus the registry and the optional lanStore.
        _lanSharing = backgroundHost?.LanSharing ?? new LanSharingCoordinator(() => this, _registry, lanStore);
        // The lambda reads _currentProject each time it is called, so the coordinator follows
        // later project changes without being reassigned.
        _lanSharing.CurrentProjectProvider = () => _currentProject;

        // Layout happens only after every control field exists, so BuildShell can place any of
        // them.
        Content = BuildShell();
        RegisterKeyboardShortcuts();
        if (_startStandaloneServices)
        {
            RefreshOfflineLicenseNote();
        }
        // The timer is always created but only started in standalone mode, so a hosted window
        // never runs scheduled work itself.
        _scheduleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        // Each minute the tick refreshes the license note, runs due schedules, then syncs portable
        // projects, in that order; a failure in an earlier step skips the later ones for that
        // tick.
        _scheduleTimer.Tick += async (_, _) =>
        {
            // Catching here keeps exceptions from leaving the async tick handler, so one failed
            // tick does not stop later ticks.
            try
            {
                RefreshOfflineLicenseNote();
                await RunDueSchedulesAsync();
                await SyncPortableProjectsAsync();
            }
            catch (OperationCanceledException) when (_portableSyncStopping.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Any other error, including a cancellation raised while the stop token is not
                // set, is written to the support log and shown in the window log.
                AppSupportLog.Error("Scheduled project check failed.", exception);
                AppendLog($"Scheduled check needs attention: {exception.Message}");
            }
        };
        if (_startStandaloneServices)
        {
            _scheduleTimer.Start();
        }
        // These calls come after BuildShell, so the list and field states are filled in on
        // controls that are already laid out.
        RefreshProjectList();
        UpdateScheduleNote();
        UpdatePublishFieldStates();
        UpdateConnectorFieldStates();
        // With a host, LAN sharing comes from the host; only a standalone window with no host
        // starts its own. The call is not awaited.
        if (_backgroundHost is null && _startStandaloneServices)
        {
            StartLanSharingAsync();
        }

        // The subscription is made even when the coordinator comes from the host, so index status
        // changes reach this window in both cases.
        _indexCoordinator.StatusChanged += IndexCoordinatorStatusChanged;
        if (_backgroundHost is null && _startStandaloneServices)
        {
            // As with LAN sharing, only a window with no host starts the coordinator, and the call
            // is not awaited.
            StartIndexCoordinatorAsync();
        }

        if (_startStandaloneServices)
        {
            // Restoring the last project is left out when standalone services are off, so such a
            // window opens with no project selected.
            RestoreLastProjectAsync();
        }
    }
}
