namespace FileToolsLocal.Core;

public sealed class FenviTiaIndexCoordinatorOptions
{
    public bool ForceImmediateChanges { get; set; }
    public bool RespectBackgroundRuntimeState { get; set; }
    /// <summary>
    /// When set, a project's run is handed to this delegate instead.
    /// </summary>
    public Func<FenviTiaProject, CancellationToken, Task>? ExternalProjectRunner { get; set; }
    public ProjectSecretsStore? SecretsStore { get; set; }
    public string? WorkLeaseRoot { get; set; }
    /// <summary>
    /// Defaults: work every 5 seconds, and both change polling and idle processing every 30
    /// seconds.
    /// </summary>
    public TimeSpan ProcessInterval { get; set; } = TimeSpan.FromSeconds(5);
    public bool EnableWatchers { get; set; } = true;
    public TimeSpan ChangePollInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan IdleProcessInterval { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class IndexCoordinatorUpdateEventArgs : EventArgs
{
    /// <summary>
    /// Empty strings and a new status object stand in for unset values, so handlers need not check
    /// for null.
    /// </summary>
    public string ProjectId { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string Message { get; init; } = "";
    public ProjectIndexStatus Status { get; init; } = new();
    public string Operation { get; init; } = "";
}
