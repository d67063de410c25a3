using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using FileToolsLocal.Mac;
using Xunit;

// One UI thread and one Application for the whole run: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileToolsLocal.AppTests;

/// <summary>
/// One headless Avalonia session for the whole test run, with the app's own App class, and a
/// private home folder so the registry, settings and licence store start empty.
/// </summary>
public static class AppSession
{
    public static readonly string Home = Directory.CreateTempSubdirectory("ftl-app-home-").FullName;

    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // The folder must exist: .NET answers "" for a missing ApplicationData folder, and the app
        // would then write its data under the working directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        return HeadlessUnitTestSession.StartNew(typeof(AppSession));
    });

    /// <summary>
    /// The current app's desktop lifetime: Avalonia takes it only while the app is being set up.
    /// </summary>
    public static ClassicDesktopStyleApplicationLifetime Lifetime => (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            // The headless session sets each app up itself; the lifetime goes where SetupWithLifetime puts it.
            .AfterPlatformServicesSetup(builder => typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(builder, new ClassicDesktopStyleApplicationLifetime()));

    /// <summary>Runs the work on the UI thread of the shared session.</summary>
    public static Task RunAsync(Func<Task> work) => Session.Value.Dispatch(async () => { await work(); return true; }, CancellationToken.None);
}
