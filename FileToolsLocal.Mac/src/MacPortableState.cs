/*
 * Describes a portable project for display and bundles the operations on it: two immutable records
 * hold a project snapshot and its activity entries, and a class of caller-supplied delegates reads
 * the view and runs each action.
 */
using FileToolsLocal.Core;
namespace FileToolsLocal.Mac;
internal sealed record PortableActivityView(string Id,string When,string Action,string Person,string Machine,string Model,string Client,string Trust,string Approval,string Detail,bool CanApprove,bool CanShare);
internal sealed record PortableProjectView(string Name,string Status,string Detail,string LastSync,string Folder,bool IsOwner,bool CanExport,IReadOnlyList<PortablePersonView> People,IReadOnlyList<PortableActivityView> Activity);
/// <summary>
/// All sixteen delegates are required and init-only, so an object initializer must set every one,
/// and none can change afterwards.
/// </summary>
internal sealed class PortableProjectActions
{
    /// <summary>
    /// Read and LocalProfileName are synchronous; every other delegate returns a Task and takes a
    /// CancellationToken last.
    /// </summary>
    public required Func<PortableProjectView> Read{get;init;}
    public required Func<string> LocalProfileName{get;init;}
    public required Func<string,CancellationToken,Task> UpdateProfile{get;init;}
    public required Func<CancellationToken,Task<PortableSharePreview>> Preview{get;init;}
    public required Func<string,string,CancellationToken,Task> Export{get;init;}
    public required Func<string,string,CancellationToken,Task<PortableImportPreview>> Inspect{get;init;}
    /// <summary>
    /// Arguments are positional (five strings, a bool, then a string), so callers must keep that
    /// order.
    /// </summary>
    public required Func<string,string,string,string,string,bool,string,CancellationToken,Task> Import{get;init;}
    public required Func<string,CancellationToken,Task> Connect{get;init;}
    public required Func<CancellationToken,Task> Disconnect{get;init;}
    public required Func<CancellationToken,Task> Sync{get;init;}
    public required Func<CancellationToken,Task> Publish{get;init;}
    public required Func<string,CancellationToken,Task> RequestAccess{get;init;}
    public required Func<string,string,bool,CancellationToken,Task> Approve{get;init;}
    public required Func<string,CancellationToken,Task> Revoke{get;init;}
    public required Func<string,CancellationToken,Task> ApproveDecision{get;init;}
    public required Func<string,CancellationToken,Task> ShareNote{get;init;}
}
