/*
 * Builds and runs a four-tab Avalonia window for LAN project sharing. It sets a share level for
 * the current local project, issues one-time pairing codes, and controls which trusted devices can
 * open that project. It also browses, queries, downloads or copies projects that paired peers
 * share back. Every action reads and writes through the coordinator's settings store, its device
 * policy service or the project registry, and most actions then call RefreshDevices so the lists
 * show the stored state. Remote actions open a short-lived client session each, and project-list
 * loads carry a version number so results from an older request or a closed window are dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;
using Newtonsoft.Json;
using QRCoder;

namespace FileToolsLocal.Mac;

/// <summary>Simple Mac experience for turning LAN sharing on, sharing a selected project, and receiving projects from another computer.</summary>
public sealed class LanSharingWindow : Window
{
    /// <summary>
    /// Supplies the settings Store, DevicePolicies, Identity and Client used by almost every action
    /// in this window.
    /// </summary>
    private readonly LanSharingCoordinator _coordinator;
    private readonly FenviTiaRegistryService _registry;
    /// <summary>
    /// Called each time the current project is needed rather than cached, so the window follows
    /// whatever project the caller reports; null means none is selected.
    /// </summary>
    private readonly Func<FenviTiaProject?> _currentProject;
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Generation counter for LoadProjectsAsync: each load takes the incremented value and applies
    /// its results only if no later load has started, and Closed also increments it so loads still
    /// running when the window closes are discarded.
    /// </summary>
    private int _sharedProjectsLoadVersion;
    /// <summary>
    /// Created from the coordinator's store in the constructor and used to install, remove and
    /// describe remote MCP entries for a peer's project.
    /// </summary>
    private readonly RemoteMcpRegistrationService _remoteMcp;

    /// <summary>
    /// The item order is the share level used throughout: index 0 private, 1 view only, 2 view and
    /// download, 3 full transfer, matching ApplyShareLevel and ShareLevel.
    /// </summary>
    private readonly ComboBox _shareLevel = new() { ItemsSource = new[] { "Private", "View only", "View and download", "Send an independent copy" }, SelectedIndex = 0, MinWidth = 300 };
    private readonly TextBlock _projectName = HeroText("Select a project in Central Brain first");
    private readonly TextBlock _shareSummary = Status("Projects are private until you choose to share them.");
    /// <summary>
    /// CopyCodeAsync treats this exact placeholder text as "no code created yet", so the two
    /// strings must stay identical.
    /// </summary>
    private readonly TextBlock _privateCode = CodeText("No active invitation");
    private readonly TextBlock _inviteExpiry = Status("");
    private readonly TextBox _invitation = Multi(""); private readonly TextBlock _remoteStatus = Status("Choose a nearby Central Brain, then enter its private code.");
    /// <summary>
    /// SaveApproval maps index 1 to LanApprovalMode.EverySession and any other index to
    /// TrustedUntilRevoked.
    /// </summary>
    private readonly ListBox _trustedDevices = new() { MinHeight = 180 }; private readonly ComboBox _approvalMode = new() { ItemsSource = new[] { "Stay connected", "Ask every time" }, SelectedIndex = 0, MinWidth = 190 };
    private readonly TextBlock _accessStatus = Status("Select a connected device to manage its access."); private readonly ListBox _knownPeers = new() { MinHeight = 110 }; private readonly ComboBox _receivePeer = new() { MinWidth = 300 };

    /// <summary>
    /// The literal port is only an initial value; LoadSettings replaces it with the stored port
    /// during construction.
    /// </summary>
    private readonly TextBox _deviceName = Text(""); private readonly TextBox _port = Text(45831.ToString(CultureInfo.InvariantCulture));
    private readonly CheckBox _source = Check("Include original source files"), _processed = Check("Include prepared Central Brain files"); private readonly TextBlock _serverStatus = Status("");

    private readonly ListBox _remoteProjects = new() { MinHeight = 120 }, _remoteFiles = new() { MinHeight = 175 }; private readonly TextBox _remoteQuestion = Text(""), _queryResults = Multi("");
    private readonly TextBlock _remoteMcpStatus = Status("Select a shared project to add its Remote MCP.");
    /// <summary>
    /// Each backing list holds the records behind the matching control's display strings, in the
    /// same order, so a control's SelectedIndex indexes straight into it; every place that replaces
    /// a list also replaces that control's ItemsSource.
    /// </summary>
    private List<LanTrustedDevice> _trustedBacking = []; private List<LanKnownPeer> _peersBacking = []; private List<LanProjectSummary> _projectsBacking = []; private List<LanFileEntry> _filesBacking = [];

    /// <summary>
    /// Opens on the receive tab (index 1) when a peer device id is passed, when openConnection is
    /// set, or when no project is current; otherwise it starts on the share tab.
    /// </summary>
    public LanSharingWindow(LanSharingCoordinator coordinator, FenviTiaRegistryService registry, Func<FenviTiaProject?> currentProject, bool openConnection = false, string? peerDeviceId = null)
    { _coordinator = coordinator; _registry = registry; _currentProject = currentProject; _remoteMcp = new(coordinator.Store);
      Title = "Sharing"; Width = 960; Height = 790; MinWidth = 680; MinHeight = 520; Background = Brush("#0B0E12"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
      // Handlers are attached after Content is built. The tab handler ignores SelectionChanged
      // events whose Source is not the TabControl, because selection changes in nested lists and
      // combo boxes bubble up through it. Loads are gated on IsVisible, so picking tab 1 during
      // construction makes no connection; the Opened handler does that first load. LoadSettings
      // runs before LoadProject so the project's own file-type flags overwrite the defaults.
      _invitation.IsReadOnly = true; _invitation.MinHeight = 78; _remoteQuestion.PlaceholderText = "Ask a question about the selected shared project"; _queryResults.IsReadOnly = true; _queryResults.MinHeight = 135; Content = Build(); _remoteProjects.SelectionChanged += (_,_) => RefreshRemoteMcpStatus(); _receivePeer.SelectionChanged += async (_,_) => { if (IsVisible && _tabs.SelectedIndex == 1 && _receivePeer.SelectedIndex >= 0) await LoadKnownSharedProjectsAsync(); }; Closed += (_,_) => _sharedProjectsLoadVersion++; _tabs.SelectionChanged += async (_,e) => { if (IsVisible && ReferenceEquals(e.Source, _tabs) && _tabs.SelectedIndex == 1) await LoadKnownSharedProjectsAsync(); }; LoadSettings(); LoadProject(); RefreshDevices(peerDeviceId); if (peerDeviceId is not null || openConnection || _currentProject() is null) _tabs.SelectedIndex = 1; Opened += async (_,_) => { if (_tabs.SelectedIndex == 1) await LoadKnownSharedProjectsAsync(); }; }

    /// <summary>
    /// Tab order fixes the indices used elsewhere: index 1 is the receive tab whose selection
    /// triggers project loading.
    /// </summary>
    private Control Build() { _tabs.Items.Add(new TabItem { Header = "Share a Project", Content = Scroll(SharePage()) }); _tabs.Items.Add(new TabItem { Header = "Open Shared Projects", Content = Scroll(ReceivePage()) }); _tabs.Items.Add(new TabItem { Header = "Access", Content = Scroll(AccessPage()) }); _tabs.Items.Add(new TabItem { Header = "Advanced", Content = Scroll(AdvancedPage()) }); var grid = new Grid { Margin = new Thickness(20) }; grid.Children.Add(_tabs); return grid; }

    private Control SharePage()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Hero("Share without the setup", "Choose what someone can do. Central Brain handles the secure connection, expiration, and device verification for you."));
        // Save Access applies the combo box level, Make Private forces level 0 after confirmation,
        // and Reload Project rereads the current project and its sharing from the registry.
        stack.Children.Add(Section("1  Choose what to share", _projectName, Label("What should the other person be able to do?"), _shareLevel, PermissionHelp(), Row(PrimaryButton("Save Access", async (_,_) => await SaveSimpleSharingAsync()), Button("Make Private", async (_,_) => await MakePrivateAsync()), Button("Reload Project", (_,_) => LoadProject())), _shareSummary));
        // Only fully paired RSA-PSS devices that were not paired through a project invitation use
        // the grant-based path, so only they are offered here; this list is read once, when the
        // page is built.
        var pairedComputers = _coordinator.Store.Load().TrustedDevices.Where(d => !d.ProjectAccessPending && d.KeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256 && string.IsNullOrEmpty(d.InvitationProjectId)).OrderBy(d=>d.DeviceName).ToArray();
        if (pairedComputers.Length > 0)
        {
            // Preselects when there is exactly one candidate, so a single paired computer needs no
            // extra click.
            var pairedPicker = new ComboBox { ItemsSource = pairedComputers.Select(d=>d.DeviceName).ToArray(), SelectedIndex = pairedComputers.Length==1?0:-1, PlaceholderText = "Choose a paired computer", MinWidth = 260 };
            // The button reloads the trusted list, selects the row whose DeviceId matches the
            // chosen computer and reuses GrantProjectAccessAsync. If no row matches, index -1
            // makes SelectedTrustedDevice throw, and that message reaches the access status, which
            // is then copied into the share summary.
            stack.Children.Add(Section("Share with a paired computer",
                Status("Already paired? Share this project directly. No new code is needed. Computers approved for All my projects already receive new owned projects automatically."),
                pairedPicker,
                PrimaryButton("Share this project", async (_,_)=>{ if(pairedPicker.SelectedIndex<0){_shareSummary.Text="Choose the paired computer first.";return;} RefreshDevices(); _trustedDevices.SelectedIndex=_trustedBacking.FindIndex(d=>d.DeviceId==pairedComputers[pairedPicker.SelectedIndex].DeviceId); await GrantProjectAccessAsync(); _shareSummary.Text=_accessStatus.Text; })));
        }
        // The copy buttons only work after CreateInvitationAsync has filled the code and invite
        // fields.
        stack.Children.Add(Section("2  Invite someone", new TextBlock { Text = "Create a private, one-time code. The other person selects your Central Brain nearby, enters this code, and you approve their computer. The code expires in five minutes.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D5DCE5") }, PrimaryButton("Create Private Code", async (_,_)=> await CreateInvitationAsync()), _privateCode, _inviteExpiry, Row(Button("Copy Code", async (_,_)=> await CopyCodeAsync()), Button("Copy Private Invite", async (_,_)=>await CopyInvitationAsync())), new Expander { Header = "Private invite for networks where nearby discovery is unavailable", Content = new StackPanel { Spacing = 8, Children = { _invitation } } }));
        stack.Children.Add(SecurityPromise());
        return stack;
    }

    private Control ReceivePage()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Hero("Connect to your other Central Brain", "Pair once using a private link. The library owner approves access in the same request. Central Brain can keep sharing with its main window closed."));
        // After a successful pairing the callback reselects the new peer and starts loading its
        // projects without awaiting, flagged as following a pairing so the status message names
        // the peer.
        stack.Children.Add(Section("Pair a computer", new DevicePairingPanel(_coordinator, deviceId => { RefreshDevices(deviceId); _ = LoadPairedProjectsAsync(deviceId); })));
        stack.Children.Add(RemoteProjectsSection());
        stack.Children.Add(RemoteMcpSection());
        stack.Children.Add(RemoteProjectToolsSection());
        return stack;
    }

    private Control AccessPage()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Hero("You stay in control", "Remove access to this project or disconnect a computer completely. Changes take effect immediately—even during an open session."));
        stack.Children.Add(Section("Connected devices", _trustedDevices,
            Row(PrimaryButton("Give Access to This Project", async (_,_)=>await GrantProjectAccessAsync()), Button("Remove From This Project", async (_,_)=>await RemoveProjectAccessAsync())),
            Label("Connection preference for the selected device"), _approvalMode, Row(Button("Save Preference", (_,_)=> SaveApproval()), DangerButton("Disconnect Completely", async (_,_)=> await RevokeDeviceAsync()), Button("Refresh", (_,_)=> RefreshDevices())), _accessStatus));
        stack.Children.Add(Section("Central Brains you can open", new TextBlock { Text = "Forgetting a Central Brain removes it from this Mac. It does not change files on the other computer.", TextWrapping = TextWrapping.Wrap }, _knownPeers, DangerButton("Forget Selected Central Brain", async (_,_)=> await ForgetPeerAsync())));
        return stack;
    }

    private Control AdvancedPage()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Hero("Advanced settings", "Most people never need these. Changing network settings can prevent nearby computers from connecting."));
        stack.Children.Add(Section("This Central Brain", Label("Computer name"), _deviceName, Label("Network port"), _port, _source, _processed, Row(Button("Save Advanced Settings", async (_,_)=> await SaveAdvancedAsync()), Button("Turn Sharing Off Everywhere", async (_,_)=> await DisableServerAsync())), _serverStatus));
        // The fingerprint shown is the same identity value that CreateInvitationAsync puts into
        // invitations as CertificateSha256; Open Security History opens the store folder through
        // the system shell.
        stack.Children.Add(Section("Security", new TextBlock { Text = "Encrypted with TLS 1.2 or newer • signed device identities • certificate pinning • one-time expiring codes • owner approval • guessing lockout • immediate revocation • verified downloads • no remote edit or delete commands", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D5DCE5") }, Button("Open Security History", (_,_)=>OpenPath(_coordinator.Store.Folder)), new Expander { Header = "Device identity fingerprint", Content = new TextBlock { Text = _coordinator.Identity.CertificateSha256, TextWrapping = TextWrapping.Wrap } }));
        return stack;
    }

    private Control PermissionHelp() => new TextBlock { Text = "View only lets them browse and ask questions. View and download also lets them save individual files. Send an independent copy transfers the project without allowing changes to your original.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB9C6") };

    private Control SecurityPromise() => new Border { Background = Brush("#10241D"), BorderBrush = Brush("#286B52"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = new TextBlock { Text = "Private by default  •  Encrypted  •  Owner approved  •  Revocable anytime  •  No remote editing or deletion", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#A7E8CD"), FontWeight = FontWeight.SemiBold } };

    /// <summary>
    /// Refresh uses the selected peer, or the only known peer when just one exists.
    /// </summary>
    private Control RemoteProjectsSection() => Section("Shared projects", Label("Connected Central Brain"), _receivePeer, Button("Refresh Shared Projects", async (_,_)=>await ListProjectsAsync()), _remoteProjects, new TextBlock { Text = "Select the project you want to use. The first available project is selected automatically.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB9C6") }, _remoteStatus);
    private Control RemoteProjectToolsSection() => Section("Browse or ask the selected project", Label("Ask without copying the project"), _remoteQuestion, Button("Ask Project", async (_,_)=>await QueryRemoteAsync()), _queryResults, new Expander { Header = "Files and independent transfer", Content = new StackPanel { Spacing = 9, Children = { _remoteFiles, Row(Button("Show Files", async (_,_)=>await ListFilesAsync()), Button("Download Selected File", async (_,_)=>await DownloadSelectedAsync()), Button("Receive Independent Copy", async (_,_)=>await TransferProjectAsync())) } } });
    private Control RemoteMcpSection() => Section("Add Remote MCP for the selected project", new TextBlock { Text = "Machine B setup: add the selected project to ChatGPT Desktop or Claude Desktop here. It will appear with “Remote” in its name. Searches run live on the owner’s computer—no project copy, Cloudflare, or cloud relay.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D5DCE5") }, Row(PrimaryButton("Add to ChatGPT Desktop", async (_,_)=>await InstallRemoteMcpAsync(RemoteMcpHost.ChatGptDesktop)), PrimaryButton("Add to Claude Desktop", async (_,_)=>await InstallRemoteMcpAsync(RemoteMcpHost.ClaudeDesktop))), Row(Button("Remove from ChatGPT", async (_,_)=>await RemoveRemoteMcpAsync(RemoteMcpHost.ChatGptDesktop)), Button("Remove from Claude", async (_,_)=>await RemoveRemoteMcpAsync(RemoteMcpHost.ClaudeDesktop))), _remoteMcpStatus, new TextBlock { Text = "The owner must keep Central Brain running on the same trusted network; its main window can be closed. Removing project access or disconnecting this computer disables the Remote MCP immediately.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEB9C6") });

    /// <summary>
    /// Both file-type boxes start checked here; LoadProject, which runs next in the constructor,
    /// overwrites them from the project's saved sharing settings when a project is current.
    /// </summary>
    private void LoadSettings() { var c = _coordinator.Store.Load(); _deviceName.Text = c.DeviceName; _port.Text = c.Port.ToString(CultureInfo.InvariantCulture); _source.IsChecked = true; _processed.IsChecked = true; _serverStatus.Text = _coordinator.IsRunning ? "Sharing is ready." : "Sharing is off."; }
    private void LoadProject()
    {
        // Without a project the level resets to private, and the device list is still refreshed so
        // every device row reads as having no access.
        var p = CurrentProjectWithLatestSharing(); if (p is null) { _projectName.Text = "No project selected"; _shareLevel.SelectedIndex = 0; _shareSummary.Text = "Return to Central Brain and select a project first."; RefreshDevices(); return; }
        // Missing sharing settings are read as a fresh LanProjectSharingSettings, so ShareLevel
        // and ShareDescription never receive null.
        _projectName.Text = p.Name; var share = p.LanSharing ?? new LanProjectSharingSettings(); _shareLevel.SelectedIndex = ShareLevel(share); _source.IsChecked = share.ShareSourceFiles; _processed.IsChecked = share.ShareProcessedFiles; _shareSummary.Text = ShareDescription(p, share); RefreshDevices();
    }
    private async Task SaveSimpleSharingAsync()
    {
        // An unselected combo box (-1) counts as private. For level 0 on a locally owned project,
        // the project is also excluded from every device grant, so devices approved for all owned
        // projects lose it too. The server is started only when the level shares something.
        try { var project=RequireProject(); int level=Math.Max(0,_shareLevel.SelectedIndex); if(level==0 && DeviceJobRuntime.IsLocallyOwned(project)) _coordinator.DevicePolicies.ExcludeProjectFromAllGrants(project.ProjectId); ApplyShareLevel(project,level); _registry.SaveProject(project); if(level>0) await EnsureServerReadyAsync(); _shareSummary.Text=level==0?project.Name+" is private.":"Saved. "+ShareLevelLabel(level)+" is enabled for approved devices."; RefreshDevices(); }
        catch(Exception ex){ _shareSummary.Text="Could not save access: "+ex.Message; }
    }
    private async Task MakePrivateAsync()
    {
        // Confirmation comes before any change; declining leaves sharing untouched.
        var project=CurrentProjectWithLatestSharing(); if(project is null){ _shareSummary.Text="Select a project first."; return; } if(!await ConfirmAsync("Make this project private?","Everyone currently using “"+project.Name+"” will lose access immediately.","Make Private")) return;
        // Rereads sharing from the registry so ApplyShareLevel keeps the latest saved allow list
        // rather than the in-memory copy.
        LanSharingAccessPolicy.RefreshSharing(_registry,project);
        // Grant exclusion runs before the sharing settings are replaced, as in
        // SaveSimpleSharingAsync; on failure the method returns early and the combo box keeps its
        // previous level.
        try { if(DeviceJobRuntime.IsLocallyOwned(project)) _coordinator.DevicePolicies.ExcludeProjectFromAllGrants(project.ProjectId); ApplyShareLevel(project,0); _registry.SaveProject(project); } catch(Exception ex){ _shareSummary.Text="Could not make the project private: "+ex.Message+" Review access before assuming it is private."; return; }
        // Level 0 keeps AllowedDeviceIds stored, so raising the level later carries over the same
        // list after RestrictToExistingAudience trims it.
        _shareLevel.SelectedIndex=0; _shareSummary.Text=project.Name+" is now private. Existing device pairings were kept, but they cannot open this project."; RefreshDevices();
    }
    private async Task CreateInvitationAsync()
    {
        // A code needs at least view-only access, so a private level is raised to 1 and shown in
        // the combo box. Only a salted hash of the code is stored, and the code, the pending
        // invitation and pairing mode share one expiry five minutes ahead. The encoded invite
        // carries host, port, certificate fingerprint, plain code and expiry for networks without
        // discovery; a code made at 2:00 PM shows "expires at 2:05 PM".
        try { var project=RequireProject(); int level=_shareLevel.SelectedIndex; if(level<=0){ level=1; _shareLevel.SelectedIndex=level; } ApplyShareLevel(project,level); _registry.SaveProject(project); await EnsureServerReadyAsync(); var expiresAtUtc=DateTime.UtcNow.AddMinutes(5); var code=GenerateFriendlyCode(); var (salt,hash)=SecureLanCrypto.HashAccessCode(code); var settings=_coordinator.Store.Update(c=>{c.AccessCodeSalt=salt;c.AccessCodeHash=hash;c.AccessCodeExpiresAtUtc=expiresAtUtc;c.PendingInvitationProjectId=project.ProjectId;c.PendingInvitationExpiresAtUtc=expiresAtUtc;c.PairingModeExpiresAtUtc=expiresAtUtc;}); var invitation=new LanInvitation{Host=_coordinator.InvitationHost,Port=settings.Port,CertificateSha256=_coordinator.Identity.CertificateSha256,AccessCode=code,ExpiresAtUtc=expiresAtUtc}; _invitation.Text=invitation.Encode(); _privateCode.Text=code; _inviteExpiry.Text="Ready for “"+project.Name+"” • expires at "+expiresAtUtc.ToLocalTime().ToString("h:mm tt",CultureInfo.CurrentCulture)+" • works once"; _shareSummary.Text=ShareLevelLabel(level)+" is ready. You will approve the other computer before it receives access."; }
        catch(Exception ex){ _shareSummary.Text="Could not create the private code: "+ex.Message; }
    }
    /// <summary>
    /// Rebuilds the trusted-device and known-peer lists from the store and the current project;
    /// selectPeerDeviceId, when given, takes priority over the peer currently selected.
    /// </summary>
    private void RefreshDevices(string? selectPeerDeviceId = null)
    {
        var settings=_coordinator.Store.Load(); var project=CurrentProjectWithLatestSharing();
        // Device ids are compared ordinally; with no sharing settings the set is empty.
        var allowed=project?.LanSharing?.AllowedDeviceIds is { } ids ? new HashSet<string>(ids,StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        var restricted=project?.LanSharing?.RestrictToSelectedDevices??false;
        // A device can open the project when it uses an RSA-PSS key, is neither mid-pairing nor
        // awaiting project access, sharing is enabled, and the project is unrestricted or lists
        // the device. For fully paired devices not tied to an invitation project that already hold
        // a policy grant, the policy's DataAccess authorization replaces that answer, whatever the
        // project's allow list says.
        _trustedBacking=settings.TrustedDevices.OrderBy(x=>x.DeviceName).ToList(); _trustedDevices.ItemsSource=_trustedBacking.Select(x=>{ bool canOpen=x.KeyAlgorithm==LanKeyAlgorithm.RsaX509PssSha256 && !x.PairingCommitPending && !x.ProjectAccessPending && (project?.LanSharing?.Enabled??false) && (!restricted || allowed.Contains(x.DeviceId)); if(!x.PairingCommitPending && !x.ProjectAccessPending && project is not null && x.KeyAlgorithm==LanKeyAlgorithm.RsaX509PssSha256 && string.IsNullOrEmpty(x.InvitationProjectId) && _coordinator.DevicePolicies.GetGrant(x.DeviceId) is not null) canOpen=_coordinator.DevicePolicies.Authorize(x.DeviceId,new LanSharedProject{ProjectId=project.ProjectId,IsLocallyOwned=DeviceJobRuntime.IsLocallyOwned(project)},DeviceAccessCapability.DataAccess,null).Allowed; string lastSeen=x.LastConnectedUtc.HasValue?" • Last connected "+FriendlyTime(x.LastConnectedUtc.Value):" • Not connected yet"; return x.DeviceName+"\n"+(canOpen?"Can open this project":"No access to this project")+lastSeen; }).ToList();
        // The peer selection is restored by DeviceId rather than index, because the sorted list
        // can shift. If the remembered peer is gone, the first peer is selected; with no peers
        // nothing is selected here.
        string? previousPeerDeviceId=selectPeerDeviceId??(_receivePeer.SelectedIndex>=0 && _receivePeer.SelectedIndex<_peersBacking.Count ? _peersBacking[_receivePeer.SelectedIndex].DeviceId : null); _peersBacking=settings.KnownPeers.OrderBy(x=>x.DeviceName).ToList(); _knownPeers.ItemsSource=_peersBacking.Select(x=>x.DeviceName+"\nPaired "+FriendlyTime(x.PairedAtUtc)).ToList(); _receivePeer.ItemsSource=_peersBacking.Select(x=>x.DeviceName).ToList(); int restorePeerIndex=previousPeerDeviceId is null?-1:_peersBacking.FindIndex(x=>x.DeviceId==previousPeerDeviceId); if(restorePeerIndex>=0) _receivePeer.SelectedIndex=restorePeerIndex; else if(_peersBacking.Count>0) _receivePeer.SelectedIndex=0;
    }
    /// <summary>
    /// Rejects devices still pairing and companion P-256 devices. Grant-capable devices are handled
    /// by UpdatePairedProjectScopeAsync, and only when it returns false does the allow-list path
    /// run: sharing is enabled at the chosen level (at least 1) if it was off, the list is trimmed
    /// to existing trusted devices, and the device is added once.
    /// </summary>
    private async Task GrantProjectAccessAsync(){
        try{var device=SelectedTrustedDevice();if(device.PairingCommitPending)throw new InvalidOperationException("Wait for pairing to finish before changing project access.");if(device.KeyAlgorithm==LanKeyAlgorithm.P256EcdsaSha256)throw new InvalidOperationException("Companion devices can only submit documents to your inbox. They cannot receive project read access.");var project=RequireProject();if(await UpdatePairedProjectScopeAsync(device,project,true))return;if(project.LanSharing is null)project.LanSharing=new();if(!project.LanSharing.Enabled)ApplyShareLevel(project,Math.Max(1,_shareLevel.SelectedIndex));LanSharingAccessPolicy.RestrictToExistingAudience(project.LanSharing,_coordinator.Store.Load());if(!project.LanSharing.AllowedDeviceIds.Contains(device.DeviceId,StringComparer.Ordinal))project.LanSharing.AllowedDeviceIds.Add(device.DeviceId);_registry.SaveProject(project);_coordinator.Store.Audit("project_access_granted",true,device.DeviceId,project.ProjectId,"granted from access screen");_accessStatus.Text=device.DeviceName+" can now open “"+project.Name+"”.";RefreshDevices();}catch(Exception ex){_accessStatus.Text=ex.Message;}
        await System.Threading.Tasks.Task.CompletedTask;
    }
    /// <summary>
    /// Uses the same split as GrantProjectAccessAsync: the grant path first; otherwise, after
    /// confirmation and a fresh registry read, every occurrence of the device id is removed from
    /// the project's allow list and the change is audited.
    /// </summary>
    private async Task RemoveProjectAccessAsync(){try{var device=SelectedTrustedDevice();var project=RequireProject();if(await UpdatePairedProjectScopeAsync(device,project,false))return;if(!await ConfirmAsync("Remove project access?",device.DeviceName+" will immediately lose access to “"+project.Name+"”. The device will remain connected for other projects.","Remove Access"))return;LanSharingAccessPolicy.RefreshSharing(_registry,project);if(project.LanSharing is null)project.LanSharing=new();LanSharingAccessPolicy.RestrictToExistingAudience(project.LanSharing,_coordinator.Store.Load());project.LanSharing.AllowedDeviceIds.RemoveAll(x=>x==device.DeviceId);_registry.SaveProject(project);_coordinator.Store.Audit("project_access_removed",true,device.DeviceId,project.ProjectId,"removed from access screen");_accessStatus.Text="Access removed. "+device.DeviceName+" can no longer open “"+project.Name+"”.";RefreshDevices();}catch(Exception ex){_accessStatus.Text=ex.Message;}}
    /// <summary>
    /// Returns false when the device does not use grants (not RSA-PSS, or bound to an invitation
    /// project), telling the caller to edit the allow list instead. Returns true whenever it
    /// handled the request, including cancellation or nothing to remove. Throws while project
    /// access is pending or when the project is not locally owned.
    /// </summary>
    private async Task<bool> UpdatePairedProjectScopeAsync(LanTrustedDevice device,FenviTiaProject project,bool allow)
    {
        if(device.KeyAlgorithm!=LanKeyAlgorithm.RsaX509PssSha256||!string.IsNullOrEmpty(device.InvitationProjectId))return false;
        if(device.ProjectAccessPending)throw new InvalidOperationException("Secure pairing is still finishing. Access stays blocked until it completes.");
        if(!DeviceJobRuntime.IsLocallyOwned(project))throw new InvalidOperationException("Only the original owner can grant access to this project.");
        var existing=_coordinator.DevicePolicies.GetGrant(device.DeviceId);
        // A stored grant counts only if it belongs to this exact pairing: same pairing time,
        // certificate, key algorithm and public key, with a null key compared as empty. A grant
        // left over from an earlier pairing of the same device id is ignored.
        bool intendedPinMatches=existing is not null && existing.PairedAtUtc==device.PairedAtUtc && existing.CertificateSha256==device.CertificateSha256 &&
            existing.KeyAlgorithm==device.KeyAlgorithm && (existing.PublicKeyBase64??"")==(device.PublicKeyBase64??"");
        // Removing with no grant at all falls back to the allow-list path, which may still list
        // the device.
        if(!allow && existing is null)return false;
        if(!allow && (!intendedPinMatches || existing is not {Enabled:true})){_accessStatus.Text="This pairing has no active project access to remove.";return true;}
        // An enabled matching grant is reused so its other permissions and project lists survive;
        // otherwise the change starts from a new, empty, enabled grant.
        var grant=intendedPinMatches && existing is {Enabled:true} ? existing : new DeviceAccessGrant{Enabled=true};
        // For an all-owned-projects grant, removing project P adds it to the exclusions and
        // granting removes it again. For a selected-projects grant, P is added to or removed from
        // the included list; e.g. included [A] plus granting B gives [A, B] and the scope text "2
        // selected project(s)".
        if(allow)
        {
            grant.Enabled=true; grant.DataAccess=true;
            grant.ExcludedProjectIds.RemoveAll(id=>id==project.ProjectId);
            if(!grant.AllOwnedProjects && !grant.IncludedProjectIds.Contains(project.ProjectId))grant.IncludedProjectIds.Add(project.ProjectId);
        }
        else
        {
            grant.IncludedProjectIds.RemoveAll(id=>id==project.ProjectId);
            if(grant.AllOwnedProjects && !grant.ExcludedProjectIds.Contains(project.ProjectId))grant.ExcludedProjectIds.Add(project.ProjectId);
        }
        // The confirmation lists every action the resulting grant allows, so the user approves the
        // whole scope rather than just this project.
        var actions=new List<string>();
        if(grant.DataAccess)actions.Add("read, search and download project files");
        if(grant.AllowProcessing)actions.Add("request configured processing");
        if(grant.MemoryRead)actions.Add("read shared project memory");
        if(grant.MemoryContribute)actions.Add("add shared memory notes");
        string scope=grant.AllOwnedProjects?"all owned projects, including new ones, except saved exclusions":grant.IncludedProjectIds.Count+" selected project(s)";
        string message=allow
            ?$"Share “{project.Name}” with {device.DeviceName}?\n\nThis device's approved scope will be {scope}. Allowed actions in that scope: {string.Join(", ",actions)}.\n\nAccess applies in this direction only. Personal memory stays private. No new invitation or pairing is needed."
            :$"Remove “{project.Name}” from {device.DeviceName}'s approved scope? All its library, processing and shared-memory access to this project will stop. Other approved projects stay available.";
        if(!await ConfirmAsync(allow?"Share with paired computer?":"Remove project access?",message,allow?"Share project":"Remove access"))return true;
        // State is reread after the dialog because time passes while it is open. A changed grant
        // epoch, a missing device, a pending flag or any change to the pairing identity aborts
        // instead of overwriting newer state.
        var currentGrant=_coordinator.DevicePolicies.GetGrant(device.DeviceId);
        var currentDevice=_coordinator.Store.Load().TrustedDevices.FirstOrDefault(d=>d.DeviceId==device.DeviceId);
        if(currentGrant?.Epoch!=existing?.Epoch || currentDevice is null || currentDevice.ProjectAccessPending || currentDevice.PairedAtUtc!=device.PairedAtUtc || currentDevice.CertificateSha256!=device.CertificateSha256 || currentDevice.KeyAlgorithm!=device.KeyAlgorithm || (currentDevice.PublicKeyBase64??"")!=(device.PublicKeyBase64??""))
            throw new InvalidOperationException("The pairing or access changed while you were reviewing it. Reopen the device and approve its current access.");
        // Passes the epoch seen before the dialog, or an empty string when there was no grant,
        // together with the device's pairing time.
        _coordinator.DevicePolicies.SaveGrant(device.DeviceId,grant,existing?.Epoch??"",device.PairedAtUtc);
        _coordinator.Store.Audit(allow?"project_scope_granted":"project_scope_removed",true,device.DeviceId,project.ProjectId,"explicit paired-device project scope change");
        _accessStatus.Text=allow?device.DeviceName+" can now access “"+project.Name+"”. No re-pairing needed.":"All project access removed for “"+project.Name+"”.";
        RefreshDevices();
        return true;
    }
    /// <summary>
    /// Looks the device up again inside the store update, so the stored record is changed. A
    /// missing or still-pairing device throws from inside the update and the message is shown;
    /// device is assigned only within that lambda.
    /// </summary>
    private void SaveApproval()
    {
        try
        {
            var selected=SelectedTrustedDevice();
            LanTrustedDevice? device=null;
            _coordinator.Store.Update(settings=>{device=settings.TrustedDevices.FirstOrDefault(x=>x.DeviceId==selected.DeviceId);if(device is null||device.PairingCommitPending)throw new InvalidOperationException("That device is not fully connected.");device.ApprovalMode=_approvalMode.SelectedIndex==1?LanApprovalMode.EverySession:LanApprovalMode.TrustedUntilRevoked;});
            _accessStatus.Text=device!.DeviceName+(_approvalMode.SelectedIndex==1?" will ask for approval on every connection.":" will stay connected until you disconnect it.");RefreshDevices();
        }catch(Exception ex){_accessStatus.Text=ex.Message;}
    }

    private async Task RevokeDeviceAsync()
    {
        // Removes the trusted device, then walks every registered project and drops its id from
        // the allow list, saving only projects whose list changed. A project that fails to load or
        // save is skipped so the others are still cleaned. Device policy grants and known peers
        // are not changed here.
        try{var device=SelectedTrustedDevice();if(!await ConfirmAsync("Disconnect this computer?",device.DeviceName+" will immediately lose access to every project on this Central Brain—even if it is connected right now. A new private code and your approval will be required to reconnect.","Disconnect"))return;_coordinator.Store.Update(settings=>settings.TrustedDevices.RemoveAll(x=>x.DeviceId==device.DeviceId));foreach(var item in _registry.ListProjects())try{var project=_registry.LoadProject(item.ProjectFilePath);if(project.LanSharing?.AllowedDeviceIds?.RemoveAll(x=>x==device.DeviceId)>0)_registry.SaveProject(project);}catch{}_coordinator.Store.Audit("device_revoked",true,device.DeviceId,"","revoked from access screen");_accessStatus.Text="Disconnected. "+device.DeviceName+" lost access immediately and must be invited again to return.";RefreshDevices();}catch(Exception ex){_accessStatus.Text=ex.Message;}
    }

    private async Task ForgetPeerAsync()
    {
        try
        {
            // Reads the selection from the known-peers list on the Access tab, not from the
            // receive tab's combo box.
            int index=_knownPeers.SelectedIndex;
            if(index<0 || index>=_peersBacking.Count) throw new InvalidOperationException("Select a Central Brain to forget.");
            var peer=_peersBacking[index];
            if(!await ConfirmAsync("Forget this Central Brain?","“"+peer.DeviceName+"” will be removed from this Mac. You will need a new private code to add it again.","Forget"))return;
            // Only the local KnownPeers entry is removed; RefreshDevices then rebuilds both peer
            // controls around the remaining peers.
            _coordinator.Store.Update(settings=>settings.KnownPeers.RemoveAll(x=>x.DeviceId==peer.DeviceId));
            _accessStatus.Text="Forgot “"+peer.DeviceName+"”.";RefreshDevices();
        }
        catch(Exception ex){_accessStatus.Text=ex.Message;}
    }

    private async Task SaveAdvancedAsync()
    {
        try
        {
            // The name is trimmed before the 1 to 80 length check. The port must parse and fall
            // within 1024 to 65535, so "80" fails and "45831" passes.
            string name=(_deviceName.Text??"").Trim(); if(name.Length<1||name.Length>80) throw new InvalidOperationException("Computer name must contain 1 to 80 characters."); if(!int.TryParse(_port.Text,out int port) || port<1024 || port>65535) throw new InvalidOperationException("Network port must be between 1024 and 65535.");
            // The file-type checkboxes are saved on the current project, and an enabled share must
            // still include at least one kind of file.
            var settings=_coordinator.Store.Update(c=>{c.DeviceName=name;c.Port=port;}); var project=CurrentProjectWithLatestSharing(); if(project is not null){ project.LanSharing??=new();project.LanSharing.ShareSourceFiles=_source.IsChecked==true;project.LanSharing.ShareProcessedFiles=_processed.IsChecked==true;if(project.LanSharing.Enabled && !project.LanSharing.ShareSourceFiles && !project.LanSharing.ShareProcessedFiles) throw new InvalidOperationException("Include original files, prepared files, or both.");_registry.SaveProject(project);}
            // RestartAsync runs after every successful save so a new port or name takes effect;
            // the message reflects the stored Enabled flag.
            await _coordinator.RestartAsync(); _serverStatus.Text=settings.Enabled?"Advanced settings saved. Sharing is ready.":"Advanced settings saved. Sharing remains off.";
        } catch(Exception ex){ _serverStatus.Text="Could not save: "+ex.Message; }
    }
    private async Task DisableServerAsync()
    {
        // Clears only the global Enabled flag and the pending invitation; trusted devices, known
        // peers and project allow lists are kept.
        if(!await ConfirmAsync("Turn sharing off everywhere?","This stops all sharing on this Central Brain. Connected computers will be disconnected, but your device and project access lists will be kept.","Turn Off"))return;
        _coordinator.Store.Update(c=>{c.Enabled=false;c.PendingInvitationProjectId="";c.PendingInvitationExpiresAtUtc=null;}); await _coordinator.RestartAsync(); _serverStatus.Text="Sharing is off everywhere.";
    }
    /// <summary>
    /// Called before anything is shared, so a level above private comes with a running server.
    /// </summary>
    private async Task EnsureServerReadyAsync()
    {
        LanSharingAccessPolicy.EnsureServerSettings(_coordinator.Store);
        if(!_coordinator.IsRunning)await _coordinator.StartAsync();
        _serverStatus.Text="Sharing is ready.";
    }
    /// <summary>
    /// Reloads the project's sharing settings from the registry before returning, so callers change
    /// the latest saved access instead of a stale in-memory copy.
    /// </summary>
    private FenviTiaProject? CurrentProjectWithLatestSharing()
    {
        var project=_currentProject();
        if(project is not null)LanSharingAccessPolicy.RefreshSharing(_registry,project);
        return project;
    }
    private FenviTiaProject RequireProject()=>CurrentProjectWithLatestSharing() ?? throw new InvalidOperationException("Select a project in Central Brain first.");
    /// <summary>
    /// Resolves the list row to the stored device and requires both DeviceId and certificate
    /// fingerprint to match. A device re-paired with a new certificate after the list was drawn is
    /// refused until the list is refreshed.
    /// </summary>
    private LanTrustedDevice SelectedTrustedDevice()
    {
        int index=_trustedDevices.SelectedIndex;
        if(index<0 || index>=_trustedBacking.Count)throw new InvalidOperationException("Select a connected device first.");
        var selected=_trustedBacking[index];
        return _coordinator.Store.Load().TrustedDevices.FirstOrDefault(x=>x.DeviceId==selected.DeviceId && x.CertificateSha256==selected.CertificateSha256)
            ?? throw new InvalidOperationException("That device is no longer paired. Refresh the connected device list.");
    }
    /// <summary>
    /// Replaces the project's sharing settings wholesale from the level: 1 enables read-only
    /// access, 2 adds single-file downloads and 3 adds full transfer. Access is always restricted
    /// to selected devices, keeping the allow list after it is trimmed to existing devices. A
    /// checkbox counts as on unless it is explicitly unchecked, so an indeterminate box includes
    /// that file type.
    /// </summary>
    private void ApplyShareLevel(FenviTiaProject project,int level){
        var current=project.LanSharing??new LanProjectSharingSettings();
        LanSharingAccessPolicy.RestrictToExistingAudience(current,_coordinator.Store.Load());
        var ids=current.AllowedDeviceIds.ToList();
        project.LanSharing=new LanProjectSharingSettings{Enabled=level>0,AllowReadOnlyAccess=level>0,AllowIndividualDownloads=level>=2,AllowFullProjectTransfer=level>=3,ShareSourceFiles=_source.IsChecked!=false,ShareProcessedFiles=_processed.IsChecked!=false,RestrictToSelectedDevices=true,AllowedDeviceIds=ids};
    }
    /// <summary>
    /// Inverse of ApplyShareLevel: disabled or without read-only access is 0, otherwise the highest
    /// permission wins. Read-only plus downloads gives 2; transfer gives 3 even without downloads.
    /// </summary>
    private static int ShareLevel(LanProjectSharingSettings share)=>!share.Enabled||!share.AllowReadOnlyAccess?0:share.AllowFullProjectTransfer?3:share.AllowIndividualDownloads?2:1;
    private static string ShareLevelLabel(int level)=>level switch{1=>"View-only access",2=>"Viewing and downloads",3=>"Independent project transfer",_=>"Private access"};
    /// <summary>
    /// Only restricted sharing counts devices; e.g. restricted with one allowed id reads "1 device
    /// has access.", while unrestricted sharing is described as open to previously paired devices.
    /// </summary>
    private static string ShareDescription(FenviTiaProject project,LanProjectSharingSettings share){var level=ShareLevel(share);if(level==0)return project.Name+" is private."; int count=share.RestrictToSelectedDevices?(share.AllowedDeviceIds?.Count??0):0; string devices=share.RestrictToSelectedDevices?(count==0?"No connected device has access yet.":count+(count==1?" device has access.":" devices have access.")):"Previously paired devices have access. Use the Access tab to choose specific devices."; return ShareLevelLabel(level)+" is enabled. "+devices;}
    /// <summary>
    /// When Clipboard is null nothing is copied and the summary is left unchanged.
    /// </summary>
    private async Task CopyCodeAsync(){ if(_privateCode.Text=="No active invitation"){_shareSummary.Text="Create a private code first.";return;} if(Clipboard is not null){await Clipboard.SetTextAsync(_privateCode.Text);_shareSummary.Text="Private code copied. Send it directly to the person you invited.";} }
    private async Task CopyInvitationAsync(){ if(string.IsNullOrWhiteSpace(_invitation.Text)){_shareSummary.Text="Create a private code first.";return;} if(Clipboard is not null){await Clipboard.SetTextAsync(_invitation.Text);_shareSummary.Text="Private invite copied. Send it through a private channel.";} }
    /// <summary>
    /// Draws 16 cryptographically random bytes and maps each onto a 32-character alphabet that
    /// leaves out I, O, 0 and 1. Since 256 is a multiple of 32, the modulo keeps every character
    /// equally likely. The result is four groups of four, e.g. ABCD-EFGH-JKLM-NPQR.
    /// </summary>
    private static string GenerateFriendlyCode()
    {
        const string alphabet="ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; var bytes=RandomNumberGenerator.GetBytes(16); var chars=new char[16]; for(int i=0;i<chars.Length;i++) chars[i]=alphabet[bytes[i]%alphabet.Length];
        return new string(chars,0,4)+"-"+new string(chars,4,4)+"-"+new string(chars,8,4)+"-"+new string(chars,12,4);
    }

    /// <summary>
    /// Falls back to the only known peer when nothing is selected; with several peers and no
    /// selection it throws.
    /// </summary>
    private LanKnownPeer SelectedPeer()=> _receivePeer.SelectedIndex>=0 && _receivePeer.SelectedIndex<_peersBacking.Count ? _peersBacking[_receivePeer.SelectedIndex] : (_peersBacking.Count==1 ? _peersBacking[0] : throw new InvalidOperationException("Choose a connected Central Brain above first."));
    private LanProjectSummary SelectedRemoteProject()=>_remoteProjects.SelectedIndex>=0 && _remoteProjects.SelectedIndex<_projectsBacking.Count ? _projectsBacking[_remoteProjects.SelectedIndex] : throw new InvalidOperationException("Select a shared project first.");
    private async Task ListProjectsAsync(){ try{await LoadProjectsAsync(SelectedPeer(),false);}catch(Exception ex){_remoteStatus.Text="Could not refresh projects: "+ex.Message;} }
    /// <summary>
    /// Reads the peer from the store by id, and reports a loading failure as coming after a
    /// successful pairing.
    /// </summary>
    private async Task LoadPairedProjectsAsync(string deviceId) { try{ var peer=_coordinator.Store.Load().KnownPeers.FirstOrDefault(p=>p.DeviceId==deviceId); if(peer is not null)await LoadProjectsAsync(peer,true);}catch(Exception ex){_remoteStatus.Text="Paired successfully. Could not load approved projects: "+ex.Message;} }
    /// <summary>
    /// With no known peers it only shows guidance text and makes no connection.
    /// </summary>
    private async Task LoadKnownSharedProjectsAsync(){ if(_peersBacking.Count==0){_remoteStatus.Text="Connect to a nearby Central Brain above to see projects shared with you.";return;} try{await LoadProjectsAsync(SelectedPeer(),false);}catch(Exception ex){_remoteStatus.Text="Could not open shared projects: "+ex.Message;} }

    /// <summary>
    /// Errors are shown only if this load is still the latest one.
    /// </summary>
    private async Task LoadProjectsAsync(LanKnownPeer peer,bool afterPairing)
    {
        // Taking a new version first means any older load still waiting on the network sees a
        // mismatch and drops its results.
        int version=++_sharedProjectsLoadVersion;
        // The selected project id is captured before the await so the same project can be
        // reselected after the list is replaced.
        var previousProjectId=_remoteProjects.SelectedIndex>=0 && _remoteProjects.SelectedIndex<_projectsBacking.Count ? _projectsBacking[_remoteProjects.SelectedIndex].ProjectId : null;
        try
        {
            // One 15-second token covers both connecting and listing, and the session is disposed
            // when the method exits.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15)); await using var session=await _coordinator.Client.ConnectAsync(peer,timeout.Token); var projects=(await session.ListProjectsAsync(timeout.Token)).ToList(); if(version!=_sharedProjectsLoadVersion)return;
            _projectsBacking=projects; _remoteProjects.ItemsSource=_projectsBacking.Select(x=>x.Name+"\n"+PermissionSummary(x)).ToList();
            int restoreIndex=previousProjectId is null?-1:_projectsBacking.FindIndex(p=>p.ProjectId==previousProjectId);
            // Falls back to the first project, or to no selection when the list is empty.
            _remoteProjects.SelectedIndex = restoreIndex>=0 ? restoreIndex : (_projectsBacking.Count>0 ? 0 : -1);
            _remoteStatus.Text=_projectsBacking.Count<=0?"Connected to "+peer.DeviceName+", but no project is approved yet. Its owner can approve access in Devices & access without pairing again.":(afterPairing?"Connected to "+peer.DeviceName+". ":"")+_projectsBacking.Count+(_projectsBacking.Count==1?" project is ready.":" projects are ready.")+" Newly created projects appear without pairing again when the owner allowed All my projects.";
            RefreshRemoteMcpStatus();
        }
        catch(Exception ex){ if(version==_sharedProjectsLoadVersion)_remoteStatus.Text="Could not refresh projects from "+peer.DeviceName+": "+ex.Message; }
    }

    /// <summary>
    /// Reconnects and lists projects just before installing, so a project whose access was
    /// withdrawn after the list loaded is refused. On success the status shows the MCP service's
    /// message.
    /// </summary>
    private async Task InstallRemoteMcpAsync(RemoteMcpHost host)
    {
        try
        {
            var peer=SelectedPeer();
            var project=SelectedRemoteProject();
            _remoteMcpStatus.Text="Verifying live access to “"+project.Name+"”…";
            await using(var session=await _coordinator.Client.ConnectAsync(peer))
            {
                if(!(await session.ListProjectsAsync()).Any(x=>x.ProjectId==project.ProjectId))
                    throw new InvalidOperationException("Access to this project was removed before the Remote MCP could be added.");
            }
            _remoteMcpStatus.Text=await _remoteMcp.InstallAsync(host,peer,project);
        }
        catch(Exception ex){_remoteMcpStatus.Text="Could not add the Remote MCP: "+ex.Message;}
    }
    /// <summary>
    /// The confirmation uses the display name the MCP service gives the entry; removal leaves the
    /// peer pairing untouched.
    /// </summary>
    private async Task RemoveRemoteMcpAsync(RemoteMcpHost host)
    {
        try
        {
            var peer=SelectedPeer();
            var project=SelectedRemoteProject();
            string hostName=host==RemoteMcpHost.ChatGptDesktop?"ChatGPT Desktop":"Claude Desktop";
            if(!await ConfirmAsync("Remove Remote MCP?","Remove “"+_remoteMcp.DisplayName(project)+"” from "+hostName+"? This does not disconnect the paired Central Brain.","Remove MCP"))return;
            _remoteMcpStatus.Text=await _remoteMcp.RemoveAsync(host,peer,project);
        }
        catch(Exception ex){_remoteMcpStatus.Text="Could not remove the Remote MCP: "+ex.Message;}
    }
    /// <summary>
    /// Shows generic text when no project is selected or when the peer lookup throws, for example
    /// with several peers and none chosen.
    /// </summary>
    private void RefreshRemoteMcpStatus()
    {
        if(_remoteProjects.SelectedIndex<0 || _remoteProjects.SelectedIndex>=_projectsBacking.Count)
        {
            _remoteMcpStatus.Text="Select a shared project to add its Remote MCP.";
            return;
        }
        try{_remoteMcpStatus.Text=_remoteMcp.Status(SelectedPeer(),SelectedRemoteProject());}
        catch{_remoteMcpStatus.Text="Select a connected Central Brain and shared project first.";}
    }
    /// <summary>
    /// Reports only the highest permission the owner granted.
    /// </summary>
    private static string PermissionSummary(LanProjectSummary project) => project.AllowFullProjectTransfer ? "Can receive an independent copy" : project.AllowIndividualDownloads ? "Can view and download" : "View only";

    /// <summary>
    /// Each length is formatted with group separators, e.g. 1234567 shows as "1,234,567 bytes" in
    /// an English culture.
    /// </summary>
    private async Task ListFilesAsync(){ try{var project=SelectedRemoteProject(); await using var session=await _coordinator.Client.ConnectAsync(SelectedPeer()); var files=await session.ListFilesAsync(project.ProjectId); _filesBacking=files.ToList(); _remoteFiles.ItemsSource=_filesBacking.Select(x=>x.RelativePath+" • "+x.Length.ToString("N0")+" bytes").ToList(); _remoteStatus.Text=_filesBacking.Count+" files are available.";}catch(Exception ex){_remoteStatus.Text="Could not show files: "+ex.Message;} }
    /// <summary>
    /// Results are separated by a blank line, and a page number is shown only when it is greater
    /// than zero.
    /// </summary>
    private async Task QueryRemoteAsync(){ try{var project=SelectedRemoteProject(); string question=(_remoteQuestion.Text??"").Trim(); if(question.Length==0)throw new InvalidOperationException("Enter a question first."); await using var session=await _coordinator.Client.ConnectAsync(SelectedPeer()); var results=await session.QueryAsync(project.ProjectId,question,6); _queryResults.Text=string.Join(Environment.NewLine+Environment.NewLine,results.Select(x=>x.FileName+(x.Page>0?" • page "+x.Page:"")+Environment.NewLine+x.Text)); _remoteStatus.Text=results.Count+" answers found without copying the project.";}catch(Exception ex){_remoteStatus.Text="Could not ask the project: "+ex.Message;} }
    /// <summary>
    /// Download permission is checked before any prompt. Only the last segment of the remote path
    /// is kept, so files from subfolders land directly in the chosen folder, and that name must
    /// pass the portable-filename check before a session is opened.
    /// </summary>
    private async Task DownloadSelectedAsync(){ try{var project=SelectedRemoteProject(); if(!project.AllowIndividualDownloads)throw new InvalidOperationException("The owner allowed viewing but not downloads."); int index=_remoteFiles.SelectedIndex; if(index<0||index>=_filesBacking.Count)throw new InvalidOperationException("Select a file first."); var folder=await PickFolderAsync(); if(folder is null)return; var entry=_filesBacking[index]; string fileName=Path.GetFileName(entry.RelativePath); if(!SecureLanFileCatalog.IsPortableFileName(fileName))throw new InvalidDataException("The remote filename is not supported safely on Windows. Ask the owner to rename it."); string destination=Path.Combine(folder,fileName); await using var session=await _coordinator.Client.ConnectAsync(SelectedPeer()); await session.DownloadFileAsync(project.ProjectId,entry,destination,false); _remoteStatus.Text="Downloaded “"+Path.GetFileName(destination)+"”. The owner's copy was not changed.";}catch(Exception ex){_remoteStatus.Text="Download failed: "+ex.Message;} }
    /// <summary>
    /// Saves into a new folder: the sanitised project name, "-received-" and the local time as
    /// yyyyMMdd-HHmmss, so transfers made in different seconds never share a folder. Progress
    /// reports replace the status with current and total counts and the item name.
    /// </summary>
    private async Task TransferProjectAsync(){ try{var project=SelectedRemoteProject(); if(!project.AllowFullProjectTransfer)throw new InvalidOperationException("The owner did not allow an independent copy."); var folder=await PickFolderAsync(); if(folder is null)return; string destination=Path.Combine(folder,SafeFolder(project.Name)+"-received-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")); var progress=new Progress<(int current,int total,string name)>(x=>_remoteStatus.Text="Receiving "+x.current+" of "+x.total+" • "+x.name); await using var session=await _coordinator.Client.ConnectAsync(SelectedPeer()); var manifest=await session.TransferProjectAsync(project.ProjectId,destination,progress); var imported=ImportTransferredProject(destination,manifest); _remoteStatus.Text="Independent copy received and verified as “"+imported.Name+"”.";}catch(Exception ex){_remoteStatus.Text="Could not receive the project: "+ex.Message;} }
    /// <summary>
    /// Turns a finished transfer into a project registered on this machine, using either the
    /// received project file or the received source folder.
    /// </summary>
    private FenviTiaProject ImportTransferredProject(string destination,LanTransferManifest manifest)
    {
        string source=Path.Combine(destination,"source"),processed=Path.Combine(destination,"processed");
        string cbp=Path.Combine(processed,".lorranor","project.json");
        FenviTiaProject imported;
        // Rebinds the received project to this machine: a new id, " (Received)" appended to the
        // manifest name, and local folders (its own source folder is kept only when none was
        // received). Timestamps are fresh, sharing is reset, the schedule is manual and earlier
        // MCP deployment records are cleared.
        if(File.Exists(cbp)){imported=JsonConvert.DeserializeObject<FenviTiaProject>(File.ReadAllText(cbp))??throw new InvalidDataException("The received project file is invalid.");imported.ProjectId=Guid.NewGuid().ToString("N");imported.Name=manifest.ProjectName+" (Received)";imported.SourceFolder=Directory.Exists(source)?source:imported.SourceFolder;imported.OutputRootFolder=destination;imported.ProjectFolder=processed;imported.CreatedAtUtc=DateTime.UtcNow;imported.UpdatedAtUtc=DateTime.UtcNow;imported.LanSharing=new();imported.Schedule.Mode="Manual";imported.Mcp.LastConfigPath="";imported.Mcp.LastDesktopConfigPath="";imported.Mcp.LastDeployedUtc=null;_registry.SaveProject(imported);}
        else
        {
            // Without a received project file, the project is rebuilt from the source folder; with
            // neither, the import fails.
            if(!Directory.Exists(source))throw new InvalidDataException("The transfer did not include enough information to create a local project.");
            imported=_registry.CreateProject(new ProjectCreateRequest{Name=manifest.ProjectName+" (Received)",SourceFolder=source,OutputRootFolder=destination},true);
        }
        return imported;
    }
    /// <summary>
    /// Returns null when the picker is cancelled or the chosen folder has no local path.
    /// </summary>
    private async Task<string?> PickFolderAsync(){var storage=StorageProvider; var folders=await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions{AllowMultiple=false,Title="Choose where to save"}); return folders.Count==0?null:folders[0].TryGetLocalPath();}
    /// <summary>
    /// Resolves true only through the action button. Closing the dialog any other way resolves
    /// false, and TrySetResult lets the first result win, so the Closed event raised by the
    /// button's own Close call does not overwrite true.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title,string message,string action)
    {
        var completion=new TaskCompletionSource<bool>();
        var dialog=new Window{Title=title,Width=540,Height=280,MinWidth=400,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Brush("#0E1013")};
        var cancel=Button("Cancel",(_,_)=>{completion.TrySetResult(false);dialog.Close();});var confirm=DangerButton(action,(_,_)=>{completion.TrySetResult(true);dialog.Close();});dialog.Content=new StackPanel{Margin=new Thickness(24),Spacing=18,Children={HeroText(title),new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,Foreground=Brush("#D5DCE5")},Row(cancel,confirm)}};dialog.Closed+=(_,_)=>completion.TrySetResult(false);await dialog.ShowDialog(this);return await completion.Task;
    }
    /// <summary>
    /// Buckets the age of a time: under a minute is "just now", 90 minutes gives "1h ago", 3 days
    /// gives "3d ago", and a week or more shows month and day in local time.
    /// </summary>
    private static string FriendlyTime(DateTime utc){var age=DateTime.UtcNow-utc.ToUniversalTime();if(age.TotalMinutes<1)return "just now";if(age.TotalHours<1)return Math.Max(1,(int)age.TotalMinutes)+"m ago";if(age.TotalDays<1)return Math.Max(1,(int)age.TotalHours)+"h ago";if(age.TotalDays<7)return Math.Max(1,(int)age.TotalDays)+"d ago";return utc.ToLocalTime().ToString("MMM d",CultureInfo.CurrentCulture);}
    /// <summary>
    /// Replaces characters invalid in file names with underscores and trims the ends; a null name
    /// becomes "project".
    /// </summary>
    private static string SafeFolder(string name){return string.Concat((name??"project").Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c)).Trim();}
    /// <summary>
    /// Opens the folder through the system shell only if it exists; otherwise it does nothing.
    /// </summary>
    private static void OpenPath(string path){if(Directory.Exists(path))Process.Start(new ProcessStartInfo{FileName=path,UseShellExecute=true});}
    private static ScrollViewer Scroll(Control content)=>new(){Content=content,VerticalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto};
    private static SolidColorBrush Brush(string color)=>new(Color.Parse(color));
    private static Border Hero(string title,string subtitle){var panel=new StackPanel{Spacing=8,Children={HeroText(title),new TextBlock{Text=subtitle,TextWrapping=TextWrapping.Wrap,Foreground=Brush("#B8C7D9"),FontSize=14}}};return new(){Background=Brush("#121A25"),BorderBrush=Brush("#24466B"),BorderThickness=new(1),CornerRadius=new(14),Padding=new(20),Child=panel};}
    /// <summary>
    /// Builds a titled card and appends the given controls below the title in order.
    /// </summary>
    private static Border Section(string title,params Control[] controls){var stack=new StackPanel{Spacing=10,Children={new TextBlock{Text=title,FontSize=18,FontWeight=FontWeight.SemiBold,Foreground=Brushes.White}}};foreach(var c in controls)stack.Children.Add(c);return new(){Background=Brush("#151A20"),BorderBrush=Brush("#252D36"),BorderThickness=new(1),CornerRadius=new(12),Padding=new(18),Child=stack};}
    private static TextBlock HeroText(string value)=>new(){Text=value,FontSize=23,FontWeight=FontWeight.Bold,Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap};
    private static TextBlock CodeText(string value)=>new(){Text=value,FontSize=25,FontWeight=FontWeight.Bold,Foreground=Brush("#A7E8CD"),TextWrapping=TextWrapping.Wrap};
    private static TextBlock Label(string value)=>new(){Text=value,Foreground=Brush("#BCC6D1"),TextWrapping=TextWrapping.Wrap};
    private static TextBlock Status(string value)=>new(){Text=value,Foreground=Brush("#8FD3B6"),TextWrapping=TextWrapping.Wrap};
    private static TextBox Text(string value)=>new(){Text=value,MinHeight=38};
    private static TextBox Multi(string value)=>new(){Text=value,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap};
    private static CheckBox Check(string value)=>new() { Content = value };
    /// <summary>
    /// Attaches the handler to Click; PrimaryButton and DangerButton only restyle a button built
    /// here.
    /// </summary>
    private static Button Button(string text,EventHandler<RoutedEventArgs> action){var button=new Button{Content=text,MinHeight=38,Padding=new(15,7)};button.Click+=action;return button;}
    private static Button PrimaryButton(string text,EventHandler<RoutedEventArgs> action){var button=Button(text,action);button.Background=Brush("#1D6F52");button.Foreground=Brushes.White;button.FontWeight=FontWeight.SemiBold;return button;}
    private static Button DangerButton(string text,EventHandler<RoutedEventArgs> action){var button=Button(text,action);button.Background=Brush("#642D33");button.Foreground=Brush("#FFE5E8");return button;}
    /// <summary>
    /// Overwrites each child's Margin to space the row, so any margin set before calling Row is
    /// lost.
    /// </summary>
    private static WrapPanel Row(params Control[] controls){var panel=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Left};foreach(var c in controls){c.Margin=new(0,0,9,8);panel.Children.Add(c);}return panel;}
}
