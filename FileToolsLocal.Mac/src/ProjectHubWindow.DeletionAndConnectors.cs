/*
 * Builds the project deletion flow and the cloud connector editor for the project hub window.
 * Deletion is a confirmation wizard, then an ownership check on the output folder, then a Markdown
 * and JSON certificate written outside that folder. The certificate records an inventory taken
 * before anything is removed. Connectors live in the current project's CloudSources list. Their
 * credentials sit in the project's secret store under keys prefixed per connector Id. Every add or
 * remove saves the project through the registry and rebinds the list, and the summary, health and
 * status texts are rebuilt from that list and the secrets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FileToolsLocal.Core;
using QRCoder;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Shows a non-modal wizard owned by this window and resolves to true only when the user ticks
    /// the confirmation box and presses the delete button. Cancel or closing the window any other
    /// way resolves to false.
    /// </summary>
    private async Task<bool> ShowDeleteProjectWizardAsync(FenviTiaProject project)
    {
        // The completion source is the only link between the button handlers and the awaiting
        // caller. Each path uses TrySetResult, so whichever result is set first wins.
        var completion = new TaskCompletionSource<bool>();

        var wizard = new Window
        {
            Title = "Delete Project",
            Width = 700,
            Height = 560,
            MinWidth = 620,
            MinHeight = 340,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Delete this project entirely?",
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        });
        panel.Children.Add(new TextBlock
        {
            Text = "This deletes the project output folder, prepared LLM files, metadata, chunks, local vectors, MCP config, agent payload, internal tracking, and encrypted project secrets. It does not delete the original source folder.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#F1CAD8")
        });
        panel.Children.Add(RemoveWizardBox("Project", project.Name));
        panel.Children.Add(RemoveWizardBox("Project output folder to delete", project.ProjectFolder));
        // The source folders are listed as kept, so the user can see what survives the deletion.
        var sourceFolders = FenviTiaProjectSources.Get(project);
        panel.Children.Add(RemoveWizardBox("Source folders kept", sourceFolders.Count == 0 ? "(not set)" : string.Join(Environment.NewLine, sourceFolders)));
        panel.Children.Add(RemoveWizardBox("Registry entry", _registry.GetProjectFilePath(project)));
        panel.Children.Add(new TextBlock
        {
            Text = "A deletion certificate will be saved outside the project folder before deletion so there is a record of what was removed. If you want to use these files later, export or move anything you need before continuing.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#B8C1CA")
        });

        // The delete button starts disabled and follows the checkbox. Unticking the box after
        // ticking it disables the button again.
        var confirm = Check("I understand this permanently deletes this project's output and settings, but not the source folder.", false);
        var deleteButton = DangerButton("Delete Entire Project", (_, _) =>
        {
            // The result is set to true before Close, because closing fires the Closed handler.
            // That handler's later TrySetResult(false) is then ignored.
            completion.TrySetResult(true);
            wizard.Close();
        });
        deleteButton.IsEnabled = false;
        confirm.Click += (_, _) => deleteButton.IsEnabled = confirm.IsChecked == true;
        panel.Children.Add(confirm);
        panel.Children.Add(Row(
            Button("Cancel", (_, _) =>
            {
                completion.TrySetResult(false);
                wizard.Close();
            }),
            deleteButton));

        wizard.Content = Scroll(panel);
        // This covers the title-bar close. If a button already set a result, this call does
        // nothing.
        wizard.Closed += (_, _) => completion.TrySetResult(false);
        wizard.Show(this);
        return await completion.Task;
    }

    /// <summary>
    /// Returns true only if every guard passes, in order: the folder is set, it resolves to a full
    /// path, and it is not a drive root. The folder must also exist and contain no source folder,
    /// and its project.json must load with a matching ProjectId. The first failure fills reason and
    /// stops the checks.
    /// </summary>
    private bool ProjectFolderLooksOwned(FenviTiaProject project, out string reason)
    {
        reason = "";
        // An empty reason on success is part of the contract. Callers see a message only when
        // false is returned.
        if (project == null || string.IsNullOrWhiteSpace(project.ProjectFolder))
        {
            reason = "Project folder is missing.";
            return false;
        }

        string projectFolder;
        // GetFullPath can throw on malformed paths. The exception text becomes the reason instead
        // of escaping to the caller.
        try { projectFolder = Path.GetFullPath(project.ProjectFolder); }
        catch (Exception ex) { reason = ex.Message; return false; }

        var root = Path.GetPathRoot(projectFolder);
        // Comparing the full path with its own root rejects a value like "/". There GetPathRoot
        // also returns "/", so deleting would target the whole drive.
        if (string.IsNullOrWhiteSpace(projectFolder) ||
            string.Equals(projectFolder, root, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Project folder points to a drive root.";
            return false;
        }

        if (!Directory.Exists(projectFolder))
        {
            reason = "Project folder no longer exists.";
            return false;
        }

        // This checks whether any source folder equals the output folder or lies under it. If so,
        // deleting the output folder would also remove source files.
        if (FenviTiaProjectSources.Get(project).Any(sourceFolder => IsSameOrChildPath(projectFolder, sourceFolder)))
        {
            reason = "A source folder is inside the project output folder, so deleting the project could delete source files.";
            return false;
        }

        var projectFile = _registry.GetProjectFilePath(project);
        if (!File.Exists(projectFile))
        {
            reason = "The hidden project.json ownership file was not found.";
            return false;
        }

        try
        {
            var loaded = _registry.LoadProject(projectFile);
            // The ProjectId is compared case-insensitively. A folder holding another project's
            // file fails here even though the file exists.
            if (!string.Equals(loaded.ProjectId, project.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The hidden project.json does not match the selected project.";
                return false;
            }
        }
        catch (Exception ex)
        {
            reason = "The hidden project.json could not be read: " + ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes two certificate files with the same base name and returns the Markdown path. The
    /// inventory is taken now, so this must run before the folder is deleted or the counts and hash
    /// would describe an empty or missing folder.
    /// </summary>
    private async Task<string> WriteProjectDeletionCertificateAsync(FenviTiaProject project, CancellationToken cancellationToken)
    {
        var certificateFolder = GetProjectDeletionCertificateFolder(project);
        // CreateDirectory does nothing if the folder already exists, so repeated deletions share
        // one certificate folder.
        Directory.CreateDirectory(certificateFolder);

        var now = DateTime.Now;
        // The Slug is used when non-empty, otherwise the Name. For example, "My Project!"
        // lowercases to "my project!", each run of non a-z0-9 characters becomes "-" giving
        // "my-project-", and trimming leaves "my-project".
        var safeName = (project.Slug.Length > 0 ? project.Slug : project.Name).ToLowerInvariant();
        safeName = Regex.Replace(safeName, "[^a-z0-9]+", "-").Trim('-');
        // A name made only of symbols trims to nothing, so a fixed fallback keeps the file name
        // well-formed.
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "project";

        // The timestamp prefix uses the invariant culture, so file names sort by time and do not
        // depend on the user's locale. Two deletions of the same slug within one second would
        // produce the same name.
        var markdownPath = Path.Combine(
            certificateFolder,
            now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + safeName + "-project-deletion.md");
        // ChangeExtension swaps only ".md" for ".json", so both files share the timestamped base
        // name.
        var jsonPath = Path.ChangeExtension(markdownPath, ".json");

        var inventory = InventoryFolder(project.ProjectFolder);
        var sourceFolders = FenviTiaProjectSources.Get(project);
        var sb = new StringBuilder();
        sb.AppendLine("# Central Brain Project Deletion Certificate");
        sb.AppendLine();
        sb.AppendLine("Project: " + project.Name);
        sb.AppendLine("Project ID: " + project.ProjectId);
        sb.AppendLine("Deleted at: " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
        sb.AppendLine("Deleted at UTC: " + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        sb.AppendLine();
        sb.AppendLine("## Deleted");
        sb.AppendLine("- Project output folder: " + project.ProjectFolder);
        sb.AppendLine("- Prepared LLM files, metadata, chunks, local vectors, MCP files, agent payload, reports, project settings, and encrypted project secrets.");
        sb.AppendLine("- Registry entry: " + _registry.GetProjectFilePath(project));
        sb.AppendLine();
        sb.AppendLine("## Not Deleted");
        if (sourceFolders.Count == 0)
        {
            sb.AppendLine("- Source folders: (not set)");
        }
        else
        {
            foreach (var sourceFolder in sourceFolders)
                sb.AppendLine("- Source folder: " + sourceFolder);
        }
        sb.AppendLine();
        sb.AppendLine("## Folder Inventory Before Deletion");
        // Counts use the invariant culture so the certificate reads the same on any locale. The
        // size goes through FormatBytes for display.
        sb.AppendLine("- Files: " + inventory.Count.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("- Folders: " + inventory.FolderCount.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("- Total size: " + FormatBytes(inventory.Bytes));
        sb.AppendLine("- Inventory hash: " + inventory.Signature);

        // The JSON mirrors the Markdown in machine-readable form. It also keeps the single
        // SourceFolder field alongside the full list, and it points back to the Markdown path.
        var json = new JsonObject
        {
            ["certificate_type"] = "project_deletion",
            ["project_id"] = project.ProjectId,
            ["project_name"] = project.Name,
            ["project_slug"] = project.Slug,
            ["deleted_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["project_folder_deleted"] = project.ProjectFolder,
            ["source_folder_not_deleted"] = project.SourceFolder,
            ["source_folders_not_deleted"] = JsonSerializer.SerializeToNode(sourceFolders),
            ["registry_entry_removed"] = _registry.GetProjectFilePath(project),
            ["secrets_deleted"] = true,
            ["file_count"] = inventory.Count,
            ["folder_count"] = inventory.FolderCount,
            ["total_bytes"] = inventory.Bytes,
            ["inventory_hash"] = inventory.Signature,
            ["certificate_markdown_path"] = markdownPath
        };

        // Both files are written as UTF-8 without a byte-order mark. If the token is cancelled
        // between the two writes, only the Markdown file exists.
        await File.WriteAllTextAsync(markdownPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken);
        await File.WriteAllTextAsync(jsonPath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken);
        return markdownPath;
    }

    /// <summary>
    /// Prefers OutputRootFolder, then the parent of the project folder, then the app log folder.
    /// The log folder is also used when the chosen folder is blank or missing. A fixed subfolder
    /// name under that location collects all certificates.
    /// </summary>
    private static string GetProjectDeletionCertificateFolder(FenviTiaProject project)
    {
        var preferredFolder = !string.IsNullOrWhiteSpace(project.OutputRootFolder)
            ? project.OutputRootFolder
            : Path.GetDirectoryName(project.ProjectFolder) ?? AppSupportLog.LogFolder;
        if (string.IsNullOrWhiteSpace(preferredFolder) || !Directory.Exists(preferredFolder))
            preferredFolder = AppSupportLog.LogFolder;

        return Path.Combine(preferredFolder, "central-brain-deletion-certificates");
    }

    /// <summary>
    /// Appending a separator to both sides stops prefix false positives. "/a/proj/" is not a prefix
    /// of "/a/project2/", while equal paths still match. The comparison ignores case, and any path
    /// error yields false.
    /// </summary>
    private static bool IsSameOrChildPath(string parentFolder, string candidateFolder)
    {
        try
        {
            var parent = Path.GetFullPath(parentFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidate = Path.GetFullPath(candidateFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return candidate.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets every project-bound control to its empty-state text. _currentProject is nulled before
    /// ClearConnectorUi, so the connector summary it refreshes shows the "select or create a
    /// project" message rather than stale counts.
    /// </summary>
    private void ClearCurrentProjectUi()
    {
        ClearMemoryPanel();
        _currentProject = null;
        _projectNameText.Text = "";
        _sourceFolderText.Text = "";
        _outputRootText.Text = "";
        _projectFolderText.Text = "";
        // Empty arrays are assigned instead of null, so the lists stay bound but show nothing.
        _fileList.ItemsSource = Array.Empty<ProjectFileState>();
        _assetList.ItemsSource = Array.Empty<ProjectFileState>();
        _fileSummaryText.Text = "Scan a project to review file status.";
        _assetSummaryText.Text = "Scan assets to review or remove documents.";
        _assetDetailsText.Text = "";
        _connectorList.ItemsSource = Array.Empty<CloudSourceConnector>();
        ClearConnectorUi();
        _runOcrSuggestionText.Text = "OCR check: select or scan a project to see scanned PDFs and photos that may need OCR.";
        _runHistoryText.Text = "Select a project to view run history.";
        _healthSummaryText.Text = "Select a project to see readiness, file status, and MCP connection health.";
        _healthDetailsText.Text = "";
        _mcpStatusText.Text = "MCP has not been deployed for this project yet.";
        UpdateMcpButtonStates(null);
        _metadataRawText.Text = "";
        _metadataUserText.Text = "";
        _documentSourceLinkText.Text = "";
        _documentDepartmentText.Text = "";
        _documentTypeText.Text = "";
        _documentOwnerText.Text = "";
        _documentAccessText.Text = "";
        _documentSearchWordsText.Text = "";
        _documentNotesText.Text = "";
        _chatGptTunnelIdText.Text = "";
        _mcpStatusText.Text = "MCP has not been deployed for this project yet.";
        _automaticIndexingCheck.IsChecked = true;
        _indexStatusText.Text = "Automatic indexing starts after a project is selected.";
        ResetNavigationDirtyState();
    }

    /// <summary>
    /// Reloads the full list from the registry each time. DisplayMemberBinding shows each item's
    /// Name property.
    /// </summary>
    private void RefreshProjectList()
    {
        var projects = _registry.ListProjects();
        _projectList.ItemsSource = projects;
        _projectList.DisplayMemberBinding = new Avalonia.Data.Binding("Name");
        RefreshNavigationAfterProjectListChange();
    }

    /// <summary>
    /// Returns true and logs a message while an operation is running. Callers abort their project
    /// change when it returns true.
    /// </summary>
    private bool ProjectSwitchBlocked()
    {
        if (!_isBusy)
            return false;
        AppendLog("Wait for the current operation to finish or cancel it before changing projects.");
        return true;
    }

    /// <summary>
    /// While busy, only re-selecting the current project is allowed. Any other Id is refused with
    /// the log message. An Id not found in the list leaves the selection unchanged.
    /// </summary>
    private void SelectProject(string projectId)
    {
        if (_isBusy && !string.Equals(_currentProject?.ProjectId, projectId, StringComparison.OrdinalIgnoreCase))
        {
            ProjectSwitchBlocked();
            return;
        }
        foreach (ProjectRegistryItem item in _projectList.Items.Cast<ProjectRegistryItem>())
        {
            if (item.ProjectId == projectId)
            {
                _projectList.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Remembers the selected connector's Id, rebinds, and restores the selection by Id. If that
    /// connector is gone, the first connector is selected, or nothing when the list is empty.
    /// </summary>
    private void RefreshConnectorList()
    {
        if (_currentProject == null)
        {
            _connectorList.ItemsSource = Array.Empty<CloudSourceConnector>();
            RefreshConnectorSummary();
            return;
        }

        var selectedId = SelectedConnector()?.Id;
        // The list is cleared first so it rebinds even though the same collection instance is
        // assigned again.
        _connectorList.ItemsSource = null;
        _connectorList.ItemsSource = _currentProject.CloudSources.Connectors;
        _connectorList.DisplayMemberBinding = new Avalonia.Data.Binding("Name");

        if (!string.IsNullOrWhiteSpace(selectedId))
            _connectorList.SelectedItem = _currentProject.CloudSources.Connectors.FirstOrDefault(connector => connector.Id == selectedId);

        if (_connectorList.SelectedItem == null && _currentProject.CloudSources.Connectors.Count > 0)
            _connectorList.SelectedIndex = 0;

        RefreshConnectorSummary();
    }

    private CloudSourceConnector? SelectedConnector()
    {
        // A failed run saves and reloads the project without rebinding the list, so the selected
        // connector is looked up by Id in the current project.
        return _currentProject?.CloudSources.Connectors.FirstOrDefault(item => item.Id == (_connectorList.SelectedItem as CloudSourceConnector)?.Id);
    }

    /// <summary>
    /// Adds a connector with provider-specific defaults, saves the project, and selects it in the
    /// editor. Without a current project it only logs.
    /// </summary>
    private void AddConnector(string provider)
    {
        if (_currentProject == null)
        {
            AppendLog("Create or select a project first.");
            return;
        }

        // Runs before the list is rebound and the selection moves to the new connector, which
        // takes the selection off the connector being edited.
        SaveConnectorDraftToProject();

        // Any provider other than SharePoint or Google Drive gets the OneDrive base name.
        var baseName = provider switch
        {
            "SharePoint" => "SharePoint source",
            "Google Drive" => "Google Drive source",
            _ => "OneDrive source"
        };

        // Google Drive gets an empty tenant and the others get "common". Only SharePoint starts
        // with "Shared Documents" as its folder path.
        var connector = new CloudSourceConnector
        {
            Provider = provider,
            Name = UniqueConnectorName(baseName),
            TenantId = provider == "Google Drive" ? "" : "common",
            FolderPath = provider == "SharePoint" ? "Shared Documents" : "",
            IncludeSubfolders = true,
            Enabled = true
        };

        _currentProject.CloudSources.Connectors.Add(connector);
        _registry.SaveProject(_currentProject);
        RefreshConnectorList();
        _connectorList.SelectedItem = connector;
        LoadSelectedConnectorIntoUi();
        AppendLog("Added " + provider + " connector.");
    }

    /// <summary>
    /// Appends the lowest free number from 2 up, ignoring case. If "OneDrive source" and "OneDrive
    /// source 2" both exist, the result is "OneDrive source 3".
    /// </summary>
    private string UniqueConnectorName(string baseName)
    {
        if (_currentProject == null) return baseName;
        var candidate = baseName;
        var number = 2;
        while (_currentProject.CloudSources.Connectors.Any(connector => string.Equals(connector.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = baseName + " " + number++.ToString(CultureInfo.InvariantCulture);
        return candidate;
    }

    /// <summary>
    /// Deletes the connector's secrets before removing the connector and saving the project.
    /// </summary>
    private void RemoveSelectedConnector()
    {
        if (_currentProject == null || SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        var secrets = _secrets.LoadSecrets(_currentProject);
        // The key prefix is "CONNECTOR_" plus the Id with non-alphanumerics removed and
        // uppercased, then "_". For example, Id "ab-12" gives "CONNECTOR_AB12_". ToList snapshots
        // the matching keys so removing them does not change the dictionary while it is being
        // enumerated.
        foreach (var key in secrets.Keys.Where(key => key.StartsWith("CONNECTOR_" + Regex.Replace(connector.Id, "[^A-Za-z0-9]", "").ToUpperInvariant() + "_", StringComparison.OrdinalIgnoreCase)).ToList())
            secrets.Remove(key);
        _secrets.SaveSecrets(_currentProject, secrets);

        _currentProject.CloudSources.Connectors.Remove(connector);
        _registry.SaveProject(_currentProject);
        RefreshConnectorList();
        ClearConnectorUi();
        AppendLog("Removed connector: " + connector.Name);
    }

    /// <summary>
    /// Fills every editor field from the selected connector and its stored secrets, or clears the
    /// editor when nothing is selected.
    /// </summary>
    private void LoadSelectedConnectorIntoUi()
    {
        if (_currentProject == null || SelectedConnector() is not { } connector)
        {
            ClearConnectorUi();
            return;
        }

        var secrets = _secrets.LoadSecrets(_currentProject);
        _connectorNameText.Text = connector.Name;
        _connectorEnabled.IsChecked = connector.Enabled;
        // A connector with a blank provider is shown as OneDrive, the same default used by
        // AddConnector and ClearConnectorUi.
        _connectorProviderCombo.SelectedItem = string.IsNullOrWhiteSpace(connector.Provider) ? "OneDrive" : connector.Provider;
        _connectorTenantText.Text = connector.TenantId;
        _connectorClientIdText.Text = connector.ClientId;
        _connectorSiteHostText.Text = connector.SiteHost;
        _connectorSitePathText.Text = connector.SitePath;
        _connectorSiteIdText.Text = connector.SiteId;
        _connectorDriveIdText.Text = connector.DriveId;
        _connectorFolderIdText.Text = connector.FolderId;
        _connectorFolderPathText.Text = connector.FolderPath;
        _connectorIncludeSubfolders.IsChecked = connector.IncludeSubfolders;
        _connectorClientSecretText.Text = CloudConnectorService.GetSecret(secrets, connector, "CLIENT_SECRET");
        _connectorAccessTokenText.Text = CloudConnectorService.GetSecret(secrets, connector, "ACCESS_TOKEN");
        _connectorRefreshTokenText.Text = CloudConnectorService.GetSecret(secrets, connector, "REFRESH_TOKEN");
        // These fields keep the secret values as loaded, separate from what the user may later
        // type into the boxes.
        _loadedConnectorAccessToken = _connectorAccessTokenText.Text ?? "";
        _loadedConnectorRefreshToken = _connectorRefreshTokenText.Text ?? "";
        _loadedConnectorClientSecret = _connectorClientSecretText.Text ?? "";
        _connectorStatusText.Text = BuildConnectorStatus(connector);
        RefreshConnectorSummary();
        UpdateConnectorFieldStates();
    }

    /// <summary>
    /// The defaults match a fresh connector: enabled, tenant "common", OneDrive, and subfolders
    /// included.
    /// </summary>
    private void ClearConnectorUi()
    {
        _connectorNameText.Text = "";
        _connectorEnabled.IsChecked = true;
        _connectorProviderCombo.SelectedItem = "OneDrive";
        _connectorTenantText.Text = "common";
        _connectorClientIdText.Text = "";
        _connectorClientSecretText.Text = "";
        _connectorSiteHostText.Text = "";
        _connectorSitePathText.Text = "";
        _connectorSiteIdText.Text = "";
        _connectorDriveIdText.Text = "";
        _connectorFolderIdText.Text = "";
        _connectorFolderPathText.Text = "";
        _connectorIncludeSubfolders.IsChecked = true;
        _connectorAccessTokenText.Text = "";
        _connectorRefreshTokenText.Text = "";
        // The loaded-secret snapshots are cleared too, so no values from a previous connector
        // remain.
        _loadedConnectorAccessToken = _loadedConnectorRefreshToken = _loadedConnectorClientSecret = "";
        _connectorStatusText.Text = "Add or select a connector.";
        _connectorPreviewText.Text = "Select a connector, then use Preview Inventory to see what is already synced into the local cache.";
        RefreshConnectorSummary();
        UpdateConnectorFieldStates();
    }

    /// <summary>
    /// Builds a five-line status: provider, enabled state and credential state; last sync in local
    /// time; files seen and downloaded; the last message; and the cache folder. Secrets are
    /// reloaded on each call.
    /// </summary>
    private string BuildConnectorStatus(CloudSourceConnector connector)
    {
        var last = connector.LastSyncUtc == null ? "not synced yet" : connector.LastSyncUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        var secrets = _currentProject == null ? new Dictionary<string, string>() : _secrets.LoadSecrets(_currentProject);
        var hasCredential = ConnectorHasUsableCredential(connector, secrets);
        var folder = string.IsNullOrWhiteSpace(connector.LocalFolder) ? "(not created yet)" : connector.LocalFolder;
        return connector.Provider + " | " + (connector.Enabled ? "enabled" : "disabled") + " | " + (hasCredential ? "signed in or token present" : "needs sign-in") + Environment.NewLine +
               "Last sync: " + last + Environment.NewLine +
               "Files seen last sync: " + connector.LastSyncFileCount.ToString(CultureInfo.InvariantCulture) + " | downloaded: " + connector.LastDownloadedCount.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
               (string.IsNullOrWhiteSpace(connector.LastSyncMessage) ? "No sync message yet." : connector.LastSyncMessage) + Environment.NewLine +
               "Local cache: " + folder;
    }

    /// <summary>
    /// With no connectors, both the summary and health texts get fixed guidance and the method
    /// returns early. Otherwise, for example, three connectors with two enabled give "3 cloud
    /// source(s), 2 enabled." followed by the selected connector's state.
    /// </summary>
    private void RefreshConnectorSummary()
    {
        if (_currentProject == null)
        {
            _connectorSummaryText.Text = "Select or create a project before adding cloud sources.";
            return;
        }

        var total = _currentProject.CloudSources.Connectors.Count;
        var enabled = _currentProject.CloudSources.Connectors.Count(connector => connector.Enabled);
        if (total == 0)
        {
            _connectorSummaryText.Text = "No cloud sources connected yet. Add OneDrive, SharePoint, or Google Drive to let this project pull from controlled cloud folders.";
            _connectorHealthText.Text = "No connectors yet. Add OneDrive, SharePoint, or Google Drive to begin.";
            return;
        }

        var selected = SelectedConnector();
        _connectorSummaryText.Text = total.ToString(CultureInfo.InvariantCulture) + " cloud source(s), " + enabled.ToString(CultureInfo.InvariantCulture) + " enabled. " +
                                     (selected == null ? "Select a connector to edit it." : selected.Name + " is " + (selected.Enabled ? "enabled" : "disabled") + " and " + BuildConnectorCredentialLabel(selected) + ".");
        _connectorHealthText.Text = BuildConnectorHealthCenter(_currentProject);
    }

    /// <summary>
    /// Produces one block per connector headed by a state tag. Enabled with a usable credential
    /// gives GREEN, enabled without one gives YELLOW, and disabled gives GRAY whatever the
    /// credentials.
    /// </summary>
    private string BuildConnectorHealthCenter(FenviTiaProject project)
    {
        if (project.CloudSources.Connectors.Count == 0)
            return "No connectors yet. Add OneDrive, SharePoint, or Google Drive to begin.";

        var secrets = _secrets.LoadSecrets(project);
        var sb = new StringBuilder();
        foreach (var connector in project.CloudSources.Connectors)
        {
            var hasCredential = ConnectorHasUsableCredential(connector, secrets);
            // The cache counts only if the folder is set and still exists on disk. A deleted cache
            // shows "not created yet" even after earlier syncs.
            var cacheExists = !string.IsNullOrWhiteSpace(connector.LocalFolder) && Directory.Exists(connector.LocalFolder);
            var state = connector.Enabled && hasCredential ? "[GREEN]" : connector.Enabled ? "[YELLOW]" : "[GRAY]";
            var last = connector.LastSyncUtc == null ? "not synced" : connector.LastSyncUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            sb.AppendLine(state + " " + connector.Name);
            sb.AppendLine("  Provider: " + connector.Provider);
            sb.AppendLine("  Sign-in: " + (hasCredential ? "ready" : "needs sign-in"));
            sb.AppendLine("  Last sync: " + last);
            sb.AppendLine("  Last seen/downloaded: " + connector.LastSyncFileCount.ToString(CultureInfo.InvariantCulture) + "/" + connector.LastDownloadedCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("  Cache: " + (cacheExists ? connector.LocalFolder : "not created yet"));
            if (!string.IsNullOrWhiteSpace(connector.LastSyncMessage))
                sb.AppendLine("  Note: " + connector.LastSyncMessage.Replace(Environment.NewLine, " "));
            sb.AppendLine();
        }

        // TrimEnd drops the blank line added after the last block.
        return sb.ToString().TrimEnd();
    }
}
