/*
 * Runs a project's due scheduled workflow as an ordered list of stages, and journals progress in a
 * per-project JSON file so an interrupted run continues with the stages it has not finished.
 * ExecuteDueAsync takes a project work lease, reloads the project, and checks suspension, manual
 * mode, imported portable projects and due time. It then reuses or creates an attempt tied to the
 * schedule's NextRunUtc. Each stage is journaled before and after the caller's executeStage
 * delegate runs. Completion, failure or NeedsAttention advances the schedule through
 * FinalizeSchedule, while cancellation or suspension leaves the attempt Interrupted and the
 * schedule untouched.
 */
using System.Text.Json;

namespace FileToolsLocal.Core;

/// <summary>
/// Journal record for one due moment, identified by ScheduleDueUtc. State takes the values Running,
/// Interrupted, Completed, Failed or NeedsAttention.
/// </summary>
public sealed class ScheduledWorkflowAttempt
{
    public string AttemptId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public DateTime ScheduleDueUtc { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public string State { get; set; } = "Running";
    public string CurrentStage { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// Resumed runs skip stages listed here. A stage that was started but not recorded before a
    /// stop runs again in full.
    /// </summary>
    public List<string> CompletedStages { get; set; } = new();
}

/// <summary>Runs due background workflow without requiring the operator to be watching.</summary>
public sealed class ScheduledWorkflowService
{
    private readonly FenviTiaRegistryService Registry;

    public ScheduledWorkflowService(FenviTiaRegistryService registry)
    {
        Registry = registry;
    }

    /// <summary>
    /// One journal per project, so starting an attempt for a new due moment overwrites the previous
    /// record.
    /// </summary>
    public string JournalPath(FenviTiaProject project) =>
        Path.Combine(Registry.GetProjectInternalFolder(project), "scheduled-workflow-attempt.json");

    public ScheduledWorkflowAttempt? ReadAttempt(FenviTiaProject project)
    {
        var path = JournalPath(project);
        if (!File.Exists(path)) return null;
        // Capped at 262,144 bytes (256 KiB) before reading. A file that deserializes to null is
        // rejected the same way.
        if (new FileInfo(path).Length > 262_144)
            throw new InvalidDataException("Scheduled attempt record exceeds its size limit.");
        return JsonSerializer.Deserialize<ScheduledWorkflowAttempt>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Scheduled attempt record is empty.");
    }

    /// <summary>
    /// Writes to a unique temp file with write-through and a flush to disk, then renames it over
    /// the journal. The temp file is deleted in finally if the move did not happen.
    /// </summary>
    public void SaveAttempt(
        FenviTiaProject project,
        ScheduledWorkflowAttempt attempt)
    {
        var path = JournalPath(project);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4 * 1024, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, attempt);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The order is fixed. "Cloud sync" appears only together with "Prepare" and needs at least one
    /// enabled connector. For example, PrepareFiles plus Publish gives ["Prepare", "Publish"]. An
    /// empty list lets an attempt complete at once.
    /// </summary>
    public static IReadOnlyList<string> Stages(FenviTiaProject project)
    {
        var stages = new List<string>();
        if (project.Workflow.PrepareFiles)
        {
            if (project.CloudSources.SyncBeforePrepare &&
                project.CloudSources.Connectors.Any(x => x.Enabled))
                stages.Add("Cloud sync");
            stages.Add("Prepare");
        }
        if (project.Workflow.ChunkAndEmbed) stages.Add("Chunk and embed");
        if (project.Workflow.Publish) stages.Add("Publish");
        if (project.Mcp.AutoDeployAfterSchedule) stages.Add("Refresh MCP files");
        return stages;
    }

    public async Task<ScheduledWorkflowAttempt?> ExecuteDueAsync(
        string projectFile,
        DateTime nowUtc,
        Func<FenviTiaProject, string, CancellationToken, Task> executeStage,
        CancellationToken token = default,
        string? leaseRoot = null,
        Func<bool>? workSuspended = null)
    {
        // A caller-supplied delegate takes precedence. Otherwise the runtime state is read again
        // on each call, so a pause set between stages is noticed.
        bool Suspended() =>
            workSuspended?.Invoke() ?? BackgroundRuntimeState.Read().WorkSuspended;
        if (Suspended()) return null;
        var project = Registry.LoadProject(projectFile);
        using var lease = await FenviTiaProjectWorkLock.TryAcquireAsync(
            project, token, leaseRoot).ConfigureAwait(false);
        // No lease means no work this round; the caller gets null, the same as "not due".
        if (lease == null) return null;
        // The GUI may have edited the project while this worker waited for its
        // lease. Reload under exclusion so an older snapshot cannot disable an
        // automatic schedule immediately after the other instance changed it.
        project = Registry.LoadProject(projectFile);
        if (Suspended() ||
            project.Portable is { Enabled: true, Imported: true } ||
            string.Equals(project.Schedule.Mode, "Manual", StringComparison.OrdinalIgnoreCase) ||
            !FenviTiaScheduler.IsDue(project.Schedule, nowUtc))
            return null;
        // Read only after the lease is held, so two workers cannot both resume the same attempt.
        var existing = ReadAttempt(project);
        // An attempt belongs to the exact due moment. A finished, failed or
        // attention-needing attempt for the same due moment is not retried;
        // a stopped same-due attempt remains resumable.
        if (existing != null &&
            existing.ScheduleDueUtc == project.Schedule.NextRunUtc &&
            existing.State is "Completed" or "Failed" or "NeedsAttention")
        {
            FinalizeSchedule(project, existing);
            return existing;
        }
        if (existing is { State: "Running" or "Interrupted" } &&
            existing.ScheduleDueUtc == project.Schedule.NextRunUtc)
        {
            // Resume the exact due moment rather than starting every remaining
            // stage over.
        }
        else
        {
            // Created when there is no journal, when the journal belongs to a different due
            // moment, or when its state is one not handled above. StartedUtc is set only here, so
            // it survives resumes.
            existing = new ScheduledWorkflowAttempt {
                AttemptId = Guid.NewGuid().ToString("N"),
                ProjectId = project.ProjectId,
                ScheduleDueUtc = project.Schedule.NextRunUtc!.Value,
                StartedUtc = nowUtc
            };
        }
        var attempt = existing;
        // Saved before any stage runs, so a crash from here on leaves the journal at Running,
        // which the resume branch picks up.
        attempt.State = "Running";
        attempt.Error = "";
        attempt.UpdatedUtc = DateTime.UtcNow;
        SaveAttempt(project, attempt);
        try
        {
            foreach (var stage in Stages(project))
            {
                token.ThrowIfCancellationRequested();
                // Checked before every stage, including ones that will be skipped. A pause saves
                // Interrupted and returns without advancing the schedule.
                if (Suspended())
                {
                    attempt.State = "Interrupted";
                    attempt.Error = "Paused; unfinished stages will resume.";
                    attempt.UpdatedUtc = DateTime.UtcNow;
                    SaveAttempt(project, attempt);
                    return attempt;
                }
                if (!attempt.CompletedStages.Contains(stage))
                {
                    // CurrentStage is persisted before the delegate runs, so the journal shows
                    // which stage was in progress if the process dies.
                    attempt.CurrentStage = stage;
                    attempt.UpdatedUtc = DateTime.UtcNow;
                    SaveAttempt(project, attempt);
                    await executeStage(project, stage, token).ConfigureAwait(false);
                    attempt.CompletedStages.Add(stage);
                    attempt.UpdatedUtc = DateTime.UtcNow;
                    SaveAttempt(project, attempt);
                }
            }
            attempt.State = "Completed";
            attempt.CurrentStage = "Finished";
            attempt.UpdatedUtc = DateTime.UtcNow;
            SaveAttempt(project, attempt);
            // Runs after Completed is saved. A crash in between leaves a Completed journal, which
            // the same-due branch above finalizes on the next call.
            FinalizeSchedule(project, attempt);
            return attempt;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the schedule due and rethrows. The next call for the same due
            // moment resumes from CompletedStages.
            attempt.State = "Interrupted";
            attempt.Error = "Worker stopped. Unfinished stages will resume.";
            attempt.UpdatedUtc = DateTime.UtcNow;
            SaveAttempt(project, attempt);
            throw;
        }
        catch (Exception ex)
        {
            // Failures are final for this due moment. The schedule advances, and later calls
            // return this attempt without running it again.
            attempt.State = ex is ScheduledWorkflowAttentionException ?
                "NeedsAttention" : "Failed";
            attempt.Error = ex.Message;
            attempt.UpdatedUtc = DateTime.UtcNow;
            SaveAttempt(project, attempt);
            FinalizeSchedule(project, attempt);
            throw;
        }
    }

    /// <summary>
    /// Reloads the project from disk and advances only if NextRunUtc still equals the attempt's due
    /// moment, so a schedule edited in the meantime is kept. LastRunUtc becomes the first start
    /// time, and the next run is computed from the last update. For example, an attempt due and
    /// started at 02:00 that finishes at 02:40 records 02:00 as the last run and derives the next
    /// run from 02:40.
    /// </summary>
    private void FinalizeSchedule(
        FenviTiaProject project,
        ScheduledWorkflowAttempt attempt)
    {
        var current = Registry.LoadProject(Registry.GetProjectFilePath(project));
        if (current.Schedule.NextRunUtc != attempt.ScheduleDueUtc) return;
        current.Schedule.LastRunUtc = attempt.StartedUtc;
        current.Schedule.NextRunUtc = FenviTiaScheduler.CalculateNextRunUtc(
            current.Schedule, attempt.UpdatedUtc);
        Registry.SaveProject(current);
    }
}

/// <summary>
/// Thrown from a stage to mark the attempt NeedsAttention instead of Failed. Both states end the
/// attempt and advance the schedule.
/// </summary>
public sealed class ScheduledWorkflowAttentionException : Exception
{
    public ScheduledWorkflowAttentionException(string message) : base(message) { }
}
