/*
 * Handles several of the project hub window's tasks: releasing this computer's license activation,
 * the project-copy and shared-folder sync dialog with its background sync pass, quick-add
 * delegation, and the sensitive-information section. Window-wide flags coordinate them: _isBusy
 * and _isRunningSchedules block unbinding, and _portableDialogOpen and _portableSyncBusy keep the
 * background sync and the sharing dialog from overlapping. Closing the sharing dialog always
 * starts a background sync pass. A confirmed machine release ends with CloseAfterMachineRelease,
 * which shuts the application down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FileToolsLocal.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow
{
    /// <summary>
    /// Shows a modal unbind dialog and returns only after it closes; the real work runs in the
    /// release button's click handler, and application shutdown is triggered from the dialog's
    /// Closed event.
    /// </summary>
    private async Task UnbindMachineAsync()
    {
        // Stops a second unbind dialog from opening while one is showing; the flag is cleared in
        // the finally block after ShowDialog.
        if (_deactivationDialogOpen) return;
        if (_isBusy || _isRunningSchedules)
        {
            await ShowNoticeAsync("Finish current work first",
                "Finish or cancel the active project work before unbinding this computer.");
            return;
        }
        _deactivationDialogOpen = true;
        var dialog = new Window
        {
            Title = "Unbind from this machine",
            Width = 570,
            Height = 380,
            MinWidth = 460,
            MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#0E1013")
        };
        string exactRule = OperatingSystem.IsWindows()
            ? "You can then uninstall it from Windows Settings > Apps."
            : "You can then remove the application normally.";
        var feedback = InfoText(
            "Central Brain will close after the licensing service confirms the release. " +
            exactRule + " This does not cancel your subscription. Your projects and documents are kept. " +
            "Keep your license key if you plan to activate again.");
        var progress = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4 };
        var cancel = Button("Cancel", (_, _) => dialog.Close());
        // The handler starts empty and is attached below, because that handler needs to refer to
        // both release and cancel.
        var release = DangerButton("Unbind and close Central Brain", (_, _) => { });
        // Both flags are captured by the closures below: working blocks the dialog from closing
        // mid-request, and released makes the dialog's close shut the application down.
        bool working = false;
        bool released = false;
        // While a request is in flight, every attempt to close the dialog is cancelled, so the
        // title-bar close cannot interrupt the release.
        dialog.Closing += (_, e) => { if (working) e.Cancel = true; };
        dialog.Closed += (_, _) => { if (released) CloseAfterMachineRelease(); };
        release.Click += async (_, _) =>
        {
            // Ignores repeat clicks while a request is still running.
            if (working) return;
            working = true;
            release.IsEnabled = cancel.IsEnabled = false;
            progress.IsVisible = true;
            feedback.Text = "Releasing this computer's activation…";
            // Lets the catch block tell a failure before the server released the machine from a
            // failure after it.
            bool machineReleased = false;
            try
            {
                // Limits the request to 25 seconds; an expired token surfaces as an exception and
                // is handled by the catch block.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                var result = await new LicenseDeactivationService().DeactivateAsync(timeout.Token);
                // If the service did not release the machine, its message is shown and the early
                // return leaves the finally block to re-enable both buttons for another try.
                if (!result.MachineReleased)
                {
                    feedback.Text = result.Message;
                    return;
                }
                machineReleased = true;
                released = true;
                LicenseGate.Invalidate();
                var host = _backgroundHost;
                if (host is not null)
                {
                    try
                    {
                        var previous = host.Preferences;
                        // Only LaunchAtLogin is turned off; every other background preference is
                        // copied unchanged from the current values.
                        host.ApplyPreferences(new BackgroundPreferences
                        {
                            KeepRunningWhenClosed = previous.KeepRunningWhenClosed,
                            LaunchAtLogin = false,
                            ShowActivityOverlay = previous.ShowActivityOverlay,
                            OverlayMode = previous.OverlayMode,
                            OverlayX = previous.OverlayX,
                            OverlayY = previous.OverlayY
                        });
                    }
                    catch
                    {
                        // A failure here is only logged, so the unbind still proceeds to close the
                        // application.
                        AppSupportLog.Info("Machine released; login-startup settings could not be updated.");
                    }
                }
                // Release succeeded but local cleanup did not: background services are stopped and
                // the dialog stays open. Because released is already true, closing it through the
                // relabelled cancel button still shuts down, while the retry button reruns this
                // whole handler.
                if (!result.LocalCleanupComplete)
                {
                    _backgroundHost?.Dispose();
                    feedback.Text = result.Message + " Background services are stopped. Retry cleanup, or close Central Brain and keep your license key for support.";
                    release.Content = "Retry cleanup";
                    cancel.Content = "Close Central Brain";
                    return;
                }
                // working must be cleared before Close, or the Closing handler above would cancel
                // the close.
                working = false;
                dialog.Close();
            }
            catch
            {
                // If the exception came after the release was confirmed, the dialog still closes
                // so the application shuts down.
                if (machineReleased)
                {
                    working = false;
                    dialog.Close();
                    return;
                }
                feedback.Text = "Unbinding could not be completed. Check your internet connection and try again. Your license has not been removed locally.";
            }
            finally
            {
                // Runs on every path, including the early returns, so the buttons are usable again
                // whenever the dialog stays open.
                working = false;
                progress.IsVisible = false;
                release.IsEnabled = cancel.IsEnabled = true;
            }
        };
        dialog.Content = Scroll(new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 18,
            Children =
            {
                PageHeading("Unbind this computer?",
                    "Release this computer's license activation before removing the app."),
                feedback,
                progress,
                new WrapPanel { Orientation = Orientation.Horizontal, Children = { cancel, release } }
            }
        });
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            _deactivationDialogOpen = false;
        }
    }
    /// <summary>
    /// Each cleanup step has its own try block, so a failure is logged and never skips the final
    /// shutdown.
    /// </summary>
    private void CloseAfterMachineRelease()
    {
        try { BackgroundRuntimeState.SetExplicitQuit(null); }
        catch { AppSupportLog.Info("Machine released; quiet-start suppression could not be saved."); }
        try { _backgroundHost?.Dispose(); }
        catch { AppSupportLog.Info("Machine released; background shutdown needs application exit."); }
        // Under the classic desktop lifetime the whole application exits; otherwise only this
        // window closes.
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else Close();
    }
    /// <summary>
    /// True only for a project whose portable settings are enabled and marked imported; a null
    /// project or null settings give false.
    /// </summary>
    private static bool IsImportedPortableCopy(FenviTiaProject? project)
        => project?.Portable?.Enabled == true && project.Portable.Imported;

    /// <summary>
    /// Returns the same button, disabled with an explanatory tooltip when the current project is an
    /// imported copy, so callers can wrap buttons inline.
    /// </summary>
    private Button PortableSourceAction(Button button)
    {
        if (IsImportedPortableCopy(_currentProject))
        {
            button.IsEnabled = false;
            ToolTip.SetTip(button,
                "This copy is ready to search. Source processing and source changes belong to its original project.");
        }
        return button;
    }
    private Control BuildPortableProjectSummary(FenviTiaProject project)
    {
        bool portableCopy = IsImportedPortableCopy(project);
        // Any mode other than "Sync", including a missing one, is labelled as a snapshot.
        string mode = project.Portable?.Mode == "Sync" ? "Keep Synced" : "Snapshot";
        string status = portableCopy
            ? "Ready to read and search text offline · " + mode +
              ". Source processing stays with the original project. " +
              DescribePortableSearch(project.Embedding.Provider,
                  project.Embedding.ModelName, project.Embedding.Dimensions)
            : "Create a protected project copy, or exchange approved updates through a shared folder.";
        // The last check time is shown in local time with the culture's short date and time ("g")
        // format.
        if (project.Portable?.Enabled == true && project.Portable.LastSyncUtc is { } last)
            status += " Shared folder checked/updated " + last.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ".";
        return Section("Project copies & collaboration",
        [
            InfoText(status),
            PrimaryButton("Share & Sync", async (_, _) => await OpenPortableProjectAsync()),
            InfoText("Credentials and personal AI memory stay on your device. Saved offline copies cannot be recalled by revoking access.")
        ]);
    }
    /// <summary>
    /// Opens the sharing dialog for the current project after making sure no sync pass or project
    /// operation is running and the current screen may be left.
    /// </summary>
    private async Task OpenPortableProjectAsync(bool startWithImport = false)
    {
        if (_portableSyncBusy)
        {
            await ShowNoticeAsync("Sync is finishing",
                "Sync is finishing. Please try again in a moment.");
            return;
        }
        if (_isBusy)
        {
            await ShowNoticeAsync("Project is busy",
                "Let the current project operation finish before opening project copies and collaboration.");
            return;
        }
        if (!await CanLeaveCurrentScreenAsync()) return;
        var project = _currentProject;
        // The identity and package service are disposed when this method returns, which is only
        // after the dialog closes, so every action below stays usable for the whole dialog
        // lifetime.
        using var identity = PortableProjectIdentity.LoadOrCreate();
        using var packages = new PortableProjectPackageService(identity);
        // The sharing state opens the project's sync store on first use (making this device the
        // owner of a project that was never shared) and carries every dialog action.
        var state = new PortableSharingState { project = project, identity = identity, owner = this, packages = packages };
        var actions = new PortableProjectActions
        {
            LocalProfileName = state.GetHumanLabel,
            UpdateProfile = state.SetHumanLabelAsync,
            Inspect = state.InspectPackageAsync,
            Read = state.ReadView,
            Preview = state.PreviewShareAsync,
            Export = state.ExportPackageAsync,
            Import = state.ImportPackageAsync,
            Connect = state.ConnectFolderAsync,
            Disconnect = state.DisconnectAsync,
            Sync = state.SyncNowAsync,
            Publish = state.PublishAsync,
            RequestAccess = state.RequestAccessAsync,
            Approve = state.ApproveDeviceAsync,
            ShareNote = state.SharePersonalNoteAsync,
            ApproveDecision = state.ApproveDecisionAsync,
            Revoke = state.RevokeDeviceAsync
        };
        // While this flag is set, SyncPortableProjectsAsync will not start and a running pass
        // stops before its next project.
        _portableDialogOpen = true;
        try { await new PortableProjectWindow(actions, startWithImport).ShowDialog(this); }
        finally
        {
            _portableDialogOpen = false;
            // Started without awaiting so the hub stays responsive; the flag reset just above
            // allows this pass to run.
            _ = SyncPortableProjectsAsync();
        }
    }
    /// <summary>
    /// Builds the sharing dialog's read model; an unopened sync store is opened here from the
    /// project's settings.
    /// </summary>
    private static PortableProjectView? ReadPortableProjectView(FenviTiaProject? project,
        PortableProjectSync? sync, PortableProjectIdentity identity)
    {
        if (project is null) return null;
        var settings = project.Portable;
        // Projects without enabled portable settings get a fixed starter view with no people or
        // activity.
        if (settings?.Enabled != true)
        {
            return new PortableProjectView(project.Name, "Ready",
                "Create a protected copy or connect a shared folder to start collaboration.",
                "Never", "", false, true, Array.Empty<PortablePersonView>(), Array.Empty<PortableActivityView>());
        }
        sync ??= PortableProjectSync.Open(project.ProjectFolder, settings, identity);
        var status = sync.GetStatus();
        // Pending work takes precedence, then snapshot mode, then connection state; for example, 3
        // pending items show "3 pending" even when offline.
        string health = status.PendingCount > 0 ? $"{status.PendingCount:N0} pending"
            : settings.Mode == "Snapshot" ? "Ready · Snapshot"
            : status.Connected ? "Ready" : "Offline · copy ready";
        string last = status.LastSyncUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "Never";
        bool isOwner = string.Equals(settings.OwnerPublicKey, identity.PublicKey, StringComparison.Ordinal);
        var memberships = sync.GetPeople();
        // A non-owner in Sync mode whose shared folder exists but who has no unrevoked membership
        // yet is shown as awaiting owner approval.
        if (!isOwner && settings.Mode == "Sync" &&
            !string.IsNullOrWhiteSpace(settings.SharedFolder) &&
            Directory.Exists(settings.SharedFolder) &&
            !memberships.Any(m => m.DeviceId == identity.DeviceId && !m.Revoked))
            health = "Pending · owner approval";
        var people = new List<PortablePersonView>(memberships.Select(p => new PortablePersonView(p.DeviceId,
            DisplayKnown(p.HumanLabel, "Unnamed local profile"), p.Role,
            p.Revoked ? "Revoked — future updates blocked" : "Owner-approved device",
            p.HumanIdentityKind == "owner-bound"
                ? "Owner-bound name · not a signed-in identity"
                : "Reported local profile name")));
        // When no membership carries the Owner role, an owner entry is added from the fingerprint
        // of the pinned owner key.
        if (!memberships.Any(m => m.Role == "Owner"))
            people.Add(new PortablePersonView(PortableProjectIdentity.Fingerprint(settings.OwnerPublicKey),
                "Project owner", "Owner", "Owner key pinned from the verified copy", "Human profile not yet recorded"));
        // The local device is always listed, even before any membership records it.
        if (!memberships.Any(m => m.DeviceId == identity.DeviceId))
            people.Add(new PortablePersonView(identity.DeviceId, identity.HumanLabel, status.Role,
                "This device · access not yet approved", "Reported local profile name"));
        // Only the owner sees join requests, and only those from devices with no membership at
        // all, so revoked devices are not listed twice.
        if (isOwner) people.AddRange(sync.GetJoinRequests()
            .Where(r => memberships.All(m => m.DeviceId != r.DeviceId))
            .Select(r => new PortablePersonView(r.Id, DisplayKnown(r.HumanLabel, "Unnamed local profile"),
                "Requested " + r.RequestedRole, "Awaiting owner approval", "Reported local profile name")));
        // Keeps the 150 newest events and turns each into display strings and flags for the
        // activity list.
        var activity = sync.GetActivity().OrderByDescending(e => e.Utc).Take(150).Select(
            e => new
            {
                e.Id,
                when = e.Utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                action = DisplayKnown(e.Action, e.Kind == "Memory" ? DisplayKnown(e.Type, "Note") : e.Kind),
                author = e.OriginalAuthorship == "unknown (legacy)"
                    ? "Unknown original author · " + (e.Scope == "Personal" ? "migrated by " : "shared by ")
                      + DisplayKnown(e.Attribution.HumanLabel, "Unknown local profile")
                    : DisplayKnown(e.Attribution.HumanLabel, "Unknown"),
                machine = DisplayKnown(e.Attribution.MachineName, DisplayKnown(e.Attribution.MachineId, "Unknown")),
                model = DisplayKnown(e.Attribution.Model, "Unknown"),
                client = DisplayKnown(e.Attribution.Client, "Unknown"),
                identity = e.Scope == "Personal"
                    ? "Signed by this device · human and assistant details reported"
                    : e.Attribution.HumanIdentityKind == "owner-bound"
                        ? "Owner-approved device and bound name · assistant details reported"
                        : "Owner-approved device · human and assistant details reported",
                base_status = e.Kind == "Memory" && e.Type == "decision" ? e.ApprovalStatus : "Reported status: " + DisplayKnown(e.ApprovalStatus, "Unknown"),
                resource = e.Kind == "Memory" ? e.Text : e.Resource,
                approvesDecision = e.Kind == "Memory" && e.Type == "decision" && (e.Scope == "Personal" || status.Role is "Contributor" or "Owner") && e.ApprovalStatus == "Approval not established",
                canShare = e.Kind == "Memory" && e.Scope == "Personal" && status.Role is "Contributor" or "Owner"
            }).Select(e =>
            {
                return new PortableActivityView(e.Id, e.when, e.action, e.author, e.machine, e.model, e.client,
                    e.identity, e.base_status, e.resource, e.approvesDecision, e.canShare);
            }).ToList();
        // Long document version ids are shortened to their first 12 characters; shorter ids are
        // shown whole.
        string documentNote = string.IsNullOrWhiteSpace(settings.CurrentDocumentVersionId)
            ? ""
            : " Document version: " + settings.CurrentDocumentVersionId[..Math.Min(12, settings.CurrentDocumentVersionId.Length)] + ".";
        return new PortableProjectView(project.Name, health, status.Message + documentNote + " " +
            DescribePortableSearch(project.Embedding.Provider, project.Embedding.ModelName, project.Embedding.Dimensions),
            last, settings.SharedFolder, isOwner, isOwner, people, activity);
    }

    /// <summary>
    /// Exactly one provider, model and 384-dimension combination gets the bundled offline message;
    /// any other setup gets a generic note.
    /// </summary>
    private static string DescribePortableSearch(string provider,
        string model, int dimensions)
    {
        if (provider == "Local MiniLM (airgapped)" &&
            model == "sentence-transformers/all-MiniLM-L6-v2" &&
            dimensions == 384)
            return "Semantic search is configured for the bundled offline MiniLM model " +
                "(384 dimensions). Existing vectors are preserved.";
        string provider2 = DisplayKnown(provider, "your original provider");
        string model2 = DisplayKnown(model, "an unspecified model");
        // The internet-connection clause is added only for this exact provider name.
        string cloud = provider == "LorraNor Cloud"
            ? " and an internet connection." : ".";
        return "Files and text remain available offline. Semantic search uses " + provider2 + " / " +
            model2 + " (" + dimensions + " dimensions) and needs its matching provider setup" + cloud +
            " Credentials are not copied. Vectors are preserved without conversion or source processing.";
    }
    /// <summary>
    /// Null, whitespace and "unknown" in any letter case fall back; a longer value such as "unknown
    /// (legacy)" is shown as is.
    /// </summary>
    private static string DisplayKnown(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            ? fallback
            : value;
    /// <summary>
    /// Runs one background sync pass over every registered project that is in Sync mode with a
    /// shared folder.
    /// </summary>
    private async Task SyncPortableProjectsAsync()
    {
        // Skips the pass while another pass, the sharing dialog or a project operation is active,
        // or once sync shutdown has been requested.
        if (_portableSyncBusy || _portableDialogOpen || _isBusy ||
            _portableSyncStopping.IsCancellationRequested) return;
        _portableSyncBusy = true;
        var token = _portableSyncStopping.Token;
        try
        {
            foreach (var item in _registry.ListProjects())
            {
                // Rechecked for each project so opening the dialog or starting work stops the pass
                // between projects.
                if (_portableDialogOpen || _isBusy || token.IsCancellationRequested) break;
                FenviTiaProject candidate;
                // Projects that fail to load are skipped without stopping the pass.
                try { candidate = _registry.LoadProject(item.ProjectFilePath); }
                catch { continue; }
                if (candidate.Portable?.Enabled != true ||
                    candidate.Portable.Mode != "Sync" ||
                    string.IsNullOrWhiteSpace(candidate.Portable.SharedFolder)) continue;
                // A null gate means the project's work lock could not be taken, so the project is
                // skipped this round; the gate is released at the end of the iteration.
                using var gate = await FenviTiaProjectWorkLock.TryAcquireAsync(candidate, token);
                if (gate is null) continue;
                try
                {
                    // Runs off the UI thread: after syncing, the owner publishes a snapshot to the
                    // shared folder and any other role applies the latest one.
                    await Task.Run(async () =>
                    {
                        token.ThrowIfCancellationRequested();
                        using var identity = PortableProjectIdentity.LoadOrCreate();
                        using var packages = new PortableProjectPackageService(identity);
                        var sync = PortableProjectSync.Open(candidate.ProjectFolder, candidate.Portable, identity);
                        var result = sync.Sync();
                        token.ThrowIfCancellationRequested();
                        if (result.Connected)
                        {
                            if (result.Role == "Owner")
                                await packages.PublishToSharedFolderAsync(
                                    candidate, candidate.Portable.SharedFolder, token);
                            else await packages.ApplyLatestSharedSnapshotAsync(
                                candidate, candidate.Portable.SharedFolder, token);
                        }
                    }, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch
                {
                    // Other failures are recorded as a status message, chosen by whether the
                    // shared folder still exists, and the project is still saved below.
                    candidate.Portable.LastSyncStatus = Directory.Exists(candidate.Portable.SharedFolder)
                        ? "Sync needs attention. Open Share & Sync; your local copy and saved work remain available."
                        : "Offline. Your local copy remains available and pending work will retry when the shared folder returns.";
                }
                // A cancelled pass stops without saving the project.
                if (token.IsCancellationRequested) break;
                _registry.SaveProject(candidate);
                // Copies back only the fields a sync can change, so the open project object keeps
                // its other in-memory state.
                if (_currentProject?.ProjectId == candidate.ProjectId)
                {
                    _currentProject.Portable = candidate.Portable;
                    _currentProject.Embedding = candidate.Embedding;
                    _currentProject.Publish.LocalVectorFolder = candidate.Publish.LocalVectorFolder;
                }
            }
        }
        finally { _portableSyncBusy = false; }
    }

    /// <summary>
    /// Uses the background host's controller when present; otherwise one local controller is
    /// created on first use and reused.
    /// </summary>
    private AssetQuickAddController QuickAddController =>
        _backgroundHost?.QuickAdd ?? (_localQuickAddController ??= new(
            _registry, _workflow, _indexCoordinator, new NativeAssetActivation(), () => this, AppendLog));

    private void InitializeQuickAdd() => QuickAddController.Initialize();

    /// <summary>
    /// The local controller is disposed only when no background host exists.
    /// </summary>
    private void DisposeQuickAdd()
    {
        if (_backgroundHost is null) _localQuickAddController?.Dispose();
    }

    private Task OpenQuickAddAsync() => QuickAddController.OpenAsync();

    private Task ConfigureQuickAddAsync() => QuickAddController.ConfigureAsync();

    /// <summary>
    /// Keeps the summary text block in a field so the protection status can be refreshed without
    /// rebuilding the section.
    /// </summary>
    private Control BuildProjectRedactionControls()
    {
        _redactionSettingsSummaryText = InfoText(_currentProject is null
            ? "Select a project to see protection status."
            : RedactionStatusPresentation.ProjectSummary(
                _currentProject, TryListProjectFiles(_currentProject)));
        return Section("Sensitive information protection",
        [
            _redactionSettingsSummaryText,
            Button("Protection settings", async (_, _) => await ConfigureLocalRedactionAsync()),
            Button("Review sensitive information", async (_, _) => await OpenPrivateProtectionReviewAsync()),
            InfoText("Check possible matches, decide once for identical values, and preview what your AI sees. Originals stay unchanged.")
        ]);
    }
    /// <summary>
    /// Returns the text after the last metadata closing tag, trimmed, or the whole trimmed context
    /// when no tag exists.
    /// </summary>
    private static string ProtectionContextSnippet(string context)
    {
        var metadataTail = context.LastIndexOf("</METADATA>", StringComparison.OrdinalIgnoreCase);
        var content = (metadataTail >= 0
            ? context[(metadataTail + "</METADATA>".Length)..]
            : context).Trim();

        // Also drops a first line that is just the tail of the closing tag, such as "DATA>", and
        // keeps the rest; the 5-character minimum stops a very short line from matching.
        var firstBreak = content.IndexOf('\n');
        if (firstBreak >= 0)
        {
            var maybeMarker = content[..firstBreak].Trim();
            if (maybeMarker.Length >= 5 && "</METADATA>".EndsWith(maybeMarker, StringComparison.OrdinalIgnoreCase))
                content = content[(firstBreak + 1)..].Trim();
        }
        return content;
    }
}
