/*
 * Holds the per-row and per-panel state behind the hub window's device-access, job-queue and
 * fleet-setup views. Each object keeps its own controls plus a back-reference to the window or the
 * shared rows context, and its methods have event-handler signatures. Access edits are read from
 * checkboxes, stored through the background host's device policy store, and then the window's
 * observed state is rebuilt. The job panel lists jobs from this computer or from a chosen paired
 * peer over a LAN session, merging overlapping refreshes and dropping stale results. The fleet
 * panel writes the role, coordinator, approved workers and pause flags into fleet settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private sealed class PairedDeviceRow
    {
        public LanTrustedDevice device;
        public DeviceRowsContext rowsContext;

        /// <summary>
        /// Matches on DeviceId alone, so a known peer counts as this trusted device even if its
        /// other fields differ.
        /// </summary>
        internal bool IsSameDevice(LanKnownPeer p)
        {
            return p.DeviceId == device.DeviceId;
        }

        internal void OnManageClick(object? sender, RoutedEventArgs e)
        {
            rowsContext.window.OpenDevicePolicySheet(device.DeviceId);
        }
    }

    private sealed class DeviceAccessEditor
    {
        public CheckBox all;
        /// <summary>
        /// What a ticked box means depends on the All box: with All off a ticked project is
        /// included, and with All on an unticked project is excluded.
        /// </summary>
        public List<(string ProjectId, CheckBox Input)> choices;
        public Expander projectPicker;
        public CheckBox data;
        public CheckBox process;
        public CheckBox memoryRead;
        public CheckBox memoryContribute;
        public TextBlock rowFeedback;
        /// <summary>
        /// Null until a save or revoke stores a grant; its Epoch is passed to the next SaveGrant,
        /// or an empty string while it is null.
        /// </summary>
        public DeviceAccessGrant? saved;
        public TextBlock summary;
        public PairedDeviceRow deviceRow;

        internal void OnAllClick(object? sender, RoutedEventArgs e)
        {
            // Checking All ticks every project so the exception list starts empty; unchecking All
            // leaves the existing ticks as they are.
            if (all.IsChecked == true)
            {
                foreach (var project in choices)
                {
                    project.Input.IsChecked = true;
                }
            }

            projectPicker.Header = all.IsChecked == true
                ? "Project exceptions"
                : "Choose projects";
            // The picker stays open while choosing projects one by one, and closes when it only
            // lists exceptions to All.
            projectPicker.IsExpanded = all.IsChecked != true;
        }

        internal void Save(object? sender, RoutedEventArgs e)
        {
            try
            {
                var accessStates = new[]
                {
                    data.IsChecked == true,
                    process.IsChecked == true,
                    memoryRead.IsChecked == true,
                    memoryContribute.IsChecked == true,
                };
                // Access counts as enabled if any one of the four flags is on; with all four off
                // the grant is saved as disabled.
                var enabled = accessStates.Any(value => value);
                // Only an enabled grant needs a project, so a disabled grant may be saved with
                // nothing ticked.
                if (enabled && all.IsChecked != true && !choices.Any(choice => choice.Input.IsChecked == true))
                {
                    rowFeedback.Text = "Choose at least one project, or select All my projects, before saving access.";
                    return;
                }
                var window = deviceRow.rowsContext.window;
                var device = deviceRow.device;
                // Example: All on with projects A, B and C where only B is unticked gives
                // AllOwnedProjects true, Included [] and Excluded [B]; All off with only A ticked
                // gives Included [A] and Excluded [].
                var grant = window._backgroundHost.DevicePolicies.SaveGrant(device.DeviceId, new DeviceAccessGrant
                {
                    Enabled = enabled,
                    DataAccess = data.IsChecked == true,
                    AllowProcessing = process.IsChecked == true,
                    MemoryRead = memoryRead.IsChecked == true,
                    MemoryContribute = memoryContribute.IsChecked == true,
                    AllOwnedProjects = all.IsChecked == true,
                    IncludedProjectIds = all.IsChecked == true
                        ? []
                        : choices.Where(choice => choice.Input.IsChecked == true).Select(choice => choice.ProjectId).ToList(),
                    ExcludedProjectIds = all.IsChecked == true
                        ? choices.Where(choice => choice.Input.IsChecked != true).Select(choice => choice.ProjectId).ToList()
                        : [],
                }, saved?.Epoch ?? "", device.PairedAtUtc);
                // Keeps the grant returned by the store rather than the one built here, so the
                // next save sends the stored epoch.
                saved = grant;
                // The summary is worked out against the owned project ids held in the rows
                // context.
                summary.Text = DeviceAccessSummary(grant, deviceRow.rowsContext.owned.Select(p => p.ProjectId).ToArray());
                rowFeedback.Text = "Saved. " + summary.Text;
                window.observedState = window.BuildDeviceAccessPanelState();
            }
            catch (Exception ex)
            {
                // On failure, saved and the summary keep their earlier values and only the
                // feedback line changes.
                rowFeedback.Text = "Access was not saved: " + ex.Message;
            }
        }

        internal void Revoke(object? sender, RoutedEventArgs e)
        {
            try
            {
                var window = deviceRow.rowsContext.window;
                window._backgroundHost.DevicePolicies.Revoke(deviceRow.device.DeviceId);
                // The grant is read back after revoking so that saved matches the store and its
                // epoch is used on a later save.
                saved = window._backgroundHost.DevicePolicies.GetGrant(deviceRow.device.DeviceId);
                // Only the four access flags are cleared; the All box and the project boxes keep
                // their ticks.
                data.IsChecked = process.IsChecked = memoryRead.IsChecked = memoryContribute.IsChecked = false;
                summary.Text = "Access off";
                rowFeedback.Text = "All project access is off. The computer stays paired so you can approve it again here.";
                window.observedState = window.BuildDeviceAccessPanelState();
            }
            catch (Exception ex)
            {
                rowFeedback.Text = "Could not revoke access: " + ex.Message;
            }
        }
    }

    private sealed class KnownPeerRow
    {
        public LanKnownPeer peer;
        public DeviceRowsContext rowsContext;

        internal void OnManageClick(object? sender, RoutedEventArgs e)
        {
            rowsContext.window.OpenDevicePolicySheet(peer.DeviceId);
        }
    }

    private sealed class JobQueuePanel
    {
        /// <summary>
        /// True between OnAttached and OnDetached; while false, refreshes do nothing and results
        /// that arrive are discarded.
        /// </summary>
        public bool attached;
        public bool loading;
        /// <summary>
        /// Together with loading, merges overlapping requests: any number of requests made during
        /// one load lead to just one more refresh after it.
        /// </summary>
        public bool refreshPending;
        /// <summary>
        /// Raised by OnSourceChanged; a refresh that started under an older value throws its result
        /// away.
        /// </summary>
        public int sourceVersion;
        public ComboBox source;
        /// <summary>
        /// Entry 0 of the source combo is this computer, so combo index i maps to peers[i - 1].
        /// </summary>
        public LanKnownPeer[] peers;
        public ApplicationBackgroundHost host;
        public ProjectHubWindow window;
        public StackPanel rows;
        public TextBlock status;
        public DispatcherTimer timer;

        internal async Task RefreshAsync()
        {
            if (!attached)
                return;
            if (loading)
            {
                refreshPending = true;
                return;
            }
            loading = true;
            var version = sourceVersion;
            try
            {
                // One ten-second limit covers the connect and the listing together.
                using var readTimeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(10));
                // Example: SelectedIndex 2 picks peers[1]; an index of 0 or -1 gives null, which
                // lists local jobs.
                var peer = source.SelectedIndex > 0
                    ? peers[source.SelectedIndex - 1]
                    : null;
                IReadOnlyList<DeviceJob> selectedJobs;
                if (peer is null)
                {
                    selectedJobs = await host.DeviceJobs.ListAsync(token: readTimeout.Token);
                }
                else
                {
                    await using var session = await window._lanSharing.Client.ConnectAsync(
                        peer,
                        readTimeout.Token);
                    selectedJobs = await session.ListJobsAsync("*", readTimeout.Token);
                }
                // Checked after the awaits, because the panel may have been detached or the source
                // changed while the list was loading.
                if (!attached || version != sourceVersion)
                    return;
                rows.Children.Clear();
                status.Text = $"Actual jobs on {peer?.DeviceName ?? "this computer"} · refreshed {DateTime.Now:t}";
                // At most 100 jobs are shown; the empty message appears only when no job came back
                // at all.
                foreach (var job in selectedJobs.Take(100))
                {
                    // Example: message "Indexing" with progress 3 of 10 and no error gives
                    // "Indexing · 3/10"; a non-blank error is added on a new line.
                    var detail = InfoText(
                        $"{job.Message}{(job.ProgressTotal > 0 ? $" · {job.ProgressCurrent}/{job.ProgressTotal}" : "")}{(string.IsNullOrWhiteSpace(job.Error) ? "" : "\n" + job.Error)}");
                    // The button is disabled for jobs that have ended or already have cancellation
                    // requested.
                    var cancel = new Button
                    {
                        Content = job.CancellationRequested ? "Cancellation requested" : "Cancel job",
                        IsEnabled = !job.IsTerminal && !job.CancellationRequested,
                    };
                    // The handler captures the peer of this refresh, so the cancel goes to the
                    // device the list came from even if the source has changed since.
                    cancel.Click += async (_, _) =>
                    {
                        // Disabled before the await to stop repeat clicks; if the cancel fails it
                        // stays disabled and the error replaces the detail text.
                        cancel.IsEnabled = false;
                        try
                        {
                            if (peer is null)
                            {
                                await host.DeviceJobs.CancelAsOwnerAsync(job.JobId);
                            }
                            else
                            {
                                await using var session = await window._lanSharing.Client.ConnectAsync(peer);
                                await session.CancelJobAsync(job.JobId, "*");
                            }
                            // If a load is already running, this only marks a pending refresh.
                            await RefreshAsync();
                        }
                        catch (Exception ex)
                        {
                            detail.Text = "Could not cancel: " + ex.Message;
                        }
                    };
                    // PrepareProject jobs are titled "Prepare assets", and every other kind
                    // "Update search".
                    rows.Children.Add(Section(
                        (job.Kind == DeviceJobKind.PrepareProject ? "Prepare assets" : "Update search") +
                        " · " + job.State,
                        InfoText(
                            $"Project {job.ProjectId} · Job {job.JobId}\nRequested {job.CreatedUtc.ToLocalTime():g}"),
                        detail,
                        cancel));
                }
                if (selectedJobs.Count == 0)
                    rows.Children.Add(InfoText("No jobs are recorded for this view."));
            }
            catch (Exception ex)
            {
                // Errors are shown only while attached, so a detached panel's controls are left
                // alone.
                if (attached)
                    status.Text = "Jobs unavailable: " + ex.Message;
            }
            finally
            {
                // loading is cleared before the pending refresh starts, otherwise that refresh
                // would just mark itself pending again; it is started without being awaited.
                loading = false;
                if (attached && refreshPending)
                {
                    refreshPending = false;
                    _ = RefreshAsync();
                }
            }
        }

        /// <summary>
        /// Exceptions inside RefreshAsync are caught there, so these async void handlers do not
        /// rethrow them.
        /// </summary>
        internal async void OnTimerTick(object? sender, EventArgs e)
        {
            await RefreshAsync();
        }

        internal async void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Raised before refreshing: a load already running discards its result, and the merged
            // follow-up reads the new selection.
            sourceVersion++;
            await RefreshAsync();
        }

        internal async void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = true;
            await RefreshAsync();
            // The timer starts only after the first refresh has finished.
            timer.Start();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = false;
            timer.Stop();
        }

        internal async void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        internal void OnReloadScreenClick(object? sender, RoutedEventArgs e)
        {
            // Rebuilds the whole devices and jobs screen, not just this list.
            window.RefreshDevicesAndJobsScreen();
        }
    }

    private sealed partial class FleetSetupPanel
    {
        public FleetSettings settings;
        public StackPanel coordinatorOptions;
        public ComboBox role;
        public StackPanel workerOptions;
        public ComboBox coordinator;
        /// <summary>
        /// Pairs each candidate worker's device id with its approval checkbox.
        /// </summary>
        public List<(string DeviceId, CheckBox Input)> workers;
        public ApplicationBackgroundHost host;
        /// <summary>
        /// Indexed directly by the coordinator combo's SelectedIndex, with no offset.
        /// </summary>
        public LanKnownPeer[] peers;
        public CheckBox available;
        public CheckBox paused;
        public TextBlock status;
        public Expander? setup;
        public ProjectHubWindow window;
        public bool attached;
        public bool loading;
        public CancellationTokenSource? refreshCancellation;
        public StackPanel localWorker;
        public StackPanel liveWorkers;
        public StackPanel queue;
        public ComboBox projects;
        public FenviTiaProject[] owned;
        public DispatcherTimer timer;

        internal bool IsCoordinator(LanKnownPeer p)
        {
            // Compares against the settings held in this field, which SaveFleetSettings does not
            // update.
            return p.DeviceId == settings.CoordinatorDeviceId;
        }

        internal void RefreshRoleOptions()
        {
            // Role index 1 shows coordinator options and index 2 shows worker options; index 0
            // shows neither.
            coordinatorOptions.IsVisible = role.SelectedIndex == 1;
            workerOptions.IsVisible = role.SelectedIndex == 2;
        }

        internal void OnRoleChanged(object? sender, SelectionChangedEventArgs e)
        {
            RefreshRoleOptions();
        }

        internal void SaveFleetSettings(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (role.SelectedIndex == 2 && coordinator.SelectedIndex < 0)
                    throw new InvalidOperationException("Choose the paired coordinator first.");
                var approved = workers
                    .Where(item => item.Input.IsChecked == true)
                    .Select(item => item.DeviceId)
                    .ToList();
                // The limit of 11 applies whatever role is chosen, though the approved ids are
                // only kept for the coordinator role.
                if (approved.Count > 11)
                    throw new InvalidOperationException("Choose at most 11 workers.");
                host.FleetSettings.Update(settings =>
                {
                    // The combo index is cast straight to FleetRole, so the combo order must match
                    // the enum values.
                    settings.Role = (FleetRole)role.SelectedIndex;
                    // A coordinator id is kept only for the worker role, and approved workers only
                    // for the coordinator role; other roles clear them.
                    settings.CoordinatorDeviceId = role.SelectedIndex == 2
                        ? peers[coordinator.SelectedIndex].DeviceId
                        : "";
                    settings.ApprovedWorkerIds = role.SelectedIndex == 1
                        ? approved
                        : [];
                    settings.ResourcesEnabled = available.IsChecked == true;
                    settings.PauseNewWork = paused.IsChecked == true;
                });
                status.Text = "Fleet setup saved. Availability and permissions are checked again before work starts.";
                if (setup is not null)
                    setup.IsExpanded = false;
            }
            catch (Exception ex)
            {
                status.Text = "Fleet setup was not saved: " + ex.Message;
            }
        }

        internal void ChooseCoordinator(object? sender, RoutedEventArgs e)
        {
            // Only selects the role and opens the setup section; nothing is saved until
            // SaveFleetSettings runs. setup must be set here.
            role.SelectedIndex = 1;
            setup!.IsExpanded = true;
        }

        internal void ChooseWorker(object? sender, RoutedEventArgs e)
        {
            role.SelectedIndex = 2;
            setup!.IsExpanded = true;
        }

        internal void TogglePause(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The labels below come from the value read before the change. Example:
                // PauseNewWork false is saved as true, the button reads "Resume new jobs", the
                // paused box is ticked and the status says new fleet jobs are paused.
                var current = host.FleetSettings.Load();
                host.FleetSettings.Update(settings => settings.PauseNewWork = !current.PauseNewWork);
                if (sender is Button btn)
                    btn.Content = current.PauseNewWork ? "Pause new jobs" : "Resume new jobs";
                paused.IsChecked = !current.PauseNewWork;
                status.Text = current.PauseNewWork ? "New jobs may start again." : "New fleet jobs paused.";
            }
            catch (Exception ex)
            {
                status.Text = "Could not change availability: " + ex.Message;
            }
        }

        internal FenviTiaProject? TryLoadProject(ProjectRegistryItem item)
        {
            try
            {
                // Any failure to load gives null, so callers can skip projects that can't be read.
                return window._registry.LoadProject(item.ProjectFilePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
