/*
 * Shows a window that lets a Mac pair with the Companion app through a QR code holding a
 * short-lived LAN invitation. The constructor builds the layout, starts a one-second countdown
 * timer and begins the first QR generation without awaiting it. GenerateQrAsync turns on sharing
 * in the stored settings, gets an access code that expires after `InvitationLifetime`, restarts
 * the coordinator, encodes a `LanInvitation` and renders it as a QR bitmap. `_expiresAtUtc`,
 * `_invitationText` and `_qrBitmap` are shared by generation, copy and countdown: expiry clears
 * all three, and closing the window stops the timer and disposes both bitmaps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using FileToolsLocal.Core;
using QRCoder;

namespace FileToolsLocal.Mac;

public sealed class CompanionPairingWindow : Window
{
    private readonly LanSharingCoordinator _coordinator;
    /// <summary>
    /// The 344-pixel image sits in a 370-pixel white grid, which leaves a white margin around the
    /// code inside the bordered frame.
    /// </summary>
    private readonly Image _qrImage = new() { Width = 344, Height = 344, Stretch = Stretch.Uniform };
    private readonly TextBlock _countdown = Status("");
    private readonly TextBlock _status = Status("Preparing a secure pairing QR code…");
    private readonly Avalonia.Threading.DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Holds `default` whenever no invitation is active; RefreshCountdown and CopyInvitationAsync
    /// both use it to tell a live QR from an expired or missing one.
    /// </summary>
    private DateTime _expiresAtUtc;
    private Bitmap? _qrBitmap;
    private Bitmap? _logoBitmap;
    /// <summary>
    /// Empty means there is nothing valid to copy, either because generation has not finished or
    /// because the invitation has expired.
    /// </summary>
    private string _invitationText = "";

    public CompanionPairingWindow(LanSharingCoordinator coordinator)
    {
        _coordinator = coordinator;
        Title = "Pair Companion";
        Width = 570; Height = 720; MinWidth = 520; MinHeight = 420;
        Background = Brush("#0E1013");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Build();
        // Ticks can fire before the first QR exists, and RefreshCountdown returns early while
        // `_expiresAtUtc` is still `default`.
        _countdownTimer.Tick += (_, _) => RefreshCountdown();
        _countdownTimer.Start();
        Closed += (_, _) =>
        {
            _countdownTimer.Stop();
            _qrBitmap?.Dispose();
            _logoBitmap?.Dispose();
        };
        // The task is discarded because GenerateQrAsync catches its own exceptions and reports
        // them in `_status`.
        _ = GenerateQrAsync();
    }

    private Control Build()
    {
        var logo = new Border
        {
            Width = 84, Height = 64, Background = Brushes.White, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Child = LoadLogo()
        };
        var qrStack = new Grid
        {
            Width = 370, Height = 370, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Background = Brushes.White
        };
        // Both children share the grid's single cell, and the logo is added second so it is drawn
        // centred on top of the QR image.
        qrStack.Children.Add(_qrImage);
        qrStack.Children.Add(logo);
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(24), Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Pair your Companion", FontSize = 26, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Brushes.White },
                    new TextBlock { Text = "Keep this Mac and your Companion on the same trusted Wi-Fi network. This QR code contains a private, one-time pairing secret—do not share or screenshot it.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#F1C97A") },
                    new TextBlock { Text = "Open Companion on your iPhone, choose Scan pairing QR, then approve the named device here on this Mac.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#D7DEE6") },
                    new Border
                    {
                        Background = Brushes.White, BorderBrush = Brush("#F04BA4"), BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(14), Padding = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center,
                        Child = qrStack
                    },
                    _countdown,
                    _status,
                    new WrapPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center, ItemSpacing = 10, LineSpacing = 10,
                        Children =
                        {
                            PrimaryButton("Show New 5-Minute QR", async (_, _) => await GenerateQrAsync()),
                            Button("Copy Pairing Code", async (_, _) => await CopyInvitationAsync()),
                            Button("Done", (_, _) => Close())
                        }
                    },
                    new TextBlock
                    {
                        Text = "Security: the QR expires after five minutes, stops working immediately after a successful pairing, pins this Mac’s certificate, and still requires your approval.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brush("#AEB8C2"), FontSize = 12
                    }
                }
            }
        };
    }

    /// <summary>
    /// Also runs from the "Show New" button; each run issues a new access code and expiry, which
    /// replace the previous invitation's text, bitmap and countdown.
    /// </summary>
    private async Task GenerateQrAsync()
    {
        try
        {
            _status.Text = "Starting secure same-Wi-Fi pairing…";
            var settings = _coordinator.Store.Load();
            settings.Enabled = true;
            if (string.IsNullOrWhiteSpace(settings.DeviceName)) settings.DeviceName = Environment.MachineName;
            // The expiry is computed once and reused for the stored access code, the invitation
            // payload, the audit entry and the countdown, so all of them agree.
            _expiresAtUtc = DateTime.UtcNow.Add(InvitationLifetime);
            var accessCode = _coordinator.Store.SetAccessCode(settings, null, _expiresAtUtc, false);
            // The access code and settings are stored before this await, and `InvitationHost` is
            // read only after the restart finishes.
            await _coordinator.RestartAsync();
            var invitation = new LanInvitation
            {
                Host = _coordinator.InvitationHost,
                Port = settings.Port,
                CertificateSha256 = _coordinator.Identity.CertificateSha256,
                AccessCode = accessCode,
                ExpiresAtUtc = _expiresAtUtc
            };
            _invitationText = invitation.Encode();
            SetQrImage(_invitationText);
            _coordinator.Store.Audit("companion_qr_generated", true, detail: "expires=" + _expiresAtUtc.ToString("O"));
            _status.Text = "Ready to scan. You will be asked to approve the Companion after it scans.";
            RefreshCountdown();
        }
        catch (Exception exception)
        {
            _status.Text = "Could not create the pairing QR: " + exception.Message;
            // Only the countdown text is blanked here; the status line keeps the exception
            // message.
            _countdown.Text = "";
        }
    }

    private void SetQrImage(string content)
    {
        // Level H is the highest QR error-correction level, so the code stays readable even though
        // the centred logo covers part of it; quiet zones add the blank border that scanners need.
        var png = PngByteQRCodeHelper.GetQRCode(content, QRCodeGenerator.ECCLevel.H, size: 12, drawQuietZones: true);
        // The previous bitmap is disposed before the new one replaces it, so repeated regeneration
        // holds only one QR bitmap at a time.
        _qrBitmap?.Dispose();
        using var stream = new MemoryStream(png);
        _qrBitmap = new Bitmap(stream);
        _qrImage.Source = _qrBitmap;
    }

    private async Task CopyInvitationAsync()
    {
        // Copying is refused both before the first invitation exists and in the gap between the
        // real expiry and the next timer tick that clears the invitation.
        if (string.IsNullOrWhiteSpace(_invitationText) || DateTime.UtcNow >= _expiresAtUtc)
        {
            _status.Text = "This QR has expired. Show a new QR first.";
            return;
        }
        // `Clipboard` comes from the window's top level and can be null.
        if (Clipboard is null) { _status.Text = "The clipboard is not available on this Mac."; return; }
        await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(Clipboard, _invitationText);
        _status.Text = "Pairing code copied. Treat it like a password and send it only through a private channel.";
    }

    private void RefreshCountdown()
    {
        if (_expiresAtUtc == default) return;
        var remaining = _expiresAtUtc - DateTime.UtcNow;
        // On expiry, the text, bitmap and image are cleared and `_expiresAtUtc` is reset, so later
        // ticks return early and the expired message stays on screen.
        if (remaining <= TimeSpan.Zero)
        {
            _countdown.Text = "This pairing QR has expired.";
            _status.Text = "This QR is no longer valid. Select Show New 5-Minute QR to create another.";
            _invitationText = "";
            _qrBitmap?.Dispose();
            _qrBitmap = null;
            _qrImage.Source = null;
            _expiresAtUtc = default;
            return;
        }
        // Rounding up means, for example, that 299.2 seconds left shows "300" and 0.4 seconds
        // shows "1", so "0" never appears before the expiry branch takes over.
        _countdown.Text = "Expires in " + Math.Ceiling(remaining.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds";
    }

    private Image LoadLogo()
    {
        var path = AppRuntimePaths.GetSupportFile("assets", "NewLogo2.png");
        // If the asset is missing, the logo image has no source and only the white logo frame
        // shows; a loaded bitmap is disposed when the window closes.
        if (File.Exists(path)) _logoBitmap = new Bitmap(path);
        return new Image { Source = _logoBitmap, Stretch = Stretch.Uniform };
    }

    private static TextBlock Status(string text) =>
        new() { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center, Foreground = Brush("#D7DEE6") };

    private static Button Button(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> action)
    {
        var button = new Button { Content = text, MinHeight = 36 };
        button.Click += action;
        return button;
    }

    private static Button PrimaryButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> action)
    {
        var button = Button(text, action);
        button.Background = Brush("#F04BA4"); button.Foreground = Brushes.White;
        return button;
    }

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
