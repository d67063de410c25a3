/*
 * Gives the Mac app process and config helpers for connectors: it accepts only an installed
 * `LorraNor.FenviTia.exe` path, backs up and restores config files, checks whether JSON output
 * describes a structured MCP entry, and runs child processes with captured output and a timeout.
 * RunProcessCaptureAsync gets its launch settings from CreateProcessStartInfo, which routes
 * Windows `.cmd` and `.bat` files through `cmd` using BuildBatchCommand and QuoteForCommandShell
 * and passes every other argument list directly. BackupConfigFileAsync returns a path, either a
 * copy of the config or a marker file, that RestoreConfigFromBackupAsync can later take as its
 * `backupPath`.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// `TimedOut` is true only when the timeout expired rather than the caller's token; in that case
/// both output strings are empty.
/// </summary>
public sealed record ConnectorProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut);

public static class ConnectorProcessSupport
{
    /// <summary>
    /// A command is accepted only if it is the fully qualified FenviTia executable, outside the
    /// temp folder, and not under any build or download style folder.
    /// </summary>
    public static bool IsDurableInstalledCommand(string path)
    {
        // Relative paths are rejected before any resolution, so the result never depends on the
        // current directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch { return false; }
        if (!string.Equals(Path.GetFileName(fullPath), "LorraNor.FenviTia.exe", StringComparison.OrdinalIgnoreCase)) return false;

        var tempRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        // Relative to the temp root, a path inside temp gives something like
        // "x/LorraNor.FenviTia.exe", which is rejected, while one outside gives "../opt/...", or a
        // fully qualified path on another root, which passes.
        var relativeToTemp = Path.GetRelativePath(tempRoot, fullPath);
        if (relativeToTemp == "." || !(Path.IsPathFullyQualified(relativeToTemp) || relativeToTemp == ".." ||
            relativeToTemp.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relativeToTemp.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory)) return false;
        // Each directory segment is matched case-insensitively, so a path under "Tools/Release/"
        // or "Bin/" fails even when it is outside temp.
        return !directory
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(NonDurablePathSegments.Contains);
    }

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private static readonly HashSet<string> NonDurablePathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "publish", "artifacts", "build-artifacts", ".vs",
        "handoff-bundles", "downloads", "debug", "release"
    };

    public static async Task<string> BackupConfigFileAsync(
        string configPath,
        string backupFolder,
        string label,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(backupFolder);
        // The label is made safe for a file name, for example "My App!" becomes "my-app".
        var safeLabel = NormalizeLabel(label);
        var configExtension = string.IsNullOrWhiteSpace(configPath)
            ? ".txt"
            : Path.GetExtension(configPath);
        // A UTC timestamp plus a GUID makes the name unique, so `overwrite: false` on the copy
        // below does not collide in normal use.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N");
        // With no config file present, a marker text file records the expected path instead, so
        // callers always get back a file path.
        if (!string.IsNullOrWhiteSpace(configPath) && File.Exists(configPath))
        {
            var backup = Path.Combine(backupFolder, safeLabel + "-backup-" + stamp + configExtension);
            File.Copy(configPath, backup, overwrite: false);
            return backup;
        }

        var markerPath = Path.Combine(backupFolder, safeLabel + "-no-existing-config-" + stamp + ".txt");
        await File.WriteAllTextAsync(
            markerPath,
            "No existing config file was present before Central Brain changed this app config." + Environment.NewLine
                + "Expected path: " + configPath + Environment.NewLine,
            new UTF8Encoding(false),
            cancellationToken);
        return markerPath;
    }

    public static async Task RestoreConfigFromBackupAsync(
        string configPath,
        string backupPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The backup is checked before anything is opened, so a missing backup leaves the current
        // config untouched.
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            throw new FileNotFoundException("The config backup needed for rollback was not found.", backupPath);
        var directory = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        await using var source = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // `FileMode.Create` truncates any existing config, and `FileShare.None` blocks other
        // access while the backup is copied over it.
        await using var destination = new FileStream(configPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(destination, cancellationToken);
    }

    public static bool HasStructuredMcpEntry(string output)
    {
        // Empty output and invalid JSON both count as "no entry" rather than throwing.
        if (string.IsNullOrWhiteSpace(output)) return false;
        try
        {
            using var document = JsonDocument.Parse(output);
            return HasStructuredMcpEntry(document.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The entry must be an object with a string `command` or `url`; otherwise nested `config` or
    /// `server` objects are searched, so `{"server":{"url":"x"}}` matches but `{"command":5}` does
    /// not.
    /// </summary>
    private static bool HasStructuredMcpEntry(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        if ((element.TryGetProperty("command", out var command) && command.ValueKind == JsonValueKind.String) ||
            (element.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String))
            return true;
        return (element.TryGetProperty("config", out var config) && HasStructuredMcpEntry(config)) ||
               (element.TryGetProperty("server", out var server) && HasStructuredMcpEntry(server));
    }

    public static ProcessStartInfo CreateProcessStartInfo(
        string fileName,
        IReadOnlyList<string> arguments,
        bool? isWindows = null,
        string? comspec = null,
        string? standardInput = null)
    {
        // `isWindows` and `comspec` override the OS check and the COMSPEC variable; without them,
        // the shell falls back to "cmd.exe".
        var useCommandShell = (isWindows ?? OperatingSystem.IsWindows()) &&
            (fileName.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
             fileName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput is not null,
            CreateNoWindow = true
        };
        if (useCommandShell)
        {
            var shell = !string.IsNullOrWhiteSpace(comspec)
                ? comspec
                : Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe";
            startInfo.FileName = shell;
            // /d skips AutoRun commands. /s together with /c makes cmd strip only the outer quotes
            // of the single command string, which is passed as written since cmd reads no \" escapes.
            startInfo.Arguments = "/d /s /c \"" + BuildBatchCommand(fileName, arguments) + "\"";
        }
        else
        {
            startInfo.FileName = fileName;
            // `ArgumentList` hands over each argument separately, so values with spaces or quotes
            // need no manual quoting.
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }

    public static async Task<ConnectorProcessResult> RunProcessCaptureAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        string? standardInput = null)
    {
        using var process = new Process { StartInfo = CreateProcessStartInfo(fileName, arguments, standardInput: standardInput) };
        process.Start();
        // Both streams are read before stdin is written and before the wait, so a child that fills
        // a pipe buffer cannot block while this method waits.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        if (standardInput is not null)
        {
            await process.StandardInput.WriteAsync(standardInput);
            process.StandardInput.Close();
        }
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the wait either on the caller's cancellation or after the
        // timeout, 30 seconds by default.
        timeoutSource.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return new ConnectorProcessResult(process.ExitCode, await stdoutTask, await stderrTask, false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed in both cases; only caller cancellation rethrows,
            // and a timeout reports exit code 1 if the process has not exited yet.
            process.Kill(entireProcessTree: true);
            if (cancellationToken.IsCancellationRequested) throw;
            try { await Task.WhenAll(stdoutTask, stderrTask); } catch (ObjectDisposedException) { }
            return new ConnectorProcessResult(process.HasExited ? process.ExitCode : 1, "", "", true);
        }
    }

    private static string BuildBatchCommand(string fileName, IReadOnlyList<string> arguments)
    {
        var command = new StringBuilder(QuoteForCommandShell(fileName));
        foreach (var argument in arguments)
            command.Append(' ').Append(QuoteForCommandShell(argument));
        return command.ToString();
    }

    /// <summary>
    /// Escapes for cmd inside quotes, where ^ is literal: % becomes %%cd:~,% (a percent sign and an
    /// empty expansion) and " becomes "". Each value is then wrapped in quotes, and null becomes "".
    /// </summary>
    private static string QuoteForCommandShell(string? value) =>
        "\"" + (value ?? "")
            .Replace("%", "%%cd:~,%", StringComparison.Ordinal)
            .Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static string NormalizeLabel(string value)
    {
        // Each run of non-alphanumeric characters becomes a single hyphen, and hyphens at either
        // end are trimmed, so "__A  b__" becomes "a-b".
        var builder = new StringBuilder();
        var previousWasSeparator = false;
        foreach (var character in value ?? "")
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                builder.Append('-');
                previousWasSeparator = true;
            }
        }
        var normalized = builder.ToString().Trim('-');
        // Empty, null or symbol-only input falls back to "config".
        return normalized is { Length: > 0 } ? normalized : "config";
    }
}
