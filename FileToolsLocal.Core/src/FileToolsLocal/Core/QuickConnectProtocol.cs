/*
 * Builds and checks the commit-and-reveal steps of Quick Connect. Each side first commits to a
 * hash of its role, both fingerprints and a fresh nonce, and later reveals the nonce. Both sides
 * then derive a six-digit code from the fingerprints and nonces for people to compare. Read checks
 * each exchanged JSON message strictly before deserializing it into the nested Start, Commit and
 * Reveal shapes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

/// <summary>
/// Quick Connect verification helpers: transcript commitments, a six-digit comparison code
/// and strict parsing of the exchanged messages.
/// </summary>
public static class QuickConnectProtocol
{
    /// <summary>
    /// Requires exactly six ASCII digits; null, any other length, or any other character returns
    /// false.
    /// </summary>
    public static bool IsSixDigits(string? value) => value?.Length == 6 && value.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// Produces 32 random bytes as 64 lowercase hex characters, the form that RequireHex accepts.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string Commitment(
        string role,
        string clientFingerprint,
        string serverFingerprint,
        string nonce)
    {
        if (role is not ("client" or "server"))
        {
            throw new InvalidDataException("Invalid Quick Connect role.");
        }
        RequireHex(clientFingerprint);
        RequireHex(serverFingerprint);
        RequireHex(nonce);
        // The text is newline-separated with a versioned prefix, and hex inputs are lowercased so
        // their case does not change the hash.
        var text = "fenvitia-quick-connect-commit-v1\n" + role + "\n" +
                   clientFingerprint.ToLowerInvariant() + "\n" + serverFingerprint.ToLowerInvariant() + "\n" +
                   nonce.ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    public static bool VerifyCommitment(
        string commitment,
        string role,
        string clientFingerprint,
        string serverFingerprint,
        string nonce)
    {
        // The commitment's format is checked first, so FromHexString always receives 64 hex
        // characters; the comparison itself runs in fixed time.
        RequireHex(commitment);
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(commitment),
            Convert.FromHexString(Commitment(role, clientFingerprint, serverFingerprint, nonce)));
    }

    public static string Comparison(
        string clientFingerprint,
        string serverFingerprint,
        string clientNonce,
        string serverNonce)
    {
        RequireHex(clientFingerprint);
        RequireHex(serverFingerprint);
        RequireHex(clientNonce);
        RequireHex(serverNonce);
        var text = "fenvitia-quick-connect-comparison-v1\n" + clientFingerprint.ToLowerInvariant() + "\n" +
                   serverFingerprint.ToLowerInvariant() + "\n" + clientNonce.ToLowerInvariant() + "\n" +
                   serverNonce.ToLowerInvariant();
        // The first 8 hash bytes are read as a big-endian unsigned integer and reduced modulo
        // 1,000,000. For example, a remainder of 4217 is padded to "004217".
        var value = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(text))) % 1_000_000;
        return value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static void RequireHex(string? value)
    {
        // Requires exactly 64 hex characters, the length of a SHA-256 digest or a 32-byte nonce in
        // hex; either letter case passes.
        if (value == null || value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException("Quick Connect verification is malformed.");
        }
    }

    internal sealed class Start
    {
        public string ClientCommitment { get; set; } = "";
        public int? ServicePort { get; set; }
    }

    internal sealed class Commit
    {
        public string ServerCommitment { get; set; } = "";
    }

    internal sealed class Reveal
    {
        public string Nonce { get; set; } = "";
    }

    internal static T Read<T>(string json, params string[] allowed) where T : new()
    {
        // Empty input and input over 4096 characters are rejected before parsing, and MaxDepth 3
        // limits nesting.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096)
        {
            throw new InvalidDataException("Quick Connect verification is malformed.");
        }
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 3 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Quick Connect verification is malformed.");
        }
        var properties = document.RootElement.EnumerateObject().ToArray();
        // Every property name must be one of the allowed names, matched case-sensitively, and may
        // appear only once. Duplicates are found by comparing the count of distinct names with the
        // total.
        if (properties.Any(p => !allowed.Contains(p.Name, StringComparer.Ordinal)) ||
            properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
        {
            throw new InvalidDataException("Quick Connect verification has unsupported fields.");
        }
        // Once the shape has been checked, deserialization uses the default serializer options.
        return JsonSerializer.Deserialize<T>(json) ?? throw new InvalidDataException("Quick Connect verification is empty.");
    }
}
