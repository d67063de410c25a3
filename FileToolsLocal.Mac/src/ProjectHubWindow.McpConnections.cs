/*
 * Connects and disconnects the selected project's local MCP server in several AI desktop and
 * command-line clients, and reads Windows registry policies that can block them. Handlers that ask
 * for confirmation capture the current project first and stop if ProjectChangedWhileConfirming
 * reports a switch. The real work then runs inside RunWithProjectAsync, which supplies the project
 * and a cancellation token. On success each handler resolves the server name, backs up or hands a
 * backup folder to the client config change, verifies the result, records paths and a UTC
 * timestamp on project.Mcp, saves through _registry, refreshes the MCP status, and logs and shows
 * the same message. The policy checks and the bundle message builder only return strings and
 * change nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using FileToolsLocal.Core;
using Microsoft.Win32;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Returns an empty string when nothing blocks extension installs, otherwise a user-facing
    /// message; off Windows it returns empty without touching the registry. The machine key is read
    /// before the per-user key, so a machine value of 0 wins and produces the administrator
    /// message. Within each key both policy names are tried in array order, and only an explicit 0
    /// blocks: a missing key, a missing value or a nonzero value falls through. For example, with
    /// no machine key and a per-user isDxtEnabled of 0, the per-user BLOCKED message is returned.
    /// </summary>
    private static string CheckClaudeDesktopExtensionPolicyOnWindows()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "";
        }

        var policyNames = new[] { "isDesktopExtensionEnabled", "isDxtEnabled" };
        try
        {
            using var machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Claude", false);
            foreach (var policyName in policyNames)
            {
                var value = machineKey?.GetValue(policyName);
                // Convert.ToInt32 throws on a value it cannot turn into an integer, such as
                // non-numeric text; that lands in the catch below instead of being treated as
                // enabled.
                if (value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 0)
                {
                    return "BLOCKED: Claude Desktop extensions are disabled by the computer's administrator policy (" + policyName + "). Ask the administrator to enable desktop extensions, then use Add MCP To Claude again.";
                }
            }

            using var userKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Policies\Claude", false);
            foreach (var policyName in policyNames)
            {
                var value = userKey?.GetValue(policyName);
                if (value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 0)
                {
                    return "BLOCKED: Claude Desktop extensions are disabled for this Windows user (" + policyName + "). Open Claude Desktop Settings > Extensions or contact the workspace administrator, then try again.";
                }
            }

            return "";
        }
        catch (Exception exception)
        {
            // Any read or conversion failure yields an advisory message that, unlike the two
            // blocking messages, does not start with BLOCKED.
            return "Central Brain could not read Claude Desktop's extension policy. If installation is blocked, ask the Windows or Claude workspace administrator to enable desktop extensions. Details: " + exception.Message;
        }
    }

    /// <summary>
    /// Unlike the extension check, a machine value that is present decides the result on its own: 0
    /// returns the warning, and any other value returns empty without reading the user key. The
    /// per-user value is consulted only when the machine value is absent, and there too only 0
    /// warns. Every non-empty message says the config entry was already inserted, so the text only
    /// fits once the config write has happened.
    /// </summary>
    private static string CheckClaudeLocalMcpPolicyOnWindows()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "";
        }

        try
        {
            using var machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Claude", false);
            var machineValue = machineKey?.GetValue("isLocalDevMcpEnabled");
            if (machineValue != null)
            {
                return Convert.ToInt32(machineValue, CultureInfo.InvariantCulture) == 0
                    ? "Claude's machine policy disables local developer MCP servers. The config entry was inserted, but an administrator must enable isLocalDevMcpEnabled before Claude can load it."
                    : "";
            }

            using var userKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Policies\Claude", false);
            var userValue = userKey?.GetValue("isLocalDevMcpEnabled");
            if (userValue != null && Convert.ToInt32(userValue, CultureInfo.InvariantCulture) == 0)
            {
                return "Claude's Windows user policy disables local developer MCP servers. The config entry was inserted, but isLocalDevMcpEnabled must be enabled before Claude can load it.";
            }

            return "";
        }
        catch (Exception exception)
        {
            return "Central Brain inserted the config but could not read Claude's local-MCP policy. If the server does not appear, ask the Windows administrator to verify isLocalDevMcpEnabled. Details: " + exception.Message;
        }
    }

    /// <summary>
    /// The status sentence depends on the two flags, and installerOpened takes precedence. True
    /// gives the installer sentence whatever claudeOpened is. False with claudeOpened says Claude
    /// and the folder were opened. Both false says only the folder was opened. The numbered steps
    /// embed the project folder and name. The policy message is appended only when it has
    /// non-whitespace text, and TrimEnd drops the trailing newline left by the last AppendLine.
    /// </summary>
    private static string BuildClaudeMcpBundleInstallMessage(
        FenviTiaProject project,
        string bundlePath,
        bool installerOpened,
        bool claudeOpened,
        string policyMessage)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Central Brain created a Claude Desktop extension for this project:");
        builder.AppendLine(bundlePath);
        builder.AppendLine();
        builder.AppendLine(installerOpened
            ? "Windows opened the extension installer file. The connection is not complete until you approve it in Claude."
            : claudeOpened
                ? "The file association was unavailable, so Central Brain opened Claude Desktop and the folder containing the extension. Install the bundle manually using the steps below."
                : "The file association was unavailable, so Central Brain opened the folder containing the extension. Open Claude Desktop and install the bundle manually using the steps below.");
        builder.AppendLine();
        builder.AppendLine("1. In Claude Desktop, open Settings > Extensions > Advanced settings.");
        builder.AppendLine("2. Choose Install Extension and select the .mcpb file shown above. If an install window already opened, click Install.");
        builder.AppendLine("3. Confirm the project folder is: " + project.ProjectFolder);
        builder.AppendLine("4. Start a new Claude chat, click + > Connectors, enable LorraNor Central Brain - " + project.Name + ", and ask it to call central_brain_ping.");
        builder.AppendLine();
        builder.AppendLine("Claude requires the final Install approval; Central Brain cannot approve an extension on your behalf.");
        if (!string.IsNullOrWhiteSpace(policyMessage))
        {
            builder.AppendLine(policyMessage);
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Hands the file to the operating system shell so its associated application opens it. A blank
    /// path or a file that does not exist returns false before any process is started. A thrown
    /// exception also returns false, and so does a null from Process.Start, so true means only that
    /// a process object came back.
    /// </summary>
    private static bool TryOpenAssociatedFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) != null;
        }
        catch
        {
            return false;
        }
    }

    private async Task RemoveClaudeMcpAsync()
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        // The project is captured before the dialog is awaited; the handler stops if
        // ProjectChangedWhileConfirming reports a change, so the removal never targets a project
        // other than the one the prompt was about.
        var promptedProject = _currentProject;
        if (!await ConfirmAsync(
                "Remove Claude MCP",
                "Remove this project's Central Brain MCP server from Claude Desktop? " +
                "Central Brain will back up Claude's config, remove the matching mcpServers entry, verify the file, and restart Claude."))
        {
            return;
        }
        if (ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            // The project-level Claude MCP config must already exist; without it the handler logs
            // a hint and stops before stopping Claude or touching any desktop config.
            if (!File.Exists(GetClaudeProjectMcpConfigPath(project)))
            {
                AppendLog("Create MCP files before removing this project from Claude Desktop.");
                return;
            }
            var claudeConfigPaths = GetClaudeDesktopConfigPaths();
            // The first path is the one recorded as LastClaudeDesktopConfigPath and the only one
            // backed up under the plain category name; later indexes get the msix suffix below.
            var claudeConfigPath = claudeConfigPaths[0];
            var backupFolder = GetMcpBackupFolder(project);
            // Matching configs are collected first only to decide whether Claude must be stopped.
            // On Windows Claude is stopped only when at least one config holds the server, so a
            // removal that would change nothing leaves a running Claude alone. Otherwise the tuple
            // is ("", false).
            var installedConfigPaths = claudeConfigPaths
                .Where(path => File.Exists(path) && MergedConfigHasServer(path, "mcpServers", serverName))
                .ToList();
            var (windowsClaudePackage, windowsClaudeWasRunning) = installedConfigPaths.Count > 0 &&
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? await StopClaudeDesktopForConfigUpdateAsync(token)
                    : ("", false);
            var removed = false;
            for (var index = 0; index < claudeConfigPaths.Count; index++)
            {
                var currentPath = claudeConfigPaths[index];
                if (!File.Exists(currentPath) || !MergedConfigHasServer(currentPath, "mcpServers", serverName))
                {
                    continue;
                }
                // The category keeps backups of different config files apart. Index 0 gives
                // claude-desktop-config, and index 2 gives claude-desktop-config-msix-2 using
                // invariant digits.
                var category = index == 0
                    ? "claude-desktop-config"
                    : "claude-desktop-config-msix-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Each file is backed up immediately before it is edited, and only when it
                // contains the server, so files without a match are never copied.
                await BackupConfigFileAsync(currentPath, backupFolder, category, token);
                var currentRemoved = await RemoveClaudeDesktopConfigAsync(currentPath, serverName, token);
                // A reported removal that still leaves the entry is treated as failure. The throw
                // ends the loop with later configs untouched and skips saving the project metadata
                // below.
                if (currentRemoved && MergedConfigHasServer(currentPath, "mcpServers", serverName))
                {
                    throw new InvalidOperationException("Claude Desktop config still contains the server after removal: " + currentPath);
                }
                // removed becomes true once any single file reports a removal and stays true for
                // the rest of the loop.
                removed |= currentRemoved;
            }

            // The project metadata is saved even when no entry was found, so the timestamp and
            // backup folder update on a no-op run too.
            project.Mcp.ServerName = serverName;
            project.Mcp.LastClaudeDesktopConfigPath = claudeConfigPath;
            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);
            // Claude is restarted only when something was removed. On Windows it is started again
            // with the package and the earlier running state captured when it was stopped.
            // Elsewhere RestartClaudeDesktopAsync is used.
            var restartMessage = removed
                ? RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? await StartClaudeDesktopAfterConfigUpdateAsync(windowsClaudePackage, windowsClaudeWasRunning, token)
                    : await RestartClaudeDesktopAsync(token)
                : "Claude Desktop was not restarted because no matching server entry was removed.";
            // A leftover .mcpb bundle on Windows gets an extra note, because removing the config
            // entry is a separate step from removing an installed extension.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && File.Exists(GetClaudeMcpBundlePath(project)))
            {
                restartMessage += Environment.NewLine +
                    "A fallback `.mcpb` installer exists for this project. If you separately installed that extension in Claude, remove it from Claude Desktop > Settings > Extensions too.";
            }

            // When nothing was removed the message names only the server and the backup folder,
            // and no backup was written in this run.
            var message = removed
                ? BuildMcpAppChangeMessage(
                    "Claude Desktop entry removed",
                    project,
                    serverName,
                    string.Join(Environment.NewLine, claudeConfigPaths),
                    backupFolder,
                    restartMessage)
                : "Claude Desktop did not have an MCP server named `" + serverName + "`. Backup folder: " + backupFolder;
            AppendLog(message);
            await ShowNoticeAsync("Claude updated", message);
        });
    }
    /// <summary>
    /// No confirmation is asked before connecting. SaveCurrentProjectFromUi runs first so
    /// DeployMcpForProjectAsync regenerates the MCP files from the values currently in the window.
    /// </summary>
    private async Task ConnectCopilotMcpAsync()
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, false, token, false);

            // The file is checked after deployment, so a deployment that produced no file stops
            // here with a hint instead of writing an empty workspace entry.
            var configPath = GetCopilotProjectMcpConfigPath(project);
            if (!File.Exists(configPath))
            {
                AppendLog("Could not create MCP files for this project. Create MCP Files, then try Add To Copilot again.");
                return;
            }

            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            // The generated project config text is passed whole to
            // WriteCopilotWorkspaceConfigAsync to be merged into the workspace config under this
            // server name.
            var config = await File.ReadAllTextAsync(configPath, System.Text.Encoding.UTF8, token);
            var copilotConfigPath = GetCopilotWorkspaceConfigPath(project);
            var backupFolder = GetMcpBackupFolder(project);
            // The existing workspace config is backed up before it is overwritten, under the same
            // category the remove handler uses.
            await BackupConfigFileAsync(copilotConfigPath, backupFolder, "copilot-vscode-mcp", token);
            await WriteCopilotWorkspaceConfigAsync(copilotConfigPath, serverName, config, token);
            // The check reads the servers key here, while the Claude handlers check mcpServers;
            // using the wrong key would make verification fail after a correct write.
            if (!MergedConfigHasServer(copilotConfigPath, "servers", serverName))
            {
                throw new InvalidOperationException("Copilot workspace config was written, but the expected MCP server entry was not found afterward.");
            }
            project.Mcp.ServerName = serverName;
            project.Mcp.LastCopilotWorkspaceConfigPath = copilotConfigPath;
            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);

            // The final text tells the user how to start and ping the server in VS Code, because
            // the write alone does not start anything.
            var message = BuildMcpAppChangeMessage(
                "GitHub Copilot workspace connected",
                project,
                serverName,
                copilotConfigPath,
                backupFolder,
                "Open this project output folder in VS Code, run MCP: List Servers, start " + serverName + ", then call central_brain_ping.");
            AppendLog(message);
            await ShowNoticeAsync("Copilot connected", message);
        });
    }
    private async Task ConnectChatGptMcpAsync()
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        var promptedProject = _currentProject;
        // The confirmation text depends on the OS: only on macOS does it warn that ChatGPT Desktop
        // will be quit and reopened, and elsewhere it says no automatic restart happens.
        if (!await ConfirmProceedAsync(
                "Add ChatGPT Desktop MCP",
                RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "Add this project's Central Brain MCP server to ChatGPT Desktop? Central Brain will verify the local server, back up the shared ChatGPT Desktop / Codex config, insert the server, verify the file, and then quit and reopen ChatGPT Desktop — finish anything you're doing in ChatGPT first."
                    : "Add this project's Central Brain MCP server to ChatGPT Desktop? Central Brain will verify the local server, back up the shared ChatGPT Desktop / Codex config, insert the server, and verify the file. ChatGPT Desktop is not restarted automatically on this operating system; you will be shown how to reload it afterward.",
                "Add To ChatGPT Desktop"))
        {
            return;
        }
        if (ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, false, token, false);
            // The same launch data feeds the command-line client handlers, so every client starts
            // the server with the same command, script and working directory.
            var launch = ResolveChatGptDesktopMcpLaunch();
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            // GetFullPath turns a relative project folder into an absolute one based on the
            // current directory, so the stored server definition does not depend on where the
            // client starts.
            var projectFolder = Path.GetFullPath(project.ProjectFolder);
            var arguments = BuildMcpClientArguments(launch.ScriptPath, projectFolder);
            var configPath = CodexMcpConfig.DefaultConfigPath;
            // Backups for this shared config go to the private client backup folder rather than
            // the project's own backup folder used by the Claude and Copilot handlers.
            var backupFolder = GetPrivateClientMcpBackupFolder(project);

            var server = new McpServerDefinition(serverName, launch.Command, arguments, launch.WorkingDirectory, projectFolder);
            // The installer receives the config path, server definition, backup folder and the
            // list of local project tools, and reports through Changed whether the file was
            // modified.
            var result = await new CodexMcpInstaller().InstallAsync(
                configPath,
                server,
                backupFolder,
                token,
                requiredTools: McpStdioProbe.LocalProjectTools);
            // Changed is false when the config already held a current entry; the message title
            // reflects that, but the metadata is still saved.
            var changed = result.Changed;
            project.Mcp.ServerName = serverName;
            project.Mcp.LastDesktopConfigPath = configPath;
            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);

            // The restart is requested on every successful run, including when nothing changed.
            var restartMessage = await RestartChatGptDesktopAsync(token);
            var message = BuildMcpAppChangeMessage(
                changed ? "ChatGPT Desktop MCP config inserted and verified" : "ChatGPT Desktop MCP config already current",
                project,
                serverName,
                configPath,
                backupFolder,
                restartMessage + Environment.NewLine +
                "This is a direct local STDIO connection; no web tunnel is used. Open ChatGPT Desktop Settings > MCP servers to confirm the server is enabled. In a new local chat, type /mcp or ask ChatGPT to call central_brain_ping.");
            AppendLog(message);
            await ShowNoticeAsync("ChatGPT Desktop connected", message);
        });
    }
    private async Task RemoveChatGptMcpAsync()
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        var promptedProject = _currentProject;
        if (!await ConfirmAsync(
                "Remove ChatGPT Desktop MCP",
                "Remove this project's Central Brain MCP server from the shared ChatGPT Desktop / Codex config? " +
                "A protected backup will be saved in local app data first."))
        {
            return;
        }
        if (ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            var configPath = CodexMcpConfig.DefaultConfigPath;
            // The presence check comes first, so when the server is absent nothing is backed up,
            // edited or restarted.
            if (!CodexConfigHasServer(configPath, serverName))
            {
                AppendLog("The shared ChatGPT Desktop / Codex config does not contain an MCP server named `" + serverName + "`.");
                return;
            }
            var backupFolder = GetPrivateClientMcpBackupFolder(project);
            // The GUID "N" format gives 32 hex digits with no dashes, so each removal writes a new
            // backup file instead of overwriting an earlier one.
            var backupPath = Path.Combine(backupFolder, "chatgpt-codex-config-" + Guid.NewGuid().ToString("N") + ".toml");
            // The config is read as raw bytes so the restore below can put back exactly what was
            // on disk.
            var toml = await File.ReadAllBytesAsync(configPath, token);
            await PrivateMcpBackupStorage.WritePrivateBytesAsync(backupPath, toml, token, true);
            try
            {
                // A false return from the remover and an entry that is still present both count as
                // failure and trigger the rollback.
                if (!await CodexMcpConfig.RemoveServerFileAsync(configPath, serverName, token) || CodexConfigHasServer(configPath, serverName))
                {
                    throw new InvalidOperationException("The ChatGPT Desktop MCP server entry could not be removed cleanly.");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                try
                {
                    await ConnectorProcessSupport.RestoreConfigFromBackupAsync(configPath, backupPath, token);
                }
                catch (Exception rollback)
                {
                    throw new InvalidOperationException(exception.Message + " Config rollback also failed: " + rollback.Message, exception);
                }
                throw;
            }
            project.Mcp.LastDesktopConfigPath = configPath;
            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);
            var restartMessage = await RestartChatGptDesktopAsync(token);
            var message = BuildMcpAppChangeMessage("ChatGPT Desktop MCP entry removed", project, serverName, configPath, backupFolder, restartMessage);
            AppendLog(message);
            await ShowNoticeAsync("ChatGPT Desktop updated", message);
        });
    }

    /// <summary>
    /// These four wrappers only choose the client; the shared handlers below do all the work.
    /// </summary>
    private Task ConnectOpenClawMcpAsync() =>
        ConnectCommandLineMcpClientAsync(CommandLineMcpClient.OpenClaw);

    private Task RemoveOpenClawMcpAsync() =>
        RemoveCommandLineMcpClientAsync(CommandLineMcpClient.OpenClaw);

    private Task ConnectHermesMcpAsync() =>
        ConnectCommandLineMcpClientAsync(CommandLineMcpClient.Hermes);

    private Task RemoveHermesMcpAsync() =>
        RemoveCommandLineMcpClientAsync(CommandLineMcpClient.Hermes);

    /// <summary>
    /// There is no confirmation step for connecting, and the MCP files are deployed before the
    /// client path is resolved, so they are regenerated even when the client is missing.
    /// </summary>
    private async Task ConnectCommandLineMcpClientAsync(CommandLineMcpClient client)
    {
        await RunWithProjectAsync(async (project, _, token) =>
        {
            SaveCurrentProjectFromUi();
            await DeployMcpForProjectAsync(project, false, token, false);
            var displayName = GetCommandLineMcpClientDisplayName(client);
            // A blank path means the client could not be found; the user gets install guidance and
            // no client config is touched.
            var cliPath = ResolveCommandLineMcpClientPath(client);
            if (string.IsNullOrWhiteSpace(cliPath))
            {
                var missingClientMessage = BuildMissingCommandLineMcpClientMessage(client);
                AppendLog(missingClientMessage);
                await ShowNoticeAsync(displayName + " is required", missingClientMessage);
                return;
            }

            var launch = ResolveChatGptDesktopMcpLaunch();
            var projectFolder = Path.GetFullPath(project.ProjectFolder);
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            var server = new McpServerDefinition(
                serverName,
                launch.Command,
                BuildMcpClientArguments(launch.ScriptPath, projectFolder),
                launch.WorkingDirectory,
                projectFolder);

            // The server is started and checked for the local project tools before any client
            // change, so a failing server leaves the client config as it was.
            var probe = await McpStdioProbe.CheckAsync(
                server,
                token,
                requiredTools: McpStdioProbe.LocalProjectTools);
            if (!probe.Success)
            {
                var failure = displayName + " was not changed because the packaged local MCP server failed its health check." +
                              Environment.NewLine + probe.Message;
                AppendLog(failure);
                await ShowNoticeAsync(displayName + " connection check failed", failure);
                return;
            }

            var backupFolder = GetPrivateClientMcpBackupFolder(project);
            // Only the lifecycle class differs between the two clients; both get a new process
            // runner, the CLI path, the server and the backup folder.
            var result = client == CommandLineMcpClient.OpenClaw
                ? await new OpenClawMcpLifecycle(new McpProcessRunner()).AddAsync(cliPath, server, backupFolder, token)
                : await new HermesMcpLifecycle(new McpProcessRunner()).AddAsync(cliPath, server, backupFolder, token);

            project.Mcp.ServerName = serverName;
            if (client == CommandLineMcpClient.OpenClaw)
            {
                project.Mcp.LastOpenClawConfigPath = result.ConfigPath;
                // The connected flag follows RuntimeReady rather than the write alone, so a config
                // that was written while the runtime was not ready is recorded as not connected.
                project.Mcp.OpenClawConnected = result.RuntimeReady;
            }
            else
            {
                project.Mcp.LastHermesConfigPath = result.ConfigPath;
                project.Mcp.HermesConnected = result.RuntimeReady;
            }

            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);

            var message = BuildMcpAppChangeMessage(
                displayName + " MCP configuration verified",
                project,
                serverName,
                result.ConfigPath,
                backupFolder,
                result.Message);
            AppendLog(message);
            await ShowNoticeAsync(displayName + " connection updated", message);
        });
    }

    private async Task RemoveCommandLineMcpClientAsync(CommandLineMcpClient client)
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        var displayName = GetCommandLineMcpClientDisplayName(client);
        var promptedProject = _currentProject;
        // The || short-circuits: ProjectChangedWhileConfirming is checked only after the user
        // confirms, and either outcome returns before any work starts.
        if (!await ConfirmAsync(
                "Remove " + displayName + " MCP",
                "Remove this project's Central Brain MCP server from " + displayName + "? " +
                "Central Brain will back up the active config first.")
            || ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            var cliPath = ResolveCommandLineMcpClientPath(client);
            if (string.IsNullOrWhiteSpace(cliPath))
            {
                var missingClientMessage = BuildMissingCommandLineMcpClientMessage(client);
                AppendLog(missingClientMessage);
                await ShowNoticeAsync(displayName + " is required", missingClientMessage);
                return;
            }

            var launch = ResolveChatGptDesktopMcpLaunch();
            var projectFolder = Path.GetFullPath(project.ProjectFolder);
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            // The server definition is built the same way as in the connect handler and passed to
            // RemoveAsync along with the CLI path and backup folder.
            var server = new McpServerDefinition(
                serverName,
                launch.Command,
                BuildMcpClientArguments(launch.ScriptPath, projectFolder),
                launch.WorkingDirectory,
                projectFolder);

            var backupFolder = GetPrivateClientMcpBackupFolder(project);
            var result = client == CommandLineMcpClient.OpenClaw
                ? await new OpenClawMcpLifecycle(new McpProcessRunner()).RemoveAsync(cliPath, server, backupFolder, token)
                : await new HermesMcpLifecycle(new McpProcessRunner()).RemoveAsync(cliPath, server, backupFolder, token);

            if (client == CommandLineMcpClient.OpenClaw)
            {
                project.Mcp.LastOpenClawConfigPath = result.ConfigPath;
                // The connected flag is cleared whatever the result reports, while the config path
                // comes from the result.
                project.Mcp.OpenClawConnected = false;
            }
            else
            {
                project.Mcp.LastHermesConfigPath = result.ConfigPath;
                project.Mcp.HermesConnected = false;
            }

            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);

            var message = BuildMcpAppChangeMessage(
                displayName + " MCP entry removed and verified",
                project,
                serverName,
                result.ConfigPath,
                backupFolder,
                result.Message);
            AppendLog(message);
            await ShowNoticeAsync(displayName + " updated", message);
        });
    }

    private async Task RemoveCopilotMcpAsync()
    {
        if (_currentProject == null)
        {
            AppendLog("No project selected.");
            return;
        }

        var promptedProject = _currentProject;
        // Unlike the connect handler, removal asks for confirmation first, and the prompt names
        // the project's mcp/backups folder as the backup location.
        if (!await ConfirmAsync(
                "Remove Copilot MCP",
                "Remove this project's Central Brain MCP server from the VS Code / GitHub Copilot workspace config? " +
                "A backup of the current workspace MCP config will be saved into this project's mcp/backups folder first."))
        {
            return;
        }
        if (ProjectChangedWhileConfirming(promptedProject))
        {
            return;
        }

        await RunWithProjectAsync(async (project, _, token) =>
        {
            // The project-level Copilot config must exist; otherwise the handler stops before any
            // backup or edit.
            if (!File.Exists(GetCopilotProjectMcpConfigPath(project)))
            {
                AppendLog("Create MCP files before removing this project from Copilot.");
                return;
            }

            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            var copilotConfigPath = GetCopilotWorkspaceConfigPath(project);
            var backupFolder = GetMcpBackupFolder(project);
            // The workspace config is backed up before the removal attempt even when it may not
            // contain the server.
            await BackupConfigFileAsync(copilotConfigPath, backupFolder, "copilot-vscode-mcp", token);
            // changed is false when no entry with this name was present; the metadata is still
            // saved, and only the message differs.
            var changed = await RemoveCopilotWorkspaceConfigAsync(copilotConfigPath, serverName, token);
            project.Mcp.ServerName = serverName;
            project.Mcp.LastCopilotWorkspaceConfigPath = copilotConfigPath;
            project.Mcp.LastConfigBackupFolder = backupFolder;
            project.Mcp.LastDeployedUtc = DateTime.UtcNow;
            _registry.SaveProject(project);
            UpdateMcpStatus(project);

            var message = changed
                ? BuildMcpAppChangeMessage(
                    "GitHub Copilot workspace entry removed",
                    project,
                    serverName,
                    copilotConfigPath,
                    backupFolder,
                    "Reload the VS Code window for the change to take effect.")
                : "The Copilot workspace config did not have an MCP server named `" + serverName + "`. Backup folder: " + backupFolder;
            AppendLog(message);
            await ShowNoticeAsync("Copilot updated", message);
        });
    }
}
