/*
 * Runs a global quick-add flow that files selected or dragged items into a registered project. A
 * native shortcut raises Activated, which posts OpenAsync to the UI thread. OpenAsync captures the
 * selection, builds wheel slots from saved favorites plus the other registered projects, and shows
 * an AssetQuickAddWheel. Choosing a project runs AcceptQuickAddAsync, which previews, optionally
 * reviews, and then commits under a project work lock, reporting in a small receipt window with
 * Undo and Retry that index-status events update later. The opening and accepting flags, a
 * generation counter and one shared cancellation source keep opens and batches one at a time and
 * stop work on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed class AssetQuickAddController : IDisposable
{
    private readonly FenviTiaRegistryService _registry;
    private readonly FenviTiaWorkflowService _workflow;
    private readonly FenviTiaIndexCoordinator _indexCoordinator;
    private readonly NativeAssetActivation _quickAddActivation;
    private readonly Func<Window?> _ownerProvider;
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled only in Dispose. Every open, preview, commit and undo checks it or passes its
    /// token, so after disposal no wheel opens and any running work is asked to stop.
    /// </summary>
    private readonly CancellationTokenSource _quickAddStopping = new();
    /// <summary>
    /// Open receipt windows, oldest first. A window's Closed handler removes it, and
    /// CreateQuickAddReceipt keeps at most three.
    /// </summary>
    private readonly List<QuickAddReceipt> _quickAddReceipts = new();
    private bool _initialized;
    private AssetQuickAddWheel? _quickAddWheel;
    /// <summary>
    /// True while OpenAsync is capturing and building the wheel, so a second activation during that
    /// time does not start a parallel open.
    /// </summary>
    private bool _quickAddOpening;
    /// <summary>
    /// Each open takes a new number, and a tap during opening bumps it. Example: an open takes 5
    /// and awaits capture, a second tap makes it 6, and when capture returns 5 != 6, so no wheel is
    /// shown and the second tap acts as a cancel.
    /// </summary>
    private int _quickAddOpenGeneration;
    /// <summary>
    /// True for the whole of one AcceptQuickAddAsync batch. New batches, new wheels and Retry are
    /// refused while it is set.
    /// </summary>
    private bool _quickAddAccepting;
    /// <summary>
    /// Last wheel position, used to put receipt windows on the same screen as the wheel.
    /// </summary>
    private PixelPoint? _quickAddLastPointer;
    private AssetQuickAddPreferences _quickAddPreferences = new();

    /// <summary>
    /// State for one receipt window. The Undo and Retry handlers and the index-status updates read
    /// it. OperationId comes from the commit, Accepted gates later status text, and FailedPaths
    /// feed Retry.
    /// </summary>
    private sealed class QuickAddReceipt
    {
        public required Window Window { get; init; }
        public required TextBlock Text { get; init; }
        public required Button Undo { get; init; }
        public required Button Retry { get; init; }
        public required FenviTiaProject Project { get; init; }
        public string? OperationId { get; set; }
        public bool Accepted { get; set; }
        public int BatchFailures { get; set; }
        public IReadOnlyList<string> FailedPaths { get; set; } = Array.Empty<string>();
    }

    public AssetQuickAddController(
        FenviTiaRegistryService registry,
        FenviTiaWorkflowService workflow,
        FenviTiaIndexCoordinator coordinator,
        NativeAssetActivation activation,
        Func<Window?> ownerProvider,
        Action<string> log)
    {
        _registry = registry;
        _workflow = workflow;
        _indexCoordinator = coordinator;
        _quickAddActivation = activation;
        _ownerProvider = ownerProvider;
        _log = log;
    }

    private void AppendLog(string message) => _log(message);

    private Task ShowNoticeAsync(string title, string message)
        => QuickAddUi.NoticeAsync(title, message, _ownerProvider());

    private Task<AssetBatchReviewDecision?> ReviewIndividualAssetsAsync(
        FenviTiaProject project,
        List<ProjectAssetCandidate> candidates,
        ProjectAssetSelectionKind kind,
        List<string> selectedPaths)
        => AssetBatchReviewDialog.ShowAsync(project, candidates, kind, selectedPaths, _ownerProvider());

    /// <summary>
    /// Activation may be raised outside the UI thread. Posting keeps the flags, the wheel and the
    /// windows on the UI thread only.
    /// </summary>
    private void OnActivated(object? sender, AssetActivationEventArgs invocation)
        => Dispatcher.UIThread.Post(async () => await OpenAsync(invocation));

    private string QuickAddSettingsPath
        => Path.Combine(_registry.AppDataFolder, "asset-quick-add.json");

    /// <summary>
    /// Idempotent. The event subscriptions happen before settings load, so a failed load or
    /// shortcut registration is only logged and the controller still receives status and activation
    /// events.
    /// </summary>
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        // Set before the try, so a settings file that fails to load is not reloaded on every later
        // OpenAsync or ConfigureAsync call.
        _initialized = true;
        _quickAddActivation.Activated += OnActivated;
        _indexCoordinator.StatusChanged += QuickAddIndexStatusChanged;
        try
        {
            _quickAddPreferences = AssetQuickAddPreferences.Load(QuickAddSettingsPath);
            if (_quickAddPreferences.Enabled
                && !_quickAddActivation.TryRegister(_quickAddPreferences.Shortcut, out var error))
            {
                AppendLog($"Quick add shortcut could not start: {error}. Open Central Brain Settings to rebind it.");
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Quick add settings need attention: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels first, so timer ticks and async steps see the stop before their windows close.
    /// </summary>
    public void Dispose()
    {
        _quickAddStopping.Cancel();
        _quickAddWheel?.Cancel();
        _quickAddActivation.Activated -= OnActivated;
        _quickAddActivation.Dispose();
        _indexCoordinator.StatusChanged -= QuickAddIndexStatusChanged;
        // Iterates over a copy because each Close raises Closed, which removes the receipt from
        // the live list.
        foreach (var receipt in _quickAddReceipts.ToArray())
        {
            receipt.Window.Close();
        }
    }

    /// <summary>
    /// Polls the primary mouse button every 100 ms during a drag-started wheel. Once the button has
    /// stayed up for more than 250 ms, the wheel is cancelled. Example: the button is first seen up
    /// at a tick, and three ticks later (300 ms) the elapsed time exceeds 250, so the wheel closes.
    /// A press in between resets the wait.
    /// </summary>
    private void MonitorQuickAddDragRelease(AssetQuickAddWheel wheel)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        DateTime? releasedAt = null;
        timer.Tick += (_, _) =>
        {
            // Stops polling when this wheel has been replaced, hidden or closed, or the controller
            // is stopping, so an old timer never cancels a newer wheel.
            if (!ReferenceEquals(_quickAddWheel, wheel) || !wheel.IsVisible || _quickAddStopping.IsCancellationRequested)
            {
                timer.Stop();
                return;
            }
            if (NativeAssetActivation.IsPrimaryButtonDown)
            {
                releasedAt = null;
                return;
            }
            releasedAt ??= DateTime.UtcNow;
            if (DateTime.UtcNow - releasedAt > TimeSpan.FromMilliseconds(250))
            {
                timer.Stop();
                wheel.Cancel();
            }
        };
        // Also stops the timer when the wheel closes by choice or Escape.
        wheel.Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Guards run in order. Stopping means no-op. A visible wheel means the shortcut toggles it
    /// shut. An open in progress is abandoned through the generation bump. A batch being accepted
    /// is refused.
    /// </summary>
    public async Task OpenAsync(AssetActivationEventArgs? invocation = null)
    {
        if (_quickAddStopping.IsCancellationRequested)
        {
            return;
        }
        if (_quickAddWheel is { IsVisible: true })
        {
            _quickAddWheel.Cancel();
            return;
        }
        if (_quickAddOpening)
        {
            _quickAddOpenGeneration++;
            return;
        }
        if (_quickAddAccepting)
        {
            AppendLog("Quick add is still accepting the current batch.");
            return;
        }
        _quickAddOpening = true;
        var openingGeneration = ++_quickAddOpenGeneration;
        try
        {
            Initialize();
            // A drag has no selection to capture, so an empty snapshot marked as a drag carries
            // the pointer position. Otherwise the native capture is awaited, and WaitAsync lets
            // Dispose stop the wait.
            var selection = invocation?.IsDragActive == true
                ? new AssetSelectionSnapshot(Array.Empty<string>(), "Drag", AssetSelectionStatus.Empty,
                    "Drop files onto a project.", true, invocation.PointerX, invocation.PointerY)
                : await _quickAddActivation.CaptureSelectionAsync(invocation).WaitAsync(_quickAddStopping.Token);
            // Drops this open if it was stopped or superseded while capture was pending.
            if (_quickAddStopping.IsCancellationRequested || openingGeneration != _quickAddOpenGeneration)
            {
                return;
            }
            var registry = _registry.LoadRegistry().Projects;
            // Favorites are merged from the current registry and saved on every open, so the slot
            // list follows added or removed projects.
            _quickAddPreferences.SynchronizeFavorites(registry);
            _quickAddPreferences.Save(QuickAddSettingsPath);
            // Saved slots come first in saved order. Each is usable only if its project is still
            // registered and its project file exists. Registered projects without a slot follow,
            // sorted case-insensitively by name with slot -1. Example: saved slot A(0) and X,
            // registry A, b, C gives A(0, usable), X(unusable), b(-1), C(-1).
            var slots = _quickAddPreferences.Slots
                .Select(slot =>
                {
                    var item = registry.FirstOrDefault(p => p.ProjectId == slot.ProjectId);
                    return new QuickAddProjectSlot(slot.ProjectId, slot.Name, slot.Slot,
                        item is not null && File.Exists(item.ProjectFilePath));
                }).ToList();
            slots.AddRange(registry.Where(project => slots.All(slot => slot.ProjectId != project.ProjectId))
                .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
                .Select(project => new QuickAddProjectSlot(project.ProjectId, project.Name, -1,
                    File.Exists(project.ProjectFilePath))));
            var wheel = new AssetQuickAddWheel(slots, selection.Paths, selection.Error, selection.IsDragActive);
            _quickAddWheel = wheel;
            // Paths are snapshotted at the moment of choice, then accepted without awaiting.
            // AcceptQuickAddAsync reports its own errors.
            wheel.Chosen += (projectId, paths) =>
            {
                var captured = AssetQuickAddSelectionSnapshot.Capture(paths);
                _ = AcceptQuickAddAsync(projectId, captured);
            };
            wheel.Closed += (_, _) =>
            {
                // Only the current wheel clears the field, so a late Closed from an older wheel
                // cannot drop a newer one.
                if (ReferenceEquals(_quickAddWheel, wheel))
                {
                    _quickAddWheel = null;
                }
            };
            // Pointer coordinates are rounded to whole pixels. Without them, null is passed and
            // the wheel picks its own spot.
            wheel.ShowNearPointer(selection.PointerX is { } pointerX && selection.PointerY is { } pointerY
                ? new PixelPoint((int)Math.Round(pointerX), (int)Math.Round(pointerY))
                : null);
            _quickAddLastPointer = wheel.Position;
            // Only drag-started wheels are watched for button release.
            if (selection.IsDragActive)
            {
                MonitorQuickAddDragRelease(wheel);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure while opening is logged and shown in a notice dialog.
            AppendLog($"Quick add could not open: {ex.Message}");
            await ShowNoticeAsync("Quick add needs attention", ex.Message);
        }
        finally
        {
            // Cleared on every path, including early returns and cancellation, so later
            // activations are not blocked.
            _quickAddOpening = false;
        }
    }

    /// <summary>
    /// Handles one batch at a time. Empty path lists and calls made while stopping are ignored.
    /// </summary>
    private async Task AcceptQuickAddAsync(string projectId, IReadOnlyList<string> paths)
    {
        if (_quickAddAccepting || paths.Count == 0 || _quickAddStopping.IsCancellationRequested)
        {
            return;
        }
        _quickAddAccepting = true;
        QuickAddReceipt? receipt = null;
        try
        {
            // Validation runs before any receipt exists, so an unregistered project reaches the
            // catch with receipt null and is shown as a notice dialog instead.
            var project = ValidateQuickAddProject(projectId);
            receipt = CreateQuickAddReceipt(project, $"Checking {paths.Count} selection(s)…");
            // Existing directories become folder snapshots and every other path is treated as a
            // file. All of them are stored as managed copies.
            var selections = paths.Select(path => new ProjectAssetSelection
            {
                SourcePath = path,
                Kind = Directory.Exists(path) ? ProjectAssetSelectionKind.FolderSnapshot : ProjectAssetSelectionKind.File,
                StorageMode = ProjectAssetStorageMode.ManagedCopy
            }).ToList();
            // The preview runs on the thread pool so that scanning and hashing do not block the UI
            // thread.
            var preview = await Task.Run(() => _workflow.PreviewAssetsAsync(project, selections, _quickAddStopping.Token));
            if (preview.Count == 0)
            {
                receipt.Text.Text = "No supported files were selected. Nothing was added.";
                return;
            }
            // A single error or conflict sends the whole batch to the review dialog. A null result
            // there means the user cancelled, and nothing is committed.
            var needsReview = preview.Any(candidate => candidate.Error is not null || candidate.Conflict != ProjectAssetConflict.None);
            List<ProjectAssetDecision> decisions;
            if (needsReview)
            {
                var review = await ReviewIndividualAssetsAsync(project, preview,
                    ProjectAssetSelectionKind.FolderSnapshot, paths.ToList());
                if (review is null)
                {
                    receipt.Text.Text = "Cancelled. Nothing was added.";
                    return;
                }
                decisions = review.Decisions;
            }
            else
            {
                // A clean preview adds every candidate as previewed. ExpectedContentHash ties each
                // add to the content hash seen during preview.
                decisions = preview.Select(candidate => new ProjectAssetDecision
                {
                    SourcePath = candidate.SourcePath,
                    Action = ProjectAssetAction.Add,
                    StorageMode = ProjectAssetStorageMode.ManagedCopy,
                    ExpectedContentHash = candidate.ContentHash
                }).ToList();
            }

            receipt.Text.Text = $"Adding to {project.Name}…";
            // The lock is held until the method returns, covering revalidation and commit.
            // Revalidating with the preview's folder makes a project moved or replaced since the
            // preview throw before anything is written.
            using var workLock = await FenviTiaProjectWorkLock.AcquireAsync(project, _quickAddStopping.Token);
            project = ValidateQuickAddProject(projectId, project.ProjectFolder);
            var result = await Task.Run(() =>
                _workflow.CommitAssetsAsync(project, decisions, _quickAddStopping.Token));
            receipt.OperationId = result.OperationId;
            // Undo appears only when the commit returned an operation id to undo.
            receipt.Undo.IsVisible = result.OperationId is not null;
            // Example: outcomes of 3 succeeded adds, 1 succeeded skip and 2 failures read "3
            // accepted · 1 skipped · 2 failed".
            var added = result.Outcomes.Count(outcome => outcome.Succeeded && outcome.Action != ProjectAssetAction.Skip);
            var failures = result.Outcomes.Count(outcome => !outcome.Succeeded);
            var skipped = result.Outcomes.Count(outcome => outcome.Succeeded && outcome.Action == ProjectAssetAction.Skip);
            receipt.Text.Text = $"{added} accepted · {skipped} skipped · {failures} failed · {project.Name}"
                + (added > 0
                    ? project.AutomaticIndexing.Enabled
                        ? "\nUpdating search…"
                        : "\nAutomatic indexing is off. Process this project when ready."
                    : "");
            // Only batches that added something take later index-status text on their receipt.
            receipt.Accepted = added > 0;
            receipt.BatchFailures = failures;
            if (failures > 0)
            {
                // Failed source paths are kept for Retry, which resubmits just those paths as a
                // new batch.
                receipt.FailedPaths = AssetQuickAddSelectionSnapshot.Capture(result.Outcomes
                    .Where(outcome => !outcome.Succeeded).Select(outcome => outcome.SourcePath));
                receipt.Retry.IsVisible = true;
            }
            foreach (var failure in result.Outcomes.Where(outcome => !outcome.Succeeded))
            {
                AppendLog($"Quick add: {failure.SourcePath}: {failure.Error}");
            }
            // Asks the index coordinator to refresh, and its status events later rewrite accepted
            // receipts.
            _indexCoordinator.RefreshProjects();
        }
        catch (OperationCanceledException)
        {
            if (receipt is not null)
            {
            // The commit may have partly run before the cancel, so the text points to Assets
            // rather than claiming nothing changed.
            receipt.Text.Text = "Adding cancelled before completion. Check Assets for the batch outcome.";
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Quick add failed: {ex.Message}");
            if (receipt is not null)
            {
                receipt.Text.Text = $"Could not add files: {ex.Message}";
            }
            else
            {
                await ShowNoticeAsync("Quick add needs attention", ex.Message);
            }
        }
        finally
        {
            _quickAddAccepting = false;
        }
    }

    /// <summary>
    /// Reloads the registry and the project file on each call. The registered id must be present,
    /// and the loaded project must keep that id and resolve to the registered file path. With
    /// expectedFolder, its folder must also still match. SingleOrDefault throws if the id is
    /// registered more than once.
    /// </summary>
    private FenviTiaProject ValidateQuickAddProject(string projectId, string? expectedFolder = null)
    {
        var item = _registry.LoadRegistry().Projects.SingleOrDefault(item => item.ProjectId == projectId)
            ?? throw new InvalidOperationException("This project is no longer registered. Choose it again from Quick Add.");
        var project = _registry.LoadProject(item.ProjectFilePath);
        if (project.ProjectId != projectId
            || !ProjectAssetService.PathComparer.Equals(ProjectAssetService.NormalizePath(_registry.GetProjectFilePath(project)),
                ProjectAssetService.NormalizePath(item.ProjectFilePath))
            || expectedFolder is not null
                && !ProjectAssetService.PathComparer.Equals(
                    ProjectAssetService.NormalizePath(project.ProjectFolder),
                    ProjectAssetService.NormalizePath(expectedFolder)))
        {
            throw new InvalidOperationException("The chosen project was moved or replaced. Nothing was changed; choose the project again.");
        }
        return project;
    }

    /// <summary>
    /// The buttons start with empty handlers. The real Undo and Retry handlers are attached after
    /// the receipt exists, so their closures can read and update it. The window is topmost, left
    /// out of the taskbar and not activated, so it does not take focus.
    /// </summary>
    private QuickAddReceipt CreateQuickAddReceipt(FenviTiaProject project, string message)
    {
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        var undo = QuickAddUi.Button("Undo", (_, _) => { });
        undo.IsVisible = false;
        var retry = QuickAddUi.Button("Retry Failed Files", (_, _) => { });
        retry.IsVisible = false;
        var receipt = new QuickAddReceipt
        {
            Window = new Window
            {
                Title = $"Quick add · {project.Name}",
                Width = 420,
                Height = 200,
                CanResize = false,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Background = QuickAddUi.Brush("#121827")
            },
            Text = text,
            Undo = undo,
            Retry = retry,
            Project = project
        };
        // Ignored while any batch is running or when there is nothing to retry. The button stays
        // disabled until the new batch, which opens its own receipt, finishes.
        retry.Click += async (_, _) =>
        {
            if (_quickAddAccepting || receipt.FailedPaths.Count == 0)
            {
                return;
            }
            retry.IsEnabled = false;
            try
            {
                await AcceptQuickAddAsync(project.ProjectId, receipt.FailedPaths);
            }
            finally
            {
                retry.IsEnabled = true;
            }
        };
        // Takes the project work lock before revalidating, so undo cannot overlap a commit on the
        // same project. On success the receipt stops taking index updates and the button stays
        // disabled. On failure it is re-enabled for another try.
        undo.Click += async (_, _) =>
        {
            if (receipt.OperationId is null)
            {
                return;
            }
            undo.IsEnabled = false;
            text.Text = "Waiting to undo…";
            IDisposable? workLock = null;
            try
            {
                workLock = await FenviTiaProjectWorkLock.AcquireAsync(project, _quickAddStopping.Token);
                var current = ValidateQuickAddProject(project.ProjectId, project.ProjectFolder);
                await Task.Run(() => _workflow.UndoAssetsAsync(current, receipt.OperationId, _quickAddStopping.Token));
                receipt.Accepted = false;
                text.Text = "Undone. Search updates are queued.";
                _indexCoordinator.RefreshProjects();
            }
            catch (Exception ex)
            {
                text.Text = $"Undo needs attention: {ex.Message}";
                undo.IsEnabled = true;
            }
            finally
            {
                // The lock is released whether or not undo succeeded. It is null if acquiring it
                // failed.
                workLock?.Dispose();
            }
        };
        var quickAddWindow = receipt.Window;
        quickAddWindow.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children =
            {
                text,
                QuickAddUi.Row(undo, retry, QuickAddUi.Button("Dismiss", (_, _) => quickAddWindow.Close()))
            }
        };
        // Closing the oldest receipt raises its Closed, which removes it. That is how the loop
        // ends. Example: adding a fourth receipt gives count 4, closing index 0 brings it back to
        // 3.
        quickAddWindow.Closed += (_, _) => _quickAddReceipts.Remove(receipt);
        _quickAddReceipts.Add(receipt);
        while (_quickAddReceipts.Count > 3)
        {
            _quickAddReceipts[0].Window.Close();
        }
        // The window's size is in device-independent units, so it is scaled to pixels and placed
        // 16 px from the working area's bottom-right, clamped to its top-left. Example: width 420
        // at scaling 2 is 840 px, and with a right edge of 2880 the x position is 2024.
        var screen = _quickAddLastPointer is { } pointer
            ? quickAddWindow.Screens.ScreenFromPoint(pointer)
            : quickAddWindow.Screens.Primary;
        if (screen is not null)
        {
            var area = screen.WorkingArea;
            var width = (int)Math.Ceiling(quickAddWindow.Width * screen.Scaling);
            var height = (int)Math.Ceiling(quickAddWindow.Height * screen.Scaling);
            quickAddWindow.Position = new PixelPoint(
                Math.Max(area.X, area.Right - width - 16),
                Math.Max(area.Y, area.Bottom - height - 16));
        }
        quickAddWindow.Show();
        return receipt;
    }

    /// <summary>
    /// Posted to the UI thread, and only accepted receipts of the matching project change. Failed
    /// changes win over a stale index, and a stale index wins over ready.
    /// </summary>
    private void QuickAddIndexStatusChanged(object? sender, IndexCoordinatorUpdateEventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            foreach (var receipt in _quickAddReceipts.Where(receipt =>
                receipt.Project.ProjectId == e.ProjectId && receipt.Accepted))
            {
                var state = e.Status.FailedChanges > 0
                    ? "Project search needs attention"
                    : e.Status.MayBeStale ? "Processing project search updates" : "Project search ready";
                receipt.Text.Text = $"{receipt.Project.Name} · {state}" + (receipt.BatchFailures > 0
                    ? "\nSome selected files failed to add. See Activity & Log."
                    : "");
            }
        });

    /// <summary>
    /// Pushes the coordinator's current status for one project through the same receipt-update
    /// path.
    /// </summary>
    public void RefreshProjectStatus(FenviTiaProject project)
        => QuickAddIndexStatusChanged(this, new IndexCoordinatorUpdateEventArgs
        {
            ProjectId = project.ProjectId,
            ProjectName = project.Name,
            Status = _indexCoordinator.GetStatus(project)
        });

    /// <summary>
    /// Edits copies of the settings. Nothing takes effect until Save succeeds, and the method
    /// returns only after the editor window closes, whether it was saved or cancelled.
    /// </summary>
    public async Task ConfigureAsync()
    {
        Initialize();
        var enabled = new CheckBox { Content = "Enable the global quick-add shortcut", IsChecked = _quickAddPreferences.Enabled, Foreground = Brushes.White };
        var shortcut = QuickAddUi.TextBox(_quickAddPreferences.Shortcut);
        var error = QuickAddUi.InfoText("");
        var pendingSlots = _quickAddPreferences.Slots.Select(slot => new AssetQuickAddSlot
        {
            Slot = slot.Slot,
            ProjectId = slot.ProjectId,
            Name = slot.Name
        }).ToList();
        var editor = new Window
        {
            Title = "Quick add settings",
            Width = 620,
            Height = 360,
            Background = QuickAddUi.Brush("#121827"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var done = new TaskCompletionSource<bool>();
        editor.Content = QuickAddUi.Scroll(new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                enabled,
                shortcut,
                QuickAddUi.InfoText("Tap once to open; tap again or Escape to cancel. Use Ctrl, Alt, Shift, or Meta with Space or a letter. Favorite projects keep fixed positions. The app must remain running; minimized is fine."),
                QuickAddUi.InfoText("Select files before opening, or try tapping during a drag. Drag activation needs native verification on each device."),
                error,
                QuickAddUi.Button("Reset wheel positions from favorites", (_, _) =>
                {
                    // An emptied slot list is passed through SynchronizeFavorites on save in place
                    // of the saved positions.
                    pendingSlots.Clear();
                    error.Text = "Wheel positions will reset when you save.";
                }),
                QuickAddUi.Row(
                    QuickAddUi.Button("Cancel", (_, _) => editor.Close()),
                    QuickAddUi.Button("Save", (_, _) =>
                    {
                        var previousShortcut = _quickAddPreferences.Shortcut;
                        var wasEnabled = _quickAddPreferences.Enabled;
                        try
                        {
                            var next = shortcut.Text?.Trim() ?? "";
                            // The new shortcut is registered before anything is saved. If
                            // registration fails, the method returns with the old preferences left
                            // as they were.
                            if (enabled.IsChecked == true && !_quickAddActivation.TryRegister(next, out var registrationError))
                            {
                                error.Text = $"{registrationError} Your previous shortcut is unchanged.";
                                return;
                            }
                            if (enabled.IsChecked != true)
                            {
                                _quickAddActivation.Unregister();
                            }
                            // The new preferences are built, synced with the registry, validated
                            // and saved, and only then swapped in. A throw at any of these steps
                            // leaves the old preferences in use.
                            var nextPreferences = new AssetQuickAddPreferences
                            {
                                Enabled = enabled.IsChecked == true,
                                Shortcut = next,
                                Slots = pendingSlots
                            };
                            nextPreferences.SynchronizeFavorites(_registry.LoadRegistry().Projects);
                            nextPreferences.Validate();
                            nextPreferences.Save(QuickAddSettingsPath);
                            _quickAddPreferences = nextPreferences;
                            editor.Close();
                        }
                        catch (Exception ex)
                        {
                            // Restores the previous registration state, because the new shortcut
                            // may already have been registered or unregistered above.
                            if (wasEnabled)
                            {
                                _quickAddActivation.TryRegister(previousShortcut, out _);
                            }
                            else
                            {
                                _quickAddActivation.Unregister();
                            }
                            error.Text = ex.Message;
                        }
                    }))
            }
        });
        // Completing on Closed lets ConfigureAsync finish for Save, Cancel or the window's own
        // close button alike.
        editor.Closed += (_, _) => done.TrySetResult(true);
        QuickAddUi.ShowWindow(editor, _ownerProvider());
        await done.Task;
    }
}
