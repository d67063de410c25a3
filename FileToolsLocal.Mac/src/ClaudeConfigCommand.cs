using System.Text;
using System.Text.Json.Nodes;

namespace FileToolsLocal.Mac;

/// <summary>
/// Writes a project's Central Brain MCP server entry into Claude Desktop's config, from the
/// project's generated mcp/claude-desktop-mcp-config.json. Other entries in the file are kept, the
/// previous file is backed up into the project's mcp/backups folder first, and an entry that is
/// already current is left alone. Exit code 0 on success or no change, 1 on any failure.
/// </summary>
internal static class ClaudeConfigCommand
{
    public const string CommandSwitch = "--write-claude-config";

    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            var root = Path.GetFullPath(Argument(args, "--root") ?? throw new ArgumentException("Missing required --root argument."));
            var generatedPath = Path.Combine(root, "mcp", "claude-desktop-mcp-config.json");
            if (!File.Exists(generatedPath))
            {
                throw new FileNotFoundException("Create this project's MCP files in Central Brain first.", generatedPath);
            }
            var config = await File.ReadAllTextAsync(generatedPath, Encoding.UTF8);
            // Without --server-name the generated file must name exactly one server.
            var serverName = Argument(args, "--server-name")
                ?? ((JsonNode.Parse(config)?["mcpServers"] as JsonObject)?.Select(entry => entry.Key).ToArray() is [var only]
                    ? only
                    : throw new InvalidDataException("Pass --server-name: the generated MCP config does not name exactly one server."));
            var target = Path.GetFullPath(Argument(args, "--claude-config") ?? DefaultClaudeConfigPath());
            if (!ProjectHubWindow.NeedsClaudeDesktopConfigUpdate(target, serverName, config))
            {
                await Console.Out.WriteLineAsync("Claude Desktop is already configured for " + serverName + ": " + target);
                return 0;
            }
            var backup = await ConnectorProcessSupport.BackupConfigFileAsync(target, Path.Combine(root, "mcp", "backups"), "claude-desktop-config", CancellationToken.None);
            await ProjectHubWindow.WriteClaudeDesktopConfigAsync(target, serverName, config, CancellationToken.None);
            // The written file is read back; a mismatch puts the backup back.
            if (ProjectHubWindow.NeedsClaudeDesktopConfigUpdate(target, serverName, config))
            {
                if (File.Exists(target) && backup.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    await ConnectorProcessSupport.RestoreConfigFromBackupAsync(target, backup, CancellationToken.None);
                }
                throw new InvalidOperationException("Claude Desktop config could not be verified after writing: " + target);
            }
            await Console.Out.WriteLineAsync("Claude Desktop config updated: " + target + Environment.NewLine + "Backup: " + backup +
                Environment.NewLine + "Restart Claude Desktop to load " + serverName + ".");
            return 0;
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync(exception.Message);
            return 1;
        }
    }

    private static string? Argument(IReadOnlyList<string> args, string name)
    {
        for (var index = 1; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return args[index + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Claude Desktop's own location on each system, under the user's home folder.
    /// </summary>
    private static string DefaultClaudeConfigPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return OperatingSystem.IsMacOS()
            ? Path.Combine(home, "Library", "Application Support", "Claude", "claude_desktop_config.json")
            : Path.Combine(home, ".config", "Claude", "claude_desktop_config.json");
    }
}
