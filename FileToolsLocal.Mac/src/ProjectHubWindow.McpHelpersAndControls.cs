/*
 * Helpers for the project hub window that read, compare and rewrite local tool-server config
 * files, parse the replies of a tool-server process, and build the window's status text and styled
 * controls. The JSON config helpers all go through ParseJsonObject, and the one removal shown
 * writes its result back through WriteJsonObjectAtomicallyAsync, which checks the JSON before and
 * after moving it into place. The read-only checks (the Has and Needs methods) catch read and
 * parse errors and return a fixed answer rather than throwing. The control builders share one dark
 * palette and are used only to construct UI objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FileToolsLocal.Core;
using QRCoder;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Returns false, and leaves the file untouched, when the file is missing, has no "servers"
    /// object, or lacks the name. Otherwise it removes the entry and rewrites the whole file.
    /// Invalid JSON, or a root that is not an object, throws from ParseJsonObject instead of
    /// returning false.
    /// </summary>
    private static async Task<bool> RemoveCopilotWorkspaceConfigAsync(string path, string serverName, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        var root = ParseJsonObject(await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken));
        if (root["servers"] is not JsonObject servers || !servers.ContainsKey(serverName)) return false;
        servers.Remove(serverName);
        await WriteJsonObjectAtomicallyAsync(path, root, cancellationToken);
        return true;
    }

    /// <summary>
    /// The temporary file sits in the same directory as the target, with a leading dot and a random
    /// GUID. Keeping it in the same directory lets File.Move replace the target in one step.
    /// </summary>
    private static async Task WriteJsonObjectAtomicallyAsync(string path, JsonObject root, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The file is written as UTF-8 without a byte-order mark and ends with one trailing
            // newline.
            var json = root.ToJsonString(JsonOptions) + Environment.NewLine;
            await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false), cancellationToken);
            // Re-reading the temporary copy makes malformed output throw before the real file is
            // replaced.
            ParseJsonObject(await File.ReadAllTextAsync(temporaryPath, Encoding.UTF8, cancellationToken));
            File.Move(temporaryPath, path, true);
            // Re-parsing after the move checks that the file now in place is readable JSON.
            ParseJsonObject(await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken));
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a failure. Errors during cleanup are ignored so they cannot hide the original
            // exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    /// <summary>
    /// Passes the task from ConnectorProcessSupport straight through without awaiting it, so any
    /// exception surfaces to whoever awaits the result.
    /// </summary>
    private static Task<string> BackupConfigFileAsync(string configPath, string backupFolder, string label, CancellationToken cancellationToken)
    {
        return ConnectorProcessSupport.BackupConfigFileAsync(configPath, backupFolder, label, cancellationToken);
    }

    /// <summary>
    /// Reads the entry under the "servers" group of a generated config string. A missing group or
    /// entry throws InvalidOperationException with the server name.
    /// </summary>
    private static JsonObject ExtractCopilotServerNode(string config, string serverName)
    {
        var root = ParseJsonObject(config);
        if (root["servers"] is JsonObject servers && servers[serverName] is JsonObject server) return server;
        throw new InvalidOperationException("Generated Copilot MCP config is missing server '" + serverName + "'.");
    }

    /// <summary>
    /// Same as ExtractCopilotServerNode, but it reads the "mcpServers" group.
    /// </summary>
    private static JsonObject ExtractMcpServerNode(string config, string serverName)
    {
        var root = ParseJsonObject(config);
        if (root["mcpServers"] is JsonObject servers && servers[serverName] is JsonObject server) return server;
        throw new InvalidOperationException("Generated MCP config is missing server '" + serverName + "'.");
    }

    /// <summary>
    /// Blank text and the JSON literal null both give an empty object. Invalid JSON throws, and so
    /// does a root that is an array or scalar, because AsObject throws for those.
    /// </summary>
    private static JsonObject ParseJsonObject(string json)
    {
        return string.IsNullOrWhiteSpace(json)
            ? new JsonObject()
            : (JsonNode.Parse(json)?.AsObject() ?? new JsonObject());
    }

    /// <summary>
    /// serverGroupName selects the top-level group, such as "servers" or "mcpServers". Any read or
    /// parse failure is reported as false.
    /// </summary>
    private static bool MergedConfigHasServer(string path, string serverGroupName, string serverName)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try
        {
            var root = ParseJsonObject(File.ReadAllText(path, Encoding.UTF8));
            return root[serverGroupName] is JsonObject servers && servers.ContainsKey(serverName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Delegates the format check to CodexMcpConfig. Any failure reading or checking the file
    /// reports false.
    /// </summary>
    private static bool CodexConfigHasServer(string path, string serverName)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try { return CodexMcpConfig.ContainsServer(File.ReadAllText(path, Encoding.UTF8), serverName); }
        catch { return false; }
    }

    /// <summary>
    /// Runs the same upsert a write would do and compares the result with the current text,
    /// ordinally. A missing file counts as empty text. Any exception reports true, so an unreadable
    /// file is treated as needing an update.
    /// </summary>
    private static bool NeedsCodexMcpConfigUpdate(string path, string serverName, string command, IReadOnlyList<string> arguments, string workingDirectory)
    {
        try
        {
            var existing = !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            var merged = CodexMcpConfig.UpsertServer(existing, serverName, command, arguments, workingDirectory);
            return !string.Equals(existing, merged, StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A null value gives "not run yet". Otherwise the value is converted to local time and shown
    /// in the current culture's general short date and time pattern ("g").
    /// </summary>
    private static string FormatLocalTime(DateTime? utc)
    {
        if (!utc.HasValue) return "not run yet";
        return utc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Accepts two framings of tool-server output. One is newline-delimited JSON, one object per
    /// line. The other is "Content-Length:" headers, each followed by a blank line and a body of
    /// exactly that many UTF-8 bytes. Which one is used depends only on whether the trimmed output
    /// starts with that header.
    /// </summary>
    private static List<JsonObject> ParseMcpMessages(string output)
    {
        var messages = new List<JsonObject>();
        if (string.IsNullOrWhiteSpace(output)) return messages;

        if (!output.TrimStart().StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
        {
            // Non-object lines and lines that are not JSON are dropped silently by AddMcpMessage.
            foreach (var line in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                AddMcpMessage(messages, line);
            return messages;
        }

        var offset = 0;
        while (offset < output.Length)
        {
            // Each frame's header ends at a CRLF blank line. If none is found, a bare LF blank
            // line is accepted, and the separator length changes with it.
            var headerEnd = output.IndexOf("\r\n\r\n", offset, StringComparison.Ordinal);
            var separatorLength = 4;
            if (headerEnd < 0)
            {
                headerEnd = output.IndexOf("\n\n", offset, StringComparison.Ordinal);
                separatorLength = 2;
            }
            // With no header terminator left, any trailing text is ignored.
            if (headerEnd < 0) break;

            var header = output.Substring(offset, headerEnd - offset);
            var lengthMatch = Regex.Match(header, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            // A header with no readable length is skipped by jumping past its separator, so
            // parsing continues with the next frame.
            if (!lengthMatch.Success || !int.TryParse(lengthMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var contentLength))
            {
                offset = headerEnd + separatorLength;
                continue;
            }

            // The length is counted in UTF-8 bytes, so the rest of the text is encoded to count
            // bytes. Example: "Content-Length: 2\r\n\r\n{}" has headerEnd 17 and contentStart 21.
            // The 2 bytes decode to "{}", and offset becomes 23, which ends the loop.
            var contentStart = headerEnd + separatorLength;
            var remainingBytes = Encoding.UTF8.GetBytes(output.Substring(contentStart));
            // A body shorter than its declared length means the output was truncated, so parsing
            // stops and the frames already read are kept.
            if (contentLength > remainingBytes.Length) break;
            var content = Encoding.UTF8.GetString(remainingBytes, 0, contentLength);
            AddMcpMessage(messages, content);
            // The decoded body's character count is added so the offset stays in string characters
            // rather than bytes.
            offset = contentStart + content.Length;
        }

        return messages;
    }

    /// <summary>
    /// Parse failures, blank text and JSON that is not an object are all ignored, so one bad
    /// message does not stop the rest.
    /// </summary>
    private static void AddMcpMessage(List<JsonObject> messages, string json)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(json) && JsonNode.Parse(json) is JsonObject message)
                messages.Add(message);
        }
        catch { }
    }

    /// <summary>
    /// Returns -1 when "id" is absent or cannot be read as an int, so callers can match replies by
    /// id without handling exceptions.
    /// </summary>
    private static int JsonNodeId(JsonObject message)
    {
        try { if (message["id"] is JsonValue value && value.TryGetValue<int>(out var id)) return id; }
        catch { }
        return -1;
    }

    /// <summary>
    /// Collects result.tools[].name in order. A null message, or a reply without that shape, gives
    /// an empty list. Entries that are not objects, and names that are missing, non-string or
    /// blank, are skipped.
    /// </summary>
    private static List<string> ExtractToolNames(JsonObject? message)
    {
        var names = new List<string>();
        if (message?["result"] is not JsonObject result || result["tools"] is not JsonArray tools) return names;
        foreach (var node in tools)
        {
            if (node is not JsonObject tool || tool["name"] is not JsonValue value || !value.TryGetValue<string>(out var name) || string.IsNullOrWhiteSpace(name))
                continue;
            names.Add(name);
        }

        return names;
    }

    /// <summary>
    /// Joins the non-blank result.content[].text strings with newlines. It returns "" when the
    /// reply has no result content array.
    /// </summary>
    private static string ExtractMcpText(JsonObject? message)
    {
        if (message?["result"] is not JsonObject result || result["content"] is not JsonArray content) return "";
        var parts = new List<string>();
        foreach (var node in content)
        {
            if (node is not JsonObject item || item["text"] is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
                continue;
            parts.Add(text);
        }

        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Candidates are checked in order: fixed install locations first, then each PATH folder in
    /// PATH order. The first existing file wins.
    /// </summary>
    private static string ResolveNodeCommand()
    {
        var executable = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "node.exe" : "node";
        var candidates = new List<string>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "nodejs", "node.exe"));
        }
        else
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                candidates.Add(AppRuntimePaths.GetSupportFile(Path.Combine("node", "bin"), "node"));
            candidates.Add("/opt/homebrew/bin/node");
            candidates.Add("/usr/local/bin/node");
            candidates.Add("/usr/bin/node");
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
        candidates.AddRange(pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(folder => Path.Combine(folder, executable)));

        foreach (var candidate in candidates)
        {
            try
            {
                // An error while checking one candidate only skips that candidate.
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    return candidate;
            }
            catch { }
        }

        // With no match, the bare executable name is returned, so starting the process depends on
        // the system's own command search.
        return executable;
    }

    /// <summary>
    /// Lowercases the name, replaces each run of characters outside a-z, 0-9, "_" and "-" with one
    /// hyphen, and trims hyphens from the ends. Example: " My App! " gives "my-app". Blank or
    /// all-symbol input gives the default name.
    /// </summary>
    private static string NormalizeMcpServerName(string? value)
    {
        value = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value))
            value = "lorranor-central-brain";

        value = Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9_-]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(value) ? "lorranor-central-brain" : value;
    }

    /// <summary>
    /// Makes the server name end in a project-specific suffix taken from the slug, else the name,
    /// else the first 8 characters of the project id. Example: value "Lorranor Central Brain" with
    /// slug "My App" gives "lorranor-central-brain-my-app". Passing that result back in returns it
    /// unchanged because it already ends with "-my-app", so repeated saves do not stack suffixes.
    /// </summary>
    internal static string EnsureProjectMcpServerName(FenviTiaProject project, string? value)
    {
        var configured = NormalizeMcpServerName(value);
        // The range [..Math.Min(8, Length)] keeps ids shorter than 8 characters from going out of
        // range. An empty id normalizes to the default name, which is then replaced by "project"
        // below.
        var suffix = NormalizeMcpServerName(!string.IsNullOrWhiteSpace(project.Slug)
            ? project.Slug
            : !string.IsNullOrWhiteSpace(project.Name) ? project.Name : project.ProjectId[..Math.Min(8, project.ProjectId.Length)]);
        // A suffix equal to the default name would produce
        // "lorranor-central-brain-lorranor-central-brain", so a generic "project" suffix is used
        // instead.
        if (string.IsNullOrWhiteSpace(suffix) || suffix == "lorranor-central-brain")
            suffix = "project";
        // A configured name equal to the suffix would otherwise become "my-app-my-app"; resetting
        // to the default gives "lorranor-central-brain-my-app".
        if (configured == suffix)
            configured = "lorranor-central-brain";

        // Example: configured "team-my-app" with suffix "my-app" already ends in "-my-app" and is
        // returned as it is. Configured "team" becomes "team-my-app".
        return configured.EndsWith("-" + suffix, StringComparison.OrdinalIgnoreCase) ? configured : configured + "-" + suffix;
    }

    private static string GetOptionalCodexConfigPath()
    {
        // Only InvalidOperationException from the path lookup is turned into ""; other exceptions
        // still propagate.
        try { return CodexMcpConfig.DefaultConfigPath; }
        catch (InvalidOperationException) { return ""; }
    }

    private static string OptionalCodexConfigLocation()
    {
        var path = GetOptionalCodexConfigPath();
        // Substitutes a readable hint for the empty path so the message never shows a blank
        // location.
        return string.IsNullOrEmpty(path) ? "unavailable; check user profile settings" : path;
    }

    private static string BuildMcpReadyMessage(FenviTiaProject project, string serverName, string backupFolder, bool changed)
    {
        // The wording of the instruction depends on whether the app is running on Windows.
        var claudeStep = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "Add MCP To Claude automatically inserts and verifies the project in Claude Desktop's mcpServers config, then restarts Claude."
            : "Add MCP To Claude writes the project server into Claude Desktop's local config and restarts Claude.";
        // changed chooses between the "created or refreshed" and "already current" first line. The
        // rest of the text lists the project's config paths and the backup folder.
        return (changed ? "Central Brain created or refreshed MCP files for this project." : "Central Brain MCP files were already current.") +
               Environment.NewLine + Environment.NewLine +
               "Project: " + project.Name + Environment.NewLine +
               "MCP server name: " + serverName + Environment.NewLine +
               "Project folder: " + project.ProjectFolder + Environment.NewLine +
               "Project Claude snippet: " + GetClaudeProjectMcpConfigPath(project) + Environment.NewLine +
               "Project Copilot snippet: " + GetCopilotProjectMcpConfigPath(project) + Environment.NewLine +
               "ChatGPT Desktop / Codex config: " + OptionalCodexConfigLocation() + Environment.NewLine +
               "Optional ChatGPT web tunnel setup: " + GetChatGptProjectMcpConfigPath(project) + Environment.NewLine +
               "Rollback backups: " + backupFolder + Environment.NewLine + Environment.NewLine +
               "What to do next: press the Add button for Claude, Copilot, ChatGPT Desktop, OpenClaw, or Hermes. " + claudeStep + " Copilot, ChatGPT Desktop, OpenClaw, and Hermes use the local server directly. ChatGPT web requires a separately configured remote connector or optional Secure MCP Tunnel.";
    }

    private static string BuildChatGptSetupMessage(FenviTiaProject project, string setupPath, bool hasTunnelId)
    {
        var lines = new StringBuilder();
        lines.AppendLine("Central Brain verified the local MCP server and created this ChatGPT setup file:");
        lines.AppendLine(setupPath);
        lines.AppendLine();
        lines.AppendLine("This file is only for the optional ChatGPT web private-network path. ChatGPT Desktop reads the shared local Codex MCP config directly and does not need a tunnel.");
        lines.AppendLine();

        // Without a tunnel id the steps explain how to create one. With an id the steps explain
        // how to run and select the existing tunnel. The id comes from
        // project.Mcp.ChatGptTunnelId, not from setupPath.
        if (!hasTunnelId)
        {
            lines.AppendLine("The OpenAI Platform tunnel page has been opened. Finish these steps:");
            lines.AppendLine("1. Create a Secure MCP Tunnel and associate it with the ChatGPT workspace that will use it.");
            lines.AppendLine("2. Copy the tunnel ID, paste it into the ChatGPT Secure MCP Tunnel ID field in Central Brain, and save the project.");
            lines.AppendLine("3. Save the project and create the MCP files again. Central Brain will regenerate this optional web setup file with the real tunnel ID.");
        }
        else
        {
            lines.AppendLine("The ChatGPT Plugins page has been opened. Finish these steps:");
            lines.AppendLine("1. From OpenAI Platform, download and install the tunnel client for your organization.");
            lines.AppendLine("2. Set CONTROL_PLANE_API_KEY only in the tunnel client's environment. Never paste that API key into Central Brain or the project setup file.");
            lines.AppendLine("3. Open the setup JSON above and run its tunnel-client init, doctor, and run commands. Keep the tunnel client running when ChatGPT needs local tools.");
            lines.AppendLine("4. In ChatGPT Settings > Plugins, select + to create a developer-mode app, choose Tunnel, and select tunnel ID " + project.Mcp.ChatGptTunnelId + ".");
            lines.AppendLine("5. Start a new chat, select the app, and ask it to call central_brain_ping.");
        }

        lines.AppendLine();
        lines.AppendLine("If the tunnel or developer-mode app controls are not visible, ask the OpenAI workspace administrator to grant access or complete those workspace-level steps.");
        lines.AppendLine("Central Brain does not bundle the tunnel client and does not save its API key.");
        // TrimEnd drops the trailing newline that the last AppendLine adds.
        return lines.ToString().TrimEnd();
    }

    private static string BuildMcpAppChangeMessage(string title, FenviTiaProject project, string serverName, string configPath, string backupFolder, string nextStep)
    {
        // A period is appended to title, so callers pass the title without one.
        return title + "." + Environment.NewLine + Environment.NewLine +
               "Project: " + project.Name + Environment.NewLine +
               "MCP server name: " + serverName + Environment.NewLine +
               "Project folder: " + project.ProjectFolder + Environment.NewLine +
               "Changed config: " + configPath + Environment.NewLine +
               "Rollback backups: " + backupFolder + Environment.NewLine + Environment.NewLine +
               nextStep;
    }

    /// <summary>
    /// A missing path, a read failure, or any ordinal text difference, including case, all count as
    /// needing a write.
    /// </summary>
    private static bool NeedsFileUpdate(string path, string content)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return true;
        try
        {
            return !string.Equals(File.ReadAllText(path, Encoding.UTF8), content, StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. Null input hashes the same as the empty string.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
        return BitConverter.ToString(hash).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added for quotes and line breaks are not
    /// doubled. Example: a"b becomes a\"b. Other control characters are left unescaped.
    /// </summary>
    private static string EscapeJson(string? value)
    {
        return (value ?? "")
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the asset file does not exist.
    /// </summary>
    private static Bitmap? LoadLogo(string fileName)
    {
        var path = AppRuntimePaths.GetSupportFile("assets", fileName);
        return File.Exists(path) ? new Bitmap(path) : null;
    }

    /// <summary>
    /// Returns null when the icon file does not exist, in the same way as LoadLogo.
    /// </summary>
    private static WindowIcon? LoadWindowIcon(string fileName)
    {
        var path = AppRuntimePaths.GetSupportFile("assets", fileName);
        return File.Exists(path) ? new WindowIcon(path) : null;
    }

    /// <summary>
    /// With horizontal scrolling disabled, content gets the viewport width, so wrapping text wraps
    /// instead of scrolling sideways.
    /// </summary>
    private static ScrollViewer Scroll(Control content)
    {
        return new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Builds a bordered card with the title first, then the children in the order given.
    /// </summary>
    private static Border Section(string title, IReadOnlyCollection<Control> children)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        });

        foreach (var child in children)
            stack.Children.Add(child);

        return new Border
        {
            Background = Brush("#14171C"),
            BorderBrush = Brush("#27303A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = stack
        };
    }

    /// <summary>
    /// Builds a label and value pair. Only the value wraps, so long paths stay inside the box.
    /// </summary>
    private static Border RemoveWizardBox(string label, string value)
    {
        return new Border
        {
            Background = Brush("#11151A"),
            BorderBrush = Brush("#2A3037"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock { Text = label, Foreground = Brush("#AEB8C2"), FontSize = 12 },
                    new TextBlock { Text = value, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 13 }
                }
            }
        };
    }

    private static TextBlock Label(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush("#AEB8C2"),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static TextBox TextBox(string text)
    {
        return new TextBox
        {
            Text = text,
            MinHeight = 34,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// PasswordChar masks the text on screen only; the Text property still holds the value.
    /// </summary>
    private static TextBox SecretTextBox(string text)
    {
        var textBox = TextBox(text);
        textBox.PasswordChar = '*';
        return textBox;
    }

    private static TextBox MultiText(string text)
    {
        return new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 110,
            FontSize = 13
        };
    }

    /// <summary>
    /// Every field has a fixed width of 260, so fields line up when placed side by side.
    /// </summary>
    private static StackPanel Field(string label, Control control)
    {
        return new StackPanel
        {
            Spacing = 4,
            Width = 260,
            Children =
            {
                Label(label),
                control
            }
        };
    }

    private static CheckBox Check(string text, bool value)
    {
        return new CheckBox
        {
            Content = text,
            IsChecked = value,
            Foreground = Brush("#F2EAF0")
        };
    }

    /// <summary>
    /// The tooltip comes from ButtonTip with the button's own text.
    /// </summary>
    private static Button Button(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = StyledButton(text, handler, "#20252D", "#DDE5EC", "#34404C");
        ToolTip.SetTip(button, ButtonTip(text));
        return button;
    }

    private static Button PrimaryButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = StyledButton(text, handler, "#B81F70", "#FFFFFF", "#D34E92");
        ToolTip.SetTip(button, ButtonTip(text));
        return button;
    }

    /// <summary>
    /// Each call attaches the handler once to a new button. The caller sets the tooltip afterwards.
    /// </summary>
    private static Button StyledButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler, string background, string foreground, string border)
    {
        var button = new Button
        {
            Content = text,
            Background = Brush(background),
            Foreground = Brush(foreground),
            BorderBrush = Brush(border),
            BorderThickness = new Thickness(1),
            MinHeight = 34,
            MinWidth = 118,
            Padding = new Thickness(14, 7),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Click += handler;
        return button;
    }

    private static Button DangerButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = StyledButton(text, handler, "#7E2634", "#FFFFFF", "#A94455");
        // Setting this after StyledButton replaces the background passed to it, so the final
        // background is "#8F2B3B".
        button.Background = Brush("#8F2B3B");
        ToolTip.SetTip(button, ButtonTip(text));
        return button;
    }
}
