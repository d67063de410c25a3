namespace FileToolsLocal.Core;

/// <summary>Progress of a long job: a message and, where known, how far along it is.</summary>
public sealed class FileToolsProgress
{
    public string Message { get; set; } = "";
    public int Current { get; set; }
    public int Total { get; set; }
}

/// <summary>Embedding settings for the Advanced Tools pipeline and collection queries.</summary>
public sealed class FileToolsLocalOptions
{
    public string EmbeddingProvider { get; set; } = FenviTiaDefaults.DefaultEmbeddingProvider;
    public string EmbeddingBaseUrl { get; set; } = "";
    public string EmbeddingApiKey { get; set; } = "";
}
