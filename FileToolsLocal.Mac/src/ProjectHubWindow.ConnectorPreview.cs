/*
 * Builds the checks, previews and folder picker for the selected cloud source connector in the
 * project hub window. The readiness report is worked out locally from connector fields and stored
 * secrets. The inventory preview walks the connector's local cache folder on disk. The cloud
 * preview and browse actions call _cloudConnectors.PreviewConnectorAsync and render or pick from
 * its result. Each action first needs a current project and a selected connector, then calls
 * SaveConnectorDraftToProject before reading the connector. Most actions then save through
 * _registry and rebind the connector list. The folder picker awaits a TaskCompletionSource set by
 * its buttons or by closing, and writes the choice into the folder text fields and the connector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Loads the project's secrets again on every call; without a project it returns the fixed "not
    /// checked" label instead of consulting any store.
    /// </summary>
    private string BuildConnectorCredentialLabel(CloudSourceConnector connector)
    {
        if (_currentProject is null) return "not checked";
        var secrets = _secrets.LoadSecrets(_currentProject);
        return ConnectorHasUsableCredential(connector, secrets) ? "signed in" : "waiting for sign-in";
    }

    /// <summary>
    /// Either an access token or a refresh token is enough. The check only needs a non-blank value,
    /// so an expired or rejected token still counts as usable here.
    /// </summary>
    private static bool ConnectorHasUsableCredential(CloudSourceConnector connector, Dictionary<string, string> secrets)
    {
        return !string.IsNullOrWhiteSpace(CloudConnectorService.GetSecret(secrets, connector, "ACCESS_TOKEN"))
               || !string.IsNullOrWhiteSpace(CloudConnectorService.GetSecret(secrets, connector, "REFRESH_TOKEN"));
    }

    /// <summary>
    /// Sorts each check into "ready" or "needs attention"; only the second list decides the
    /// heading. For example, an enabled, named Google Drive connector with a refresh token and no
    /// folder ID yields "Ready to sync." followed only by [OK] lines, including "will use My Drive
    /// root".
    /// </summary>
    private static string BuildConnectorReadinessReport(
        FenviTiaProject project,
        CloudSourceConnector connector,
        Dictionary<string, string> secrets)
    {
        var ready = new List<string>();
        var needsAttention = new List<string>();

        if (connector.Enabled) ready.Add("Connector is enabled.");
        else needsAttention.Add("Connector is disabled. Turn on \"Use this connector\" before scheduled syncs.");

        if (!string.IsNullOrWhiteSpace(connector.Name)) ready.Add($"Friendly name is set: {connector.Name}");
        else needsAttention.Add("Add a plain-English name so users know what this source is.");

        // Both provider tests ignore case. Any provider that is not Google Drive, including
        // unknown names, falls under the Microsoft tenant check below.
        var isGoogle = string.Equals(connector.Provider, "Google Drive", StringComparison.OrdinalIgnoreCase);
        var isSharePoint = string.Equals(connector.Provider, "SharePoint", StringComparison.OrdinalIgnoreCase);
        var hasToken = ConnectorHasUsableCredential(connector, secrets);
        var hasClient = !string.IsNullOrWhiteSpace(connector.ClientId);

        // Exactly one credential line is added: a stored token wins, a client ID without a token
        // points to the sign-in steps, and neither gives the setup hint.
        if (hasToken) ready.Add("Sign-in token is stored securely for this project.");
        else if (hasClient) needsAttention.Add("Start Sign-In, approve the browser code, then click Finish Sign-In.");
        else needsAttention.Add("Add an OAuth client ID in Advanced settings or paste a token before syncing.");

        // Runs for every non-Google provider, so SharePoint and any other provider both need a
        // tenant value.
        if (!isGoogle && string.IsNullOrWhiteSpace(connector.TenantId))
            needsAttention.Add("Microsoft tenant is blank. Use \"common\" or a tenant ID in Advanced settings.");

        if (isSharePoint)
        {
            var hasKnownSite = !string.IsNullOrWhiteSpace(connector.SiteId);
            // A site ID on its own is enough, but a search target needs both host and path; a host
            // with a blank path fails.
            var hasSearchTarget = !string.IsNullOrWhiteSpace(connector.SiteHost) && !string.IsNullOrWhiteSpace(connector.SitePath);
            if (hasKnownSite || hasSearchTarget) ready.Add("SharePoint site target is configured.");
            else needsAttention.Add("SharePoint needs a site host plus site path, or a known site ID, in Advanced settings.");
        }

        // A Google Drive connector never adds a folder warning, because a blank folder ID falls
        // back to the root. Other providers accept either a path or an ID.
        if (isGoogle)
        {
            ready.Add(string.IsNullOrWhiteSpace(connector.FolderId)
                ? "Google Drive will use My Drive root."
                : "Google Drive folder ID is set.");
        }
        else if (!string.IsNullOrWhiteSpace(connector.FolderPath) || !string.IsNullOrWhiteSpace(connector.FolderId))
        {
            ready.Add("Folder/library target is set.");
        }
        else
        {
            ready.Add("No folder target set; sync will start from the default/root location.");
        }

        // The cache path is only computed and reported here; whether the folder exists is not
        // checked.
        var localFolder = CloudConnectorService.GetConnectorLocalFolder(project, connector);
        ready.Add($"Local cache path: {localFolder}");
        ready.Add("This test validates settings locally. It does not call Microsoft or Google.");

        var builder = new StringBuilder();
        builder.AppendLine(needsAttention.Count == 0 ? "Ready to sync." : "Needs attention before sync.");
        builder.AppendLine();
        foreach (var item in ready) builder.AppendLine($"[OK] {item}");
        foreach (var item in needsAttention) builder.AppendLine($"[Fix] {item}");
        // TrimEnd drops the newline left by the last AppendLine, so the status text has no
        // trailing blank line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Reads only the local disk, never the cloud. Counts, size, type groups and newest files all
    /// come from one recursive listing of the cache folder.
    /// </summary>
    private static string BuildConnectorInventoryPreview(string localFolder)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Local cache:");
        builder.AppendLine(localFolder);
        builder.AppendLine();

        // A missing folder returns early with a hint, so nothing below has to handle a nonexistent
        // directory.
        if (!Directory.Exists(localFolder))
        {
            builder.AppendLine("No local cache exists yet.");
            builder.AppendLine("Run Sync Selected Connector after sign-in. The connector will download new or changed cloud files here.");
            return builder.ToString().TrimEnd();
        }

        // The listing is materialised once because it is walked several times below (sum, filter,
        // grouping and sorting). Errors raised while enumerating are not caught here; the
        // inventory preview action catches them.
        var files = Directory.EnumerateFiles(localFolder, "*", SearchOption.AllDirectories).ToList();
        // A file that vanishes or cannot be read adds 0 bytes instead of aborting the total.
        var totalBytes = files.Sum(path =>
        {
            try { return new FileInfo(path).Length; }
            catch { return 0L; }
        });
        var supported = files.Where(IsFenviTiaSupportedFile).ToList();
        // Derived by subtraction. For example, 12 cached files of which 9 match the supported list
        // gives "Other file types: 3".
        var unsupported = files.Count - supported.Count;

        builder.AppendLine($"Files in cache: {files.Count.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Ready for Central Brain: {supported.Count.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Other file types: {unsupported.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Total size: {FormatBytes(totalBytes)}");
        builder.AppendLine();

        // An empty cache still prints the zero counts above before returning, and skips the type
        // and newest-file sections.
        if (files.Count == 0)
        {
            builder.AppendLine("Cache is empty. Run sync to pull files from the cloud source.");
            return builder.ToString().TrimEnd();
        }

        builder.AppendLine("By type:");
        // Groups by lowercased extension, or "(none)" when there is none. Groups sort by count
        // descending, then by name, and only the top 10 show. With 5 .pdf, 5 .docx and 2 .txt
        // files the order is .docx: 5, .pdf: 5, .txt: 2.
        foreach (var group in files
                     .GroupBy(path => Path.GetExtension(path).ToLowerInvariant() is { Length: > 0 } extension ? extension : "(none)")
                     .OrderByDescending(group => group.Count())
                     .ThenBy(group => group.Key)
                     .Take(10))
        {
            builder.AppendLine($"  {group.Key}: {group.Count().ToString(CultureInfo.InvariantCulture)}");
        }

        builder.AppendLine();
        builder.AppendLine("Newest files:");
        // Takes the 8 most recently written files by UTC time. A file whose timestamp cannot be
        // read gets DateTime.MinValue and sorts last.
        foreach (var path in files
                     .OrderByDescending(path =>
                     {
                         try { return File.GetLastWriteTimeUtc(path); }
                         catch { return DateTime.MinValue; }
                     })
                     .Take(8))
        {
            builder.AppendLine($"  {SafeRelative(localFolder, path)}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// The match ignores case because the extension is lowercased first. Only the last extension
    /// counts, and a file with no extension never matches.
    /// </summary>
    private static bool IsFenviTiaSupportedFile(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".pdf" or ".docx" or ".txt" or ".md" or ".markdown" or ".csv" or ".xlsx" or
            ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".tiff" or ".tif" or ".gif" or ".svg" or ".heic" or
            ".mp4" or ".mov" or ".mkv" or ".webm" or ".avi" or ".m4v" or ".wmv" or ".mpg" or ".mpeg" or ".3gp" or
            ".mp3" or ".wav" or ".m4a" or ".aac" or ".flac" or ".ogg" or ".wma";
    }

    /// <summary>
    /// Falls back to the full path when a relative path cannot be built, so one odd path cannot
    /// break the preview listing.
    /// </summary>
    private static string SafeRelative(string root, string path)
    {
        try
        {
            return Path.GetRelativePath(root, path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The draft is copied into the project before the registry save so the editor's edits are
    /// persisted. The list is rebound only after the save.
    /// </summary>
    private void SaveSelectedConnector()
    {
        if (_currentProject is null || SelectedConnector() is not { } selected)
        {
            AppendLog("Select a connector first.");
            return;
        }
        SaveConnectorDraftToProject();
        _registry.SaveProject(_currentProject);
        RefreshConnectorList();
        AppendLog($"Saved connector.");
    }

    /// <summary>
    /// Local-only check: it copies the draft into the project so the report sees current edits, but
    /// it never calls _registry.SaveProject here. Those edits are therefore not persisted by this
    /// action.
    /// </summary>
    private void TestSelectedConnector()
    {
        if (_currentProject is null || SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        try
        {
            SaveConnectorDraftToProject();
            var secrets = _secrets.LoadSecrets(_currentProject);
            var report = BuildConnectorReadinessReport(_currentProject, connector, secrets);
            _connectorStatusText.Text = report;
            RefreshConnectorSummary();
            AppendLog($"Connector test completed for {connector.Name}.");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Connector test failed.", ex);
            AppendLog($"Connector test failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores the computed cache path on the connector and saves the project before previewing, so
    /// the recorded LocalFolder matches the folder being listed.
    /// </summary>
    private void PreviewSelectedConnectorInventory()
    {
        if (_currentProject is null || SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        try
        {
            SaveConnectorDraftToProject();
            var localFolder = CloudConnectorService.GetConnectorLocalFolder(_currentProject, connector);
            connector.LocalFolder = localFolder;
            _connectorStatusText.Text = BuildConnectorStatus(connector);
            _registry.SaveProject(_currentProject);
            // Rebinding the list clears the connector editor, so the preview is shown after it.
            RefreshConnectorList();
            _connectorPreviewText.Text = BuildConnectorInventoryPreview(localFolder);
            AppendLog($"Previewed local cloud cache for {connector.Name}.");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Connector inventory preview failed.", ex);
            AppendLog($"Preview failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Scan limits come from the preview combos and the include-subfolders box, and the
    /// cancellation token comes from RunWithProjectAsync. The result's LocalFolder replaces the
    /// connector's value before the project is saved.
    /// </summary>
    private async Task PreviewCloudChangesAsync()
    {
        if (_currentProject is null || SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveConnectorDraftToProject();
            var result = await _cloudConnectors.PreviewConnectorAsync(
                project,
                connector,
                _secrets.LoadSecrets(project),
                BuildConnectorPreviewOptions(),
                token);
            connector.LocalFolder = result.LocalFolder;
            _connectorStatusText.Text = BuildConnectorStatus(connector);
            _registry.SaveProject(project);
            RefreshConnectorList();
            // Set after RefreshConnectorList, in the same order as the local inventory preview.
            _connectorPreviewText.Text = BuildCloudPreviewText(result);
            AppendLog($"Previewed cloud changes for {connector.Name}: {result.NewFiles.ToString(CultureInfo.InvariantCulture)} new, {result.ChangedFiles.ToString(CultureInfo.InvariantCulture)} changed.");
        }, true);
    }

    /// <summary>
    /// Uses the same PreviewConnectorAsync call as the change preview to get the folder choices.
    /// The project is saved only when a folder is picked. The folder-count log line is written even
    /// after Cancel.
    /// </summary>
    private async Task BrowseCloudSourceAsync()
    {
        if (_currentProject is null || SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveConnectorDraftToProject();
            var result = await _cloudConnectors.PreviewConnectorAsync(
                project,
                connector,
                _secrets.LoadSecrets(project),
                BuildConnectorPreviewOptions(),
                token);
            _connectorPreviewText.Text = BuildCloudBrowseText(result);
            var selected = await ShowCloudFolderPickerAsync(result);
            if (selected is not null)
            {
                // Writes the choice into the editor fields and onto the connector; the draft save
                // then runs with those updated fields before the project is saved.
                ApplyCloudFolderSelection(connector, selected);
                SaveConnectorDraftToProject();
                _registry.SaveProject(project);
                _connectorStatusText.Text = BuildConnectorStatus(connector);
                RefreshConnectorList();
                AppendLog($"Selected cloud folder for {connector.Name}: {selected.DisplayText}");
            }
            AppendLog($"Cloud source browser found {result.FolderOptions.Count.ToString(CultureInfo.InvariantCulture)} folder option(s) for {connector.Name}.");
        }, true);
    }

    /// <summary>
    /// Prefers the structured FolderChoices. Otherwise it builds options from the plain
    /// FolderOptions paths, with the last path segment as the name and no folder or drive ID. For
    /// example, "Shared/Reports" becomes Name "Reports", Path "Shared/Reports". With no options it
    /// shows the browse text as a notice and returns null.
    /// </summary>
    private async Task<CloudConnectorFolderOption?> ShowCloudFolderPickerAsync(CloudConnectorPreviewResult result)
    {
        var options = result.FolderChoices.Count > 0
            ? result.FolderChoices
            : result.FolderOptions.Select(path => new CloudConnectorFolderOption
            {
                Provider = result.Provider,
                Name = Path.GetFileName(path),
                Path = path
            }).ToList();
        if (options.Count == 0) { await ShowNoticeAsync("Cloud source browser", BuildCloudBrowseText(result)); return null; }

        // Each button sets a result before calling Close, so the Closed handler's
        // TrySetResult(null) is ignored. Closing the window any other way resolves the task with
        // null.
        var tcs = new TaskCompletionSource<CloudConnectorFolderOption?>();
        var window = new Window
        {
            Title = "Select Cloud Folder",
            Width = 780, Height = 620, MinWidth = 680, MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };
        // The first folder starts selected, so "Use Selected Folder" returns it if the user clicks
        // nothing else. The as-cast yields null if the selection is cleared.
        var list = new ListBox { ItemsSource = options, MinHeight = 330, DisplayMemberBinding = new Avalonia.Data.Binding(nameof(CloudConnectorFolderOption.DisplayText)), SelectedIndex = 0 };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Choose the cloud folder to sync", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = "Central Brain will read from the selected folder/library and copy matching files into this project's local cloud cache. It will not delete or edit cloud files.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") });
        panel.Children.Add(list);
        panel.Children.Add(new TextBlock
        {
            Text = result.Provider == "Google Drive"
                ? "Google Drive selections use the folder ID automatically, so users do not need to paste one."
                : "OneDrive and SharePoint selections use the folder path and keep the folder ID when available.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("#B8C1CA")
        });
        // "Use Root Folder" returns an option with no Path or FolderId. ApplyCloudFolderSelection
        // treats that as clearing the ID field.
        panel.Children.Add(Row(
            Button("Cancel", (_, _) => { tcs.TrySetResult(null); window.Close(); }),
            Button("Use Root Folder", (_, _) => { tcs.TrySetResult(new CloudConnectorFolderOption { Provider = result.Provider, Name = "Root / default folder" }); window.Close(); }),
            Button("Use Selected Folder", (_, _) => { tcs.TrySetResult(list.SelectedItem as CloudConnectorFolderOption); window.Close(); })));
        window.Content = Scroll(panel);
        window.Closed += (_, _) => tcs.TrySetResult(null);
        // Shown non-modally with this window as owner. The method waits on the completion source
        // rather than on a modal dialog result.
        window.Show(this);
        return await tcs.Task;
    }

    /// <summary>
    /// Updates the editor fields first, then copies their trimmed text back onto the connector so
    /// the two agree. For example, a OneDrive pick with Path "Docs" and a blank FolderId sets the
    /// path field to "Docs" and keeps the existing ID, which the connector then takes again.
    /// </summary>
    private void ApplyCloudFolderSelection(CloudSourceConnector connector, CloudConnectorFolderOption selected)
    {
        var isGoogle = string.Equals(connector.Provider, "Google Drive", StringComparison.OrdinalIgnoreCase);
        _connectorFolderPathText.Text = selected.Path ?? "";
        // Google Drive always takes the picked folder ID, even a blank one, because it targets
        // folders by ID only. For other providers a blank ID leaves the existing ID field
        // untouched, unless the path is blank too (the root choice), which clears it.
        if (!string.IsNullOrWhiteSpace(selected.FolderId) || isGoogle || string.IsNullOrWhiteSpace(selected.Path))
            _connectorFolderIdText.Text = selected.FolderId ?? "";
        // A picked option without a drive ID leaves the current drive ID field as it is.
        if (!string.IsNullOrWhiteSpace(selected.DriveId))
            _connectorDriveIdText.Text = selected.DriveId;

        connector.FolderPath = _connectorFolderPathText.Text?.Trim() ?? "";
        connector.FolderId = _connectorFolderIdText.Text?.Trim() ?? "";
        connector.DriveId = _connectorDriveIdText.Text?.Trim() ?? "";
    }

    /// <summary>
    /// Needs only a selected connector, not a current project, because the explanation is built
    /// from the connector alone.
    /// </summary>
    private async Task ShowConnectorPermissionsAsync()
    {
        if (SelectedConnector() is not { } connector)
        {
            AppendLog("Select a connector first.");
            return;
        }

        await ShowNoticeAsync("Connector permissions", BuildConnectorPermissionExplanation(connector));
    }

    /// <summary>
    /// Turns the combo texts into scan limits. A preset that is neither "Fast…" nor "Deep…" keeps
    /// the defaults from CloudConnectorPreviewOptions. A null selection becomes "", which gives the
    /// defaults and depth 3.
    /// </summary>
    private CloudConnectorPreviewOptions BuildConnectorPreviewOptions()
    {
        var preset = Convert.ToString(_connectorPreviewSizeCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "";
        var depth = Convert.ToString(_connectorPreviewDepthCombo.SelectedItem, CultureInfo.InvariantCulture) ?? "";
        var options = new CloudConnectorPreviewOptions();

        if (preset.StartsWith("Fast", StringComparison.OrdinalIgnoreCase))
        {
            options.MaxFiles = 500;
            options.MaxFolders = 150;
            options.MaxPages = 12;
        }
        else if (preset.StartsWith("Deep", StringComparison.OrdinalIgnoreCase))
        {
            options.MaxFiles = 10000;
            options.MaxFolders = 2000;
            options.MaxPages = 180;
        }

        options.IncludeSubfolders = _connectorIncludeSubfolders.IsChecked == true;
        // Depth is matched by prefix: "Selected…" gives 0, "6…" gives 6, "All…" gives -1, and any
        // other text gives 3. The -1 value is shown as "all" in the cloud preview text.
        if (depth.StartsWith("Selected", StringComparison.OrdinalIgnoreCase)) options.MaxDepth = 0;
        else if (depth.StartsWith("6", StringComparison.OrdinalIgnoreCase)) options.MaxDepth = 6;
        else if (depth.StartsWith("All", StringComparison.OrdinalIgnoreCase)) options.MaxDepth = -1;
        else options.MaxDepth = 3;
        return options;
    }

    /// <summary>
    /// Renders only the returned result, so the caps shown are the ones the result reports, not the
    /// options built from the combos.
    /// </summary>
    private static string BuildCloudPreviewText(CloudConnectorPreviewResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Cloud sync preview for {result.ConnectorName}");
        builder.AppendLine($"Provider: {result.Provider}");
        builder.AppendLine($"Local cache: {result.LocalFolder}");
        builder.AppendLine();
        builder.AppendLine($"Remote files found: {result.RemoteFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Ready for Central Brain: {result.SupportedFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Ignored file types: {result.UnsupportedFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"New files: {result.NewFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Changed files: {result.ChangedFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Already synced: {result.UnchangedFiles.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Remote size reported: {FormatBytes(result.TotalBytes)}");
        builder.AppendLine($"Pages read: {result.PagesRead.ToString(CultureInfo.InvariantCulture)} | folders scanned: {result.FoldersScanned.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Preview caps: {result.MaxFiles.ToString(CultureInfo.InvariantCulture)} files, {result.MaxFolders.ToString(CultureInfo.InvariantCulture)} folders, {result.MaxPages.ToString(CultureInfo.InvariantCulture)} pages, depth {(result.MaxDepth < 0 ? "all" : result.MaxDepth.ToString(CultureInfo.InvariantCulture))}");

        // A partial result uses the service's limit reason when one is given, otherwise a generic
        // safety-limit message.
        if (result.IsPartial)
        {
            builder.AppendLine();
            builder.AppendLine($"Partial preview: {(string.IsNullOrWhiteSpace(result.LimitReason) ? "A preview safety limit was reached." : result.LimitReason)}");
            builder.AppendLine("Use a narrower folder or choose Deep preview when you need a larger scan.");
        }

        builder.AppendLine();
        builder.AppendLine("Nothing has been downloaded yet. Press Sync Selected Connector to download new or changed files.");

        // The sample section is left out entirely when the result has no sample files.
        if (result.SampleFiles.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Newest sample files:");
            foreach (var file in result.SampleFiles)
            {
                builder.AppendLine($"  {file}");
            }
        }

        return builder.ToString().TrimEnd();
    }
}
