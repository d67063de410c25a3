/*
 * Starts the real App under the headless session and checks what a user meets first. With no
 * stored licence, the app opens the licence gate. The gate's Activate button, given an empty key
 * or a made-up key, refuses both and stores nothing. Behind the gate, ApplicationBackgroundHost
 * opens the project hub, and every rail and screen route renders its marker text without raising
 * UI-thread exceptions. The hub can be closed and reopened, and Quit hides the window. Each test
 * runs through AppSession.RunAsync, so it gets a fresh home folder, and its tree reads use this
 * class's own Find and Texts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

public sealed class AppStartTests
{
    [Fact]
    public Task TheAppShowsTheLicenceGateWhenStarted() => AppSession.RunAsync(async () =>
    {
        // The session's own App is already initialised, so a fresh App starts on a fresh lifetime.
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // OnFrameworkInitializationCompleted picks the first window. The home AppSession just made
        // holds no licence, so the window it picks is expected to be the gate.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        Assert.IsType<LicenseGateWindow>(lifetime.MainWindow);
        // Gives the async lambda an await, so it has the Func<Task> shape RunAsync takes.
        await Task.CompletedTask;
    });

    [Fact]
    public Task TheGateRefusesAMadeUpKeyWhileTheLicenceServerCannotBeReached() => AppSession.RunAsync(async () =>
    {
        var gate = new LicenseGateWindow();
        var accepted = false;
        gate.LicenseAccepted += (_, _) => accepted = true;
        gate.Show();
        // Single fails the test if the gate shows no text box or more than one.
        var box = Find<TextBox>(gate).Single();

        await ClickAsync(gate, "Activate");
        // Texts here is this class's own List<string> version, which hides AppUi.Texts. Contains
        // therefore needs a TextBlock whose whole text is exactly this message, not a substring of
        // it.
        Assert.Contains("Paste a license key first.", Texts(gate));

        box.Text = "MADE-UP-KEY-0000";
        await ClickAsync(gate, "Activate");
        // Activation runs asynchronously. The verdict is read only once the progress text is gone,
        // otherwise the assertion below would see the in-progress state.
        await WaitAsync(() => !Texts(gate).Contains("Activating this device..."));
        Assert.Contains("We could not verify the license right now. Check the network connection and try again.", Texts(gate));
        Assert.False(accepted);
        // An empty answer means the refused key was never written to the licence store.
        Assert.Equal("", LicenseStorage.LoadLicenseKey());
        gate.Close();
    });

    [Fact]
    public Task BehindTheGateTheHostOpensTheHubAndEveryRouteRenders() => AppSession.RunAsync(async () =>
    {
        // The "N" format gives 32 hex digits with no dashes, and the name keeps the first 6. So
        // the name is unique in the hub's text, and Contains cannot match another test's project.
        var projectName = "Start test " + Guid.NewGuid().ToString("N")[..6];
        var source = Directory.CreateDirectory(Path.Combine(AppSession.Home, "sources", projectName)).FullName;
        File.WriteAllText(Path.Combine(source, "note.txt"), "A note to prepare.");
        new FenviTiaRegistryService("").CreateProject(new ProjectCreateRequest
        {
            Name = projectName,
            SourceFolder = source,
            OutputRootFolder = Path.Combine(AppSession.Home, "projects")
        }, false);
        var errors = new List<Exception>();
        // Setting Handled keeps a route's exception from tearing down the shared session. It is
        // collected here and fails the test at Assert.Empty(errors) once all routes have been
        // tried.
        DispatcherUnhandledExceptionEventHandler record = (_, e) => { errors.Add(e.Exception); e.Handled = true; };
        Dispatcher.UIThread.UnhandledException += record;
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var host = new ApplicationBackgroundHost(lifetime);
        try
        {
            // The hub must be the lifetime's main window once StartAsync has been awaited.
            await host.StartAsync(false);
            var hub = Assert.IsType<ProjectHubWindow>(lifetime.MainWindow);
            Assert.Contains(projectName, Texts(hub));

            // The left rail's buttons, the routes only reached from a screen (Fleet from the settings
            // screen, a project from its Home row), then the rail's project panels.
            foreach (var (button, marker) in new[]
            {
                ("New Project", "Choose the files and OCR setting. Central Brain handles the normal processing automatically."),
                ("Import Chats", "Choose your ChatGPT or Claude backup. You'll see what will be imported before anything is saved."),
                ("Devices & Jobs", "Review processing jobs and connect AI clients."),
                ("Central Brain Settings", "Global utilities that do not change a specific project."),
                ("Fleet Mode", "Advanced · Fleet Mode"),
                ("Share Brain", "Pair once. Choose exactly which projects to share."),
                ("Home", "Your projects, without the clutter."), ("Open", "Current project"),
                ("Run Project", "Run this project"), ("Files & Assets", "Review source-file status, metadata, and document details."),
                ("Project Health", "Refresh Health"), ("Edit Project", "Source folders for this project"),
                ("Project Settings", "Configuration is grouped by the job it performs."),
                ("Agent Connections", "Optional save folder (leave blank to use this project's folder)"),
                ("Memory", "What your AI assistants have saved for this project."), ("Activity & Log", "Refresh Run History"),
                ("Project Overview", "A clean read on the project before you start work.")
            })
            {
                // The buttons are clicked in list order. Some routes only exist on the screen an
                // earlier click opened, so reordering the list can leave a button unfound.
                await ClickAsync(hub, button);
                // If the marker never shows, the timeout message lists every TextBlock text on the
                // hub, so the failure shows which screen rendered instead.
                await WaitAsync(() => Texts(hub).Contains(marker), describe: () => string.Join(" | ", Texts(hub)));
                Assert.DoesNotContain("Settings need attention.", Texts(hub));
            }
            Assert.Empty(errors);

            hub.Close();
            var reopened = host.OpenMainWindow();
            // After Close, OpenMainWindow builds a new hub rather than reusing the closed one, and
            // makes it the lifetime's main window again.
            Assert.NotSame(hub, reopened);
            Assert.Same(reopened, lifetime.MainWindow);
            Assert.Contains(projectName, Texts(reopened));

            host.Quit();
            Assert.True(host.IsQuitting);
            // Quit is expected both to set IsQuitting and to hide the reopened window.
            Assert.False(reopened.IsVisible);
        }
        finally
        {
            // The handler is removed before disposing, so later tests' UI exceptions are not
            // swallowed into this test's list.
            Dispatcher.UIThread.UnhandledException -= record;
            host.Dispose();
        }
    });

    private static IEnumerable<T> Find<T>(Window window) where T : Visual
    {
        // Laying out first makes sure the visual tree of just-shown content exists before it is
        // walked.
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>();
    }

    /// <summary>
    /// A null Text counts as "". The result is one entry per TextBlock, so Contains on it compares
    /// whole texts.
    /// </summary>
    private static List<string> Texts(Window window)
        => Find<TextBlock>(window).Select(block => block.Text ?? "").ToList();
}
