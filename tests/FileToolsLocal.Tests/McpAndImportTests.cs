/*
 * Exercises the MCP stdio probe, installation of a server entry into a TOML config, the cloud
 * connector's failure paths, chat export import and the project inventory export. Each test gets a
 * fresh temporary folder that Dispose deletes recursively, so every file, registry and project a
 * test creates lives under it. The probe and install tests launch a small Python script as a real
 * child process, so they need a python3 interpreter on PATH. The connector test briefly swaps the
 * process-wide HttpClient.DefaultProxy and restores it in a finally block.
 */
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

    /// <summary>
    /// Writes the script into the temp root and returns a definition named "tiny-brain" that runs
    /// python3 with the script path and the root as arguments. The root becomes sys.argv[1], which
    /// the script echoes in its reply to any method other than initialize or tools/list.
    /// </summary>
    private McpServerDefinition TinyServer()
    {
        var script = Path.Combine(_root, "server.py");
        File.WriteAllText(script, ServerScript);
        return new McpServerDefinition("tiny-brain", "python3", [script, _root], _root, _root);
    }

    [Fact]
    public async Task ProbeReportsTheToolsOfARunningServer()
    {
        // The script answers the handshake and lists five tools. Without a requiredTools argument
        // the probe reports success, and its message is shown if it fails.
        var result = await McpStdioProbe.CheckAsync(TinyServer(), CancellationToken.None, timeout: TimeSpan.FromSeconds(20));
        Assert.True(result.Success, result.Message);

        // LocalProjectTools must include memory_checkpoint, which the script never lists, so the
        // probe fails and names that tool in its message. No timeout is given here, so the probe's
        // default applies.
        var missing = await McpStdioProbe.CheckAsync(TinyServer(), CancellationToken.None, requiredTools: McpStdioProbe.LocalProjectTools);
        Assert.False(missing.Success);
        Assert.Contains("memory_checkpoint", missing.Message);
    }

    [Fact]
    public async Task AServerThatExitsAtOnceIsReportedAsFailed()
    {
        // `python3 -c pass` exits at once without reading stdin or answering initialize, so the
        // probe has nothing to read and must report a failure rather than hang.
        var result = await McpStdioProbe.CheckAsync(new McpServerDefinition("gone", "python3", ["-c", "pass"], _root, _root),
            CancellationToken.None, timeout: TimeSpan.FromSeconds(20));
        Assert.False(result.Success);
        Assert.StartsWith("MCP check failed", result.Message);
    }

    [Fact]
    public async Task InstallAddsTheServerToTheCodexConfigAndKeepsABackup()
    {
        // The config sits in a nested folder that does not exist yet, so it is created first.
        var config = Path.Combine(_root, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // Starts from a top-level key plus one existing server table, so the test can show that
        // the install keeps other content.
        const string original = "model = \"gpt-5\"\n\n[mcp_servers.other]\ncommand = \"node\"\nargs = [\"x.js\"]\n";
        File.WriteAllText(config, original);
        var backups = Path.Combine(_root, "backups");

        var result = await new CodexMcpInstaller().InstallAsync(config, TinyServer(), backups, CancellationToken.None);

        Assert.True(result.Changed, result.Message);
        // The backup holds the file exactly as it was before the write.
        Assert.Equal(original, File.ReadAllText(result.BackupPath));
        var saved = File.ReadAllText(config);
        Assert.True(CodexMcpConfig.ContainsServer(saved, "tiny-brain"));
        Assert.True(CodexMcpConfig.ContainsServer(saved, "other"));
        // The saved text begins with the untouched original, so the new server table is appended
        // rather than merged into the existing text.
        Assert.StartsWith(original, saved);

        // A second install of the same server name reports Changed false and leaves the file as it
        // is.
        var again = await new CodexMcpInstaller().InstallAsync(config, TinyServer(), backups, CancellationToken.None);
        Assert.False(again.Changed);
        // Removing the server restores the original text byte for byte, so removal strips exactly
        // what the install appended.
        Assert.True(await CodexMcpConfig.RemoveServerFileAsync(config, "tiny-brain", CancellationToken.None));
        Assert.Equal(original, File.ReadAllText(config));
    }

    [Fact]
    public async Task ConnectorSyncWithNoNetworkEndsInTheServiceError()
    {
        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        // The project has no source folder and allows individual assets only.
        var project = registry.CreateProject(new ProjectCreateRequest { Name = "Cloud", OutputRootFolder = Path.Combine(_root, "out"), AllowIndividualAssetsOnly = true }, false);
        var connector = new CloudSourceConnector { Name = "Team drive", ClientId = "client" };
        var service = new CloudConnectorService();

        // With an empty secrets dictionary the sync stops before any network call and names the
        // connector in its message.
        var unsigned = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncConnectorAsync(project, connector, []));
        Assert.Equal("Sign in or paste an access token before syncing Team drive.", unsigned.Message);

        var secrets = new Dictionary<string, string>();
        CloudConnectorService.SetSecret(secrets, connector, "ACCESS_TOKEN", "token");
        // The expiry is an hour ahead, written in the round-trip "o" format, so the token is not
        // yet expired when the sync runs.
        CloudConnectorService.SetSecret(secrets, connector, "EXPIRES_AT_UTC", DateTime.UtcNow.AddHours(1).ToString("o"));
        // Outside hosts go to a closed local port, so the drive listing fails as it does offline.
        var previous = System.Net.Http.HttpClient.DefaultProxy;
        // BypassOnLocal lets loopback requests skip the proxy, while every other host is sent to
        // port 1 on loopback.
        System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:1", BypassOnLocal: true);
        // DefaultProxy is static and shared by the whole process, so it is restored even when the
        // assertion throws.
        try { await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => service.SyncConnectorAsync(project, connector, secrets)); }
        finally { System.Net.Http.HttpClient.DefaultProxy = previous; }
        // A failed sync leaves LastSyncUtc unset and writes no connector state file into the
        // project.
        Assert.Null(connector.LastSyncUtc);
        Assert.False(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "cloud-connectors", connector.Id + ".json")));
    }

    /// <summary>
    /// One conversation in the mapping-tree format: n0 is a root with no message, n1 holds the user
    /// question, and n2 holds the assistant answer marked as current_node. The conversation is tied
    /// to gizmo "g-p-gala" with project name "Gala".
    /// </summary>
    private const string ChatGptExport = """
        [{"id":"c1","title":"Budget","gizmo_id":"g-p-gala","project_name":"Gala","update_time":1700000100,"current_node":"n2","mapping":{
          "n0":{"id":"n0","children":["n1"]},
          "n1":{"id":"n1","parent":"n0","children":["n2"],"message":{"id":"m1","author":{"role":"user"},"create_time":1700000000,"content":{"content_type":"text","parts":["What is the budget?"]}}},
          "n2":{"id":"n2","parent":"n1","children":[],"message":{"id":"m2","author":{"role":"assistant"},"create_time":1700000050,"content":{"content_type":"text","parts":["Forty thousand."]}}}}}]
        """;
    /// <summary>
    /// Two conversations in the chat_messages format, both in project "p1". The first answer keeps
    /// its text in a content array rather than a text field, and the second conversation has no
    /// updated_at value.
    /// </summary>
    private const string ClaudeExport = """
        [{"uuid":"k1","name":"Venue","project_uuid":"p1","updated_at":"2024-05-01T10:00:00Z","chat_messages":[
          {"uuid":"a","sender":"human","created_at":"2024-05-01T09:00:00Z","text":"Which hall?"},
          {"uuid":"b","sender":"assistant","created_at":"2024-05-01T09:01:00Z","content":[{"type":"text","text":"The east hall."}]}]},
         {"uuid":"k2","name":"Catering","project_uuid":"p1","chat_messages":[{"uuid":"c","sender":"human","text":"Menu?"}]}]
        """;

    /// <summary>
    /// Maps the "p1" project uuid to the display name "Event", which the grouping test expects.
    /// </summary>
    private const string ClaudeProjects = """[{"uuid":"p1","name":"Event"}]""";

    /// <summary>
    /// When source is null the project gets an empty source folder and AllowIndividualAssetsOnly
    /// true. The output root is the app data folder with "-out" appended.
    /// </summary>
    private static FenviTiaProject NewProject(FenviTiaRegistryService registry, string name, string? source = null) =>
        registry.CreateProject(new ProjectCreateRequest { Name = name, SourceFolder = source ?? "", OutputRootFolder = registry.AppDataFolder + "-out", AllowIndividualAssetsOnly = source is null }, false);

    /// <summary>
    /// Each writer is disposed inside the loop, so its entry is flushed and closed before the next
    /// entry is created.
    /// </summary>
    private string WriteZip(string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(_root, name);
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
        return path;
    }

    [Fact]
    public async Task ChatGptAndClaudeExportsImportAsOneTranscriptAChat()
    {
        var service = new ChatArchiveImportService();
        // The conversations file sits under an "export/" folder inside the zip and is still found.
        var gpt = await service.ReadExportAsync(WriteZip("chatgpt.zip", ("export/conversations.json", ChatGptExport)));
        var cl = await service.ReadExportAsync(WriteZip("claude.zip", ("conversations.json", ClaudeExport), ("projects.json", ClaudeProjects)));
        Assert.Equal("ChatGPT", gpt.Provider);
        // The message-less root node adds nothing, which leaves the user and assistant texts in
        // order.
        Assert.Equal(["What is the budget?", "Forty thousand."], gpt.Conversations.Single().Messages.Select(m => m.Text));
        Assert.Equal("Claude", cl.Provider);
        Assert.Equal(2, cl.Conversations.Count);

        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        var project = NewProject(registry, "Chats");
        // One conversation from the first export plus two from the second gives three added
        // transcripts, one .md file each.
        var result = await service.ImportAsync(project, gpt.Conversations.Concat(cl.Conversations));
        Assert.Equal(3, result.Added);
        var transcripts = Directory.GetFiles(result.TranscriptFolder, "*.md");
        Assert.Equal(3, transcripts.Length);
        // A transcript is headed with the conversation name and holds text taken from a content
        // array.
        Assert.Contains(transcripts, t => File.ReadAllText(t).Contains("# Venue") && File.ReadAllText(t).Contains("The east hall."));
        // The transcript folder is registered as one of the project's sources.
        Assert.Contains(result.TranscriptFolder, FenviTiaProjectSources.Get(project));

        // A zip that holds only projects.json is rejected with an InvalidDataException.
        var empty = await Assert.ThrowsAsync<InvalidDataException>(() => service.ReadExportAsync(WriteZip("empty.zip", ("projects.json", "[]"))));
        Assert.Equal("The ZIP must contain exactly one conversations.json file from ChatGPT or Claude.", empty.Message);
    }

    [Fact]
    public async Task ExportProjectsImportAsNewProjectsOfTranscripts()
    {
        var reader = new ChatArchiveImportService();
        var chats = (await reader.ReadExportAsync(WriteZip("gpt.zip", ("conversations.json", ChatGptExport)))).Conversations
            .Concat((await reader.ReadExportAsync(WriteZip("claude.zip", ("conversations.json", ClaudeExport), ("projects.json", ClaudeProjects)))).Conversations);
        var sources = ChatProjectImportService.GroupProjects(chats);
        // Keys are the provider plus the gizmo id or project uuid. The names come from
        // project_name for the first export and from projects.json for the second, giving counts
        // of 1 and 2.
        Assert.Equal(["ChatGPT:g-p-gala Gala 1", "Claude:p1 Event 2"], sources.Select(p => p.Key + " " + p.Name + " " + p.Conversations.Count));

        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        var service = new ChatProjectImportService(registry, Path.Combine(_root, "leases"));
        var output = Directory.CreateDirectory(Path.Combine(_root, "projects")).FullName;
        // Asks for one new project per grouped source, named after the source and placed under the
        // output folder.
        var outcomes = await service.ImportAsync(sources.Select(p => new ChatProjectImportRequest { Source = p, NewProjectName = p.Name }).ToArray(), output);

        Assert.All(outcomes, o => Assert.True(o.Succeeded, o.Error));
        // The transcript counts, 1 then 2, match the sources in their grouping order.
        Assert.Equal([1, 2], outcomes.Select(o => Directory.GetFiles(o.Import!.TranscriptFolder, "*.md").Length));
        // Order() sorts the names, so the check does not depend on the order the registry lists
        // them in.
        Assert.Equal(["Event", "Gala"], registry.ListProjects().Select(p => p.Name).Order());
        Assert.Equal(2, service.GetSavedDestinations().Count);
    }

    [Fact]
    public async Task InventoryListsAProjectsFilesAndALivingExportFollowsChanges()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        // Each file's text is its own name, giving three small source files.
        foreach (var name in new[] { "a.txt", "b.md", "c.csv" }) File.WriteAllText(Path.Combine(source, name), name);
        var registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        var project = NewProject(registry, "Inventory", source);
        var service = new InventoryExportService(registry);

        var csv = Path.Combine(_root, "inventory.csv");
        service.ExportCsv(service.CaptureProject(project), csv);
        var lines = File.ReadAllLines(csv);
        // The first row is a quoted header. A leading byte-order mark is trimmed before the
        // comparison.
        Assert.StartsWith("\"schema_version\",\"captured_utc\",\"row_kind\",\"project_id\"", lines[0].TrimStart('\uFEFF'));
        // One header row plus one row per source file: 1 + 3 = 4 lines.
        Assert.Equal(4, lines.Length);
        // None of the files has been indexed, so every data row has the "Unindexed file" row kind.
        Assert.All(lines.Skip(1), line => Assert.Contains("\"Unindexed file\"", line));
        Assert.Contains(lines, line => line.Contains("\"b.md\""));

        using var runner = new LivingInventoryExportRunner(registry);
        var living = Path.Combine(_root, "living.csv");
        runner.ConfigureTarget(project.ProjectId, living, true);
        // force: true refreshes the living export at once, writing the same four lines as the
        // one-off export.
        await runner.RefreshAsync(force: true);
        Assert.Equal(4, File.ReadAllLines(living).Length);
        File.WriteAllText(Path.Combine(source, "d.txt"), "d");
        // A file added after the first refresh shows up once the runner is notified and refreshed
        // again.
        runner.NotifyChanged();
        await runner.RefreshAsync(force: true);
        Assert.Contains(File.ReadAllLines(living), line => line.Contains("\"d.txt\""));
        // The target's LastError is the empty string after successful refreshes.
        Assert.Equal("", runner.GetTargetForScope(project.ProjectId)!.LastError);
    }
}
