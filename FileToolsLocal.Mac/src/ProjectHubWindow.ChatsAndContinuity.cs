/*
 * Imports chosen chat conversations into a new or existing project and runs the panel that checks
 * whether project memory carries across chats. An import checks the UI state, creates or loads the
 * project, takes the project work lease, reloads the project under that lease, imports, saves, and
 * then refreshes the lists and reports counts. Continuity status messages are cached per
 * verification marker, so a message written for one project shows only when that project is
 * current. The copy buttons build prompts from the project and its marker, and local verification
 * runs an MCP probe and records pass, fail or cancel.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private async Task ImportSelectedChatsAsync()
    {
        // Returns without a message when an import is already running, so a second click cannot
        // start a parallel import.
        if (_chatImportWorking) return;
        if (_isBusy)
        {
            _chatImportStatus.Text = "A project run is active. Wait for it to finish or use Cancel before importing chats.";
            return;
        }

        // SelectedItems may be null, and any item that is not a ChatImportChoice is dropped, so
        // the array holds only conversations.
        var selected = _chatConversationList.SelectedItems?
            .OfType<ChatImportChoice>()
            .Select(choice => choice.Conversation)
            .ToArray();
        if (selected == null || selected.Length == 0) return;
        if (_chatDestination.SelectedItem is not ChatImportDestination destination) return;

        var projectName = _chatProjectName.Text?.Trim() ?? "";
        var outputFolder = _chatOutputFolder.Text?.Trim() ?? "";
        // A null ProjectFilePath marks the new-project destination; only that case needs the name
        // and folder fields, and an existing destination ignores both.
        if (destination.ProjectFilePath == null && (projectName.Length == 0 || outputFolder.Length == 0))
        {
            _chatImportStatus.Text = "Enter a project name and choose an output location, or select an existing project.";
            return;
        }

        // The working flag is set before the first await, and the finally block clears it on every
        // exit, including the throws inside the try.
        SetChatImportWorking(true);
        _chatImportStatus.Text = "Importing selected conversations…";
        // Stays null until creation or load succeeds; the catch block relies on this to decide
        // whether to warn that some conversations may already be written.
        FenviTiaProject? project = null;
        try
        {
            if (destination.ProjectFilePath == null)
            {
                // Predicts the folder CreateProject would use, the output folder plus the slug
                // plus "-llmfiles", so an existing folder is refused instead of reused.
                var expectedFolder = Path.Combine(outputFolder, FenviTiaRegistryService.SafeSlug(projectName) + "-llmfiles");
                if (Directory.Exists(expectedFolder))
                    throw new InvalidOperationException("A project folder with this name already exists. Choose that existing project above, or use a different name.");
                project = _registry.CreateProject(new ProjectCreateRequest
                {
                    Name = projectName,
                    OutputRootFolder = outputFolder,
                    AllowIndividualAssetsOnly = true
                }, true);
            }
            else
            {
                project = _registry.LoadProject(destination.ProjectFilePath);
            }
            // Received copies, with portable mode enabled and marked imported, are rejected before
            // any lock is taken.
            if (project.Portable?.Enabled == true && project.Portable.Imported)
                throw new InvalidOperationException("This is a received project copy. Import into a local project that you own.");

            var target = project;
            ChatArchiveImportResult result;
            // TryAcquireAsync gives null when the lease cannot be taken; no cancellation token is
            // passed from here.
            using (var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(target, default(CancellationToken), _workLeaseRoot))
            {
                if (lease == null)
                    throw new InvalidOperationException("This project is being processed in the background. Wait for it to finish, then import into the same project.");
                // Reloads from disk once the lease is held, so the import and the save below work
                // on the latest stored state rather than the copy loaded before locking.
                project = _registry.LoadProject(_registry.GetProjectFilePath(project));
                result = await new ChatArchiveImportService().ImportAsync(project, selected);
                _registry.SaveProject(project);
            }
            // Kept so OpenLastChatImportProjectAsync can jump to the project that was just filled.
            _lastChatImportProject = project;
            _indexCoordinator.RefreshProjects();
            RefreshProjectList();
            RefreshChatImportDestinations();
            // The destination list was rebuilt, so the project is found again by file path; if
            // nothing matches, the selection becomes null.
            _chatDestination.SelectedItem = _chatDestination.Items.OfType<ChatImportDestination>()
                .FirstOrDefault(item => item.ProjectFilePath == _registry.GetProjectFilePath(project));
            if (_chatOpenProjectButton != null) _chatOpenProjectButton.IsVisible = true;
            var indexState = project.AutomaticIndexing.Enabled
                ? "Automatic indexing will make the transcripts searchable."
                : "Automatic indexing is off for this project. Run the project to make the transcripts searchable.";
            // Warnings follow the summary, limited by FormatChatImportWarnings.
            _chatImportStatus.Text = $"{project.Name}: {result.Added} added, {result.Updated} updated, {result.Unchanged} unchanged, {result.SkippedOlder} older versions skipped. {indexState} Select another group to import into another project.{FormatChatImportWarnings(result.Warnings)}";
            AppendLog($"Chat import completed for {project.Name}: {result.Added} added, {result.Updated} updated.");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Chat import failed.", ex);
            // The retry hint is added only when a project was created or loaded; retrying into the
            // same project is stated to avoid duplicates.
            _chatImportStatus.Text = $"Import did not complete: {ex.Message}{(project == null ? "" : " Any conversations already written remain in the project. Retry into the same project to finish without duplicates.")}";
            // Rebuilds destinations even on failure, so a project created before the error appears
            // in the list.
            RefreshChatImportDestinations();
        }
        finally
        {
            SetChatImportWorking(false);
        }
    }

    /// <summary>
    /// The panel argument is passed straight to NavigateAsync to choose the view inside the project
    /// route.
    /// </summary>
    private async Task OpenLastChatImportProjectAsync(string panel)
    {
        if (_chatImportWorking) return;
        if (_lastChatImportProject == null)
        {
            _chatImportStatus.Text = "Import a group of chats first, then open its project connection here.";
            return;
        }
        if (_isBusy)
        {
            _chatImportStatus.Text = "Wait for the active project run to finish or use Cancel before opening another project.";
            return;
        }
        // The list is refreshed before SelectProject so a project created by the import is present
        // to select.
        RefreshProjectList();
        SelectProject(_lastChatImportProject.ProjectId);
        await NavigateAsync(HubRoute.Project, panel, true);
    }

    /// <summary>
    /// Shows at most eight warnings, each on its own line after a leading newline; with ten
    /// warnings only the first eight appear, and with none the result is empty so the status gains
    /// no trailing newline.
    /// </summary>
    private static string FormatChatImportWarnings(IEnumerable<string> warnings)
    {
        var shown = warnings.Take(8).ToArray();
        return shown.Length == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, shown);
    }

    /// <summary>
    /// Status is looked up by the marker derived from the project folder, not by project ID; with
    /// no cached entry the "Not checked" text is shown.
    /// </summary>
    private void RefreshContinuityStatus(FenviTiaProject project)
    {
        var marker = ProjectContinuityGuide.VerificationMarker(project.ProjectFolder);
        _continuityStatusText.Text = _continuityStatusByProject.TryGetValue(marker, out var status)
            ? status
            : project.Name + ": Not checked. Local verification and the check inside your AI app are separate steps.";
    }

    /// <summary>
    /// The message is cached with the project name in front; the visible text is redrawn only when
    /// the current project has the same marker, so a check finishing for another project does not
    /// overwrite what is on screen.
    /// </summary>
    private void SetContinuityStatus(FenviTiaProject project, string message)
    {
        var marker = ProjectContinuityGuide.VerificationMarker(project.ProjectFolder);
        _continuityStatusByProject[marker] = project.Name + ": " + message;
        if (_currentProject != null &&
            ProjectContinuityGuide.VerificationMarker(_currentProject.ProjectFolder) == marker)
            RefreshContinuityStatus(_currentProject);
    }

    /// <summary>
    /// _continuityStatusText is the one shared control that RefreshContinuityStatus writes into.
    /// </summary>
    private Control BuildContinuitySection()
    {
        return Section("Keep project memory connected", new Control[]
        {
            InfoText("1. Use the connection buttons above for this project. Enable AI memory in Memory. Imported chats are searchable project files; they do not automatically become a complete project brief."),
            InfoText("2. Copy the starter prompt into your connected ChatGPT or Claude chat. It recalls memory, finds relevant imported chats, and saves a short test checkpoint."),
            Row(
                Button("Copy Starter Prompt", async (_, _) => await CopyContinuityPromptAsync(false)),
                Button("Copy Fresh-Chat Check", async (_, _) => await CopyContinuityPromptAsync(true))),
            InfoText("3. Open a fresh chat with the same project connection and paste the fresh-chat check. Successful recall there verifies that assistant's access across chats. Each provider must pass its own check."),
            Button("Verify Local Memory", async (_, _) => await VerifyLocalContinuityAsync()),
            InfoText("Local verification saves one short diagnostic note and starts a fresh MCP session to recall it. Repeated checks reuse the note while deduplication applies. This checks local storage and tools; it cannot prove your AI app is connected."),
            _continuityStatusText,
            InfoText("Continue working in connected chats and save concise decisions, facts, and next steps. No full reimport is needed for these memory updates. Exact transcripts, attachments, and edits are not mirrored automatically. The active memory limit bounds working notes; retained history can still grow on disk.")
        });
    }

    /// <summary>
    /// freshChat selects between the starter prompt and the fresh-chat check, both built from the
    /// same name, server name and marker.
    /// </summary>
    private async Task CopyContinuityPromptAsync(bool freshChat)
    {
        if (_currentProject == null)
        {
            await ShowNoticeAsync("Open a project", "Select the project you want to continue first.");
            return;
        }
        if (Clipboard == null)
        {
            await ShowNoticeAsync("Clipboard unavailable", "Open this window and try copying again.");
            return;
        }

        var project = _currentProject;
        // A blank MCP server name falls back to the project name, so the prompt always names a
        // server.
        var serverName = string.IsNullOrWhiteSpace(project.Mcp.ServerName) ? project.Name : project.Mcp.ServerName;
        var marker = ProjectContinuityGuide.VerificationMarker(project.ProjectFolder);
        var prompt = ProjectContinuityGuide.BuildPrompt(project.Name, serverName, marker, freshChat);
        await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(Clipboard, prompt);
        SetContinuityStatus(project, freshChat
            ? "Fresh-chat check copied for " + project.Name + ". Paste it in a new chat with this project's connection. Only successful recall in that app verifies the provider connection."
            : "Starter prompt copied for " + project.Name + ". Paste it in your connected AI chat; then use the fresh-chat check in a new chat.");
    }

    private async Task VerifyLocalContinuityAsync()
    {
        // RunWithProjectAsync supplies the project and a cancellation token to the lambda.
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SetContinuityStatus(project, "Checking local project tools and memory across two separate MCP sessions…");
            try
            {
                // The server script path is made absolute; the working directory is the app base
                // directory on Windows and the script's own folder elsewhere.
                var serverScript = Path.GetFullPath(GetMcpServerScriptPath());
                var result = await FileToolsLocal.Core.McpStdioProbe.CheckMemoryContinuityAsync(new McpServerDefinition(
                    EnsureProjectMcpServerName(project, project.Mcp.ServerName),
                    ResolveMcpClientCommand(),
                    BuildMcpClientArguments(serverScript, Path.GetFullPath(project.ProjectFolder)),
                    OperatingSystem.IsWindows() ? AppRuntimePaths.BaseDirectory : Path.GetDirectoryName(serverScript),
                    Path.GetFullPath(project.ProjectFolder),
                    null), token);
                // The probe message follows a pass or fail prefix and is also written to the log.
                SetContinuityStatus(project, (result.Success ? "Local check passed. " : "Local check failed. ") + result.Message);
                AppendLog(project.Name + ": " + result.Message);
            }
            catch (OperationCanceledException)
            {
                SetContinuityStatus(project, "Local check canceled; continuity is not verified.");
                throw;
            }
            catch (Exception)
            {
                SetContinuityStatus(project, "Local check failed; continuity is not verified. See the error notice for details.");
                throw;
            }
        }, false);
    }
}
