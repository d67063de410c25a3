/*
 * Keeps this machine's license state on disk and releases its remote machine binding.
 * LicenseStorage holds the protected license key and a deactivation marker file. LicenseCache
 * writes a protected, HMAC-signed snapshot of the last good license check, which TryLoad accepts
 * offline for up to 14 days. LicenseDeactivationService finds this machine by fingerprint through
 * the licensing web API and deletes that one record. It then writes the deactivation receipt
 * before removing the key and cache. The key and cache readers check IsDeactivated first, so the
 * marker overrides whatever is still on disk.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using Newtonsoft.Json;
using System.Threading;

namespace FileToolsLocal.Core
{
	/// <summary>
	/// Record of the last successful online check. Save serializes it to JSON and protects it
	/// before writing, and TryLoad checks every field against the caller's key and fingerprint
	/// before trusting it.
	/// </summary>
	public sealed class CachedLicenseSnapshot
	{
		public string LicenseKey { get; set; } = "";
		public string MachineFingerprint { get; set; } = "";
		public int MaxTasks { get; set; }
		public bool LastLicenseValid { get; set; }
		public DateTime LastLicenseCheckUtc { get; set; }
		public DateTime ExpiresAtUtc { get; set; }
	}

	public static class LicenseCache
	{
		/// <summary>
		/// Offline window measured from LastLicenseCheckUtc. A snapshot saved at day 0 loads until
		/// just before day 14.
		/// </summary>
		public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(14);

		/// <summary>
		/// Tolerates a check time this far ahead of the local clock. A check stamped 5 hours in the
		/// future passes, but one stamped 7 hours ahead is rejected.
		/// </summary>
		private static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(6);

		/// <summary>
		/// Best-effort: any failure is swallowed, leaving whatever cache was there. Negative
		/// maxTasks is stored as 0, so -3 becomes 0.
		/// </summary>
		public static void Save(string licenseKey, string machineFingerprint, int maxTasks)
		{
			if (LicenseStorage.IsDeactivated ||
			    string.IsNullOrWhiteSpace(licenseKey) ||
			    string.IsNullOrWhiteSpace(machineFingerprint))
			{
				return;
			}

			try
			{
				DateTime nowUtc = DateTime.UtcNow;
				CachedLicenseSnapshot snapshot = new CachedLicenseSnapshot
				{
					LicenseKey = licenseKey,
					MachineFingerprint = machineFingerprint,
					MaxTasks = Math.Max(0, maxTasks),
					LastLicenseValid = true,
					LastLicenseCheckUtc = nowUtc,
					ExpiresAtUtc = nowUtc.Add(OfflineGracePeriod)
				};

				// Purpose ties both the protection and the HMAC key to this license key and
				// fingerprint. A cache written for another key or machine fails to verify.
				string purpose = CachePurpose(licenseKey, machineFingerprint);
				var protectedPayload = ProtectedLocalData.Protect(
					JsonConvert.SerializeObject(snapshot, Formatting.None),
					purpose);
				// The HMAC is computed over exactly the UTF-8 bytes written to CachePath, so
				// TryLoad can verify the file byte for byte before parsing it.
				string payloadJson = JsonConvert.SerializeObject(protectedPayload, Formatting.Indented);
				byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
				string signature = Convert.ToBase64String(ComputeHmac(payload, purpose));

				AppLicensePaths.EnsureAll();
				// Payload and signature are separate files. If only one write succeeds, the pair
				// no longer matches and TryLoad rejects it.
				ProtectedLocalData.WriteFile(AppLicensePaths.CachePath, payload);
				ProtectedLocalData.WriteFile(AppLicensePaths.CacheSignaturePath,
					Encoding.UTF8.GetBytes(signature));
				ProtectedLocalData.HardenFile(AppLicensePaths.CachePath);
				ProtectedLocalData.HardenFile(AppLicensePaths.CacheSignaturePath);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns true only when the signature, decrypted content, key, fingerprint and time
		/// window all check out. Malformed Base64, JSON or protection errors land in the catch and
		/// return false.
		/// </summary>
		public static bool TryLoad(string licenseKey, string machineFingerprint, out CachedLicenseSnapshot snapshot)
		{
			snapshot = null;
			try
			{
				if (LicenseStorage.IsDeactivated ||
				    string.IsNullOrWhiteSpace(licenseKey) ||
				    string.IsNullOrWhiteSpace(machineFingerprint) ||
				    !File.Exists(AppLicensePaths.CachePath) ||
				    !File.Exists(AppLicensePaths.CacheSignaturePath))
				{
					return false;
				}

				string purpose = CachePurpose(licenseKey, machineFingerprint);
				byte[] payload = File.ReadAllBytes(AppLicensePaths.CachePath);
				string expectedSignature = File.ReadAllText(
					AppLicensePaths.CacheSignaturePath, Encoding.UTF8).Trim();
				byte[] computedSignature = ComputeHmac(payload, purpose);
				byte[] storedSignature = Convert.FromBase64String(expectedSignature);
				// Lengths are checked before the constant-time comparison, so timing reveals
				// nothing about how many bytes matched.
				if (storedSignature.Length != computedSignature.Length ||
				    !CryptographicOperations.FixedTimeEquals(storedSignature, computedSignature))
				{
					return false;
				}

				string payloadJson = Encoding.UTF8.GetString(payload);
				var protectedPayload = JsonConvert.DeserializeObject<ProtectedDataPayload>(payloadJson);
				if (protectedPayload == null)
				{
					return false;
				}
				string decrypted = ProtectedLocalData.Unprotect(protectedPayload, purpose);
				CachedLicenseSnapshot cached = JsonConvert.DeserializeObject<CachedLicenseSnapshot>(decrypted);
				if (cached == null)
				{
					return false;
				}

				// Ordinal match on key and fingerprint, plus a positive last result, guards
				// against a snapshot that verified but belongs to another license.
				if (!string.Equals(cached.LicenseKey, licenseKey, StringComparison.Ordinal) ||
				    !string.Equals(cached.MachineFingerprint, machineFingerprint, StringComparison.Ordinal) ||
				    !cached.LastLicenseValid ||
				    cached.MaxTasks < 0)
				{
					return false;
				}

				// With the check at day 0, the bound is day 14. ExpiresAtUtc may not exceed it,
				// must still be in the future, and now must be before day 14, so a load at day 13
				// succeeds and one at day 14 fails.
				DateTime nowUtc = DateTime.UtcNow;
				DateTime maximumExpiryUtc = cached.LastLicenseCheckUtc.Add(OfflineGracePeriod);
				if (cached.LastLicenseCheckUtc > nowUtc.Add(MaxClockSkew) ||
				    cached.ExpiresAtUtc > maximumExpiryUtc ||
				    cached.ExpiresAtUtc <= nowUtc ||
				    nowUtc >= maximumExpiryUtc)
				{
					return false;
				}
				// Repeats the marker check, so a deactivation written while this load was running
				// still rejects the cache.
				if (LicenseStorage.IsDeactivated)
				{
					return false;
				}

				snapshot = cached;
				return true;
			}
			catch
			{
				snapshot = null;
				return false;
			}
		}

		/// <summary>
		/// Deletes both files quietly. A missing file or a delete error is ignored.
		/// </summary>
		public static void Invalidate()
		{
			TryDelete(AppLicensePaths.CachePath);
			TryDelete(AppLicensePaths.CacheSignaturePath);
		}

		/// <summary>
		/// The derived MAC key is zeroed in finally, whether hashing succeeds or throws.
		/// </summary>
		private static byte[] ComputeHmac(byte[] payload, string purpose)
		{
			byte[] macKey = ProtectedLocalData.DeriveMacKey(purpose);
			try
			{
				using (var hmac = new HMACSHA256(macKey))
				{
					return hmac.ComputeHash(payload);
				}
			}
			finally
			{
				CryptographicOperations.ZeroMemory(macKey);
			}
		}

		/// <summary>
		/// Only the SHA-256 hex of the license key goes into the purpose string, alongside the raw
		/// fingerprint.
		/// </summary>
		private static string CachePurpose(string licenseKey, string machineFingerprint)
		{
			return "license-cache-v2|" + Sha256(licenseKey) + "|" + machineFingerprint;
		}

		private static string Sha256(string value)
		{
			using (var sha256 = System.Security.Cryptography.SHA256.Create())
			{
				byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
				byte[] hash = sha256.ComputeHash(bytes);
				// ToHexString gives 64 uppercase characters. They are lowercased invariantly, so
				// the purpose string does not depend on culture.
				return Convert.ToHexString(hash)
					.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		private static void TryDelete(string path)
		{
			try
			{
				if (File.Exists(path)) File.Delete(path);
			}
			catch
			{
			}
		}
	}

	public sealed class LicenseDeactivationResult
	{
		public bool Success { get; init; }
		public bool MachineReleased { get; init; }
		public bool LocalCleanupComplete { get; init; }
		public string Message { get; init; } = "";
	}

	public sealed class LicenseDeactivationService
	{
		/// <summary>
		/// Shared across instances. Redirects are not followed, so a 3xx reply fails the 200 and
		/// 204/404 status checks instead of being sent on.
		/// </summary>
		private static readonly HttpClient DefaultClient = new(
			new HttpClientHandler { AllowAutoRedirect = false })
		{
			Timeout = TimeSpan.FromSeconds(20)
		};
		/// <summary>
		/// Process-wide gate: only one DeactivateAsync runs at a time across all instances.
		/// </summary>
		private static readonly SemaphoreSlim OperationGate = new(1, 1);

		private readonly HttpClient _http;
		private readonly string _accountId;
		private readonly string _fingerprint;
		private const string RemoteFailure =
			"This machine could not be released. Your saved license was kept. Check your connection and try again.";
		private const string CleanupFailure =
			"The machine binding was released, but local license cleanup is incomplete. Retry Unbind on this machine.";
		private const string DeactivationReceipt = "Machine deactivated\n";

		public LicenseDeactivationService()
			: this(DefaultClient, "YOUR_KEYGEN_ACCOUNT_ID",
			       LicenseValidator.GetMachineFingerprint())
		{
		}

		/// <summary>
		/// Rejects a null client and a blank account or fingerprint up front, since the URLs and
		/// the fingerprint match depend on them.
		/// </summary>
		internal LicenseDeactivationService(HttpClient http, string accountId, string fingerprint)
		{
			_http = http ?? throw new ArgumentNullException(nameof(http));
			if (string.IsNullOrWhiteSpace(accountId))
				throw new ArgumentException("An account is required.", nameof(accountId));
			_accountId = accountId;
			if (string.IsNullOrWhiteSpace(fingerprint))
				throw new ArgumentException("A local machine fingerprint is required.",
					nameof(fingerprint));
			_fingerprint = fingerprint;
		}

		/// <summary>
		/// Holds the gate for the whole release. Flow: GET machines by fingerprint, require at most
		/// one unambiguous match, DELETE it, then clean up locally. Remote failures leave the saved
		/// key in place.
		/// </summary>
		public async Task<LicenseDeactivationResult> DeactivateAsync(
			CancellationToken cancellationToken = default)
		{
			await OperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Already deactivated: a valid receipt means only local cleanup remains, so it
				// reruns without a key comparison.
				if (LicenseStorage.IsDeactivated)
				{
					return HasCompletedDeactivationReceipt()
						? CompleteLocalCleanup(null)
						: new LicenseDeactivationResult
						{
							Message = "The local license state could not be verified. This machine's release has not been confirmed."
						};
				}
				string licenseKey = LicenseStorage.LoadLicenseKey();
				if (string.IsNullOrWhiteSpace(licenseKey))
				{
					return new LicenseDeactivationResult { Message = "No saved license key is available on this machine." };
				}

				// Keep this operation lock across matching, deletion, and local
				// cleanup so a concurrent license refresh cannot interleave.
				using var request = new CancellationTokenSource(TimeSpan.FromSeconds(20));
				// The linked source cancels on the caller's token or after 20 seconds covering
				// both requests, alongside the client's own per-request timeout.
				using var requestToken = CancellationTokenSource.CreateLinkedTokenSource(
					cancellationToken, request.Token);
				string machinesUrl = $"https://api.keygen.sh/v1/accounts/{Uri.EscapeDataString(_accountId)}/machines";
				using var match = Request(HttpMethod.Get,
					$"{machinesUrl}?fingerprint={Uri.EscapeDataString(_fingerprint)}&limit=100",
					licenseKey);
				using var response = await _http.SendAsync(match,
					HttpCompletionOption.ResponseHeadersRead, requestToken.Token).ConfigureAwait(false);
				// Only 200 counts. Redirects, auth errors and server errors all keep the key.
				if (response.StatusCode != HttpStatusCode.OK)
				{
					return new LicenseDeactivationResult { Message = RemoteFailure };
				}

				using var document = await ReadDocumentAsync(response.Content, requestToken.Token)
					.ConfigureAwait(false);
				// More than one record for this fingerprint cannot be released safely, so it is
				// treated as failure.
				if (document.RootElement.ValueKind != JsonValueKind.Object ||
				    !document.RootElement.TryGetProperty("data", out JsonElement data) ||
				    data.ValueKind != JsonValueKind.Array ||
				    data.GetArrayLength() > 1)
				{
					return new LicenseDeactivationResult { Message = RemoteFailure };
				}

				// Page one is the only authorization to mutate. A next link
				// proves another page exists and therefore ownership is ambiguous.
				if (document.RootElement.TryGetProperty("links", out JsonElement links) &&
				    links.ValueKind == JsonValueKind.Object &&
				    links.TryGetProperty("next", out JsonElement next) &&
				    next.ValueKind != JsonValueKind.Null &&
				    (next.ValueKind != JsonValueKind.String ||
				     !string.IsNullOrWhiteSpace(next.GetString())))
				{
					return new LicenseDeactivationResult { Message = RemoteFailure };
				}

				// No record found means the binding is already gone remotely, so only local
				// cleanup runs.
				if (data.GetArrayLength() == 0)
				{
					return CompleteLocalCleanup(licenseKey);
				}

				// The single record must be a machines object with a safe id and a fingerprint
				// that matches ours exactly before any delete is sent.
				JsonElement machine = data[0];
				if (machine.ValueKind != JsonValueKind.Object ||
				    !machine.TryGetProperty("type", out JsonElement type) ||
				    type.ValueKind != JsonValueKind.String ||
				    type.GetString() != "machines" ||
				    !machine.TryGetProperty("id", out JsonElement idElement) ||
				    idElement.ValueKind != JsonValueKind.String ||
				    !SafeMachineId(idElement.GetString()) ||
				    !machine.TryGetProperty("attributes", out JsonElement attributes) ||
				    attributes.ValueKind != JsonValueKind.Object ||
				    !attributes.TryGetProperty("fingerprint", out JsonElement fingerprint) ||
				    fingerprint.ValueKind != JsonValueKind.String ||
				    !string.Equals(fingerprint.GetString(), _fingerprint, StringComparison.Ordinal))
				{
					return new LicenseDeactivationResult { Message = RemoteFailure };
				}

				using var deleteMessage = Request(HttpMethod.Delete,
					$"{machinesUrl}/{Uri.EscapeDataString(idElement.GetString()!)}", licenseKey);
				using var deleteResponse = await _http.SendAsync(deleteMessage,
					HttpCompletionOption.ResponseHeadersRead, requestToken.Token).ConfigureAwait(false);
				// 404 is accepted as already released. Any other status keeps the key.
				if (deleteResponse.StatusCode != HttpStatusCode.NoContent &&
				    deleteResponse.StatusCode != HttpStatusCode.NotFound)
				{
					return new LicenseDeactivationResult { Message = RemoteFailure };
				}

				return CompleteLocalCleanup(licenseKey);
			}
			catch (OperationCanceledException)
			{
				// Also catches HttpClient timeouts, which surface as TaskCanceledException.
				return new LicenseDeactivationResult
				{
					Message = "Unbind was cancelled or timed out. Your saved license was kept; you can retry."
				};
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				// Any other failure, including an oversized or malformed response, keeps the key.
				// OutOfMemoryException still propagates.
				return new LicenseDeactivationResult { Message = RemoteFailure };
			}
			finally
			{
				OperationGate.Release();
			}
		}

		private static HttpRequestMessage Request(HttpMethod method, string uri, string key)
		{
			var message = new HttpRequestMessage(method, uri);
			message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
				"License", key);
			message.Headers.Accept.Add(
				new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
					"application/vnd.api+json"));
			return message;
		}

		/// <summary>
		/// Allows 1 to 200 ASCII letters, digits, '-' or '_'. For example "ab-12_C" passes, while
		/// "a/b" or a 201-character id fails.
		/// </summary>
		private static bool SafeMachineId(string? id)
		{
			return !string.IsNullOrWhiteSpace(id) && id.Length <= 200 &&
			       id.All(character => char.IsAsciiLetterOrDigit(character) ||
			                           character is '-' or '_');
		}

		/// <summary>
		/// The receipt counts only if it is exactly the 20-byte text, newline included. The length
		/// check avoids reading a large file, and any I/O error reads as no receipt.
		/// </summary>
		private static bool HasCompletedDeactivationReceipt()
		{
			try
			{
				var receipt = new FileInfo(AppLicensePaths.DeactivatedPath);
				return receipt.Exists &&
				       receipt.Length == Encoding.UTF8.GetByteCount(DeactivationReceipt) &&
				       File.ReadAllText(receipt.FullName, Encoding.UTF8) == DeactivationReceipt;
			}
			catch
			{
				return false;
			}
		}

		private static async Task<JsonDocument> ReadDocumentAsync(
			HttpContent content, CancellationToken token)
		{
			// Declared lengths over 1 MiB are refused before reading. Undeclared lengths are
			// enforced by the loop below.
			if (content.Headers.ContentLength > 1_048_576)
			{
				throw new InvalidDataException("Machine response is too large.");
			}

			await using Stream stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
			using var buffer = new MemoryStream();
			var chunk = new byte[8192];
			int read;
			while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) != 0)
			{
				// Counts bytes as they arrive, so a body of exactly 1,048,576 bytes is accepted
				// and one more byte throws.
				if (buffer.Length + read > 1_048_576)
				{
					throw new InvalidDataException("Machine response is too large.");
				}
				buffer.Write(chunk, 0, read);
			}
			// Depth is capped at 16 so deeply nested replies fail to parse.
			return JsonDocument.Parse(buffer.ToArray(),
				new JsonDocumentOptions { MaxDepth = 16 });
		}

		/// <summary>
		/// Runs under MutationLock so a key save cannot interleave. A null expectedKey skips the
		/// same-key check, which is used when resuming from a receipt.
		/// </summary>
		private static LicenseDeactivationResult CompleteLocalCleanup(string? expectedKey)
		{
			lock (LicenseStorage.MutationLock)
			{
				// A concurrent license change during remote release must not be
				// destroyed. Only remove local state for the key being released.
				if (!LicenseStorage.IsDeactivated &&
				    expectedKey is not null &&
				    !string.Equals(LicenseStorage.LoadLicenseKey(), expectedKey, StringComparison.Ordinal))
				{
					return new LicenseDeactivationResult
					{
						MachineReleased = true,
						Message = "The previous binding was released, but the saved license changed. The new saved license was kept."
					};
				}

				try
				{
					// Establish the offline tombstone before destroying prior
					// authorization state. If the key or cache removal below is
					// interrupted, validator still honors this receipt first.
					AppLicensePaths.EnsureAll();
					ProtectedLocalData.WriteFile(
						AppLicensePaths.DeactivatedPath,
						Encoding.UTF8.GetBytes(DeactivationReceipt));
					ProtectedLocalData.HardenFile(AppLicensePaths.DeactivatedPath);
				}
				catch
				{
					// The receipt could not be written, so the key and cache are left alone and
					// only the in-memory session state is reset.
					LicenseValidator.ResetSessionState();
					return new LicenseDeactivationResult
					{
						MachineReleased = true,
						Message = CleanupFailure
					};
				}

				// DeleteLicenseKey swallows its own errors, so success is judged afterwards by
				// checking that none of the three paths exists as a file or directory.
				LicenseStorage.DeleteLicenseKey();
				bool complete = new[]
				{
					AppLicensePaths.LicensePath,
					AppLicensePaths.CachePath,
					AppLicensePaths.CacheSignaturePath
				}.All(path => !File.Exists(path) && !Directory.Exists(path));
				return new LicenseDeactivationResult
				{
					Success = complete,
					MachineReleased = true,
					LocalCleanupComplete = complete,
					Message = complete
						? "This machine is unbound. Activate a license to use Central Brain again."
						: CleanupFailure
				};
			}
		}
	}

	public static class LicenseStorage
	{
		internal static readonly object MutationLock = new();

		/// <summary>
		/// A directory at the marker path also counts as deactivated.
		/// </summary>
		public static bool IsDeactivated =>
			File.Exists(AppLicensePaths.DeactivatedPath) ||
			Directory.Exists(AppLicensePaths.DeactivatedPath);

		/// <summary>
		/// Trims the key before protecting it. The marker is removed only after the new key is
		/// written, so activation clears a previous deactivation.
		/// </summary>
		public static void SaveLicenseKey(string licenseKey)
		{
			if (string.IsNullOrWhiteSpace(licenseKey))
				throw new ArgumentException("License key cannot be empty.", nameof(licenseKey));
			lock (MutationLock)
			{
				AppLicensePaths.EnsureAll();
				ProtectedDataPayload protectedKey = ProtectedLocalData.Protect(
					licenseKey.Trim(), "license-key-v1");
				byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(protectedKey, Formatting.Indented));
				ProtectedLocalData.WriteFile(AppLicensePaths.LicensePath, payload);
				ProtectedLocalData.HardenFile(AppLicensePaths.LicensePath);
				File.Delete(AppLicensePaths.DeactivatedPath);
			}
		}

		/// <summary>
		/// Returns "" when deactivated, when the file is missing, or on any read or unprotect
		/// failure. Callers treat blank as no key.
		/// </summary>
		public static string LoadLicenseKey()
		{
			try
			{
				if (IsDeactivated || !File.Exists(AppLicensePaths.LicensePath)) return "";
				var protectedKey = JsonConvert.DeserializeObject<ProtectedDataPayload>(
					File.ReadAllText(AppLicensePaths.LicensePath, Encoding.UTF8));
				return protectedKey == null
					? ""
					: ProtectedLocalData.Unprotect(protectedKey, "license-key-v1").Trim();
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// C# locks are re-entrant, so CompleteLocalCleanup can call this while already holding
		/// MutationLock.
		/// </summary>
		public static void DeleteLicenseKey()
		{
			lock (MutationLock)
			{
				TryDelete(AppLicensePaths.LicensePath);
				LicenseCache.Invalidate();

				// Validator instances may outlive this static call. Reset its
				// process-wide snapshot within the same mutation boundary.
				LicenseValidator.ResetSessionState();
			}
		}

		private static void TryDelete(string path)
		{
			try { if (File.Exists(path)) File.Delete(path); }
			catch { }
		}
	}

	/// <summary>
	/// Serialized with Newtonsoft as the on-disk JSON for the license key file and the cache
	/// payload.
	/// </summary>
	internal sealed class ProtectedDataPayload
	{
		public string Salt { get; set; } = "";
		public string Nonce { get; set; } = "";
		public string Tag { get; set; } = "";
		public string CipherText { get; set; } = "";
	}
}
