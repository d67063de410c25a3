/*
 * Runs index maintenance or reports index status with no UI, as a command whose first argument
 * picks the mode and whose return value is the process exit code. Maintenance first checks the
 * stored background runtime state and then the licence, and returns 0 when either one blocks work,
 * so a skip does not read as a failure. It then drives a coordinator through one pass, either over
 * all registered projects or over the single project file named by --project-file. For a single
 * project it prints the same indented JSON that status mode builds from the queue store. Errors in
 * either mode are written to standard error and return 1.
 */
using FileToolsLocal.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace FileToolsLocal.Mac;
/// <summary>
/// Headless entry point used by Launch Agents and login reconciliation. It never
/// instantiates Avalonia and never creates or shows projection/search surfaces.
/// </summary>
internal static class IndexMaintenanceCommand
{
    public const string MaintenanceSwitch = "--run-index-maintenance";
    public const string StatusSwitch = "--index-status";
    public const string WorkActivitySwitch = "--report-work-activity";

    /// <summary>
    /// Only the first argument is checked, and case is ignored. Options that follow it are read by
    /// OptionalArgument.
    /// </summary>
    public static bool IsMaintenanceRequested(IReadOnlyList<string> args)
        => args.Count > 0 && string.Equals(args[0], MaintenanceSwitch, StringComparison.OrdinalIgnoreCase);

    public static bool IsStatusRequested(IReadOnlyList<string> args)
        => args.Count > 0 && string.Equals(args[0], StatusSwitch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 0 on completion and on deliberate skips, and 1 on any exception. Every awaited call
    /// gets CancellationToken.None, so nothing here can cancel a pass.
    /// </summary>
    public static async Task<int> RunMaintenanceAsync(IReadOnlyList<string> args)
    {
        try
        {
            var runtime = BackgroundRuntimeState.Read();
            // A paused or explicitly quit state skips the pass with exit code 0, so it is not
            // reported as an error.
            if (runtime.WorkSuspended)
            {
                await Console.Out.WriteLineAsync(
                    "Automatic index maintenance skipped: background work is paused or the app was explicitly quit.");
                return 0;
            }

            var licence = await LicenseGate.CheckAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // An unlicensed run is written to the app support log as well as to standard output,
            // and it still exits with 0.
            if (!licence.Licensed)
            {
                var blocked = "Automatic index maintenance skipped: " + LicenseGate.BlockedMessage(licence);
                AppSupportLog.Info(blocked);
                await Console.Out.WriteLineAsync(blocked);
                return 0;
            }

            var registry = new FenviTiaRegistryService("");
            // Watchers are disabled because the process runs one pass and exits.
            // ForceImmediateChanges matches the forceImmediate flag that RunOnceAsync receives
            // below.
            var options = new FenviTiaIndexCoordinatorOptions
            {
                EnableWatchers = false,
                ForceImmediateChanges = true,
                RespectBackgroundRuntimeState = true
            };
            using var coordinator = new FenviTiaIndexCoordinator(registry, options);
            // This flag may appear anywhere in args and is matched case-sensitively, unlike the
            // mode switches.
            var reportWorkActivity = args.Any(arg =>
                string.Equals(arg, WorkActivitySwitch, StringComparison.Ordinal));
            var announcedWork = false;
            // Prints the marker line at most once per run, on the first status update whose
            // operation counts as substantive, and only when the flag was given. Flush writes it
            // out at once instead of leaving it in a buffer until the pass ends.
            coordinator.StatusChanged += (_, update) =>
            {
                if (!reportWorkActivity || announcedWork
                    || !IndexWorkerActivityProtocol.IsSubstantiveOperation(update.Operation))
                    return;
                announcedWork = true;
                Console.Out.WriteLine("CENTRAL_BRAIN_INDEX_WORK_STARTED_V1");
                Console.Out.Flush();
            };
            // Without --project-file every registered project is processed. With it, only that
            // project is processed and its status JSON is printed.
            var projectFile = OptionalArgument(args, "--project-file", "");
            if (string.IsNullOrWhiteSpace(projectFile))
            {
                await coordinator.RunOnceAsync(
                    forceImmediate: true,
                    CancellationToken.None).ConfigureAwait(false);
                await Console.Out.WriteLineAsync(
                    "Automatic index maintenance completed for registered projects.");
            }
            else
            {
                // Unlike --root in status mode, --project-file names the project file itself
                // rather than its root folder. It is made absolute against the current directory
                // before loading.
                var path = Path.GetFullPath(projectFile);
                var project = registry.LoadProject(path);
                await coordinator.RunProjectOnceAsync(project, CancellationToken.None)
                    .ConfigureAwait(false);
                await Console.Out.WriteLineAsync(BuildStatusJson(project, registry));
            }
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
    }

    public static async Task<int> RunStatusAsync(IReadOnlyList<string> args)
    {
        try
        {
            var root = RequiredArgument(args, "--root");
            await Console.Out.WriteLineAsync(GetStatusJson(root));
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// When a folder has no .lorranor/project.json, the result is still valid JSON with a state
    /// message and zeroed counts, not an exception.
    /// </summary>
    public static string GetStatusJson(string root)
    {
        var normalized = Path.GetFullPath(root);
        var projectFile = Path.Combine(normalized, ".lorranor", "project.json");
        if (!File.Exists(projectFile))
        {
            return new JsonObject
            {
                ["state"] = "Not a Central Brain project",
                ["may_be_stale"] = true,
                ["pending_changes"] = 0,
                ["failed_changes"] = 0,
                ["last_successful_index_utc"] = ""
            }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        var registry = new FenviTiaRegistryService("");
        var project = registry.LoadProject(projectFile);
        return BuildStatusJson(project, registry);
    }

    private static string BuildStatusJson(
        FenviTiaProject project,
        FenviTiaRegistryService registry)
    {
        var status = new FenviTiaIndexQueueStore(registry).GetStatusReadOnly(project);
        return new JsonObject
        {
            ["project"] = project.Name,
            ["automatic_indexing_enabled"] = project.AutomaticIndexing?.Enabled ?? true,
            ["state"] = status.State,
            ["may_be_stale"] = status.MayBeStale,
            ["pending_changes"] = status.PendingChanges,
            ["failed_changes"] = status.FailedChanges,
            ["full_rebuild_required"] = status.FullRebuildRequired,
            ["last_successful_index_utc"] = status.LastSuccessfulIndexUtc,
            ["last_reconcile_utc"] = status.LastReconcileUtc,
            ["last_error"] = status.LastError
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Throws when the option is absent, has no value after it, or has a blank value. The message
    /// reaches standard error through the callers' catch blocks.
    /// </summary>
    private static string RequiredArgument(
        IReadOnlyList<string> args,
        string name)
    {
        var value = OptionalArgument(args, name, "");
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Missing required " + name + " argument.");
        return value;
    }

    private static string OptionalArgument(
        IReadOnlyList<string> args,
        string name,
        string fallback)
    {
        // The loop starts at 1 because args[0] is the mode switch, and it stops before the last
        // element because a name there would have no value after it. The first match wins:
        // [--index-status, --root, /a, --root, /b] gives /a.
        for (var i = 1; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return fallback;
    }
}
