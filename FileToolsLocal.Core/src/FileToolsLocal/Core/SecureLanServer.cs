/*
 * Runs a TLS listener on the local network that lets paired devices list, query, read, search and
 * download shared projects, stage file submissions, and run device jobs, fleet tasks and project
 * memory requests. Each connection proves its device key with a signed proof and a one-time nonce
 * in its first request, and that request's operation picks the path: a pairing offer, code-based
 * PAKE pairing, access-string pairing, or a session of authorized requests from a trusted device.
 * Pairing stores the device with pending flags, replies with the owner's identity, and clears the
 * flags only after the commit callbacks and, for RSA devices, a pair_confirm message succeed.
 * Trust and project access are re-read from the settings store on every request, so a revocation
 * takes effect mid-session. StartAsync must run before any connection is accepted, and StopAsync
 * cancels the accept loop together with every connection token linked to it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Owns one listener, its accept loop and its cancellation source. Dispose blocks until StopAsync
/// has finished.
/// </summary>
public sealed class SecureLanServer : IDisposable
{
    /// <summary>
    /// Settings and audit log. Every trust decision re-reads it with Load. Changes go through
    /// Update, and an exception thrown inside an Update callback reaches the caller, which the
    /// pairing commit uses to refuse a stale invitation.
    /// </summary>
    private readonly SecureLanSettingsStore _store;
    /// <summary>
    /// Owner identity: its certificate is the TLS server certificate and signs transfer manifests,
    /// and its DeviceId and CertificateSha256 are sent to devices that finish pairing.
    /// </summary>
    private readonly SecureLanIdentity _identity;
    /// <summary>
    /// Invoked on every lookup rather than cached, so each request sees the current project list.
    /// </summary>
    private readonly Func<IReadOnlyList<LanSharedProject>> _projects;
    /// <summary>
    /// Asks the owner to accept a new device. The connection stays open while this is awaited, and
    /// the decision's ApprovalMode is stored with the device.
    /// </summary>
    private readonly Func<LanPairingRequest, Task<LanPairingDecision>> _pairingApproval;
    /// <summary>
    /// Asked only for trusted devices whose ApprovalMode is EverySession, once per connection
    /// before the first request is served.
    /// </summary>
    private readonly Func<LanSessionRequest, Task<bool>> _sessionApproval;
    /// <summary>
    /// Staged uploads, keyed by the requesting device id.
    /// </summary>
    private readonly SecureLanSubmissionStore _submissions;
    /// <summary>
    /// Per-device grants. Once a device has a grant, it limits data access, processing and memory
    /// to locally owned projects that the grant authorizes.
    /// </summary>
    public DeviceAccessPolicyStore DevicePolicies { get; }
    /// <summary>
    /// When null, the job operations fall through to the read_only_protocol error and the
    /// capabilities reply reports no processing support.
    /// </summary>
    public DeviceJobService? DeviceJobs { get; set; }
    /// <summary>
    /// Created by StartAsync and linked to the caller's token. Every connection's timeout source is
    /// linked to its token, so cancelling it ends the open sessions too.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Non-null exactly between StartAsync and StopAsync. IsRunning is based on it.
    /// </summary>
    private TcpListener? _listener;
    private Task? _acceptLoop;
    /// <summary>
    /// Wrong access-string attempts counted per remote IP address string, not per device, so a
    /// device cannot reset its count by creating a new key.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailureWindow> _pairingFailures = new(StringComparer.Ordinal);
    /// <summary>
    /// Client nonces already used in a valid proof, with the time they were first seen. TryAdd
    /// failing means a replay. Entries older than 3 minutes are dropped after each accepted first
    /// proof.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _proofNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows at most two vector queries at once across all connections. Further queries wait until
    /// a slot is released.
    /// </summary>
    private readonly SemaphoreSlim _queryLimit = new(2, 2);
    /// <summary>
    /// Guards the pairing-offer counters below, which are read and changed together.
    /// </summary>
    private readonly object _quickGate = new();
    /// <summary>
    /// Set only by the constructor overload that takes a commit callback. It is awaited before
    /// PairingCommitted.
    /// </summary>
    private readonly Func<LanPairingRequest, Task>? _pairingCommitted;
    /// <summary>
    /// Awaited after the pairing reply is sent. If either callback is set, a new device is stored
    /// with PairingCommitPending and stays unusable until both callbacks return.
    /// </summary>
    public Func<LanPairingRequest, Task>? PairingCommitted { get; set; }
    private string _quickGeneration = "";
    private string _quickInFlightGeneration = "";
    /// <summary>
    /// The pairing-mode expiry the offer counters belong to. When settings show a different expiry,
    /// a new pairing window has started and the counters reset.
    /// </summary>
    private DateTime? _offerGeneration;
    /// <summary>
    /// Offers accepted in the current pairing window. The ninth and later are answered
    /// pairing_busy.
    /// </summary>
    private int _offerCount;
    /// <summary>
    /// Time of each device's last accepted offer. A second offer from the same device within 30
    /// seconds is refused.
    /// </summary>
    private readonly Dictionary<string, DateTime> _offerPeers = new(StringComparer.Ordinal);
    /// <summary>
    /// Builds a policy store over the same settings store when none is given. It also points the
    /// policy store's project resolver at the live project list, so policy checks by id see
    /// projects added after construction.
    /// </summary>
    public SecureLanServer(
        SecureLanSettingsStore store,
        SecureLanIdentity identity,
        Func<IReadOnlyList<LanSharedProject>> projects,
        Func<LanPairingRequest, Task<LanPairingDecision>> pairingApproval,
        Func<LanSessionRequest, Task<bool>> sessionApproval,
        DeviceAccessPolicyStore? policies = null)
    {
        (_store, _identity, _projects, _pairingApproval, _sessionApproval) =
            (store, identity, projects, pairingApproval, sessionApproval);
        _submissions = new SecureLanSubmissionStore(store);
        DevicePolicies = policies ?? new DeviceAccessPolicyStore(store);
        // Returns null for an id that no current project has.
        DevicePolicies.ProjectResolver = id => _projects().FirstOrDefault(p => p.ProjectId == id);
    }
    /// <summary>
    /// Chains to the main constructor with no policy store, so a fresh DeviceAccessPolicyStore is
    /// always built, then records the commit callback.
    /// </summary>
    public SecureLanServer(
        SecureLanSettingsStore store,
        SecureLanIdentity identity,
        Func<IReadOnlyList<LanSharedProject>> projects,
        Func<LanPairingRequest, Task<LanPairingDecision>> pairingApproval,
        Func<LanSessionRequest, Task<bool>> sessionApproval,
        Func<LanPairingRequest, Task> pairingCommitted)
        : this(store, identity, projects, pairingApproval, sessionApproval, (DeviceAccessPolicyStore?)null)
    {
        _pairingCommitted = pairingCommitted;
    }

    public bool IsRunning => _listener is not null;
    /// <summary>
    /// The address the service listens on; every interface unless set.
    /// </summary>
    public IPAddress ListenAddress { get; init; } = IPAddress.Any;

    /// <summary>
    /// Validates the stored settings and starts listening synchronously. The returned task is
    /// already complete, and each connection is then served on its own task.
    /// </summary>
    public Task StartAsync(CancellationToken token = default)
    {
        // A second call while running does nothing and does not re-read settings, so a port change
        // only applies after a stop and start.
        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        var settings = _store.Load();
        if (!settings.Enabled)
        {
            throw new InvalidOperationException("Secure Wi-Fi sharing is not enabled.");
        }

        if (string.IsNullOrWhiteSpace(settings.AccessCodeHash))
        {
            throw new InvalidOperationException("Generate an access string before starting sharing.");
        }

        // Ports below 1024 are refused: 80 throws, while 8443 or 65535 start.
        if (settings.Port is < 1024 or > 65535)
        {
            throw new InvalidOperationException("The LAN sharing port must be between 1024 and 65535.");
        }

        // Linked to the caller's token, so cancelling either one ends the accept loop and every
        // connection.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        _listener = new TcpListener(ListenAddress, settings.Port);
        // Up to 64 pending connections wait in the accept queue.
        _listener.Start(64);
        // The loop runs on the thread pool, so StartAsync returns at once. StopAsync awaits this
        // task.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cancellation.Token));
        _store.Audit("server_started", true, "", "", "port=" + settings.Port);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels first so a pending accept ends with OperationCanceledException, then stops the
    /// listener for any accept that ignores the token, and awaits the loop. When the server is not
    /// running, every step but the final audit entry is skipped.
    /// </summary>
    public async Task StopAsync()
    {
        _cancellation?.Cancel();
        _listener?.Stop();

        if (_acceptLoop is not null)
        {
            try
            {
                // Exceptions from the loop are swallowed, because stopping is expected to end it
                // with a cancellation or disposal error.
                await _acceptLoop.ConfigureAwait(false);
            }
            catch
            {
                // cancellation or listener shutdown
            }
        }

        // Clearing the listener makes IsRunning false, so a later StartAsync builds everything
        // again.
        _listener = null;
        _acceptLoop = null;
        _cancellation?.Dispose();
        _cancellation = null;
        _store.Audit("server_stopped", true, "", "", "");
    }

    /// <summary>
    /// Blocks the calling thread until StopAsync finishes.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Accepts connections until cancelled. Each client is handled on its own task that is not
    /// awaited, so one slow device never delays the next accept.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(token);
                // Disables Nagle batching, so the small framed replies of this request/response
                // protocol are sent immediately.
                client.NoDelay = true;
                // Task.Run gets CancellationToken.None so the handler always starts and disposes
                // its client. The server token is passed in for the handler to observe.
                _ = Task.Run(() => HandleClientAsync(client, token), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and a stopped listener both end the loop. Any other accept error is
                // audited and the loop keeps accepting.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _store.Audit("accept_error", false, "", "", ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Serves one connection: TLS handshake, identity proof on the first request, then dispatch by
    /// operation. Pairing operations return after one exchange. Other operations open a session of
    /// up to 20,000 requests from a device that is still trusted.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken serverToken)
    {
        // Read before the client is used, for audit entries and as the key of the
        // wrong-access-string counter. It is "unknown" when the endpoint is not an IP endpoint.
        string remoteAddress = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "unknown";
        using var ownedClient = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
        // A 10-minute budget covers the handshake and the first request. It is restarted after
        // each request is read, so it acts as an idle timeout.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));

        try
        {
            // The client does not present a TLS certificate. Its identity is proven instead by the
            // signed proof in its first request.
            using var tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            var serverOptions = new SslServerAuthenticationOptions
            {
                ServerCertificate = _identity.Certificate,
                ClientCertificateRequired = false,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };
            await tls.AuthenticateAsServerAsync(serverOptions, timeout.Token);

            // The first request carries the device's key or certificate, the signed proof and the
            // nonce, as well as its operation.
            var first = await SecureLanProtocol.ReadAsync<LanWireRequest>(tls, timeout.Token);
            // Restarts the 10-minute budget now that the first request has arrived.
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            X509Certificate2? clientCertificate = null;
            var algorithm = first.ClientKeyAlgorithm;
            byte[] publicKey;
            try
            {
                // RSA devices send a whole certificate. Their key for device id purposes is the
                // certificate's SubjectPublicKeyInfo.
                if (algorithm == LanKeyAlgorithm.RsaX509PssSha256)
                {
                    clientCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(first.ClientCertificateBase64))
                        ?? throw new CryptographicException();
                    using var key = clientCertificate.GetRSAPublicKey() ?? throw new CryptographicException();
                    publicKey = key.ExportSubjectPublicKeyInfo();
                }
                else if (algorithm == LanKeyAlgorithm.P256EcdsaSha256)
                {
                    // P-256 devices send raw key bytes. More than 256 decoded bytes counts as an
                    // invalid identity.
                    publicKey = Convert.FromBase64String(first.ClientPublicKeyBase64);
                    if (publicKey.Length > 256) throw new CryptographicException();
                }
                else throw new CryptographicException();
            }
            catch
            {
                await ErrorAsync(tls, first, "client_identity_required", "A valid signed device identity is required.", timeout.Token);
                return;
            }
            // Disposes the loaded certificate when the connection ends. For P-256 it is null,
            // which using accepts.
            using (clientCertificate)
            {
                // For P-256 the fingerprint is the lowercase hex SHA-256 of the raw key bytes. For
                // RSA it is the certificate's fingerprint. It is stored with the device and must
                // match on every later connection.
                var fingerprint = clientCertificate is null
                    ? Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant()
                    : SecureLanCrypto.CertificateFingerprint(clientCertificate);
                var deviceId = SecureLanCrypto.DeviceId(algorithm, publicKey);
                // Verifies the proof with the certificate for RSA or with the raw key for P-256.
                // proofFailure records why it failed.
                var proofOk = algorithm == LanKeyAlgorithm.RsaX509PssSha256
                    ? SecureLanCrypto.TryVerifyClientProof(first, clientCertificate, out var proofFailure)
                    : SecureLanCrypto.TryVerifyP256ClientProof(first, publicKey, out proofFailure);
                // The nonce is only recorded when the proof is valid, because of the
                // short-circuit. A valid proof with a nonce already seen is refused as a replay.
                if (!proofOk || !_proofNonces.TryAdd(first.ClientNonce, DateTime.UtcNow))
                {
                    _store.Audit("client_proof_rejected", false, deviceId, "",
                        remoteAddress + " " + (proofFailure == LanProofFailure.None ? "replayed_nonce" : proofFailure.ToString()));
                    // Clock skew gets its own code and message, because the user can fix it by
                    // correcting the date and time.
                    if (proofFailure == LanProofFailure.ClockSkew)
                    {
                        await ErrorAsync(tls, first, "clock_skew",
                            "This device's clock differs from the owner's computer by more than 2 minutes. Check the date and time on both computers, then try again.",
                            timeout.Token);
                        return;
                    }
                    await ErrorAsync(tls, first, "client_identity_rejected", "The signed device proof was invalid or replayed.", timeout.Token);
                    return;
                }
                // Prunes nonces older than 3 minutes. This only runs after an accepted first
                // proof, so the table grows only with verified requests.
                foreach (var old in _proofNonces.Where(x => x.Value < DateTime.UtcNow.AddMinutes(-3)).ToList())
                {
                    _proofNonces.TryRemove(old.Key, out _);
                }
                // Checked only after the proof, so an unverified client gets an identity error
                // rather than version information.
                if (first.Version != 1)
                {
                    await ErrorAsync(tls, first, "version_mismatch", "Protocol version is not supported.", timeout.Token);
                    return;
                }

                // The older quick-connect operation is refused with an upgrade hint and is never
                // handled.
                if (first.Operation == "pair_quick")
                {
                    await ErrorAsync(tls, first, "quick_connect_upgrade_required",
                        "Update both apps for secure single-code pairing, or explicitly choose a private invitation.",
                        timeout.Token);
                    return;
                }

                // Each pairing operation ends the connection when its handler returns. A device
                // must reconnect to open a session.
                if (first.Operation == "pair_offer")
                {
                    await HandlePairingOfferAsync(tls, first, clientCertificate, algorithm, deviceId, fingerprint, remoteAddress, timeout.Token);
                    return;
                }

                if (first.Operation == "pair_quick_v2")
                {
                    await HandleQuickConnectAsync(tls, first, clientCertificate, algorithm, publicKey, deviceId, fingerprint, remoteAddress, timeout.Token);
                    return;
                }

                if (first.Operation == "pair")
                {
                    await HandlePairingAsync(tls, first, clientCertificate, algorithm, publicKey, deviceId, fingerprint, remoteAddress, timeout.Token);
                    return;
                }

                // Any other operation needs a trusted device whose id, fingerprint, algorithm and
                // key all match, and whose pending flags are clear.
                var settings = _store.Load();
                var publicKeyBase64 = Convert.ToBase64String(publicKey);
                var trusted = settings.TrustedDevices.FirstOrDefault(x => TrustedDeviceMatches(x, deviceId, fingerprint, algorithm, publicKeyBase64));
                if (trusted is null)
                {
                    _store.Audit("untrusted_connection", false, deviceId, "", remoteAddress);
                    await ErrorAsync(tls, first, "not_paired", "This device is not paired or has been revoked.", timeout.Token);
                    return;
                }

                var sessionRequest = new LanSessionRequest
                {
                    DeviceId = deviceId,
                    DeviceName = trusted.DeviceName,
                    CertificateSha256 = fingerprint,
                    RemoteAddress = remoteAddress,
                    ProjectId = first.ProjectId,
                    Operation = first.Operation,
                    KeyAlgorithm = algorithm,
                    PublicKeyBase64 = publicKeyBase64
                };
                // Devices set to EverySession wait for owner approval once per connection. Other
                // approval modes go straight on.
                if (trusted.ApprovalMode == LanApprovalMode.EverySession
                    && !await _sessionApproval(sessionRequest))
                {
                    _store.Audit("session_denied", false, deviceId, first.ProjectId, first.Operation);
                    await ErrorAsync(tls, first, "owner_denied", "The owner did not approve this session.", timeout.Token);
                    return;
                }

                // Re-checks trust inside Update, because the approval wait may have allowed a
                // revocation, and stamps LastConnectedUtc on the matching entry in the same step.
                bool stillTrusted = false;
                _store.Update(current =>
                {
                    var currentDevice = current.TrustedDevices.FirstOrDefault(x =>
                        TrustedDeviceMatches(x, deviceId, fingerprint, algorithm, publicKeyBase64));
                    if (currentDevice is not null)
                    {
                        currentDevice.LastConnectedUtc = DateTime.UtcNow;
                        stillTrusted = true;
                    }
                });
                if (!stillTrusted)
                {
                    await ErrorAsync(tls, first, "not_paired", "This device was revoked.", timeout.Token);
                    return;
                }
                _store.Audit("session_started", true, deviceId, "", remoteAddress);

                // The first request is served with the same checks as later ones.
                await HandleAuthorizedRequestAsync(tls, first, deviceId, fingerprint, algorithm, publicKeyBase64, timeout.Token);
                // Starts at 1 because the first request is already served, so one connection
                // serves at most 20,000 requests. The loop also ends once the timeout fires.
                for (int count = 1; count < 20_000 && !timeout.IsCancellationRequested; count++)
                {
                    LanWireRequest request;
                    try
                    {
                        request = await SecureLanProtocol.ReadAsync<LanWireRequest>(tls, timeout.Token);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    timeout.CancelAfter(TimeSpan.FromMinutes(10));
                    // Trust is re-read before every request, so revoking a device closes its
                    // session at its next request.
                    if (!IsStillTrusted(deviceId, fingerprint, algorithm, publicKeyBase64))
                    {
                        await ErrorAsync(tls, request, "not_paired", "This device was revoked.", timeout.Token);
                        break;
                    }
                    // P-256 devices must sign every request with the same algorithm and key and a
                    // fresh nonce. RSA sessions are not proved again after the first request.
                    if (algorithm == LanKeyAlgorithm.P256EcdsaSha256
                        && (request.ClientKeyAlgorithm != algorithm || request.ClientPublicKeyBase64 != publicKeyBase64
                        || !SecureLanCrypto.TryVerifyP256ClientProof(request, publicKey, out _) || !_proofNonces.TryAdd(request.ClientNonce, DateTime.UtcNow)))
                    {
                        await ErrorAsync(tls, request, "client_identity_rejected", "The signed device proof was invalid or replayed.", timeout.Token);
                        break;
                    }
                    await HandleAuthorizedRequestAsync(tls, request, deviceId, fingerprint, algorithm, publicKeyBase64, timeout.Token);
                }
                // Audited only when the loop ends normally. Cancellation and errors skip this
                // entry and leave through the catch blocks.
                _store.Audit("session_finished", true, deviceId, "", "");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (AuthenticationException ex)
        {
            _store.Audit("tls_rejected", false, "", "", remoteAddress + " " + ex.Message);
        }
        catch (Exception ex)
        {
            // Any other failure is audited by exception type name only, with no message text.
            _store.Audit("connection_error", false, "", "", remoteAddress + " " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Access-string pairing, also reached after PAKE with pakeAuthenticated set. It checks the
    /// invitation, pairing window and expiries, then the access string and lockout (skipped after
    /// PAKE), then the project scope and certificate. It then asks the owner, stores the device as
    /// pending in one Update that re-checks the invitation, replies, and finally clears the pending
    /// flags after the callbacks and an RSA pair_confirm.
    /// </summary>
    private async Task HandlePairingAsync(Stream tls, LanWireRequest request, X509Certificate2? certificate,
        LanKeyAlgorithm keyAlgorithm, byte[] publicKey,
        string deviceId, string fingerprint, string remoteAddress, CancellationToken token,
        string comparisonCode = "", SecureLanSettings? expectedInvitation = null, bool pakeAuthenticated = false)
    {
        var settings = _store.Load();
        // The loaded settings are serialized now and compared with the same object after the
        // access-string checks, so pairing only goes on if that object still serializes the same.
        var snapshot = JsonConvert.SerializeObject(settings);
        var now = DateTime.UtcNow;
        var invitationExpiry = settings.PendingInvitationExpiresAtUtc;
        // An invitation past its expiry is cleared and saved here, so later attempts fail on
        // pairing mode instead.
        if (invitationExpiry.HasValue && invitationExpiry.Value <= now)
        {
            settings.PendingInvitationProjectId = "";
            settings.PendingInvitationExpiresAtUtc = null;
            _store.Save(settings);
            _store.Audit("pair_invitation_expired", false, deviceId, "", "");
            await ErrorAsync(tls, request, "pairing_expired", "This private invitation expired. Create a new invitation.", token);
            return;
        }

        // With no stored access-string hash, access-string pairing is closed. A PAKE-authenticated
        // request does not need one.
        if (!pakeAuthenticated && string.IsNullOrWhiteSpace(settings.AccessCodeHash))
        {
            await ErrorAsync(tls, request, "pairing_mode_closed", "Pairing is closed. Open Share Brain and generate a pairing string.", token);
            return;
        }
        // Pairing mode must be open: a missing expiry counts as closed. On refusal,
        // DenyExpiredPairingAsync also rotates the access string.
        if (settings.PairingModeExpiresAtUtc is null || settings.PairingModeExpiresAtUtc <= now)
        {
            await DenyExpiredPairingAsync(tls, request, deviceId, !string.IsNullOrWhiteSpace(settings.PendingInvitationProjectId), "pairing_window", token);
            return;
        }

        var accessCodeExpiresAtUtc = settings.AccessCodeExpiresAtUtc;
        // A null AccessCodeExpiresAtUtc means the access string does not expire by itself.
        bool accessCodeExpired = accessCodeExpiresAtUtc.HasValue && accessCodeExpiresAtUtc.Value <= now;
        if (accessCodeExpired)
        {
            bool projectInvitation = !string.IsNullOrWhiteSpace(settings.PendingInvitationProjectId);
            await DenyExpiredPairingAsync(tls, request, deviceId, projectInvitation, "access_string", token);
            return;
        }

        // A locked address is refused before its access string is checked, so attempts made during
        // the lockout do not count.
        if (!pakeAuthenticated && _pairingFailures.TryGetValue(remoteAddress, out var failure)
            && failure.LockedUntilUtc > DateTime.UtcNow)
        {
            _store.Audit("pair_rate_limited", false, "", "", remoteAddress);
            await ErrorAsync(tls, request, "pairing_locked", "Too many wrong access strings. Try again later.", token);
            return;
        }
        // A wrong access string counts against the address. After 5 failures it is locked for 5
        // minutes. A new window starts only when there is no record or the last lock ended more
        // than 5 minutes ago. So after a lockout, a wrong attempt made within 5 minutes of the
        // lock ending raises the count to 6 and locks again at once. Failures with no lock never
        // expire before a success.
        if (!pakeAuthenticated && !SecureLanCrypto.VerifyAccessCode(request.AccessCode, settings.AccessCodeSalt, settings.AccessCodeHash))
        {
            if (!_pairingFailures.TryGetValue(remoteAddress, out failure)
                || failure.LockedUntilUtc != default && failure.LockedUntilUtc <= DateTime.UtcNow.AddMinutes(-5))
            {
                failure = new FailureWindow();
            }
            failure.Count++;
            if (failure.Count >= 5)
            {
                failure.LockedUntilUtc = DateTime.UtcNow.AddMinutes(5);
            }
            _pairingFailures[remoteAddress] = failure;
            _store.Audit("pair_wrong_access_code", false, "", "", remoteAddress);
            await ErrorAsync(tls, request, "wrong_pairing_string", "The pairing string is incorrect.", token);
            return;
        }
        // A correct access string clears that address's failure record.
        _pairingFailures.TryRemove(remoteAddress, out _);

        if (snapshot != JsonConvert.SerializeObject(settings))
        {
            await ErrorAsync(tls, request, "pairing_rejected", "This code was already used, replaced or disabled. Ask the owner for a new code.", token);
            return;
        }

        // The project scope is the one the owner stored with the invitation, never one the pairing
        // device names.
        var invitationProjectId = settings.PendingInvitationProjectId ?? "";
        // Only a project that is currently registered and not locally owned is refused here.
        var requestedProject = _projects().FirstOrDefault(p => p.ProjectId == invitationProjectId);
        // A project invitation is accepted only for a locally owned project. An unknown project id
        // passes this check.
        if (requestedProject is not null && !requestedProject.IsLocallyOwned)
        {
            // The legacy scope id gets its own message telling the owner to create a new
            // project-scoped invitation.
            await ErrorAsync(tls, request, invitationProjectId == "legacy-scope-unknown"
                ? "legacy_project_invitation"
                : "device_management_not_allowed",
                invitationProjectId == "legacy-scope-unknown"
                    ? "Use the local app to create a new project-scoped invitation for this legacy desktop shortcut."
                    : "This computer may use a project invitation, but only the project owner can invite devices.",
                token);
            return;
        }

        // For RSA, the certificate is parsed again from the request and must equal the already
        // verified certificate, and that certificate's key must equal publicKey, before the device
        // is shown to the owner.
        if (request.ClientKeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256)
        {
            try
            {
                var imported = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request.ClientCertificateBase64))
                    ?? throw new CryptographicException();
                using var importedRsa = imported.GetRSAPublicKey();
                if (importedRsa is null || !certificate!.Equals(imported)
                    || certificate.GetRSAPublicKey()?.ExportSubjectPublicKeyInfo()
                        is not byte[] advertisedKey
                    || !advertisedKey.SequenceEqual(publicKey))
                {
                    await ErrorAsync(tls, request, "pairing_identity_mismatch", "The device identity did not match the offer, access string and TLS connection.", token);
                    return;
                }
            }
            catch
            {
                await ErrorAsync(tls, request, "client_identity_required", "A valid device public key is required.", token);
                return;
            }
        }

        // The owner sees the device's name, fingerprint, address, key, invitation scope and, after
        // PAKE, the comparison code. For access-string pairing the comparison code is empty.
        var pairing = new LanPairingRequest
        {
            DeviceId = deviceId,
            DeviceName = request.DeviceName,
            CertificateSha256 = fingerprint,
            RemoteAddress = remoteAddress,
            KeyAlgorithm = keyAlgorithm,
            PublicKeyBase64 = Convert.ToBase64String(publicKey),
            ComparisonCode = comparisonCode,
            InvitationProjectId = invitationProjectId,
            InvitationExpiresAtUtc = settings.PendingInvitationExpiresAtUtc
        };
        // Awaited without a token, so the owner's decision may take longer than the connection's
        // budget. Any later write then fails with a cancellation.
        var decision = await _pairingApproval(pairing);
        if (!decision.Approve)
        {
            // The audit name shows which path was denied: PAKE, a manual pair_offer, or plain
            // access-string pairing.
            _store.Audit(pakeAuthenticated ? "quick_connect_denied" : request.Operation == "pair_offer" ? "manual_pairing_denied" : "pair_denied", false, deviceId, "", remoteAddress);
            await ErrorAsync(tls, request, "owner_denied", "The owner did not approve the device.", token);
            return;
        }

        var pairedAt = DateTime.UtcNow;
        // Only a port in the non-privileged range is recorded as a reverse endpoint. Any other
        // value registers nothing.
        // The port comes from ServicePort or, from an invitation pairing, from the endpoint JSON the
        // device sends in JobJson.
        int? requestedPort = request.ServicePort ?? EndpointPort(request.JobJson);
        // Ports outside 1024 to 65535, or no port at all, register no reverse endpoint: 80 gives
        // null, and 50000 is recorded.
        int? advertisedPort = requestedPort is >= 1024 and <= 65535 ? requestedPort : null;
        LanKnownPeer? previousPeer = null;
        try
        {
            // Commits in one Update. It refuses if sharing was disabled, if the invitation fields
            // differ from those loaded at the start, or if the access string or invitation expired
            // during approval. It then stores the device, rotates the access string and closes
            // every pairing mode, so a code pairs at most one device.
            _store.Update(current =>
            {
                if (!current.Enabled || !SamePairingInvitation(current, settings))
                    throw new PairingCommitException("pairing_rejected", "This code was already used, replaced or disabled. Ask the owner for a new code.");
                if (accessCodeExpiresAtUtc.HasValue && accessCodeExpiresAtUtc.Value <= DateTime.UtcNow
                    || invitationExpiry.HasValue && invitationExpiry.Value <= DateTime.UtcNow)
                    throw new PairingCommitException("pairing_expired", "The pairing invitation expired before approval finished.");
                // Pairing again with the same device id replaces the earlier entry, including its
                // approval mode and scope.
                current.TrustedDevices.RemoveAll(x => x.DeviceId == deviceId);
                current.TrustedDevices.Add(new LanTrustedDevice
                {
                    DeviceId = deviceId,
                    DeviceName = pairing.DeviceName,
                    CertificateSha256 = fingerprint,
                    CertificateBase64 = certificate is null ? "" : Convert.ToBase64String(certificate.RawData),
                    KeyAlgorithm = keyAlgorithm,
                    PublicKeyBase64 = pairing.PublicKeyBase64,
                    ApprovalMode = decision.ApprovalMode,
                    PairedAtUtc = pairedAt,
                    InvitationProjectId = pairing.InvitationProjectId,
                    ProjectAccessPending = true,
                    PairingCommitPending = _pairingCommitted is not null || PairingCommitted is not null
                });
                if (advertisedPort.HasValue)
                {
                    // The earlier peer entry is kept, so a failed confirmation can put it back.
                    previousPeer = current.KnownPeers.FirstOrDefault(peer => peer.DeviceId == deviceId);
                    current.KnownPeers.RemoveAll(peer => peer.DeviceId == deviceId);
                    current.KnownPeers.Add(new LanKnownPeer
                    {
                        DeviceId = deviceId,
                        DeviceName = pairing.DeviceName,
                        Host = remoteAddress,
                        Port = advertisedPort.Value,
                        CertificateSha256 = fingerprint,
                        ReverseEndpointRegistered = true
                    });
                }
                // A fresh random access string is hashed and its plain value is discarded, so the
                // string just used no longer verifies.
                var nextAccessCode = SecureLanCrypto.GenerateAccessCode();
                (current.AccessCodeSalt, current.AccessCodeHash) = SecureLanCrypto.HashAccessCode(nextAccessCode, checkStrength: false);
                current.AccessCodeExpiresAtUtc = null;
                current.QuickConnectCode = false;
                current.QuickConnectSrpSalt = "";
                current.QuickConnectSrpVerifier = "";
                current.QuickConnectTargetDeviceId = "";
                current.QuickConnectTargetFingerprint = "";
                current.PairingModeExpiresAtUtc = null;
                current.PendingInvitationProjectId = "";
                current.PendingInvitationExpiresAtUtc = null;
            });
        }
        catch (PairingCommitException ex)
        {
            _store.Audit("pairing_commit_rejected", false, deviceId, "", ex.Code);
            await ErrorAsync(tls, request, ex.Code, ex.Message, token);
            return;
        }
        _store.Audit("device_paired", true, deviceId, "", remoteAddress);
        // Pairing metadata travels in the response's DeviceId field as serialized JSON. It carries
        // the owner's device id.
        var pairingMetadata = new LanPairingApproved { TargetDeviceId = _identity.DeviceId };
        var metadataJson = JsonConvert.SerializeObject(pairingMetadata);
        // The result names the owner's identity and the scope of this pairing, which the device
        // checks against the TLS certificate before it stores anything.
        var pairingResult = new LanPairingResult
        {
            Approved = true,
            DeviceId = _identity.DeviceId,
            DeviceName = _store.Load().DeviceName,
            CertificateSha256 = _identity.CertificateSha256,
            PublicKey = Convert.ToBase64String(_identity.PublicKey),
            DeviceEndpointAccepted = advertisedPort.HasValue,
            InvitationProjectId = pairing.InvitationProjectId
        };
        string nonce = "";
        // For access-string pairing, the client's nonce is encrypted with OAEP-SHA256 under the
        // device's RSA key, so only the holder of that private key can read it back.
        if (!pakeAuthenticated)
        {
            try
            {
                if (certificate is null) throw new CryptographicException();
                using var key = certificate.GetRSAPublicKey() ?? throw new CryptographicException();
                nonce = Convert.ToBase64String(key.Encrypt(
                    Convert.FromBase64String(request.NonceBase64), RSAEncryptionPadding.OaepSHA256));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                try
                {
                    await ErrorAsync(tls, request, "client_identity_required",
                        "A valid device public key is required.", token);
                }
                catch
                {
                }
                _store.Audit("pair_response_key_rejected", false, deviceId, "", remoteAddress);
                return;
            }
        }
        else
        {
            // After PAKE, the client's nonce from the Start message is returned as sent. It is
            // recorded in the nonce table, so the same authenticated response is never sent twice.
            var key = request.NonceBase64;
            if (!_proofNonces.TryAdd(key, DateTime.UtcNow))
            {
                await ErrorAsync(tls, request, "pairing_proof_replayed", "This authenticated response was already used.", token);
                return;
            }
            try
            {
                await SecureLanProtocol.WriteAsync(tls, new LanWireResponse
                {
                    RequestId = request.RequestId,
                    Ok = true,
                    DataJson = JsonConvert.SerializeObject(WithNonce(pairingResult, key)),
                    NonceBase64 = key,
                    DeviceId = metadataJson
                }, token);
            }
            catch
            {
                // A failed write removes the nonce again, so the same PAKE exchange can be
                // retried.
                _proofNonces.TryRemove(key, out _);
                throw;
            }
        }

        if (!pakeAuthenticated)
        {
            await SecureLanProtocol.WriteAsync(tls, new LanWireResponse
            {
                RequestId = request.RequestId,
                Ok = true,
                DataJson = JsonConvert.SerializeObject(WithNonce(pairingResult, nonce)),
                NonceBase64 = nonce,
                DeviceId = metadataJson
            }, token);
        }

        // Holds the pair_confirm request once read, so a later commit error can answer that
        // request id instead of the original one.
        LanWireRequest? confirmation = null;
        try
        {
            // Both commit callbacks run in order. An exception from either rolls back the pending
            // device in the catch below.
            if (_pairingCommitted is not null) await _pairingCommitted(pairing);
            if (PairingCommitted is not null) await PairingCommitted(pairing);
            if (request.ClientKeyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256)
            {
                // RSA clients send one more message, pair_confirm, once they have stored the
                // owner. The device's access stays pending until that message arrives, and the
                // answer to it tells the device the owner committed too.
                confirmation = await SecureLanProtocol.ReadAsync<LanWireRequest>(tls, token);
                // Any other operation from an RSA device at this point counts as a failed
                // confirmation and rolls back.
                if (confirmation.Operation != "pair_confirm")
                    throw new InvalidDataException("The device did not confirm pairing.");
            }
            // Clears the pending flags only on the exact entry written above (same pairing time,
            // fingerprint and key, still pending). A revocation or another pairing in the meantime
            // is reported as not_paired.
            _store.Update(current =>
            {
                var device = current.TrustedDevices.FirstOrDefault(x => x.DeviceId == deviceId && x.PairedAtUtc == pairedAt
                    && x.CertificateSha256 == fingerprint && x.PublicKeyBase64 == pairing.PublicKeyBase64 && x.ProjectAccessPending);
                if (device is null || !current.Enabled)
                    throw new PairingCommitException("not_paired", "Pairing was revoked before access approval finished.");
                device.ProjectAccessPending = false; device.PairingCommitPending = false;
            });
            _store.Audit("device_pairing_confirmed", true, deviceId, "", remoteAddress);
            // The reply to pair_confirm is sent only after the flags are cleared, so the device
            // knows the owner committed.
            if (confirmation is not null) await SuccessAsync(tls, confirmation, new { Confirmed = true }, token);
        }
        catch (Exception ex)
        {
            // A commit refusal leaves the settings as they are, since the matching entry is
            // already gone or sharing is disabled.
            if (ex is PairingCommitException commit)
            {
                try { await ErrorAsync(tls, confirmation ?? request, commit.Code, commit.Message, token); } catch { }
                _store.Audit("device_pairing_commit_rejected", false, deviceId, "", commit.Code);
                return;
            }
            // Other failures remove the exact pending entry. If a reverse endpoint was registered,
            // that endpoint is removed and the earlier peer is restored when no other entry for
            // the device remains. The exception is then rethrown and audited as connection_error.
            _store.Update(current =>
            {
                if (current.TrustedDevices.RemoveAll(x => x.DeviceId == deviceId && x.PairedAtUtc == pairedAt
                    && x.CertificateSha256 == fingerprint && x.PublicKeyBase64 == pairing.PublicKeyBase64 && x.ProjectAccessPending) > 0
                    && advertisedPort.HasValue)
                {
                    current.KnownPeers.RemoveAll(x => x.DeviceId == deviceId && x.CertificateSha256 == fingerprint
                        && x.Host == remoteAddress && x.Port == advertisedPort.Value);
                    if (previousPeer is not null && !current.KnownPeers.Any(x => x.DeviceId == deviceId)) current.KnownPeers.Add(previousPeer);
                }
            });
            _store.Audit("device_pairing_confirmation_failed", false, deviceId, "", remoteAddress);
            throw;
        }
    }

    /// <summary>
    /// Reads the integer servicePort property, with that exact case, from the endpoint JSON.
    /// Returns null for empty text, invalid JSON, a missing property or a non-integer:
    /// {"servicePort":50000} gives 50000.
    /// </summary>
    private static int? EndpointPort(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null
                : Newtonsoft.Json.Linq.JObject.Parse(json).Value<int?>("servicePort");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException) { return null; }
    }

    /// <summary>
    /// Sets the nonce on the same result object and returns it, so the result keeps the last nonce
    /// set.
    /// </summary>
    private static LanPairingResult WithNonce(LanPairingResult result, string nonce)
    {
        result.NonceBase64 = nonce;
        return result;
    }

    /// <summary>
    /// Compares every field that defines an open invitation: quick-connect code and SRP values, the
    /// target device, the pairing window, the access-string hash and expiry, and the project
    /// invitation. A new code, window or invitation from the owner makes it false.
    /// </summary>
    private static bool SamePairingInvitation(SecureLanSettings current, SecureLanSettings expected)
    {
        return current.QuickConnectCode == expected.QuickConnectCode
            && current.QuickConnectSrpSalt == expected.QuickConnectSrpSalt
            && current.QuickConnectSrpVerifier == expected.QuickConnectSrpVerifier
            && current.QuickConnectTargetDeviceId == expected.QuickConnectTargetDeviceId
            && current.QuickConnectTargetFingerprint == expected.QuickConnectTargetFingerprint
            && current.PairingModeExpiresAtUtc == expected.PairingModeExpiresAtUtc
            && current.AccessCodeSalt == expected.AccessCodeSalt
            && current.AccessCodeHash == expected.AccessCodeHash
            && current.AccessCodeExpiresAtUtc == expected.AccessCodeExpiresAtUtc
            && (current.PendingInvitationProjectId ?? "") == (expected.PendingInvitationProjectId ?? "")
            && current.PendingInvitationExpiresAtUtc == expected.PendingInvitationExpiresAtUtc;
    }

    /// <summary>
    /// Audits the expiry, closes every pairing mode, clears the invitation and rotates the access
    /// string, then always sends pairing_expired. When expected is given and the stored invitation
    /// differs from it, the reset is skipped, so a newer invitation the owner opened meanwhile
    /// survives.
    /// </summary>
    private async Task DenyExpiredPairingAsync(Stream tls, LanWireRequest request, string deviceId,
        bool projectInvitation, string detail, CancellationToken token,
        SecureLanSettings? expected = null)
    {
        _store.Audit(projectInvitation ? "pair_invitation_expired" : "pair_access_code_expired", false, deviceId, "", detail);
        _store.Update(current =>
        {
            if (expected is not null && !SamePairingInvitation(current, expected)) return;
            current.PendingInvitationProjectId = "";
            current.PendingInvitationExpiresAtUtc = null;
            var (salt, hash) = SecureLanCrypto.HashAccessCode(SecureLanCrypto.GenerateAccessCode(), checkStrength: false);
            current.AccessCodeSalt = salt;
            current.AccessCodeHash = hash;
            current.AccessCodeExpiresAtUtc = null;
            current.QuickConnectCode = false;
            current.QuickConnectSrpSalt = "";
            current.QuickConnectSrpVerifier = "";
            current.QuickConnectTargetDeviceId = "";
            current.QuickConnectTargetFingerprint = "";
            current.PairingModeExpiresAtUtc = null;
        });
        await ErrorAsync(tls, request, "pairing_expired",
            "The pairing invitation expired before approval finished. Ask the owner to show a new one.", token);
    }

    /// <summary>
    /// Serves one request of an open session. It checks trust, then the protocol version, then the
    /// P-256 submission-only limit. It then offers the request to the memory, fleet and job
    /// handlers in turn, each returning true when it consumed it, and finally handles the built-in
    /// read operations.
    /// </summary>
    private async Task HandleAuthorizedRequestAsync(Stream tls, LanWireRequest request,
        string deviceId, string fingerprint, LanKeyAlgorithm keyAlgorithm, string publicKeyBase64,
        CancellationToken token)
    {
        if (!IsStillTrusted(deviceId, fingerprint, keyAlgorithm, publicKeyBase64))
        {
            await ErrorAsync(tls, request, "not_paired", "This device was revoked.", token);
            return;
        }
        if (request.Version != 1)
        {
            await ErrorAsync(tls, request, "version_mismatch", "Protocol version is not supported.", token);
            return;
        }
        // P-256 devices may only stage submissions. Every other operation is audited and refused.
        if (keyAlgorithm == LanKeyAlgorithm.P256EcdsaSha256
            && request.Operation is not ("submission_begin" or "submission_chunk" or "submission_complete"))
        {
            _store.Audit("submission_only_denied", false, deviceId, "", request.Operation);
            await ErrorAsync(tls, request, "submission_only",
                "P-256 companion devices may only use staged submission operations.", token);
            return;
        }

        if (await HandleMemoryRequestAsync(tls, request, deviceId, token)) return;
        if (await HandleFleetRequestAsync(tls, request, deviceId, token)) return;
        if (await HandleDeviceJobRequestAsync(tls, request, deviceId, token)) return;

        switch (request.Operation)
        {
            case "list_projects":
                // Each project passes through EffectiveProject, which drops ones this device
                // cannot access and may widen the sharing flags for granted devices. Names are
                // sanitized. Protected projects never offer full transfer or source files.
                var projects = _projects()
                    .Select(p => EffectiveProject(p, deviceId))
                    .Where(x => x is not null)
                    .Select(x => new LanProjectSummary
                    {
                        ProjectId = x!.ProjectId,
                        Name = LocalRedactionVisibility.SanitizeText(x.ProjectFolder, x.Name),
                        AllowReadOnlyAccess = true,
                        AllowIndividualDownloads = x.Sharing.AllowIndividualDownloads,
                        AllowFullProjectTransfer = x.Sharing.AllowFullProjectTransfer
                            && !LocalRedactionVisibility.IsProtected(x.ProjectFolder),
                        HasSourceFiles = x.Sharing.ShareSourceFiles
                            && !LocalRedactionVisibility.IsProtected(x.ProjectFolder),
                        HasProcessedFiles = x.Sharing.ShareProcessedFiles
                    })
                    .ToList();
                _store.Audit("projects_listed", true, deviceId, "", "");
                await SuccessAsync(tls, request, projects, token);
                break;
            // Lists the project's files. With FullTransfer set, it returns a manifest signed with
            // the owner's certificate instead of the plain list.
            case "list_files":
                var project = FindProject(request.ProjectId, deviceId);
                if (project is null)
                {
                    await ErrorAsync(tls, request, "project_not_shared", "This project is not shared.", token);
                    break;
                }
                var files = SecureLanFileCatalog.Build(project, true);
                _store.Audit("files_listed", true, deviceId, project.ProjectId, "count=" + files.Count);
                if (request.FullTransfer)
                {
                    // Protected projects refuse full transfer before the owner's transfer setting
                    // is checked.
                    if (LocalRedactionVisibility.IsProtected(project.ProjectFolder))
                    {
                        await ErrorAsync(tls, request, "protected_project",
                            "Protected projects share sanitized outputs only. Full original project transfer is unavailable while protection is enabled.",
                            token);
                        break;
                    }
                    if (!project.Sharing.AllowFullProjectTransfer)
                    {
                        await ErrorAsync(tls, request, "transfer_not_allowed", "Full project transfer is disabled.", token);
                        break;
                    }
                    var manifest = new LanTransferManifest
                    {
                        ProjectId = project.ProjectId,
                        ProjectName = project.Name,
                        OwnerDeviceId = _identity.DeviceId,
                        Files = files.ToList()
                    };
                    // The signature is computed after every other manifest field is set.
                    manifest.SignatureBase64 = SecureLanCrypto.SignManifest(manifest, _identity.Certificate);
                    await SuccessAsync(tls, request, manifest, token);
                }
                else
                {
                    await SuccessAsync(tls, request, files, token);
                }
                break;
            case "query":
                await QueryProjectAsync(tls, request, deviceId, token);
                break;
            case "read_text_file":
                await ReadTextFileAsync(tls, request, deviceId, token);
                break;
            case "download_chunk":
                await DownloadChunkAsync(tls, request, deviceId, token);
                break;
            case "search_text":
                await SearchTextAsync(tls, request, deviceId, token);
                break;
            // Capabilities cover only locally owned projects. Processing entries appear only when
            // a job service exists and the grant allows processing. Memory entries appear when
            // either read or contribute is allowed, and use the read grant's epoch when both are
            // allowed.
            case "device_capabilities":
                // Lists the locally owned projects this device may process or use memory in, each
                // with the grant epoch a job or memory request can pin.
                var capabilities = new LanDeviceCapabilities
                {
                    DeviceId = _identity.DeviceId,
                    DeviceName = _store.Load().DeviceName,
                    SupportsProcessing = DeviceJobs is not null,
                    ProcessingScope = "Locally owned projects this computer approved for the requesting device"
                };
                foreach (var owned in _projects().Where(p => p.IsLocallyOwned))
                {
                    var name = LocalRedactionVisibility.SanitizeText(owned.ProjectFolder, owned.Name);
                    var processing = DevicePolicies.Authorize(deviceId, owned, DeviceAccessCapability.Processing);
                    if (processing.Allowed && DeviceJobs is not null)
                        capabilities.Projects.Add(new LanDeviceProjectCapability { ProjectId = owned.ProjectId, Name = name, OwnerEpoch = processing.Epoch });
                    var read = DevicePolicies.Authorize(deviceId, owned, DeviceAccessCapability.MemoryRead);
                    var contribute = DevicePolicies.Authorize(deviceId, owned, DeviceAccessCapability.MemoryContribute);
                    if (read.Allowed || contribute.Allowed)
                        capabilities.MemoryProjects.Add(new LanMemoryProjectCapability
                        {
                            ProjectId = owned.ProjectId, Name = name, OwnerEpoch = read.Allowed ? read.Epoch : contribute.Epoch,
                            CanReadMemory = read.Allowed, CanContributeMemory = contribute.Allowed
                        });
                }
                await SuccessAsync(tls, request, capabilities, token);
                break;
            case "submission_begin":
            case "submission_chunk":
            case "submission_complete":
                // All three staging steps share one handler that picks the store method by
                // operation.
                await HandleSubmissionAsync(tls, request, deviceId, token);
                break;
            default:
                _store.Audit("unknown_operation", false, deviceId, request.ProjectId, request.Operation);
                // Unknown operations are audited and answered with a fixed read-only error.
                await ErrorAsync(tls, request, "read_only_protocol", "The requested operation is unavailable. This protocol has no write or delete commands.", token);
                break;
        }
    }

    /// <summary>
    /// Maps each staging operation to the submission store for this device. A
    /// LanSubmissionException is audited and sent as an error code, and any other exception reaches
    /// the connection handler and ends the session.
    /// </summary>
    private async Task HandleSubmissionAsync(Stream tls, LanWireRequest request, string deviceId, CancellationToken token)
    {
        try
        {
            LanStagedSubmission submission;
            if (request.Operation == "submission_begin")
            {
                submission = _submissions.Begin(deviceId, request.ProjectId, request.FileName,
                    request.ContentType, request.TotalLength, request.Sha256);
            }
            else if (request.Operation == "submission_chunk")
            {
                submission = _submissions.Append(deviceId, request.SubmissionId, request.Offset, request.DataBase64);
            }
            else if (request.Operation == "submission_complete")
            {
                submission = _submissions.Complete(deviceId, request.SubmissionId);
            }
            else
            {
                throw new LanSubmissionException("read_only_protocol", "The requested operation is unavailable.");
            }
            await SuccessAsync(tls, request, submission, token);
        }
        catch (LanSubmissionException ex)
        {
            _store.Audit("submission_rejected", false, deviceId, "",
                request.Operation + "; " + ex.ErrorCode);
            await ErrorAsync(tls, request, ex.ErrorCode, ex.Message, token);
        }
    }

    /// <summary>
    /// Runs a vector query over the project's published collection. It asks for ten times the
    /// requested count, drops memory paths and sources the catalog disallows, keeps the first TopK,
    /// and sanitizes file names for protected projects.
    /// </summary>
    private async Task QueryProjectAsync(Stream tls, LanWireRequest request, string deviceId, CancellationToken token)
    {
        var project = FindProject(request.ProjectId, deviceId);
        if (project is null)
        {
            await ErrorAsync(tls, request, "project_not_shared", "This project is not shared.", token);
            return;
        }
        // The redaction policy version is taken before reading, and RequireUnchangedPolicy later
        // checks the current policy against it before results are sent.
        var readPolicy = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);

        // The trimmed question must be 1 to 4096 characters, so a query of only spaces is refused.
        var question = request.Query?.Trim() ?? "";
        if (question.Length is < 1 or > 4096)
        {
            await ErrorAsync(tls, request, "invalid_query", "The query must contain 1 to 4096 characters.", token);
            return;
        }
        if (string.IsNullOrWhiteSpace(project.CollectionFolder) || !Directory.Exists(project.CollectionFolder))
        {
            await ErrorAsync(tls, request, "collection_unavailable", "The owner has not published a local vector collection for this project.", token);
            return;
        }

        // Waits before the try, so Release runs only after a slot was taken. A cancelled wait
        // throws without releasing.
        await _queryLimit.WaitAsync(token);
        try
        {
            using var service = new FileToolsLocalService(project.QueryOptions);
            // TopK is clamped to 1..10: 0 becomes 1 and 50 becomes 10. With TopK 3, 30 candidates
            // are requested and the first 3 that pass the filters are kept.
            int requestedTopK = Math.Clamp(request.TopK, 1, 10);
            var results = (await service.AskCollectionAsync(project.CollectionFolder, question, requestedTopK * 10, token, project.ProjectFolder))
                .Where(x => !RemoteProjectMemoryService.IsMemoryPath(x.SourcePath)
                    && !RemoteProjectMemoryService.IsMemoryPath(x.OriginalSourcePath)
                    && SecureLanFileCatalog.IsQuerySourceAllowed(project, x.SourcePath))
                .Take(requestedTopK)
                .Select(x => new LanQueryResult
                {
                    Rank = x.Rank,
                    Score = x.Score,
                    Text = x.Text,
                    FileName = x.FileName,
                    Page = x.Page,
                    ChunkIndex = x.ChunkIndex
                })
                .ToList();
            _store.Audit("project_queried", true, deviceId, project.ProjectId, "results=" + results.Count);
            if (LocalRedactionVisibility.IsProtected(project.ProjectFolder))
            {
                var labels = LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder,
                    results.Select(x => x.FileName).ToList());
                // SanitizeMetadata returns labels in the same order as the names passed, so they
                // are assigned by index.
                for (int i = 0; i < results.Count; i++) results[i].FileName = labels[i];
            }
            LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, readPolicy);
            await SuccessAsync(tls, request, results, token);
        }
        catch (Exception ex)
        {
            _store.Audit("project_query_failed", false, deviceId, project.ProjectId, ex.GetType().Name);
            await ErrorAsync(tls, request, "query_failed", "The read-only project query failed on the owner's device.", token);
        }
        finally
        {
            _queryLimit.Release();
        }
    }

    /// <summary>
    /// Returns up to MaxChars characters of one text file. It needs individual downloads allowed, a
    /// resolved path and a text extension, and it sanitizes the relative path.
    /// </summary>
    private async Task ReadTextFileAsync(Stream tls, LanWireRequest request, string deviceId, CancellationToken token)
    {
        var project = FindProject(request.ProjectId, deviceId);
        if (project is null) { await ErrorAsync(tls, request, "project_not_shared", "This project is not shared.", token); return; }
        var readPolicy = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);
        if (!project.Sharing.AllowIndividualDownloads)
        { await ErrorAsync(tls, request, "download_not_allowed", "The owner allowed viewing and search, but not full file contents.", token); return; }
        var path = SecureLanFileCatalog.ResolveFile(project, request.FileId, fullTransfer: false);
        if (path is null || !TextExtensions.Contains(Path.GetExtension(path)))
        { await ErrorAsync(tls, request, "text_file_unavailable", "The requested file is unavailable or is not a supported text file.", token); return; }
        if (!SecureLanFileCatalog.TryDescribeFile(project, request.FileId, path, out var scope, out var relativePath))
        { await ErrorAsync(tls, request, "text_file_unavailable", "The requested file is unavailable or is not a supported text file.", token); return; }
        // MaxChars is clamped to 500..100,000. One extra character is read to detect truncation:
        // with MaxChars 1000 and a 5000-character file, 1001 are read, 1000 are returned, and
        // Truncated is true.
        var maxChars = Math.Clamp(request.MaxChars, 500, 100_000);
        string text; bool truncated;
        try
        {
            using var reader = new StreamReader(path);
            var buffer = new char[maxChars + 1];
            int read = await reader.ReadBlockAsync(buffer.AsMemory(), token);
            truncated = read > maxChars;
            text = new string(buffer, 0, Math.Min(read, maxChars));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { await ErrorAsync(tls, request, "text_file_unavailable", "The requested file is unavailable or is not a supported text file.", token); return; }
        _store.Audit("remote_mcp_file_read", true, deviceId, project.ProjectId, Path.GetFileName(path));
        LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, readPolicy);
        await SuccessAsync(tls, request, new LanTextFileResult
        {
            Scope = scope,
            RelativePath = LocalRedactionVisibility.SanitizeText(project.ProjectFolder, relativePath),
            Text = text,
            Truncated = truncated
        }, token);
    }

    /// <summary>
    /// Searches text files for the query. A first pass per file counts up to 1,000,000 characters
    /// and notes whether the file has any uppercase letter. Search passes then run in Exact mode
    /// and, for an all-lowercase query that Exact mode did not find, in Normalized mode. Results
    /// stop at 100 across all files.
    /// </summary>
    private async Task SearchTextAsync(Stream tls, LanWireRequest request, string deviceId, CancellationToken token)
    {
        var project = FindProject(request.ProjectId, deviceId);
        if (project is null) { await ErrorAsync(tls, request, "project_not_shared", "This project is not shared.", token); return; }
        var readPolicy = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);
        var query = (request.Query ?? "").Trim();
        if (query.Length is < 1 or > 2048)
        { await ErrorAsync(tls, request, "invalid_query", "Enter 1 to 2048 characters to search.", token); return; }
        var results = new List<LanTextSearchMatch>();
        bool truncated = false;
        // Only catalog files with a listed text extension are searched. A file that no longer
        // resolves is skipped.
        foreach (var file in SecureLanFileCatalog.Build(project, false).Where(f => TextExtensions.Contains(f.Extension)))
        {
            try
            {
                var localPath = SecureLanFileCatalog.ResolveReadOnlyFile(project, file.FileId);
                if (localPath is null) continue;
                using var reader = new StreamReader(localPath);
                // The 16,384-character buffer is reused for both passes over each file.
                var buffer = new char[16_384];
                long charsRead = 0; int readCount;
                bool scanTruncated = false, fileCaseSensitive = false;
                while ((readCount = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
                {
                    charsRead += readCount;
                    // Past 1,000,000 characters the scan is marked truncated and the last block is
                    // cut so that exactly the first million characters count.
                    if (charsRead > 1_000_000)
                    {
                        scanTruncated = truncated = true;
                        readCount -= checked((int)(charsRead - 1_000_000));
                        if (readCount <= 0) break;
                    }
                    foreach (char ch in buffer.AsSpan(0, readCount))
                        if (char.IsUpper(ch)) { fileCaseSensitive = true; break; }
                }
                // A query containing uppercase is searched only in Exact mode.
                foreach (string caseMode in query.Any(char.IsUpper) ? new[] { "Exact" } : new[] { "Exact", "Normalized" })
                {
                    bool useDiacritics = request.CaseSensitive || fileCaseSensitive || caseMode == "Exact";
                    // CurrentCulture when the request asks for case sensitivity, the file contains
                    // uppercase, or the mode is Exact. Otherwise CurrentCultureIgnoreCase is used.
                    var comparison = useDiacritics ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
                    bool found = false;
                    long scannedChars = 0;
                    var carry = new System.Text.StringBuilder();
                    // Rewinds the reader for each mode, discarding its buffered data so reading
                    // restarts at the first character.
                    reader.DiscardBufferedData();
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    while ((readCount = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
                    {
                        int emit = readCount;
                        if (scanTruncated)
                        {
                            emit = (int)Math.Min(emit, 1_000_000 - scannedChars);
                        }
                        // Each block is prefixed with the carried tail of the previous one, so a
                        // match that spans two blocks can still be found. Normalized mode searches
                        // NormalizeQuestion's form of the block.
                        var chunk = carry + (caseMode == "Exact" ? new string(buffer, 0, readCount) : FileToolsLocalService.NormalizeQuestion(new string(buffer, 0, readCount)));
                        scannedChars += emit;
                        for (int searchStart = 0; ; )
                        {
                            var position = chunk.IndexOf(query, searchStart, comparison);
                            // A match counts only while its start index in the chunk is below
                            // emit.
                            if (position < 0 || position >= emit) break;
                            found = true;
                            int snippetStart = Math.Max(0, position - 120);
                            results.Add(new LanTextSearchMatch
                            {
                                FileId = file.FileId,
                                Scope = file.Scope,
                                RelativePath = LocalRedactionVisibility.SanitizeText(project.ProjectFolder, file.RelativePath),
                                Position = scannedChars - readCount - carry.Length + position,
                                CaseMode = caseMode == "Exact" ? "Exact" : useDiacritics ? "Normalized" : "All",
                                Snippet = chunk.Substring(snippetStart, Math.Min(chunk.Length - snippetStart, 240 + query.Length))
                            });
                            if (results.Count == 100) break;
                            // Searching goes on after the match, so matches do not overlap. An
                            // empty query would still advance one character.
                            searchStart = position + Math.Max(1, query.Length);
                        }
                        if (results.Count == 100 ||
                            scanTruncated && scannedChars >= 1_000_000 || !useDiacritics) break;
                        // Keeps up to keep characters from the end of the emitted part, appended
                        // to the carry and then trimmed from the front to keep characters.
                        int keep = CharSafeOverlap(query, useDiacritics);
                        carry.Append(new string(buffer, emit - Math.Min(keep, emit), Math.Min(keep, emit)));
                        while (carry.Length > keep) carry.Remove(0, 1);
                    }
                    // Normalized mode runs only when Exact mode found nothing, and the loop ends
                    // after it.
                    if (found || results.Count == 100 || caseMode == "Normalized") break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException) { }
            // Reaching 100 results stops all further files and marks the response truncated.
            if (results.Count == 100) { truncated = true; break; }
        }
        _store.Audit("remote_mcp_text_search", true, deviceId, project.ProjectId, "results=" + results.Count);
        if (LocalRedactionVisibility.IsProtected(project.ProjectFolder))
        {
            var labels = LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder,
                results.Select(x => x.RelativePath).ToList());
            for (int i = 0; i < results.Count; i++) results[i].RelativePath = labels[i];
        }
        LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, readPolicy);
        await SuccessAsync(tls, request, new LanTextSearchResponse { Results = results, Truncated = truncated }, token);
    }

    /// <summary>
    /// Returns one chunk of at most 196,608 bytes, starting at Offset. The device keeps asking from
    /// Offset plus the returned length until EndOfFile is set.
    /// </summary>
    private async Task DownloadChunkAsync(Stream tls, LanWireRequest request, string deviceId, CancellationToken token)
    {
        var project = FindProject(request.ProjectId, deviceId);
        if (project is null)
        {
            await ErrorAsync(tls, request, "project_not_shared", "This project is not shared.", token);
            return;
        }
        var readPolicy = LocalRedactionVisibility.PolicyVersion(project.ProjectFolder);

        // ResolveFile decides by FullTransfer whether full-transfer files may be served. A null
        // path means unavailable or not allowed.
        var path = SecureLanFileCatalog.ResolveFile(project, request.FileId, request.FullTransfer);
        if (path is null)
        {
            _store.Audit("download_denied", false, deviceId, request.ProjectId, request.FileId);
            await ErrorAsync(tls, request, "download_not_allowed", "The file is unavailable or downloading is disabled.", token);
            return;
        }

        var info = new FileInfo(path);
        // An offset equal to the file length is allowed and returns an empty chunk with EndOfFile
        // set.
        if (request.Offset < 0 || request.Offset > info.Length)
        {
            await ErrorAsync(tls, request, "invalid_offset", "The download offset is invalid.", token);
            return;
        }

        // For a 500,000-byte file at offset 393,216, readSize is 106,784 and EndOfFile is true.
        // Math.Max keeps the stream buffer at least 1 when readSize is 0.
        int readSize = (int)Math.Min(196_608L, info.Length - request.Offset);
        var buffer = new byte[readSize];
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            Math.Max(1, readSize), FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            file.Position = request.Offset;
            int read = await file.ReadAsync(buffer, token);
            // A single ReadAsync may return fewer bytes than asked. The buffer is trimmed to what
            // was read, and the device continues from there.
            if (read != readSize)
            {
                Array.Resize(ref buffer, read);
            }
        }

        var payload = new LanDownloadChunk
        {
            FileId = request.FileId,
            Offset = request.Offset,
            TotalLength = info.Length,
            DataBase64 = Convert.ToBase64String(buffer),
            EndOfFile = request.Offset + buffer.Length >= info.Length
        };
        // Only the final chunk is audited, once per completed download.
        if (payload.EndOfFile)
        {
            _store.Audit("file_downloaded", true, deviceId, request.ProjectId, Path.GetFileName(path));
        }
        LocalRedactionVisibility.RequireUnchangedPolicy(project.ProjectFolder, readPolicy);
        await SuccessAsync(tls, request, payload, token);
    }

    /// <summary>
    /// Null when no project has the id or the device may not use it. Otherwise the result is the
    /// project as this device sees it.
    /// </summary>
    private LanSharedProject? FindProject(string id, string deviceId)
        => _projects().FirstOrDefault(x => x.ProjectId == id) is { } project
            ? EffectiveProject(project, deviceId)
            : null;

    /// <summary>
    /// Applies this device's view. Invitation-scoped devices get only the invited project, or any
    /// accessible one for the legacy scope. A device with no grant gets the owner's sharing
    /// settings, unless the policy store reports a configuration error. A granted device gets a
    /// locally owned, DataAccess-authorized copy with every sharing flag on.
    /// </summary>
    private LanSharedProject? EffectiveProject(LanSharedProject project, string deviceId)
    {
        if (!CanAccessProject(project, deviceId)) return null;
        // Pending entries from an unfinished pairing get nothing.
        var device = _store.Load().TrustedDevices.FirstOrDefault(x => x.DeviceId == deviceId);
        if (device is null || device.ProjectAccessPending || device.PairingCommitPending) return null;
        if (!string.IsNullOrEmpty(device.InvitationProjectId))
            return device.InvitationProjectId == "legacy-scope-unknown" || device.InvitationProjectId == project.ProjectId ? project : null;
        if (DevicePolicies.GetGrant(deviceId) is null)
        {
            if (!string.IsNullOrEmpty(DevicePolicies.ConfigurationError)) return null;
            return project;
        }
        if (!project.IsLocallyOwned || !DevicePolicies.Authorize(deviceId, project, DeviceAccessCapability.DataAccess).Allowed)
            return null;
        return new LanSharedProject
        {
            ProjectId = project.ProjectId,
            Name = project.Name,
            ProjectFolder = project.ProjectFolder,
            SourceFolder = project.SourceFolder,
            IsLocallyOwned = true,
            ExcludePrivateConfiguration = true,
            CollectionFolder = project.CollectionFolder,
            QueryOptions = project.QueryOptions,
            Sharing = new LanProjectSharingSettings
            {
                Enabled = true,
                AllowReadOnlyAccess = true,
                AllowIndividualDownloads = true,
                AllowFullProjectTransfer = true,
                ShareSourceFiles = true,
                ShareProcessedFiles = true
            }
        };
    }

    /// <summary>
    /// Access test that EffectiveProject runs first. It refuses pending devices, other projects for
    /// invitation-scoped devices, and everything while the policy store has a configuration error.
    /// Granted, unscoped devices need a locally owned project with DataAccess. Everyone else
    /// follows the project's sharing settings.
    /// </summary>
    private bool CanAccessProject(LanSharedProject project, string deviceId)
    {
        var settings = _store.Load();
        var device = settings.TrustedDevices.FirstOrDefault(x => x.DeviceId == deviceId);
        if (device is null || device.ProjectAccessPending || device.PairingCommitPending
            || !string.IsNullOrEmpty(device.InvitationProjectId)
            && device.InvitationProjectId != "legacy-scope-unknown"
            && device.InvitationProjectId != project.ProjectId)
            return false;
        var grant = DevicePolicies.GetGrant(deviceId);
        if (!string.IsNullOrEmpty(DevicePolicies.ConfigurationError))
            return false;
        if (grant is not null && string.IsNullOrEmpty(device.InvitationProjectId))
            return project.IsLocallyOwned
                && DevicePolicies.Authorize(deviceId, project, DeviceAccessCapability.DataAccess).Allowed;
        // The project must be shared read-only. When restricted to selected devices, the id must
        // be in the list, matched ordinally, and a null list admits nobody.
        return project.Sharing.Enabled && project.Sharing.AllowReadOnlyAccess
            && (!project.Sharing.RestrictToSelectedDevices
                || project.Sharing.AllowedDeviceIds?.Contains(deviceId, StringComparer.Ordinal) == true);
    }

    /// <summary>
    /// Reloads settings on every call, so revocations and pending flags are always current.
    /// </summary>
    private bool IsStillTrusted(string deviceId, string fingerprint, LanKeyAlgorithm keyAlgorithm, string publicKeyBase64)
    {
        return _store.Load().TrustedDevices.Any(x =>
            TrustedDeviceMatches(x, deviceId, fingerprint, keyAlgorithm, publicKeyBase64));
    }

    /// <summary>
    /// All of id, fingerprint and algorithm must match, and pending entries never match. An RSA
    /// entry stored without a public key matches on fingerprint alone, and P-256 entries always
    /// need their key to match.
    /// </summary>
    private static bool TrustedDeviceMatches(LanTrustedDevice device, string deviceId,
        string fingerprint, LanKeyAlgorithm keyAlgorithm, string publicKeyBase64)
    {
        return !device.ProjectAccessPending
            && !device.PairingCommitPending
            && device.DeviceId == deviceId
            && device.CertificateSha256 == fingerprint
            && device.KeyAlgorithm == keyAlgorithm
            && (device.PublicKeyBase64 == publicKeyBase64
                || (keyAlgorithm == LanKeyAlgorithm.RsaX509PssSha256
                    && string.IsNullOrEmpty(device.PublicKeyBase64)));
    }

    /// <summary>
    /// Wraps the data as compact JSON in DataJson and echoes the request id.
    /// </summary>
    private static Task SuccessAsync(Stream stream, LanWireRequest request, object data, CancellationToken token)
    {
        return SecureLanProtocol.WriteAsync(stream, new LanWireResponse
        {
            RequestId = request.RequestId,
            Ok = true,
            DataJson = JsonConvert.SerializeObject(data, Formatting.None)
        }, token);
    }

    /// <summary>
    /// Echoes the request id with Ok false, a machine-readable code and a message for the user.
    /// </summary>
    private static Task ErrorAsync(Stream stream, LanWireRequest request, string code, string message, CancellationToken token)
    {
        return SecureLanProtocol.WriteAsync(stream, new LanWireResponse
        {
            RequestId = request.RequestId,
            Ok = false,
            ErrorCode = code,
            Message = message
        }, token);
    }

    /// <summary>
    /// Matched case-insensitively, so ".TXT" and ".Md" are accepted. These are the only extensions
    /// read or searched as text.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".json", ".jsonl", ".csv", ".tsv", ".xml", ".html",
        ".htm", ".yaml", ".yml", ".log", ".ini", ".toml", ".sql", ".cs", ".js", ".ts",
        ".py", ".ps1", ".sh", ".css"
    };

    /// <summary>
    /// Mutable record stored in _pairingFailures. A default LockedUntilUtc means never locked.
    /// </summary>
    private sealed class FailureWindow
    {
        public int Count;
        public DateTime LockedUntilUtc;
    }

    /// <summary>
    /// Strict options for job requests: unknown properties are refused and nesting is limited to 8
    /// levels.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DeviceJobJson = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Strict options for memory requests, limited to 4 levels of nesting.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions MemoryJson = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 4,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// When null, every fleet_ operation is consumed and answered fleet_unavailable.
    /// </summary>
    public FleetWorkerService? FleetWorker { get; set; }

    /// <summary>
    /// Consumes every operation starting with fleet_, so none reaches the built-in switch. An empty
    /// JobJson gives an empty payload. Errors map to invalid_fleet_request for bad input and to
    /// fleet_storage_unavailable for storage or state errors.
    /// </summary>
    private async Task<bool> HandleFleetRequestAsync(Stream tls, LanWireRequest request,
        string deviceId, CancellationToken token)
    {
        if (!request.Operation.StartsWith("fleet_", StringComparison.Ordinal)) return false;
        try
        {
            if (FleetWorker is null) throw new FleetFault("fleet_unavailable", "Fleet processing is unavailable on this computer.");
            var payload = string.IsNullOrEmpty(request.JobJson) ? new FleetWirePayload()
                : System.Text.Json.JsonSerializer.Deserialize<FleetWirePayload>(request.JobJson, FleetSettingsStore.Json) ?? throw new System.Text.Json.JsonException();
            object response = request.Operation switch
            {
                "fleet_capabilities" => FleetWorker.Capabilities(deviceId),
                "fleet_begin" => await FleetWorker.BeginAsync(deviceId, payload.Offer!, token).ConfigureAwait(false),
                "fleet_chunk" => await FleetWorker.UploadAsync(deviceId, payload, token).ConfigureAwait(false),
                "fleet_start" => await FleetWorker.StartAsync(deviceId, payload.JobId, payload.AttemptId, token).ConfigureAwait(false),
                "fleet_status" => FleetWorker.Status(deviceId, payload.JobId, payload.AttemptId),
                "fleet_result" => await FleetWorker.DownloadAsync(deviceId, payload, token).ConfigureAwait(false),
                "fleet_cancel" => await FleetWorker.CancelAsync(deviceId, payload.JobId, payload.AttemptId, token).ConfigureAwait(false),
                "fleet_ack" => await FleetAcknowledgeAsync(deviceId, payload, token).ConfigureAwait(false),
                _ => throw new FleetFault("unsupported_fleet_operation", "Unsupported fleet operation.")
            };
            await SuccessAsync(tls, request, response, token).ConfigureAwait(false);
        }
        catch (FleetFault ex) { await ErrorAsync(tls, request, ex.Code, ex.Message, token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or NullReferenceException or FormatException)
        { await ErrorAsync(tls, request, "invalid_fleet_request", "The fleet request is invalid.", token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { await ErrorAsync(tls, request, "fleet_storage_unavailable", "The fleet task could not access its private working storage.", token).ConfigureAwait(false); }
        return true;
    }

    /// <summary>
    /// Adapts the worker's acknowledge call to the object-returning switch arm.
    /// </summary>
    private async Task<object> FleetAcknowledgeAsync(string device, FleetWirePayload payload, CancellationToken token)
    {
        await FleetWorker!.AcknowledgeAsync(device, payload.JobId, payload.AttemptId, token).ConfigureAwait(false);
        return new { Acknowledged = true };
    }

    /// <summary>
    /// Returns false when there is no job service, so job operations reach the built-in switch and
    /// are answered read_only_protocol.
    /// </summary>
    private async Task<bool> HandleDeviceJobRequestAsync(Stream tls, LanWireRequest request,
        string deviceId, CancellationToken token)
    {
        if (DeviceJobs is null) return false;
        switch (request.Operation)
        {
            case "job_submit":
                try
                {
                    // Parsed with the strict job options, so an unknown property fails as
                    // invalid_job.
                    var input = System.Text.Json.JsonSerializer.Deserialize<DeviceJobRequest>(request.JobJson, DeviceJobJson)
                        ?? throw new JsonException();
                    var job = await DeviceJobs.SubmitAsync(input, deviceId, token);
                    await SuccessAsync(tls, request, SanitizeJobMetadata(job), token);
                }
                catch (DeviceJobException ex)
                { await ErrorAsync(tls, request, ex.ErrorCode, ex.Message, token); }
                catch (Exception ex) when (ex is JsonException or System.Text.Json.JsonException or ArgumentException or IOException)
                { await ErrorAsync(tls, request, "invalid_job", "The task request is invalid.", token); }
                catch (Exception) { await ErrorAsync(tls, request, "job_unavailable", "The task could not be accepted.", token); }
                return true;
            case "job_status":
                try
                {
                    var reference = JsonConvert.DeserializeObject<LanDeviceJobReference>(request.JobJson)
                        ?? throw new JsonException();
                    // A job not found for this device is turned into UnauthorizedAccessException
                    // and answered job_not_found, the same as a job of another device.
                    await SuccessAsync(tls, request, SanitizeJobMetadata(await DeviceJobs.GetAsync(reference.JobId, deviceId, token)
                        ?? throw new UnauthorizedAccessException()), token);
                }
                catch (UnauthorizedAccessException) { await ErrorAsync(tls, request, "job_not_found", "The task was not found.", token); }
                catch (Exception ex) when (ex is JsonException or ArgumentException)
                { await ErrorAsync(tls, request, "invalid_job", "The task request is invalid.", token); }
                catch (Exception) { await ErrorAsync(tls, request, "job_unavailable", "The task could not be read.", token); }
                return true;
            case "jobs_list":
                // Listed jobs are filtered by the current Processing grant, so jobs in projects
                // where the device has lost access are hidden. "*" lists every project.
                var jobs = (await DeviceJobs.ListAsync(deviceId, request.ProjectId is "" or "*" ? null : request.ProjectId, token))
                    .Where(job => DevicePolicies.Authorize(deviceId, job.ProjectId, DeviceAccessCapability.Processing).Allowed)
                    .Select(SanitizeJobMetadata).ToArray();
                await SuccessAsync(tls, request, jobs, token);
                return true;
            case "job_cancel":
                try
                {
                    var reference = JsonConvert.DeserializeObject<LanDeviceJobReference>(request.JobJson)
                        ?? throw new JsonException();
                    await SuccessAsync(tls, request, SanitizeJobMetadata(await DeviceJobs.CancelAsync(reference.JobId, deviceId, token)), token);
                }
                catch (DeviceJobException ex) { await ErrorAsync(tls, request, ex.ErrorCode, ex.Message, token); }
                catch (UnauthorizedAccessException) { await ErrorAsync(tls, request, "job_not_found", "The task was not found.", token); }
                catch (Exception ex) when (ex is JsonException or ArgumentException)
                { await ErrorAsync(tls, request, "invalid_job", "The task request is invalid.", token); }
                catch (Exception) { await ErrorAsync(tls, request, "job_unavailable", "The task could not be cancelled.", token); }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// For protected projects, returns a copy made by a JSON round trip with Message and Error
    /// replaced by sanitized labels, so the stored job is not changed. Other jobs are returned as
    /// they are.
    /// </summary>
    private DeviceJob SanitizeJobMetadata(DeviceJob job)
    {
        var project = _projects().FirstOrDefault(p => p.ProjectId == job.ProjectId);
        if (project is null || !LocalRedactionVisibility.IsProtected(project.ProjectFolder)) return job;
        var copy = System.Text.Json.JsonSerializer.Deserialize<DeviceJob>(
            System.Text.Json.JsonSerializer.Serialize(job))!;
        var labels = LocalRedactionVisibility.SanitizeMetadata(project.ProjectFolder,
            new[] { copy.Message, copy.Error });
        copy.Message = labels[0]; copy.Error = labels[1];
        return copy;
    }

    /// <summary>
    /// Handles the two memory operations. The project is looked up by id without EffectiveProject,
    /// and the memory service built over DevicePolicies decides access. Bad input and storage
    /// errors share one error code per operation.
    /// </summary>
    private async Task<bool> HandleMemoryRequestAsync(Stream tls, LanWireRequest request,
        string deviceId, CancellationToken token)
    {
        switch (request.Operation)
        {
            case "memory_checkpoint":
                try
                {
                    var input = System.Text.Json.JsonSerializer.Deserialize<LanMemoryRequest>(request.JobJson, MemoryJson)
                        ?? throw new JsonException();
                    // Memory is authorised by the device's memory grant, which is separate from
                    // its data access, so the registered project is passed as it is.
                    var project = _projects().FirstOrDefault(p => p.ProjectId == request.ProjectId)
                        ?? throw new FileNotFoundException("This project is not shared.");
                    await SuccessAsync(tls, request, new RemoteProjectMemoryService(DevicePolicies)
                        .Checkpoint(deviceId, project, input), token);
                }
                catch (RemoteMemoryException ex)
                { await ErrorAsync(tls, request, ex.Code, ex.Message, token); }
                catch (FileNotFoundException ex)
                { await ErrorAsync(tls, request, "project_not_shared", ex.Message, token); }
                catch (Exception ex) when (ex is JsonException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException or IOException)
                { await ErrorAsync(tls, request, "invalid_memory", "The memory is invalid or cannot be saved.", token); }
                return true;
            case "memory_recall":
                try
                {
                    var input = System.Text.Json.JsonSerializer.Deserialize<LanMemoryRequest>(request.JobJson, MemoryJson)
                        ?? throw new JsonException();
                    var project = _projects().FirstOrDefault(p => p.ProjectId == request.ProjectId)
                        ?? throw new FileNotFoundException("This project is not shared.");
                    await SuccessAsync(tls, request, new RemoteProjectMemoryService(DevicePolicies)
                        .Recall(deviceId, project, input), token);
                }
                catch (RemoteMemoryException ex)
                { await ErrorAsync(tls, request, ex.Code, ex.Message, token); }
                catch (FileNotFoundException ex)
                { await ErrorAsync(tls, request, "project_not_shared", ex.Message, token); }
                catch (Exception ex) when (ex is JsonException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException or IOException)
                { await ErrorAsync(tls, request, "invalid_memory_query", "Project memories could not be recalled.", token); }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Must be set for pair_offer requests to be accepted. It receives a discovery beacon built
    /// from the offer.
    /// </summary>
    public Action<LanDiscoveryBeacon>? PairingOfferReceived { get; set; }

    /// <summary>
    /// Accepts a request from another computer to be paired with. It needs an RSA certificate, open
    /// pairing mode and a subscriber. The offer must be UTC, not expired, expire at most 5 minutes
    /// and 5 seconds ahead, target this computer, and name a port in 1024..65535. Rate limits then
    /// apply before the beacon is raised.
    /// </summary>
    private async Task HandlePairingOfferAsync(Stream tls, LanWireRequest request, X509Certificate2? certificate,
        LanKeyAlgorithm algorithm, string deviceId, string fingerprint, string remoteAddress, CancellationToken token)
    {
        var settings = _store.Load();
        if (algorithm != LanKeyAlgorithm.RsaX509PssSha256 || certificate is null || settings.PairingModeExpiresAtUtc is null
            || settings.PairingModeExpiresAtUtc <= DateTime.UtcNow || PairingOfferReceived is null)
        { await ErrorAsync(tls, request, "pairing_mode_required", "Open Share Brain and start pairing mode on the other computer.", token); return; }
        try
        {
            var offer = QuickConnectProtocol.Read<QuickConnectPake.Offer>(request.JobJson, "ServicePort", "TargetDeviceId", "ExpiresAtUtc");
            if (offer.ExpiresAtUtc.Kind != DateTimeKind.Utc || offer.ExpiresAtUtc <= DateTime.UtcNow || offer.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(5).AddSeconds(5)
                || offer.TargetDeviceId != _identity.DeviceId || offer.ServicePort is < 1024 or > 65535
                || !IPAddress.TryParse(remoteAddress, out _)) throw new InvalidDataException("Invalid pairing request endpoint.");
            bool busy;
            lock (_quickGate)
            {
                // A changed pairing-mode expiry starts a new window and clears the counters.
                if (_offerGeneration != settings.PairingModeExpiresAtUtc)
                {
                    _offerGeneration = settings.PairingModeExpiresAtUtc; _offerCount = 0; _offerPeers.Clear();
                }
                // Busy after 8 accepted offers in a window, or when the same device offered within
                // the last 30 seconds.
                busy = _offerCount >= 8 || _offerPeers.TryGetValue(deviceId, out var earlier) && earlier > DateTime.UtcNow.AddSeconds(-30);
                if (!busy) { _offerCount++; _offerPeers[deviceId] = DateTime.UtcNow; }
            }
            if (busy) { await ErrorAsync(tls, request, "pairing_busy", "A pairing request is already waiting. Finish it or restart pairing mode.", token); return; }
            PairingOfferReceived(new LanDiscoveryBeacon
            {
                DeviceId = deviceId, DeviceName = certificate.GetNameInfo(X509NameType.SimpleName, false),
                Address = remoteAddress, Port = offer.ServicePort, CertificateBase64 = Convert.ToBase64String(certificate.RawData),
                PairingAvailable = true, PairingExpiresAtUtc = offer.ExpiresAtUtc
            });
            _store.Audit("pair_offer_received", true, deviceId, "", "");
            await SuccessAsync(tls, request, new { Accepted = true }, token);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or FormatException)
        { await ErrorAsync(tls, request, "invalid_pair_offer", "The pairing request was invalid.", token); }
    }

    /// <summary>
    /// Single-code pairing with a PAKE. The server sends salt, server public value and nonce,
    /// checks the client's evidence, counts wrong codes, and exchanges channel bindings. It then
    /// hands over to HandlePairingAsync with a comparison code and pakeAuthenticated set.
    /// </summary>
    private async Task HandleQuickConnectAsync(Stream tls, LanWireRequest request, X509Certificate2? certificate,
        LanKeyAlgorithm algorithm, byte[] publicKey, string deviceId, string fingerprint, string remoteAddress, CancellationToken token)
    {
        var settings = _store.Load();
        if (!settings.QuickConnectCode || settings.PairingModeExpiresAtUtc is null
            || settings.PairingModeExpiresAtUtc <= DateTime.UtcNow)
        {
            await ErrorAsync(tls, request, "quick_connect_closed",
                "Single-code pairing is not open. Open Share Brain and show a new QR, code and link.", token);
            return;
        }

        try
        {
            // The named fields must be present when the Start message is read.
            var start = QuickConnectProtocol.Read<QuickConnectPake.Start>(request.JobJson,
                nameof(QuickConnectPake.Start.Protocol), nameof(QuickConnectPake.Start.ClientNonce),
                nameof(QuickConnectPake.Start.ServicePort));
            if (start.Protocol != QuickConnectPake.Protocol)
                throw new InvalidDataException("Unsupported secure pairing protocol.");
            // The client nonce must be hexadecimal before it is used in bindings.
            QuickConnectProtocol.RequireHex(start.ClientNonce);
            // Only a computer identity pairs by code. When this computer offered pairing to one
            // computer (pair_offer), only that computer may answer.
            if (certificate is null || algorithm != LanKeyAlgorithm.RsaX509PssSha256
                || !string.IsNullOrEmpty(settings.QuickConnectTargetDeviceId)
                && (settings.QuickConnectTargetDeviceId != deviceId
                    || !string.Equals(settings.QuickConnectTargetFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)))
            {
                await ErrorAsync(tls, request, "client_identity_required",
                    "A valid device public key is required.", token);
                return;
            }
            // The settings are reloaded after the checks, so an expiry that happened meanwhile is
            // noticed.
            var currentSettings = _store.Load();
            if (currentSettings.PairingModeExpiresAtUtc is null || currentSettings.PairingModeExpiresAtUtc <= DateTime.UtcNow)
            {
                bool projectInvitation = !string.IsNullOrWhiteSpace(currentSettings.PendingInvitationProjectId);
                await DenyExpiredPairingAsync(tls, request, deviceId, projectInvitation, projectInvitation ? "invitation" : "window", token, settings);
                return;
            }
            // The SRP verifier comes from the reloaded settings, so a code replaced during the
            // checks is not used.
            var server = new QuickConnectPake.Server(currentSettings.QuickConnectSrpVerifier);
            var serverNonce = QuickConnectProtocol.NewNonce();
            await SuccessAsync(tls, request, new QuickConnectPake.Challenge
            {
                Salt = currentSettings.QuickConnectSrpSalt,
                ServerPublic = server.Public,
                ServerNonce = serverNonce
            }, token);

            // The client's next message must be quick_pake_proof. Anything else is an invalid
            // quick-connect request.
            var proof = await SecureLanProtocol.ReadAsync<LanWireRequest>(tls, token);
            if (proof.Operation != "quick_pake_proof") throw new InvalidDataException("Unexpected pairing step.");
            var answer = QuickConnectProtocol.Read<QuickConnectPake.Proof>(proof.JobJson,
                nameof(QuickConnectPake.Proof.ClientPublic), nameof(QuickConnectPake.Proof.ClientEvidence));
            string serverEvidence;
            byte[] key;
            try
            {
                (serverEvidence, key) = server.Confirm(answer.ClientPublic, answer.ClientEvidence);
            }
            catch (InvalidDataException)
            {
                // A wrong code increments QuickConnectAttempts in the store unless the invitation
                // changed. With 5 or more recorded attempts the reply becomes pairing_locked, and
                // after a change it becomes pairing_rejected.
                var blocked = "";
                _store.Update(current =>
                {
                    if (!SamePairingInvitation(current, currentSettings))
                    {
                        blocked = "pairing_rejected";
                        return;
                    }
                    if (current.QuickConnectAttempts >= 5) blocked = "pairing_locked";
                    else current.QuickConnectAttempts++;
                });
                _store.Audit("quick_connect_wrong_code", false, deviceId, "", remoteAddress);
                await ErrorAsync(tls, proof, blocked.Length > 0 ? blocked : "wrong_pairing_string", "The secure code does not match.", token);
                return;
            }

            try
            {
                // The bindings cover the PAKE key, both certificate fingerprints, both nonces and
                // the service port, so a relay between two TLS sessions cannot complete pairing.
                var serverFingerprint = _identity.CertificateSha256;
                await SuccessAsync(tls, proof, new QuickConnectPake.Evidence
                {
                    ServerEvidence = serverEvidence,
                    ChannelBinding = QuickConnectPake.Binding(key, "server", fingerprint, serverFingerprint,
                        start.ClientNonce, serverNonce, start.ServicePort)
                }, token);
                // The client must answer with quick_pake_ready and its own binding, labelled
                // "client", computed over the same inputs.
                var ready = await SecureLanProtocol.ReadAsync<LanWireRequest>(tls, token);
                if (ready.Operation != "quick_pake_ready") throw new InvalidDataException("Unexpected pairing step.");
                var readyBinding = QuickConnectProtocol.Read<QuickConnectPake.Ready>(ready.JobJson,
                    nameof(QuickConnectPake.Ready.ChannelBinding));
                if (!QuickConnectPake.VerifyBinding(QuickConnectPake.Binding(key, "client", fingerprint, serverFingerprint,
                        start.ClientNonce, serverNonce, start.ServicePort), readyBinding.ChannelBinding))
                {
                    await ErrorAsync(tls, ready, "pairing_rejected", "That code is not valid for this pairing session.", token);
                    return;
                }
                // Derived from both fingerprints and both nonces, and shown to the owner to
                // compare with the device.
                var comparisonCode = QuickConnectProtocol.Comparison(fingerprint, serverFingerprint, start.ClientNonce, serverNonce);

                // Pairing continues through the normal path with pakeAuthenticated set, which skips
                // the access-code and rate-limit checks and answers the ready message. The client's
                // nonce travels in NonceBase64 and its service port in ServicePort.
                var pairingRequest = JsonConvert.DeserializeObject<LanWireRequest>(JsonConvert.SerializeObject(request))!;
                pairingRequest.RequestId = ready.RequestId;
                pairingRequest.Operation = "pair";
                pairingRequest.ServicePort = start.ServicePort;
                pairingRequest.NonceBase64 = start.ClientNonce;
                pairingRequest.JobJson = "";
                await HandlePairingAsync(tls, pairingRequest, certificate, algorithm, publicKey, deviceId, fingerprint, remoteAddress,
                    token, comparisonCode, expectedInvitation: currentSettings, pakeAuthenticated: true);
            }
            finally
            {
                // The shared PAKE key is wiped whether pairing succeeds or throws.
                CryptographicOperations.ZeroMemory(key);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or System.Text.Json.JsonException or FormatException)
        {
            // Malformed messages at any step get one invalid_quick_connect reply. The reply uses
            // the first request's id.
            await ErrorAsync(tls, request, "invalid_quick_connect", "The single-code pairing request was invalid.", token);
        }
    }

    /// <summary>
    /// Carries a wire error code out of an Update callback, so the caller can audit it and send it
    /// to the device.
    /// </summary>
    private sealed class PairingCommitException : Exception
    {
        public string Code { get; }

        public PairingCommitException(string code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Returns how many trailing query characters to carry between search blocks: the longest
    /// suffix that equals a prefix, tried from min(length-1, 20) down to ceil(0.8×length) capped at
    /// 32, or else length-1 capped at 4096. For "aaaa" this gives 3, for "abcab" nothing matches at
    /// length 4 so it gives 4, and for a single character it gives 0.
    /// </summary>
    private static int CharSafeOverlap(string value, bool caseSensitive)
    {
        int maximum = Math.Min(value.Length - 1, 4096);
        int byIndex = Math.Min(value.Length - 1, 20);
        int minimum = Math.Clamp((int)Math.Ceiling(value.Length * 0.8), 0, Math.Min(value.Length - 1, 32));
        for (int length = byIndex; length >= minimum; length--)
        {
            bool equals = caseSensitive
                ? value.AsSpan(value.Length - length).SequenceEqual(value.AsSpan(0, length))
                : value.AsSpan(value.Length - length).Equals(value.AsSpan(0, length), StringComparison.CurrentCultureIgnoreCase);
            if (equals)
                return length;
        }
        return maximum;
    }
}
