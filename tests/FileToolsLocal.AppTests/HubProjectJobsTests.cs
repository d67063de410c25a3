using System.Text.Json.Nodes;
using Avalonia;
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
/// The hub window's project jobs, driven through its own controls in a window opened as
/// ApplicationBackgroundHost opens it once the licence gate has passed.
/// </summary>
public sealed class HubProjectJobsTests
{
    [Fact]
    public Task NewProjectCreatesTheProjectAndAnEmptyNameChangesNothing() => AppSession.RunAsync(async () =>
    {
        var (host, hub) = await OpenHubAsync();
        var source = Folder("src");
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        var output = Folder("out");
        await ClickAsync(hub, "New Project");
        // An empty name: the notice lists it and no project is made.
        SetNewProjectFields(hub, "", source, output);
        await ClickAsync(hub, "Create Project");
        Assert.Contains("Enter a project name.", await AnswerAsync(hub, "OK"));
        Assert.Empty(host.Registry.ListProjects());

        SetNewProjectFields(hub, "Hub One", source, output);
        var combo = hub.GetLogicalDescendants().OfType<ComboBox>().First(c => c.Items.Contains("Always use OCR"));
        combo.SelectedItem = "Always use OCR";
        await ClickAsync(hub, "Create Project");
        await WaitAsync(() => host.Registry.ListProjects().Count == 1);
        var project = host.Registry.LoadProject(host.Registry.ListProjects()[0].ProjectFilePath);
        Assert.Equal("Hub One", project.Name);
        Assert.Equal("Force OCR", project.Processing.OcrMode);
        Assert.StartsWith(output, project.ProjectFolder);
        Assert.True(File.Exists(Path.Combine(project.ProjectFolder, ".lorranor", "project.json")));
        Close(host, hub);
    });

    // ---- helpers -------------------------------------------------------------------------

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("ftl-hub1-").FullName, name)).FullName;

    private static async Task<(ApplicationBackgroundHost, ProjectHubWindow)> OpenHubAsync()
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        Application.Current!.ApplicationLifetime = lifetime;
        // Behind the gate: what App does once the licence was accepted.
        var host = new ApplicationBackgroundHost(lifetime);
        _ = host.StartAsync(false);
        await Settle();
        return (host, Assert.IsType<ProjectHubWindow>(lifetime.MainWindow));
    }

    private static void Close(ApplicationBackgroundHost host, Window hub)
    {
        hub.Close();
        host.Dispose();
    }

    private static void SetNewProjectFields(Window hub, string name, string source, string output)
    {
        var boxes = hub.GetLogicalDescendants().OfType<TextBox>().Where(b => b.IsEffectivelyVisible).ToList();
        boxes[0].Text = name;
        boxes[1].Text = source;
        boxes[2].Text = output;
    }

    private static string Text(object? content) => content switch
    {
        string s => s,
        TextBlock t => t.Text ?? "",
        ContentControl c => Text(c.Content),
        Panel p => string.Join(" ", p.Children.Select(Text)),
        _ => ""
    };

    private static Button FindButton(Window window, string text)
        => window.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => Text(b.Content).Trim() == text && b.IsEffectivelyVisible)
           ?? throw new Xunit.Sdk.XunitException($"No button '{text}' in {window.Title}: " + string.Join(" | ", window.GetLogicalDescendants().OfType<Button>().Select(b => Text(b.Content))));

    private static async Task ClickAsync(Window window, string text)
    {
        FindButton(window, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
    }

    /// <summary>Finds the dialog the hub opened with this button, clicks it and returns the dialog's text.</summary>
    private static async Task<string> AnswerAsync(Window hub, string button)
    {
        Window? dialog = null;
        await WaitAsync(() => (dialog = hub.OwnedWindows.LastOrDefault(w => w.GetLogicalDescendants().OfType<Button>().Any(b => Text(b.Content) == button))) is not null);
        var said = string.Join("\n", dialog!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        await ClickAsync(dialog, button);
        return said;
    }

    private static async Task WaitAsync(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("The hub did not finish the job in time.");
            }
            await Task.Delay(25);
        }
    }

    private static async Task Settle()
    {
        for (var i = 0; i < 4; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }
}
