/*
 * Builds the device panels of the project hub: library access and pairing, jobs per device, AI
 * client connections, and a fallback for the fleet page. Each builder reads peers, grants and jobs
 * from `_lanSharing` when it runs, and builds plain controls whose event handlers share local
 * variables through closures. The access panel rebuilds its device list through `LoadDevices`. A
 * two-second `DispatcherTimer` watches the panel's own visual tree to expire Quick Connect codes
 * and report pairing prompts. The jobs panel runs one reload at a time: a pending flag queues
 * another, and a version counter discards results that are no longer current. Timers run only
 * while their panel is attached to the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FileToolsLocal.Core;
using Avalonia.Markup.Xaml.Templates;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// With `accessOnly` set, it returns just the intro text, the device list and the feedback
    /// line. Otherwise it adds the pairing tabs, the expiry and prompt watcher, and the preferred
    /// worker picker.
    /// </summary>
    private Control BuildDeviceAccessPanel(bool accessOnly = false)
    {
        // Captured once; it is used by the recovery step before invitations are created and by the
        // preferred worker picker and save button.
        var host = _backgroundHost;
        var content = new StackPanel { Spacing = 14, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var feedback = InfoText("");
        var devices = new StackPanel { Spacing = 10 };
        // Holds the last pairing state reported, as "challenge:<id>" or "pending:<id>". The timer
        // rewrites `feedback` only when this changes, so the message does not flicker every tick.
        string observedState = "";
        bool attached = false;
        // Disabling covers every descendant of `content`, so the device cards and the other tabs
        // are locked while an invitation is created. Re-enabling also rebuilds the device list,
        // replacing controls that were disabled.
        void SetInvitationInputsEnabled(bool enabled)
        {
            SetDescendantsEnabled(content, enabled);
            if (enabled) RenderDevices();
        }
        // Rebuilds the device list from scratch each time. Any exception, including one from
        // `ToDictionary` when two grants share a device ID that differs only by case, replaces the
        // list with a single attention message.
        void LoadDevices()
        {
            devices.Children.Clear();
            try
            {
                var grants = _lanSharing.DevicePolicies.ListGrants().ToDictionary(grant => grant.DeviceId, StringComparer.OrdinalIgnoreCase);
                // Only projects this computer owns count toward a device's scope, which matches
                // the panel's rule that only owned projects can be granted.
                var projectIds = _lanSharing.GetSharedProjects().Where(project => project.IsLocallyOwned).Select(project => project.ProjectId).ToArray();
                foreach (var peer in _lanSharing.Store.Load().KnownPeers.OrderBy(peer => peer.DeviceName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, Text = peer.DeviceName };
                    var summary = new TextBlock
                    {
                        Classes = { "fleet-capabilities" },
                        Foreground = Brush("#344054"),
                        Text = DeviceAccessSummary(grants.GetValueOrDefault(peer.DeviceId), projectIds)
                    };
                    // Each card's editor gets its own `peer`. When the editor saves, the list is
                    // rebuilt so the summary shows the new grant.
                    var manage = Button("Manage access", async (_, _) =>
                    {
                        await ShowOverlaySheetAsync("Manage library access", new DeviceCapabilityEditor(_lanSharing, peer)
                        {
                            Saved = () => { LoadDevices(); RenderDevices(); }
                        });
                    });
                    devices.Children.Add(new Border
                    {
                        BorderBrush = Brush("#D0D5DD"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(12),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children = { name, summary, manage }
                        }
                    });
                }
                // Runs only when no peers were added. The empty-list message is not shown when an
                // exception stops the loop.
                if (devices.Children.Count == 0)
                    devices.Children.Add(InfoText("No paired computers yet. Use the Pair tab to create or enter a short code."));
            }
            catch (Exception ex) { devices.Children.Add(InfoText("Paired devices need attention: " + ex.Message)); }
        }
        // Alias used as the callback after saves, re-enables and background pairing checks; it
        // reloads the whole list.
        void RenderDevices() => LoadDevices();
        content.Children.Add(InfoText("Pair and approve library access in one place. Only projects you own can be granted. Nothing is shared until you explicitly approve it."));
        content.Children.Add(devices);
        if (accessOnly)
        {
            content.Children.Add(feedback);
            LoadDevices();
            return content;
        }
        var pairingCode = new SelectableTextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var invitationPanel = new StackPanel { Spacing = 8 };
        // The latest private invitation, read by the Advanced copy buttons. It stays null until a
        // create succeeds.
        LanInvitation? invitation = null;
        bool creatingInvitation = false;
        var quickCode = new SelectableTextBlock { FontSize = 34, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var quickExpiry = InfoText("");
        // Set from the session's real expiry. The timer compares this value, not the fixed "five
        // minutes" text, to decide when the code has expired.
        DateTime? quickExpiresUtc = null;
        // Relies on the Quick Connect button being the first `Button` child of `invitationPanel`.
        // Adding another button before it would make this lookup disable and enable the wrong
        // control.
        Button CreateButton() => invitationPanel.Children.OfType<Button>().First();
        invitationPanel.Children.Add(InfoText("Quick Connect: create a six-digit code here. On the other computer, choose this computer nearby and enter the code. Compare the verification numbers on both screens before approving library access."));
        invitationPanel.Children.Add(Button("Create Quick Connect code", async (_, _) =>
        {
            // Disabled for the whole await so a second click cannot start another session.
            // `finally` re-enables it on success and on failure.
            CreateButton().IsEnabled = false;
            try
            {
                var session = await _lanSharing.CreateQuickConnectInvitationAsync();
                quickCode.Text = session.AccessCode;
                quickExpiresUtc = session.ExpiresAtUtc;
                quickExpiry.Text = "Expires in five minutes.";
                pairingCode.Text = $"Quick Connect code {session.AccessCode}.";
                feedback.Text = "Quick Connect code created. Enter it on the other computer, then approve library access.";
            }
            catch (Exception ex) { feedback.Text = "Quick Connect needs attention: " + ex.Message; }
            finally { CreateButton().IsEnabled = true; }
        }));
        invitationPanel.Children.Add(quickCode);
        invitationPanel.Children.Add(quickExpiry);
        var createInvitation = Button("Create & copy invitation", async (_, _) =>
        {
            // Guard against re-entry. The inputs are also disabled, but this flag also keeps the
            // timer's expiry check paused while creation is in progress.
            if (creatingInvitation)
            {
                feedback.Text = "A new invitation is already being created.";
                return;
            }
            creatingInvitation = true;
            SetInvitationInputsEnabled(false);
            pairingCode.Text = "Creating a fresh invitation...";
            feedback.Text = "Creating invitation...";
            try
            {
                // Awaited before the invitation is created. If it throws, no invitation is made
                // and the failure appears in `feedback`.
                await RecoverInterruptedSystemProjectVisibilityDisableAsync(host);
                // Each create replaces the stored access code, so only the newest invitation stays
                // current.
                var created = await _lanSharing.CreateDevicePairingInvitationAsync();
                // Stored before the clipboard copy, so the Advanced copy buttons work even if the
                // automatic copy below fails.
                invitation = created;
                pairingCode.Text = "Private code: " + created.AccessCode;
                string manual;
                // A clipboard failure is caught separately, so the invitation and its code stay
                // valid and the user is told to copy it manually instead.
                try
                {
                    await Clipboard!.SetTextAsync(created.Encode());
                    manual = "Invitation copied. Paste & connect on the other computer, compare the safety number, then approve it below.";
                }
                catch (Exception copyEx)
                {
                    manual = "Invitation created, but this computer could not store it on the clipboard (" + copyEx.Message + "). Copy it manually in Advanced, then paste it on the other computer.";
                }
                feedback.Text = manual + " Waiting for the other computer to show a matching fingerprint.";
                // The pairing service check runs in the background with up to three attempts. The
                // Action it returns, RenderDevices, refreshes the list afterwards.
                RunInBackground(async () =>
                {
                    await _lanSharing.EnsurePairingServiceAsync();
                    return (Action)RenderDevices;
                }, "Project Hub invitation pairing service", attempts: 3);
            }
            catch (Exception ex) { feedback.Text = "Invitation needs attention: " + ex.Message; }
            finally { creatingInvitation = false; SetInvitationInputsEnabled(true); }
        });
        invitationPanel.Children.Add(InfoText("Or use a private invitation: copy it here, then choose Paste & connect on the other computer. Its secure identity is pinned automatically."));
        invitationPanel.Children.Add(createInvitation);
        invitationPanel.Children.Add(new Expander
        {
            Header = "Advanced · copy again or use a code",
            Content = new StackPanel { Spacing = 8, Children = {
                pairingCode,
                Row(Button("Copy invitation", async (_, _) =>
                {
                    // Both copy buttons need a created invitation. Without one, they only set a
                    // hint in `feedback`.
                    if (invitation is null) { feedback.Text = "Create an invitation first."; return; }
                    await Clipboard!.SetTextAsync(invitation.Encode());
                }), Button("Copy code", async (_, _) =>
                {
                    if (invitation is null) { feedback.Text = "Create an invitation first."; return; }
                    await Clipboard!.SetTextAsync(invitation.AccessCode);
                }))
            } }
        });

        var sharePanel = invitationPanel;

        var pairingMode = new TabControl();
        pairingMode.Items.Add(new TabItem { Header = "Share this library", Content = sharePanel });
        // The Connect tab reports its progress through the same `feedback` line as the Share tab.
        pairingMode.Items.Add(new TabItem { Header = "Connect to another computer", Content = new DevicePairingPanel(_lanSharing, message => feedback.Text = message) });
        content.Children.Add(Section("Pair a computer", pairingMode));
        content.Children.Add(feedback);
        // Watches the panel rather than any service events: every two seconds it checks Quick
        // Connect expiry and looks for a visible pairing prompt.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            // Stops itself once the window is hidden. It starts again only on the next attach of
            // `content`.
            if (!IsVisible) { timer.Stop(); return; }
            Button? rotate = null, optimize = null, permanentCode = null, clearPairing = null;
            // Buttons are matched by their caption text, so renaming any of these captions stops
            // the idle check from seeing that button.
            foreach (var control in content.GetVisualDescendants().OfType<Button>())
                if (control.Content is "Make invitation smaller") optimize = control;
                else if (control.Content is "New link and code") rotate = control;
                else if (control.Content is "Create permanent six-digit pairing code") permanentCode = control;
                else if (control.Content is "Stop allowing code pairing") clearPairing = control;
            // A missing button counts as idle because `null is not false` is true. For example,
            // with `rotate` absent and the others enabled, the UI counts as idle unless an
            // invitation is being created.
            var invitationUiIdle = !creatingInvitation && rotate?.IsEnabled is not false && optimize?.IsEnabled is not false && permanentCode?.IsEnabled is not false && clearPairing?.IsEnabled is not false;
            if (invitationUiIdle)
            {
                // Expiry is checked only while idle, so a code is not blanked while an invitation
                // action is running. Both sides of the comparison are in UTC.
                if (quickExpiresUtc is DateTime expires && expires.ToUniversalTime() <= DateTime.UtcNow)
                {
                    quickExpiresUtc = null;
                    quickCode.Text = "------";
                    quickExpiry.Text = "Expired. Create another Quick Connect code.";
                }
            }
            // The approval prompt is found by the string form of its border brush, and its `Tag`
            // is read as the challenge ID. A prompt styled any other way is not detected.
            var blockPrompt = content.GetVisualDescendants().OfType<Border>().FirstOrDefault(border => border.BorderBrush?.ToString() == "#F79009");
            var visibleChallengeId = blockPrompt?.Tag as string;
            // A new or different challenge replaces the message once. For example, a move from
            // "challenge:A" to "challenge:B" updates the text again.
            if (visibleChallengeId is not null && observedState != "challenge:" + visibleChallengeId)
            {
                observedState = "challenge:" + visibleChallengeId;
                feedback.Text = "A computer wants access. Verify the address and safety number, then approve only if it is yours.";
            }
            else if (blockPrompt is null && observedState.StartsWith("challenge:", StringComparison.Ordinal))
            {
                // Checked only after a reported challenge prompt disappears: the first known peer
                // still pending and unexpired becomes the message, and it is reported once per
                // challenge ID.
                var pendingPeer = _lanSharing.Store.Load().KnownPeers.FirstOrDefault(peer => peer.Status == PairingStatus.Pending && peer.PendingPairingExpiresUtc > DateTime.UtcNow);
                if (pendingPeer is not null && observedState != "pending:" + pendingPeer.PairingChallengeId)
                {
                    observedState = "pending:" + pendingPeer.PairingChallengeId;
                    feedback.Text = "Waiting for " + pendingPeer.DeviceName + " to approve this computer.";
                }
            }
        };
        // Paired with the detach handler so the timer does not run while the panel is off screen.
        content.AttachedToVisualTree += (_, _) =>
        {
            timer.Start();
        };
        content.DetachedFromVisualTree += (_, _) => timer.Stop();

        // Advanced worker preference belongs here, not in ordinary routing controls.
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        // Index 0 is "This computer", and index `i` maps to `peers[i - 1]`, because the same
        // sorted array backs the items.
        var preferred = new ComboBox { ItemsSource = new[] { "This computer" }.Concat(peers.Select(p => p.DeviceName)).ToArray(), SelectedIndex = 0, MinWidth = 260 };
        try
        {
            // `host?.` passes null when there is no background host. A failure in the comparison
            // keeps index 0 and reports the problem in `feedback`.
            var selection = Array.FindIndex(peers, peer => AreSameEndpoint(
                host?.PreferredWorkerDeviceId,
                peer.DeviceId));
            // For example, a match at `peers[2]` selects item 3. No match selects "This computer".
            preferred.SelectedIndex = selection >= 0 ? selection + 1 : 0;
        }
        catch (Exception ex) { feedback.Text = "Preferred worker needs attention: " + ex.Message; }
        // Saving index 0, or no selection, stores an empty device ID. Any other index stores the
        // ID of `peers[index - 1]`. Errors, including a null `host`, are shown in `feedback`.
        content.Children.Add(new Expander
        {
            Header = "Advanced · preferred worker",
            Content = new StackPanel { Spacing = 8, Children =
            {
                InfoText("Used when a request omits a device. Permissions and availability are checked each time."),
                preferred,
                Button("Save preferred worker", async (_, _) =>
                { try { host.SetPreferredWorkerDeviceId(preferred.SelectedIndex <= 0 ? "" : peers[preferred.SelectedIndex - 1].DeviceId); RenderDevices(); } catch (Exception ex) { feedback.Text = ex.Message; } })
            } }
        });
        // Loaded last, after every control exists, so the first list reflects the current store.
        LoadDevices();
        return content;
    }

    /// <summary>
    /// For example, a grant that is on, with read and processing enabled, included projects {A, B},
    /// excluded {B}, and owned {A, B, C}, gives "Library read · Processing — 1 project".
    /// </summary>
    private static string DeviceAccessSummary(DeviceAccessGrant? grant, IReadOnlyCollection<string> ownedProjectIds)
    {
        if (grant is null) return "Paired · library access not approved";
        if (!grant.Enabled) return "Access off";
        var capabilities = new List<string>();
        if (grant.DataAccess) capabilities.Add("Library read");
        if (grant.AllowProcessing) capabilities.Add("Processing");
        if (grant.MemoryRead) capabilities.Add("Shared memory read");
        if (grant.MemoryContribute) capabilities.Add("Shared memory contributions");
        // An exclusion wins over both inclusion and `AllOwnedProjects`. This count is shown only
        // when `AllOwnedProjects` is off.
        var projects = ownedProjectIds.Count(id => !grant.ExcludedProjectIds.Contains(id) && (grant.AllOwnedProjects || grant.IncludedProjectIds.Contains(id)));
        // In all-projects mode, the number shown is every excluded ID, including IDs this computer
        // does not own.
        var scope = grant.AllOwnedProjects
            ? "all owned projects, including new ones" + (grant.ExcludedProjectIds.Count > 0 ? " · " + grant.ExcludedProjectIds.Count + " excluded" : "")
            : projects + (projects == 1 ? " project" : " projects");
        return (capabilities.Count == 0 ? "No capabilities" : string.Join(" · ", capabilities)) + " — " + scope;
    }

    /// <summary>
    /// Shows jobs for this computer or for one selected peer. Each change of the picker, each
    /// refresh click and each attach runs `ReloadAsync`, while the timer only refreshes the cards
    /// already shown.
    /// </summary>
    private Control BuildDeviceJobsPanel()
    {
        var host = _backgroundHost;
        var content = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var status = InfoText("Jobs on this computer");
        var rows = new StackPanel { Spacing = 10 };
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        var source = new ComboBox { ItemsSource = new[] { "This computer" }.Concat(peers.Select(p => p.DeviceName)).ToArray(), SelectedIndex = 0, MinWidth = 260 };
        // `attached` stops loads and updates once the panel is off screen. `loading` together with
        // `refreshPending` allows one load at a time and queues at most one more.
        bool attached = false, loading = false;
        bool refreshPending = false;
        // Each load captures its own value. A result is applied only while that value still
        // matches the counter.
        int sourceVersion = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer does not reload. It asks existing `DeviceJobCard` rows to redraw, so new or
        // removed jobs appear only after `ReloadAsync`.
        timer.Tick += (_, _) => Refresh(false);
        source.SelectionChanged += (_, _) => _ = ReloadAsync();
        void Refresh(bool force)
        {
            foreach (var row in rows.Children.OfType<DeviceJobCard>())
                row.RefreshDisplay();
        }
        async Task ReloadAsync()
        {
            if (!attached) return;
            // A request made during a load is remembered rather than dropped; `finally` starts it
            // once the current load ends.
            if (loading) { refreshPending = true; return; }
            loading = true;
            status.Text = "Loading jobs...";
            var version = ++sourceVersion;
            try
            {
                if (source.SelectedIndex <= 0)
                {
                    var tasks = await _lanSharing.LocalJobTasksAsync(selfOnly: true);
                    // Returning here still runs `finally`, so `loading` is cleared and any queued
                    // reload still runs.
                    if (!attached || version != sourceVersion) return;
                    rows.Children.Clear();
                    if (tasks.Count == 0) rows.Children.Add(InfoText("No jobs running or waiting on this computer."));
                    foreach (var task in tasks)
                    {
                        Control control;
                        // If one card cannot be built, it is replaced by an attention message so
                        // the other jobs still show.
                        try { control = new JobsTaskCard(_lanSharing, host, task, this, ShowManualBeneficialForegroundAsync); }
                        catch (Exception taskEx) { control = InfoText("This job needs attention: " + taskEx.Message); }
                        rows.Children.Add(control);
                    }
                }
                else
                {
                    // Picker index 1 maps to `peers[0]`, and so on, because index 0 is "This
                    // computer".
                    var peer = peers[source.SelectedIndex - 1];
                    var jobs = await _lanSharing.LoadDeviceJobsAsync(peer);
                    if (!attached || version != sourceVersion) return;
                    rows.Children.Clear();
                    var allJobs = jobs.ReceivedJobs.Concat(jobs.MySubmittedJobs).ToArray();
                    // Both received and submitted jobs go to the stale sweep, but only received
                    // jobs become cards below.
                    MarkAndSweepStaleJobs(_lanSharing, allJobs);
                    foreach (var received in jobs.ReceivedJobs)
                        rows.Children.Add(new ReceivedJobCard(_lanSharing, received, async () => await _lanSharing.LoadDeviceJobsAsync(peer)));
                    if (jobs.ReceivedJobs.Count == 0) rows.Children.Add(InfoText("No accepted remote jobs on this computer yet."));
                }
                // The "t" format gives the local short time of the last successful load.
                status.Text = DateTime.Now.ToString("t") + " · progress is reported by the executing worker";
            }
            catch (Exception ex)
            {
                // Errors from a load that is no longer current are not shown, so they cannot
                // overwrite a newer status.
                if (attached && version == sourceVersion)
                    status.Text = "Jobs need attention: " + ex.Message;
            }
            finally
            {
                loading = false;
                if (refreshPending && attached)
                {
                    refreshPending = false;
                    _ = ReloadAsync();
                }
            }
        }
        content.Children.Add(InfoText("Progress comes from the executing worker. Remote jobs shown here are limited to this paired computer's authorized requests."));
        content.Children.Add(Row(source, Button("Refresh jobs", async (_, _) => await ReloadAsync()), Button("Reload devices", (_, _) => RefreshDevicesAndJobsScreen())));
        content.Children.Add(status);
        content.Children.Add(rows);
        // `attached` is set before the first load; otherwise `ReloadAsync` would return at once.
        content.AttachedToVisualTree += async (_, _) => { attached = true; timer.Start(); await ReloadAsync(); };
        content.DetachedFromVisualTree += (_, _) => { attached = false; timer.Stop(); };
        return content;
    }
    /// <summary>
    /// Lets the user add or remove an MCP connection from a chosen AI client on this computer to a
    /// chosen paired peer. With no peers, the picker has no selection and both buttons stay
    /// disabled.
    /// </summary>
    private Control BuildDeviceClientsPanel()
    {
        var content = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
        var peerPicker = new ComboBox { ItemsSource = peers.Select(p => p.DeviceName).ToArray(), SelectedIndex = peers.Length == 0 ? -1 : 0, MinWidth = 240 };
        // The order here must match the picker items, which are built from this array, so
        // `SelectedIndex` indexes it directly.
        var clients = new[] { RemoteMcpHost.ChatGptDesktop, RemoteMcpHost.ClaudeDesktop, RemoteMcpHost.Hermes, RemoteMcpHost.OpenClaw, RemoteMcpHost.Copilot };
        var clientPicker = new ComboBox { ItemsSource = clients.Select(RemoteMcpRegistrationService.HostName).ToArray(), SelectedIndex = 0, MinWidth = 240 };
        var status = InfoText("Choose the paired Central Brain and AI client on this computer.");
        var add = new Button { Content = "Add connection", IsEnabled = peers.Length > 0 };
        var remove = new Button { Content = "Remove connection", IsEnabled = peers.Length > 0 };
        var registration = new RemoteMcpRegistrationService(_lanSharing.Store);
        add.Click += async (_, _) =>
        {
            // Both buttons are locked during either operation, then re-enabled only when peers
            // exist.
            add.IsEnabled = remove.IsEnabled = false;
            try
            {
                status.Text = "Verifying pairing, approved project scope and MCP tools…";
                // The verifying text shows during the await and is then replaced by the message
                // the service returns.
                status.Text = await registration.InstallForDeviceAsync(clients[clientPicker.SelectedIndex], peers[peerPicker.SelectedIndex]);
            }
            catch (Exception ex) { status.Text = "Connection was not added: " + ex.Message; }
            finally { add.IsEnabled = remove.IsEnabled = peers.Length > 0; }
        };
        remove.Click += async (_, _) =>
        {
            add.IsEnabled = remove.IsEnabled = false;
            // Same pattern as Add: the service's message becomes the status, and exceptions give a
            // "not removed" message.
            try { status.Text = await registration.RemoveForDeviceAsync(clients[clientPicker.SelectedIndex], peers[peerPicker.SelectedIndex]); }
            catch (Exception ex) { status.Text = "Connection was not removed: " + ex.Message; }
            finally { add.IsEnabled = remove.IsEnabled = peers.Length > 0; }
        };
        content.Children.Add(InfoText("One standard MCP connection reaches projects approved on the paired owner, including future projects when All my projects is enabled there. Project credentials remain on that owner."));
        content.Children.Add(InfoText("Copilot targets the VS Code default profile. Hermes and OpenClaw use their active supported CLI profiles. Add verifies the live launch before saving configuration."));
        content.Children.Add(Row(peerPicker, Button("Reload devices", (_, _) => RefreshDevicesAndJobsScreen())));
        content.Children.Add(clientPicker);
        content.Children.Add(Row(add, remove));
        content.Children.Add(status);
        if (peers.Length == 0) content.Children.Add(InfoText("Pair with the other Central Brain first, then revisit this screen."));
        return content;
    }

    /// <summary>
    /// If building the fleet page throws, a heading, the error message and a retry button are shown
    /// instead. Retry re-renders the current route.
    /// </summary>
    private Control BuildFleetScreen()
    {
        try { return BuildFleetPage(); }
        catch (Exception ex)
        {
            var panel = new StackPanel { Spacing = 14 };
            panel.Children.Add(PageHeading("Fleet Mode", "Settings need attention."));
            panel.Children.Add(InfoText(ex.Message));
            panel.Children.Add(Button("Try again", (_, _) => RenderRoute()));
            return Scroll(panel);
        }
    }
}
