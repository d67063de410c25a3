/*
 * Contracts for disposable text embedding providers and for running MCP processes with
 * cancellation.
 */
namespace FileToolsLocal.Core;

public interface IEmbeddingProvider : IDisposable
{
    string ProviderName { get; }
    string ModelName { get; }
    int Dimensions { get; }
    Task<float[]> EmbedAsync(string text);
}

public interface IMcpProcessRunner
{
    Task<McpProcessResult> RunAsync(McpProcessRequest request, CancellationToken cancellationToken);
}
