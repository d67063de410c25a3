namespace FileToolsLocal.Core;

public enum ActivityOverlayMode { Activity, TrayOnly, ErrorsOnly }
public enum ActivityState { Idle, Working, Paused, Completed, Failed, NeedsAttention }
/// <summary>
/// ServiceUnavailable lets a failed licence check be told apart from a real denial.
/// </summary>
public enum LicenseStatus { Valid, Suspended, Expired, Revoked, NotFound, ServiceUnavailable }
