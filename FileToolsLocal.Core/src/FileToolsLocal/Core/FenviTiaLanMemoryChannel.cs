/*
 * Data shapes for a LAN memory exchange: a request carrying either a query or a note to store, a
 * per-project capability record, the outcome of a checkpoint write, and an exception that carries
 * a code alongside its message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

public sealed class LanMemoryRequest
{
    public string RequestId { get; set; } = "";
    public string? ExpectedOwnerEpoch { get; set; }
    public string Query { get; set; } = "";
    /// <summary>
    /// These defaults apply when a request leaves the fields unset: 12 results and a note type of
    /// fact.
    /// </summary>
    public int MaxResults { get; set; } = 12;
    public string Type { get; set; } = "fact";
    public string Text { get; set; } = "";
    public System.Collections.Generic.List<string> Tags { get; set; } = new();
}

public sealed class LanMemoryProjectCapability
{
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public string OwnerEpoch { get; set; } = "";
    public bool CanReadMemory { get; set; }
    public bool CanContributeMemory { get; set; }
}

public sealed class LanMemoryCheckpointResult
{
    public bool Created { get; set; }
    public bool Replayed { get; set; }
    public string NoteId { get; set; } = "";
    public string AuthenticatedDeviceId { get; set; } = "";
    public string Scope { get; set; } = "Shared";
}

public sealed class RemoteMemoryException : InvalidOperationException
{
    /// <summary>
    /// The code is kept apart from the message so callers can branch on it. Deriving from
    /// InvalidOperationException lets handlers of that type catch it too.
    /// </summary>
    public RemoteMemoryException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
