/*
 * Sends the project's local vector index to the chosen publish targets, checks those targets
 * beforehand, and creates the Postgres tables they need. PublishProjectAsync reads
 * chunks.local.jsonl from the local vector folder and enriches each chunk. It hands the same
 * record list to each requested target in a fixed order (local JSONL, Pinecone, pgvector, Postgres
 * JSONB, Redis), then writes the publish manifest and the project's last-run fields.
 * TestPublishTargetsAsync wraps every check in TestTargetAsync, which turns any exception except
 * cancellation into a "Failed" result. InitializePostgresSchemaAsync creates the tables that
 * TestPostgresTableAsync later looks for, from the same schema and table settings.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFExtractor;

namespace FileToolsLocal.Core;

/// <summary>Outcome of checking one publish target before anything is published.</summary>
public sealed class PublishTargetTestResult
{
    /// <summary>
    /// The display name of the checked target, such as "Pinecone".
    /// </summary>
    public string Target { get; set; } = "";
    /// <summary>"Ready", "Warning" or "Failed".</summary>
    public string Status { get; set; } = "Ready";
    public string Message { get; set; } = "";
    /// <summary>
    /// Where the check looked: a folder, an endpoint or a table name, or the Redis reply.
    /// </summary>
    public string Detail { get; set; } = "";
}

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Publishes the project's current local vector index to every requested target and writes
    /// the publish manifest. A target that fails is reported in the manifest, not thrown.
    /// </summary>
    public async Task<PublishManifest> PublishProjectAsync(
        FenviTiaProject project,
        Dictionary<string, string> secrets,
        PublishRequest request,
        IProgress<FileToolsProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        RequireProject(project);
        // A null request is replaced by a default one, whose flags then decide which targets run.
        request ??= new PublishRequest();
        var manifest = new PublishManifest
        {
            RunId = NewRunId(),
            ProjectId = project.ProjectId,
            ProjectName = project.Name,
            StartedAtUtc = DateTime.UtcNow
        };
        // The index file name is fixed. Without the file, the record list stays empty and each
        // requested target is still called with it.
        var indexPath = Path.Combine(GetLocalVectorFolder(project), "chunks.local.jsonl");
        // Protected projects publish only an index built under the current protection policy.
        if (project.Redaction?.Enabled == true && File.Exists(indexPath))
            LocalRedactionProtection.RequireCurrentIndex(project);
        var records = new List<JObject>();
        if (File.Exists(indexPath))
        {
            // The whole index is read into memory before any target runs. Blank lines and lines
            // that deserialize to null are skipped, and invalid JSON throws from JsonConvert,
            // ending the publish before any target is reached.
            foreach (var line in File.ReadLines(indexPath, Encoding.UTF8).Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = JsonConvert.DeserializeObject<ChunkRecord>(line);
                if (chunk is not null)
                    records.Add(EnrichRecordForPublish(chunk, project, request.RetrievalTags));
            }
        }

        // Targets run one after another in this order, each on the same enriched records.
        if (request.LocalJsonl)
            manifest.Targets.Add(await PublishLocalJsonlAsync(project, records, progress, cancellationToken).ConfigureAwait(false));
        if (request.Pinecone)
            manifest.Targets.Add(await PublishPineconeAsync(project, secrets, records, progress, cancellationToken).ConfigureAwait(false));
        if (request.PostgresPgVector)
            manifest.Targets.Add(await PublishPostgresVectorAsync(project, secrets, records, progress, cancellationToken).ConfigureAwait(false));
        if (request.PostgresJsonb)
            manifest.Targets.Add(await PublishPostgresJsonbAsync(project, secrets, records, progress, cancellationToken).ConfigureAwait(false));
        if (request.RedisStructured)
            manifest.Targets.Add(await PublishRedisStructuredAsync(project, secrets, records, progress, cancellationToken).ConfigureAwait(false));

        // The manifest is written whatever the targets' outcomes, into the project's internal
        // folder, which is created if missing.
        manifest.FinishedAtUtc = DateTime.UtcNow;
        var manifestPath = GetPublishManifestPath(project);
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        await File.WriteAllTextAsync(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        project.LastRun.LastRunId = manifest.RunId;
        // One target with status "Failed" marks the whole run "Publish failed"; any other status,
        // "Warning" included, counts as published.
        project.LastRun.LastStatus = manifest.Targets.Any(target => target.Status == "Failed") ? "Publish failed" : "Published";
        project.LastRun.LastPublishManifestPath = manifestPath;
        project.LastRun.LastStartedAtUtc = manifest.StartedAtUtc;
        project.LastRun.LastFinishedAtUtc = manifest.FinishedAtUtc;
        // Saving through the registry stores the last-run fields set above.
        _registry.SaveProject(project);
        return manifest;
    }

    /// <summary>
    /// Checks each requested target without writing any record: the local folder is writable,
    /// the remote endpoints answer with the configured credentials, and Postgres has its tables.
    /// </summary>
    public async Task<IReadOnlyCollection<PublishTargetTestResult>> TestPublishTargetsAsync(
        FenviTiaProject project,
        Dictionary<string, string> secrets,
        PublishRequest request,
        CancellationToken cancellationToken = default)
    {
        RequireProject(project);
        request ??= new PublishRequest();
        var results = new List<PublishTargetTestResult>();
        // Creates the vector folder if needed, then writes and deletes an empty hidden probe file
        // with a random name. A permission error fails the check through TestTargetAsync.
        if (request.LocalJsonl)
            results.Add(await TestTargetAsync("Local JSONL", () =>
            {
                var folder = GetLocalVectorFolder(project);
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return Task.FromResult(Ready("Local JSONL", "Folder is writable.", folder));
            }).ConfigureAwait(false));
        if (request.Pinecone)
            results.Add(await TestTargetAsync("Pinecone", async () =>
            {
                var apiKey = GetSecret(secrets, project.Publish.PineconeApiKeySecretName);
                // A missing key or host throws, which TestTargetAsync reports as Failed.
                if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(project.Publish.PineconeHost))
                    throw new InvalidOperationException("Pinecone host or API key is missing.");
                var endpoint = NormalizePineconeEndpoint(project.Publish.PineconeHost, "/describe_index_stats");
                // Each check builds its own client with a 20-second timeout and posts an empty
                // JSON body to the index's describe_index_stats endpoint.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.Add("Api-Key", apiKey);
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Pinecone answered " + (int)response.StatusCode + " " + response.StatusCode + ".");
                // A body that is not JSON throws and is reported as Failed; a missing dimension
                // reads as 0.
                var dimension = JObject.Parse(body).Value<int?>("dimension") ?? 0;
                // A mismatch is only a warning: an index of 1536 dimensions against a project set
                // to 768 gives "Warning", while a missing dimension gives "Ready".
                return dimension > 0 && dimension != project.Embedding.Dimensions
                    ? new PublishTargetTestResult { Target = "Pinecone", Status = "Warning", Message = "Index dimension " + dimension.ToString(CultureInfo.InvariantCulture) + " differs from the project's " + project.Embedding.Dimensions.ToString(CultureInfo.InvariantCulture) + ".", Detail = endpoint }
                    : Ready("Pinecone", "Index answered.", endpoint);
            }).ConfigureAwait(false));
        // Both Postgres targets share one check; only the pgvector target also needs the
        // extension.
        if (request.PostgresPgVector)
            results.Add(await TestTargetAsync("Postgres pgvector", () => TestPostgresTableAsync(project, secrets, "Postgres pgvector", project.Publish.PostgresVectorTable, true, cancellationToken)).ConfigureAwait(false));
        if (request.PostgresJsonb)
            results.Add(await TestTargetAsync("Postgres JSONB", () => TestPostgresTableAsync(project, secrets, "Postgres JSONB", project.Publish.PostgresJsonbTable, false, cancellationToken)).ConfigureAwait(false));
        if (request.RedisStructured)
            results.Add(await TestTargetAsync("Redis structured", async () =>
            {
                // The mode "Upstash REST", in any letter case, uses the REST URL and token
                // secrets; every other mode connects with the connection string.
                if (string.Equals(project.Publish.RedisMode, "Upstash REST", StringComparison.OrdinalIgnoreCase))
                {
                    var restUrl = GetSecret(secrets, project.Publish.RedisRestUrlSecretName);
                    var restToken = GetSecret(secrets, project.Publish.RedisRestTokenSecretName);
                    if (string.IsNullOrWhiteSpace(restUrl) || string.IsNullOrWhiteSpace(restToken))
                        throw new InvalidOperationException("Upstash Redis REST URL or token is missing.");
                    var answer = await new UpstashRedisRest(restUrl, restToken).PingAsync().ConfigureAwait(false);
                    return Ready("Redis structured", "Upstash REST answered.", answer);
                }
                var connectionString = GetSecret(secrets, project.Publish.RedisConnectionSecretName);
                if (string.IsNullOrWhiteSpace(connectionString)) throw new InvalidOperationException("Redis connection string is missing.");
                using var redis = await StackExchange.Redis.ConnectionMultiplexer.ConnectAsync(connectionString).ConfigureAwait(false);
                var latency = await redis.GetDatabase().PingAsync().ConfigureAwait(false);
                // Latency is shown in whole milliseconds.
                return Ready("Redis structured", "Redis answered.", "Ping " + latency.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms");
            }).ConfigureAwait(false));
        return results;
    }

    /// <summary>
    /// Creates the configured schema and, as asked, the pgvector table (with the vector
    /// extension) and the JSONB table. Existing objects are left as they are.
    /// </summary>
    public async Task InitializePostgresSchemaAsync(
        FenviTiaProject project,
        Dictionary<string, string> secrets,
        bool createVector,
        bool createJsonb,
        CancellationToken cancellationToken = default)
    {
        var connectionString = GetSecret(secrets, project.Publish.PostgresConnectionSecretName);
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("Postgres connection string is missing.");
        await using var connection = new Npgsql.NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The schema is created first because both tables are created inside it.
        var schema = Q(project.Publish.PostgresSchema);
        await ExecuteNonQueryAsync(connection, $"CREATE SCHEMA IF NOT EXISTS {schema};", cancellationToken).ConfigureAwait(false);
        if (createVector)
        {
            // A dimension of 0 or less becomes 1, since the vector type needs a positive size. The
            // column size is fixed when the table is created, so a later change to the project's
            // dimensions does not reach a table that already exists.
            var dimensions = Math.Max(1, project.Embedding.Dimensions).ToString(CultureInfo.InvariantCulture);
            // The extension must exist before the vector column type can be used in the table
            // below.
            await ExecuteNonQueryAsync(connection, "CREATE EXTENSION IF NOT EXISTS vector;", cancellationToken).ConfigureAwait(false);
            await ExecuteNonQueryAsync(connection, $@"
CREATE TABLE IF NOT EXISTS {schema}.{Q(project.Publish.PostgresVectorTable)} (
    id text PRIMARY KEY,
    project_id text NOT NULL,
    project_name text NOT NULL,
    source_path text NOT NULL,
    relative_path text NOT NULL,
    chunk_index integer NOT NULL,
    content text NOT NULL,
    metadata jsonb NOT NULL,
    embedding vector({dimensions}) NOT NULL,
    updated_at timestamptz NOT NULL DEFAULT now()
);", cancellationToken).ConfigureAwait(false);
        }
        if (createJsonb)
        {
            // The JSONB table has the vector table's columns except chunk_index and embedding.
            await ExecuteNonQueryAsync(connection, $@"
CREATE TABLE IF NOT EXISTS {schema}.{Q(project.Publish.PostgresJsonbTable)} (
    id text PRIMARY KEY,
    project_id text NOT NULL,
    project_name text NOT NULL,
    source_path text NOT NULL,
    relative_path text NOT NULL,
    content text NOT NULL,
    metadata jsonb NOT NULL,
    updated_at timestamptz NOT NULL DEFAULT now()
);", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For pgvector it first asks pg_available_extensions whether the server offers the extension
    /// at all, not whether it is installed, and fails at once if not. It then asks to_regclass
    /// about the schema-qualified name. to_regclass returns NULL rather than an error for a missing
    /// table, so a reachable server without the table gives a Warning.
    /// </summary>
    private async Task<PublishTargetTestResult> TestPostgresTableAsync(FenviTiaProject project, Dictionary<string, string> secrets, string target, string table, bool needsVector, CancellationToken cancellationToken)
    {
        var connectionString = GetSecret(secrets, project.Publish.PostgresConnectionSecretName);
        if (string.IsNullOrWhiteSpace(connectionString)) throw new InvalidOperationException("Postgres connection string is missing.");
        await using var connection = new Npgsql.NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (needsVector)
        {
            await using var extension = connection.CreateCommand();
            extension.CommandText = "SELECT COUNT(*) FROM pg_available_extensions WHERE name = @name;";
            extension.Parameters.AddWithValue("name", "vector");
            if (Convert.ToInt64(await extension.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) == 0)
                return new PublishTargetTestResult { Target = target, Status = "Failed", Message = "The pgvector extension is not available on this server." };
        }
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT to_regclass(@name) IS NOT NULL;";
        // The name goes in as a parameter and is parsed by to_regclass. It is built with Q in the
        // same way InitializePostgresSchemaAsync builds its CREATE statements.
        command.Parameters.AddWithValue("name", Q(project.Publish.PostgresSchema) + "." + Q(table));
        var exists = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is true;
        return exists
            ? Ready(target, "Connected; table exists.", table)
            : new PublishTargetTestResult { Target = target, Status = "Warning", Message = "Connected, but the table does not exist yet. Initialize the Postgres schema before publishing.", Detail = table };
    }

    private static PublishTargetTestResult Ready(string target, string message, string detail) =>
        new() { Target = target, Status = "Ready", Message = message, Detail = detail };

    /// <summary>
    /// Runs one check and turns any failure into a "Failed" result carrying the exception message.
    /// Exceptions thrown before the check's first await are caught too, because the call is inside
    /// the try.
    /// </summary>
    private static async Task<PublishTargetTestResult> TestTargetAsync(string target, Func<Task<PublishTargetTestResult>> test)
    {
        try
        {
            return await test().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so a cancelled test run stops instead of listing the
            // target as Failed.
            throw;
        }
        catch (Exception ex)
        {
            return new PublishTargetTestResult { Target = target, Status = "Failed", Message = ex.Message };
        }
    }
}
