/*
 * Validates the provenance fields of a memory-write request and checks a project's portable
 * configuration before logging a tool call against it. Read turns a JSON argument object into a
 * MemoryWriteContext, using Text for each bounded string. RequireCurrentPortable and Record both
 * load root/.lorranor/project.json, refuse files over 1 MiB and require Portable.Enabled. Record
 * checks that file again while holding the project-local lock, then hands the call to
 * PortableProjectSync.
 */
using FileToolsLocal.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Linq;

namespace FileToolsLocal.Mac;

internal static class PortableMcpContext
{
    /// <summary>Largest project.json read for portable checks: 1 MiB.</summary>
    internal const long MaxProjectBytes=1048576;

    internal static MemoryWriteContext Read(JsonObject input,string connectionId)
    {
        // Scope defaults to shared and matches without regard to case; the context stores only the
        // spellings Personal or Shared.
        string scope=Text(input,"scope",16,"shared");
        if(!scope.Equals("shared",StringComparison.OrdinalIgnoreCase)&&!scope.Equals("personal",StringComparison.OrdinalIgnoreCase))
        {throw new ArgumentException("scope must be shared or personal.");}
        List<string> references=new();
        // A missing or non-array source_references gives an empty list. More than 16 items, or any
        // non-string, blank or over-512-character entry, rejects the whole request. Kept entries
        // are not trimmed.
        if(input["source_references"] is JsonArray array)
        {if(array.Count>16) throw new ArgumentException("At most 16 source references may be recorded.");foreach(JsonNode?node in array)
        {if(node is not JsonValue value||!value.TryGetValue<string>(out string? reference)||string.IsNullOrWhiteSpace(reference)||reference.Length>512) throw new ArgumentException("Source references must be nonempty strings of at most 512 characters.");references.Add(reference);}}
        // Absent, null or blank fields fall back: session_id to the connection id, supersedes_id
        // to an empty string, the others to unknown.
        return new MemoryWriteContext
        {
            Scope=scope.Equals("personal",StringComparison.OrdinalIgnoreCase)?"Personal":"Shared",
            Model=Text(input,"model",120,"unknown"),
            ModelProvider=Text(input,"model_provider",120,"unknown"),
            ClientVersion=Text(input,"client_version",80,"unknown"),
            Session=Text(input,"session_id",128,connectionId),
            SupersedesId=Text(input,"supersedes_id",128,""),
            SourceReferences=references
        };
    }

    internal static FenviTiaProject RequireCurrentPortable(string root)
    {
        string projectPath=Path.Combine(root,".lorranor","project.json");
        if(!File.Exists(projectPath)||new FileInfo(projectPath).Length>1048576)
        {throw new InvalidDataException("Portable project configuration is missing or exceeds its size limit.");}
        FenviTiaProject? project=System.Text.Json.JsonSerializer.Deserialize<FenviTiaProject>(File.ReadAllText(projectPath),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true});
        // Names match case-insensitively; a null result, a missing Portable section or Enabled not
        // true all throw.
        if(project?.Portable?.Enabled!=true){throw new InvalidDataException("Portable project configuration changed; reconnect after restoring it.");}
        return project;
    }

    internal static void Record(string root,string tool,string client,MemoryWriteContext context,bool success,
        PortableProjectIdentity? identity=null,string? expectedDocumentVersion=null,string? expectedSnapshotId=null,
        bool requirePortable=false)
    {
        string projectPath=Path.Combine(root,".lorranor","project.json");
        // With no expected versions, an unlocked first check lets a non-portable project return
        // without taking the lock; requirePortable turns those quiet returns into errors.
        if(expectedDocumentVersion is null&&expectedSnapshotId is null)
        {
            if(!File.Exists(projectPath)){if(requirePortable)throw new InvalidDataException("Portable project configuration is missing.");return;}
            if(new FileInfo(projectPath).Length>1048576)throw new InvalidDataException("Project configuration exceeds its size limit.");
            FenviTiaProject? pre=System.Text.Json.JsonSerializer.Deserialize<FenviTiaProject>(File.ReadAllText(projectPath),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true});
            if(pre?.Portable?.Enabled!=true){if(requirePortable)throw new InvalidDataException("Portable project configuration changed; activity was not recorded.");return;}
        }
        using IDisposable projectLock=PortableProjectLocalLock.Acquire(root);
        // The file is read again under the lock because it may have changed since the unlocked
        // check or the caller's read. When a version was expected or portability required, a file
        // that is now missing or not portable is a retryable conflict.
        if(!File.Exists(projectPath))
        {
            if(expectedDocumentVersion is not null||expectedSnapshotId is not null||requirePortable)
            {throw new InvalidOperationException("The project changed during this read. Retry the request.");}
            return;
        }
        if(new FileInfo(projectPath).Length>1048576){throw new InvalidDataException("Project configuration exceeds its size limit.");}
        FenviTiaProject? project=System.Text.Json.JsonSerializer.Deserialize<FenviTiaProject>(File.ReadAllText(projectPath),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true});
        if(project?.Portable?.Enabled!=true)
        {
            if(expectedDocumentVersion is not null||expectedSnapshotId is not null||requirePortable)
            {throw new InvalidOperationException("The project changed during this read. Retry the request.");}
            return;
        }
        // && binds tighter than ||, so each expectation is tested only when supplied. Example:
        // expected document version v2 against current v3 throws even if the snapshot id matches;
        // any expectation over 128 characters always fails.
        if(expectedDocumentVersion is not null
            &&(expectedDocumentVersion.Length>128||expectedDocumentVersion!=project.Portable.CurrentDocumentVersionId)
            ||expectedSnapshotId is not null&&(expectedSnapshotId.Length>128||expectedSnapshotId!=project.Portable.CurrentSnapshotId))
        {
            throw new InvalidOperationException("The document copy changed during this read. Retry the request to use its current version.");
        }
        // Without a supplied identity, one is loaded or created for this call alone and disposed
        // once recording finishes.
        if(identity is not null)
        {PortableProjectSync.Open(root,project.Portable,identity).RecordCall(tool,client,context,success);}
        else
        {
            using PortableProjectIdentity fresh=PortableProjectIdentity.LoadOrCreate(null);
            PortableProjectSync.Open(root,project.Portable,fresh).RecordCall(tool,client,context,success);
        }
    }

    private static string Text(JsonObject input,string name,int maximum,string fallback)
    {
        // JsonObject's indexer returns null for a missing key and for an explicit JSON null, so
        // both take the fallback.
        if(input[name] is null){return fallback;}
        // A present but nonstring optional argument is malformed input, not omission.
        if(input[name] is not JsonValue value||!value.TryGetValue<string>(out string? text)||text is null)
        {throw new ArgumentException(name+" must be a string.");}
        // Length is tested before trimming, so surrounding spaces count toward the limit; tabs and
        // newlines are control characters and are rejected.
        if(text.Length>maximum||text.Any(char.IsControl))
        {throw new ArgumentException(name+" contains invalid text or exceeds its size limit.");}
        // Example: "  gpt  " becomes "gpt"; "   " becomes the fallback.
        return string.IsNullOrWhiteSpace(text)?fallback:text.Trim();
    }
}

/// <summary>
/// Record equality compares list properties such as ContentPaths by reference, not element by
/// element.
/// </summary>
internal sealed record PortableSharePreview(int FileCount,long TotalBytes,int ExcludedFileCount,
    IReadOnlyList<string> ContentPaths);

internal sealed record PortableImportPreview(string Name,string OwnerId,string OwnerPublicKey,string SnapshotId,
    int FileCount,long TotalBytes,IReadOnlyList<string> ContentPaths,string SearchReadiness);

internal sealed record PortablePersonView(string Id,string Name,string Role,string Status,string IdentityLabel);
