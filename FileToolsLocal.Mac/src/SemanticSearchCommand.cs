/*
 * Runs a semantic search over a prepared project folder and prints the results as indented JSON.
 * RunAsync parses --root, --query and --top-k, checks the license, then calls SearchAsJsonAsync.
 * That method opens a search session, turns each result into a JSON object with a relative source
 * label, and adds the index status. For roots protected for redaction, everything except match
 * text goes through the sanitizer. The exit codes are 0 for results, 2 when unlicensed, and 1 for
 * any exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class SemanticSearchCommand
{
    public const string CommandSwitch = "--semantic-search";

    /// <summary>
    /// This switch, unlike the scheduled-workflow one, is matched ignoring case.
    /// </summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && string.Equals(args[0], CommandSwitch, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            var root = RequiredArgument(args, "--root");
            var query = RequiredArgument(args, "--query");
            var topK = ParseTopK(OptionalArgument(args, "--top-k", "6"));
            var license = await LicenseGate.CheckAsync(CancellationToken.None).ConfigureAwait(false);
            if (!license.Licensed)
            {
                var message = LicenseGate.BlockedMessage(license);
                // An unlicensed run still writes a parseable JSON error to standard output, and
                // the plain message also goes to standard error.
                await Console.Out.WriteLineAsync(new System.Text.Json.Nodes.JsonObject
                {
                    ["error"] = message,
                    ["licensed"] = false,
                    ["license_source"] = license.Source
                }.ToJsonString());
                await Console.Error.WriteLineAsync(message);
                return 2;
            }

            var json = await SearchAsJsonAsync(root, query, topK, CancellationToken.None).ConfigureAwait(false);
            await Console.Out.WriteLineAsync(json);
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
    }

    public static async Task<string> SearchAsJsonAsync(string root, string query, int topK, CancellationToken cancellationToken)
    {
        // The root is made absolute with any trailing separator removed, so "/p/" becomes "/p"
        // before relative source paths are computed against it.
        var resolvedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(resolvedRoot))
        {
            throw new DirectoryNotFoundException($"Configured project root does not exist: {resolvedRoot}");
        }

        if (string.IsNullOrWhiteSpace(query))
            throw new ArgumentException("query is required.", nameof(query));

        // For portable projects a local lock is held during the search. The lock and the session
        // are both released when the method returns.
        using var portableLease = NativeMcpServer.IsPortableProject(resolvedRoot) ? FileToolsLocal.Core.PortableProjectLocalLock.Acquire(resolvedRoot, cancellationToken) : null;
        using var session = await FileToolsLocal.Core.ProjectSemanticSearchSession.CreateAsync(resolvedRoot, cancellationToken).ConfigureAwait(false);
        // The trimmed query is used both for the search and for the echoed "query" field.
        var results = await session.SearchAsync(query.Trim(), topK, cancellationToken).ConfigureAwait(false);

        var matches = new JsonArray();
        foreach (var result in results)
        {
            matches.Add(new JsonObject
            {
                ["rank"] = result.Rank,
                ["score"] = Math.Round(result.Score, 6),
                ["source"] = SafeSourceLabel(resolvedRoot, result),
                ["original_source_path"] = result.OriginalSourcePath,
                ["original_source_relative_path"] = result.OriginalSourceRelativePath,
                ["source_link"] = result.SourceLink,
                ["file_name"] = result.FileName,
                ["page"] = result.Page,
                ["chunk_index"] = result.ChunkIndex,
                ["text"] = result.Text
            });
        }

        var payload = new JsonObject
        {
            ["query"] = query.Trim(),
            ["provider"] = session.ProviderName,
            ["index_status"] = session.IndexStatus.State,
            ["index_may_be_stale"] = session.IndexStatus.MayBeStale,
            ["pending_index_changes"] = session.IndexStatus.PendingChanges,
            ["failed_index_changes"] = session.IndexStatus.FailedChanges,
            ["last_successful_index_utc"] = session.IndexStatus.LastSuccessfulIndexUtc,
            ["matches"] = matches
        };
        // At this point the JSON is complete; the steps below run only for protected roots.
        var json = payload.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Before sanitizing, each match's text is saved and blanked so that the text never goes
        // through SanitizeText. The saved texts are then put back by index, which relies on the
        // sanitized JSON keeping the same matches in the same order.
        if (!FileToolsLocal.Core.LocalRedactionVisibility.IsProtected(resolvedRoot)) return json;
        var node = JsonNode.Parse(json)!.AsObject();
        var text = new List<string>();
        foreach (var match in node["matches"]!.AsArray())
        {
            // A missing or null text is saved as an empty string.
            text.Add(match!["text"]?.GetValue<string>() ?? "");
            match["text"] = "";
        }
        var redacted = JsonNode.Parse(FileToolsLocal.Core.LocalRedactionVisibility.SanitizeText(resolvedRoot, node.ToJsonString()))!.AsObject();
        for (var i = 0; i < text.Count; i++) redacted["matches"]![i]!["text"] = text[i];
        return redacted.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns the source path relative to the root only when it lies inside the root, so root "/p"
    /// with source "/p/docs/a.pdf" gives "docs/a.pdf". A source "/q/a.pdf" gives "../q/a.pdf",
    /// which is rejected, as is a fully qualified relative result such as one on another drive. In
    /// those cases the label falls back to the file name, then to a fixed label.
    /// </summary>
    private static string SafeSourceLabel(string root, FileToolsLocal.Core.LocalSearchResult result)
    {
        var sourcePath = result.SourcePath ?? "";
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            try
            {
                var absolute = Path.GetFullPath(sourcePath);
                var relative = Path.GetRelativePath(root, absolute);
                if (!Path.IsPathFullyQualified(relative) &&
                    relative != ".." &&
                    !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                    !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                {
                    return relative;
                }
            }
            catch
            {
                // A path that cannot be resolved falls back to the file name.
            }
        }

        return string.IsNullOrWhiteSpace(result.FileName) ? "prepared project content" : result.FileName;
    }

    /// <summary>
    /// Text that is not a number gives 6, and numbers are clamped to the range 1 to 20, so 0
    /// becomes 1 and 50 becomes 20.
    /// </summary>
    private static int ParseTopK(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 1, 20)
            : 6;

    private static string RequiredArgument(IReadOnlyList<string> args, string name)
    {
        // A value that is empty or only whitespace counts as missing.
        var value = OptionalArgument(args, name, "");
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"Missing required {name} argument.");
        return value;
    }

    /// <summary>
    /// The scan skips index 0, which holds the command switch, and stops before the last item so
    /// each matched name has a value. Names match ignoring case and the first match wins, so a flag
    /// given as the last argument counts as absent.
    /// </summary>
    private static string OptionalArgument(IReadOnlyList<string> args, string name, string fallback)
    {
        for (var i = 1; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return fallback;
    }
}
