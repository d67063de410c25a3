using Npgsql;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Sockets;
using System.Text.Json;
namespace FileToolsLocal.Core;

/// <summary>
/// One captured read of inventory data. The snapshot is complete only when
/// there are no diagnostics.
/// </summary>
public sealed class InventorySnapshot
{
    /// <summary>
    /// Defaults to the construction time in UTC unless an initializer sets a capture time.
    /// </summary>
    public DateTime CapturedUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// A snapshot with any diagnostic is treated as partial, even when rows were read.
    /// </summary>
    public bool IsComplete => Diagnostics.Count == 0;
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; } = Array.Empty<IReadOnlyDictionary<string, string>>();
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
