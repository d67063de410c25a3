/*
 * Builds two modal dialogs for a project's sensitive-information protection. One edits which
 * categories are redacted; the other lists finding groups for review, bulk decisions, undo and
 * local previews. Both capture the current project when opened and turn away imported portable
 * copies with a notice. Both run workflow calls on background threads with a token that the
 * dialog's Closed event cancels and that is disposed once the dialog ends. The review dialog keeps
 * its state in local variables shared by nested functions: LoadAsync redraws from a freshly
 * fetched inbox, and RunAsync serializes saves and reloads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using static FileToolsLocal.Core.FenviTiaWorkflowService;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    private async Task ConfigureLocalRedactionAsync()
    {
        // Nothing opens without a project, or while the window is busy with other work.
        if (_currentProject is null || _isBusy)
        {
            return;
        }

        // Captured so that a save still targets this project if the user switches projects while
        // the dialog is open.
        var project = _currentProject;
        if (IsImportedPortableCopy(project))
        {
            await ShowNoticeAsync(
                "Owner-managed protection",
                "The project owner manages redaction settings. This copy keeps the owner's protected outputs.");
            return;
        }

        // A project with no saved settings starts from a default settings object instead of null.
        var current = project.Redaction ?? new LocalRedactionSettings();
        var enabled = new CheckBox { Name = "ProtectionEnabled", Content = "Protect sensitive information before AI access and sharing", IsChecked = current.Enabled };
        var ssns = new CheckBox { Content = "Social Security numbers", IsChecked = current.Ssns };
        var phones = new CheckBox { Content = "Phone numbers", IsChecked = current.Phones };
        var emails = new CheckBox { Content = "Email addresses", IsChecked = current.Emails };
        var secrets = new CheckBox { Content = "API keys and supported secret formats", IsChecked = current.Secrets };
        var accounts = new CheckBox { Content = "Account numbers and labelled identifiers", IsChecked = current.Accounts };
        // Starts selected only when all five categories are already on; any other mix opens the
        // dialog in the customize view.
        var recommended = new RadioButton
        {
            Name = "RecommendedProtection",
            Content = "Recommended protection · personal details, accounts, and credentials",
            IsChecked = current.Ssns && current.Phones && current.Emails && current.Secrets && current.Accounts
        };
        var customize = new RadioButton
        {
            Name = "CustomizeProtection",
            Content = "Customize what to protect",
            IsChecked = recommended.IsChecked != true
        };
        // The category boxes are shown only in the customize view; in the recommended view they
        // stay hidden but still hold values that Save reads.
        var categories = new StackPanel { Spacing = 10, Children = { ssns, phones, emails, accounts, secrets }, IsVisible = customize.IsChecked == true };
        // Choosing recommended forces all five categories on and hides them. Switching back to
        // customize only reveals the boxes and leaves their values as they are.
        recommended.IsCheckedChanged += (_, _) =>
        {
            if (recommended.IsChecked == true)
            {
                ssns.IsChecked = phones.IsChecked = emails.IsChecked = accounts.IsChecked = secrets.IsChecked = true;
                categories.IsVisible = false;
            }
        };
        customize.IsCheckedChanged += (_, _) => categories.IsVisible = customize.IsChecked == true;
        var status = InfoText("Choose the categories to replace with clearly marked placeholders. Automatic detection can miss information or flag harmless values.");
        // Cancelled when the dialog closes, so a save still in progress stops feeding results into
        // a window that is gone.
        var stopping = new CancellationTokenSource();
        try
        {
            var dialog = new Window { Title = "Sensitive information protection", Width = 700, Height = 760, MinWidth = 420, MinHeight = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.Closed += (_, _) => stopping.Cancel();
            var save = new Button { Name = "SaveProtectionSettings", Content = "Save protection settings", MinHeight = 36 };
            save.Click += async (_, _) =>
            {
                // Disabled during the save so that repeated clicks cannot start overlapping saves;
                // the finally block turns it back on.
                save.IsEnabled = false;
                try
                {
                    var settings = new LocalRedactionSettings
                    {
                        Enabled = enabled.IsChecked == true,
                        Ssns = ssns.IsChecked == true,
                        Phones = phones.IsChecked == true,
                        Emails = emails.IsChecked == true,
                        Accounts = accounts.IsChecked == true,
                        Secrets = secrets.IsChecked == true
                    };
                    // Protection that is on with no category selected would protect nothing, so it
                    // is rejected before anything is saved. Turning protection off with no
                    // categories selected is allowed.
                    if (settings.Enabled && !settings.Ssns && !settings.Phones && !settings.Emails && !settings.Accounts && !settings.Secrets)
                    {
                        status.Text = "Select at least one category, or turn protection off.";
                        return;
                    }

                    // The save runs off the UI thread. After it, the project list and the export
                    // inventory are told that settings changed.
                    await Task.Run(() => _workflow.SaveRedactionSettingsAsync(project, settings, stopping.Token), stopping.Token);
                    _indexCoordinator.RefreshProjects();
                    _backgroundHost?.InventoryExports.NotifyChanged();
                    // The file status is refreshed only if the user is still viewing the project
                    // that was saved.
                    if (_currentProject?.ProjectId == project.ProjectId)
                    {
                        RefreshFileStatus(false);
                    }
                    status.Text = settings.Enabled
                        ? "Protection saved. Existing and future assets will be prepared with these settings. Old unprotected content is held back while updates are queued."
                        : "Protection is off. Preparation and search updates are queued using the saved project settings.";
                    // Settings are saved either way, but queued preparation only runs by itself
                    // when automatic indexing is on, so the user is told to run it by hand.
                    if (project.AutomaticIndexing?.Enabled == false)
                    {
                        status.Text += " Automatic indexing is off; run Prepare and Make Searchable to finish the queued updates.";
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    status.Text = "Protection settings could not be saved. No document contents were sent to a redaction service. Check the project and try again.";
                }
                finally
                {
                    save.IsEnabled = true;
                }
            };
            dialog.Content = Scroll(new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 14,
                Children =
                {
                    InfoText($"Protect working content in “{project.Name}” without editing its original files."),
                    enabled,
                    recommended,
                    customize,
                    categories,
                    InfoText("Possible sensitive information stays protected until you review it. Repeated identical values can be decided together, with undo."),
                    InfoText("Scanning uses local components only. No online checks are made to validate keys or other findings."),
                    InfoText("AI access and shared exports use protected working content. Original-file transfers and private review previews are unavailable to connected clients while protection is on."),
                    InfoText("This setting also applies to existing assets. Previously shared files and external copies are not recalled."),
                    save,
                    status,
                    Button("Close", (_, _) => dialog.Close())
                }
            });
            await dialog.ShowDialog(this);
            // Once the dialog closes, the settings page is redrawn so it shows the saved values,
            // but only if it is still showing this project.
            if (_currentProject?.ProjectId == project.ProjectId && _projectPanel == "settings")
            {
                RenderRoute();
            }
        }
        finally
        {
            stopping.Dispose();
        }
    }
    /// <summary>
    /// Falls back to a fixed label when no project is selected, so callers always get text to show.
    /// </summary>
    private string BuildRedactionStateSummary(ProjectFileState state)
    {
        return _currentProject is not null
            ? RedactionStatusPresentation.AssetSummary(_currentProject, state)
            : "Protection: No project selected";
    }

    /// <summary>
    /// Formats with N0, so group separators follow the current culture. For example, 1234 and
    /// "group"/"groups" gives "1,234 groups" in en-US. 1 gives "1 group" and 0 gives "0 groups".
    /// </summary>
    private static string ProtectionReviewCount(int count, string singular, string plural)
    {
        return $"{count:N0} {(count == 1 ? singular : plural)}";
    }

    /// <summary>
    /// Maps a finding's category code to a label. The match is exact and case-sensitive; any other
    /// code, including null, gets the generic "Sensitive information".
    /// </summary>
    private static string ProtectionReviewCategory(string category)
    {
        return category switch
        {
            "EMAIL" => "Email address",
            "SSN" => "Social Security number",
            "PHONE" => "Phone number",
            "ACCOUNT" => "Account or personal identifier",
            "API_KEY" => "Access key or credential",
            "CUSTOM" => "Text you chose",
            _ => "Sensitive information"
        };
    }

    private Task ReviewSelectedRedactionAsync() => OpenPrivateProtectionReviewAsync();

    private async Task OpenProtectionReviewAsync()
    {
        if (_currentProject is null || _isBusy)
        {
            return;
        }
        var project = _currentProject;
        if (IsImportedPortableCopy(project))
        {
            await ShowNoticeAsync(
                "Owner-managed protection",
                "The project owner reviews sensitive information. This shared copy contains their protected working content; original-text previews and review decisions stay on their computer.");
            return;
        }
        // The review needs protection to be on. Otherwise the settings dialog opens instead, and
        // the review is not opened afterwards even if the user turns protection on there.
        if (project.Redaction?.Enabled != true)
        {
            await ConfigureLocalRedactionAsync();
            return;
        }

        var stopping = new CancellationTokenSource();
        try
        {
            var dialog = new Window
            {
                Title = "Sensitive information protection · " + project.Name,
                Width = 1140,
                Height = 850,
                MinWidth = 740,
                MinHeight = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Closed += (_, _) => stopping.Cancel();
            var status = InfoText("Loading your project's protection review…");
            status.Name = "ProtectionReviewStatus";
            var summary = InfoText(string.Empty);
            summary.FontSize = 16;
            summary.Name = "ProtectionReviewSummary";
            var search = new TextBox { Name = "ProtectionReviewSearch", PlaceholderText = "Search findings", MinWidth = 260 };
            var filter = new ComboBox { Name = "ProtectionReviewFilter", ItemsSource = new[] { "Needs your decision", "All findings", "Protected findings", "Kept visible" }, SelectedIndex = 0, MinWidth = 210 };
            var cards = new StackPanel { Name = "ProtectionReviewGroups", Spacing = 12 };
            var historyPanel = new StackPanel { Spacing = 8 };
            var original = new TextBox { Name = "ProtectionOriginalPreview", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 220 };
            var protectedText = new TextBox { Name = "ProtectionAiPreview", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 220 };
            var previewTitle = InfoText("Choose ‘Preview locally’ on a finding to compare its document text.");
            var manualText = new TextBox { Name = "ProtectionManualText", PlaceholderText = "Exact text to protect, for example a customer name", MinWidth = 280 };
            // IDs of the selected finding groups. They persist across filter, search and page
            // changes and are trimmed on each reload to groups that still exist.
            var selected = new HashSet<string>(StringComparer.Ordinal);
            var page = 0;
            // Null until the first load finishes. Handlers that need the revision or the groups
            // return early while it is null.
            ProtectionReviewInbox? inbox = null;
            // True while RunAsync is saving. LoadAsync and preview clicks do nothing while it is
            // set.
            var busy = false;
            var bulkActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var pagination = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var selectionStatus = InfoText(string.Empty);
            selectionStatus.Name = "ProtectionSelectionSummary";
            var interaction = new StackPanel { Spacing = 14 };

            // Each edit or filter change goes back to the first page and fetches the whole inbox
            // again on a background thread.
            search.TextChanged += async (_, _) => { page = 0; await LoadAsync(null); };
            filter.SelectionChanged += async (_, _) => { page = 0; await LoadAsync(null); };
            // The three bulk buttons differ only in the decision string they attach to every
            // selected group ID.
            bulkActions.Children.Add(Button("Protect selected", async (_, _) => await ApplyAsync(id => new ProtectionReviewDecisionRequest(id, "redact"))));
            bulkActions.Children.Add(Button("Keep selected visible", async (_, _) => await ApplyAsync(id => new ProtectionReviewDecisionRequest(id, "keep"))));
            bulkActions.Children.Add(Button("Decide later", async (_, _) => await ApplyAsync(id => new ProtectionReviewDecisionRequest(id, "unreviewed"))));
            // Names are set by index, so they depend on the order of the three Add calls above.
            bulkActions.Children[0].Name = "ProtectionProtectSelected";
            bulkActions.Children[1].Name = "ProtectionKeepSelected";
            bulkActions.Children[2].Name = "ProtectionDeferSelected";

            var compare = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12, Children =
            {
                new StackPanel { Spacing = 6, Children = { InfoText("Original extracted text · stays local"), original } },
                new StackPanel { Spacing = 6, Children = { InfoText("What your AI sees · current prepared text"), protectedText } }
            } };
            // The second panel moves to the right column; the first stays in column 0 by default.
            Grid.SetColumn(compare.Children[1], 1);
            var addManualRule = Button("Protect this text everywhere", async (_, _) => await AddManualRuleAsync());
            addManualRule.Name = "ProtectionAddManualRule";
            interaction.Children.Add(new Expander
            {
                Header = "Protect something the scanner missed",
                Content = new StackPanel { Spacing = 8, Children =
                {
                    InfoText("Enter an exact name, phrase, or identifier. Every identical occurrence in this project will be protected when documents are prepared again."),
                    manualText,
                    addManualRule
                } }
            });
            interaction.Children.Add(new Expander { Header = "Decision history & undo", Content = historyPanel });
            interaction.Children.Add(new WrapPanel { Children = { filter, search, Button("Refresh findings", async (_, _) => await LoadAsync(null)) } });
            interaction.Children.Add(selectionStatus);
            interaction.Children.Add(bulkActions);
            interaction.Children.Add(pagination);
            interaction.Children.Add(cards);
            interaction.Children.Add(new Expander { Header = "Last document preview", IsExpanded = false, Content = new StackPanel { Spacing = 8, Children = { previewTitle, compare } } });

            dialog.Content = Scroll(new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Sensitive information protection", FontSize = 26, FontWeight = FontWeight.SemiBold, Foreground = Brush("#F3F6FB") },
                    summary,
                    InfoText("1. Review possible matches   →   2. Decide once for identical values   →   3. Preview what your AI sees"),
                    status,
                    interaction,
                    Button("Done", (_, _) => dialog.Close())
                }
            });
            // 25 groups per page. This size drives the clamp, Skip/Take, the Next button and the
            // page count below.
            const int pageSize = 25;
            // Loads the inbox again and draws the current filter, search and page; a message, when
            // given, replaces the status line.
            async Task LoadAsync(string? message)
            {
                if (busy) return;
                // The token only stops the background task if cancellation comes before it starts.
                // The fetched inbox replaces the previous one, which undo and preview handlers
                // read when clicked.
                inbox = await Task.Run(() => _workflow.GetProtectionReviewInbox(project), stopping.Token);
                // Drops selected IDs whose groups are no longer in the inbox, for example after a
                // reload. Groups that are merely hidden by the filter or search stay selected.
                selected.IntersectWith(inbox.Groups.Select(g => g.Id));
                // The summary counts all groups, ignoring filter and search: unresolved groups
                // plus the total occurrences across every group.
                var unresolved = inbox.Groups.Count(g => g.NeedsReview && !g.IsReviewed);
                summary.Text = $"{ProtectionReviewCount(unresolved, "group", "groups")} {(unresolved == 1 ? "needs" : "need")} your decision · {ProtectionReviewCount(inbox.Groups.Sum(g => g.OccurrenceCount), "occurrence", "occurrences")}";
                var query = search.Text?.Trim() ?? "";
                // The numbers follow the filter items: 0 Needs your decision, 1 All findings,
                // 2 Protected findings, 3 Kept visible.
                var groups = inbox.Groups.Where(g => filter.SelectedIndex switch
                    {
                        0 => g.NeedsReview && !g.IsReviewed,
                        2 => !g.IsKeptVisible && (!g.NeedsReview || g.IsReviewed),
                        3 => g.IsKeptVisible,
                        _ => true
                    }
                    && (query.Length == 0 || (g.Preview + " " + ProtectionReviewCategory(g.Category) + " " + g.Context).Contains(query, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                // Keeps the page inside the filtered result. With 60 groups, (60 - 1) / 25 = 2, so
                // pages 0 to 2. With 0 groups, -1 / 25 truncates to 0, so page 0.
                page = Math.Clamp(page, 0, Math.Max(0, (groups.Length - 1) / pageSize));
                cards.Children.Clear();
                if (groups.Length == 0) cards.Children.Add(InfoText("No findings match this view."));
                // Only the groups of the current page get cards; selection checkboxes show the
                // stored state from the selected set.
                foreach (var group in groups.Skip(page * pageSize).Take(pageSize))
                {
                    var check = new CheckBox { Content = "Select this group", IsChecked = selected.Contains(group.Id) };
                    // Ticking or unticking a card updates the shared selection and its count at
                    // once, without reloading.
                    check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) selected.Add(group.Id); else selected.Remove(group.Id); selectionStatus.Text = ProtectionReviewCount(selected.Count, "group", "groups") + " selected"; };
                    var preview = Button("Preview locally", async (_, _) =>
                    {
                        if (inbox is null || busy) return;
                        try
                        {
                            // The preview is asked for at the inbox revision current when the
                            // button is clicked. It fills both read-only boxes so original and
                            // prepared text sit side by side.
                            var artifact = await Task.Run(() => _workflow.GetProtectionReviewPreview(project, group.Id, inbox.Revision), stopping.Token);
                            original.Text = artifact.RawText;
                            protectedText.Text = artifact.RedactedText;
                            previewTitle.Text = ProtectionReviewCategory(group.Category) + " · " + System.IO.Path.GetFileName(group.SourcePath);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex) { status.Text = "Preview unavailable: " + ex.Message; }
                    });
                    // Label precedence: mixed decisions first, then kept visible, then needs a
                    // decision; anything else is shown as protected.
                    var state = group.HasMixedDecisions ? "Mixed decisions" : group.IsKeptVisible ? "Kept visible" : group.NeedsReview && !group.IsReviewed ? "Needs your decision" : "Protected";
                    cards.Children.Add(Section(ProtectionReviewCategory(group.Category) + " · " + state, InfoText(group.Preview), InfoText($"{ProtectionReviewCount(group.OccurrenceCount, "occurrence", "occurrences")} in {ProtectionReviewCount(group.DocumentCount, "document", "documents")}"), InfoText("Context: " + group.Context), check, preview));
                }
                pagination.Children.Clear();
                // Paging changes the page number and reloads the inbox; LoadAsync clamps it again.
                var previous = Button("Previous", async (_, _) => { page--; await LoadAsync(null); });
                previous.IsEnabled = page > 0;
                var next = Button("Next", async (_, _) => { page++; await LoadAsync(null); });
                // With 60 groups, on page 1: 2 * 25 = 50 < 60, so Next is enabled. On page 2: 75 <
                // 60 is false, so it is disabled.
                next.IsEnabled = (page + 1) * pageSize < groups.Length;
                pagination.Children.Add(previous);
                // The page count rounds up and is never below one. For example, 60 groups gives
                // (60 + 24) / 25 = 3, and 0 groups gives "Page 1 of 1".
                pagination.Children.Add(InfoText($"Page {page + 1} of {Math.Max(1, (groups.Length + pageSize - 1) / pageSize)}"));
                pagination.Children.Add(next);
                selectionStatus.Text = ProtectionReviewCount(selected.Count, "group", "groups") + " selected";
                historyPanel.Children.Clear();
                foreach (var entry in inbox.History)
                {
                    // Each history entry gets its own undo button. It reads the inbox revision
                    // when clicked, so it uses the latest loaded inbox.
                    var undo = Button("Undo decision", async (_, _) => await RunAsync(() => _workflow.UndoProtectionReviewAsync(project, inbox.Revision, entry.Id, stopping.Token), "Decision undone."));
                    undo.IsEnabled = entry.CanUndo;
                    historyPanel.Children.Add(new StackPanel { Spacing = 4, Children = { InfoText($"{entry.AtUtc.ToLocalTime():g} · {entry.Description}"), undo } });
                }
                // A message from a completed save replaces the default line.
                status.Text = message ?? "Review stays on this computer. Possible matches remain protected while you decide.";
            }
            // One save at a time; the review is loaded again afterwards so it shows the new revision.
            async Task RunAsync(Func<Task> operation, string success)
            {
                // Refuses to start while another save runs or before the first inbox has loaded.
                // Turning off the interaction panel also keeps further buttons from being clicked
                // meanwhile.
                if (busy || inbox is null) return;
                busy = true;
                interaction.IsEnabled = false;
                status.Text = "Saving your protection decision…";
                try
                {
                    await Task.Run(operation, stopping.Token);
                    _indexCoordinator.RefreshProjects();
                    // Cleared before the reload, because LoadAsync returns at once while busy is
                    // set. The finally block clears it again when the operation fails.
                    busy = false;
                    // The reload takes the new revision and shows the success text as its status.
                    await LoadAsync(success);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { status.Text = "This decision could not be saved: " + ex.Message; }
                finally { busy = false; interaction.IsEnabled = true; }
            }
            Task ApplyAsync(Func<string, ProtectionReviewDecisionRequest> request)
            {
                // The selection can include groups hidden by the current filter, search or page,
                // and the decision applies to them too.
                if (inbox is null || selected.Count == 0) { status.Text = "Select one or more finding groups first."; return Task.CompletedTask; }
                var requests = selected.Select(request).ToArray();
                // Read before the background work starts, so the decision is sent against the
                // revision the user was looking at.
                var revision = inbox.Revision;
                // Every request of one call carries the same decision.
                return RunAsync(() => _workflow.ApplyProtectionReviewAsync(project, revision, requests.Select(r => r.GroupId).ToArray(), requests[0].Decision switch
                {
                    "redact" => ProtectionReviewDecision.Protect,
                    "keep" => ProtectionReviewDecision.KeepVisible,
                    _ => ProtectionReviewDecision.DecideLater
                }, stopping.Token), "Your decision was saved. Updated AI content is queued.");
            }
            async Task AddManualRuleAsync()
            {
                // Surrounding whitespace is trimmed; empty or blank input is refused before any
                // save.
                var value = manualText.Text?.Trim() ?? "";
                if (value.Length == 0) { status.Text = "Enter the exact text you want protected first."; return; }
                // RunAsync shows its own errors in the status line instead of throwing, so the box
                // is emptied after it returns.
                await RunAsync(() => _workflow.AddProtectedTextAsync(project, value, stopping.Token), "Your exact-text protection rule was saved for this project.");
                manualText.Text = "";
            }

            // The dialog is shown without awaiting, so the first load runs while the dialog is
            // already on screen. The returned task completes when the dialog closes.
            var dialogTask = dialog.ShowDialog(this);
            try { await LoadAsync(null); }
            catch (OperationCanceledException) { }
            catch (Exception) { status.Text = "Findings are not ready yet. Let protected preparation finish, then refresh this review."; }
            await dialogTask;
        }
        finally { stopping.Dispose(); }
    }

    /// <summary>One decision of the protection review: the finding group and "redact", "keep" or "unreviewed".</summary>
    private sealed record ProtectionReviewDecisionRequest(string GroupId, string Decision);
}
