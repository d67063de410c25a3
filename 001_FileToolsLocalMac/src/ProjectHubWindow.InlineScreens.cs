using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// Helpers the inline device access, jobs and inventory builders (ProjectHubWindow.22.cs and
// ProjectHubWindow.23.cs) call.
public sealed partial class ProjectHubWindow
{
    /// <summary>Enables or disables every input inside a panel.</summary>
    private static void SetDescendantsEnabled(Control root, bool enabled)
    {
        foreach (var input in root.GetLogicalDescendants().OfType<InputElement>())
            input.IsEnabled = enabled;
    }

    /// <summary>Shows a control in its own window over this one until that window is closed.</summary>
    private async Task ShowOverlaySheetAsync(string title, Control content)
    {
        var window = new Window
        {
            Title = title,
            Width = 760,
            Height = 640,
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013"),
            Content = Scroll(content)
        };
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Runs work off the UI thread, trying up to the given number of times; the action it returns
    /// runs on the UI thread afterwards. A last failure is logged under the given name.
    /// </summary>
    private static void RunInBackground(Func<Task<Action>> work, string name, int attempts = 1)
    {
        _ = Task.Run(async () =>
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var then = await work();
                    Dispatcher.UIThread.Post(then);
                    return;
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    AppSupportLog.Info(name + " attempt " + attempt + " failed: " + ex.Message);
                }
                catch (Exception ex)
                {
                    AppSupportLog.Error(name + " failed.", ex);
                    return;
                }
            }
        });
    }

    /// <summary>Whether two saved device ids name the same paired computer; an empty id names none.</summary>
    private static bool AreSameEndpoint(string? first, string? second) =>
        !string.IsNullOrWhiteSpace(first) && string.Equals(first.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Marks the peer's jobs whose deadline has passed while still queued or running as expired,
    /// the state the job service gives them when it next reaches them, so a card never shows
    /// such a job as still waiting.
    /// </summary>
    private static void MarkAndSweepStaleJobs(LanSharingCoordinator coordinator, IReadOnlyList<DeviceJob> jobs)
    {
        var now = DateTime.UtcNow;
        foreach (var job in jobs)
        {
            if (job.IsTerminal || job.DeadlineUtc > now) continue;
            job.State = DeviceJobState.Expired;
            job.Message = DeviceJobState.Expired.ToString();
        }
    }

    /// <summary>Brings the background activity details to the front when the user asks for them.</summary>
    private Task ShowManualBeneficialForegroundAsync()
    {
        _backgroundHost?.ShowActivityDetails();
        return Task.CompletedTask;
    }

    /// <summary>Opens or reveals exported files with the desktop's default application.</summary>
    private static class LocalFileActions
    {
        public static bool OpenFile(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try { OpenWithDesktop(path); return true; }
            catch (Exception ex) { AppSupportLog.Error("Open file failed.", ex); return false; }
        }

        /// <summary>Shows the file in its folder (selected on macOS); false when neither exists.</summary>
        public static bool TryReveal(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                if (OperatingSystem.IsMacOS() && File.Exists(path))
                {
                    var start = new System.Diagnostics.ProcessStartInfo("open") { UseShellExecute = false, CreateNoWindow = true };
                    start.ArgumentList.Add("-R");
                    start.ArgumentList.Add(path);
                    System.Diagnostics.Process.Start(start);
                    return true;
                }
                var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
                OpenWithDesktop(folder);
                return true;
            }
            catch (Exception ex) { AppSupportLog.Error("Reveal file failed.", ex); return false; }
        }
    }
}
