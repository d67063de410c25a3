using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

// Actions the inline Fleet screen (BuildFleetScreenCore in ProjectHubWindow.23.cs) calls; each
// hands on to the host's fleet settings store and fleet coordinator.
public sealed partial class ProjectHubWindow
{
    /// <summary>
    /// Saves the role, the approved workers (coordinator) or the chosen coordinator (worker),
    /// availability and pause. The coordinator index counts the paired peers by name, as the
    /// screen lists them.
    /// </summary>
    private Task SaveFleetSettingsAsync(int roleIndex, List<(string id, CheckBox box)> workers, int coordinatorIndex,
        bool available, bool paused, TextBlock status)
    {
        try
        {
            var role = (FleetRole)roleIndex;
            var peers = _lanSharing.Store.Load().KnownPeers.OrderBy(p => p.DeviceName).ToArray();
            if (role == FleetRole.Worker && (coordinatorIndex < 0 || coordinatorIndex >= peers.Length))
                throw new InvalidOperationException("Choose the paired coordinator first.");
            var approved = workers.Where(item => item.box.IsChecked == true).Select(item => item.id).ToList();
            if (approved.Count > FleetSettings.MaximumWorkers)
                throw new InvalidOperationException("Choose at most 11 workers.");
            _backgroundHost!.FleetSettings.Update(settings =>
            {
                settings.Role = role;
                settings.CoordinatorDeviceId = role == FleetRole.Worker ? peers[coordinatorIndex].DeviceId : "";
                settings.ApprovedWorkerIds = role == FleetRole.Coordinator ? approved : [];
                settings.ResourcesEnabled = available;
                settings.PauseNewWork = paused;
            });
            status.Text = "Fleet setup saved. Availability and permissions are checked again before work starts.";
        }
        catch (Exception ex)
        {
            status.Text = "Fleet setup was not saved: " + ex.Message;
        }
        return Task.CompletedTask;
    }

    private Task ShowLocalSharingAsync() => NavigateAsync(HubRoute.ShareBrain);

    /// <summary>Flips the pause on new fleet jobs and redraws the screen with the new state.</summary>
    private async Task PauseFleetJobsAsync()
    {
        try
        {
            var current = _backgroundHost!.FleetSettings.Load();
            _backgroundHost.FleetSettings.Update(settings => settings.PauseNewWork = !current.PauseNewWork);
            RenderRoute();
        }
        catch (Exception ex)
        {
            await ShowNoticeAsync("Fleet Mode", "Could not change availability: " + ex.Message);
        }
    }

    /// <summary>Leaves the fleet after confirmation; pairing and project sharing stay in place.</summary>
    private async Task ClearFleetSettingsAsync()
    {
        if (!await ConfirmProceedAsync("Leave this fleet?", "Processing permission on this computer will be turned off and active fleet work will stop. Pairing and separate project sharing stay in place.", "Leave fleet"))
            return;
        try
        {
            _backgroundHost!.FleetSettings.Update(settings =>
            {
                settings.Role = FleetRole.Standalone;
                settings.ResourcesEnabled = false;
                settings.CoordinatorDeviceId = "";
                settings.ApprovedWorkerIds.Clear();
            });
            RenderRoute();
        }
        catch (Exception ex)
        {
            await ShowNoticeAsync("Fleet Mode", "Could not leave fleet: " + ex.Message);
        }
    }

    private async Task CancelFleetJobAsync(string jobId)
    {
        try { await _backgroundHost!.FleetCoordinator.CancelAsync(jobId); }
        catch (Exception ex) { await ShowNoticeAsync("Fleet Mode", "Could not cancel job: " + ex.Message); }
    }

    /// <summary>Queues the project's files for the approved workers and wakes fleet work; returns the status line.</summary>
    private async Task<string> QueueFleetProcessingAsync(FenviTiaProject project)
    {
        var jobs = await _backgroundHost!.FleetCoordinator.QueueProjectAsync(project.ProjectId);
        _backgroundHost.WakeFleetWork();
        return $"Queued {jobs.Count} file jobs.";
    }

    /// <summary>The paired name of a worker, this computer, or the id when the worker is not paired.</summary>
    private string FleetWorkerName(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return "not assigned";
        if (deviceId == _backgroundHost?.Identity.DeviceId) return "This computer";
        return _lanSharing.Store.Load().KnownPeers.FirstOrDefault(p => p.DeviceId == deviceId)?.DeviceName ?? deviceId;
    }
}
