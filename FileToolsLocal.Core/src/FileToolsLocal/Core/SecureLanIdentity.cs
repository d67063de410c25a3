using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FileToolsLocal.Core;

/// <summary>
/// This device's LAN identity: a self-signed RSA-3072 certificate with its private key. The
/// device id and fingerprint are derived from the certificate, so they cannot be claimed apart
/// from it.
/// </summary>
public sealed class SecureLanIdentity : IDisposable
{
    public SecureLanIdentity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        using var rsa = certificate.GetRSAPublicKey() ?? throw new CryptographicException("The LAN identity needs an RSA key.");
        PublicKey = rsa.ExportSubjectPublicKeyInfo();
        DeviceId = SecureLanCrypto.DeviceId(certificate);
        CertificateSha256 = SecureLanCrypto.CertificateFingerprint(certificate);
    }

    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// SubjectPublicKeyInfo of the certificate's RSA key.
    /// </summary>
    public byte[] PublicKey { get; }
    public string DeviceId { get; }
    public string CertificateSha256 { get; }

    public void Dispose() => Certificate.Dispose();
}

public static class SecureLanIdentityStore
{
    private const string FileName = "device-identity.pfx";

    /// <summary>
    /// Loads the identity kept in the store's folder, or creates and saves one named after the
    /// device. An identity close to expiry is replaced, which means peers must pair again.
    /// </summary>
    public static SecureLanIdentity LoadOrCreate(SecureLanSettingsStore store)
    {
        var path = Path.Combine(store.Folder, FileName);
        using var _ = AtomicJsonFile.AcquireLock(path);
        if (File.Exists(path))
        {
            var existing = X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
            if (existing.HasPrivateKey && existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30))
                return new SecureLanIdentity(existing);
            existing.Dispose();
        }
        var name = store.Load().DeviceName;
        using var rsa = RSA.Create(3072);
        var request = new CertificateRequest(
            new X500DistinguishedName("CN=" + (string.IsNullOrWhiteSpace(name) ? "Central Brain" : name.Replace(",", " ").Replace("=", " "))),
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5));
        // Written through a temporary name so a crash never leaves a half-written identity.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, created.Export(X509ContentType.Pkcs12));
        SecureFilePermissions.TryRestrictToCurrentUser(temp);
        File.Move(temp, path, true);
        // Reloaded from the PKCS#12 bytes so the key is a persisted one that TLS can use on every
        // platform.
        return new SecureLanIdentity(X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable));
    }
}
