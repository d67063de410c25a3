/*
 * Saves the project settings form back to the registry and builds the file-status and health views
 * for the selected project. The save reloads the project file, overwrites only the fields shown in
 * the form, rewrites the secret store and schedule, then refreshes the project list, navigation
 * state and index coordinator. The Prepare, OCR-suggested and scan actions run through
 * RunWithProjectAsync and end by reloading file status. RefreshFileStatus can call the save first
 * and then feeds one list of file states to the lists, summaries, OCR suggestion and health
 * dashboard. The health dashboard turns folder, file, index, OCR and MCP checks into a readiness
 * summary with an attention count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Returns true when the form was written to disk, or when a run that holds the mutation lease
    /// has already saved its settings. Returns false when there is no project, the lease cannot be
    /// taken or any step throws. Errors are logged and shown in a banner, never rethrown.
    /// </summary>
    private bool SaveCurrentProjectFromUi()
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return false;
        }

        if (_projectMutationLeaseHeld && _projectRunSettingsSaved)
            return true;

        // projectLease is non-null only when this call took the lease itself, so the finally block
        // releases only a lease it owns.
        IDisposable? projectLease = null;
        var savedProjectJson = false;
        try
        {
            if (!_projectMutationLeaseHeld)
            {
                // The async lease attempt is awaited synchronously, so the UI thread waits here
                // until it finishes; a null result means another worker holds the project.
                projectLease = FenviTiaProjectWorkLock.TryAcquireAsync(
                        _currentProject,
                        leaseRoot: _workLeaseRoot).GetAwaiter().GetResult();
                if (projectLease == null)
                {
                    AppendLog("This project is being updated in the background. Your edits are still here. Wait for it to finish, then save again.");
                    ShowErrorBanner("This project is being updated in the background. Your edits are still here. Wait for it to finish, then save again.", "Project needs attention");
                    return false;
                }
            }

            // Reload the exact file last known to the host before applying only
            // the fields visible in this form.  This keeps unrelated settings and
            // manual edits that happened after the app started loading the file.
            _currentProject = _registry.LoadProject(_registry.GetProjectFilePath(_currentProject));

            // The stored name is kept only when the text box returns null; a box of spaces trims
            // to an empty name.
            _currentProject.Name = _projectNameText.Text?.Trim() ?? _currentProject.Name;
            var sourceFolders = ParseSourceFolderLines(_sourceFolderText.Text);
            // A form with no folder lines is rejected only when the reloaded project already has
            // sources. The exception reaches the catch block with savedProjectJson still false, so
            // the banner reads "Settings were not saved".
            if (sourceFolders.Count == 0 && FenviTiaProjectSources.Get(_currentProject).Count > 0)
                throw new InvalidOperationException("At least one source folder is required for this folder-based project.");
            // SourceFolder mirrors the first listed folder and becomes empty when the list is
            // empty.
            _currentProject.SourceFolder = sourceFolders.FirstOrDefault() ?? "";
            _currentProject.SourceFolders = sourceFolders;
            _currentProject.OutputRootFolder = _outputRootText.Text?.Trim() ?? _currentProject.OutputRootFolder;
            // When the combo has nothing selected, the airgapped MiniLM provider is used before
            // normalization.
            _currentProject.Embedding.Provider = Convert.ToString(_embeddingProviderCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "Local MiniLM (airgapped)";
            var embeddingProvider = EmbeddingProviderFactory.NormalizeProvider(_currentProject.Embedding.Provider);
            _currentProject.Embedding.Provider = embeddingProvider;
            // A base URL is kept only for the Custom provider; every other provider stores an
            // empty URL.
            _currentProject.Embedding.BaseUrl = string.Equals(embeddingProvider, "Custom", StringComparison.OrdinalIgnoreCase)
                ? _embeddingUrlText.Text?.Trim() ?? ""
                : "";
            // The model name follows the normalized provider, and every provider is stored with
            // 384 dimensions.
            _currentProject.Embedding.ModelName = string.Equals(embeddingProvider, "Local MiniLM (airgapped)", StringComparison.OrdinalIgnoreCase)
                ? "sentence-transformers/all-MiniLM-L6-v2" : "remote-384";
            _currentProject.Embedding.Dimensions = 384;

            _currentProject.Workflow.PrepareFiles = _stepPrepare.IsChecked == true;
            _currentProject.Workflow.ChunkAndEmbed = _stepChunk.IsChecked == true;
            _currentProject.Workflow.Publish = _stepPublish.IsChecked == true;
            _currentProject.Processing.OcrMode = Convert.ToString(_ocrModeCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "Auto-detect scans and photos";
            _currentProject.Processing.OcrLanguage = string.IsNullOrWhiteSpace(_ocrLanguageText.Text) ? "eng" : _ocrLanguageText.Text.Trim();
            // DPI text is clamped to 72..600 when it parses as an integer, otherwise 300 is used;
            // for example "1200" stores 600, "50" stores 72 and "abc" stores 300.
            _currentProject.Processing.OcrPdfDpi = int.TryParse(_ocrDpiText.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ocrDpi)
                ? Math.Clamp(ocrDpi, 72, 600)
                : 300;

            _currentProject.Publish.LocalJsonlEnabled = _targetLocal.IsChecked == true;
            _currentProject.Publish.PineconeEnabled = _targetPinecone.IsChecked == true;
            _currentProject.Publish.PostgresPgVectorEnabled = _targetPgVector.IsChecked == true;
            _currentProject.Publish.PostgresJsonbEnabled = _targetPgJsonb.IsChecked == true;
            _currentProject.Publish.RedisStructuredEnabled = _targetRedis.IsChecked == true;
            _currentProject.Publish.LocalVectorFolder = _localVectorFolderText.Text?.Trim() ?? "";
            _currentProject.Publish.PineconeHost = _pineconeHostText.Text?.Trim() ?? "";
            _currentProject.Publish.PineconeNamespace = _pineconeNamespaceText.Text?.Trim() ?? "";
            // These defaults apply only when a box returns null; a cleared box stores an empty
            // string, not the default.
            _currentProject.Publish.PostgresSchema = _postgresSchemaText.Text?.Trim() ?? "public";
            _currentProject.Publish.PostgresVectorTable = _postgresVectorTableText.Text?.Trim() ?? "central_brain_vectors";
            _currentProject.Publish.PostgresJsonbTable = _postgresJsonbTableText.Text?.Trim() ?? "central_brain_documents";
            _currentProject.Publish.RedisMode = Convert.ToString(_redisModeCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "Upstash REST";
            _currentProject.Publish.RedisKeyPrefix = _redisPrefixText.Text?.Trim() ?? "fenvitia";
            _currentProject.Publish.RetrievalMetadata = ParseFriendlyMetadataLines(_tagText.Text ?? "");
            _currentProject.Environment.Variables = EnvironmentTextParser.ParseKeyValueLines(_envText.Text ?? "");

            // The connector draft is flushed first, then its editable fields are copied onto the
            // installed connector with the same Id; when no installed connector matches, nothing
            // is copied.
            SaveConnectorDraftToProject();
            var connectorDraft = SelectedConnector();
            if (connectorDraft != null)
            {
                var installed = _currentProject.CloudSources.Connectors.FirstOrDefault(x => x.Id == connectorDraft.Id);
                if (installed != null)
                {
                    installed.Name = connectorDraft.Name;
                    installed.Enabled = connectorDraft.Enabled;
                    installed.Provider = connectorDraft.Provider;
                    installed.TenantId = connectorDraft.TenantId;
                    installed.ClientId = connectorDraft.ClientId;
                    installed.SiteHost = connectorDraft.SiteHost;
                    installed.SitePath = connectorDraft.SitePath;
                    installed.SiteId = connectorDraft.SiteId;
                    installed.DriveId = connectorDraft.DriveId;
                    installed.FolderId = connectorDraft.FolderId;
                    installed.FolderPath = connectorDraft.FolderPath;
                    installed.IncludeSubfolders = connectorDraft.IncludeSubfolders;
                }
            }

            // All non-connector secrets are dropped and rebuilt from the secrets text, so a
            // deleted line removes that secret. For example, a stored {CONNECTOR_A, OLD} with the
            // text "NEW=1" becomes {CONNECTOR_A, NEW}. CONNECTOR_ entries always survive.
            var secrets = _secrets.LoadSecrets(_currentProject);
            foreach (var key in secrets.Keys.Where(key => !key.StartsWith("CONNECTOR_", StringComparison.OrdinalIgnoreCase)).ToList())
                secrets.Remove(key);
            foreach (var extra in EnvironmentTextParser.ParseKeyValueLines(_secretText.Text ?? ""))
                secrets[extra.Key] = extra.Value;

            // The named credential fields are applied after the free-text lines, so any value they
            // set wins over a line with the same key.
            SetSecretIfPresent(secrets, _currentProject.Publish.PineconeApiKeySecretName, _pineconeApiKeyText.Text);
            SetSecretIfPresent(secrets, _currentProject.Publish.RedisConnectionSecretName, _redisConnectionText.Text);
            SetSecretIfPresent(secrets, _currentProject.Publish.RedisRestUrlSecretName, _redisRestUrlText.Text);
            SetSecretIfPresent(secrets, _currentProject.Publish.RedisRestTokenSecretName, _redisRestTokenText.Text);

            // The project records only the sorted names of non-connector secrets; the values go to
            // the secret store on the next line.
            _currentProject.Environment.SecretNames = secrets.Keys
                .Where(key => !key.StartsWith("CONNECTOR_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(key => key)
                .ToList();
            _secrets.SaveSecrets(_currentProject, secrets);

            var selectedScheduleMode = Convert.ToString(_scheduleMode.SelectedItem, CultureInfo.InvariantCulture) ?? "Manual";
            var cronExpression = _cronText.Text?.Trim() ?? "";
            // NextRunUtc is recalculated when the mode or cron text changed, or when it is missing
            // for a non-Manual mode. For example, an unchanged "Manual" schedule with no next run
            // keeps NextRunUtc null. RunWhileAppOpenOnly is forced off on every save.
            var scheduleChanged = _currentProject.Schedule.Mode != selectedScheduleMode
                || _currentProject.Schedule.CronExpression != cronExpression;
            _currentProject.Schedule.Mode = selectedScheduleMode;
            _currentProject.Schedule.CronExpression = cronExpression;
            _currentProject.Schedule.RunWhileAppOpenOnly = false;
            if (scheduleChanged || (_currentProject.Schedule.NextRunUtc == null && !selectedScheduleMode.Equals("Manual", StringComparison.OrdinalIgnoreCase)))
                _currentProject.Schedule.NextRunUtc = FenviTiaScheduler.CalculateNextRunUtc(_currentProject.Schedule, DateTime.UtcNow);

            // These sections are created when the loaded project lacks them, so the checkbox
            // values below always have a place to go.
            _currentProject.AutomaticIndexing ??= new AutomaticIndexingSettings();
            _currentProject.AutomaticIndexing.Enabled = _automaticIndexingCheck.IsChecked == true;
            _currentProject.Memory ??= new ProjectMemorySettings();
            _currentProject.Memory.Enabled = _memoryEnabledCheck.IsChecked == true;
            _currentProject.Mcp.ServerName = EnsureProjectMcpServerName(_currentProject, _mcpServerNameText.Text);
            _currentProject.Mcp.ChatGptTunnelId = _chatGptTunnelIdText.Text?.Trim() ?? "";
            _currentProject.Mcp.AutoDeployAfterSchedule = _mcpAutoDeploySchedule.IsChecked == true;
            _registry.SaveProject(_currentProject);
            // The flag is set only after the project file is written, so a failure in the refresh
            // steps below shows "Settings saved; view needs attention" instead of "not saved".
            savedProjectJson = true;

            RefreshProjectList();
            // The list is rebuilt before the project is selected again by id, so the selection
            // points at the freshly saved entry.
            SelectProject(_currentProject.ProjectId);
            ResetNavigationDirtyState();
            UpdateScheduleNote();
            // The index coordinator re-reads projects unless a caller has asked to defer that
            // refresh.
            if (!_deferIndexCoordinatorRefresh)
                _indexCoordinator.RefreshProjects();
            AppendLog("Saved project settings.");
            if (_projectMutationLeaseHeld)
                _projectRunSettingsSaved = true;
            return true;
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Save project settings failed.", ex);
            AppendLog("Save failed: " + ex.Message);
            ShowErrorBanner(ex.Message, savedProjectJson ? "Settings saved; view needs attention" : "Settings were not saved");
            return false;
        }
        finally
        {
            // Releases only a lease this call acquired; a lease signalled by
            // _projectMutationLeaseHeld stays with its owner.
            projectLease?.Dispose();
        }
    }

    /// <summary>
    /// Cloud connectors are synced before preparing, so downloaded files are part of the prepare
    /// pass. The processed count is logged and a run receipt is written.
    /// </summary>
    private async Task PrepareAsync()
    {
        await RunWithProjectAsync(async (project, progress, token) =>
        {
            await SyncCloudSourcesIfNeededAsync(project, progress, token);
            var manifest = await _workflow.PrepareProjectAsync(project, progress, token);
            AppendLog("Prepared " + manifest.Files.Count(file => file.Status == "Processed") + " file(s). Reports: " + project.LastRun.LastReportFolder);
            var receipt = await WriteRunReceiptAsync(
                project,
                "Prepare",
                "Prepared " + manifest.Files.Count(file => file.Status == "Processed").ToString(CultureInfo.InvariantCulture) + " file(s).",
                token);
            AppendLog("Run receipt: " + receipt);
            // Uses the default saveFirst, so the form is saved again before the file list reloads.
            RefreshFileStatus();
        });
    }

    /// <summary>
    /// Re-prepares only files flagged as OCR-suggested. When the project has OCR off, it is first
    /// switched to auto-detect and saved, and the combo is updated to match.
    /// </summary>
    private async Task RunOcrSuggestedAsync()
    {
        await RunWithProjectAsync(async (project, progress, token) =>
        {
            if (!OcrService.IsOcrEnabled(project.Processing))
            {
                project.Processing.OcrMode = "Auto-detect scans and photos";
                _ocrModeCombo.SelectedItem = project.Processing.OcrMode;
                _registry.SaveProject(project);
                AppendLog("OCR was off. Switched this project to Auto-detect scans and photos for the suggested OCR run.");
            }

            // Files are rescanned first so the suggestion list reflects the current source
            // folders.
            var states = await _workflow.ScanProjectFilesAsync(project, token);
            var suggested = GetOcrSuggestedStates(project, states).ToList();
            // With nothing flagged, the OCR suggestion text is refreshed and the run ends without
            // preparing anything or writing a receipt.
            if (suggested.Count == 0)
            {
                UpdateRunOcrSuggestion(states);
                AppendLog("No OCR-suggested files are currently flagged.");
                return;
            }

            // PrepareSpecificFilesAsync always prepares the named files again and never
            // publishes, so this run only prepares files.
            var manifest = await _workflow.PrepareSpecificFilesAsync(
                project,
                suggested.Select(state => state.SourcePath).ToList(),
                progress,
                token);

            var summary = "Prepared " + manifest.Files.Count(file => file.Status == "Processed").ToString(CultureInfo.InvariantCulture) + " OCR-suggested file(s). Reports: " + project.LastRun.LastReportFolder;
            AppendLog(summary);
            var receipt = await WriteRunReceiptAsync(project, "OCR Suggested", summary, token);
            AppendLog("Run receipt: " + receipt);
            // The list reloads without saving the form first.
            RefreshFileStatus(saveFirst: false);
        });
    }

    /// <summary>
    /// Rescans source files and reloads the status views without saving the form; the progress
    /// argument is unused.
    /// </summary>
    private Task ScanFileStatusAsync()
    {
        return RunWithProjectAsync(async (project, _, token) =>
        {
            await _workflow.ScanProjectFilesAsync(project, token);
            RefreshFileStatus(saveFirst: false);
        });
    }

    /// <summary>
    /// When saveFirst is true, a failed save stops the refresh, so the views never show states for
    /// settings that were not written. Scan errors are logged and swallowed.
    /// </summary>
    private void RefreshFileStatus(bool saveFirst = true)
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        try
        {
            if (saveFirst && !SaveCurrentProjectFromUi())
                return;

            // The same state list feeds both file lists, both summaries, the redaction text, the
            // OCR suggestion and the dashboard, so all views agree.
            var states = _workflow.ListProjectFiles(_currentProject);
            _fileList.ItemsSource = states;
            _assetList.ItemsSource = states;
            _fileSummaryText.Text = BuildFileSummary(states);
            _assetSummaryText.Text = BuildFileSummary(states);
            _redactionSummaryText.Text = RedactionStatusPresentation.ProjectSummary(_currentProject, states);
            // The redaction settings summary may be absent, so it is updated only when it exists.
            if (_redactionSettingsSummaryText != null)
                _redactionSettingsSummaryText.Text = _redactionSummaryText.Text;
            UpdateRunOcrSuggestion(states);
            RefreshHealthDashboard(states);
            AppendLog("Loaded status for " + states.Count.ToString(CultureInfo.InvariantCulture) + " file(s).");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("File status scan failed.", ex);
            AppendLog("File status scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the readiness summary and detail text. Callers can pass states they already loaded;
    /// otherwise they are listed here.
    /// </summary>
    private void RefreshHealthDashboard(IReadOnlyCollection<ProjectFileState>? knownStates = null)
    {
        if (_currentProject == null)
        {
            _healthSummaryText.Text = "Select a project to see readiness, file status, and MCP connection health.";
            _healthDetailsText.Text = "";
            _runOcrSuggestionText.Text = "OCR check: select or scan a project to see scanned PDFs and photos that may need OCR.";
            return;
        }

        var project = _currentProject;
        var details = new StringBuilder();
        var attentionCount = 0;

        // CheckLine writes an OK or Needs attention line plus an optional indented detail, and
        // each failed check adds one to attentionCount.
        void CheckLine(bool ok, string label, string detail)
        {
            details.AppendLine((ok ? "[OK] " : "[Needs attention] ") + label);
            if (!string.IsNullOrWhiteSpace(detail))
                details.AppendLine("  " + detail);
            if (!ok)
                attentionCount++;
        }

        // ConnectionLine only reports Configured or Optional and never changes attentionCount, so
        // client connections cannot make the project not ready.
        void ConnectionLine(bool configured, string label, string detail)
        {
            details.AppendLine((configured ? "[Configured] " : "[Optional] ") + label);
            if (!string.IsNullOrWhiteSpace(detail))
                details.AppendLine("  " + detail);
        }

        var projectFolderExists = !string.IsNullOrWhiteSpace(project.ProjectFolder) && Directory.Exists(project.ProjectFolder);
        var sourceFolderExists = !string.IsNullOrWhiteSpace(project.SourceFolder) && Directory.Exists(project.SourceFolder);
        var outputFolderExists = !string.IsNullOrWhiteSpace(project.OutputRootFolder) && Directory.Exists(project.OutputRootFolder);
        // On Windows the check looks for the MCP client command, elsewhere for the server script
        // file.
        var mcpRuntimeExists = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? File.Exists(ResolveMcpClientCommand())
            : File.Exists(GetMcpServerScriptPath());
        var projectMcpExists = HasProjectMcpFile(project);
        var ocrEnabled = OcrService.IsOcrEnabled(project.Processing);
        var ocrRuntime = OcrService.GetRuntimeInfo();
        var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
        var claudeConfigPath = GetClaudeDesktopConfigPath();
        var copilotConfigPath = GetCopilotWorkspaceConfigPath(project);
        var codexConfigPath = GetOptionalCodexConfigPath();
        var claudeConfigured = MergedConfigHasServer(claudeConfigPath, "mcpServers", serverName);
        var copilotConfigured = MergedConfigHasServer(copilotConfigPath, "servers", serverName);
        var codexConfigured = CodexConfigHasServer(codexConfigPath, serverName);

        var allStates = knownStates ?? TryListProjectFiles(project);
        var fileCount = allStates.Count;
        var chunkCount = allStates.Sum(file => file.ChunkCount);
        // Status names are compared case-insensitively. Failed and removed-source files count as
        // issues, Processed and Embedded count as searchable, and New and Changed count as pending
        // work.
        var failedOrMissingCount = allStates.Count(file => string.Equals(file.Status, "Failed", StringComparison.OrdinalIgnoreCase) || string.Equals(file.Status, "Removed from source", StringComparison.OrdinalIgnoreCase));
        var searchableCount = allStates.Count(file => string.Equals(file.Status, "Processed", StringComparison.OrdinalIgnoreCase) || string.Equals(file.Status, "Embedded", StringComparison.OrdinalIgnoreCase));
        var newOrChangedCount = allStates.Count(file => string.Equals(file.Status, "New", StringComparison.OrdinalIgnoreCase) || string.Equals(file.Status, "Changed", StringComparison.OrdinalIgnoreCase));
        var enabledConnectors = project.CloudSources.Connectors.Count(connector => connector.Enabled);
        ProjectIndexStatus indexStatus;
        // If the coordinator throws, a placeholder status of "Not indexed" with a full rebuild
        // required is used, so the index check reports attention instead of breaking the
        // dashboard.
        try
        {
            indexStatus = _indexCoordinator.GetStatus(project);
        }
        catch
        {
            indexStatus = new ProjectIndexStatus { State = "Not indexed", FullRebuildRequired = true };
        }

        // These ten CheckLine calls are the only sources of attentionCount, so it ranges from 0 to
        // 10.
        CheckLine(projectFolderExists, "Project output folder", project.ProjectFolder);
        CheckLine(sourceFolderExists, "Source folder", project.SourceFolder);
        CheckLine(outputFolderExists, "Output location", project.OutputRootFolder);
        CheckLine(fileCount > 0, "Tracked files", fileCount.ToString(CultureInfo.InvariantCulture) + " files, " + searchableCount.ToString(CultureInfo.InvariantCulture) + " prepared/searchable, " + chunkCount.ToString(CultureInfo.InvariantCulture) + " chunks.");
        CheckLine(failedOrMissingCount == 0, "File issues", failedOrMissingCount == 0
            ? "No failed or removed-source files are currently flagged."
            : failedOrMissingCount.ToString(CultureInfo.InvariantCulture) + " files need review in Assets or Files.");
        CheckLine(newOrChangedCount == 0, "Incremental updates", newOrChangedCount == 0
            ? "No new or changed files currently need Prepare/Make searchable."
            : newOrChangedCount.ToString(CultureInfo.InvariantCulture) + " files need Prepare/Make searchable.");
        // The index passes unless there are failed changes, a full rebuild is required, or files
        // exist with nothing pending and no recorded successful index. For example, 5 files, 0
        // pending and an empty last-index time is flagged.
        CheckLine(!(indexStatus.FailedChanges > 0 || indexStatus.FullRebuildRequired || (fileCount > 0 && indexStatus.PendingChanges == 0 && string.IsNullOrWhiteSpace(indexStatus.LastSuccessfulIndexUtc))),
            "Automatic search index",
            BuildIndexStatusText(project, indexStatus));
        var preDeployLocalRun = IsLocalPreDeployRun();
        // OCR passes when it is off, when the runtime is available, or during a local pre-deploy
        // run.
        CheckLine(!ocrEnabled || ocrRuntime.IsAvailable || preDeployLocalRun, "OCR runtime", !ocrEnabled
            ? "OCR is off for this project."
            : BuildOcrRuntimeStatusText());
        CheckLine(mcpRuntimeExists, "MCP server runtime", RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ResolveMcpClientCommand()
            : GetMcpServerScriptPath());
        CheckLine(projectMcpExists, "Project MCP files", projectMcpExists
            ? GetClaudeProjectMcpConfigPath(project)
            : "Use Connect To AI or Create MCP Files.");

        // Per-client connection lines appear only once project MCP files exist; otherwise fixed
        // Waiting lines point to creating them first.
        if (projectMcpExists)
        {
            ConnectionLine(claudeConfigured, "Claude Desktop config", claudeConfigured
                ? claudeConfigPath
                : "Use Add To Claude to insert this project's MCP server automatically.");
            ConnectionLine(copilotConfigured, "Copilot workspace connection", copilotConfigured
                ? copilotConfigPath
                : "Use Add To Copilot to connect this project.");
            // An empty Codex config path gets its own hint, because there is no location to add
            // the server to.
            ConnectionLine(codexConfigured, "ChatGPT Desktop / Codex MCP config", codexConfigured
                ? codexConfigPath
                : string.IsNullOrEmpty(codexConfigPath)
                    ? "Config location unavailable. Check the user profile settings before connecting ChatGPT Desktop."
                    : "Use Add To ChatGPT Desktop to add this local MCP server automatically.");
            ConnectionLine(project.Mcp.OpenClawConnected, "OpenClaw MCP connection", project.Mcp.OpenClawConnected
                ? project.Mcp.LastOpenClawConfigPath + " (last verified by Central Brain)"
                : "Use Add To OpenClaw to back up, register, and probe this server.");
            ConnectionLine(project.Mcp.HermesConnected, "Hermes MCP connection", project.Mcp.HermesConnected
                ? project.Mcp.LastHermesConfigPath + " (last verified by Central Brain)"
                : "Use Add To Hermes to back up, register, and test this server.");
            // The web tunnel line appears only when both the ChatGPT project config file exists
            // and a tunnel id is set; otherwise it is omitted.
            if (File.Exists(GetChatGptProjectMcpConfigPath(project)) && !string.IsNullOrWhiteSpace(project.Mcp.ChatGptTunnelId))
                ConnectionLine(true, "Optional ChatGPT web Secure MCP Tunnel", GetChatGptProjectMcpConfigPath(project));
        }
        else
        {
            details.AppendLine("[Waiting] Claude Desktop connection");
            details.AppendLine("  Create MCP files first, then use Add To Claude.");
            details.AppendLine("[Waiting] Copilot workspace connection");
            details.AppendLine("  Create MCP files first, then use Add To Copilot.");
            details.AppendLine("[Waiting] ChatGPT Desktop / Codex MCP connection");
            details.AppendLine("  Create MCP files first, then use Add To ChatGPT Desktop.");
            details.AppendLine("[Waiting] OpenClaw MCP connection");
            details.AppendLine("  Create MCP files first, then use Add To OpenClaw.");
            details.AppendLine("[Waiting] Hermes MCP connection");
            details.AppendLine("  Create MCP files first, then use Add To Hermes.");
        }

        details.AppendLine();
        details.AppendLine("Last run: " + FormatLocalTime(project.LastRun.LastFinishedAtUtc) + " | Status: " + (string.IsNullOrWhiteSpace(project.LastRun.LastStatus) ? "not run yet" : project.LastRun.LastStatus));
        details.AppendLine("Reports: " + (string.IsNullOrWhiteSpace(project.LastRun.LastReportFolder) ? "(none yet)" : project.LastRun.LastReportFolder));
        details.AppendLine("Enabled cloud connectors: " + enabledConnectors.ToString(CultureInfo.InvariantCulture) + " of " + project.CloudSources.Connectors.Count.ToString(CultureInfo.InvariantCulture));
        details.AppendLine("MCP server name: " + serverName);
        // Indexing shows "off" only when it is explicitly disabled; missing settings display as
        // "on".
        details.AppendLine("Automatic indexing: " + (project.AutomaticIndexing?.Enabled == false ? "off" : "on") + " | " + indexStatus.State);
        details.AppendLine("Rollback backups: " + GetLastMcpBackupFolder(project));

        // "Ready" requires all ten checks to pass; otherwise the number of failed checks is shown.
        var summary = attentionCount == 0
            ? "Ready: this project looks prepared, searchable, and connectable."
            : "Needs attention: " + attentionCount.ToString(CultureInfo.InvariantCulture) + " item(s) should be reviewed before handoff.";
        _healthSummaryText.Text = summary + " Files: " + fileCount.ToString(CultureInfo.InvariantCulture) + ". Chunks: " + chunkCount.ToString(CultureInfo.InvariantCulture) + ".";
        _healthDetailsText.Text = details.ToString().TrimEnd();
        // The OCR suggestion is refreshed from the same states the dashboard used.
        UpdateRunOcrSuggestion(allStates);
    }
}
