/*
 * Shows a small borderless, always-on-top overlay with the current background activity: title,
 * message, progress bar, and Pause/Cancel/Undo/Open buttons that only raise events for the owner
 * to handle. Each snapshot passed to Update goes into an ActivityPresentation, which decides what
 * is current and whether the window should show. The window re-displays that snapshot and then
 * shows or hides itself. Placement uses the screen's working area and a saved position, and the
 * window reports each position the user drags it to. Closing only hides the window; Dispose really
 * closes it.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed class ActivityOverlayWindow : Window, IDisposable
{
    /// <summary>
    /// Single source of truth for the displayed snapshot, dismissal and completion expiry; every
    /// show/hide decision asks it rather than reading window state.
    /// </summary>
    private readonly ActivityPresentation _presentation = new();
    private readonly TextBlock _title = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _message = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
    private readonly TextBlock _detail = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 8 };
    private readonly StackPanel _details = new() { Spacing = 8, IsVisible = false };
    private readonly ProgressBar _progress = new() { Height = 3, Minimum = 0, Maximum = 1 };
    private readonly Button _pause;
    private readonly Button _cancel;
    private readonly Button _undo;
    /// <summary>
    /// Hides the overlay once a completed snapshot's display time runs out, since no further Update
    /// may arrive to do it.
    /// </summary>
    private readonly DispatcherTimer _completionTimer = new();
    private ActivityOverlayMode _mode;
    private bool _disposed;
    /// <summary>
    /// False until ClampToScreen has placed the window at least once; until then Position is not a
    /// user choice and must not be saved.
    /// </summary>
    private bool _positioned;
    private PixelPoint? _savedPosition;

    public event Action? PauseResumeRequested;
    public event Action? CancelRequested;
    public event Action? UndoRequested;
    public event Action? OpenMainRequested;
    public event Action<PixelPoint>? PositionSaved;

    public ActivitySnapshot CurrentSnapshot => _presentation.Current;

    /// <summary>
    /// ShowActivated = false with Topmost keeps the overlay visible without taking keyboard focus
    /// from the app the user is working in.
    /// </summary>
    public ActivityOverlayWindow()
    {
        Title = "Central Brain activity";
        Width = 370;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brush.Parse("#182235");
        Foreground = Brushes.White;

        var panel = new StackPanel { Margin = new Thickness(14), Spacing = 8 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The title doubles as the drag handle, because the window has no system decorations to
        // drag by.
        _title.PointerPressed += OnDrag;
        var hide = MakeButton("Hide", () => { _presentation.Dismiss(); RefreshVisibility(); });
        Grid.SetColumn(hide, 1);
        header.Children.Add(_title); header.Children.Add(hide);
        panel.Children.Add(header); panel.Children.Add(_message); panel.Children.Add(_progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _pause = MakeButton("Pause", () => PauseResumeRequested?.Invoke());
        _cancel = MakeButton("Cancel job", () => CancelRequested?.Invoke());
        _undo = MakeButton("Undo", () => UndoRequested?.Invoke());
        actions.Children.Add(_pause);
        // Showing the details changes the window height, so the clamp is posted at Loaded priority
        // to run after layout has measured the new size.
        actions.Children.Add(MakeButton("Details", () => { _details.IsVisible = !_details.IsVisible; Dispatcher.UIThread.Post(ClampToScreen, DispatcherPriority.Loaded); }));
        panel.Children.Add(actions);
        _details.Children.Add(_detail);
        var actions2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions2.Children.Add(_cancel); actions2.Children.Add(_undo);
        actions2.Children.Add(MakeButton("Open app", () => OpenMainRequested?.Invoke()));
        _details.Children.Add(actions2);
        panel.Children.Add(_details);
        Content = new Border { Child = panel, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#50617E") };
        AutomationProperties.SetName(this, "Central Brain background activity");
        _completionTimer.Tick += OnCompletionExpired;
        PositionChanged += OnPositionChanged;
        Screens.Changed += OnScreensChanged;
        KeyDown += OnKeyDown;
        Closing += OnClosing;
    }

    /// <summary>
    /// Setting a new saved position clears _positioned so the next clamp starts from it instead of
    /// the current Position.
    /// </summary>
    public void SetSavedPosition(PixelPoint? position)
    {
        _savedPosition = position;
        _positioned = false;
        if (IsVisible) ClampToScreen();
    }

    /// <summary>
    /// Must run on the UI thread. Calls after Dispose are ignored. The mode is kept so later
    /// visibility checks and ResolveAttention reuse it.
    /// </summary>
    public void Update(ActivitySnapshot snapshot, ActivityOverlayMode mode = ActivityOverlayMode.ActiveJobs)
    {
        if (_disposed) return;
        Dispatcher.UIThread.VerifyAccess();
        _mode = mode;
        _presentation.Update(snapshot, DateTimeOffset.UtcNow);
        var current = CurrentSnapshot;
        _title.Text = Limit(current.ProjectName, 160);
        // CompletedItems is clamped into range for display: 12 completed of 10 total reads " · 10
        // of 10". With no total, the count is omitted.
        _message.Text = Limit(current.Message, 500) + (current.TotalItems > 0 ? $" · {Math.Clamp(current.CompletedItems, 0, current.TotalItems)} of {current.TotalItems}" : "");
        _detail.Text = Limit(current.Detail, 2000);
        _pause.Content = current.State == ActivityState.Paused || current.SchedulingPaused ? "Resume" : "Pause";
        // The pattern binds as State is (Active or Paused), so Pause shows for either state when
        // pausing is allowed.
        _pause.IsVisible = current.CanPause && current.State is ActivityState.Active or ActivityState.Paused;
        _cancel.IsVisible = current.CanCancel && current.State is ActivityState.Active or ActivityState.Paused;
        _undo.IsVisible = current.CanUndo;
        _progress.IsVisible = current.State == ActivityState.Active;
        // An active job with no known total shows an indeterminate bar; 3 of 4 items gives a value
        // of 0.75.
        _progress.IsIndeterminate = current.State == ActivityState.Active && current.TotalItems <= 0;
        _progress.Value = current.TotalItems > 0 ? Math.Clamp((double)current.CompletedItems / current.TotalItems, 0, 1) : 0;
        // Any earlier expiry timer is cancelled first, so only the latest completed snapshot can
        // hide the window.
        _completionTimer.Stop();
        if (current.State == ActivityState.Completed && _presentation.CompletionExpiresAt is { } expiry && expiry > DateTimeOffset.UtcNow)
        {
            // The 20 ms margin lets ShouldShow see the expiry as passed when the tick fires.
            _completionTimer.Interval = expiry - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(20);
            _completionTimer.Start();
        }
        RefreshVisibility();
    }

    /// <summary>
    /// Re-renders only when the presentation reports that something changed.
    /// </summary>
    public void ResolveAttention(string activityId)
    {
        if (_disposed) return;
        Dispatcher.UIThread.VerifyAccess();
        if (_presentation.ResolveAttention(activityId)) Update(_presentation.Current, _mode);
    }

    public void ShowDetails()
    {
        // Nothing to show while idle. Reveal undoes an earlier dismissal so the following show is
        // not hidden again.
        if (_disposed || CurrentSnapshot.State == ActivityState.Idle) return;
        _presentation.Reveal();
        _details.IsVisible = true;
        if (!IsVisible) Show();
        Dispatcher.UIThread.Post(ClampToScreen, DispatcherPriority.Loaded);
    }

    private void RefreshVisibility()
    {
        if (_disposed) return;
        if (_presentation.ShouldShow(_mode, DateTimeOffset.UtcNow))
        {
            if (!IsVisible)
            {
                Show();
                Dispatcher.UIThread.Post(ClampToScreen, DispatcherPriority.Loaded);
            }
        }
        else if (IsVisible) Hide();
    }

    /// <summary>
    /// Places the window inside a screen's working area. The reference point is the live Position
    /// once placed, else the saved position. With neither, it uses the bottom-right corner with a
    /// 20-pixel inset.
    /// </summary>
    private void ClampToScreen()
    {
        if (_disposed) return;
        var reference = _positioned ? Position : _savedPosition;
        // Uses the screen containing the reference point, falling back to the primary screen. With
        // no screen available, nothing moves.
        var screen = (reference is PixelPoint point ? Screens.ScreenFromPoint(point) : null) ?? Screens.Primary;
        if (screen is null) return;
        var bounds = screen.WorkingArea;
        // Width is in device-independent units: 370 wide at scaling 2 is 740 pixels. The default X
        // is then the working area's right edge minus 760.
        int windowWidth = (int)Math.Ceiling(Width * screen.Scaling);
        // Before the first layout Bounds.Height is 0, so 160 stands in as a height estimate.
        double fallbackHeight = Bounds.Height > 0 ? Bounds.Height : 160;
        int windowHeight = (int)Math.Ceiling(fallbackHeight * screen.Scaling);
        var position = ActivityPresentation.ClampPosition(reference?.X ?? bounds.Right - windowWidth - 20, reference?.Y ?? bounds.Bottom - windowHeight - 20,
            windowWidth, windowHeight, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        Position = new PixelPoint(position.Item1, position.Item2);
        _positioned = true;
    }

    private void OnDrag(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void OnScreensChanged(object? sender, EventArgs e) { if (IsVisible) ClampToScreen(); }
    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Moves made by ClampToScreen before placement, and any after Dispose, are not saved.
        if (_disposed || !_positioned) return;
        _savedPosition = e.Point;
        PositionSaved?.Invoke(e.Point);
    }
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { _presentation.Dismiss(); RefreshVisibility(); e.Handled = true; }
    }
    /// <summary>
    /// A user close is turned into a dismiss-and-hide so the same window can be shown again.
    /// Dispose sets _disposed first and unsubscribes, so its own Close goes through.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_disposed) return;
        e.Cancel = true;
        _presentation.Dismiss();
        Hide();
    }
    private void OnCompletionExpired(object? sender, EventArgs e) { _completionTimer.Stop(); RefreshVisibility(); }
    /// <summary>
    /// Truncates to length characters plus an ellipsis: a 161-character title becomes its first 160
    /// characters and "…". Null becomes empty.
    /// </summary>
    private static string Limit(string? text, int length) => string.IsNullOrEmpty(text) ? "" : text.Length <= length ? text : text[..length] + "…";
    private static Button MakeButton(string label, Action action)
    {
        var button = new Button { Content = label, FontSize = 12, Padding = new Thickness(8, 4), Background = Brush.Parse("#2B3D59"), Foreground = Brushes.White };
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Idempotent. Handlers are detached and subscribers dropped before Close, so no event fires
    /// into the owner during teardown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _completionTimer.Stop();
        _completionTimer.Tick -= OnCompletionExpired;
        PositionChanged -= OnPositionChanged;
        Screens.Changed -= OnScreensChanged;
        KeyDown -= OnKeyDown;
        Closing -= OnClosing;
        PauseResumeRequested = CancelRequested = UndoRequested = OpenMainRequested = null;
        PositionSaved = null;
        Close();
    }
}
