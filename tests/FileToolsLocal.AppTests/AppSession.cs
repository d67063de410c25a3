using Avalonia;
using Avalonia.Headless;
using FileToolsLocal.Mac;
using Xunit;

// One UI thread and one Application for the whole run: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileToolsLocal.AppTests;

/// <summary>
/// One headless Avalonia session for the whole test run, with the app's own App class. Each test
/// gets a private home folder of its own, so the registry, settings, LAN and fleet state and the
/// licence store start empty and no test sees another's.
/// </summary>
public static class AppSession
{
    public static string Home { get; private set; } = "";

    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        UseNewHome();
        return HeadlessUnitTestSession.StartNew(typeof(AppSession));
    });

    private static void UseNewHome()
    {
        Home = Directory.CreateTempSubdirectory("ftl-app-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // .NET answers an empty ApplicationData folder while $XDG_CONFIG_HOME does not exist, which
        // would put the app-data folder under the working directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the work on the UI thread of the shared session, in a new home, and waits until it ends.</summary>
    /// <remarks>Dispatch has no Func&lt;Task&gt; overload: passed as is, the work binds to Dispatch&lt;Task&gt; and the
    /// returned task ends at the work's first await, losing its failures. The Func&lt;Task&lt;T&gt;&gt; form awaits it.</remarks>
    public static Task RunAsync(Func<Task> work) => Session.Value.Dispatch(async () =>
    {
        UseNewHome();
        await work();
        return true;
    }, CancellationToken.None);
}
