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
        Environment.SetEnvironmentVariable("HOME", Home);
        // .NET answers an empty ApplicationData folder while $XDG_CONFIG_HOME does not exist, which
        // would put the app-data folder under the working directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        return HeadlessUnitTestSession.StartNew(typeof(AppSession));
    });

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the work on the UI thread of the shared session and waits until it ends.</summary>
    /// <remarks>Dispatch has no Func&lt;Task&gt; overload: passed as is, the work binds to Dispatch&lt;Task&gt; and the
    /// returned task ends at the work's first await, losing its failures. The Func&lt;Task&lt;T&gt;&gt; form awaits it.</remarks>
    /// Each test starts with background work not suspended: an earlier test's Pause or Quit leaves its marker in the shared home.
    public static Task RunAsync(Func<Task> work) => Session.Value.Dispatch(async () =>
    {
        FileToolsLocal.Core.BackgroundRuntimeState.SetPaused(false);
        FileToolsLocal.Core.BackgroundRuntimeState.ClearExplicitQuit();
        await work();
        return true;
    }, CancellationToken.None);
}
