using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>One project memory note.</summary>
public sealed class MemoryNote
{
    /// <summary>UTC timestamp the note was written.</summary>
    public DateTime Utc { get; set; }
    /// <summary>Stable short id.</summary>
    public string Id { get; set; } = "";
    /// <summary>decision | fact | open_question | todo</summary>
    public string Type { get; set; } = "";
    /// <summary>One self-contained sentence.</summary>
    public string Text { get; set; } = "";
    /// <summary>Free tags for grouping/search.</summary>
    public List<string> Tags { get; set; } = new();
    /// <summary>Who wrote it (GPT, Grok, Claude, you).</summary>
    public PortableAttribution Attribution { get; set; }
    /// <summary>Deprecated read-only display mirror; never referenced by searches, resume,
    /// retention, summaries, or rebuilds. Legacy notes may contain historical advisory text.</summary>
    public string Client { get; set; } = "";
    /// <summary>SHA-256 of the canonical outer record envelope.</summary>
    public string Hash { get; set; } = "";
    /// <summary>Optional explicit revision, equal to Id for project-created notes.</summary>
    public string DocumentVersionId { get; set; } = "";
    /// <summary>Optional project-backed reference; never resolved publicly or followed.</summary>
    public List<string> SourceReferences { get; set; } = new();
    /// <summary>Mutable current status: Shared or Private. Acceptance does not record approval.</summary>
    public string Scope { get; set; } = "Shared";
    /// <summary>Lineage conflict metadata; legacy UTC notes are not certified successors.</summary>
    public string SupersedesId { get; set; } = "";
    /// <summary>Immutable bounded display origin; never propagated on acceptance.</summary>
    public string OriginalAuthorship { get; set; } = "";
    /// <summary>Immutable advisory display label from the account-local ledger.</summary>
    public string LegacyClient { get; set; } = "";
    /// <summary>Immutable account-local note identifier for display and marker suppression only.</summary>
    public string LegacyNoteId { get; set; } = "";
    /// <summary>Future local-review metadata; prose tokens do not create these claims.</summary>
    public string ApprovalStatus { get; set; } = "Approval not established";
    /// <summary>Whether the note has been compacted.</summary>
    public bool Compacted { get; set; }
    /// <summary>Immutable pre-v2 UTC used only for startup reconciliation; never rendered as advisory attribution.</summary>
    public DateTime? LegacyUtc { get; set; }
}

/// <summary>
/// Read-only snapshot for resuming a chat: an optional brief plus the notes it does not yet cover.
/// </summary>
public sealed class MemoryResume
{
    /// <summary>The brief (from notes/brief.md if valid), or null if missing/corrupt.</summary>
    public string? Brief { get; set; }
    /// <summary>
    /// Null whenever Brief is null.
    /// </summary>
    public DateTime? BriefUpdatedUtc { get; set; }
    /// <summary>Notes appended after the brief's coverage watermark (the valid `covers` timestamp,
    /// taken as `min(covers, brief updated)`, never the file mtime). 0 when the brief covers the log.</summary>
    public int NotesSinceBrief { get; set; }
    /// <summary>
    /// Counts every note in the log, including those the brief already covers.
    /// </summary>
    public int TotalNotes { get; set; }
    /// <summary>
    /// Subsets of the notes shown to resume work; Text renders them together with the brief.
    /// </summary>
    public IReadOnlyList<MemoryNote> RecentDecisions { get; set; } = Array.Empty<MemoryNote>();
    public IReadOnlyList<MemoryNote> OpenItems { get; set; } = Array.Empty<MemoryNote>();
    /// <summary>Convenience join of the above for display.</summary>
    public string Text { get; set; } = "";
}

/// <summary>
/// Result of one append; when Created is false, Note holds the note that already exists.
/// </summary>
public sealed class MemoryAppendResult
{
    public MemoryNote Note { get; set; }
    /// <summary>False when an identical current note suppressed the append.</summary>
    public bool Created { get; set; }
}

/// <summary>Project memory failure with a stable error code.</summary>
public sealed class ProjectMemoryException : InvalidOperationException
{
    /// <summary>
    /// Stable codes that callers match on; the message prefixes the code, such as "memory_full:
    /// detail".
    /// </summary>
    public const string Disabled = "memory_disabled";
    public const string Full = "memory_full";
    /// <summary>
    /// Code is stored separately so callers need not parse Message.
    /// </summary>
    public ProjectMemoryException(string code, string detail) : base($"{code}: {detail}") => Code = code;
    public string Code { get; }
}

/// <summary>
/// Derives from IOException so callers that handle I/O failures also catch lock contention, which
/// can be retried unlike the disabled or full cases.
/// </summary>
public sealed class ProjectMemoryBusyException : IOException
{
    public const string Busy = "memory_busy";
    public ProjectMemoryBusyException(string detail) : base($"{Busy}: {detail}") { }
    /// <summary>
    /// Always "memory_busy", matching the prefix of the message.
    /// </summary>
    public string Code => Busy;
}

/// <summary>What the writing client reported with a note: scope, session, model and references.</summary>
public sealed class MemoryWriteContext
{
    /// <summary>"Shared" or "Personal" ("Private" is read as Personal).</summary>
    public string Scope { get; set; } = "Shared";
    public string Session { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string Model { get; set; } = "";
    public string ModelProvider { get; set; } = "";
    public string DocumentVersionId { get; set; } = "";
    public string SupersedesId { get; set; } = "";
    public List<string> SourceReferences { get; set; } = new();
}

/// <summary>Where a published note goes: the shared project memory or this device only.</summary>
public enum MemoryScope
{
    Project,
    Personal
}

/// <summary>
/// A project's AI memory. Plain projects keep notes in &lt;project&gt;/memory/notes.jsonl and the
/// brief in memory/brief.md; enabled portable projects keep them in the signed portable event log.
/// </summary>
public sealed class ProjectMemoryStore
{
    /// <summary>The note types every store and transport accepts.</summary>
    public static readonly IReadOnlyList<string> NoteTypes = new[] { "decision", "fact", "question", "todo", "summary" };
    private const int MaxTextLength = 2000;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly string root;
    private readonly ProjectMemorySettings settings;
    private readonly PortableProjectSettings? portable;
    private readonly PortableProjectIdentity? identity;

    public ProjectMemoryStore(string projectFolder, ProjectMemorySettings settings, PortableProjectSettings? portable = null, PortableProjectIdentity? identity = null)
    {
        root = Path.GetFullPath(projectFolder);
        this.settings = settings ?? new ProjectMemorySettings();
        this.portable = portable?.Enabled == true ? portable : null;
        this.identity = identity;
        Folder = Path.Combine(root, FenviTiaDefaults.MemoryFolderName);
    }

    /// <summary>Opens the store with the settings saved in the project's .lorranor/project.json, or defaults.</summary>
    public static ProjectMemoryStore Open(string projectFolder)
    {
        var path = Path.Combine(projectFolder, FenviTiaDefaults.ProjectFolderName, FenviTiaDefaults.ProjectFileName);
        FenviTiaProject? project = File.Exists(path) ? JsonSerializer.Deserialize<FenviTiaProject>(File.ReadAllText(path), Json) : null;
        return new ProjectMemoryStore(projectFolder, project?.Memory ?? new ProjectMemorySettings(), project?.Portable, null);
    }

    /// <summary>The plain notes log of a project, read for migration into portable personal memory.</summary>
    public static ProjectMemoryStore OpenLegacyForPortableMigration(string projectFolder) => new(projectFolder, new ProjectMemorySettings(), null, null);

    public bool Enabled => settings.Enabled;
    public string Folder { get; }
    public int Count => ReadAll().Count;
    public DateTime? BriefUpdatedUtc => GetBriefUpdatedUtc("Shared");
    private string NotesPath => Path.Combine(Folder, "notes.jsonl");
    private string BriefPath => Path.Combine(Folder, "brief.md");

    public MemoryAppendResult Append(string type, string text, IEnumerable<string>? tags, string client, MemoryWriteContext? context = null)
    {
        if (!Enabled) throw new ProjectMemoryException(ProjectMemoryException.Disabled, "Project memory is turned off for this project. Enable it in the project's Memory settings.");
        context ??= new MemoryWriteContext();
        type = (type ?? "").Trim().ToLowerInvariant();
        if (portable != null) return WithSync(sync => sync.WriteMemory(type, text, tags, client, context, settings.MaxNotes));
        var scope = NormalizeScope(context.Scope);
        var noteTags = (tags ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        if (!NoteTypes.Contains(type)) throw new ArgumentException("Note type must be one of: " + string.Join(", ", NoteTypes) + ".");
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength) throw new ArgumentException("Note text must contain 1.." + MaxTextLength + " characters.");
        if (noteTags.Count > 8 || noteTags.Any(t => t.Length > 40)) throw new ArgumentException("Use at most eight tags of up to 40 characters.");
        using var gate = Lock();
        var notes = ReadAll();
        var normalized = text.Trim();
        // A retry of the same current note in the same scope returns the saved note instead of a copy.
        var existing = notes.FirstOrDefault(n => !n.Compacted && n.Scope == scope && n.Type == type && string.Equals(n.Text.Trim(), normalized, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return new MemoryAppendResult { Note = existing, Created = false };
        if (notes.Count(n => !n.Compacted) >= Math.Max(1, settings.MaxNotes))
            throw new ProjectMemoryException(ProjectMemoryException.Full, "Project memory is full. Save a summary with memory_compact or remove notes in Central Brain.");
        var id = Guid.NewGuid().ToString("N")[..12];
        var note = new MemoryNote
        {
            Utc = DateTime.UtcNow, Id = id, Type = type, Text = normalized, Tags = noteTags, Client = client ?? "", DocumentVersionId = id, Scope = scope,
            SupersedesId = context.SupersedesId ?? "", SourceReferences = context.SourceReferences?.ToList() ?? new(),
            Attribution = new PortableAttribution { Client = client ?? "", ClientVersion = context.ClientVersion ?? "", Model = context.Model ?? "", ModelProvider = context.ModelProvider ?? "", Session = context.Session ?? "", MachineName = Environment.MachineName }
        };
        note.Hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(note))).ToLowerInvariant();
        Directory.CreateDirectory(Folder);
        File.AppendAllText(NotesPath, JsonSerializer.Serialize(note) + "\n");
        return new MemoryAppendResult { Note = note, Created = true };
    }

    /// <summary>Notes matching any query word in text, type or tags; best matches first, then newest.</summary>
    public IReadOnlyList<MemoryNote> Search(string query, int max = 10, string? scope = "Shared")
    {
        var terms = (query ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return ListRecent(max, null, scope);
        return InScope(ReadAll(), scope)
            .Select(n => (Note: n, Score: terms.Count(t => n.Text.Contains(t, StringComparison.OrdinalIgnoreCase) || n.Type == t || n.Tags.Any(tag => tag.Contains(t, StringComparison.OrdinalIgnoreCase)))))
            .Where(p => p.Score > 0).OrderByDescending(p => p.Score).ThenByDescending(p => p.Note.Utc).Take(Math.Max(0, max)).Select(p => p.Note).ToList();
    }

    public IReadOnlyList<MemoryNote> ListRecent(int max = 50, string? type = null, string? scope = "Shared")
        => InScope(ReadAll(), scope).Where(n => type == null || n.Type == type).OrderByDescending(n => n.Utc).Take(Math.Max(0, max)).ToList();

    public string? ReadBrief(string scope = "Shared") => LatestBrief(scope)?.Text;

    public DateTime? GetBriefUpdatedUtc(string scope = "Shared") => LatestBrief(scope)?.Updated;

    /// <summary>Saves the summary as the brief and marks the notes it covers (up to throughUtc) compacted.</summary>
    public int Compact(string summary, DateTime? throughUtc, string client, MemoryWriteContext? context = null)
    {
        if (!Enabled) throw new ProjectMemoryException(ProjectMemoryException.Disabled, "Project memory is turned off for this project.");
        context ??= new MemoryWriteContext();
        if (portable != null) return WithSync(sync => sync.WriteBrief(summary, throughUtc, client, context));
        var scope = NormalizeScope(context.Scope);
        summary = (summary ?? "").Replace("\r\n", "\n").Trim();
        if (summary.Length is < 1 or > 20000) throw new ArgumentException("The summary must contain 1..20000 characters.");
        using var gate = Lock();
        var now = DateTime.UtcNow;
        var covers = throughUtc?.ToUniversalTime() ?? now;
        if (covers > now) covers = now;
        var notes = ReadAll();
        int compacted = 0;
        foreach (var note in notes.Where(n => n.Scope == scope && !n.Compacted && n.Utc <= covers)) { note.Compacted = true; compacted++; }
        Directory.CreateDirectory(Folder);
        WriteReplace(NotesPath, string.Concat(notes.Select(n => JsonSerializer.Serialize(n) + "\n")));
        WriteReplace(BriefPathFor(scope), $"<!-- brief updated={now:O} covers={covers:O} -->\n{summary}\n");
        return compacted;
    }

    /// <summary>The shared brief plus recent decisions and open questions/todos the brief does not cover, cut to maxChars.</summary>
    public MemoryResume BuildResume(int maxChars = 1500)
    {
        var brief = LatestBrief("Shared");
        var notes = ReadAll();
        var shared = notes.Where(n => n.Scope == "Shared").ToList();
        DateTime? watermark = brief == null ? null : brief.Covers < brief.Updated ? brief.Covers : brief.Updated;
        var uncovered = shared.Where(n => !n.Compacted && (watermark == null || n.Utc > watermark)).OrderByDescending(n => n.Utc).ToList();
        var resume = new MemoryResume
        {
            Brief = brief?.Text, BriefUpdatedUtc = brief?.Updated, TotalNotes = notes.Count,
            NotesSinceBrief = watermark == null ? shared.Count : shared.Count(n => n.Utc > watermark),
            RecentDecisions = uncovered.Where(n => n.Type == "decision").Take(5).ToList(),
            OpenItems = uncovered.Where(n => n.Type is "question" or "todo").Take(10).ToList()
        };
        var text = new System.Text.StringBuilder();
        if (resume.Brief != null) text.Append("BRIEF (updated ").Append(resume.BriefUpdatedUtc!.Value.ToString("yyyy-MM-dd HH:mm")).Append(" UTC):\n").Append(resume.Brief.Trim()).Append("\n\n");
        if (resume.RecentDecisions.Count > 0) text.Append("RECENT DECISIONS:\n").Append(string.Concat(resume.RecentDecisions.Select(n => "- " + OneLine(n.Text, 300) + "\n"))).Append('\n');
        if (resume.OpenItems.Count > 0) text.Append("OPEN ITEMS:\n").Append(string.Concat(resume.OpenItems.Select(n => "- " + n.Type + ": " + OneLine(n.Text, 300) + "\n")));
        if (resume.NotesSinceBrief > 0) text.Append($"\n{resume.NotesSinceBrief} note(s) since the brief; use memory_recall for details.");
        resume.Text = OneLineLimit(text.ToString().Trim(), Math.Max(1, maxChars));
        return resume;
    }

    /// <summary>Removes one note from the plain notes log; false when it is not there.</summary>
    public bool Delete(string id)
    {
        if (portable != null) throw new InvalidOperationException("Portable memory is a signed history; notes are compacted, not deleted.");
        using var gate = Lock();
        var notes = ReadAll();
        if (notes.RemoveAll(n => n.Id == id) == 0) return false;
        WriteReplace(NotesPath, string.Concat(notes.Select(n => JsonSerializer.Serialize(n) + "\n")));
        return true;
    }

    /// <summary>Collapses whitespace and control characters to single spaces and cuts to max characters.</summary>
    public static string OneLine(string text, int max)
    {
        var line = System.Text.RegularExpressions.Regex.Replace(new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
        return line.Length <= max ? line : line[..Math.Max(0, max - 1)] + "…";
    }

    private static string OneLineLimit(string text, int max) => text.Length <= max ? text : text[..Math.Max(0, max - 1)] + "…";

    private List<MemoryNote> ReadAll()
    {
        if (portable != null) return WithSync(sync => sync.ReadMemory().ToList());
        if (!File.Exists(NotesPath)) return new List<MemoryNote>();
        var notes = new List<MemoryNote>();
        foreach (var line in File.ReadLines(NotesPath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // A torn or hand-edited line is skipped so one bad record does not hide the rest.
            try { if (JsonSerializer.Deserialize<MemoryNote>(line, Json) is { } note) notes.Add(note); }
            catch (JsonException) { }
        }
        return notes;
    }

    private static IEnumerable<MemoryNote> InScope(IEnumerable<MemoryNote> notes, string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) return notes;
        var wanted = NormalizeScope(scope);
        return notes.Where(n => NormalizeScope(n.Scope) == wanted);
    }

    private Brief? LatestBrief(string scope)
    {
        if (portable != null)
        {
            var e = WithSync(sync => sync.ReadLatestBrief(scope));
            if (e == null) return null;
            var covers = DateTime.TryParse(e.Resource, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var c) ? c.ToUniversalTime() : e.Utc;
            return new Brief(e.Text, e.Utc, covers);
        }
        var path = BriefPathFor(NormalizeScope(scope));
        if (!File.Exists(path)) return null;
        var content = File.ReadAllText(path);
        var match = System.Text.RegularExpressions.Regex.Match(content, @"\A<!-- brief updated=(\S+) covers=(\S+) -->\n");
        // A brief without a valid header is treated as missing rather than guessed from the file time.
        if (!match.Success
            || !DateTime.TryParse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var updated)
            || !DateTime.TryParse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var coversUtc)) return null;
        return new Brief(content[match.Length..].Trim(), updated.ToUniversalTime(), coversUtc.ToUniversalTime());
    }

    private string BriefPathFor(string scope) => scope == "Personal" ? Path.Combine(Folder, "brief.personal.md") : BriefPath;

    private T WithSync<T>(Func<PortableProjectSync, T> action)
    {
        if (identity != null) return action(PortableProjectSync.Open(root, portable!, identity));
        using var own = PortableProjectIdentity.LoadOrCreate();
        return action(PortableProjectSync.Open(root, portable!, own));
    }

    private static string NormalizeScope(string? scope)
        => string.Equals(scope, "Personal", StringComparison.OrdinalIgnoreCase) || string.Equals(scope, "Private", StringComparison.OrdinalIgnoreCase) ? "Personal"
            : string.IsNullOrWhiteSpace(scope) || string.Equals(scope, "Shared", StringComparison.OrdinalIgnoreCase) ? "Shared"
            : throw new ArgumentException("Memory scope must be Shared or Personal.");

    private IDisposable Lock()
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, ".memory.lock");
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
            catch (IOException ex) { throw new ProjectMemoryBusyException("Another writer is updating project memory; retry shortly. " + ex.Message); }
        }
    }

    private static void WriteReplace(string path, string content)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, content); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private sealed record Brief(string Text, DateTime Updated, DateTime Covers);
}
