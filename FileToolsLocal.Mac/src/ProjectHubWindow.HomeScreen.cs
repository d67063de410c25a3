/*
 * Builds the home screen of the project hub window as Avalonia controls: a page of six project
 * slots taken from the registry, a pager, and an "At a glance" status panel that
 * RefreshHomeDashboard is called to fill. The current page lives in the shared _homePage field.
 * The list and card builders pull it back into range, and the pager buttons change it and call
 * RenderRoute to rebuild the screen. Open and favorite actions update the registry and refresh the
 * project list, then either navigate to the project route or redraw Home. A folder-picking helper
 * and a small source-choice card builder are also kept here.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow
{
    /// <summary>
    /// Builds the older layout: a fixed 280-wide action panel on the left, and a scrolling column
    /// on the right with a 3x2 card grid, pager and status text. It assigns _homeProjectCount and
    /// _homeStatus before calling RefreshHomeDashboard, so those fields refer to the controls of
    /// the screen built most recently.
    /// </summary>
    private Control BuildHomeScreenLegacy()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*"), ColumnSpacing = 16 };
        var left = new StackPanel { Spacing = 14 };

        var title = new TextBlock { Text = "LorraNor Central Brain", FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Brushes.White };
        left.Children.Add(title);

        left.Children.Add(new TextBlock
        {
            Text = "A clearer home for your projects, runs, and secure local sharing.",
            Foreground = Brush("#AEB8C2"),
            TextWrapping = TextWrapping.Wrap
        });

        _homeProjectCount = new TextBlock
        {
            Foreground = Brush("#F2EAF0"),
            FontSize = 17,
            FontWeight = FontWeight.SemiBold
        };
        left.Children.Add(_homeProjectCount);

        left.Children.Add(PrimaryButton("New Project", async (_, _) => await NavigateAsync(HubRoute.NewProject, "", addToHistory: true)));
        left.Children.Add(Button("Central Brain Settings", async (_, _) => await NavigateAsync(HubRoute.Settings, "", addToHistory: true)));
        // Navigation is skipped when _currentProject is still null after OpenProjectFileAsync
        // returns, so the window stays on Home.
        left.Children.Add(Button("Open Existing Project", async (_, _) =>
        {
            await OpenProjectFileAsync();
            if (_currentProject is not null)
            {
                await NavigateAsync(HubRoute.Project, "overview", addToHistory: true);
            }
        }));
        left.Children.Add(Button("Sharing", (_, _) =>
        {
            // The lambda is read whenever the sharing window calls it, not when the window is
            // opened. It hands over the current project only while the hub is on the Project
            // route, and null otherwise.
            new LanSharingWindow(_lanSharing, _registry, () => _route == HubRoute.Project ? _currentProject : null).Show(this);
        }));
        // Opens the folder held by the sharing store through OpenPath.
        left.Children.Add(Button("Open LAN Security Audit", (_, _) => OpenPath(_lanSharing.Store.Folder)));

        grid.Children.Add(new Border
        {
            Background = Brush("#14171C"),
            BorderBrush = Brush("#27303A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Child = left
        });

        var right = new StackPanel { Spacing = 14 };
        right.Children.Add(new TextBlock
        {
            Text = "Project Quick Access",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        });

        right.Children.Add(new TextBlock
        {
            Text = "Favorites are always shown first. Six slots appear per page; unused slots stay empty.",
            Foreground = Brush("#AEB8C2"),
            TextWrapping = TextWrapping.Wrap
        });

        right.Children.Add(BuildProjectCardGrid());
        right.Children.Add(BuildHomePager());

        _homeStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") };
        right.Children.Add(Section("At a glance", _homeStatus));

        var scroll = new ScrollViewer
        {
            Content = right,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // Only the scroller is placed in column 1; the bordered action panel stays in the default
        // column 0.
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);

        RefreshHomeDashboard();
        return grid;
    }

    /// <summary>
    /// Builds the current layout: a flexible, scrolling project list on the left and a fixed
    /// 290-wide overview panel on the right. As in the older layout, the two home fields are
    /// replaced before RefreshHomeDashboard runs.
    /// </summary>
    private Control BuildHomeScreen()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,290"), ColumnSpacing = 20 };
        var left = new StackPanel { Spacing = 12 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        var titleBlock = new StackPanel { Spacing = 4 };
        titleBlock.Children.Add(new TextBlock
        {
            Text = "Home",
            FontSize = 25,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        titleBlock.Children.Add(new TextBlock { Text = "Your projects, without the clutter.", Foreground = Brush("#AEB8C2"), TextWrapping = TextWrapping.Wrap });
        header.Children.Add(titleBlock);
        var newProjectButton = PrimaryButton("New Project", async (_, _) => await NavigateAsync(HubRoute.NewProject, "", addToHistory: true));
        Grid.SetColumn(newProjectButton, 1);
        header.Children.Add(newProjectButton);
        left.Children.Add(header);

        // When _backgroundHost is null, the comparison with true is false, so the notice is left
        // out.
        if (_backgroundHost?.Preferences.KeepRunningWhenClosed == true)
        {
            var runningNotice = InfoText(
                "Closing this window keeps schedules, indexing, and live inventories running. Use the tray or menu-bar icon to reopen it, or Quit to stop.");
            runningNotice.FontSize = 12;
            runningNotice.Opacity = 0.75;
            left.Children.Add(runningNotice);
        }

        _homeProjectCount = new TextBlock
        {
            Foreground = Brush("#F2EAF0"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Text = "Projects"
        };
        left.Children.Add(_homeProjectCount);
        // The list is added before the pager because BuildProjectList may correct _homePage. Built
        // in this order, the pager label and button states use the corrected page.
        left.Children.Add(BuildProjectList());
        left.Children.Add(BuildHomePager());

        grid.Children.Add(new ScrollViewer
        {
            Content = left,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        });

        _homeStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D7DEE6") };
        var rightInner = new StackPanel { Spacing = 14 };
        rightInner.Children.Add(new TextBlock
        {
            Text = "Overview",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        });
        rightInner.Children.Add(new TextBlock
        {
            Text = "The few things worth seeing before opening a project.",
            Foreground = Brush("#AEB8C2"),
            TextWrapping = TextWrapping.Wrap
        });
        rightInner.Children.Add(Section("At a glance", _homeStatus));
        rightInner.Children.Add(Section("Tip", InfoText("Open a project to run work, connect AI tools, review assets, and configure its schedule.")));

        var right = new Border
        {
            Background = Brush("#14171C"),
            BorderBrush = Brush("#27303A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Child = rightInner
        };

        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        RefreshHomeDashboard();
        return grid;
    }

    /// <summary>
    /// Shows one page of at most six projects from ListProjectsForHome, six per page. If the stored
    /// page starts past the end, it is moved to the last page that has items. Example: 13 projects
    /// on page 5 gives start 30 ≥ 13, so _homePage = (13 - 1) / 6 = 2 and start = 12, which shows
    /// the 13th project and five empty rows. With no projects, integer division gives (-1) / 6 = 0,
    /// so page 0 is used.
    /// </summary>
    private Control BuildProjectList()
    {
        var stack = new StackPanel { Spacing = 10 };
        var projects = _registry.ListProjectsForHome();
        var start = _homePage * 6;
        if (start >= projects.Count && _homePage > 0)
        {
            _homePage = Math.Max(0, (projects.Count - 1) / 6);
            start = _homePage * 6;
        }
        // Six rows are always added, with empty placeholders filling the gaps, so every page has
        // the same height.
        for (var index = 0; index < 6; index++)
        {
            var item = start + index < projects.Count ? projects[start + index] : null;
            stack.Children.Add(item is null ? BuildEmptyProjectRow() : BuildProjectRow(item));
        }
        return stack;
    }

    /// <summary>
    /// The item is captured by both button handlers. The favorite label and colours come from
    /// item.IsFavorite at build time, so the row only shows a change once the screen is rebuilt.
    /// </summary>
    private Control BuildProjectRow(ProjectRegistryItem item)
    {
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        // A single trimmed line with an ellipsis keeps long paths from changing the row height.
        text.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.SourceFolder) ? "No source folder saved" : item.SourceFolder,
            FontSize = 12,
            Foreground = Brush("#AEB8C2"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(PrimaryButton("Open", async (_, _) => await OpenHomeProjectAsync(item)));
        // ToggleFavorite flips the flag as it was when this row was built.
        actions.Children.Add(Button(item.IsFavorite ? "Favorite" : "Add Favorite", (_, _) => ToggleFavorite(item)));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(text);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new Border
        {
            Background = Brush(item.IsFavorite ? "#221826" : "#14171C"),
            BorderBrush = Brush(item.IsFavorite ? "#D34E92" : "#27303A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            MinHeight = 76,
            Child = grid
        };
    }

    /// <summary>
    /// Uses the same MinHeight of 76 as a real row, so empty and filled slots line up.
    /// </summary>
    private static Control BuildEmptyProjectRow() => new Border
    {
        Background = Brush("#111419"),
        BorderBrush = Brush("#242B33"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12),
        MinHeight = 76,
        Child = new TextBlock { Text = "Empty project slot", Foreground = Brush("#65717D"), VerticalAlignment = VerticalAlignment.Center }
    };

    /// <summary>
    /// Card version of BuildProjectList. It uses the same six-per-page slice and the same page
    /// correction, and lays the slots out three across. Example: slot index 4 goes to column 4 % 3
    /// = 1, row 4 / 3 = 1.
    /// </summary>
    private Control BuildProjectCardGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 10
        };

        var projects = _registry.ListProjectsForHome();
        var start = _homePage * 6;
        // This writes _homePage back just as the list builder does. The pager is added after this
        // grid, so it reads the corrected value.
        if (start >= projects.Count && _homePage > 0)
        {
            _homePage = Math.Max(0, (projects.Count - 1) / 6);
            start = _homePage * 6;
        }
        for (var index = 0; index < 6; index++)
        {
            var item = start + index < projects.Count ? projects[start + index] : null;
            var card = item is null ? BuildEmptyProjectCard() : BuildProjectCard(item);
            Grid.SetColumn(card, index % 3);
            Grid.SetRow(card, index / 3);
            grid.Children.Add(card);
        }

        return grid;
    }

    private Control BuildProjectCard(ProjectRegistryItem item)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.SourceFolder) ? "No source folder saved" : item.SourceFolder,
            FontSize = 11,
            Foreground = Brush("#AEB8C2"),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 38
        });
        // Opening and toggling go through the same helpers as the list rows, so both layouts
        // behave alike.
        stack.Children.Add(Row(
            PrimaryButton("Open", async (_, _) => await OpenHomeProjectAsync(item)),
            Button(item.IsFavorite ? "★ Favorite" : "☆ Favorite", (_, _) => ToggleFavorite(item))));

        return new Border
        {
            Background = Brush(item.IsFavorite ? "#221826" : "#14171C"),
            BorderBrush = Brush(item.IsFavorite ? "#D34E92" : "#27303A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            MinHeight = 155,
            Child = stack
        };
    }

    /// <summary>
    /// MinHeight 155 matches the filled cards, so the 3x2 grid keeps even rows.
    /// </summary>
    private static Control BuildEmptyProjectCard() => new Border
    {
        Background = Brush("#111419"),
        BorderBrush = Brush("#242B33"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12),
        MinHeight = 155,
        Child = new TextBlock { Text = "Empty project slot", Foreground = Brush("#65717D"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }
    };

    /// <summary>
    /// Builds the Previous / label / Next strip. The page count is ceil(count / 6), with a floor of
    /// 1: 13 projects give ceil(2.17) = 3 pages, and 0 projects still show "Page 1 of 1". The count
    /// is captured when the pager is built, and each handler checks the bounds again before
    /// changing _homePage and calling RenderRoute to rebuild the screen.
    /// </summary>
    private Control BuildHomePager()
    {
        var pages = Math.Max(1, (int)Math.Ceiling(_registry.ListProjectsForHome().Count / 6d));
        var label = new TextBlock { Text = $"Page {_homePage + 1} of {pages}", Foreground = Brush("#AEB8C2"), VerticalAlignment = VerticalAlignment.Center };
        var previous = Button("Previous", (_, _) => { if (_homePage > 0) { _homePage--; RenderRoute(); } });
        previous.IsEnabled = _homePage > 0;
        var next = Button("Next", (_, _) => { if (_homePage + 1 < pages) { _homePage++; RenderRoute(); } });
        next.IsEnabled = _homePage + 1 < pages;
        return Row(previous, label, next);
    }

    /// <summary>
    /// Shared open path for Home and for background callers. While a run is busy it only shows a
    /// notice and returns. Otherwise it marks the project as opened, refreshes and selects it, and
    /// navigates to its overview only if selection set _currentProject.
    /// </summary>
    private async Task OpenHomeProjectAsync(ProjectRegistryItem item)
    {
        if (_isBusy)
        {
            await ShowNoticeAsync("Project work is still running", "You can stay on Home or use Share Brain while the current run finishes. Wait for it to finish, or cancel it, before opening another project.");
            return;
        }

        // The registry is updated before RefreshProjectList so the refreshed list includes this
        // open.
        _registry.MarkProjectOpened(item.ProjectId);
        RefreshProjectList();
        SelectProject(item.ProjectId);
        if (_currentProject is not null)
        {
            await NavigateAsync(HubRoute.Project, "overview", addToHistory: true);
        }
    }

    /// <summary>
    /// Goes through the same busy check and navigation as a click on Home.
    /// </summary>
    internal Task OpenProjectFromBackgroundAsync(ProjectRegistryItem item)=>
        OpenHomeProjectAsync(item);

    /// <summary>
    /// Writes the inverse of the flag on the captured item and refreshes the project list. It
    /// redraws only when Home is showing, because the rows and cards hold build-time favorite
    /// state.
    /// </summary>
    private void ToggleFavorite(ProjectRegistryItem item)
    {
        _registry.SetProjectFavorite(item.ProjectId, !item.IsFavorite);
        RefreshProjectList();
        if (_route == HubRoute.Home)
        {
            RenderRoute();
        }
    }

    /// <summary>
    /// Points the current project's source at a locally synced folder. The picker writes into
    /// _sourceFolderText, and the project is saved from the UI only when the trimmed new text is
    /// non-empty and differs from the earlier text, ignoring case.
    /// </summary>
    private async Task ChooseSyncedFolderAsync(string serviceName)
    {
        if (_currentProject is null)
        {
            AppendLog("Create or open a project first.");
            return;
        }

        // The earlier value is captured before picking, so an unchanged choice can be detected
        // afterwards.
        var previousFolder = _sourceFolderText.Text ?? "";
        await PickFolderIntoAsync(_sourceFolderText, $"Choose your {serviceName} folder", false);
        var selectedFolder = _sourceFolderText.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(selectedFolder) || string.Equals(previousFolder, selectedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // When saving fails, it returns before the log line and the notice, so neither is shown.
        if (!SaveCurrentProjectFromUi())
        {
            return;
        }

        AppendLog($"Using the selected {serviceName} folder as this project's source. It stays on your computer and needs no API sign-in.");
        await ShowNoticeAsync("Folder ready", $"Central Brain will read files from the {serviceName} folder already synced to this computer. No Google or Microsoft app registration, API key, tenant ID, or approval is needed.");
    }

    /// <summary>
    /// Builds a bordered card with a title, a description and one button that runs the handler
    /// passed in.
    /// </summary>
    private Border BuildEasySourceChoice(string title, string description, string actionText, EventHandler<RoutedEventArgs> action)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
        stack.Children.Add(InfoText(description));
        stack.Children.Add(Button(actionText, action));

        return new Border
        {
            Background = Brush("#11151B"),
            BorderBrush = Brush("#2D3742"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = stack
        };
    }
}
