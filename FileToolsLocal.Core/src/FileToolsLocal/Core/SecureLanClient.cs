/*
 * Pairs this device with another one and opens connections to known peers over TLS, where each
 * server is accepted by a pinned certificate fingerprint rather than by a certificate chain.
 * Pairing can start from pasted invitation text, from a six-digit code checked through a
 * password-authenticated key exchange, or by sending a pairing offer to a discovered device. The
 * first two paths connect through ConnectAsync and finish in CompletePairing, which checks the
 * answering identity and records the peer in the shared settings store. They then send
 * pair_confirm before the session is disposed. Access policy and the one-time code are updated
 * through the same store.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class SecureLanClient
{
    /// <summary>
    /// Settings, known peers, trusted devices and the audit log all go through this store; every
    /// pairing path reads and writes it.
    /// </summary>
    private readonly SecureLanSettingsStore _store;
    /// <summary>
    /// Local identity, used to refuse pairing with this device itself and passed to each session.
    /// </summary>
    private readonly SecureLanIdentity _identity;

    public SecureLanClient(SecureLanSettingsStore store, SecureLanIdentity identity)
    { _store = store; _identity = identity; }

    /// <summary>
    /// Returns the stored peer only after the owner has answered pair_confirm; any failure before
    /// that throws, and the session is disposed in every case.
    /// </summary>
    public async Task<LanKnownPeer> PairAsync(string invitationText, CancellationToken token = default)
    {
        var invitation = LanInvitation.Parse(invitationText);
        // Fingerprints are compared without regard to case, so the same certificate is caught
        // whether its hex is written in upper or lower case.
        if (string.Equals(invitation.CertificateSha256, _identity.CertificateSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This Central Brain cannot pair with itself.");
        var local = _store.Load();
        // The reverse endpoint is offered only for a usable local service: Enabled with Port 5000
        // gives {"servicePort":5000}, while a disabled service or Port 80 gives an empty string
        // and nothing is offered.
        var endpoint = local.Enabled && local.Port is >= 1024 and <= 65535
            ? Newtonsoft.Json.JsonConvert.SerializeObject(new { servicePort = local.Port })
            : "";
        var (session, response) = await OpenPairSessionAsync(invitation, endpoint, token);
        // A retry happens only when an endpoint was sent and the peer rejected it with one of
        // these two codes; a failure with an empty endpoint is passed on unchanged.
        bool legacyFallback = endpoint.Length > 0 && !response.Ok
            && response.ErrorCode is "client_identity_rejected" or "version_mismatch";
        if (legacyFallback)
        {
            // The first session is closed before the second opens, so only one connection is held
            // at a time.
            await session.DisposeAsync();
            (session, response) = await OpenPairSessionAsync(invitation, "", token);
        }
        try
        {
            // CompletePairing begins with EnsureSuccess, so a failed first or retried answer
            // surfaces here as SecureLanRemoteException.
            var peer = CompletePairing(session, response, invitation, endpoint, legacyFallback);
            await ConfirmPairingAsync(session, token);
            return peer;
        }
        finally { await session.DisposeAsync(); }
    }

    /// <summary>
    /// The owner keeps this pairing pending until this device confirms that it stored the owner;
    /// the answer tells this device that the owner committed the pairing too.
    /// </summary>
    private static async Task ConfirmPairingAsync(SecureLanClientSession session, CancellationToken token) =>
        EnsureSuccess(await session.SendAsync(new LanWireRequest { Operation = "pair_confirm" }, token));

    /// <summary>
    /// Turns a successful pair answer into stored trust. The identity the peer reports must match
    /// both the invitation and the certificate seen on the TLS channel before anything is written.
    /// </summary>
    private LanKnownPeer CompletePairing(SecureLanClientSession session,
        LanWireResponse response, LanInvitation invitation, string endpoint,
        bool legacyFallback)
    {
        EnsureSuccess(response);
        // Fields missing from the answer keep the template defaults, for example
        // deviceEndpointAccepted stays false.
        var result = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(response.DataJson,
            new { deviceId = "", deviceName = "", certificateSha256 = "", publicKey = "",
                deviceEndpointAccepted = false });
        // The scope is read separately so that a missing or non-string invitationProjectId becomes
        // "legacy-scope-unknown", while an empty string means a general pairing.
        var resultNode = Newtonsoft.Json.Linq.JObject.Parse(response.DataJson);
        string verifiedInvitationScope =
            resultNode.TryGetValue("invitationProjectId", StringComparison.Ordinal, out var invitationScope)
            && invitationScope.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? invitationScope.ToString()
                : "legacy-scope-unknown";
        // This comparison is ordinal and case-sensitive, unlike the self-check in PairAsync.
        if (result.certificateSha256 != invitation.CertificateSha256
            || result.deviceId != SecureLanCrypto.DeviceId(session.ServerCertificate))
            throw new AuthenticationException("The paired device identity did not match the invitation.");
        var peer = new LanKnownPeer
        {
            ReverseEndpointRegistered = result.deviceEndpointAccepted,
            DeviceId = result.deviceId,
            DeviceName = result.deviceName,
            Host = invitation.Host,
            Port = invitation.Port,
            CertificateSha256 = invitation.CertificateSha256
        };
        // Only RSA identities can be stored as RsaX509PssSha256; the key object is disposed when
        // the method returns.
        using var rsa = session.ServerCertificate.GetRSAPublicKey()
            ?? throw new AuthenticationException("Desktop pairing requires an RSA server identity.");
        // A shared desktop code may reveal discovery without approving any
        // library. New grants are therefore born closed, including policy reads
        // performed while pairing is still staged.
        bool generalPairing = verifiedInvitationScope.Length == 0;
        // The timestamp is kept so that the later update can find exactly this record rather than
        // an older one for the same device.
        var pairedAt = DateTime.UtcNow;
        var serverPublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        // Existing entries with the same DeviceId are removed first, so re-pairing replaces a peer
        // instead of duplicating it.
        _store.Update(settings =>
        {
            settings.KnownPeers.RemoveAll(x => x.DeviceId == peer.DeviceId);
            settings.KnownPeers.Add(peer);
            settings.TrustedDevices.RemoveAll(x => x.DeviceId == peer.DeviceId);
            settings.TrustedDevices.Add(new LanTrustedDevice
            {
                DeviceId = peer.DeviceId,
                DeviceName = peer.DeviceName,
                CertificateSha256 = peer.CertificateSha256,
                CertificateBase64 = Convert.ToBase64String(session.ServerCertificate.RawData),
                KeyAlgorithm = LanKeyAlgorithm.RsaX509PssSha256,
                PublicKeyBase64 = serverPublicKey,
                ApprovalMode = LanApprovalMode.TrustedUntilRevoked,
                InvitationProjectId = verifiedInvitationScope,
                ProjectAccessPending = generalPairing,
                PairedAtUtc = pairedAt
            });
        });
        // A general pairing gets a disabled grant only when no grant exists yet; an existing grant
        // is left as it was.
        if (generalPairing)
        {
            var policyStore = new DeviceAccessPolicyStore(_store);
            if (policyStore.GetGrant(peer.DeviceId) is null)
                policyStore.SaveGrant(peer.DeviceId, new DeviceAccessGrant
                {
                    Enabled = false
                });
            // On a policy read error the trusted device stays marked ProjectAccessPending and the
            // caller gets an exception.
            if (!string.IsNullOrEmpty(policyStore.ConfigurationError))
                throw new InvalidOperationException(
                    "The remote owner approved pairing, but this computer's access policy could not be read. Incoming library access remains blocked.");
            // The pending flag is cleared only if the record still matches device, time,
            // fingerprint and public key; if it was removed or replaced meanwhile, pairing fails.
            _store.Update(settings =>
            {
                var pending = settings.TrustedDevices.FirstOrDefault(x =>
                    x.DeviceId == peer.DeviceId && x.PairedAtUtc == pairedAt
                    && x.CertificateSha256 == peer.CertificateSha256
                    && x.PublicKeyBase64 == serverPublicKey && x.ProjectAccessPending)
                    ?? throw new AuthenticationException(
                        "The reciprocal pairing was revoked before its access policy could be saved.");
                pending.ProjectAccessPending = false;
            });
        }
        _store.Audit("outbound_pair_succeeded", true, peer.DeviceId, "", peer.Host);
        // The note is recorded only when an endpoint was offered and the peer did not accept it;
        // its text depends on whether the legacy retry was used.
        if (endpoint.Length > 0 && !result.deviceEndpointAccepted)
            _store.Audit("pair_reverse_endpoint_unavailable", true, peer.DeviceId, "",
                legacyFallback
                    ? "Older peer: reverse pairing endpoint requires manual setup until updated."
                    : "No reverse endpoint registered for this pairing scope.");
        return peer;
    }

    /// <summary>
    /// Connects pinned to the invitation fingerprint and sends the pair request with the access
    /// code. On success the caller owns the session; if sending fails, it is disposed here before
    /// rethrowing.
    /// </summary>
    private async Task<(SecureLanClientSession Session, LanWireResponse Response)> OpenPairSessionAsync(
        LanInvitation invitation, string endpoint, CancellationToken token)
    {
        var session = await ConnectAsync(invitation.Host, invitation.Port,
            invitation.CertificateSha256, token);
        try
        {
            var response = await session.SendAsync(new LanWireRequest
            {
                Operation = "pair", AccessCode = invitation.AccessCode,
                JobJson = endpoint
            }, token);
            return (session, response);
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    public Task<SecureLanClientSession> ConnectAsync(LanKnownPeer peer, CancellationToken token = default)
        => ConnectAsync(peer.Host, peer.Port, peer.CertificateSha256, token);

    /// <summary>
    /// Whether the server is accepted depends only on ValidatePinnedServer; the callback ignores
    /// the policy-error argument, and revocation is not checked. The returned session owns the TCP
    /// client and TLS stream.
    /// </summary>
    public async Task<SecureLanClientSession> ConnectAsync(string host, int port,
        string pinnedFingerprint, CancellationToken token = default)
    {
        var client = new TcpClient { NoDelay = true };
        // If connecting or the handshake fails, the TCP client is disposed and the exception
        // rethrown.
        try
        {
            await client.ConnectAsync(host, port, token);
            var tls = new SslStream(client.GetStream(), false,
                (_, certificate, _, _) => ValidatePinnedServer(certificate, pinnedFingerprint));
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            };
            await tls.AuthenticateAsClientAsync(options, token);
            // A copy of the remote certificate becomes session.ServerCertificate, which the
            // pairing code reads for the device ID and public key.
            var remote = new X509Certificate2(tls.RemoteCertificate!);
            return new SecureLanClientSession(client, tls, remote, _identity);
        }
        catch { client.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts a server only if its certificate is within its validity window, holds an RSA key of
    /// at least 3072 bits, and has the pinned fingerprint.
    /// </summary>
    private static bool ValidatePinnedServer(X509Certificate? certificate, string pinnedFingerprint)
    {
        try
        {
            if (certificate is null) return false;
            // The certificate is reloaded from its raw bytes so its dates and key can be read
            // here.
            using var remote = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            var now = DateTime.UtcNow;
            if (remote.NotBefore.ToUniversalTime() > now || remote.NotAfter.ToUniversalTime() < now)
                return false;
            using var rsa = remote.GetRSAPublicKey();
            if (rsa is null || rsa.KeySize < 3072) return false;
            var actual = Convert.FromHexString(SecureLanCrypto.CertificateFingerprint(remote));
            // A pin that is not valid hex, such as one of odd length, throws here and the catch
            // turns that into rejection.
            var expected = Convert.FromHexString(pinnedFingerprint);
            // The comparison takes the same time wherever the bytes differ, and byte arrays of
            // different lengths never match.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch { return false; }
    }

    /// <summary>
    /// Converts a wire-level failure into SecureLanRemoteException carrying the remote error code
    /// and message.
    /// </summary>
    public static void EnsureSuccess(LanWireResponse response)
    {
        if (!response.Ok)
            throw new SecureLanRemoteException(response.ErrorCode, response.Message);
    }

    /// <summary>
    /// Forwards the beacon, code and token to the overload below.
    /// </summary>
    public async Task<LanKnownPeer> QuickConnectAsync(
        LanDiscoveryBeacon beacon, string sixDigitCode,
        Action<string> verificationShown, CancellationToken token = default)
        => await QuickConnectAsync(beacon, sixDigitCode, token);

    /// <summary>
    /// Runs the code-based exchange in order: pair_quick_v2 with a client nonce, quick_pake_proof
    /// from the code, then quick_pake_ready with this side's channel binding. Only then are the
    /// peer stored and pair_confirm sent. The derived key is zeroed and the session disposed on
    /// every exit.
    /// </summary>
    public async Task<LanKnownPeer> QuickConnectAsync(
        LanDiscoveryBeacon beacon, string sixDigitCode,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        if (!QuickConnectProtocol.IsSixDigits(sixDigitCode))
            throw new ArgumentException("Enter the six-digit code shown on the other computer.");
        // The beacon's certificate supplies the fingerprint pinned for this connection.
        using var advertisedCertificate = X509CertificateLoader.LoadCertificate(
            Convert.FromBase64String(beacon.CertificateBase64));
        var localFingerprint = SecureLanCrypto.CertificateFingerprint(advertisedCertificate);
        // The advertised device ID must derive from the advertised certificate and must not be
        // this device's own ID.
        if (SecureLanCrypto.DeviceId(advertisedCertificate) != beacon.DeviceId
            || beacon.DeviceId == _identity.DeviceId)
            throw new InvalidDataException("Select the other computer to connect.");
        var invitation = new LanInvitation
        {
            Host = beacon.Address, Port = beacon.Port,
            CertificateSha256 = localFingerprint
        };
        var session = await ConnectAsync(invitation.Host, invitation.Port,
            localFingerprint, token);
        try
        {
            var clientFingerprint = _identity.CertificateSha256;
            var serverFingerprint = SecureLanCrypto.CertificateFingerprint(session.ServerCertificate);
            var clientNonce = QuickConnectProtocol.NewNonce();
            var local = _store.Load();
            // Null when the local service is disabled or its port is outside 1024–65535, so no
            // reverse endpoint is requested.
            int? servicePort = local.Enabled && local.Port is >= 1024 and <= 65535
                ? local.Port
                : null;
            var response = await session.SendAsync(new LanWireRequest
            {
                Operation = "pair_quick_v2",
                JobJson = JsonSerializer.Serialize(new QuickConnectPake.Start
                {
                    ClientNonce = clientNonce,
                    ServicePort = servicePort
                })
            }, token);
            // Several older-peer errors are mapped to one upgrade error so the caller sees a
            // single reason.
            if (!response.Ok && response.ErrorCode is "not_paired"
                or "version_mismatch" or "client_identity_rejected"
                or "quick_connect_upgrade_required")
            {
                throw new SecureLanRemoteException("quick_connect_upgrade_required",
                    "Update both Central Brain apps to use single-code pairing, or explicitly choose the private invitation method.");
            }
            EnsureSuccess(response);
            // Read is given the names of the fields the challenge must contain.
            var challenge = QuickConnectProtocol.Read<QuickConnectPake.Challenge>(response.DataJson,
                nameof(QuickConnectPake.Challenge.Protocol), nameof(QuickConnectPake.Challenge.Salt),
                nameof(QuickConnectPake.Challenge.ServerPublic),
                nameof(QuickConnectPake.Challenge.ServerNonce));
            // Only this exact protocol identifier is accepted; anything else stops before the code
            // is used.
            if (challenge.Protocol != "fenvitia-srp6a-3072-sha256-v2")
                throw new InvalidDataException("Unsupported secure pairing protocol. Update both apps.");
            QuickConnectProtocol.RequireHex(challenge.ServerNonce);
            var pake = new QuickConnectPake.Client();
            // Item1 is sent as the client public value and Item2 as the client evidence.
            var pakeProof = pake.Answer(sixDigitCode, challenge.Salt, challenge.ServerPublic);
            response = await session.SendAsync(new LanWireRequest
            {
                Operation = "quick_pake_proof",
                JobJson = JsonSerializer.Serialize(new QuickConnectPake.Proof
                {
                    ClientPublic = pakeProof.Item1,
                    ClientEvidence = pakeProof.Item2
                })
            }, token);
            EnsureSuccess(response);
            var evidence = QuickConnectProtocol.Read<QuickConnectPake.Evidence>(
                response.DataJson, nameof(QuickConnectPake.Evidence.ServerEvidence),
                nameof(QuickConnectPake.Evidence.ChannelBinding));
            // Confirm checks the server evidence and returns the shared key, which the finally
            // block zeroes.
            var key = pake.Confirm(evidence.ServerEvidence);
            try
            {
                // The binding mixes the key with a role label, both TLS fingerprints, both nonces
                // and the service port. A mismatch means the two sides disagree on one of them,
                // and pairing stops before anything is stored.
                if (!QuickConnectPake.VerifyBinding(QuickConnectPake.Binding(
                        key, "server", clientFingerprint, serverFingerprint,
                        clientNonce, challenge.ServerNonce, servicePort),
                        evidence.ChannelBinding))
                    throw new InvalidDataException(
                        "The other computer's identity changed during pairing. No access was approved.");
                // Cancellation is checked once more before this side commits with its own binding.
                token.ThrowIfCancellationRequested();
                response = await session.SendAsync(new LanWireRequest
                {
                    Operation = "quick_pake_ready",
                    JobJson = JsonSerializer.Serialize(new QuickConnectPake.Ready
                    {
                        ChannelBinding = QuickConnectPake.Binding(
                            key, "client", clientFingerprint, serverFingerprint,
                            clientNonce, challenge.ServerNonce, servicePort)
                    })
                }, token);
                EnsureSuccess(response);
                // The endpoint string is rebuilt from servicePort so that CompletePairing can
                // record whether the reverse endpoint was accepted.
                var endpoint = servicePort.HasValue
                    ? JsonSerializer.Serialize(new { servicePort = servicePort.Value })
                    : "";
                var peer = CompletePairing(session, response, invitation, endpoint, false);
                await ConfirmPairingAsync(session, token);
                // The code is replaced only if quick-connect mode is still on and its hash and
                // salt are those loaded at the start; a code changed meanwhile is left alone.
                _store.Update(current =>
                {
                    if (current.QuickConnectCode
                        && current.AccessCodeHash == local.AccessCodeHash
                        && current.AccessCodeSalt == local.AccessCodeSalt)
                    {
                        SecureLanSettingsStore.ConfigureAccessCode(current,
                            SecureLanCrypto.GenerateAccessCode(), null, false);
                    }
                });
                return peer;
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        finally { await session.DisposeAsync(); }
    }

    /// <summary>
    /// Asks a discovered device to start pairing with this one. The local pairing mode must be
    /// active with an unexpired code and a stored verifier.
    /// </summary>
    public async Task RequestPairingAsync(LanDiscoveryBeacon target,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        using var certificate = X509CertificateLoader.LoadCertificate(
            Convert.FromBase64String(target.CertificateBase64));
        var fingerprint = SecureLanCrypto.CertificateFingerprint(certificate);
        if (SecureLanCrypto.DeviceId(certificate) != target.DeviceId
            || target.DeviceId == _identity.DeviceId)
            throw new InvalidDataException("Choose the other computer.");
        // The target is recorded in settings before connecting; if the checks fail, the exception
        // leaves this method before any connection is made. The returned settings supply the port
        // and expiry sent below.
        var settings = _store.Update(current =>
        {
            if (!current.Enabled || !current.QuickConnectCode
                || current.AccessCodeExpiresAtUtc is null
                || current.AccessCodeExpiresAtUtc.Value <= DateTime.UtcNow
                || string.IsNullOrEmpty(current.QuickConnectSrpVerifier))
                throw new InvalidOperationException("Start pairing mode and create a fresh code first.");
            current.QuickConnectTargetDeviceId = target.DeviceId;
            current.QuickConnectTargetFingerprint = fingerprint;
        });
        // The connection is pinned to the fingerprint of the target's advertised certificate.
        var session = await ConnectAsync(target.Address, target.Port, fingerprint, token);
        try
        {
            // The expiry cannot be null here, since the update above throws when it is missing.
            EnsureSuccess(await session.SendAsync(new LanWireRequest
            {
                Operation = "pair_offer",
                JobJson = JsonSerializer.Serialize(new QuickConnectPake.Offer
                {
                    ServicePort = settings.Port,
                    TargetDeviceId = target.DeviceId,
                    ExpiresAtUtc = settings.AccessCodeExpiresAtUtc!.Value
                })
            }, token));
        }
        finally { await session.DisposeAsync(); }
    }

}
