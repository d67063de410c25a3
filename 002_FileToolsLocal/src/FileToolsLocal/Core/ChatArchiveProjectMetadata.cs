using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Reads source-project identity and display names from exported chat archives; IDs are capped at
/// 1024 characters and names at 512.
/// </summary>
internal static class ChatArchiveProjectMetadata
{
    internal sealed record CatalogEntry(string Provider, string Id, string Name);
    internal static IEnumerable<CatalogEntry> ReadCatalog(JsonElement root)
    {
        // Accepts either a bare array or an object wrapping the array under "projects"; any other
        // shape yields nothing.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("projects", out var nested)) root = nested;
        if (root.ValueKind != JsonValueKind.Array) yield break;
        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var id = Text(item, "uuid", "id", "project_uuid", "project_id");
            var name = Text(item, "name", "title");
            var provider = Text(item, "provider");
            // An entry with no provider but a "uuid" key is attributed to Claude; other
            // provider-less entries keep an empty provider and only match in single-provider
            // previews.
            if (provider == "" && item.TryGetProperty("uuid", out _)) provider = "Claude";
            // Entries with an empty or oversized ID or name are skipped rather than truncated, so
            // a catalog name never attaches to a clipped ID.
            if (id.Length is 0 or > 1024 || name.Length is 0 or > 512) continue;
            yield return new(provider, id, name);
        }
    }
    /// <summary>
    /// A chat becomes a project member only when exactly one distinct ID is found and nothing
    /// contradicts it; conflicting or partial evidence leaves membership unchanged.
    /// </summary>
    internal static void ReadMembership(JsonElement item, ChatArchiveConversation chat)
    {
        var evidence = new List<(string Id, string Name)>();
        bool standalone = false, invalid = false;
        void Inspect(JsonElement source)
        {
            if (source.ValueKind != JsonValueKind.Object) return;
            foreach (var propertyName in new[] { "project_id", "project_uuid", "project" })
            {
                if (!source.TryGetProperty(propertyName, out var value)) continue;
                // An explicit null project field marks the chat as standalone, which later vetoes
                // project membership even if another field names a project.
                if (value.ValueKind == JsonValueKind.Null) { standalone = true; continue; }
                // A string only counts as an ID under project_id or project_uuid; under "project"
                // it must be an object carrying the ID.
                var id = value.ValueKind == JsonValueKind.String && propertyName != "project" ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Object ? Text(value, "uuid", "id", "project_id", "project_uuid") : "";
                var name = value.ValueKind == JsonValueKind.Object ? Text(value, "name", "title") : Text(source, "project_name", "project_title");
                // One empty or oversized ID poisons the whole chat, so it is neither a project
                // member nor standalone.
                if (id.Length is 0 or > 1024) invalid = true;
                else evidence.Add((id, name.Length is <= 512 ? name : ""));
            }
            // ChatGPT project chats carry their project as a gizmo_id with the "g-p-" prefix;
            // other gizmo IDs are ignored.
            if (chat.Provider == "ChatGPT")
            {
                var gizmo = Text(source, "gizmo_id");
                if (gizmo?.StartsWith("g-p-", StringComparison.Ordinal) == true && gizmo.Length <= 1024)
                    evidence.Add((gizmo, Text(source, "project_name")));
            }
        }
        // Top-level fields and the "metadata" object both contribute, so IDs in either place must
        // agree.
        Inspect(item); if (item.TryGetProperty("metadata", out var metadata)) Inspect(metadata);
        var ids = evidence.Select(e => e.Id).Distinct(StringComparer.Ordinal).ToArray();
        if (!invalid && !standalone && ids.Length == 1)
        {
            chat.ProjectMembership = ChatArchiveMembership.Project;
            chat.SourceProjectId = ids[0];
            var names = evidence.Select(e => e.Name).Where(n => n.Length is > 0 and <= 512).Distinct(StringComparer.Ordinal).ToArray();
            // Conflicting names leave the name empty so the catalog can still fill it in.
            chat.SourceProjectName = names.Length == 1 ? names[0] : "";
        }
        else if (!invalid && standalone && ids.Length == 0) chat.ProjectMembership = ChatArchiveMembership.Standalone;
    }
    internal static void ResolveNames(ChatArchivePreview preview, IEnumerable<CatalogEntry> catalog)
    {
        var entries = catalog.ToArray();
        foreach (var chat in preview.Conversations.Where(c => c.ProjectMembership == ChatArchiveMembership.Project))
        {
            // Catalog entries with no provider only match when the preview is not "Mixed", since
            // the ID alone could collide across providers.
            var names = entries.Where(e => e.Id == chat.SourceProjectId && (e.Provider == chat.Provider || (e.Provider == "" && preview.Provider != "Mixed"))).Select(e => e.Name).Distinct(StringComparer.Ordinal).ToArray();
            // A name already read from the chat itself is never overwritten by the catalog.
            if (chat.SourceProjectName.Length == 0 && names.Length == 1) chat.SourceProjectName = names[0];
        }
    }
    private static string Text(JsonElement item, params string[] names)
    {
        // Blank or whitespace strings count as missing, so the next candidate property is tried.
        foreach (var name in names) if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return value.GetString()!;
        return "";
    }
}
