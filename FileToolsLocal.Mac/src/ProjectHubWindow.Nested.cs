/*
 * Nested helper classes for the project hub window keep per-view state and handle button and
 * visual-tree events. The living-inventory card and the inventory links view both drive a
 * LivingInventoryExportRunner: they disable, resume, remove or refresh export targets, then
 * rebuild their Avalonia controls, and any exception message is written into a feedback text
 * block. PortableSharingState wraps sharing for the selected project. Its sharing operations
 * obtain a PortableProjectSync through OpenSync, run the work through RunCancellableAsync or
 * RunProjectOperationAsync, then save the project through the owner's registry and often refresh
 * the project list. ProtectionReviewState holds the review window's controls and cancels its token
 * source when that window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private sealed partial class LivingInventoryCard
    {
        /// <summary>
        /// Toggles live updates for this project's inventory target: stops it if it is running,
        /// otherwise resumes it, first asking for confirmation when resuming would overwrite edits
        /// made outside the app.
        /// </summary>
        internal async void ToggleClicked(object? sender, RoutedEventArgs e)
        {
            var target = runner?.GetTargetForScope(project.ProjectId, true);
            // Without a runner or a target for this project the click does nothing, not even a
            // re-render.
            if (target is null || runner is null) return;
            // Disabled before the first await so a second click cannot start another toggle while
            // this one runs; the finally block renders the card whether the method returned early,
            // succeeded or threw.
            toggle.IsEnabled = false;
            try
            {
                // A removed target counts as not running, so it takes the resume path below even
                // if Enabled is still true.
                if (target.Enabled && !target.IsRemoved)
                {
                    runner.DisableTarget(target.Id);
                    // The message depends on whether a CSV already exists at the target path,
                    // because stopping before the first write leaves no snapshot on disk.
                    feedback.Text = File.Exists(target.Path)
                        ? "Live updates stopped. The CSV stays where it is as a snapshot."
                        : "Live updates stopped before the first CSV was written. Use Export another copy to save a snapshot.";
                    return;
                }
                // When the target stopped because of an external change, resuming passes
                // replaceEdits = true; declining the dialog returns and leaves the target stopped.
                var replaceEdits = target.StoppedForExternalChange;
                if (replaceEdits && !await owner.ConfirmProceedAsync("Resume live inventory",
                        "This CSV was edited outside Central Brain:\n" + target.Path + "\n\nReplace those edits with the current generated inventory?",
                        "Replace with inventory"))
                    return;
                runner.ResumeTarget(target.Id, replaceEdits);
                // A forced refresh runs right after resuming so the target can be read back below
                // with its real outcome.
                await runner.RefreshAsync(true, default);
                var updated = runner.GetTargetForScope(project.ProjectId, true);
                // The target is fetched again after the refresh; if it is still not enabled,
                // LastError explains why, and a null target leaves only "Updates remain stopped.
                // ".
                feedback.Text = updated?.Enabled == true ? "Live updates resumed." : "Updates remain stopped. " + updated?.LastError;
            }
            catch (Exception ex)
            {
                feedback.Text = ex.Message;
            }
            finally
            {
                Render();
            }
        }

        /// <summary>
        /// Runner event handler that may be raised off the UI thread, so rendering is posted to the
        /// UI thread and only happens for this card's project.
        /// </summary>
        internal void OnTargetUpdated(LivingInventoryExportTarget target)
        {
            if (target.ScopeProjectId == project.ProjectId)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // attached is checked when the posted action runs, because the card can be
                    // detached between posting and execution.
                    if (attached) Render();
                });
            }
        }

        /// <summary>
        /// Runs EnsureDefaultTargets and a non-forced refresh on the thread pool; the await resumes
        /// on the caller's context, so Render and feedback writes happen where the method was
        /// called from.
        /// </summary>
        internal async Task RefreshInBackgroundAsync()
        {
            if (runner is null) return;
            try
            {
                await Task.Run(async () =>
                {
                    runner.EnsureDefaultTargets();
                    await runner.RefreshAsync(false, default);
                });
                if (attached) Render();
            }
            catch (Exception ex)
            {
                // Errors are shown only while the card is still in the visual tree; after detach
                // they are swallowed.
                if (attached) feedback.Text = "Automatic inventory needs attention: " + ex.Message;
            }
        }

        /// <summary>
        /// The attached flag keeps a repeated attach without a detach from subscribing to
        /// TargetUpdated twice; the card renders at once and then refreshes in the background.
        /// </summary>
        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (!attached)
            {
                attached = true;
                if (runner is not null) runner.TargetUpdated += OnTargetUpdated;
            }
            Render();
            // The task is discarded on purpose; RefreshInBackgroundAsync catches its own
            // exceptions.
            _ = RefreshInBackgroundAsync();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            attached = false;
            // Unsubscribing stops the runner from holding and calling into a card that is no
            // longer shown.
            if (runner is not null) runner.TargetUpdated -= OnTargetUpdated;
        }
    }

    /// <summary>
    /// Window content that lists every target the runner holds; its fields are assigned by whoever
    /// creates the view and are used by the InventoryLinkRow handlers.
    /// </summary>
    private sealed class InventoryLinksView
    {
        public StackPanel list;
        public LivingInventoryExportRunner runner;
        public ProjectHubWindow owner;
        public TextBlock feedback;
        public Window window;

        /// <summary>
        /// Rebuilds the list from scratch on each call, creating a new InventoryLinkRow per target
        /// so each row's buttons act on that target only.
        /// </summary>
        internal void Render()
        {
            list.Children.Clear();
            foreach (var target in runner.Targets)
            {
                var row = new InventoryLinkRow { view = this, target = target };
                var state = target.Enabled ? "Updates enabled" : "Updates stopped";
                // A null ScopeProjectId marks the app-wide target; for example an enabled target
                // scoped to "p1" is titled "Project p1 · Updates enabled".
                var title = (target.ScopeProjectId == null ? "App inventory" : "Project " + target.ScopeProjectId) + " · " + state;
                // "g" gives the short local date and time; a target never updated shows "Not
                // updated yet".
                var lastUpdate = target.LastUpdatedUtc?.ToLocalTime().ToString("g") ?? "Not updated yet";
                list.Children.Add(ProjectHubWindow.Section(title, new Control[]
                {
                    ProjectHubWindow.InfoText(target.Path),
                    ProjectHubWindow.InfoText("Last update: " + lastUpdate
                        + (string.IsNullOrWhiteSpace(target.LastError) ? "" : "\nNeeds attention: " + target.LastError)),
                    ProjectHubWindow.Row(new Control[]
                    {
                        ProjectHubWindow.Button(target.Enabled ? "Stop updates" : "Resume updates", row.ToggleClicked),
                        ProjectHubWindow.Button("Remove living link", row.RemoveClicked)
                    })
                }));
            }
            // With no targets yet, a placeholder explains how to get an immediate copy.
            if (list.Children.Count == 0)
            {
                list.Children.Add(ProjectHubWindow.InfoText("Automatic inventories are being prepared. Reopen this view or choose Export Project Inventory / Export App Inventory for an immediate copy."));
            }
        }

        /// <summary>
        /// Forces a refresh of all targets and then re-renders; on failure the old list stays and
        /// the message goes to feedback.
        /// </summary>
        internal async void RefreshClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                await runner.RefreshAsync(true, default);
                Render();
            }
            catch (Exception ex)
            {
                feedback.Text = ex.Message;
            }
        }

        internal void CloseClicked(object? sender, RoutedEventArgs e)
        {
            window.Close();
        }
    }

    /// <summary>
    /// Handlers for one row of the links view, reaching the runner, owner and feedback through
    /// view.
    /// </summary>
    private sealed class InventoryLinkRow
    {
        public LivingInventoryExportTarget target;
        public InventoryLinksView view;

        internal async void ToggleClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the card, this toggle goes by Enabled alone and does not check IsRemoved.
                if (target.Enabled)
                {
                    view.runner.DisableTarget(target.Id);
                }
                else
                {
                    var replaceEdits = target.StoppedForExternalChange;
                    if (replaceEdits && !await view.owner.ConfirmProceedAsync("Resume generated export",
                            "This file was changed outside Central Brain:\n" + target.Path + "\n\nResuming will replace those edits with the current inventory.",
                            "Replace with inventory"))
                        return;
                    view.runner.ResumeTarget(target.Id, replaceEdits);
                    await view.runner.RefreshAsync(true, default);
                }
                // Reached after either branch so the row's label and state are rebuilt; a declined
                // confirmation returns before this.
                view.Render();
            }
            catch (Exception ex)
            {
                view.feedback.Text = ex.Message;
            }
        }

        /// <summary>
        /// Removes the link without confirmation and re-renders; failures are reported in feedback.
        /// </summary>
        internal void RemoveClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                view.runner.RemoveTarget(target.Id);
                view.Render();
            }
            catch (Exception ex)
            {
                view.feedback.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Per-window state for sharing the selected project; sync caches the opened store until
    /// ImportPackageAsync replaces the project.
    /// </summary>
    private sealed class PortableSharingState
    {
        public FenviTiaProject? project;
        public PortableProjectSync? sync;
        public PortableProjectIdentity identity;
        public ProjectHubWindow owner;
        public PortableProjectPackageService packages;

        internal FenviTiaProject RequireProject()
        {
            // Every sharing operation starts here, so nothing runs without a selected project.
            return project ?? throw new InvalidOperationException("Select or open a project first.");
        }

        /// <summary>
        /// Returns the cached store when there is one; otherwise it opens a store, first making
        /// this device the owner when the project has no enabled sharing settings, and saves the
        /// project.
        /// </summary>
        internal PortableProjectSync OpenSync()
        {
            var selected = RequireProject();
            if (sync is not null) return sync;
            // Throws only when settings exist, are not enabled and are marked imported; a missing
            // Portable counts as neither enabled nor imported and falls through to owner creation.
            if (selected.Portable?.Enabled != true && (selected.Portable?.Imported ?? false))
                throw new InvalidOperationException("This project copy has incomplete sharing settings. Open a verified copy supplied by its owner.");
            var createOwner = selected.Portable is null || !selected.Portable.Enabled;
            if (createOwner)
                selected.Portable = PortableProjectSync.CreateOwner(selected.ProjectFolder, "", identity, selected.ProjectId);
            sync = PortableProjectSync.Open(selected.ProjectFolder, selected.Portable, identity);
            // Legacy memory is kept as personal only for a newly created owner, not when opening
            // existing settings.
            if (createOwner) sync.PreserveLegacyMemoryAsPersonal();
            owner._registry.SaveProject(selected);
            return sync;
        }

        internal void SaveProject()
        {
            owner._registry.SaveProject(RequireProject());
        }

        internal void RefreshProjects()
        {
            owner._indexCoordinator.RefreshProjects();
            owner.RefreshProjectList();
            // The list is rebuilt, so the current project is reselected by id to keep the
            // selection.
            if (project is not null) owner.SelectProject(project.ProjectId);
        }

        /// <summary>
        /// Syncs the store and then acts by role: the owner publishes to the shared folder, an
        /// approved, non-revoked device applies the latest shared snapshot, and any other device
        /// only gets a status message.
        /// </summary>
        internal async Task SyncAsync(CancellationToken token)
        {
            var selected = RequireProject();
            var store = OpenSync();
            await ProjectHubWindow.RunProjectOperationAsync(selected, token, async () =>
            {
                await ProjectHubWindow.RunCancellableAsync(() => store.Sync(), token);
                // Saved after the store sync so its results persist even if the role-specific step
                // below fails or there is no folder.
                SaveProject();
                if (string.IsNullOrWhiteSpace(selected.Portable.SharedFolder)) return;
                // Ownership is decided by comparing the settings' owner public key with this
                // device's key.
                if (selected.Portable.OwnerPublicKey == identity.PublicKey)
                {
                    await packages.PublishToSharedFolderAsync(selected, selected.Portable.SharedFolder, token);
                }
                else if (store.GetPeople().Any(p => p.DeviceId == identity.DeviceId && !p.Revoked))
                {
                    await packages.ApplyLatestSharedSnapshotAsync(selected, selected.Portable.SharedFolder, token);
                }
                else
                {
                    selected.Portable.LastSyncStatus = "Folder connected. Request access in People, then wait for the owner to approve this device.";
                }
                SaveProject();
            });
        }

        internal string GetHumanLabel()
        {
            return identity.HumanLabel;
        }

        internal Task SetHumanLabelAsync(string name, CancellationToken token)
        {
            return ProjectHubWindow.RunCancellableAsync(() => identity.SetHumanLabel(name), token);
        }

        internal async Task<PortableImportPreview> InspectPackageAsync(string archive, string pass, CancellationToken token)
        {
            // The archive inspection is mapped to a UI preview, with the embedding provider, model
            // and dimensions turned into a search description.
            var inspection = await packages.InspectAsync(archive, pass, token);
            return new PortableImportPreview(inspection.Name, inspection.OwnerId, inspection.OwnerPublicKey, inspection.SnapshotId,
                inspection.FileCount, inspection.TotalBytes, inspection.ContentPaths,
                ProjectHubWindow.DescribePortableSearch(inspection.EmbeddingProvider, inspection.EmbeddingModel, inspection.EmbeddingDimensions));
        }

        /// <summary>
        /// Opens the store lazily only for enabled settings and, unlike OpenSync, never creates
        /// owner settings; a null project is passed through to ReadPortableProjectView.
        /// </summary>
        internal PortableProjectView ReadView()
        {
            if ((project?.Portable?.Enabled ?? false) && sync is null)
                sync = PortableProjectSync.Open(project.ProjectFolder, project.Portable, identity);
            return ProjectHubWindow.ReadPortableProjectView(project, sync, identity);
        }

        internal Task<PortableSharePreview> PreviewShareAsync(CancellationToken token)
        {
            // Runs the preview on the thread pool; the token is checked before the work begins and
            // also passed to Task.Run.
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var preview = packages.Preview(RequireProject());
                return new PortableSharePreview(preview.FileCount, preview.TotalBytes, preview.ExcludedFileCount, preview.ContentPaths);
            }, token);
        }

        internal async Task ExportPackageAsync(string path, string pass, CancellationToken token)
        {
            var selected = RequireProject();
            await ProjectHubWindow.RunProjectOperationAsync(selected, token, async () =>
            {
                // Called inside the operation so a first export creates owner settings before
                // packaging.
                OpenSync();
                await packages.ExportAsync(selected, path, pass, token);
                SaveProject();
            });
            RefreshProjects();
        }

        internal async Task ImportPackageAsync(string archive, string destination, string pass, string ownerKey, string snapshotId,
            bool keepSynced, string? folder, CancellationToken token)
        {
            // The imported project replaces the current one, and the cached store is cleared so
            // the next OpenSync opens the imported copy's settings.
            project = (await packages.ImportAsync(archive, destination, pass, token, ownerKey, snapshotId)).Project;
            // Mode is stored as "Sync" or "Snapshot" depending on keepSynced.
            project.Portable.Mode = keepSynced ? "Sync" : "Snapshot";
            sync = null;
            owner._registry.SaveProject(project);
            RefreshProjects();
            if (keepSynced && folder != null)
            {
                try
                {
                    var store = OpenSync();
                    await ProjectHubWindow.RunCancellableAsync(() => store.ConnectFolder(folder), token);
                    SaveProject();
                    await SyncAsync(token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new InvalidOperationException("Your project copy is ready. The shared folder could not be connected: " + ex.Message);
                }
            }
        }

        internal async Task ConnectFolderAsync(string folder, CancellationToken token)
        {
            var store = OpenSync();
            await ProjectHubWindow.RunCancellableAsync(() => store.ConnectFolder(folder), token);
            SaveProject();
            await SyncAsync(token);
            RefreshProjects();
        }

        internal async Task DisconnectAsync(CancellationToken token)
        {
            // Disconnect runs on the store returned by OpenSync, which may create owner settings
            // first.
            await ProjectHubWindow.RunCancellableAsync(OpenSync().Disconnect, token);
            SaveProject();
            RefreshProjects();
        }

        internal async Task SyncNowAsync(CancellationToken token)
        {
            await SyncAsync(token);
            RefreshProjects();
        }

        internal async Task PublishAsync(CancellationToken token)
        {
            var selected = RequireProject();
            // OpenSync runs before the folder check, so owner settings can be created even when
            // publishing is then refused.
            OpenSync();
            if (string.IsNullOrWhiteSpace(selected.Portable.SharedFolder))
                throw new InvalidOperationException("Connect a shared folder before publishing updates.");
            await ProjectHubWindow.RunProjectOperationAsync(selected, token, async () =>
            {
                await packages.PublishToSharedFolderAsync(selected, selected.Portable.SharedFolder, token);
            });
            SaveProject();
            RefreshProjects();
        }

        internal async Task RequestAccessAsync(string name, CancellationToken token)
        {
            var store = OpenSync();
            await ProjectHubWindow.RunCancellableAsync(() =>
            {
                // Requests access with the "Contributor" role under the given name.
                store.RequestAccess("Contributor", name);
                // Each change is synced immediately only when a folder is connected; otherwise it
                // stays local until the next sync. A device not yet approved is never "up to date",
                // so the folder itself is checked.
                if (!string.IsNullOrWhiteSpace(RequireProject().Portable.SharedFolder)) store.Sync();
            }, token);
            SaveProject();
        }

        internal async Task ApproveDeviceAsync(string id, string role, bool bindName, CancellationToken token)
        {
            var store = OpenSync();
            // The request is looked up fresh by id, so a stale id throws before any change is
            // made.
            var request = store.GetJoinRequests().FirstOrDefault(r => r.Id == id)
                ?? throw new InvalidOperationException("This join request is no longer available. Refresh the People page.");
            await ProjectHubWindow.RunCancellableAsync(() =>
            {
                store.ApproveDevice(request, role, bindName);
                // These store changes are pushed at once only while the store reports Connected;
                // otherwise they wait for the next sync.
                if (store.GetStatus().Connected) store.Sync();
            }, token);
            SaveProject();
        }

        internal async Task SharePersonalNoteAsync(string id, CancellationToken token)
        {
            var store = OpenSync();
            await ProjectHubWindow.RunCancellableAsync(() =>
            {
                store.SharePersonalNote(id);
                if (store.GetStatus().Connected) store.Sync();
            }, token);
            SaveProject();
        }

        internal async Task ApproveDecisionAsync(string id, CancellationToken token)
        {
            var store = OpenSync();
            await ProjectHubWindow.RunCancellableAsync(() =>
            {
                store.ApproveDecision(id);
                if (store.GetStatus().Connected) store.Sync();
            }, token);
            SaveProject();
        }

        internal async Task RevokeDeviceAsync(string id, CancellationToken token)
        {
            var store = OpenSync();
            await ProjectHubWindow.RunCancellableAsync(() =>
            {
                store.RevokeDevice(id);
                if (store.GetStatus().Connected) store.Sync();
            }, token);
            SaveProject();
        }
    }

    private sealed partial class ProtectionReviewState
    {
        /// <summary>
        /// Cancelled when the review window closes, ending work that was started with this source's
        /// token.
        /// </summary>
        public CancellationTokenSource stopping;
        public FenviTiaWorkflowService.ProtectionReviewInbox inbox;
        /// <summary>
        /// Holds the string keys of the items currently selected in the review.
        /// </summary>
        public HashSet<string> selected;
        public TextBlock selectionStatus;
        public ProjectHubWindow owner;
        public FenviTiaProject project;
        public TextBox original;
        public TextBox protectedText;
        public TextBlock previewTitle;
        public TextBlock status;
        public bool busy;
        public StackPanel interaction;
        public TextBlock summary;
        public TextBox search;
        public ComboBox filter;
        /// <summary>
        /// Index of the page of cards currently shown.
        /// </summary>
        public int page;
        public StackPanel cards;
        public Window window;
        public StackPanel pagination;
        public StackPanel historyPanel;
        public TextBox manualText;

        internal void OnWindowClosed(object? sender, EventArgs e)
        {
            stopping.Cancel();
        }
    }
}
