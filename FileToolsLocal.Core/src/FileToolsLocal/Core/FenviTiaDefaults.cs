/*
 * Shared folder and file names for project data, plus embedding provider, model and model-folder
 * labels. All are const strings, so C# copies their values into each compiled caller. A changed
 * value takes effect in another assembly only after that assembly is rebuilt.
 */
namespace FileToolsLocal.Core;

public static class FenviTiaDefaults
{
    public const string BrandName = "LorraNor Central Brain";
    public const string ProjectFolderName = ".lorranor";
    public const string ProjectFileName = "project.json";
    public const string RegistryFileName = "projects.registry.json";
    public const string PreparedManifestFileName = "prepared-files.json";
    public const string ChunkManifestFileName = "chunk-manifest.json";
    public const string PublishManifestFileName = "publish-manifest.json";
    public const string StateDatabaseFileName = "project-state.db";
    public const string PreparedFolderName = "prepared";
    public const string MetadataFolderName = "metadata";
    public const string OcrFolderName = "ocr";
    public const string ChunksFolderName = "chunks";
    public const string VectorsFolderName = "vectors";
    public const string ReportsFolderName = "reports";
    public const string McpFolderName = "mcp";
    public const string AgentPayloadFolderName = "agent-payload";
    public const string LocalEmbeddingProvider = "Local MiniLM (airgapped)";
    public const string CloudEmbeddingProvider = "LorraNor Cloud";
    /// <summary>
    /// DefaultEmbeddingProvider is the same string as LocalEmbeddingProvider, so changing the local
    /// label also changes the default.
    /// </summary>
    public const string DefaultEmbeddingProvider = LocalEmbeddingProvider;
    public const string CustomEmbeddingProvider = "Custom";
    public const string BuiltInLorraNorEndpointLabel = "Built-in LorraNor endpoint";
    public const string MiniLmModelName = "sentence-transformers/all-MiniLM-L6-v2";
    public const string MiniLmModelFolder = "models/minilm-l6-v2";
    public const string CloudSourcesFolderName = "cloud-sources";
    public const string CloudConnectorStateFolderName = "cloud-connectors";
    public const string MemoryFolderName = "memory";
}
