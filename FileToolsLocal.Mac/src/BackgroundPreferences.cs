using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>
/// How Central Brain behaves while its main window is closed. Saved by ApplicationBackgroundHost.
/// </summary>
public sealed class BackgroundPreferences
{
    public bool KeepRunningWhenClosed { get; set; } = true;
    public bool LaunchAtLogin { get; set; }
    public bool ShowActivityOverlay { get; set; } = true;
    public ActivityOverlayMode OverlayMode { get; set; } = ActivityOverlayMode.ActiveJobs;
    /// <summary>
    /// Last position the user dragged the activity overlay to, in screen pixels; null until moved.
    /// </summary>
    public int? OverlayX { get; set; }
    public int? OverlayY { get; set; }
}
