using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;

namespace FileToolsLocal.AppTests;

/// <summary>
/// What the app tests share (each test file has <c>using static FileToolsLocal.AppTests.AppUi;</c>): the app opened
/// behind the licence gate, its buttons pressed as a person would, and its private state read.
/// </summary>
public static class AppUi
{
    private static (ClassicDesktopStyleApplicationLifetime Lifetime, ApplicationBackgroundHost Host, string Home)? _app;

    /// <summary>This test's app (the last <see cref="OpenHubAsync()"/> started), and its lifetime.</summary>
    public static ApplicationBackgroundHost? AppHost => _app?.Host;
    public static ClassicDesktopStyleApplicationLifetime? AppLifetime => _app?.Lifetime;

    /// <summary>A new project returned with the app and the hub it was opened in; deconstructs to (host, hub, project) or (hub, project).</summary>
    public sealed record OpenedHub(ApplicationBackgroundHost Host, ProjectHubWindow Hub, FenviTiaProject Project)
    {
        public void Deconstruct(out ProjectHubWindow hub, out FenviTiaProject project) => (hub, project) = (Hub, Project);
    }

    /// <summary>
    /// The app as App starts it once the licence was accepted: the host and its hub. One app a test: a second call
    /// in the same test answers the same app; the first call of the next test disposes it.
    /// </summary>
    public static async Task<(ApplicationBackgroundHost, ProjectHubWindow)> OpenHubAsync()
    {
        if (_app?.Home != AppSession.Home)
        {
            _app?.Host.Dispose();
            var lifetime = new ClassicDesktopStyleApplicationLifetime();
            _app = (lifetime, new ApplicationBackgroundHost(lifetime), AppSession.Home);
            _ = _app.Value.Host.StartAsync(false);
        }
        await Settle();
        return (_app.Value.Host, _app.Value.Host.OpenMainWindow());
    }

    /// <summary>A project with one text file (garden.txt, automatic indexing off), and the hub opened on it as Home's "Open" does.</summary>
    public static async Task<OpenedHub> OpenHubAsync(string name, string text = "The tomatoes go by the south fence.", bool protect = false)
    {
        var (registry, source) = (new FenviTiaRegistryService(""), Folder("src"));
        File.WriteAllText(Path.Combine(source, "garden.txt"), text);
        var project = registry.CreateProject(new ProjectCreateRequest { Name = name, SourceFolder = source, SourceFolders = [source], OutputRootFolder = Folder("out") }, false);
        project.AutomaticIndexing.Enabled = false;
        registry.SaveProject(project);
        if (protect) await new FenviTiaWorkflowService(registry).SaveRedactionSettingsAsync(project, new LocalRedactionSettings { Enabled = true, Emails = true });
        var (host, hub) = await OpenHubAsync();
        Call(hub, "RefreshProjectList");
        Call(hub, "SelectProject", project.ProjectId);
        await OpenPanelAsync(hub, "overview");
        await Settle();
        Assert.Equal(project.ProjectId, Field<FenviTiaProject>(hub, "_currentProject").ProjectId);
        return new(host, hub, project);
    }

    /// <summary>Opens one panel of the project screen, as its rail button does.</summary>
    public static Task OpenPanelAsync(ProjectHubWindow hub, string panel)
        => CallAsync(hub, "NavigateAsync", Enum.Parse(typeof(ProjectHubWindow).GetNestedType("HubRoute", BindingFlags.NonPublic)!, "Project"), panel);

    public static void Close(ApplicationBackgroundHost host, Window hub) { hub.Close(); host.Dispose(); }

    public static FenviTiaProject Reload(ApplicationBackgroundHost host, FenviTiaProject project) => host.Registry.LoadProject(host.Registry.GetProjectFilePath(project));

    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("ftl-app-").FullName, name)).FullName;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static T Field<T>(object target, string name)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return (T)field.GetValue(target)!;
        }
        throw new MissingFieldException(target.GetType().Name, name);
    }

    /// <summary>Calls the first method of this name that takes these arguments, the rest left at their defaults.</summary>
    public static object? Call(object target, string name, params object?[] args)
    {
        var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .First(m => m.Name == name && m.GetParameters().Length >= args.Length && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue));
        return method.Invoke(target, args.Concat(method.GetParameters().Skip(args.Length).Select(p => p.DefaultValue)).ToArray());
    }

    public static async Task CallAsync(object target, string name, params object?[] args)
    {
        if (Call(target, name, args) is Task task) await task;
    }

    /// <summary>A caption as shown: a string, a TextBlock, or a panel's parts joined.</summary>
    public static string Text(object? content) => content switch
    {
        string s => s,
        TextBlock t => t.Text ?? "",
        ContentControl c => Text(c.Content),
        Panel p => string.Join(" ", p.Children.Select(Text)),
        _ => ""
    };

    /// <summary>Every TextBlock's text below the control, a line each.</summary>
    public static string Texts(Control root) => string.Join("\n", root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    private static bool Captioned(Button b, string text)
        => Text(b.Content).Trim() == text || (b.Content as Control)?.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text) == true;

    /// <summary>The first shown button with this caption (or a caption line).</summary>
    public static Button FindButton(Control root, string text)
        => root.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && Captioned(b, text))
           ?? throw new Xunit.Sdk.XunitException($"No button '{text}' in {(root as Window)?.Title}: " + string.Join(" | ", root.GetLogicalDescendants().OfType<Button>().Select(b => Text(b.Content))));

    public static void Press(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Clicks the first shown, enabled button with this caption, as a person would; a screen the last click opened may
    /// still be loading.
    /// </summary>
    public static async Task ClickAsync(Control root, string text)
    {
        try { await WaitAsync(() => root.GetLogicalDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && Captioned(b, text)), 10); }
        catch (TimeoutException) { }
        var button = FindButton(root, text);
        Assert.True(button.IsEnabled, text);
        Press(button);
        await Settle();
    }

    /// <summary>Clicks the first of these buttons that sits with the text (a project's card or row).</summary>
    public static async Task ClickAsync(Control root, string near, params string[] texts)
    {
        ILogical? card = root.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == near && t.IsEffectivelyVisible)
            ?? throw new Xunit.Sdk.XunitException($"No '{near}' shown: " + string.Join(" | ", root.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text)));
        Button? button = null;
        while (button is null && (card = card!.LogicalParent) is not null)
        {
            button = card.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => texts.Contains(Text(b.Content).Trim()));
        }
        Press(button!);
        await Settle();
    }

    public static async Task WaitAsync(Func<bool> done, int seconds = 30, Func<string>? describe = null)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(25))
            if (DateTime.UtcNow > until) throw new TimeoutException(describe?.Invoke() ?? "The hub did not finish the job in time.");
    }

    /// <summary>Waits for the shown window with this title that the owner opened, and returns it.</summary>
    public static async Task<Window> OwnedAsync(Window owner, string title)
    {
        Window? window = null;
        await WaitAsync(() => (window = owner.OwnedWindows.LastOrDefault(w => w.Title == title && w.IsVisible)) is not null);
        return window!;
    }

    /// <summary>Lets the UI thread run what the last step queued.</summary>
    public static async Task Settle()
    {
        for (var i = 0; i < 4; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }
}
