/*
 * Wraps one established TLS connection to a LAN peer and turns each typed operation into a single
 * request and response over it. Every operation builds a LanWireRequest, sends it through
 * SendAsync, checks success, then deserialises the returned DataJson. SendAsync adds this device's
 * identity proof to the first request only, writes the frame, reads one reply and checks that the
 * request ids match. Because the exchange is strictly one write followed by one read on a shared
 * stream, the session expects only one request in flight at a time. Downloads fetch chunks in
 * order into a partial file, check the length and hash, then rename it. A project transfer first
 * verifies a signed manifest and rolls back everything it installed if any step fails.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Newtonsoft.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// TLS client session to a LAN peer; the first request carries this device's identity proof.
/// </summary>
public sealed class SecureLanClientSession : IAsyncDisposable
{
    private readonly TcpClient client;
    private readonly SslStream tls;
    private readonly SecureLanIdentity identity;
    /// <summary>
    /// Becomes true once the first request has been given the client proof, so later requests on
    /// this session are sent without it.
    /// </summary>
    private bool sentClientProof;

    /// <summary>
    /// The session takes ownership of the TcpClient, the SslStream and the server certificate, and
    /// DisposeAsync releases all three.
    /// </summary>
    internal SecureLanClientSession(
        TcpClient client,
        SslStream tls,
        X509Certificate2 serverCertificate,
        SecureLanIdentity identity)
    {
        this.client = client;
        this.tls = tls;
        ServerCertificate = serverCertificate;
        this.identity = identity;
    }

    /// <summary>
    /// Used by TransferProjectAsync to verify manifest signatures. It is disposed together with the
    /// session.
    /// </summary>
    public X509Certificate2 ServerCertificate { get; }
    public SslProtocols NegotiatedProtocol => tls.SslProtocol;

    /// <summary>
    /// The shared path for every operation. It optionally adds the proof, writes the request, then
    /// reads exactly one LanWireResponse from the same stream.
    /// </summary>
    public async Task<LanWireResponse> SendAsync(LanWireRequest request, CancellationToken token = default)
    {
        if (!sentClientProof)
        {
            SecureLanCrypto.AddClientProof(request, identity);
            sentClientProof = true;
        }
        await SecureLanProtocol.WriteAsync(tls, request, token);
        var response = await SecureLanProtocol.ReadAsync<LanWireResponse>(tls, token);
        // A reply whose id differs from the request's is rejected, so a stray or out-of-order
        // frame is never returned as this call's answer.
        if (response.RequestId != request.RequestId)
        {
            throw new InvalidDataException("The LAN peer returned a mismatched response.");
        }
        return response;
    }

    public async Task<IReadOnlyList<LanProjectSummary>> ListProjectsAsync(CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest { Operation = "list_projects" }, token);
        SecureLanClient.EnsureSuccess(response);
        // A JSON null payload yields an empty list rather than null. The same pattern is used by
        // the other list-returning calls.
        return JsonConvert.DeserializeObject<List<LanProjectSummary>>(response.DataJson) ?? [];
    }

    public async Task<IReadOnlyList<LanFileEntry>> ListFilesAsync(string projectId, CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest { Operation = "list_files", ProjectId = projectId }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<List<LanFileEntry>>(response.DataJson) ?? [];
    }

    public async Task<IReadOnlyList<LanQueryResult>> QueryAsync(
        string projectId,
        string question,
        int topK = 6,
        CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "query",
            ProjectId = projectId,
            Query = question,
            TopK = topK
        }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<List<LanQueryResult>>(response.DataJson) ?? [];
    }

    /// <summary>
    /// Unlike the list calls, a null payload here throws instead of producing an empty value.
    /// maxChars is passed to the peer unchanged.
    /// </summary>
    public async Task<LanTextFileResult> ReadTextFileAsync(
        string projectId,
        string fileId,
        int maxChars = 25_000,
        CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "read_text_file",
            ProjectId = projectId,
            FileId = fileId,
            MaxChars = maxChars
        }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<LanTextFileResult>(response.DataJson)
            ?? throw new InvalidDataException("The remote text-file response is invalid.");
    }

    public async Task<IReadOnlyList<LanTextSearchMatch>> SearchTextAsync(
        string projectId,
        string query,
        int maxResults = 25,
        CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "search_text",
            ProjectId = projectId,
            Query = query,
            MaxResults = maxResults
        }, token);
        SecureLanClient.EnsureSuccess(response);
        // Search results arrive wrapped in a LanTextSearchResponse object. A null object or a null
        // Results property both give an empty list.
        return JsonConvert.DeserializeObject<LanTextSearchResponse>(response.DataJson)?.Results ?? [];
    }

    /// <summary>
    /// Downloads one file to destinationPath through a sibling partial file. The target name
    /// appears only after the whole file has been received and verified.
    /// </summary>
    public async Task DownloadFileAsync(
        string projectId,
        LanFileEntry entry,
        string destinationPath,
        bool fullTransfer,
        CancellationToken token = default)
    {
        // Resolving to an absolute path first means the directory creation, the existence checks
        // and the partial name all refer to the same location.
        var destination = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".fenvitia-partial";
        // Refuses to overwrite the target. A partial file left from an earlier attempt also blocks
        // the download until it is removed.
        if (File.Exists(destination) || File.Exists(partial))
        {
            throw new IOException("The destination file already exists: " + destination);
        }
        try
        {
            await DownloadToFileAsync(projectId, entry, partial, fullTransfer, token);
            // The partial file sits in the same directory as the target, so this rename does not
            // cross volumes. overwrite: false keeps the no-overwrite rule even if a file appeared
            // meanwhile.
            File.Move(partial, destination, overwrite: false);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file and then rethrows the
            // original exception. Errors during this cleanup are swallowed so they do not hide
            // that exception.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { /* best cleanup */ }
            throw;
        }
    }

    /// <summary>
    /// Copies every file of a project into an empty folder, guided by a manifest signed with the
    /// peer's certificate, and returns that manifest.
    /// </summary>
    public async Task<LanTransferManifest> TransferProjectAsync(
        string projectId,
        string destinationRoot,
        IProgress<(int Completed, int Total, string Current)>? progress = null,
        CancellationToken token = default)
    {
        var root = Path.GetFullPath(destinationRoot);
        // Records whether this call creates the root, so that rollback deletes the root only in
        // that case.
        var createdRoot = !Directory.Exists(root);
        // An existing folder must be empty. This way rollback can remove exactly the files it
        // installed without touching unrelated content.
        if (!createdRoot && Directory.EnumerateFileSystemEntries(root).Any())
        {
            throw new IOException("The transfer destination must be empty.");
        }
        Directory.CreateDirectory(root);
        var installed = new List<string>();
        try
        {
            // A list_files request with FullTransfer set returns a transfer manifest here instead
            // of a plain file list.
            var response = await SendAsync(new LanWireRequest
            {
                Operation = "list_files",
                ProjectId = projectId,
                FullTransfer = true
            }, token);
            SecureLanClient.EnsureSuccess(response);
            var manifest = JsonConvert.DeserializeObject<LanTransferManifest>(response.DataJson)
                ?? throw new InvalidDataException("The transfer manifest is invalid.");
            // Nothing is written until the manifest names the requested project and its signature
            // verifies against ServerCertificate.
            if (manifest.ProjectId != projectId
                || !SecureLanCrypto.VerifyManifest(manifest, ServerCertificate))
            {
                throw new AuthenticationException("The project manifest signature is invalid.");
            }
            var completed = 0;
            foreach (var entry in manifest.Files)
            {
                // Each entry's scope and relative path must pass IsSafeDestination, which also
                // yields the local path. A single bad entry aborts and rolls back the whole
                // transfer.
                if (!SecureLanFileCatalog.IsSafeDestination(root, entry.Scope, entry.RelativePath, out var destination))
                {
                    throw new InvalidDataException("The manifest contains an unsafe destination path.");
                }
                // DownloadFileAsync refuses existing files. So if two manifest entries resolve to
                // the same destination, the second one throws and everything is rolled back.
                await DownloadFileAsync(projectId, entry, destination, true, token);
                installed.Add(destination);
                completed++;
                // Progress is reported after each file. For 3 files it sends (1,3,…), (2,3,…) and
                // (3,3,…); an empty manifest reports nothing.
                progress?.Report((completed, manifest.Files.Count, entry.RelativePath));
            }
            // The manifest is written last as indented JSON and tracked like the data files, so a
            // failure here is rolled back too.
            var manifestPath = Path.Combine(root, "fenvitia-transfer-manifest.json");
            File.WriteAllText(manifestPath, JsonConvert.SerializeObject(manifest, Formatting.Indented));
            installed.Add(manifestPath);
            return manifest;
        }
        catch
        {
            // Installed files are deleted newest first. Deletion errors are ignored so the
            // original exception still propagates.
            foreach (var file in installed.AsEnumerable().Reverse())
            {
                try { if (File.Exists(file)) File.Delete(file); } catch { /* best cleanup */ }
            }
            // The root is removed recursively only if this call created it; a pre-existing empty
            // folder is left in place.
            if (createdRoot)
            {
                try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); } catch { /* best cleanup */ }
            }
            throw;
        }
    }

    /// <summary>
    /// The finally block releases the socket and the certificate even if disposing the TLS stream
    /// throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await tls.DisposeAsync();
        }
        finally
        {
            client.Dispose();
            ServerCertificate.Dispose();
        }
    }

    public Task<FleetWorkerCapabilities> GetFleetCapabilitiesAsync(CancellationToken token = default) =>
        FleetRequestAsync<FleetWorkerCapabilities>("fleet_capabilities", null, token);

    /// <summary>
    /// Fleet calls use System.Text.Json with FleetSettingsStore.Json options instead of Newtonsoft.
    /// A null payload is sent as a default FleetWirePayload.
    /// </summary>
    public async Task<T> FleetRequestAsync<T>(
        string operation,
        FleetWirePayload? payload = null,
        CancellationToken token = default)
    {
        // The check is ordinal and case-sensitive, so a name such as "Fleet_x" is rejected before
        // anything is sent.
        if (!operation.StartsWith("fleet_", StringComparison.Ordinal))
        {
            throw new ArgumentException("A fleet operation is required.");
        }
        var response = await SendAsync(new LanWireRequest
        {
            Operation = operation,
            ProjectId = "*",
            JobJson = System.Text.Json.JsonSerializer.Serialize(payload ?? new FleetWirePayload(), FleetSettingsStore.Json)
        }, token).ConfigureAwait(false);
        SecureLanClient.EnsureSuccess(response);
        var result = System.Text.Json.JsonSerializer.Deserialize<T>(response.DataJson, FleetSettingsStore.Json);
        // A JSON null body deserialises to null and is turned into an error instead of being
        // returned.
        if (result is null)
        {
            throw new InvalidDataException("Missing fleet response.");
        }
        return result;
    }

    public async Task<LanDeviceCapabilities> GetDeviceCapabilitiesAsync(CancellationToken token = default)
    {
        // Device-wide requests use "*" as the project id rather than a real project.
        var response = await SendAsync(new LanWireRequest { Operation = "device_capabilities", ProjectId = "*" }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<LanDeviceCapabilities>(response.DataJson)
            ?? throw new InvalidDataException("Missing device capabilities.");
    }

    public async Task<DeviceJob> SubmitJobAsync(DeviceJobRequest request, CancellationToken token = default)
    {
        // The whole DeviceJobRequest travels serialised in JobJson, and its project id is also
        // copied onto the request envelope.
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "job_submit",
            ProjectId = request.ProjectId,
            JobJson = JsonConvert.SerializeObject(request)
        }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<DeviceJob>(response.DataJson)
            ?? throw new InvalidDataException("Missing processing job.");
    }

    public async Task<IReadOnlyList<DeviceJob>> ListJobsAsync(string projectId = "*", CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest { Operation = "jobs_list", ProjectId = projectId }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<List<DeviceJob>>(response.DataJson) ?? [];
    }

    /// <summary>
    /// GetJobAsync and CancelJobAsync differ only in the operation name passed to
    /// SendJobReferenceAsync.
    /// </summary>
    public async Task<DeviceJob> GetJobAsync(string jobId, string projectId = "*", CancellationToken token = default) =>
        await SendJobReferenceAsync("job_status", jobId, projectId, token);

    public async Task<DeviceJob> CancelJobAsync(string jobId, string projectId = "*", CancellationToken token = default) =>
        await SendJobReferenceAsync("job_cancel", jobId, projectId, token);

    public async Task<string> RecallMemoryAsync(
        string projectId,
        LanMemoryRequest input,
        CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "memory_recall",
            ProjectId = projectId,
            JobJson = JsonConvert.SerializeObject(input)
        }, token);
        SecureLanClient.EnsureSuccess(response);
        // The payload is returned as a raw JSON string without being parsed.
        return response.DataJson;
    }

    public async Task<LanMemoryCheckpointResult> CheckpointMemoryAsync(
        string projectId,
        LanMemoryRequest input,
        CancellationToken token = default)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = "memory_checkpoint",
            ProjectId = projectId,
            JobJson = JsonConvert.SerializeObject(input)
        }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<LanMemoryCheckpointResult>(response.DataJson)
            ?? throw new InvalidDataException("Missing memory checkpoint acknowledgement.");
    }

    /// <summary>
    /// Wraps the job id in a LanDeviceJobReference carried in JobJson and expects a DeviceJob in
    /// reply.
    /// </summary>
    private async Task<DeviceJob> SendJobReferenceAsync(
        string operation,
        string jobId,
        string projectId,
        CancellationToken token)
    {
        var response = await SendAsync(new LanWireRequest
        {
            Operation = operation,
            ProjectId = projectId,
            JobJson = JsonConvert.SerializeObject(new LanDeviceJobReference { JobId = jobId })
        }, token);
        SecureLanClient.EnsureSuccess(response);
        return JsonConvert.DeserializeObject<DeviceJob>(response.DataJson)
            ?? throw new InvalidDataException("Missing processing job.");
    }

    /// <summary>
    /// Streams a file as a sequence of download_chunk requests, each starting at the running
    /// offset, until the peer marks end of file.
    /// </summary>
    private async Task DownloadToFileAsync(
        string projectId,
        LanFileEntry entry,
        string partial,
        bool fullTransfer,
        CancellationToken token)
    {
        // CreateNew fails if the partial file already exists. FileShare.None keeps other handles
        // off the file while it is being written.
        await using var output = new FileStream(
            partial,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long offset = 0;
        do
        {
            var response = await SendAsync(new LanWireRequest
            {
                Operation = "download_chunk",
                ProjectId = projectId,
                FileId = entry.FileId,
                Offset = offset,
                FullTransfer = fullTransfer
            }, token);
            SecureLanClient.EnsureSuccess(response);
            var chunk = JsonConvert.DeserializeObject<LanDownloadChunk>(response.DataJson)
                ?? throw new InvalidDataException("The download chunk is invalid.");
            // Every chunk must echo the file id, the expected offset and the manifest length,
            // which catches skipped, repeated or mismatched chunks.
            if (chunk.FileId != entry.FileId || chunk.Offset != offset || chunk.TotalLength != entry.Length)
            {
                throw new InvalidDataException("The download chunk metadata did not match the signed manifest.");
            }
            var bytes = Convert.FromBase64String(chunk.DataBase64);
            await output.WriteAsync(bytes, token);
            hash.AppendData(bytes);
            offset += bytes.Length;
            // A chunk that is not final must carry data and must not overshoot. For a 10-byte
            // entry, chunks of 6 and 6 bytes reach offset 12 and throw here, unless that chunk is
            // marked as the end of file, in which case the length check below throws.
            if (!chunk.EndOfFile && (bytes.Length == 0 || offset > entry.Length))
            {
                throw new InvalidDataException("The peer returned an invalid download sequence.");
            }
            // The final chunk may be empty, which is how a zero-length file finishes: one
            // end-of-file chunk, offset 0, equal to a length of 0.
            if (chunk.EndOfFile) break;
        } while (true);
        await output.FlushAsync(token);
        // The handle is closed before the checks, so the caller can delete or move the partial
        // file afterwards.
        output.Close();
        if (offset != entry.Length)
        {
            throw new InvalidDataException("The downloaded file length did not match the manifest.");
        }
        // When the manifest carries no hash, only the length is enforced.
        if (!string.IsNullOrWhiteSpace(entry.Sha256))
        {
            var actual = Convert.FromHexString(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
            var expected = Convert.FromHexString(entry.Sha256);
            // The comparison takes constant time and returns false for digests of differing
            // length. A non-hex manifest value makes FromHexString throw, which the caller's
            // cleanup handles like any other failure.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                throw new CryptographicException("The downloaded file failed SHA-256 integrity verification.");
            }
        }
    }

}

/// <summary>
/// Carries a peer-supplied error code separately from the message text.
/// </summary>
public sealed class SecureLanRemoteException(string errorCode, string message) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
}
