/*
 * Keeps each project's MCP client configs and a zipped agent payload in step with its settings,
 * and drives scheduled runs and the automatic index coordinator from the hub window.
 * DeployMcpForProjectAsync builds the Claude, Copilot and ChatGPT config text and hashes it. It
 * writes the files that need it, records paths and the hash on the project and saves through the
 * registry, then can rebuild the payload zip through WriteAgentPayloadAsync. RunDueSchedulesAsync
 * guards against overlapping sweeps and either hands the work to a background host or claims due
 * projects itself, runs their checked steps and can redeploy MCP afterwards. The index methods
 * forward user requests to _indexCoordinator and update the status text only if the same project
 * is still on screen; coordinator events are posted to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FileToolsLocal.Core;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Returns true when config work was done or a missing payload had to be produced, and false
    /// when the deploy is skipped or nothing changed. announce turns on log lines and the closing
    /// notice dialog. With createPayload false, no zip is built and a missing zip does not count as
    /// a change.
    /// </summary>
    private async Task<bool> DeployMcpForProjectAsync(FenviTiaProject project, bool announce, CancellationToken cancellationToken, bool createPayload = true)
    {
        // A null project returns false without any log line, even when announce is set.
        if (project is null)
        {
            return false;
        }

        var projectFolder = project.ProjectFolder;
        // The project folder must already exist; this method never creates it, so an unprepared
        // project is reported and skipped.
        if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
        {
            if (announce)
            {
                AppendLog("MCP deploy skipped: create or prepare the project folder first.");
            }

            return false;
        }

        var scriptPath = GetMcpServerScriptPath();
        // The script's existence is only checked off Windows, so on Windows a missing script does
        // not stop the deploy here.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !File.Exists(scriptPath))
        {
            if (announce)
            {
                AppendLog($"MCP deploy skipped: local MCP server script was not found: {scriptPath}");
            }

            return false;
        }

        // The resolved name is written back before any config is built, so all three configs, the
        // hash and the saved project use the same server name.
        var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
        project.Mcp.ServerName = serverName;

        var configJson = BuildClaudeMcpConfigJson(serverName, scriptPath, projectFolder);
        var copilotConfig = BuildCopilotMcpConfigJson(serverName, scriptPath, projectFolder);
        var chatGptConfig = BuildChatGptMcpSetupJson(project, serverName, scriptPath, projectFolder);
        // The three texts are joined with newlines before hashing, so an edit to any one of them
        // changes the hash compared with LastConfigHash.
        var hash = ComputeSha256(configJson + "\n" + copilotConfig + "\n" + chatGptConfig);
        var projectConfigPath = GetClaudeProjectMcpConfigPath(project);
        var copilotProjectConfigPath = GetCopilotProjectMcpConfigPath(project);
        var chatGptProjectConfigPath = GetChatGptProjectMcpConfigPath(project);
        var backupFolder = GetMcpBackupFolder(project);
        var agentPayloadPath = GetAgentPayloadZipPath(project);

        var claudeProjectNeedsWrite = NeedsFileUpdate(projectConfigPath, configJson);
        var copilotProjectNeedsWrite = NeedsFileUpdate(copilotProjectConfigPath, copilotConfig);
        var chatGptProjectNeedsWrite = NeedsFileUpdate(chatGptProjectConfigPath, chatGptConfig);
        // Either a hash mismatch or any file needing a write counts as changed. For example, if
        // the stored hash matches but the Copilot file was deleted, only copilotProjectNeedsWrite
        // is true, changed becomes true, and only that file is rewritten below.
        var changed = !string.Equals(project.Mcp.LastConfigHash, hash, StringComparison.Ordinal)
            || claudeProjectNeedsWrite
            || copilotProjectNeedsWrite
            || chatGptProjectNeedsWrite;
        // A missing zip only matters when the caller asked for a payload.
        var payloadMissing = createPayload && !File.Exists(agentPayloadPath);

        // Nothing to do: the status display is still refreshed so it matches the files on disk,
        // and false tells the caller no work happened.
        if (!changed && !payloadMissing)
        {
            UpdateMcpStatus(project);
            if (announce)
            {
                AppendLog($"MCP already up to date for {project.Name}.");
            }

            return false;
        }

        // This is the last cancellation point before disk writes; once writing starts, a later
        // cancellation can leave some files updated and others not.
        cancellationToken.ThrowIfCancellationRequested();

        // Creates the Claude config's folder, falling back to the project folder when the path has
        // no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(projectConfigPath) ?? project.ProjectFolder);
        // When only the payload was missing, this block is skipped and no config file is touched,
        // but the hash and paths below are still recorded.
        if (changed)
        {
            if (claudeProjectNeedsWrite)
            {
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                await File.WriteAllTextAsync(projectConfigPath, configJson, new UTF8Encoding(false), cancellationToken);
            }

            if (copilotProjectNeedsWrite)
            {
                await File.WriteAllTextAsync(copilotProjectConfigPath, copilotConfig, new UTF8Encoding(false), cancellationToken);
            }

            if (chatGptProjectNeedsWrite)
            {
                await File.WriteAllTextAsync(chatGptProjectConfigPath, chatGptConfig, new UTF8Encoding(false), cancellationToken);
            }
        }

        // The project record is updated only after the writes succeed, so if a write throws, the
        // old hash stays and the next call tries again.
        project.Mcp.LastConfigHash = hash;
        project.Mcp.LastConfigPath = projectConfigPath;
        project.Mcp.LastChatGptSetupConfigPath = chatGptProjectConfigPath;
        project.Mcp.LastConfigBackupFolder = backupFolder;
        project.Mcp.LastDeployedUtc = DateTime.UtcNow;
        // Saving before the payload step matters because WriteAgentPayloadAsync reads
        // project.Mcp.LastConfigPath to pick up the Claude config it just wrote.
        _registry.SaveProject(project);

        // This text is what the log shows when no payload is requested: the existing zip path if
        // one is on disk, otherwise a placeholder.
        var agentPayload = File.Exists(agentPayloadPath) ? agentPayloadPath : "(not generated)";
        if (createPayload)
        {
            try
            {
                // Any failure other than cancellation is caught below. Config deployment still
                // counts as done, and the failure text replaces the payload path in the log.
                agentPayload = await WriteAgentPayloadAsync(project, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppSupportLog.Error("Optional MCP agent payload could not be created.", ex);
                AppendLog("MCP configs were refreshed, but the optional agent payload could not be created: " + ex.Message);
                agentPayload = "(optional payload failed: " + ex.Message + ")";
            }
        }

        UpdateMcpStatus(project);

        if (announce)
        {
            // The "already up to date" wording appears when only the payload was missing and no
            // config changed.
            AppendLog(
                (changed ? "MCP deployed for " : "MCP already up to date for ") + project.Name + "." + Environment.NewLine +
                "Project config: " + projectConfigPath + Environment.NewLine +
                "Copilot project snippet: " + copilotProjectConfigPath + Environment.NewLine +
                "Optional ChatGPT web tunnel setup: " + chatGptProjectConfigPath + Environment.NewLine +
                "Personal AI agent payload: " + agentPayload + Environment.NewLine +
                "Use the Add button for Claude, Copilot, ChatGPT Desktop, OpenClaw, or Hermes for the client you want to configure.");

            await ShowNoticeAsync("MCP files ready", BuildMcpReadyMessage(project, serverName, backupFolder, changed));
        }

        return changed || payloadMissing;
    }

    /// <summary>
    /// Rebuilds the payload from scratch: it empties agent-payload/latest, writes six generated
    /// files into it, copies the Claude bundle, and zips latest into a file in agent-payload. The
    /// zip sits beside latest rather than inside it, so it is never zipped into itself. The method
    /// is static and uses only the project passed in.
    /// </summary>
    internal static async Task<string> WriteAgentPayloadAsync(FenviTiaProject project, CancellationToken cancellationToken)
    {
        var payloadRoot = Path.Combine(project.ProjectFolder, "agent-payload");
        var contentFolder = Path.Combine(payloadRoot, "latest");

        // Folder work runs on the thread pool. Deleting latest first keeps files from an earlier
        // payload out of the new zip.
        await Task.Run(() =>
        {
            Directory.CreateDirectory(payloadRoot);
            if (Directory.Exists(contentFolder))
            {
                Directory.Delete(contentFolder, recursive: true);
            }

            Directory.CreateDirectory(contentFolder);
        }, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        var projectConfigPath = project.Mcp.LastConfigPath;
        var scriptPath = GetMcpServerScriptPath();
        var serverName = NormalizeMcpServerName(project.Mcp.ServerName);
        // When the recorded Claude config file exists, its exact text goes into the payload.
        // Otherwise, including when LastConfigPath is null, for which File.Exists returns false, a
        // fresh config is built from the current server name.
        var projectConfig = File.Exists(projectConfigPath)
            ? await File.ReadAllTextAsync(projectConfigPath, Encoding.UTF8, cancellationToken)
            : BuildClaudeMcpConfigJson(serverName, scriptPath, project.ProjectFolder);
        var config = projectConfig;

        // Each file is written without a byte-order mark and with the caller's cancellation token;
        // the file names here are the ones the README lists.
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "README.md"), BuildAgentPayloadReadme(project), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "central-brain-agent-skill.md"), BuildAgentSkill(project), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "claude-desktop-mcp-config.json"), config, new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "copilot-vscode-mcp.json"), BuildCopilotMcpConfigJson(serverName, scriptPath, project.ProjectFolder), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "chatgpt-secure-mcp-tunnel.json"), BuildChatGptMcpSetupJson(project, serverName, scriptPath, project.ProjectFolder), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "project-handoff.json"), BuildProjectHandoffJson(project), new UTF8Encoding(false), cancellationToken);

        var bundlePath = project.Mcp.LastClaudeMcpBundlePath;
        var zipPath = GetAgentPayloadZipPath(project);
        await Task.Run(() =>
        {
            CopyIfExists(bundlePath, Path.Combine(contentFolder, Path.GetFileName(bundlePath)));
            // The old zip is deleted because ZipFile.CreateFromDirectory throws if the destination
            // file already exists.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // includeBaseDirectory false places the files at the root of the archive instead of
            // under a latest folder.
            ZipFile.CreateFromDirectory(contentFolder, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
        }, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        return zipPath;
    }

    /// <summary>
    /// An empty or whitespace slug falls back to a fixed name. For example, slug "acme" gives
    /// ProjectFolder/agent-payload/acme-personal-ai-agent-payload.zip.
    /// </summary>
    internal static string GetAgentPayloadZipPath(FenviTiaProject project)
    {
        var slug = string.IsNullOrWhiteSpace(project.Slug) ? "central-brain-project" : project.Slug;
        return Path.Combine(project.ProjectFolder, "agent-payload", slug + "-personal-ai-agent-payload.zip");
    }

    /// <summary>
    /// Builds the payload README as Markdown. The bundle line appears only when the recorded bundle
    /// file exists, step 1 of the setup depends on whether the app runs on Windows, and the Cloud
    /// Sources section appears only when connectors are configured.
    /// </summary>
    private static string BuildAgentPayloadReadme(FenviTiaProject project)
    {
        var output = new StringBuilder();
        output.AppendLine("# Personal AI Agent Payload");
        output.AppendLine();
        output.AppendLine("Project: " + project.Name);
        output.AppendLine("Output folder: " + project.ProjectFolder);
        output.AppendLine("Source folder: " + project.SourceFolder);
        output.AppendLine("Cloud cache folder: " + Path.Combine(project.ProjectFolder, "cloud-sources"));
        output.AppendLine();
        output.AppendLine("## What Is Inside");
        output.AppendLine("- `claude-desktop-mcp-config.json`: local MCP config snippet for Claude Desktop.");
        if (!string.IsNullOrWhiteSpace(project.Mcp.LastClaudeMcpBundlePath) && File.Exists(project.Mcp.LastClaudeMcpBundlePath))
        {
            output.AppendLine("- `" + Path.GetFileName(project.Mcp.LastClaudeMcpBundlePath) + "`: project-specific Claude Desktop extension installer for Windows.");
        }

        output.AppendLine("- `copilot-vscode-mcp.json`: local MCP config snippet for GitHub Copilot in VS Code.");
        output.AppendLine("- `chatgpt-secure-mcp-tunnel.json`: optional commands and links for connecting ChatGPT web to a private local server.");
        output.AppendLine("- `central-brain-agent-skill.md`: plain-language retrieval and project-memory instructions for an AI agent.");
        output.AppendLine("- `project-handoff.json`: paths and project facts for setup handoff.");
        output.AppendLine();
        output.AppendLine("## Quick Setup");
        // The platform is checked when the README is generated, so a payload built on macOS shows
        // the shorter Claude instruction.
        output.AppendLine(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "1. In Central Brain, press Add MCP To Claude. Central Brain backs up and inserts the project into Claude Desktop's config, verifies it, and restarts Claude. In a new chat, confirm it under + > Connectors."
            : "1. In Central Brain, press Add MCP To Claude to back up Claude Desktop's config, add this project server, and restart Claude.");
        output.AppendLine("2. For GitHub Copilot in VS Code, open this project output folder and press Add To Copilot in Central Brain.");
        output.AppendLine("3. In VS Code, run `MCP: List Servers`, start `" + NormalizeMcpServerName(project.Mcp.ServerName) + "`, then ask Copilot to call `central_brain_ping`.");
        output.AppendLine("4. For ChatGPT Desktop, press Add To ChatGPT Desktop. Central Brain updates the shared `~/.codex/config.toml` and restarts ChatGPT on macOS.");
        output.AppendLine("5. In ChatGPT Desktop, open Settings > MCP servers to confirm the server is enabled. Start a new local chat, type `/mcp`, then ask it to call `central_brain_ping`.");
        output.AppendLine("6. For OpenClaw, press Add To OpenClaw. Central Brain uses `openclaw mcp set` and probes the server. Restart or reload an already-running OpenClaw gateway/session afterward.");
        output.AppendLine("7. For Hermes, press Add To Hermes. Central Brain updates the active Hermes config and runs `hermes mcp test`.");
        output.AppendLine("8. Tell the connected AI to use the LorraNor Central Brain MCP server for this project.");
        output.AppendLine("9. Use `central-brain-agent-skill.md` as the agent behavior guide.");
        output.AppendLine("10. Automatic indexing is enabled by default. Confirm the Schedule/health view says Up to date; it watches source folders, catches up after restart, and retains project copies when originals disappear. Remove assets inside Central Brain to update search.");
        // Memory counts as on unless Memory is set and Enabled is explicitly false, so a null
        // Memory reads "on".
        output.AppendLine("11. Project memory is " + (project.Memory?.Enabled == false ? "off" : "on") + ". When on, assistants save notes with `memory_checkpoint`, read them with `memory_recall`, and summarize them with `memory_compact`; `central_brain_ping` ends with a RESUME of that memory. Review or delete notes in Central Brain under Memory.");
        output.AppendLine();
        output.AppendLine("The MCP points at the project output folder. Original source files stay in the source folder listed above. ChatGPT Desktop supports this local stdio config directly. ChatGPT web does not read it and needs a separately configured remote connector or optional Secure MCP Tunnel.");
        output.AppendLine("The Windows `.mcpb`, when present, is a fallback used only if automatic Claude config insertion is blocked. It is project- and machine-specific.");
        // With no connectors, the README ends after the two general notes.
        if (project.CloudSources.Connectors.Count > 0)
        {
            output.AppendLine();
            output.AppendLine("## Cloud Sources");
            foreach (var connector in project.CloudSources.Connectors)
            {
                output.AppendLine("- " + connector.Name + " (" + connector.Provider + "): " + (connector.Enabled ? "enabled" : "disabled"));
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Produces the agent behaviour guide: fixed instructions plus the project name and the
    /// absolute path of the project's memory folder.
    /// </summary>
    private static string BuildAgentSkill(FenviTiaProject project)
    {
        var output = new StringBuilder();
        output.AppendLine("# LorraNor Central Brain Retrieval Skill");
        output.AppendLine();
        output.AppendLine("Use this skill when answering questions from the project named `" + project.Name + "`.");
        output.AppendLine();
        output.AppendLine("## Behavior");
        output.AppendLine("- Search the local MCP project folder before answering factual questions.");
        output.AppendLine("- If the client supports tool calls, call `central_brain_ping` first when checking that the MCP server is connected.");
        output.AppendLine("- Use `semantic_search` first for natural-language questions, concepts, paraphrases, and requests where the user's wording may differ from the documents.");
        output.AppendLine("- Use `search_text` for exact names, IDs, quoted phrases, invoice numbers, filenames, and other literal text.");
        output.AppendLine("- After either search, use `read_file` when more surrounding context is needed before answering.");
        output.AppendLine("- Read the index status returned by `central_brain_ping` and `semantic_search`. If results may be stale, say so and tell the user to open Central Brain and use Check For Index Changes Now or Retry Failed Index Work.");
        output.AppendLine("- If the vector collection is missing, tell the user to wait for automatic indexing or use Rebuild Search Index; do not silently pretend keyword search was semantic search.");
        output.AppendLine("- Prefer prepared `.llm.txt` and Markdown files for answer content.");
        output.AppendLine("- Use metadata JSON for title, author, dates, original source path, source link, page count, word count, file type, and user labels.");
        output.AppendLine("- If `cloud_source` metadata is present, treat `web_url` or `source_link` as the original retrievable document location.");
        output.AppendLine("- When the user asks for a document, link, source, SOW, contract, invoice, image, or other asset, return the original source path and source link when available.");
        output.AppendLine("- Preserve forensic traceability: include filename, relative path, original source path, and page or chunk information when available.");
        output.AppendLine("- If table values are needed, inspect Markdown tables or Redis/table retrieval output before summarizing.");
        output.AppendLine("- If a file is missing or removed, say that clearly and do not invent a source.");
        output.AppendLine();
        output.AppendLine("## Project Memory");
        output.AppendLine("This project keeps a shared, local memory in `" + Path.Combine(project.ProjectFolder, "memory") + "` that every connected assistant can read and write.");
        output.AppendLine("- Call `central_brain_ping` at the start of a session. Its output ends with a RESUME section: the current brief, recent decisions, and open items. Read it before doing anything else.");
        output.AppendLine("- Call `memory_checkpoint` as work happens, not at the end: one note per decision, fact, question, or todo (type + short text + optional tags). Keep notes self-contained.");
        output.AppendLine("- Call `memory_recall` before answering questions about earlier work, prior decisions, or \"what did we agree\"; do not guess from the current chat alone.");
        output.AppendLine("- Call `memory_compact` when many notes have accumulated or RESUME reports a large notes-since-brief count. It folds older notes into a fresh brief.");
        output.AppendLine("- Notes are shared with every assistant connected to this project. Assistant clients may send them to their model providers; remote readers can also see them when processed project files are shared. Never store secrets, credentials, or private personal data in them.");
        output.AppendLine("- If the memory tools report that memory is disabled, say so and tell the user to turn it on in Central Brain under Project Settings > AI memory.");
        output.AppendLine();
        output.AppendLine("## Answer Style");
        output.AppendLine("- Give the direct answer first.");
        output.AppendLine("- Add a short `Sources` section with the original document path or link.");
        output.AppendLine("- Mention uncertainty when metadata is incomplete.");
        return output.ToString();
    }

    /// <summary>
    /// Builds the handoff JSON by hand rather than with a serializer. Each string value goes
    /// through EscapeJson, and the boolean fields are written as bare true or false.
    /// </summary>
    private static string BuildProjectHandoffJson(FenviTiaProject project)
    {
        var output = new StringBuilder();
        output.AppendLine("{");
        output.AppendLine("  \"brand\": \"" + EscapeJson("LorraNor Central Brain") + "\",");
        output.AppendLine("  \"project_id\": \"" + EscapeJson(project.ProjectId) + "\",");
        output.AppendLine("  \"project_name\": \"" + EscapeJson(project.Name) + "\",");
        output.AppendLine("  \"slug\": \"" + EscapeJson(project.Slug) + "\",");
        output.AppendLine("  \"source_folder\": \"" + EscapeJson(project.SourceFolder) + "\",");
        output.AppendLine("  \"project_folder\": \"" + EscapeJson(project.ProjectFolder) + "\",");
        output.AppendLine("  \"prepared_folder\": \"" + EscapeJson(Path.Combine(project.ProjectFolder, "prepared")) + "\",");
        output.AppendLine("  \"metadata_folder\": \"" + EscapeJson(Path.Combine(project.ProjectFolder, "metadata")) + "\",");
        output.AppendLine("  \"chunks_folder\": \"" + EscapeJson(Path.Combine(project.ProjectFolder, "chunks")) + "\",");
        output.AppendLine("  \"vectors_folder\": \"" + EscapeJson(Path.Combine(project.ProjectFolder, "vectors")) + "\",");
        output.AppendLine("  \"cloud_sources_folder\": \"" + EscapeJson(Path.Combine(project.ProjectFolder, "cloud-sources")) + "\",");
        output.AppendLine("  \"mcp_config_path\": \"" + EscapeJson(project.Mcp.LastConfigPath) + "\",");
        output.AppendLine("  \"claude_project_snippet_path\": \"" + EscapeJson(GetClaudeProjectMcpConfigPath(project)) + "\",");
        output.AppendLine("  \"claude_mcpb_path\": \"" + EscapeJson(project.Mcp.LastClaudeMcpBundlePath) + "\",");
        output.AppendLine("  \"copilot_project_snippet_path\": \"" + EscapeJson(GetCopilotProjectMcpConfigPath(project)) + "\",");
        output.AppendLine("  \"chatgpt_tunnel_setup_path\": \"" + EscapeJson(GetChatGptProjectMcpConfigPath(project)) + "\",");
        output.AppendLine("  \"chatgpt_tunnel_id\": \"" + EscapeJson(project.Mcp.ChatGptTunnelId) + "\",");
        output.AppendLine("  \"claude_desktop_config_path\": \"" + EscapeJson(project.Mcp.LastClaudeDesktopConfigPath) + "\",");
        output.AppendLine("  \"copilot_vscode_mcp_path\": \"" + EscapeJson(project.Mcp.LastCopilotWorkspaceConfigPath) + "\",");
        output.AppendLine("  \"mcp_ping_tool\": \"central_brain_ping\",");
        output.AppendLine("  \"mcp_semantic_search_tool\": \"semantic_search\",");
        output.AppendLine("  \"mcp_keyword_search_tool\": \"search_text\",");
        // A null AutomaticIndexing is reported as enabled; only an explicit Enabled == false
        // writes false.
        output.AppendLine("  \"automatic_indexing_enabled\": " + (project.AutomaticIndexing?.Enabled == false ? "false" : "true") + ",");
        output.AppendLine("  \"index_maintenance_command\": \"--run-index-maintenance\",");
        output.AppendLine("  \"agent_skill_file\": \"central-brain-agent-skill.md\",");
        output.AppendLine("  \"cloud_connectors\": [");
        // A comma follows every connector object except the last. With three connectors, commas
        // come after indexes 0 and 1. With none, the array is just the opening and closing bracket
        // lines.
        for (var index = 0; index < project.CloudSources.Connectors.Count; index++)
        {
            var connector = project.CloudSources.Connectors[index];
            output.AppendLine("    {");
            output.AppendLine("      \"name\": \"" + EscapeJson(connector.Name) + "\",");
            output.AppendLine("      \"provider\": \"" + EscapeJson(connector.Provider) + "\",");
            output.AppendLine("      \"enabled\": " + (connector.Enabled ? "true" : "false") + ",");
            output.AppendLine("      \"local_folder\": \"" + EscapeJson(connector.LocalFolder) + "\",");
            // A null LastSyncUtc becomes an empty string; otherwise the round-trip "o" format is
            // written with the invariant culture.
            output.AppendLine("      \"last_sync_utc\": \"" + EscapeJson(connector.LastSyncUtc?.ToString("o", CultureInfo.InvariantCulture) ?? "") + "\"");
            output.Append("    }");
            if (index < project.CloudSources.Connectors.Count - 1)
            {
                output.Append(",");
            }
            output.AppendLine();
        }
        output.AppendLine("  ]");
        output.AppendLine("}");
        return output.ToString();
    }

    /// <summary>
    /// _isRunningSchedules stops a second sweep from starting while one is still awaiting. Any
    /// exception is logged and shown as a banner instead of escaping the timer or caller.
    /// </summary>
    private async Task RunDueSchedulesAsync()
    {
        if (_isRunningSchedules)
        {
            return;
        }

        _isRunningSchedules = true;
        try
        {
            await RunDueSchedulesCoreAsync();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Scheduled run failed.", ex);
            AppendLog("Scheduled run failed: " + ex.Message);
            ShowErrorBanner(ex.Message, "Project needs attention");
        }
        finally
        {
            // Both flags are cleared in finally, so a failed or cancelled sweep does not leave
            // scheduling blocked or a project marked as running.
            _isRunningSchedules = false;
            _scheduledRunProjectId = null;
        }
    }

    private async Task RunDueSchedulesCoreAsync()
    {
        // When a background host exists, it does the whole sweep and the in-window loop below is
        // not used.
        if (_backgroundHost is not null)
        {
            await _backgroundHost.SweepScheduledWorkAsync();
            return;
        }

        foreach (var item in _registry.ListProjects())
        {
            FenviTiaProject project;
            try
            {
                // Project files that fail to load are skipped silently so that one bad file does
                // not stop the sweep.
                project = _registry.LoadProject(item.ProjectFilePath);
            }
            catch
            {
                continue;
            }

            // Imported portable projects are never run by the schedule.
            if (project.Portable?.Enabled == true && project.Portable.Imported)
            {
                continue;
            }

            if (!FenviTiaScheduler.IsDue(project.Schedule, DateTime.UtcNow))
            {
                continue;
            }

            // While another run is active, the project that this scheduler itself is running is
            // skipped. Any other due project ends the whole sweep. The skip message is logged only
            // while _scheduleSkipLogged is still false, to avoid repeating it each tick.
            if (_isBusy)
            {
                if (string.Equals(project.ProjectId, _scheduledRunProjectId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!_scheduleSkipLogged)
                {
                    AppendLog($"Scheduled run for {project.Name} skipped because a project run is already active; it will run on the next due tick.");
                    _scheduleSkipLogged = true;
                }

                return;
            }

            // The claim goes through the registry and returns null when the project can no longer
            // be claimed, for example if it is no longer due; that project is then skipped.
            var dueProject = await FenviTiaScheduler.TryClaimDueAsync(_registry, item.ProjectFilePath, DateTime.UtcNow);
            if (dueProject is null)
            {
                continue;
            }

            project = dueProject;
            // RunCheckedStepsAsync takes no project argument, so the claimed project is made
            // current and loaded into the UI before it runs.
            _currentProject = project;
            LoadProjectIntoUi(project);
            AppendLog($"Scheduled run started for {project.Name}. In-app schedules run only while the app is open.");
            _scheduledRunProjectId = project.ProjectId;
            // The last and next run times are saved before the steps run, so a run that fails
            // still moves the schedule forward instead of firing again on the next tick.
            project.Schedule.LastRunUtc = DateTime.UtcNow;
            project.Schedule.NextRunUtc = FenviTiaScheduler.CalculateNextRunUtc(project.Schedule, DateTime.UtcNow);
            _registry.SaveProject(project);
            // MCP is redeployed only when the checked steps report success and the project opts
            // in; the deploy runs through RunWithProjectAsync with announce on.
            if (await RunCheckedStepsAsync() && project.Mcp.AutoDeployAfterSchedule)
            {
                await RunWithProjectAsync(
                    (_, _, token) => DeployMcpForProjectAsync(project, announce: true, token),
                    false);
            }
        }
    }

    /// <summary>
    /// A failure to start is logged, and the message is shown on the UI thread because this may
    /// finish off it.
    /// </summary>
    private async Task StartIndexCoordinatorAsync()
    {
        try
        {
            await _indexCoordinator.StartAsync();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Automatic index coordinator could not start.", ex);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _indexStatusText.Text = "Automatic indexing could not start: " + ex.Message;
                AppendLog("Automatic indexing could not start: " + ex.Message);
            });
        }
    }

    /// <summary>
    /// Coordinator events may be raised on other threads, so all UI work is posted to the
    /// dispatcher. Events for any project other than the current one are ignored, comparing IDs
    /// case-insensitively.
    /// </summary>
    private void IndexCoordinatorStatusChanged(object? sender, IndexCoordinatorUpdateEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_currentProject is null || !string.Equals(_currentProject.ProjectId, e.ProjectId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _indexStatusText.Text = BuildIndexStatusText(_currentProject, e.Status) + Environment.NewLine + e.Message;
            // The asset list is reloaded only for events with no operation name whose message is
            // not a "Still processing" progress update; the health dashboard is refreshed for
            // every event.
            if (string.IsNullOrEmpty(e.Operation) && !e.Message.StartsWith("Still processing", StringComparison.Ordinal))
            {
                RefreshBackgroundAssetStatus();
            }
            RefreshHealthDashboard();
        });
    }

    /// <summary>
    /// Does nothing while a foreground run is busy. Otherwise it reloads file status and then
    /// restores the selection by matching SourcePath, since the reload replaces the list items.
    /// </summary>
    private void RefreshBackgroundAssetStatus()
    {
        if (_currentProject is null || _isBusy)
        {
            return;
        }

        var selectedPath = GetSelectedAssetOrFile()?.SourcePath;
        RefreshFileStatus(false);
        if (selectedPath is not null && _assetList.ItemsSource is IEnumerable<ProjectFileState> assets)
        {
            _assetList.SelectedItem = assets.FirstOrDefault(state =>
                state.SourcePath == selectedPath);
        }
    }

    /// <summary>
    /// UI edits are saved first so the coordinator sees the current settings. After the await, the
    /// UI is updated only if the hub is still on the project route with the same project, because
    /// the user may have navigated away meanwhile.
    /// </summary>
    private async Task RunIndexCoordinatorNowAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("Select a project first.");
            return;
        }

        var requestedProject = _currentProject;
        try
        {
            SaveCurrentProjectFromUi();
            _indexStatusText.Text = "Checking source folders and updating the search index...";
            await _indexCoordinator.RunProjectOnceAsync(requestedProject);
            if (_route != ProjectHubWindow.HubRoute.Project || _currentProject?.ProjectId != requestedProject.ProjectId)
            {
                return;
            }

            UpdateIndexStatusText(requestedProject);
            RefreshFileStatus(false);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Automatic index check failed.", ex);
            AppendLog("Automatic index check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Hands failed index work back to the coordinator's retry queue, with the same check that the
    /// same project is still shown before updating the UI.
    /// </summary>
    private async Task RetryFailedIndexWorkAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("Select a project first.");
            return;
        }

        var requestedProject = _currentProject;
        try
        {
            await _indexCoordinator.RetryFailuresAsync(requestedProject);
            if (_route != ProjectHubWindow.HubRoute.Project || _currentProject?.ProjectId != requestedProject.ProjectId)
            {
                return;
            }

            UpdateIndexStatusText(requestedProject);
            AppendLog("Failed index work was returned to the automatic retry queue.");
        }
        catch (Exception ex)
        {
            AppendLog("Could not queue retries: " + ex.Message);
            ShowErrorBanner(ex.Message, "Project needs attention");
        }
    }

    /// <summary>
    /// Queues a full rebuild through the coordinator; the same stale-view check guards the status
    /// update and log line.
    /// </summary>
    private async Task RequestFullIndexRebuildAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("Select a project first.");
            return;
        }

        var requestedProject = _currentProject;
        try
        {
            await _indexCoordinator.RequestFullRebuildAsync(requestedProject);
            if (_route != ProjectHubWindow.HubRoute.Project || _currentProject?.ProjectId != requestedProject.ProjectId)
            {
                return;
            }

            UpdateIndexStatusText(requestedProject);
            AppendLog("A full search-index rebuild was queued. The previous valid index remains available until replacement succeeds.");
        }
        catch (Exception ex)
        {
            AppendLog("Could not queue rebuild: " + ex.Message);
            ShowErrorBanner(ex.Message, "Project needs attention");
        }
    }

    /// <summary>
    /// Meant for callers outside the window's own event flow; updates for a project that is not the
    /// current one are dropped.
    /// </summary>
    internal void RefreshBackgroundIndexStatus(FenviTiaProject project)
    {
        if (_currentProject?.ProjectId != project.ProjectId)
        {
            return;
        }

        UpdateIndexStatusText(project);
        RefreshBackgroundAssetStatus();
        RefreshHealthDashboard();
    }

    /// <summary>
    /// If the coordinator cannot report status, the error message is shown in place of the status
    /// text.
    /// </summary>
    private void UpdateIndexStatusText(FenviTiaProject project)
    {
        try
        {
            _indexStatusText.Text = BuildIndexStatusText(project, _indexCoordinator.GetStatus(project));
        }
        catch (Exception ex)
        {
            _indexStatusText.Text = "Index status is unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// For example, with indexing on, state Idle, a recorded last success, 2 pending and 0 failed,
    /// the text reads "Automatic indexing is on. Status: Idle. Last successful update: …. Pending:
    /// 2; failed: 0." The last-error sentence is added only when LastError has text.
    /// </summary>
    private static string BuildIndexStatusText(FenviTiaProject project, ProjectIndexStatus status)
    {
        var mode = project.AutomaticIndexing?.Enabled == false
            ? "Automatic indexing is off."
            : "Automatic indexing is on.";
        var last = string.IsNullOrWhiteSpace(status.LastSuccessfulIndexUtc)
            ? "No successful index has been recorded yet."
            : "Last successful update: " + FormatDate(status.LastSuccessfulIndexUtc) + ".";
        var counts = "Pending: " + status.PendingChanges.ToString(CultureInfo.InvariantCulture) +
                     "; failed: " + status.FailedChanges.ToString(CultureInfo.InvariantCulture) + ".";
        var error = string.IsNullOrWhiteSpace(status.LastError) ? "" : " Last error: " + status.LastError;
        return mode + " Status: " + status.State + ". " + last + " " + counts + error;
    }
}
