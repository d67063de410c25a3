/*
 * Implements five device tools: listing computers and submitting, inspecting, cancelling and
 * listing processing jobs for one registered project. GetToolDefinitions publishes their JSON
 * schemas, and callers check Handles before calling HandleAsync, which throws for any other name.
 * HandleAsync validates the argument keys and resolves the root to a registered project. It then
 * answers list_devices by probing paired peers, or sends a job request either to the local
 * DeviceJobRuntime or over a SecureLanClient session to a paired peer. Each result comes back as a
 * serialized JSON string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class DeviceMcpTools
{
    /// <summary>
    /// Adding a tool means changing this name list, the definitions in GetToolDefinitions, the
    /// allowedKeys switch and the dispatch in HandleAsync together.
    /// </summary>
    public static bool Handles(string name) =>
        name is "list_devices" or "submit_job" or "job_status" or "cancel_job" or "list_jobs";

    public static JsonArray GetToolDefinitions()
    {
        static JsonObject String(string description) => new() { ["type"] = "string", ["description"] = description };
        // Only readOnly varies between tools; every tool declares itself non-destructive,
        // idempotent and closed-world, and rejects extra properties, matching the key check in
        // HandleAsync.
        static JsonObject Tool(string name, string description, JsonObject properties, JsonArray required, bool readOnly) => new()
        {
            ["name"] = name, ["description"] = description,
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object", ["properties"] = properties, ["required"] = required,
                ["additionalProperties"] = false
            },
            ["annotations"] = new JsonObject
            {
                ["readOnlyHint"] = readOnly, ["destructiveHint"] = false,
                ["idempotentHint"] = true, ["openWorldHint"] = false
            }
        };
        // The empty [] literals become an empty JsonObject for properties and an empty JsonArray
        // for required, so list_devices and list_jobs declare no required inputs.
        return new JsonArray
        {
            Tool("list_devices", "List local and paired computers able to process this project's retained assets. Offline status is explicit.",
                 [], [], true),
            Tool("submit_job", "Queue bounded PrepareProject or IndexProject processing on an approved computer. Reuse request_id for retries; no arbitrary commands or new file paths are accepted.",
                 new JsonObject
                 {
                     ["device_id"] = String("Optional paired computer ID, or local. Defaults to the saved preferred computer."),
                     ["request_id"] = String("Stable unique request ID; reuse the same ID when retrying this request."),
                     ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "PrepareProject", "IndexProject" } },
                     ["expected_owner_epoch"] = String("Optional current permission epoch returned by list_devices."),
                     ["deadline_utc"] = String("Optional UTC deadline within seven days.")
                 }, ["request_id", "kind"], false),
            Tool("job_status", "Read the actual status of a previously submitted job on its target computer.",
                 new JsonObject { ["device_id"] = String("Target computer ID."), ["job_id"] = String("Job ID returned by submit_job.") },
                 ["job_id"], true),
            Tool("cancel_job", "Request cancellation at a safe processing boundary on the target computer.",
                 new JsonObject { ["device_id"] = String("Target computer ID."), ["job_id"] = String("Job ID returned by submit_job.") },
                 ["job_id"], false),
            Tool("list_jobs", "List this project's actual jobs on the target computer.",
                 new JsonObject { ["device_id"] = String("Optional target computer ID.") }, [], true)
        };
    }

    /// <summary>
    /// The two overrides let a caller supply the registry and settings store; when they are null,
    /// fresh instances are built on every call.
    /// </summary>
    public static async Task<string> HandleAsync(
        string root,
        string tool,
        JsonObject arguments,
        CancellationToken token = default,
        FenviTiaRegistryService? registryOverride = null,
        SecureLanSettingsStore? storeOverride = null)
    {
        if (!Handles(tool)) throw new InvalidOperationException("Unsupported device tool.");
        // The default arm covers job_status and cancel_job, which both accept device_id and
        // job_id.
        var allowedKeys = tool switch
        {
            "list_devices" => Array.Empty<string>(),
            "submit_job" => new[] { "device_id", "request_id", "kind", "expected_owner_epoch", "deadline_utc" },
            "list_jobs" => new[] { "device_id" },
            _ => new[] { "device_id", "job_id" }
        };
        // Any key outside the tool's set fails the whole call, even if its value is null.
        if (arguments.Any(item => !allowedKeys.Contains(item.Key)))
            throw new ArgumentException("Unsupported device tool argument.");

        var registry = registryOverride ?? new FenviTiaRegistryService("");
        // Normalizing and trimming the trailing separator lets a root given as "/a/b/" match a
        // registered folder "/a/b" under PathComparer.
        string canonicalRoot = Path.TrimEndingDirectorySeparator(ProjectAssetService.NormalizePath(root));
        var registration = registry.ListProjects()
            .FirstOrDefault(item => ProjectAssetService.PathComparer.Equals(
                Path.TrimEndingDirectorySeparator(ProjectAssetService.NormalizePath(item.ProjectFolder)), canonicalRoot))
            ?? throw new DeviceJobException(
                "project_unavailable",
                "Device tools require this root to be a registered Central Brain project.");
        // The project file is loaded and its folder compared again, because the registry listing
        // alone matched the root.
        var project = registry.LoadProject(registration.ProjectFilePath);
        if (!ProjectAssetService.PathComparer.Equals(
            Path.TrimEndingDirectorySeparator(ProjectAssetService.NormalizePath(project.ProjectFolder)),
            canonicalRoot))
        {
            throw new DeviceJobException(
                "project_root_changed",
                "The registered project root changed. Reconnect the project before requesting jobs.");
        }

        var store = storeOverride ?? new SecureLanSettingsStore();
        // The identity lives only for this call and is disposed when HandleAsync returns.
        using var identity = SecureLanIdentityStore.LoadOrCreate(store);
        var policyStore = new DeviceAccessPolicyStore(store);
        var jobs = DeviceJobRuntime.Create(registry, policyStore);
        var client = new SecureLanClient(store, identity);
        if (tool == "list_devices")
        {
            var devices = new List<object>
            {
                new
                {
                    // The local entry is always reported reachable; for a locally owned project
                    // with ID "p1" its owner_epoch is "local-owner:p1", otherwise it is empty.
                    device_id = identity.DeviceId,
                    display_name = store.Load().DeviceName,
                    reachable = true,
                    processing_ready = DeviceJobRuntime.IsLocallyOwned(project),
                    local = true,
                    project_id = project.ProjectId,
                    owner_epoch = DeviceJobRuntime.IsLocallyOwned(project) ? "local-owner:" + project.ProjectId : "",
                    authority = "Owned retained project assets"
                }
            };
            // One 8-second budget, linked to the caller's token, is shared by every probe,
            // including the time spent waiting for a slot.
            using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            probeTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            // At most four peers are contacted at once.
            using var probeSlots = new SemaphoreSlim(4, 4);
            // Only the first 32 known peers are probed, and Task.WhenAll keeps their order. With
            // 32 peers and four slots, peers still queued when the 8 seconds run out are cancelled
            // and reported unreachable.
            devices.AddRange(await Task.WhenAll(store.Load().KnownPeers.Take(32)
                .Select(peer => ProbePeerAsync(peer, client, probeSlots, probeTimeout, project))));
            return JsonSerializer.Serialize(new { project_id = project.ProjectId, devices });
        }
        string target = Value(arguments, "device_id");
        // An empty device_id falls back to the saved preferred worker; if that is also empty, the
        // request runs locally.
        if (target.Length == 0) target = DeviceRoutingPreferences.Load(registry.AppDataFolder).PreferredWorkerDeviceId;
        bool local = target.Length == 0 || target == "local" || target == identity.DeviceId;
        string jobId = Value(arguments, "job_id");
        DeviceJobRequest? submitRequest = null;
        if (tool == "submit_job")
        {
            // Parsing is case-sensitive. IsDefined also rejects numeric strings such as "7", which
            // TryParse would accept as an undefined enum value.
            if (!Enum.TryParse(Value(arguments, "kind"), false, out DeviceJobKind kind)
                || !Enum.IsDefined<DeviceJobKind>(kind))
            {
                throw new ArgumentException("Supported job kinds are PrepareProject and IndexProject.");
            }
            DateTime? deadline = null;
            string rawDeadline = Value(arguments, "deadline_utc");
            if (rawDeadline.Length > 0)
            {
                // With RoundtripKind, a timestamp with no Z or offset parses as Unspecified and is
                // rejected. One with an offset such as +02:00 parses as Local and is shifted to
                // UTC below.
                if (!DateTime.TryParse(
                        rawDeadline,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var parsed) || parsed.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("deadline_utc must be an ISO-8601 timestamp with a UTC offset.");
                deadline = parsed.ToUniversalTime();
            }
            // A blank expected_owner_epoch becomes null, so the remote path can fill it from the
            // peer's capabilities.
            submitRequest = new DeviceJobRequest
            {
                RequestId = Value(arguments, "request_id"),
                ProjectId = project.ProjectId,
                Kind = kind,
                ExpectedOwnerEpoch = Null(Value(arguments, "expected_owner_epoch")),
                DeadlineUtc = deadline
            };
        }
        if (local)
        {
            // Local processing is refused for any project that is not locally owned, before any
            // job lookup.
            if (!DeviceJobRuntime.IsLocallyOwned(project))
                throw new DeviceJobException("owner_processing_required", "Choose this project's owning computer. Imported projects are not processed locally.");
            if (tool == "submit_job")
            {
                // Local submissions go to the runtime under the "local-owner" label.
                var submittedJob = await jobs.SubmitAsync(submitRequest!, "local-owner", token);
                string submittedOwner = identity.DeviceId;
                string submittedProjectId = project.ProjectId;
                return JsonSerializer.Serialize(new { target_device_id = submittedOwner, project_id = submittedProjectId, job = submittedJob });
            }
            if (tool == "list_jobs")
            {
                var list = await jobs.ListAsync(projectId: project.ProjectId, token: token);
                string owner = identity.DeviceId;
                return JsonSerializer.Serialize(new { target_device_id = owner, jobs = list });
            }
            // job_status and cancel_job share this lookup. A job belonging to another project is
            // reported the same way as a missing one.
            var job = await jobs.GetAsync(jobId, token: token);
            if (job == null || job.ProjectId != project.ProjectId)
                throw new DeviceJobException("job_unavailable", "This job is not part of the connected project.");
            // Cancellation is attempted only after the job is confirmed to belong to this project.
            if (tool == "cancel_job") job = await jobs.CancelAsOwnerAsync(jobId, token);
            string ownerDevice = identity.DeviceId;
            return JsonSerializer.Serialize(new { device_id = ownerDevice, job });
        }

        // SingleOrDefault throws if two known peers share the target ID; an unknown ID becomes
        // computer_not_paired.
        var peer = store.Load().KnownPeers.SingleOrDefault(peer => peer.DeviceId == target)
            ?? throw new DeviceJobException("computer_not_paired", "Pair the selected computer before requesting processing.");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A single 15-second budget covers connecting, the capability exchange and the job
        // request.
        cancel.CancelAfter(TimeSpan.FromSeconds(15));
        await using var session = await client.ConnectAsync(peer, cancel.Token);
        var capabilities = await session.GetDeviceCapabilitiesAsync(cancel.Token);
        // The ID reported over the session must equal the paired peer's ID before any job request
        // is sent.
        if (capabilities.DeviceId != peer.DeviceId)
            throw new DeviceJobException("identity_changed", "The computer's verified identity changed; pair it again.");
        // The peer must list this project among its approved projects, or nothing is sent.
        var scope = capabilities.Projects.FirstOrDefault(projectCapability => projectCapability.ProjectId == project.ProjectId)
            ?? throw new DeviceJobException("processing_not_allowed", "This computer has not approved processing for the connected project.");
        if (submitRequest != null)
            submitRequest.ExpectedOwnerEpoch ??= scope.OwnerEpoch;
        // list_devices has already returned and Handles limited the names, so only the four job
        // tools arrive here.
        object remote = tool switch
        {
            "submit_job" => await session.SubmitJobAsync(submitRequest!, cancel.Token),
            "list_jobs" => await session.ListJobsAsync(project.ProjectId, cancel.Token),
            "job_status" => await session.GetJobAsync(jobId, project.ProjectId, cancel.Token),
            "cancel_job" => await session.CancelJobAsync(jobId, project.ProjectId, cancel.Token),
            _ => throw new InvalidOperationException("Unsupported device tool.")
        };
        // The remote result is placed under "job" for every tool, including list_jobs.
        return JsonSerializer.Serialize(new { device_id = peer.DeviceId, project_id = project.ProjectId, job = remote });
    }

    private static async Task<object> ProbePeerAsync(
        LanKnownPeer peer,
        SecureLanClient client,
        SemaphoreSlim probeSlots,
        CancellationTokenSource probeTimeout,
        FenviTiaProject project)
    {
        // The flag records whether a slot was taken, so the finally block releases only acquired
        // slots. An extra Release would push the count past its maximum of 4 and throw.
        bool entered = false;
        try
        {
            await probeSlots.WaitAsync(probeTimeout.Token);
            entered = true;
            await using var session = await client.ConnectAsync(peer, probeTimeout.Token);
            var capabilities = await session.GetDeviceCapabilitiesAsync(probeTimeout.Token);
            if (capabilities.DeviceId != peer.DeviceId)
                throw new InvalidDataException("Paired computer identity changed.");
            var scope = capabilities.Projects.FirstOrDefault(projectCapability => projectCapability.ProjectId == project.ProjectId);
            return new
            {
                device_id = peer.DeviceId,
                display_name = capabilities.DeviceName,
                reachable = true,
                processing_ready = capabilities.SupportsProcessing && scope != null,
                local = false,
                project_id = project.ProjectId,
                owner_epoch = scope?.OwnerEpoch ?? "",
                authority = capabilities.ProcessingScope
            };
        }
        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException
            or OperationCanceledException or SecureLanRemoteException
            or System.Security.Authentication.AuthenticationException)
        {
            // Connection, timeout, remote and authentication failures become an unreachable entry.
            // It carries an error text in place of project_id and owner_epoch, so one bad peer
            // does not fail the whole listing.
            return new
            {
                device_id = peer.DeviceId,
                display_name = peer.DeviceName,
                reachable = false,
                processing_ready = false,
                error = "Computer unavailable or access requires approval."
            };
        }
        finally
        {
            if (entered) probeSlots.Release();
        }
    }

    private static string Value(JsonObject arguments, string key)
    {
        // A missing key or a JSON null both give an empty string, which callers treat as "not
        // supplied".
        if (arguments[key] == null) return "";
        // Non-string values and strings over 256 characters are rejected with the key's name; for
        // example, {"job_id": 5} gives "Invalid job_id.".
        if (arguments[key] is not JsonValue value || !value.TryGetValue<string>(out string? text) || text.Length > 256)
            throw new ArgumentException("Invalid " + key + ".");
        return text;
    }
    /// <summary>
    /// Turns an empty string back into null for optional request fields.
    /// </summary>
    private static string? Null(string value) => value.Length == 0 ? null : value;
}
