/*
 * Runs one device processing job from the command line and builds the job service that performs
 * it. RunAsync checks the background pause state and the license, wires a registry, settings store
 * and policy store into a DeviceJobService through DeviceJobRuntime.Create, parses an optional job
 * id, runs that job or the next one, and prints the result as JSON. It exits 0 on success or a
 * skip, and 1 on a blocked license, bad arguments, a thrown error, or a failed, revoked, cancelled
 * or stale job. Create supplies an authorization callback: the project must exist and be locally
 * owned, then the local owner is accepted and any other requester goes to the policy store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class DeviceJobCommand
{
    public const string CommandSwitch = "--run-device-job";

    public static bool IsRequested(IReadOnlyList<string> args)
        => args.Count > 0 && args[0] == CommandSwitch;

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            var controlState = BackgroundRuntimeState.Read();
            // A suspended state returns 0 before the license is checked or any store is built.
            if (controlState.WorkSuspended)
            {
                await Console.Out.WriteLineAsync("Device processing skipped: background work is paused or explicitly quit.");
                return 0;
            }
            var licenseStatus = await LicenseGate.CheckAsync().ConfigureAwait(false);
            if (!licenseStatus.Licensed)
            {
                await Console.Error.WriteLineAsync(LicenseGate.BlockedMessage(licenseStatus));
                return 1;
            }

            var registry = new FenviTiaRegistryService("");
            var settings = new SecureLanSettingsStore();
            var policies = new DeviceAccessPolicyStore(settings);
            var jobs = DeviceJobRuntime.Create(registry, policies);
            string jobId = "";
            // Arguments after the switch must come as "--job-id <id>" pairs. Any other token, or a
            // trailing --job-id with no value, throws and ends in exit code 1 through the catch.
            // The id must be 32 hex digits without hyphens (format "N"). If the flag repeats, the
            // last id wins.
            for (int i = 1; i < args.Count; i++)
            {
                if (args[i] != "--job-id" || i + 1 >= args.Count)
                    throw new ArgumentException("Only --job-id is supported for a processing worker.");
                jobId = args[++i];
                if (!Guid.TryParseExact(jobId, "N", out _))
                    throw new ArgumentException("Invalid job ID.");
            }
            // An empty id leaves the choice of job to RunNextAsync.
            var result = string.IsNullOrEmpty(jobId)
                ? await jobs.RunNextAsync()
                : await jobs.RunJobAsync(jobId);
            await Console.Out.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(result));
            // A null result exits 0, because the pattern test fails on null.
            return result?.State is DeviceJobState.Failed or DeviceJobState.PermissionRevoked or DeviceJobState.Cancelled or DeviceJobState.Stale ? 1 : 0;
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync(exception.Message);
            return 1;
        }
    }
}

public static class DeviceJobRuntime
{
    public static bool IsLocallyOwned(FenviTiaProject project, string? profileRoot = null)
        => DeviceProjectOwnership.IsLocallyOwned(project, profileRoot);

    public static LanSharedProject DescribeProject(FenviTiaRegistryService registry, FenviTiaProject project)
        => new()
        {
            ProjectId = project.ProjectId,
            Name = project.Name,
            ProjectFolder = project.ProjectFolder,
            SourceFolder = project.SourceFolder,
            IsLocallyOwned = IsLocallyOwned(project),
            Sharing = project.LanSharing ?? new LanProjectSharingSettings()
        };

    public static DeviceJobService Create(
        FenviTiaRegistryService registry,
        DeviceAccessPolicyStore policies)
    {
        // A resolver is set only if none exists yet. It scans the registry list for the id and
        // returns the loaded project's description, or null when nothing matches.
        policies.ProjectResolver ??= id => registry.ListProjects().FirstOrDefault(item => item.ProjectId == id) is { } match
            ? DescribeProject(registry, registry.LoadProject(match.ProjectFilePath))
            : null;
        return new DeviceJobService(registry, new()
        {
            Authorize = (requester, projectId, kind) =>
            {
                try
                {
                    var item = registry.ListProjects().FirstOrDefault(entry => entry.ProjectId == projectId);
                    if (item is null) return new DeviceJobAuthorization { Reason = "The project is unavailable on this device." };
                    var project = registry.LoadProject(item.ProjectFilePath);
                    if (!IsLocallyOwned(project))
                        return new DeviceJobAuthorization { Reason = "This imported project requires processing on its owning device." };
                    // The literal requester "local-owner" skips the policy store, and its epoch is
                    // "local-owner:" plus the project id.
                    if (requester == "local-owner")
                        return new DeviceJobAuthorization { Allowed = true, Epoch = "local-owner:" + project.ProjectId };
                    var decision = policies.Authorize(requester, DescribeProject(registry, project), DeviceAccessCapability.Processing);
                    return new DeviceJobAuthorization { Allowed = decision.Allowed, Epoch = decision.Epoch, Reason = decision.Reason };
                }
                catch (Exception)
                {
                    // Any exception from listing, loading or the policy check becomes a denial
                    // with a generic reason and Allowed left unset, so no error reaches the job
                    // service.
                    return new DeviceJobAuthorization
                    {
                        Reason = "Project ownership or device permission could not be verified. Restore the project or review device access."
                    };
                }
            }
        });
    }
}
