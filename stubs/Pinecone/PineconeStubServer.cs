// Stands in for a Pinecone index's data-plane API, which can't be reached here: an HTTP server on
// 127.0.0.1 that keeps upserted vectors in memory, per namespace, and answers the calls the publish
// code makes (POST /vectors/upsert, /describe_index_stats). Requests must carry the configured Api-Key,
// and upserted metadata must be what Pinecone takes: a flat object of strings, numbers, booleans and
// lists of strings, without nulls.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Pinecone;

public sealed class PineconeStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _apiKey;
    private readonly object _sync = new();

    /// <summary>namespace → id → vector (id, values, metadata).</summary>
    public Dictionary<string, Dictionary<string, JsonObject>> Namespaces { get; } = new();
    public string Host { get; }

    public PineconeStubServer(string apiKey, int port)
    {
        _apiKey = apiKey;
        Host = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(Host + "/");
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
            var (status, body) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Handle(HttpListenerRequest request)
    {
        if (request.Headers["Api-Key"] != _apiKey)
            return (401, new JsonObject { ["message"] = "Invalid API key" });
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        var payload = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        lock (_sync)
        {
            switch (request.Url!.AbsolutePath)
            {
                case "/vectors/upsert":
                    var name = payload["namespace"]?.GetValue<string>() ?? "";
                    if (!Namespaces.TryGetValue(name, out var vectors)) Namespaces[name] = vectors = new();
                    var count = 0;
                    foreach (var vector in payload["vectors"]?.AsArray() ?? [])
                    {
                        var id = vector?["id"]?.GetValue<string>();
                        // Values are not checked against the index's dimension here, while
                        // Pinecone rejects a vector whose length differs from it.
                        if (string.IsNullOrEmpty(id) || vector!["values"] is not JsonArray)
                            return (400, new JsonObject { ["message"] = "Each vector needs an id and values" });
                        var invalid = (vector["metadata"] as JsonObject ?? []).FirstOrDefault(field => !IsMetadataValue(field.Value));
                        if (invalid.Key is not null)
                            return (400, new JsonObject { ["message"] = "Metadata value must be a string, number, boolean or list of strings, got '" + (invalid.Value?.ToJsonString() ?? "null") + "' for field '" + invalid.Key + "'" });
                        vectors[id] = (JsonObject)vector.DeepClone();
                        count++;
                    }
                    return (200, new JsonObject { ["upsertedCount"] = count });
                case "/describe_index_stats":
                    var namespaces = new JsonObject();
                    foreach (var (key, value) in Namespaces) namespaces[key] = new JsonObject { ["vectorCount"] = value.Count };
                    // Pinecone reports the dimension fixed when the index was created. This stub
                    // takes the length of the first stored vector, and 0 while none is stored.
                    var first = Namespaces.Values.SelectMany(v => v.Values).FirstOrDefault();
                    return (200, new JsonObject
                    {
                        ["namespaces"] = namespaces,
                        ["dimension"] = first?["values"]?.AsArray().Count ?? 0,
                        ["totalVectorCount"] = Namespaces.Values.Sum(v => v.Count)
                    });
                // Any other path, such as /query or /vectors/fetch, gets 404 here, while Pinecone
                // serves them.
                default:
                    return (404, new JsonObject { ["message"] = "Not found" });
            }
        }
    }

    private static bool IsMetadataValue(JsonNode? value) => value switch
    {
        JsonValue scalar => scalar.GetValueKind() is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False,
        JsonArray list => list.All(item => item?.GetValueKind() == JsonValueKind.String),
        _ => false
    };

    public void Dispose() => _listener.Close();
}
