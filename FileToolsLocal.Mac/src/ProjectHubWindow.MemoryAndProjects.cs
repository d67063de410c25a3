/*
 * Builds and drives the project hub's Memory tab and handles creating, opening and deleting
 * projects. The memory controls are window fields that BuildMemoryTab arranges once;
 * ClearMemoryPanel, RefreshMemoryPanel, SearchMemoryNotesAsync and PopulateMemoryNotes refill them
 * from a ProjectMemoryStore. OpenMemoryStore builds that store fresh from the current project on
 * each call. Project creation validates the form before the registry saves anything. Deletion
 * confirms with the user, then removes outputs and the folder before the registry entry, retrying
 * the folder removal because synced or locked files can hold it open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FileToolsLocal.Core;
using Velopack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Only lays out the shared memory controls and wires buttons; their content is filled later by
    /// RefreshMemoryPanel and PopulateMemoryNotes, so the tab can be built before any project is
    /// selected.
    /// </summary>
    private Control BuildMemoryTab()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(PageHeading("Memory", "What your AI assistants have saved for this project."));
        panel.Children.Add(_memoryDisabledNotice);
        panel.Children.Add(_memoryStatusText);
        panel.Children.Add(Row(Button("Refresh", (_, _) => RefreshMemoryPanel()), Button("Open Memory Folder", (_, _) => OpenMemoryFolder())));
        panel.Children.Add(Section("Resume brief", InfoText("This is the text an assistant receives at the end of central_brain_ping so it can pick up where the last session left off."),
            new Border
            {
                Background = Brush("#0C0F13"),
                BorderBrush = Brush("#283039"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = _memoryResumeText
            }));
        // The search box takes the star column and stretches, while the button keeps its natural
        // width in the Auto column.
        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        var searchButton = Button("Search", async (_, _) => await SearchMemoryNotesAsync());
        Grid.SetColumn(_memorySearchText, 0);
        Grid.SetColumn(searchButton, 1);
        searchRow.Children.Add(_memorySearchText);
        searchRow.Children.Add(searchButton);
        panel.Children.Add(Section("Saved notes", searchRow, _memoryListCaption, _memoryNotesPanel));
        return panel;
    }

    /// <summary>
    /// Puts every memory control back to its empty starting state, so a refresh never shows notes
    /// or a brief left over from the previous project.
    /// </summary>
    private void ClearMemoryPanel()
    {
        _memoryResumeText.Text = "";
        _memoryNotesPanel.Children.Clear();
        _memorySearchText.Text = "";
        _memoryListCaption.Text = "Newest notes";
        _memoryDisabledNotice.IsVisible = false;
        _memoryStatusText.Text = "Select Memory to load notes for this project.";
    }

    /// <summary>
    /// Reloads status, resume brief and the 100 most recent notes for the current project,
    /// resetting the search caption to "Newest notes". On a read failure the error is logged and
    /// shown in the status line instead of raising a dialog.
    /// </summary>
    private void RefreshMemoryPanel()
    {
        ClearMemoryPanel();
        if (_currentProject is null)
        {
            _memoryStatusText.Text = "Select a project to view its memory.";
            _memoryResumeText.Text = "";
            _memoryNotesPanel.Children.Clear();
            _memoryDisabledNotice.IsVisible = false;
            return;
        }
        try
        {
            var store = OpenMemoryStore(_currentProject);
            // The disabled notice is shown when the store reports memory as turned off, but the
            // brief and notes are still read and displayed below it.
            _memoryDisabledNotice.IsVisible = !store.Enabled;
            var resume = store.BuildResume();
            var count = store.Count;
            var briefAge = resume.BriefUpdatedUtc is null ? "no brief yet" : $"brief updated {DescribeAge(resume.BriefUpdatedUtc.Value)} ago";
            // For example, 3 notes and a brief updated two hours ago give "3 notes · brief updated
            // … ago", with the age text from DescribeAge; exactly one note uses the singular.
            _memoryStatusText.Text = $"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? "note" : "notes")} · {briefAge}";
            _memoryResumeText.Text = string.IsNullOrWhiteSpace(resume.Text) ? "Nothing has been saved for this project yet." : resume.Text.Trim();
            _memoryListCaption.Text = "Newest notes";
            PopulateMemoryNotes(store.ListRecent(100));
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Memory panel refresh failed.", ex);
            AppendLog($"Memory could not be read: {ex.Message}");
            _memoryStatusText.Text = $"Memory could not be read: {ex.Message}";
        }
    }

    /// <summary>
    /// A blank or whitespace-only query is treated as a request to show everything again, so it
    /// falls back to a full refresh instead of searching.
    /// </summary>
    private async Task SearchMemoryNotesAsync()
    {
        if (_currentProject is null)
        {
            return;
        }
        var search = _memorySearchText.Text?.Trim() ?? "";
        if (search.Length == 0)
        {
            RefreshMemoryPanel();
            return;
        }
        try
        {
            // Search results are capped at 30, fewer than the 100 shown on refresh, and the
            // caption tells the user how to return to the full list.
            var results = OpenMemoryStore(_currentProject).Search(search, 30);
            _memoryListCaption.Text = results.Count.ToString(CultureInfo.InvariantCulture) +
                (results.Count == 1 ? $" result for \"{search}\" · clear the box and press Search to show all" : $" results for \"{search}\" · clear the box and press Search to show all");
            PopulateMemoryNotes(results);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Memory search failed.", ex);
            AppendLog($"Memory search failed: {ex.Message}");
            await ShowNoticeAsync("Memory search failed", ex.Message);
        }
    }

    /// <summary>
    /// Replaces the note list with one bordered row per note, newest first by Utc regardless of the
    /// order the store returned them in. An empty list shows a single placeholder line instead of
    /// rows.
    /// </summary>
    private void PopulateMemoryNotes(IReadOnlyList<MemoryNote> notes)
    {
        _memoryNotesPanel.Children.Clear();
        if (notes.Count == 0)
        {
            _memoryNotesPanel.Children.Add(InfoText("No notes to show."));
            return;
        }
        foreach (var note in notes.OrderByDescending(candidate => candidate.Utc))
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            // Compacted notes get a dimmer foreground so they stand apart from live notes in the
            // same list.
            var text = new SelectableTextBlock
            {
                Text = DescribeMemoryNote(note),
                TextWrapping = TextWrapping.Wrap,
                Foreground = note.Compacted ? Brush("#8A94A0") : Brush("#D7DEE6"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The id is captured per row so each Delete button targets its own note; a note with
            // no id gets a disabled button because deletion needs an id.
            var noteId = note.Id ?? "";
            var deleteButton = DangerButton("Delete", async (_, _) => await DeleteMemoryNoteAsync(noteId, note));
            deleteButton.MinWidth = 0;
            deleteButton.MinHeight = 26;
            deleteButton.Padding = new Thickness(8, 2);
            deleteButton.FontSize = 11;
            deleteButton.VerticalAlignment = VerticalAlignment.Top;
            deleteButton.IsEnabled = noteId.Length > 0;
            Grid.SetColumn(text, 0);
            Grid.SetColumn(deleteButton, 1);
            row.Children.Add(text);
            row.Children.Add(deleteButton);
            _memoryNotesPanel.Children.Add(new Border
            {
                Background = Brush("#0C0F13"),
                BorderBrush = Brush("#283039"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6),
                Child = row
            });
        }
    }

    /// <summary>
    /// Flattens a note into one line: local timestamp, type (or "note" when blank), text with all
    /// whitespace runs collapsed to single spaces, then optional tags, client and a compacted
    /// marker.
    /// </summary>
    private static string DescribeMemoryNote(MemoryNote note)
    {
        var sb = new StringBuilder();
        sb.Append('[').Append(note.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("] ");
        sb.Append(string.IsNullOrWhiteSpace(note.Type) ? "note" : note.Type.Trim());
        sb.Append(" — ").Append(Regex.Replace(note.Text ?? "", @"\s+", " ").Trim());
        // Blank tags are dropped and the rest trimmed; for tags "db", " " and " api" the suffix
        // becomes " (db, api)", and when no tag is left the bracket is omitted entirely.
        var tags = note.Tags?.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).ToList();
        if (tags is { Count: > 0 })
        {
            sb.Append(" (").Append(string.Join(", ", tags)).Append(')');
        }
        if (!string.IsNullOrWhiteSpace(note.Client))
        {
            sb.Append(" · ").Append(Regex.Replace(note.Client, @"\s+", " ").Trim());
        }
        if (note.Compacted)
        {
            sb.Append(" · compacted");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Asks for confirmation with a text preview, deletes the note from the project that was
    /// current when the prompt opened, and then reloads the panel whether the delete succeeded or
    /// failed.
    /// </summary>
    private async Task DeleteMemoryNoteAsync(string id, MemoryNote note)
    {
        if (_currentProject is null || id.Length == 0)
        {
            return;
        }
        // The project is captured before the await so that switching projects while the dialog is
        // open is detected and the delete is abandoned rather than applied to the wrong project.
        var promptedProject = _currentProject;
        var preview = (note.Text ?? "").Trim();
        // Long notes are cut to 160 characters plus an ellipsis, so a 200-character note shows as
        // 161 characters in the dialog.
        if (preview.Length > 160)
        {
            preview = preview[..160] + "…";
        }
        if (!await ConfirmAsync(
                "Delete this note?",
                $"This removes the note from {promptedProject.Name}'s memory for every connected assistant. It cannot be undone.\n\n{preview}") ||
            ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }
        try
        {
            var removed = OpenMemoryStore(promptedProject).Delete(id);
            // A false result from Delete is reported as the note already being gone rather than as
            // an error.
            AppendLog(removed ? $"Deleted memory note {id}." : $"Memory note {id} was already gone.");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Memory note delete failed.", ex);
            AppendLog($"Memory note could not be deleted: {ex.Message}");
            await ShowNoticeAsync("Delete failed", ex.Message);
        }
        RefreshMemoryPanel();
    }

    /// <summary>
    /// Opens the store's folder, falling back to a "memory" subfolder of the project folder when
    /// the store reports none, and creates it first so the open call has an existing path.
    /// </summary>
    private void OpenMemoryFolder()
    {
        if (_currentProject is null)
        {
            return;
        }
        try
        {
            var folder = OpenMemoryStore(_currentProject).Folder;
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(_currentProject.ProjectFolder, "memory");
            }
            Directory.CreateDirectory(folder);
            OpenPath(folder);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open memory folder failed.", ex);
            AppendLog($"Memory folder could not be opened: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills in default memory settings on the project itself when they are missing, so later saves
    /// of the project carry a settings object; each call builds a new store instance.
    /// </summary>
    private static ProjectMemoryStore OpenMemoryStore(FenviTiaProject project)
    {
        project.Memory ??= new ProjectMemorySettings();
        return new ProjectMemoryStore(project.ProjectFolder, project.Memory);
    }

    /// <summary>
    /// Produces the short memory summary used elsewhere in the hub; any exception is logged and
    /// reported as "Unavailable" so one unreadable store cannot break the caller.
    /// </summary>
    private string DescribeMemoryMetric(FenviTiaProject project)
    {
        try
        {
            var store = OpenMemoryStore(project);
            if (!store.Enabled)
            {
                return "Disabled";
            }
            var count = store.Count;
            if (count == 0)
            {
                return "No notes yet";
            }
            var brief = store.BriefUpdatedUtc;
            var noun = count == 1 ? " note" : " notes";
            // For example, 5 notes with a brief gives "5 notes · brief … old", and the same count
            // without a brief gives "5 notes · no brief yet".
            return count.ToString(CultureInfo.InvariantCulture) + noun + (brief is null ? " · no brief yet" : $" · brief {DescribeAge(brief.Value)} old");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Memory metric failed.", ex);
            return "Unavailable";
        }
    }

    /// <summary>
    /// Validates the new-project form, creates and saves the project through the registry, and
    /// selects it; returns null when blocked, when input is missing, or on failure. With
    /// deferAutomaticIndexing set, automatic indexing is saved as off and the index coordinator is
    /// not refreshed.
    /// </summary>
    private async Task<FenviTiaProject?> CreateProjectAsync(bool deferAutomaticIndexing = false)
    {
        if (ProjectSwitchBlocked())
        {
            return null;
        }
        HideErrorBanner();

        // When "individual assets only" is checked the typed source folders are ignored
        // completely, so neither the folder-count rule nor the folder-exists checks apply.
        var sourceFolders = _individualAssetsOnly.IsChecked == true
            ? new List<string>()
            : ParseSourceFolderLines(_newSourceText.Text);
        // Every problem is collected before reporting, so a form with no name and one missing
        // folder shows both items as "- " bullet lines in a single notice.
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(_newNameText.Text))
        {
            missing.Add("Enter a project name.");
        }
        if (sourceFolders.Count == 0 && _individualAssetsOnly.IsChecked != true)
        {
            missing.Add("Add at least one source folder.");
        }
        foreach (var folder in sourceFolders.Where(folder => !Directory.Exists(folder)))
        {
            missing.Add($"The source folder cannot be found: {folder}");
        }
        if (string.IsNullOrWhiteSpace(_newOutputText.Text))
        {
            missing.Add("Choose an output location where Central Brain can save the project.");
        }

        if (missing.Count > 0)
        {
            var message = "Central Brain needs the following before it can create the project:" + Environment.NewLine + Environment.NewLine +
                          string.Join(Environment.NewLine, missing.Select(item => "- " + item));
            AppendLog("Project was not created because required information is missing.");
            SetStatus("Project needs more information", HubStatusState.Warning);
            await ShowNoticeAsync("Project needs more information", message);
            return null;
        }

        // Set as soon as the registry returns the project, this tells the error handler whether a
        // failure came after the project was already on disk, which changes the title and advice
        // shown.
        FenviTiaProject? savedProject = null;
        try
        {
            SetBusyStatus("Creating project");
            var project = _registry.CreateProject(new ProjectCreateRequest
            {
                Name = _newNameText.Text?.Trim() ?? "",
                SourceFolder = sourceFolders.FirstOrDefault() ?? "",
                SourceFolders = sourceFolders,
                OutputRootFolder = _newOutputText.Text?.Trim() ?? "",
                AllowIndividualAssetsOnly = _individualAssetsOnly.IsChecked == true
            }, overwrite: false);
            savedProject = project;
            // These defaults are applied after CreateProject returns, so they reach disk only
            // through the following SaveProject call.
            project.Workflow.PrepareFiles = true;
            project.Workflow.ChunkAndEmbed = true;
            project.Workflow.Publish = true;
            project.Publish.LocalJsonlEnabled = true;
            project.Processing.OcrMode = NewProjectOcrMode();
            project.Processing.OcrLanguage = "eng";
            project.Processing.OcrPdfDpi = NewProjectOcrDpi();
            project.AutomaticIndexing.Enabled = !deferAutomaticIndexing;
            _registry.SaveProject(project);
            if (!deferAutomaticIndexing)
            {
                _indexCoordinator.RefreshProjects();
            }
            RefreshProjectList();
            // Selection is skipped while a run is busy, leaving the new project in the list
            // without switching to it.
            if (!_isBusy)
            {
                SelectProject(project.ProjectId);
            }
            AppendLog($"Created project: {project.Name}");
            return project;
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Create project failed.", ex);
            AppendLog($"Create project failed: {ex.Message}");
            var projectWasSaved = savedProject is not null;
            var title = projectWasSaved ? "Project created; setup needs attention" : "Project could not be created";
            SetStatus(title, HubStatusState.Warning);
            await ShowNoticeAsync(title,
                (projectWasSaved
                    ? "The project was saved, but Central Brain could not finish opening it. Reopen the saved project to continue setup."
                    : "Central Brain could not finish saving the project. Check the output location and try again.") +
                Environment.NewLine + Environment.NewLine + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Lets the user pick a project JSON file, loads it, saves it back through the registry and
    /// selects it; cancelling the picker or choosing a file with no local path returns without any
    /// message.
    /// </summary>
    private async Task OpenProjectFileAsync()
    {
        if (ProjectSwitchBlocked())
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Open LorraNor project file",
            FileTypeFilter =
            [
                new FilePickerFileType("Project JSON") { Patterns = ["project.json", "*.json"] }
            ]
        });
        // Checked again after the picker closes because a run may have started while the dialog
        // was open.
        if (ProjectSwitchBlocked())
        {
            return;
        }
        var file = files.FirstOrDefault();
        var projectPath = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return;
        }

        try
        {
            var project = _registry.LoadProject(projectPath);
            _registry.SaveProject(project);
            _indexCoordinator.RefreshProjects();
            RefreshProjectList();
            SelectProject(project.ProjectId);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open project failed.", ex);
            AppendLog($"Open project failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the selected project's generated output, secrets and registry entry after a wizard
    /// confirmation; the source folder is left untouched.
    /// </summary>
    private async Task DeleteSelectedProjectAsync()
    {
        if (_isBusy)
        {
            AppendLog("Wait for the current run to finish before deleting a project.");
            return;
        }

        // When a project is open it is looked up by id in the registry list; otherwise the list's
        // selected item is used.
        var selected = _currentProject is null
            ? _projectList.SelectedItem as ProjectRegistryItem
            : _registry.ListProjects().FirstOrDefault(item => item.ProjectId == _currentProject.ProjectId);
        if (selected is null)
        {
            AppendLog("Select a project first.");
            return;
        }

        FenviTiaProject project;
        try
        {
            // The open project object is reused when its id matches; any other project is loaded
            // from its file so the wizard and checks see its settings.
            project = _currentProject?.ProjectId == selected.ProjectId
                ? _currentProject
                : _registry.LoadProject(selected.ProjectFilePath);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Delete project load failed.", ex);
            AppendLog($"Delete project failed: {ex.Message}");
            return;
        }

        if (!await ShowDeleteProjectWizardAsync(project) || ProjectSwitchBlocked() ||
            ProjectChangedWhileConfirming(project))
        {
            return;
        }

        // Marking the window busy for the whole deletion blocks other runs and project switches
        // until the finally block clears it.
        _isBusy = true;
        try
        {
            // The folder must pass the ownership check before anything is written or removed; a
            // failed check only logs the reason.
            if (!ProjectFolderLooksOwned(project, out var reason))
            {
                AppendLog($"Delete project stopped: {reason}");
                return;
            }

            var projectFolder = Path.GetFullPath(project.ProjectFolder);
            // The certificate is written before anything is removed, and the registry entry is
            // removed only after the folder deletion returns, so a folder that cannot be deleted
            // leaves the project registered, as the error notice says.
            var certificatePath = await WriteProjectDeletionCertificateAsync(project, CancellationToken.None);
            _secrets.DeleteSecrets(project);
            await DeleteProjectFolderCompletelyAsync(projectFolder, CancellationToken.None);
            _registry.RemoveProject(project);
            _indexCoordinator.RefreshProjects();
            if (_currentProject?.ProjectId == project.ProjectId)
            {
                ClearCurrentProjectUi();
            }
            RefreshProjectList();
            AppendLog(
                $"Deleted project output and registry entry: {project.Name}. Source folder was not deleted." +
                Environment.NewLine +
                $"Deletion certificate: {certificatePath}");
            if (_currentProject is null)
            {
                ReturnHomeAfterProjectDeletion();
            }
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Delete project failed.", ex);
            AppendLog($"Delete project failed: {ex.Message}");
            SetStatus("Project was not deleted", HubStatusState.Warning);
            await ShowNoticeAsync(
                "Project folder could not be deleted",
                "Central Brain kept the project registered because its generated folder is still on this computer." + Environment.NewLine + Environment.NewLine +
                "Close any open files from this project. If the folder is in OneDrive, wait for syncing to finish or pause syncing briefly, then try again." + Environment.NewLine + Environment.NewLine +
                $"Folder: {project.ProjectFolder}" + Environment.NewLine +
                $"Details: {ex.Message}");
        }
        finally
        {
            _isBusy = false;
            _scheduleSkipLogged = false;
        }
    }

    /// <summary>
    /// Tries up to five times to remove the folder tree, waiting 250, 500, 750 and then 1000 ms
    /// between attempts, 2.5 seconds in total, with no wait after the last. A folder that is
    /// already gone counts as success.
    /// </summary>
    private static async Task DeleteProjectFolderCompletelyAsync(string projectFolder, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(projectFolder))
        {
            return;
        }

        Exception? lastError = null;
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ClearDeletableAttributes(projectFolder);
                Directory.Delete(projectFolder, recursive: true);
                // The existence check catches the case where Delete returns without error but the
                // folder remains, and records it as the error for a retry.
                if (!Directory.Exists(projectFolder))
                {
                    return;
                }

                lastError = new IOException("The generated project folder still exists after Windows reported that deletion completed.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
            }

            if (attempt < 5)
            {
                await Task.Delay(250 * attempt, cancellationToken);
            }
        }

        // The last recorded error is kept as the inner exception so the caller's log shows why the
        // final attempt failed.
        throw new IOException(
            "Windows or the sync provider would not release the generated project folder after five attempts.",
            lastError);
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, clearing the ReadOnly and System
    /// bits on every entry and on each directory itself so that a recursive Directory.Delete is not
    /// stopped by those flags.
    /// </summary>
    private static void ClearDeletableAttributes(string rootFolder)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(rootFolder));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                var attributes = item.Attributes;
                File.SetAttributes(
                    item.FullName,
                    attributes &
                        ~(FileAttributes.ReadOnly |
                          FileAttributes.System));
                // Directories that are links are not descended into, so attributes are never
                // changed on content the link points to outside the project tree.
                if (item is DirectoryInfo subdirectory && string.IsNullOrWhiteSpace(subdirectory.LinkTarget))
                {
                    pending.Push(subdirectory);
                }
            }

            var directoryAttributes = directory.Attributes;
            File.SetAttributes(
                directory.FullName,
                directoryAttributes &
                    ~(FileAttributes.ReadOnly |
                      FileAttributes.System));
        }
    }
}
