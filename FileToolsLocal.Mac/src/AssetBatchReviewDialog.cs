/*
 * Shows a window that lists each asset candidate with its status and a per-file action picker, and
 * hands the user's choices back through a task. A TaskCompletionSource links the window to the
 * caller: Apply resolves it with decisions and any folder watches, while Cancel or closing the
 * window resolves it with null. Because every path uses TrySetResult, only the first outcome
 * counts. One storage-mode picker applies to every decision and watch. Action labels are mapped
 * back to ProjectAssetAction by their text, so the labels and that mapping must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;
using static FileToolsLocal.Mac.QuickAddUi;

namespace FileToolsLocal.Mac;

/// <summary>
/// Watches stays empty unless the selection was a folder watch.
/// </summary>
public sealed class AssetBatchReviewDecision
{
    public List<ProjectAssetDecision> Decisions { get; init; } = new();
    public List<ProjectAssetWatch> Watches { get; init; } = new();
}

public static class AssetBatchReviewDialog
{
    /// <summary>
    /// The kind chooses the info text and whether selectedPaths become watches; for other kinds
    /// selectedPaths is not read.
    /// </summary>
    public static Task<AssetBatchReviewDecision?> ShowAsync(FenviTiaProject project,
        List<ProjectAssetCandidate> candidates, ProjectAssetSelectionKind kind,
        List<string> selectedPaths, Window? owner = null)
    {
        var completion = new TaskCompletionSource<AssetBatchReviewDecision?>();
        var window = new Window
        {
            Title = "Add assets to " + project.Name,
            Width = 820, Height = 620, MinWidth = 600, MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = QuickAddUi.Brush("#0E1013")
        };
        var root = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        root.Children.Add(new TextBlock
        {
            Text = candidates.Count + " selected file(s) · " + project.Name, FontSize = 20,
            Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(InfoText(kind == ProjectAssetSelectionKind.FolderWatch
            ? "Watch this folder for future additions. Removed assets stay excluded until you add them again."
            : "Only the listed files will be added. Their parent folders will not be watched."));
        // Index 0 maps to ManagedCopy and index 1 to TrackedOriginal, read only when Apply is
        // pressed.
        var modeBox = new ComboBox
        {
            ItemsSource = new[] { "Copy into project (recommended)", "Track changes to original files" },
            SelectedIndex = 0
        };
        root.Children.Add(modeBox);
        root.Children.Add(InfoText("Originals stay intact. Replace updates the existing project asset; Remove removes the existing project asset. Undo is available after changes."));

        // Each candidate is paired with its picker so Apply can read the current selection rather
        // than the initial one.
        var rows = new List<(ProjectAssetCandidate Candidate, ComboBox Action)>();
        foreach (var candidate in candidates)
        {
            // A candidate's error text replaces its conflict status.
            var status = candidate.Error ?? candidate.Conflict switch
            {
                ProjectAssetConflict.IdenticalContent => "Identical content already in project",
                ProjectAssetConflict.SameNameDifferentContent => "Same name, different content",
                ProjectAssetConflict.SourceAlreadyPresent => "Source already in project",
                _ => "New asset"
            };
            // New files default to "Add". Files matching an existing asset default to "Don't add"
            // at index 0, which the bulk buttons below rely on.
            var normalActions = candidate.ExistingAssetId == null
                ? new[] { "Add", "Don't add" }
                : new[] { "Don't add", "Replace project version", "Remove from project", "Add as separate asset" };
            // An errored row is disabled at index 1. That shows "Don't add" for a new file, or
            // "Replace project version" for a match, but Apply turns every errored row into Skip
            // either way.
            var action = new ComboBox
            {
                ItemsSource = normalActions,
                SelectedIndex = candidate.Error != null ? 1 : 0,
                MinWidth = 200,
                IsEnabled = candidate.Error == null
            };
            // A source already in the project loses "Add as separate asset" but keeps the same
            // first two entries, so index 0 and 1 still mean skip and replace.
            if (candidate.Conflict == ProjectAssetConflict.SourceAlreadyPresent)
                action.ItemsSource = new[] { "Don't add", "Replace project version", "Remove from project" };
            rows.Add((candidate, action));
            root.Children.Add(Section(Path.GetFileName(candidate.SourcePath),
                [InfoText(candidate.SourcePath), InfoText(status), action]));
        }
        // Skip sets index 0 on every matched row, errored ones included. Replace sets index 1 only
        // on matched rows without an error.
        root.Children.Add(Row(QuickAddUi.Button("Skip All Conflicts", (_, _) =>
        {
            foreach (var row in rows.Where(r => r.Candidate.ExistingAssetId != null))
                row.Action.SelectedIndex = 0;
        }), QuickAddUi.Button("Replace All Conflicts", (_, _) =>
        {
            foreach (var row in rows.Where(r =>
                r.Candidate.ExistingAssetId != null && r.Candidate.Error == null))
                row.Action.SelectedIndex = 1;
        })));
        root.Children.Add(Row(QuickAddUi.Button("Cancel", (_, _) =>
        {
            completion.TrySetResult(null);
            window.Close();
        }), QuickAddUi.Button("Apply Changes", (_, _) =>
        {
            // Labels map to actions: "Add" and "Add as separate asset" both become Add, and
            // anything else, including "Don't add", becomes Skip.
            var decisions = rows.Select(row => new ProjectAssetDecision
            {
                SourcePath = row.Candidate.SourcePath,
                ExistingAssetId = row.Candidate.ExistingAssetId,
                ExpectedContentHash = row.Candidate.ContentHash,
                ExpectedRevisionId = row.Candidate.ExpectedRevisionId,
                WatchRoot = row.Candidate.WatchRoot,
                StorageMode = modeBox.SelectedIndex == 1 ? ProjectAssetStorageMode.TrackedOriginal : ProjectAssetStorageMode.ManagedCopy,
                Action = row.Candidate.Error != null
                    ? ProjectAssetAction.Skip
                    : (row.Action.SelectedItem as string) switch
                    {
                        "Add" or "Add as separate asset" => ProjectAssetAction.Add,
                        "Replace project version" => ProjectAssetAction.Replace,
                        "Remove from project" => ProjectAssetAction.Remove,
                        _ => ProjectAssetAction.Skip
                    }
            }).ToList();
            // Separate asset means ignore the existing match for this import.
            foreach (var decision in decisions.Where(p => p.Action == ProjectAssetAction.Add))
                decision.ExistingAssetId = null;
            // Folder watches get one entry per selected path, using the same storage mode as the
            // decisions.
            var watches = kind == ProjectAssetSelectionKind.FolderWatch
                ? selectedPaths.Select(path => new ProjectAssetWatch
                {
                    SourcePath = path,
                    StorageMode = modeBox.SelectedIndex == 1 ? ProjectAssetStorageMode.TrackedOriginal : ProjectAssetStorageMode.ManagedCopy
                }).ToList()
                : new List<ProjectAssetWatch>();
            completion.TrySetResult(new AssetBatchReviewDecision { Decisions = decisions, Watches = watches });
            window.Close();
        })));
        window.Content = Scroll(root);
        // Closing after Apply or Cancel also calls TrySetResult, but it has no effect because the
        // task is already resolved. Closing by other means yields null.
        window.Closed += (_, _) => completion.TrySetResult(null);
        ShowWindow(window, owner);
        return completion.Task;
    }
}
