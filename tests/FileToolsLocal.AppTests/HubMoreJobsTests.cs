using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using FileToolsLocal.Core;
using FileToolsLocal.Mac;
using Xunit;
using static FileToolsLocal.AppTests.AppUi;

namespace FileToolsLocal.AppTests;

/// <summary>More hub jobs, in a hub opened as ApplicationBackgroundHost opens it behind the licence gate.</summary>
public sealed class HubMoreJobsTests
{
    [Fact]
    public Task ImportChatsReviewsAChatGptChatOfNoProjectIntoAnExistingProject() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Chats");
        var export = Path.Combine(Folder("export"), "conversations.json");
        // One user turn and one assistant reply, linked parent to child, with current_node on the
        // reply. gizmo_id is null.
        File.WriteAllText(export, """[{"id":"g1","title":"Bread","gizmo_id":null,"current_node":"b","mapping":{"a":{"children":["b"],"message":{"id":"m1","author":{"role":"user"},"content":{"parts":["How long does dough rest?"]}}},"b":{"parent":"a","message":{"id":"m2","author":{"role":"assistant"},"content":{"parts":["Overnight in the cellar."]}}}}}]""");
        await ClickAsync(hub, "Import Chats");
        // "Choose Backup…" opens a file picker; this is what PreviewChatExportAsync does with the chosen file.
        Call(hub, "ApplyChatArchivePreview", await new ChatArchiveImportService().ReadExportAsync(export));
        await Settle();
        Assert.Contains("1 chat needs review", Field<TextBlock>(hub, "_chatProjectPlanSummary").Text);
        // "Chats to review" is the filter a new backup opens with.
        var review = Field<ListBox>(hub, "_chatConversationList");
        Assert.Single(review.Items);
        review.SelectAll();
        var destination = Field<ComboBox>(hub, "_chatDestination");
        // The destination is matched by its display text containing the project name.
        destination.SelectedItem = destination.Items.Single(d => d!.ToString()!.Contains(project.Name));
        var status = Field<TextBlock>(hub, "_chatImportStatus");
        await ClickAsync(hub, "Import Selected Chats");
        await WaitAsync(() => status.Text!.StartsWith(project.Name + ": 1 added"));
        // Database files are skipped, so the match must come from a written text file.
        Assert.Contains(Directory.EnumerateFiles(project.ProjectFolder, "*", SearchOption.AllDirectories), f => !f.EndsWith(".db") && File.ReadAllText(f).Contains("Overnight in the cellar."));
        // The same chat again: nothing is added and no project is made.
        await ClickAsync(hub, "Import Selected Chats");
        // The second import of the same chat counts it as unchanged, not added or updated.
        await WaitAsync(() => status.Text!.StartsWith(project.Name + ": 0 added, 0 updated, 1 unchanged"));
        Assert.Single(host.Registry.ListProjects());
        Close(host, hub);
    });

    [Fact]
    public Task ProtectionReviewProtectAndDecideLaterAreStoredAndThePreparedTextFollows() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Review", "Write to alice@example.com about the south fence.", true);
        var decisions = Path.Combine(project.ProjectFolder, ".lorranor", "redaction-review-private", "project-decisions.json");
        string Decision() => JsonNode.Parse(File.ReadAllText(decisions))!["Choices"]!.AsObject().Single().Value!["Decision"]!.ToString();
        // What the AI is given: the prepared text and the local vectors.
        string Prepared() => string.Concat(new[] { "prepared", "vectors" }.SelectMany(d => Directory.EnumerateFiles(Path.Combine(project.ProjectFolder, d), "*", SearchOption.AllDirectories)).Select(File.ReadAllText));
        Window review = null!;
        // runs is the number of receipts expected so far plus one. Splitting on the receipt marker
        // gives one more piece than there are receipts, so after the first run the log splits into
        // 2 pieces, and 2 > 1.
        var runs = 1;
        async Task Run()
        {
            await ClickAsync(hub, "Run Project");
            await ClickAsync(hub, "Run project");
            await WaitAsync(() => Field<TextBox>(hub, "_logText").Text!.Split("Run receipt: ").Length > runs && !Field<bool>(hub, "_isBusy"), 60);
            runs++;
        }
        async Task Decide(string button, string said)
        {
            await ClickAsync(hub, "Project Overview");
            await ClickAsync(hub, "Review sensitive information");
            review = await OwnedAsync(hub, "Review sensitive findings · " + project.Name);
            // Picked out by its "All findings" entry among the window's combo boxes.
            review.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Items.Contains("All findings")).SelectedItem = "All findings";
            await ClickAsync(review, button);
            await WaitAsync(() => Texts(review).Contains(said));
        }
        // Each decision is followed by a run before the prepared text is checked, so the text
        // reflects that decision.
        await Run();
        await Decide("Keep identical matches visible", "will remain visible to your AI");
        review.Close();
        await Run();
        Assert.Contains("alice@example.com", Prepared());
        await Decide("Protect this match", "will be protected throughout this project");
        Assert.Equal("0", Decision()); // Protect
        review.Close();
        await Run();
        Assert.DoesNotContain("alice@example.com", Prepared());
        // Only the matched address is protected; the rest of the sentence stays in the prepared
        // text.
        Assert.Contains("south fence", Prepared());
        await Decide("Decide later", "remain protected and need your decision");
        Assert.Equal("2", Decision()); // DecideLater
        // An empty protection rule is refused with its message and no rule is written.
        await ClickAsync(review, "Add protection rule");
        Assert.Contains("Enter the exact text you want protected first.", Texts(review));
        // protected-terms.json would sit beside the decisions file; its absence shows no rule was
        // written.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(decisions)!, "protected-terms.json")));
        review.Close();
        Close(host, hub);
    });

    [Fact]
    public Task PortableWindowPublishesRequestsToJoinAndDisconnectsThroughASharedFolder() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Copies");
        PortableProjectWindow window = null!;
        async Task<Task> Open(bool import)
        {
            // Waits for any earlier portable sync to finish before opening another window.
            await WaitAsync(() => !Field<bool>(hub, "_portableSyncBusy"));
            // The open call's task is returned and awaited after the window closes, so it cannot
            // outlive its step.
            var job = (Task)Call(hub, "OpenPortableProjectAsync", import)!;
            await Settle();
            // Only the visible portable window is taken, so a closed one from an earlier open is
            // not picked.
            window = hub.OwnedWindows.OfType<PortableProjectWindow>().Single(w => w.IsVisible);
            return job;
        }
        string Feedback() => Field<TextBlock>(window, "_feedback").Text!;
        TextBox Box(string name) => Field<TextBox>(window, name);
        async Task Press(string caption, int tab)
        {
            // Selects the tab holding the button before clicking it: 0 for the copy export, 1 for
            // opening a copy, 2 for shared-folder sync, 3 for joining.
            Field<TabControl>(window, "_tabs").SelectedIndex = tab;
            await ClickAsync(window, caption);
            // The cancel button shows while a job runs; its hiding marks the job as finished.
            await WaitAsync(() => !Field<Button>(window, "_cancel").IsVisible);
        }
        // "Connect a shared folder…" and "Save project copy…" open pickers; Run does this with the chosen paths.
        Task Run(Func<PortableProjectActions, CancellationToken, Task> work)
            => (Task)Call(window, "Run", "Working…", (Func<CancellationToken, Task>)(t => work(Field<PortableProjectActions>(window, "_actions"), t)), "Done.")!;
        var owner = await Open(false);
        var shared = Folder("shared");
        await Run((a, t) => a.Connect(shared, t));
        await Press("Publish document updates", 2);
        Assert.Equal("Done.", Feedback());
        Assert.NotEmpty(Directory.EnumerateFiles(shared, "*", SearchOption.AllDirectories));
        await Press("Preview contents", 0);
        await Press("Generate a passphrase", 0);
        // The passphrase is read from the box that "Generate a passphrase" filled.
        var (archive, pass) = (Path.Combine(Folder("copy"), "Copies.cbportable"), Box("_exportPass").Text!);
        await Run((a, t) => a.Export(archive, pass, t));
        window.Close();
        await owner;

        // A second device (own app data, so own identity) opens it kept in sync through the shared folder.
        var ownerHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A fresh config folder gives this device its own app data. The owner's value was saved
        // above so it can be restored.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder("device2"));
        var second = await Open(true);
        (Box("_package").Text, Box("_importPass").Text) = (archive, pass);
        await Press("Preview project copy", 1);
        (Box("_destination").Text, Box("_syncFolder").Text) = (Folder("opened"), shared);
        Field<ComboBox>(window, "_mode").SelectedIndex = 1;
        await Press("Open project copy", 1);
        Assert.StartsWith("Project copy ready.", Feedback());
        // Both projects are in one registry, so the copy is told apart from the owner's project by
        // ProjectId.
        var copy = host.Registry.ListProjects().Select(p => host.Registry.LoadProject(p.ProjectFilePath)).Single(p => p.ProjectId != project.ProjectId);
        Assert.Equal(shared, copy.Portable.SharedFolder);
        // A join request is written as a file under a requests folder in the shared folder.
        bool Requested() => Directory.EnumerateFiles(shared, "*", SearchOption.AllDirectories).Any(f => f.Contains("/requests/"));
        // A name of only a space is refused just like an empty one.
        Box("_joinName").Text = " ";
        await Press("Request to join", 3);
        Assert.Equal("Enter your name before requesting access.", Feedback());
        Assert.False(Requested());
        Box("_joinName").Text = "Rowan";
        await Press("Request to join", 3);
        Assert.True(Requested(), Feedback());
        await Press("Disconnect folder", 2);
        // Disconnecting clears the copy's shared folder but leaves the owner's project connected.
        Assert.Equal("", Reload(host, copy).Portable.SharedFolder ?? "");
        Assert.Equal(shared, Reload(host, project).Portable.SharedFolder);
        window.Close();
        await second;
        // Back on the owner's device, the request (the app asks to contribute) is offered as Contributor.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ownerHome);
        // The hub is pointed back at the owner's project before the third open.
        Call(hub, "SelectProject", project.ProjectId);
        var third = await Open(false);
        await Press("Sync now", 2);
        // The role combo is found by its two roles, the first being Viewer.
        Assert.Equal("Contributor", window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource is string[] { Length: 2 } roles && roles[0] == "Viewer").SelectedItem);
        window.Close();
        await third;
        Close(host, hub);
    });

    [Fact]
    public Task CloudConnectorPreviewsItsLocalCache() => AppSession.RunAsync(async () =>
    {
        var (host, hub, project) = await OpenHubAsync("Cloud");
        // No connector yet: the preview only says so.
        Call(hub, "PreviewSelectedConnectorInventory");
        Assert.Contains("Select a connector first.", Field<TextBox>(hub, "_logText").Text);
        Call(hub, "AddConnector", "OneDrive");
        // The project is reloaded so the connector is read as saved by AddConnector.
        var cache = CloudConnectorService.GetConnectorLocalFolder(project, Reload(host, project).CloudSources.Connectors.Single());
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(cache).FullName, "minutes.txt"), "Board minutes.");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(cache, "sub")).FullName, "photo.xyz"), "raw");
        Call(hub, "PreviewSelectedConnectorInventory");
        // Two files are in the cache, one in a subfolder. The .txt counts as ready and the .xyz as
        // another type, giving 2, 1 and 1. Line endings are normalised before comparing.
        Assert.Contains("Files in cache: 2\nReady for Central Brain: 1\nOther file types: 1", Field<TextBox>(hub, "_connectorPreviewText").Text!.ReplaceLineEndings("\n"));
        // The preview records the cache folder on the connector.
        Assert.Equal(cache, Reload(host, project).CloudSources.Connectors.Single().LocalFolder);
        Close(host, hub);
    });
}
