/*
 * Thin client for the Upstash Redis REST API, where each Redis command and its arguments are
 * encoded as URL path segments. Every public method builds a URL, NewReq attaches the bearer
 * token, and SendAsync sends the request. SendAsync throws on a non-success status and otherwise
 * returns the raw response body without parsing it.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

public class UpstashRedisRest
{
    private readonly HttpClient _http;
    private readonly string _restUrl; // e.g. https://us1-xxx.upstash.io
    private readonly string _token;

    public UpstashRedisRest(string upstashRestUrl, string upstashToken)
    {
        _http = new HttpClient();
        _restUrl = upstashRestUrl.TrimEnd('/');
        _token = upstashToken;
    }

    private HttpRequestMessage NewReq(HttpMethod method, string url, HttpContent content)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
        if (content != null) req.Content = content;
        return req;
    }

    /// <summary>
    /// EscapeDataString also encodes "/", so a key like "a/b" stays one path segment; null becomes
    /// an empty segment.
    /// </summary>
    private static string E(string s) => Uri.EscapeDataString(s ?? "");

    private async Task<string> SendAsync(HttpRequestMessage req)
    {
        // The request is disposed once it has been sent, so each HttpRequestMessage passed here
        // can be used only once.
        using var ownedReq = req;
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Upstash failed {(int)resp.StatusCode}: {body}");
        return body;
    }

    // STRING: store JSON blob
    public Task<string> SetJsonAsync(string key, string json, int? ttlSeconds = null)
    {
        // The JSON travels in the POST body rather than in the URL, so it needs no escaping; the
        // TTL is passed as the EX query parameter.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key required");

        var url = $"{_restUrl}/set/{E(key)}";
        if (ttlSeconds.HasValue) url += $"?EX={ttlSeconds.Value}";

        var content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
        var req = NewReq(HttpMethod.Post, url, content);
        return SendAsync(req);
    }

    // STRING: simple set
    public Task<string> SetStringAsync(string key, string value, int? ttlSeconds = null)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key required");

        // The value goes in the path: key "a b", value "x/y" and a 60-second TTL give
        // "/set/a%20b/x%2Fy/EX/60".
        var url = $"{_restUrl}/set/{E(key)}/{E(value ?? "")}";
        if (ttlSeconds.HasValue) url += $"/EX/{ttlSeconds.Value}";

        var req = NewReq(HttpMethod.Get, url, null);
        return SendAsync(req);
    }

    // ZSET: ZADD key score member  (score = unix seconds)
    public Task<string> ZAddAsync(string key, long scoreUnixSeconds, string member)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key required");
        member ??= "";

        // The score is written as a plain integer, and a null member has already become an empty
        // string.
        var url = $"{_restUrl}/zadd/{E(key)}/{scoreUnixSeconds}/{E(member)}";
        var req = NewReq(HttpMethod.Get, url, null);
        return SendAsync(req);
    }
    
    
    // Increments a Redis key by 1 and returns new value (Upstash REST)
    public Task<string> IncrAsync(string key)
    {
        // Unlike the set methods, this does not check the key; a null key becomes an empty path
        // segment.
        var url = $"{_restUrl}/incr/{E(key)}";
        var req = NewReq(HttpMethod.Get, url, null);
        return SendAsync(req);
    }

// Optional quick health check
    public Task<string> PingAsync()
    {
        var req = NewReq(HttpMethod.Get, $"{_restUrl}/ping", null);
        return SendAsync(req);
    }
    public Task<string> HIncrByAsync(string hash, string field, long increment)
    {
        // A negative increment is written as-is, for example "-5", so the same call can also
        // decrement the field.
        var url = $"{_restUrl}/hincrby/{E(hash)}/{E(field)}/{increment}";
        var req = NewReq(HttpMethod.Get, url, null);
        return SendAsync(req);
    }

}
