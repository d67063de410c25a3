/*
 * Runs the six-digit pairing exchange. CreateVerifier turns a code into a random salt and a
 * verifier, and a Server built from that verifier publishes its public value. A Client given the
 * code, salt and server value answers with its own public value and evidence. Server.Confirm
 * checks that evidence and returns server evidence plus a 32-byte key, and Client.Confirm checks
 * the server evidence and derives the same key. Binding then MACs the handshake context with that
 * key, and the nested message classes carry the values between steps.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace FileToolsLocal.Core;

/// <summary>
/// A six-digit PAKE pairing exchange (SRP-6a over the RFC 5054 3072-bit group with SHA-256).
/// </summary>
public static class QuickConnectPake
{
    /// <summary>
    /// The same string serves as the SRP identity and as the first element of every binding
    /// payload, so both sides must use an identical value.
    /// </summary>
    public const string Protocol = "fenvitia-srp6a-3072-sha256-v2";
    private static readonly Org.BouncyCastle.Crypto.Parameters.Srp6GroupParameters Group =
        Org.BouncyCastle.Crypto.Agreement.Srp.Srp6StandardGroups.rfc5054_3072;
    /// <summary>
    /// Every pairing uses this one fixed identity; only the code and the salt vary.
    /// </summary>
    private static readonly byte[] Identity = Encoding.UTF8.GetBytes(Protocol);

    internal sealed class Start
    {
        public string Protocol { get; set; } = QuickConnectPake.Protocol;
        public string ClientNonce { get; set; } = "";
        public int? ServicePort { get; set; }
    }

    internal sealed class Challenge
    {
        public string Protocol { get; set; } = QuickConnectPake.Protocol;
        public string Salt { get; set; } = "";
        public string ServerPublic { get; set; } = "";
        public string ServerNonce { get; set; } = "";
    }

    internal sealed class Proof
    {
        public string ClientPublic { get; set; } = "";
        public string ClientEvidence { get; set; } = "";
    }

    internal sealed class Evidence
    {
        public string ServerEvidence { get; set; } = "";
        public string ChannelBinding { get; set; } = "";
    }

    internal sealed class Ready
    {
        public string ChannelBinding { get; set; } = "";
    }

    internal sealed class Offer
    {
        public string TargetDeviceId { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
        public int ServicePort { get; set; }
    }

    public static (string Salt, string Verifier) CreateVerifier(string code)
    {
        if (!QuickConnectProtocol.IsSixDigits(code))
        {
            throw new ArgumentException("A six-digit code is required.");
        }
        // A 32-byte random salt, which base64-encodes to 44 characters and so passes ReadSalt.
        var salt = RandomNumberGenerator.GetBytes(32);
        var password = Encoding.UTF8.GetBytes(code);
        try
        {
            var generator = new Srp6VerifierGenerator();
            generator.Init(Group, new Sha256Digest());
            return (Convert.ToBase64String(salt), Encode(generator.GenerateVerifier(salt, Identity, password)));
        }
        finally
        {
            // The UTF-8 code bytes are wiped once the verifier is built, even if generation
            // throws.
            CryptographicOperations.ZeroMemory(password);
        }
    }

    /// <summary>
    /// Use one Client per pairing attempt: Answer must run before Confirm, because Confirm relies
    /// on the secret computed in Answer.
    /// </summary>
    public sealed class Client
    {
        private readonly Srp6Client _client = new();

        public Client()
        {
            _client.Init(Group, new Sha256Digest(), new SecureRandom());
        }

        public (string ClientPublic, string ClientEvidence) Answer(
            string code,
            string salt,
            string serverPublic)
        {
            if (!QuickConnectProtocol.IsSixDigits(code))
            {
                throw new InvalidDataException("Enter six digits.");
            }
            var password = Encoding.UTF8.GetBytes(code);
            try
            {
                // Client credentials are generated from the salt, identity and code, and the
                // shared secret is computed from the validated server value, before any evidence
                // is produced.
                var clientPublic = _client.GenerateClientCredentials(ReadSalt(salt), Identity, password);
                _client.CalculateSecret(ReadPublic(serverPublic));
                return (Encode(clientPublic), Encode(_client.CalculateClientEvidenceMessage()));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(password);
            }
        }

        public byte[] Confirm(string evidence)
        {
            if (!_client.VerifyServerEvidenceMessage(ReadEvidence(evidence)))
            {
                throw new InvalidDataException("The other computer could not authenticate this pairing code.");
            }
            return KeyBytes(_client.CalculateSessionKey());
        }
    }

    public sealed class Server
    {
        private readonly Srp6Server _server = new();
        public string Public { get; }

        /// <summary>
        /// The verifier arrives in the same base64 form as public values and is range-checked by
        /// ReadPublic. The server's public value is generated once here and exposed through Public.
        /// </summary>
        public Server(string verifier)
        {
            _server.Init(Group, ReadPublic(verifier), new Sha256Digest(), new SecureRandom());
            Public = Encode(_server.GenerateServerCredentials());
        }

        public (string ServerEvidence, byte[] Key) Confirm(string clientPublic, string evidence)
        {
            // A wrong code gives a different secret, so the client evidence fails to verify and
            // neither server evidence nor a key is returned.
            _server.CalculateSecret(ReadPublic(clientPublic));
            if (!_server.VerifyClientEvidenceMessage(ReadEvidence(evidence)))
            {
                throw new InvalidDataException("The pairing code was incorrect.");
            }
            return (Encode(_server.CalculateServerEvidenceMessage()), KeyBytes(_server.CalculateSessionKey()));
        }
    }

    public static string Binding(
        byte[] key,
        string role,
        string clientFingerprint,
        string serverFingerprint,
        string clientNonce,
        string serverNonce,
        int? servicePort)
    {
        // The key must be exactly the 32 bytes that KeyBytes produces, and the role must be client
        // or server, so the two sides' bindings differ.
        if (key.Length != 32 || role is not ("client" or "server"))
        {
            throw new InvalidDataException("Invalid key confirmation.");
        }
        QuickConnectProtocol.RequireHex(clientFingerprint);
        QuickConnectProtocol.RequireHex(serverFingerprint);
        QuickConnectProtocol.RequireHex(clientNonce);
        QuickConnectProtocol.RequireHex(serverNonce);
        // The fields are serialized as a JSON array, so their order is part of the MAC input.
        // Fingerprints are lowercased so their hex case does not change the result, and a missing
        // port is written as JSON null.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new object?[]
        {
            Protocol, role, clientFingerprint.ToLowerInvariant(), serverFingerprint.ToLowerInvariant(),
            clientNonce, serverNonce, servicePort
        });
        // The result is 64 lowercase hex characters, the form that RequireHex accepts in
        // VerifyBinding.
        return Convert.ToHexString(HMACSHA256.HashData(key, payload)).ToLowerInvariant();
    }

    public static bool VerifyBinding(string expected, string provided)
    {
        QuickConnectProtocol.RequireHex(expected);
        QuickConnectProtocol.RequireHex(provided);
        // The strings are compared as decoded bytes in fixed time, so differences in hex case
        // between them do not matter.
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(provided));
    }

    private static byte[] ReadSalt(string text)
    {
        // Text over 48 characters is rejected before decoding, and the decoded salt must be
        // exactly 32 bytes.
        if (text == null || text.Length > 48) throw new InvalidDataException("Invalid PAKE salt.");
        var result = Convert.FromBase64String(text);
        if (result.Length != 32) throw new InvalidDataException("Invalid PAKE salt.");
        return result;
    }

    private static BigInteger ReadPublic(string text)
    {
        if (text == null || text is { Length: < 1 or > 512 })
        {
            throw new InvalidDataException("Invalid PAKE public value.");
        }
        var bytes = Convert.FromBase64String(text);
        // 384 bytes matches the 3072-bit group modulus, and 512 base64 characters is the encoded
        // length of that many bytes.
        if (bytes.Length > 384) throw new InvalidDataException("Invalid PAKE public value.");
        var value = new BigInteger(1, bytes);
        // Zero and anything at or above the modulus N are rejected, so only values from 1 to N-1
        // reach the SRP code.
        if (value.SignValue <= 0 || value.CompareTo(Group.N) >= 0)
        {
            throw new InvalidDataException("Invalid PAKE public value.");
        }
        return value;
    }

    private static BigInteger ReadEvidence(string text)
    {
        if (text == null || text is { Length: < 1 or > 44 })
        {
            throw new InvalidDataException("Invalid PAKE evidence.");
        }
        var bytes = Convert.FromBase64String(text);
        // Evidence may be at most 32 bytes, the SHA-256 output size, which 44 base64 characters
        // encode.
        if (bytes.Length is < 1 or > 32)
        {
            throw new InvalidDataException("Invalid PAKE evidence.");
        }
        return new BigInteger(1, bytes);
    }

    private static string Encode(BigInteger value) => Convert.ToBase64String(value.ToByteArrayUnsigned());

    /// <summary>
    /// ToByteArrayUnsigned drops leading zero bytes, so a 31-byte key is copied to offset 1 with
    /// the first byte left zero, always giving 32 bytes. The temporary array is wiped afterwards.
    /// </summary>
    private static byte[] KeyBytes(BigInteger key)
    {
        var result = new byte[32];
        var bytes = key.ToByteArrayUnsigned();
        bytes.CopyTo(result, result.Length - bytes.Length);
        CryptographicOperations.ZeroMemory(bytes);
        return result;
    }
}
