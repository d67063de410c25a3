/*
 * Runs three parts of the hub window. The fleet page polls approved paired workers, this
 * computer's worker status and the coordinator's job list, then rebuilds its panels. The inventory
 * dialog saves a one-off CSV and can register or keep a living export target with the background
 * host. The live inventory panel shows a project's living target. Fleet refreshes run when the
 * page attaches, on timer ticks, on the refresh button and after queueing or cancelling work. The
 * attached and loading flags stop refreshes from overlapping and from touching a detached page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Styling;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private sealed partial class FleetPageState {
        /// <summary>
        /// Gathers remote, local and queue data before clearing any panel, so a failure leaves the
        /// previous contents in place and only sets the status text.
        /// </summary>
        internal async Task RefreshAsync()
        {
            // A call made while another refresh is running is dropped, not queued. For example, a
            // timer tick during a slow peer connection does nothing.
            if (!attached || loading)
            return;
            loading=true;
            try
            {
                // The previous token source is replaced. The new one cancels itself after 6
                // seconds and is shared by every peer call and the local status call. OnDetached
                // also cancels it.
                refreshCancellation?.Dispose();
                refreshCancellation=new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var token=refreshCancellation.Token;
                var fleet=host.FleetSettings.Load();
                // Only known peers whose DeviceId is in ApprovedWorkerIds are contacted, all at
                // once. Each lambda catches its own exceptions, so WhenAll yields one (peer,
                // label, message) tuple per contacted peer.
                var remoteStatuses=Task.WhenAll(peers.Where(p=>fleet.ApprovedWorkerIds.Contains(p.DeviceId)).Select(async peer=>{
                try
                {
                    await using var session=await hub._lanSharing.Client.ConnectAsync(peer,token);
                    var capabilities=await session.GetFleetCapabilitiesAsync(token);
                    // Busy takes precedence over Available. A worker that is neither is shown as
                    // Paused.
                    return (peer,capabilities.Busy?"Working":capabilities.Available?"Available":"Paused",capabilities.Message);
                } catch(SecureLanRemoteException remote)
                {
                    // An error code containing "permission" or "denied", in any letter case, maps
                    // to Needs approval. Any other remote error maps to Needs attention.
                    return (peer,remote.ErrorCode.Contains("permission",StringComparison.OrdinalIgnoreCase)||remote.ErrorCode.Contains("denied",StringComparison.OrdinalIgnoreCase)?"Needs approval":"Needs attention",remote.Message);
                } catch(Exception)
                {
                    // Any other failure, including the 6-second token cancellation, reports the
                    // worker as Offline.
                    return (peer,"Offline","Could not reach this worker. Check its connection and Central Brain.");
                }
                }));
                var live=await remoteStatuses;
                var jobs=await host.FleetCoordinator.ListJobsAsync();
                // Local status is fetched only when this computer's role is Worker. Otherwise
                // local stays null and the page says so below.
                var local=fleet.Role==FleetRole.Worker?await Task.Run(()=>host.FleetWorker.GetLocalStatusAsync(token),token):null;
                // Detaching during the awaits above leaves the controls untouched.
                if(!attached)
                return;
                localWorker.Children.Clear();
                // Precedence: Busy gives Working, then PauseNewWork or a suspended background
                // runtime gives Paused, then ResourcesEnabled gives Available, else Resources off.
                if(local!=null)
                localWorker.Children.Add(InfoText($"{(local.Busy?"Working":fleet.PauseNewWork||BackgroundRuntimeState.Read().WorkSuspended?"Paused":fleet.ResourcesEnabled?"Available":"Resources off")} · {local.StoredBytes:N0} bytes in temporary worker storage"));
                // Shows the 20 most recently updated local jobs. A null local yields an empty
                // sequence.
                foreach(var job in local?.Jobs.OrderByDescending(j=>j.UpdatedUtc).Take(20)??[])
                localWorker.Children.Add(InfoText(job.Offer.JobId+" · "+job.State+" · "+job.Message));
                if(local==null)
                localWorker.Children.Add(InfoText("This computer is not configured as a worker."));
                liveWorkers.Children.Clear();
                foreach(var worker in live)
                {
                    // Only removes the device from the approved set. The row stays visible until
                    // the next refresh, which will no longer contact it.
                    var remove=Button("Remove from fleet",delegate{try{host.FleetSettings.Update(s=>s.ApprovedWorkerIds.Remove(worker.Item1.DeviceId));status.Text="Worker removed from this fleet. Pairing and separate project sharing are unchanged.";}catch(Exception exception){status.Text=exception.Message;}});
                    liveWorkers.Children.Add(Section(worker.Item1.DeviceName+" · "+worker.Item2,InfoText(worker.Item3),remove));
                }
                // Empty when no approved ID matches a known peer, as well as when none is
                // approved.
                if(live.Length==0)
                liveWorkers.Children.Add(InfoText("No workers selected. Choose paired computers in Fleet setup above."));
                queue.Children.Clear();
                // Lists at most the 50 most recently updated jobs.
                foreach(var job in jobs.OrderByDescending(j=>j.UpdatedUtc).Take(50))
                {
                    // The follow-up refresh is skipped by the loading guard if another refresh is
                    // still running.
                    var cancel=Button("Cancel",async delegate{try{await host.FleetCoordinator.CancelAsync(job.JobId);await RefreshAsync();}catch(Exception exception){status.Text="Could not cancel job: "+exception.Message;}});
                    // Cancel appears only for Queued, Sending, Processing, Returning and Checking
                    // jobs.
                    cancel.IsVisible=job.State is FleetJobState.Queued or FleetJobState.Sending or FleetJobState.Processing or FleetJobState.Returning or FleetJobState.Checking;
                    // Byte progress is appended only when TotalBytes is positive, e.g. " ·
                    // 512/2048 bytes".
                    queue.Children.Add(Section(job.FileName+" · "+job.State,InfoText(job.Message+(job.TotalBytes>0?$" · {job.ProgressBytes}/{job.TotalBytes} bytes":"")),cancel));
                }
                if(jobs.Count==0)
                queue.Children.Add(InfoText("No fleet jobs yet."));
            } catch(Exception exception)
            {
                status.Text="Fleet jobs unavailable: "+exception.Message;
            } finally
            {
                // Cleared in finally so an exception cannot block every later refresh.
                loading=false;
            }
        }

        internal async void OnQueueProjectClicked(object c,RoutedEventArgs d)
        {
            try
            {
                // SelectedIndex is used directly as an index into owned, so the two lists must
                // stay in the same order.
                if(projects.SelectedIndex<0)
                throw new InvalidOperationException("Choose a project first.");
                // The status line reports the count of the returned collection as the number of
                // file jobs.
                var result=await host.FleetCoordinator.QueueProjectAsync(owned[projects.SelectedIndex].ProjectId);
                host.WakeFleetWork();
                status.Text=$"Queued {result.Count} file jobs.";
                await RefreshAsync();
            } catch(Exception exception)
            {
                status.Text="Work was not queued: "+exception.Message;
            }
        }

        internal async void OnRefreshClicked(object c,RoutedEventArgs d)
        {
            await RefreshAsync();
        }

        internal async void OnTimerTick(object c,EventArgs d)
        {
            await RefreshAsync();
        }

        internal async void OnAttached(object c,VisualTreeAttachmentEventArgs d)
        {
            // attached is set first so the refresh guard lets this call through. The timer starts
            // only after the first refresh completes.
            attached=true;await RefreshAsync();timer.Start();
        }

        internal void OnDetached(object c,VisualTreeAttachmentEventArgs d)
        {
            // Cancelling aborts pending peer and local calls. The in-flight refresh then finds
            // attached false and stops.
            attached=false;timer.Stop();refreshCancellation?.Cancel();
        }

        internal async void OnShareBrainClicked(object c,RoutedEventArgs d)
        {
            await hub.NavigateAsync(HubRoute.ShareBrain,"",true);
        }

        internal async void OnLeaveFleetClicked(object c,RoutedEventArgs d)
        {
            // Nothing changes unless the user confirms.
            if(await hub.ConfirmProceedAsync("Leave this fleet?","Processing permission on this computer will be turned off and active fleet work will stop. Pairing and separate project sharing stay in place.","Leave fleet"))
            {
                try
                {
                    // A single update returns to Standalone, turns resources off, clears the
                    // coordinator and empties the approved workers. RenderRoute then redraws the
                    // current route.
                    host.FleetSettings.Update(s=>{s.Role=FleetRole.Standalone;s.ResourcesEnabled=false;s.CoordinatorDeviceId="";s.ApprovedWorkerIds.Clear();});
                    hub.RenderRoute();
                } catch(Exception exception)
                {
                    status.Text="Could not leave fleet: "+exception.Message;
                }
            }
        }
    }
    /// <summary>
    /// Holds the export dialog's controls and context. When application is true, the export covers
    /// the whole app and project is not read.
    /// </summary>
    private sealed class InventoryExportState {
        public bool application;

        public ProjectHubWindow owner;

        public InventoryExportService service;

        public FenviTiaProject project;

        public Button export;

        public Window window;

        public string title;

        public TextBlock feedback;

        public CheckBox living;

        public LivingInventoryExportTarget existingTarget;

        internal InventorySnapshot CaptureSnapshot()
        {
            // Project scope re-reads the project file from its registry path at capture time.
            if(!application)
            return service.CaptureProject(service.ReadProject(owner._registry.GetProjectFilePath(project)));
            return service.CaptureApplication();
        }

        internal async void OnExportClicked(object c,RoutedEventArgs d)
        {
            // Disabling the button prevents overlapping exports. The finally block re-enables it,
            // including when the picker is cancelled.
            export.IsEnabled=false;
            try
            {
                // The suggested name falls back to "project" when the slug is blank. For example,
                // slug "alpha" gives "alpha-inventory.csv".
                var storageFile=await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title="Save "+title,
                    SuggestedFileName=application?"central-brain-app-inventory.csv":(string.IsNullOrWhiteSpace(project.Slug)?"project":project.Slug)+"-inventory.csv",
                    DefaultExtension="csv",
                    ShowOverwritePrompt=true,
                    FileTypeChoices=[new FilePickerFileType("CSV inventory"){Patterns=["*.csv"]}]
                });
                if(storageFile==null)
                return;
                // A picked item without a local path raises an IOException, which the outer
                // handler shows as feedback.
                var path=storageFile.TryGetLocalPath()??throw new IOException("Choose a local file or a mounted drive.");
                // The snapshot is taken after a path is chosen. Capture and the CSV write run off
                // the UI thread.
                var latest=await Task.Run(CaptureSnapshot);
                await Task.Run(()=>service.ExportCsv(latest,path,true));
                feedback.Text="CSV saved: "+path;
                // Living updates need both the checkbox and a background host. project?.ProjectId
                // is null for application scope.
                if(living.IsChecked.GetValueOrDefault()&&owner._backgroundHost!=null)
                {
                    try
                    {
                        owner._backgroundHost.InventoryExports.ConfigureTarget(project?.ProjectId,path,true,true);
                        feedback.Text+="\nLive updates enabled at this location while Central Brain is running, including background mode.";
                        // Paths are compared as full paths using ProjectAssetService.PathComparer.
                        // Only a different location gets the note that the old CSV is kept.
                        if(existingTarget!=null&&!ProjectAssetService.PathComparer.Equals(System.IO.Path.GetFullPath(existingTarget.Path),System.IO.Path.GetFullPath(path)))
                        feedback.Text+="\nThe previous CSV stays in its old location as a snapshot.";
                    } catch(Exception exception)
                    {
                        feedback.Text+="\nThe snapshot was saved, but living updates could not be enabled: "+exception.Message;
                    }
                }
                else if(owner._backgroundHost!=null)
                {
                    // With the checkbox unchecked, an existing target at the same path is
                    // reconfigured with its own Enabled value, so overwriting it leaves its live
                    // state unchanged.
                    LivingInventoryExportTarget target=owner._backgroundHost.InventoryExports.GetTargetForScope(project?.ProjectId,true);
                    if(target!=null&&ProjectAssetService.PathComparer.Equals(System.IO.Path.GetFullPath(target.Path),System.IO.Path.GetFullPath(path)))
                    {
                        owner._backgroundHost.InventoryExports.ConfigureTarget(project?.ProjectId,path,target.Enabled,true);
                        feedback.Text+=target.Enabled?"\nThe existing live inventory remains enabled at this location.":"\nThis remains a snapshot; live updates are stopped.";
                    }
                }
                // This warning is appended whichever living-update branch ran.
                if(!latest.IsComplete)
                feedback.Text+="\nSome projects or files could not be read; see diagnostic rows.";
                owner.AppendLog("Inventory exported: "+path);
            } catch(Exception exception)
            {
                feedback.Text="Could not export inventory: "+exception.Message;
            } finally
            {
                export.IsEnabled=true;
            }
        }

        internal void OnCloseClicked(object c,RoutedEventArgs d)
        {
            window.Close();
        }
    }
    private sealed partial class LiveInventoryState {
        public LivingInventoryExportRunner runner;

        public FenviTiaProject project;

        public TextBlock status;

        public SelectableTextBlock location;

        public Button toggle;

        public Button open;

        public ProjectHubWindow owner;

        public TextBlock feedback;

        public bool attached;

        /// <summary>
        /// Reads the runner's current target for the project each time and maps it onto the labels
        /// and button states.
        /// </summary>
        internal void UpdateDisplay()
        {
            LivingInventoryExportTarget target=runner?.GetTargetForScope(project.ProjectId,true);
            // A missing runner or a configuration error disables both buttons and shows the reason
            // instead of target details.
            if(runner==null||!string.IsNullOrWhiteSpace(runner.ConfigurationError))
            {
            status.Text="Live inventory unavailable";
            location.Text=runner?.ConfigurationError??"Start Central Brain normally to manage live inventory.";
            toggle.IsEnabled=false;
            open.IsEnabled=false;
            return;
            }
            // There are three states: no target yet, enabled and not removed, or anything else,
            // which counts as a stopped snapshot.
            status.Text=(target==null?"Live inventory · preparing automatic CSV":(target.Enabled&&!target.IsRemoved?"Live inventory · updates on":"Inventory snapshot · updates stopped"));
            location.Text=target?.Path??(string.IsNullOrWhiteSpace(runner.DefaultTargetError)?"An automatic location will appear after background inventory discovery.":runner.DefaultTargetError);
            if(target!=null)
            {
            // Local time in the short "g" date/time format, or "Not written yet" when there is no
            // timestamp.
            status.Text+="\nLast update: "+(target.LastUpdatedUtc?.ToLocalTime().ToString("g")??"Not written yet");
            if(!string.IsNullOrWhiteSpace(target.LastError))
            status.Text=status.Text+"\nNeeds attention: "+target.LastError;
            }
            toggle.Content=((target!=null&&target.Enabled&&!target.IsRemoved)?"Stop live updates · keep snapshot":"Resume live updates");
            toggle.IsEnabled=target!=null;
            // Open is enabled only while the target file exists on disk.
            open.IsEnabled=(target!=null&&File.Exists(target.Path));
        }

        internal void OnOpenClicked(object c,RoutedEventArgs d)
        {
            // Looks the target up again at click time rather than reusing the displayed one.
            LivingInventoryExportTarget target=runner?.GetTargetForScope(project.ProjectId,true);
            if(target!=null)
            owner.OpenPath(target.Path);
        }

        internal void OnRefreshClicked(object c,RoutedEventArgs d)
        {
            UpdateDisplay();
        }
    }
}
