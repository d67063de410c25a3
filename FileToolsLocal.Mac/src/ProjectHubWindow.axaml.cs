/*
 * Three nested helpers of the project hub window each drive one settings panel: reviewing missing
 * originals for removal from a project, offering this computer's processing to a paired
 * coordinator, and sharing owned projects with paired computers. DeletionReview saves a retention
 * policy, lists candidates through the review service, and applies only the ticked ones after
 * confirmation. ResourceSharing writes fleet settings through the background host and restores the
 * checkbox from saved settings when a write fails. PeerSharing rebuilds grant checkboxes from
 * stored trust data and fetches the peer's shared list, discarding stale replies with a version
 * counter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
namespace FileToolsLocal.Mac; public sealed partial class ProjectHubWindow:Window {
 /// <summary>
 /// The project field is replaced after each policy save, so later previews and applies work on the
 /// saved policy rather than the one the window opened with.
 /// </summary>
 private sealed class DeletionReview
 {
 public CancellationTokenSource stopping;
 public ExternalDeletionReviewService service;
 public FenviTiaProject project;
 public StackPanel candidates;
 public List<(ExternalDeletionCandidate,CheckBox)> choices;
 public TextBlock feedback;
 public Button save;
 public CheckBox delete;
 public ProjectHubWindow owner;
 public Button remove;
 public Window window;
 /// <summary>
 /// Save stays disabled until the work finishes, which keeps a second click from starting a
 /// parallel save.
 /// </summary>
 internal async void Retention(object? c,Avalonia.Interactivity.RoutedEventArgs d)
 {
  save.IsEnabled=false;
  try
  {
   bool requested=delete.IsChecked==true;
   // Confirmation is asked only when turning deletion on while the stored policy does not already
   // have it on; turning it off or re-saving an enabled policy skips the dialog.
   if(requested&&(project.ExternalDeletionPolicy is not {DeleteFromProjectOnDelete:true})&&!await owner.ConfirmProceedAsync("Check existing originals","This option applies to existing assets as well as future deletions.\n\nA missing path can be a moved file. Central Brain will keep ambiguous files until you review and confirm removals. The next step only lists affected assets; it does not remove anything.","Enable & review")) return;
   project=await service.SavePolicyAsync(project,requested,stopping.Token);
   // The owner's current project is swapped only when it is the same project, so a hub showing
   // another project is left alone.
   if(owner._currentProject?.ProjectId==project.ProjectId)owner._currentProject=project;
   if(requested)await PreviewAsync();
   else feedback.Text="Retention enabled: disappearing originals keep their project content. Explicit removals inside Central Brain still apply.";
  }
  catch(OperationCanceledException){}
  catch(Exception ex){feedback.Text=ex.Message;}
  finally{save.IsEnabled=true;}
 }
 /// <summary>
 /// Cancelling here stops every pending operation that uses this token; the handlers swallow the
 /// resulting OperationCanceledException.
 /// </summary>
 internal void WindowClosed(object? c,EventArgs d)=>stopping.Cancel();
 internal void CloseClicked(object? c,Avalonia.Interactivity.RoutedEventArgs d)=>window.Close();
 /// <summary>
 /// The preview runs off the UI thread, and the token only prevents it from starting after close.
 /// Both lists are cleared together so each entry in choices pairs with the checkbox actually
 /// shown, and every box starts unchecked.
 /// </summary>
 internal async Task PreviewAsync(){var found=await Task.Run(()=>service.Preview(project),stopping.Token);candidates.Children.Clear();choices.Clear();
 foreach(var original in found)
 {var c=new CheckBox(){Content=original.Name+"\n"+original.SourcePath,IsChecked=false};
  ToolTip.SetTip(c,"Missing or moved — not proof of deletion. "+(original.HasRetainedOriginal?"A retained project copy is available.":"The original bytes are unavailable; existing prepared content may remain.")+(string.IsNullOrWhiteSpace(original.SuggestedSourcePath)?"":" Possible moved location: "+original.SuggestedSourcePath));
  choices.Add((original,c));candidates.Children.Add(c);}
  feedback.Text=found.Count==0?"No missing originals need review.":found.Count+" originals are missing or may have moved. Nothing has been removed. Select only files you confirm were deleted and want removed from this project.";
 }
 internal async void Review(object? c,Avalonia.Interactivity.RoutedEventArgs d){try{await PreviewAsync();}catch(OperationCanceledException){}catch(Exception ex){feedback.Text=ex.Message;}}
 /// <summary>
 /// With nothing ticked the handler only shows guidance and saves nothing.
 /// </summary>
 internal async void Apply(object? c,Avalonia.Interactivity.RoutedEventArgs d)
 {var selected=choices.Where(x=>x.Item2.IsChecked==true).Select(x=>x.Item1).ToArray();if(selected.Length==0){feedback.Text="Select the deleted originals you want removed. Moved files should stay unchecked.";return;}
 // The dialog lists at most the first 12 names; with 20 selected it shows 12 names but states 20
 // in the count.
 if(!await owner.ConfirmProceedAsync("Remove selected project assets","Remove "+selected.Length+" selected asset(s) from this project's active inventory and search?\n\n"+string.Join("\n",selected.Take(12).Select(x=>x.Name))+"\n\nOnly confirm originals that were deleted. Moved files should remain with the project. Original files will not be deleted. These project changes can be undone from Assets.","Remove selected assets"))return;
 remove.IsEnabled=false;
  // After applying, the projects are re-indexed, inventory exports are notified if a background
  // host exists, and the list is previewed again. The final text then replaces the preview
  // message: 3 selected with 2 successes reads "2 removed from this project; 1 need attention".
  try{var result=await service.ApplyAsync(project,selected,stopping.Token);owner._indexCoordinator.RefreshProjects();owner._backgroundHost?.InventoryExports.NotifyChanged();await PreviewAsync();feedback.Text=result.Outcomes.Count(x=>x.Succeeded)+" removed from this project; "+result.Outcomes.Count(x=>!x.Succeeded)+" need attention. Undo is available in Assets.";}
  catch(OperationCanceledException){}catch(Exception ex){feedback.Text=ex.Message;}finally{remove.IsEnabled=true;}
 }
 }
 private sealed class ResourceSharing
 {
 public FleetSettings settings;
 public CheckBox resources;
 public ComboBox requester;
 public TextBlock permission;
 public TextBlock feedback;
 public LanKnownPeer[] paired;
 public bool updatingResources;
 public ProjectHubWindow owner;
 internal bool IsCoordinator(LanKnownPeer p)=>p.DeviceId==settings.CoordinatorDeviceId;
 internal void ApplyResourceSettings()
 {
  try{
   bool enable=resources.IsChecked==true;
   requester.IsVisible=permission.IsVisible=true;
   // Enabling without a chosen requester returns before saving, so the box remains checked while
   // nothing has been stored.
   if(enable&&requester.SelectedIndex<0){feedback.Text="Choose the paired computer allowed to send processing work. Resources are not enabled until selected.";return;}
   // Enabling makes this computer a worker bound to the selected peer and clears its approved
   // workers; disabling changes only ResourcesEnabled.
   owner._backgroundHost.FleetSettings.Update(s=>{s.ResourcesEnabled=enable;if(enable){s.Role=FleetRole.Worker;s.CoordinatorDeviceId=paired[requester.SelectedIndex].DeviceId;s.ApprovedWorkerIds.Clear();}});
   feedback.Text=enable?"Available for approved processing from “"+paired[requester.SelectedIndex].DeviceName+"”.":"Shared processing is off. Active fleet work will stop.";
  }catch(Exception ex){updatingResources=true;try{resources.IsChecked=owner._backgroundHost.FleetSettings.Load().ResourcesEnabled;}catch{resources.IsChecked=false;}finally{updatingResources=false;}feedback.Text="Availability was not saved: "+ex.Message;}
 }
 internal void ResourceChanged(object? c,Avalonia.Interactivity.RoutedEventArgs d){if(!updatingResources)ApplyResourceSettings();}
 /// <summary>
 /// The availability box is usable only with a requester selected and when the role is not
 /// coordinator. Changing the requester while enabled saves again with the new peer.
 /// </summary>
 internal void RequesterChanged(object? c,Avalonia.Controls.SelectionChangedEventArgs d){resources.IsEnabled=requester.SelectedIndex>=0&&settings.Role!=FleetRole.Coordinator;if(resources.IsChecked==true)ApplyResourceSettings();}
 }
 private sealed partial class PeerSharing
 {
 public StackPanel mine;
 public ComboBox picker;
 public LanKnownPeer[] peers;
 public ProjectHubWindow owner;
 public ApplicationBackgroundHost host;
 public TextBlock feedback;
 public int version;
 public CancellationTokenSource? pending;
 public StackPanel received;
 public bool attached;
 internal void RefreshPeers()
 {
  mine.Children.Clear();
  if(picker.SelectedIndex<0)return;
  var peer=peers[picker.SelectedIndex];
  // Only peers listed as trusted devices in the sharing store get grant controls.
  var device=owner._lanSharing.Store.Load().TrustedDevices.FirstOrDefault(p=>p.DeviceId==peer.DeviceId);
  if(device==null){mine.Children.Add(InfoText("This connection is restricted or pairing is unfinished. Pair as computers before sharing projects."));return;}
  // A saved grant counts only if its pairing time, certificate hash, public key (null compared as
  // empty) and key algorithm all match the trusted device, so after re-pairing every box starts
  // unchecked.
  var saved=host.DevicePolicies.GetGrant(peer.DeviceId);var matches=saved!=null&&saved.PairedAtUtc==device.PairedAtUtc&&saved.CertificateSha256==device.CertificateSha256&&(saved.PublicKeyBase64??"")==(device.PublicKeyBase64??"")&&saved.KeyAlgorithm==device.KeyAlgorithm;
  var future=new CheckBox{Content="All my projects, including new ones",IsChecked=matches&&saved!=null&&saved.Enabled&&saved.DataAccess&&saved.AllOwnedProjects};
  future.IsCheckedChanged+=(_,_)=>AllProjectsChanged(peer,device,future);mine.Children.Add(future);
  var process=new CheckBox{Content="Allow this computer to process the selected projects",IsChecked=matches&&saved!=null&&saved.Enabled&&saved.AllowProcessing};
  ToolTip.SetTip(process,"Allows selected project files to be sent to this computer for processing. This permission covers the same project selection and exclusions as sharing. The worker must separately accept processing requests.");
  process.IsCheckedChanged+=(_,_)=>ProcessingChanged(peer,device,process);mine.Children.Add(process);
  int shown=0;
  foreach(var p in owner._registry.ListProjects())
  {
   FenviTiaProject project;try{project=owner._registry.LoadProject(p.ProjectFilePath);}catch{continue;}
   // Project files that fail to load are skipped silently, and only projects owned by this
   // computer are listed and counted.
   if(!DeviceJobRuntime.IsLocallyOwned(project,null))continue;shown++;
   // A project shows as shared when the grant is enabled with data access, the project is not
   // excluded, and either all owned projects or this one is included; an exclusion outweighs
   // AllOwnedProjects.
   var check=new CheckBox{Content=project.Name,IsChecked=matches&&saved is {Enabled:true,DataAccess:true}&&!saved.ExcludedProjectIds.Contains(project.ProjectId)&&(saved.AllOwnedProjects||saved.IncludedProjectIds.Contains(project.ProjectId))};
   check.IsCheckedChanged+=(_,_)=>ProjectChanged(peer,device,project,check);mine.Children.Add(check);
  }
  if(shown==0)mine.Children.Add(InfoText("No projects owned by this computer yet."));
 }
 internal async Task RefreshReceivedAsync()
 {
  // Each call takes a new version and cancels the previous request, which also gets its own
  // 15-second timeout. If the selection changes twice quickly, the first reply finds version at 2
  // instead of 1 and is dropped.
  int request=++version;
  pending?.Cancel();pending?.Dispose();
  pending=new CancellationTokenSource(TimeSpan.FromSeconds(15));
  var token=pending.Token;received.Children.Clear();
  if(picker.SelectedIndex<0){received.Children.Add(InfoText("Pair a computer first."));return;}
  var peer=peers[picker.SelectedIndex];
  received.Children.Add(InfoText("Checking projects shared with you…"));
  try{await using var session=await owner._lanSharing.Client.ConnectAsync(peer,token);
   var summaries=await session.ListProjectsAsync(token);
   // Results are shown only while attached and only for the newest request.
   if(!attached||request!=version)return;received.Children.Clear();
   foreach(var project in summaries)received.Children.Add(InfoText(project.Name));
   if(summaries.Count==0)received.Children.Add(InfoText("No projects have been shared with this computer."));
   received.Children.Add(Button("Open shared projects",(_,_)=>new LanSharingWindow(owner._lanSharing,owner._registry,()=>null,true,peer.DeviceId).Show(owner)));
  }catch(Exception ex){if(attached&&request==version){received.Children.Clear();received.Children.Add(InfoText("Shared projects unavailable: "+ex.Message));}}
 }
 /// <summary>
 /// A selection change fetches the received list only while attached, whereas the refresh button
 /// always fetches.
 /// </summary>
 internal async void PeerChanged(object? c,Avalonia.Controls.SelectionChangedEventArgs d){RefreshPeers();if(attached)await RefreshReceivedAsync();}
 internal async void RefreshPeer(object? c,Avalonia.Interactivity.RoutedEventArgs d){RefreshPeers();await RefreshReceivedAsync();}
 internal async void Attached(object? c,Avalonia.VisualTreeAttachmentEventArgs d){attached=true;RefreshPeers();await RefreshReceivedAsync();}
 /// <summary>
 /// Bumping the version and cancelling means any reply still in flight is ignored after detaching.
 /// </summary>
 internal void Detached(object? c,Avalonia.VisualTreeAttachmentEventArgs d){attached=false;version++;pending?.Cancel();}
 }
}
