/*
 * Holds one export destination's settings and status as settable properties: path, enabled,
 * removed and default flags, project scope, last update time, last error and two hash strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace FileToolsLocal.Core;

public sealed class LivingInventoryExportTarget
{
    /// <summary>
    /// Each new instance starts with a fresh GUID in 32-character hex form without hyphens, unless
    /// a caller assigns one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public bool Enabled { get; set; }
    public bool IsRemoved { get; set; } = false;
    public bool IsDefaultTarget { get; set; } = false;
    /// <summary>
    /// This is the only string property with no initializer, so it starts as null while the others
    /// start as empty strings.
    /// </summary>
    public string ScopeProjectId { get; set; }
    public DateTime? LastUpdatedUtc { get; set; }
    public bool StoppedForExternalChange { get; set; } = false;
    public string LastError { get; set; } = "";
    public string LastWrittenHash { get; set; } = "";
    public string LastSnapshotHash { get; set; } = "";
}
