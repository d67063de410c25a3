/*
 * Builds the window's left navigation rail and moves between hub screens, keeping a back stack of
 * route and panel pairs. NavigateAsync and GoBackAsync both ask CanLeaveCurrentScreenAsync first,
 * then update _route and _projectPanel and call RenderRoute, which rebuilds the main content and
 * then the rail from that state. Leaving the project route goes through ExitActiveProject, which
 * detaches the project detail host and removes project entries from the history. The Bound helpers
 * create extra editors that mirror a canonical project control through bindings, so both stay in
 * step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using FileToolsLocal.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Window
{
    /// <summary>
    /// The rail is rebuilt from scratch on every RenderRoute, so selection highlighting and the
    /// Back button state are read from _route, _projectPanel and the history at build time rather
    /// than updated in place.
    /// </summary>
    private Control BuildNavigationRail()
    {
        var panel = new StackPanel { Spacing = 7 };

        panel.Children.Add(BuildHomeLogoButton());

        _backButton = Button("Back", async (_, _) => await GoBackAsync());
        _backButton.MinWidth = 0;
        // Back is hidden on Home and disabled when the history is empty, so it only appears usable
        // when GoBackAsync has an entry to pop.
        _backButton.IsVisible = _route != HubRoute.Home;
        _backButton.IsEnabled = _navigationHistory.Count > 0;
        ToolTip.SetTip(_backButton, "Return to the previous screen");
        panel.Children.Add(_backButton);

        panel.Children.Add(RailCaption("Workspace"));
        // Home goes through NavigateAsync like the other destinations, so it pushes the current
        // location and asks for leave confirmation.
        panel.Children.Add(RailButton("Home", async (_, _) => await NavigateHomeAsync(), _route == HubRoute.Home));
        panel.Children.Add(RailButton("New Project", async (_, _) => await NavigateAsync(HubRoute.NewProject), _route == HubRoute.NewProject));
        panel.Children.Add(RailButton("Import Chats", async (_, _) => await NavigateAsync(HubRoute.ImportChats), _route == HubRoute.ImportChats));
        panel.Children.Add(RailButton("Devices & Jobs", async (_, _) => await NavigateAsync(HubRoute.DevicesAndJobs), _route == HubRoute.DevicesAndJobs));
        panel.Children.Add(RailButton("Central Brain Settings", async (_, _) => await NavigateAsync(HubRoute.Settings), _route == HubRoute.Settings));
        panel.Children.Add(RailButton("Share Brain", async (_, _) => await NavigateAsync(HubRoute.ShareBrain), _route == HubRoute.ShareBrain));
        // This entry does not change the route; it hands off to the portable project flow,
        // starting with import.
        panel.Children.Add(RailButton("Open Project Copy", async (_, _) => await OpenPortableProjectAsync(startWithImport: true)));
        // Companion entries are added only on macOS and open separate windows owned by this one
        // instead of switching routes.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            panel.Children.Add(RailCaption("Companion"));
            panel.Children.Add(RailButton("Pair Companion", (_, _) => new CompanionPairingWindow(_lanSharing).Show(this)));
            // The callback is evaluated by the inbox when it runs, so it yields the project only
            // while the route is Project at that moment, and null otherwise.
            panel.Children.Add(RailButton("Companion Inbox", (_, _) => new CompanionInboxWindow(_lanSharing, () => _route == HubRoute.Project ? _currentProject : null).Show(this)));
        }

        // The project section needs both a loaded project and the Project route; a project left
        // loaded behind another route shows no project entries.
        if (_currentProject is not null && _route == HubRoute.Project)
        {
            panel.Children.Add(RailCaption("Current project"));
            panel.Children.Add(new TextBlock
            {
                Text = _currentProject.Name,
                Foreground = Brush("#F2EAF0"),
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0, 8, 4)
            });
            // All project entries share the Project route and differ only by panel key, so
            // switching panels is a real navigation with its own history entry.
            panel.Children.Add(RailButton("Project Overview", async (_, _) => await NavigateAsync(HubRoute.Project, "overview"), IsProjectPanel("overview")));
            panel.Children.Add(PortableSourceAction(RailButton("Run Project", async (_, _) => await NavigateAsync(HubRoute.Project, "run"), IsProjectPanel("run"))));
            panel.Children.Add(RailButton("Files & Assets", async (_, _) => await NavigateAsync(HubRoute.Project, "files"), IsProjectPanel("files")));
            panel.Children.Add(RailButton("Project Health", async (_, _) => await NavigateAsync(HubRoute.Project, "health"), IsProjectPanel("health")));
            panel.Children.Add(PortableSourceAction(RailButton("Edit Project", async (_, _) => await NavigateAsync(HubRoute.Project, "edit"), IsProjectPanel("edit"))));
            panel.Children.Add(RailButton("Project Settings", async (_, _) => await NavigateAsync(HubRoute.Project, "settings"), IsProjectPanel("settings")));
            panel.Children.Add(RailButton("Agent Connections", async (_, _) => await NavigateAsync(HubRoute.Project, "connections"), IsProjectPanel("connections")));
            panel.Children.Add(RailButton("Memory", async (_, _) => await NavigateAsync(HubRoute.Project, "memory"), IsProjectPanel("memory")));
            panel.Children.Add(RailButton("Activity & Log", async (_, _) => await NavigateAsync(HubRoute.Project, "log"), IsProjectPanel("log")));
            panel.Children.Add(RailButton("Share & Sync", async (_, _) => await OpenPortableProjectAsync(startWithImport: false)));
        }

        var bottom = new StackPanel
        {
            Spacing = 7,
            Margin = new Thickness(0, 8, 0, 0)
        };

        bottom.Children.Add(RailCaption("Quick help"));
        bottom.Children.Add(RailButton("User Guide", (_, _) => OpenBundledDocument("LorraNor-Central-Brain-User-Guide.docx")));
        bottom.Children.Add(RailButton("About Central Brain", async (_, _) => await ShowAboutThisBuildAsync()));
        bottom.Children.Add(RailButton("Export Support Log", (_, _) => ExportSupportLog()));

        // The scrollable top row takes the remaining height while the help block is sized to its
        // content, keeping it pinned at the bottom of the rail.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        grid.Children.Add(new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });

        Grid.SetRow(bottom, 1);
        grid.Children.Add(bottom);

        return new Border
        {
            Background = Brush("#13161B"),
            BorderBrush = Brush("#2A323D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = grid
        };
    }

    private static TextBlock RailCaption(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Brush("#778392"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 16, 8, 2)
        };
    }

    /// <summary>
    /// Selected entries get the pink fill and border, others the neutral colors; stretching with
    /// left-aligned content gives every rail entry the same width.
    /// </summary>
    private Button RailButton(string text, EventHandler<RoutedEventArgs> handler, bool isSelected = false)
    {
        var button = StyledButton(
            text,
            handler,
            isSelected ? "#5A1D45" : "#1B222B",
            "#F2F5F8",
            isSelected ? "#D34E92" : "#354250");

        button.MinWidth = 0;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(12, 8);

        return button;
    }

    /// <summary>
    /// Matches only on the Project route, with an ordinal, case-sensitive comparison, so "Overview"
    /// would not select the "overview" entry.
    /// </summary>
    private bool IsProjectPanel(string panel)
    {
        return _route == HubRoute.Project &&
               string.Equals(_projectPanel, panel, StringComparison.Ordinal);
    }

    /// <summary>
    /// The sharing window gets a callback rather than a project, so it sees the current project
    /// only while the Project route is active.
    /// </summary>
    private void OpenSharing()
    {
        var window = new LanSharingWindow(_lanSharing, _registry, () => _route == HubRoute.Project ? _currentProject : null);
        window.Show(this);
    }

    /// <summary>
    /// Falls back to a text label when LoadLogo returns null, and wraps the button in a bordered
    /// container that carries the glow.
    /// </summary>
    private Control BuildHomeLogoButton()
    {
        Control mark;
        var logo = LoadLogo("NewLogo.png");

        if (logo is not null)
        {
            mark = new Image
            {
                Source = logo,
                Width = 164,
                Height = 54,
                Stretch = Avalonia.Media.Stretch.Uniform
            };
        }
        else
        {
            mark = new TextBlock
            {
                Text = "LorraNor Central Brain",
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Avalonia.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var button = new Button
        {
            Content = mark,
            Background = Brush("#202631"),
            BorderBrush = Brush("#F04BA4"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        ToolTip.SetTip(button, "Go to Home");
        // The logo click is the same Home navigation as the rail entry, including confirmation and
        // history push.
        button.Click += async (_, _) => await NavigateHomeAsync();

        // A soft static glow. Keeping this at pink opacity 160 preserves the
        // existing 160/255 glow behavior without modifying the image itself.
        return new Border
        {
            Background = Brush("#1B1320"),
            BorderBrush = Brush("#8E2B66"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(5),
            BoxShadow = new Avalonia.Media.BoxShadows(new Avalonia.Media.BoxShadow
            {
                Color = Avalonia.Media.Color.Parse("#A0D62E87"),
                Blur = 22,
                Spread = 3,
                OffsetX = 0,
                OffsetY = 0
            }),
            Child = button
        };
    }

    private async Task NavigateHomeAsync()
    {
        await NavigateAsync(HubRoute.Home);
    }

    /// <summary>
    /// Pops the most recent location without pushing the current one, so going back cannot be
    /// undone with a forward step.
    /// </summary>
    private async Task GoBackAsync()
    {
        try
        {
            // The empty check comes before the confirmation so no leave dialog appears when there
            // is nowhere to go back to.
            if (_navigationHistory.Count == 0) return;
            if (!await CanLeaveCurrentScreenAsync()) return;

            // Popping only after confirmation means a cancelled dialog leaves the stack intact.
            var previous = _navigationHistory.Pop();
            // Leaving the project also filters project entries out of the history, so a chain of
            // project panels is skipped once Back lands outside the project.
            if (previous.Route != HubRoute.Project) ExitActiveProject();
            _route = previous.Route;
            _projectPanel = previous.Panel;
            RenderRoute();
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Back navigation failed.", ex);

            // Fail closed to a fresh Home screen instead of leaving the user on
            // a blank or half-rendered UserControl.
            _navigationHistory.Clear();
            // Recovery clears the whole history and the project state so the rebuilt rail shows a
            // disabled Back button and no project section.
            ExitActiveProject();
            _route = HubRoute.Home;
            _projectPanel = "overview";

            // A second failure while rendering or showing the notice is logged here instead of
            // escaping the async event handler.
            try
            {
                RenderRoute();
                await ShowNoticeAsync(
                    "Could not return to the prior screen",
                    "Central Brain returned to Home safely. Export a Support Log and include it with this error:\n\n" + ex.Message);
            }
            catch (Exception recoveryEx)
            {
                AppSupportLog.Error("Back-navigation recovery failed.", recoveryEx);
            }
        }
    }

    private async Task NavigateAsync(
        HubRoute destination,
        string panel = "",
        bool addToHistory = true)
    {
        // Only an exact route and panel match is a no-op; on Project, going from "run" to "files"
        // still confirms, pushes and re-renders.
        if (_route == destination &&
            string.Equals(_projectPanel, panel, StringComparison.Ordinal))
        {
            return;
        }

        // A refused leave returns before any state changes, so history and route stay as they
        // were.
        if (!await CanLeaveCurrentScreenAsync()) return;

        // Callers passing false move to the destination without leaving a Back entry for the
        // current location.
        if (addToHistory)
        {
            _navigationHistory.Push(new HubLocation
            {
                Route = _route,
                Panel = _projectPanel
            });
        }

        // This runs after the push, so the entry just pushed is filtered out when it was a project
        // one; for example, going from Project/run to Settings with history [Home] pushes to
        // [Home, Project/run], then filters back to [Home], so Back from Settings returns Home.
        if (destination != HubRoute.Project) ExitActiveProject();

        _route = destination;
        _projectPanel = panel;
        RenderRoute();
    }

    /// <summary>
    /// Used by every path that leaves the Project route, so the project list, detail host and
    /// history are all cleared of project state together.
    /// </summary>
    private void ExitActiveProject()
    {
        _projectList.SelectedItem = null;

        // A worker can still be running after the project screen is left. In
        // that case navigation must continue, but the worker owns the controls
        // until Finally runs; clearing them here would orphan _currentProject.
        if (!_isBusy) ClearCurrentProjectUi();
        else ResetNavigationDirtyState();
        ReleaseProjectDetailHost();

        // A stack enumerates top first; Reverse turns that into bottom-first, so pushing the items
        // back restores the original order, e.g. top-to-bottom [Settings, Project/files, Home]
        // becomes [Settings, Home] with Settings still on top.
        var nonProjectHistory = _navigationHistory
            .Where(item => item.Route != HubRoute.Project)
            .Reverse()
            .ToArray();

        _navigationHistory.Clear();
        foreach (var item in nonProjectHistory) _navigationHistory.Push(item);
    }

    /// <summary>
    /// Clearing the content and asking the presenter to update its child detaches the project
    /// editors from the visual tree now rather than on a later layout pass; nulling the field makes
    /// repeat calls no-ops.
    /// </summary>
    private void ReleaseProjectDetailHost()
    {
        var host = _projectDetailHost;
        if (host is not null)
        {
            host.Content = null;
            host.Presenter?.UpdateChild();
        }

        _projectDetailHost = null;
    }

    /// <summary>
    /// The copy is two-way bound to the canonical IsChecked and one-way to IsEnabled, and a click
    /// marks the canonical control dirty, so edits on either checkbox count as unsaved changes.
    /// </summary>
    private CheckBox BoundProjectCheckEditor(CheckBox canonical)
    {
        var editor = new CheckBox { Content = canonical.Content, Foreground = canonical.Foreground };
        editor.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding("IsChecked") { Source = canonical, Mode = Avalonia.Data.BindingMode.TwoWay });
        editor.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = canonical });
        editor.Click += (_, _) => MarkProjectUiDirty(canonical);
        return editor;
    }

    /// <summary>
    /// Shares the canonical ItemsSource and two-way binds SelectedItem, so picking an item here
    /// changes the canonical selection directly.
    /// </summary>
    private ComboBox BoundProjectChoiceEditor(ComboBox canonical)
    {
        var editor = new ComboBox
        {
            ItemsSource = canonical.ItemsSource,
            MinHeight = canonical.MinHeight,
            MinWidth = canonical.MinWidth
        };
        editor.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedItem") { Source = canonical, Mode = Avalonia.Data.BindingMode.TwoWay });
        editor.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = canonical });
        return editor;
    }

    /// <summary>
    /// Two-way Text binding pushes each edit into the canonical box; IsEnabled follows the
    /// canonical one so both lock together.
    /// </summary>
    private TextBox BoundProjectTextEditor(TextBox canonical)
    {
        var editor = new TextBox
        {
            MinHeight = canonical.MinHeight,
            MinWidth = canonical.MinWidth,
            PlaceholderText = canonical.PlaceholderText
        };
        editor.Bind(Avalonia.Controls.TextBox.TextProperty, new Avalonia.Data.Binding("Text") { Source = canonical, Mode = Avalonia.Data.BindingMode.TwoWay });
        editor.Bind(InputElement.IsEnabledProperty, new Avalonia.Data.Binding("IsEnabled") { Source = canonical });
        return editor;
    }

    /// <summary>
    /// One-way mirror of the canonical status text; it has no editing path back.
    /// </summary>
    private TextBlock BoundProjectStatus(TextBlock canonical)
    {
        var status = new TextBlock { TextWrapping = canonical.TextWrapping, Foreground = canonical.Foreground };
        status.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Text") { Source = canonical });
        return status;
    }

    /// <summary>
    /// An active chat import blocks leaving outright with a status message; other non-project
    /// routes can always be left, and the Project route asks only when busy or dirty.
    /// </summary>
    private async Task<bool> CanLeaveCurrentScreenAsync()
    {
        if (_route == HubRoute.ImportChats && _chatImportWorking)
        {
            SetStatus("Finish or cancel the import review before leaving. If an import has started, wait for it to finish.");
            return false;
        }

        if (_route != HubRoute.Project || (!_isBusy && !_projectUiDirty)) return true;

        // The message depends on the two flags; for example, busy with no unsaved edits picks the
        // middle text about the run continuing in the background.
        var message = _isBusy && _projectUiDirty
            ? "A project run is active and there are unsaved project changes. The run will continue in the background, but unsaved changes will be lost."
            : _isBusy
                ? "A project run is active. It will continue in the background if you leave this screen."
                : "You have unsaved project changes. Leaving this screen will discard the unsaved UI edits.";

        return await ConfirmProceedAsync("Leave this screen?", message, "Leave Screen");
    }

    /// <summary>
    /// Does nothing until the content host exists; after building the route's screen it rebuilds
    /// the rail so the highlight and Back state match the new route.
    /// </summary>
    private void RenderRoute()
    {
        if (_navigationHost is null) return;

        // The project detail editors are real project-window controls. Release them
        // before rendering another route so a route change cannot rely on Avalonia
        // disposing and rebuilding the project screen at the same instant.
        ReleaseProjectDetailHost();
        if (_projectDetailHost is not null) _projectDetailHost.Content = null;

        // The old screen is detached before the new one is built, so no control is attached to
        // both screens at once.
        _navigationHost.Content = null;

        // Home and any route not listed fall through to the home screen.
        Control content = _route switch
        {
            HubRoute.NewProject => BuildNewProjectScreen(),
            HubRoute.ImportChats => BuildChatImportScreen(),
            HubRoute.Project => BuildProjectScreen(),
            HubRoute.Settings => BuildGlobalSettingsScreen(),
            HubRoute.DevicesAndJobs => BuildDevicesAndJobsScreen(),
            HubRoute.ShareBrain => BuildShareBrainScreen(),
            HubRoute.Fleet => BuildFleetScreen(),
            _ => BuildHomeScreen()
        };

        _navigationHost.Content = content;

        if (_navigationRailHost is not null)
        {
            _navigationRailHost.Content = BuildNavigationRail();
        }
    }
}
