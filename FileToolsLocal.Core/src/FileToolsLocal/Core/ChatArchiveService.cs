/*
 * Plain data classes for chat archive imports: messages grouped into conversations, a preview
 * listing parsed conversations with warnings, and an import result holding per-outcome counters.
 */
using System.IO.Compression;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class ChatArchiveMessage
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime? CreatedUtc { get; set; }
    public string Text { get; set; } = "";
}

public sealed class ChatArchiveConversation
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Provider { get; set; } = "";
    public DateTime? UpdatedUtc { get; set; }
    public string SourceProjectId { get; set; } = "";
    public string SourceProjectName { get; set; } = "";
    public List<ChatArchiveMessage> Messages { get; set; } = new();
    public ChatArchiveMembership ProjectMembership { get; set; }
    /// <summary>
    /// Derived on each read from the current Messages list, so it cannot drift from the list and is
    /// not stored separately.
    /// </summary>
    public int MessageCount => Messages.Count;
}

public sealed class ChatArchivePreview
{
    public string Provider { get; set; } = "";
    public List<ChatArchiveConversation> Conversations { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public sealed class ChatArchiveImportResult
{
    public string TranscriptFolder { get; set; } = "";
    /// <summary>
    /// Added, Updated, Unchanged and SkippedOlder count conversations by outcome, while
    /// MessageCount is a separate total of messages.
    /// </summary>
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int SkippedOlder { get; set; }
    public int MessageCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}
