/*
 * Shows a modal review window in which the user decides, for each group of identical
 * sensitive-value findings in a project, whether matches are protected, kept visible to the AI, or
 * left for later review. A snapshot inbox loaded from _workflow drives the screen, and Render
 * rebuilds the cards, paging, selection text and decision history from that snapshot plus the
 * current filter and search text. Every save goes through Apply, which runs one operation at a
 * time under a busy flag, refreshes project indexes and then reloads the inbox. A single
 * cancellation source is shared by all background calls and is cancelled when the review window or
 * this window closes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static FileToolsLocal.Core.FenviTiaWorkflowService;
namespace FileToolsLocal.Mac;
public sealed partial class ProjectHubWindow
{
    private void ShowPrivateProtectionReview(FenviTiaProject project)
    {
        // The task is discarded, so the caller returns at once instead of waiting for the review
        // window to close.
        _ = ReviewWindowAsync();
        async Task ReviewWindowAsync()
        {
            // This token is cancelled when the review window closes, after its dialog returns, or
            // when this hub window closes; only the hub window's Closed handler disposes it.
            var stopping = new CancellationTokenSource();
            void StopReview() => stopping.Cancel();
            Closed += delegate { StopReview(); stopping.Dispose(); };
            ProtectionReviewInbox inbox = null;
            // Holds group Ids rather than controls, so a selection survives paging and filter
            // changes; Refresh clears it because a reloaded inbox may hold different groups.
            var selected = new HashSet<string>();
            var selectionStatus = InfoText("");
            bool IsSelected(ProtectionReviewGroup g) => selected.Contains(g.Id);
            void UpdateSelectionStatus()
            {
                // Adds the occurrence counts of the selected groups, or 0 before the first inbox
                // loads; for example, selected groups with 3 and 5 occurrences give counts 2 and 8
                // in the text.
                var occurrences = inbox?.Groups.Where(g => selected.Contains(g.Id)).Sum(g => g.OccurrenceCount) ?? 0;
                selectionStatus.Text = $"{ProtectionReviewCount(selected.Count, "group", "groups")} selected · {ProtectionReviewCount(occurrences, "occurrence", "occurrences")}. Selection applies across pages and filters.";
            }
            var original = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 230 };
            var protectedText = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 230 };
            var previewTitle = InfoText("Choose ‘Preview locally’ on a finding to compare its document text.");
            var status = InfoText("Review stays on this computer. Possible matches remain protected while you decide. Originals stay unchanged.");
            var interaction = new StackPanel { Spacing = 18 };
            var summary = InfoText("Loading…");
            var search = new TextBox { Watermark = "Search findings", Width = 390 };
            var filter = new ComboBox { Width = 240, ItemsSource = new[] { "Decision needed", "All findings", "Not protected", "You are protecting" }, SelectedIndex = 0 };
            // page is a zero-based index into the filtered list, not into all groups.
            const int pageSize = 20; var page = 0;
            var cards = new StackPanel { Spacing = 16 };
            var pagination = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var historyPanel = new StackPanel { Spacing = 8 };
            var manualText = new TextBox { Watermark = "Paste an exact phrase that must always be protected", Width = 360, MinHeight = 80, TextWrapping = TextWrapping.Wrap };
            // Set only by Apply; preview clicks, refresh and Apply itself check it so a new action
            // cannot start while a save runs.
            var busy = false;
            // Assigned once the review window is built further down; preview dialogs use it as
            // their owner.
            Window window = null;
            async Task Refresh(string message = null)
            {
                // Loads the inbox off the UI thread; the clearing that follows drops the selection
                // and the inline comparison, which may refer to groups or text of the previous
                // snapshot.
                inbox = await Task.Run(() => _workflow.GetProtectionReviewInbox(project), stopping.Token);
                selected.Clear(); original.Text = ""; protectedText.Text = ""; previewTitle.Text = "Choose ‘Preview locally’ on a finding to compare its document text.";
                Render();
                status.Text = message ?? "Review stays on this computer. Possible matches remain protected while you decide. Originals stay unchanged.";
            }
            async Task Apply(Func<Task> operation, string success)
            {
                // A second request while one is running is dropped without a message.
                if (busy) return;
                busy = true; interaction.IsEnabled = false; status.Text = "Saving your protection decision…";
                try
                {
                    await operation();
                    // After a successful save, project indexes, the export inventory and, if this
                    // project is open in the hub, its file status are refreshed before the inbox
                    // reloads.
                    _indexCoordinator.RefreshProjects();
                    _backgroundHost?.InventoryExports.NotifyChanged();
                    if (_currentProject?.ProjectId == project.ProjectId) RefreshFileStatus(false);
                    await Refresh(success + " Updated AI content is queued; earlier working outputs are held back until preparation finishes.");
                }
                catch (OperationCanceledException) { }
                catch
                {
                    // The inbox is not reloaded here, so the screen keeps the old snapshot and
                    // revision until the user refreshes.
                    original.Text = ""; protectedText.Text = "";
                    status.Text = "This decision could not be saved. A document or setting may have changed. Refresh the findings and try again.";
                }
                finally { busy = false; interaction.IsEnabled = true; }
            }
            Task ChangeGroups(IEnumerable<string> ids, ProtectionReviewDecision decision)
            {
                // Copies the Ids now, because bulk buttons pass the live selection set, which
                // Refresh later clears.
                var groupIds = ids.ToArray();
                if (inbox is null || groupIds.Length == 0) { status.Text = "Select one or more finding groups first."; return Task.CompletedTask; }
                // The revision of the snapshot the user was looking at is sent with the decision.
                var revision = inbox.Revision;
                // RemainReview falls through to the default wording.
                var wording = decision switch
                {
                    ProtectionReviewDecision.ConfirmProtected => "Selected identical matches will be protected throughout this project.",
                    ProtectionReviewDecision.KeepVisible => "Selected identical matches will remain visible to your AI. You can undo this decision below.",
                    _ => "Selected matches remain protected and need your decision."
                };
                // Task.Run with an async delegate returns a task that completes when the workflow
                // call completes, so Apply awaits the whole save.
                return Apply(() => Task.Run(() => _workflow.ApplyProtectionReviewAsync(project, revision, groupIds, decision, stopping.Token), stopping.Token), wording);
            }
            void Render()
            {
                if (inbox is null) return;
                // The summary counts unresolved groups across the whole inbox, ignoring the
                // current filter and search.
                var unresolved = inbox.Groups.Count(g => g.NeedsReview && !g.IsReviewed);
                summary.Text = $"{ProtectionReviewCount(unresolved, "group", "groups")} {(unresolved == 1 ? "needs" : "need")} your decision · {ProtectionReviewCount(inbox.Groups.Sum(g => g.OccurrenceCount), "occurrence", "occurrences")} across {ProtectionReviewCount(inbox.Groups.Count, "identical-value group", "identical-value groups")}";
                var query = search.Text?.Trim() ?? "";
                // Filter index 0 keeps unresolved groups, 2 keeps groups that are not kept visible
                // and not unresolved, 3 keeps kept-visible groups, and any other index keeps all;
                // search is a case-insensitive substring test over preview, category label and
                // context.
                var groups = inbox.Groups.Where(g =>
                    filter.SelectedIndex switch
                    {
                        0 => g.NeedsReview && !g.IsReviewed,
                        2 => !g.IsKeptVisible && (!g.NeedsReview || g.IsReviewed),
                        3 => g.IsKeptVisible,
                        _ => true
                    }
                    && (query.Length == 0 || (g.Preview + " " + ProtectionReviewCategory(g.Category) + " " + g.Context).Contains(query, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                // Keeps the page inside the filtered list: with 45 groups the last page is (45 -
                // 1) / 20 = 2, and if a new filter leaves 5 groups a page of 2 drops to 0; an
                // empty list gives page 0.
                page = Math.Clamp(page, 0, Math.Max(0, (groups.Length - 1) / pageSize));
                cards.Children.Clear();
                UpdateSelectionStatus();
                // The friendlier empty message appears only for the default filter with no search
                // text.
                if (groups.Length == 0) cards.Children.Add(InfoText(filter.SelectedIndex == 0 && query.Length == 0 ? "Nothing needs your decision right now. You can inspect protected findings, preview what your AI sees, or use ‘Protect something the scanner missed’ above." : "No findings match this view. Try another filter or search."));
                foreach (var group in groups.Skip(page * pageSize).Take(pageSize))
                {
                    // The box starts ticked from the selection set, so ticks persist when Render
                    // recreates the cards.
                    var check = new CheckBox { Name = "ProtectionSelectGroup", Content = "Select this group", IsChecked = selected.Contains(group.Id) };
                    // Only the selection text is updated here; a full Render is not needed for one
                    // tick.
                    check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) selected.Add(group.Id); else selected.Remove(group.Id); UpdateSelectionStatus(); };
                    // States are checked in order: mixed decisions first, then kept visible, then
                    // unresolved, and anything else counts as protected.
                    var state = group.HasMixedDecisions ? "Mixed decisions · review this group" : group.IsKeptVisible ? "Kept visible to your AI" : group.NeedsReview && !group.IsReviewed ? "Possible sensitive information · needs your decision" : "Protected";
                    var preview = new Button { Content = "Preview locally", Name = "ProtectionPreviewFinding" };
                    preview.Click += async (_, _) =>
                    {
                        // Previews are refused while a save is running, since the inbox and its
                        // revision are about to change.
                        if (inbox is null || busy) return;
                        preview.IsEnabled = false;
                        try
                        {
                            // Uses the group Id and the revision of the inbox at click time.
                            var artifact = await Task.Run(() => _workflow.GetProtectionReviewPreview(project, group.Id, inbox.Revision), stopping.Token);
                            // Also fills the inline before-and-after comparison, which stays after
                            // the preview window closes.
                            original.Text = artifact.RawText; protectedText.Text = artifact.RedactedText;
                            previewTitle.Text = ProtectionReviewCategory(group.Category) + " · " + Path.GetFileName(group.SourcePath) + " · private preview on this computer";
                            status.Text = "The preview shows the currently prepared document. Saved decisions appear after preparation finishes.";
                            var previewWindow = new Window { Title = "What your AI sees · " + Path.GetFileName(group.SourcePath), Width = 1000, Height = 650, MinWidth = 620, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                            var grid = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 14 };
                            grid.Children.Add(new StackPanel { Spacing = 8, Children = { InfoText("Original extracted text · stays on this computer"), new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = artifact.RawText, Height = 430 } } });
                            grid.Children.Add(new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 8, Children = { InfoText("What your AI sees · current prepared text"), new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Text = artifact.RedactedText, Height = 430 } } });
                            previewWindow.Content = Scroll(new StackPanel { Margin = new Thickness(24), Spacing = 14, Children = { InfoText(previewTitle.Text ?? "Private local preview"), InfoText("Saved decisions appear here after preparation finishes."), grid, Button("Back to review", (_, _) => previewWindow.Close()) } });
                            // The button stays disabled until this preview dialog is closed.
                            await previewWindow.ShowDialog(window);
                        }
                        catch (OperationCanceledException) { }
                        catch
                        {
                            original.Text = ""; protectedText.Text = "";
                            status.Text = "Preview unavailable because the document or settings changed. Refresh findings after preparation finishes.";
                        }
                        finally { preview.IsEnabled = true; }
                    };
                    // Each button sends just this group's Id; the protect label counts occurrences
                    // with group separators, such as "Protect all 1,234".
                    var controls = new WrapPanel { Orientation = Orientation.Horizontal, Children = { preview, Button(group.OccurrenceCount == 1 ? "Protect this match" : $"Protect all {group.OccurrenceCount:N0}", async (_, _) => await ChangeGroups(new[] { group.Id }, ProtectionReviewDecision.ConfirmProtected)), Button("Keep identical matches visible", async (_, _) => await ChangeGroups(new[] { group.Id }, ProtectionReviewDecision.KeepVisible)), Button("Decide later", async (_, _) => await ChangeGroups(new[] { group.Id }, ProtectionReviewDecision.RemainReview)) } };
                    cards.Children.Add(Section(ProtectionReviewCategory(group.Category) + " · " + state, InfoText(group.Preview), InfoText($"{ProtectionReviewCount(group.OccurrenceCount, "occurrence", "occurrences")} in {ProtectionReviewCount(group.DocumentCount, "document", "documents")} · applies to this exact value"), InfoText(string.IsNullOrWhiteSpace(group.Reason) ? "Matched a sensitive-information rule. Check the context if you are unsure." : group.Reason), InfoText("Context: " + ProtectionContextSnippet(group.Context)), check, controls));
                }
                pagination.Children.Clear();
                // Previous and Next only move the page index and redraw from the same inbox.
                var previous = Button("Previous", (_, _) => { if (page > 0) { page--; Render(); } }); previous.IsEnabled = page > 0;
                pagination.Children.Add(previous);
                // With 45 groups, page 1 shows "Groups 21–40 of 45" and page 2 shows "Groups 41–45
                // of 45".
                pagination.Children.Add(InfoText(groups.Length == 0 ? "0 groups" : $"Groups {page * pageSize + 1:N0}–{Math.Min((page + 1) * pageSize, groups.Length):N0} of {groups.Length:N0}"));
                var next = Button("Next", (_, _) => { if ((page + 1) * pageSize < groups.Length) { page++; Render(); } }); next.IsEnabled = (page + 1) * pageSize < groups.Length;
                pagination.Children.Add(next);
                // Uses the groups array from this Render and the current page, then redraws so the
                // new ticks show.
                pagination.Children.Add(Button("Select this page", (_, _) => { foreach (var g in groups.Skip(page * pageSize).Take(pageSize)) selected.Add(g.Id); Render(); }));
                pagination.Children.Add(Button("Clear selection", (_, _) => { selected.Clear(); Render(); }));
                historyPanel.Children.Clear();
                // History comes from the inbox snapshot, so it changes only after a refresh.
                if (inbox.History.Count == 0) historyPanel.Children.Add(InfoText("Your decisions will appear here. Bulk decisions can be undone."));
                foreach (var entry in inbox.History)
                {
                    var undo = Button("Undo decision", async (_, _) =>
                    {
                        if (inbox is null) return;
                        // The revision is read when Undo is clicked, not when the button was
                        // built.
                        var revision = inbox.Revision;
                        await Apply(() => Task.Run(() => _workflow.UndoProtectionReviewAsync(project, revision, entry.Id, stopping.Token), stopping.Token), "Decision undone.");
                    });
                    // Entries the inbox marks as not undoable still appear, but with a disabled
                    // button.
                    undo.IsEnabled = entry.CanUndo;
                    // The stored UTC time is shown in local time in the short date and time
                    // format.
                    historyPanel.Children.Add(new StackPanel { Spacing = 4, Children = { InfoText($"{entry.AtUtc.ToLocalTime():g} · {entry.Description}"), undo } });
                }
            }
            // A new search or filter returns to the first page before redrawing.
            search.TextChanged += (_, _) => { page = 0; Render(); };
            filter.SelectionChanged += (_, _) => { page = 0; Render(); };
            // Bulk buttons hand over the live selection set; ChangeGroups copies it before any
            // await.
            var bulkControls = new WrapPanel { Children = { Button("Protect selected", async (_, _) => await ChangeGroups(selected, ProtectionReviewDecision.ConfirmProtected)), Button("Keep selected visible", async (_, _) => await ChangeGroups(selected, ProtectionReviewDecision.KeepVisible)), Button("Reset to needs review", async (_, _) => await ChangeGroups(selected, ProtectionReviewDecision.RemainReview)), Button("Refresh findings", async (_, _) => {
                // Refresh is skipped while a save runs, since Apply reloads the inbox itself.
                if (busy) return;
                try { await Refresh(); }
                catch (OperationCanceledException) { }
                catch { status.Text = "Findings could not be refreshed. Check project preparation and try again."; }
            }) } };
            var filterRow = new WrapPanel { Orientation = Orientation.Horizontal, Children = { new StackPanel { Spacing = 4, Children = { InfoText("Filter findings"), filter } }, new StackPanel { Spacing = 4, Children = { InfoText("Find a finding"), search } } } };
            var addPanel = new StackPanel { Spacing = 8, Children = { Label("Protect something the scanner missed"), InfoText("Enter one exact phrase. It will be hidden from AI output now and any raw duplicates will be replaced after preparation finishes."), manualText, Button("Add protection rule", async (_, _) => {
                // Surrounding whitespace is trimmed; a blank entry is refused before any save.
                var value = manualText.Text?.Trim() ?? "";
                if (value.Length == 0) { status.Text = "Enter the exact text you want protected first."; return; }
                await Apply(() => Task.Run(() => _workflow.AddProtectedTextAsync(project, value, stopping.Token), stopping.Token), "Your exact-text protection rule was saved for this project.");
                manualText.Text = "";
            }) } };
            // All review controls sit in one panel so Apply can disable them together during a
            // save.
            interaction.Children.Add(Section("Choose what your AI may see", summary, filterRow, cards, pagination, selectionStatus, bulkControls));
            interaction.Children.Add(Section("What your AI saw before and after this decision", previewTitle, new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 14, Children = { new StackPanel { Spacing = 8, Children = { InfoText("Original extracted text · stays on this computer"), original } }, new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 8, Children = { InfoText("What your AI sees · current prepared text"), protectedText } } } }));
            interaction.Children.Add(Section("Review decisions", historyPanel));
            interaction.Children.Add(Section("Add missed protection", addPanel));
            interaction.Children.Add(status);
            // The review window is created only now, after every control and handler it contains
            // exists.
            window = new Window { Title = "Review sensitive findings · " + project.Name, Width = 980, Height = 740, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Closing the review window cancels pending background work through the shared token.
            window.Closed += delegate { StopReview(); };
            window.Content = Scroll(new StackPanel { Margin = new Thickness(30), Spacing = 18, Children = { Label("Choose what your AI may see"), InfoText("Review possible private information before it reaches AI-ready output. Originals stay unchanged and all preview/review work stays on this computer."), interaction, Button("Close", (_, _) => window.Close()) } });
            // The first load runs before the window is shown; if it fails the window still opens
            // with the summary at "Loading…" and an error in the status line.
            try { await Refresh(); }
            catch (OperationCanceledException) { }
            catch { status.Text = "Findings could not be refreshed. Check project preparation and try again."; }
            // Waits until the review window closes; it is modal to this hub window.
            await window.ShowDialog(this);
            // Cancels once more after the dialog returns, so work started late in the window's
            // life is stopped too.
            StopReview();
        }
    }
}
