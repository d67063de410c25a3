/*
 * Edits MCP server entries in a TOML config without rewriting the rest of the text. Tomlyn's
 * parser answers questions about the file. Edits work on the raw text split into lines, so
 * comments, ordering and unrelated keys survive. UpsertServer and RemoveServerFileAsync first
 * parse the input, so invalid TOML throws before any edit. They then find the [mcp_servers.NAME]
 * header with small scanners that skip quoted text and follow multi-line values. Finally they
 * parse the edited text again to check the entry before it is returned or written through
 * WriteAtomicAsync.
 */
using System.Globalization;
using System.Text;
using Tomlyn;
using Tomlyn.Model;

namespace FileToolsLocal.Core;

/// <summary>
/// Reads and edits the ChatGPT Desktop / Codex config.toml. A server is the table
/// [mcp_servers.NAME] with command, args and cwd; its other keys (env, enabled_tools, timeouts)
/// and every other line of the file are kept as written. Reads use Tomlyn's parser; edits are made
/// line by line and the result must parse before it is returned or written.
/// </summary>
public static class CodexMcpConfig
{
    /// <summary>
    /// First key part of every server table; header matching compares it with the unquoted first
    /// part of a header's dotted key.
    /// </summary>
    private const string ServersTable = "mcp_servers";
    /// <summary>
    /// Only these key lines are replaced by UpsertServer; every other line of the table body,
    /// comments and blank lines included, is copied through.
    /// </summary>
    private static readonly string[] LaunchKeys = ["command", "args", "cwd"];

    /// <summary>$CODEX_HOME/config.toml, else ~/.codex/config.toml.</summary>
    public static string DefaultConfigPath
    {
        get
        {
            var codexHome = System.Environment.GetEnvironmentVariable("CODEX_HOME");
            // A relative CODEX_HOME is resolved against the current working directory by
            // GetFullPath.
            if (!string.IsNullOrWhiteSpace(codexHome)) return Path.Combine(Path.GetFullPath(codexHome), "config.toml");
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home)) throw new InvalidOperationException("The user profile folder is unavailable, so the Codex config location is unknown.");
            return Path.Combine(home, ".codex", "config.toml");
        }
    }

    /// <summary>Letters, digits, '-' and '_' only (Codex's server-name rule); other runs become one '-'.</summary>
    public static string NormalizeServerName(string name)
    {
        // Example: "  My Server!! " is trimmed, "My" and "Server" are kept, the space and first
        // '!' each add a '-', and the second '!' adds nothing because the last character is
        // already '-', giving "My-Server-" and then "My-Server".
        var builder = new StringBuilder();
        foreach (var c in (name ?? "").Trim())
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_') builder.Append(c);
            else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
        }
        var normalized = builder.ToString().Trim('-');
        // An input with no ASCII letters, digits, '-' or '_', or one made only of dashes, leaves
        // nothing after the trim and throws.
        return normalized.Length == 0 ? throw new ArgumentException("An MCP server name needs at least one letter or digit.", nameof(name)) : normalized;
    }

    /// <summary>
    /// Produces the same lines as a new UpsertServer section, plus an env sub-table when the
    /// dictionary has entries, always joined with \n and ending in one line break.
    /// </summary>
    public static string BuildServerSection(string name, string command, IReadOnlyList<string> arguments, string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment) =>
        string.Join("\n", SectionLines(name, command, arguments, workingDirectory, environment)) + "\n";

    /// <summary>
    /// Parses the whole text, so invalid TOML throws; a server written inline or with dotted keys
    /// also counts as present.
    /// </summary>
    public static bool ContainsServer(string toml, string name) => GetServer(ReadModel(toml), name) is not null;

    /// <summary>The server's env table as strings, or null when it has none.</summary>
    public static IReadOnlyDictionary<string, string>? GetServerEnvironment(string toml, string name)
    {
        // Null when the server is missing, has no env key, or env is not a table; non-string
        // values are converted with the invariant culture, so env value 8080 comes back as "8080".
        if (GetServer(ReadModel(toml), name)?.TryGetValue("env", out var value) != true || value is not TomlTable env) return null;
        return env.ToDictionary(entry => entry.Key, entry => Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? "", StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws when the saved entry would keep a required tool from the client: a disabled server,
    /// an enabled_tools list without it, or a disabled_tools list with it.
    /// </summary>
    public static void ValidateRequiredTools(string toml, string name, IReadOnlyList<string> requiredTools)
    {
        var server = GetServer(ReadModel(toml), name) ?? throw new InvalidOperationException("The MCP configuration has no entry named " + name + ".");
        // Only an explicit enabled = false blocks; a missing key or a non-boolean value passes.
        if (server.TryGetValue("enabled", out var enabled) && enabled is false)
            throw new InvalidOperationException("The MCP entry " + name + " is disabled in the desktop configuration. Enable it there, then retry.");
        var hidden = new List<string>();
        // An allow list hides every required tool it does not name, ignoring non-string elements:
        // enabled_tools = ["read"] with required read and write hides write.
        if (server.TryGetValue("enabled_tools", out var allowed) && allowed is TomlArray allowList)
            hidden.AddRange(requiredTools.Where(tool => !allowList.OfType<string>().Contains(tool, StringComparer.Ordinal)));
        if (server.TryGetValue("disabled_tools", out var denied) && denied is TomlArray denyList)
            hidden.AddRange(requiredTools.Where(tool => denyList.OfType<string>().Contains(tool, StringComparer.Ordinal)));
        // A tool can be collected twice, missing from enabled_tools and listed in disabled_tools,
        // so Distinct reports it once.
        if (hidden.Count > 0)
            throw new InvalidOperationException("The desktop configuration hides required tools of " + name + ": " +
                string.Join(", ", hidden.Distinct(StringComparer.Ordinal)) + ". Remove them from enabled_tools/disabled_tools, then retry.");
    }

    /// <summary>
    /// Returns the text with the server's command, args and cwd set, directly under its table
    /// header; a missing server is appended. Applying it to its own result changes nothing.
    /// </summary>
    public static string UpsertServer(string existing, string name, string command, IReadOnlyList<string> arguments, string? workingDirectory)
    {
        existing ??= "";
        // Parsing first rejects invalid TOML before any line edit and gives the model used to spot
        // an inline definition below.
        var model = ReadModel(existing);
        // A single CRLF anywhere makes CRLF the separator for both splitting and joining.
        var newline = existing.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = SplitLines(existing, newline);
        // Needs an exact two-part key, so a sub-table such as [mcp_servers.NAME.env] is not taken
        // as the server's header.
        var header = FindHeader(lines, name);
        string result;
        if (header < 0)
        {
            // The server exists in the model but has no header of its own, so it is an inline
            // table or dotted keys, which this line editor does not rewrite.
            if (GetServer(model, name) is not null)
                throw new InvalidDataException("The MCP entry " + name + " is written inline in the Codex config; edit it as a [mcp_servers." + name + "] table first.");
            // An empty file gets the section alone, text ending in a line break gets one blank
            // line before it, and other text gets its last line closed first; "a = 1\n" becomes "a
            // = 1\n\n[mcp_servers.x]...".
            var prefix = existing.Length == 0 ? "" : existing.EndsWith('\n') ? existing + newline : existing + newline + newline;
            result = prefix + string.Join(newline, SectionLines(name, command, arguments, workingDirectory, null)) + newline;
        }
        else
        {
            // The block ends at the next header, which may be the server's own sub-table; that
            // sub-table and everything after it stay untouched.
            var end = NextHeader(lines, header + 1);
            var body = new List<string>();
            // Walks entry by entry, keeping or dropping a key's whole multi-line value together;
            // lines without a key are always kept.
            for (var i = header + 1; i < end; i++)
            {
                var key = KeyOf(lines[i]);
                var last = ValueEnd(lines, i, end);
                if (key is null || !LaunchKeys.Contains(key, StringComparer.Ordinal))
                    for (var j = i; j <= last; j++) body.Add(lines[j]);
                // Jumps to the value's last line so the loop's i++ lands on the next entry.
                i = last;
            }
            // Skip(1) drops the generated header because the existing header line is reused.
            var launch = SectionLines(name, command, arguments, workingDirectory, null).Skip(1);
            // Lines from end onward include the trailing empty element, so the file's final line
            // break survives the join.
            lines = [.. lines.Take(header + 1), .. launch, .. body, .. lines.Skip(end)];
            result = string.Join(newline, lines);
        }
        // Text that no longer parses throws in ReadModel; text that parses but lacks the requested
        // command throws here, so nothing wrong is returned.
        var check = GetServer(ReadModel(result), name);
        if (check is null || !Equals(check["command"], command))
            throw new InvalidDataException("The Codex config could not be updated safely for " + name + ".");
        return result;
    }

    public static async Task UpsertServerFileAsync(string path, string name, string command, IReadOnlyList<string> arguments,
        string? workingDirectory, CancellationToken cancellationToken)
    {
        // A missing file counts as empty, so the first upsert creates a file holding only the new
        // section.
        var existing = File.Exists(path) ? await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false) : "";
        var desired = UpsertServer(existing, name, command, arguments, workingDirectory);
        // Unchanged text is not written, so the file's timestamp and mode stay as they were.
        if (!string.Equals(existing, desired, StringComparison.Ordinal)) await WriteAtomicAsync(path, desired, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the server's table and its sub-tables; false when the file or entry is absent.</summary>
    public static async Task<bool> RemoveServerFileAsync(string path, string name, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        var existing = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        // Parsed only to reject invalid TOML before editing; the model itself is not used.
        ReadModel(existing);
        var newline = existing.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = SplitLines(existing, newline);
        var removed = false;
        for (var i = 0; i < lines.Count;)
        {
            // Matches the server's header and any header beneath it, such as
            // [mcp_servers.NAME.env]; each block runs to the next header of any kind.
            if (HeaderKey(lines[i]) is { } key && key.Count >= 2 && key[0] == ServersTable && key[1] == name)
            {
                var end = NextHeader(lines, i + 1);
                // The empty text after the file's last line break stays; a block at the end of the
                // file takes the blank line that separated it from the one before.
                var atEnd = end == lines.Count;
                // Keeps the empty element after the final line break so the file still ends with
                // one.
                if (atEnd && lines[^1].Length == 0) end--;
                // Example: ["a=1", "", "[mcp_servers.x]", "command = \"c\"", ""] gives i=2, end=4,
                // start=1, leaving ["a=1", ""], which joins to "a=1\n".
                var start = atEnd && i > 0 && string.IsNullOrWhiteSpace(lines[i - 1]) ? i - 1 : i;
                lines.RemoveRange(start, end - start);
                // Recheck the same index, because the line after the removed block now sits there
                // and may be a sub-table of the same server.
                i = start;
                removed = true;
            }
            else i++;
        }
        // No header matched, so nothing is written; a server defined only inline also returns
        // false here.
        if (!removed) return false;
        var result = string.Join(newline, lines);
        // A server still present once its header blocks are gone is defined some other way; throws
        // before anything is written.
        if (GetServer(ReadModel(result), name) is not null)
            throw new InvalidDataException("The MCP entry " + name + " is written inline in the Codex config and could not be removed.");
        await WriteAtomicAsync(path, result, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private static List<string> SectionLines(string name, string command, IReadOnlyList<string> arguments, string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment)
    {
        // Key leaves a name from NormalizeServerName bare and quotes any other, so "my server"
        // becomes mcp_servers."my server".
        var table = ServersTable + "." + Key(name);
        // args is always written on one line, as args = [] when empty.
        List<string> lines = ["[" + table + "]", "command = " + Quote(command), "args = [" + string.Join(", ", arguments.Select(Quote)) + "]"];
        // A blank working directory writes no cwd line, so an upsert without one also drops an
        // existing cwd, since cwd is a launch key.
        if (!string.IsNullOrWhiteSpace(workingDirectory)) lines.Add("cwd = " + Quote(workingDirectory));
        // Only BuildServerSection passes an environment; UpsertServer passes null, so its sections
        // never contain an env table.
        if (environment is { Count: > 0 })
        {
            lines.Add("");
            lines.Add("[" + table + ".env]");
            lines.AddRange(environment.Select(entry => Key(entry.Key) + " = " + Quote(entry.Value)));
        }
        return lines;
    }

    private static TomlTable ReadModel(string toml)
    {
        var document = Toml.Parse(toml ?? "");
        if (document.HasErrors)
            throw new InvalidDataException("The Codex config is not valid TOML: " + string.Join("; ", document.Diagnostics.Select(d => d.ToString()).Take(3)));
        return document.ToModel();
    }

    private static TomlTable? GetServer(TomlTable model, string name) =>
        model.TryGetValue(ServersTable, out var servers) && servers is TomlTable table && table.TryGetValue(name, out var server)
            ? server as TomlTable : null;

    /// <summary>
    /// Empty text gives no lines rather than one empty line; "a\n" gives ["a", ""].
    /// </summary>
    private static List<string> SplitLines(string text, string newline) => text.Length == 0 ? [] : [.. text.Split(newline)];

    private static int FindHeader(List<string> lines, string name)
    {
        for (var i = 0; i < lines.Count; i++)
            if (HeaderKey(lines[i]) is { Count: 2 } key && key[0] == ServersTable && key[1] == name && !lines[i].TrimStart().StartsWith("[[", StringComparison.Ordinal))
                return i;
        return -1;
    }

    private static int NextHeader(List<string> lines, int from)
    {
        for (var i = from; i < lines.Count; i++)
        {
            if (HeaderKey(lines[i]) is not null) return i;
            // Skips over multi-line values, so a continuation line starting with '[', such as a
            // nested array row, is not taken for a header.
            i = ValueEnd(lines, i, lines.Count);
        }
        return lines.Count;
    }

    /// <summary>The dotted key of a [table] or [[array]] header line, unquoted; null for other lines.</summary>
    private static List<string>? HeaderKey(string line)
    {
        var text = line.Trim();
        if (!text.StartsWith('[')) return null;
        // Removes both brackets of an [[array]] header; the first ']' outside quotes then ends the
        // key.
        var inner = text.TrimStart('[');
        var close = ScanOutsideStrings(inner, ']');
        // A line starting with '[' but with no closing ']' outside strings is not a header.
        return close < 0 ? null : SplitKey(inner[..close]);
    }

    /// <summary>The first bare or quoted key of a "key = value" line, or null.</summary>
    private static string? KeyOf(string line)
    {
        var text = line.Trim();
        if (text.Length == 0 || text[0] is '#' or '[') return null;
        var equals = ScanOutsideStrings(text, '=');
        // A dotted key such as env.PATH = ... yields null, so UpsertServer keeps that line and
        // never treats it as a launch key.
        return equals < 0 ? null : SplitKey(text[..equals]) is { Count: 1 } key ? key[0] : null;
    }

    /// <summary>The last line of the value that starts on line i: arrays and inline tables may span lines.</summary>
    private static int ValueEnd(List<string> lines, int i, int end)
    {
        // Counts bracket and brace nesting outside strings and comments across lines: args = [
        // then "a", then ] gives depth 1, 1, 0, so the third line ends the value.
        var depth = 0;
        for (var j = i; j < end; j++)
        {
            // Quote state starts fresh on every line.
            var quote = '\0';
            var text = lines[j];
            for (var k = 0; k < text.Length; k++)
            {
                var c = text[k];
                // Inside double quotes a backslash skips the next character; single-quoted literal
                // strings have no escapes.
                if (quote != '\0') { if (c == '\\' && quote == '"') k++; else if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '#') break;
                else if (c is '[' or '{') depth++;
                else if (c is ']' or '}') depth--;
            }
            if (depth <= 0) return j;
        }
        // Nesting that never closes runs the value to the last line of the range.
        return end - 1;
    }

    /// <summary>
    /// Returns the index of the first target outside a quoted string, or -1; unlike ValueEnd, '#'
    /// does not stop the scan.
    /// </summary>
    private static int ScanOutsideStrings(string text, char target)
    {
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0') { if (c == '\\' && quote == '"') i++; else if (c == quote) quote = '\0'; }
            else if (c is '"' or '\'') quote = c;
            else if (c == target) return i;
        }
        return -1;
    }

    /// <summary>
    /// Splits on dots outside quotes and drops quotes and outside whitespace:
    /// mcp_servers."my.server" gives ["mcp_servers", "my.server"]; in double quotes a backslash
    /// keeps only the following character.
    /// </summary>
    private static List<string> SplitKey(string key)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var quote = '\0';
        for (var i = 0; i < key.Length; i++)
        {
            var c = key[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                else if (c == '\\' && quote == '"' && i + 1 < key.Length) current.Append(key[++i]);
                else current.Append(c);
            }
            else if (c is '"' or '\'') quote = c;
            else if (c == '.') { parts.Add(current.ToString().Trim()); current.Clear(); }
            else if (!char.IsWhiteSpace(c)) current.Append(c);
        }
        parts.Add(current.ToString().Trim());
        return parts;
    }

    /// <summary>
    /// An empty key is written as "".
    /// </summary>
    private static string Key(string key) => key.Length > 0 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? key : Quote(key);

    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (var c in value ?? "")
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (char.IsControl(c)) builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else builder.Append(c);
                    break;
            }
        }
        return builder.Append('"').ToString();
    }

    /// <summary>Writes a sibling temporary file and moves it over the config, keeping the old file's Unix mode.</summary>
    private static async Task WriteAtomicAsync(string path, string text, CancellationToken cancellationToken)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new InvalidOperationException("The Codex config folder could not be determined.");
        // Creates the folder so the first write into a new config folder succeeds.
        Directory.CreateDirectory(folder);
        // The temporary file sits in the same folder so the final move stays on one volume; the
        // random part keeps concurrent writers apart.
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            // On Unix the new file takes the existing config's mode, or owner read/write when
            // there is no config; Windows has no such mode.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = File.Exists(path) ? File.GetUnixFileMode(path) : UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(temporary, options))
            {
                // Written as UTF-8 without a byte-order mark.
                await stream.WriteAsync(new UTF8Encoding(false).GetBytes(text), cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) asks the OS to push the bytes to disk before the move makes them
                // visible.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // The temporary file still exists only when the move did not happen, e.g. after
            // cancellation or a write error.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
