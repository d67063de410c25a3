/*
 * Starts the built program as a separate `dotnet` process in its headless modes and checks exit
 * codes and output, then calls the licensed handlers directly, often through reflection on private
 * static methods. `PreparedProjectAsync` builds a real project from a sourdough note, a tiles note
 * and a generated PDF. The project lives in a registry under the temporary `Home`, and it is
 * reused by name, so repeated theory cases share one preparation. `RunAppAsync` points the child's
 * `HOME` and XDG folders at that same `Home`, and the tests rely on the child finding the projects
 * created here. Most tests run inside `AppSession.RunAsync`, and the test on cancelling a worker
 * process is the only one that does not.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>
/// The headless modes of Program.TryRunCommandMode, started as their callers start them
/// (dotnet LorraNor.FenviTia.dll switch ...) on projects the program itself created; the licensed
/// work is run behind the gate through the method each mode calls once its check passed.
/// </summary>
public sealed class CommandModeTests
{
    /// <summary>
    /// Text the tests expect wherever a licensed action is refused. Some replies must start with it
    /// (stderr of a scheduled run) and others must only contain it (tool output).
    /// </summary>
    private const string Blocked = "Central Brain is not licensed on this device";
    /// <summary>
    /// The built program sits next to the test assembly, and both `RunAppAsync` and the PDF worker
    /// host point at this path.
    /// </summary>
    private static readonly string AppDll = Path.Combine(AppContext.BaseDirectory, "LorraNor.FenviTia.dll");
    /// <summary>The modes' own home, so their projects stay out of the shared session's registry.</summary>
    private static readonly string Home = Directory.CreateTempSubdirectory("ftl-cmd-home-").FullName;

    /// <summary>
    /// Uses the same `.config` folder that `RunAppAsync` gives the child as `XDG_CONFIG_HOME`. A
    /// new service is made on each call, so every test reads the registry's current files rather
    /// than a cached copy.
    /// </summary>
    private static FenviTiaRegistryService Registry() => new(Path.Combine(Home, ".config", "LorraNor", "FenviTia"));

    /// <summary>
    /// Each row gives the expected exit code, a fragment expected in stdout or stderr, and the
    /// arguments. `{root}` stands for the prepared project's folder. The rows pair a mode given
    /// `--root` with the same mode without it, where the exit codes differ per mode (1 or 2) rather
    /// than following one rule.
    /// </summary>
    [Theory]
    [InlineData(2, "\"licensed\":false", "--semantic-search", "--root", "{root}", "--query", "bread")]
    [InlineData(1, "Missing required --root argument.", "--semantic-search", "--query", "bread")]
    [InlineData(0, "\"error\":\"unlicensed\"", "--memory", "recall", "--root", "{root}")]
    [InlineData(2, "Missing required --root argument.", "--memory", "checkpoint")]
    [InlineData(1, Blocked, "--device-mcp-tool", "--root", "{root}", "--tool", "list_devices")]
    [InlineData(1, "A root and supported device tool are required.", "--device-mcp-tool", "--tool", "list_devices")]
    [InlineData(1, Blocked, "--run-device-job")]
    [InlineData(0, "Automatic index maintenance skipped: " + Blocked, "--run-index-maintenance")]
    [InlineData(0, "\"project\": \"Command Modes\"", "--index-status", "--root", "{root}")]
    [InlineData(1, "Missing required --root argument.", "--index-status")]
    [InlineData(1, "A project file is required.", "--run-scheduled-workflow")]
    [InlineData(0, "\"licensed\":false", "--license-status")]
    public Task ModesAnswerFromTheProgramStart(int exitCode, string expected, params string[] args) => AppSession.RunAsync(async () =>
    {
        // Every row uses the name "Command Modes", so only the first case creates and prepares the
        // project and the later rows reload it.
        var project = await PreparedProjectAsync("Command Modes");

        // Stdin is empty here. Only the literal placeholder is replaced, so arguments without it
        // pass through unchanged.
        var run = await RunAppAsync("", args.Select(a => a.Replace("{root}", project.ProjectFolder)).ToArray());

        Assert.Equal(exitCode, run.Code);
        // Stdout and stderr are joined because some modes report refusals on one stream and some
        // on the other.
        Assert.Contains(expected, run.Out + run.Err);
    });

    [Fact]
    public Task McpServerOverStdioAnswersPingAndBlocksOtherToolsUnlicensed() => AppSession.RunAsync(async () =>
    {
        var project = await PreparedProjectAsync("Stdio Server");

        // Five requests go in as newline-separated JSON-RPC lines: initialize, tools/list, then
        // three tools/call requests. Stdin is closed after them, so the server sees end of input
        // once the last line is read.
        var run = await RunAppAsync(string.Join('\n',
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","clientInfo":{"name":"t","version":"1"}}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", Call(3, "central_brain_ping"), Call(4, "list_files"), Call(5, "list_devices")),
            "--run-mcp-stdio", "--root", project.ProjectFolder);

        // Each non-empty stdout line is taken as one reply and reduced to its `result`. The list
        // indexes then follow request order: 0 initialize, 1 tools/list, 2 ping, 3 list_files, 4
        // list_devices.
        var replies = run.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!["result"]!).ToList();
        Assert.Equal(0, run.Code);
        Assert.Equal("2025-06-18", (string?)replies[0]["protocolVersion"]);
        var tools = replies[1]["tools"]!.AsArray().Select(tool => (string?)tool!["name"]).ToList();
        Assert.Contains("semantic_search", tools);
        Assert.Contains("submit_job", tools);
        // The ping is expected to work unlicensed and to name the project as pretty-printed JSON,
        // with a space after the colon.
        Assert.Contains("\"project\": \"Stdio Server\"", (string?)replies[2]["content"]![0]!["text"]);
        // `Skip(3)` leaves the list_files and list_devices replies, and both must carry the
        // refusal text.
        Assert.All(replies.Skip(3), reply => Assert.Contains(Blocked, (string?)reply["content"]![0]!["text"]));
        // Without `--root` the stdio server is expected to exit with code 1 before reading any
        // request.
        Assert.Equal(1, (await RunAppAsync("", "--run-mcp-stdio")).Code);
    });

    [Fact]
    public Task McpToolsBehindTheGateReturnTheProjectsContent() => AppSession.RunAsync(async () =>
    {
        var project = await PreparedProjectAsync("Mcp Tools");
        var root = project.ProjectFolder;

        // `Tool` invokes the private handler directly, which skips the license check the stdio
        // server applies. The subfolder argument limits the listing to the prepared text files.
        var listed = Tool("ListFiles", root, new JsonObject { ["subfolder"] = "prepared" });
        // The prepared path is taken from the listing rather than built by hand, so the test does
        // not depend on how prepared files are named.
        var prepared = JsonNode.Parse(listed)!["files"]!.AsArray().Select(f => (string)f!["path"]!).First(p => p.Contains("sourdough"));
        Assert.Contains("starter", Tool("ReadFile", root, new JsonObject { ["path"] = prepared }));
        Assert.Contains("sourdough", Tool("SearchText", root, new JsonObject { ["query"] = "starter" }));
        // The query shares almost no words with the sourdough note. Ranking it first (3 matches
        // asked for) checks the embeddings written during preparation, not plain text matching.
        var semantic = JsonNode.Parse(await SemanticSearchCommand.SearchAsJsonAsync(root, "How do I bake bread with a natural yeast culture?", 3, CancellationToken.None))!;
        Assert.Equal("sourdough.md", (string?)semantic["matches"]![0]!["file_name"]);
        Assert.StartsWith("Saved decision note", Tool("MemoryCheckpoint", root, new JsonObject { ["type"] = "decision", ["text"] = "Ship the tile order on Friday." }));
        Assert.Contains("tile order", Tool("MemoryRecall", root, new JsonObject { ["query"] = "tile order" }));
        // The expected count is 1 because this project's memory holds only the single checkpoint
        // saved two lines above.
        Assert.Contains("1 notes compacted", Tool("MemoryCompact", root, new JsonObject { ["summary"] = "Tiles ship Friday." }));
        // `registryOverride` makes the device tools read the registry under `Home`, where the
        // project was created.
        var devices = JsonNode.Parse(await DeviceMcpTools.HandleAsync(root, "list_devices", new JsonObject(), registryOverride: Registry()))!;
        // The first listed device entry is expected to carry this project's id.
        Assert.Equal(project.ProjectId, (string?)devices["devices"]![0]!["project_id"]);
    });

    [Fact]
    public Task DeviceToolsQueueAndRunAJobBehindTheGate() => AppSession.RunAsync(async () =>
    {
        var project = await PreparedProjectAsync("Device Jobs");
        var root = project.ProjectFolder;
        // A local helper that runs one device tool against the test registry and parses its JSON
        // reply.
        async Task<JsonNode> Device(string tool, JsonObject arguments) => JsonNode.Parse(await DeviceMcpTools.HandleAsync(root, tool, arguments, registryOverride: Registry()))!;

        // Two jobs are submitted with distinct request ids. The first is only used to exercise
        // status and cancel, and the second is left queued so it can be run below.
        var cancelled = (string)(await Device("submit_job", new JsonObject { ["request_id"] = "r1", ["kind"] = "IndexProject" }))["job"]!["JobId"]!;
        var queued = (string)(await Device("submit_job", new JsonObject { ["request_id"] = "r2", ["kind"] = "PrepareProject" }))["job"]!["JobId"]!;
        Assert.Equal(cancelled, (string?)(await Device("job_status", new JsonObject { ["job_id"] = cancelled }))["job"]!["JobId"]);
        Assert.Equal("Cancelled", (string?)(await Device("cancel_job", new JsonObject { ["job_id"] = cancelled }))["job"]!["State"]);
        // The cancelled job still counts in `list_jobs`, so both submitted jobs appear.
        Assert.Equal(2, (await Device("list_jobs", new JsonObject()))["jobs"]!.AsArray().Count);

        // Runs the queued job directly through the runtime, bypassing the gate, with a fresh
        // registry and the default LAN settings store for the access policy.
        var result = await DeviceJobRuntime.Create(Registry(), new DeviceAccessPolicyStore(new SecureLanSettingsStore())).RunJobAsync(queued);

        Assert.Equal(DeviceJobState.Completed, result!.State);
    });

    [Fact]
    public Task MemoryCommandOperationsWorkBehindTheGate() => AppSession.RunAsync(async () =>
    {
        var project = await PreparedProjectAsync("Memory Command");
        var store = ProjectMemoryStore.Open(project.ProjectFolder);
        // Looks up a private static operation on `MemoryCommand` by name and passes it the opened
        // store and the request object, so each call acts on the same project memory.
        JsonObject Op(string name, JsonObject request) => (JsonObject)typeof(MemoryCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [store, request])!;

        Assert.True((bool)Op("Checkpoint", new JsonObject { ["type"] = "fact", ["text"] = "The kiln runs at 1200 degrees." })["created"]!);
        Assert.Contains("kiln", Op("Recall", new JsonObject { ["query"] = "kiln" }).ToJsonString());
        // One checkpoint was saved, so compaction reports exactly one note folded into the
        // summary.
        Assert.Equal(1, (int)Op("Compact", new JsonObject { ["summary"] = "Kiln at 1200." })["notesCompacted"]!);
        Assert.Contains("Kiln at 1200.", (string?)Op("Resume", new JsonObject())["text"]);
    });

    [Fact]
    public Task ScheduledWorkflowNeedsAttentionUnlicensedAndRunsBehindTheGate() => AppSession.RunAsync(async () =>
    {
        var registry = Registry();
        var project = await PreparedProjectAsync("Scheduled Work");
        var projectFile = registry.GetProjectFilePath(project);
        // Setting the next run five minutes in the past makes the schedule due at once, and saving
        // writes it to the project file that the child process reads.
        project.Schedule.Mode = "Daily";
        project.Schedule.NextRunUtc = DateTime.UtcNow.AddMinutes(-5);
        registry.SaveProject(project);

        var due = await RunAppAsync("", "--run-scheduled-workflow", "--project-file", projectFile);
        // Runs the same file a second time. The assertions below expect the refused first attempt
        // to leave the project no longer due, so this run prints nothing and exits 0.
        var notDue = await RunAppAsync("", "--run-scheduled-workflow", "--project-file", projectFile);

        // A due run that is refused exits 1, and its stderr starts with the refusal text. Only the
        // prefix is compared, because more text may follow.
        Assert.Equal((1, Blocked), (due.Code, due.Err[..Blocked.Length]));
        // The attempt record left by the refused run is read from the registry and must be marked
        // as needing attention.
        Assert.Equal("NeedsAttention", new ScheduledWorkflowService(registry).ReadAttempt(project)!.State);
        Assert.Equal((0, ""), (notDue.Code, notDue.Out.Trim()));
        // The project is reloaded because the child process rewrote its file. Editing the
        // in-memory copy could overwrite the child's changes.
        project = registry.LoadProject(projectFile);
        project.Schedule.NextRunUtc = DateTime.UtcNow.AddMinutes(-1);
        registry.SaveProject(project);
        var workflow = new FenviTiaWorkflowService(registry);
        var stages = new List<string>();
        // Runs the due workflow in-process with a stage callback that records every stage name but
        // only does real work for "Prepare", so the attempt completes without the other licensed
        // stages.
        var attempt = await new ScheduledWorkflowService(registry).ExecuteDueAsync(projectFile, DateTime.UtcNow, async (p, stage, token) =>
        {
            stages.Add(stage);
            if (stage == "Prepare") await workflow.PrepareProjectAsync(p, null, token);
        });
        Assert.Equal("Completed", attempt!.State);
        Assert.Contains("Prepare", stages);
    });

    [Fact]
    public async Task AWorkerRunStopsWithItsCallersCancellation()
    {
        // A unique marker path, so leftovers from other runs cannot make the final check fail.
        var marker = Path.Combine(Home, "worker-" + Guid.NewGuid().ToString("N"));
        // The token fires after 300 ms, well before the child's two-second sleep ends.
        using var stopping = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        // `sh -c` gives the argument after the script to `$0`, so the child touches the marker
        // only if it lives past its sleep. The infinite timeout leaves cancellation as the only
        // way the call can stop early.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ConnectorProcessSupport.RunProcessCaptureAsync("sh", ["-c", "sleep 2; touch \"$0\"", marker], stopping.Token, Timeout.InfiniteTimeSpan));
        // Waiting three seconds outlasts the sleep. If the process had survived cancellation, the
        // marker would exist by now.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public Task IndexMaintenanceBehindTheGateIsReportedByIndexStatus() => AppSession.RunAsync(async () =>
    {
        var registry = Registry();
        var project = await PreparedProjectAsync("Index Work");
        // A file added to the source after preparation gives the index something new to pick up.
        File.WriteAllText(Path.Combine(project.SourceFolder, "kiln.txt"), "The kiln firing schedule reaches twelve hundred degrees on Thursdays.");
        // Watchers are off and changes are forced through at once, so a single run processes the
        // new file. The coordinator is disposed before the status check runs in a separate
        // process.
        using (var coordinator = new FenviTiaIndexCoordinator(registry, new FenviTiaIndexCoordinatorOptions { EnableWatchers = false, ForceImmediateChanges = true, RespectBackgroundRuntimeState = true }))
            await coordinator.RunProjectOnceAsync(project);

        var status = JsonNode.Parse((await RunAppAsync("", "--index-status", "--root", project.ProjectFolder)).Out)!;

        // After that run the status must report the project as up to date with zero pending
        // changes.
        Assert.Equal(("Up to date", 0), ((string?)status["state"], (int)status["pending_changes"]!));
        var search = JsonNode.Parse(await SemanticSearchCommand.SearchAsJsonAsync(project.ProjectFolder, "When is the kiln fired?", 1, CancellationToken.None))!;
        // Only the top match is asked for, and it must be the newly indexed file. That shows the
        // maintenance run reached the embeddings.
        Assert.Equal("kiln.txt", (string?)search["matches"]![0]!["file_name"]);
    });

    [Fact]
    public Task RedactionToolOnAProtectedProjectAnswersUnlicensed() => AppSession.RunAsync(async () =>
    {
        var registry = Registry();
        var project = await PreparedProjectAsync("Protected Tools");
        // Redaction is turned on and saved so the started process sees a protected project.
        project.Redaction.Enabled = true;
        registry.SaveProject(project);

        // Stdin carries an empty JSON object as the tool arguments. With a root, the refusal comes
        // back on stdout with exit code 0.
        var run = await RunAppAsync("{}", "--redaction-mcp-tool", "--root", project.ProjectFolder, "--tool", "list_files");
        // Without `--root` the same mode is expected to exit with code 1.
        var missing = await RunAppAsync("{}", "--redaction-mcp-tool", "--tool", "list_files");

        Assert.Equal(0, run.Code);
        Assert.Contains(Blocked, run.Out);
        Assert.Equal(1, missing.Code);
    });

    [Fact]
    public Task ClaudeConfigAndBundleAreWrittenFromTheProgramStart() => AppSession.RunAsync(async () =>
    {
        var registry = Registry();
        var project = await PreparedProjectAsync("Claude Files");
        // Deploys the MCP files into the project before any config is written, which the config
        // and bundle modes are expected to use.
        await ScheduledMcpDeployment.DeployAsync(project, registry, CancellationToken.None);
        var target = Path.Combine(Home, ".config", "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing config with an unrelated server entry. After the write, a count of 2 shows
        // that entry was kept and exactly one was added.
        File.WriteAllText(target, """{"mcpServers":{"other":{"command":"x"}}}""");
        var bundle = Path.Combine(Home, "claude.mcpb");

        var config = await RunAppAsync("", "--write-claude-config", "--root", project.ProjectFolder);
        var built = await RunAppAsync("", "--build-claude-mcpb", "--root", project.ProjectFolder, "--output", bundle);

        Assert.Equal(0, config.Code);
        var servers = JsonNode.Parse(File.ReadAllText(target))!["mcpServers"]!.AsObject();
        Assert.Equal(2, servers.Count);
        // Writing over an existing config is expected to leave exactly one backup in the project's
        // `mcp/backups` folder.
        Assert.Single(Directory.GetFiles(Path.Combine(project.ProjectFolder, "mcp", "backups")));
        Assert.Equal(0, built.Code);
        using var zip = ZipFile.OpenRead(bundle);
        // Backslashes are normalised so the entry checks hold however the archive stored its
        // paths.
        var entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains("manifest.json", entries);
        Assert.Contains("server/index.js", entries);
        Assert.Contains(entries, e => e.Contains("node_modules/"));
        // Without `--root` the bundle mode is expected to exit with code 1.
        Assert.Equal(1, (await RunAppAsync("", "--build-claude-mcpb", "--output", bundle)).Code);
    });

    [Fact]
    public Task RemoteMcpServerReachesAPairedPeerAndReadsItsProjectBehindTheGate() => AppSession.RunAsync(async () =>
    {
        var registry = Registry();
        var project = await PreparedProjectAsync("Remote Board");
        // Sharing with read-only access and downloads, plus project memory, is what the remote
        // file and memory handlers below need.
        project.LanSharing = new LanProjectSharingSettings { Enabled = true, AllowReadOnlyAccess = true, AllowIndividualDownloads = true };
        project.Memory.Enabled = true;
        registry.SaveProject(project);
        // The owner and the guest each get their own settings folder under `Home`, so the two
        // identities are kept apart on one machine.
        var ownerLan = new SecureLanSettingsStore(Path.Combine(Home, "owner-lan"));
        using var sharing = new LanSharingCoordinator(() => null, registry, ownerLan);
        var owner = sharing.Identity;
        var guestFolder = Path.Combine(Home, "guest-lan");
        var guestLan = new SecureLanSettingsStore(guestFolder);
        using var guest = SecureLanIdentityStore.LoadOrCreate(guestLan);
        // A free port is chosen so the server does not collide with anything already listening.
        var port = FreePort();
        ownerLan.Update(settings =>
        {
            settings.Enabled = true; settings.Port = port; settings.DeviceName = "Owner";
            // Sets a six-digit access code valid for five minutes with quick connect enabled. The
            // guest must present the same code below.
            SecureLanSettingsStore.ConfigureAccessCode(settings, "123456", DateTime.UtcNow.AddMinutes(5), quickConnect: true);
        });
        // Binds to loopback and approves every pairing and confirmation request, so pairing needs
        // no user input.
        using var server = new SecureLanServer(ownerLan, owner, sharing.GetSharedProjects,
            _ => Task.FromResult(new LanPairingDecision { Approve = true }), _ => Task.FromResult(true)) { ListenAddress = System.Net.IPAddress.Loopback };
        await server.StartAsync();
        var client = new SecureLanClient(guestLan, guest);
        // The beacon is built by hand with the owner's certificate, standing in for discovery over
        // the network, and quick connect pairs the guest using the access code.
        var peer = await client.QuickConnectAsync(new LanDiscoveryBeacon
        {
            DeviceId = owner.DeviceId, DeviceName = "Owner", Address = "127.0.0.1", Port = port,
            CertificateBase64 = Convert.ToBase64String(owner.Certificate.RawData), PairingAvailable = true
        }, "123456");
        // Grants the guest device data, processing and memory access limited to this one project.
        // Without this grant the handlers below would have no project to reach.
        server.DevicePolicies.SaveGrant(guest.DeviceId, new DeviceAccessGrant { DataAccess = true, AllowProcessing = true, MemoryRead = true, MemoryContribute = true, IncludedProjectIds = [project.ProjectId] });

        // The child gets the guest's settings folder, so it connects as the already paired guest.
        // Its replies come back in request order: tools/list, ping, list_projects.
        var run = await RunAppAsync(string.Join('\n', """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Call(2, "central_brain_ping"), Call(3, "list_projects")),
            "--run-remote-mcp-stdio", "--peer-id", owner.DeviceId, "--project-id", project.ProjectId, "--settings-folder", guestFolder);

        var replies = run.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!["result"]!).ToList();
        Assert.Contains(replies[0]["tools"]!.AsArray(), tool => (string?)tool!["name"] == "semantic_search");
        Assert.Contains("Project: Remote Board", (string?)replies[1]["content"]![0]!["text"]);
        Assert.Contains(Blocked, (string?)replies[2]["content"]![0]!["text"]);
        await using var session = await client.ConnectAsync(peer);
        var summary = (await session.ListProjectsAsync()).Single();
        // Invokes a private static handler on `RemoteMcpServer` with the open session first, the
        // given arguments next and a cancellation token last, which runs the licensed remote work
        // directly.
        Task<string> Remote(string handler, params object[] arguments) => (Task<string>)typeof(RemoteMcpServer).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [session, .. arguments, CancellationToken.None])!;
        var files = JsonNode.Parse(await Remote("ListFilesAsync", peer, summary, new JsonObject()))!["files"]!.AsArray().Select(f => (string)f!["path"]!).ToList();
        Assert.Contains("starter", await Remote("ReadFileAsync", summary, new JsonObject { ["path"] = files.First(f => f.EndsWith("sourdough.md")) }));
        Assert.Contains("tiles.txt", await Remote("SearchTextAsync", peer, summary, new JsonObject { ["query"] = "ceramic tiles" }));
        Assert.Contains("sourdough", await Remote("SemanticSearchAsync", summary, new JsonObject { ["query"] = "How do I bake bread with a natural yeast culture?" }));
        Assert.Contains(project.ProjectId, await Remote("CallJobToolAsync", peer, project.ProjectId, "list_devices", new JsonObject()));
        // Passing a request id with the checkpoint lets the recall on the next line find the saved
        // note.
        await Remote("CallMemoryToolAsync", peer, project.ProjectId, "memory_checkpoint", new JsonObject { ["type"] = "decision", ["text"] = "Bake on Saturdays.", ["request_id"] = "bake-note-1" });
        Assert.Contains("Bake on Saturdays.", await Remote("CallMemoryToolAsync", peer, project.ProjectId, "memory_recall", new JsonObject { ["query"] = "bake" }));
    });

    /// <summary>
    /// Builds a tools/call request that names the tool and sends no arguments.
    /// </summary>
    private static string Call(int id, string name) => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = name } }.ToJsonString();

    /// <summary>
    /// Calls a private static handler on `NativeMcpServer` with the project root and arguments, and
    /// returns its text reply.
    /// </summary>
    private static string Tool(string handler, string root, JsonObject arguments)
        => (string)typeof(NativeMcpServer).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [root, arguments])!;

    /// <summary>
    /// A project created and prepared as the app does, its PDF text read by the built program's
    /// own worker mode.
    /// </summary>
    private static async Task<FenviTiaProject> PreparedProjectAsync(string name)
    {
        var registry = Registry();
        // Projects are looked up by name in the shared `Home` registry, so a second request for
        // the same name reloads the project instead of creating a duplicate.
        var existing = registry.ListProjects().FirstOrDefault(item => item.Name == name);
        if (existing is not null) return registry.LoadProject(existing.ProjectFilePath);
        var source = Directory.CreateTempSubdirectory("ftl-cmd-source-").FullName;
        File.WriteAllText(Path.Combine(source, "sourdough.md"), "# Sourdough\nFeed the starter with flour and water, then let the dough rise overnight before baking.");
        File.WriteAllText(Path.Combine(source, "tiles.txt"), "The warehouse inventory lists forty pallets of ceramic tiles.");
        // Builds a one-page PDF (595 by 842 points) with two lines of 11-point Helvetica, so
        // preparation has real extractable text.
        var pdf = new PdfDocumentBuilder();
        var page = pdf.AddPage(595, 842);
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        page.AddText("The quarterly budget review shows marketing spending rose by twelve percent this year,", 11, new PdfPoint(40, 780), font);
        page.AddText("while travel costs fell and the finance team kept the remaining departments within their agreed limits.", 11, new PdfPoint(40, 758), font);
        File.WriteAllBytes(Path.Combine(source, "budget.pdf"), pdf.Build());
        // Outputs go under `Home/projects`, keeping them beside the registry, and `overwrite:
        // false` is passed when creating.
        var project = registry.CreateProject(new ProjectCreateRequest { Name = name, SourceFolder = source, OutputRootFolder = Path.Combine(Home, "projects") }, overwrite: false);
        // PDF text is pulled out by the built program's worker mode rather than in the test
        // process.
        PdfTextExtraction.WorkerHostPath = AppDll;
        var workflow = new FenviTiaWorkflowService(registry);
        var manifest = await workflow.PrepareProjectAsync(project);
        // Chunking and embedding run with an empty dictionary as the second argument.
        await workflow.ChunkAndEmbedProjectAsync(project, new Dictionary<string, string>());
        var budget = manifest.Files.Single(file => file.SourcePath.EndsWith("budget.pdf"));
        // The file's error text is used as the failure message, so a failed extraction shows why.
        Assert.True(budget.Status == "Processed", budget.Error);
        Assert.Contains("quarterly budget", File.ReadAllText(budget.PreparedTextPath));
        // Reloaded from the saved file so callers get the state written by preparation.
        return registry.LoadProject(registry.GetProjectFilePath(project));
    }

    private static async Task<(int Code, string Out, string Err)> RunAppAsync(string input, params string[] args)
    {
        // All three standard streams are redirected. Output is collected, and stdin can deliver
        // requests or be closed empty.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(AppDll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // `HOME` and the XDG folders all point into the test's `Home`, so the child finds the test
        // registry and writes nothing into the real user's folders.
        start.Environment["HOME"] = Home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(input);
        // Closing stdin signals end of input. Modes that read requests then stop, and the others
        // are not left waiting.
        process.StandardInput.Close();
        // Both streams start being read before waiting for exit, so a child that fills a pipe
        // buffer cannot block forever.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // If the child runs past two minutes, the cancelled wait throws and the test fails instead
        // of hanging.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }
}
