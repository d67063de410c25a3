using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>The jobs between this computer and one paired computer.</summary>
internal sealed class PeerDeviceJobs
{
    /// <summary>Jobs the paired computer asked this computer to run.</summary>
    public IReadOnlyList<DeviceJob> ReceivedJobs { get; init; } = [];
    /// <summary>Jobs this computer asked the paired computer to run, as that computer reports them.</summary>
    public IReadOnlyList<DeviceJob> MySubmittedJobs { get; init; } = [];
}

/// <summary>Job reads the inline jobs panel makes through the sharing coordinator.</summary>
internal static class LanSharingCoordinatorJobs
{
    /// <summary>
    /// The jobs this computer's job service holds, newest first; selfOnly keeps those queued here
    /// by this computer's owner.
    /// </summary>
    public static Task<IReadOnlyList<DeviceJob>> LocalJobTasksAsync(this LanSharingCoordinator coordinator, bool selfOnly, CancellationToken token = default) =>
        Jobs(coordinator).ListAsync(selfOnly ? DeviceJobService.LocalRequesterId : null, null, token);

    /// <summary>
    /// Jobs the peer sent to this computer, read locally, and jobs this computer sent to the peer,
    /// read from the peer over the paired connection.
    /// </summary>
    public static async Task<PeerDeviceJobs> LoadDeviceJobsAsync(this LanSharingCoordinator coordinator, LanKnownPeer peer, CancellationToken token = default)
    {
        var received = await Jobs(coordinator).ListAsync(peer.DeviceId, null, token);
        await using var session = await coordinator.Client.ConnectAsync(peer, token);
        var submitted = await session.ListJobsAsync("*", token);
        return new PeerDeviceJobs { ReceivedJobs = received, MySubmittedJobs = submitted };
    }

    private static DeviceJobService Jobs(LanSharingCoordinator coordinator) =>
        coordinator.DeviceJobs ?? throw new InvalidOperationException("Start Central Brain normally to see device jobs.");
}
