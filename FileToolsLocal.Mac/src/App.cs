/*
 * Starts the desktop app in one of three ways, chosen from the command line and the license
 * requirement. A launch with "--background" stays windowless and checks the license first. It
 * opens the main flow only if the license is valid, and otherwise falls back to the license gate.
 * All paths into the main flow share one ApplicationBackgroundHost, which is also reopened when
 * the app is reactivated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed class App : Application
{
    public ApplicationBackgroundHost? BackgroundHost { get; private set; }

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            LaunchLog.LicenseRequired(LicenseGate.IsRequired);

            // Login opens quietly; the normal license gate decides whether the app is usable.
            if (Environment.GetCommandLineArgs().Any(arg =>
                    string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase)))
            {
                // With no window open, an explicit shutdown mode keeps the app alive while the
                // asynchronous license check runs.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = StartQuietlyAsync(desktop);
            }
            else if (LicenseGate.IsRequired)
            {
                ShowLicenseGate(desktop);
            }
            else
            {
                ShowMainWindow(desktop);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartQuietlyAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // A recorded explicit quit means the user closed the app on purpose, so a login launch
        // exits without showing anything.
        if (BackgroundRuntimeState.Read().ExplicitQuit)
        {
            desktop.Shutdown();
            return;
        }
        try
        {
            // An unlicensed result and a failed check both fall through to the gate below.
            var licensed = !LicenseGate.IsRequired || (await LicenseGate.CheckAsync(CancellationToken.None)).Licensed;
            if (licensed)
            {
                ShowMainWindow(desktop);
                return;
            }
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Background startup license check needs attention.", ex);
        }

        // Once the gate is shown, closing it should end the app. The lifetime does not show a
        // MainWindow assigned after startup, hence the explicit Show.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        ShowLicenseGate(desktop);
        desktop.MainWindow?.Show();
    }

    private void ShowLicenseGate(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var gate = new LicenseGateWindow();
        gate.LicenseAccepted += (_, _) =>
        {
            ShowMainWindow(desktop);
            gate.Close();
        };
        desktop.MainWindow = gate;
    }

    /// <summary>
    /// Creates the host and its reopen handler only once, so later calls, such as after the gate
    /// accepts a license, reuse them.
    /// </summary>
    private void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (BackgroundHost is null)
        {
            BackgroundHost = new ApplicationBackgroundHost(desktop);
            if (this.TryGetFeature<Avalonia.Controls.ApplicationLifetimes.IActivatableLifetime>() is { } activatable)
            {
                activatable.Activated += (_, e) =>
                {
                    // Reopen activation brings back the main window unless the host is in the
                    // middle of quitting.
                    if (e.Kind == Avalonia.Controls.ApplicationLifetimes.ActivationKind.Reopen &&
                        BackgroundHost?.IsQuitting == false)
                    {
                        BackgroundHost.OpenMainWindow();
                    }
                };
            }
        }

        // Tells the host whether this was a login launch so it can start quietly in that case.
        var loginLaunch = Environment.GetCommandLineArgs().Any(arg =>
            string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
        _ = BackgroundHost.StartAsync(loginLaunch);
    }
}
