/*
 * Adds individual files or folders to the current project's assets, undoes the last asset change,
 * opens a managed project copy and builds a provenance text for a selected asset. Adding runs in
 * three stages: a picker gathers local paths, the workflow previews them as candidates, and a
 * review dialog returns the decisions that are committed inside RunWithProjectAsync. Each await
 * can let the user switch projects, so the project seen at the start is captured and checked again
 * after every pause. The methods share _currentProject, _isBusy, _workflow and _indexCoordinator.
 * After commit or undo, the index coordinator and the file status list are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FileToolsLocal.Core;
using ListBox = Avalonia.Controls.ListBox;
using Path = System.IO.Path;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private readonly CheckBox _individualAssetsOnly;
    private Control _chatImportScreen;
    private StackPanel _chatImportForm;
    private readonly ListBox _chatConversationList;
    private readonly ComboBox _chatDestination;
    private readonly TextBox _chatProjectName;
    private readonly TextBox _chatOutputFolder;
    private readonly TextBlock _chatImportStatus;
    private readonly TextBlock _chatSelectionStatus;
    private Button _chatImportButton;
    private Button _chatOpenProjectButton;
    private FenviTiaProject _lastChatImportProject;
    private bool _chatImportWorking;
    private ChatArchivePreview _chatArchivePreview;
    private readonly ListBox _chatSourceProjectList;
    private readonly TextBlock _chatProjectPlanSummary;
    private readonly ComboBox _chatReviewFilter;
    private readonly TextBox _chatReviewSearch;
    private Control _chatProjectStep;
    private Button _chatImportProjectsButton;
    private Expander _chatManualReview;
    /// <summary>
    /// Rows shown in the chat project import step, kept in a list that is created once with the
    /// window.
    /// </summary>
    private readonly List<ChatProjectImportRow> _chatProjectRows = new List<ChatProjectImportRow>();
    private const string OpenAiTunnelSettingsUrl = "https://platform.openai.com/settings/organization/tunnels";
    private const string ChatGptPluginsUrl = "https://chatgpt.com/plugins";
    private readonly TextBlock _continuityStatusText;
    /// <summary>
    /// Keys compare case-insensitively, so two project keys that differ only in letter case map to
    /// one status entry.
    /// </summary>
    private readonly Dictionary<string, string> _continuityStatusByProject =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly FenviTiaRegistryService _registry;
    private readonly ApplicationBackgroundHost _backgroundHost;
    private readonly ProjectSecretsStore _secrets;
    private readonly bool _startStandaloneServices;
    private readonly FenviTiaWorkflowService _workflow;
    private readonly FenviTiaIndexCoordinator _indexCoordinator;
    private readonly LanSharingCoordinator _lanSharing;
    private readonly CloudConnectorService _cloudConnectors;
    private readonly DispatcherTimer _scheduleTimer;
    /// <summary>
    /// Device-code sign-ins still waiting to finish, keyed case-insensitively like the continuity
    /// status map.
    /// </summary>
    private readonly Dictionary<string, CloudConnectorDeviceCode>
        _pendingConnectorSignIns =
            new(StringComparer.OrdinalIgnoreCase);
    private readonly ListBox _projectList;
    private readonly TextBox _newNameText;
    private readonly TextBox _newSourceText;
    private readonly TextBox _newOutputText;
    private readonly TextBox _projectNameText;
    private readonly TextBox _sourceFolderText;
    private readonly TextBox _outputRootText;
    private readonly TextBox _projectFolderText;
    private readonly ListBox _connectorList;
    private readonly CheckBox _syncCloudBeforePrepare;
    private readonly TextBox _connectorNameText;
    private readonly CheckBox _connectorEnabled;
    private readonly ComboBox _connectorProviderCombo;
    private readonly TextBox _connectorTenantText;
    private readonly TextBox _connectorClientIdText;
    private readonly TextBox _connectorClientSecretText;
    private readonly TextBox _connectorSiteHostText;
    private readonly TextBox _connectorSitePathText;
    private readonly TextBox _connectorSiteIdText;
    private readonly TextBox _connectorDriveIdText;
    private readonly TextBox _connectorFolderIdText;
    private readonly TextBox _connectorFolderPathText;
    private readonly CheckBox _connectorIncludeSubfolders;
    private readonly ComboBox _connectorPreviewSizeCombo;
    private readonly ComboBox _connectorPreviewDepthCombo;
    private readonly TextBox _connectorAccessTokenText;
    private readonly TextBox _connectorRefreshTokenText;
    private readonly TextBlock _connectorStatusText;
    private readonly TextBlock _connectorSummaryText;
    private readonly TextBox _connectorHealthText;
    private readonly TextBox _connectorPreviewText;
    private readonly CheckBox _connectorAdvancedToggle;
    private readonly StackPanel _connectorAdvancedPanel;
    private readonly ComboBox _embeddingProviderCombo;
    private readonly TextBox _embeddingUrlText;
    private readonly ComboBox _ocrModeCombo;
    private readonly TextBox _ocrLanguageText;
    private readonly TextBox _ocrDpiText;
    private readonly TextBlock _ocrRuntimeText;
    private readonly CheckBox _stepPrepare;
    private readonly CheckBox _stepChunk;
    private readonly CheckBox _stepPublish;
    private readonly CheckBox _targetLocal;
    private readonly CheckBox _targetPinecone;
    private readonly CheckBox _targetPgVector;
    private readonly CheckBox _targetPgJsonb;
    private readonly CheckBox _targetRedis;
    private readonly TextBox _localVectorFolderText;
    private readonly TextBox _pineconeHostText;
    private readonly TextBox _pineconeNamespaceText;
    private readonly TextBox _pineconeApiKeyText;
    private readonly TextBox _postgresSchemaText;
    private readonly TextBox _postgresVectorTableText;
    private readonly TextBox _postgresJsonbTableText;
    private readonly ComboBox _redisModeCombo;
    private readonly TextBox _redisConnectionText;
    private readonly TextBox _redisRestUrlText;
    private readonly TextBox _redisRestTokenText;
    private readonly TextBox _redisPrefixText;
    private readonly ListBox _fileList;
    private readonly ListBox _assetList;
    private readonly TextBlock _fileSummaryText;
    private readonly TextBlock _assetSummaryText;
    private readonly TextBox _assetDetailsText;
    private readonly TextBox _metadataRawText;
    private readonly TextBox _metadataUserText;

    private readonly TextBox _documentSourceLinkText;
    private readonly TextBox _documentDepartmentText;
    private readonly TextBox _documentTypeText;
    private readonly TextBox _documentOwnerText;
    private readonly TextBox _documentAccessText;
    private readonly TextBox _documentSearchWordsText;
    private readonly TextBox _documentNotesText;
    private readonly TextBox _envText;
    private readonly TextBox _secretText;
    private readonly TextBox _tagText;
    private readonly ComboBox _scheduleMode;
    private readonly TextBox _cronText;
    private readonly TextBlock _scheduleNote;
    private readonly CheckBox _automaticIndexingCheck;
    private readonly TextBlock _indexStatusText;
    private readonly TextBox _mcpServerNameText;
    private readonly TextBox _chatGptTunnelIdText;
    private readonly CheckBox _mcpAutoDeploySchedule;
    private readonly TextBlock _mcpStatusText;
    private readonly TextBlock _healthSummaryText;
    private readonly TextBlock _healthDetailsText;
    private readonly Button _headerConnectClaudeMcpButton;
    private readonly Button _headerRemoveClaudeMcpButton;
    private readonly Button _connectClaudeMcpButton;
    private readonly Button _removeClaudeMcpButton;
    private readonly Button _connectCopilotMcpButton;
    private readonly Button _removeCopilotMcpButton;
    private readonly Button _connectChatGptMcpButton;
    private readonly Button _removeChatGptMcpButton;
    private readonly Button _connectOpenClawMcpButton;
    private readonly Button _removeOpenClawMcpButton;
    private readonly Button _connectHermesMcpButton;
    private readonly Button _removeHermesMcpButton;
    private readonly Button _openMcpConfigButton;
    private readonly Button _runConnectClaudeMcpButton;
    private readonly Button _runRemoveClaudeMcpButton;
    private readonly Button _runConnectCopilotMcpButton;
    private readonly Button _runRemoveCopilotMcpButton;
    private readonly Button _runConnectChatGptMcpButton;
    private readonly Button _runRemoveChatGptMcpButton;
    private readonly Button _runConnectOpenClawMcpButton;
    private readonly Button _runRemoveOpenClawMcpButton;
    private readonly Button _runConnectHermesMcpButton;
    private readonly Button _runRemoveHermesMcpButton;
    private readonly Button _runOpenMcpConfigButton;
    private readonly TextBlock _runOcrSuggestionText;
    private readonly TextBox _runHistoryText;
    private readonly TextBox _logText;
    private readonly CheckBox _memoryEnabledCheck;
    private readonly TextBlock _memoryStatusText;
    private readonly SelectableTextBlock _memoryResumeText;
    private readonly TextBox _memorySearchText;
    private readonly TextBlock _memoryListCaption;
    private readonly StackPanel _memoryNotesPanel;
    private readonly Border _memoryDisabledNotice;
    private readonly TextBlock _statusText;
    private readonly TextBlock _offlineLicenseText;
    private readonly ProgressBar _progressBar;
    private readonly Button _cancelButton;
    private readonly TextBlock _errorBannerText;
    private readonly Border _errorBanner;
    private FenviTiaProject _currentProject;
    /// <summary>
    /// Replaced for each cancellable run; _cancelButton is the control that cancels it.
    /// </summary>
    private CancellationTokenSource _cancellation;
    /// <summary>
    /// While true, AddIndividualAssetsAsync refuses to start, and its finally block leaves the
    /// status text alone so the running work keeps its message.
    /// </summary>
    private bool _isBusy;
    private bool _isCheckingForWindowsUpdates;
    private bool _scheduleSkipLogged;
    private bool _isRunningSchedules;
    private string _scheduledRunProjectId;
    private bool _offlineLicenseResolved;
    private DateTime? _offlineLicenseVerifiedUtc;
    private readonly UiState _uiState;
    private readonly string _workLeaseRoot;
    private string _loadedConnectorAccessToken;
    private string _loadedConnectorRefreshToken;
    private string _loadedConnectorClientSecret;
    private bool _projectMutationLeaseHeld;
    private bool _projectRunSettingsSaved;
    private bool _deferIndexCoordinatorRefresh;
    private string _foregroundActivityId;
    private bool _closeAfterProjectWork;
    private int _devicesJobsTabIndex;
    private string _focusedAccessDeviceId;
    private bool _deactivationDialogOpen;
    private bool _portableDialogOpen;
    /// <summary>
    /// Created once with the window and never replaced, so one cancellation stops portable sync for
    /// the rest of the window's life.
    /// </summary>
    private readonly CancellationTokenSource _portableSyncStopping = new();
    private bool _portableSyncBusy;
    private AssetQuickAddController _localQuickAddController;
    private readonly TextBlock _redactionSummaryText;
    private TextBlock _redactionSettingsSummaryText;
    /// <summary>
    /// Earlier hub locations, pushed on navigation so _backButton can pop them in reverse order.
    /// </summary>
    private readonly Stack<HubLocation> _navigationHistory = new();
    /// <summary>
    /// Built project panels cached by panel name with case-insensitive keys, so a panel is reused
    /// rather than built again.
    /// </summary>
    private readonly Dictionary<string, Control> _projectPanelCache =
        new(StringComparer.OrdinalIgnoreCase);
    private ContentControl _navigationHost;
    private ContentControl _navigationRailHost;
    private ContentControl _projectDetailHost;
    private Button _backButton;
    private TextBlock _projectTitle;
    private TextBlock _homeProjectCount;
    private TextBlock _homeStatus;
    private int _homePage;
    /// <summary>
    /// The hub opens on the Home route, with "Search" as the first project panel.
    /// </summary>
    private HubRoute _route = HubRoute.Home;
    private string _projectPanel = "Search";
    private bool _projectUiDirty;
    /// <summary>
    /// Snapshot of each tracked control's value, used to judge whether the project UI has unsaved
    /// edits.
    /// </summary>
    private readonly Dictionary<Control, object> _projectUiBaseline = new();
    private ComboBox _newOcrModeCombo;
    private ComboBox _newOcrQualityCombo;
    private Button _newProjectCreateButton;
    private Control _newProjectScreen;
    private bool _isCreatingProject;
    /// <summary>
    /// Runs pick, preview, review and commit for one selection kind. File picks allow several
    /// files; both folder kinds allow one folder. Any exception along the way is logged and shown
    /// in a notice rather than thrown.
    /// </summary>
    private async Task AddIndividualAssetsAsync(ProjectAssetSelectionKind kind)
    {
        // Does nothing while another run is busy or when no project is open, so a pick cannot
        // overlap a running job.
        if (_isBusy || _currentProject == null)
        {
            return;
        }
        // Captured before the first await; the later ProjectChangedWhileConfirming checks compare
        // against it, and the method stops when a check reports true.
        var promptedProject = _currentProject;
        try
        {
            var paths = new List<string>();
            if (kind == ProjectAssetSelectionKind.File)
            {
                IReadOnlyList<IStorageFile> files =
                    await StorageProvider.OpenFilePickerAsync(
                        new FilePickerOpenOptions
                        {
                            Title = "Choose assets to add to " +
                                promptedProject.Name,
                            AllowMultiple = true
                        });
                // TryGetLocalPath gives null for items without a local file path, and
                // OfType<string> drops those nulls, so only usable paths remain.
                paths.AddRange(files.Select(
                    file => file.TryGetLocalPath()).OfType<string>());
            }
            else
            {
                // The dialog title depends on the kind: FolderWatch asks for a folder to watch,
                // while any other folder kind adds the folder's current files once.
                IReadOnlyList<IStorageFolder> folders =
                    await StorageProvider.OpenFolderPickerAsync(
                        new FolderPickerOpenOptions
                        {
                            Title = kind == ProjectAssetSelectionKind.FolderWatch
                                ? "Choose a folder to watch"
                                : "Add this folder's current files once",
                            AllowMultiple = false
                        });
                paths.AddRange(folders.Select(
                    folder => folder.TryGetLocalPath()).OfType<string>());
            }
            // A cancelled picker yields no paths, so the method returns here, and the finally
            // block sets the status back to Ready.
            if (paths.Count == 0 || ProjectChangedWhileConfirming(promptedProject))
            {
                return;
            }
            SetBusyStatus("Checking selected assets");
            // Every chosen path becomes its own selection carrying the same kind, so a folder pick
            // yields one selection.
            var selections = paths.Select(path => new ProjectAssetSelection
            {
                SourcePath = path,
                Kind = kind
            }).ToList();
            // Preview runs on the thread pool to keep the window responsive, and it takes no
            // cancellation token.
            List<ProjectAssetCandidate> candidates = await Task.Run(
                () => _workflow.PreviewAssetsAsync(
                    promptedProject, selections));
            if (ProjectChangedWhileConfirming(promptedProject))
            {
                return;
            }
            // A null decision means the dialog was dismissed, and nothing is committed.
            AssetBatchReviewDecision review =
                await ReviewIndividualAssetsAsync(
                    promptedProject, candidates, kind, paths);
            if (review == null || ProjectChangedWhileConfirming(promptedProject))
            {
                return;
            }
            // The commit runs inside RunWithProjectAsync, which passes in the project and a
            // cancellation token; the middle argument is not used here.
            await RunWithProjectAsync(async (project, _, token) =>
            {
                // If the run hands over a project other than the one the user reviewed, the commit
                // is skipped, so decisions never land in the wrong project.
                if (project.ProjectId != promptedProject.ProjectId)
                {
                    return;
                }
                // Both the reviewed decisions and the watch requests from the dialog are
                // committed, and the token is passed to the workflow and to Task.Run.
                var batch = await Task.Run(
                    () => _workflow.CommitAssetsAsync(
                        project, review.Decisions, token, review.Watches), token);
                // Outcomes fall into three exclusive counts. For example, with five outcomes
                // (three succeeded with a non-Skip action, one succeeded as Skip, one failed), the
                // log reads "3 accepted, 1 skipped, 1 failed". A failed outcome counts as failed
                // whatever its action.
                var accepted = batch.Outcomes.Count(
                    outcome => outcome.Succeeded &&
                        outcome.Action != ProjectAssetAction.Skip);
                var unchanged = batch.Outcomes.Count(
                    outcome => outcome.Succeeded &&
                        outcome.Action == ProjectAssetAction.Skip);
                var failed = batch.Outcomes.Count(outcome => !outcome.Succeeded);
                AppendLog(
                    $"Asset changes: {accepted} accepted, {unchanged} skipped, " +
                    $"{failed} failed. Search updates are queued.");
                // Each failure gets its own log line with only the file name, so the error text
                // stays readable.
                foreach (var outcome in batch.Outcomes.Where(outcome =>
                    !outcome.Succeeded))
                {
                    AppendLog(Path.GetFileName(outcome.SourcePath) + ": " +
                        outcome.Error);
                }
                // Refreshing runs after the commit so the index and the file list pick up the new
                // assets; the log already tells the user that search updates are queued.
                _indexCoordinator.RefreshProjects();
                RefreshFileStatus(false);
                // The notice appears only when something failed. It repeats the same name and
                // error lines that were just logged.
                if (failed > 0)
                {
                    await ShowNoticeAsync(
                        "Some assets need attention",
                        string.Join(Environment.NewLine,
                            batch.Outcomes.Where(outcome => !outcome.Succeeded)
                                .Select(outcome =>
                                    Path.GetFileName(outcome.SourcePath) +
                                    ": " + outcome.Error)));
                }
            }, true);
        }
        catch (Exception ex)
        {
            // Catches errors from the pickers, the preview, the dialog and the commit alike.
            AppendLog("Assets were not added: " + ex.Message);
            await ShowNoticeAsync("Assets need attention", ex.Message);
        }
        finally
        {
            // Resets the status only when no run is active. That covers the busy text set before
            // preview, after a dismissed review or an error.
            if (!_isBusy)
            {
                SetStatus("Ready");
            }
        }
    }

    /// <summary>
    /// Forwards to the review dialog with this window as owner. Its result is null when the user
    /// gives no decisions.
    /// </summary>
    private Task<AssetBatchReviewDecision>
        ReviewIndividualAssetsAsync(
            FenviTiaProject project,
            List<ProjectAssetCandidate> candidates,
            ProjectAssetSelectionKind kind,
            List<string> selectedPaths)
    {
        return AssetBatchReviewDialog.ShowAsync(
            project, candidates, kind, selectedPaths, this);
    }

    /// <summary>
    /// Undoes the most recent asset change of the project given by RunWithProjectAsync. It then
    /// logs the operation result and refreshes the index and file status, as the add path does.
    /// </summary>
    private async Task UndoIndividualAssetsAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            var result = await Task.Run(
                () => _workflow.UndoAssetsAsync(project, null, token), token);
            AppendLog("Last asset change undone. Search updates are queued. " +
                "Operation: " + result);
            _indexCoordinator.RefreshProjects();
            RefreshFileStatus(false);
        }, true);
    }

    /// <summary>
    /// Opens the stored project copy of the selected asset or file. All failures are written to the
    /// log only, with no notice dialog.
    /// </summary>
    private void OpenSelectedProjectCopy()
    {
        // The property pattern binds the selection to state only when it is non-null; with no
        // project or no selection the method returns quietly.
        if (_currentProject == null ||
            GetSelectedAssetOrFile() is not { } state)
        {
            return;
        }
        try
        {
            // A fresh service is built over the project folder on each call, so lookups read the
            // project's current asset records.
            var service = new ProjectAssetService(_currentProject.ProjectFolder);
            var asset = service.FindBySourcePath(state.SourcePath);
            // No matching record means the entry is read from its original location, so there is
            // no managed copy to open.
            if (asset == null)
            {
                AppendLog("This asset uses its original source. No managed " +
                    "project copy is stored.");
                return;
            }
            // The active content path comes first; the processing path is used only when the
            // active one is null.
            OpenFileOrFolder(
                service.GetActiveContentPath(asset) ??
                service.GetProcessingPath(asset));
        }
        catch (Exception ex)
        {
            AppendLog("Project copy could not be opened: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns a short provenance block for the asset behind a file state, or an empty string when
    /// no project is open or the path is not a managed asset. A lookup or formatting error returns
    /// a one-line message instead of throwing.
    /// </summary>
    private string BuildIndividualAssetProvenance(
        ProjectFileState state)
    {
        if (_currentProject == null)
        {
            return "";
        }
        try
        {
            var asset = new ProjectAssetService(
                _currentProject.ProjectFolder).FindBySourcePath(state.SourcePath);
            if (asset == null)
            {
                return "";
            }
            // Single throws when no revision, or more than one, matches the current id; the catch
            // below turns that into the "details unavailable" line.
            var current = asset.Revisions.Single(revision =>
                revision.Id == asset.CurrentRevisionId);
            var builder = new StringBuilder();
            builder.AppendLine("Project asset: " + asset.Id);
            // ManagedCopy means the project keeps its own copy; any other mode tracks the original
            // and keeps a snapshot.
            builder.AppendLine(asset.StorageMode ==
                ProjectAssetStorageMode.ManagedCopy
                    ? "Stored copy in project"
                    : "Tracking original; project snapshot retained");
            // The stored UTC time is shown in local time with the general short date and time
            // format.
            builder.AppendLine("Added from " + asset.DeviceName + " · " +
                asset.AddedUtc.ToLocalTime().ToString("g"));
            builder.AppendLine("Current version source: " + current.SourcePath);
            builder.AppendLine("Version status: " + current.Status);
            if (asset.SourceUnavailable)
            {
                builder.AppendLine("Original source unavailable. The last " +
                    "project snapshot is retained.");
            }
            // A pending update is reported only when an active revision exists and is not the
            // current one; a null active id adds no line.
            if (asset.ActiveRevisionId != null &&
                asset.ActiveRevisionId != asset.CurrentRevisionId)
            {
                builder.AppendLine("Search continues using the last " +
                    "successful version while this update is pending.");
            }
            // The built text ends with a blank line, and the error text also ends with a newline,
            // so any non-empty result is newline-terminated.
            builder.AppendLine();
            return builder.ToString();
        }
        catch (Exception ex)
        {
            return "Asset details unavailable: " + ex.Message +
                Environment.NewLine;
        }
    }
}
