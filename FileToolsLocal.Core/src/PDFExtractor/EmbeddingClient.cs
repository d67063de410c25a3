/*
 * Wraps an HTTP embedding service. The constructor fixes the base address and adds the optional
 * x-api-key header, and EmbedAsync posts one text as JSON to /embed and returns the vector as a
 * float array. It throws on an HTTP failure, an empty vector or an unexpected vector size.
 */
using System.Text;
using Newtonsoft.Json;

namespace PDFExtractor;

internal class EmbeddingClient : IDisposable
{
    private readonly HttpClient _httpClient;

    public EmbeddingClient(string baseUrl, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Base URL is required.", nameof(baseUrl));

        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/'))
        };
        
        
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
        }
    }

    public async Task<float[]> EmbedAsync(string text)
    {
        // Null or whitespace text is sent as an empty string rather than rejected.
        if (string.IsNullOrWhiteSpace(text))
            text = "";

        var reqObj = new EmbedRequest { text = text };
        var json = JsonConvert.SerializeObject(reqObj);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // IMPORTANT: hit /embed on the embedding service
        var response = await _httpClient.PostAsync("/embed", content);
        response.EnsureSuccessStatusCode();

        var respJson = await response.Content.ReadAsStringAsync();
        var respObj = JsonConvert.DeserializeObject<EmbedResponse>(respJson);

        if (respObj?.embedding == null || respObj.embedding.Count == 0)
            throw new Exception("Embedding service returned empty embedding.");

        // Safety check: 384 dims expected
        if (respObj.embedding.Count != 384)
            throw new Exception($"Expected 384-dim embedding, got {respObj.embedding.Count}.");

        return respObj.embedding.ToArray();
    }

    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}

internal class EmbedRequest
{
    public string text { get; set; }
}

internal class EmbedResponse
{
    public List<float> embedding { get; set; }
}
