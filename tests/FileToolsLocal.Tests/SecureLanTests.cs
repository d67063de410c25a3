using FileToolsLocal.Core;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class SecureLanTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ftl-lan-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private SecureLanSettingsStore Store(string name) => new(Path.Combine(_root, name));

    [Fact]
    public void QuickConnectCodeAgreesOnOneKeyAndAWrongCodeIsRefused()
    {
        var owner = Store("owner");
        var settings = owner.Update(s => SecureLanSettingsStore.ConfigureAccessCode(s, "482913", DateTime.UtcNow.AddMinutes(5), quickConnect: true));
        string clientFp = new('a', 64), serverFp = new('b', 64), clientNonce = QuickConnectProtocol.NewNonce(), serverNonce = QuickConnectProtocol.NewNonce();

        var server = new QuickConnectPake.Server(settings.QuickConnectSrpVerifier);
        var client = new QuickConnectPake.Client();
        var (clientPublic, clientEvidence) = client.Answer("482913", settings.QuickConnectSrpSalt, server.Public);
        var (serverEvidence, serverKey) = server.Confirm(clientPublic, clientEvidence);
        var clientKey = client.Confirm(serverEvidence);
        Assert.Equal(serverKey, clientKey);
        Assert.True(QuickConnectPake.VerifyBinding(
            QuickConnectPake.Binding(serverKey, "server", clientFp, serverFp, clientNonce, serverNonce, 45831),
            QuickConnectPake.Binding(clientKey, "server", clientFp, serverFp, clientNonce, serverNonce, 45831)));

        var wrongServer = new QuickConnectPake.Server(settings.QuickConnectSrpVerifier);
        var wrong = new QuickConnectPake.Client().Answer("482914", settings.QuickConnectSrpSalt, wrongServer.Public);
        Assert.Throws<InvalidDataException>(() => wrongServer.Confirm(wrong.ClientPublic, wrong.ClientEvidence));
    }

    [Fact]
    public void InvitationRoundTripsAndAnExpiredOneIsRefused()
    {
        var invitation = new LanInvitation { Host = "127.0.0.1", Port = 45999, CertificateSha256 = new string('c', 64), AccessCode = "ABCD-EFGH-JKLM-NPQR", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) };
        var parsed = LanInvitation.Parse(invitation.Encode());
        Assert.Equal((invitation.Host, invitation.Port, invitation.CertificateSha256, invitation.AccessCode), (parsed.Host, parsed.Port, parsed.CertificateSha256, parsed.AccessCode));

        invitation.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(-1);
        Assert.Contains("expired", Assert.Throws<FormatException>(() => LanInvitation.Parse(invitation.Encode())).Message);
    }

    [Fact]
    public void AccessCodeVerifiesAsTypedAndRefusesAnotherOrAWeakOne()
    {
        var (salt, hash) = SecureLanCrypto.HashAccessCode("ABCD-EFGH-JKLM-NPQR");
        Assert.True(SecureLanCrypto.VerifyAccessCode("abcd efgh jklm npqr", salt, hash));
        Assert.False(SecureLanCrypto.VerifyAccessCode("ABCD-EFGH-JKLM-NPQS", salt, hash));
        Assert.Throws<ArgumentException>(() => SecureLanCrypto.HashAccessCode("SHORT"));
    }

    [Fact]
    public void EachDeviceKeepsItsIdentityAndItsSignedProofCoversTheRequest()
    {
        using var first = SecureLanIdentityStore.LoadOrCreate(Store("one"));
        using var again = SecureLanIdentityStore.LoadOrCreate(Store("one"));
        using var other = SecureLanIdentityStore.LoadOrCreate(Store("two"));
        Assert.Equal(first.DeviceId, again.DeviceId);
        Assert.NotEqual(first.DeviceId, other.DeviceId);

        var request = new LanWireRequest { Operation = "list_files", ProjectId = "p1" };
        SecureLanCrypto.AddClientProof(request, first);
        Assert.True(SecureLanCrypto.TryVerifyClientProof(request, first.Certificate, out _));
        request.ProjectId = "p2";
        Assert.False(SecureLanCrypto.TryVerifyClientProof(request, first.Certificate, out var failure));
        Assert.Equal(LanProofFailure.BadSignature, failure);
    }
}
