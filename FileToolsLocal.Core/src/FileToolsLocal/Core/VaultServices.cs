using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Central Brain secrets-service client.
///
/// Pattern:
///   1. POST /auth/device  → exchange the licence key + device for an
///      authenticated access token (JSON: { access_token, expires_in }).
///   2. GET  /secrets/get  → with that token, fetch the licensed secret set
///      (JSON: { ttlSeconds, productToken, aesKey, aesIv, keygenAccountId,
///              baseUrl, apiKey }).
///
/// Auth header (per endpoint):
///   /auth/device     → Content-Type: application/json
///   /secrets/get    → Authorization: Bearer {device_token from /auth/device}
/// </summary>
public sealed class DeviceAuthResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = "";

    /// <summary>Token lifetime in seconds.</summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}

public sealed class LicensedSecretsResponse
{
    [JsonProperty("ttlSeconds")]
    public int TtlSeconds { get; set; }

    [JsonProperty("keygenAccountId")]
    public string KeygenAccountId { get; set; } = "";

    [JsonProperty("productToken")]
    public string ProductToken { get; set; } = "";

    [JsonProperty("aesKey")]
    public string AesKey { get; set; } = "";

    [JsonProperty("aesIv")]
    public string AesIv { get; set; } = "";

    [JsonProperty("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [JsonProperty("apiKey")]
    public string ApiKey { get; set; } = "";
}

/// <summary>Response from GET /secrets/wrap-key.</summary>
public sealed class PublicWrapKeyResponse
{
    [JsonProperty("rsaPublicKeyXml")]
    public string Xml { get; set; } = "";

    [JsonProperty("kid")]
    public string Kid { get; set; } = "";
}

public static class SecretsApiClient
{
    private const string BaseUrl =
        "https://secrets-api.example/";

    /// <summary>
    /// One shared client for the process, reusing connections across calls.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            // Use the machine/Windows user proxy when present, but do not require one.
            Proxy = WebRequest.DefaultWebProxy,
            UseProxy = true,
            UseDefaultCredentials = true
        };

        var client = new HttpClient(handler) {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("LorraNor-FenviTia/1.0 (+desktop; dotnet)");
        return client;
    }

    /// <summary>
    /// POST /auth/device → returns verified success and the short-lived Bearer
    /// access_token. Content-Type: application/json; body {licenseKey, machineId}.
    /// The status code is preserved so callers can distinguish invalid licences
    /// from rate limits and temporary service failures.
    /// </summary>
    public static async Task<(bool Success, HttpStatusCode StatusCode, string Token)> TryGetDeviceTokenAsync(
        string licenseKey,
        string machineId)
    {
        try {
            var json = JsonConvert.SerializeObject(new { licenseKey, machineId });

            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await Http.PostAsync("auth/device", content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, response.StatusCode, "");

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var parsed = JsonConvert.DeserializeObject<DeviceAuthResponse>(body);
            // A 2xx without a usable token is reported as 500, so callers treat it as a service
            // fault rather than an invalid licence.
            return string.IsNullOrWhiteSpace(parsed?.AccessToken)
                ? (false, HttpStatusCode.InternalServerError, "")
                : (true, HttpStatusCode.OK, parsed.AccessToken);
        }
        catch {
            // Any exception, such as a timeout or network error, yields status 0, which
            // distinguishes transport failures from HTTP responses.
            return (false, 0, "");
        }
    }

    /// <summary>
    /// GET /secrets/get with Authorization: Bearer {deviceToken} → the
    /// licensed-secret set (ttlSeconds, productToken, aesKey, aesIv,
    /// keygenAccountId, baseUrl, apiKey). Returns verified
    /// success, status code, and result.
    /// </summary>
    public static async Task<(bool Success, HttpStatusCode StatusCode, LicensedSecretsResponse? Result)> TryGetSecretsAsync(string deviceToken)
    {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, "secrets/get");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // The body is read before checking the status. It is discarded on failure.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, response.StatusCode, null);

            var parsed = JsonConvert.DeserializeObject<LicensedSecretsResponse>(body);
            return parsed == null
                ? (false, HttpStatusCode.InternalServerError, null)
                : (true, HttpStatusCode.OK, parsed);
        }
        catch {
            return (false, 0, null);
        }
    }

    public static async Task<string> GetDeviceTokenAsync(string licenseKey, string machineId)
    {
        var result = await TryGetDeviceTokenAsync(licenseKey, machineId).ConfigureAwait(false);
        // Status 0 here means the request never got an HTTP response.
        if (!result.Success) throw new HttpRequestException("Device token request failed: " + (int)result.StatusCode + " " + result.StatusCode);
        return result.Token;
    }

    public static async Task<LicensedSecretsResponse> GetSecretsAsync(string deviceToken)
    {
        var result = await TryGetSecretsAsync(deviceToken).ConfigureAwait(false);
        if (!result.Success || result.Result == null)
            throw new HttpRequestException("Secrets request failed: " + (int)result.StatusCode + " " + result.StatusCode);

        return result.Result;
    }

    /// <summary>GET /secrets/wrap-key (unauthenticated).</summary>
    public static async Task<(string Xml, string Kid)> GetRsaPublicWrapKeyAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "secrets/wrap-key");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var parsed = JsonConvert.DeserializeObject<PublicWrapKeyResponse>(body);

        if (string.IsNullOrWhiteSpace(parsed?.Xml))
            throw new InvalidOperationException("No RSA public wrap key was returned.");

        return (parsed.Xml,
                string.IsNullOrWhiteSpace(parsed.Kid) ? "unknown" : parsed.Kid);
    }
}
