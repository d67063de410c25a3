/*
 * Drives the project step of importing a chat backup. A loaded archive preview is turned into one
 * editable row per grouped source project; each row gets a unique default name and a destination,
 * which is either a new project or an existing registry project. The rows are then rendered as
 * checkbox, summary and options grids whose handlers write straight back into the shared row
 * objects in _chatProjectRows, and each change recomputes the plan summary and the import button.
 * A separate review list filters the preview's conversations by membership and search text. Import
 * builds requests from included rows, validates them, asks for confirmation and runs the service,
 * then reloads remembered destinations and refreshes the lists and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using Newtonsoft.Json.Linq;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// Resets all import state for a newly loaded preview and rebuilds the rows, preselecting
    /// destinations that the service has remembered under each source's Key.
    /// </summary>
    void ApplyChatArchivePreview(ChatArchivePreview preview)
    {
        _chatArchivePreview = preview;
        _lastChatImportProject = null;
        if (_chatOpenProjectButton is not null) _chatOpenProjectButton.IsVisible = false;
        _chatImportStatus.Text = "Your backup is ready. Choose the projects you want to bring over.";
        _chatProjectRows.Clear();
        var destinations = new ChatProjectImportService(_registry, _workLeaseRoot).GetSavedDestinations();
        var destinationChoices = ChatProjectDestinationChoices();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unnamed = 0;
        foreach (var source in ChatProjectImportService.GroupProjects(preview.Conversations))
        {
            // Each generic source name gets its own number in order: the first becomes "Unnamed
            // project 1", the second "Unnamed project 2".
            var trimmedName = source.Name is "Unnamed project" ? $"Unnamed project {++unnamed}" : source.Name;
            // The name is shortened to 100 characters before the provider is appended.
            var prefix = trimmedName.Length > 100 ? trimmedName[..100] : trimmedName;
            var provider = $"{prefix} ({source.Provider})";
            var name = provider;
            var suffix = 2;
            // Uniqueness is checked on the slug, case-insensitively, so two names with the same
            // slug also collide. If "Notes (X)" is taken, the loop tries "Notes (X) 2", then
            // "Notes (X) 3", until the slug is new.
            while (!names.Add(FenviTiaRegistryService.SafeSlug(name)))
                name = $"{provider} {suffix++}";
            // A saved destination is advisory: if it is no longer listed, create a
            // new project instead of guessing a different destination.
            ChatImportDestination destination;
            // Index 0 is always the create-new choice, because ChatProjectDestinationChoices puts
            // it first.
            if (!destinations.TryGetValue(source.Key, out var savedPath))
                destination = destinationChoices[0];
            else destination = destinationChoices.FirstOrDefault(d => d.ProjectFilePath == savedPath)
                ?? destinationChoices[0];
            _chatProjectRows.Add(new() { Source = source, DisplayName = trimmedName, NewProjectName = name, Destination = destination });
        }
        // The list gets a snapshot array, so later changes to rows only show after ItemsSource is
        // reassigned, as ImportChatProjectsAsync does.
        _chatSourceProjectList.ItemsSource = _chatProjectRows.ToArray();
        _chatSourceProjectList.IsVisible = _chatProjectRows.Count > 0;
        // Each row is given 130 pixels plus 12, kept between 130 and 360: one row gives 142, two
        // give 272, and three or more reach the 360 cap.
        _chatSourceProjectList.Height = Math.Clamp(_chatProjectRows.Count * 130 + 12, 130, 360);
        // Index 0 of the filter shows chats needing review, and the search is cleared, so the
        // review list starts on those chats.
        _chatReviewFilter.SelectedIndex = 0;
        _chatReviewSearch.Text = "";
        RefreshChatManualReview();
        if (_chatProjectStep is not null) _chatProjectStep.IsVisible = true;
        // The review section opens by itself only when no projects were found in the backup.
        if (_chatManualReview is not null) { _chatManualReview.IsVisible = true; _chatManualReview.IsExpanded = _chatProjectRows.Count == 0; }
        RefreshChatProjectSummary();
    }

    /// <summary>
    /// A null ProjectFilePath means "create a new project" throughout this code. The array is
    /// rebuilt on each call, so it reflects the registry's current projects.
    /// </summary>
    ChatImportDestination[] ChatProjectDestinationChoices() => [
        new("Create a new project", null),
        .. _registry.ListProjects().Select(p => new ChatImportDestination(p.Name, p.ProjectFilePath))
    ];

    /// <summary>
    /// Builds the view for one row. Its handlers change the row object itself, and that object is
    /// what ImportChatProjectsAsync later reads.
    /// </summary>
    Control BuildChatProjectImportRow(ChatProjectImportRow row)
    {
        var include = new CheckBox
        {
            IsChecked = row.Included,
            VerticalAlignment = VerticalAlignment.Center
        };
        var summary = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        summary.Children.Add(new TextBlock
        {
            Text = row.DisplayName,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        summary.Children.Add(InfoText($"{row.Source.Provider} · {row.Source.Conversations.Count} {(row.Source.Conversations.Count == 1 ? "chat" : "chats")}"));
        var destinationSummary = InfoText(row.Destination.ProjectFilePath is null
            ? "Creates a separate project"
            : "Updates: " + row.Destination.Name);
        summary.Children.Add(destinationSummary);

        // The name box is disabled while an existing project is chosen, but its text stays in
        // row.NewProjectName and returns if the user switches back to a new project.
        var name = new TextBox
        {
            Text = row.NewProjectName,
            PlaceholderText = "New project name",
            IsEnabled = row.Destination.ProjectFilePath is null
        };
        // Each call returns fresh objects, so the current choice is found by ProjectFilePath
        // rather than by reference, falling back to create-new.
        var destinations = ChatProjectDestinationChoices();
        var destination = new ComboBox
        {
            ItemsSource = destinations,
            SelectedItem = destinations.FirstOrDefault(d => d.ProjectFilePath == row.Destination.ProjectFilePath) ?? destinations[0],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        include.IsCheckedChanged += (_, _) =>
        {
            row.Included = include.IsChecked == true;
            RefreshChatProjectSummary();
        };
        name.TextChanged += (_, _) => row.NewProjectName = name.Text ?? "";
        destination.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes that leave no destination selected.
            if (destination.SelectedItem is not ChatImportDestination choice) return;
            row.Destination = choice;
            name.IsEnabled = choice.ProjectFilePath is null;
            destinationSummary.Text = choice.ProjectFilePath is null
                ? "Creates a separate project"
                : "Updates: " + choice.Name;
            RefreshChatProjectSummary();
        };

        var details = new Expander
        {
            Header = "Options",
            IsExpanded = false,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Label("Put these chats in"),
                    destination,
                    Label("Name for a new project"),
                    name,
                    Label("Chats in this project"),
                    new ListBox
                    {
                        Height = 150,
                        ItemsSource = row.Source.Conversations.Select(c => string.IsNullOrWhiteSpace(c.Title) ? "Untitled chat" : c.Title).ToArray()
                    }
                }
            }
        };

        // The checkbox stays in the Auto column 0, the summary stretches, and the options expander
        // has a fixed width of 300.
        Grid.SetColumn(summary, 1);
        Grid.SetColumn(details, 2);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,300"),
            ColumnSpacing = 12,
            Margin = new Thickness(6),
            MinHeight = 90,
            Children =
            {
                include,
                summary,
                details
            }
        };
    }

    /// <summary>
    /// Filter index 0 shows NeedsReview chats, 1 shows ConfirmedOneOff chats, and any other index
    /// shows all. The search is a trimmed, case-insensitive substring match on Title.
    /// </summary>
    void RefreshChatManualReview()
    {
        if (_chatArchivePreview is null) return;
        var visible = _chatArchivePreview.Conversations
            .Where(c => _chatReviewFilter.SelectedIndex switch
            {
                0 => c.ProjectMembership == ChatArchiveMembership.NeedsReview,
                1 => c.ProjectMembership == ChatArchiveMembership.ConfirmedOneOff,
                _ => true
            });
        var query = _chatReviewSearch.Text?.Trim() ?? "";
        _chatConversationList.ItemsSource = visible
            .Where(c => query.Length == 0 || c.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(c => new ChatImportChoice(c)).ToArray();
        // The items were just replaced, so the selection is cleared before the selection status is
        // recomputed.
        _chatConversationList.UnselectAll();
        RefreshChatSelectionStatus();
    }

    /// <summary>
    /// Chat totals come only from included rows, while the one-off and review counts cover the
    /// whole preview, whatever filter is set.
    /// </summary>
    void RefreshChatProjectSummary()
    {
        var selectedProjects = _chatProjectRows.Where(r => r.Included).ToArray();
        var selectedChats = selectedProjects.Sum(r => r.Source.Conversations.Count);
        var oneOff = _chatArchivePreview?.Conversations.Count(c =>
                         c.ProjectMembership == ChatArchiveMembership.ConfirmedOneOff) ?? 0;
        var review = _chatArchivePreview?.Conversations.Count(c =>
                         c.ProjectMembership == ChatArchiveMembership.NeedsReview) ?? 0;
        _chatProjectPlanSummary.Text = _chatArchivePreview is null
            ? "Choose your backup above to see your projects."
            : $"{selectedProjects.Length} {(selectedProjects.Length == 1 ? "project selected" : "projects selected")} · "
              + $"{selectedChats} {(selectedChats == 1 ? "chat" : "chats")} to bring over. "
              + $"{oneOff} {(oneOff == 1 ? "one-off chat" : "one-off chats")} left out. "
              + $"{review} {(review == 1 ? "chat needs review and won't be imported" : "chats need review and won't be imported")}."
              + (_chatProjectRows.Count == 0
                  ? " This backup doesn't tell us which chats belong to projects. Try the full backup ZIP, or use Review other chats below to organize them yourself."
                  : "");
        if (_chatImportProjectsButton is not null)
        {
            // The button also stays disabled while an import is running, so it cannot start a
            // second one.
            _chatImportProjectsButton.IsEnabled = selectedProjects.Length > 0 && !_chatImportWorking;
            _chatImportProjectsButton.Content = selectedProjects.Length > 0
                ? "Import " + selectedProjects.Length + (selectedProjects.Length == 1 ? " Project" : " Projects")
                : "Import Projects";
        }
    }

    /// <summary>
    /// Returns at once if an import is already running, and refuses to start while a project run is
    /// active.
    /// </summary>
    async Task ImportChatProjectsAsync()
    {
        if (_chatImportWorking) return;
        if (_isBusy) { _chatImportStatus.Text = "Wait for the active project run to finish before importing."; return; }
        var requests = _chatProjectRows.Where(r => r.Included).Select(r => new ChatProjectImportRequest
        {
            Source = r.Source,
            ProjectFilePath = r.Destination.ProjectFilePath ?? "",
            NewProjectName = r.NewProjectName
        }).ToArray();
        var output = _chatOutputFolder.Text?.Trim() ?? "";
        var service = new ChatProjectImportService(_registry, _workLeaseRoot);
        try
        {
            // Validation errors are shown as the status before the working state is set, so
            // nothing needs to be reset.
            service.ValidatePlan(requests, output);
        }
        catch (Exception ex)
        {
            _chatImportStatus.Text = ex.Message;
            return;
        }
        // The working state is set before the confirmation dialog. The finally block clears it
        // even when the user cancels, because that return is inside the try.
        SetChatImportWorking(true);
        try
        {
            // The plan lists at most 20 requests. With 23 requests it shows 20 lines plus "… and 3
            // more projects." Existing destinations are named by loading their project file.
            var plan = string.Join(Environment.NewLine, requests.Take(20).Select(r =>
                r.Source.Name + " (" + r.Source.Provider + ") → " +
                (r.ProjectFilePath.Length == 0 ? "new: " + r.NewProjectName : _registry.LoadProject(r.ProjectFilePath).Name) +
                " · " + r.Source.Conversations.Count + " chats"));
            if (!await ConfirmProceedAsync("Review project import",
                    _chatProjectPlanSummary.Text + Environment.NewLine + Environment.NewLine + plan +
                    (requests.Length > 20 ? Environment.NewLine + "… and " + (requests.Length - 20) + " more projects." : "") +
                    (requests.Any(r => r.ProjectFilePath.Length == 0) ? Environment.NewLine + Environment.NewLine + "Save new projects in: " + output : ""),
                    "Import Projects"))
                return;
            _chatImportStatus.Text = "Importing projects into their chosen destinations…";
            var outcomes = await service.ImportAsync(requests, output);
            // Rows take on the destinations the service now remembers, so a retry targets the
            // projects that were just used.
            var remembered = service.GetSavedDestinations();
            foreach (var row in _chatProjectRows)
                if (remembered.TryGetValue(row.Source.Key, out var path))
                    row.Destination = ChatProjectDestinationChoices().FirstOrDefault(d => d.ProjectFilePath == path) ?? row.Destination;
            // Setting ItemsSource to null first makes the list rebuild its row views from the
            // updated Destination values.
            _chatSourceProjectList.ItemsSource = null;
            _chatSourceProjectList.ItemsSource = _chatProjectRows.ToArray();
            // Keeps the last successful project for the open button; if none succeeded, the
            // earlier one is kept.
            _lastChatImportProject = outcomes.LastOrDefault(o => o.Succeeded)?.Project ?? _lastChatImportProject;
            if (_chatOpenProjectButton is not null) _chatOpenProjectButton.IsVisible = _lastChatImportProject is not null;
            _indexCoordinator.RefreshProjects();
            RefreshProjectList();
            RefreshChatImportDestinations();
            // The totals sum only successful outcomes, and at most 8 failed projects are listed by
            // name with their error.
            _chatImportStatus.Text =
                outcomes.Count(o => o.Succeeded) + " projects imported. " +
                outcomes.Where(o => o.Succeeded).Sum(o => o.Import.Added) + " chats added, " +
                outcomes.Where(o => o.Succeeded).Sum(o => o.Import.Updated) + " updated, " +
                outcomes.Where(o => o.Succeeded).Sum(o => o.Import.Unchanged) + " unchanged, " +
                outcomes.Where(o => o.Succeeded).Sum(o => o.Import.SkippedOlder) + " older versions skipped. Destinations are remembered for your next backup." +
                (outcomes.Any(o => o.Error.Length > 0) ? Environment.NewLine + "Some projects need attention. Completed imports are retained; retry uses the remembered destinations." + Environment.NewLine + string.Join(Environment.NewLine, outcomes.Where(o => o.Error.Length > 0).Take(8).Select(o => o.Project?.Name + ": " + o.Error)) : "") +
                " Automatic indexing follows each destination's settings." +
                FormatChatImportWarnings(outcomes.Where(o => o.Succeeded).SelectMany(o => o.Import.Warnings));
        }
        catch (Exception ex)
        {
            // Projects that finished before the failure stay imported, but the rows may not show
            // their remembered destinations until the preview is reloaded.
            AppSupportLog.Error("Project chat import failed.", ex);
            _chatImportStatus.Text = "Import did not finish: " + ex.Message + " Completed imports remain saved; reload the preview to restore remembered destinations before retrying.";
        }
        finally { SetChatImportWorking(false); }
    }
}
