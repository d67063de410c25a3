/*
 * Adds or updates one named MCP server entry in a TOML config file, and only keeps the change if
 * the server passes a launch probe both before and after the write. A process-wide semaphore per
 * full path serializes installs to the same file, and the steps run in a fixed order: read the
 * original bytes, build the desired text, validate and probe it, back it up, confirm the file is
 * unchanged, write, re-read and verify, then probe again. If anything fails after the write
 * starts, the original bytes (and, on Windows, the original access DACL) are put back, unless the
 * file has since changed to something other than what was written.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FileToolsLocal.Core;

public sealed record CodexMcpInstallResult(bool Changed, string BackupPath, string Message);

public sealed class CodexMcpInstaller
{
    /// <summary>
    /// Gates are keyed by full path, compared case-insensitively on Windows, so two spellings of
    /// one file there share a semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(OperatingSystem.IsWindows() ?
        StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// When set, this replaces McpStdioProbe.CheckAsync; the expected ping text and required tools
    /// are not passed to it.
    /// </summary>
    private readonly Func<McpServerDefinition, CancellationToken, Task<McpStdioProbeResult>>? _probe;
    public CodexMcpInstaller(
        Func<McpServerDefinition, CancellationToken, Task<McpStdioProbeResult>>? probe = null) =>
        _probe = probe;

    public async Task<CodexMcpInstallResult> InstallAsync(
        string configPath, McpServerDefinition server, string backupFolder,
        CancellationToken token, string? expectedPingText = null,
        IReadOnlyList<string>? requiredTools = null)
    {
        // The path is normalized before the gate lookup so relative and absolute forms of one file
        // share a gate.
        configPath = Path.GetFullPath(configPath);
        var gate = Gates.GetOrAdd(configPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            // A null original means the file did not exist; the catch block relies on this to
            // delete rather than restore.
            var original = File.Exists(configPath) ? await File.ReadAllBytesAsync(configPath, token) : null;
            var originalAccess = OperatingSystem.IsWindows() && original is not null
                ? PrivateMcpBackupStorage.CaptureAccessDacl(configPath) : null;
            var existing = original is null ? "" : Decode(original);
            var desired = CodexMcpConfig.UpsertServer(existing, server.Name, server.Command, server.Arguments, server.WorkingDirectory);
            CodexMcpConfig.ValidateRequiredTools(desired, server.Name, requiredTools ?? McpStdioProbe.RequiredTools);
            // The probe runs with the environment read back from the desired text, so the server
            // starts as it would from the new config.
            var desiredProbe = server with { Environment = CodexMcpConfig.GetServerEnvironment(desired, server.Name) };
            var probe = await Probe(desiredProbe, token, expectedPingText, requiredTools);
            if (!probe.Success) throw new InvalidOperationException(
                probe.Message + " The desktop MCP configuration was not changed.");
            // When the text is unchanged, nothing is backed up or written, but the saved file is
            // still verified and probed.
            var changed = !string.Equals(existing, desired, StringComparison.Ordinal);
            var backup = "";
            // A backup is only needed when existing bytes will be overwritten; a new file has
            // nothing to save.
            if (changed && original is not null)
            {
                backup = Path.Combine(backupFolder, "chatgpt-mcp-" + Guid.NewGuid().ToString("N") + ".toml");
                await PrivateMcpBackupStorage.WritePrivateBytesAsync(backup, original, token, true);
            }
            // The gate only guards this process, so the file is re-read to catch an edit made
            // elsewhere while probing and backing up.
            if (!Same(original, ReadCurrent(configPath)))
                throw new InvalidOperationException(
                    "The desktop configuration changed during setup. Retry Add; no configuration was replaced.");
            byte[]? after = null;
            var wrote = false;
            try
            {
                if (changed)
                {
                    // The flag is set before the write so that a write failing partway still
                    // triggers the restore.
                    wrote = true;
                    // These bytes stand for what this install wrote; the catch block uses them to
                    // tell its own write apart from someone else's.
                    after = new UTF8Encoding(false).GetBytes(desired);
                    await CodexMcpConfig.UpsertServerFileAsync(configPath, server.Name, server.Command,
                        server.Arguments, server.WorkingDirectory, token);
                }
                var savedBytes = ReadCurrent(configPath)
                    ?? throw new InvalidOperationException("The desktop configuration was not saved.");
                var saved = Decode(savedBytes);
                // Upserting the saved text again must give the same text, which shows the entry on
                // disk matches the requested launch exactly.
                if (!CodexMcpConfig.ContainsServer(saved, server.Name)
                    || CodexMcpConfig.UpsertServer(saved, server.Name, server.Command,
                        server.Arguments, server.WorkingDirectory) != saved)
                    throw new InvalidOperationException(
                        "The desktop configuration did not retain the expected MCP launch.");
                var savedProbe = server with { Environment = CodexMcpConfig.GetServerEnvironment(saved, server.Name) };
                CodexMcpConfig.ValidateRequiredTools(saved, server.Name,
                    requiredTools ?? McpStdioProbe.RequiredTools);
                probe = await Probe(savedProbe, token, expectedPingText, requiredTools);
                if (!probe.Success) throw new InvalidOperationException(probe.Message);
                return new CodexMcpInstallResult(changed, backup, probe.Message);
            }
            catch (Exception failure)
            {
                if (wrote)
                {
                    // The restore runs on its own ten-second token, so it still works when the
                    // caller's token is what caused the failure.
                    using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var current = ReadCurrent(configPath);
                    // If the file now matches neither the original nor this write, another change
                    // landed and is left in place.
                    if (!Same(original, current) && !Same(after, current))
                        throw new InvalidOperationException(
                            "Desktop MCP setup failed, but newer configuration was preserved. The recovery backup is available in Central Brain's MCP backups.",
                            failure);
                    if (!Same(original, current))
                    {
                        if (original is null) File.Delete(configPath);
                        else
                        {
                            // The original is written to a sibling temporary file and moved over
                            // the config in one step, so readers never see a half-written file.
                            var temporary = configPath + ".restore-" + Guid.NewGuid().ToString("N");
                            try
                            {
                                await PrivateMcpBackupStorage.WritePrivateBytesAsync(
                                    temporary, original, cleanup.Token, false);
                                if (OperatingSystem.IsWindows() && originalAccess is not null)
                                    PrivateMcpBackupStorage.RestoreAccessDacl(temporary, originalAccess);
                                File.Move(temporary, configPath, true);
                            }
                            finally { if (File.Exists(temporary)) File.Delete(temporary); }
                        }
                    }
                }
                // Cancellation is rethrown as is, after any restore has already run.
                if (failure is OperationCanceledException) throw;
                throw new InvalidOperationException(
                    "Desktop MCP setup failed" + (wrote ? "; the previous configuration was restored." :
                    " before replacing the configuration.") + " " + failure.Message, failure);
            }
        }
        finally { gate.Release(); }
    }

    private Task<McpStdioProbeResult> Probe(McpServerDefinition server, CancellationToken token, string? expected,
        IReadOnlyList<string>? requiredTools) => _probe is null
            ? McpStdioProbe.CheckAsync(server, token, expected, requiredTools: requiredTools) : _probe(server, token);

    static byte[]? ReadCurrent(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
    /// <summary>
    /// Null equals only null; otherwise the SHA-256 hashes of both byte arrays are compared in
    /// fixed time.
    /// </summary>
    static bool Same(byte[]? a, byte[]? b) => a is null ? b is null : b is not null &&
        CryptographicOperations.FixedTimeEquals(SHA256.HashData(a), SHA256.HashData(b));
    /// <summary>
    /// A byte-order mark is detected and stripped, with UTF-8 as the fallback, so a config saved
    /// with a UTF-8 BOM decodes to the same text as one without.
    /// </summary>
    static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true);
        return reader.ReadToEnd();
    }
}
