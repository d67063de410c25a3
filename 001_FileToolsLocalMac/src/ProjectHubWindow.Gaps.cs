using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>How the footer status line is shown.</summary>
internal enum HubStatusState
{
    Normal,
    Warning
}

/// <summary>Colours shared by the code-built screens.</summary>
internal static class AppBrushes
{
    public static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#F04BA4"));
    public static readonly IBrush Secondary = new SolidColorBrush(Color.Parse("#AEB8C2"));
    public static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#D9B24C"));
    public static readonly IBrush Danger = new SolidColorBrush(Color.Parse("#E0707F"));
    public static readonly IBrush Card = new SolidColorBrush(Color.Parse("#14171C"));
    public static readonly IBrush Border = new SolidColorBrush(Color.Parse("#283039"));
}

/// <summary>Reads and writes the KEY=value text used by the environment and secret boxes.</summary>
internal static class EnvironmentTextParser
{
    /// <summary>
    /// Blank lines, # comments, lines without '=' and keys whose value is empty are skipped, so the
    /// blank template lines save nothing. A repeated key keeps the later value.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValueLines(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in (text ?? "").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                continue;
            var separator = line.IndexOf('=');
            if (separator <= 0)
                continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length > 0 && value.Length > 0)
                values[key] = value;
        }
        return values;
    }

    public static string ToKeyValueText(IReadOnlyDictionary<string, string>? values)
        => values == null ? "" : string.Join(Environment.NewLine, values.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Key + "=" + pair.Value));
}

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>Shared by the paired and known device rows of one device list.</summary>
    private sealed class DeviceRowsContext
    {
        public ProjectHubWindow window;
        public FenviTiaProject[] owned;
    }

    /// <summary>
    /// Adds one timestamped line to the on-screen log and the support log file, and keeps the log
    /// scrolled to the newest line.
    /// </summary>
    private void AppendLog(string message)
    {
        AppSupportLog.Info(message);
        if (_logText == null)
            return;
        var current = _logText.Text ?? "";
        var stamp = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        _logText.Text = current + "[" + stamp + "] " + message.TrimEnd() + Environment.NewLine;
        _logText.CaretIndex = _logText.Text.Length;
    }

    private void SetStatus(string message) => SetStatus(message, HubStatusState.Normal);

    /// <summary>A warning shows the message in amber until the next status; the progress bar is cleared.</summary>
    private void SetStatus(string message, HubStatusState state)
    {
        SetStatus(message, 0);
        if (state == HubStatusState.Warning)
            _statusText.Foreground = AppBrushes.Warning;
    }

    private static Border Section(string title, params Control[] controls) => Section(title, (IReadOnlyCollection<Control>)controls);

    /// <summary>
    /// Opens a file or folder with the desktop's default application: Windows by shell execute,
    /// macOS through open, Linux through xdg-open.
    /// </summary>
    private static void OpenWithDesktop(string target)
    {
        ProcessStartInfo start;
        if (OperatingSystem.IsWindows())
            start = new ProcessStartInfo(target) { UseShellExecute = true };
        else
        {
            start = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add(target);
        }
        Process.Start(start);
    }

    /// <summary>Opens a folder; a file path opens its containing folder. A missing folder is created first.</summary>
    private void OpenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            AppendLog("There is no folder to open yet.");
            return;
        }
        try
        {
            var target = path;
            if (!Directory.Exists(target) && File.Exists(target))
                target = Path.GetDirectoryName(target) ?? target;
            Directory.CreateDirectory(target);
            OpenWithDesktop(target);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open folder failed.", ex);
            AppendLog("Could not open " + path + ": " + ex.Message);
        }
    }

    /// <summary>Opens a file with its default application, or a folder in the file browser.</summary>
    private void OpenFileOrFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
        {
            AppendLog(string.IsNullOrWhiteSpace(path) ? "There is no file to open yet." : "File or folder not found: " + path);
            return;
        }
        try
        {
            OpenWithDesktop(path);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open file failed.", ex);
            AppendLog("Could not open " + path + ": " + ex.Message);
        }
    }

    private void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            AppendLog("Not a web address: " + url);
            return;
        }
        try
        {
            OpenWithDesktop(uri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Open link failed.", ex);
            AppendLog("Could not open " + url + ". Open it in your browser: " + ex.Message);
        }
    }

    /// <summary>Opens a document shipped in the app's docs folder.</summary>
    private void OpenBundledDocument(string fileName)
    {
        var path = AppRuntimePaths.GetSupportFile("docs", fileName);
        if (!File.Exists(path))
        {
            AppendLog("The document " + fileName + " is not included in this build.");
            return;
        }
        OpenFileOrFolder(path);
    }

    private void ExportSupportLog()
    {
        try
        {
            var archive = AppSupportLog.ExportSupportPackage();
            AppendLog("Support log exported: " + archive);
            OpenPath(archive);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Support log export failed.", ex);
            AppendLog("Support log export failed: " + ex.Message);
        }
    }

    private async Task ShowAboutThisBuildAsync()
    {
        var text = new StringBuilder();
        text.AppendLine("LorraNor Central Brain " + FenviTiaBuildInfo.DisplayVersion);
        text.AppendLine("OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
        text.AppendLine(".NET: " + RuntimeInformation.FrameworkDescription);
        text.AppendLine("License check: " + (LicenseGate.IsRequired ? "required at start" : "not required"));
        text.AppendLine("Updates: " + (OperatingSystem.IsWindows()
            ? WindowsUpdateService.IsEnabled ? "Check for Windows Updates (" + WindowsUpdateService.UpdateUrl + ")" : "Microsoft Store or the external installer"
            : "the platform's supported update path"));
        text.AppendLine("Support log: " + AppSupportLog.LogPath);
        await ShowTextAsync("About Central Brain", text.ToString());
    }

    /// <summary>Checks the release feed, then downloads and restarts after the user agrees.</summary>
    private async Task CheckForWindowsUpdatesAsync()
    {
        try
        {
            SetBusyStatus("Checking for Windows updates…");
            var check = await WindowsUpdateService.CheckAsync();
            SetStatus(check.Message, 0);
            AppendLog(check.Message);
            if (check.State != WindowsUpdateState.Available
                || !await ConfirmProceedAsync("Windows update available", check.Message + Environment.NewLine + "Download it and restart now?", "Download and Restart"))
                return;
            await WindowsUpdateService.DownloadAsync(check, percent => Avalonia.Threading.Dispatcher.UIThread.Post(() => SetStatus("Downloading update…", percent)));
            WindowsUpdateService.ApplyAndRestart(check);
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Windows update failed.", ex);
            SetStatus("Update check failed", 0);
            AppendLog("Windows update failed: " + ex.Message);
        }
    }

    /// <summary>Shows read-only, selectable text and completes when the window closes.</summary>
    private async Task ShowTextAsync(string title, string text)
    {
        var closed = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = title,
            Width = 720,
            Height = 520,
            MinWidth = 480,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };
        var body = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        panel.Children.Add(body);
        panel.Children.Add(Row(Button("Copy", async (_, _) => { if (window.Clipboard is { } clipboard) await clipboard.SetTextAsync(text); }), Button("Close", (_, _) => window.Close())));
        window.Content = Scroll(panel);
        window.Closed += delegate { closed.TrySetResult(true); };
        window.Show(this);
        await closed.Task;
    }

    /// <summary>
    /// Runs a click handler of a sheet window. A failure is shown in the feedback line as
    /// "failure: reason" instead of escaping the event handler; a closed window is left alone.
    /// </summary>
    private static async Task SafeClickAsync(TextBlock feedback, string failure, Func<Task> action, Window window)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (!window.IsVisible)
        {
        }
        catch (Exception ex)
        {
            AppSupportLog.Error(failure + ".", ex);
            if (window.IsVisible)
                feedback.Text = failure + ": " + ex.Message;
        }
    }

    private void UpdateMcpStatus(FenviTiaProject project)
    {
        UpdateMcpButtonStates(project);
        var mcp = project.Mcp;
        if (mcp.LastDeployedUtc is not { } deployed)
        {
            _mcpStatusText.Text = "MCP has not been deployed for this project yet.";
            return;
        }
        var text = new StringBuilder("MCP server " + mcp.ServerName + " deployed " + FormatLocalTime(deployed) + ".");
        if (!string.IsNullOrWhiteSpace(mcp.LastConfigPath))
            text.Append(" Config: " + mcp.LastConfigPath + (File.Exists(mcp.LastConfigPath) ? "" : " (missing; use Connect To AI again)"));
        if (!string.IsNullOrWhiteSpace(mcp.LastConfigBackupFolder))
            text.Append(" Backups: " + mcp.LastConfigBackupFolder);
        _mcpStatusText.Text = text.ToString();
    }

    /// <summary>The cron box is used only by the Custom schedule; the note says when runs happen.</summary>
    private void UpdateScheduleNote()
    {
        var mode = _scheduleMode.SelectedItem as string ?? "Manual";
        _cronText.IsEnabled = mode == "Custom";
        _scheduleNote.Text = mode switch
        {
            "Hourly" => "Runs every hour while Central Brain is open or running in the background.",
            "Daily" => "Runs once a day while Central Brain is open or running in the background.",
            "Weekly" => "Runs once a week while Central Brain is open or running in the background.",
            "Custom" => "Runs on the five-field cron schedule (minute hour day month weekday), for example 0 8 * * * for 08:00 daily.",
            _ => "Runs only when you press Run."
        };
    }

    /// <summary>Each target's fields are editable only while that target is ticked.</summary>
    private void UpdatePublishFieldStates()
    {
        _localVectorFolderText.IsEnabled = _targetLocal.IsChecked == true;
        var pinecone = _targetPinecone.IsChecked == true;
        _pineconeHostText.IsEnabled = _pineconeNamespaceText.IsEnabled = _pineconeApiKeyText.IsEnabled = pinecone;
        var postgres = _targetPgVector.IsChecked == true || _targetPgJsonb.IsChecked == true;
        _postgresSchemaText.IsEnabled = postgres;
        _postgresVectorTableText.IsEnabled = _targetPgVector.IsChecked == true;
        _postgresJsonbTableText.IsEnabled = _targetPgJsonb.IsChecked == true;
        var redis = _targetRedis.IsChecked == true;
        var rest = (_redisModeCombo.SelectedItem as string ?? "Upstash REST") == "Upstash REST";
        _redisModeCombo.IsEnabled = _redisPrefixText.IsEnabled = redis;
        _redisConnectionText.IsEnabled = redis && !rest;
        _redisRestUrlText.IsEnabled = _redisRestTokenText.IsEnabled = redis && rest;
    }

    /// <summary>
    /// The advanced panel follows its toggle. Tenant applies to Microsoft providers and the site
    /// fields to SharePoint only.
    /// </summary>
    private void UpdateConnectorFieldStates()
    {
        var provider = _connectorProviderCombo.SelectedItem as string ?? "OneDrive";
        var microsoft = provider is "OneDrive" or "SharePoint";
        _connectorAdvancedPanel.IsVisible = _connectorAdvancedToggle.IsChecked == true;
        _connectorTenantText.IsEnabled = microsoft;
        _connectorSiteHostText.IsEnabled = _connectorSitePathText.IsEnabled = _connectorSiteIdText.IsEnabled = provider == "SharePoint";
        _connectorDriveIdText.IsEnabled = microsoft;
    }

    /// <summary>Only the Custom provider takes a service address.</summary>
    private void UpdateEmbeddingProviderUi()
    {
        var custom = (_embeddingProviderCombo.SelectedItem as string) == "Custom";
        _embeddingUrlText.IsEnabled = custom;
        if (!custom)
            _embeddingUrlText.PlaceholderText = (_embeddingProviderCombo.SelectedItem as string) == "LorraNor Cloud"
                ? "Uses the LorraNor Cloud service"
                : "Not needed: embeddings are made on this computer";
        else
            _embeddingUrlText.PlaceholderText = "https://your-embedding-service";
    }

    private static string BuildOcrRuntimeStatusText()
    {
        if (OcrService.GetRuntimeInfo().IsAvailable)
            return "OCR runtime: available. Scanned PDFs and photos can be read when OCR is on.";
        return IsLocalPreDeployRun()
            ? "OCR runtime: not packaged in this development run; packaged builds include it."
            : "OCR runtime: missing. Scanned PDFs and photos cannot be read until the packaged OCR runtime is available.";
    }

    /// <summary>True when the app runs from a build output folder (bin) rather than an installed package.</summary>
    private static bool IsLocalPreDeployRun()
    {
        var separator = Path.DirectorySeparatorChar;
        return AppRuntimePaths.BaseDirectory.Contains(separator + "bin" + separator, StringComparison.OrdinalIgnoreCase);
    }
}
