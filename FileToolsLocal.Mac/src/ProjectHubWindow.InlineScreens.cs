using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// Helpers only the inline device access and jobs builders (ProjectHubWindow.InlineDevicePanels.cs BuildDeviceAccessPanel,
// BuildDeviceJobsPanel) call; nothing opens those builders now.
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

    /// <summary>
    /// A project invitation whose withdrawal was interrupted leaves its project offered in the
    /// secure LAN settings; before a computer invitation is made, an expired one is withdrawn.
    /// </summary>
    private Task RecoverInterruptedSystemProjectVisibilityDisableAsync(ApplicationBackgroundHost? host)
    {
        var store = host?.LanSharing.Store ?? _lanSharing.Store;
        var settings = store.Load();
        if (!string.IsNullOrEmpty(settings.PendingInvitationProjectId) &&
            (settings.PendingInvitationExpiresAtUtc ?? DateTime.MinValue) <= DateTime.UtcNow)
        {
            store.Update(current =>
            {
                current.PendingInvitationProjectId = "";
                current.PendingInvitationExpiresAtUtc = null;
            });
            AppSupportLog.Info("Withdrew an expired project invitation before creating a computer invitation.");
        }
        return Task.CompletedTask;
    }

    /// <summary>Brings the background activity details to the front when the user asks for them.</summary>
    private Task ShowManualBeneficialForegroundAsync()
    {
        _backgroundHost?.ShowActivityDetails();
        return Task.CompletedTask;
    }
}
