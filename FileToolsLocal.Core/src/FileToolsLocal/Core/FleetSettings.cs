namespace FileToolsLocal.Core;

public sealed class FleetSettings
{
    /// <summary>
    /// Validate rejects more approved worker IDs than this, so a fleet has one coordinator and at
    /// most eleven workers.
    /// </summary>
    public const int MaximumWorkers = 11;
    public int SchemaVersion { get; set; } = 1;
    public FleetRole Role { get; set; }
    public string CoordinatorDeviceId { get; set; } = "";
    public List<string> ApprovedWorkerIds { get; set; } = [];
    /// <summary>
    /// Update replaces this on every saved change, so a record stamped with an older value can be
    /// told apart from current settings.
    /// </summary>
    public string Epoch { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Token for every durable consent field. It is regenerated only when the consent scope changes,
    /// whereas Epoch changes on every settings update.
    /// </summary>
    public string ConsentRevision { get; set; } = Guid.NewGuid().ToString("N");
    public bool ResourcesEnabled { get; set; }
    public bool PauseNewWork { get; set; }
    /// <summary>
    /// Default of 1 GiB (1L &lt;&lt; 30); Validate only accepts values from 64 MiB to 16 GiB.
    /// </summary>
    public long MaxStorageBytes { get; set; } = 1L << 30;
}
