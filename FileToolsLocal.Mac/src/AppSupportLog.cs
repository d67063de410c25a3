/*
 * Writes timestamped, level-tagged lines to a support log file under the user's application-data
 * folder, and bundles that log with a plain-text environment summary into a zip archive. Info and
 * Error both go through Write, which serializes appends on a shared lock and falls back to Trace
 * output when anything fails. ExportSupportPackage reads the same LogPath, so an export holds
 * whatever Write has appended up to that moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace FileToolsLocal.Mac;

internal static class AppSupportLog
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet, so both Write and
    /// ExportSupportPackage create it before use.
    /// </summary>
    public static string LogFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "LorraNor",
        "FenviTia",
        "logs");

    public static string LogPath => Path.Combine(LogFolder, "support.log");

    /// <summary>
    /// Guards only the file append; message formatting happens outside the lock.
    /// </summary>
    private static readonly object Sync = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    /// <summary>
    /// Returns the full archive path, preferring the desktop and falling back to the log folder
    /// when the desktop path resolves to blank. The name is stamped to the second, so a second
    /// export within the same second replaces the first.
    /// </summary>
    public static string ExportSupportPackage()
    {
        Directory.CreateDirectory(LogFolder);
        var destinationFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(destinationFolder))
            destinationFolder = LogFolder;

        var archivePath = Path.Combine(destinationFolder,
            "LorraNor-Central-Brain-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
        // ZipFile.Open in Create mode refuses an existing file, so any earlier archive with this
        // name is removed first.
        if (File.Exists(archivePath))
            File.Delete(archivePath);

        using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
        // With no log written yet, the archive holds only app-context.txt.
        if (File.Exists(LogPath))
            archive.CreateEntryFromFile(LogPath, "support.log", CompressionLevel.Optimal);

        var info = archive.CreateEntry("app-context.txt", CompressionLevel.Optimal);
        // Declared after the archive, the writer is disposed first, which flushes the entry before
        // the archive is finalized.
        using var writer = new StreamWriter(info.Open(), new UTF8Encoding(false));
        writer.WriteLine("LorraNor Central Brain");
        writer.WriteLine("Exported: " + DateTimeOffset.Now);
        writer.WriteLine("App version: " + FenviTiaBuildInfo.DisplayVersion);
        writer.WriteLine("OS: " + RuntimeInformation.OSDescription);
        writer.WriteLine("Architecture: " + RuntimeInformation.OSArchitecture);
        writer.WriteLine(".NET: " + RuntimeInformation.FrameworkDescription);
        writer.WriteLine("Process: " + Environment.ProcessPath);
        writer.WriteLine("Log path: " + LogPath);
        return archivePath;
    }

    private static void Write(string level, string message, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(LogFolder);
            var text = new StringBuilder();
            text.Append(DateTimeOffset.Now.ToString("O"));
            text.Append(" [").Append(level).Append("] ");
            text.AppendLine(message);
            if (exception != null)
                text.AppendLine(exception.ToString());

            // Keeps concurrent callers in this process from interleaving their lines.
            lock (Sync)
                File.AppendAllText(LogPath, text.ToString(), new UTF8Encoding(false));
        }
        catch
        {
            // Logging must never make the UI fail.
            Trace.WriteLine(message);
            if (exception != null)
                Trace.WriteLine(exception);
        }
    }
}
