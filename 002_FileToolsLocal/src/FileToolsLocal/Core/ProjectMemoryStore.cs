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
