/*
 * Manages this machine's LAN sharing service. It loads or creates the device identity and
 * settings, starts and stops a server together with a discovery broadcast, issues short-lived
 * pairing invitations, and shows the approval dialogs the server calls back into. Settings changes
 * go through Store.Update and are followed by a server restart where invitations are concerned.
 * Server callbacks for pairing, session approval and pairing commit are moved onto the Avalonia UI
 * thread before any window is created. The shared project list is rebuilt from the registry on
 * every call, and a project that fails to load is audited and left out instead of failing the
 * whole list.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using System.Security.Cryptography;

namespace FileToolsLocal.Mac;

public sealed class LanSharingCoordinator : IDisposable
{
    /// <summary>
    /// Stored as a function so the dialog owner is looked up when each dialog opens. The Window
    /// constructor overload just captures a fixed window.
    /// </summary>
    private readonly Func<Window?> _owner;
    private readonly FenviTiaRegistryService _registry;
    /// <summary>
    /// Created on first use, inside GetSharedProjects.
    /// </summary>
    private readonly Lazy<ProjectSecretsStore> _secrets = new(() => new ProjectSecretsStore());
    /// <summary>
    /// Non-null only while discovery broadcasting runs. A loopback listener never creates it.
    /// </summary>
    private CancellationTokenSource? _discoveryCancellation;
    private SecureLanServer? _server;

    public SecureLanSettingsStore Store { get; }
    public SecureLanIdentity Identity { get; }
    public SecureLanClient Client { get; }
    public DeviceAccessPolicyStore DevicePolicies { get; }
    public Func<FenviTiaProject?>? CurrentProjectProvider { get; set; }
    public DeviceJobService? DeviceJobs { get; set; }
    public FleetWorkerService? FleetWorker { get; set; }
    public event Action<LanDiscoveryBeacon>? PairingOfferReceived;

    public bool IsRunning => _server?.IsRunning ?? false;
    /// <summary>
    /// The address the sharing service listens on; every interface unless set. On a loopback
    /// address (tests on one machine) invitations name it and no discovery beacon is sent.
    /// </summary>
    public System.Net.IPAddress ListenAddress { get; set; } = System.Net.IPAddress.Any;
    /// <summary>The address invitations give other devices for reaching this one.</summary>
    public string InvitationHost => System.Net.IPAddress.IsLoopback(ListenAddress)
        ? ListenAddress.ToString()
        : SecureLanDiscovery.GetPreferredLocalAddress();

    public LanSharingCoordinator(
        Window? owner,
        FenviTiaRegistryService registry)
        : this(() => owner, registry)
    {
    }

    public LanSharingCoordinator(
        Func<Window?> owner,
        FenviTiaRegistryService registry,
        SecureLanSettingsStore? store = null)
    {
        _owner = owner;
        _registry = registry;
        Store = store ?? new SecureLanSettingsStore();
        // The identity is loaded before the client is built, because the client takes it.
        // DevicePolicies resolves a project id by scanning a freshly built shared list, so each
        // lookup reflects the registry at the moment of the call.
        Identity = SecureLanIdentityStore.LoadOrCreate(Store);
        Client = new SecureLanClient(Store, Identity);
        DevicePolicies = new DeviceAccessPolicyStore(Store)
        {
            ProjectResolver = id => GetSharedProjects().FirstOrDefault(p => p.ProjectId == id)
        };
    }

    public async Task StartIfEnabledAsync()
    {
        if (Store.Load().Enabled)
            await StartAsync();
    }

    /// <summary>
    /// Turns sharing on. Only when no access code hash is stored does it generate a random 32-byte
    /// hex code, store just its salt and hash, and clear any expiry and pending invitation. That
    /// code is never returned or shown, and an existing hash is left untouched. The server is
    /// started only if it is not already running.
    /// </summary>
    public async Task EnsurePairingServiceAsync()
    {
        Store.Update(current =>
        {
            current.Enabled = true;
            if (string.IsNullOrWhiteSpace(current.AccessCodeHash))
            {
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                (current.AccessCodeSalt, current.AccessCodeHash) =
                    SecureLanCrypto.HashAccessCode(code, false);
                current.AccessCodeExpiresAtUtc = null;
                current.PendingInvitationProjectId = "";
                current.PendingInvitationExpiresAtUtc = null;
                current.QuickConnectCode = false;
            }
        });
        if (!IsRunning) await StartAsync();
    }

    public async Task StartAsync()
    {
        // A second call while the server runs does nothing.
        if (IsRunning) return;
        // The server receives GetSharedProjects as a delegate, so each request builds the list
        // from the current registry. Pairing offers are posted to the UI thread before
        // PairingOfferReceived is raised, so subscribers can touch controls.
        _server = new SecureLanServer(
            Store,
            Identity,
            GetSharedProjects,
            ApprovePairingAsync,
            ApproveSessionAsync,
            DevicePolicies)
        {
            ListenAddress = ListenAddress,
            DeviceJobs = DeviceJobs,
            FleetWorker = FleetWorker,
            PairingOfferReceived = beacon => Avalonia.Threading.Dispatcher.UIThread
                .Post(() => PairingOfferReceived?.Invoke(beacon)),
            PairingCommitted = PairingCommittedAsync
        };
        await _server.StartAsync();
        if (System.Net.IPAddress.IsLoopback(ListenAddress)) return;
        _discoveryCancellation = new CancellationTokenSource();
        // The broadcast runs fire-and-forget on the thread pool until StopAsync cancels its token.
        // Store.Load is passed as a delegate rather than a settings snapshot taken here.
        _ = Task.Run(() => SecureLanDiscovery.BroadcastAsync(Identity, Store.Load, _discoveryCancellation.Token));
    }

    public Task<LanInvitation> CreateDevicePairingInvitationAsync()
        => CreateComputerInvitationAsync(false);

    public Task<LanInvitation> CreateQuickConnectInvitationAsync()
        => CreateComputerInvitationAsync(true);

    /// <summary>
    /// Both invitation kinds expire five minutes after creation. Quick connect uses a zero-padded
    /// six-digit number (for example, 42 becomes 000042), and device pairing uses 16 random bytes
    /// written as 32 hex characters. The plain code is handed to the store only through
    /// ConfigureAccessCode and is returned only inside the invitation.
    /// </summary>
    private async Task<LanInvitation> CreateComputerInvitationAsync(bool quickConnect)
    {
        var expires = DateTime.UtcNow.AddMinutes(5);
        var code = quickConnect
            ? RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6",
                System.Globalization.CultureInfo.InvariantCulture)
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Update returns the saved settings, and their Port goes into the invitation.
        var settings = Store.Update(current =>
        {
            current.Enabled = true;
            SecureLanSettingsStore.ConfigureAccessCode(current, code, expires, quickConnect);
            current.AccessCodeExpiresAtUtc = expires;
            current.PendingInvitationProjectId = "";
            current.PendingInvitationExpiresAtUtc = null;
            current.QuickConnectCode = quickConnect;
        });
        // The server is stopped and started again before the invitation is returned.
        await RestartAsync();
        return new LanInvitation
        {
            Host = InvitationHost,
            Port = settings.Port,
            CertificateSha256 = Identity.CertificateSha256,
            AccessCode = code,
            ExpiresAtUtc = expires
        };
    }

    /// <summary>
    /// Cancels discovery before stopping the server. Once both fields are null, further calls do
    /// nothing.
    /// </summary>
    public async Task StopAsync()
    {
        _discoveryCancellation?.Cancel();
        _discoveryCancellation?.Dispose();
        _discoveryCancellation = null;
        if (_server is not null)
            await _server.StopAsync().ConfigureAwait(false);
        _server?.Dispose();
        _server = null;
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        // Starts again only if the stored settings are still enabled. Otherwise the service stays
        // stopped.
        if (Store.Load().Enabled) await StartAsync();
    }

    public IReadOnlyList<LanSharedProject> GetSharedProjects()
    {
        var result = new List<LanSharedProject>();
        foreach (var item in _registry.ListProjects())
        {
            try
            {
                var project = _registry.LoadProject(item.ProjectFilePath);
                // A project with no secret name looks up an empty name. If no key is found, apiKey
                // is null and the query options get an empty string.
                _secrets.Value.LoadSecrets(project).TryGetValue(
                    project.Embedding.ApiKeySecretName ?? "",
                    out var apiKey);
                result.Add(new LanSharedProject
                {
                    ProjectId = project.ProjectId,
                    Name = project.Name,
                    SourceFolder = project.SourceFolder,
                    ProjectFolder = project.ProjectFolder,
                    Sharing = project.LanSharing ?? new LanProjectSharingSettings(),
                    CollectionFolder = string.IsNullOrWhiteSpace(project.Publish.LocalVectorFolder)
                        ? Path.Combine(project.ProjectFolder, "vectors")
                        : project.Publish.LocalVectorFolder,
                    // Query/write capabilities are useful only on a device
                    // that normally consumes a Central Brain project. A Mac
                    // Companion may have an unrelated stale project-like
                    // file; keep that computer visible in the sharing pages
                    // without reporting the file as an active brain.
                    IsLocallyOwned = DeviceJobRuntime.IsLocallyOwned(project),
                    QueryOptions = new FileToolsLocalOptions
                    {
                        EmbeddingProvider = project.Embedding.Provider,
                        EmbeddingBaseUrl = project.Embedding.BaseUrl,
                        EmbeddingApiKey = apiKey ?? ""
                    }
                });
            }
            catch (Exception ex)
            {
                // The audit records the registry entry's project id and only the exception type
                // name, and the project is then skipped.
                Store.Audit(
                    "shared_project_load_failed",
                    false,
                    "",
                    item.ProjectId,
                    ex.GetType().Name);
            }
        }
        return result;
    }

    /// <summary>
    /// A request that is neither a P-256 companion key nor a project invitation gets the computer
    /// pairing dialog. Every other request gets two dialogs: first allow or deny, then trust until
    /// revoked or approve every session. Closing the first dialog denies, and closing the second
    /// picks every-session approval, because ShowApprovalAsync yields false on close.
    /// </summary>
    private Task<LanPairingDecision> ApprovePairingAsync(LanPairingRequest request)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var companion = request.KeyAlgorithm == LanKeyAlgorithm.P256EcdsaSha256;
            if (!companion && !request.IsProjectInvitation)
                return await ShowComputerPairingApprovalAsync(request);
            // An empty or unknown invitation id gives an empty name, which selects the generic
            // wording below.
            var projectName = PendingProjectName(request.InvitationProjectId);
            var destination = companion ? "send documents into your private review inbox"
                : string.IsNullOrWhiteSpace(projectName)
                    ? "connect to this Central Brain"
                    : "access “" + projectName + "”";
            if (!await ShowApprovalAsync(
                companion ? "Pair this Companion?" : "Allow this computer?",
                request.DeviceName + " wants to " + destination + ".\n\nLocation: " +
                request.RemoteAddress +
                "\n\nThe private connection code was verified. Only allow this if you recognize the " +
                (companion ? "iPhone" : "computer") +
                " and expected this request.",
                "Allow",
                "Deny"))
            {
                return new LanPairingDecision { Approve = false };
            }

            var trust = await ShowApprovalAsync(
                "Session approval preference",
                "Trust " + request.DeviceName + " until you revoke it?\n\nChoose No to approve every new connection session.",
                "Trust Until Revoked",
                "Approve Every Session");
            return new LanPairingDecision
            {
                Approve = true,
                ApprovalMode = trust
                    ? LanApprovalMode.TrustedUntilRevoked
                    : LanApprovalMode.EverySession
            };
        });

    /// <summary>
    /// Asks once per reconnect and names the requested operation. Closing the dialog denies the
    /// request.
    /// </summary>
    private Task<bool> ApproveSessionAsync(LanSessionRequest request)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            ShowApprovalAsync(
                "Allow this connection?",
                request.DeviceName +
                " wants to reconnect for its approved project access.\n\nLocation: " +
                request.RemoteAddress +
                "\nAction: " + request.Operation,
                "Allow Once",
                "Deny"));

    private string PendingProjectName(string projectId)
    {
        if (string.IsNullOrWhiteSpace(projectId)) return "";
        return _registry.ListProjects()
            .FirstOrDefault(x => x.ProjectId == projectId)?.Name ?? "";
    }

    /// <summary>
    /// The commit runs on the UI thread, and its completion is handed back to the server as a Task.
    /// </summary>
    private Task PairingCommittedAsync(LanPairingRequest request)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            LanSharingAccessPolicy.CommitPairing(
                _registry, Store, request, CurrentProjectProvider)).GetTask();

    /// <summary>
    /// The result comes from whichever happens first: a button click or the window closing.
    /// TrySetResult keeps later signals, such as Closed firing after a button calls Close, from
    /// replacing that result.
    /// </summary>
    private async Task<bool> ShowApprovalAsync(
        string title,
        string message,
        string approveText,
        string denyText = "Deny")
    {
        var completion = new TaskCompletionSource<bool>();
        var dialog = new Window
        {
            Title = title,
            Width = 560,
            Height = 310,
            MinWidth = 360,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var allow = new Button { Content = approveText, MinWidth = 160 };
        var deny = new Button { Content = denyText, MinWidth = 150 };
        allow.Click += (_, _) => { completion.TrySetResult(true); dialog.Close(); };
        deny.Click += (_, _) => { completion.TrySetResult(false); dialog.Close(); };
        dialog.Closed += (_, _) => completion.TrySetResult(false);
        dialog.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 18,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new WrapPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { deny, allow }
                    }
                }
            }
        };
        // With a visible owner the dialog is modal. Otherwise it opens unowned in the centre of
        // the screen. Either way the method returns the completion result, not the window's own
        // outcome.
        var owner = _owner();
        if (owner is not null && owner.IsVisible)
            await dialog.ShowDialog(owner);
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Show();
        }
        return await completion.Task;
    }

    public void Dispose()
    {
        // Blocks synchronously on StopAsync so the server and discovery are stopped before the
        // identity is disposed.
        StopAsync().GetAwaiter().GetResult();
        Identity.Dispose();
    }

    /// <summary>
    /// Approving pairs the computer as trusted until revoked, with device access disabled, which
    /// matches the dialog text saying that pairing shares no projects. Cancel and closing the
    /// window both deny.
    /// </summary>
    private async Task<LanPairingDecision> ShowComputerPairingApprovalAsync(
        LanPairingRequest request)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // button's click handler when the result is set.
        var completion = new TaskCompletionSource<LanPairingDecision>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new Avalonia.Controls.Window
        {
            Title = "Pair computer",
            Width = 500,
            Height = 330,
            MinWidth = 360,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner
        };
        var approve = new Avalonia.Controls.Button
        {
            Content = "Pair computer",
            MinHeight = 38
        };
        var cancel = new Avalonia.Controls.Button
        {
            Content = "Cancel",
            MinHeight = 38
        };
        approve.Click += (_, _) =>
        {
            completion.TrySetResult(new LanPairingDecision
            {
                Approve = true,
                ApprovalMode = LanApprovalMode.TrustedUntilRevoked,
                DeviceAccessGrant = new DeviceAccessGrant { Enabled = false }
            });
            dialog.Close();
        };
        // Cancel only closes the window, and the Closed handler then sets the deny result.
        cancel.Click += (_, _) => dialog.Close();
        dialog.Closed += (_, _) =>
            completion.TrySetResult(new LanPairingDecision { Approve = false });
        // The expander shows the remote address and certificate SHA-256 as selectable text, so
        // they can be copied and compared.
        dialog.Content = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 14,
            Children =
            {
                new Avalonia.Controls.TextBlock
                {
                    Text = request.DeviceName + " wants to pair",
                    FontSize = 22,
                    TextWrapping = TextWrapping.Wrap
                },
                new Avalonia.Controls.TextBlock
                {
                    Text = "Approve only if you expected this connection. Pairing shares no projects. After connecting, open Share Brain → Projects to choose what to share.",
                    TextWrapping = TextWrapping.Wrap
                },
                new Avalonia.Controls.Expander
                {
                    Header = "Computer details",
                    Content = new Avalonia.Controls.SelectableTextBlock
                    {
                        Text = request.RemoteAddress + "\n" + request.CertificateSha256,
                        TextWrapping = TextWrapping.Wrap
                    }
                },
                new Avalonia.Controls.WrapPanel
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Children = { cancel, approve }
                }
            }
        };
        var owner = _owner();
        if (owner is not null && owner.IsVisible)
            await dialog.ShowDialog(owner);
        else
        {
            dialog.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
            dialog.Show();
        }
        return await completion.Task;
    }
}
