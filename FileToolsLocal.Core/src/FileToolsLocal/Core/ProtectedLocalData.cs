/*
 * Encrypts strings with AES-GCM into Base64 salt, nonce, tag and ciphertext, and decrypts them
 * back. The key comes from the current user, machine and OS values plus a caller-supplied purpose,
 * so Protect and Unprotect must get the same purpose on the same user and machine or decryption
 * fails. WriteFile and HardenFile store the resulting bytes and restrict access to the file.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileToolsLocal.Core;

internal static class ProtectedLocalData
{
    private const int KeyBytes = 32;
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int Iterations = 120000;

    public static void WriteFile(string path, byte[] bytes)
    {
        // OpenOrCreate keeps any existing content, so SetLength after the write cuts off a tail
        // left by a longer previous file; Flush(true) then pushes the data through to disk.
        using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.SetLength(bytes.Length);
        stream.Flush(true);
    }

    public static ProtectedDataPayload Protect(string text, string purpose)
    {
        // A fresh random salt and nonce on every call mean the same text encrypts differently each
        // time.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var key = DeriveKey(salt, purpose);
        var plain = Encoding.UTF8.GetBytes(text ?? "");
        var cipher = new byte[plain.Length];
        var tag = new byte[TagBytes];
        using (var aes = new AesGcm(key, TagBytes))
            aes.Encrypt(nonce, plain, cipher, tag, AssociatedData(purpose));
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);
        return new ProtectedDataPayload
        {
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            CipherText = Convert.ToBase64String(cipher)
        };
    }

    public static string Unprotect(ProtectedDataPayload payload, string purpose)
    {
        var salt = Convert.FromBase64String(payload.Salt);
        var nonce = Convert.FromBase64String(payload.Nonce);
        var tag = Convert.FromBase64String(payload.Tag);
        var cipher = Convert.FromBase64String(payload.CipherText);
        var key = DeriveKey(salt, purpose);
        // GCM ciphertext has the same length as the plaintext, and Decrypt throws if the tag, key
        // or associated data don't match.
        var plain = new byte[cipher.Length];
        using (var aes = new AesGcm(key, TagBytes))
            aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(purpose));
        var result = Encoding.UTF8.GetString(plain);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plain);
        return result;
    }

    public static void HardenFile(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
                return;
            }
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsalted and deterministic: the same user, machine and purpose always give the same 32-byte
    /// key, and the "mac|" prefix keeps its input apart from the encryption key's.
    /// </summary>
    public static byte[] DeriveMacKey(string purpose)
        => SHA256.HashData(Encoding.UTF8.GetBytes(KeyMaterial("mac|" + purpose)));

    private static byte[] DeriveKey(byte[] salt, string purpose)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(KeyMaterial(purpose)),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeyBytes);

    private static string KeyMaterial(string purpose)
        => string.Join("|",
            Environment.UserName,
            Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
            "LorraNor Central Brain",
            purpose);

    private static byte[] AssociatedData(string purpose)
        => Encoding.UTF8.GetBytes("LorraNor Central Brain|" + purpose);
}
