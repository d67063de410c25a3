/*
 * Handles the project-level handoff actions: deploying and verifying the MCP server, building the
 * personal agent payload, writing run receipts, assembling the IT/Admin zip package and adding the
 * project to Claude Desktop. Each UI action goes through RunWithProjectAsync, which supplies the
 * project and a cancellation token. Most actions call SaveCurrentProjectFromUi first, so the
 * writers read the values currently shown in the form. The package path runs in a fixed order: it
 * deploys the MCP files, writes a receipt, then the payload, and finally copies both into the
 * package. The window's _registry and _currentProject are shared state: receipts and bundle
 * creation save through the registry, and the current project decides whether the on-screen
 * timeline is refreshed.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;
using QRCoder;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Deploys the selected project's MCP files with announce on and payload creation on, after
    /// saving the form so the deployment uses the edited values.
    /// </summary>
    private async Task DeployMcpAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, announce: true, token, createPayload: true);
        });
    }

    /// <summary>
    /// Reports the check result twice, once to the log and once as a notice whose title depends on
    /// the ok flag. The message text is the same in both.
    /// </summary>
    private async Task VerifyMcpConnectionAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            var (ok, message) = await CheckMcpConnectionAsync(project, token);
            AppendLog(message);
            await ShowNoticeAsync(ok ? "MCP verified" : "MCP check failed", message);
        });
    }

    /// <summary>
    /// Resolves the server script, client command and working directory for this platform, then
    /// hands off to the overload that does the checking. On Windows the working directory is the
    /// app base directory. Elsewhere it is the script's own folder, falling back to the base
    /// directory when GetDirectoryName returns null.
    /// </summary>
    private Task<(bool Ok, string Message)> CheckMcpConnectionAsync(FenviTiaProject project, CancellationToken cancellationToken)
    {
        var scriptPath = Path.GetFullPath(GetMcpServerScriptPath());
        var command = ResolveMcpClientCommand();
        // Claude Desktop's documented MCP launch example uses the server script as
        // working directory while passing the project path as a data argument.
        var workingDirectory = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? AppRuntimePaths.BaseDirectory
            : Path.GetDirectoryName(scriptPath) ?? AppRuntimePaths.BaseDirectory;
        return CheckMcpConnectionAsync(
            project,
            command,
            scriptPath,
            workingDirectory,
            cancellationToken);
    }

    /// <summary>
    /// Checks preconditions in a fixed order and returns the first failure as (false, message)
    /// without starting any process. The order is: output folder set, output folder exists, script
    /// present (non-Windows only), command present, working directory present, project MCP file
    /// present. Only when all of them pass does it build a server definition and probe it over
    /// stdio.
    /// </summary>
    private async Task<(bool Ok, string Message)> CheckMcpConnectionAsync(
        FenviTiaProject project,
        string command,
        string scriptPath,
        string workingDirectory,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(project.ProjectFolder))
        {
            return (false, "MCP check failed. This project does not have an output folder yet.");
        }

        // Both paths are made absolute before the client arguments are built, so the arguments and
        // the existence checks below refer to the same locations.
        var projectFolder = Path.GetFullPath(project.ProjectFolder);
        scriptPath = Path.GetFullPath(scriptPath);
        var arguments = BuildMcpClientArguments(scriptPath, projectFolder);
        if (!Directory.Exists(projectFolder))
        {
            return (false, "MCP check failed. The project output folder does not exist yet: " + projectFolder);
        }

        // The script file is checked only on non-Windows platforms; on Windows this step is
        // skipped.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !File.Exists(scriptPath))
        {
            return (false, "MCP check failed. The bundled MCP server script was not found: " + scriptPath);
        }

        // Only a fully qualified command is checked on disk; a bare command name passes this step
        // unchecked.
        if (Path.IsPathFullyQualified(command) && !File.Exists(command))
        {
            return (false, "MCP check failed. The configured MCP runtime was not found: " + command);
        }

        if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
        {
            return (false, "MCP check failed. The configured MCP working directory was not found: " + workingDirectory);
        }

        // The runtime checks above come before this one, so a missing runtime or folder is
        // reported even when the project MCP file has not been created yet.
        if (!HasProjectMcpFile(project))
        {
            return (false, "MCP check failed. Create MCP files for this project first, then run Verify MCP Connection again.");
        }

        // The server name comes from EnsureProjectMcpServerName, so the probe uses the same name
        // that the receipts and bundle builder use for this project.
        var definition = new McpServerDefinition(
            EnsureProjectMcpServerName(project, project.Mcp.ServerName),
            command,
            arguments,
            workingDirectory,
            projectFolder,
            null);
        // The probe is limited to McpStdioProbe.LocalProjectTools, and its Success and Message are
        // passed back unchanged.
        var result = await McpStdioProbe.CheckAsync(definition, cancellationToken, null, null, McpStdioProbe.LocalProjectTools, null);
        return (result.Success, result.Message);
    }

    /// <summary>
    /// Deploys MCP quietly (announce off), writes the payload, then opens the payload's folder,
    /// falling back to the project folder when the path has no directory part.
    /// </summary>
    private async Task DownloadAgentPayloadAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, announce: false, token, createPayload: true);
            var payloadPath = await WriteAgentPayloadAsync(project, token);
            AppendLog("Personal AI agent payload ready: " + payloadPath);
            OpenPath(Path.GetDirectoryName(payloadPath) ?? project.ProjectFolder);
        });
    }

    /// <summary>
    /// Writes a receipt with the caller's title and a fixed manual detail line, then opens the
    /// receipt folder.
    /// </summary>
    private async Task CreateRunReceiptAsync(string title)
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            var receiptPath = await WriteRunReceiptAsync(project, title, "Manual receipt created by the user.", token);
            AppendLog("Run receipt ready: " + receiptPath);
            OpenPath(Path.GetDirectoryName(receiptPath) ?? project.ProjectFolder);
        });
    }

    /// <summary>
    /// The order matters. Deployment runs first so the config snippets exist for copying. The
    /// receipt and payload are written next, because WriteItAdminPackageAsync copies both of them
    /// into the package by path.
    /// </summary>
    private async Task CreateItAdminPackageAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, announce: false, token, createPayload: true);
            var receiptPath = await WriteRunReceiptAsync(project, "IT/Admin package", "Administrative handoff package created.", token);
            var payloadPath = await WriteAgentPayloadAsync(project, token);
            var packagePath = await WriteItAdminPackageAsync(project, receiptPath, payloadPath, token);
            AppendLog("IT/Admin package ready: " + packagePath);
            OpenPath(Path.GetDirectoryName(packagePath) ?? project.ProjectFolder);
        });
    }

    /// <summary>
    /// Writes a Markdown receipt and a JSON twin into the run-receipts folder and returns the
    /// Markdown path. The file name is a local timestamp plus a slug of the title: "IT/Admin
    /// package" lowercases to "it/admin package", and each run of other characters becomes "-",
    /// giving "it-admin-package". Two receipts with the same title in the same second get the same
    /// name, and the later write replaces the earlier files.
    /// </summary>
    private async Task<string> WriteRunReceiptAsync(
        FenviTiaProject project,
        string title,
        string detail,
        CancellationToken cancellationToken)
    {
        var receiptFolder = GetRunReceiptFolder(project);
        Directory.CreateDirectory(receiptFolder);
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Trim('-') drops dashes left by leading or trailing symbols; a title made only of
        // symbols, such as "!!!", ends up empty here.
        var safeTitle = Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (string.IsNullOrWhiteSpace(safeTitle))
        {
            safeTitle = "receipt";
        }

        var mdPath = Path.Combine(receiptFolder, timestamp + "-" + safeTitle + ".md");
        // The JSON file shares the Markdown file's base name, with only the extension swapped.
        var jsonPath = Path.ChangeExtension(mdPath, ".json");
        var markdown = BuildRunReceiptMarkdown(project, title, detail);
        // The JSON records the Markdown path so the two files can be matched later.
        var json = BuildRunReceiptJson(project, title, detail, mdPath);
        // UTF8Encoding(false) writes the files without a byte-order mark.
        await File.WriteAllTextAsync(mdPath, markdown, new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(jsonPath, json, new UTF8Encoding(false), cancellationToken);
        // Records the report folder holding the receipts only when none is set yet; an existing
        // value is kept. GetRunReceiptFolder reads this same field, so the value that gets kept
        // decides where later receipts go.
        project.LastRun.LastReportFolder = string.IsNullOrWhiteSpace(project.LastRun.LastReportFolder)
            ? Path.GetDirectoryName(receiptFolder)!
            : project.LastRun.LastReportFolder;
        // The project is saved even when it is not the one on screen; the timeline is refreshed
        // only when it is.
        _registry.SaveProject(project);
        if (_currentProject?.ProjectId == project.ProjectId)
        {
            RefreshRunHistoryTimeline();
        }

        return mdPath;
    }

    /// <summary>
    /// Builds the human-readable receipt. File statuses, connectors and MCP client paths are each
    /// rendered as bullet lines, with placeholder text where a path is blank.
    /// </summary>
    private string BuildRunReceiptMarkdown(FenviTiaProject project, string title, string detail)
    {
        // The file list is fetched here and fetched again separately by the JSON builder, so each
        // builder works from its own listing.
        var files = TryListProjectFiles(project);
        var builder = new StringBuilder();
        builder.AppendLine("# Central Brain Run Receipt");
        builder.AppendLine();
        builder.AppendLine($"Project: {project.Name}");
        builder.AppendLine($"Receipt: {title}");
        builder.AppendLine($"Created: {DateTime.Now.ToString("g", CultureInfo.CurrentCulture)}");
        builder.AppendLine($"Status: {(string.IsNullOrWhiteSpace(project.LastRun.LastStatus) ? "not recorded" : project.LastRun.LastStatus)}");
        builder.AppendLine();
        builder.AppendLine("## Summary");
        builder.AppendLine(detail);
        builder.AppendLine();
        builder.AppendLine("## Project Paths");
        builder.AppendLine($"- Source folder: {project.SourceFolder}");
        builder.AppendLine($"- Output folder: {project.ProjectFolder}");
        builder.AppendLine($"- Prepared manifest: {project.LastRun.LastPreparedManifestPath}");
        builder.AppendLine($"- Chunk manifest: {project.LastRun.LastChunkManifestPath}");
        builder.AppendLine($"- Publish manifest: {project.LastRun.LastPublishManifestPath}");
        builder.AppendLine();
        builder.AppendLine("## File Status");
        builder.AppendLine(BuildFileSummary(files));
        // Groups the files by status and sorts by status key, writing one count line per status
        // after the overall summary.
        foreach (var group in files.GroupBy(static file => file.Status).OrderBy(static group => group.Key))
        {
            builder.AppendLine($"- {group.Key}: {group.Count().ToString(CultureInfo.InvariantCulture)}");
        }
        builder.AppendLine();
        builder.AppendLine("## Connectors");
        // With no connectors, only the notice line is written, and the loop below adds nothing.
        if (project.CloudSources.Connectors.Count == 0)
        {
            builder.AppendLine("No cloud connectors configured.");
        }
        foreach (var connector in project.CloudSources.Connectors)
        {
            builder.AppendLine($"- {connector.Name} ({connector.Provider}): {(connector.Enabled ? "enabled" : "disabled")}, last sync {FormatLocalTime(connector.LastSyncUtc)}, files seen/downloaded {connector.LastSyncFileCount.ToString(CultureInfo.InvariantCulture)}/{connector.LastDownloadedCount.ToString(CultureInfo.InvariantCulture)}");
        }
        builder.AppendLine();
        builder.AppendLine("## MCP");
        builder.AppendLine($"- Server name: {EnsureProjectMcpServerName(project, project.Mcp.ServerName)}");
        builder.AppendLine($"- Claude config snippet: {GetClaudeProjectMcpConfigPath(project)}");
        builder.AppendLine($"- Claude Desktop extension fallback: {(string.IsNullOrWhiteSpace(project.Mcp.LastClaudeMcpBundlePath) ? "(not created)" : project.Mcp.LastClaudeMcpBundlePath)}");
        builder.AppendLine($"- Copilot config snippet: {GetCopilotProjectMcpConfigPath(project)}");
        builder.AppendLine($"- ChatGPT Desktop / Codex config: {OptionalCodexConfigLocation()}");
        builder.AppendLine($"- OpenClaw config: {(string.IsNullOrWhiteSpace(project.Mcp.LastOpenClawConfigPath) ? "(not connected)" : project.Mcp.LastOpenClawConfigPath)}");
        builder.AppendLine($"- Hermes config: {(string.IsNullOrWhiteSpace(project.Mcp.LastHermesConfigPath) ? "(not connected)" : project.Mcp.LastHermesConfigPath)}");
        // The tunnel setup line appears only when a tunnel id is set, whereas the JSON always
        // includes the setup path.
        if (!string.IsNullOrWhiteSpace(project.Mcp.ChatGptTunnelId))
        {
            builder.AppendLine($"- Optional ChatGPT web Secure MCP Tunnel setup: {GetChatGptProjectMcpConfigPath(project)}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the machine-readable receipt. Here created_utc is UTC in round-trip "o" format, while
    /// the Markdown uses local time in the current culture's "g" format. chunk_count is the sum of
    /// ChunkCount over the listed files, so an empty list gives 0.
    /// </summary>
    private string BuildRunReceiptJson(FenviTiaProject project, string title, string detail, string markdownPath)
    {
        var files = TryListProjectFiles(project);
        var json = new JsonObject
        {
            ["project_id"] = project.ProjectId,
            ["project_name"] = project.Name,
            ["receipt"] = title,
            ["detail"] = detail,
            ["created_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["markdown_path"] = markdownPath,
            ["source_folder"] = project.SourceFolder,
            ["project_folder"] = project.ProjectFolder,
            ["last_status"] = project.LastRun.LastStatus,
            ["prepared_manifest"] = project.LastRun.LastPreparedManifestPath,
            ["chunk_manifest"] = project.LastRun.LastChunkManifestPath,
            ["publish_manifest"] = project.LastRun.LastPublishManifestPath,
            ["file_count"] = files.Count,
            ["chunk_count"] = files.Sum(static file => file.ChunkCount),
            ["mcp_server_name"] = EnsureProjectMcpServerName(project, project.Mcp.ServerName),
            ["openclaw_connected"] = project.Mcp.OpenClawConnected,
            ["openclaw_config_path"] = project.Mcp.LastOpenClawConfigPath,
            ["hermes_connected"] = project.Mcp.HermesConnected,
            ["hermes_config_path"] = project.Mcp.LastHermesConfigPath,
            ["claude_mcpb_path"] = project.Mcp.LastClaudeMcpBundlePath,
            ["chatgpt_tunnel_setup_path"] = GetChatGptProjectMcpConfigPath(project),
            ["chatgpt_tunnel_id"] = project.Mcp.ChatGptTunnelId
        };

        var connectors = new JsonArray();
        foreach (var connector in project.CloudSources.Connectors)
        {
            connectors.Add(new JsonObject
            {
                ["name"] = connector.Name,
                ["provider"] = connector.Provider,
                ["enabled"] = connector.Enabled,
                ["last_sync_utc"] = connector.LastSyncUtc?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty,
                ["files_seen"] = connector.LastSyncFileCount,
                ["files_downloaded"] = connector.LastDownloadedCount,
                ["local_folder"] = connector.LocalFolder
            });
        }
        json["connectors"] = connectors;
        // Indented output keeps the receipt readable when opened directly.
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Rebuilds the "latest" folder from scratch, fills it with generated documents and copies of
    /// existing files, then zips it next to that folder. Deleting "latest" first keeps files from
    /// an earlier package out of the new zip.
    /// </summary>
    private async Task<string> WriteItAdminPackageAsync(
        FenviTiaProject project,
        string receiptPath,
        string payloadZipPath,
        CancellationToken cancellationToken)
    {
        var packageRoot = Path.Combine(project.ProjectFolder, "admin-handoff");
        var contentFolder = Path.Combine(packageRoot, "latest");
        Directory.CreateDirectory(packageRoot);
        if (Directory.Exists(contentFolder))
        {
            Directory.Delete(contentFolder, recursive: true);
        }
        Directory.CreateDirectory(contentFolder);

        await File.WriteAllTextAsync(Path.Combine(contentFolder, "README-IT-ADMIN.md"), BuildItAdminReadme(project), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "SECURITY-AND-PERMISSIONS.md"), BuildSecurityAndPermissionsBrief(project), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "CONNECTOR-HEALTH.txt"), BuildConnectorHealthCenter(project), new UTF8Encoding(false), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(contentFolder, "PROJECT-HANDOFF.json"), BuildProjectHandoffJson(project), new UTF8Encoding(false), cancellationToken);
        var receiptTargetPath = Path.Combine(contentFolder, "RUN-RECEIPT.md");
        // The receipt is copied by reading its text. If the file is gone, a fresh receipt is
        // generated with a fallback detail line instead.
        var receiptContent = File.Exists(receiptPath)
            ? await File.ReadAllTextAsync(receiptPath, Encoding.UTF8, cancellationToken)
            : BuildRunReceiptMarkdown(project, "IT/Admin package", "Receipt file was not available.");
        await File.WriteAllTextAsync(receiptTargetPath, receiptContent, new UTF8Encoding(false), cancellationToken);

        // Each of these copies is optional: a blank or missing source is skipped, so the package
        // holds only the files that exist at this moment.
        CopyIfExists(project.LastRun.LastPreparedManifestPath, Path.Combine(contentFolder, "prepared-files.json"));
        CopyIfExists(project.LastRun.LastChunkManifestPath, Path.Combine(contentFolder, "chunk-manifest.json"));
        CopyIfExists(project.LastRun.LastPublishManifestPath, Path.Combine(contentFolder, "publish-manifest.json"));
        CopyIfExists(GetClaudeProjectMcpConfigPath(project), Path.Combine(contentFolder, "claude-desktop-mcp-config.json"));
        // The bundle and payload keep their own file names inside the package, unlike the config
        // snippets, which get fixed names.
        CopyIfExists(project.Mcp.LastClaudeMcpBundlePath, Path.Combine(contentFolder, Path.GetFileName(project.Mcp.LastClaudeMcpBundlePath)));
        CopyIfExists(GetCopilotProjectMcpConfigPath(project), Path.Combine(contentFolder, "copilot-vscode-mcp.json"));
        CopyIfExists(GetChatGptProjectMcpConfigPath(project), Path.Combine(contentFolder, "chatgpt-secure-mcp-tunnel.json"));
        CopyIfExists(payloadZipPath, Path.Combine(contentFolder, Path.GetFileName(payloadZipPath)));

        // A blank slug falls back to "central-brain", giving "central-brain-it-admin-package.zip".
        var safeSlug = string.IsNullOrWhiteSpace(project.Slug) ? "central-brain" : project.Slug;
        var packagePath = Path.Combine(packageRoot, safeSlug + "-it-admin-package.zip");
        // ZipFile.CreateFromDirectory throws when the destination file already exists, so the
        // previous zip is removed first.
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        // includeBaseDirectory false puts the files at the root of the zip instead of under a
        // "latest" entry.
        ZipFile.CreateFromDirectory(contentFolder, packagePath, CompressionLevel.Optimal, includeBaseDirectory: false);
        return packagePath;
    }

    /// <summary>
    /// Does nothing for a blank or missing source; otherwise it creates the destination folder and
    /// overwrites any existing copy.
    /// </summary>
    private static void CopyIfExists(string source, string destination)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return;
        }

        // A destination with no directory part falls back to ".".
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
        File.Copy(source, destination, overwrite: true);
    }

    /// <summary>
    /// Uses LastReportFolder when set, otherwise "reports" under the project folder. With an empty
    /// field and project folder "/p", this gives "/p/reports/run-receipts". WriteRunReceiptAsync
    /// then stores "/p/reports", so the next call resolves to the same folder.
    /// </summary>
    private static string GetRunReceiptFolder(FenviTiaProject project)
    {
        var reportFolder = string.IsNullOrWhiteSpace(project.LastRun.LastReportFolder)
            ? Path.Combine(project.ProjectFolder, "reports")
            : project.LastRun.LastReportFolder;
        return Path.Combine(reportFolder, "run-receipts");
    }

    /// <summary>
    /// Builds the package README: a fixed list of contents and notes, plus the project name, local
    /// generation time and the MCP backup folder.
    /// </summary>
    private string BuildItAdminReadme(FenviTiaProject project)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# LorraNor Central Brain IT/Admin Package");
        builder.AppendLine();
        builder.AppendLine($"Project: {project.Name}");
        builder.AppendLine($"Generated: {DateTime.Now.ToString("g", CultureInfo.CurrentCulture)}");
        builder.AppendLine();
        builder.AppendLine("## What This Package Contains");
        builder.AppendLine("- `SECURITY-AND-PERMISSIONS.md`: plain-English access model and connector permissions.");
        builder.AppendLine("- `CONNECTOR-HEALTH.txt`: status of OneDrive, SharePoint, and Google Drive connectors.");
        builder.AppendLine("- `PROJECT-HANDOFF.json`: sanitized project facts and key paths. No API keys are included.");
        builder.AppendLine("- `RUN-RECEIPT.md`: latest run receipt for audit and handoff.");
        builder.AppendLine("- MCP config snippets for Claude Desktop and GitHub Copilot, the optional Windows Claude `.mcpb` fallback when it has been created, and optional ChatGPT web Secure MCP Tunnel setup when available.");
        builder.AppendLine("- Workflow manifests when available.");
        builder.AppendLine();
        builder.AppendLine("## Important");
        builder.AppendLine("Secrets remain in the local encrypted project secrets store and are not exported in this package.");
        builder.AppendLine($"Claude and Copilot config backups are stored in: {GetMcpBackupFolder(project)}");
        builder.AppendLine("ChatGPT Desktop, OpenClaw, and Hermes config backups are stored in protected local app data after setup.");
        builder.AppendLine("A `.mcpb` copied into this handoff is project- and machine-specific. In Claude Desktop, install it from Settings > Extensions > Advanced settings and confirm the intended project folder.");
        return builder.ToString();
    }

    /// <summary>
    /// The storage paths are combined from ProjectFolder and are not checked for existence. The MCP
    /// client section's first line differs between Windows and other platforms.
    /// </summary>
    private static string BuildSecurityAndPermissionsBrief(FenviTiaProject project)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Security And Permissions");
        builder.AppendLine();
        builder.AppendLine("Central Brain prepares local/project-approved content for AI usage. It does not need write access to cloud source files.");
        builder.AppendLine();
        builder.AppendLine("## Local Storage");
        builder.AppendLine($"- Project output: {project.ProjectFolder}");
        builder.AppendLine($"- Cloud connector cache: {Path.Combine(project.ProjectFolder, "cloud-sources")}");
        builder.AppendLine($"- MCP files: {Path.Combine(project.ProjectFolder, "mcp")}");
        builder.AppendLine($"- Vectors: {Path.Combine(project.ProjectFolder, "vectors")}");
        builder.AppendLine();
        builder.AppendLine("## Cloud Connectors");
        if (project.CloudSources.Connectors.Count == 0)
        {
            builder.AppendLine("No cloud connectors are configured.");
        }
        foreach (var connector in project.CloudSources.Connectors)
        {
            builder.AppendLine();
            builder.AppendLine($"### {connector.Name}");
            // Each configured connector gets its own heading followed by its permission
            // explanation.
            builder.AppendLine(BuildConnectorPermissionExplanation(connector));
        }
        builder.AppendLine();
        builder.AppendLine("## Secrets");
        builder.AppendLine("API keys, OAuth tokens, and database credentials are stored in the local encrypted secrets store and are not included in admin packages or agent payloads.");
        builder.AppendLine();
        builder.AppendLine("## MCP Client Connections");
        builder.AppendLine(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "- Central Brain inserts the project into Claude Desktop's local `mcpServers` config; Claude and GitHub Copilot launch the native project server over stdio. Neither path opens an inbound network listener."
            : "- Claude Desktop and GitHub Copilot launch the project server locally over stdio. The server does not open an inbound network listener.");
        builder.AppendLine("- ChatGPT Desktop launches the same local stdio MCP server through the shared `~/.codex/config.toml`; no tunnel or API key is required for this desktop connection.");
        builder.AppendLine("- OpenClaw and Hermes launch the same local stdio MCP server from their native MCP registries. Central Brain uses each product's own CLI to update and verify its active config.");
        builder.AppendLine("- ChatGPT web does not read the local desktop config. Its optional private-network connection can use OpenAI Secure MCP Tunnel, installed and run separately by the user or administrator.");
        builder.AppendLine("- The optional web tunnel makes an outbound connection. Central Brain does not bundle the tunnel client and never stores CONTROL_PLANE_API_KEY in project files, logs, payloads, or admin packages.");
        return builder.ToString();
    }

    /// <summary>
    /// Asks for confirmation before changing Claude's config. The confirmation text differs by
    /// platform in when Claude Desktop is quit.
    /// </summary>
    private async Task ConnectClaudeMcpAsync()
    {
        if (_currentProject is null)
        {
            AppendLog("No project selected.");
            return;
        }

        // This reference is captured before the dialog opens, so that the comparison after the
        // dialog can detect a selection change.
        var promptedProject = _currentProject;
        if (!await ConfirmProceedAsync(
                "Add Claude MCP",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "Add this project's Central Brain MCP server to Claude Desktop? Central Brain will quit Claude Desktop, back up Claude's config, insert the server, verify the file, and then reopen Claude Desktop — finish anything you're doing in Claude first."
                    : "Add this project's Central Brain MCP server to Claude Desktop? Central Brain will back up Claude's config, insert the server, verify the file, and then quit and reopen Claude Desktop — finish anything you're doing in Claude first.",
                "Add To Claude"))
        {
            return;
        }

        // A brand-new project receives the app's first-run selection while the confirmation is open.
        // Never connect the newly selected final target to MCP with that older answer.
        if (ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        // The config entry is upserted with quitClaudeFirst set, and only then is the extension
        // bundle built and opened with the same server name.
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            await UpsertClaudeMcpConfigAsync(project, serverName, quitClaudeFirst: true, token);
            await CreateAndOpenClaudeMcpBundleAsync(project, serverName, token);
        });
    }

    /// <summary>
    /// Stops early when the extension policy check returns a message starting with "BLOCKED:".
    /// Otherwise it builds the bundle, records it on the project and tries to open it. The policy
    /// message is passed on to the final install message either way.
    /// </summary>
    private async Task CreateAndOpenClaudeMcpBundleAsync(
        FenviTiaProject project,
        string serverName,
        CancellationToken cancellationToken)
    {
        var extensionPolicyMessage = CheckClaudeDesktopExtensionPolicyOnWindows();
        if (extensionPolicyMessage.StartsWith("BLOCKED:", StringComparison.Ordinal))
        {
            // The range slice drops the "BLOCKED:" prefix and any leading spaces, so only the
            // explanation is logged and shown.
            var blockedMessage = extensionPolicyMessage["BLOCKED:".Length..].TrimStart();
            AppendLog(blockedMessage);
            await ShowNoticeAsync("Claude extensions are blocked", blockedMessage);
            return;
        }

        var scriptPath = GetMcpServerScriptPath();
        var scriptDirectory = Path.GetDirectoryName(scriptPath) ?? AppRuntimePaths.BaseDirectory;
        var iconPath = AppRuntimePaths.GetSupportFile("assets", "NewLogo2.png");
        var bundlePath = GetClaudeMcpBundlePath(project);
        // The bundle is built from the directory containing the server script, together with the
        // project name, server name and project folder.
        await ClaudeMcpBundleBuilder.BuildAsync(
            scriptDirectory,
            iconPath,
            project.Name,
            serverName,
            project.ProjectFolder,
            bundlePath,
            cancellationToken);

        // These fields are saved and the status is updated before the open attempt, so the bundle
        // path stays recorded even if opening fails.
        project.Mcp.ServerName = serverName;
        project.Mcp.LastClaudeMcpBundlePath = bundlePath;
        project.Mcp.LastDeployedUtc = DateTime.UtcNow;
        _registry.SaveProject(project);
        UpdateMcpStatus(project);

        // If no associated app opens the bundle, the code starts Claude Desktop with an empty
        // argument and reveals the bundle file instead. Both outcomes feed into the install
        // message.
        var opened = TryOpenAssociatedFile(bundlePath);
        var startedClaudeDesktop = false;
        if (!opened)
        {
            startedClaudeDesktop = TryStartWindowsClaude(string.Empty);
            OpenPath(bundlePath);
        }

        var message = BuildClaudeMcpBundleInstallMessage(
            project,
            bundlePath,
            opened,
            startedClaudeDesktop,
            extensionPolicyMessage);
        AppendLog(message);
        await ShowNoticeAsync("Finish installing in Claude", message);
    }
}
