/*
 * Builds the project hub's dialog for deciding what happens to project copies when their external
 * originals disappear, the Share Brain screen, and the main shell layout. In the retention dialog,
 * saving the policy through ExternalDeletionReviewService may list missing originals as unchecked
 * candidates. Removal then applies only the candidates the user checks and confirms, after which
 * the project is reloaded through the registry. Both steps write the updated project into
 * _currentProject, update _statusText and call RenderRoute, so the hub behind the dialog stays
 * current. The Share Brain builders read the paired peers from _lanSharing and fleet settings from
 * _backgroundHost, and BuildStreamlinedShell lays out the hosts that RenderRoute fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow
{
    /// <summary>
    /// Opens a modal dialog for the current project. The local project variable is replaced after
    /// each save or apply, so later clicks in the same dialog work on the latest saved state rather
    /// than the one the dialog opened with.
    /// </summary>
    private async Task ConfigureOriginalRetentionAsync()
    {
        // Does nothing when no project is open or the user declines to leave the current screen.
        if (_currentProject is null || !await CanLeaveCurrentScreenAsync()) return;
        var project = _currentProject;
        var service = new ExternalDeletionReviewService(_registry);
        // Closing the window cancels this token, which is passed to Preview, SavePolicyAsync and
        // ApplyAsync. The source is disposed only after ShowDialog returns.
        using var stopping = new CancellationTokenSource();
        var window = new Window { Title = "Original file retention", Width = 720, Height = 620, MinWidth = 450, MinHeight = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Closed += (_, _) => stopping.Cancel();
        // A project with no policy yet shows the box unchecked, which is the retention default.
        var delete = new CheckBox { Content = "Delete from project on delete?", IsChecked = project.ExternalDeletionPolicy?.DeleteFromProjectOnDelete ?? false };
        ToolTip.SetTip(delete, "Off by default: retain the last project copy if its original disappears. Only confirmed deletions can remove project assets. Moves always stay. Missing paths may be moves and require review. Enabling this also checks existing assets; you choose and confirm retroactive removals.");
        var feedback = InfoText("Retention is on by default. Missing or moved originals do not remove saved project content.");
        var candidates = new StackPanel { Spacing = 9 };
        // Pairs each listed candidate with its checkbox; the save, check and remove handlers all
        // share it, and each new listing clears it so earlier candidates cannot be applied.
        var choices = new System.Collections.Generic.List<(ExternalDeletionCandidate Candidate, CheckBox Check)>();
        var save = new Button { Content = "Save policy & check existing assets" };
        var remove = new Button { Content = "Confirm selected originals were deleted & remove from project" };
        // SafeClickAsync wraps the handler with the given failure message and the dialog window.
        save.Click += async (_, _) => await SafeClickAsync(feedback, "Could not check original files; retention remains unchanged", async () =>
        {
            feedback.Text = delete.IsChecked == true ? "Checking existing project assets..." : "Saving retention policy...";
            // The returned project carries the saved policy and replaces both the local copy and
            // _currentProject before any preview runs.
            project = await service.SavePolicyAsync(project, delete.IsChecked == true, stopping.Token);
            _currentProject = project;
            _statusText.Text = "Project retention settings saved";
            RenderRoute();
            // Removal stays disabled while the candidate list is being rebuilt, so earlier
            // selections cannot be applied meanwhile.
            remove.IsEnabled = false;
            // Existing assets are checked only when deletions may now remove project content.
            var found = delete.IsChecked == true ? await Task.Run(() => service.Preview(project), stopping.Token) : new System.Collections.Generic.List<ExternalDeletionCandidate>();
            // The old list is cleared only after the preview returns or is skipped, so the visible
            // list and choices always describe the same candidates.
            candidates.Children.Clear(); choices.Clear();
            // With deletion off no preview runs and found is empty, so the dialog reports the save
            // and removal stays disabled.
            if (found.Count == 0) { feedback.Text = delete.IsChecked == true ? "Retention policy saved. No missing originals to review." : "Retention policy saved. Missing or moved originals keep their project content."; return; }
            feedback.Text = "Choose only copies whose originals you have confirmed as deleted. Unchecked or missing-path candidates are retained.";
            foreach (var candidate in found)
            {
                // A missing original is not proof of deletion, so nothing starts selected.
                var check = new CheckBox { Content = candidate.Name, IsChecked = false };
                ToolTip.SetTip(check, "Remove only that project copy. Any copy the application produced in a project output folder is never selected.");
                choices.Add((candidate, check));
                // Each card names the suggested new location when the service found one, otherwise
                // it says the original is missing, and in both cases quotes the recorded source
                // path.
                candidates.Children.Add(new Border { Padding = new Avalonia.Thickness(10), CornerRadius = new Avalonia.CornerRadius(8), BorderThickness = new Avalonia.Thickness(1), BorderBrush = Brush("Border"), Child = new StackPanel { Spacing = 5, Children = { check, InfoText((string.IsNullOrWhiteSpace(candidate.SuggestedSourcePath) ? "Original missing." : "Possibly moved to \"" + candidate.SuggestedSourcePath + "\".") + $" Never inspected for \"{candidate.SourcePath}\".") } } });
            }
            // Reached only when at least one candidate was listed.
            remove.IsEnabled = true;
        }, window);
        remove.Click += async (_, _) => await SafeClickAsync(feedback, "Could not remove the selected files", async () =>
        {
            // Only checked candidates are passed on; unchecked ones keep their project copies.
            var selected = choices.Where(item => item.Check.IsChecked == true).Select(item => item.Candidate).ToArray();
            if (selected.Length == 0) { feedback.Text = "No original files were selected."; return; }
            // The confirmation states how many copies will be removed, and a refusal leaves
            // everything in place.
            var confirm = await ConfirmAsync("Remove selected copies from this project?", $"The application will not open, touch, move, or delete {selected.Length} external original file(s). This removes only their project copies.");
            if (!confirm) { feedback.Text = "Nothing was removed."; return; }
            feedback.Text = "Removing only the selected copies...";
            // ApplyAsync runs on the thread pool; Task.Run unwraps the returned task, so result is
            // the finished outcome.
            var result = await Task.Run(() => service.ApplyAsync(project, selected, stopping.Token), stopping.Token);
            // When the result carries an OperationId, the project is reloaded from its project
            // file so both the dialog and the hub see the removals; otherwise the project object
            // is left as it was.
            if (result.OperationId is not null) { project = _registry.LoadProject(_registry.GetProjectFilePath(project)); _currentProject = project; _statusText.Text = "Selected project copies removed"; RenderRoute(); }
            // An outcome with a non-empty Error counts as kept. For example, 3 outcomes with one
            // error read "Removed 2 project copy(ies). Kept: name — error".
            var kept = result.Outcomes.Where(outcome => !string.IsNullOrEmpty(outcome.Error)).ToArray();
            feedback.Text = $"Removed {result.Outcomes.Count - kept.Length} project copy(ies)." + (kept.Length == 0 ? "" : " Kept: " + string.Join("; ", kept.Select(outcome => Path.GetFileName(outcome.SourcePath) + " — " + outcome.Error)));
            // After an apply, the list is emptied and removal disabled, so another save is needed
            // before anything else can be removed.
            candidates.Children.Clear(); remove.IsEnabled = false;
        }, window);
        var stack = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 14, Children = {
            InfoText("Keep project content when originals move or disappear. A filesystem watcher cannot reliably tell every move from a deletion."),
            delete, save, feedback, candidates,
            Row(Button("Check missing originals", async (_, _) => await SafeClickAsync(feedback, "Could not check current originals", async () =>
            {
                // Clears any listed candidates and disables removal before looking again.
                candidates.Children.Clear(); choices.Clear(); remove.IsEnabled = false;
                var found = await Task.Run(() => service.Preview(project), stopping.Token);
                // Candidates found here get disabled checkboxes and removal stays off, so this
                // check only reports; removals start from the save button.
                if (found.Count == 0) feedback.Text = "No missing originals to review. No action is waiting.";
                else { feedback.Text = "Copies are retained until you confirm a deletion."; foreach (var item in found) { var check = new CheckBox { Content = item.Name, IsEnabled = false }; choices.Add((item, check)); candidates.Children.Add(new StackPanel { Spacing = 5, Children = { check, InfoText((string.IsNullOrWhiteSpace(item.SuggestedSourcePath) ? "Original missing." : "Possibly moved to \"" + item.SuggestedSourcePath + "\".") + " Not selected by default.") } }); } }
            }, window))),
            remove,
            Button("Close", (_, _) => window.Close())
        } };
        // Awaiting ShowDialog keeps the method, and its cancellation source, alive until the
        // dialog closes.
        window.Content = Scroll(stack);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Any exception from building the screen is shown as its message with a Try again button that
    /// re-renders the current route.
    /// </summary>
    private Control BuildShareBrainScreen()
    {
        try { return BuildShareBrainScreenCore(); }
        catch (Exception problem) { var panel = new StackPanel { Spacing = 14 }; panel.Children.Add(PageHeading("Share Brain", "Settings need attention.")); panel.Children.Add(InfoText(problem.Message)); panel.Children.Add(Button("Try again", (_, _) => RenderRoute())); return Scroll(panel); }
    }

    /// <summary>
    /// The pairing section is always shown; project sharing, device permissions and shared
    /// resources appear only when a background host exists.
    /// </summary>
    private Control BuildShareBrainScreenCore()
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(PageHeading("Share Brain", "Pair once. Choose exactly which projects to share."));
        panel.Children.Add(Section("Pair devices", new DevicePairingPanel(_lanSharing, value =>
        {
            // A pairing change re-renders only while the user is still on Share Brain, so it never
            // pulls them back from another screen.
            if (_route == HubRoute.ShareBrain)
                RenderRoute();
        })));
        if (_backgroundHost is null) panel.Children.Add(InfoText("Start Central Brain normally to manage project access and resources."));
        else
        {
            panel.Children.Add(BuildShareBrainProjects());
            panel.Children.Add(new Expander { Header = "Advanced · processing and shared-memory permissions", Content = BuildDevicePanel() });
            panel.Children.Add(BuildSharedResources());
        }
        // Navigation to Fleet Mode is added to history, so the user can return to this screen.
        panel.Children.Add(Section("Working with several computers?", InfoText("Fleet Mode connects one coordinator and up to 11 workers. Find it in Central Brain Settings → Advanced → Fleet Mode."), Button("Open Advanced → Fleet Mode", async (_, _) => await NavigateAsync(HubRoute.Fleet, "", addToHistory: true))));
        return Scroll(panel);
    }

    /// <summary>
    /// Shared processing offered to one paired computer: enabling it makes this computer a worker
    /// with that computer as coordinator (CoordinatorDeviceId), as ResourceSharing.ApplyResourceSettings
    /// does; the Share Brain route shows BuildSharedResources instead.
    /// </summary>
    private Control BuildSharedResourcesByRequester()
    {
        // The settings snapshot is loaded once; the checkbox handler tests its Role, while the
        // selection handler reloads fresh settings on each change.
        var settings = _backgroundHost.FleetSettings.Load();
        var resources = new CheckBox { Content = "Make this computer available for shared processing", IsChecked = settings.ResourcesEnabled };
        var feedback = InfoText("");
        var paired = _lanSharing.Store.Load().KnownPeers.OrderBy(peer => peer.DeviceName).ToArray();
        // The preselected entry is the peer whose DeviceId matches CoordinatorDeviceId ordinally;
        // with no match the index is -1 and nothing is selected.
        var requester = new ComboBox { ItemsSource = paired.Select(peer => peer.DeviceName).ToArray(), SelectedIndex = Array.FindIndex(paired, peer => StringComparer.Ordinal.Equals(settings.CoordinatorDeviceId, peer.DeviceId)), MinWidth = 260, IsVisible = true };
        var permission = InfoText("Allow processing requests from this computer:");
        permission.IsVisible = true;
        // Set while code changes the checkbox, so the checked-changed handler does not write those
        // changes to the fleet settings.
        bool updatingResources = false;
        // The checkbox can be used only once a peer is chosen and this computer is not the
        // coordinator.
        resources.IsEnabled = requester.SelectedIndex >= 0 && settings.Role != FleetRole.Coordinator;
        if (requester.SelectedIndex < 0) feedback.Text = "Choose the paired computer first, then enable resources.";
        // Enabling makes this computer a worker for the chosen peer and clears its approved worker
        // list; disabling only clears ResourcesEnabled, leaving role and coordinator as they were.
        resources.IsCheckedChanged += (_, _) => { if (updatingResources || requester.SelectedIndex < 0 || settings.Role == FleetRole.Coordinator) return; var peer = paired[requester.SelectedIndex]; _backgroundHost.FleetSettings.Update(s => { s.ResourcesEnabled = resources.IsChecked == true; if (s.ResourcesEnabled) { s.Role = FleetRole.Worker; s.CoordinatorDeviceId = peer.DeviceId; s.ApprovedWorkerIds.Clear(); } }); feedback.Text = resources.IsChecked == true ? "Shared processing enabled for this device." : "Shared processing disabled for this device."; };
        requester.SelectionChanged += (_, _) =>
        {
            // Clearing the selection also unchecks and disables the box without touching the saved
            // settings.
            if (requester.SelectedIndex < 0)
            {
                updatingResources = true;
                resources.IsChecked = false;
                resources.IsEnabled = false;
                updatingResources = false;
                feedback.Text = "Choose the paired computer first, then enable resources.";
                return;
            }
            var peer = paired[requester.SelectedIndex];
            var current = _backgroundHost.FleetSettings.Load();
            updatingResources = true;
            resources.IsEnabled = current.Role != FleetRole.Coordinator;
            // Checked only when resources are on for this exact peer: if peer A is the
            // coordinator, choosing B shows an unchecked box and "Ready to allow B".
            resources.IsChecked = current.ResourcesEnabled && StringComparer.Ordinal.Equals(current.CoordinatorDeviceId, peer.DeviceId);
            updatingResources = false;
            if (current.Role == FleetRole.Coordinator)
                feedback.Text = "This computer coordinates the fleet. Change its role in Advanced → Fleet Mode to use it as a worker.";
            else if (resources.IsChecked == true)
                feedback.Text = $"Ready for {peer.DeviceName}.";
            else
                feedback.Text = $"Ready to allow {peer.DeviceName}.";
        };
        // A coordinator can never enable resources here, whatever the selection.
        if (settings.Role == FleetRole.Coordinator)
        {
            resources.IsEnabled = false;
            feedback.Text = "This computer coordinates the fleet. Change its role in Advanced → Fleet Mode to use it as a worker.";
        }
        return Section("Shared resources", resources, permission, requester, InfoText("Availability does not grant library access. The selected computer must also have processing permission for each project."), feedback);
    }

    /// <summary>
    /// Lists the paired peers by name and shows, for the selected peer, the projects shared each
    /// way. The selection and lookups are held in one PeerSharing object.
    /// </summary>
    private Control BuildShareBrainProjects()
    {
        var host = _backgroundHost;
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(peer => peer.DeviceName).ToArray();
        // The first peer by name starts selected; with no peers the index is -1.
        var picker = new ComboBox { ItemsSource = peers.Select(peer => peer.DeviceName).ToArray(), SelectedIndex = peers.Length == 0 ? -1 : 0, MinWidth = 260 };
        var mine = new StackPanel { Spacing = 7 };
        var received = new StackPanel { Spacing = 7 };
        var feedback = InfoText("");
        // The peer state holds the selection, the lookup version and the pending lookup, so a
        // slow reply for an earlier peer never overwrites a newer list.
        var sharing = new PeerSharing { mine = mine, picker = picker, peers = peers, owner = this, host = host, feedback = feedback, received = received };
        picker.SelectionChanged += sharing.PeerChanged;
        var panel = new StackPanel { Spacing = 10, Children = { picker, Section("My projects shared with this computer", InfoText("Check to share. Uncheck to stop access. Only projects you own are listed here."), mine), Section("Projects shared with me", InfoText("Only projects this computer is allowed to see appear here."), received), Button("Refresh shared projects", sharing.RefreshPeer), feedback } };
        // The PeerSharing state is hooked to the panel's attach and detach from the visual tree,
        // so it follows the panel's time on screen.
        panel.AttachedToVisualTree += sharing.Attached;
        panel.DetachedFromVisualTree += sharing.Detached;
        return Section("Projects", panel);
    }

    private Control BuildStreamlinedShell()
    {
        // A 210-wide navigation column beside the content; rows hold the content, then the error
        // banner, then the footer.
        var outer = new Grid { Margin = new Avalonia.Thickness(18), ColumnDefinitions = new ColumnDefinitions("210,*"), ColumnSpacing = 18, RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        // The rail and content hosts are kept in fields so later rendering can replace their
        // content.
        _navigationRailHost = new ContentControl { Content = BuildNavigationRail() };
        outer.Children.Add(_navigationRailHost);
        _navigationHost = new ContentControl { VerticalContentAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(_navigationHost, 1);
        outer.Children.Add(_navigationHost);
        Grid.SetRow(_errorBanner, 1);
        Grid.SetColumnSpan(_errorBanner, 2);
        outer.Children.Add(_errorBanner);
        // Footer columns: the license and status text take the remaining width, the cancel button
        // sizes to fit, and the progress bar gets 230.
        var footer = new Grid { Margin = new Avalonia.Thickness(0, 14, 0, 0), ColumnDefinitions = new ColumnDefinitions("*,Auto,230") };
        Grid.SetRow(footer, 2);
        Grid.SetColumnSpan(footer, 2);
        var offline = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        offline.Children.Add(_offlineLicenseText);
        Grid.SetColumn(_statusText, 1);
        offline.Children.Add(_statusText);
        footer.Children.Add(offline);
        _cancelButton.Margin = new Avalonia.Thickness(10, 0, 0, 0);
        Grid.SetColumn(_cancelButton, 1);
        footer.Children.Add(_cancelButton);
        _progressBar.Margin = new Avalonia.Thickness(10, 0, 0, 0);
        Grid.SetColumn(_progressBar, 2);
        footer.Children.Add(_progressBar);
        outer.Children.Add(footer);
        // Dirty tracking is attached and the first route rendered only after every host and footer
        // control is in place.
        AttachProjectDirtyTracking();
        RenderRoute();
        return outer;
    }
}
