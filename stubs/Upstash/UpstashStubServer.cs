// Stands in for the Upstash Redis REST API, which can't be reached here: an HTTP server on 127.0.0.1
// that takes REST commands (/COMMAND/arg/arg…, a POST body as the last argument), checks the bearer
// token, and hands each command on to a local redis-server, answering {"result": …} as Upstash does.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using StackExchange.Redis;

namespace Stubs.Upstash;

public sealed class UpstashStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly ConnectionMultiplexer _redis;

    public string RestUrl { get; }

    public UpstashStubServer(string token, int port, string redisConnection)
    {
        _token = token;
        _redis = ConnectionMultiplexer.Connect(redisConnection);
        RestUrl = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(RestUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            int status;
            JsonObject body;
            if (context.Request.Headers["Authorization"] != "Bearer " + _token)
                (status, body) = (401, new JsonObject { ["error"] = "Unauthorized" });
            else
            {
                try { (status, body) = (200, new JsonObject { ["result"] = ToJson(await ExecuteAsync(context.Request)) }); }
                catch (RedisException ex) { (status, body) = (400, new JsonObject { ["error"] = ex.Message }); }
            }
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private async Task<RedisResult> ExecuteAsync(HttpListenerRequest request)
    {
        var raw = request.RawUrl!;
        var query = raw.IndexOf('?');
        var parts = (query < 0 ? raw : raw[..query]).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        // A POST to the root whose JSON array body is the whole command, which Upstash accepts,
        // fails here. The body is only added after a command taken from the path.
        if (parts.Count == 0) throw new RedisCommandException("Command is missing");
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            parts.Add(await reader.ReadToEndAsync());
        }
        // Query options such as ?EX=60 become trailing arguments: EX 60.
        if (query >= 0)
            foreach (var pair in raw[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                parts.AddRange(pair.Split('=', 2).Select(Uri.UnescapeDataString));
        // Paths that Upstash serves as batches, such as /pipeline or /multi-exec, are sent to
        // Redis here as a command of that name.
        return await _redis.GetDatabase().ExecuteAsync(parts[0], parts.Skip(1).Cast<object>().ToArray());
    }

    private static JsonNode? ToJson(RedisResult result) => result.Resp2Type switch
    {
        ResultType.Array => new JsonArray(((RedisResult[])result!).Select(ToJson).ToArray()),
        ResultType.Integer => JsonValue.Create((long)result),
        _ => result.IsNull ? null : JsonValue.Create((string?)result)
    };

    public void Dispose()
    {
        _listener.Close();
        _redis.Dispose();
    }
}
