using Avalonia;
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
        // GetFolderPath answers "" for a folder that doesn't exist, which would put app data in
        // the working folder; a real home has these.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        return HeadlessUnitTestSession.StartNew(typeof(AppSession));
    });

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the work on the UI thread of the shared session, to the end of its task.</summary>
    public static Task RunAsync(Func<Task> work)
        => Session.Value.Dispatch(async () => { await work(); return true; }, CancellationToken.None);
}
