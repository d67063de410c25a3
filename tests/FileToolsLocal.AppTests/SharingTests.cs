/*
 * UI tests that drive the app's sharing screens between two devices on one machine, acting through
 * windows and checking the results through settings stores, access policies and remote sessions.
 * Each test runs inside AppSession.RunAsync and starts a Devices fixture with await using, so its
 * windows and both coordinators are closed and disposed however the test ends. Most tests first
 * pair the devices with an encoded invitation, then act through a window and poll until the stored
 * state changes. An Answer scope must be opened before the action that raises its dialog, because
 * it clicks only windows that open while it is registered.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>
/// Two devices on this machine. The device under test is the app itself: an
/// ApplicationBackgroundHost started behind the licence gate, its sharing windows opened as the
/// hub opens them. The headless session has one Application, so the other computer is a second
/// LanSharingCoordinator (the class the app's sharing runs on) with its own settings folder and
/// registry; both servers listen on 127.0.0.1 only and send no discovery beacon. Owner approval
/// dialogs are answered by clicking their buttons.
/// </summary>
public sealed class SharingTests
{
    /// <summary>
    /// Holds both sides of a test. Host, Peer and PeerRegistry are set only by StartAsync, so an
    /// instance is usable only when it comes from there.
    /// </summary>
    private sealed class Devices : IAsyncDisposable
    {
        /// <summary>
        /// A fresh temporary folder per fixture; its folder name is appended to project and device
        /// names so they differ between tests.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("ftl-share-").FullName;
        public ApplicationBackgroundHost Host = null!;
        public LanSharingCoordinator Peer = null!;
        public FenviTiaRegistryService PeerRegistry = null!;
        /// <summary>
        /// Every window opened through Show, so DisposeAsync can close it.
        /// </summary>
        public readonly List<Window> Windows = [];
        /// <summary>
        /// Passed to the host, which puts its hub window in MainWindow; the tests cast that window
        /// to ProjectHubWindow.
        /// </summary>
        public readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

        /// <summary>
        /// The window is recorded before it is shown, so DisposeAsync closes it even if a later
        /// step of the test throws.
        /// </summary>
        public T Show<T>(T window) where T : Window { Windows.Add(window); window.Show(); return window; }

        public static async Task<Devices> StartAsync()
        {
            var devices = new Devices();
            // The session's Application is initialised, so its lifetime can't be replaced; the host
            // only needs one to hand its windows to.
            devices.Host = new ApplicationBackgroundHost(devices.Lifetime);
            // Loopback and a free port are written before StartAsync, so the host's server starts
            // with these settings.
            devices.Host.LanSharing.ListenAddress = IPAddress.Loopback;
            devices.Host.LanSharing.Store.Update(s => { s.Port = FreePort(); s.DeviceName = "This Mac"; });
            await devices.Host.StartAsync(false);
            // The peer's projects live in their own folder under Root, apart from the host's
            // registry.
            devices.PeerRegistry = new FenviTiaRegistryService(Path.Combine(devices.Root, "peer-app"));
            // The device identity takes its name from the settings when it is made.
            var peerLan = new SecureLanSettingsStore(Path.Combine(devices.Root, "peer-lan"));
            // The Root folder name makes the peer's name unique; tests later find the peer in
            // pickers and lists by matching this name.
            peerLan.Update(s => { s.Port = FreePort(); s.DeviceName = "Peer " + Path.GetFileName(devices.Root); });
            // The initializer sets the peer to loopback, as the host is set above.
            devices.Peer = new LanSharingCoordinator(() => null, devices.PeerRegistry, peerLan) { ListenAddress = IPAddress.Loopback };
            return devices;
        }

        /// <summary>
        /// Single throws when the peer has no entry for the host or more than one, so call this
        /// only after the peer has paired with the host.
        /// </summary>
        public LanKnownPeer HostAsSeenByPeer() =>
            Peer.Store.Load().KnownPeers.Single(p => p.DeviceId == Host.Identity.DeviceId);

        /// <summary>
        /// Windows are closed before the peer and host are disposed. The completed task only
        /// satisfies the async signature.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            foreach (var window in Windows) window.Close();
            Lifetime.MainWindow?.Close();
            Peer.Dispose();
            Host.Dispose();
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Searches only the logical tree under root. With no predicate it takes the first control of
    /// the type; First throws when nothing matches.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool>? match = null) where T : class =>
        root.GetLogicalDescendants().OfType<T>().First(x => match?.Invoke(x) ?? true);

    /// <summary>
    /// Raises the Click routed event directly rather than sending pointer input. Only buttons whose
    /// content is a string can match, and the first one in tree order wins when labels repeat.
    /// </summary>
    private static void Click(Control root, string content) =>
        Find<Button>(root, b => b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static bool HasButton(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == content);

    /// <summary>
    /// Needs an exact match with the whole text of a TextBlock, not a substring.
    /// </summary>
    private static bool Shows(Control root, string text) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    /// <summary>Clicks the button of every dialog with this title as soon as it opens.</summary>
    private static IDisposable Answer(string title, string button) =>
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            // Post queues the click on the UI thread, so it runs after the opened event has been
            // handled rather than inside it.
            if (sender is Window window && window.Title == title)
                Dispatcher.UIThread.Post(() => Click(window, button));
        });

    private static async Task Until(Func<bool> done, Control? shows = null)
    {
        // Polls at most 400 times with a 50 ms delay, about 20 seconds in all, and stops as soon
        // as done returns true.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(50);
        // On failure the message carries the screen's status lines.
        Assert.True(done(), shows is null ? null : string.Join("\n", shows.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t?.Length < 160).Distinct()));
    }

    /// <summary>A project owned by the app's device, with one retained text asset.</summary>
    private static async Task<FenviTiaProject> ProjectWithAFileAsync(Devices devices, string name, FenviTiaRegistryService? registry = null)
    {
        // Uses the host's registry unless another one is passed; overwrite false keeps an existing
        // project from being replaced.
        var project = (registry ?? devices.Host.Registry).CreateProject(new ProjectCreateRequest
        {
            Name = name + " " + Path.GetFileName(devices.Root), SourceFolder = Directory.CreateDirectory(Path.Combine(devices.Root, "source")).FullName,
            OutputRootFolder = Path.Combine(devices.Root, "out")
        }, overwrite: false);
        var file = Path.Combine(project.SourceFolder, "minutes.txt");
        File.WriteAllText(file, "The board approved the budget.");
        var assets = new ProjectAssetService(project.ProjectFolder);
        // Previews the one file, then commits each previewed candidate as Add with the preview's
        // storage mode and content hash, so the commit is tied to the content that was previewed.
        var preview = await assets.PreviewAsync([new ProjectAssetSelection { SourcePath = file, Kind = ProjectAssetSelectionKind.File }]);
        await assets.CommitAsync(preview.Select(c => new ProjectAssetDecision
        { SourcePath = c.SourcePath, Action = ProjectAssetAction.Add, StorageMode = c.StorageMode, ExpectedContentHash = c.ContentHash }));
        return project;
    }

    /// <summary>
    /// Relies on the panel's third child being its status TextBlock; the cast throws if that layout
    /// changes.
    /// </summary>
    private static TextBlock PanelStatus(DevicePairingPanel panel) => (TextBlock)panel.Children[2];

    [Fact]
    public Task PairingPanelRefusesAWrongCodeThenPairsWithTheInvitation() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var window = devices.Show(new LanSharingWindow(devices.Host.LanSharing, devices.Host.Registry, () => null, true));
        var panel = Find<DevicePairingPanel>(window);
        var box = Find<TextBox>(panel, t => t.PlaceholderText == "Paste a private invitation");
        var invitation = await devices.Peer.CreateDevicePairingInvitationAsync();
        // The invitation carries the peer's loopback listen address.
        Assert.Equal("127.0.0.1", invitation.Host);

        // Every field is copied from the real invitation except the access code, which becomes
        // zeros of the same length, so the code alone is wrong.
        box.Text = new LanInvitation { Host = invitation.Host, Port = invitation.Port, CertificateSha256 = invitation.CertificateSha256,
            AccessCode = new string('0', invitation.AccessCode.Length), ExpiresAtUtc = invitation.ExpiresAtUtc }.Encode();
        Click(panel, "Connect with invitation");
        await Until(() => PanelStatus(panel).Text!.Contains("incorrect"));
        // A refused code must leave no record on either side: the peer has no trusted device and
        // the host has no known-peer entry.
        Assert.Empty(devices.Peer.Store.Load().TrustedDevices);
        Assert.DoesNotContain(devices.Host.LanSharing.Store.Load().KnownPeers, p => p.DeviceId == devices.Peer.Identity.DeviceId);

        // The approval dialog is answered only for the valid attempt.
        using (Answer("Pair computer", "Pair computer"))
        {
            box.Text = invitation.Encode();
            Click(panel, "Connect with invitation");
            await Until(() => PanelStatus(panel).Text!.StartsWith("Paired with"));
        }
        // After pairing, each side has recorded the other: the host is the peer's only trusted
        // device, and the peer is among the host's known peers.
        Assert.Equal(devices.Host.Identity.DeviceId, Assert.Single(devices.Peer.Store.Load().TrustedDevices).DeviceId);
        Assert.Contains(devices.Host.LanSharing.Store.Load().KnownPeers, p => p.DeviceId == devices.Peer.Identity.DeviceId);
    });

    [Fact]
    public Task ASharedProjectOpensOnThePairedDeviceUntilItsAccessIsRemoved() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var source = Directory.CreateDirectory(Path.Combine(devices.Root, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "minutes.txt"), "The board approved the budget.");
        var project = devices.Host.Registry.CreateProject(new ProjectCreateRequest
        { Name = "Board " + Guid.NewGuid().ToString("N")[..6], SourceFolder = source, OutputRootFolder = Path.Combine(devices.Root, "out") }, overwrite: false);
        var peerName = devices.Peer.Store.Load().DeviceName;
        // The peer pairs using an invitation made by the host, and the host's approval dialog is
        // clicked.
        using (Answer("Pair computer", "Pair computer"))
            await devices.Peer.Client.PairAsync((await devices.Host.LanSharing.CreateDevicePairingInvitationAsync()).Encode());

        var window = devices.Show(new LanSharingWindow(devices.Host.LanSharing, devices.Host.Registry, () => project));
        var picker = Find<ComboBox>(window, c => c.PlaceholderText == "Choose a paired computer");
        // IndexOf returns -1 when the peer's name is missing, which leaves the picker without a
        // selection.
        picker.SelectedIndex = picker.ItemsSource!.Cast<string>().ToList().IndexOf(peerName);
        using (Answer("Share with paired computer?", "Share project"))
            Click(window, "Share this project");
        // Comparing with true treats a missing grant as not yet shared.
        await Until(() => devices.Host.DevicePolicies.GetGrant(devices.Peer.Identity.DeviceId)?.IncludedProjectIds.Contains(project.ProjectId) == true, window);

        // The peer connects through its stored entry for the host and sees the project and its
        // single file.
        await using (var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer()))
        {
            Assert.Contains(await session.ListProjectsAsync(), p => p.ProjectId == project.ProjectId);
            Assert.Equal("minutes.txt", Assert.Single(await session.ListFilesAsync(project.ProjectId)).RelativePath);
        }

        // List items are matched by their text, which begins with the peer's device name.
        var devicesList = Find<ListBox>(window, l => l.ItemsSource?.Cast<object>().Any(x => x.ToString()!.StartsWith(peerName)) == true);
        devicesList.SelectedIndex = devicesList.ItemsSource!.Cast<object>().ToList().FindIndex(x => x.ToString()!.StartsWith(peerName));
        using (Answer("Remove project access?", "Remove access"))
            Click(window, "Remove From This Project");
        // Comparing with false needs the grant to still exist with the project removed from it,
        // not deleted.
        await Until(() => devices.Host.DevicePolicies.GetGrant(devices.Peer.Identity.DeviceId)?.IncludedProjectIds.Contains(project.ProjectId) == false);
        await using (var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer()))
        {
            Assert.DoesNotContain(await session.ListProjectsAsync(), p => p.ProjectId == project.ProjectId);
            // After removal the project is left out of the list, and a direct file request is
            // refused with this error code.
            var refused = await Assert.ThrowsAsync<SecureLanRemoteException>(() => session.ListFilesAsync(project.ProjectId));
            Assert.Equal("project_not_shared", refused.ErrorCode);
        }
    });

    /// <summary>
    /// Here the peer owns the project and the host is the client, so the host pairs with an
    /// invitation made by the peer.
    /// </summary>
    [Fact]
    public Task RemoteMcpForAProjectOnThePairedDeviceIsRegisteredFromTheSharingWindow() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var source = Directory.CreateDirectory(Path.Combine(devices.Root, "peer-source")).FullName;
        File.WriteAllText(Path.Combine(source, "minutes.txt"), "The board approved the budget.");
        var project = devices.PeerRegistry.CreateProject(new ProjectCreateRequest
        { Name = "Remote board", SourceFolder = source, OutputRootFolder = Path.Combine(devices.Root, "peer-out") }, overwrite: false);
        using (Answer("Pair computer", "Pair computer"))
            await devices.Host.LanSharing.Client.PairAsync((await devices.Peer.CreateDevicePairingInvitationAsync()).Encode());
        // The grant is saved straight into the peer's policies, without any dialog.
        devices.Peer.DevicePolicies.SaveGrant(devices.Host.Identity.DeviceId,
            new DeviceAccessGrant { Enabled = true, DataAccess = true, IncludedProjectIds = [project.ProjectId] });

        // As the hub's "Open shared projects" opens it for a paired device.
        var window = devices.Show(new LanSharingWindow(devices.Host.LanSharing, devices.Host.Registry, () => null, true, devices.Peer.Identity.DeviceId));
        // The projects list is identified only by its MinHeight of 120; the test waits until the
        // window has selected its first entry.
        var projects = Find<ListBox>(window, l => l.MinHeight == 120);
        await Until(() => projects.SelectedIndex == 0, window);
        Click(window, "Add to Claude Desktop");
        // The config file sits under the session's home folder, and the wait lasts until it names
        // the project.
        var config = Path.Combine(AppSession.Home, ".config", "Claude", "claude_desktop_config.json");
        await Until(() => File.Exists(config) && File.ReadAllText(config).Contains(project.ProjectId), window);
        var text = File.ReadAllText(config);
        Assert.Contains("--run-remote-mcp-stdio", text);
        Assert.Contains(devices.Peer.Identity.DeviceId, text);
    });

    [Fact]
    public Task AJobFromThePairedDeviceShowsInDevicesAndJobsUpdatesAndIsCancelledFromItsCard() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var project = await ProjectWithAFileAsync(devices, "Jobs");
        using (Answer("Pair computer", "Pair computer"))
            await devices.Peer.Client.PairAsync((await devices.Host.LanSharing.CreateDevicePairingInvitationAsync()).Encode());
        // Grants the peer processing on this one project; the other flags are passed as false.
        devices.Host.SaveDeviceAccess(devices.Peer.Identity.DeviceId, null, false, false, [project.ProjectId], allowProcessing: true, false, false, false);
        await using var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer());
        // Two jobs are queued in order: prepare first, then index.
        var prepare = await session.SubmitJobAsync(new DeviceJobRequest { RequestId = "prepare", ProjectId = project.ProjectId, Kind = DeviceJobKind.PrepareProject });
        var index = await session.SubmitJobAsync(new DeviceJobRequest { RequestId = "index", ProjectId = project.ProjectId, Kind = DeviceJobKind.IndexProject });

        var hub = (ProjectHubWindow)devices.Lifetime.MainWindow!;
        Click(hub, "Devices & Jobs");
        await Until(() => Shows(hub, "Prepare assets · Queued") && Shows(hub, "Update search · Queued"), hub);
        // One job is run by hand; the assert shows that the prepare job, queued first, is taken
        // first.
        var ran = await devices.Host.DeviceJobs.RunNextAsync();
        Assert.Equal(prepare.JobId, ran!.JobId);
        // The card's text follows whatever state the run ended in, so it is built from ran.State.
        await Until(() => Shows(hub, "Prepare assets · " + ran.State), hub);

        // The card is the logical parent of the index job's title, so the click below reaches only
        // that job's Cancel button.
        var card = (Control)hub.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "Update search · Queued").GetLogicalParent()!;
        Click(card, "Cancel job");
        await Until(() => Shows(hub, "Update search · Cancelled"), hub);
        // The peer sees the cancellation through its own session.
        Assert.Equal(DeviceJobState.Cancelled, (await session.GetJobAsync(index.JobId, project.ProjectId)).State);
    });

    [Fact]
    public Task TheCompanionInboxListsAStagedFileAndAcceptsItIntoTheCurrentProject() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var project = devices.Host.Registry.CreateProject(new ProjectCreateRequest
        {
            Name = "Inbox " + Path.GetFileName(devices.Root), SourceFolder = Directory.CreateDirectory(Path.Combine(devices.Root, "source")).FullName,
            OutputRootFolder = Path.Combine(devices.Root, "out")
        }, overwrite: false);
        using (Answer("Pair computer", "Pair computer"))
            await devices.Peer.Client.PairAsync((await devices.Host.LanSharing.CreateDevicePairingInvitationAsync()).Encode());
        var bytes = System.Text.Encoding.UTF8.GetBytes("Receipt: 40,000 for the budget.");
        await using (var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer()))
        {
            // Begins an upload with the total length and the uppercase hex SHA-256 of the bytes,
            // then reads the new SubmissionId from the reply's JSON.
            var begun = await session.SendAsync(new LanWireRequest { Operation = "submission_begin", FileName = "receipt.txt", ContentType = "text/plain",
                TotalLength = bytes.Length, Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) });
            var id = Newtonsoft.Json.Linq.JObject.Parse(begun.DataJson)["SubmissionId"]!.ToString();
            // The whole file goes in one chunk at offset 0 before the submission is completed.
            await session.SendAsync(new LanWireRequest { Operation = "submission_chunk", SubmissionId = id, Offset = 0, DataBase64 = Convert.ToBase64String(bytes) });
            await session.SendAsync(new LanWireRequest { Operation = "submission_complete", SubmissionId = id });
        }

        var inbox = devices.Show(new CompanionInboxWindow(devices.Host.LanSharing, () => project));
        // Checked straight after Show without polling, so the inbox must list the staged file when
        // it is built.
        Assert.True(Shows(inbox, "receipt.txt"));
        Click(inbox, "Accept into project");
        // The pattern accepts receipt.txt or a longer name starting with receipt in any subfolder,
        // and Single requires exactly one such file.
        Assert.Equal("Receipt: 40,000 for the budget.", File.ReadAllText(Directory.GetFiles(project.SourceFolder, "receipt*.txt", SearchOption.AllDirectories).Single()));
        // After it is accepted, the item's Accept button is gone.
        Assert.DoesNotContain(inbox.GetLogicalDescendants().OfType<Button>(), b => b.Content as string == "Accept into project");
    });

    [Fact]
    public Task TheFleetScreenMakesACoordinatorWhoseQueuedProjectIsPreparedByThePairedWorker() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var workerFleet = new FleetSettingsStore(Path.Combine(devices.Root, "peer-fleet"));
        // The peer becomes a worker with resources on, naming the host as its coordinator.
        workerFleet.Update(s => { s.Role = FleetRole.Worker; s.ResourcesEnabled = true; s.CoordinatorDeviceId = devices.Host.Identity.DeviceId; });
        devices.Peer.FleetWorker = new FleetWorkerService(devices.PeerRegistry, devices.Peer.Store, workerFleet);
        var project = await ProjectWithAFileAsync(devices, "Fleet");
        var peerName = devices.Peer.Store.Load().DeviceName;
        // Pairing goes both ways, so each device can connect to the other.
        using (Answer("Pair computer", "Pair computer"))
        {
            await devices.Host.LanSharing.Client.PairAsync((await devices.Peer.CreateDevicePairingInvitationAsync()).Encode());
            await devices.Peer.Client.PairAsync((await devices.Host.LanSharing.CreateDevicePairingInvitationAsync()).Encode());
        }
        devices.Host.SaveDeviceAccess(devices.Peer.Identity.DeviceId, null, false, false, [project.ProjectId], allowProcessing: true, false, false, false);

        var hub = (ProjectHubWindow)devices.Lifetime.MainWindow!;
        Click(hub, "Central Brain Settings");
        await Until(() => HasButton(hub, "Fleet Mode"), hub);
        Click(hub, "Fleet Mode");
        await Until(() => HasButton(hub, "Save fleet setup"), hub);
        // The combo box is found by its first item, and the enum value is used as the index, so
        // its items must follow FleetRole's order.
        Find<ComboBox>(hub, c => c.ItemsSource?.Cast<object>().FirstOrDefault() as string == "Off · independent computer").SelectedIndex = (int)FleetRole.Coordinator;
        Find<CheckBox>(hub, c => c.Content as string == peerName).IsChecked = true;
        Click(hub, "Save fleet setup");
        // Save runs synchronously: the role and the one approved worker are stored as soon as the
        // click returns.
        Assert.Equal(FleetRole.Coordinator, devices.Host.FleetSettings.Load().Role);
        Assert.Equal([devices.Peer.Identity.DeviceId], devices.Host.FleetSettings.Load().ApprovedWorkerIds);

        var projects = Find<ComboBox>(hub, c => c.ItemsSource?.Cast<object>().Any(x => x as string == project.Name) == true);
        projects.SelectedIndex = projects.ItemsSource!.Cast<object>().ToList().IndexOf(project.Name);
        Click(hub, "Queue processing");
        // The pattern needs exactly one job, Ready or Failed, so a failure also ends the wait and
        // the next assert reports its message.
        await Until(() => devices.Host.FleetCoordinator.ListJobsAsync().GetAwaiter().GetResult() is [{ State: FleetJobState.Ready or FleetJobState.Failed }], hub);
        var job = Assert.Single(await devices.Host.FleetCoordinator.ListJobsAsync());
        Assert.True(job.State == FleetJobState.Ready, job.Message);
        // The worker's output is stored under the project folder in a folder named after the job.
        Assert.Contains("approved the budget", File.ReadAllText(Path.Combine(project.ProjectFolder, ".lorranor", "fleet-results", job.JobId, "prepared.txt")));
        Click(hub, "Refresh");
        await Until(() => Shows(hub, "minutes.txt · Ready"), hub);
    });

    [Fact]
    public Task WideningSavedProjectAccessToAllProjectsWaitsForTheAcknowledgement() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var project = await ProjectWithAFileAsync(devices, "Scope");
        using (Answer("Pair computer", "Pair computer"))
            await devices.Peer.Client.PairAsync((await devices.Host.LanSharing.CreateDevicePairingInvitationAsync()).Encode());
        var peerId = devices.Peer.Identity.DeviceId;
        // The starting grant covers one listed project only, so AllOwnedProjects begins false.
        devices.Host.SaveDeviceAccess(peerId, null, false, false, [project.ProjectId], false, true, false, false);

        var hub = (ProjectHubWindow)devices.Lifetime.MainWindow!;
        Click(hub, "Share Brain");
        await Until(() => HasButton(hub, "Save access"), hub);
        Find<CheckBox>(hub, c => c.Content as string == "All my projects, including new ones").IsChecked = true;
        using (Answer("Review device access", "I Read This and Understand"))
        {
            Click(hub, "Save access");
            // The dialog's answer is posted, so right after the click the grant is still
            // unchanged; it widens only after the acknowledgement is clicked.
            Assert.False(devices.Host.DevicePolicies.GetGrant(peerId)!.AllOwnedProjects);
            await Until(() => devices.Host.DevicePolicies.GetGrant(peerId)!.AllOwnedProjects, hub);
        }
    });

    [Fact]
    public Task APrivateProjectCodeOpensTheProjectOnTheOtherDeviceUntilItIsRemovedFromTheProject() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        var project = await ProjectWithAFileAsync(devices, "Invited");
        var window = devices.Show(new LanSharingWindow(devices.Host.LanSharing, devices.Host.Registry, () => project));
        // Checks that the TextBlock held in the window's _remoteStatus field is part of its
        // logical tree.
        Assert.Contains(Field<TextBlock>(window, "_remoteStatus"), window.GetLogicalDescendants());
        Click(window, "Create Private Code");
        var invitation = Find<TextBox>(window, t => t.IsReadOnly);
        // The read-only box is filled asynchronously; the wait lasts until it holds text with the
        // invitation prefix.
        await Until(() => invitation.Text?.StartsWith(LanInvitation.Prefix) == true, window);
        // Pairing with a project code raises two dialogs in turn, and both are answered.
        using (Answer("Allow this computer?", "Allow"))
        using (Answer("Session approval preference", "Trust Until Revoked"))
            await devices.Peer.Client.PairAsync(invitation.Text!);
        await using (var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer()))
            Assert.Contains(await session.ListFilesAsync(project.ProjectId), f => f.RelativePath == "minutes.txt");

        var peerName = devices.Peer.Store.Load().DeviceName;
        Click(window, "Refresh");
        // This devices list is identified by its MinHeight of 180.
        var devicesList = Find<ListBox>(window, l => l.MinHeight == 180);
        devicesList.SelectedIndex = devicesList.ItemsSource!.Cast<object>().ToList().FindIndex(x => x.ToString()!.StartsWith(peerName));
        using (Answer("Remove project access?", "Remove Access"))
            Click(window, "Remove From This Project");
        // Access is checked in the project file reloaded from disk: the peer must be gone from its
        // allowed devices.
        await Until(() => devices.Host.Registry.LoadProject(devices.Host.Registry.GetProjectFilePath(project)).LanSharing?.AllowedDeviceIds.Contains(devices.Peer.Identity.DeviceId) == false, window);
        await using (var session = await devices.Peer.Client.ConnectAsync(devices.HostAsSeenByPeer()))
            Assert.Equal("project_not_shared", (await Assert.ThrowsAsync<SecureLanRemoteException>(() => session.ListFilesAsync(project.ProjectId))).ErrorCode);
    });

    [Fact]
    public Task DevicesAndJobsListsTheJobsOfThePairedDeviceAndCancelsOneThere() => AppSession.RunAsync(async () =>
    {
        await using var devices = await Devices.StartAsync();
        // The peer gets a job runtime over its own registry and policies, so it can accept jobs.
        devices.Peer.DeviceJobs = DeviceJobRuntime.Create(devices.PeerRegistry, devices.Peer.DevicePolicies);
        var project = await ProjectWithAFileAsync(devices, "Peer jobs", devices.PeerRegistry);
        using (Answer("Pair computer", "Pair computer"))
            await devices.Host.LanSharing.Client.PairAsync((await devices.Peer.CreateDevicePairingInvitationAsync()).Encode());
        devices.Peer.DevicePolicies.SaveGrant(devices.Host.Identity.DeviceId,
            new DeviceAccessGrant { Enabled = true, AllowProcessing = true, IncludedProjectIds = [project.ProjectId] });
        // The host's stored entry for the peer is used both to connect and to pick the peer by
        // name below.
        var peer = devices.Host.LanSharing.Store.Load().KnownPeers.Single(p => p.DeviceId == devices.Peer.Identity.DeviceId);
        DeviceJob job;
        await using (var session = await devices.Host.LanSharing.Client.ConnectAsync(peer))
            job = await session.SubmitJobAsync(new DeviceJobRequest { RequestId = "index", ProjectId = project.ProjectId, Kind = DeviceJobKind.IndexProject });

        var hub = (ProjectHubWindow)devices.Lifetime.MainWindow!;
        Click(hub, "Devices & Jobs");
        // The job-source picker is found by its first item, "This computer"; choosing the peer's
        // name lists the peer's jobs.
        var source = Find<ComboBox>(hub, c => c.ItemsSource?.Cast<object>().FirstOrDefault() as string == "This computer");
        source.SelectedIndex = source.ItemsSource!.Cast<object>().ToList().IndexOf(peer.DeviceName);
        await Until(() => Shows(hub, "Update search · Queued"), hub);
        Click(hub, "Cancel job");
        await Until(() => Shows(hub, "Update search · Cancelled"), hub);
        // The cancellation is confirmed in the peer's own job runtime.
        Assert.Equal(DeviceJobState.Cancelled, (await devices.Peer.DeviceJobs.GetAsync(job.JobId))!.State);
    });
}
