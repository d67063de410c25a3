/*
 * Shows a borderless, transparent, always-on-top round window where projects appear as buttons on
 * a circle around a centre status line and a Cancel button. A project can be picked in two ways:
 * clicking a button uses the paths passed in, and dropping files on a button uses the dropped
 * local paths. Both routes go through Choose, which raises Chosen at most once and then closes the
 * window. Cancel and Escape close the window without raising Chosen. Callers construct the wheel,
 * subscribe to Chosen, then call ShowNearPointer, which places the window and shows and activates
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace FileToolsLocal.Mac;

/// <summary>
/// Round project picker for Quick Add. Clicking a project chooses it for the captured paths;
/// dropping files on a project chooses it for the dropped files. Escape or the centre button
/// cancels. Chosen is raised at most once, and the wheel closes after it.
/// </summary>
public sealed class AssetQuickAddWheel : Window
{
    /// <summary>
    /// Size in device-independent units; ShowNearPointer multiplies it by the screen scaling to get
    /// pixels.
    /// </summary>
    private const double Diameter = 420;
    private const double ButtonWidth = 118;
    private const double ButtonHeight = 40;
    private readonly IReadOnlyList<string> _paths;
    private readonly TextBlock _status;
    /// <summary>
    /// Set by Choose before Chosen is raised, so a second click or drop that arrives before the
    /// window has closed is ignored.
    /// </summary>
    private bool _chosen;

    public event Action<string, IReadOnlyList<string>>? Chosen;

    public AssetQuickAddWheel(IReadOnlyList<QuickAddProjectSlot> slots, IReadOnlyList<string> paths, string? error, bool isDragActive)
    {
        _paths = paths;
        Title = "Quick add";
        Width = Diameter;
        Height = Diameter;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        var canvas = new Canvas { Width = Diameter, Height = Diameter };
        canvas.Children.Add(new Border
        {
            Width = Diameter,
            Height = Diameter,
            CornerRadius = new CornerRadius(Diameter / 2),
            Background = QuickAddUi.Brush("#E0121827")
        });
        // With paths the text gives the count, so 3 paths show "3 selected · choose a project".
        // Without paths, a non-null error takes priority over the drag hint.
        _status = new TextBlock
        {
            Text = paths.Count > 0
                ? $"{paths.Count} selected · choose a project"
                : error ?? (isDragActive ? "Drop files onto a project." : "Nothing selected. Drop files onto a project."),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Width = 150
        };
        var cancel = QuickAddUi.Button("Cancel", (_, _) => Cancel());
        var centre = new StackPanel { Spacing = 6, Width = 150, Children = { _status, cancel } };
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        // Puts the 150-wide centre panel at left (420 - 150) / 2 = 135 and top 210 - 40 = 170,
        // which places the status text and button around the middle.
        Canvas.SetLeft(centre, (Diameter - 150) / 2);
        Canvas.SetTop(centre, Diameter / 2 - 40);
        canvas.Children.Add(centre);

        // Fixed favourite slots keep their angle; the rest fill the circle in the given order.
        var ordered = slots.Where(slot => slot.Slot >= 0).OrderBy(slot => slot.Slot)
            .Concat(slots.Where(slot => slot.Slot < 0)).ToList();
        // 420 / 2 - 40 - 10 = 160, so a button centred 160 from the middle keeps its far edge 30
        // inside the circle.
        var radius = Diameter / 2 - ButtonHeight - 10;
        for (var index = 0; index < ordered.Count; index++)
        {
            var slot = ordered[index];
            // The first project sits at the top and the others follow clockwise.
            var angle = -Math.PI / 2 + 2 * Math.PI * index / ordered.Count;
            var button = new Button
            {
                Content = new TextBlock { Text = slot.Name, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 },
                Width = ButtonWidth,
                Height = ButtonHeight,
                IsEnabled = slot.IsAvailable,
                Background = QuickAddUi.Brush("#2B3D59"),
                Foreground = Brushes.White
            };
            // Unavailable projects stay visible but disabled, and the tooltip gives the reason.
            ToolTip.SetTip(button, slot.IsAvailable ? slot.Name : slot.Name + " is unavailable");
            // Reads _paths at click time. With nothing captured, the click only changes the status
            // text and the wheel stays open.
            button.Click += (_, _) =>
            {
                if (_paths.Count == 0)
                {
                    _status.Text = "Drop files onto a project to add them.";
                    return;
                }
                Choose(slot.ProjectId, _paths);
            };
            // Only available projects accept drops, which matches the disabled click.
            DragDrop.SetAllowDrop(button, slot.IsAvailable);
            button.AddHandler(DragDrop.DropEvent, (_, e) =>
            {
                // Keeps only items that have a non-blank local path. A missing file list gives an
                // empty list, and an empty drop leaves the wheel open.
                var dropped = e.DataTransfer.TryGetFiles()?
                    .Select(item => item.TryGetLocalPath())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => path!)
                    .ToList() ?? [];
                if (dropped.Count > 0)
                {
                    Choose(slot.ProjectId, dropped);
                }
            });
            // Centres the button on the circle point. For index 0 of 4 (cos 0, sin -1): left = 210
            // + 0 - 59 = 151 and top = 210 - 160 - 20 = 30.
            Canvas.SetLeft(button, Diameter / 2 + radius * Math.Cos(angle) - ButtonWidth / 2);
            Canvas.SetTop(button, Diameter / 2 + radius * Math.Sin(angle) - ButtonHeight / 2);
            canvas.Children.Add(button);
        }
        Content = canvas;
        // The key handler sits on the window, so Escape cancels whichever child has focus, and
        // marking it handled stops further routing.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Centres the wheel on the pointer, kept inside that screen's working area; without a pointer
    /// it opens in the middle of the primary screen.
    /// </summary>
    public void ShowNearPointer(PixelPoint? pointer)
    {
        // Uses the screen under the pointer, otherwise the primary screen. If neither exists,
        // Position is left as it was and the window is still shown.
        var screen = (pointer is { } point ? Screens.ScreenFromPoint(point) : null) ?? Screens.Primary;
        if (screen is not null)
        {
            var area = screen.WorkingArea;
            // Window size in physical pixels, so at scaling 2 the value is 840, to compare with
            // pixel-based WorkingArea and Position.
            var size = (int)Math.Ceiling(Diameter * screen.Scaling);
            var centre = pointer ?? area.Center;
            // Keeps the top-left corner within the working area. Math.Max stops the upper bound
            // from dropping below the lower one when the screen is smaller than the window,
            // because Math.Clamp throws when min exceeds max.
            Position = new PixelPoint(
                Math.Clamp(centre.X - size / 2, area.X, Math.Max(area.X, area.Right - size)),
                Math.Clamp(centre.Y - size / 2, area.Y, Math.Max(area.Y, area.Bottom - size)));
        }
        Show();
        Activate();
    }

    /// <summary>
    /// Closes without raising Chosen. A wheel that is already closed or not yet shown is left
    /// alone.
    /// </summary>
    public void Cancel()
    {
        if (IsVisible)
        {
            Close();
        }
    }

    private void Choose(string projectId, IReadOnlyList<string> paths)
    {
        if (_chosen)
        {
            return;
        }
        // The flag is set before Chosen is raised, so a Choose call made from inside a Chosen
        // handler returns at once.
        _chosen = true;
        Chosen?.Invoke(projectId, paths);
        Close();
    }
}
