/*
 * Runs one project-memory operation, named by the second argument, against the folder given by
 * --root, and prints exactly one JSON line to standard output. RunAsync validates the arguments,
 * reads the request object, checks the license, and takes the project lock. Under that lock it
 * recovers any interrupted package update, picks a portable or default memory store, and
 * dispatches to one operation method. The method's result object is merged into an ok=true
 * response. Argument and request-reading failures exit with code 2. License blocks and operation
 * errors still exit with 0, so callers must inspect the "ok" and "error" fields.
 */
namespace FileToolsLocal.Mac;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using FileToolsLocal.Core;

/// <summary>
/// Headless entry point used by coding tools to add to a project's brain and
/// read it back. The JSON request is read from standard input or --input, so
/// note text can safely contain quotes, line breaks, and shell metacharacters.
/// The response is one JSON object written to standard output.
/// </summary>
internal static class MemoryCommand
{
    public const string CommandSwitch = "--memory";

    /// <summary>
    /// Accepted operation names; a missing or empty second argument yields "", which is not listed
    /// and gets the usage error.
    /// </summary>
    private static readonly string[] Ops = new[]
    {
        "checkpoint", "recall", "compact", "resume", "audit", "capabilities"
    };

    /// <summary>
    /// Only the first argument is inspected, so --memory must come before everything else.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    public static async System.Threading.Tasks.Task<int> RunAsync(IReadOnlyList<string> args)
    {
        // Trimmed and lower-cased so " Recall" and "RECALL" both select recall.
        string op = args.Count > 1 ? args[1].Trim().ToLowerInvariant() : "";
        if (Array.IndexOf(Ops, op) < 0)
        {
            return await Fail("invalid_request",
                "Usage: --memory <checkpoint|recall|compact|resume> --root <projectFolder> " +
                "[--input <json>]", 2).ConfigureAwait(false);
        }

        string root = OptionalArgument(args, "--root", "");
        if (string.IsNullOrWhiteSpace(root))
            return await Fail("invalid_request", "Missing required --root argument.", 2).ConfigureAwait(false);

        JsonObject request;
        try
        {
            string inputPath = OptionalArgument(args, "--input", "");
            // With no --input the whole of standard input is read; otherwise the file is decoded
            // as UTF-8.
            string body = string.IsNullOrWhiteSpace(inputPath)
                ? await Console.In.ReadToEndAsync().ConfigureAwait(false)
                : await File.ReadAllTextAsync(inputPath, Encoding.UTF8).ConfigureAwait(false);
            // A blank body becomes an empty object so every field falls back to its default; an
            // array or scalar body throws and is reported as invalid_request with exit code 2.
            request = string.IsNullOrWhiteSpace(body)
                ? new JsonObject()
                : JsonNode.Parse(body) as JsonObject
                  ?? throw new JsonException("The request must be a JSON object.");
        }
        catch (Exception ex)
        {
            return await Fail("invalid_request", "Could not read the JSON request: " + ex.Message, 2).ConfigureAwait(false);
        }

        try
        {
            // An unlicensed result returns exit code 0 with error "unlicensed", not 2.
            if (LicenseGate.IsRequired)
            {
                var license = await LicenseGate.CheckAsync(CancellationToken.None).ConfigureAwait(false);
                if (!license.Licensed)
                    return await Fail("unlicensed", LicenseGate.BlockedMessage(license), 0).ConfigureAwait(false);
            }

            // Removing a trailing separator makes "proj/" and "proj" resolve to the same root for
            // locking and storage.
            string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // The using declaration holds the lock until RunAsync returns, so recovery, the
            // operation and the response write all run under it.
            using var localLock = PortableProjectLocalLock.Acquire(fullRoot);
            PortableProjectPackageService.RecoverInterruptedUpdate(fullRoot);
            if (!Directory.Exists(fullRoot))
                return await Fail("root_not_found", "Project root does not exist or is not a directory: " + fullRoot).ConfigureAwait(false);

            // Audit always requires a portable project; other operations do so only when
            // portable_required is literally true. A non-boolean value throws and ends in the
            // generic catch below.
            bool requirePortable = op == "audit" || request["portable_required"]?.GetValue<bool>() == true;
            FenviTiaProject currentPortable = requirePortable ? PortableMcpContext.RequireCurrentPortable(fullRoot) : null;
            // A portable project supplies its own memory settings, falling back to new defaults
            // when it has none.
            var store = currentPortable is not null
                ? new ProjectMemoryStore(fullRoot, currentPortable.Memory ?? new ProjectMemorySettings(), currentPortable.Portable, null)
                : ProjectMemoryStore.Open(fullRoot);
            // Only resume checks Enabled here; the other operations pass the store on unchecked.
            if (op == "resume" && !store.Enabled)
            {
                throw new ProjectMemoryException("memory_disabled",
                    "Project memory is turned off for this project. Enable it in the project's Memory settings.");
            }
            // The discard arm can only be resume, because op was already checked against Ops.
            JsonObject payload = op switch
            {
                "checkpoint" => Checkpoint(store, request),
                "recall" => Recall(store, request),
                "compact" => Compact(store, request),
                "audit" => Audit(fullRoot, request, requirePortable),
                "capabilities" => new JsonObject { ["portableProtocol"] = 1 },
                _ => Resume(store, request)
            };

            var response = new JsonObject { ["ok"] = true };
            // ToList snapshots the entries before the loop mutates payload. Each node is removed
            // before re-adding because a JsonNode may have only one parent. A payload key named
            // "ok" would overwrite the true set above.
            foreach (var item in payload.ToList())
            {
                payload.Remove(item.Key);
                response[item.Key] = item.Value;
            }
            await Console.Out.WriteLineAsync(response.ToJsonString()).ConfigureAwait(false);
            return 0;
        }
        catch (ProjectMemoryException ex)
        {
            return await Fail(ex.Code, ex.Message).ConfigureAwait(false);
        }
        catch (ProjectMemoryBusyException ex)
        {
            return await Fail(ex.Code, ex.Message).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            return await Fail("invalid_request", ex.Message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions include the type name in the message and still exit with 0.
            return await Fail("invalid_request", ex.GetType().Name + ": " + ex.Message).ConfigureAwait(false);
        }
    }

    private static JsonObject Checkpoint(ProjectMemoryStore store, JsonObject request)
    {
        var tags = new List<string>();
        // Only string array items are kept, so ["a", 3, null] yields tags ["a"].
        if (request["tags"] is JsonArray arr)
            foreach (var node in arr)
                if (node is JsonValue v && v.TryGetValue(out string? tag) && tag is not null) tags.Add(tag);

        // Missing type, text or client fields arrive as "", and the write context defaults to the
        // "unknown" client.
        MemoryAppendResult result = store.Append(
            Text(request, "type"), Text(request, "text"), tags, Text(request, "client"),
            PortableMcpContext.Read(request, "unknown"));
        return new JsonObject { ["created"] = result.Created, ["note"] = NoteJson(result.Note) };
    }

    private static JsonObject Audit(string root, JsonObject request, bool requirePortable)
    {
        PortableMcpContext.Record(root, Text(request, "action"), Text(request, "client"),
            PortableMcpContext.Read(request, "unknown"),
            request["success"]?.GetValue<bool>() == true,
            null,
            request.ContainsKey("expectedDocumentVersionId") ? Text(request, "expectedDocumentVersionId") : null,
            request.ContainsKey("expectedSnapshotId") ? Text(request, "expectedSnapshotId") : null,
            requirePortable);
        return new JsonObject { ["recorded"] = true };
    }

    private static JsonObject Recall(ProjectMemoryStore store, JsonObject request)
    {
        string query = Text(request, "query").Trim();
        // Clamped so 0 becomes 1, 100 becomes 50, and a missing field gives 10.
        int max = Math.Clamp(Int(request, "max", 10), 1, 50);
        string scope = PortableMcpContext.Read(request, "unknown").Scope;
        // An empty query lists the most recent notes in the scope instead of searching.
        IReadOnlyList<MemoryNote> matches = query.Length == 0
            ? store.ListRecent(max, null, scope)
            : store.Search(query, max, scope);

        var list = new JsonArray();
        foreach (MemoryNote note in matches)
            list.Add(NoteJson(note));

        return new JsonObject
        {
            ["brief"] = store.ReadBrief(scope),
            ["briefUpdatedUtc"] = Iso(store.GetBriefUpdatedUtc(scope)),
            ["matches"] = list
        };
    }

    private static JsonObject Compact(ProjectMemoryStore store, JsonObject request)
    {
        DateTime? through = null;
        string throughText = Text(request, "throughUtc").Trim();
        if (throughText.Length > 0)
        {
            // A time with no offset is taken as UTC. One with an offset is converted, so
            // 12:00+02:00 becomes 10:00 UTC.
            if (!DateTime.TryParse(throughText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                throw new ArgumentException("throughUtc must be an ISO 8601 date/time.");
            }
            // Left null when throughUtc is empty, and the store decides the cut-off.
            through = parsed;
        }

        MemoryWriteContext context = PortableMcpContext.Read(request, "unknown");
        int compacted = store.Compact(Text(request, "summary"), through, Text(request, "client"), context);
        return new JsonObject
        {
            ["briefUpdatedUtc"] = Iso(store.GetBriefUpdatedUtc(context.Scope)),
            ["notesCompacted"] = compacted
        };
    }

    private static JsonObject Resume(ProjectMemoryStore store, JsonObject request)
    {
        // Default 1500 characters, kept between 200 and 20000. Unlike recall and compact, no scope
        // is passed.
        int max = Math.Clamp(Int(request, "maxChars", 1500), 200, 20000);
        MemoryResume resume = store.BuildResume(max);
        return new JsonObject
        {
            ["text"] = resume.Text,
            ["notesSinceBrief"] = resume.NotesSinceBrief,
            ["totalNotes"] = resume.TotalNotes,
            ["briefUpdatedUtc"] = Iso(resume.BriefUpdatedUtc)
        };
    }

    private static JsonObject NoteJson(MemoryNote note)
    {
        var tags = new JsonArray();
        // Null tags serialize as an empty array rather than JSON null.
        foreach (string tag in note.Tags ?? new List<string>())
            tags.Add(tag);
        return new JsonObject
        {
            ["id"] = note.Id,
            ["utc"] = Iso(note.Utc),
            ["type"] = note.Type,
            ["text"] = note.Text,
            ["tags"] = tags,
            ["client"] = note.Client,
            ["scope"] = note.Scope,
            ["documentVersionId"] = note.DocumentVersionId,
            ["supersedesId"] = note.SupersedesId,
            ["originalAuthorship"] = note.OriginalAuthorship,
            ["approvalStatus"] = note.ApprovalStatus,
            ["legacyUtc"] = Iso(note.LegacyUtc),
            ["legacyClient"] = note.LegacyClient,
            ["legacyNoteId"] = note.LegacyNoteId,
            ["sourceReferences"] = JsonSerializer.SerializeToNode(note.SourceReferences),
            ["attribution"] = JsonSerializer.SerializeToNode(note.Attribution,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
        };
    }

    /// <summary>
    /// SpecifyKind only relabels the value without converting it, so a local time is written as if
    /// it were UTC. Millisecond precision with a Z suffix; null stays a JSON null.
    /// </summary>
    private static string Iso(DateTime? utc) => utc.HasValue
        ? DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
        : null;

    private static string Text(JsonObject request, string name)
    {
        if (request[name] is JsonValue value)
        {
            // Strings are returned as-is; numbers and booleans come back as their JSON text, so 42
            // gives "42" and true gives "true".
            if (value.TryGetValue(out string? text)) return text ?? "";
            return value.ToJsonString();
        }
        // Missing fields, JSON null, objects and arrays all read as "".
        return "";
    }

    private static int Int(JsonObject request, string name, int fallback)
    {
        // Tried in order: integer, then double rounded with Math.Round (2.5 gives 2, 3.5 gives 4),
        // then a numeric string such as "25". Anything else uses the fallback.
        if (request[name] is not JsonValue value) return fallback;
        if (value.TryGetValue(out int i)) return i;
        if (value.TryGetValue(out double d)) return (int)Math.Round(d);
        if (value.TryGetValue(out string? s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            return parsed;
        return fallback;
    }

    private static async System.Threading.Tasks.Task<int> Fail(string code, string message, int exitCode = 0)
    {
        // Errors go to standard output in the same one-line shape as successes, with ok=false.
        var payload = new JsonObject { ["ok"] = false, ["error"] = code, ["message"] = message };
        await Console.Out.WriteLineAsync(payload.ToJsonString()).ConfigureAwait(false);
        return exitCode;
    }

    /// <summary>
    /// Value of <paramref name="name"/> within <paramref name="args"/>, or
    /// <paramref name="fallback"/> when missing.
    /// </summary>
    private static string OptionalArgument(IReadOnlyList<string> args, string name, string fallback)
    {
        // Scanning starts at index 2 to skip the switch and the operation. It stops before the
        // last item, so a name given as the final argument has no value and yields the fallback.
        // The first match wins.
        for (int i = 2; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return fallback;
    }
}
