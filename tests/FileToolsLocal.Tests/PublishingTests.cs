using System.Net;
using System.Net.Sockets;
using FileToolsLocal.Core;
using Npgsql;
using StackExchange.Redis;
using Stubs.Pinecone;
using Stubs.Upstash;
using Xunit;

namespace FileToolsLocal.Tests;

public sealed class PublishingTests : IDisposable
{
    // Servers started by .ci/services; FTL_TEST_* (host:port) point the tests elsewhere.
    private static readonly string PostgresJsonb = PgConnection("FTL_TEST_POSTGRES", "127.0.0.1:55433");
    private static readonly string PostgresVector = PgConnection("FTL_TEST_PGVECTOR", "127.0.0.1:55432");
    private static readonly string Redis = Environment.GetEnvironmentVariable("FTL_TEST_REDIS") is { Length: > 0 } redis ? redis : "127.0.0.1:56379";

    private readonly string _root = Directory.CreateTempSubdirectory("ftl-publish-").FullName;
    /// <summary>
    /// Starts with a letter, so it is a valid unquoted Postgres schema name even when the hex
    /// begins with a digit. It also keeps schema, Redis keys and Pinecone namespace apart from
    /// other runs on the same servers.
    /// </summary>
    private readonly string _unique = "t" + Guid.NewGuid().ToString("N")[..10];
    private readonly FenviTiaRegistryService _registry;
    private readonly FenviTiaWorkflowService _workflow;

    public PublishingTests()
    {
        _registry = new FenviTiaRegistryService(Path.Combine(_root, "appdata"));
        _workflow = new FenviTiaWorkflowService(_registry, Path.Combine(_root, "leases"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task PgVectorTableGetsOneRowPerChunkWithItsEmbeddingAndRepublishUpdatesInPlace()
    {
        var (project, chunks) = await PreparedProjectAsync();
        var secrets = Secrets(project, new() { ["POSTGRES_CONNECTION_STRING"] = PostgresVector });
        var request = new PublishRequest { LocalJsonl = false, PostgresPgVector = true };
        // Before the schema exists the target reports Warning. It turns Ready only after
        // InitializePostgresSchemaAsync.
        Assert.Equal("Warning", (await _workflow.TestPublishTargetsAsync(project, secrets, request)).Single().Status);

        await _workflow.InitializePostgresSchemaAsync(project, secrets, createVector: true, createJsonb: false);
        Assert.Equal("Ready", (await _workflow.TestPublishTargetsAsync(project, secrets, request)).Single().Status);
        // Only the first publish's result is kept. The second run is there to show that the row
        // count stays at one per chunk.
        var target = (await _workflow.PublishProjectAsync(project, secrets, request)).Targets.Single();
        await _workflow.PublishProjectAsync(project, secrets, request);

        Assert.True(target.Status == "Published", target.Error);
        var rows = await QueryAsync(PostgresVector, $"SELECT content, vector_dims(embedding) FROM {_unique}.central_brain_vectors");
        Assert.Equal(chunks, rows.Count);
        Assert.All(rows, row => Assert.Equal(project.Embedding.Dimensions, row[1]));
        Assert.Contains(rows, row => ((string)row[0]).Contains("snow leopard"));
    }

    [Fact]
    public async Task JsonbTableGetsOneRowPerChunkWithItsMetadataAndRepublishUpdatesInPlace()
    {
        var (project, chunks) = await PreparedProjectAsync();
        var secrets = Secrets(project, new() { ["POSTGRES_CONNECTION_STRING"] = PostgresJsonb });
        var request = new PublishRequest { LocalJsonl = false, PostgresJsonb = true, RetrievalTags = { ["team"] = "research" } };

        // No schema initialization is done for JSONB, so publishing must work against a schema not
        // created beforehand.
        var target = (await _workflow.PublishProjectAsync(project, secrets, request)).Targets.Single();
        await _workflow.PublishProjectAsync(project, secrets, request);

        Assert.True(target.Status == "Published", target.Error);
        Assert.Equal("Ready", (await _workflow.TestPublishTargetsAsync(project, secrets, request)).Single().Status);
        var rows = await QueryAsync(PostgresJsonb, $"SELECT metadata->>'project_id', metadata->'tags' @> '[\"team:research\"]' FROM {_unique}.central_brain_documents");
        Assert.Equal(chunks, rows.Count);
        Assert.All(rows, row => Assert.Equal((project.ProjectId, true), ((string)row[0], (bool)row[1])));
    }

    [Fact]
    public async Task AProtectedProjectPublishesToJsonbWithoutItsName()
    {
        // With redaction enabled, the project name must appear neither in the column nor in the
        // metadata.
        var (project, chunks) = await PreparedProjectAsync(new LocalRedactionSettings { Enabled = true });
        var secrets = Secrets(project, new() { ["POSTGRES_CONNECTION_STRING"] = PostgresJsonb });

        var target = (await _workflow.PublishProjectAsync(project, secrets, new PublishRequest { LocalJsonl = false, PostgresJsonb = true })).Targets.Single();

        Assert.True(target.Status == "Published", target.Error);
        var rows = await QueryAsync(PostgresJsonb, $"SELECT project_name, metadata->>'project_name' FROM {_unique}.central_brain_documents");
        Assert.Equal(chunks, rows.Count);
        Assert.All(rows, row => Assert.DoesNotContain(project.Name, (string)row[0] + (string)row[1]));
    }

    [Fact]
    public async Task RedisGetsChunkMarkdownAndTableRowKeysAndRepublishKeepsTheKeyCount()
    {
        var (project, chunks) = await PreparedProjectAsync();
        // This mode value makes the target use REDIS_CONNECTION_STRING directly.
        project.Publish.RedisMode = "Redis connection string";
        await PublishTwiceToRedisAsync(project, chunks, Secrets(project, new() { ["REDIS_CONNECTION_STRING"] = Redis }), (db, prefix) =>
        {
            Assert.Equal(chunks, db.SetLength(prefix + ":chunks"));
            var rows = db.SetMembers(prefix + ":table_rows");
            // The source table has two rows, so two table-row keys are expected.
            Assert.Equal(2, rows.Length);
            Assert.Contains(rows, row => db.StringGet(row.ToString()).ToString().Contains("snow leopard"));
        });
    }

    [Fact]
    public async Task UpstashRestGetsChunkMarkdownAndTableRowKeysAndRepublishKeepsTheKeyCount()
    {
        var (project, chunks) = await PreparedProjectAsync();
        // The stub forwards to the same Redis server, so the checks can read what was written
        // through a normal connection.
        using var upstash = new UpstashStubServer("upstash-token", FreePort(), Redis);
        var secrets = Secrets(project, new() { ["UPSTASH_REDIS_REST_URL"] = upstash.RestUrl, ["UPSTASH_REDIS_REST_TOKEN"] = "upstash-token" });
        await PublishTwiceToRedisAsync(project, chunks, secrets, (db, prefix) =>
        {
            // Over REST, the chunk and table-row indexes are JSON arrays stored in string keys,
            // not Redis sets.
            Assert.Equal(chunks, System.Text.Json.JsonDocument.Parse(db.StringGet(prefix + ":chunks:index").ToString()).RootElement.GetArrayLength());
            var rows = System.Text.Json.JsonSerializer.Deserialize<string[]>(db.StringGet(prefix + ":table_rows:index").ToString())!;
            Assert.Equal(2, rows.Length);
            Assert.Contains(rows, row => db.StringGet(row).ToString().Contains("snow leopard"));
        });
    }

    [Fact]
    public async Task PineconeIndexGetsOneVectorPerChunkInTheNamespaceAndRepublishUpdatesInPlace()
    {
        var (project, chunks) = await PreparedProjectAsync();
        using var pinecone = new PineconeStubServer("pinecone-key", FreePort());
        project.Publish.PineconeHost = pinecone.Host;
        project.Publish.PineconeNamespace = _unique;
        var secrets = Secrets(project, new() { ["PINECONE_API_KEY"] = "pinecone-key" });
        var request = new PublishRequest { LocalJsonl = false, Pinecone = true };

        var target = (await _workflow.PublishProjectAsync(project, secrets, request)).Targets.Single();
        await _workflow.PublishProjectAsync(project, secrets, request);

        Assert.True(target.Status == "Published", target.Error);
        Assert.Equal("Ready", (await _workflow.TestPublishTargetsAsync(project, secrets, request)).Single().Status);
        var vectors = pinecone.Namespaces[_unique].Values;
        Assert.Equal(chunks, vectors.Count);
        Assert.All(vectors, vector => Assert.Equal(project.Embedding.Dimensions, vector["values"]!.AsArray().Count));
        Assert.Contains(vectors, vector => vector["metadata"]!["text"]!.GetValue<string>().Contains("snow leopard"));
    }

    [Fact]
    public async Task AMissingConnectionSecretFailsOnlyItsOwnTargetWithItsOwnMessage()
    {
        var (project, chunks) = await PreparedProjectAsync();
        project.Publish.RedisMode = "Redis connection string";
        var secrets = Secrets(project, new() { ["REDIS_CONNECTION_STRING"] = Redis });
        var request = new PublishRequest { Pinecone = true, PostgresPgVector = true, PostgresJsonb = true, RedisStructured = true };

        // Only the Redis secret is given and no Pinecone host is set, so each other target must
        // fail with its own message.
        var targets = (await _workflow.PublishProjectAsync(project, secrets, request)).Targets.ToDictionary(target => target.Target);

        Assert.Equal(("Failed", "Pinecone host or API key is missing."), (targets["Pinecone"].Status, targets["Pinecone"].Error));
        Assert.Equal("Postgres connection string is missing.", targets["Postgres pgvector"].Error);
        Assert.Equal("Postgres connection string is missing.", targets["Postgres JSONB"].Error);
        Assert.Equal(("Published", chunks), (targets["Redis structured"].Status, targets["Redis structured"].Records));
        Assert.Equal(("Published", chunks), (targets["Local JSONL"].Status, targets["Local JSONL"].Records));
        // One failed target is enough to mark the saved run as "Publish failed", read back from
        // disk.
        Assert.Equal("Publish failed", _registry.LoadProject(_registry.GetProjectFilePath(project)).LastRun.LastStatus);
    }

    /// <summary>A project with one Markdown file holding a two-row table, prepared, chunked and embedded.</summary>
    private async Task<(FenviTiaProject Project, int Chunks)> PreparedProjectAsync(LocalRedactionSettings? redaction = null)
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "source")).FullName;
        // The table's two rows produce the two table-row keys. The text "snow leopard" is what
        // several targets are searched for.
        File.WriteAllText(Path.Combine(source, "species.md"),
            "# Species\n\nAnimals of cold places and where they live.\n\n| species | habitat |\n|---|---|\n| emperor penguin | antarctic sea ice |\n| snow leopard | himalayan mountains |\n");
        var project = _registry.CreateProject(new ProjectCreateRequest { Name = "Publish " + _unique, SourceFolder = source, OutputRootFolder = Path.Combine(_root, "out") }, overwrite: false);
        project.Publish.PostgresSchema = _unique;
        project.Publish.RedisKeyPrefix = _unique;
        // A null argument keeps the project's default redaction settings.
        project.Redaction = redaction ?? project.Redaction;
        _registry.SaveProject(project);
        await _workflow.PrepareProjectAsync(project);
        // No secrets are passed, so chunking and embedding must not need any.
        var chunks = await _workflow.ChunkAndEmbedProjectAsync(project, new Dictionary<string, string>());
        Assert.True(chunks.ChunkCount > 0);
        return (project, chunks.ChunkCount);
    }

    /// <summary>The project's secrets as the app hands them over: saved to and loaded from its secrets store.</summary>
    private Dictionary<string, string> Secrets(FenviTiaProject project, Dictionary<string, string> values)
    {
        // Uses the same app data folder as the registry.
        var store = new ProjectSecretsStore(Path.Combine(_root, "appdata"));
        store.SaveSecrets(project, values);
        return store.LoadSecrets(project);
    }

    /// <summary>Tests and publishes the structured Redis target twice: the republish keeps the key count; check reads what was written.</summary>
    private async Task PublishTwiceToRedisAsync(FenviTiaProject project, int chunks, Dictionary<string, string> secrets, Action<IDatabase, string> check)
    {
        var request = new PublishRequest { LocalJsonl = false, RedisStructured = true };
        Assert.Equal("Ready", (await _workflow.TestPublishTargetsAsync(project, secrets, request)).Single().Status);
        var target = (await _workflow.PublishProjectAsync(project, secrets, request)).Targets.Single();
        using var redis = await ConnectionMultiplexer.ConnectAsync(Redis);
        // Keys are counted after the first publish and compared after the second.
        var keys = RedisKeys(redis, project);
        await _workflow.PublishProjectAsync(project, secrets, request);

        Assert.True(target.Status == "Published", target.Error);
        Assert.Equal(keys, RedisKeys(redis, project));
        // Keys live under RedisKeyPrefix + ":" + ProjectId.
        check(redis.GetDatabase(), _unique + ":" + project.ProjectId);
        // Besides one key per chunk, the prefix holds six more keys. The same count is expected
        // from direct Redis and from the Upstash REST stub.
        Assert.Equal(chunks + 1 + 2 + 3, keys);
    }

    private int RedisKeys(ConnectionMultiplexer redis, FenviTiaProject project) =>
        redis.GetServer(redis.GetEndPoints()[0]).Keys(pattern: _unique + ":" + project.ProjectId + ":*").Count();

    private static async Task<List<object[]>> QueryAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    private static string PgConnection(string variable, string fallback)
    {
        var address = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value : fallback;
        // Splits on the last colon, so everything before it is the host.
        var colon = address.LastIndexOf(':');
        // No password is given, so the test servers must admit the postgres user without one.
        return $"Host={address[..colon]};Port={address[(colon + 1)..]};Username=postgres;Database=postgres";
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port. Disposing the listener releases it for the
        // caller to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
