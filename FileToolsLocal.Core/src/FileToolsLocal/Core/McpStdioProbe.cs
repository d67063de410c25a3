/*
 * Launches a local MCP server as a child process and speaks newline-delimited JSON-RPC to it over
 * standard input and output. The check confirms the server starts, agrees on an accepted protocol
 * version, lists the expected tools and answers a ping that names the expected project, and it can
 * run one more tool call afterwards. CheckAsync sends each numbered request through WriteAsync and
 * uses ReadResultAsync to wait for the reply with the same id, while DrainAsync empties standard
 * error in the background. Failures come back as a result with a message, except when the caller's
 * own token is cancelled. CheckMemoryContinuityAsync runs CheckAsync twice, saving a note in one
 * process and recalling it in a second.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FileToolsLocal.Core;

public static class McpStdioProbe
{
    /// <summary>
    /// Default tool names CheckAsync requires when no list is passed; matching is ordinal, so case
    /// must match exactly.
    /// </summary>
    public static readonly string[] RequiredTools = ["central_brain_ping", "list_files", "read_file", "search_text", "semantic_search"];
    /// <summary>
    /// The default set plus the three memory tools, so both continuity sessions fail early if
    /// memory tooling is not listed.
    /// </summary>
    public static readonly string[] LocalProjectTools =
        [
            .. RequiredTools,
            "memory_checkpoint",
            "memory_recall",
            "memory_compact"
        ];

    // Saves one short, distinctive memory in one local MCP session and recalls it in another.
    // This verifies local continuity for the selected project after updates or restarts.
    public static async Task<McpStdioProbeResult> CheckMemoryContinuityAsync(McpServerDefinition server, CancellationToken cancellationToken)
    {
        // This call carries no expected text, so it passes once the tool returns any non-empty
        // text without an error flag.
        var save = await CheckAsync(
            server,
            cancellationToken,
            requiredTools: LocalProjectTools,
            call: new McpProbeToolCall(
                "memory_checkpoint",
                new JsonObject
                {
                    ["type"] = "fact",
                    ["text"] = "Central Brain local continuity diagnostic: a test checkpoint was saved for a fresh-session recall check.",
                    ["tags"] = new JsonArray("continuity-test"),
                    ["scope"] = "shared"
                }));
        // A failed save is returned unchanged, and no recall process is started.
        if (!save.Success) return save;
        // A separate CheckAsync call launches a new server process, so the note can only be found
        // if it outlived the first process; the last argument requires the recalled text to
        // contain the query phrase.
        var recall = await CheckAsync(
            server,
            cancellationToken,
            requiredTools: LocalProjectTools,
            call: new McpProbeToolCall(
                "memory_recall",
                new JsonObject
                {
                    ["query"] = "Central Brain local continuity diagnostic",
                    ["max"] = 5,
                    ["scope"] = "shared"
                },
                "Central Brain local continuity diagnostic"));
        return recall.Success
            ? new(true, "Local memory verified: a short test checkpoint was saved and recalled by a fresh MCP session in this project. Repeated checks reuse the same note while deduplication applies. This does not verify your ChatGPT or Claude connection; run the fresh-chat check in that app next.")
            : recall;
    }

    /// <summary>
    /// The default for expectedPingText is null, and then the ping's reported root folder is
    /// compared with server.ProjectRoot; when a text is given, a plain substring match replaces
    /// that comparison.
    /// </summary>
    public static async Task<McpStdioProbeResult> CheckAsync(
        McpServerDefinition server,
        CancellationToken cancellationToken,
        string? expectedPingText = null,
        TimeSpan? timeout = null,
        IReadOnlyList<string>? requiredTools = null,
        McpProbeToolCall? call = null)
    {
        // The linked source lets the deadline cancel every read and write while still honouring
        // the caller's token; the deadline is 90 seconds when timeout is null.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout ?? TimeSpan.FromSeconds(90));
        using var process = new Process { StartInfo = McpProcessRunner.CreateStartInfo(server.Command, server.Arguments, redirectErrors: true) };
        process.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(server.WorkingDirectory)) process.StartInfo.WorkingDirectory = server.WorkingDirectory;
        if (server.Environment is not null)
            foreach (var entry in server.Environment) process.StartInfo.Environment[entry.Key] = entry.Value;
        // drain stays null if the process never started, which tells the finally block there is no
        // reader to stop.
        Task? drain = null;
        McpStdioProbeResult? result = null;
        try
        {
            try
            {
                // Checked before launch so an already cancelled caller gets
                // OperationCanceledException without any process being started.
                cancellationToken.ThrowIfCancellationRequested();
                if (!process.Start()) throw new InvalidOperationException("The MCP server did not start.");
                // Standard error is read and discarded so a server that writes a lot of it cannot
                // fill the pipe and stall while the probe waits on standard output.
                drain = DrainAsync(process.StandardError, budget.Token);
                await WriteAsync(process, new
                {
                    jsonrpc = "2.0", id = 1, method = "initialize", @params = new
                    {
                        protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "central-brain-connection-check", version = "2.0.0" }
                    }
                }, budget.Token);
                var initialize = await ReadResultAsync(process, 1, budget.Token);
                var version = initialize["protocolVersion"]?.GetValue<string>() ?? "";
                // Any version outside this fixed list fails the check, including a missing one,
                // which is read as an empty string.
                if (version is not ("2024-11-05" or "2025-03-26" or "2025-06-18" or "2025-11-25"))
                    throw new InvalidOperationException("The MCP server selected an unsupported protocol version.");
                if (initialize["capabilities"]?["tools"] is not JsonObject)
                    throw new InvalidOperationException("The MCP server did not advertise tool support.");
                // A notification has no id, so no reply is awaited.
                await WriteAsync(process, new { jsonrpc = "2.0", method = "notifications/initialized" }, budget.Token);

                var tools = new HashSet<string>(StringComparer.Ordinal);
                string? cursor = null; int id = 2;
                // The server's nextCursor is sent back until a page arrives without one; ids run
                // 2, 3, 4 and so on. A 20th page that still carries a cursor fails the check
                // instead of looping forever.
                for (var page = 0; page < 20; page++)
                {
                    await WriteAsync(process, new { jsonrpc = "2.0", id, method = "tools/list", @params = cursor is null ? (object)new { } : new { cursor } }, budget.Token);
                    var list = await ReadResultAsync(process, id++, budget.Token);
                    if (list["tools"] is not JsonArray catalog)
                        throw new InvalidOperationException("The MCP server returned an invalid tool list.");
                    foreach (var item in catalog)
                        if (item?["name"] is JsonValue name && name.TryGetValue<string>(out var value)) tools.Add(value);
                    cursor = list["nextCursor"]?.GetValue<string>();
                    if (string.IsNullOrEmpty(cursor)) break;
                    if (page == 19) throw new InvalidOperationException("The MCP tool list did not finish.");
                }
                // Every missing name is reported together; for example, a server lacking read_file
                // and memory_recall fails with both names listed.
                var missing = (requiredTools ?? RequiredTools).Where(name => !tools.Contains(name)).ToArray();
                if (missing.Length > 0) throw new InvalidOperationException("The MCP server is missing expected tools: " + string.Join(", ", missing));
                await WriteAsync(process, new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name = "central_brain_ping", arguments = new { } } }, budget.Token);
                var ping = await ReadResultAsync(process, id++, budget.Token);
                if (ping["isError"]?.GetValue<bool>() == true) throw new InvalidOperationException("The MCP ping reported a connection or access error.");
                if (ping["content"] is not JsonArray content) throw new InvalidOperationException("The MCP ping did not return a result.");
                // Only items of type text are kept, joined with newlines; other content types are
                // ignored.
                var text = string.Join("\n", content.OfType<JsonObject>().Where(item => item["type"]?.GetValue<string>() == "text").Select(item => item["text"]?.GetValue<string>() ?? ""));
                if (expectedPingText is not null)
                {
                    if (!text.Contains(expectedPingText, StringComparison.Ordinal))
                        throw new InvalidOperationException("The MCP ping did not identify the selected remote project.");
                }
                else
                {
                    // Without an expected text, the ping must contain both the running banner and
                    // a "Root: " marker.
                    var index = text.IndexOf("Root: ", StringComparison.Ordinal);
                    if (!text.Contains("Central Brain MCP server is running.", StringComparison.Ordinal) || index < 0)
                        throw new InvalidOperationException("The MCP ping did not identify a Central Brain project.");
                    // Skips the six characters of "Root: " and keeps only the rest of that line,
                    // so "Root: /work/app\nTools: 5" yields "/work/app".
                    var actual = text[(index + 6)..].Split('\n', '\r')[0].Trim();
                    // Both sides are canonicalized so a linked path and its target count as equal;
                    // letter case is ignored only on Windows.
                    if (!string.Equals(CanonicalPath(actual), CanonicalPath(server.ProjectRoot), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        throw new InvalidOperationException("The MCP server is connected to a different project folder.");
                }
                // The extra call runs in the same session after the ping and takes the next id.
                if (call is not null)
                {
                    await WriteAsync(process, new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name = call.Name, arguments = call.Arguments } }, budget.Token);
                    var recall = await ReadResultAsync(process, id++, budget.Token);
                    var recalled = recall["content"] is JsonArray callContent
                        ? string.Join("\n", callContent.OfType<JsonObject>().Where(item => item["type"]?.GetValue<string>() == "text").Select(item => item["text"]?.GetValue<string>() ?? ""))
                        : "";
                    // The error text is checked for memory_disabled first, then memory_full, and
                    // any other error gets the generic message.
                    if (recall["isError"]?.GetValue<bool>() == true)
                        throw new InvalidOperationException(recalled.Contains("memory_disabled", StringComparison.Ordinal)
                            ? "Project memory is disabled. Enable it in Memory first."
                            : recalled.Contains("memory_full", StringComparison.Ordinal)
                                ? "Active project memory is full. Review and compact it in Memory first."
                                : "The memory tool reported an access or storage error. Check this project's Memory settings and connection permissions.");
                    // && binds tighter than ||, so this fails when the text is blank, or when an
                    // expected text is set and absent.
                    if (string.IsNullOrWhiteSpace(recalled) || call.ExpectedText is not null && !recalled.Contains(call.ExpectedText, StringComparison.Ordinal))
                        throw new InvalidOperationException("The fresh MCP session did not recall the saved continuity checkpoint. Local continuity has not been verified.");
                }
                result = new(true, "The saved MCP launch responds correctly and exposes all required Central Brain tools for the selected project.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the deadline fired: the linked token was cancelled but the
                // caller's was not.
                result = new(false, "The MCP server did not respond before the connection deadline. Retry the connection.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Other exceptions, including those this method throws with its own messages,
                // become failures with the message appended.
                result = new(false, "MCP check failed: " + exception.Message);
            }
            // Every path that gets here has set result, because a cancellation by the caller
            // leaves through the exception instead.
            return result!;
        }
        finally
        {
            // The process is stopped before the drain is awaited, so its standard error can end or
            // be cut off by the cancellation below.
            await McpProcessRunner.StopOwnedProcessAsync(process);
            if (drain != null)
            {
                // Cancelling the budget ends a read still pending; cancellation and IO errors from
                // the drain are swallowed so cleanup never replaces the result.
                budget.Cancel();
                try { await drain; } catch (OperationCanceledException) { } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Reads until end of stream or cancellation, reusing one 4096-character buffer and keeping
    /// nothing.
    /// </summary>
    private static async Task DrainAsync(StreamReader stream, CancellationToken token)
    {
        var buffer = new char[4096];
        while (await stream.ReadAsync(buffer.AsMemory(), token) != 0) { }
    }

    private static async Task WriteAsync(Process process, object message, CancellationToken token)
    {
        // Each message is serialized onto one line, the same framing ReadResultAsync reads back,
        // then flushed so the server sees it at once.
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), token);
        await process.StandardInput.FlushAsync(token);
    }

    private static async Task<JsonObject> ReadResultAsync(Process process, int id, CancellationToken token)
    {
        // At most 100 lines are read per reply; blank lines, notifications and replies with other
        // ids all count toward that limit.
        for (var received = 0; received < 100; received++)
        {
            var line = await process.StandardOutput.ReadLineAsync(token) ?? throw new InvalidOperationException("The MCP server exited before responding.");
            // A single line longer than 1,048,576 characters fails the check.
            if (line.Length > 1024 * 1024) throw new InvalidOperationException("The MCP response exceeded the connection-check limit.");
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (JsonNode.Parse(line) is not JsonObject message) throw new InvalidOperationException("The MCP server wrote invalid protocol data.");
            // A server request carries both a method and an id, so it is answered with the
            // JSON-RPC method-not-found code, echoing its id, and the server is not left waiting.
            // A method without an id is a notification and is simply skipped.
            if (message["method"] is JsonValue && message["id"] is not null)
            {
                await WriteAsync(process, new { jsonrpc = "2.0", id = message["id"]!.DeepClone(), error = new { code = -32601, message = "This connection check does not support client requests." } }, token);
                continue;
            }
            // Only an integer id equal to the request's id matches; a string id is treated as
            // unrelated.
            if (message["id"] is JsonValue responseId && responseId.TryGetValue<int>(out var value) && value == id)
            {
                if (message["error"] is not null) throw new InvalidOperationException("The MCP server rejected the connection-check request.");
                return message["result"] as JsonObject ?? throw new InvalidOperationException("The MCP server returned an invalid response.");
            }
        }
        throw new InvalidOperationException("The MCP server did not return the expected response.");
    }

    /// <summary>
    /// Walks from the root, appending one segment at a time; when a directory is a link, the path
    /// so far becomes the canonical form of its final target and later segments are appended to
    /// that. If /a/link points to /b, then /a/link/c yields /b/c. The trailing separator is removed
    /// so equal folders compare equal.
    /// </summary>
    private static string CanonicalPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            var info = new DirectoryInfo(current);
            // ResolveLinkTarget(true) follows a chain of links to the last target, and the
            // recursion also resolves links among that target's parents.
            if (info.Exists && info.LinkTarget is not null) current = CanonicalPath(info.ResolveLinkTarget(true)!.FullName);
        }
        return Path.TrimEndingDirectorySeparator(current);
    }
}
