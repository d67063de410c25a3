/*
 * Builds and maintains the paired-computer section of the project hub window. It lists trusted
 * devices with per-device access editors, lists known peers that are not trusted with a browse
 * button, and manages Quick Connect codes and private pairing invitations. A timer polls a compact
 * signature of the stored pairing and grant state and rebuilds the list only when that signature
 * changes. The handlers share state fields: observedState, quickExpiresUtc, invitation,
 * creatingInvitation and attached, the last of which gates polling while the panel is detached.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow
{
    private sealed partial class DevicePanelState
    {
/// <summary>
/// Joins the identity fields of each trusted device, the IDs of known peers, and each grant's
/// device ID and epoch into one string. Each list is sorted by device ID, so store order does not
/// matter, and the three sections are separated by ';'. For example, trusted devices "b" and "a"
/// always give "a:…|b:…".
/// </summary>
internal string BuildStateSignature()
        {
            SecureLanSettings s=hub._lanSharing.Store.Load();
            return string.Join("|",s.TrustedDevices.OrderBy(d=>d.DeviceId).Select(d=>d.DeviceId+":"+d.PairedAtUtc.Ticks+":"+d.ProjectAccessPending+":"+d.CertificateSha256+":"+d.KeyAlgorithm+":"+d.PublicKeyBase64))+";"+string.Join("|",s.KnownPeers.OrderBy(d=>d.DeviceId).Select(d=>d.DeviceId))+";"+string.Join("|",host.DevicePolicies.ListGrants().OrderBy(g=>g.DeviceId).Select(g=>g.DeviceId+":"+g.Epoch));
        }
/// <summary>
/// Rebuilds the whole device list from the store and the policy grants after clearing it. Any
/// exception stops the rebuild and shows a message in feedback. observedState is set only after a
/// full successful pass.
/// </summary>
internal void RefreshDevices()
        {
            devices.Children.Clear();
            FenviTiaProject[] owned=new FenviTiaProject[0];
            try{
                SecureLanSettings s=hub._lanSharing.Store.Load();
                // If a registered project's file fails to load, it becomes null and is filtered
                // out, so it gets no checkbox.
                owned=hub._registry.ListProjects().Select(item=>{try{return hub._registry.LoadProject(item.ProjectFilePath);}catch{return null;}}).Where(p=>p!=null).ToArray();
                foreach(LanTrustedDevice d in s.TrustedDevices.OrderBy(x=>x.DeviceName))
                {
                    // Each trusted device falls into one of three cases: pairing still pending
                    // (text only), restricted (a non-RSA-PSS key or an invitation project ID), or
                    // the full access editor below.
                    if(d.ProjectAccessPending)
                        devices.Children.Add(Section(d.DeviceName, InfoText("Finishing secure pairing… Library access stays blocked until the approval is saved. If this does not finish, create a new invitation and pair again.")));
                    else if(d.KeyAlgorithm!=LanKeyAlgorithm.RsaX509PssSha256 || !String.IsNullOrEmpty(d.InvitationProjectId))
                        devices.Children.Add(Section(d.DeviceName, InfoText("Restricted project or Companion connection. Its existing access stays restricted. Use Pair a computer below for library access.")));
                    else {
                DeviceAccessGrant saved=host.DevicePolicies.GetGrant(d.DeviceId);
                // A saved grant applies only if pairing time, certificate hash, key algorithm and
                // public key all match the current trust record, with a null key treated as "".
                // Pairing again changes PairedAtUtc, so the old grant becomes inactive and
                // effective is null.
                bool sameTrustedIdentity=saved!=null && saved.PairedAtUtc==d.PairedAtUtc && saved.CertificateSha256==d.CertificateSha256 && saved.KeyAlgorithm==d.KeyAlgorithm && ((saved.PublicKeyBase64??"")==(d.PublicKeyBase64??""));
                DeviceAccessGrant effective=sameTrustedIdentity?saved:null;
                CheckBox all=new CheckBox{Content="All my projects, including new ones",IsChecked=saved?.AllOwnedProjects==true};
                CheckBox data=new CheckBox{Content="Library access · read and search project files",IsChecked=effective!=null&&effective.Enabled&&effective.DataAccess};
                ToolTip.SetTip(data,"Allows this computer to read, search and download approved project data, including available source/prepared files and independent project copies. Does not let it modify or delete your originals. Processing and memory are separate choices.");
                CheckBox process=new CheckBox{Content="Request processing on this computer",IsChecked=effective!=null&&effective.Enabled&&effective.AllowProcessing};
                CheckBox memoryRead=new CheckBox{Content="Read shared project memory",IsChecked=effective!=null&&effective.Enabled&&effective.MemoryRead};
                CheckBox memoryContribute=new CheckBox{Content="Add to shared project memory",IsChecked=effective!=null&&effective.Enabled&&effective.MemoryContribute};
                ToolTip.SetTip(memoryRead,"Shared project memory only. Personal memory stays private. This does not grant file access.");
                ToolTip.SetTip(memoryContribute,"Add shared notes only. No replacement, deletion, owner-brief changes or personal memory. Read permission is separate.");
                ToolTip.SetTip(process,"Uses this project's saved processing and embedding providers, including cloud services if configured. Does not permit arbitrary commands or publishing.");
                StackPanel choices=new StackPanel{Spacing=6};
                List<(string ProjectId,CheckBox Box)> rows=new List<(string,CheckBox)>();
                foreach(FenviTiaProject p in owned)
                {
                    // With AllOwnedProjects, a project is ticked unless it is excluded; otherwise
                    // it is ticked only if it is explicitly included. For example, All with
                    // exclusions {P2} and owned projects P1, P2, P3 ticks P1 and P3.
                    bool included=saved!=null&&(saved.AllOwnedProjects?!saved.ExcludedProjectIds.Contains(p.ProjectId):saved.IncludedProjectIds.Contains(p.ProjectId));
                    CheckBox row=new CheckBox{Content=p.Name,IsChecked=included};
                    ToolTip.SetTip(row,"Unchecking removes access to this project. It never deletes project files.");
                    rows.Add((p.ProjectId,row)); choices.Children.Add(row);
                }
                if(owned.Length==0) choices.Children.Add(InfoText("No locally owned projects yet. All my projects can cover projects you create later."));
                // The picker opens by default only when All is off. The handler below changes only
                // the header, not the expansion.
                Expander projectPicker=new Expander{Header=all.IsChecked==true?"Project exceptions":"Choose projects",IsExpanded=all.IsChecked!=true,Content=choices};
                all.IsCheckedChanged+=(s,e)=>projectPicker.Header=all.IsChecked==true?"Project exceptions":"Choose projects";
                // Picks one status line: re-paired with an inactive grant, never saved, saved and
                // enabled, or saved but disabled.
                var rowFeedback=InfoText(saved!=null&&!sameTrustedIdentity?"This computer was paired again. Previous permissions are inactive. Review and explicitly approve access again.":saved==null?"Paired. Choose library access and projects, then save.":saved.Enabled?"Access saved. Changes below take effect when saved.":"Access is off. Pairing remains available.");
                TextBlock summary=InfoText(saved!=null&&!sameTrustedIdentity?"Access inactive · approve this pairing again":DeviceAccessSummary(effective,owned.Select(p=>p.ProjectId).ToArray()));
                var stack=new StackPanel{Spacing=8};stack.Children.Add(InfoText("This computer shares with “"+d.DeviceName+"”. To access its library too, approve this computer on that device."));
                stack.Children.Add(data);
                stack.Children.Add(all);
                stack.Children.Add(projectPicker);
                // Opens only when an enabled effective grant already has at least one of
                // processing, memory read or memory contribute turned on.
                var optional=new Expander{Header="Optional · processing and shared memory",IsExpanded=effective!=null&&effective.Enabled&&(effective.AllowProcessing||effective.MemoryRead||effective.MemoryContribute),Content=new StackPanel{Spacing=6,Children={process,memoryRead,memoryContribute,InfoText("These permissions are independent. Personal memory and project ownership stay private.")}}};
                stack.Children.Add(optional);
                stack.Children.Add(new Expander{Header="Verified device details",Content=InfoText("Paired "+d.PairedAtUtc.ToLocalTime().ToString("g")+"\nIdentity: "+d.DeviceId+"\nCertificate: "+d.CertificateSha256)});
                stack.Children.Add(Row(Button("Save access",(s,e)=>{try{
                            // proposed is the set of project boxes ticked when Save is clicked,
                            // and it is captured inside the handler rather than at build time.
                            IReadOnlyList<string> proposed=rows.Where(r=>r.Box.IsChecked==true).Select(r=>r.ProjectId).ToArray();
                            // The current scope is compared against the boxes ticked now: with All
                            // saved it is every owned project minus exclusions, otherwise the
                            // grant's explicit list. The All state is read from the saved grant.
                            IReadOnlyList<string> current=effective==null?Array.Empty<string>():effective.AllOwnedProjects?owned.Select(p=>p.ProjectId).Where(x=>!effective.ExcludedProjectIds.Contains(x)).ToArray():effective.IncludedProjectIds;
                                        // Finds the projects whose inclusion differs between the
                                        // current scope and the proposed one. For example, current
                                        // {A,B} and proposed {B,C} give {A,C}. With no effective
                                        // grant, every proposed project counts as changed.
                                        IReadOnlyList<string> changed=effective==null?proposed:current.Union(proposed).Where(x=>current.Contains(x)!=proposed.Contains(x)).ToArray();
                                        string summaryText=all.IsChecked==true?"All current and future owned projects:":"Only these selected projects:";
                                        foreach(var row in rows.Where(r=>r.Box.IsChecked==true)) summaryText+="\n• "+row.Box.Content;
                                        // An acknowledgement dialog is needed if any project
                                        // changed or if the All box differs from the effective
                                        // grant. Otherwise the save happens at once. With no
                                        // effective grant and no project ticked, the save goes
                                        // through without a dialog.
                                        if(changed.Count>0||(effective!=null&&effective.AllOwnedProjects!=(all.IsChecked==true))){
                                            hub.ShowAcknowledgement(AccessChangeMessage,AccessChangeTitle,"I Read This and Understand",AccessChangeBody+"\n\nAccess scope changed:\n"+summaryText,(_,_)=>{
                                                try{
                                                    // Runs only after the user confirms. The third
                                                    // argument is true when the device has an invitation
                                                    // project ID or the store's pending invitation
                                                    // project ID is "*". After saving, RefreshDevices
                                                    // replaces this row's controls.
                                                    host.SaveDeviceAccess(d.DeviceId,null,!String.IsNullOrEmpty(d.InvitationProjectId)||hub._lanSharing.Store.Load().PendingInvitationProjectId=="*",all.IsChecked==true,proposed,process.IsChecked==true,data.IsChecked==true,memoryRead.IsChecked==true,memoryContribute.IsChecked==true);
                                                    rowFeedback.Text="This device's access was saved. Existing connections are signed out. Active work, if any, stops at its next step.";RefreshDevices();
                                                }catch(Exception ex){
                                                    // Shows save errors from the confirmed path in this
                                                    // device's own feedback line instead of the
                                                    // panel-wide one.
                                                    rowFeedback.Text="This device's access needs attention: "+ex.Message;
                                                }
                                            });
                                        }
                                        else{host.SaveDeviceAccess(d.DeviceId,null,!String.IsNullOrEmpty(d.InvitationProjectId)||hub._lanSharing.Store.Load().PendingInvitationProjectId=="*",all.IsChecked==true,proposed,process.IsChecked==true,data.IsChecked==true,memoryRead.IsChecked==true,memoryContribute.IsChecked==true);
                                    // The path with no scope change. It uses the same arguments as
                                    // the confirmed save.
                                    rowFeedback.Text="This device's access was saved. Existing connections are signed out. Active work, if any, stops at its next step.";RefreshDevices();}
                    }catch(Exception ex){rowFeedback.Text="This device's access needs attention: "+ex.Message;}}),Button("Turn off all access",(s,e)=>{try{hub.ShowAcknowledgement(AccessChangeMessage,AccessChangeTitle,"I Read This and Understand","Turn off all access for this computer:\n• No projects\n• Library off\n• Processing off\n• Shared memory read off\n• Shared memory add off",(_,_)=>{host.SaveDeviceAccess(d.DeviceId,null,!String.IsNullOrEmpty(d.InvitationProjectId)||hub._lanSharing.Store.Load().PendingInvitationProjectId=="*",false,Array.Empty<string>(),false,false,false,false);rowFeedback.Text="This device's access was saved. Existing connections are signed out. Active work, if any, stops at its next step.";RefreshDevices();});}catch(Exception ex){rowFeedback.Text="Could not turn access off: "+ex.Message;}})));
                stack.Children.Add(rowFeedback);
                var sectionChildren=new List<Control>{summary};
                // Browsing is offered only when this trusted device is also a known peer, that is,
                // reachable in the other direction.
                if(s.KnownPeers.Any(p=>p.DeviceId==d.DeviceId))sectionChildren.Add(Button("Browse shared projects",(ss,ev)=>BrowseSharedProjects(d.DeviceId)));
                // The editor opens automatically for a device focused through
                // BrowseSharedProjects, or when no effective grant exists yet.
                sectionChildren.Add(new Expander{Header=effective==null?"Grant library access":"Edit access",IsExpanded=hub._focusedAccessDeviceId==d.DeviceId||effective==null,Content=stack});
                devices.Children.Add(Section(d.DeviceName,sectionChildren));
                }
                }
                // Peers this computer connects to but has not trusted get a browse-only section
                // with no access controls.
                foreach(var p in s.KnownPeers.Where(p=>!s.TrustedDevices.Any(d=>d.DeviceId==p.DeviceId)))
                {
                    devices.Children.Add(Section(p.DeviceName,InfoText("Connected to its Central Brain. Its owner controls what you can access. To share this library back, approve access on this computer too."),Button("Browse shared projects",(ss,e)=>BrowseSharedProjects(p.DeviceId))));
                }
                // The empty-state hint appears only when there are no trusted devices and no known
                // peers.
                if(s.TrustedDevices.Count==0&&s.KnownPeers.Count==0) devices.Children.Add(InfoText("No paired computers yet. Start below; access is approved during pairing."));
                // A policy configuration error replaces whatever the feedback line showed.
                if(!String.IsNullOrWhiteSpace(host.DevicePolicies.ConfigurationError))feedback.Text=host.DevicePolicies.ConfigurationError;
                observedState=BuildStateSignature();
            }catch(Exception ex){feedback.Text="Devices could not be loaded: "+ex.Message;}
        }
/// <summary>
/// Refreshes the Quick Connect countdown and does nothing if no code is active. The code is cleared
/// when the store no longer has a quick code or when its expiry differs, which means it was used or
/// replaced.
/// </summary>
internal void UpdateQuickCodeExpiry()
        {
            if(!quickExpiresUtc.HasValue)return;
            SecureLanSettings s=hub._lanSharing.Store.Load();
            if(!s.QuickConnectCode||s.AccessCodeExpiresAtUtc!=quickExpiresUtc) {quickCode.Text="";quickExpiry.Text="Code used or replaced. Create another Quick Connect code for the next computer.";quickExpiresUtc=null;return;}
            // Rounds up so the countdown shows 0:01 instead of 0:00 in the last fraction of a
            // second. For example, 90.2 s becomes 91, shown as "1:31", and D2 pads seconds to two
            // digits.
            int remaining=(int)Math.Ceiling((quickExpiresUtc.Value-DateTime.UtcNow).TotalSeconds);
            if(remaining<=0){quickCode.Text="";quickExpiry.Text="Code expired. Create a new Quick Connect code.";quickExpiresUtc=null;}
            else quickExpiry.Text="Expires in "+(remaining/60).ToString()+":"+(remaining%60).ToString("D2")+". Single use. A new code or invitation replaces this one.";
        }
/// <summary>
/// creatingInvitation is shared with CreatePairingInvitation, so only one creation of either kind
/// runs at a time. The panel and the clicked button stay disabled during the await, and finally
/// restores them even on failure.
/// </summary>
internal async void CreateQuickConnectCode(object sender,Avalonia.Interactivity.RoutedEventArgs _)
        {
            if(creatingInvitation)return;
            creatingInvitation=true;
            invitationPanel.IsEnabled=false;
            if(sender is Button button)button.IsEnabled=false;
            try{
                var created=await hub._lanSharing.CreateQuickConnectInvitationAsync();
                // A new quick code replaces any private invitation, so the invitation and its
                // displayed code are cleared. UpdateQuickCodeExpiry then shows the first
                // countdown.
                invitation=null;pairingCode.Text="";quickCode.Text=created.AccessCode;quickExpiresUtc=created.ExpiresAtUtc;UpdateQuickCodeExpiry();feedback.Text="Find this computer on the other computer, enter the code, then compare the verification numbers on both screens. Only approve if they match.";
            }catch(Exception ex){quickExpiry.Text="Could not create Quick Connect code: "+ex.Message;}
            finally{creatingInvitation=false;invitationPanel.IsEnabled=true;if(sender is Button done)done.IsEnabled=true;}
        }
internal async void CreatePairingInvitation(object sender,Avalonia.Interactivity.RoutedEventArgs _)
        {
            if(creatingInvitation)return;
            creatingInvitation=true;
            invitationPanel.IsEnabled=false;
            if(sender is Button button)button.IsEnabled=false;
            try{
                // The private invitation replaces any Quick Connect code, so the countdown state
                // is cleared. The encoded invitation is copied to the clipboard when one is
                // available.
                invitation=await hub._lanSharing.CreateDevicePairingInvitationAsync();
                quickExpiresUtc=null;quickCode.Text="";quickExpiry.Text="Quick Connect code replaced by the private invitation.";
                pairingCode.Text="Private code: "+invitation.AccessCode;
                var clipboard=Avalonia.Controls.TopLevel.GetTopLevel(content)?.Clipboard;
                if(clipboard!=null){
                    await clipboard.SetTextAsync(invitation.Encode());
                    feedback.Text="Invitation copied. On the other computer choose Paste & connect. Then approve its identity and library access here. Invitation expires at "+invitation.ExpiresAtUtc?.ToLocalTime().ToString("t")+".";
                }
                else feedback.Text="Invitation created. Copy it from Advanced below. It expires at "+invitation.ExpiresAtUtc?.ToLocalTime().ToString("t")+".";
            }catch(Exception ex){feedback.Text="Invitation needs attention: "+ex.Message;}
            finally{creatingInvitation=false;invitationPanel.IsEnabled=true;if(sender is Button done)done.IsEnabled=true;}
        }
/// <summary>
/// Refuses to copy a missing or expired invitation. If ExpiresAtUtc is null, the lifted comparison
/// is false, so the invitation is still copied.
/// </summary>
internal async void CopyInvitation(object _, Avalonia.Interactivity.RoutedEventArgs e)
        {try{if(invitation==null||invitation.ExpiresAtUtc<=DateTime.UtcNow){feedback.Text="Create a fresh invitation first.";return;}
                var clipboard=Avalonia.Controls.TopLevel.GetTopLevel(content)?.Clipboard;
                if(clipboard!=null){await clipboard.SetTextAsync(invitation.Encode());}
                else feedback.Text="Clipboard is unavailable. Try Copy invitation again when this window is active.";
            }catch(Exception ex){feedback.Text="Could not copy the invitation: "+ex.Message;}
        }
/// <summary>
/// Applies the same freshness check, but copies only the access code, not the encoded invitation.
/// </summary>
internal async void CopyAccessCode(object _, Avalonia.Interactivity.RoutedEventArgs e)
        {try{if(invitation==null||invitation.ExpiresAtUtc<=DateTime.UtcNow){feedback.Text="Create a fresh invitation first.";return;}
                var clipboard=Avalonia.Controls.TopLevel.GetTopLevel(content)?.Clipboard;
                if(clipboard!=null){await clipboard.SetTextAsync(invitation.AccessCode);}
                else feedback.Text="Clipboard is unavailable. Try Copy code again when this window is active.";
            }catch(Exception ex){feedback.Text="Could not copy the code: "+ex.Message;}
        }
/// <summary>
/// Records the device so the next rebuild expands its access editor, then rebuilds right away.
/// </summary>
internal void BrowseSharedProjects(string id)
        {
            hub._focusedAccessDeviceId=id;
            feedback.Text="Connected. Library access is approved on the computer holding those projects.";
            RefreshDevices();
        }
/// <summary>
/// Runs on each timer tick. It skips everything while detached, updates the countdown every tick,
/// and rebuilds only when the stored state signature differs from the last successful rebuild.
/// </summary>
internal void OnRefreshTick(object _, EventArgs e)
        {
            if(!attached)return;
            UpdateQuickCodeExpiry();
            try{if(BuildStateSignature()!=observedState)RefreshDevices();}
            catch(Exception ex){feedback.Text="Device status needs attention: "+ex.Message;}
        }
/// <summary>
/// The polling timer runs only while the panel is in the visual tree.
/// </summary>
internal void OnAttached(object _, VisualTreeAttachmentEventArgs e)
        {
            attached=true;
            timer.Start();
        }
/// <summary>
/// Stopping the timer and clearing attached keeps a hidden panel from reloading the store.
/// </summary>
internal void OnDetached(object _, VisualTreeAttachmentEventArgs e)
        {
            attached=false;
            timer.Stop();
        }
internal bool IsPreferredWorker(LanKnownPeer p)
        {
            // A peer counts as preferred when its device ID exactly matches the host's preferred
            // worker ID.
            return p.DeviceId==host.PreferredWorkerDeviceId;
        }
internal void SavePreferredWorker(object _, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Index 0 of the selector means no preference and saves "". Other indices are shifted
            // by one into peers, so index 2 selects peers[1].
            try{host.SetPreferredWorkerDeviceId(preferred.SelectedIndex>0?peers[preferred.SelectedIndex-1].DeviceId:"");feedback.Text="Preferred worker saved.";}
            catch(Exception ex){feedback.Text="Preference was not saved: "+ex.Message;}
        }

    }

}
