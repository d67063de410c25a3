/*
 * Builds, finds and edits the MCP client configuration that connects a project's MCP server to
 * desktop and command-line clients, and keeps the window's connect and remove buttons in step with
 * the project. Path helpers derive the per-project files, and resolver methods pick the launch
 * command for each operating system: the app's own executable with a stdio flag on Windows, or a
 * node runtime plus the bundled server script elsewhere. The Build methods turn that command and
 * argument list into the JSON each client expects. The Needs, Write and Remove methods compare,
 * merge or delete one named server entry inside an existing client config and leave other entries
 * alone. Command-line clients are found on PATH and in common install folders, then asked where
 * their config file lives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using QRCoder;
using FileToolsLocal.Core;
using Avalonia.Layout;

namespace FileToolsLocal.Mac
{
    public sealed partial class ProjectHubWindow : Window
    {
        /// <summary>
        /// Enables controls from two facts: whether a project is selected, and whether the
        /// generated Claude project config file exists on disk. Connect buttons need only a
        /// project. The Claude and Copilot remove buttons and the open-config buttons also need
        /// that file, while the remaining remove buttons follow the project alone. Passing null
        /// disables every button listed here. The states reflect the disk at the moment of the
        /// call, so run it again after that file is written or deleted.
        /// </summary>
        private void UpdateMcpButtonStates(FenviTiaProject? project)
        {
            var hasProject = project is not null;
            // Short-circuit evaluation keeps HasProjectMcpFile from running with a null project;
            // the null-forgiving operator is only reached when hasProject is true.
            var hasProjectFile = hasProject && HasProjectMcpFile(project!);

            _headerConnectClaudeMcpButton.IsEnabled = hasProject;
            _headerRemoveClaudeMcpButton.IsEnabled = hasProjectFile;
            _connectClaudeMcpButton.IsEnabled = hasProject;
            _removeClaudeMcpButton.IsEnabled = hasProjectFile;
            _connectCopilotMcpButton.IsEnabled = hasProject;
            _removeCopilotMcpButton.IsEnabled = hasProjectFile;
            _connectChatGptMcpButton.IsEnabled = hasProject;
            _removeChatGptMcpButton.IsEnabled = hasProject;
            _connectOpenClawMcpButton.IsEnabled = hasProject;
            _removeOpenClawMcpButton.IsEnabled = hasProject;
            _connectHermesMcpButton.IsEnabled = hasProject;
            _removeHermesMcpButton.IsEnabled = hasProject;
            _openMcpConfigButton.IsEnabled = hasProjectFile;

            _runConnectClaudeMcpButton.IsEnabled = hasProject;
            _runRemoveClaudeMcpButton.IsEnabled = hasProjectFile;
            _runConnectCopilotMcpButton.IsEnabled = hasProject;
            _runRemoveCopilotMcpButton.IsEnabled = hasProjectFile;
            _runConnectChatGptMcpButton.IsEnabled = hasProject;
            _runRemoveChatGptMcpButton.IsEnabled = hasProject;
            _runConnectOpenClawMcpButton.IsEnabled = hasProject;
            _runRemoveOpenClawMcpButton.IsEnabled = hasProject;
            _runConnectHermesMcpButton.IsEnabled = hasProject;
            _runRemoveHermesMcpButton.IsEnabled = hasProject;
            _runOpenMcpConfigButton.IsEnabled = hasProjectFile;
        }

        /// <summary>
        /// Only the Claude project config file is checked, so whether the Copilot or ChatGPT files
        /// exist has no effect on the result. A blank path or a missing file yields false.
        /// </summary>
        private static bool HasProjectMcpFile(FenviTiaProject project)
        {
            var path = GetClaudeProjectMcpConfigPath(project);
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        /// <summary>
        /// When ProjectFolder is null, Path.Combine gets an empty first part and returns the
        /// relative path mcp, which resolves against the process's current directory.
        /// </summary>
        private static string GetProjectMcpFolder(FenviTiaProject project)
        {
            return Path.Combine(project.ProjectFolder ?? "", "mcp");
        }

        private static string GetMcpBackupFolder(FenviTiaProject project)
        {
            return Path.Combine(GetProjectMcpFolder(project), "backups");
        }

        private static string GetPrivateClientMcpBackupFolder(FenviTiaProject project)
        {
            return PrivateMcpBackupStorage.GetFolder(project.ProjectId);
        }

        /// <summary>
        /// A folder recorded in the project's MCP settings takes precedence; only a null, empty or
        /// whitespace value falls back to mcp/backups under the project folder.
        /// </summary>
        private static string GetLastMcpBackupFolder(FenviTiaProject project)
        {
            if (!string.IsNullOrWhiteSpace(project.Mcp.LastConfigBackupFolder))
            {
                return project.Mcp.LastConfigBackupFolder;
            }

            return GetMcpBackupFolder(project);
        }

        private static string GetClaudeProjectMcpConfigPath(FenviTiaProject project)
        {
            return Path.Combine(GetProjectMcpFolder(project), "claude-desktop-mcp-config.json");
        }

        private static string GetCopilotProjectMcpConfigPath(FenviTiaProject project)
        {
            return Path.Combine(GetProjectMcpFolder(project), "copilot-vscode-mcp.json");
        }

        /// <summary>
        /// The file name comes from EnsureProjectMcpServerName rather than the raw stored name, so
        /// the bundle path uses whatever name that method returns, plus the .mcpb extension.
        /// </summary>
        private static string GetClaudeMcpBundlePath(FenviTiaProject project)
        {
            var serverName = EnsureProjectMcpServerName(project, project.Mcp.ServerName);
            return Path.Combine(GetProjectMcpFolder(project), $"{serverName}.mcpb");
        }

        private static string GetChatGptProjectMcpConfigPath(FenviTiaProject project)
        {
            return Path.Combine(GetProjectMcpFolder(project), "chatgpt-secure-mcp-tunnel.json");
        }

        /// <summary>
        /// Unlike the other per-project files, this one sits in the project's .vscode folder, not
        /// in the mcp folder.
        /// </summary>
        private static string GetCopilotWorkspaceConfigPath(FenviTiaProject project)
        {
            return Path.Combine(project.ProjectFolder ?? "", ".vscode", "mcp.json");
        }

        private static string GetMcpServerScriptPath()
        {
            return AppRuntimePaths.GetSupportFile("mcp", "central-brain-mcp-server.js");
        }

        /// <summary>
        /// Returns the command, script and working directory for a desktop client launch. On
        /// Windows the working directory is the app base directory; elsewhere it is the folder that
        /// holds the bundled script. On macOS, a node runtime and server script inside a fixed
        /// bundle under /Applications are used when all three paths exist. Otherwise the same
        /// result as on other platforms is returned.
        /// </summary>
        private static (string Command, string ScriptPath, string WorkingDirectory) ResolveChatGptDesktopMcpLaunch()
        {
            var bundledServerPath = Path.GetFullPath(GetMcpServerScriptPath());
            var clientCommand = ResolveMcpClientCommand();
            var bundledWorkingDirectory = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.GetDirectoryName(bundledServerPath) ?? AppRuntimePaths.BaseDirectory
                : AppRuntimePaths.BaseDirectory;

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return (clientCommand, bundledServerPath, bundledWorkingDirectory);
            }

            var appBundle = $"{Path.DirectorySeparatorChar}Applications{Path.DirectorySeparatorChar}LorraNor Central Brain.app";
            var contents = Path.Combine(appBundle, "Contents");
            var resources = Path.Combine(contents, "Resources");
            var runtimeNode = Path.Combine(resources, "node", "bin", "node");
            var stableServerPath = Path.Combine(resources, "mcp", "central-brain-mcp-server.js");
            var stableServerDirectory = Path.GetDirectoryName(stableServerPath) ?? resources;
            // All three checks must pass; a partly present bundle falls through to the resolved
            // client command and the bundled script.
            if (File.Exists(runtimeNode) && File.Exists(stableServerPath) && Directory.Exists(stableServerDirectory))
            {
                return (runtimeNode, stableServerPath, stableServerDirectory);
            }

            return (clientCommand, bundledServerPath, bundledWorkingDirectory);
        }
        /// <summary>
        /// Writes the mcpServers JSON text by hand, passing each value through EscapeJson before
        /// quoting it. Example on a non-Windows host with server name brain: the result holds one
        /// entry at mcpServers.brain, whose command is the resolved node path and whose args are
        /// the script path, --root and the root folder.
        /// </summary>
        internal static string BuildClaudeMcpConfigJson(string serverName, string scriptPath, string root)
        {
            var command = ResolveMcpClientCommand();
            var args = BuildMcpClientArguments(scriptPath, root);
            var builder = new StringBuilder();
            builder.AppendLine("{");
            builder.AppendLine("  \"mcpServers\": {");
            builder.AppendLine($"    \"{EscapeJson(serverName)}\": {{");
            builder.AppendLine($"      \"command\": \"{EscapeJson(command)}\",");
            builder.AppendLine("      \"args\": [");
            AppendJsonStringArray(builder, args, 8);
            builder.AppendLine("      ]");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine("}");
            return builder.ToString();
        }

        /// <summary>
        /// Uses the same command and arguments as the Claude form, but nests them under servers
        /// with an explicit stdio type and a cwd. The cwd is the script's folder, or the app base
        /// directory when GetDirectoryName returns null.
        /// </summary>
        internal static string BuildCopilotMcpConfigJson(string serverName, string scriptPath, string root)
        {
            var command = ResolveMcpClientCommand();
            var args = BuildMcpClientArguments(scriptPath, root);
            var builder = new StringBuilder();
            builder.AppendLine("{");
            builder.AppendLine("  \"servers\": {");
            builder.AppendLine($"    \"{EscapeJson(serverName)}\": {{");
            builder.AppendLine("      \"type\": \"stdio\",");
            builder.AppendLine($"      \"command\": \"{EscapeJson(command)}\",");
            builder.AppendLine("      \"args\": [");
            AppendJsonStringArray(builder, args, 8);
            builder.AppendLine("      ],");
            builder.AppendLine($"      \"cwd\": \"{EscapeJson(Path.GetDirectoryName(scriptPath) ?? AppRuntimePaths.BaseDirectory)}\"");
            builder.AppendLine("    }");
            builder.AppendLine("  }");
            builder.AppendLine("}");
            return builder.ToString();
        }

        /// <summary>
        /// Produces a setup description rather than a client config. It records the tunnel profile,
        /// the project root, the local MCP command line and ready-to-paste tunnel-client commands.
        /// The profile is the normalized server name plus -chatgpt. A blank or missing tunnel ID is
        /// replaced by a placeholder in both the JSON field and the init command. No key is written
        /// into the output.
        /// </summary>
        internal static string BuildChatGptMcpSetupJson(FenviTiaProject project, string serverName, string scriptPath, string root)
        {
            var command = ResolveMcpClientCommand();
            var args = BuildMcpClientArguments(scriptPath, root);
            var profileName = NormalizeMcpServerName(serverName) + "-chatgpt";
            var tunnelId = project.Mcp.ChatGptTunnelId?.Trim() ?? "";
            var tunnelIdForInstructions = string.IsNullOrWhiteSpace(tunnelId) ? "<create-a-tunnel-id>" : tunnelId;
            // The command line uses double-quote quoting and is then passed as one shell-quoted
            // value to --mcp-command, so it stays a single argument in the printed init command.
            var mcpCommandLine = BuildMcpCommandLine(command, args);
            // This label matches the branch QuoteShellArgument takes on this host, so it names the
            // quoting used in the commands below.
            var commandShell = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PowerShell" : "POSIX shell";
            var initCommand = $"tunnel-client init --sample sample_mcp_stdio_local --profile {QuoteShellArgument(profileName)} --tunnel-id {QuoteShellArgument(tunnelIdForInstructions)} --mcp-command {QuoteShellArgument(mcpCommandLine)}";
            var builder = new StringBuilder();
            builder.AppendLine("{");
            builder.AppendLine("  \"schema\": \"lorranor.chatgpt-secure-mcp-tunnel.setup.v1\",");
            builder.AppendLine($"  \"project_name\": \"{EscapeJson(project.Name)}\",");
            builder.AppendLine($"  \"server_name\": \"{EscapeJson(serverName)}\",");
            builder.AppendLine("  \"connection\": \"openai-secure-mcp-tunnel\",");
            builder.AppendLine("  \"local_stdio_is_directly_supported_by_chatgpt_desktop\": true,");
            builder.AppendLine("  \"purpose\": \"optional-chatgpt-web-private-network-connection\",");
            builder.AppendLine($"  \"tunnel_id\": \"{EscapeJson(tunnelIdForInstructions)}\",");
            builder.AppendLine($"  \"profile_name\": \"{EscapeJson(profileName)}\",");
            builder.AppendLine($"  \"project_root\": \"{EscapeJson(root)}\",");
            builder.AppendLine($"  \"command_shell\": \"{commandShell}\",");
            builder.AppendLine($"  \"mcp_command\": \"{EscapeJson(mcpCommandLine)}\",");
            builder.AppendLine($"  \"command\": \"{EscapeJson(command)}\",");
            builder.AppendLine("  \"args\": [");
            AppendJsonStringArray(builder, args, 4);
            builder.AppendLine("  ],");
            builder.AppendLine("  \"platform_tunnel_settings_url\": \"https://platform.openai.com/settings/organization/tunnels\",");
            builder.AppendLine("  \"chatgpt_app_setup_url\": \"https://chatgpt.com/plugins\",");
            builder.AppendLine("  \"tunnel_client_commands\": {");
            builder.AppendLine($"    \"init\": \"{EscapeJson(initCommand)}\",");
            builder.AppendLine($"    \"doctor\": \"{EscapeJson($"tunnel-client doctor --profile {QuoteShellArgument(profileName)} --explain")}\",");
            builder.AppendLine($"    \"run\": \"{EscapeJson($"tunnel-client run --profile {QuoteShellArgument(profileName)}")}\"");
            builder.AppendLine("  },");
            builder.AppendLine("  \"instructions\": [");
            builder.AppendLine("    \"Create a tunnel in OpenAI Platform and associate it with the target ChatGPT workspace.\",");
            builder.AppendLine("    \"Set CONTROL_PLANE_API_KEY only in the tunnel-client environment; never place the API key in this file.\",");
            builder.AppendLine("    \"Run init, doctor, and run from tunnel_client_commands while Central Brain remains installed.\",");
            builder.AppendLine("    \"In ChatGPT Settings > Plugins, create a developer-mode app, choose Tunnel, and select this tunnel ID.\",");
            builder.AppendLine("    \"In a new chat, select the app and ask it to call central_brain_ping.\"");
            builder.AppendLine("  ]");
            builder.AppendLine("}");
            return builder.ToString();
        }

        /// <summary>
        /// Joins the quoted command and its quoted arguments with spaces. Example: command
        /// /usr/bin/node with args s.js, --root, /p gives "/usr/bin/node" "s.js" "--root" "/p".
        /// </summary>
        private static string BuildMcpCommandLine(string command, IReadOnlyList<string> args)
        {
            return string.Join(" ", new[] { QuoteCommandArgument(command) }.Concat(args.Select(QuoteCommandArgument)));
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes embedded double quotes. Null or
        /// empty becomes a pair of empty quotes, which keeps the argument's position. Example: ab"c
        /// becomes "ab\"c".
        /// </summary>
        private static string QuoteCommandArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// Single-quotes the value for the host shell. For PowerShell an embedded single quote is
        /// doubled. For a POSIX shell the quote closes, a double-quoted single quote is inserted,
        /// and the quote reopens. Example: it's becomes 'it''s' on Windows and 'it'"'"'s'
        /// elsewhere.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
            }

            return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
        }

        /// <summary>
        /// On Windows the candidates are checked in order: the running process, the executable
        /// beside the app base directory, then the per-user install location. The first that exists
        /// and that ConnectorProcessSupport.IsDurableInstalledCommand accepts is returned as a full
        /// path. If none qualifies, the per-user path is returned even when that file does not
        /// exist, so generated configs always name an absolute path. Other platforms delegate to
        /// ResolveNodeCommand.
        /// </summary>
        private static string ResolveMcpClientCommand()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return ResolveNodeCommand();
            }

            var installedCommand = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "LorraNor Central Brain",
                "LorraNor.FenviTia.exe");
            // Environment.ProcessPath can be null; the empty string it becomes fails File.Exists,
            // so that candidate is skipped.
            foreach (var candidate in new[]
            {
                Environment.ProcessPath ?? "",
                Path.Combine(AppRuntimePaths.BaseDirectory, "LorraNor.FenviTia.exe"),
                installedCommand
            })
            {
                if (File.Exists(candidate) && ConnectorProcessSupport.IsDurableInstalledCommand(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return Path.GetFullPath(installedCommand);
        }

        /// <summary>
        /// The argument shape must match the command chosen by ResolveMcpClientCommand. On Windows
        /// the app executable runs the stdio server itself through --run-mcp-stdio and scriptPath
        /// is not used; elsewhere node receives the script path first. Example: root /p gives
        /// [script, --root, /p] off Windows and [--run-mcp-stdio, --root, /p] on it.
        /// </summary>
        private static IReadOnlyList<string> BuildMcpClientArguments(string scriptPath, string root)
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? new[] { "--run-mcp-stdio", "--root", root }
                : new[] { scriptPath, "--root", root };
        }
        /// <summary>
        /// Any value other than Hermes yields the OpenClaw name; the backup label and the
        /// missing-app message split the same way.
        /// </summary>
        private static string GetCommandLineMcpClientDisplayName(CommandLineMcpClient client)
        {
            return client == CommandLineMcpClient.Hermes ? "Hermes" : "OpenClaw";
        }

        private static string GetCommandLineMcpClientBackupLabel(CommandLineMcpClient client)
        {
            return client == CommandLineMcpClient.Hermes ? "hermes-config" : "openclaw-config";
        }

        /// <summary>
        /// The message tells the user that no config was changed, so it belongs only on paths where
        /// no write has happened yet.
        /// </summary>
        private static string BuildMissingCommandLineMcpClientMessage(CommandLineMcpClient client)
        {
            return client == CommandLineMcpClient.Hermes
                ? "Central Brain could not find the Hermes command-line app. Install or update Hermes Agent from https://github.com/NousResearch/hermes-agent, reopen Central Brain, and try Add To Hermes again. No config was changed."
                : "Central Brain could not find the OpenClaw command-line app. Install or update OpenClaw from https://docs.openclaw.ai/install, reopen Central Brain, and try Add To OpenClaw again. No config was changed.";
        }

        /// <summary>
        /// Builds an ordered candidate list and returns the first file that exists. It returns an
        /// empty string when none does, which callers must read as not installed. PATH entries come
        /// first, in their listed order and with surrounding double quotes removed; on Windows each
        /// entry is tried with .exe, .cmd and .bat. Off Windows, fixed user and Homebrew-style
        /// folders follow, plus two extra locations under the home folder for Hermes.
        /// </summary>
        private static string ResolveCommandLineMcpClientPath(CommandLineMcpClient client)
        {
            var executableName = client == CommandLineMcpClient.OpenClaw ? "openclaw" : "hermes";
            var executableFile = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? executableName + ".exe" : executableName;
            var candidates = new List<string>();
            foreach (var entry in (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                candidates.Add(Path.Combine(entry.Trim('"'), executableFile));
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    candidates.Add(Path.Combine(entry.Trim('"'), executableName + ".cmd"));
                    candidates.Add(Path.Combine(entry.Trim('"'), executableName + ".bat"));
                }
            }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                candidates.Add(Path.Combine(home, ".local", "bin", executableName));
                candidates.Add(Path.Combine(home, ".cargo", "bin", executableName));
                candidates.Add(Path.Combine("/opt/homebrew/bin", executableName));
                candidates.Add(Path.Combine("/usr/local/bin", executableName));

                if (client == CommandLineMcpClient.Hermes)
                {
                    candidates.Add(Path.Combine(home, ".hermes", "bin", "hermes"));
                    candidates.Add(Path.Combine(home, ".hermes", "hermes-agent", ".venv", "bin", "hermes"));
                }
            }

            return candidates.FirstOrDefault(File.Exists) ?? "";
        }

        /// <summary>
        /// Asks the client's CLI for its config file (config file for OpenClaw, config path for
        /// Hermes) and parses the path from standard output. A nonzero exit code, or output with no
        /// rooted path, falls back to the default file in the user's home folder. A path is
        /// therefore always returned, even when that file does not exist.
        /// </summary>
        private static async Task<string> ResolveCommandLineMcpClientConfigPathAsync(
            CommandLineMcpClient client,
            string cliPath,
            CancellationToken cancellationToken)
        {
            var arguments = client == CommandLineMcpClient.OpenClaw
                ? new[] { "config", "file" }
                : new[] { "config", "path" };
            var result = await RunProcessCaptureAsync(cliPath, arguments, cancellationToken);
            // Output is only used on a zero exit code; any other code goes straight to the default
            // location.
            if (result.ExitCode == 0)
            {
                var output = ExtractConfigPathFromCommandOutput(result.StandardOutput);
                if (!string.IsNullOrWhiteSpace(output))
                {
                    return output;
                }
            }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return client == CommandLineMcpClient.OpenClaw
                ? Path.Combine(home, ".openclaw", "openclaw.json")
                : Path.Combine(home, ".hermes", "config.yaml");
        }

        /// <summary>
        /// Scans lines from last to first and returns the first one that resolves to a rooted path,
        /// normalized with Path.GetFullPath; an empty string means nothing matched. Quotes and
        /// backticks are trimmed, and a leading tilde expands to the home folder. Example: the line
        /// Config file: ~/.hermes/config.yaml yields the home folder joined with
        /// .hermes/config.yaml. A Windows drive path such as C:\x has no colon followed by a space,
        /// so it is kept whole.
        /// </summary>
        internal static string ExtractConfigPathFromCommandOutput(string output)
        {
            var normalized = StripTerminalFormatting(output);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Scanning from the end lets a trailing path win over earlier banner or log lines.
            foreach (var rawLine in normalized.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var line = rawLine.Trim().Trim('"', '\'', '`');
                // Only the first colon-space splits the line, so any later colon-space stays part
                // of the value.
                var separator = line.IndexOf(": ", StringComparison.Ordinal);
                if (separator >= 0)
                {
                    line = line[(separator + 2)..].Trim().Trim('"', '\'', '`');
                }

                if (line == "~")
                {
                    line = home;
                }
                else if (line.StartsWith("~/", StringComparison.Ordinal) || line.StartsWith("~\\", StringComparison.Ordinal))
                {
                    line = Path.Combine(home, line[2..]);
                }

                // Relative leftovers, such as plain log text, are skipped and the scan moves on to
                // the earlier line.
                if (Path.IsPathRooted(line))
                {
                    return Path.GetFullPath(line);
                }
            }

            return "";
        }

        private static string StripTerminalFormatting(string output)
        {
            // Removes ANSI CSI escape sequences such as color codes, which would otherwise stick
            // to the path text; null input is treated as empty.
            return Regex.Replace(output ?? "", @"\x1B\[[0-?]*[ -/]*[@-~]", "");
        }

        /// <summary>
        /// Serializes one server entry, command plus args, with JsonOptions. It uses the same
        /// command and argument rules as the file-based configs and the project folder's full path
        /// as the root. Path.GetFullPath throws for a null or empty ProjectFolder, so the project
        /// must have a folder before this is called.
        /// </summary>
        private static string BuildCommandLineMcpServerJson(FenviTiaProject project)
        {
            var scriptPath = Path.GetFullPath(GetMcpServerScriptPath());
            var command = ResolveMcpClientCommand();
            var args = BuildMcpClientArguments(scriptPath, Path.GetFullPath(project.ProjectFolder));
            var argsNode = new JsonArray();
            foreach (var arg in args)
            {
                argsNode.Add(arg);
            }

            var serverNode = new JsonObject
            {
                ["command"] = command,
                ["args"] = argsNode
            };
            return serverNode.ToJsonString(JsonOptions);
        }

        /// <summary>
        /// Writes one quoted, escaped string per line at the given indent, with a comma after every
        /// item but the last, so the caller's brackets form valid JSON. An empty list writes
        /// nothing and leaves an empty array.
        /// </summary>
        private static void AppendJsonStringArray(StringBuilder sb, IReadOnlyList<string> values, int spaces)
        {
            var indent = new string(' ', spaces);
            for (var i = 0; i < values.Count; i++)
            {
                sb.AppendLine(indent + "\"" + EscapeJson(values[i]) + "\"" + (i < values.Count - 1 ? "," : ""));
            }
        }

        /// <summary>
        /// Returns the default location for each OS: roaming application data on Windows,
        /// Library/Application Support on macOS, and ~/.config on other systems.
        /// </summary>
        private static string GetClaudeDesktopConfigPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, "Library", "Application Support", "Claude", "claude_desktop_config.json");
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "Claude", "claude_desktop_config.json");
        }

        /// <summary>
        /// The default path always comes first. On Windows, each package folder whose name contains
        /// claude or anthropic, ignoring case, is searched recursively for the same file name. Only
        /// matches under a LocalCache folder are added, and duplicates are dropped ignoring case.
        /// If the packages folder cannot be listed, only the default path is returned.
        /// </summary>
        private static IReadOnlyList<string> GetClaudeDesktopConfigPaths()
        {
            var canonicalPath = GetClaudeDesktopConfigPath();
            var paths = new List<string> { canonicalPath };

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return paths;
            }

            // Microsoft Store Claude stores its desktop config in a package-private location.
            var packagesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (!Directory.Exists(packagesRoot))
            {
                return paths;
            }

            string[] packageDirectories;
            try
            {
                packageDirectories = Directory
                    .GetDirectories(packagesRoot)
                    .Where(path =>
                    {
                        var name = Path.GetFileName(path);
                        return name.Contains("claude", StringComparison.OrdinalIgnoreCase) ||
                               name.Contains("anthropic", StringComparison.OrdinalIgnoreCase);
                    })
                    .ToArray();
            }
            catch
            {
                return paths;
            }

            foreach (var packageDirectory in packageDirectories)
            {
                try
                {
                    foreach (var candidate in Directory.EnumerateFiles(
                        packageDirectory,
                        "claude_desktop_config.json",
                        SearchOption.AllDirectories))
                    {
                        var normalizedPath = Path.GetFullPath(candidate);
                        // The LocalCache test skips copies of the file found elsewhere in the
                        // package tree.
                        if (normalizedPath.Contains(Path.DirectorySeparatorChar + "LocalCache" + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase) &&
                            !paths.Contains(normalizedPath, StringComparer.OrdinalIgnoreCase))
                        {
                            paths.Add(normalizedPath);
                        }
                    }
                }
                catch
                {
                    // Keep other candidates usable if Windows denies access to one package directory.
                }
            }

            return paths;
        }

        /// <summary>
        /// Reports whether the named entry must be written. It returns true when the file is
        /// missing, unreadable or not valid JSON, lacks an mcpServers object, lacks the entry, or
        /// holds an entry whose serialized text differs from the generated one. The comparison uses
        /// the exact text JsonOptions produces, so an entry with reordered but otherwise equal
        /// properties also counts as changed. Any exception, including one from
        /// ExtractMcpServerNode, counts as needing an update.
        /// </summary>
        internal static bool NeedsClaudeDesktopConfigUpdate(
            string path,
            string serverName,
            string config)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return true;
            }

            try
            {
                var expectedServer = ExtractMcpServerNode(config, serverName);
                var root = ParseJsonObject(File.ReadAllText(path, Encoding.UTF8));
                if (root["mcpServers"] is not JsonObject servers)
                {
                    return true;
                }

                var current = servers[serverName];
                return current is null ||
                       !string.Equals(
                           current.ToJsonString(JsonOptions),
                           expectedServer.ToJsonString(JsonOptions),
                           StringComparison.Ordinal);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Merges one server entry into the file. Other top-level keys and other servers are kept,
        /// a missing or non-object mcpServers is replaced by a new object, and the named entry is
        /// overwritten. A blank path does nothing. No exception is caught here, so a failure to
        /// read or parse the existing file reaches the caller.
        /// </summary>
        internal static async Task WriteClaudeDesktopConfigAsync(
            string path,
            string serverName,
            string config,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
            // A missing file starts from an empty object, so the first write creates a file that
            // holds only mcpServers.
            var root = File.Exists(path) ? ParseJsonObject(await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken)) : new JsonObject();
            if (root["mcpServers"] is not JsonObject servers)
            {
                servers = new JsonObject();
                root["mcpServers"] = servers;
            }
            var serverNode = ExtractMcpServerNode(config, serverName);
            // Re-parsing the serialized node gives a fresh node with no parent; System.Text.Json
            // will not add a node that already belongs to another object.
            servers[serverName] = JsonNode.Parse(serverNode.ToJsonString());
            // The whole merged root is written back, not just the changed entry.
            await WriteJsonObjectAtomicallyAsync(path, root, cancellationToken);
        }

        /// <summary>
        /// Returns true only when the named entry existed and the file was rewritten without it. A
        /// blank path, a missing file, an absent mcpServers object or an absent entry returns false
        /// and writes nothing. Other entries and keys are kept.
        /// </summary>
        private static async Task<bool> RemoveClaudeDesktopConfigAsync(string path, string serverName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            var root = ParseJsonObject(await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken));
            if (root["mcpServers"] is not JsonObject servers || !servers.ContainsKey(serverName))
            {
                return false;
            }

            servers.Remove(serverName);
            await WriteJsonObjectAtomicallyAsync(path, root, cancellationToken);
            return true;
        }

        /// <summary>
        /// Makes the same decision as NeedsClaudeDesktopConfigUpdate, but against the workspace
        /// file's servers object and the entry taken by ExtractCopilotServerNode.
        /// </summary>
        private static bool NeedsCopilotWorkspaceConfigUpdate(
            string path,
            string serverName,
            string config)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return true;
            }

            try
            {
                var expectedServer = ExtractCopilotServerNode(config, serverName);
                var root = ParseJsonObject(File.ReadAllText(path, Encoding.UTF8));
                if (root["servers"] is not JsonObject servers)
                {
                    return true;
                }

                var current = servers[serverName];
                return current is null ||
                       !string.Equals(
                           current.ToJsonString(JsonOptions),
                           expectedServer.ToJsonString(JsonOptions),
                           StringComparison.Ordinal);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Performs the same merge as WriteClaudeDesktopConfigAsync under the servers key, so other
        /// workspace servers survive; the .vscode folder is created when missing.
        /// </summary>
        private static async Task WriteCopilotWorkspaceConfigAsync(string path, string serverName, string config, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
            var root = File.Exists(path) ? ParseJsonObject(await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken)) : new JsonObject();
            if (root["servers"] is not JsonObject servers)
            {
                servers = new JsonObject();
                root["servers"] = servers;
            }
            var serverNode = ExtractCopilotServerNode(config, serverName);
            servers[serverName] = JsonNode.Parse(serverNode.ToJsonString());
            await WriteJsonObjectAtomicallyAsync(path, root, cancellationToken);
        }
    }
}
