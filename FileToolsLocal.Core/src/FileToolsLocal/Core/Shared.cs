/*
 * Activity and license enums; ActivityState aliases like Active and Error equal Working and
 * Failed, so comparisons can't tell them apart.
 */
namespace FileToolsLocal.Core;

public enum ActivityOverlayMode { ActiveJobs, TrayOnly, ErrorsOnly }
public enum ActivityState { Idle, Working, Paused, Completed, Failed, NeedsAttention, Active = Working, Preparing = Working, Complete = Completed, Warning = NeedsAttention, Error = Failed }
public enum LicenseStatus { Valid, Suspended, Expired, Revoked, NotFound, ServiceUnavailable }
