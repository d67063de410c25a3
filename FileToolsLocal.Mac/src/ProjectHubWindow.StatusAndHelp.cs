using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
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
    public static readonly IBrush Secondary = new SolidColorBrush(Color.Parse("#AEB8C2"));
    public static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#D9B24C"));
    public static readonly IBrush Card = new SolidColorBrush(Color.Parse("#14171C"));
    public static readonly IBrush Border = new SolidColorBrush(Color.Parse("#283039"));
}

// The footer status line and the log, opening files, folders and links on the desktop, and the
// help actions: user guide, support log, About and Windows updates.
public sealed partial class ProjectHubWindow : Window
{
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

    /// <summary>Opens a file or folder with the desktop's default application.</summary>
    private static void OpenWithDesktop(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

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
        await ShowNoticeAsync("About Central Brain", text.ToString());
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
}
