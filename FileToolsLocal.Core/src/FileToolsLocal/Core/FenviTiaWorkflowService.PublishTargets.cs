/*
 * Sends prepared chunk records to external stores and returns a per-target PublishTargetResult.
 * Pinecone gets HTTP upserts in batches of 100. Postgres gets one upsert per record into a
 * pgvector table or a JSONB table. Redis is written either over a direct connection or through an
 * Upstash REST client, and both Redis routes also store the prepared markdown documents and their
 * table rows. Each publish method catches every exception, including cancellation, and reports it
 * as a "Failed" status instead of throwing. EnrichRecordForPublish builds the JObject shape (id,
 * text, embedding, metadata) that the publish methods read, and ValidateVectorSnapshot checks a
 * JSON-lines snapshot file before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FileToolsLocal.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PDFExtractor;

namespace FileToolsLocal.Core;

public sealed partial class FenviTiaWorkflowService
{
    /// <summary>
    /// Reads the file as JSON lines, one record per non-blank line, and throws InvalidDataException
    /// at the first bad record. Malformed JSON throws from JObject.Parse instead. A file with no
    /// non-blank lines passes.
    /// </summary>
    private static void ValidateVectorSnapshot(string path)
    {
        // Zero means no record has been seen yet. Empty embeddings are rejected, so a real
        // dimension is never zero.
        var reportedDimension = 0;
        foreach (var line in File.ReadLines(path, Encoding.UTF8))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var record = JObject.Parse(line);
            if (record["text"] is not JToken { Type: JTokenType.String } ||
                record["embedding"] is not JArray embedding || embedding.Count == 0)
                throw new InvalidDataException("The replacement vector snapshot contains an invalid record.");
            if (record["metadata"] is not JObject)
                throw new InvalidDataException("The replacement vector snapshot is missing record metadata.");
            // The first record sets the expected length. For example, a first record with 1536
            // values followed by one with 768 throws.
            if (reportedDimension == 0) reportedDimension = embedding.Count;
            else if (embedding.Count != reportedDimension)
                throw new InvalidDataException("The replacement vector snapshot contains inconsistent embedding dimensions.");
            foreach (var value in embedding)
            {
                // The token-type test rejects numbers stored as strings, booleans and nulls. A
                // Float token can still hold NaN or Infinity, which the finite check then rejects.
                if ((value.Type != JTokenType.Float && value.Type != JTokenType.Integer) ||
                    !double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                    double.IsNaN(number) || double.IsInfinity(number))
                    throw new InvalidDataException("The replacement vector snapshot contains a non-finite embedding value.");
            }
        }
    }

    /// <summary>
    /// Batches are sent in order, and a failing batch stops the loop. Batches already sent stay
    /// upserted, but Records is left unset on failure.
    /// </summary>
    private async Task<PublishTargetResult> PublishPineconeAsync(FenviTiaProject project, Dictionary<string, string> secrets, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Pinecone" };
        try
        {
            var apiKey = GetSecret(secrets, project.Publish.PineconeApiKeySecretName);
            // A missing key or host throws before any request. The catch below turns that into a
            // Failed result.
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(project.Publish.PineconeHost))
                throw new InvalidOperationException("Pinecone host or API key is missing.");

            var endpoint = NormalizePineconeEndpoint(project.Publish.PineconeHost, "/vectors/upsert");
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("Api-Key", apiKey);
            var sent = 0;
            for (var offset = 0; offset < records.Count; offset += 100)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For example, 250 records give offsets 0, 100 and 200 and batch sizes 100, 100
                // and 50.
                var batch = records.Skip(offset).Take(100).ToList();
                var payload = new JObject
                {
                    ["vectors"] = new JArray(batch.Select(ToPineconeVector)),
                    ["namespace"] = project.Publish.PineconeNamespace ?? ""
                };
                using var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(endpoint, content, cancellationToken);
                // The body is read before the status check so the server's error text can go into
                // the exception message.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("Pinecone upsert failed: " + response.StatusCode + " " + body);
                sent += batch.Count;
                // Progress counts records, not batches, so Current reaches Total after the last
                // batch.
                progress?.Report(new FileToolsProgress { Message = "Publishing Pinecone", Current = sent, Total = records.Count });
            }
            result.Status = "Published";
            result.Records = sent;
            result.Output = endpoint;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Creates or checks the vector table first, then upserts each record with its own command on
    /// one connection. No transaction is used, so a failure midway leaves the earlier rows written.
    /// </summary>
    private async Task<PublishTargetResult> PublishPostgresVectorAsync(FenviTiaProject project, Dictionary<string, string> secrets, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Postgres pgvector" };
        try
        {
            await InitializePostgresSchemaAsync(project, secrets, createVector: true, createJsonb: false, cancellationToken);
            var connectionString = GetSecret(secrets, project.Publish.PostgresConnectionSecretName);
            await using var connection = new Npgsql.NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            var count = 0;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The upsert is keyed on id, so publishing the same ids again replaces those rows
                // and refreshes updated_at with the server's now().
                var sql = $@"
INSERT INTO {Q(project.Publish.PostgresSchema)}.{Q(project.Publish.PostgresVectorTable)}
(id, project_id, project_name, source_path, relative_path, chunk_index, content, metadata, embedding, updated_at)
VALUES (@id, @project_id, @project_name, @source_path, @relative_path, @chunk_index, @content, @metadata, @embedding::vector, now())
ON CONFLICT (id) DO UPDATE SET
    project_id = EXCLUDED.project_id,
    project_name = EXCLUDED.project_name,
    source_path = EXCLUDED.source_path,
    relative_path = EXCLUDED.relative_path,
    chunk_index = EXCLUDED.chunk_index,
    content = EXCLUDED.content,
    metadata = EXCLUDED.metadata,
    embedding = EXCLUDED.embedding,
    updated_at = now();";
                await using var command = connection.CreateCommand();
                command.CommandText = sql;
                AddPostgresCommonParameters(command, project, record);
                // The embedding is bound as text from ToVectorLiteral and cast to the vector type
                // inside the SQL by @embedding::vector.
                command.Parameters.AddWithValue("embedding", ToVectorLiteral(record["embedding"] as JArray));
                await command.ExecuteNonQueryAsync(cancellationToken);
                count++;
                progress?.Report(new FileToolsProgress { Message = "Publishing Postgres pgvector", Current = count, Total = records.Count });
            }
            result.Status = "Published";
            result.Records = count;
            result.Output = project.Publish.PostgresVectorTable;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Same flow as the pgvector method but without embedding or chunk_index columns. The schema
    /// step is asked only for the JSONB table.
    /// </summary>
    private async Task<PublishTargetResult> PublishPostgresJsonbAsync(FenviTiaProject project, Dictionary<string, string> secrets, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Postgres JSONB" };
        try
        {
            await InitializePostgresSchemaAsync(project, secrets, createVector: false, createJsonb: true, cancellationToken);
            var connectionString = GetSecret(secrets, project.Publish.PostgresConnectionSecretName);
            await using var connection = new Npgsql.NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            var count = 0;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sql = $@"
INSERT INTO {Q(project.Publish.PostgresSchema)}.{Q(project.Publish.PostgresJsonbTable)}
(id, project_id, project_name, source_path, relative_path, content, metadata, updated_at)
VALUES (@id, @project_id, @project_name, @source_path, @relative_path, @content, @metadata, now())
ON CONFLICT (id) DO UPDATE SET
    project_id = EXCLUDED.project_id,
    project_name = EXCLUDED.project_name,
    source_path = EXCLUDED.source_path,
    relative_path = EXCLUDED.relative_path,
    content = EXCLUDED.content,
    metadata = EXCLUDED.metadata,
    updated_at = now();";
                await using var command = connection.CreateCommand();
                command.CommandText = sql;
                // includeChunk is false because this statement has no @chunk_index placeholder.
                AddPostgresCommonParameters(command, project, record, includeChunk: false);
                await command.ExecuteNonQueryAsync(cancellationToken);
                count++;
                progress?.Report(new FileToolsProgress { Message = "Publishing Postgres JSONB", Current = count, Total = records.Count });
            }
            result.Status = "Published";
            result.Records = count;
            result.Output = project.Publish.PostgresJsonbTable;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    private async Task<PublishTargetResult> PublishRedisStructuredAsync(FenviTiaProject project, Dictionary<string, string> secrets, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Redis structured" };
        try
        {
            // The mode match ignores case. The Upstash result is returned as is, so its Target
            // name differs from this method's.
            if (string.Equals(project.Publish.RedisMode, "Upstash REST", StringComparison.OrdinalIgnoreCase))
                return await PublishRedisStructuredUpstashAsync(project, secrets, records, progress, cancellationToken);

            var connectionString = GetSecret(secrets, project.Publish.RedisConnectionSecretName);
            if (string.IsNullOrWhiteSpace(connectionString)) throw new InvalidOperationException("Redis connection string is missing.");
            using var redis = await StackExchange.Redis.ConnectionMultiplexer.ConnectAsync(connectionString);
            var db = redis.GetDatabase();
            // For example, with no prefix set and project id p1, keys start with "fenvitia:p1".
            var prefix = (project.Publish.RedisKeyPrefix ?? "fenvitia") + ":" + project.ProjectId;
            var count = 0;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A record without an id gets a fresh random GUID, so publishing it again creates
                // another key instead of overwriting the first.
                var id = record.Value<string>("id") ?? Guid.NewGuid().ToString("N");
                var key = prefix + ":chunk:" + id;
                // Each chunk is stored as its compact JSON string. Its id goes into a Redis set,
                // so a repeated id adds no duplicate, and the set keeps ids from earlier runs.
                await db.StringSetAsync(key, record.ToString(Formatting.None));
                await db.SetAddAsync(prefix + ":chunks", id);
                count++;
                progress?.Report(new FileToolsProgress { Message = "Publishing Redis chunks", Current = count, Total = records.Count });
            }
            // Markdown documents are written only after every chunk succeeds. The token is checked
            // only between chunks; none of these Redis calls receive it.
            await PublishMarkdownTablesToRedisAsync(project, db, prefix);
            result.Status = "Published";
            result.Records = count;
            result.Output = prefix;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Upstash has no set operations here, so chunk ids are collected into a JSON array and stored
    /// once under prefix:chunks:index after all chunks are written. That value holds only this
    /// run's ids.
    /// </summary>
    private async Task<PublishTargetResult> PublishRedisStructuredUpstashAsync(FenviTiaProject project, Dictionary<string, string> secrets, List<JObject> records, IProgress<FileToolsProgress>? progress, CancellationToken cancellationToken)
    {
        var result = new PublishTargetResult { Target = "Redis structured (Upstash REST)" };
        try
        {
            var restUrl = GetSecret(secrets, project.Publish.RedisRestUrlSecretName);
            var restToken = GetSecret(secrets, project.Publish.RedisRestTokenSecretName);
            if (string.IsNullOrWhiteSpace(restUrl) || string.IsNullOrWhiteSpace(restToken))
                throw new InvalidOperationException("Upstash Redis REST URL or token is missing.");

            var redis = new UpstashRedisRest(restUrl, restToken);
            var prefix = (project.Publish.RedisKeyPrefix ?? "fenvitia") + ":" + project.ProjectId;
            var chunkIds = new JArray();
            var count = 0;
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var id = record.Value<string>("id") ?? Guid.NewGuid().ToString("N");
                var key = prefix + ":chunk:" + id;
                await redis.SetJsonAsync(key, record.ToString(Formatting.None));
                chunkIds.Add(id);
                count++;
                progress?.Report(new FileToolsProgress { Message = "Publishing Upstash Redis chunks", Current = count, Total = records.Count });
            }
            // The index is written last, so a failure partway through leaves chunk keys written
            // but no new index.
            await redis.SetJsonAsync(prefix + ":chunks:index", chunkIds.ToString(Formatting.None));
            await PublishMarkdownTablesToUpstashAsync(project, redis, prefix, cancellationToken);
            result.Status = "Published";
            result.Records = count;
            result.Output = prefix;
        }
        catch (Exception ex)
        {
            result.Status = "Failed";
            result.Error = ex.Message;
        }
        return result;
    }

    private async Task PublishMarkdownTablesToRedisAsync(FenviTiaProject project, StackExchange.Redis.IDatabase db, string prefix)
    {
        // Markdown paths come from the prepared manifest. Blank paths and files that no longer
        // exist are dropped, and duplicates are removed using the project's path comparison.
        var markdownPaths = LoadPreparedManifest(project).Files.Select(file => file.MarkdownPath).Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Distinct(ProjectAssetService.PathComparer).ToList();
        foreach (var markdownPath in markdownPaths)
        {
            // This runs before each file is read. An exception from it propagates to the caller's
            // catch and marks the whole Redis target Failed.
            LocalRedactionProtection.RequireCurrentOutput(project, markdownPath);
            var markdown = await File.ReadAllTextAsync(markdownPath, Encoding.UTF8);
            // The key is derived from a hash of the path string, not the file contents, so the
            // same path always maps to the same document key.
            var docKey = prefix + ":markdown:" + HashUtils.ComputeSha256(markdownPath);
            await db.StringSetAsync(docKey, markdown);
            await db.SetAddAsync(prefix + ":markdown_docs", docKey);
            // Row numbers restart at zero for each document. For example, a document with three
            // table rows gets keys docKey:row:0 through docKey:row:2, each added to
            // prefix:table_rows.
            var rowIndex = 0;
            foreach (var row in ExtractMarkdownTableRows(markdown))
            {
                var rowKey = docKey + ":row:" + rowIndex.ToString(CultureInfo.InvariantCulture);
                await db.StringSetAsync(rowKey, row);
                await db.SetAddAsync(prefix + ":table_rows", rowKey);
                rowIndex++;
            }
        }
    }

    /// <summary>
    /// Mirrors the Redis markdown step, but collects document and row keys into JSON arrays written
    /// at the end. It also checks cancellation before each document.
    /// </summary>
    private async Task PublishMarkdownTablesToUpstashAsync(FenviTiaProject project, UpstashRedisRest db, string prefix, CancellationToken cancellationToken)
    {
        var markdownPaths = LoadPreparedManifest(project).Files.Select(file => file.MarkdownPath).Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Distinct(ProjectAssetService.PathComparer).ToList();
        var docs = new JArray();
        var rows = new JArray();
        foreach (var markdownPath in markdownPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LocalRedactionProtection.RequireCurrentOutput(project, markdownPath);
            var markdown = await File.ReadAllTextAsync(markdownPath, Encoding.UTF8, cancellationToken);
            var docKey = prefix + ":markdown:" + HashUtils.ComputeSha256(markdownPath);
            await db.SetStringAsync(docKey, markdown);
            docs.Add(docKey);
            var rowIndex = 0;
            foreach (var row in ExtractMarkdownTableRows(markdown))
            {
                var rowKey = docKey + ":row:" + rowIndex.ToString(CultureInfo.InvariantCulture);
                await db.SetStringAsync(rowKey, row);
                rows.Add(rowKey);
                rowIndex++;
            }
        }
        // Both indexes are written even when no markdown file qualifies, in which case they hold
        // empty arrays.
        await db.SetJsonAsync(prefix + ":markdown_docs:index", docs.ToString(Formatting.None));
        await db.SetJsonAsync(prefix + ":table_rows:index", rows.ToString(Formatting.None));
    }

    /// <summary>
    /// Serializes the chunk and fills its metadata with project identity, source paths, the source
    /// link, a nested retrieval_source object, tags and a UTC publish time. Existing metadata
    /// values take priority over fallbacks.
    /// </summary>
    private static JObject EnrichRecordForPublish(ChunkRecord record, FenviTiaProject project, Dictionary<string, string> retrievalTags)
    {
        var obj = JObject.FromObject(record);
        // Guarantees a metadata object exists, so every later write lands in the record's own
        // metadata.
        if (obj["metadata"] is not JObject metadata) obj["metadata"] = metadata = new JObject();
        metadata["project_id"] = project.ProjectId;
        // With redaction enabled, the real project name is never written. An existing metadata
        // project_name is kept, otherwise the placeholder is used.
        metadata["project_name"] = project.Redaction?.Enabled == true ? metadata.Value<string>("project_name") ?? "[PROTECTED_PROJECT]" : project.Name;
        metadata["project_slug"] = project.Slug;
        // Each path or link falls back through older key names. For example, without
        // original_source_path, source_path is used, and when both are missing the value is an
        // empty string.
        var originalSourcePath = metadata.Value<string>("original_source_path") ?? metadata.Value<string>("source_path") ?? "";
        var originalSourceRelativePath = metadata.Value<string>("original_source_relative_path") ?? "";
        var preparedLlmPath = metadata.Value<string>("prepared_llm_path") ?? metadata.Value<string>("relative_path") ?? "";
        var sourceLink = metadata.Value<string>("source_link") ?? metadata.Value<string>("retrieval_link") ?? "";
        if (string.IsNullOrWhiteSpace(originalSourceRelativePath) &&
            !string.IsNullOrWhiteSpace(originalSourcePath))
        {
            originalSourceRelativePath = GetProjectInputRelativePath(project, originalSourcePath);
        }
        // The user metadata is searched only when neither link key was present, trying
        // source_link, retrieval_link, url and link in that order.
        if (string.IsNullOrWhiteSpace(sourceLink) && metadata["user_metadata"] is JObject userMetadataObject)
        {
            sourceLink = FirstMetadataValue(
                userMetadataObject.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>(),
                "source_link",
                "retrieval_link",
                "url",
                "link");
        }
        metadata["original_source_path"] = originalSourcePath;
        // This is written before retrieval_source is built, so the nested original_file_name reads
        // the value set here.
        metadata["original_source_filename"] = metadata.Value<string>("original_source_filename") ?? metadata.Value<string>("filename") ?? Path.GetFileName(originalSourcePath);
        metadata["original_source_relative_path"] = originalSourceRelativePath;
        metadata["prepared_llm_path"] = preparedLlmPath;
        metadata["source_link"] = sourceLink;
        // Both link keys always end up with the same value.
        metadata["retrieval_link"] = sourceLink;
        metadata["retrieval_source"] = new JObject
        {
            ["original_document"] = originalSourcePath,
            ["original_file_name"] = metadata.Value<string>("original_source_filename") ?? metadata.Value<string>("filename") ?? "",
            ["original_relative_path"] = originalSourceRelativePath,
            ["prepared_llm_file"] = preparedLlmPath,
            ["source_link"] = sourceLink,
            ["page"] = metadata.Value<int?>("page") ?? 0,
            ["chunk_index"] = metadata.Value<int?>("chunk_index") ?? 0
        };
        // Tags are appended as trimmed "key:value" strings after any existing tags. Pairs with a
        // blank key or value are skipped, and duplicates are not removed.
        if (metadata["tags"] is not JArray tags) metadata["tags"] = tags = new JArray();
        foreach (var kv in retrievalTags ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                tags.Add(kv.Key.Trim() + ":" + kv.Value.Trim());
        }
        // The raw tag map is kept alongside the flattened tags. A null map becomes an empty
        // object.
        metadata["retrieval_tags"] = JObject.FromObject(retrievalTags ?? new Dictionary<string, string>());
        // The round-trip "o" format gives an ISO 8601 UTC timestamp ending in Z.
        metadata["published_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        return obj;
    }

    /// <summary>
    /// The text is added into the record's own metadata object, since the cast returns that same
    /// instance. A missing id gets a random GUID, and a missing embedding becomes an empty values
    /// array.
    /// </summary>
    private static JObject ToPineconeVector(JObject record)
    {
        var metadata = record["metadata"] as JObject ?? new JObject();
        metadata["text"] = record.Value<string>("text") ?? "";
        return new JObject
        {
            ["id"] = record.Value<string>("id") ?? Guid.NewGuid().ToString("N"),
            ["values"] = record["embedding"] ?? new JArray(),
            // Pinecone takes flat metadata only (strings, numbers, booleans, lists of strings, no
            // nulls): nulls are left out and nested values go as their JSON text.
            ["metadata"] = new JObject(metadata.Properties().Where(property => property.Value.Type != JTokenType.Null).Select(property =>
                new JProperty(property.Name, property.Value is JObject || property.Value is JArray list && list.Any(item => item.Type != JTokenType.String) ? property.Value.ToString(Formatting.None) : property.Value)))
        };
    }

    private static string NormalizePineconeEndpoint(string host, string path)
    {
        var trimmed = (host ?? "").Trim().TrimEnd('/');
        if (!trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)) trimmed = "https://" + trimmed;
        foreach (var suffix in new[] { "/vectors/upsert", "/describe_index_stats" })
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { trimmed = trimmed[..^suffix.Length]; break; }
        return trimmed + path;
    }

    /// <summary>
    /// Binds the parameters shared by both Postgres upserts. A missing id gets a random GUID, which
    /// makes the upsert insert a new row every time.
    /// </summary>
    private static void AddPostgresCommonParameters(Npgsql.NpgsqlCommand command, FenviTiaProject project, JObject record, bool includeChunk = true)
    {
        var metadata = record["metadata"] as JObject ?? new JObject();
        command.Parameters.AddWithValue("id", record.Value<string>("id") ?? Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("project_id", project.ProjectId);
        // This uses the same redaction rule as EnrichRecordForPublish, so the column matches the
        // published metadata.
        command.Parameters.AddWithValue("project_name", project.Redaction?.Enabled == true ? metadata.Value<string>("project_name") ?? "[PROTECTED_PROJECT]" : project.Name);
        command.Parameters.AddWithValue("source_path", metadata.Value<string>("source_path") ?? "");
        command.Parameters.AddWithValue("relative_path", metadata.Value<string>("relative_path") ?? metadata.Value<string>("filename") ?? "");
        command.Parameters.AddWithValue("content", record.Value<string>("text") ?? "");
        // Metadata is typed as jsonb explicitly; a plain string parameter would be sent as text.
        command.Parameters.Add("metadata", NpgsqlTypes.NpgsqlDbType.Jsonb).Value = metadata.ToString(Formatting.None);
        if (includeChunk) command.Parameters.AddWithValue("chunk_index", metadata.Value<int?>("chunk_index") ?? 0);
    }


    /// <summary>
    /// Runs one SQL statement on an open connection and disposes the command afterwards.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(Npgsql.NpgsqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
