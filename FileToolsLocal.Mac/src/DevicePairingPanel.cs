/*
 * Builds the device-pairing UI with two routes. In the "Pair devices" tab, one computer opens a
 * timed pairing window, finds nearby computers by LAN discovery and sends a pair request; the
 * other computer answers with a six-digit code. In the "Invitation" tab, an encoded invitation is
 * created, copied and pasted. On the joining side both routes end in RunPairAsync, which allows
 * one attempt at a time through _pairCancellation and turns remote error codes into status text.
 * On the side that shows the code, a one-second timer polls the coordinator's settings store until
 * the expected peer appears as trusted or the window ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;
public sealed class DevicePairingPanel : StackPanel
{
 /// <summary>
 /// _createInvitation and _copyText can be injected. When they are null, the constructor falls back
 /// to the coordinator's CreateDevicePairingInvitationAsync and to the window clipboard; the
 /// clipboard fallback looks up the top level at copy time and throws InvalidOperationException
 /// when there is none.
 /// </summary>
 readonly LanSharingCoordinator _coordinator;readonly Action<string>? _onPaired;readonly Func<Task<LanInvitation>> _createInvitation;readonly Func<string,Task> _copyText;
 /// <summary>
 /// Holds the last invitation made by the Create button so Copy invitation again can reuse it.
 /// Starting Pair devices clears it.
 /// </summary>
 LanInvitation? _createdInvitation;
 readonly SelectableTextBlock _createdInvitationText=new(){TextWrapping=Avalonia.Media.TextWrapping.Wrap,MaxHeight=100};
 readonly Expander _createdInvitationDetails=new(){Header="Invitation details · manual copy",IsExpanded=false};
 /// <summary>
 /// _quickCode accepts at most six characters, matching the six-digit check in ConnectQuickAsync.
 /// </summary>
 readonly ComboBox _nearby=new ComboBox{MinWidth=260,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};readonly TextBox _quickCode=new TextBox{PlaceholderText="6-digit code",MaxLength=6,MinWidth=160};readonly TextBox _invitation=new TextBox{PlaceholderText="Paste a private invitation",MaxLength=16384,MaxHeight=64};readonly TextBlock _status=new TextBlock{TextWrapping=Avalonia.Media.TextWrapping.Wrap},_verification=new TextBlock{FontSize=30,FontWeight=Avalonia.Media.FontWeight.SemiBold,IsVisible=false,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 readonly Button _pairMode=new Button{Content="Pair devices"},_stopMode=new Button{Content="Stop pairing",IsVisible=false},_offer=new Button{Content="Pair selected computer",IsEnabled=false};
 readonly SelectableTextBlock _ownerCode=new(){FontSize=34};
 /// <summary>
 /// _modeExpires is the end of this computer's pairing window and is null when no window is open.
 /// _incomingOfferExpires is set while a request from another computer waits for its code.
 /// _expectedPeerId and _pairRequestStartedUtc let the timer recognise the peer this computer
 /// showed a code to. _found is rebuilt together with _nearby's items, so a combo index also
 /// indexes _found. A non-null _pairCancellation means a pairing attempt is running, and it blocks
 /// scans, creates and new connects.
 /// </summary>
 DateTime? _modeExpires,_incomingOfferExpires;string? _expectedPeerId;DateTime _pairRequestStartedUtc;readonly Button _scan=new(){Content="Find nearby computers"},_quickConnect=new(){Content="Connect"},_manualConnect=new(){Content="Connect with invitation"},_paste=new(){Content="Paste & connect"},_cancel=new(){Content="Cancel request",IsVisible=false};readonly TabControl _methods=new();readonly Expander _manual=new(){Header="Paste invitation manually"};List<LanDiscoveryBeacon> _found=[];CancellationTokenSource? _scanCancellation,_pairCancellation;
 public DevicePairingPanel(LanSharingCoordinator coordinator,Action<string>? onPaired=null,Func<Task<LanInvitation>>? createInvitation=null,Func<string,Task>? copyText=null){
  _coordinator=coordinator;_onPaired=onPaired;_createInvitation=createInvitation??coordinator.CreateDevicePairingInvitationAsync;_copyText=copyText??(async value=>{var clipboard=TopLevel.GetTopLevel(this)?.Clipboard??throw new InvalidOperationException("Clipboard is unavailable.");await clipboard.SetTextAsync(value);});
  Spacing=10;
  var pair=new StackPanel{Spacing=10,Margin=new Avalonia.Thickness(0,12,0,0)};
  pair.Children.Add(Text("Open Share Brain on both computers and choose Pair devices. Choose the other computer below and click Pair. Enter the displayed code once on the other computer within five minutes."));
  pair.Children.Add(_pairMode);pair.Children.Add(_stopMode);pair.Children.Add(_scan);pair.Children.Add(_nearby);pair.Children.Add(_offer);pair.Children.Add(_ownerCode);pair.Children.Add(_quickCode);pair.Children.Add(_quickConnect);
  var manualContent=new StackPanel{Spacing=10,IsVisible=false};manualContent.Children.Add(_invitation);manualContent.Children.Add(_manualConnect);
  // The manual paste box stays hidden until the expander opens, then follows IsExpanded.
  _manual.Content=manualContent;_manual.PropertyChanged+=(_,change)=>{if(change.Property==Expander.IsExpandedProperty)manualContent.IsVisible=_manual.IsExpanded;};
  var generatedDetails=new StackPanel{Spacing=8,IsVisible=false};generatedDetails.Children.Add(_createdInvitationText);
  // Copying again is refused when no invitation exists or its ExpiresAtUtc has passed. A null
  // ExpiresAtUtc makes the lifted comparison false, so such an invitation is still copied. If the
  // copy fails, the details expander opens so the encoded text can be selected by hand.
  var copyGenerated=new Button{Content="Copy invitation again"};copyGenerated.Click+=async(_,_)=>{try{if(_createdInvitation?.ExpiresAtUtc<=DateTime.UtcNow||_createdInvitation==null){_status.Text="Create a fresh invitation first.";return;}await _copyText(_createdInvitation.Encode());_status.Text="Invitation copied. Choose Paste & connect on the other computer.";}catch(Exception exception){_status.Text="Could not copy: "+exception.Message+" Select and copy the invitation in the details below.";_createdInvitationDetails.IsExpanded=true;}};generatedDetails.Children.Add(copyGenerated);
  _createdInvitationDetails.Content=generatedDetails;_createdInvitationDetails.PropertyChanged+=(_,change)=>{if(change.Property==Expander.IsExpandedProperty)generatedDetails.IsVisible=_createdInvitationDetails.IsExpanded;};
  var create=new Button{Content="Create & copy invitation"};create.Click+=async(_,_)=>{
   // Ignored while a pairing attempt runs, so an invitation cannot replace state mid-attempt.
   if(_pairCancellation!=null)return;
   create.IsEnabled=false;
   // Creating an invitation leaves the quick-code flow: local window state and the shown code are
   // cleared and any scan is cancelled. The settings store is not touched here; the timer simply
   // stops tracking once _modeExpires is null.
   try{_createdInvitation=await _createInvitation();_createdInvitationText.Text=_createdInvitation.Encode();_createdInvitationDetails.IsExpanded=false;_modeExpires=_incomingOfferExpires=null;_expectedPeerId=null;_ownerCode.Text=_quickCode.Text="";_stopMode.IsVisible=_quickCode.IsVisible=_quickConnect.IsVisible=false;_scan.IsEnabled=_offer.IsEnabled=false;_scanCancellation?.Cancel();
    // The copy has its own try, so a clipboard failure keeps the created invitation and reveals it
    // in the details. A null ExpiresAtUtc leaves the time text empty.
    try{await _copyText(_createdInvitation.Encode());_status.Text="Invitation copied. On the other computer choose Paste & connect. Expires at "+_createdInvitation.ExpiresAtUtc?.ToLocalTime().ToString("t")+". Pairing shares no projects.";}
    catch(Exception copyException){_createdInvitationDetails.IsExpanded=true;_status.Text="Invitation created, but automatic copy was unavailable: "+copyException.Message+" Select and copy it below. Expires at "+_createdInvitation.ExpiresAtUtc?.ToLocalTime().ToString("t")+".";}
   }catch(Exception exception){_status.Text="Could not create an invitation: "+exception.Message;}finally{create.IsEnabled=true;}};
  var quickSetup=new StackPanel{Spacing=10,Margin=new Avalonia.Thickness(0,12,0,0)};quickSetup.Children.Add(Text("Create and copy an invitation on either computer. On the other computer, choose Paste & connect. Invitations expire in five minutes."));quickSetup.Children.Add(create);quickSetup.Children.Add(_createdInvitationDetails);quickSetup.Children.Add(_paste);quickSetup.Children.Add(_manual);quickSetup.Children.Add(Text("The invitation pins the other computer’s secure identity. It also works when nearby discovery is unavailable."));
  _methods.Items.Add(new TabItem{Header="Pair devices",Content=pair});
  _methods.Items.Add(new TabItem{Header="Invitation",Content=quickSetup});
  _methods.SelectedIndex=0;Children.Add(_methods);Children.Add(_verification);Children.Add(_status);Children.Add(_cancel);Children.Add(Text("Pairing connects the computers only. Choose Projects afterward to decide what to share. No projects are shared automatically."));
  // Scanning stays disabled until a pairing window is open.
  _scan.IsEnabled=false;
  // Code entry stays hidden until an incoming offer arrives.
  _quickCode.IsVisible=_quickConnect.IsVisible=false;
  _pairMode.Click+=async(_,_)=>{
   _createdInvitation=null;_createdInvitationText.Text="";_createdInvitationDetails.IsExpanded=false;_pairMode.IsEnabled=false;_incomingOfferExpires=null;_expectedPeerId=null;_quickCode.IsVisible=_quickConnect.IsVisible=false;
   // The quick-connect invitation's expiry becomes _modeExpires, which gates scanning, incoming
   // offers and the timer. Its access code is not displayed; _offer creates a fresh one per
   // request. A first scan starts immediately.
   try{_modeExpires=(await _coordinator.CreateQuickConnectInvitationAsync()).ExpiresAtUtc;_stopMode.IsVisible=true;_ownerCode.Text="";_scan.IsEnabled=true;_status.Text="Findable for five minutes. Choose the other computer and click Pair.";await DiscoverAsync();}
   catch(Exception exception){_status.Text="Could not start pairing: "+exception.Message;}finally{_pairMode.IsEnabled=true;}};
  // The stored access code is rewritten only when the store still holds the expiry this panel
  // started and QuickConnectCode is set, so a newer window is left alone. ConfigureAccessCode then
  // gets a random 32-hex-character value, the current time and false, and PairingModeExpiresAtUtc
  // is cleared. After that, scan and pairing are cancelled and local state is reset.
  _stopMode.Click+=(_,_)=>{try{var expires=_modeExpires;_coordinator.Store.Update(current=>{if(expires!=null&&current.AccessCodeExpiresAtUtc==expires&&current.QuickConnectCode){SecureLanSettingsStore.ConfigureAccessCode(current,Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),DateTime.UtcNow,false);current.PairingModeExpiresAtUtc=null;}});_scanCancellation?.Cancel();_pairCancellation?.Cancel();_modeExpires=_incomingOfferExpires=null;_expectedPeerId=null;_ownerCode.Text="";_scan.IsEnabled=_offer.IsEnabled=false;_quickCode.IsVisible=_quickConnect.IsVisible=_stopMode.IsVisible=false;_status.Text="Pairing stopped. Existing paired computers stay connected.";}
  catch(Exception exception){_status.Text="Could not stop pairing: "+exception.Message;}};
  _nearby.SelectionChanged+=(_,_)=>_offer.IsEnabled=_nearby.SelectedIndex>=0;
  _offer.Click+=async(_,_)=>{
   // The index is bounds-checked against _found before use.
   if(_nearby.SelectedIndex<0||_nearby.SelectedIndex>=_found.Count)return;_offer.IsEnabled=false;
   // Each request creates a new quick-connect invitation and moves _modeExpires. The start time is
   // taken first so the timer ignores older trust entries. The request has its own 10-second
   // timeout, and only after it is sent are _expectedPeerId and the access code set.
   try{_incomingOfferExpires=null;_quickCode.IsVisible=_quickConnect.IsVisible=false;_pairRequestStartedUtc=DateTime.UtcNow;var invitation=await _coordinator.CreateQuickConnectInvitationAsync();_modeExpires=invitation.ExpiresAtUtc;var target=_found[_nearby.SelectedIndex];using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));await _coordinator.Client.RequestPairingAsync(target,timeout.Token);_expectedPeerId=target.DeviceId;_ownerCode.Text=invitation.AccessCode;_status.Text="Enter this code on “"+target.DeviceName+"”. It expires in five minutes and works once.";}
   catch(Exception exception){_ownerCode.Text="";_status.Text="Pair request was not sent: "+exception.Message;}finally{_offer.IsEnabled=_nearby.SelectedIndex>=0;}};
  var expiryTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};expiryTimer.Tick+=(_,_)=>{
   // This side learns of success only by polling the store. A trusted entry counts only if its
   // DeviceId matches _expectedPeerId, ProjectAccessPending is false and PairedAtUtc is at or
   // after _pairRequestStartedUtc. For example, a request started at 10:00:00 ignores an entry
   // paired at 09:58:00. An exception from _onPaired is shown in the status instead of escaping
   // the tick.
   if(_modeExpires==null)return;var loaded=_coordinator.Store.Load();var pairedId=_expectedPeerId;if(pairedId!=null&&loaded.TrustedDevices.Any(e=>e.DeviceId==pairedId&&!e.ProjectAccessPending&&e.PairedAtUtc>=_pairRequestStartedUtc)){_expectedPeerId=null;_modeExpires=null;_ownerCode.Text="";_stopMode.IsVisible=false;_status.Text="Connected. Choose Projects below to decide what to share.";try{_onPaired?.Invoke(pairedId);}catch(Exception exception){_status.Text="Connected. Refresh Share Brain to choose projects. "+exception.Message;}return;}
   // While an incoming offer is unexpired, code entry stays open even after this computer's window
   // passes; only scanning is disabled. A null _incomingOfferExpires compares false and falls
   // through.
   if(_incomingOfferExpires>DateTime.UtcNow){if(_modeExpires<=DateTime.UtcNow)_scan.IsEnabled=false;return;}
   // Once an offer has expired, its code entry is cleared and hidden.
   if(_incomingOfferExpires!=null){_incomingOfferExpires=null;_quickCode.Text="";_quickCode.IsVisible=_quickConnect.IsVisible=false;}
   // The window ends when _modeExpires passes or the stored QuickConnectCode flag becomes false,
   // for example after Stop pairing changed the store.
   if(_modeExpires<=DateTime.UtcNow||!loaded.QuickConnectCode){_modeExpires=null;_ownerCode.Text="";_stopMode.IsVisible=false;_scan.IsEnabled=_offer.IsEnabled=false;_quickCode.IsVisible=_quickConnect.IsVisible=false;_status.Text="Pairing ended. Choose Pair devices to start again.";}};
  // Offers are received and the timer runs only while the panel is attached.
  AttachedToVisualTree+=(_,_)=>{_coordinator.PairingOfferReceived+=OnPairingOfferReceived;expiryTimer.Start();};
  DetachedFromVisualTree+=(_,_)=>{_coordinator.PairingOfferReceived-=OnPairingOfferReceived;expiryTimer.Stop();};
  _scan.Click+=async(_,_)=>await DiscoverAsync();
  _quickConnect.Click+=async(_,_)=>await ConnectQuickAsync();
  _manualConnect.Click+=async(_,_)=>await ConnectInvitationAsync(_invitation.Text);
  // Null clipboard text becomes an empty string, which fails the prefix check in
  // ConnectInvitationAsync and shows guidance.
  _paste.Click+=async(_,_)=>{try{var clipboard=TopLevel.GetTopLevel(this)?.Clipboard;if(clipboard==null){_status.Text="Clipboard access is unavailable. Open Paste invitation manually.";_manual.IsExpanded=true;return;}await ConnectInvitationAsync(await clipboard.TryGetTextAsync()??"");}catch{_status.Text="Could not read the clipboard. Open Paste invitation manually.";}};
  _cancel.Click+=(_,_)=>_pairCancellation?.Cancel();
  // Detaching also cancels any running scan or pairing attempt.
  DetachedFromVisualTree+=(_,_)=>{_scanCancellation?.Cancel();_pairCancellation?.Cancel();};
 }
 static TextBlock Text(string value)=>new TextBlock{Text=value,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 /// <summary>
 /// Handling is posted to the UI thread. Offers are ignored unless this computer's window is open
 /// and the panel still has a top level. The explicit null check is needed because a null
 /// _modeExpires compares false. An accepted offer cancels the scan and replaces the list with just
 /// the sender, preselected, so ConnectQuickAsync pairs with it.
 /// </summary>
 void OnPairingOfferReceived(LanDiscoveryBeacon beacon)=>Dispatcher.UIThread.Post(()=>{
  if(_modeExpires<=DateTime.UtcNow||_modeExpires==null||TopLevel.GetTopLevel(this)==null)return;
  _scanCancellation?.Cancel();
  _incomingOfferExpires=beacon.PairingExpiresAtUtc;
  _found=[beacon];
  _nearby.ItemsSource=new[]{beacon.DeviceName+" · "+beacon.Address};
  _nearby.SelectedIndex=0;
  _quickCode.IsVisible=_quickConnect.IsVisible=true;
  _ownerCode.Text="";
  _status.Text="“"+beacon.DeviceName+"” wants to pair. Enter the six-digit code shown on that computer.";
  _quickCode.Focus();
 });
 public async Task DiscoverAsync(){
  // Skips when scanning is disabled, which covers no open window and a scan already running, and
  // when a pairing attempt is active.
  if(!_scan.IsEnabled||_pairCancellation!=null)return;
  _scan.IsEnabled=false;
  using var cancellation=new CancellationTokenSource();
  try{
   _scanCancellation=cancellation;
   _status.Text="Finding nearby computers…";
   // Remembers the selected DeviceId so the same computer can be reselected after the list is
   // rebuilt.
   var previous=_nearby.SelectedIndex>=0&&_nearby.SelectedIndex<_found.Count?_found[_nearby.SelectedIndex].DeviceId:null;
   var discovered=await SecureLanDiscovery.DiscoverAsync(TimeSpan.FromSeconds(6),cancellation.Token);
   // A cancelled scan, such as one stopped by an incoming offer, returns without overwriting the
   // _found list that the offer handler may just have set.
   if(cancellation.IsCancellationRequested)return;
   // Drops this computer's own beacon and any beacon not offering pairing or already past its
   // pairing expiry; a null PairingExpiresAtUtc compares false and is dropped.
   _found=discovered.Where(x=>x.DeviceId!=_coordinator.Identity.DeviceId&&x.PairingAvailable&&x.PairingExpiresAtUtc>DateTime.UtcNow).ToList();
   _nearby.ItemsSource=_found.Select(x=>x.DeviceName+" · "+x.Address).ToArray();
   var selected=_found.FindIndex(x=>x.DeviceId==previous);
   // Example: if the previously chosen device is still found, it stays selected. Otherwise,
   // exactly one result is preselected at index 0, and with two or more results nothing is
   // selected.
   _nearby.SelectedIndex=selected >= 0 ? selected : (_found.Count == 1 ? 0 : -1);
   _status.Text=_found.Count==0?"No nearby computer found. Choose Pair devices on both computers and make sure they use the same network.":"Choose the other computer, then click Pair selected computer.";
  }
  catch(OperationCanceledException){}
  catch(Exception exception){_status.Text="Nearby discovery is unavailable: "+exception.Message+" Use Invitation instead.";}
  finally{if(ReferenceEquals(_scanCancellation,cancellation))_scanCancellation=null;_scan.IsEnabled=_pairCancellation==null&&_modeExpires>DateTime.UtcNow;}
 }
 async Task ConnectQuickAsync(){
  if(_pairCancellation!=null)return;
  var code=(_quickCode.Text??"").Trim();
  // Example: " 012345 " trims to six digits and passes; "12a456" and "12345" are rejected before
  // any network call.
  if(code.Length!=6||code.Any(c=>c<'0'||c>'9')){_status.Text="Enter the 6 digits shown on the other computer.";_quickCode.Focus();return;}
  if(_nearby.SelectedIndex<0||_nearby.SelectedIndex>=_found.Count){_status.Text="Find and choose the other computer first.";return;}
  var beacon=_found[_nearby.SelectedIndex];
  await RunPairAsync(beacon.DeviceName,token=>PairQuickAsync(beacon,code,token));
 }
 Task<LanKnownPeer> PairQuickAsync(LanDiscoveryBeacon beacon,string code,CancellationToken token)=>_coordinator.Client.QuickConnectAsync(beacon,code,token);
 async Task ConnectInvitationAsync(string value){
  if(_pairCancellation!=null)return;value=(value??"").Trim();
  // Only text starting with the ordinal prefix "CBLAN1-" is parsed.
  if(!value.StartsWith("CBLAN1-",StringComparison.Ordinal)){_status.Text="Copy a private invitation from the library computer first, then choose Paste & connect.";return;}
  // Parsing checks the invitation locally. A FormatException whose message contains "expired" in
  // any case gets the expiry text; every other failure gets the invalid-invitation text.
  LanInvitation invitation;try{invitation=LanInvitation.Parse(value);}catch(FormatException exception){_status.Text=exception.Message.Contains("expired",StringComparison.OrdinalIgnoreCase)?"That invitation expired. Create a new one on the library computer.":"That invitation is incomplete or invalid. Copy the complete invitation from the library computer.";return;}catch{_status.Text="That invitation is incomplete or invalid. Copy it again from the library computer.";return;}
  // The trimmed text itself, not the parsed object, is passed to PairAsync. The parsed Host only
  // names the computer in the status.
  await RunPairAsync(invitation.Host,token=>_coordinator.Client.PairAsync(value,token));
 }
 /// <summary>
 /// Runs one pairing attempt: it cancels any scan, locks the tabs, shows Cancel and reports the
 /// outcome. Known SecureLanRemoteException codes get specific messages, cancellation or timeout
 /// gets a note that the pairing may already be saved, and the finally block always clears
 /// _pairCancellation and unlocks the tabs.
 /// </summary>
 async Task RunPairAsync(string computer,Func<CancellationToken,Task<LanKnownPeer>> pair){
  _scanCancellation?.Cancel();
  // The attempt is capped at five minutes. The Cancel button cancels this same source, so both
  // paths end in OperationCanceledException.
  using var cancellation=new CancellationTokenSource(TimeSpan.FromMinutes(5));
  _pairCancellation=cancellation;_methods.IsEnabled=false;_cancel.IsVisible=true;_verification.IsVisible=false;
  try{
   _status.Text="Connecting securely to "+computer+"…";
   await _coordinator.EnsurePairingServiceAsync();
   // Catches a cancellation that arrived while the pairing service was starting, before any
   // request reaches the peer.
   cancellation.Token.ThrowIfCancellationRequested();
   var peer=await pair(cancellation.Token);
   _quickCode.Text=_invitation.Text="";_verification.IsVisible=false;_status.Text="Paired with "+peer.DeviceName+". Choose Projects to share what you want.";
   // A failing _onPaired callback only changes the status text; the pairing result stands.
   try{_onPaired?.Invoke(peer.DeviceId);}catch(Exception exception){_status.Text="Paired with "+peer.DeviceName+", but the device list could not refresh: "+exception.Message;}
  }
  catch(OperationCanceledException){_status.Text="Request stopped. If the owner already approved it, the pairing may be saved. Check the device list before retrying.";}
  catch(SecureLanRemoteException exception) when(exception.ErrorCode=="pairing_expired"){_status.Text="That code or invitation expired. Create a new one on the library computer.";}
  catch(SecureLanRemoteException exception) when(exception.ErrorCode=="owner_denied"){_status.Text="The owner declined this request. No library access was granted.";}catch(SecureLanRemoteException exception) when(exception.ErrorCode=="quick_connect_unavailable"){_status.Text="Create a fresh Quick Connect code on the library computer, or use the Invitation tab instead.";}
  catch(SecureLanRemoteException exception) when(exception.ErrorCode=="pairing_locked"){_status.Text="This code reached its attempt limit. Create a new Quick Connect code on the library computer.";}
  catch(SecureLanRemoteException exception) when(exception.ErrorCode=="pairing_busy"){_status.Text="Another request is already using this code. Finish or cancel that request on the library computer first.";}
  catch(SecureLanRemoteException exception) when(exception.ErrorCode=="quick_connect_upgrade_required"){_status.Text="Update Central Brain on both computers to use Quick Connect, or use the Invitation tab instead.";}catch(SecureLanRemoteException exception) when(exception.ErrorCode=="comparison_required"){_status.Text="Update both computers, then create a fresh pairing request. This older connection requires an unsupported verification step.";}catch(SecureLanRemoteException exception) when(exception.ErrorCode=="pairing_rejected"){_status.Text="That code or invitation was incorrect, expired, or already used. Create a new one on the library computer.";}
  catch(Exception exception){_status.Text="Pairing could not be confirmed: "+exception.Message+" If the owner already approved, check the device list there before retrying.";}
  finally{_pairCancellation=null;_methods.IsEnabled=true;_cancel.IsVisible=false;_verification.IsVisible=false;}
 }
}
