/*
 * Drives the cloud-connector part of the project hub window. It renders preview and permission
 * text, copies the connector form and any edited secrets into the current project, and runs a
 * two-step device-code sign-in. It also syncs one or all enabled connectors after a safety gate,
 * and loads a chosen project into every form control. The methods share _currentProject, the
 * _loaded* secret values used to spot edits, and _pendingConnectorSignIns, which is keyed by
 * connector Id. StartConnectorSignInAsync must run before FinishConnectorSignInAsync for the same
 * connector, and ConfirmCloudSyncSafetyAsync runs before any SyncConnectorAsync call.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using Velopack;
using Velopack.Sources;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Builds the browse report from a preview result: a header, up to 40 folder lines, the remote
    /// file count, and a partial-browse notice when the preview stopped early.
    /// </summary>
    private static string BuildCloudBrowseText(CloudConnectorPreviewResult result)
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine("Cloud source browser for " + result.ConnectorName);
        builder.AppendLine();

        // Only FolderOptions decides whether the "nothing found" text is shown, even when
        // FolderChoices has entries.
        if (result.FolderOptions.Count == 0)
        {
            builder.AppendLine("No folder paths were found in this preview. This can happen when the folder is empty or when the connector points directly at root.");
        }
        else
        {
            builder.AppendLine("Folders found. Choose one in the picker to fill the correct path or folder ID automatically.");
            builder.AppendLine();
            // FolderChoices is listed first, capped at 40 entries so a large tree does not flood
            // the text box.
            foreach (CloudConnectorFolderOption folder in result.FolderChoices.Take(40))
            {
                builder.AppendLine("  " + folder.DisplayText);
            }

            // Raw FolderOptions strings are printed only when there are no FolderChoices, so the
            // two lists never both appear. For example, with 3 option paths and no choices, three
            // indented paths are printed.
            if (result.FolderChoices.Count == 0)
            {
                foreach (string folder in result.FolderOptions.Take(40))
                {
                    builder.AppendLine("  " + folder);
                }
            }
        }

        builder.AppendLine();
        builder.AppendLine("Remote files found: " + result.RemoteFiles.ToString(CultureInfo.InvariantCulture));
        if (result.IsPartial)
        {
            // A blank or whitespace-only LimitReason is replaced by a generic safety-limit
            // sentence.
            builder.AppendLine("Partial browse: " + (string.IsNullOrWhiteSpace(result.LimitReason)
                ? "A preview safety limit was reached."
                : result.LimitReason));
            builder.AppendLine("Use a narrower source folder or Deep preview for more folders.");
        }
        // TrimEnd drops the newline left by the last AppendLine, and the same applies in the other
        // text builders here.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Provider is compared case-insensitively, so "sharepoint" counts as SharePoint. Any value
    /// other than the two named providers gets the OneDrive Files.Read wording.
    /// </summary>
    private static string BuildConnectorPermissionExplanation(CloudSourceConnector connector)
    {
        bool google = string.Equals(connector.Provider, "Google Drive", StringComparison.OrdinalIgnoreCase);
        bool sharePoint = string.Equals(connector.Provider, "SharePoint", StringComparison.OrdinalIgnoreCase);
        StringBuilder builder = new StringBuilder();
        builder.AppendLine(connector.Provider + " permissions, in plain English");
        builder.AppendLine();
        builder.AppendLine("Central Brain reads files from the folder/library you choose and copies them into this project's local cloud-sources folder.");
        builder.AppendLine("Central Brain does not delete, edit, rename, or move cloud files.");
        builder.AppendLine("Connector tokens are stored in the project's encrypted secrets store on this machine.");
        builder.AppendLine("Disconnect Connector removes stored tokens but leaves the local cache so prior runs remain auditable.");
        builder.AppendLine();
        builder.AppendLine("Requested access:");
        if (google)
        {
            builder.AppendLine("- Google Drive read-only access.");
        }
        else if (sharePoint)
        {
            builder.AppendLine("- Microsoft Files.Read and Sites.Read.All so SharePoint libraries and files can be listed and downloaded.");
        }
        else
        {
            builder.AppendLine("- Microsoft Files.Read so OneDrive files can be listed and downloaded.");
        }

        builder.AppendLine();
        builder.AppendLine("Enterprise note: admins can use a tenant-controlled OAuth app and keep the raw client/site IDs in Advanced settings.");
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Blanks the four stored secret keys for this connector, saves them, and clears the matching
    /// text boxes. It then marks the connector Disconnected and saves the project. Cached files on
    /// disk are not touched.
    /// </summary>
    private void DisconnectSelectedConnector()
    {
        // The pattern only binds connector when SelectedConnector returns a non-null
        // CloudSourceConnector.
        if (_currentProject is null || SelectedConnector() is not CloudSourceConnector connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        Dictionary<string, string> secrets = _secrets.LoadSecrets(_currentProject);
        // EXPIRES_AT_UTC has no text box but is cleared along with the secrets that do.
        foreach (string key in new[] { "CLIENT_SECRET", "ACCESS_TOKEN", "REFRESH_TOKEN", "EXPIRES_AT_UTC" })
        {
            CloudConnectorService.SetSecret(secrets, connector, key, "");
        }

        _secrets.SaveSecrets(_currentProject, secrets);
        _connectorClientSecretText.Text = "";
        _connectorAccessTokenText.Text = "";
        _connectorRefreshTokenText.Text = "";
        // The loaded values are reset to "" to match the cleared boxes. A later
        // SaveConnectorDraftToProject then sees no edit and does not write the secrets again.
        _loadedConnectorAccessToken = _loadedConnectorRefreshToken = _loadedConnectorClientSecret = "";
        connector.LastSyncStatus = "Disconnected";
        connector.LastSyncMessage = "Stored connector tokens were removed. The local cache was left in place.";
        // Saving through the registry makes the Disconnected status persist, not just the removed
        // secrets.
        _registry.SaveProject(_currentProject);
        _connectorStatusText.Text = BuildConnectorStatus(connector);
        RefreshConnectorSummary();
        AppendLog("Disconnected connector tokens for " + connector.Name + ".");
    }

    /// <summary>
    /// Copies the connector form into the selected connector object. SyncBeforePrepare is stored
    /// first, so it is kept even when no connector is selected. Connector fields change only in
    /// memory here, because this method does not call _registry.SaveProject.
    /// </summary>
    private void SaveConnectorDraftToProject()
    {
        if (_currentProject is null)
        {
            return;
        }

        _currentProject.CloudSources.SyncBeforePrepare = _syncCloudBeforePrepare.IsChecked == true;
        CloudSourceConnector? connector = SelectedConnector();
        if (connector is null)
        {
            return;
        }

        // A blank name falls back to the provider name plus " source". Every text field is
        // trimmed, and a null value becomes "".
        connector.Name = string.IsNullOrWhiteSpace(_connectorNameText.Text) ? connector.Provider + " source" : _connectorNameText.Text!.Trim();
        connector.Enabled = _connectorEnabled.IsChecked == true;
        connector.Provider = Convert.ToString(_connectorProviderCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "OneDrive";
        connector.TenantId = _connectorTenantText.Text?.Trim() ?? "";
        connector.ClientId = _connectorClientIdText.Text?.Trim() ?? "";
        connector.SiteHost = _connectorSiteHostText.Text?.Trim() ?? "";
        connector.SitePath = _connectorSitePathText.Text?.Trim() ?? "";
        connector.SiteId = _connectorSiteIdText.Text?.Trim() ?? "";
        connector.DriveId = _connectorDriveIdText.Text?.Trim() ?? "";
        connector.FolderId = _connectorFolderIdText.Text?.Trim() ?? "";
        connector.FolderPath = _connectorFolderPathText.Text?.Trim() ?? "";
        connector.IncludeSubfolders = _connectorIncludeSubfolders.IsChecked == true;

        Dictionary<string, string> secrets = _secrets.LoadSecrets(_currentProject);
        // A secret is written only when its box differs from the value held when the connector was
        // loaded, with null text treated as "". A box left unchanged leaves the stored secret as
        // it is.
        if ((_connectorClientSecretText.Text ?? "") != _loadedConnectorClientSecret)
        {
            CloudConnectorService.SetSecret(secrets, connector, "CLIENT_SECRET", _connectorClientSecretText.Text);
        }

        if ((_connectorAccessTokenText.Text ?? "") != _loadedConnectorAccessToken)
        {
            CloudConnectorService.SetSecret(secrets, connector, "ACCESS_TOKEN", _connectorAccessTokenText.Text);
        }

        if ((_connectorRefreshTokenText.Text ?? "") != _loadedConnectorRefreshToken)
        {
            CloudConnectorService.SetSecret(secrets, connector, "REFRESH_TOKEN", _connectorRefreshTokenText.Text);
        }

        // The secrets store is saved on every call, even when no box changed.
        _secrets.SaveSecrets(_currentProject, secrets);
    }

    /// <summary>
    /// Starts device-code sign-in. The draft is saved first so the service gets the current form
    /// values and secrets. The returned code is stored per connector Id, replacing any earlier
    /// pending code, then shown and logged, and the verification page is opened. Errors are logged,
    /// not rethrown.
    /// </summary>
    private async Task StartConnectorSignInAsync()
    {
        if (_currentProject is null || SelectedConnector() is not CloudSourceConnector connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        try
        {
            SaveConnectorDraftToProject();
            Dictionary<string, string> secrets = _secrets.LoadSecrets(_currentProject);
            CloudConnectorDeviceCode code = await _cloudConnectors.StartDeviceCodeAsync(connector, secrets, CancellationToken.None);
            _pendingConnectorSignIns[connector.Id] = code;
            _connectorStatusText.Text = code.Message + Environment.NewLine + "Code: " + code.UserCode;
            AppendLog("Connector sign-in started for " + connector.Name + ". Code: " + code.UserCode);
            OpenUrl(code.VerificationUri);
        }
        catch (Exception error)
        {
            AppSupportLog.Error("Connector sign-in start failed.", error);
            AppendLog("Connector sign-in failed: " + error.Message);
        }
    }

    /// <summary>
    /// Completes sign-in using the code saved by StartConnectorSignInAsync for the same connector
    /// Id. The work runs inside RunWithProjectAsync, which supplies the project and a cancellation
    /// token.
    /// </summary>
    private async Task FinishConnectorSignInAsync()
    {
        if (_currentProject is null || SelectedConnector() is not CloudSourceConnector connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        if (!_pendingConnectorSignIns.TryGetValue(connector.Id, out CloudConnectorDeviceCode? device))
        {
            AppendLog("Start sign-in first.");
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            Dictionary<string, string> secrets = _secrets.LoadSecrets(project);
            // The same secrets dictionary passed to CompleteDeviceCodeAsync is saved next, so
            // whatever the service writes into it is persisted.
            await _cloudConnectors.CompleteDeviceCodeAsync(connector, device, secrets, token);
            _secrets.SaveSecrets(project, secrets);
            // The pending code is removed only after completion and save succeed. If either
            // throws, this line is skipped and the pending code stays available.
            _pendingConnectorSignIns.Remove(connector.Id);
            // Reloads the selected connector into the form after the secrets are saved.
            LoadSelectedConnectorIntoUi();
            AppendLog("Connector signed in: " + connector.Name);
        });
    }

    private async Task SyncSelectedConnectorAsync()
    {
        if (_currentProject is null || SelectedConnector() is not CloudSourceConnector connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        // Sends the selected connector alone through the shared sync path.
        await SyncCloudConnectorsAsync(new[] { connector });
    }

    private async Task SyncAllCloudSourcesAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("No project selected.");
            return;
        }

        // Only enabled connectors are passed on. An empty result produces the "No enabled cloud
        // connectors" log line.
        await SyncCloudConnectorsAsync(_currentProject.CloudSources.Connectors.Where(connector => connector.Enabled).ToList());
    }

    /// <summary>
    /// Shared sync path for one or many connectors. The safety gate runs first; a declined gate or
    /// a failed preview returns before anything is downloaded. One secrets dictionary is used by
    /// every connector and saved once, after the loop. If any connector throws, the loop stops and
    /// neither secrets nor project are saved.
    /// </summary>
    private async Task SyncCloudConnectorsAsync(IReadOnlyCollection<CloudSourceConnector> connectors)
    {
        if (connectors.Count == 0)
        {
            AppendLog("No enabled cloud connectors to sync.");
            return;
        }

        // The gate only runs when a project is loaded.
        if (_currentProject is not null && !await ConfirmCloudSyncSafetyAsync(_currentProject, connectors))
        {
            return;
        }

        await RunWithProjectAsync(async (project, progress, token) =>
        {
            Dictionary<string, string> secrets = _secrets.LoadSecrets(project);
            foreach (CloudSourceConnector connector in connectors)
            {
                CloudConnectorSyncResult result = await _cloudConnectors.SyncConnectorAsync(project, connector, secrets, progress, token);
                AppendLog(connector.Name + " synced. Downloaded " + result.DownloadedFiles.ToString(CultureInfo.InvariantCulture) + ", skipped " + result.SkippedFiles.ToString(CultureInfo.InvariantCulture) + ".");
                if (result.Errors.Count > 0)
                {
                    // At most the first five error lines per connector are logged.
                    AppendLog("Connector warnings:" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Take(5)));
                }
            }

            _secrets.SaveSecrets(project, secrets);
            _registry.SaveProject(project);
            // The list is rebuilt before the status text is refreshed, so the status reflects
            // whichever connector is selected after the rebuild.
            RefreshConnectorList();
            if (SelectedConnector() is CloudSourceConnector selected)
            {
                _connectorStatusText.Text = BuildConnectorStatus(selected);
            }

            RefreshFileStatus(false);
        });
    }

    /// <summary>
    /// Called from the prepare run with the caller's progress and token. It does nothing unless
    /// SyncBeforePrepare is set and at least one connector is enabled.
    /// </summary>
    private async Task SyncCloudSourcesIfNeededAsync(FenviTiaProject project, IProgress<FileToolsProgress>? progress, CancellationToken token)
    {
        if (!project.CloudSources.SyncBeforePrepare)
        {
            return;
        }

        List<CloudSourceConnector> connectors = project.CloudSources.Connectors.Where(connector => connector.Enabled).ToList();
        if (connectors.Count == 0)
        {
            return;
        }

        // A declined gate is logged and the method returns normally, so prepare goes on without
        // syncing.
        if (!await ConfirmCloudSyncSafetyAsync(project, connectors))
        {
            AppendLog("Cloud source sync skipped by user before prepare.");
            return;
        }

        Dictionary<string, string> secrets = _secrets.LoadSecrets(project);
        foreach (CloudSourceConnector connector in connectors)
        {
            // Unlike SyncCloudConnectorsAsync, result errors are not logged and no UI is
            // refreshed. Exceptions propagate to the prepare caller.
            CloudConnectorSyncResult result = await _cloudConnectors.SyncConnectorAsync(project, connector, secrets, progress, token);
            AppendLog("Synced cloud source before prepare: " + connector.Name + " (" + result.DownloadedFiles.ToString(CultureInfo.InvariantCulture) + " downloaded).");
        }

        _secrets.SaveSecrets(project, secrets);
        _registry.SaveProject(project);
    }

    /// <summary>
    /// Previews every enabled connector and collects risk lines. It returns true when none are
    /// enabled or no risk is found. It returns false after a notice on the first failed preview,
    /// and later connectors are then not previewed. Otherwise the user's answer in the confirmation
    /// dialog decides.
    /// </summary>
    private async Task<bool> ConfirmCloudSyncSafetyAsync(FenviTiaProject project, IReadOnlyCollection<CloudSourceConnector> connectors)
    {
        List<CloudSourceConnector> enabled = connectors.Where(connector => connector.Enabled).ToList();
        if (enabled.Count == 0)
        {
            return true;
        }

        Dictionary<string, string> secrets = _secrets.LoadSecrets(project);
        List<CloudConnectorPreviewResult> previews = new List<CloudConnectorPreviewResult>();
        List<string> risks = new List<string>();
        foreach (CloudSourceConnector connector in enabled)
        {
            try
            {
                CloudConnectorPreviewResult preview = await _cloudConnectors.PreviewConnectorAsync(project, connector, secrets, BuildConnectorPreviewOptions());
                previews.Add(preview);
                // The preview's local folder is written onto the connector in memory, even if the
                // user later declines.
                connector.LocalFolder = preview.LocalFolder;

                // New plus changed files are counted together. For example, 1500 new and 600
                // changed make 2100, which meets the 2000 threshold and adds a risk line.
                int changedCount = preview.NewFiles + preview.ChangedFiles;
                if (preview.IsPartial)
                {
                    risks.Add(connector.Name + ": preview reached a safety cap (" + (string.IsNullOrWhiteSpace(preview.LimitReason) ? "limit reached" : preview.LimitReason) + ").");
                }
                if (changedCount >= 2000)
                {
                    risks.Add(connector.Name + ": " + changedCount.ToString(CultureInfo.InvariantCulture) + " new or changed files will be downloaded.");
                }
                if (preview.RemoteFiles >= 5000)
                {
                    risks.Add(connector.Name + ": " + preview.RemoteFiles.ToString(CultureInfo.InvariantCulture) + " remote files were found.");
                }
                // The 2L literal keeps the product in long arithmetic: 2 GiB is 2,147,483,648,
                // which would overflow an int.
                if (preview.TotalBytes >= 2L * 1024 * 1024 * 1024)
                {
                    risks.Add(connector.Name + ": remote size is " + FormatBytes(preview.TotalBytes) + ".");
                }
            }
            catch (Exception error)
            {
                AppSupportLog.Error("Cloud pre-sync safety preview failed.", error);
                await ShowNoticeAsync("Cloud sync safety check failed", "Central Brain could not preview " + connector.Name + " before syncing." + Environment.NewLine + Environment.NewLine + "Nothing was downloaded. Fix the connector sign-in/settings, then try again." + Environment.NewLine + Environment.NewLine + "Details: " + error.Message);
                return false;
            }
        }

        if (previews.Count > 0)
        {
            // The preview panel is filled before the decision, so the figures stay visible
            // whatever the user chooses.
            _connectorPreviewText.Text = BuildCloudSafetyPreviewText(previews);
        }

        if (risks.Count == 0)
        {
            AppendLog("Cloud pre-sync safety check passed for " + enabled.Count.ToString(CultureInfo.InvariantCulture) + " connector(s).");
            return true;
        }

        StringBuilder message = new StringBuilder();
        message.AppendLine("Central Brain found a larger-than-normal sync before downloading files.");
        message.AppendLine();
        foreach (string risk in risks)
        {
            message.AppendLine("- " + risk);
        }

        message.AppendLine();
        message.AppendLine("Source cloud files will not be edited or deleted. Sync only copies new or changed files into this project's local cloud-sources folder:");
        // The path shown is the project-wide cloud-sources root, not each connector's own folder.
        message.AppendLine(Path.Combine(project.ProjectFolder, "cloud-sources"));
        message.AppendLine();
        message.AppendLine("Continue only if this matches what you expect.");
        return await ConfirmProceedAsync("Pre-sync Safety Gate", message.ToString(), "Continue Sync");
    }

    /// <summary>
    /// Writes one block per preview with counts, size, any partial reason and the local cache path.
    /// Missing limit reasons read "limit reached".
    /// </summary>
    private static string BuildCloudSafetyPreviewText(IReadOnlyCollection<CloudConnectorPreviewResult> previews)
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine("Pre-sync safety preview");
        builder.AppendLine();
        foreach (CloudConnectorPreviewResult preview in previews)
        {
            builder.AppendLine(preview.ConnectorName + " (" + preview.Provider + ")");
            builder.AppendLine("  Remote files: " + preview.RemoteFiles.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("  New: " + preview.NewFiles.ToString(CultureInfo.InvariantCulture) + " | Changed: " + preview.ChangedFiles.ToString(CultureInfo.InvariantCulture) + " | Already synced: " + preview.UnchangedFiles.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("  Size: " + FormatBytes(preview.TotalBytes));
            if (preview.IsPartial)
            {
                builder.AppendLine("  Partial preview: " + (string.IsNullOrWhiteSpace(preview.LimitReason) ? "limit reached" : preview.LimitReason));
            }

            builder.AppendLine("  Local cache: " + preview.LocalFolder);
            builder.AppendLine();
        }

        return builder.ToString().TrimEnd();
    }

    private void OpenSelectedConnectorFolder()
    {
        if (_currentProject is null || SelectedConnector() is not CloudSourceConnector connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        // The folder comes from CloudConnectorService.GetConnectorLocalFolder, not from
        // connector.LocalFolder.
        OpenPath(CloudConnectorService.GetConnectorLocalFolder(_currentProject, connector));
    }

    /// <summary>
    /// Handles a change of selection in the project list. While busy, choosing a different project
    /// is blocked and the current one is selected again, with "" when none is loaded. Choosing the
    /// same project is ignored. Ids are compared case-insensitively.
    /// </summary>
    private void LoadSelectedProject()
    {
        if (_isBusy)
        {
            if (_projectList.SelectedItem is ProjectRegistryItem busySelectedProject
                && !string.Equals(busySelectedProject.ProjectId, _currentProject?.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                ProjectSwitchBlocked();
                SelectProject(_currentProject?.ProjectId ?? "");
            }

            return;
        }

        if (_projectList.SelectedItem is not ProjectRegistryItem item)
        {
            return;
        }

        try
        {
            // If LoadProject throws, _currentProject is unchanged. If a later UI step throws, the
            // new project stays current but the form may be only partly filled.
            _currentProject = _registry.LoadProject(item.ProjectFilePath);
            LoadProjectIntoUi(_currentProject);
            ResetNavigationDirtyState();
            RefreshFileStatus(false);
            AppendLog("Loaded project: " + _currentProject.Name);
        }
        catch (Exception error)
        {
            AppSupportLog.Error("Load project failed.", error);
            AppendLog("Load project failed: " + error.Message);
        }
    }

    /// <summary>
    /// Fills every form control from the project, applying defaults for blank values. OCR mode
    /// falls back to auto-detect, the language to "eng", and the DPI to "300" when not positive.
    /// Redis mode falls back to "Upstash REST" and the schedule to "Manual".
    /// </summary>
    private void LoadProjectIntoUi(FenviTiaProject project)
    {
        HideErrorBanner();
        ClearMemoryPanel();
        RefreshContinuityStatus(project);
        _projectNameText.Text = project.Name;
        // Multiple source folders are shown one per line.
        _sourceFolderText.Text = string.Join(Environment.NewLine, FenviTiaProjectSources.Get(project));
        _outputRootText.Text = project.OutputRootFolder;
        _projectFolderText.Text = project.ProjectFolder;
        _syncCloudBeforePrepare.IsChecked = project.CloudSources.SyncBeforePrepare;
        RefreshConnectorList();
        // The stored provider passes through NormalizeProvider before being selected in the combo.
        _embeddingProviderCombo.SelectedItem = EmbeddingProviderFactory.NormalizeProvider(project.Embedding.Provider);
        _embeddingUrlText.Text = project.Embedding.BaseUrl;
        UpdateEmbeddingProviderUi();
        _ocrModeCombo.SelectedItem = string.IsNullOrWhiteSpace(project.Processing.OcrMode) ? "Auto-detect scans and photos" : project.Processing.OcrMode;
        _ocrLanguageText.Text = string.IsNullOrWhiteSpace(project.Processing.OcrLanguage) ? "eng" : project.Processing.OcrLanguage;
        _ocrDpiText.Text = project.Processing.OcrPdfDpi > 0 ? project.Processing.OcrPdfDpi.ToString(CultureInfo.InvariantCulture) : "300";
        _ocrRuntimeText.Text = BuildOcrRuntimeStatusText();
        _stepPrepare.IsChecked = project.Workflow.PrepareFiles;
        _stepChunk.IsChecked = project.Workflow.ChunkAndEmbed;
        _stepPublish.IsChecked = project.Workflow.Publish;
        _targetLocal.IsChecked = project.Publish.LocalJsonlEnabled;
        _targetPinecone.IsChecked = project.Publish.PineconeEnabled;
        _targetPgVector.IsChecked = project.Publish.PostgresPgVectorEnabled;
        _targetPgJsonb.IsChecked = project.Publish.PostgresJsonbEnabled;
        _targetRedis.IsChecked = project.Publish.RedisStructuredEnabled;
        _localVectorFolderText.Text = project.Publish.LocalVectorFolder;
        _pineconeHostText.Text = project.Publish.PineconeHost;
        _pineconeNamespaceText.Text = project.Publish.PineconeNamespace;
        _postgresSchemaText.Text = project.Publish.PostgresSchema;
        _postgresVectorTableText.Text = project.Publish.PostgresVectorTable;
        _postgresJsonbTableText.Text = project.Publish.PostgresJsonbTable;
        _redisModeCombo.SelectedItem = string.IsNullOrWhiteSpace(project.Publish.RedisMode) ? "Upstash REST" : project.Publish.RedisMode;
        _redisPrefixText.Text = project.Publish.RedisKeyPrefix;
        _tagText.Text = ToFriendlyMetadataText(project.Publish.RetrievalMetadata);
        _envText.Text = EnvironmentTextParser.ToKeyValueText(project.Environment.Variables);
        // Secrets are loaded once. A missing named key leaves its box empty.
        Dictionary<string, string> secrets = _secrets.LoadSecrets(project);
        _pineconeApiKeyText.Text = secrets.TryGetValue(project.Publish.PineconeApiKeySecretName, out string? pineconeApiKey) ? pineconeApiKey : "";
        _redisConnectionText.Text = secrets.TryGetValue(project.Publish.RedisConnectionSecretName, out string? redisConnectionString) ? redisConnectionString : "";
        _redisRestUrlText.Text = secrets.TryGetValue(project.Publish.RedisRestUrlSecretName, out string? redisRestUrl) ? redisRestUrl : "";
        _redisRestTokenText.Text = secrets.TryGetValue(project.Publish.RedisRestTokenSecretName, out string? redisRestToken) ? redisRestToken : "";
        // The whole secrets dictionary is also shown as text through ToKeyValueText.
        _secretText.Text = EnvironmentTextParser.ToKeyValueText(secrets);
        _scheduleMode.SelectedItem = string.IsNullOrWhiteSpace(project.Schedule.Mode) ? "Manual" : project.Schedule.Mode;
        _cronText.Text = project.Schedule.CronExpression;
        // A null AutomaticIndexing or Memory is replaced on the project with a new settings
        // object, so loading can change the project object.
        _automaticIndexingCheck.IsChecked = (project.AutomaticIndexing ?? (project.AutomaticIndexing = new AutomaticIndexingSettings())).Enabled;
        _memoryEnabledCheck.IsChecked = (project.Memory ?? (project.Memory = new ProjectMemorySettings())).Enabled;
        // The MCP server name passes through EnsureProjectMcpServerName and is written back to the
        // project before it is displayed.
        project.Mcp.ServerName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
        _mcpServerNameText.Text = project.Mcp.ServerName;
        _chatGptTunnelIdText.Text = project.Mcp.ChatGptTunnelId;
        _mcpAutoDeploySchedule.IsChecked = project.Mcp.AutoDeployAfterSchedule;
        // The status and dashboard refreshes run last, after every field has been set from the
        // project.
        UpdateMcpStatus(project);
        UpdateIndexStatusText(project);
        UpdateScheduleNote();
        UpdatePublishFieldStates();
        RefreshHealthDashboard();
        RefreshRunHistoryTimeline();
    }
}
