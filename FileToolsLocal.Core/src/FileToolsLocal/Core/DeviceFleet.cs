/*
 * Enumerations for fleet roles, device capabilities, and device and fleet job states. FleetRole
 * and FleetJobState serialize as member names under System.Text.Json, and DeviceJobKind and
 * DeviceJobState do so under both System.Text.Json and Newtonsoft.Json. DeviceAccessCapability has
 * no converter, so it serializes as a number. Renaming a member changes the JSON it produces.
 */
using System.Text.Json.Serialization;

namespace FileToolsLocal.Core;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FleetRole { Standalone, Coordinator, Worker }

public enum DeviceAccessCapability { DataAccess, Processing, MemoryRead, MemoryContribute }

[JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum DeviceJobKind
{
    PrepareProject,
    IndexProject
}

[JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum DeviceJobState
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
    PermissionRevoked,
    Stale,
    Expired
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FleetJobState
{
    Queued,
    Sending,
    Processing,
    Returning,
    Checking,
    Ready,
    Failed,
    Cancelled,
    Stale,
    PermissionRevoked
}
