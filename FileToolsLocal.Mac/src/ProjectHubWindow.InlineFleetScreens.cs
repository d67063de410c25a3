/*
 * Builds four Avalonia views for the project hub window: the Fleet Mode screen, a modal CSV
 * inventory export dialog, an inline live-inventory panel for the open project, and a modal list
 * of living inventory exports. The fleet screen reads fleet settings, paired peers and locally
 * owned projects once when it is built. It then re-renders its job queue and worker status every
 * three seconds, but only while the screen is attached to the visual tree. The inventory views all
 * go through `_backgroundHost.InventoryExports`, and each rebuilds its own controls from that
 * runner's targets whenever it renders. The fleet screen and the living-exports window need a
 * running background host; the export dialog and the project panel only lose their live-update
 * options without one.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace FileToolsLocal.Mac
{
    public sealed partial class ProjectHubWindow : Window
    {
        /// <summary>
        /// Builds every control first and wires shared local state (`refreshing`,
        /// `refreshCancellation`) through closures, so the render helpers defined inside share the
        /// same `queue`, `liveWorkers` and `localWorker` panels.
        /// </summary>
        private Control BuildFleetScreenCore()
        {
            var root=new StackPanel{Spacing=14};
            root.Children.Add(PageHeading("Advanced · Fleet Mode",
                "One coordinator assigns approved project work to up to 11 workers: 12 computers total."));
            root.Children.Add(InfoText(
                "The coordinator schedules work. The project owner checks and applies results. Computers connect directly on your local network; no cloud relay is required."));
            // With no background host the screen shows only the headings and this hint, so no
            // timer, refresh handlers or job controls are created.
            if(_backgroundHost==null)
            {
                root.Children.Add(InfoText("Start Central Brain normally to configure fleet processing."));
                return Scroll(root);
            }
            var host=_backgroundHost;
            // Settings are read once here, so the summary text and the pause button label show the
            // state at build time and do not change after saving.
            var settings=host.FleetSettings.Load();
            TextBlock status=InfoText("");
            // Peers are sorted by device name, and the coordinator combo lists names in the same
            // order, so a selected index N refers to `peers[N]`.
            var peers=_lanSharing.Store.Load().KnownPeers.OrderBy(p=>p.DeviceName).ToArray();
            // The item order must match the numeric values of `FleetRole`, because the selection
            // is cast to and from that enum in both directions.
            var roleBox=new ComboBox{ItemsSource=new[]{"Off · independent computer",
                "Coordinator · assign work","Worker · process approved work"},
                SelectedIndex=(int)settings.Role,MinWidth=300};
            // `FindIndex` returns -1 when no peer has the saved coordinator id, which leaves the
            // combo with no selection.
            var coordinatorBox=new ComboBox{ItemsSource=peers.Select(p=>p.DeviceName).ToArray(),
                SelectedIndex=Array.FindIndex(peers,p=>p.DeviceId==settings.CoordinatorDeviceId),
                MinWidth=260};
            var available=new CheckBox{Content="Make this computer available for shared processing",
                IsChecked=settings.ResourcesEnabled};
            var paused=new CheckBox{Content="Pause new fleet jobs",IsChecked=settings.PauseNewWork};
            // Pairs each peer's device id with its checkbox so the save call can tell which ids
            // are ticked.
            var workers=new List<(string id,CheckBox box)>();
            var workerList=new StackPanel{Spacing=7};
            foreach(var peer in peers)
            {
                var box=new CheckBox{Content=peer.DeviceName,
                    IsChecked=settings.ApprovedWorkerIds.Contains(peer.DeviceId)};
                workers.Add((peer.DeviceId,box));workerList.Children.Add(box);
            }
            var coordinatorOptions=new StackPanel{Spacing=8};
            coordinatorOptions.Children.Add(InfoText("Choose up to 11 paired workers. Each worker must choose this coordinator and enable resources on its own computer."));
            coordinatorOptions.Children.Add(workerList);
            var workerOptions=new StackPanel{Spacing=8};
            workerOptions.Children.Add(InfoText("Allow processing requests only from this paired coordinator. Project processing permission is still checked for every job."));
            workerOptions.Children.Add(coordinatorBox);workerOptions.Children.Add(available);
            // Shows the worker list only for Coordinator and the coordinator picker only for
            // Worker. Any other role hides both panels.
            void UpdateFleetOptions()
            {
                var selected=(FleetRole)roleBox.SelectedIndex;
                coordinatorOptions.IsVisible=selected==FleetRole.Coordinator;
                workerOptions.IsVisible=selected==FleetRole.Worker;
            }
            // Runs once right after subscribing so the visible panels match the saved role before
            // the user changes anything.
            roleBox.SelectionChanged+=(_,_)=>UpdateFleetOptions();UpdateFleetOptions();
            // Passes raw combo indexes and checkbox states, plus the status block for reporting.
            // The task is discarded, so the click handler returns before saving finishes.
            var setup=Section("This computer",roleBox,coordinatorOptions,workerOptions,paused,
                Button("Save fleet setup",(_,_)=>_=SaveFleetSettingsAsync(roleBox.SelectedIndex,
                    workers,coordinatorBox.SelectedIndex,available.IsChecked==true,
                    paused.IsChecked==true,status)),
                InfoText("To add an unpaired worker, pair it in Share Brain, then return here to select it for this fleet."),
                Button("Pair another computer in Share Brain",(_,_)=>_=ShowLocalSharingAsync()));
            // Opens expanded only while the computer is still Standalone, so a computer that is
            // already configured starts with setup folded away.
            var setupExpander=new Expander{Header="Fleet setup",Content=setup,IsExpanded=settings.Role==FleetRole.Standalone};
            // The count comes from build-time settings: with three approved ids it reads
            // "Coordinator · 3 of 11 workers selected".
            root.Children.Add(InfoText(
                settings.Role==FleetRole.Coordinator?$"Coordinator · {settings.ApprovedWorkerIds.Count} of 11 workers selected":
                settings.Role==FleetRole.Worker?"Worker · processing requires your resource permission":
                "Choose how this computer will participate."));
            // These buttons only preselect a role and expand setup; nothing is stored until "Save
            // fleet setup" is clicked.
            root.Children.Add(Row(Button("Create a fleet",(_,_)=>{roleBox.SelectedIndex=(int)FleetRole.Coordinator;setupExpander.IsExpanded=true;}),
                Button("Join a fleet",(_,_)=>{roleBox.SelectedIndex=(int)FleetRole.Worker;setupExpander.IsExpanded=true;})));
            root.Children.Add(setupExpander);
            var pauseButton=Button(settings.PauseNewWork?"Resume new jobs":"Pause new jobs",
                (_,_)=>_=PauseFleetJobsAsync());
            root.Children.Add(Row(pauseButton,Button("Leave fleet",
                (_,_)=>_=ClearFleetSettingsAsync())));
            root.Children.Add(status);
            // Loads each listed project, drops missing ones and those this computer does not own,
            // and keeps the result in the same order as the combo items below.
            var owned=_registry.ListProjects().Select(p=>_registry.Load(p.ProjectId))
                .Where(p=>p!=null&&DeviceJobRuntime.IsLocallyOwned(p,null))
                .Cast<FenviTiaProject>().ToArray();
            // -1 when no owned project exists, which the send button treats as nothing to queue.
            var projects=new ComboBox{ItemsSource=owned.Select(p=>p.Name).ToArray(),
                SelectedIndex=owned.Length==0?-1:0,MinWidth=260};
            var queue=new StackPanel{Spacing=8};
            var liveWorkers=new StackPanel{Spacing=8};
            var localWorker=new StackPanel{Spacing=8};
            // Holds the source for the timer tick in progress, or null between ticks. The detach
            // handler cancels it.
            CancellationTokenSource? refreshCancellation=null;
            var attached=false;
            // The timer, the attach handler and the buttons can all start a refresh, and a tick
            // can arrive while an earlier refresh is still awaiting worker records. The flag makes
            // such a call return at once instead of rendering twice.
            var refreshing=false;
            // Rebuilds the whole job list each time. It shows the 24 most recent jobs, ordered by
            // last heartbeat, or by creation time for jobs that have no heartbeat.
            void RenderQueue()
            {
                queue.Children.Clear();
                var jobs=host.Jobs.LoadJobs()
                    .OrderByDescending(j=>j.LastHeartbeatUtc??j.CreatedUtc).Take(24).ToArray();
                if(jobs.Length==0){queue.Children.Add(InfoText("No fleet jobs yet."));return;}
                foreach(var job in jobs)
                {
                    // Times use a 12-hour clock with AM/PM in local time.
                    var line=$"{job.Kind} · {job.State} · owner approval: {(job.ReviewRequired?"required":"not required")} · updated {(job.LastHeartbeatUtc??job.CreatedUtc).ToLocalTime():yyyy-MM-dd hh:mm tt}";
                    // Retry time is shown only while a job waits to run again. The attempt shown
                    // is the next one: with `Attempts` at 2 it reads "attempt 3".
                    if(job.RetryAtUtc.HasValue&&(job.State is DurableJobState.Queued or DurableJobState.RetryWaiting))
                        line+=$"\nRetry after {job.RetryAtUtc.Value.ToLocalTime():yyyy-MM-dd hh:mm:ss tt} · attempt {job.Attempts+1}";
                    line+=$"\nWorker: {FleetWorkerName(job.WorkerDeviceId)}";
                    // A manifest of exactly "{}" counts as no files prepared.
                    if(!string.IsNullOrWhiteSpace(job.FileManifestJson)&&job.FileManifestJson!="{}")
                        line+="\nFiles prepared for this worker.";
                    // All result fields are optional. Malformed JSON is ignored, so the job still
                    // appears with the text built so far.
                    if(!string.IsNullOrWhiteSpace(job.ResultJson))
                    {
                        try
                        {
                            using var doc=JsonDocument.Parse(job.ResultJson);var p=doc.RootElement;
                            if(p.TryGetProperty("detail",out var d)&&d.ValueKind==JsonValueKind.String)
                                line+="\n"+d.GetString();
                            if(p.TryGetProperty("workInputHash",out var w)&&w.ValueKind==JsonValueKind.String)
                                line+="\nWork: "+w.GetString()![..12];
                            if(p.TryGetProperty("proposedOutputHash",out var h)&&h.ValueKind==JsonValueKind.String)
                                line+="\nResult: "+h.GetString()![..12];
                            if(p.TryGetProperty("checkedUtc",out var ch)&&ch.ValueKind==JsonValueKind.String)
                                line+="\nChecked: "+ch.GetString();
                        }
                        catch(JsonException){}
                    }
                    // Raw error text is passed through `DeviceJobError.ReadableMessage` before
                    // display.
                    if(!string.IsNullOrWhiteSpace(job.LastError))line+="\nReason: "+DeviceJobError.ReadableMessage(job.LastError);
                    var actions=new List<Control>();
                    // The two ReviewRequired conditions are complementary. If this computer was
                    // the worker it gets a locally built report, otherwise it gets the review
                    // flow, so each such job shows exactly one of the two buttons.
                    if(job.State==DurableJobState.ReviewRequired&&job.WorkerDeviceId==host.Identity.DeviceId)
                        actions.Add(Button("View report",async(_,_)=>await ShowTextAsync("Report review",
                            string.Join("\n",new JsonMetadataReportService().BuildFinalReport(
                                ResultEnvelope.FromJsonOrLegacyText(job.ResultJson??"").Payload))),true));
                    if(job.State==DurableJobState.ReviewRequired&&job.WorkerDeviceId!=host.Identity.DeviceId)
                        actions.Add(Button("Review results",async(_,_)=>await ReviewFleetResultAsync(job.JobId),true));
                    // Cancel is offered only for jobs that have not started running or are waiting
                    // on their source.
                    if(job.State is DurableJobState.Queued or DurableJobState.RetryWaiting or DurableJobState.SourceUnavailable)
                        actions.Add(Button("Cancel",async(_,_)=>await CancelFleetJobAsync(job.JobId),true));
                    // Retry is offered only for jobs in the Failed state.
                    if(job.State==DurableJobState.Failed)actions.Add(Button("Retry",
                        async(_,_)=>await RetryFleetJobAsync(job.JobId),true));
                    // The action row can be empty when no button applies to the job's state.
                    queue.Children.Add(new Border{Padding=new Thickness(10),
                        Background=AppBrushes.Card,BorderBrush=AppBrushes.Border,BorderThickness=new Thickness(1),
                        CornerRadius=new CornerRadius(7),Child=new StackPanel{Spacing=7,
                        Children={new TextBlock{Text=line,TextWrapping=TextWrapping.Wrap,
                            Foreground=AppBrushes.Secondary,FontSize=12},Row(actions.ToArray())}}});
                }
            }
            // Derives a connection state from the presence record, or Unknown when there is none,
            // then maps it to a border colour and a rule chip.
            Control WorkerRow(FleetMembershipRecord record,FleetMemberPresenceRecord? presence)
            {
                var connection=DeviceConnectionState.Unknown;
                if(presence!=null)
                {
                    // Short-circuiting means `until` is compared only after it parsed. A "Local
                    // diagnostic" detail, an unparseable expiry or an expired one all count as
                    // temporarily offline: advertised until 10:00 UTC and checked at 10:01 gives
                    // TemporarilyOffline.
                    if(presence.StatusDetail.StartsWith("Local diagnostic",StringComparison.Ordinal)||
                        !TryParseDateTimeRecord(presence.AdvertisedUntilUtc,out var until)||
                        until<DateTime.UtcNow)connection=DeviceConnectionState.TemporarilyOffline;
                    else connection=TransientStatusMapper.PeerAvailableConnection(
                        DeviceRecordSchema.LocalSchemaVersion,presence.SchemaVersion,
                        DeviceRecordSchema.DefaultCapabilities,presence.Capabilities);
                }
                // Settings are reloaded for every row, so authorization reflects saved settings,
                // not checkboxes that have not been saved yet.
                var authorized=host.FleetSettings.Load().ApprovedWorkerIds.Contains(record.WorkerDeviceId);
                // Unknown, TemporarilyOffline and any other state fall through to the neutral card
                // colour.
                var color=connection==DeviceConnectionState.Connected?AppBrushes.Accent:
                    connection==DeviceConnectionState.Busy?AppBrushes.Warning:
                    connection==DeviceConnectionState.VersionMismatch||
                    connection==DeviceConnectionState.CapabilityMissing?AppBrushes.Danger:
                    AppBrushes.Card;
                // EXCLUDED takes precedence, so an approved worker with a version or capability
                // mismatch is still shown as excluded.
                var rule=
                    connection==DeviceConnectionState.VersionMismatch||
                    connection==DeviceConnectionState.CapabilityMissing?"EXCLUDED":authorized?"AUTHORIZED":"STAND-BY";
                var detail=presence?.StatusDetail??record.CurrentStatusDetail;
                // When this computer's own record says Running while its presence looks offline,
                // it is relabelled Busy with at least one active project. The colour and rule were
                // computed above, so this changes only the state label and the detail text.
                // Coordinator-and-worker records that are Busy or Connected instead get their last
                // job state appended.
                if(record.WorkerDeviceId==host.Identity.DeviceId&&
                    record.LastJobState==DurableJobState.Running.ToString()&&
                    connection==DeviceConnectionState.TemporarilyOffline)
                {
                    connection=DeviceConnectionState.Busy;
                    detail="Working · projects "+(record.ActiveJobCount>0?record.ActiveJobCount:1);
                }
                else if(record.ResourceSchedulingState==SchedulingRole.CoordinatorAndWorker.ToString()&&
                    (connection==DeviceConnectionState.Busy||connection==DeviceConnectionState.Connected)&&
                    !String.IsNullOrWhiteSpace(record.LastJobState))detail+=" · "+record.LastJobState;
                // The device id is always appended so rows with the same name can be told apart.
                detail+="\nDevice: "+record.WorkerDeviceId;
                return new Border{Padding=new Thickness(10),Background=AppBrushes.Card,
                    BorderBrush=color,BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(7),
                    Child=new StackPanel{Spacing=7,Children={new TextBlock{Text=record.WorkerDeviceName,
                    FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap},
                    new StatusChip(TransientStatusMapper.LabelFor(connection),color),
                    new StatusChip(rule,connection==DeviceConnectionState.CapabilityMissing?AppBrushes.Danger:authorized?AppBrushes.Accent:AppBrushes.Secondary),
                    new TextBlock{Text=detail,TextWrapping=TextWrapping.Wrap,Foreground=AppBrushes.Secondary,FontSize=12}}}};
            }
            // Presence comes from the local registry snapshot, using Mac paths on macOS and the
            // default resolution elsewhere.
            void RenderWorkers(FleetMembershipRecord[] records)
            {
                liveWorkers.Children.Clear();
                if(records.Length==0){liveWorkers.Children.Add(InfoText("Pair and name workers in Share Brain to show their status here."));return;}
                var presenceSnapshot=StrictLocalRegistrySnapshot.LoadFromPath(
                    LocalDeviceStorage.ResolveRegistryPath(null,OperatingSystem.IsMacOS()?new MacPlatformPaths():null),
                    OperatingSystem.IsMacOS()?new MacPlatformPaths():null);
                // `ToDictionary` throws if a device id appears twice. The exception reaches the
                // general catch in `RefreshWorkerDetailsAsync` and is shown there as a message.
                var presence=presenceSnapshot.Members.ToDictionary(m=>m.DeviceId,m=>m);
                // Sorting descending on a boolean puts this computer's own record first, and the
                // other records keep their loaded order.
                foreach(var record in records.OrderByDescending(r=>r.WorkerDeviceId==host.Identity.DeviceId))
                {
                    presence.TryGetValue(record.WorkerDeviceId,out var item);
                    liveWorkers.Children.Add(WorkerRow(record,item));
                }
            }
            // Renders the queue synchronously, then awaits worker details. The flag is cleared in
            // `finally`, so a failed refresh does not block later ones.
            async Task RefreshFleetViewAsync()
            {
                if(refreshing)return;refreshing=true;
                try{RenderQueue();await RefreshWorkerDetailsAsync();}
                finally{refreshing=false;}
            }
            // Both the refresh path and the send button call this. It repaints the worker list and
            // rebuilds the local activity panel from the same loaded records.
            async Task RefreshWorkerDetailsAsync(CancellationToken cancellation=default)
            {
                try
                {
                    var records=await host.Membership.LoadWorkerRecordsAsync();
                    // When a cancellable token is given, stops before touching the panels if it
                    // was cancelled during the load.
                    cancellation.ThrowIfCancellationRequested();
                    RenderWorkers(records);
                    localWorker.Children.Clear();
                    var local=records.FirstOrDefault(w=>w.WorkerDeviceId==host.Identity.DeviceId);
                    if(local==null)
                        localWorker.Children.Add(InfoText("Pair this computer with the coordinator in Share Brain to see its worker activity."));
                    else
                    {
                        // The wording depends on whether this computer is saved as a Worker or is
                        // only listed as authorized.
                        localWorker.Children.Add(InfoText((host.FleetSettings.Load().Role==FleetRole.Worker?
                            "Worker approved by coordinator "+local.CoordinatorDeviceName:
                            "Authorized in fleet setup; this computer is not receiving processing.")+
                            " · last observed "+local.StatusObservedAtUtc.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt")));
                        // Stale thresholds differ: after 5 minutes without a report a warning
                        // appears, and after 10 minutes a Worker also gets a re-check button. A
                        // record last observed 7 minutes ago shows the warning only; at 12 minutes
                        // it shows both.
                        if(DateTime.UtcNow-local.StatusObservedAtUtc>TimeSpan.FromMinutes(5))
                            localWorker.Children.Add(InfoText("This worker has not reported recently. Open Central Brain on that computer before assigning more work."));
                        if(local.ActiveJobCount>0)localWorker.Children.Add(InfoText("Active projects · "+local.ActiveJobCount));
                        if(host.FleetSettings.Load().Role==FleetRole.Worker)
                        {
                            // The pattern test also handles a null job, so a missing LastJobId
                            // simply shows "Ready".
                            var activeJob=host.Jobs.LoadJob(local.LastJobId);
                            var active=activeJob is {State:DurableJobState.Running or DurableJobState.Leased};
                            localWorker.Children.Add(InfoText(active?$"Processing · {activeJob!.Kind}{(string.IsNullOrWhiteSpace(activeJob.RequestId)?"":" · Request "+activeJob.RequestId)}":"Ready · no active processing job."));
                        }
                        else localWorker.Children.Add(WorkerRow(local,null));
                        if(local.CoordinatorDeviceId==host.Identity.DeviceId)
                            localWorker.Children.Add(InfoText("This computer is also coordinating this fleet."));
                        // Shown only when the record carries a time for the oldest active job.
                        if(local.OldestActiveJobLane.HasValue)
                            localWorker.Children.Add(InfoText("Oldest queued work · "+local.OldestActiveJobLane.Value.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt")));
                        if(host.FleetSettings.Load().Role==FleetRole.Worker&&
                            local.ResourceSchedulingState!=SchedulingRole.Off.ToString()&&
                            (DateTime.UtcNow-local.StatusObservedAtUtc>TimeSpan.FromMinutes(10)))
                        {
                            // Republishes this computer's snapshot. The result appears on the next
                            // timer refresh, not immediately.
                            var button=Button("Run local status check again",
                                async(_,_)=>await host.Membership.PublishCurrentSnapshotAsync());
                            button.FontSize=11;button.Padding=new Thickness(7,3);
                            localWorker.Children.Add(button);
                        }
                    }
                }
                catch(Exception ex)when(cancellation.IsCancellationRequested||ex is OperationCanceledException)
                {
                }
                catch(Exception ex)
                {
                    // Errors are added below the worker list rather than replacing it, and are
                    // suppressed once cancellation was requested.
                    if(!cancellation.IsCancellationRequested)
                        liveWorkers.Children.Add(InfoText("Couldn’t read this computer’s status. Open the LAN Sharing window. "+ex.Message));
                }
            }
            // Created once per screen build; the attach and detach handlers start and stop it.
            var timer=new Avalonia.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(3)};
            // Each tick replaces any previous source, so at most one source is live at a time.
            timer.Tick+=async(_,_)=>{refreshCancellation?.Dispose();
                refreshCancellation=new CancellationTokenSource();
                // Failures during a tick go to the shared status line instead of escaping the
                // async event handler.
                try{await RefreshFleetViewAsync();}
                catch(Exception ex){status.Text="Fleet view couldn’t refresh. Check that the folder is available and try again. "+ex.Message;}
                finally
                {
                    // Clears the field after each tick so the detach handler finds nothing left to
                    // cancel between ticks.
                    refreshCancellation?.Dispose();
                    refreshCancellation=null;
                }};
            // Refreshes immediately on attach instead of waiting for the first three-second tick.
            root.AttachedToVisualTree+=(_,_)=>
            {
                attached=true;
                status.Text="Checking fleet status…";
                _=RefreshFleetViewAsync();
                timer.Start();
            };
            root.DetachedFromVisualTree+=(_,_)=>
            {
                attached=false;
                // Guards against cancelling a source that has already been disposed.
                try{refreshCancellation?.Cancel();}
                catch(ObjectDisposedException){}
                timer.Stop();
            };
            root.Children.Add(Section("Send approved project work",InfoText(
                    "Select a project owned by this computer. Only approved workers receive the files required for their assigned jobs. Credentials stay on their own computers."),
                projects,Button("Process with fleet",async(_,_)=>
                {
                    // No owned projects means no selection, so the click does nothing.
                    if(projects.SelectedIndex<0)return;
                    // The combo's index maps directly into `owned`. After either success or
                    // failure the queue and worker panels are redrawn, so a job queued before an
                    // error still appears.
                    try{status.Text=await QueueFleetProcessingAsync(owned[projects.SelectedIndex]);
                        RenderQueue();await RefreshWorkerDetailsAsync();return;}
                    catch(Exception ex){status.Text="Fleet job couldn’t be queued.";
                        RenderQueue();await RefreshWorkerDetailsAsync();
                        await ShowNoticeAsync("Fleet Mode",ex.Message);}
                })));
            root.Children.Add(Section("This computer’s worker activity",localWorker));
            root.Children.Add(Section("Workers",InfoText("Live status is refreshed while this screen is open. Workers must explicitly accept this coordinator.")
                ,liveWorkers));
            // Manual refresh goes through the same overlap guard as the timer.
            root.Children.Add(Section("Fleet jobs",Button("Refresh jobs",(_,_)=>_=RefreshFleetViewAsync()),queue));
            return Scroll(root);
        }
        /// <summary>
        /// `application` selects an app-wide snapshot instead of the current project.
        /// `snapshotCopy` starts the live-update box unticked.
        /// </summary>
        private async Task ShowInventoryExportAsync(bool application,bool snapshotCopy=false)
        {
            var service=new InventoryExportService(_registry);
            var project=application?null:_currentProject;
            // A project export with no open project returns without any message.
            if(!application&&project==null)return;
            InventorySnapshot snapshot;
            // Capture runs on the thread pool. A failure shows a notice and the dialog is not
            // opened.
            try{snapshot=await Task.Run(()=>application
                ?service.CaptureApplication()
                :service.CaptureProject(project!));}
            catch(Exception ex){await ShowNoticeAsync("Inventory unavailable",ex.Message);return;}
            string title=application?"App inventory":project!.Name+" inventory";
            // A null project id requests the app-level target.
            var existingTarget=_backgroundHost?.InventoryExports.GetTargetForScope(
                project?.ProjectId,true);
            // Ticked by default only with a host and no configuration error, when this is not a
            // snapshot copy, and when there is no target yet or the existing one is enabled and
            // not removed.
            var living=new CheckBox
            {
                Content=existingTarget==null
                    ?"Keep this copy updated (live inventory)"
                    :"Use the chosen location for this live inventory",
                IsChecked=_backgroundHost!=null&&string.IsNullOrWhiteSpace(_backgroundHost.InventoryExports.ConfigurationError)&&
                    !snapshotCopy&&(existingTarget==null||existingTarget.Enabled&&!existingTarget.IsRemoved),
                IsEnabled=_backgroundHost!=null&&string.IsNullOrWhiteSpace(_backgroundHost.InventoryExports.ConfigurationError)
            };
            // When the capture is incomplete, each diagnostic is listed on its own row.
            var feedback=InfoText(snapshot.IsComplete?"Inventory is ready to export.":
                "Some inventory could not be read. Diagnostic rows will be included:\n"+
                string.Join("\n",snapshot.Diagnostics));
            if(!string.IsNullOrWhiteSpace(_backgroundHost?.InventoryExports.ConfigurationError))
                feedback.Text+="\nLiving updates are unavailable: "+_backgroundHost!.InventoryExports.ConfigurationError;
            var export=new Button { Content="Choose location & export CSV", MinHeight=36 };
            var window=new Window{Title="Export "+title,Width=620,Height=520,MinWidth=430,MinHeight=360,
                WindowStartupLocation=WindowStartupLocation.CenterOwner};
            export.Click += async(_,_)=>{
                // Suggests the existing target's file name, or a default, always ending in .csv:
                // project "Alpha" with no target gives "Alpha_Inventory.csv".
                var accepted=$"{Path.GetFileNameWithoutExtension(existingTarget?.Path??(application?"FenviTia-Inventory":project!.Name+"_Inventory"))}.csv";
                var savePath=await WriteFileDialogAsync("Export inventory","Save Inventory CSV",accepted,"csv","CSV files","csv");
                // A cancelled save dialog returns null and leaves everything unchanged.
                if(savePath==null)return;
                // The button stays disabled during export so a second click cannot start an
                // overlapping write. `finally` re-enables it.
                export.IsEnabled=false;feedback.Foreground=AppBrushes.Secondary;
                feedback.Text="Exporting "+snapshot.Rows.Count+" inventory rows…";
                // The CSV is written before any live target is configured, so a failed export
                // leaves the target settings unchanged.
                try{await Task.Run(()=>service.ExportCsv(snapshot,savePath,true));
                    if(living.IsChecked==true&&_backgroundHost!=null){
                        string resultNotice="";
                        var target=existingTarget;
                        if(target==null)
                        {
                            target=_backgroundHost.InventoryExports.ConfigureTarget(
                                project?.ProjectId,savePath,true,true);
                        }
                        else
                        {
                            // Moving an existing live target points its scope at the newly
                            // chosen file; the old CSV stays where it is as a snapshot.
                            var replacement=_backgroundHost.InventoryExports.ConfigureTarget(
                                project?.ProjectId,savePath,true,true);
                            // Full paths are compared with the project path comparer to decide
                            // whether to warn that the old CSV was left behind as a snapshot.
                            resultNotice="Live inventory now updates at "+replacement.Path+
                                (ProjectAssetService.PathComparer.Equals(Path.GetFullPath(target.Path),Path.GetFullPath(replacement.Path))
                                    ?".":". The previous CSV stays in its old location as a snapshot.");
                        }
                        // Refreshes right after configuring so the new live file is regenerated
                        // straight away.
                        await _backgroundHost.InventoryExports.RefreshAsync(true);
                        feedback.Foreground=AppBrushes.Secondary;
                        feedback.Text="Updated "+savePath+"\n"+resultNotice;
                    }else{feedback.Foreground=AppBrushes.Secondary;feedback.Text="Updated "+savePath;}
                    // The success notice is shown for both snapshot and live exports.
                    await ShowNoticeAsync("Inventory exported",savePath);
                }catch(Exception ex){feedback.Foreground=AppBrushes.Warning;
                    feedback.Text=ex.Message;}
                finally{export.IsEnabled=true;}
            };
            window.Content=Scroll(new StackPanel{Margin=new Thickness(22),Spacing=14,Children=
            {
                InfoText(title+" · "+snapshot.Rows.Count+" inventory rows · "+snapshot.Columns.Count+" columns"),
                InfoText(
                    existingTarget==null
                        ?"Live inventory is created automatically. Choose whether this exported copy should receive updates too."
                        :(existingTarget.Enabled
                            ?"Your live inventory is already generated at:\n"
                            :"Your saved inventory is currently a snapshot at:\n")+
                        existingTarget.Path),
                InfoText("Leave live updates unchecked to export another snapshot. This does not stop an existing live inventory. Checking it makes the chosen location the live inventory for this scope."),
                living,
                InfoText("Includes available asset, source, processing, OCR, indexing, tags and metadata fields. Exporting never starts processing or extracts new metadata."),
                InfoText("Live CSV files are generated one way from Central Brain. Editing a CSV does not change projects. External edits stop overwriting; you can stop live updates anytime and keep the file as a snapshot. Exporting does not start processing."),
                InfoText("CSV uses UTF-8 and safe text cells. For exact identifiers and long metadata, import the CSV as text in your spreadsheet app. Full metadata is also preserved in JSON columns; CSV cannot control spreadsheet cell formatting."),
                feedback,Row(Button("Cancel / Close",(_,_)=>window.Close(true)),export)
            }});
            // Modal, so the caller's await resumes only once this dialog is closed.
            await window.ShowDialog(this);
        }
        /// <summary>
        /// Returns a plain hint when no project is open. Without a host `runner` is null and every
        /// target lookup yields null.
        /// </summary>
        private Control BuildProjectInventoryControls()
        {
            var project=_currentProject;
            if(project==null)return InfoText("Open a project to see its inventory.");
            var runner=_backgroundHost?.InventoryExports;
            var status=InfoText("");
            var location=new SelectableTextBlock{
                TextWrapping=TextWrapping.Wrap,FontSize=12
            };
            var feedback=InfoText("");
            var open=new Button{Content="Open CSV",MinHeight=32};
            var toggle=new Button{MinHeight=32};
            var export=new Button{Content="Export another copy",MinHeight=32};
            var refresh=new Button { Content="Refresh status", MinHeight=32 };
            var attached=false;
            // Recomputes every control from the runner's current target, so it can be called again
            // at any time to resync.
            void Render()
            {
                var target=runner?.GetTargetForScope(project.ProjectId,false);
                var path=target?.Path;
                bool error(string? value)=>!string.IsNullOrWhiteSpace(value);
                // With no flag set this is empty, and Trim removes the leading space it would
                // otherwise leave in the status text.
                var pause=target?.StoppedForExternalChange==true?"Stopped after an outside edit":"";
                // Green for enabled targets and warning colour for configuration errors. Disabled
                // or missing targets without an error use the secondary colour.
                status.Foreground=target?.Enabled==true
                    ?AppBrushes.Accent
                    :error(runner?.ConfigurationError)
                        ?AppBrushes.Warning
                        :AppBrushes.Secondary;
                // Checks in this order: no target, disabled, configuration error, stopped after an
                // outside edit, last error, on. An enabled target stopped by an edit with no
                // configuration error reads "Stopped after an outside edit. Resume updates to
                // replace the edited CSV."
                status.Text=target==null?(pause+" Inventory has not been exported yet.").Trim():
                    !target.Enabled?(pause+" Living updates are off. This CSV is a snapshot.").Trim():
                    error(runner?.ConfigurationError)
                    ?("Living updates are paused: "+runner!.ConfigurationError)
                    :(pause.Length>0
                        ?(pause+". Resume updates to replace the edited CSV.")
                        :error(target.LastError)
                            ?("Living updates need attention: "+target.LastError)
                            :"Living updates are on. This CSV updates automatically.");
                location.Text=path??"No inventory file has been saved yet.";
                open.IsEnabled=target!=null;
                // Toggle stays enabled even without a target, because enabling is how a first
                // target gets saved.
                toggle.IsEnabled=true;
                toggle.Content=target?.Enabled==true?"Stop updates and keep this CSV":"Resume updates to this CSV";
                feedback.Text="";
            }
            // Enabling is refused while a configuration error exists. A null error counts as
            // success and triggers a re-render; an error is shown inline and as a notice.
            async Task<bool> SaveAsync(bool enabled,bool allowEnable=false)
            {
                string? error;
                if(enabled &&!string.IsNullOrWhiteSpace(runner?.ConfigurationError))
                    error="Living updates are unavailable: "+runner!.ConfigurationError;
                else
                    error=runner?.SaveForProject(project,enabled,allowEnable);
                feedback.Text=error??"";
                if(error==null){Render();return true;}
                await ShowNoticeAsync(enabled?"Living exports paused":"Inventory export issue",error);
                return false;
            }
            var panel=new StackPanel{Spacing=8,Children={status,location,
                InfoText("This CSV is generated from your assets and metadata. It is one way, and it does not start processing. Stop live updates anytime to keep the file as a snapshot."),
                Row(open,toggle,export,refresh),feedback}};
            // Checks that the file exists before opening it. If the system cannot open it, the
            // code falls back to revealing its folder.
            open.Click+=(_,_)=>{var target=runner?.GetTargetForScope(project.ProjectId,false);var path=target?.Path;
                if(path==null||!File.Exists(path))feedback.Text="No CSV has been saved yet.";
                else if(!LocalFileActions.OpenFile(path))feedback.Text=LocalFileActions.TryReveal(path)?"Opened inventory folder. Open the CSV from there.":"Open the inventory CSV from Export backups.";
            };
            // Opens the export dialog in snapshot mode, so live updates start unticked.
            export.Click+=async(_,_)=>await ShowInventoryExportAsync(false,true);
            refresh.Click+=(_,_)=>Render();
            // Enables when there is no target or it is disabled, and disables otherwise.
            toggle.Click+=async(_,_)=>{var target=runner?.GetTargetForScope(project.ProjectId,false);await SaveAsync(target==null||!target.Enabled);};
            // The refresh is not awaited, so its results appear on a later Render, such as the one
            // run by "Refresh status".
            panel.AttachedToVisualTree+=(_,_)=>{attached=true;Render();runner?.RefreshAsync(true);};
            panel.DetachedFromVisualTree+=(_,_)=>{attached=false;};
            // Renders once before attachment so the panel is filled on first display.
            Render();
            return Section("Live inventory",panel);
        }
        /// <summary>
        /// Needs a background host; without one it shows a notice and opens no window.
        /// </summary>
        private async Task ShowLivingExportsAsync()
        {
            if(_backgroundHost==null){await ShowNoticeAsync("Living exports","Start Central Brain normally to manage background exports.");return;}
            var service=_backgroundHost.InventoryExports;
            var list=new StackPanel{Spacing=16};
            // Starts by showing any configuration or default-target error, with blank entries
            // dropped.
            var feedback=InfoText(string.Join("\n",new[]{service.ConfigurationError,service.DefaultTargetError}
                .Where(x=>!string.IsNullOrWhiteSpace(x))));
            var window=new Window{Title="Living inventory exports",Width=680,Height=520,
                MinWidth=430,MinHeight=320,WindowStartupLocation=WindowStartupLocation.CenterOwner};
            void Render()
            {
                // Removed targets are hidden. The app inventory, which has a null scope, comes
                // first, then projects by id.
                list.Children.Clear();var targets=service.Targets.Where(t=>!t.IsRemoved).OrderBy(t=>t.ScopeProjectId==null?0:1).ThenBy(t=>t.ScopeProjectId).ToArray();
                if(targets.Length==0){list.Children.Add(InfoText("No generated inventories yet. Export your app or a project once, then it appears here."));return;}
                foreach(var target in targets)
                {
                    var path=target.Path;
                    list.Children.Add(Section(target.ScopeProjectId==null?"App inventory":"Project "+target.ScopeProjectId,InfoText((target.Enabled?"Updates automatically":"Saved snapshot only")+" · Format "+InventoryExportService.SchemaVersion+"\n"+path)));
                    var actions=new List<Control>
                    {
                        Button("Open CSV",(_,_)=>{if(!LocalFileActions.OpenFile(path))feedback.Text="No CSV has been saved yet.";}),
                        Button("Reveal folder",(_,_)=>feedback.Text=LocalFileActions.TryReveal(path)?"Opened inventory folder.":"No CSV has been saved yet."),
                        Button(target.Enabled?"Stop updates and remove link":"Resume updates",async(_,_)=>{
                            // The message reads `target.Enabled` after the call, and a refresh
                            // runs only when the target ends up enabled. The list is then rebuilt.
                            var error=service.Toggle(target);feedback.Text=error??(target.Enabled?"Updates resumed.":"Updates stopped. The CSV remains on disk.");
                            if(target.Enabled)await service.RefreshAsync(false,CancellationToken.None);Render();})
                    };
                    // Only project targets can be removed here. Any non-null choice from the
                    // dialog goes ahead with the removal, and a dismissed dialog aborts it.
                    if(target.ScopeProjectId!=null)actions.Add(Button("Remove project link",async(_,_)=>{
                        var choice=await ShowChoiceDialogAsync("Remove project link?","Only Central Brain’s updater link is removed. Exported spreadsheet files remain untouched.",
                            new[]{ChoiceDialogOption.Close});if(choice==null)return;service.RemoveTarget(target.Id);Render();}));
                    list.Children.Add(Row(actions.ToArray()));
                }
            }
            // Fills the list before the window is shown.
            Render();
            window.Content=Scroll(new StackPanel{Margin=new Thickness(22),Spacing=14,Children=
            {
                InfoText("App and project inventories update automatically by default. Stop updates to keep a CSV as a snapshot. Removing a living link leaves the exported file intact."),
                InfoText("Generated CSVs are one way: they do not change projects or trigger processing. Closing the main window keeps background work running by default; Quit explicitly stops this app."),
                list,feedback,Row(Button("Refresh now",async(_,_)=>{await service.RefreshAsync(true);Render();}),Button("Close",(_,_)=>window.Close(true)))
            }});
            // Modal, so the caller waits until this window closes.
            await window.ShowDialog(this);
        }
    }
}
