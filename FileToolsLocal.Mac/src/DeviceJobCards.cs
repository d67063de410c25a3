using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// One device job as a card: kind and state, progress, message or error, and when it last
/// changed. RefreshDisplay redraws it from the job it holds.
/// </summary>
internal abstract class DeviceJobCard : Border
{
    private readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _detail = new() { Foreground = AppBrushes.Secondary, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    protected readonly StackPanel Actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    protected DeviceJobCard(DeviceJob job, string subject)
    {
        Job = job;
        Subject = subject;
        Background = AppBrushes.Card;
        BorderBrush = AppBrushes.Border;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(12);
        Child = new StackPanel { Spacing = 6, Children = { _title, _detail, Actions } };
        Render();
    }

    protected DeviceJob Job { get; set; }

    /// <summary>Names the project or requester the card is about.</summary>
    protected string Subject { get; }

    public virtual void RefreshDisplay() => Render();

    protected void Render()
    {
        _title.Text = (Job.Kind == DeviceJobKind.IndexProject ? "Update search" : Job.Kind.ToString()) + " · " + Job.State + " · " + Subject;
        var progress = Job.ProgressTotal > 0 ? " · " + Job.ProgressCurrent.ToString(CultureInfo.CurrentCulture) + "/" + Job.ProgressTotal.ToString(CultureInfo.CurrentCulture) : "";
        var updated = Job.UpdatedUtc == default ? Job.CreatedUtc : Job.UpdatedUtc;
        _detail.Text = Job.Message + progress
            + (string.IsNullOrWhiteSpace(Job.Error) ? "" : "\n" + Job.Error)
            + "\nUpdated " + updated.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            + (Job.CancellationRequested && !Job.IsTerminal ? " · cancellation requested" : "");
        foreach (var button in Actions.Children.OfType<Button>().Where(b => b.Tag is "cancel"))
            button.IsEnabled = !Job.IsTerminal && !Job.CancellationRequested;
    }

    protected static Button ActionButton(string text, object? tag, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = new Button { Content = text, MinHeight = 30, Tag = tag };
        button.Click += handler;
        return button;
    }
}

/// <summary>
/// A job held by this computer's job service. It can be cancelled here as the owner, and its
/// activity can be brought to the front.
/// </summary>
internal sealed class JobsTaskCard : DeviceJobCard
{
    private readonly ApplicationBackgroundHost _host;
    private bool _reading;

    public JobsTaskCard(LanSharingCoordinator coordinator, ApplicationBackgroundHost host, DeviceJob job, ProjectHubWindow owner, Func<Task> showActivity)
        : base(job, coordinator.GetSharedProjects().FirstOrDefault(p => p.ProjectId == job.ProjectId)?.Name ?? "Project " + job.ProjectId)
    {
        _host = host;
        Actions.Children.Add(ActionButton("Cancel job", "cancel", async (_, _) =>
        {
            try
            {
                Job = await _host.DeviceJobs.CancelAsOwnerAsync(Job.JobId);
                Render();
            }
            catch (Exception ex)
            {
                AppSupportLog.Error("Cancelling a device job failed.", ex);
                Job.Error = "Could not cancel: " + ex.Message;
                Render();
            }
        }));
        Actions.Children.Add(ActionButton("Show activity", null, async (_, _) => await showActivity()));
        Render();
    }

    /// <summary>Reads the job again from the job service; one read at a time.</summary>
    public override async void RefreshDisplay()
    {
        if (_reading) return;
        _reading = true;
        try
        {
            if (await _host.DeviceJobs.GetAsync(Job.JobId) is { } latest) Job = latest;
            Render();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Reading a device job failed.", ex);
        }
        finally { _reading = false; }
    }
}

/// <summary>
/// A job a paired computer asked this computer to run, as last read from that computer. Refresh
/// reads the list again through the given reload.
/// </summary>
internal sealed class ReceivedJobCard : DeviceJobCard
{
    public ReceivedJobCard(LanSharingCoordinator coordinator, DeviceJob job, Func<Task> reload)
        : base(job, "requested by " + (coordinator.Store.Load().TrustedDevices.FirstOrDefault(d => d.DeviceId == job.RequesterDeviceId)?.DeviceName ?? job.RequesterDeviceId))
    {
        Actions.Children.Add(ActionButton("Refresh", null, async (_, _) =>
        {
            try { await reload(); }
            catch (Exception ex) { Job.Error = "Could not refresh: " + ex.Message; Render(); }
        }));
    }
}
