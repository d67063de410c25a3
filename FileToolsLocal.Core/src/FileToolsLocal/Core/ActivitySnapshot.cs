/*
 * Holds immutable snapshots of background activity and decides whether the activity overlay shows
 * them and where. Update stores each new snapshot. A change of Id or State clears any dismissal
 * and restarts the completion timer. Warning and Error snapshots survive later Idle updates until
 * ResolveAttention clears them. ShouldShow combines the overlay mode, the dismissed pair, the
 * attention flag and the completion expiry. ClampPosition is a separate pure helper for placing
 * the window.
 */
namespace FileToolsLocal.Core;

public sealed record ActivitySnapshot
{
    public string Id { get; init; } = "";
    public string ProjectName { get; init; } = "Central Brain";
    public string Message { get; init; } = "";
    public string Detail { get; init; } = "";
    public ActivityState State { get; init; } = ActivityState.Idle;
    public int CompletedItems { get; init; }
    public int TotalItems { get; init; }
    public bool CanPause { get; init; }
    public bool SchedulingPaused { get; init; }
    public bool CanCancel { get; init; }
    public bool CanUndo { get; init; }
    /// <summary>
    /// Only Warning and Error count as needing attention. Update's idle guard, ResolveAttention and
    /// the ErrorsOnly mode all depend on this.
    /// </summary>
    public bool RequiresAttention => State is ActivityState.Warning or ActivityState.Error;
}

/// <summary>
/// Deterministic display policy for background activity. Completion states
/// are temporary successes; errors, warnings and required actions stay
/// visible until the matching activity reports a different state.
/// </summary>
public sealed class ActivityPresentation
{
    public static readonly TimeSpan CompletionDuration = TimeSpan.FromSeconds(6);
    /// <summary>
    /// The Id and State pair hidden by Dismiss. Both parts must match, so a new state of the same
    /// activity shows again.
    /// </summary>
    private (string Id, ActivityState State)? _dismissed;
    public ActivitySnapshot Current { get; private set; } = new();
    public DateTimeOffset? CompletionExpiresAt { get; private set; }

    public void Update(ActivitySnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.State == ActivityState.Idle && Current.RequiresAttention)
            return; // Keep actionable errors until explicitly resolved.

        // Same Id and State means only progress or text changed. The snapshot is still stored, but
        // the dismissal and expiry are kept, so repeated Completed updates do not extend the
        // six-second window.
        var changed = snapshot.Id != Current.Id || snapshot.State != Current.State;
        Current = snapshot;
        if (!changed)
            return;
        _dismissed = null;
        // A Completed snapshot that arrives at time T hides at T plus 6 seconds; any other new
        // state has no expiry.
        CompletionExpiresAt = snapshot.State == ActivityState.Completed
            ? now + CompletionDuration
            : null;
    }

    public bool ResolveAttention(string activityId)
    {
        // Only the activity that currently needs attention can be resolved. A different id, or a
        // non-attention state, returns false and changes nothing.
        if (!Current.RequiresAttention || Current.Id != activityId)
            return false;
        // Resets to the default Idle snapshot, so later Idle updates are accepted again by Update.
        Current = new ActivitySnapshot();
        CompletionExpiresAt = null;
        _dismissed = null;
        return true;
    }

    public void Dismiss()
        => _dismissed = (Current.Id, Current.State);

    public void Reveal()
        => _dismissed = null;

    public bool ShouldShow(ActivityOverlayMode mode, DateTimeOffset now)
    {
        // TrayOnly never shows. A null _dismissed never equals the current pair, so nothing is
        // hidden until Dismiss is called.
        if (mode == ActivityOverlayMode.TrayOnly ||
            Current.State == ActivityState.Idle ||
            _dismissed == (Current.Id, Current.State))
            return false;
        if (mode == ActivityOverlayMode.ErrorsOnly && !Current.RequiresAttention)
            return false;
        // Non-completed states stay visible. Completed stays visible only while now is before the
        // expiry set in Update.
        return Current.State != ActivityState.Completed ||
               CompletionExpiresAt is { } hideAt && hideAt > now;
    }

    /// <summary>
    /// Keeps a native activity window fully inside the presentation area.
    /// Callers must use actual window bounds rather than fixed dimensions.
    /// </summary>
    public static (int X, int Y) ClampPosition(
        int x,
        int y,
        int width,
        int height,
        int areaX,
        int areaY,
        int areaWidth,
        int areaHeight)
        => (
            Math.Clamp(
                x,
                areaX,
                areaX + Math.Max(0, areaWidth - Math.Max(0, width))),
            Math.Clamp(
                y,
                areaY,
                areaY + Math.Max(0, areaHeight - Math.Max(0, height))));
}
