/*
 * Records launch and licensing events to a log file, shows an activation window that holds the app
 * back until a license key checks out, and keeps one shared license verdict for headless tools.
 * The window checks any saved key when it opens. It can accept a key that was verified earlier
 * from an offline cache, and it raises LicenseAccepted once a license is accepted. If the window
 * closes before that, the last reason it was blocked goes to the log. LicenseGate reuses a recent
 * verdict for a set time, lets every caller share one online probe at a time, and uses a
 * generation counter so that an invalidation during a probe wins over the probe's result.
 * RunStatusAsync prints that verdict as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using FileToolsLocal.Core;
using QRCoder;
using Velopack;

namespace FileToolsLocal.Mac;

/// <summary>
/// Every public method here passes through Write, which swallows all I/O failures, so callers never
/// have to guard against logging errors.
/// </summary>
internal static class LaunchLog
{
    /// <summary>
    /// Serialises appends within this process so that lines from concurrent callers never
    /// interleave within the file.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Evaluated on each access. On macOS with a known user profile, logs go under the user's
    /// Library/Logs folder; on any other platform, or with a blank profile path, they go to a
    /// "launch" subfolder of AppSupportLog's folder.
    /// </summary>
    public static string LogFolder =>
        OperatingSystem.IsMacOS() && !string.IsNullOrWhiteSpace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "LorraNor Central Brain")
            : Path.Combine(AppSupportLog.LogFolder, "launch");

    public static string LogPath => Path.Combine(LogFolder, "launch.log");

    public static void AppStarted()
    {
        Write("app started");
    }

    public static void LicenseRequired(bool required)
    {
        // bool.ToString yields "True"/"False", so it is lowercased to give lines such as "license
        // required: true".
        Write("license required: " + required.ToString().ToLowerInvariant());
    }

    public static void LicenseStatus(string status)
    {
        Write("license status: " + status);
    }

    public static void LicenseServiceError(string detail)
    {
        // A null or blank detail is replaced so that the line always states something after the
        // colon.
        Write("license service error: " + (string.IsNullOrWhiteSpace(detail) ? "(no detail captured)" : detail));
    }

    public static void AppExitedBlocked(string reason)
    {
        Write("reason app exited if blocked: " + reason);
    }

    public static void Info(string message)
    {
        Write(message);
    }

    private static void Write(string message)
    {
        try
        {
            // Recreates the folder on every write, so the log survives the folder being deleted
            // while the app is running.
            Directory.CreateDirectory(LogFolder);
            // Each line starts with a round-trip ("O") local timestamp that includes its UTC
            // offset, then a space and the message.
            var line = DateTimeOffset.Now.ToString("O") + " " + message + Environment.NewLine;
            lock (Sync)
            {
                // UTF8Encoding(false) means no byte-order mark is ever written, so repeated
                // appends produce plain UTF-8 text.
                File.AppendAllText(LogPath, line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Launch logging must never block the app or show secondary dialogs.
        }
    }
}

/// <summary>
/// The activation window. It raises LicenseAccepted at most once, and its host decides what to do
/// after that; the window does not close itself.
/// </summary>
public sealed class LicenseGateWindow : Window
{
    private readonly TextBox _licenseKeyBox;
    private readonly TextBlock _statusText;
    private readonly ProgressBar _progress;
    private readonly Button _activateButton;
    private readonly Button _retryButton;
    private readonly Button _resetButton;
    /// <summary>
    /// Set only by OpenMainApp. It blocks a second hand-off and tells OnClosed whether the exit
    /// counts as blocked.
    /// </summary>
    private bool _licenseAccepted;
    public event EventHandler LicenseAccepted;
    /// <summary>
    /// Overwritten on every failing path, so OnClosed logs the most recent reason the user could
    /// not get in.
    /// </summary>
    private string _lastBlockedReason = "license missing";
    /// <summary>
    /// How long the offline-cache notice stays on screen before the hand-off.
    /// </summary>
    private static readonly TimeSpan OfflineNoticeHold = TimeSpan.FromSeconds(3);

    public LicenseGateWindow()
    {
        Title = "LorraNor Central Brain Activation";
        Width = 620;
        Height = 520;
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#101012"));

        _licenseKeyBox = new TextBox
        {
            PlaceholderText = "Paste license key",
            FontSize = 15,
            MinHeight = 40
        };
        _statusText = new TextBlock
        {
            Text = "Checking license...",
            Foreground = Brushes.White,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        };
        _progress = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 4
        };
        _activateButton = CreateButton("Activate", "#B81F70");
        _activateButton.Click += async (_, _) => await ActivateAsync();
        _retryButton = CreateButton("Retry", "#34343b");
        // Retry re-runs the saved-key check and ignores whatever is typed in the box.
        _retryButton.Click += async (_, _) => await CheckSavedLicenseAsync();
        _resetButton = CreateButton("Use different key", "#242428");
        // Deletes the stored key and then returns the form to an editable state without contacting
        // the service.
        _resetButton.Click += (_, _) =>
        {
            LicenseStorage.DeleteLicenseKey();
            _licenseKeyBox.Text = "";
            SetMessage("Saved license removed. Paste a new license key to activate this device.");
            SetBusy(false);
        };

        Content = BuildContent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Checks the saved license only once the window has opened, because OpenMainApp does
        // nothing while the window is not visible.
        await CheckSavedLicenseAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A window closed after acceptance is a normal hand-off, so only a close before acceptance
        // is logged as a blocked exit.
        if (!_licenseAccepted)
        {
            LaunchLog.AppExitedBlocked(_lastBlockedReason);
        }
        base.OnClosed(e);
    }

    private Control BuildContent()
    {
        // Two rows: the header sizes to its content and the card takes the remaining space. The
        // whole grid is placed in a scroll viewer below so that small window sizes still work.
        var root = new Grid
        {
            Margin = new Thickness(34),
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 26
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        var logoPath = AppRuntimePaths.GetSupportFile("assets", "NewLogo2.png");
        // The logo is optional. If the asset file is missing, the header shows only text instead
        // of throwing.
        if (File.Exists(logoPath))
        {
            header.Children.Add(new Image
            {
                Source = new Bitmap(logoPath),
                Width = 72,
                Height = 52,
                Stretch = Stretch.Uniform
            });
        }
        header.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = "LorraNor Central Brain",
                    Foreground = Brushes.White,
                    FontSize = 25,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = "Activate this device to unlock licensed cloud services and protected API settings.",
                    Foreground = new SolidColorBrush(Color.Parse("#cfcfd6")),
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap
                }
            }
        });

        var card = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#18181d")),
            BorderBrush = new SolidColorBrush(Color.Parse("#2c2c35")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24)
        };

        var form = new StackPanel { Spacing = 16 };
        form.Children.Add(new TextBlock
        {
            Text = "License key",
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold
        });
        form.Children.Add(_licenseKeyBox);
        form.Children.Add(_statusText);
        form.Children.Add(_progress);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        buttonRow.Children.Add(_activateButton);
        buttonRow.Children.Add(_retryButton);
        buttonRow.Children.Add(_resetButton);
        form.Children.Add(buttonRow);
        form.Children.Add(new TextBlock
        {
            Text = "The built-in LorraNor Cloud endpoint and API key are loaded from the licensed secrets service. They are not stored in project settings.",
            Foreground = new SolidColorBrush(Color.Parse("#a9a9b2")),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        card.Child = form;
        // Horizontal scrolling is disabled so that the wrapping text blocks wrap at the window
        // width instead of growing sideways.
        var scroller = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        Grid.SetRow(header, 0);
        Grid.SetRow(card, 1);
        root.Children.Add(header);
        root.Children.Add(card);
        return scroller;
    }

    private async Task CheckSavedLicenseAsync()
    {
        var saved = LicenseStorage.LoadLicenseKey();
        // No saved key means there is nothing to check, so the form is enabled straight away for
        // manual activation.
        if (string.IsNullOrWhiteSpace(saved))
        {
            _lastBlockedReason = "license missing";
            LaunchLog.LicenseStatus("missing");
            SetBusy(false);
            SetMessage("Paste your LorraNor license key to activate this device.");
            return;
        }

        SetBusy(true);
        SetMessage("Checking saved license...");
        // A valid result may come either from the service or from the offline cache;
        // UsedOfflineCache tells the two apart.
        var result = await LicenseValidator.GetStatusWithOfflineFallbackAsync(saved);
        if (result.IsValid)
        {
            if (result.UsedOfflineCache)
            {
                var age = DescribeAge(result.LastVerifiedUtc);
                var offlineMessage = "Working offline — license last verified " + age + " ago. Opening Central Brain...";
                LaunchLog.LicenseStatus("valid-offline-cache (last verified " + age + " ago)");
                // Records why the live check failed even though the cached license is accepted.
                LaunchLog.LicenseServiceError(LicenseValidator.LastServiceError);
                // Set before the delay, so that closing the window during the hold logs this
                // reason instead of the default one.
                _lastBlockedReason = "window closed during offline notice";
                // Give the user a beat to see the offline notice instead of it
                // vanishing behind the re-check spinner; OpenMainApp no-ops if
                // they closed the window during the hold.
                ShowProgress(false);
                SetMessage(offlineMessage);
                await Task.Delay(OfflineNoticeHold);
                OpenMainApp(offlineMessage);
            }
            else
            {
                LaunchLog.LicenseStatus("valid");
                OpenMainApp();
            }
            return;
        }
        if (result.Status == LicenseStatus.Revoked)
        {
            // A revoked key is removed from storage, so the next launch takes the missing-key path
            // instead of checking it again.
            LicenseStorage.DeleteLicenseKey();
        }
        _lastBlockedReason = "license invalid: " + result.Status;
        // Here ServiceUnavailable means the service could not be reached and no usable offline
        // cache exists, so the message explains the grace period instead of blaming the key.
        if (result.Status == LicenseStatus.ServiceUnavailable)
        {
            LaunchLog.LicenseStatus("invalid: ServiceUnavailable, no valid offline cache");
            LaunchLog.LicenseServiceError(LicenseValidator.LastServiceError);
            SetBusy(false);
            SetMessage(OfflineCannotVerifyMessage());
            return;
        }
        LaunchLog.LicenseStatus("invalid: " + result.Status);
        SetBusy(false);
        SetMessage(MessageForStatus(result.Status));
    }

    private async Task ActivateAsync()
    {
        // Text can be null; trimming means a key pasted with surrounding spaces or a trailing
        // newline is still accepted.
        var key = _licenseKeyBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(key))
        {
            _lastBlockedReason = "license missing";
            LaunchLog.LicenseStatus("missing");
            SetMessage("Paste a license key first.");
            return;
        }

        SetBusy(true);
        SetMessage("Activating this device...");
        var result = await LicenseValidator.ActivateLicenseKeyAsync(key);
        if (result.Success)
        {
            LaunchLog.LicenseStatus("valid");
            // A successful activation skips the offline-notice delay and hands off immediately.
            OpenMainApp();
            return;
        }

        _lastBlockedReason = "license invalid: " + result.Status;
        LaunchLog.LicenseStatus("invalid: " + result.Status);
        if (result.Status == LicenseStatus.ServiceUnavailable)
        {
            LaunchLog.LicenseServiceError(LicenseValidator.LastServiceError);
        }
        SetBusy(false);
        // Shows the validator's own message, unlike the saved-key path, which maps the status
        // through MessageForStatus.
        SetMessage(result.Message);
    }

    private void OpenMainApp(string? message = null)
    {
        // A delayed offline-cache hand-off must not fire after the window
        // closed (or before it opened).
        if (_licenseAccepted || !IsVisible)
        {
            return;
        }

        _licenseAccepted = true;
        SetMessage(message ?? "License verified. Opening Central Brain...");
        LicenseAccepted?.Invoke(this, EventArgs.Empty);
    }

    private void SetBusy(bool busy)
    {
        // Showing progress and disabling the controls always go together here. ShowProgress alone
        // is used for the offline notice, which leaves the controls disabled while hiding the bar.
        ShowProgress(busy);
        SetControlsEnabled(!busy);
    }

    private void ShowProgress(bool visible)
    {
        _progress.IsVisible = visible;
        // Indeterminate mode is switched together with visibility, so a hidden bar is not left in
        // its animated state.
        _progress.IsIndeterminate = visible;
    }

    private void SetControlsEnabled(bool enabled)
    {
        _licenseKeyBox.IsEnabled = enabled;
        _activateButton.IsEnabled = enabled;
        _retryButton.IsEnabled = enabled;
        _resetButton.IsEnabled = enabled;
    }

    private void SetMessage(string message)
    {
        _statusText.Text = message;
    }

    private static string MessageForStatus(LicenseStatus status)
    {
        return status switch
        {
            LicenseStatus.Suspended => "This license is suspended. Please contact LorraNor support.",
            LicenseStatus.Expired => "This license has expired. Renew it or paste a different key.",
            LicenseStatus.Revoked => "This license was revoked. Paste a different key to continue.",
            LicenseStatus.NotFound => "No active license was found for this device. Paste a license key to activate.",
            _ => "We could not verify your license right now. Check the network connection and retry."
        };
    }

    private static string OfflineCannotVerifyMessage()
    {
        // Truncates whole days, so a grace period of 7.5 days is shown as 7.
        var days = (int)LicenseCache.OfflineGracePeriod.TotalDays;
        return "Central Brain is offline and cannot verify your license. " +
               "Connect to the internet once and retry; after a successful check " +
               "this device can run without a connection for up to " + days + " days.";
    }

    private static string DescribeAge(DateTime verifiedUtc)
    {
        // For example, a license verified 26 hours ago gives TotalDays 1.08, shown as "1 day"; 5
        // hours gives "5 hours"; 40 minutes gives "less than an hour".
        var age = DateTime.UtcNow - verifiedUtc;
        // A verification time in the future, for example after a clock change, is clamped to zero
        // and reads as "less than an hour".
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;
        if (age.TotalHours < 1) return "less than an hour";
        if (age.TotalDays < 1)
        {
            var hours = (int)Math.Floor(age.TotalHours);
            return hours + (hours == 1 ? " hour" : " hours");
        }
        var days = (int)Math.Floor(age.TotalDays);
        return days + (days == 1 ? " day" : " days");
    }

    private static Button CreateButton(string text, string color)
    {
        return new Button
        {
            Content = text,
            Background = new SolidColorBrush(Color.Parse(color)),
            Foreground = Brushes.White,
            Padding = new Thickness(18, 10),
            CornerRadius = new CornerRadius(6),
            MinWidth = 120
        };
    }
}

/// <summary>
/// Process-wide license verdict. Every field below is read and written under Sync.
/// </summary>
internal static class LicenseGate
{
    public const string StatusSwitch = "--license-status";
    /// <summary>
    /// The last cached verdict, or null. _lastUtc records when it was stored and drives the
    /// freshness checks.
    /// </summary>
    private static LocalLicenseStatus _last;
    private static DateTime _lastUtc = DateTime.MinValue;
    /// <summary>
    /// The probe currently running, if any. Concurrent callers share this task instead of each
    /// starting their own check.
    /// </summary>
    private static Task<LocalLicenseStatus> _pending;
    /// <summary>
    /// Incremented by Invalidate. Each probe captures the value it started under, and its result is
    /// dropped if the value has changed by the time it finishes.
    /// </summary>
    private static int _generation;
    private static readonly object Sync = new();

    public static readonly TimeSpan DefaultOnlineTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan LicensedFreshness = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A licensed verdict is reused for up to 30 minutes, an unlicensed one for only 2, so a fresh
    /// activation shows up soon.
    /// </summary>
    public static readonly TimeSpan UnlicensedFreshness = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Drops the memoised verdict and any in-flight probe.
    /// </summary>
    public static void Invalidate()
    {
        lock (Sync)
        {
            // Dropping _pending does not stop the running probe. Its result is discarded by the
            // generation check, and anyone already awaiting it receives DeactivatedStatus.
            _generation++;
            _last = null;
            _lastUtc = DateTime.MinValue;
            _pending = null;
        }
    }

    private static LocalLicenseStatus DeactivatedStatus()
    {
        return new LocalLicenseStatus
        {
            Licensed = false,
            Source = "none",
            Message = "Central Brain was unbound from this machine. Activate a license in the desktop app to use it again."
        };
    }

    /// <summary>
    /// Always true, so the not-required branch in CheckAsync never runs.
    /// </summary>
    public static bool IsRequired => true;

    /// <summary>
    /// The single, shared verdict for every native tool. A still-fresh verdict is
    /// reused; otherwise one shared online probe (3 s timeout) is started or joined.
    /// </summary>
    public static Task<LocalLicenseStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRequired)
        {
            return Task.FromResult(new LocalLicenseStatus
            {
                Licensed = true,
                Source = "not-required",
                Message = "This build of Central Brain does not require a license."
            });
        }

        lock (Sync)
        {
            // Deactivation is checked before the cache on every call, so an unbind takes effect at
            // once even if a licensed verdict is still fresh. Invalidate can be called here
            // because C# locks are re-entrant.
            if (LicenseStorage.IsDeactivated)
            {
                Invalidate();
                return Task.FromResult(DeactivatedStatus());
            }
            // The freshness window depends on the cached verdict: a licensed verdict cached 10
            // minutes ago is returned, an unlicensed one that old is not.
            if (_last != null
                && DateTime.UtcNow - _lastUtc < (_last.Licensed ? LicensedFreshness : UnlicensedFreshness))
            {
                return Task.FromResult(_last);
            }
            // A new probe starts only when none has been started or the last one has finished;
            // otherwise the caller joins the running probe.
            if (_pending == null || _pending.IsCompleted)
            {
                _pending = ProbeAsync(_generation);
            }
            // WaitAsync lets each caller cancel its own wait without cancelling the shared probe.
            return _pending.WaitAsync(cancellationToken);
        }
    }

    private static async Task<LocalLicenseStatus> ProbeAsync(int generation)
    {
        LocalLicenseStatus status;
        try
        {
            // CancellationToken.None, so that no single caller can cancel the check on behalf of
            // all the others.
            status = await LicenseValidator.GetHeadlessLicenseStatusAsync(DefaultOnlineTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An exception becomes an unlicensed verdict. If the generation has not changed, that
            // verdict is cached like any other, for the two-minute unlicensed window.
            status = new LocalLicenseStatus { Licensed = false, Source = "none", Message = "Central Brain could not check its license: " + ex.Message };
        }
        lock (Sync)
        {
            // An invalidation (or an unbind) while the check was in flight must
            // win: waiters get the deactivated status and nothing is cached.
            if (generation != _generation || LicenseStorage.IsDeactivated)
            {
                return DeactivatedStatus();
            }
            _last = status;
            _lastUtc = DateTime.UtcNow;
        }
        return status;
    }

    public static string BlockedMessage(LocalLicenseStatus status)
    {
        // A null status or a blank message falls back to a generic activation hint.
        var detail = string.IsNullOrWhiteSpace(status?.Message) ? "Activate LorraNor Central Brain in the desktop app to use this connector." : status.Message.Trim();
        return "Central Brain is not licensed on this device, so this tool is unavailable. " + detail;
    }

    public static string ToJson(LocalLicenseStatus status)
    {
        // A null Source or Message is written as "none" or an empty string, so the JSON always has
        // all three keys. The status itself must not be null.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["licensed"] = status.Licensed,
            ["source"] = status.Source ?? "none",
            ["message"] = status.Message ?? ""
        }.ToJsonString();
    }

    public static bool IsStatusRequested(IReadOnlyList<string> args)
    {
        // Only the first argument is checked, compared without regard to case.
        return args.Count > 0 && string.Equals(args[0], StatusSwitch, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prints the shared license verdict as JSON for external tools that must
    /// agree with the connector's own verdict.
    /// </summary>
    public static async Task<int> RunStatusAsync()
    {
        LocalLicenseStatus status;
        try
        {
            status = await CheckAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            status = new LocalLicenseStatus { Licensed = false, Source = "none", Message = "Central Brain could not check its license: " + ex.Message };
        }

        await Console.Out.WriteLineAsync(ToJson(status)).ConfigureAwait(false);
        // Exit code 0 even when the app is unlicensed; the verdict is carried in the printed JSON.
        return 0;
    }
}
