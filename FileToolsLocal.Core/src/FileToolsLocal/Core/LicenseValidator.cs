/*
 * Decides whether a license key is usable and how many tasks it allows by posting the key to
 * Keygen's validate-key endpoint. It falls back to a local snapshot held by LicenseCache, keyed by
 * the license key and machine fingerprint, only when the service cannot be reached. The Keygen
 * account id and product token are fetched at run time through SecretsApiClient and kept in static
 * fields until their TTL ends, with SecretsLock serializing the fetches. All state is static and
 * shared: the validation paths write MaxAllowedTasks, IsUsingOfflineCache, LastServiceError and
 * the secrets fields, and a definitive negative answer clears them through ResetSessionState.
 * Activation validates the key, refreshes its details, registers the machine, and only then
 * persists the key and snapshot through CommitMachineActivation.
 */
namespace FileToolsLocal.Core;
using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

public static class LicenseValidator
    {
        /// <summary>
        /// GetStatusAsync uses this account id whenever no fetched id is loaded, that is before the
        /// first secrets fetch or after ResetSessionState.
        /// </summary>
        internal const string FallbackAccountId = "YOUR_KEYGEN_ACCOUNT_ID";
        /// <summary>
        /// Set true only by TryUseOfflineCache. It goes back to false after a successful online
        /// validation or a reset.
        /// </summary>
        public static bool IsUsingOfflineCache { get; private set; }
        /// <summary>
        /// One shared client carries every Keygen request. Its 15 second timeout caps each call
        /// even when the caller's token never cancels.
        /// </summary>
        private static readonly HttpClient KeygenHttp = CreateKeygenHttpClient();
        /// <summary>
        /// Guards the secrets fields while they are fetched. Both fetch paths recheck the cache
        /// after acquiring the lock, so concurrent callers trigger at most one fetch per expiry.
        /// </summary>
        private static readonly SemaphoreSlim SecretsLock = new(1, 1);
        private static string _keygenAccountId = "";
        private static string _productToken = "";
        /// <summary>
        /// The key the cached secrets were fetched for. A different key never reuses them.
        /// </summary>
        private static string _licensedSecretsKey = "";
        private static LicensedSecretsResponse? _licensedSecrets;
        /// <summary>
        /// DateTime.MinValue means no secrets are loaded, so every freshness check fails.
        /// </summary>
        private static DateTime _licensedSecretsExpiresAtUtc = DateTime.MinValue;

        /// <summary>
        /// -1 marks the count as unknown. ApplyMaxTasks and TryUseOfflineCache clamp stored values
        /// to 0 or more, so -1 appears only initially and after ResetSessionState.
        /// </summary>
        public static int MaxAllowedTasks { get; private set; } = -1;
        /// <summary>
        /// Text of the last transport or HTTP failure, or an activation that was not confirmed. It
        /// is cleared on a valid answer.
        /// </summary>
        public static string LastServiceError { get; private set; } = "";

        /// <summary>
        /// Answers from memory once the count is known, and otherwise checks the stored key online
        /// with the offline snapshot as fallback. On success the returned value is MaxAllowedTasks
        /// as just set by ApplyMaxTasks.
        /// </summary>
        public static async Task<int> GetMaxTasksAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Because only -1 means unknown, a known count of 0 also returns here without any
            // network call.
            if (MaxAllowedTasks >= 0)
            {
                return MaxAllowedTasks;
            }

            var savedKey = LicenseStorage.LoadLicenseKey();
            if (string.IsNullOrWhiteSpace(savedKey))
            {
                // No stored key means no tasks, and no shared state is touched.
                return 0;
            }

            var result = await RefreshLicenseDetailsAsync(savedKey, cancellationToken).ConfigureAwait(false);
            if (result.Success)
            {
                // Saves a fresh snapshot so a later outage can fall back to this count.
                RecordOnlineValidation(savedKey);
                return result.MaxTasks;
            }

            // Only an outage may use the snapshot. NotFound, Expired, Suspended and Revoked are
            // definitive answers.
            if (result.Status == LicenseStatus.ServiceUnavailable)
            {
                if (TryUseOfflineCache(savedKey, out var localSnapshot))
                {
                    return localSnapshot.MaxTasks;
                }
            }
            else
            {
                // Clears session state and the cache, which resets MaxAllowedTasks to -1.
                OnDefinitiveNegative();
            }

            // On both failure paths MaxAllowedTasks is normally still -1 here, so Math.Max turns
            // it into 0 tasks.
            return Math.Max(0, MaxAllowedTasks);
        }

        /// <summary>
        /// Checks a key without fetching secrets and without writing the offline snapshot. The
        /// explicit key is trimmed, and the stored key is used when none is given.
        /// </summary>
        public static async Task<LicenseStatus> GetStatusAsync(string? key = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var licenseKey = string.IsNullOrWhiteSpace(key) ? LicenseStorage.LoadLicenseKey() : key.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseStatus.NotFound;
            }

            var accountId = !string.IsNullOrWhiteSpace(_keygenAccountId) ? _keygenAccountId : FallbackAccountId;
            try
            {
                var (statusCode, isSuccess, jsonBody) = await ValidateKeygenKeyAsync(accountId, licenseKey, cancellationToken).ConfigureAwait(false);
                // HTTP 404 and 422 count as an unknown key before the body is read, so these codes
                // are never treated as an outage.
                if (statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.UnprocessableEntity)
                {
                    return LicenseStatus.NotFound;
                }

                // Any other non-2xx status or an empty body becomes ServiceUnavailable, which lets
                // callers try the offline snapshot.
                if (!isSuccess || string.IsNullOrWhiteSpace(jsonBody))
                {
                    LastServiceError = DescribeHttpFailure(statusCode, jsonBody);
                    return LicenseStatus.ServiceUnavailable;
                }

                // Malformed JSON makes ParseStatusFromResponse throw, and the catch below reports
                // that as ServiceUnavailable.
                var status = ParseStatusFromResponse(jsonBody);
                if (status == LicenseStatus.Valid)
                {
                    // Only a valid answer updates the task count. Other statuses leave the
                    // previous value in place.
                    ApplyMaxTasks(jsonBody);
                    LastServiceError = "";
                }

                return status;
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation and the HttpClient timeout, is reported
                // as ServiceUnavailable rather than rethrown.
                LastServiceError = DescribeError(ex);
                return LicenseStatus.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Validates online when possible. If the license service is unavailable, falls back
        /// to an encrypted offline cache that is scoped to this device.
        /// </summary>
        public static async Task<LicenseCheckResult> GetStatusWithOfflineFallbackAsync(string? key = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var licenseKey = string.IsNullOrWhiteSpace(key) ? LicenseStorage.LoadLicenseKey() : key.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LicenseCheckResult { Status = LicenseStatus.NotFound, MaxTasks = 0 };
            }

            var onlineStatus = await GetStatusAsync(licenseKey, cancellationToken).ConfigureAwait(false);
            if (onlineStatus == LicenseStatus.Valid)
            {
                // Records the snapshot only when the checked key is the stored key, so checking
                // another key never overwrites it. For example, an argument of " ABC " is trimmed
                // to "ABC" and recorded only if "ABC" is stored.
                if (string.IsNullOrWhiteSpace(key) || string.Equals(licenseKey, LicenseStorage.LoadLicenseKey(), StringComparison.Ordinal))
                {
                    RecordOnlineValidation(licenseKey);
                }

                return new LicenseCheckResult
                {
                    Status = LicenseStatus.Valid,
                    UsedOfflineCache = false,
                    LastVerifiedUtc = DateTime.UtcNow,
                    MaxTasks = Math.Max(0, MaxAllowedTasks),
                };
            }

            // A definitive answer clears state and the cached snapshot before returning, so a
            // later outage cannot revive an old snapshot.
            if (onlineStatus != LicenseStatus.ServiceUnavailable)
            {
                OnDefinitiveNegative();
                return new LicenseCheckResult { Status = onlineStatus, MaxTasks = 0 };
            }

            // Reached only on ServiceUnavailable.
            if (TryUseOfflineCache(licenseKey, out var snapshot))
            {
                return new LicenseCheckResult
                {
                    Status = LicenseStatus.Valid,
                    UsedOfflineCache = true,
                    LastVerifiedUtc = snapshot.LastLicenseCheckUtc,
                    MaxTasks = snapshot.MaxTasks,
                };
            }

            return new LicenseCheckResult { Status = LicenseStatus.ServiceUnavailable, MaxTasks = 0 };
        }

        /// <summary>
        /// Reports the stored key's state as a LocalLicenseStatus whose Source is "online",
        /// "offline-cache" or "none". The whole body sits inside a try, so it returns a result
        /// instead of throwing.
        /// </summary>
        public static async Task<LocalLicenseStatus> GetHeadlessLicenseStatusAsync(TimeSpan onlineTimeout, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
            var licenseKey = LicenseStorage.LoadLicenseKey();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LocalLicenseStatus
                {
                    Licensed = false,
                    Source = "none",
                    Message = "Activate LorraNor Central Brain in the desktop app to use this connector."
                };
            }

            // The linked source cancels when the caller does or when onlineTimeout passes. A zero
            // or negative timeout adds no limit beyond the HttpClient's 15 seconds. Because
            // GetStatusAsync turns cancellation into ServiceUnavailable, hitting this timeout
            // leads to the offline snapshot rather than an error.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (onlineTimeout > TimeSpan.Zero)
            {
                timeout.CancelAfter(onlineTimeout);
            }

            var result = await GetStatusWithOfflineFallbackAsync(licenseKey, timeout.Token).ConfigureAwait(false);
            if (result.IsValid && !result.UsedOfflineCache)
            {
                return new LocalLicenseStatus
                {
                    Licensed = true,
                    Source = "online",
                    Message = StatusMessage(LicenseStatus.Valid)
                };
            }

            // This point is reached only when validity came from the offline snapshot.
            if (result.IsValid)
            {
                return new LocalLicenseStatus
                {
                    Licensed = true,
                    Source = "offline-cache",
                    Message = $"License verified {DescribeAge(result.LastVerifiedUtc)} ago (offline cache)."
                };
            }

            // Outage with no usable snapshot.
            if (result.Status == LicenseStatus.ServiceUnavailable)
            {
                return new LocalLicenseStatus
                {
                    Licensed = false,
                    Source = "none",
                    Message = "Central Brain could not verify your license (offline and no recent verification). Open the desktop app once while online."
                };
            }

            // Definitive negative answers use the matching status message.
            return new LocalLicenseStatus
            {
                Licensed = false,
                Source = "none",
                Message = StatusMessage(result.Status)
            };
            }
            catch (Exception ex)
            {
                // Any unexpected failure is reported as unlicensed, with the same text as an
                // outage.
                LastServiceError = DescribeError(ex);
                return new LocalLicenseStatus
                {
                    Licensed = false,
                    Source = "none",
                    Message = "Central Brain could not verify your license (offline and no recent verification). Open the desktop app once while online."
                };
            }
        }

        /// <summary>
        /// Formats the time since verification in whole units rounded down. For example, 90 minutes
        /// gives "1 hour", 25.5 hours gives "1 day" and 50 hours gives "2 days".
        /// </summary>
        private static string DescribeAge(DateTime verifiedUtc)
        {
            var age = DateTime.UtcNow - verifiedUtc;
            // A timestamp in the future, such as one caused by clock skew, clamps to zero and
            // reads "less than an hour".
            if (age < TimeSpan.Zero)
            {
                age = TimeSpan.Zero;
            }

            if (age.TotalHours < 1)
            {
                return "less than an hour";
            }

            if (age.TotalDays < 1)
            {
                var hours = (int)Math.Floor(age.TotalHours);
                return hours + (hours == 1 ? " hour" : " hours");
            }

            var days = (int)Math.Floor(age.TotalDays);
            return days + (days == 1 ? " day" : " days");
        }

        public static async Task<LicenseActivationResult> ActivateLicenseKeyAsync(string key, System.Threading.CancellationToken cancellationToken = default)
        {
            // A null key becomes empty and takes the branch below.
            var licenseKey = key?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Status = LicenseStatus.NotFound,
                    Reason = InactiveReason.TransportAuth,
                    Message = "Enter a license key to activate Central Brain."
                };
            }

            // This first check uses whatever account id is loaded, or the fallback. It stops
            // activation early on a definitive or failed answer.
            var status = await GetStatusAsync(licenseKey, cancellationToken).ConfigureAwait(false);
            if (status != LicenseStatus.Valid)
            {
                return BuildResult(status, 0);
            }

            // Fetches secrets if needed, validates again with the fetched account id, and sets
            // MaxAllowedTasks.
            var result = await RefreshLicenseDetailsAsync(licenseKey, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                return result;
            }

            try
            {
                var fingerprint = GetMachineFingerprint();
                // Validates a third time to read the license id from data.id. Secrets are already
                // fresh at this point.
                var licenseId = await GetLicenseIdAsync(licenseKey, cancellationToken).ConfigureAwait(false);
                // Short-circuits the registration request when no license id was found, leaving
                // registered false.
                var registered = !string.IsNullOrWhiteSpace(licenseId)
                    && await RegisterMachineAsync(licenseId, fingerprint, cancellationToken, licenseKey).ConfigureAwait(false);

                // Nothing is persisted unless registration succeeded, so a failed activation
                // leaves the previously stored key and snapshot untouched.
                if (!CommitMachineActivation(licenseKey, licenseId, registered))
                {
                    LastServiceError = "Machine activation was not confirmed.";
                    return BuildResult(LicenseStatus.ServiceUnavailable, 0);
                }

                // The refresh result carries the task count from the validated answer.
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the license id lookup or machine registration, such as timeouts,
                // end here as ServiceUnavailable.
                LastServiceError = DescribeError(ex);
                return BuildResult(LicenseStatus.ServiceUnavailable, 0);
            }
        }

        /// <summary>
        /// Persists the stored license key and local verification state only after Keygen
        /// has confirmed the machine registration. Existing machine registrations return
        /// HTTP 409 and are intentionally treated as idempotent success.
        /// </summary>
        internal static bool CommitMachineActivation(string licenseKey, string? licenseId, bool registered)
        {
            // Any missing input returns false before anything is written.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(licenseId) || !registered)
            {
                return false;
            }

            // The lock is held across both writes, so other code taking the same lock never sees
            // the new key without its snapshot. The snapshot uses the MaxAllowedTasks set by the
            // preceding refresh.
            lock (LicenseStorage.MutationLock)
            {
                LicenseStorage.SaveLicenseKey(licenseKey);
                RecordOnlineValidation(licenseKey);
                return true;
            }
        }

        /// <summary>
        /// Public entry point that returns the cached secrets or fetches them with the stored key.
        /// Each failure surfaces as an InvalidOperationException with a user-facing message.
        /// </summary>
        public static async Task<LicensedSecretsResponse> GetLicensedSecretsAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            var licenseKey = LicenseStorage.LoadLicenseKey();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new InvalidOperationException("Activate Central Brain before using the built-in LorraNor Cloud embedding provider.");
            }

            await SecretsLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Reuse requires at least two more minutes of validity, which is stricter than
                // HasFreshSecretsForKey. For example, secrets expiring in 90 seconds are refetched
                // here but still reused by EnsureKeygenSecretsAsync.
                if (_licensedSecrets is not null
                    && string.Equals(_licensedSecretsKey, licenseKey, StringComparison.Ordinal)
                    && _licensedSecretsExpiresAtUtc > DateTime.UtcNow.AddMinutes(2))
                {
                    return _licensedSecrets;
                }

                var fingerprint = GetMachineFingerprint();
                // Uses the Try variants so failures become result flags, which are turned into
                // messages below.
                var token = await SecretsApiClient.TryGetDeviceTokenAsync(licenseKey, fingerprint).ConfigureAwait(false);
                if (!token.Success)
                {
                    throw new InvalidOperationException("Central Brain could not authorize this device. Recheck the license key and network connection.");
                }

                var secrets = await SecretsApiClient.TryGetSecretsAsync(token.Token).ConfigureAwait(false);
                if (!secrets.Success || secrets.Result is null)
                {
                    throw new InvalidOperationException("Central Brain could not load licensed service settings.");
                }

                // ApplySecrets throws if the account id or token is missing, and the lock is still
                // released by the finally block.
                ApplySecrets(secrets.Result, licenseKey);
                return _licensedSecrets;
            }
            finally
            {
                SecretsLock.Release();
            }
        }

        /// <summary>
        /// Builds a 64-character lowercase hex SHA-256 of the machine name, user name, OS
        /// description, OS and process architectures, and sorted MAC addresses, joined with "|".
        /// Changing any of these changes the value passed to LicenseCache, the device-token request
        /// and machine registration.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            try
            {
                // Skips loopback, tunnel and address-less interfaces. Sorting makes the result
                // independent of the order in which interfaces are enumerated.
                var networkValues = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                   && item.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                   && item.GetPhysicalAddress().GetAddressBytes().Length > 0)
                    .Select(item => item.GetPhysicalAddress().ToString())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase);

                var source = string.Join(
                    "|",
                    Environment.MachineName,
                    Environment.UserName,
                    System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
                    System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                    string.Join(",", networkValues));

                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
                return Convert.ToHexString(hash).ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                // If anything above throws, the hash covers only the machine and user names plus a
                // fixed suffix. That differs from the normal value, so one machine yields
                // different fingerprints depending on whether enumeration succeeded.
                var fallbackSource = Environment.MachineName + "|" + Environment.UserName + "|LorraNor Central Brain";
                var fallback = SHA256.HashData(Encoding.UTF8.GetBytes(fallbackSource));
                return Convert.ToHexString(fallback).ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns the Keygen license id for a key, or "" on a non-2xx answer, an empty body or
        /// unparsable JSON. Any 2xx body with data.id yields an id whatever meta.valid says. A
        /// failed secrets fetch throws instead.
        /// </summary>
        public static async Task<string> GetLicenseIdAsync(string key, System.Threading.CancellationToken cancellationToken = default)
        {
            await EnsureKeygenSecretsAsync(key, cancellationToken).ConfigureAwait(false);

            var (_, success, resp) = await ValidateKeygenKeyAsync(_keygenAccountId, key, cancellationToken).ConfigureAwait(false);
            if (!success || string.IsNullOrWhiteSpace(resp))
            {
                return "";
            }

            try
            {
                return JObject.Parse(resp)["data"]?["id"]?.Value<string>() ?? "";
            }
            catch
            {
                return "";
            }
        }

        public static async Task<bool> RegisterMachineAsync(string licenseId, string fingerprint, System.Threading.CancellationToken cancellationToken = default, string? licenseKey = null)
        {
            // When licenseKey is null the stored key is used to fetch secrets.
            await EnsureKeygenSecretsAsync(licenseKey, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(_productToken) || string.IsNullOrWhiteSpace(_keygenAccountId))
            {
                return false;
            }

            // JSON:API body that links a machine resource with this fingerprint to the license id.
            var body = new
            {
                data = new
                {
                    type = "machines",
                    attributes = new { fingerprint },
                    relationships = new
                    {
                        license = new
                        {
                            data = new
                            {
                                type = "licenses",
                                id = licenseId
                            }
                        }
                    }
                }
            };

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"https://api.keygen.sh/v1/accounts/{_keygenAccountId}/machines");
            // Registration is authorized with the product token from the fetched secrets. The
            // validate-key request sends no token.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _productToken);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
            request.Content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/vnd.api+json");

            using var response = await KeygenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A 409 means the machine is already registered and counts as success. Network
            // exceptions propagate to the caller.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Conflict;
        }

        /// <summary>
        /// Works like GetStatusAsync but ensures fresh secrets first and validates against the
        /// fetched account id. It returns an activation result and converts any exception,
        /// including a failed secrets fetch, into ServiceUnavailable.
        /// </summary>
        private static async Task<LicenseActivationResult> RefreshLicenseDetailsAsync(string licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                await EnsureKeygenSecretsAsync(licenseKey, cancellationToken).ConfigureAwait(false);
                var (statusCode, isSuccess, jsonBody) = await ValidateKeygenKeyAsync(_keygenAccountId, licenseKey, cancellationToken).ConfigureAwait(false);
                if (statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.UnprocessableEntity)
                {
                    return BuildResult(LicenseStatus.NotFound, 0);
                }

                if (!isSuccess || string.IsNullOrWhiteSpace(jsonBody))
                {
                    LastServiceError = DescribeHttpFailure(statusCode, jsonBody);
                    return BuildResult(LicenseStatus.ServiceUnavailable, 0);
                }

                var status = ParseStatusFromResponse(jsonBody);
                if (status == LicenseStatus.Valid)
                {
                    ApplyMaxTasks(jsonBody);
                }

                if (status == LicenseStatus.Valid)
                {
                    LastServiceError = "";
                }

                // After a valid answer this is at least 0. For other statuses it carries whatever
                // count was already held, possibly -1.
                return BuildResult(status, MaxAllowedTasks);
            }
            catch (Exception ex)
            {
                LastServiceError = DescribeError(ex);
                return BuildResult(LicenseStatus.ServiceUnavailable, 0);
            }
        }

        /// <summary>
        /// A valid license without metadata.maxTasks gets ParseMaxTasks' -1, which is clamped to 0
        /// tasks.
        /// </summary>
        private static void ApplyMaxTasks(string responseBody)
        {
            var maxTasks = ParseMaxTasks(responseBody);
            MaxAllowedTasks = Math.Max(0, maxTasks);
        }

        /// <summary>
        /// Must run after ApplyMaxTasks so the snapshot stores the current count. It also deletes
        /// the plaintext files that CleanupLegacyPlaintextCache targets.
        /// </summary>
        private static void RecordOnlineValidation(string licenseKey)
        {
            IsUsingOfflineCache = false;
            LastServiceError = "";
            LicenseCache.Save(licenseKey, GetMachineFingerprint(), MaxAllowedTasks);
            CleanupLegacyPlaintextCache();
        }

        /// <summary>
        /// When the load fails, shared state is left unchanged. When it succeeds, the snapshot's
        /// count becomes the session count, clamped to at least 0.
        /// </summary>
        private static bool TryUseOfflineCache(string licenseKey, out CachedLicenseSnapshot snapshot)
        {
            if (!LicenseCache.TryLoad(licenseKey, GetMachineFingerprint(), out snapshot))
            {
                return false;
            }

            MaxAllowedTasks = Math.Max(0, snapshot.MaxTasks);
            IsUsingOfflineCache = true;
            return true;
        }

        /// <summary>
        /// Used only after an answer that is neither valid nor an outage.
        /// </summary>
        private static void OnDefinitiveNegative()
        {
            ResetSessionState();
            LicenseCache.Invalidate();
        }

        /// <summary>
        /// Clearing the account id and token forces the next Keygen call to refetch secrets. Until
        /// then, GetStatusAsync uses FallbackAccountId.
        /// </summary>
        internal static void ResetSessionState()
        {
            LastServiceError = "";
            IsUsingOfflineCache = false;
            MaxAllowedTasks = -1;
            _licensedSecrets = null;
            _licensedSecretsKey = "";
            _licensedSecretsExpiresAtUtc = DateTime.MinValue;
            _keygenAccountId = "";
            _productToken = "";
        }

        /// <summary>
        /// Includes one level of inner exception, for example "HttpRequestException: ...
        /// (SocketException: ...)".
        /// </summary>
        private static string DescribeError(Exception? ex)
        {
            if (ex is null)
            {
                return "";
            }

            var message = ex.GetType().Name + ": " + ex.Message;
            if (ex.InnerException is not null)
            {
                message += " (" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message + ")";
            }

            return message;
        }

        /// <summary>
        /// Only the status, never the body text, goes into the message. For example, an empty 503
        /// gives "Keygen validate-key returned HTTP 503 ServiceUnavailable with an empty body".
        /// </summary>
        private static string DescribeHttpFailure(HttpStatusCode statusCode, string? body)
        {
            if (!string.IsNullOrWhiteSpace(body))
            {
                return "Keygen validate-key returned HTTP " + (int)statusCode + " " + statusCode;
            }

            return "Keygen validate-key returned HTTP " + (int)statusCode + " " + statusCode + " with an empty body";
        }

        /// <summary>
        /// Checks freshness without the lock as a fast path and throws when neither the argument
        /// nor storage supplies a key.
        /// </summary>
        private static async Task EnsureKeygenSecretsAsync(string? licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            var key = string.IsNullOrWhiteSpace(licenseKey) ? LicenseStorage.LoadLicenseKey() : licenseKey.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new InvalidOperationException("No license key found. Please activate Central Brain.");
            }

            if (HasFreshSecretsForKey(key))
            {
                return;
            }

            await GetLicensedSecretsForKeyAsync(key, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the throwing Get variants of SecretsApiClient, so failures propagate to callers
        /// that catch them.
        /// </summary>
        private static async Task GetLicensedSecretsForKeyAsync(string licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            await SecretsLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another caller may have filled the cache while this one waited on the lock.
                if (HasFreshSecretsForKey(licenseKey))
                {
                    return;
                }

                var fingerprint = GetMachineFingerprint();
                var token = await SecretsApiClient.GetDeviceTokenAsync(licenseKey, fingerprint).ConfigureAwait(false);
                var secrets = await SecretsApiClient.GetSecretsAsync(token).ConfigureAwait(false);
                ApplySecrets(secrets, licenseKey);
            }
            finally
            {
                SecretsLock.Release();
            }
        }

        /// <summary>
        /// Secrets are fresh only when they belong to this exact key, are not yet expired, and both
        /// Keygen values are present.
        /// </summary>
        private static bool HasFreshSecretsForKey(string licenseKey)
        {
            return string.Equals(_licensedSecretsKey, licenseKey, StringComparison.Ordinal)
                   && _licensedSecretsExpiresAtUtc > DateTime.UtcNow
                   && !string.IsNullOrWhiteSpace(_keygenAccountId)
                   && !string.IsNullOrWhiteSpace(_productToken);
        }

        private static void ApplySecrets(LicensedSecretsResponse secrets, string licenseKey)
        {
            // Validated before any field is assigned, so a bad response leaves the previous
            // secrets in place.
            if (secrets is null || string.IsNullOrWhiteSpace(secrets.KeygenAccountId) || string.IsNullOrWhiteSpace(secrets.ProductToken))
            {
                throw new InvalidOperationException("Licensed secrets did not include the required Keygen settings.");
            }

            _licensedSecrets = secrets;
            _licensedSecretsKey = licenseKey;
            // A TTL of 0 or less falls back to 600 seconds. For example, TtlSeconds = 0 means
            // expiry 10 minutes from now.
            _licensedSecretsExpiresAtUtc = DateTime.UtcNow.AddSeconds(secrets.TtlSeconds > 0 ? secrets.TtlSeconds : 600);
            _keygenAccountId = secrets.KeygenAccountId ?? "";
            _productToken = secrets.ProductToken ?? "";
            if (string.IsNullOrWhiteSpace(_keygenAccountId))
            {
                throw new InvalidOperationException("Licensed secrets did not include a Keygen account id.");
            }

            if (string.IsNullOrWhiteSpace(_productToken))
            {
                throw new InvalidOperationException("Licensed secrets did not include a Keygen product token.");
            }
        }

        /// <summary>
        /// Posts the key in meta.key and reads the body whatever the status, so callers can inspect
        /// error bodies. Network exceptions propagate.
        /// </summary>
        private static async Task<(HttpStatusCode StatusCode, bool IsSuccess, string Body)> ValidateKeygenKeyAsync(string accountId, string licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            var validateBody = new { meta = new { key = licenseKey } };
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"https://api.keygen.sh/v1/accounts/{accountId}/licenses/actions/validate-key");
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
            request.Content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(validateBody),
                Encoding.UTF8,
                "application/vnd.api+json");

            using var response = await KeygenHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (response.StatusCode, response.IsSuccessStatusCode, body);
        }

        /// <summary>
        /// Decides the status in a fixed precedence: meta.valid false, then revoked, expired and
        /// suspended attributes, then a missing data object, then meta.valid true, then an ACTIVE
        /// or EXPIRING status when meta.valid is absent. Invalid JSON throws.
        /// </summary>
        private static LicenseStatus ParseStatusFromResponse(string jsonBody)
        {
            JObject root = JObject.Parse(jsonBody);
            var meta = root["meta"] as JObject;
            var data = root["data"] as JObject;
            var attributes = data?["attributes"] as JObject;

            bool? valid = meta?["valid"]?.Value<bool?>();
            // Values are trimmed and upper-cased, so " expired " compares as "EXPIRED".
            string code = meta?["code"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "";
            string attributeStatus = attributes?["status"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "";
            string reason = attributes?["reason"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "";
            bool suspended = attributes?["suspended"]?.Value<bool?>() ?? false;

            // An explicit false uses only meta.code and ignores the attributes.
            if (valid == false)
            {
                return StatusFromKeygenCode(code);
            }

            // These checks precede valid == true, so valid true with attributes.status "EXPIRED"
            // yields Expired.
            if (reason == "REVOKED" || attributeStatus == "REVOKED" || attributeStatus == "BANNED")
            {
                return LicenseStatus.Revoked;
            }

            if (reason == "EXPIRED" || attributeStatus == "EXPIRED")
            {
                return LicenseStatus.Expired;
            }

            if (reason == "SUSPENDED" || attributeStatus == "SUSPENDED" || suspended)
            {
                return LicenseStatus.Suspended;
            }

            if (data == null)
            {
                return LicenseStatus.NotFound;
            }

            if (valid == true)
            {
                return LicenseStatus.Valid;
            }

            if (valid == null && (attributeStatus == "ACTIVE" || attributeStatus == "EXPIRING"))
            {
                return LicenseStatus.Valid;
            }

            // Anything else, such as valid absent with status "INACTIVE", counts as NotFound.
            return LicenseStatus.NotFound;
        }

        /// <summary>
        /// Unrecognized codes map to NotFound, so callers treat them as definitive and clear the
        /// cache.
        /// </summary>
        private static LicenseStatus StatusFromKeygenCode(string code)
        {
            return code switch
            {
                "NOT_FOUND" => LicenseStatus.NotFound,
                "SUSPENDED" => LicenseStatus.Suspended,
                "EXPIRED" => LicenseStatus.Expired,
                "BANNED" => LicenseStatus.Revoked,
                _ => LicenseStatus.NotFound
            };
        }

        /// <summary>
        /// Reads data.attributes.metadata.maxTasks. For example, {"maxTasks": 5} gives 5. A missing
        /// metadata object, a missing value or any parse or conversion error gives -1.
        /// </summary>
        private static int ParseMaxTasks(string jsonBody)
        {
            try
            {
                var root = JObject.Parse(jsonBody);
                if (root["data"]?["attributes"]?["metadata"] is JObject metadata)
                {
                    return metadata["maxTasks"]?.Value<int?>() ?? -1;
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Success is true only for Valid.
        /// </summary>
        private static LicenseActivationResult BuildResult(LicenseStatus status, int maxTasks)
        {
            return new LicenseActivationResult
            {
                Success = status == LicenseStatus.Valid,
                Status = status,
                Reason = StatusToReason(status),
                Message = StatusMessage(status),
                MaxTasks = maxTasks,
            };
        }

        /// <summary>
        /// NotFound, ServiceUnavailable and Valid all map to TransportAuth.
        /// </summary>
        private static InactiveReason StatusToReason(LicenseStatus status)
        {
            return status switch
            {
                LicenseStatus.Suspended => InactiveReason.Suspended,
                LicenseStatus.Expired => InactiveReason.Expired,
                LicenseStatus.Revoked => InactiveReason.Revoked,
                _ => InactiveReason.TransportAuth
            };
        }

        /// <summary>
        /// ServiceUnavailable falls to the default message.
        /// </summary>
        private static string StatusMessage(LicenseStatus status)
        {
            return status switch
            {
                LicenseStatus.Valid => "License verified. Central Brain is ready.",
                LicenseStatus.Suspended => "This license is suspended. Please contact LorraNor support.",
                LicenseStatus.Expired => "This license has expired. Please renew it or enter another key.",
                LicenseStatus.Revoked => "This license was revoked. Please enter a different key.",
                LicenseStatus.NotFound => "We could not find that license key.",
                _ => "We could not verify the license right now. Check the network connection and try again."
            };
        }

        /// <summary>
        /// Runs after every online validation and removes three plaintext files from the app-data
        /// subfolder if they exist.
        /// </summary>
        private static void CleanupLegacyPlaintextCache()
        {
            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorraNor");
            TryDelete(Path.Combine(appData, "last_license_check.txt"));
            TryDelete(Path.Combine(appData, "last_license_valid.txt"));
            TryDelete(Path.Combine(appData, "max_tasks.txt"));
        }

        /// <summary>
        /// Missing files are skipped, and I/O or permission errors are ignored so they never fail a
        /// validation.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        /// <summary>
        /// A request that exceeds the 15 second timeout throws, and callers turn that into
        /// ServiceUnavailable.
        /// </summary>
        private static HttpClient CreateKeygenHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LorraNor-FenviTia/1.0 (+desktop; dotnet)");
            return client;
        }
    }
