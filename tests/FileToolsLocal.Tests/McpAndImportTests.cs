using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class McpAndImportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-mcp-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // A tiny stdio MCP server: answers initialize, tools/list and the ping with its root.
    private const string ServerScript = """
        import json, sys
        root = sys.argv[1]
        tools = ["central_brain_ping", "list_files", "read_file", "search_text", "semantic_search"]
        for line in sys.stdin:
            msg = json.loads(line)
            if "id" not in msg:
                continue
            m = msg["method"]
            if m == "initialize":
                result = {"protocolVersion": "2025-06-18", "capabilities": {"tools": {}}, "serverInfo": {"name": "t", "version": "1"}}
            elif m == "tools/list":
                result = {"tools": [{"name": t, "inputSchema": {"type": "object"}} for t in tools]}
            else:
                result = {"content": [{"type": "text", "text": "Central Brain MCP server is running.\nRoot: " + root}]}
            print(json.dumps({"jsonrpc": "2.0", "id": msg["id"], "result": result}), flush=True)
        """;

    private McpServerDefinition TinyServer()
    {
        var script = Path.Combine(_root, "server.py");
        File.WriteAllText(script, ServerScript);
        return new McpServerDefinition("tiny-brain", "python3", [script, _root], _root, _root);
    }

    [Fact]
    public async Task ProbeReportsTheToolsOfARunningServer()
    {
        var result = await McpStdioProbe.CheckAsync(TinyServer(), CancellationToken.None, timeout: TimeSpan.FromSeconds(20));
        Assert.True(result.Success, result.Message);

        var missing = await McpStdioProbe.CheckAsync(TinyServer(), CancellationToken.None, requiredTools: McpStdioProbe.LocalProjectTools);
        Assert.False(missing.Success);
        Assert.Contains("memory_checkpoint", missing.Message);
    }

    [Fact]
    public async Task AServerThatExitsAtOnceIsReportedAsFailed()
    {
        var result = await McpStdioProbe.CheckAsync(new McpServerDefinition("gone", "python3", ["-c", "pass"], _root, _root),
            CancellationToken.None, timeout: TimeSpan.FromSeconds(20));
        Assert.False(result.Success);
        Assert.StartsWith("MCP check failed", result.Message);
    }

    [Fact]
    public async Task InstallAddsTheServerToTheCodexConfigAndKeepsABackup()
    {
        var config = Path.Combine(_root, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        const string original = "model = \"gpt-5\"\n\n[mcp_servers.other]\ncommand = \"node\"\nargs = [\"x.js\"]\n";
        File.WriteAllText(config, original);
        var backups = Path.Combine(_root, "backups");

        var result = await new CodexMcpInstaller().InstallAsync(config, TinyServer(), backups, CancellationToken.None);

        Assert.True(result.Changed, result.Message);
        Assert.Equal(original, File.ReadAllText(result.BackupPath));
        var saved = File.ReadAllText(config);
        Assert.True(CodexMcpConfig.ContainsServer(saved, "tiny-brain"));
        Assert.True(CodexMcpConfig.ContainsServer(saved, "other"));
        Assert.StartsWith(original, saved);

        var again = await new CodexMcpInstaller().InstallAsync(config, TinyServer(), backups, CancellationToken.None);
        Assert.False(again.Changed);
        Assert.True(await CodexMcpConfig.RemoveServerFileAsync(config, "tiny-brain", CancellationToken.None));
        Assert.Equal(original, File.ReadAllText(config));
    }

    [Fact]
    public async Task ConnectorSyncWithNoNetworkEndsInTheServiceError()
    {
        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        var project = registry.CreateProject(new ProjectCreateRequest { Name = "Cloud", OutputRootFolder = Path.Combine(_root, "out"), AllowIndividualAssetsOnly = true }, false);
        var connector = new CloudSourceConnector { Name = "Team drive", ClientId = "client" };
        var service = new CloudConnectorService();

        var unsigned = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncConnectorAsync(project, connector, []));
        Assert.Equal("Sign in or paste an access token before syncing Team drive.", unsigned.Message);

        var secrets = new Dictionary<string, string>();
        CloudConnectorService.SetSecret(secrets, connector, "ACCESS_TOKEN", "token");
        CloudConnectorService.SetSecret(secrets, connector, "EXPIRES_AT_UTC", DateTime.UtcNow.AddHours(1).ToString("o"));
        // Outside hosts go to a closed local port, so the drive listing fails as it does offline.
        var previous = System.Net.Http.HttpClient.DefaultProxy;
        System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:1", BypassOnLocal: true);
        try { await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => service.SyncConnectorAsync(project, connector, secrets)); }
        finally { System.Net.Http.HttpClient.DefaultProxy = previous; }
        Assert.Null(connector.LastSyncUtc);
        Assert.False(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "cloud-connectors", connector.Id + ".json")));
    }
}
