/*
 * Shows the files a paired Companion has staged here and lets the user accept or reject each one.
 * Every read and decision goes through a SecureLanSubmissionStore built on the coordinator's
 * store. Render rebuilds the whole list each time it runs: when the window is built, when it is
 * activated, on Refresh, and after every decision. The current project comes from the delegate at
 * render time and again at accept time. Decide reports each outcome in the status line before the
 * list is redrawn.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// Lists the files a paired Companion has staged on this computer. A verified pending file can be
/// accepted into the project open in the hub, which copies it into that project's source folder,
/// or rejected, which deletes the staged copy. Nothing reaches a project without that choice.
/// </summary>
public sealed class CompanionInboxWindow : Window
{
    private readonly LanSharingCoordinator _coordinator;
    private readonly Func<FenviTiaProject?> _currentProject;
    /// <summary>
    /// All listing, accepting and rejecting happens here; the window keeps no copy of the
    /// submissions between renders.
    /// </summary>
    private readonly SecureLanSubmissionStore _submissions;
    private readonly StackPanel _rows = new() { Spacing = 10 };
    private readonly TextBlock _target = Status("");
    /// <summary>
    /// Render writes this only when listing fails, so the message from the last decision stays
    /// visible across later refreshes.
    /// </summary>
    private readonly TextBlock _status = Status("");

    /// <summary>
    /// The project is asked for at every accept, so the target follows the hub while the inbox
    /// stays open.
    /// </summary>
    public CompanionInboxWindow(LanSharingCoordinator coordinator, Func<FenviTiaProject?> currentProject)
    {
        _coordinator = coordinator;
        _currentProject = currentProject;
        _submissions = new SecureLanSubmissionStore(coordinator.Store);
        Title = "Companion Inbox";
        Width = 640; Height = 620; MinWidth = 480; MinHeight = 360;
        Background = Brush("#0E1013");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(22), Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Files sent from Companion", FontSize = 22, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                    Status("Each file waits here until you accept it into a project or reject it."),
                    _target,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Button("Refresh", (_, _) => Render()) } },
                    _status,
                    _rows
                }
            }
        };
        // Redrawing on activation picks up uploads that arrived, and any change of project in the
        // hub, while the window was in the background.
        Activated += (_, _) => Render();
        Render();
    }

    private void Render()
    {
        // The project is read once per render, so the target line and every Accept button in this
        // pass agree on it.
        var project = _currentProject();
        _target.Text = project is null
            ? "Open a project in Central Brain to accept files into it."
            : "Accepted files are copied into " + project.Name + " (" + project.SourceFolder + ").";
        // Rows are cleared before the read, so a failed read leaves the list empty with only the
        // error showing, and the "No files" line is skipped.
        _rows.Children.Clear();
        IReadOnlyList<LanStagedSubmission> items;
        try { items = _submissions.List(); }
        catch (Exception ex) { _status.Text = "The inbox could not be read: " + ex.Message; return; }
        // Ids are matched ordinally, so case matters; a sender missing from the trusted list is
        // shown by its raw device id.
        var devices = _coordinator.Store.Load().TrustedDevices.ToDictionary(d => d.DeviceId, d => d.DeviceName, StringComparer.Ordinal);
        foreach (var item in items)
            _rows.Children.Add(Row(item, devices.TryGetValue(item.RemoteDeviceId, out var name) ? name : item.RemoteDeviceId, project));
        if (items.Count == 0) _rows.Children.Add(Status("No files have been sent yet."));
    }

    private Control Row(LanStagedSubmission item, string sender, FenviTiaProject? project)
    {
        var details = new StackPanel { Spacing = 4 };
        details.Children.Add(new TextBlock { Text = item.FileName, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock
        {
            Text = "From " + sender + " · " + FormatBytes(item.TotalLength) + " · " + item.CreatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " · " + Describe(item.Status),
            Foreground = Brush("#AEB8C2"), FontSize = 12, TextWrapping = TextWrapping.Wrap
        });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Only a verified pending file can be accepted. The button is disabled while no project is
        // open, but Decide checks again.
        if (item.Status == LanSubmissionStatus.Pending)
        {
            var accept = PrimaryButton("Accept into project", (_, _) => Decide(item, accept: true));
            accept.IsEnabled = project is not null;
            actions.Children.Add(accept);
        }
        // A file still uploading can be rejected too, which ends the upload.
        if (item.Status is LanSubmissionStatus.Pending or LanSubmissionStatus.Uploading)
            actions.Children.Add(Button("Reject", (_, _) => Decide(item, accept: false)));
        // Accepted and rejected files get no button row.
        if (actions.Children.Count > 0) details.Children.Add(actions);
        return new Border
        {
            Background = Brush("#14171C"), BorderBrush = Brush("#283039"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Child = details
        };
    }

    private void Decide(LanStagedSubmission item, bool accept)
    {
        try
        {
            if (accept)
            {
                // The project is read again because it may have been closed since this row was
                // drawn; that case throws into the catch below and is reported as "Not accepted".
                var project = _currentProject() ?? throw new InvalidOperationException("Open a project in Central Brain first.");
                var destination = _submissions.Accept(item.SubmissionId, project);
                _status.Text = item.FileName + " was added to " + project.Name + ": " + destination + ". Run Prepare to make it searchable.";
            }
            else
            {
                _submissions.Reject(item.SubmissionId);
                _status.Text = item.FileName + " was rejected and its staged copy deleted.";
            }
        }
        catch (Exception ex)
        {
            // Render still runs after a failure, so the list always shows what the store now
            // holds, whatever the decision did.
            AppSupportLog.Error("Companion inbox decision failed.", ex);
            _status.Text = (accept ? "Not accepted: " : "Not rejected: ") + ex.Message;
        }
        Render();
    }

    /// <summary>
    /// Any status other than the three named ones is described as rejected.
    /// </summary>
    private static string Describe(LanSubmissionStatus status) => status switch
    {
        LanSubmissionStatus.Uploading => "still arriving",
        LanSubmissionStatus.Pending => "verified, waiting for your decision",
        LanSubmissionStatus.Accepted => "accepted",
        _ => "rejected"
    };

    /// <summary>
    /// Sizes below 1 MB round up to whole KB, with a floor of 1: 1500 bytes gives (1500+1023)/1024
    /// = 2 KB, 0 bytes gives 1 KB, and 1,048,576 bytes gives 1.0 MB.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1024 * 1024
        ? (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture) + " MB"
        : Math.Max(1, (bytes + 1023) / 1024).ToString(CultureInfo.CurrentCulture) + " KB";

    private static TextBlock Status(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") };

    private static Button Button(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> action)
    {
        var button = new Button { Content = text, MinHeight = 36 };
        button.Click += action;
        return button;
    }

    private static Button PrimaryButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> action)
    {
        var button = Button(text, action);
        button.Background = Brush("#F04BA4"); button.Foreground = Brushes.White;
        return button;
    }

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
