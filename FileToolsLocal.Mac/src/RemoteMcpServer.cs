/*
 * Runs a newline-delimited JSON-RPC 2.0 loop over standard input and output that exposes a fixed
 * set of MCP tools and forwards each tool call to one paired remote device through a
 * SecureLanClient session. RunAsync reads one request per line, answers initialize, ping,
 * tools/list and tools/call, and writes one response line for each request that carries an id. For
 * tools/call, CallToolAsync checks the arguments against the same schema BuildToolsList
 * advertises, checks the license, reloads the paired peer from settings, opens a fresh session and
 * routes the call to a data, job or memory handler. The project ID on the command line is either
 * one fixed project or "*", which makes the schemas and ResolveProjectId require each call to name
 * its project. Tool outcomes are audited through the settings store, and tool failures come back
 * as text results flagged isError, not as JSON-RPC errors.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// Stateless MCP stdio bridge to one paired remote Central Brain.
/// The running GUI supplies already-selected identity and project IDs.
/// It keeps no copy of the project and performs no indexing, deletion, or ZIP work.
/// </summary>
internal static class RemoteMcpServer
{
    /// <summary>
    /// Compared case-insensitively, and only against the first command-line argument.
    /// </summary>
    public const string CommandSwitch = "--run-remote-mcp-stdio";
    /// <summary>
    /// Read at the start of each tools/call, so one CancellationTokenSource bounds the license
    /// check, the connection and the remote work of that call together. When it fires, the
    /// OperationCanceledException becomes the "did not respond in time" message.
    /// </summary>
    internal static TimeSpan ToolTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The client's requested protocolVersion is echoed back only when it matches one of these
    /// exactly (ordinal). Any other value, including a missing one, gets the first entry.
    /// </summary>
    private static readonly string[] SupportedProtocolVersions =
    [
        "2025-11-25",
        "2025-06-18",
        "2025-03-26",
        "2024-11-05",
        "2024-10-07"
    ];
    /// <summary>
    /// Tool payload text is indented for readability. It is still sent as a JSON string value, so
    /// its line breaks are escaped and each response stays on one stdout line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The same switch anywhere other than the first position does not start the bridge.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 0 when standard input reaches end of stream and 1 after an unexpected failure inside
    /// the loop. The argument lookups and identity loading run before the try block, so exceptions
    /// from them leave this method without an audit entry.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        // Selects the entry in KnownPeers that every tool call reconnects to. A missing or blank
        // value throws here.
        var peerId = RequiredArgument(args, "--peer-id");
        // A value of "*" means no fixed project. Each tool call must then name its project_id, and
        // the tools list marks it required.
        var projectId = RequiredArgument(args, "--project-id");
        var configuredProjectName = OptionalArgument(args, "--project-name", "Remote Project");
        // An empty or blank folder is passed to the store as null.
        var settingsFolder = OptionalArgument(args, "--settings-folder", "");
        var store = new SecureLanSettingsStore(
            string.IsNullOrWhiteSpace(settingsFolder) ? null : settingsFolder);

        // The identity is disposed when RunAsync returns, after the loop has finished with the
        // client that uses it.
        using var identity = SecureLanIdentityStore.LoadOrCreate(store);
        var client = new SecureLanClient(store, identity);

        try
        {
            // leaveOpen keeps the process console streams open when these wrappers are disposed.
            // The reader detects a byte order mark, while the writer emits none.
            using var reader = new StreamReader(
                Console.OpenStandardInput(), new UTF8Encoding(false), true, 4096, leaveOpen: true);
            // AutoFlush and a bare "\n" ending make each response leave at once as one complete
            // line, which a line-based client needs before it can read the message.
            using var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 4096, true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };

            // One request per line. ReadLineAsync returns null at end of input, which ends the
            // loop.
            while (await reader.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                JsonNode? parsed;
                try
                {
                    parsed = JsonNode.Parse(line);
                }
                catch (Exception ex)
                {
                    // The error carries a null id, because no id can be read from text that failed
                    // to parse.
                    await WriteMessageAsync(writer, ErrorResponse(null, -32700, $"Parse error: {ex.Message}"));
                    continue;
                }

                // Valid JSON that is not an object, such as an array or a number, gets -32600 with
                // a null id. A batch sent as an array is therefore answered with this error and
                // not processed.
                if (parsed is not JsonObject request)
                {
                    await WriteMessageAsync(writer, ErrorResponse(null, -32600, "Invalid Request: expected a JSON object."));
                    continue;
                }

                // hasId tells an "id": null member, which still gets a reply, apart from a missing
                // id, which marks a notification.
                var hasId = request.ContainsKey("id");
                // The id is copied so it can be attached to a response without being detached from
                // the request; a System.Text.Json node belongs to at most one parent.
                var id = CloneNode(request["id"]);
                // TryGetString turns a missing member into "" and a non-string into false. A
                // missing jsonrpc and a numeric method therefore both land in this branch.
                if (!TryGetString(request["jsonrpc"], out var jsonrpc) || jsonrpc != "2.0"
                    || !TryGetString(request["method"], out var method) || string.IsNullOrWhiteSpace(method))
                {
                    // Invalid messages without an id are notifications and are dropped without a
                    // reply, as JSON-RPC forbids replying to them.
                    if (hasId)
                        await WriteMessageAsync(writer, ErrorResponse(id, -32600, "Invalid Request: expected jsonrpc 2.0 and a string method."));
                    continue;
                }
                // Notifications, and any other message without an id, are consumed without a
                // response, even when the method is unknown.
                if (method.StartsWith("notifications/", StringComparison.Ordinal) || !hasId)
                    continue;
                JsonObject response;
                try
                {
                    // tools/list switches to the global-scope schemas only when the configured
                    // project ID is exactly "*".
                    response = method switch
                    {
                        "initialize" => SuccessResponse(id, InitializeResult(request, configuredProjectName)),
                        "ping" => SuccessResponse(id, new JsonObject()),
                        "tools/list" => SuccessResponse(id, BuildToolsList(projectId == "*")),
                        "tools/call" => SuccessResponse(id,
                                await CallToolAsync(store, client, peerId, projectId, configuredProjectName, request)),
                        _ => ErrorResponse(id, -32601, $"Method not found: {method}")
                    };
                }
                catch (Exception ex)
                {
                    // CallToolAsync turns failures inside its own try into isError tool results.
                    // This path handles exceptions raised outside that handling, such as a
                    // non-string params.name, and replies with -32603 and the exception message.
                    store.Audit("remote_mcp_request_failed", false, peerId, projectId, ex.GetType().Name);
                    response = ErrorResponse(id, -32603, ex.Message);
                }
                await WriteMessageAsync(writer, response);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception type name is audited, and the method returns 1 without writing a
            // response for the line being handled.
            store.Audit("remote_mcp_fatal", false, peerId, projectId, ex.GetType().Name);
            return 1;
        }
    }

    /// <summary>
    /// Builds the initialize result: the negotiated protocol version, a tools capability that
    /// declares the list never changes, usage instructions for the model, and server info whose
    /// title includes the configured project name.
    /// </summary>
    private static JsonObject InitializeResult(JsonObject request, string projectName)
    {
        string requested = "";
        // A missing params object or a non-string protocolVersion leaves requested empty, which
        // falls back to the default version.
        if (request["params"] is JsonObject p)
            TryGetString(p["protocolVersion"], out requested);
        string version = SupportedProtocolVersions.Contains(requested, StringComparer.Ordinal)
            ? requested
            : SupportedProtocolVersions[0];
        return new JsonObject
        {
            ["protocolVersion"] = version,
            ["capabilities"] = new JsonObject
            {
                ["tools"] = new JsonObject { ["listChanged"] = false }
            },
            ["instructions"] = "Use list_devices to discover approved MemoryProjects. For a project selected by the user with CanReadMemory, call memory_recall with that project_id and no query to resume shared context. Do not load memory from unrelated projects or write checkpoints without the user's task calling for it. Personal memory is never remote.",
            ["serverInfo"] = new JsonObject
            {
                ["name"] = "lorranor-central-brain-remote",
                ["version"] = "1.0.0",
                ["title"] = $"LorraNor Central Brain Remote — {projectName}"
            }
        };
    }

    /// <summary>
    /// Builds the advertised tool list; globalScope is true when the connector is not tied to one
    /// project. Example: with a fixed project, read_file requires only path and accepts an optional
    /// project_id; with "*", it requires both path and project_id. ValidateToolArguments rebuilds
    /// this same list to check each call, so changing a schema here also changes which calls are
    /// accepted.
    /// </summary>
    private static JsonObject BuildToolsList(bool globalScope = false)
    {
        var tools = new JsonArray();
        tools.Add(Tool(
            "central_brain_ping",
            "Confirm that the LorraNor Central Brain Remote project is reachable and that access is still allowed.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(),
                ["additionalProperties"] = false
            }));
        tools.Add(Tool(
            "list_files",
            "List files available in the shared remote Central Brain project without copying them.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["subfolder"] = StringProperty("Optional folder under the shared project, such as source or processed."),
                    ["max_files"] = IntegerProperty("Maximum number of files to return.", 1, 500)
                },
                ["additionalProperties"] = false
            }));
        tools.Add(Tool(
            "read_file",
            "Read a permitted text-based file live from the remote project. The owner must allow downloads; the file is not saved locally.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = StringProperty("File path returned by list_files."),
                    ["max_chars"] = IntegerProperty("Maximum characters to return.", 500, 100000)
                },
                ["required"] = new JsonArray("path"),
                ["additionalProperties"] = false
            }));
        tools.Add(Tool(
            "search_text",
            "Search text files on the owner’s Central Brain and return matching previews without copying the project.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["query"] = StringProperty("Text to search for."),
                    ["max_results"] = IntegerProperty("Maximum matches to return.", 1, 100)
                },
                ["required"] = new JsonArray("query"),
                ["additionalProperties"] = false
            }));
        tools.Add(Tool(
            "semantic_search",
            "Search the remote project’s vector collection by meaning. Search executes on the owner’s Central Brain and returns only relevant passages.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["query"] = StringProperty("Question or concept to search for by meaning."),
                    ["top_k"] = IntegerProperty("Maximum semantic matches to return.", 1, 20)
                },
                ["required"] = new JsonArray("query"),
                ["additionalProperties"] = false
            }));
        // Only the five tools added so far get project_id here. list_projects, list_devices and
        // the job and memory tools are added afterwards with their own project_id handling.
        var arrays = tools.OfType<JsonObject>();
        foreach (var tool in arrays)
        {
            // Ping takes no arguments in either scope. In global scope it reports counts across
            // all approved projects instead of describing one project.
            if (tool["name"]?.GetValue<string>() is "central_brain_ping") continue;
            var schema = (JsonObject)tool["inputSchema"]!;
            ((JsonObject)schema["properties"]!)["project_id"] = StringProperty(
                globalScope
                    ? "Required approved project ID from list_projects."
                    : "Optional exact configured project ID; other project IDs are rejected.");
            // Tools that have no required array, such as list_files, get a new one. The assignment
            // expression yields the new array, so the same line can add to it.
            if (globalScope)
                (schema["required"] as JsonArray ?? (JsonArray)(schema["required"] = new JsonArray())).Add("project_id");
        }

        // These discovery tools take no arguments and no project_id, because they describe the
        // whole approved scope.
        tools.Add(Tool(
            "list_projects",
            "List approved project data scopes. For processing scopes call list_devices. New projects appear when the owner approved All my projects.",
            EmptySchema()));
        tools.Add(Tool(
            "list_devices",
            "Read capabilities and processing scopes of this certificate-pinned paired Central Brain.",
            EmptySchema()));
        // ValidateToolArguments checks only that kind is a string. The enum is enforced when
        // CallJobToolAsync parses it into DeviceJobKind.
        var jobProperties = new JsonObject
        {
            ["project_id"] = StringProperty("Approved processing project ID from list_devices."),
            ["request_id"] = StringProperty("Stable unique request ID. Reuse it when retrying the same request."),
            ["kind"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray("PrepareProject", "IndexProject")
            },
            ["expected_owner_epoch"] = StringProperty("Optional processing permission epoch from list_devices."),
            ["deadline_utc"] = StringProperty("Optional ISO-8601 deadline. Work uses retained assets already on the owner.")
        };
        tools.Add(Tool(
            "submit_job",
            "Queue bounded asset preparation or search indexing on the owner. Does not execute arbitrary commands or stage files from this computer.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = jobProperties,
                ["required"] = globalScope
                    ? new JsonArray("project_id", "request_id", "kind")
                    : new JsonArray("request_id", "kind"),
                ["additionalProperties"] = false
            }));
        // Shared by job_status and cancel_job. Neither requires project_id even in global scope,
        // so an omitted filter resolves to "*".
        var optionalJobProperties = new JsonObject
        {
            ["job_id"] = StringProperty("Job ID returned by submit_job. Omit for job_status to list your jobs."),
            ["project_id"] = StringProperty("Optional project filter; fixed-project connectors cannot widen scope.")
        };
        tools.Add(Tool(
            "job_status",
            "Read a job or list this paired requester's authorized jobs and actual worker progress.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = optionalJobProperties,
                ["additionalProperties"] = false
            }));
        // cancel_job gets a deep copy of these properties, because optionalJobProperties is
        // already a child of job_status's schema and a node cannot be attached twice.
        tools.Add(Tool(
            "cancel_job",
            "Request cancellation of your queued or running job. Cancellation is verified by the owner.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = optionalJobProperties.DeepClone(),
                ["required"] = new JsonArray("job_id"),
                ["additionalProperties"] = false
            }));
        // Base properties for both memory tools. Each tool takes its own DeepClone for the same
        // single-parent reason as cancel_job.
        var memoryProperties = new JsonObject
        {
            ["project_id"] = StringProperty("Exact approved memory project ID from list_devices. Fixed-project connectors cannot widen scope."),
            ["expected_owner_epoch"] = StringProperty("Optional memory permission epoch from list_devices.")
        };
        var recallProperties = (JsonObject)memoryProperties.DeepClone();
        recallProperties["query"] = StringProperty("Optional query for shared notes; omit to resume from the shared project brief and recent notes.");
        // The handler clamps this to 1–30 and uses 12 when it is omitted.
        recallProperties["max_results"] = IntegerProperty("Maximum shared notes.", 1, 30);
        tools.Add(Tool(
            "memory_recall",
            "Read shared project memory on the owner, with separate Read project memory permission. Personal memory is never exposed.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = recallProperties,
                ["required"] = globalScope ? new JsonArray("project_id") : new JsonArray(),
                ["additionalProperties"] = false
            }));
        var checkpointProperties = (JsonObject)memoryProperties.DeepClone();
        checkpointProperties["request_id"] = StringProperty("Stable unique 8–128 character ID. Reuse it unchanged when retrying this checkpoint.");
        checkpointProperties["type"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("decision", "fact", "question", "todo", "summary")
        };
        // Length limits stated in descriptions are not checked by ValidateToolArguments, which
        // checks types and the tags array only.
        checkpointProperties["text"] = StringProperty("Shared project note, 1–2000 characters. A contribution records a proposal, not human approval.");
        // tags is the only array-typed property. A matching hard-coded check in
        // ValidateToolArguments enforces its eight-item and 40-character limits.
        checkpointProperties["tags"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string", ["maxLength"] = 40 }, ["maxItems"] = 8 };
        // In fixed scope, memory_checkpoint still requires request_id, type and text; only
        // project_id becomes optional.
        tools.Add(Tool(
            "memory_checkpoint",
            "Append a shared project note with owner-granted memory contribution permission. Cannot replace briefs, compact, delete, approve, or write personal memory. AI memory must be enabled by the owner.",
            new JsonObject
            {
                ["type"] = "object",
                ["properties"] = checkpointProperties,
                ["required"] = globalScope ? new JsonArray("project_id", "request_id", "type", "text") : new JsonArray("request_id", "type", "text"),
                ["additionalProperties"] = false
            }));

        return new JsonObject { ["tools"] = tools };
    }

    /// <summary>
    /// Handles one tools/call and always returns an MCP tool result of text plus isError, so
    /// failures reach the model as readable messages. The steps run in order: validate, check the
    /// license, reload the peer, connect, dispatch, audit. Each call opens and disposes its own
    /// session, and nothing from an earlier call is reused.
    /// </summary>
    private static async Task<JsonObject> CallToolAsync(
        SecureLanSettingsStore store,
        SecureLanClient client,
        string peerId,
        string projectId,
        string configuredProjectName,
        JsonObject request)
    {
        // Missing params yields an empty name, which validation rejects as an unknown tool. A
        // non-string name throws here, before the try, and reaches RunAsync's -32603 path.
        var name = request["params"]?["name"]?.GetValue<string>() ?? "";
        // Missing or non-object arguments become an empty object, so the required-argument check
        // still reports what is missing.
        var arguments = request["params"]?["arguments"] as JsonObject ?? [];
        using var timeout = new CancellationTokenSource(ToolTimeout);
        var token = timeout.Token;
        try
        {
            // Validation runs before the license check, so a malformed call is rejected with its
            // specific message even on an unlicensed install.
            ValidateToolArguments(name, arguments, projectId == "*");
            var license = await LicenseGate.CheckAsync(token);
            // Ping is the only tool allowed without a license, so the client can still confirm
            // reachability and read the license status.
            if (!license.Licensed && !string.Equals(name, "central_brain_ping", StringComparison.Ordinal))
            {
                store.Audit("remote_mcp_tool_blocked_unlicensed", false, peerId, projectId, name);
                return ToolResult(LicenseGate.BlockedMessage(license), true);
            }
            // Settings are reloaded on every call, so a peer removed from KnownPeers fails on the
            // next tool call without a restart.
            var settings = store.Load();
            var peer = settings.KnownPeers.FirstOrDefault(x => x.DeviceId == peerId)
                ?? throw new InvalidOperationException("This remote Central Brain is no longer paired. Open Central Brain > Sharing and connect it again.");

            // The session is disposed when the call ends, on success or failure.
            await using var session = await client.ConnectAsync(peer, token);
            string text;
            // Memory and job tools check permissions against device capabilities. The other tools
            // need the list of accessible data projects, which is fetched once below.
            if (name is "memory_recall" or "memory_checkpoint")
            {
                text = await CallMemoryToolAsync(session, peer, projectId, name, arguments, token);
            }
            else if (name is "list_devices" or "submit_job" or "job_status" or "cancel_job")
            {
                text = await CallJobToolAsync(session, peer, projectId, name, arguments, token);
            }
            else
            {
                // Fetched for every data tool, so a project whose sharing was removed since the
                // last call fails with a clear message.
                var accessible = await session.ListProjectsAsync(token);
                if (name == "list_projects")
                {
                    // A fixed-project connector shows only its own project, even when the owner
                    // shares more.
                    var visible = projectId == "*" ? accessible : accessible.Where(p => p.ProjectId == projectId).ToArray();
                    text = JsonSerializer.Serialize(new { peerId = peer.DeviceId, projects = visible }, JsonOptions);
                }
                else if (name == "central_brain_ping" && projectId == "*")
                {
                    // Capabilities are read here only to count approved scopes. The device ID
                    // check rejects a connection whose remote identity no longer matches the
                    // paired peer.
                    var cap = await session.GetDeviceCapabilitiesAsync(token);
                    if (cap.DeviceId != peer.DeviceId)
                        throw new InvalidOperationException("The paired device identity changed.");
                    text = "LorraNor Central Brain Remote is connected.\n"
                        + $"Owner: {peer.DeviceName}\n"
                        + $"Device ID: {peer.DeviceId}\n"
                        + $"Approved data projects: {accessible.Count}\n"
                        + $"Approved processing projects: {cap.Projects.Count}\n"
                        + $"Approved shared memory projects: {cap.MemoryProjects.Count}\n"
                        + $"Processing supported: {cap.SupportsProcessing}\n"
                        + $"License status: {LicenseGate.ToJson(license)}\n"
                        + "Data and credentials stay on the owner. Call list_projects and list_devices for current approved scope.";
                }
                else
                {
                    // In fixed scope this returns the configured ID. In global scope a missing or
                    // "*" project_id throws.
                    var selectedId = ResolveProjectId(projectId, arguments, required: true);
                    var project = accessible.FirstOrDefault(x => x.ProjectId == selectedId)
                        ?? throw new InvalidOperationException("Access to this remote project was removed or the project is no longer shared.");

                    // Each arm yields a Task, so all branches share one await. Ping completes
                    // immediately with a summary of the selected project.
                    Task<string> textTask = name switch
                    {
                        "central_brain_ping" => Task.FromResult(
                            "LorraNor Central Brain Remote is connected.\n"
                            + $"Owner: {peer.DeviceName}\n"
                            + $"Device ID: {peer.DeviceId}\n"
                            + $"Project: {project.Name}\n"
                            + $"Project ID: {project.ProjectId}\n"
                            + $"Access: {PermissionSummary(project)}\n"
                            + $"License status: {LicenseGate.ToJson(license)}\n"
                            + "Data location: owner’s Central Brain; no project copy is stored here."),
                        "list_files" => ListFilesAsync(session, peer, project, arguments, token),
                        "read_file" => ReadFileAsync(session, project, arguments, token),
                        "search_text" => SearchTextAsync(session, peer, project, arguments, token),
                        "semantic_search" => SemanticSearchAsync(session, project, arguments, token),
                        _ => throw new InvalidOperationException($"Unknown tool: {name}")
                    };

                    text = await textTask;
                }
            }

            // Success is audited with the configured project ID and the tool name; argument values
            // are not recorded.
            store.Audit("remote_mcp_tool_called", true, peerId, projectId, name);
            return ToolResult(text, false);
        }
        catch (Exception ex)
        {
            // FriendlyRemoteError maps timeouts, revoked pairing and network failures to guidance.
            // Other exceptions pass their message through unchanged.
            var message = FriendlyRemoteError(ex, configuredProjectName);
            store.Audit("remote_mcp_tool_failed", false, peerId, projectId, $"{name}; {ex.GetType().Name}");
            return ToolResult(message, true);
        }
    }

    /// <summary>
    /// Checks a call against the schema tools/list would advertise for the same scope. Every
    /// argument key must be a declared property, strings and integers must have those JSON types,
    /// the tags array must hold at most eight strings of at most 40 characters, and each required
    /// key must be present and non-null. Enums, numeric ranges and string lengths are left to the
    /// handlers, which clamp or parse them. Example: {"max_files":"10"} fails with "max_files must
    /// be an integer."
    /// </summary>
    private static void ValidateToolArguments(string name, JsonObject input, bool globalScope)
    {
        var definition = (BuildToolsList(globalScope)["tools"] as JsonArray)!.OfType<JsonObject>()
            .FirstOrDefault(t => t["name"]?.GetValue<string>() == name)
            ?? throw new InvalidOperationException($"Unknown tool: {name}");
        var schema = (JsonObject)definition["inputSchema"]!;
        var properties = (JsonObject)schema["properties"]!;
        foreach (var pair in input)
        {
            // This matches additionalProperties false: an extra key such as "limit" raises
            // "Unknown argument: limit".
            if (properties[pair.Key] is not JsonObject property)
                throw new InvalidOperationException($"Unknown argument: {pair.Key}");
            var expected = property["type"]?.GetValue<string>() ?? "";
            // A JSON null value also fails here, since a null entry is not a JsonValue.
            if (expected == "string" && (pair.Value is not JsonValue value || !value.TryGetValue<string>(out _)))
                throw new InvalidOperationException($"{pair.Key} must be a string.");
            // TryGetValue<int> accepts only numbers that fit in Int32 without a fraction, so 3.5,
            // or a value above int.MaxValue, fails.
            if (expected == "integer" && (pair.Value is not JsonValue intValue || !intValue.TryGetValue<int>(out _)))
                throw new InvalidOperationException($"{pair.Key} must be an integer.");
            if (expected == "array" && (pair.Value is not JsonArray tags || tags.Count > 8 || tags.Any(item =>
                    item is not JsonValue tagValue || !tagValue.TryGetValue<string>(out var text) || text.Length > 40)))
                throw new InvalidOperationException($"{pair.Key} must contain at most eight short string tags.");
        }
        if (schema["required"] is JsonArray required)
            foreach (var item in required)
            {
                var key = item!.GetValue<string>();
                // A required key that is present with a null value counts as missing.
                if (!input.ContainsKey(key) || input[key] is null)
                    throw new InvalidOperationException($"{key} is required.");
            }
    }

    /// <summary>
    /// Picks the project a call acts on. In fixed scope, an empty or matching project_id returns
    /// the configured ID and any other ID throws, so a call can never widen scope. In global scope,
    /// "*" is always refused, and an empty value throws when required and otherwise returns "*".
    /// Example: with configured "*", job_status without project_id returns "*", which ListJobsAsync
    /// then receives as its filter.
    /// </summary>
    private static string ResolveProjectId(string configuredId, JsonObject input, bool required)
    {
        // Whitespace is trimmed, so " p1 " matches "p1". An absent key becomes "".
        var requested = input["project_id"]?.GetValue<string>()?.Trim() ?? "";
        if (configuredId != "*")
        {
            if (requested.Length > 0 && requested != configuredId)
                throw new InvalidOperationException("This MCP connection is restricted to its configured project.");
            return configuredId;
        }
        if (requested == "*" || (required && requested.Length == 0))
            throw new InvalidOperationException("Choose an exact approved project_id from list_projects or list_devices.");
        return requested.Length == 0 ? "*" : requested;
    }

    /// <summary>
    /// Serves list_devices and the three job tools. list_devices returns the owner's capabilities,
    /// filtered in fixed scope to the configured project. The job tools resolve the project and
    /// pass it to the session together with their other inputs.
    /// </summary>
    private static async Task<string> CallJobToolAsync(
        SecureLanClientSession session,
        LanKnownPeer peer,
        string configuredId,
        string name,
        JsonObject input,
        CancellationToken token)
    {
        if (name == "list_devices")
        {
            var cap = await session.GetDeviceCapabilitiesAsync(token);
            // Rejects a connection whose remote device ID differs from the paired peer's, before
            // any capability data is returned.
            if (cap.DeviceId != peer.DeviceId) throw new InvalidOperationException("The paired device identity changed.");
            if (configuredId != "*")
            {
                // Filtering replaces the lists on the returned capability object, so a
                // fixed-project connector cannot see other projects' processing or memory scopes.
                cap.Projects = cap.Projects.Where(p => p.ProjectId == configuredId).ToList();
                cap.MemoryProjects = cap.MemoryProjects.Where(p => p.ProjectId == configuredId).ToList();
            }
            return JsonSerializer.Serialize(new { devices = new[] { cap } }, JsonOptions);
        }

        // Only submit_job needs a concrete project. Status and cancel calls may resolve to "*" in
        // global scope.
        var projectId = ResolveProjectId(configuredId, input, required: name == "submit_job");
        if (name == "submit_job")
        {
            var requestId = input["request_id"]?.GetValue<string>() ?? "";
            // Enum.TryParse also accepts numeric strings and maps them to any integer value;
            // IsDefined rejects values that name no member. The false argument makes name matching
            // case-sensitive, so "indexproject" fails.
            if (!Enum.TryParse<DeviceJobKind>(input["kind"]?.GetValue<string>() ?? "", false, out var kind)
                || !Enum.IsDefined(kind))
                throw new InvalidOperationException("kind must be PrepareProject or IndexProject.");
            DateTime? deadline = null;
            if (input["deadline_utc"] is not null)
            {
                // AssumeUniversal reads a timestamp without an offset as UTC, and
                // AdjustToUniversal converts one with an offset, so an input ending in "+02:00"
                // moves back two hours. The stored value is always UTC.
                if (!DateTime.TryParse(
                        input["deadline_utc"]!.GetValue<string>(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var parsed))
                    throw new InvalidOperationException("deadline_utc must be an ISO-8601 timestamp.");
                deadline = parsed;
            }
            // expected_owner_epoch is passed as given, and as null when it is omitted.
            var job = await session.SubmitJobAsync(new DeviceJobRequest
            {
                RequestId = requestId,
                ProjectId = projectId,
                Kind = kind,
                ExpectedOwnerEpoch = input["expected_owner_epoch"]?.GetValue<string>(),
                DeadlineUtc = deadline
            }, token);
            return JsonSerializer.Serialize(job, JsonOptions);
        }

        var jobId = input["job_id"]?.GetValue<string>() ?? "";
        // job_status without a job_id lists jobs, with the resolved project ID as the filter.
        if (name == "job_status" && string.IsNullOrWhiteSpace(jobId))
            return JsonSerializer.Serialize(await session.ListJobsAsync(projectId, token), JsonOptions);
        // cancel_job's schema already requires job_id, but a blank string passes that check and is
        // caught here.
        if (string.IsNullOrWhiteSpace(jobId))
            throw new InvalidOperationException("job_id is required.");
        // Both calls send the resolved project ID along with the job ID.
        var result = name == "cancel_job"
            ? await session.CancelJobAsync(jobId, projectId, token)
            : await session.GetJobAsync(jobId, projectId, token);
        return JsonSerializer.Serialize(result, JsonOptions);
    }

    /// <summary>
    /// Handles memory_recall and memory_checkpoint. The project must be listed in the owner's
    /// MemoryProjects, and the matching permission flag is checked locally before the request goes
    /// out. One LanMemoryRequest carries the fields of both tools; fields the called tool does not
    /// use keep their defaults.
    /// </summary>
    private static async Task<string> CallMemoryToolAsync(
        SecureLanClientSession session,
        LanKnownPeer peer,
        string configuredId,
        string name,
        JsonObject input,
        CancellationToken token)
    {
        var selected = ResolveProjectId(configuredId, input, required: true);
        // Capabilities are fetched on every memory call, so permission changes on the owner apply
        // to the next call.
        var cap = await session.GetDeviceCapabilitiesAsync(token);
        if (cap.DeviceId != peer.DeviceId) throw new InvalidOperationException("The paired device identity changed.");
        var project = cap.MemoryProjects.FirstOrDefault(p => p.ProjectId == selected)
            ?? throw new InvalidOperationException("This project has no approved remote memory access. Ask its owner to enable the memory permission in Devices & Jobs.");
        // When no epoch is given, the owner's current epoch from capabilities is sent. max_results
        // is clamped to 1–30 with a default of 12, and a missing type defaults to "fact".
        var request = new LanMemoryRequest
        {
            ExpectedOwnerEpoch = input["expected_owner_epoch"]?.GetValue<string>() ?? project.OwnerEpoch,
            Query = input["query"]?.GetValue<string>() ?? "",
            MaxResults = ClampInt(input["max_results"], 1, 30, 12),
            RequestId = input["request_id"]?.GetValue<string>() ?? "",
            Type = input["type"]?.GetValue<string>() ?? "fact",
            Text = input["text"]?.GetValue<string>() ?? "",
            Tags = input["tags"] is JsonArray tags ? tags.Select(tag => tag!.GetValue<string>()).ToList() : []
        };
        if (name == "memory_recall")
        {
            if (!project.CanReadMemory) throw new InvalidOperationException("Read project memory permission is off for this computer.");
            // The recall result is already text and is returned as is. The checkpoint result below
            // is serialized to JSON.
            return await session.RecallMemoryAsync(selected, request, token);
        }
        if (!project.CanContributeMemory) throw new InvalidOperationException("Allow memory contributions permission is off for this computer.");
        var result = await session.CheckpointMemoryAsync(selected, request, token);
        return JsonSerializer.Serialize(result, JsonOptions);
    }

    /// <summary>
    /// Schema for tools that take no arguments. A new object is built on each call because a node
    /// can have only one parent.
    /// </summary>
    private static JsonObject EmptySchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(),
        ["additionalProperties"] = false
    };

    /// <summary>
    /// Lists files in the project, filtered by subfolder and capped at max_files (range 1–500,
    /// default 100). Subfolder matching is case-insensitive and respects folder boundaries:
    /// "source" matches "source" and "source/a.md" but not "sources/a.md". The loop stops once the
    /// cap is reached, so later matches are left out of the result.
    /// </summary>
    private static async Task<string> ListFilesAsync(
        SecureLanClientSession session,
        LanKnownPeer peer,
        LanProjectSummary project,
        JsonObject input,
        CancellationToken token)
    {
        var maxFiles = ClampInt(input["max_files"], 1, 500, 100);
        // Normalizing also rejects ".." segments before any remote call is made.
        var subfolder = NormalizeRemotePath(input["subfolder"]?.GetValue<string>() ?? "");
        var files = await session.ListFilesAsync(project.ProjectId, token);
        var entries = new JsonArray();
        foreach (var file in files)
        {
            // Joins scope and relative path in the same form that read_file resolves and
            // search_text reports.
            var path = RemotePath(file);
            if (string.IsNullOrWhiteSpace(subfolder)
                || path.Equals(subfolder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(subfolder.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
            {
                // The round-trip "o" format with the invariant culture gives an ISO 8601 timestamp
                // that does not depend on local settings.
                entries.Add(new JsonObject
                {
                    ["path"] = path,
                    ["bytes"] = file.Length,
                    ["modified"] = file.ModifiedUtc.ToString("o", CultureInfo.InvariantCulture)
                });
                if (entries.Count >= maxFiles) break;
            }
        }

        // root is a display label built from the device and project names.
        return new JsonObject
        {
            ["root"] = $"remote://{peer.DeviceName}/{project.Name}",
            ["files"] = entries
        }.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Reads one text file live and requires download permission on the project. The path is
    /// normalized, resolved against a fresh file listing to the owner's FileId, and read with
    /// max_chars clamped to 500–100000 (default 25000), so a request for 100 characters is raised
    /// to 500. A truncated read gets a marker appended.
    /// </summary>
    private static async Task<string> ReadFileAsync(
        SecureLanClientSession session,
        LanProjectSummary project,
        JsonObject input,
        CancellationToken token)
    {
        if (!project.AllowIndividualDownloads)
        {
            throw new InvalidOperationException(
                "The owner granted View only access. Ask the owner to change this project to View and download before using read_file.");
        }
        var requestedPath = NormalizeRemotePath(input["path"]?.GetValue<string>() ?? "");
        if (string.IsNullOrWhiteSpace(requestedPath))
            throw new InvalidOperationException("path is required.");
        var maxChars = ClampInt(input["max_chars"], 500, 100000, 25000);
        var files = await session.ListFilesAsync(project.ProjectId, token);
        var entry = ResolveFileEntry(files, requestedPath);
        var result = await session.ReadTextFileAsync(project.ProjectId, entry.FileId, maxChars, token);
        return result.Text + (result.Truncated ? "\n...[truncated]" : "");
    }

    private static LanFileEntry ResolveFileEntry(IReadOnlyList<LanFileEntry> entries, string requestedPath)
    {
        // Remote relative paths are case-sensitive. Preserve that exact behavior first, but accept
        // a case-only match from the shared model and always pass the owner's exact FileId onward.
        var exact = entries.FirstOrDefault(x => string.Equals(RemotePath(x), requestedPath, StringComparison.Ordinal));
        if (exact is not null) return exact;

        // Two matches are enough to tell a unique case-only match from an ambiguous one, so the
        // scan stops there.
        var caseInsensitive = entries
            .Where(x => string.Equals(RemotePath(x), requestedPath, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();
        if (caseInsensitive.Count == 1) return caseInsensitive[0];
        throw new InvalidOperationException(caseInsensitive.Count > 1
            ? "The requested path matches multiple remote files. Call list_files and use the exact returned path."
            : "The requested path is not available in this remote project. Call list_files and use the returned path.");
    }

    /// <summary>
    /// Runs a text search on the owner with max_results clamped to 1–100 (default 25). The query is
    /// trimmed and must not be blank. Each match path is built the same way as RemotePath, so it
    /// can be passed straight to read_file.
    /// </summary>
    private static async Task<string> SearchTextAsync(
        SecureLanClientSession session,
        LanKnownPeer peer,
        LanProjectSummary project,
        JsonObject input,
        CancellationToken token)
    {
        var query = input["query"]?.GetValue<string>()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
            throw new InvalidOperationException("query is required.");
        var maxResults = ClampInt(input["max_results"], 1, 100, 25);
        var results = await session.SearchTextAsync(project.ProjectId, query, maxResults, token);
        return new JsonObject
        {
            ["root"] = $"remote://{peer.DeviceName}/{project.Name}",
            ["query"] = query,
            ["matches"] = new JsonArray(results.Select(x => (JsonNode)new JsonObject
            {
                ["path"] = NormalizeRemotePath($"{x.Scope}/{x.RelativePath}"),
                ["preview"] = x.Snippet
            }).ToArray())
        }.ToJsonString(JsonOptions);
    }


    /// <summary>
    /// Runs a vector query on the owner with top_k clamped to 1–20 (default 6). The fixed fields
    /// mark the results as produced live by the owner, and source and file_name both carry the file
    /// name.
    /// </summary>
    private static async Task<string> SemanticSearchAsync(
        SecureLanClientSession session,
        LanProjectSummary project,
        JsonObject input,
        CancellationToken token)
    {
        var query = input["query"]?.GetValue<string>()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
            throw new InvalidOperationException("query is required.");

        var topK = ClampInt(input["top_k"], 1, 20, 6);
        var results = await session.QueryAsync(project.ProjectId, query, topK, token);
        return new JsonObject
        {
            ["query"] = query,
            ["provider"] = "remote-owner",
            ["index_status"] = "queried-live",
            ["index_may_be_stale"] = false,
            ["matches"] = new JsonArray(results.Select(x => (JsonNode)new JsonObject
            {
                ["rank"] = x.Rank,
                ["score"] = x.Score,
                ["source"] = x.FileName,
                ["text"] = x.Text,
                ["file_name"] = x.FileName,
                ["page"] = x.Page,
                ["chunk_index"] = x.ChunkIndex
            }).ToArray())
        }.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Checks run in order: timeouts first, then a not_paired remote error code, then socket or I/O
    /// failures. OperationCanceledException also covers TaskCanceledException, which derives from
    /// it.
    /// </summary>
    private static string FriendlyRemoteError(Exception ex, string projectName)
    {
        if (ex is OperationCanceledException)
            return "The remote Central Brain did not respond in time. Check that the owner is online and has approved the connection, then retry.";
        if (ex is SecureLanRemoteException { ErrorCode: "not_paired" })
            return $"Access to “{projectName}” was revoked. Open Central Brain > Sharing and request a new private code if access should be restored.";
        if (ex is System.Net.Sockets.SocketException or IOException)
            return "The owner’s Central Brain is unavailable. Both Central Brain background services must be running and reachable on the trusted network.";
        return ex.Message;
    }

    /// <summary>
    /// Full transfer takes precedence: when AllowFullProjectTransfer is true, the result is the
    /// three-part label whatever AllowIndividualDownloads says.
    /// </summary>
    private static string PermissionSummary(LanProjectSummary project) =>
        !project.AllowFullProjectTransfer ? (!project.AllowIndividualDownloads ? "View only" : "View and download")
            : "View, download, and independent copy";

    /// <summary>
    /// Example: scope "source" with relative path "notes\a.md" gives "source/notes/a.md".
    /// </summary>
    private static string RemotePath(LanFileEntry entry) =>
        NormalizeRemotePath($"{entry.Scope}/{entry.RelativePath}");

    /// <summary>
    /// Converts backslashes to slashes, then trims whitespace and edge slashes, so " /source/a.md/
    /// " becomes "source/a.md" and "." becomes empty, meaning the project root. Any ".." segment
    /// throws, so "a/../b" is refused instead of resolved. Null is treated as empty.
    /// </summary>
    private static string NormalizeRemotePath(string value)
    {
        var normalized = (value ?? "").Replace('\\', '/').Trim().Trim('/');
        if (normalized == ".") return "";
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(x => x == ".."))
            throw new InvalidOperationException("Path is outside the shared remote project.");
        return normalized;
    }

    /// <summary>
    /// Wraps a schema with MCP annotations. readOnlyHint is false only for submit_job, cancel_job
    /// and memory_checkpoint, the tools that queue work or add notes on the owner.
    /// </summary>
    private static JsonObject Tool(string name, string description, JsonObject inputSchema) => new()
    {
        ["name"] = name,
        ["description"] = description,
        ["inputSchema"] = inputSchema,
        ["annotations"] = new JsonObject
        {
            ["readOnlyHint"] = name is not "submit_job" and not "cancel_job" and not "memory_checkpoint",
            ["destructiveHint"] = false,
            ["idempotentHint"] = true,
            ["openWorldHint"] = false
        }
    };

    private static JsonObject StringProperty(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description
    };

    /// <summary>
    /// minimum and maximum are advertised to the client; the handlers enforce the range through
    /// ClampInt.
    /// </summary>
    private static JsonObject IntegerProperty(string description, int minimum, int maximum) => new()
    {
        ["type"] = "integer",
        ["description"] = description,
        ["minimum"] = minimum,
        ["maximum"] = maximum
    };

    /// <summary>
    /// Returns fallback when the node is absent or not an integer, and otherwise clamps the value
    /// into range. Example: with range 1–500 and fallback 100, 1000 becomes 500, -3 becomes 1, a
    /// missing value gives 100, and "50" as a string gives 100.
    /// </summary>
    private static int ClampInt(JsonNode? node, int minimum, int maximum, int fallback)
    {
        try { return Math.Clamp(node?.GetValue<int>() ?? fallback, minimum, maximum); }
        catch { return fallback; }
    }

    /// <summary>
    /// An MCP tool result with one text content item. isError lets the client show a failed call
    /// without treating it as a protocol error.
    /// </summary>
    private static JsonObject ToolResult(string text, bool isError) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError
    };

    /// <summary>
    /// The id is cloned again so each response owns its own node. A null id is written as JSON
    /// null.
    /// </summary>
    private static JsonObject SuccessResponse(JsonNode? id, JsonNode result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = CloneNode(id),
        ["result"] = result
    };

    private static JsonObject ErrorResponse(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = CloneNode(id),
        ["error"] = new JsonObject
        {
            ["code"] = code,
            ["message"] = message
        }
    };

    /// <summary>
    /// Round-trips the node through text to produce an unparented copy; null stays null.
    /// </summary>
    private static JsonNode? CloneNode(JsonNode? node) => node is null ? null : JsonNode.Parse(node.ToJsonString());

    /// <summary>
    /// Returns true with "" for a missing or JSON-null node, and true with the text for a string.
    /// Numbers, booleans, arrays and objects return false.
    /// </summary>
    private static bool TryGetString(JsonNode? node, out string value)
    {
        try
        {
            value = node?.GetValue<string>() ?? "";
            return true;
        }
        catch
        {
            value = "";
            return false;
        }
    }

    /// <summary>
    /// ToJsonString uses compact output by default, so each message is exactly one line.
    /// </summary>
    private static async Task WriteMessageAsync(StreamWriter writer, JsonObject message) =>
        await writer.WriteLineAsync(message.ToJsonString());

    /// <summary>
    /// A blank value counts as missing and throws with the argument name.
    /// </summary>
    private static string RequiredArgument(IReadOnlyList<string> args, string name)
    {
        var value = OptionalArgument(args, name, "");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"Missing required {name} argument.");
        return value;
    }

    /// <summary>
    /// Scans from index 1, skipping the command switch, and stops one short of the end so that
    /// args[i + 1] exists; a flag in last position is ignored. Names match case-insensitively, the
    /// first match wins, and its value is trimmed. Example: ["--run-remote-mcp-stdio", "--peer-id",
    /// " p1 "] yields "p1".
    /// </summary>
    private static string OptionalArgument(IReadOnlyList<string> args, string name, string fallback)
    {
        for (var i = 1; i < args.Count - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1].Trim();
        return fallback;
    }
}
