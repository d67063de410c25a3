/*
 * Adds and removes a stdio MCP server entry for two command-line clients through shared helpers.
 * Each operation asks the client's CLI for its active config path, falling back to an environment
 * or home-folder default. It then backs the file up, makes the change, confirms it by reading
 * back, and returns the path, a readiness flag and a report. OpenClaw changes go only through its
 * own mcp set, show, unset and probe commands. Hermes changes edit config.yaml as text lines, find
 * the top-level mcp_servers block by indentation, write through a temporary file, re-read the
 * result and then run mcp test. RuntimeReady is true only when the probe or test exits 0, and
 * removals return false.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>What a command-line client add or remove changed: the active config file, whether the
/// client's own check reached the server, and the text shown to the user.</summary>
internal sealed record CommandLineMcpLifecycleResult(string ConfigPath, bool RuntimeReady, string Message);

/// <summary>
/// Adds and removes a stdio MCP entry through OpenClaw's own registry commands
/// (<c>openclaw mcp set</c> / <c>unset</c>), backing up the active config first.
/// </summary>
internal sealed class OpenClawMcpLifecycle
{
    /// <summary>
    /// Runs every CLI call, always through CommandLineMcpSupport.RunAsync with its 60-second
    /// timeout.
    /// </summary>
    private readonly IMcpProcessRunner _runner;

    public OpenClawMcpLifecycle(IMcpProcessRunner runner) => _runner = runner;

    /// <summary>
    /// A local add passes empty scope text, so the report has no device or project suffix.
    /// </summary>
    public Task<CommandLineMcpLifecycleResult> AddAsync(string cliPath, McpServerDefinition server, string backupFolder, CancellationToken token)
        => AddCoreAsync(cliPath, server, backupFolder, "", token);

    /// <summary>
    /// The device and project appear only in the report text.
    /// </summary>
    public Task<CommandLineMcpLifecycleResult> AddRemoteAsync(string cliPath, McpServerDefinition server, string backupFolder,
        string deviceId, string projectId, IReadOnlyList<string> tools, CancellationToken token)
        => AddCoreAsync(cliPath, server, backupFolder, CommandLineMcpSupport.RemoteScopeText(deviceId, projectId), token);

    /// <summary>
    /// Runs in this order: resolve config, back up, set, show, probe. A failed set or show throws
    /// after the backup already exists. A failed probe only clears the ready flag.
    /// </summary>
    private async Task<CommandLineMcpLifecycleResult> AddCoreAsync(string cliPath, McpServerDefinition server, string backupFolder, string scopeText, CancellationToken token)
    {
        var configPath = await ConfigPathAsync(cliPath, token);
        var backup = await CommandLineMcpSupport.BackupAsync(configPath, backupFolder, "openclaw-config", token);
        // Builds the entry as JSON, such as {"command":"x","args":["a"]}, and passes it to mcp set
        // as a single argument.
        var entry = new JsonObject
        {
            ["command"] = server.Command,
            ["args"] = new JsonArray(server.Arguments.Select(argument => (JsonNode?)JsonValue.Create(argument)).ToArray())
        };
        // An env object is written only when variables exist.
        if (server.Environment is { Count: > 0 })
            entry["env"] = new JsonObject(server.Environment.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)JsonValue.Create(pair.Value))));
        var set = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "set", server.Name, entry.ToJsonString()], token);
        if (set.ExitCode != 0)
            throw new InvalidOperationException("OpenClaw did not save the MCP entry. " + CommandLineMcpSupport.Output(set));
        // The entry must read back before the add counts as done.
        var show = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "show", server.Name], token);
        if (show.ExitCode != 0)
            throw new InvalidOperationException("OpenClaw saved the MCP entry, but it could not be read back. " + CommandLineMcpSupport.Output(show));
        // Not fatal, because the entry is already saved. The result decides RuntimeReady and the
        // wording of the report.
        var probe = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "probe", server.Name], token);
        var ready = probe.ExitCode == 0;
        var message = CommandLineMcpSupport.Report("OpenClaw MCP entry \"" + server.Name + "\" was saved with `openclaw mcp set`" + scopeText + ".", configPath, backup,
            (ready
                ? "`openclaw mcp probe` reached the server."
                : "`openclaw mcp probe` did not confirm the server: " + CommandLineMcpSupport.Output(probe)) + Environment.NewLine +
            "Restart or reload an already-running OpenClaw gateway/session so it loads the entry.");
        return new CommandLineMcpLifecycleResult(configPath, ready, message);
    }

    /// <summary>
    /// Success is judged by show no longer finding the entry, not by the exit code of unset.
    /// </summary>
    public async Task<CommandLineMcpLifecycleResult> RemoveAsync(string cliPath, McpServerDefinition server, string backupFolder, CancellationToken token)
    {
        var configPath = await ConfigPathAsync(cliPath, token);
        var backup = await CommandLineMcpSupport.BackupAsync(configPath, backupFolder, "openclaw-config", token);
        var unset = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "unset", server.Name], token);
        // The removal is verified by the entry no longer reading back.
        var show = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "show", server.Name], token);
        // If show still succeeds, the entry survived, so this throws with the unset output for
        // context.
        if (show.ExitCode == 0)
            throw new InvalidOperationException("OpenClaw still lists the MCP entry \"" + server.Name + "\". " + CommandLineMcpSupport.Output(unset));
        // A non-zero unset followed by a failing show is reported as "had no entry".
        var message = CommandLineMcpSupport.Report(unset.ExitCode == 0
                ? "OpenClaw MCP entry \"" + server.Name + "\" was removed with `openclaw mcp unset`."
                : "OpenClaw had no MCP entry \"" + server.Name + "\".", configPath, backup,
            "Restart or reload an already-running OpenClaw gateway/session.");
        return new CommandLineMcpLifecycleResult(configPath, false, message);
    }

    private Task<string> ConfigPathAsync(string cliPath, CancellationToken token)
    {
        // The fallback order is OPENCLAW_CONFIG_PATH, then OPENCLAW_HOME/openclaw.json, then
        // ~/.openclaw/openclaw.json. It is used only when `openclaw config file` gives no usable
        // path.
        var fallback = Environment.GetEnvironmentVariable("OPENCLAW_CONFIG_PATH") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetEnvironmentVariable("OPENCLAW_HOME") is { Length: > 0 } home
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".openclaw"), "openclaw.json");
        return CommandLineMcpSupport.ActiveConfigPathAsync(_runner, cliPath, ["config", "file"], fallback, token);
    }
}

/// <summary>
/// Adds and removes a stdio MCP entry in the active Hermes config (<c>mcp_servers</c> in its
/// config.yaml), backing the file up first, and checks an added entry with <c>hermes mcp test</c>.
/// </summary>
internal sealed class HermesMcpLifecycle
{
    /// <summary>
    /// Runs mcp test and the config path query. Every edit to the config file is done in code.
    /// </summary>
    private readonly IMcpProcessRunner _runner;

    public HermesMcpLifecycle(IMcpProcessRunner runner) => _runner = runner;

    /// <summary>
    /// Passes null tools, so a local entry gets no tools line.
    /// </summary>
    public Task<CommandLineMcpLifecycleResult> AddAsync(string cliPath, McpServerDefinition server, string backupFolder, CancellationToken token)
        => AddCoreAsync(cliPath, server, backupFolder, null, "", token);

    public Task<CommandLineMcpLifecycleResult> AddRemoteAsync(string cliPath, McpServerDefinition server, string backupFolder,
        string deviceId, string projectId, IReadOnlyList<string> tools, CancellationToken token)
        => AddCoreAsync(cliPath, server, backupFolder, tools, CommandLineMcpSupport.RemoteScopeText(deviceId, projectId), token);

    /// <summary>
    /// Runs in this order: resolve config, back up, read, build entry, splice, write, re-read to
    /// confirm, then run mcp test, which is not fatal.
    /// </summary>
    private async Task<CommandLineMcpLifecycleResult> AddCoreAsync(string cliPath, McpServerDefinition server, string backupFolder,
        IReadOnlyList<string>? tools, string scopeText, CancellationToken token)
    {
        var configPath = await ConfigPathAsync(cliPath, token);
        var backup = await CommandLineMcpSupport.BackupAsync(configPath, backupFolder, "hermes-config", token);
        var lines = await ReadLinesAsync(configPath, token);
        // Values are JSON-serialized, and JSON strings and arrays are valid YAML flow values, so
        // ["a","b"] becomes `args: ["a","b"]`. SetServer adds the indentation.
        var entry = new List<string>
        {
            "command: " + JsonSerializer.Serialize(server.Command),
            "args: " + JsonSerializer.Serialize(server.Arguments)
        };
        if (server.Environment is { Count: > 0 }) entry.Add("env: " + JsonSerializer.Serialize(server.Environment));
        // A remote entry exposes only the tools its scope allows.
        if (tools is { Count: > 0 }) entry.Add("tools: {include: " + JsonSerializer.Serialize(tools) + "}");
        // Replaces any entry with the same name instead of adding a duplicate.
        SetServer(lines, server.Name, entry);
        // Lines are joined with LF, because ReadLinesAsync has already turned CRLF into LF.
        await CommandLineMcpSupport.WriteAsync(configPath, string.Join("\n", lines), token);
        // Re-reads from disk, so the check sees what was actually written.
        if (!ServerIndex(await ReadLinesAsync(configPath, token), server.Name, out _, out _))
            throw new InvalidOperationException("The Hermes config was written, but the MCP entry could not be verified.");
        var test = await CommandLineMcpSupport.RunAsync(_runner, cliPath, ["mcp", "test", server.Name], token);
        var ready = test.ExitCode == 0;
        var message = CommandLineMcpSupport.Report("Hermes MCP entry \"" + server.Name + "\" was saved in the active Hermes config" + scopeText + ".", configPath, backup,
            (ready
                ? "`hermes mcp test` reached the server."
                : "`hermes mcp test` did not confirm the server: " + CommandLineMcpSupport.Output(test)) + Environment.NewLine +
            "Start a new Hermes session so it loads the tools.");
        return new CommandLineMcpLifecycleResult(configPath, ready, message);
    }

    /// <summary>
    /// A missing config gives no lines, so removed is false, nothing is written and the backup text
    /// is "".
    /// </summary>
    public async Task<CommandLineMcpLifecycleResult> RemoveAsync(string cliPath, McpServerDefinition server, string backupFolder, CancellationToken token)
    {
        var configPath = await ConfigPathAsync(cliPath, token);
        var backup = await CommandLineMcpSupport.BackupAsync(configPath, backupFolder, "hermes-config", token);
        var lines = await ReadLinesAsync(configPath, token);
        var removed = ServerIndex(lines, server.Name, out var start, out var end);
        if (removed)
        {
            // end is exclusive, so this removes the key line and all its nested lines.
            lines.RemoveRange(start, end - start);
            await CommandLineMcpSupport.WriteAsync(configPath, string.Join("\n", lines), token);
            if (ServerIndex(await ReadLinesAsync(configPath, token), server.Name, out _, out _))
                throw new InvalidOperationException("The Hermes config still lists the MCP entry \"" + server.Name + "\".");
        }

        var message = CommandLineMcpSupport.Report(removed
                ? "Hermes MCP entry \"" + server.Name + "\" was removed from the active Hermes config."
                : "The active Hermes config had no MCP entry \"" + server.Name + "\".", configPath, backup,
            "Start a new Hermes session.");
        return new CommandLineMcpLifecycleResult(configPath, false, message);
    }

    private Task<string> ConfigPathAsync(string cliPath, CancellationToken token)
    {
        // Uses HERMES_HOME when it is set, otherwise ~/.hermes. The fallback is config.yaml in
        // that folder.
        var home = Environment.GetEnvironmentVariable("HERMES_HOME") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hermes");
        return CommandLineMcpSupport.ActiveConfigPathAsync(_runner, cliPath, ["config", "path"], Path.Combine(home, "config.yaml"), token);
    }

    /// <summary>
    /// A missing file gives an empty list, which SetServer treats as having no mcp_servers block.
    /// </summary>
    private static async Task<List<string>> ReadLinesAsync(string path, CancellationToken token)
        => File.Exists(path) ? (await File.ReadAllTextAsync(path, token)).Replace("\r\n", "\n").Split('\n').ToList() : new List<string>();

    // The top-level mcp_servers block runs from its key to the next unindented, non-comment line.
    private static int BlockEnd(List<string> lines, int key)
    {
        // Walks past blank, indented or '#' lines. For ["mcp_servers:", "  a:", "    command: x",
        // "", "model: y"], the walk stops at 4 and then backs off the blank line to return 3.
        var index = key + 1;
        while (index < lines.Count && (lines[index].Length == 0 || char.IsWhiteSpace(lines[index][0]) || lines[index].StartsWith('#')))
            index++;
        // Trailing blank lines stay outside the block.
        while (index > key + 1 && lines[index - 1].Trim().Length == 0) index--;
        return index;
    }

    /// <summary>
    /// Matches only an unindented key at column 0, so a nested mcp_servers key is not found.
    /// Returns -1 when the key is absent.
    /// </summary>
    private static int BlockKey(List<string> lines)
        => lines.FindIndex(line => line.StartsWith("mcp_servers:", StringComparison.Ordinal));

    /// <summary>
    /// Counts leading whitespace characters on the first real child line, so a tab counts as 1. An
    /// empty block defaults to 2.
    /// </summary>
    private static int ChildIndent(List<string> lines, int key, int end)
    {
        for (var index = key + 1; index < end; index++)
        {
            var trimmed = lines[index].TrimStart();
            if (trimmed.Length > 0 && !trimmed.StartsWith('#')) return lines[index].Length - trimmed.Length;
        }

        return 2;
    }

    /// <summary>
    /// Both outputs are -1 when nothing matches. end is exclusive.
    /// </summary>
    private static bool ServerIndex(List<string> lines, string name, out int start, out int end)
    {
        start = end = -1;
        var key = BlockKey(lines);
        if (key < 0) return false;
        var blockEnd = BlockEnd(lines, key);
        var indent = ChildIndent(lines, key, blockEnd);
        for (var index = key + 1; index < blockEnd; index++)
        {
            var line = lines[index];
            // Only lines at exactly the child indent can be server keys, so deeper keys such as
            // command: are skipped.
            if (line.Length - line.TrimStart().Length != indent) continue;
            var entryKey = line.Trim();
            // Accepts the name bare, in double quotes or in single quotes.
            if (entryKey != name + ":" && entryKey != "\"" + name + "\":" && entryKey != "'" + name + "':") continue;
            start = index;
            end = index + 1;
            while (end < blockEnd && (lines[end].Trim().Length == 0 || lines[end].Length - lines[end].TrimStart().Length > indent)) end++;
            return true;
        }

        return false;
    }

    private static void SetServer(List<string> lines, string name, IReadOnlyList<string> entry)
    {
        var key = BlockKey(lines);
        // With no block, trailing blank lines are trimmed and the key is appended at the end of
        // the file.
        if (key < 0)
        {
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            lines.Add("mcp_servers:");
            key = lines.Count - 1;
        }
        else
        {
            // An inline {}, ~ or null means an empty mapping and is rewritten as a bare key. Any
            // other inline value cannot take child lines, so it throws, but a trailing # comment
            // is kept.
            var inline = lines[key]["mcp_servers:".Length..].Trim();
            if (inline is "{}" or "~" or "null") lines[key] = "mcp_servers:";
            else if (inline.Length > 0 && !inline.StartsWith('#'))
                throw new InvalidOperationException("The Hermes config writes mcp_servers on one line; change it to a block before adding this server.");
        }

        // Removes the old entry first, so adding again replaces it.
        if (ServerIndex(lines, name, out var start, out var end)) lines.RemoveRange(start, end - start);
        // Recomputed after the removal, because the lines have shifted.
        var blockEnd = BlockEnd(lines, key);
        var indent = new string(' ', ChildIndent(lines, key, blockEnd));
        // With indent 2 and name "brain" the result is "  brain:" followed by "    command: …".
        // The name is written without quotes.
        lines.InsertRange(blockEnd, new[] { indent + name + ":" }.Concat(entry.Select(line => indent + "  " + line)));
        // Ends the list with an empty line, so the joined text finishes with a newline.
        if (lines[^1].Length > 0) lines.Add("");
    }
}

internal static class CommandLineMcpSupport
{
    /// <summary>
    /// Device "d1" with project "*" gives " for device d1 (all approved projects)". Project "p"
    /// gives " for device d1, project p".
    /// </summary>
    public static string RemoteScopeText(string deviceId, string projectId)
        => " for device " + deviceId + (projectId == "*" ? " (all approved projects)" : ", project " + projectId);

    public static Task<McpProcessResult> RunAsync(IMcpProcessRunner runner, string cliPath, IReadOnlyList<string> arguments, CancellationToken token)
        => runner.RunAsync(new McpProcessRequest(cliPath, arguments, Timeout: TimeSpan.FromSeconds(60)), token);

    /// <summary>
    /// Puts stderr before stdout and caps the text at 1200 characters. Empty output becomes "exit
    /// code N".
    /// </summary>
    public static string Output(McpProcessResult result)
    {
        var text = (result.StandardError.Trim() + Environment.NewLine + result.StandardOutput.Trim()).Trim();
        return text.Length == 0 ? "exit code " + result.ExitCode : text.Length > 1200 ? text[..1200] : text;
    }

    /// <summary>The client names its active config (profiles may move it); the usual path is kept
    /// when the command gives no rooted path.</summary>
    public static async Task<string> ActiveConfigPathAsync(IMcpProcessRunner runner, string cliPath, IReadOnlyList<string> arguments, string fallback, CancellationToken token)
    {
        try
        {
            // Needs exit code 0 and non-empty extracted text to use the reported path. Only the
            // three listed exception types fall through to the fallback, and others such as
            // cancellation propagate.
            var result = await RunAsync(runner, cliPath, arguments, token);
            var reported = ProjectHubWindow.ExtractConfigPathFromCommandOutput(result.StandardOutput);
            if (result.ExitCode == 0 && reported.Length > 0) return reported;
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
        }

        // Makes the fallback an absolute path.
        return Path.GetFullPath(fallback);
    }

    /// <summary>
    /// The Backup line is left out when no backup was made.
    /// </summary>
    public static string Report(string head, string configPath, string backup, string tail)
        => head + Environment.NewLine + "Config: " + configPath + Environment.NewLine + (backup.Length > 0 ? "Backup: " + backup + Environment.NewLine : "") + tail;

    /// <summary>Copies the config into the private backup folder; returns "" when there is none yet.</summary>
    public static async Task<string> BackupAsync(string configPath, string backupFolder, string label, CancellationToken token)
    {
        if (!File.Exists(configPath)) return "";
        // The name is label-<UTC stamp to milliseconds><extension>.bak, such as
        // hermes-config-<stamp>.yaml.bak. The millisecond stamp keeps repeated backups apart.
        var backup = Path.Combine(backupFolder, label + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + Path.GetExtension(configPath) + ".bak");
        await PrivateMcpBackupStorage.WritePrivateBytesAsync(backup, await File.ReadAllBytesAsync(configPath, token), token, true);
        return backup;
    }

    public static async Task WriteAsync(string configPath, string text, CancellationToken token)
    {
        // Creates the folder so a first write works when the client has never saved a config.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        // The temporary file sits beside the config, so a write that fails leaves the old config
        // in place under its own name.
        var temporary = configPath + ".tmp-" + Guid.NewGuid().ToString("N");
        // Written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(temporary, text, new UTF8Encoding(false), token);
        // Replaces the existing config only after the full text has been written.
        File.Move(temporary, configPath, true);
    }
}
