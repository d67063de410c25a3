/*
 * Announces this device on the LAN while pairing mode is active, and collects such announcements
 * from other devices. BroadcastAsync signs a beacon with the identity certificate's RSA key and
 * sends it to a fixed multicast group and port every 5 seconds. DiscoverAsync listens on that same
 * group for a set time and keeps only beacons that parse, are within their pairing window and
 * verify against the certificate they embed. Both sides build the signed bytes with UnsignedBytes,
 * so its field list and order must stay identical for signatures to match.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Wire form of a discovery announcement. Address is excluded from the signed bytes and is filled
/// in by the receiver from the packet's source address.
/// </summary>
public sealed class LanDiscoveryBeacon
{
    public int Version { get; set; } = 1;
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public int Port { get; set; }
    public string CertificateBase64 { get; set; } = "";
    public bool PairingAvailable { get; set; }
    public DateTime? PairingExpiresAtUtc { get; set; }
    public string SignatureBase64 { get; set; } = "";
    public string Address { get; set; } = "";
}

public static class SecureLanDiscovery
{
    public static Task BroadcastAsync(
        SecureLanIdentity identity,
        SecureLanSettings settings,
        CancellationToken token) =>
        BroadcastAsync(identity, () => settings, token);

    /// <summary>
    /// Reloads settings on every pass. Turning pairing on or off therefore takes effect within
    /// about 1 second while idle and 5 seconds while broadcasting. Cancellation ends the loop
    /// through Task.Delay throwing.
    /// </summary>
    public static async Task BroadcastAsync(
        SecureLanIdentity identity,
        Func<SecureLanSettings> loadSettings,
        CancellationToken token)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Loopback is disabled so listeners on this host do not receive the device's own
        // announcements.
        udp.MulticastLoopback = false;
        var endpoint = new IPEndPoint(IPAddress.Parse("239.255.42.99"), 45830);
        while (!token.IsCancellationRequested)
        {
            var settings = loadSettings();
            if (!settings.Enabled
                || settings.PairingModeExpiresAtUtc is null
                || settings.PairingModeExpiresAtUtc <= DateTime.UtcNow)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                continue;
            }
            var beacon = new LanDiscoveryBeacon
            {
                PairingAvailable = true,
                PairingExpiresAtUtc = settings.PairingModeExpiresAtUtc,
                DeviceId = identity.DeviceId,
                DeviceName = settings.DeviceName,
                Port = settings.Port,
                CertificateBase64 = Convert.ToBase64String(identity.Certificate.RawData)
            };
            var unsigned = UnsignedBytes(beacon);
            // Requires the identity certificate to hold an RSA private key. The key object is
            // disposed on every loop iteration.
            using var key = identity.Certificate.GetRSAPrivateKey()!;
            beacon.SignatureBase64 = Convert.ToBase64String(key.SignData(
                unsigned,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss));
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(beacon, Formatting.None));
            await udp.SendAsync(bytes, endpoint, token);
            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }

    public static Task<IReadOnlyList<LanDiscoveryBeacon>> DiscoverAsync(
        TimeSpan duration,
        CancellationToken token = default) =>
        DiscoverAsync(duration, null, token);

    /// <summary>
    /// Returns the verified beacons heard during duration. If duration elapses or the caller
    /// cancels, it returns whatever was gathered so far rather than throwing.
    /// </summary>
    public static async Task<IReadOnlyList<LanDiscoveryBeacon>> DiscoverAsync(
        TimeSpan duration,
        string? excludedDeviceId,
        CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(duration);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Address reuse lets more than one listener on the same host bind the shared discovery
        // port.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 45830));
        udp.JoinMulticastGroup(IPAddress.Parse("239.255.42.99"));
        var found = new Dictionary<string, LanDiscoveryBeacon>();
        while (!linked.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(linked.Token);
                // Packets over 64 KiB are skipped before any parsing is done.
                if (result.Buffer.Length > 64 * 1024) continue;
                var beacon = JsonConvert.DeserializeObject<LanDiscoveryBeacon>(
                    Encoding.UTF8.GetString(result.Buffer));
                // Rejects beacons with an unknown version, a port outside 1024–65535, or pairing
                // that is off or expired. It also rejects an expiry more than 5 minutes 10 seconds
                // ahead, for example one that is 6 minutes out.
                if (beacon is null || beacon.Version != 1 || beacon.Port is < 1024 or > 65535
                    || !beacon.PairingAvailable
                    || beacon.PairingExpiresAtUtc is null
                    || beacon.PairingExpiresAtUtc <= DateTime.UtcNow
                    || beacon.PairingExpiresAtUtc > DateTime.UtcNow.AddMinutes(5).AddSeconds(10))
                {
                    continue;
                }
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(
                    beacon.CertificateBase64));
                using var publicKey = certificate.GetRSAPublicKey();
                // The embedded certificate must yield the claimed device id and must verify the
                // signature. Only a device holding the matching private key could have produced
                // the beacon.
                if (publicKey is null
                    || SecureLanCrypto.DeviceId(certificate) != beacon.DeviceId
                    || !publicKey.VerifyData(
                        UnsignedBytes(beacon),
                        Convert.FromBase64String(beacon.SignatureBase64),
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pss))
                {
                    continue;
                }
                // Case-insensitive match, used to drop this device's own id. A null
                // excludedDeviceId never matches a real id.
                if (string.Equals(beacon.DeviceId, excludedDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                beacon.Address = result.RemoteEndPoint.Address.ToString();
                // Keyed by device id, so a later beacon from the same device replaces the earlier
                // one.
                found[beacon.DeviceId] = beacon;
            }
            catch (OperationCanceledException) { break; }
            catch { /* Ignore packets that fail strict parsing or verification. */ }
        }
        // Drops beacons whose window closed during the listen, then sorts the rest by device name.
        return found.Values.Where(x => x.PairingExpiresAtUtc > DateTime.UtcNow).OrderBy(x => x.DeviceName).ToList();
    }

    public static string GetPreferredLocalAddress()
    {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(x => x.OperationalStatus == OperationalStatus.Up
                                 && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            foreach (var address in network.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address.Address))
                {
                    return address.Address.ToString();
                }
            }
        }
        return "127.0.0.1";
    }

    /// <summary>
    /// Fields are joined by newlines after a fixed label. SignatureBase64 and Address are excluded.
    /// A null expiry becomes an empty field; otherwise the expiry contributes its UTC tick count.
    /// </summary>
    private static byte[] UnsignedBytes(LanDiscoveryBeacon beacon) =>
        Encoding.UTF8.GetBytes(string.Join(
            "\n",
            "fenvitia-pairing-discovery-v2",
            beacon.Version,
            beacon.DeviceId,
            beacon.DeviceName,
            beacon.Port,
            beacon.CertificateBase64,
            beacon.PairingAvailable,
            beacon.PairingExpiresAtUtc?.ToUniversalTime().Ticks));
}
