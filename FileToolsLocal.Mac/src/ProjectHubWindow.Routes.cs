/*
 * Builds the hub's code-built screens and dialogs: fleet setup and job queue, the job list per
 * computer, paired-device access, the review of missing originals, the live inventory card,
 * inventory export and link dialogs, the route into the sensitive-information review, and shared
 * resources. Each builder reads its settings and the paired peers (sorted by device name), creates
 * the controls, and stores them in a state object whose methods become the event handlers. Panels
 * with timers wire their attach and detach events to that object, and the timers are created here
 * but not started. Dialogs are shown modally over this window with ShowDialog(this).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// Builders for the screens whose state lives in the nested classes (FleetSetupPanel,
// FleetPageState, JobQueuePanel, DeletionReview, ...). The routes show these versions; the
// older inline Fleet and inventory builders (ProjectHubWindow.InlineFleetScreens.cs) are left out of the build.
public sealed partial class ProjectHubWindow
{
    /// <summary>
    /// Fleet setup (role, workers or coordinator, availability) above the live worker list, this
    /// computer's worker status and the coordinator's job queue, refreshed while shown.
    /// </summary>
    private Control BuildFleetPage()
    {
        // Everything on the page is stacked under this root, which is wrapped in a scroll viewer
        // on both return paths.
        var root = new StackPanel { Spacing = 14 };
        root.Children.Add(PageHeading("Advanced · Fleet Mode",
            "One coordinator assigns approved project work to up to 11 workers: 12 computers total."));
        root.Children.Add(InfoText(
            "The coordinator schedules work. The project owner checks and applies results. Computers connect directly on your local network; no cloud relay is required."));
        // Without a background host there are no fleet settings to load, so the page shows only a
        // hint and stops. Past this check, every host reference handed to the state objects is
        // non-null.
        if (_backgroundHost == null)
        {
            root.Children.Add(InfoText("Start Central Brain normally to configure fleet processing."));
            return Scroll(root);
        }
        var host = _backgroundHost;
        // The settings are read once, when the page is built. Labels and checkbox states below
        // reflect this snapshot and are not rebuilt after a save.
        var settings = host.FleetSettings.Load();
        var status = InfoText("");
        // The sorted peer array is the shared index map: coordinator combo item i and worker
        // checkbox i both belong to peers[i]. If the saved coordinator is no longer paired,
        // FindIndex gives -1 and the combo starts with nothing selected.
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        // The role items follow the FleetRole order, so the saved role is the selected index.
        var setup = new FleetSetupPanel
        {
            settings = settings,
            host = host,
            peers = peers,
            window = this,
            status = status,
            role = new ComboBox { ItemsSource = new[] { "Off · independent computer", "Coordinator · assign work", "Worker · process approved work" }, SelectedIndex = (int)settings.Role, MinWidth = 300 },
            coordinator = new ComboBox { ItemsSource = peers.Select(p => p.DeviceName).ToArray(), SelectedIndex = Array.FindIndex(peers, p => p.DeviceId == settings.CoordinatorDeviceId), MinWidth = 260 },
            available = new CheckBox { Content = "Make this computer available for shared processing", IsChecked = settings.ResourcesEnabled },
            paused = new CheckBox { Content = "Pause new fleet jobs", IsChecked = settings.PauseNewWork },
            workers = new List<(string DeviceId, CheckBox Input)>(),
            coordinatorOptions = new StackPanel { Spacing = 8 },
            workerOptions = new StackPanel { Spacing = 8 }
        };
        // One checkbox per paired peer, ticked when its id is already in ApprovedWorkerIds.
        var workerList = new StackPanel { Spacing = 7 };
        foreach (var peer in peers)
        {
            var box = new CheckBox { Content = peer.DeviceName, IsChecked = settings.ApprovedWorkerIds.Contains(peer.DeviceId) };
            // The device id is kept next to its checkbox so a save can turn ticked boxes back into
            // worker ids without relying on display names.
            setup.workers.Add((peer.DeviceId, box));
            workerList.Children.Add(box);
        }
        setup.coordinatorOptions.Children.Add(InfoText("Choose up to 11 paired workers. Each worker must choose this coordinator and enable resources on its own computer."));
        setup.coordinatorOptions.Children.Add(workerList);
        setup.workerOptions.Children.Add(InfoText("Allow processing requests only from this paired coordinator. Project processing permission is still checked for every job."));
        setup.workerOptions.Children.Add(setup.coordinator);
        setup.workerOptions.Children.Add(setup.available);
        // The initial SelectedIndex was set in the initializer, before this handler existed, so
        // SelectionChanged never fired for the saved role. RefreshRoleOptions is therefore called
        // once by hand to show the matching option panel.
        setup.role.SelectionChanged += setup.OnRoleChanged;
        setup.RefreshRoleOptions();
        // Owned projects are loaded through setup.TryLoadProject. Null results and projects that
        // DeviceJobRuntime does not report as locally owned are dropped, so the queue picker
        // offers only this computer's projects.
        var page = new FleetPageState
        {
            hub = this,
            host = host,
            peers = peers,
            status = status,
            owned = _registry.ListProjects().Select(setup.TryLoadProject)
                .Where(p => p != null && DeviceJobRuntime.IsLocallyOwned(p, null)).Cast<FenviTiaProject>().ToArray(),
            localWorker = new StackPanel { Spacing = 8 },
            liveWorkers = new StackPanel { Spacing = 8 },
            queue = new StackPanel { Spacing = 8 },
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) }
        };
        // Index -1 when no project is owned, so nothing is preselected; otherwise the first owned
        // project, in registry order.
        page.projects = new ComboBox { ItemsSource = page.owned.Select(p => p.Name).ToArray(), SelectedIndex = page.owned.Length == 0 ? -1 : 0, MinWidth = 260 };
        // The 5-second tick is only subscribed here. Starting and stopping it is left to the
        // page's attach and detach handlers.
        page.timer.Tick += page.OnTimerTick;
        // The setup buttons call methods on the same FleetSetupPanel that holds the role,
        // coordinator, worker and pause inputs, so a save reads exactly these controls.
        var setupPanel = Section("This computer", setup.role, setup.coordinatorOptions, setup.workerOptions, setup.paused,
            Button("Save fleet setup", setup.SaveFleetSettings),
            InfoText("To add an unpaired worker, pair it in Share Brain, then return here to select it for this fleet."),
            Button("Pair another computer in Share Brain", page.OnShareBrainClicked));
        // Setup starts expanded only while the computer is not in a fleet.
        setup.setup = new Expander { Header = "Fleet setup", Content = setupPanel, IsExpanded = settings.Role == FleetRole.Standalone };
        // Summary chosen from the saved role. For example, a coordinator with 3 approved ids reads
        // "Coordinator · 3 of 11 workers selected"; a standalone computer gets the neutral prompt.
        root.Children.Add(InfoText(
            settings.Role == FleetRole.Coordinator ? $"Coordinator · {settings.ApprovedWorkerIds.Count} of 11 workers selected" :
            settings.Role == FleetRole.Worker ? "Worker · processing requires your resource permission" :
            "Choose how this computer will participate."));
        // Both shortcuts go through setup, which owns the role combo and the expander.
        root.Children.Add(Row(Button("Create a fleet", setup.ChooseCoordinator), Button("Join a fleet", setup.ChooseWorker)));
        root.Children.Add(setup.setup);
        // The pause label is fixed from PauseNewWork at build time, e.g. "Resume new jobs" when
        // new work is already paused.
        root.Children.Add(Row(Button(settings.PauseNewWork ? "Resume new jobs" : "Pause new jobs", setup.TogglePause), Button("Leave fleet", page.OnLeaveFleetClicked)));
        root.Children.Add(status);
        // The queue section uses page.projects, which was filled from page.owned, so the selected
        // index lines up with the owned array.
        root.Children.Add(Section("Queue project work", InfoText("Select a project owned by this computer. Only approved workers receive the files required for their assigned jobs. Credentials stay on their own computers."),
            page.projects, Row(Button("Queue processing", page.OnQueueProjectClicked), Button("Refresh", page.OnRefreshClicked))));
        root.Children.Add(Section("Workers", page.liveWorkers));
        root.Children.Add(Section("This computer as a worker", page.localWorker));
        root.Children.Add(Section("Fleet jobs", page.queue));
        // Binding to the visual tree lets the page start refreshing when shown and stop when
        // navigated away, instead of ticking for a screen nobody sees.
        root.AttachedToVisualTree += page.OnAttached;
        root.DetachedFromVisualTree += page.OnDetached;
        return Scroll(root);
    }

    /// <summary>
    /// The jobs of this computer or of one paired computer, reloaded every few seconds while shown.
    /// </summary>
    private Control BuildJobQueuePanel()
    {
        // Peers are sorted the same way as on the other screens. In the source combo they sit one
        // place after "This computer", so combo index 2 means peers[1].
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        // Unlike the fleet page, host is taken as is, so the panel may receive a null background
        // host.
        var panel = new JobQueuePanel
        {
            host = _backgroundHost,
            window = this,
            peers = peers,
            source = new ComboBox { ItemsSource = new[] { "This computer" }.Concat(peers.Select(p => p.DeviceName)).ToArray(), SelectedIndex = 0, MinWidth = 260 },
            rows = new StackPanel { Spacing = 10 },
            status = InfoText("Jobs on this computer"),
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) }
        };
        // The 3-second refresh and the source change both go through the panel, which reads
        // source.SelectedIndex to decide whose jobs to load.
        panel.timer.Tick += panel.OnTimerTick;
        panel.source.SelectionChanged += panel.OnSourceChanged;
        var content = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(InfoText("Progress comes from the executing worker. Remote jobs shown here are limited to this paired computer's authorized requests."));
        // "Reload devices" is separate from "Refresh jobs": the peer list was loaded once above,
        // and only the panel's own handler can rebuild it.
        content.Children.Add(Row(panel.source, Button("Refresh jobs", panel.OnRefreshClick), Button("Reload devices", panel.OnReloadScreenClick)));
        content.Children.Add(panel.status);
        content.Children.Add(panel.rows);
        // As with the fleet page, the timer's lifetime follows whether this content is on screen.
        content.AttachedToVisualTree += panel.OnAttached;
        content.DetachedFromVisualTree += panel.OnDetached;
        return content;
    }

    /// <summary>
    /// Retention of project copies whose originals went missing: saving the policy, previewing
    /// missing originals and removing only the ones the user confirms were deleted.
    /// </summary>
    private async Task ShowOriginalRetentionReviewAsync()
    {
        // Nothing opens without a current project, or when CanLeaveCurrentScreenAsync declines,
        // which avoids running a review over unsettled work.
        if (_currentProject is null || !await CanLeaveCurrentScreenAsync()) return;
        // The checkbox starts from the project's saved policy, and a project without a policy
        // counts as not deleting, matching the default described to the user.
        var review = new DeletionReview
        {
            stopping = new CancellationTokenSource(),
            service = new ExternalDeletionReviewService(_registry),
            project = _currentProject,
            owner = this,
            candidates = new StackPanel { Spacing = 9 },
            choices = new List<(ExternalDeletionCandidate, CheckBox)>(),
            feedback = InfoText("Retention is on by default. Missing or moved originals do not remove saved project content."),
            delete = new CheckBox { Content = "Delete from project on delete?", IsChecked = _currentProject.ExternalDeletionPolicy?.DeleteFromProjectOnDelete ?? false },
            window = new Window { Title = "Original file retention", Width = 720, Height = 620, MinWidth = 450, MinHeight = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner }
        };
        ToolTip.SetTip(review.delete, "Off by default: retain the last project copy if its original disappears. Only confirmed deletions can remove project assets. Moves always stay. Missing paths may be moves and require review.");
        // These buttons are created after the initializer because their handlers are instance
        // methods of review, which cannot be referenced while it is still being constructed.
        review.save = Button("Save policy", review.Retention);
        review.remove = DangerButton("Remove selected from project", review.Apply);
        // The Closed handler lets the review object react when the user closes the window by any
        // route, not only through the Close button.
        review.window.Closed += review.WindowClosed;
        review.window.Content = Scroll(new StackPanel
        {
            Margin = new Thickness(22), Spacing = 14, Children =
            {
                InfoText("Keep project content when originals move or disappear. A filesystem watcher cannot reliably tell every move from a deletion."),
                review.delete, review.save, review.feedback, review.candidates,
                Row(Button("Check missing originals", review.Review), review.remove, Button("Close", review.CloseClicked))
            }
        });
        // ShowDialog completes when the window closes. The finally block disposes the cancellation
        // source even if showing the dialog throws, after any close handling has had its chance to
        // cancel.
        try { await review.window.ShowDialog(this); }
        finally { review.stopping.Dispose(); }
    }

    /// <summary>
    /// Paired computers with their library, processing and shared-memory access; it re-reads the
    /// devices whenever pairing or grants change while shown.
    /// </summary>
    private Control BuildDevicePanel()
    {
        // The left and top margins are zero and the top is 12, matching the job queue panel's
        // spacing.
        var content = new StackPanel { Spacing = 14, Margin = new Thickness(0, 12, 0, 0) };
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        // The 1-second interval is the shortest refresh on these screens, so pairing and grant
        // changes appear almost at once.
        var state = new DevicePanelState
        {
            hub = this,
            host = _backgroundHost,
            content = content,
            devices = new StackPanel { Spacing = 10 },
            feedback = InfoText(""),
            peers = peers,
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }
        };
        content.Children.Add(InfoText("Pair and approve library access in one place. Only projects you own can be granted. Nothing is shared until you explicitly approve it."));
        content.Children.Add(state.devices);
        state.timer.Tick += state.OnRefreshTick;
        content.AttachedToVisualTree += state.OnAttached;
        content.DetachedFromVisualTree += state.OnDetached;
        // Feedback goes below the device list, so messages appear after the rows they concern.
        content.Children.Add(state.feedback);
        // One refresh runs right away so the list is filled before the first tick or attach event.
        state.RefreshDevices();
        return content;
    }

    /// <summary>
    /// The live inventory CSV of the open project: its state and place, stop or resume updates,
    /// open it, export another copy. The card follows the runner's updates while shown.
    /// </summary>
    private Control BuildLiveInventoryCard()
    {
        var project = _currentProject;
        // Without an open project, a plain hint takes the card's place.
        if (project == null) return InfoText("Open a project to see its inventory.");
        // runner is null when there is no background host. The card and its handlers receive it as
        // is.
        var card = new LivingInventoryCard
        {
            runner = _backgroundHost?.InventoryExports,
            project = project,
            owner = this,
            status = InfoText(""),
            location = new SelectableTextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 },
            toggle = new Button { MinHeight = 32 },
            open = new Button { Content = "Open CSV", MinHeight = 32 },
            feedback = InfoText("")
        };
        // LiveInventoryState gets the same control instances as the card, so the card's toggle and
        // the state's open and refresh handlers all write into one status line, location text and
        // feedback.
        var live = new LiveInventoryState { runner = card.runner, project = project, owner = this, status = card.status, location = card.location, toggle = card.toggle, open = card.open, feedback = card.feedback };
        card.toggle.Click += card.ToggleClicked;
        card.open.Click += live.OnOpenClicked;
        // The export button passes false, so the export dialog is scoped to the open project
        // rather than the whole app.
        var panel = new StackPanel { Spacing = 8, Children = { card.status, card.location,
            InfoText("This CSV is generated from your assets and metadata. It is one way, and it does not start processing. Stop live updates anytime to keep the file as a snapshot."),
            Row(card.open, card.toggle, Button("Export another copy", async (_, _) => await ShowInventoryExportWindowAsync(false)), Button("Refresh status", live.OnRefreshClicked)), card.feedback } };
        panel.AttachedToVisualTree += card.OnAttached;
        panel.DetachedFromVisualTree += card.OnDetached;
        // Render runs once before the card is shown so status, location and toggle text are set
        // before the runner sends any updates.
        card.Render();
        return Section("Live inventory", panel);
    }

    /// <summary>Exports the app or open project inventory as CSV, optionally as the live inventory.</summary>
    private async Task ShowInventoryExportWindowAsync(bool application)
    {
        // Application scope uses a null project. The runner lookup below then asks for the
        // app-wide target.
        var project = application ? null : _currentProject;
        if (!application && project == null) return;
        // Reaching the project branch means the check above found a project, so Name can be read.
        var title = application ? "App inventory" : project!.Name + " inventory";
        var runner = _backgroundHost?.InventoryExports;
        // existing is null when no runner exists or no live target is registered for this scope.
        // The checkbox label and the intro text both branch on it.
        var existing = runner?.GetTargetForScope(project?.ProjectId, true);
        // In application scope project is null. existingTarget can also hold null, so handlers
        // must not assume either is present.
        var state = new InventoryExportState
        {
            application = application,
            owner = this,
            service = new InventoryExportService(_registry),
            project = project!,
            title = title,
            existingTarget = existing!,
            feedback = InfoText("Choose where to save the CSV."),
            window = new Window { Title = "Export " + title, Width = 620, Height = 480, MinWidth = 430, MinHeight = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner },
            living = new CheckBox
            {
                Content = existing == null ? "Keep this copy updated (live inventory)" : "Use the chosen location for this live inventory",
                IsChecked = false,
                IsEnabled = runner != null && string.IsNullOrWhiteSpace(runner.ConfigurationError)
            }
        };
        // Created after the initializer for the same reason as in the retention review: the
        // handler is a method of the state object being built.
        state.export = PrimaryButton("Choose location & export CSV", state.OnExportClicked);
        // The intro has three forms: no target (created automatically), an enabled target
        // ("already generated at"), or a stopped target ("a snapshot at"). The last two append the
        // target path.
        state.window.Content = Scroll(new StackPanel { Margin = new Thickness(22), Spacing = 14, Children =
        {
            InfoText(existing == null
                ? "Live inventory is created automatically. Choose whether this exported copy should receive updates too."
                : (existing.Enabled ? "Your live inventory is already generated at:\n" : "Your saved inventory is currently a snapshot at:\n") + existing.Path),
            InfoText("Leave live updates unchecked to export another snapshot. This does not stop an existing live inventory. Checking it makes the chosen location the live inventory for this scope."),
            state.living,
            InfoText("Includes available asset, source, processing, OCR, indexing, tags and metadata fields. Exporting never starts processing or extracts new metadata."),
            state.feedback,
            Row(Button("Close", state.OnCloseClicked), state.export)
        } });
        // The task completes only when the export window closes.
        await state.window.ShowDialog(this);
    }

    /// <summary>Every living inventory link: stop, resume or remove each, and refresh them all.</summary>
    private async Task ShowInventoryLinksAsync()
    {
        var runner = _backgroundHost?.InventoryExports;
        // With no runner there are no links to list, so a notice is shown instead of an empty
        // dialog.
        if (runner == null)
        {
            await ShowNoticeAsync("Living exports", "Start Central Brain normally to manage living inventory exports.");
            return;
        }
        var view = new InventoryLinksView
        {
            list = new StackPanel { Spacing = 10 },
            runner = runner,
            owner = this,
            feedback = InfoText(""),
            window = new Window { Title = "Living inventory exports", Width = 700, Height = 560, MinWidth = 460, MinHeight = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner }
        };
        // Rendering before the window content is assigned puts the list rows in place before the
        // dialog first appears.
        view.Render();
        view.window.Content = Scroll(new StackPanel { Margin = new Thickness(22), Spacing = 14, Children =
        {
            InfoText("App and project inventories update automatically by default. Stop updates to keep a CSV as a snapshot. Removing a living link leaves the exported file intact."),
            view.list, view.feedback,
            Row(Button("Refresh all", view.RefreshClicked), Button("Close", view.CloseClicked))
        } });
        // Completes when the links window closes.
        await view.window.ShowDialog(this);
    }

    /// <summary>
    /// The sensitive-information review of the open project. An imported copy is reviewed by its
    /// owner, and a project without protection is sent to the protection setup first.
    /// </summary>
    private async Task OpenPrivateProtectionReviewAsync()
    {
        // Reentry is ignored while another operation holds _isBusy.
        if (_currentProject is null || _isBusy)
            return;
        var project = _currentProject;
        // An imported portable copy never opens the review. Its decisions belong to the owner, so
        // only an explanation is shown.
        if (IsImportedPortableCopy(project))
        {
            await ShowNoticeAsync(
                "Owner-managed protection",
                "The project owner reviews sensitive information. This shared copy contains their protected working content; original-text previews and review decisions stay on their computer.");
            return;
        }
        // The comparison with true treats a missing Redaction block the same as a disabled one,
        // and both lead to setup first.
        if (project.Redaction?.Enabled != true)
        {
            await ConfigureLocalRedactionAsync();
            return;
        }
        // Only an owned project with protection enabled reaches the review itself.
        ShowPrivateProtectionReview(project);
    }

    /// <summary>
    /// Offers this computer's processing to one paired coordinator. Turning it on makes this
    /// computer that coordinator's worker; a coordinator cannot offer resources.
    /// </summary>
    private Control BuildSharedResources()
    {
        // The background host is assumed to be running here; the fleet settings are read from it
        // once.
        var settings = _backgroundHost!.FleetSettings.Load();
        var paired = _lanSharing.Store.Load().KnownPeers.OrderBy(peer => peer.DeviceName).ToArray();
        var sharing = new ResourceSharing
        {
            settings = settings,
            paired = paired,
            owner = this,
            feedback = InfoText(""),
            permission = InfoText("Allow processing requests from this computer:"),
            resources = new CheckBox { Content = "Make this computer available for shared processing", IsChecked = settings.ResourcesEnabled },
            requester = new ComboBox { ItemsSource = paired.Select(peer => peer.DeviceName).ToArray(), MinWidth = 260 }
        };
        // The first paired peer matching sharing.IsCoordinator is preselected. With no match the
        // index is -1, which disables the resource checkbox on the next line.
        sharing.requester.SelectedIndex = Array.FindIndex(paired, sharing.IsCoordinator);
        // Resources can be offered only with a chosen requester and a role other than Coordinator.
        // For example, a worker with no matching peer sees the box disabled.
        sharing.resources.IsEnabled = sharing.requester.SelectedIndex >= 0 && settings.Role != FleetRole.Coordinator;
        // The coordinator message takes precedence; the missing-requester hint shows only for
        // non-coordinators.
        if (settings.Role == FleetRole.Coordinator)
            sharing.feedback.Text = "This computer coordinates the fleet. Change its role in Advanced → Fleet Mode to use it as a worker.";
        else if (sharing.requester.SelectedIndex < 0)
            sharing.feedback.Text = "Choose the paired computer first, then enable resources.";
        // Both handlers are attached after the initial values are set, so building the section
        // triggers neither of them.
        sharing.resources.IsCheckedChanged += sharing.ResourceChanged;
        sharing.requester.SelectionChanged += sharing.RequesterChanged;
        return Section("Shared resources", sharing.resources, sharing.permission, sharing.requester,
            InfoText("Availability does not grant library access. The selected computer must also have processing permission for each project."), sharing.feedback);
    }
}
