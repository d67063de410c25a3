using System.Net;
using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

/// <summary>
/// Two devices in one run, each with its own settings folder; the owner's server listens on
/// 127.0.0.1 only and no discovery beacon is sent.
/// </summary>
public sealed class SecureLanServerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-lan-srv-").FullName;
    private readonly SecureLanSettingsStore _ownerStore, _guestStore;
    private readonly SecureLanIdentity _owner, _guest;
    private readonly List<LanSharedProject> _projects = [];
    private readonly SecureLanServer _server;

    public SecureLanServerTests()
    {
        _ownerStore = new SecureLanSettingsStore(Path.Combine(_root, "owner"));
        _guestStore = new SecureLanSettingsStore(Path.Combine(_root, "guest"));
        _owner = SecureLanIdentityStore.LoadOrCreate(_ownerStore);
        _guest = SecureLanIdentityStore.LoadOrCreate(_guestStore);
        var port = PublishingTests.FreePort();
        _ownerStore.Update(s =>
        {
            s.Enabled = true; s.Port = port; s.DeviceName = "Owner";
            SecureLanSettingsStore.ConfigureAccessCode(s, "123456", DateTime.UtcNow.AddMinutes(5), quickConnect: true);
        });
        _server = new SecureLanServer(_ownerStore, _owner, () => _projects,
            _ => Task.FromResult(new LanPairingDecision { Approve = true }), _ => Task.FromResult(true))
        { ListenAddress = IPAddress.Loopback };
        _server.StartAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _server.Dispose();
        _owner.Dispose();
        _guest.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private LanDiscoveryBeacon OwnerBeacon() => new()
    {
        DeviceId = _owner.DeviceId, DeviceName = "Owner", Address = "127.0.0.1", Port = _ownerStore.Load().Port,
        CertificateBase64 = Convert.ToBase64String(_owner.Certificate.RawData), PairingAvailable = true
    };

    private LanSharedProject Project(string id, params (string Path, string Text)[] files)
    {
        var folder = Path.Combine(_root, "projects", id);
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, "source", path))!);
            File.WriteAllText(Path.Combine(folder, "source", path), text);
        }
        var project = new LanSharedProject
        {
            ProjectId = id, Name = id, SourceFolder = Path.Combine(folder, "source"), ProjectFolder = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName, IsLocallyOwned = true,
            Sharing = new LanProjectSharingSettings { Enabled = true, AllowReadOnlyAccess = true, AllowIndividualDownloads = true, ShareProcessedFiles = false }
        };
        _projects.Add(project);
        return project;
    }

    [Fact]
    public async Task QuickConnectCodePairsBothDevicesAndAWrongCodeStoresNothing()
    {
        var client = new SecureLanClient(_guestStore, _guest);

        var wrong = await Assert.ThrowsAsync<SecureLanRemoteException>(() => client.QuickConnectAsync(OwnerBeacon(), "654321"));
        Assert.Equal("wrong_pairing_string", wrong.ErrorCode);
        Assert.Empty(_ownerStore.Load().TrustedDevices);
        Assert.Empty(_guestStore.Load().KnownPeers);

        var peer = await client.QuickConnectAsync(OwnerBeacon(), "123456");
        Assert.Equal(_owner.DeviceId, peer.DeviceId);
        var trusted = Assert.Single(_ownerStore.Load().TrustedDevices);
        Assert.Equal(_guest.DeviceId, trusted.DeviceId);
        Assert.False(trusted.ProjectAccessPending || trusted.PairingCommitPending);
        Assert.Equal(_owner.DeviceId, Assert.Single(_guestStore.Load().KnownPeers).DeviceId);
    }

    [Fact]
    public async Task PrivateInvitationPairsWithItsAccessCode()
    {
        const string code = "ABCD-EFGH-JKLM-NPQR";
        _ownerStore.Update(s => SecureLanSettingsStore.ConfigureAccessCode(s, code, DateTime.UtcNow.AddMinutes(5), quickConnect: false));
        var invitation = new LanInvitation { Host = "127.0.0.1", Port = _ownerStore.Load().Port, CertificateSha256 = _owner.CertificateSha256, AccessCode = code, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) };

        var peer = await new SecureLanClient(_guestStore, _guest).PairAsync(invitation.Encode());
        Assert.Equal(_owner.DeviceId, peer.DeviceId);
        Assert.Equal(_guest.DeviceId, Assert.Single(_ownerStore.Load().TrustedDevices, d => !d.ProjectAccessPending).DeviceId);
    }

    [Fact]
    public async Task FiveWrongAccessStringsLockTheAddressEvenForTheRightOne()
    {
        const string code = "ABCD-EFGH-JKLM-NPQR";
        _ownerStore.Update(s => SecureLanSettingsStore.ConfigureAccessCode(s, code, DateTime.UtcNow.AddMinutes(5), quickConnect: false));
        string Invitation(string accessCode) => new LanInvitation { Host = "127.0.0.1", Port = _ownerStore.Load().Port, CertificateSha256 = _owner.CertificateSha256, AccessCode = accessCode, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) }.Encode();
        var client = new SecureLanClient(_guestStore, _guest);

        for (var attempt = 0; attempt < 5; attempt++)
            Assert.Equal("wrong_pairing_string", (await Assert.ThrowsAsync<SecureLanRemoteException>(() => client.PairAsync(Invitation("WXYZ-WXYZ-WXYZ-WXYZ")))).ErrorCode);
        Assert.Equal("pairing_locked", (await Assert.ThrowsAsync<SecureLanRemoteException>(() => client.PairAsync(Invitation(code)))).ErrorCode);
        Assert.Empty(_ownerStore.Load().TrustedDevices);
    }

    [Fact]
    public async Task PairedDeviceListsReadsAndSearchesAGrantedProjectAndIsRefusedOutsideIt()
    {
        var board = Project("board", ("minutes/2026-03.txt", "The board approved the annual budget of 40,000."));
        var other = Project("private", ("secret.txt", "not for the guest"));
        var client = new SecureLanClient(_guestStore, _guest);
        var peer = await client.QuickConnectAsync(OwnerBeacon(), "123456");
        _server.DevicePolicies.SaveGrant(_guest.DeviceId, new DeviceAccessGrant { DataAccess = true, IncludedProjectIds = ["board"] });

        await using var session = await client.ConnectAsync(peer);
        var file = Assert.Single(await session.ListFilesAsync("board"));
        Assert.Equal("minutes/2026-03.txt", file.RelativePath);
        Assert.Contains("annual budget", (await session.ReadTextFileAsync("board", file.FileId)).Text);
        Assert.Equal(file.FileId, Assert.Single(await session.SearchTextAsync("board", "annual budget")).FileId);

        var outside = SecureLanFileCatalog.GetFileId(other.ProjectId, "source", "secret.txt");
        var refused = await Assert.ThrowsAsync<SecureLanRemoteException>(() => session.ReadTextFileAsync("private", outside));
        Assert.Equal("project_not_shared", refused.ErrorCode);

        // An asset catalog of an unknown schema hides the project's files rather than failing the listing.
        Directory.CreateDirectory(Path.Combine(board.ProjectFolder, ".lorranor", "assets"));
        File.WriteAllText(Path.Combine(board.ProjectFolder, ".lorranor", "assets", "catalog.json"), "{\"SchemaVersion\":2,\"Assets\":[],\"Exclusions\":[],\"Operations\":[]}");
        Assert.Empty(await session.ListFilesAsync("board"));
    }

    [Fact]
    public async Task PairedDeviceCopiesAGrantedProjectAndEachFileMatchesTheSignedManifest()
    {
        Project("board", ("minutes/2026-03.txt", "Minutes"), ("budget.csv", "year,amount\n2026,40000\n"));
        var client = new SecureLanClient(_guestStore, _guest);
        var peer = await client.QuickConnectAsync(OwnerBeacon(), "123456");
        _server.DevicePolicies.SaveGrant(_guest.DeviceId, new DeviceAccessGrant { DataAccess = true, IncludedProjectIds = ["board"] });

        await using var session = await client.ConnectAsync(peer);
        var copy = Path.Combine(_root, "copy");
        var manifest = await session.TransferProjectAsync("board", copy);
        Assert.Equal(2, manifest.Files.Count);
        Assert.Equal("year,amount\n2026,40000\n", File.ReadAllText(Path.Combine(copy, "source", "budget.csv")));
    }
}
