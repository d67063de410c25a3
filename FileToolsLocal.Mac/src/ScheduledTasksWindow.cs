/*
 * An Avalonia window that lists each registered project whose schedule mode is not "Manual",
 * showing its next and last run times and its latest attempt status, with a button to pause or
 * resume the background host. RefreshAsync is triggered on open, by the Refresh button, after
 * toggling pause, every five seconds, and when the host raises its change events. It loads
 * projects on a thread-pool task and then rebuilds all rows on the UI thread. _refreshing drops
 * overlapping requests, and _closed stops UI updates once the Closed handler has unhooked the
 * timer and host events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

public sealed class ScheduledTasksWindow:Window
{
    private readonly ApplicationBackgroundHost _host;
    private readonly StackPanel _rows=new(){Spacing=12};
    private readonly TextBlock _state=new(){TextWrapping=TextWrapping.Wrap};
    private readonly Button _pause=new();
    private readonly DispatcherTimer _refreshTimer=new(){Interval=TimeSpan.FromSeconds(5)};
    private bool _refreshing,_closed;
    public ScheduledTasksWindow(ApplicationBackgroundHost host)
    {
        _host=host;
        Title="Scheduled Tasks";
        Width=640;Height=500;MinWidth=450;MinHeight=300;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;
        var refresh=new Button{Content="Refresh"};
        refresh.Click+=async(_,_)=>await RefreshAsync();
        // Pause is toggled first, so the refresh shows the new state in the button label and state
        // text.
        _pause.Click+=async(_,_)=>{host.SetPaused(!host.IsPaused);await RefreshAsync();};
        Content=new DockPanel
        {
            Margin=new Thickness(20),LastChildFill=true,
            Children=
            {
                new StackPanel
                {
                    [DockPanel.DockProperty]=Dock.Top,
                    Spacing=10,
                    Children=
                    {
                        new TextBlock{Text="Scheduled Tasks",FontSize=22,FontWeight=FontWeight.SemiBold},_state,
                        new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,Children={refresh,_pause}}
                    }
                },
                new ScrollViewer{Margin=new Thickness(0,16,0,0),Content=_rows}
            }
        };
        _refreshTimer.Tick+=TimerTick;
        host.ScheduledTasksChanged+=TasksChanged;
        host.PreferencesChanged+=TasksChanged;
        // The timer starts only after the first refresh completes.
        Opened+=async(_,_)=>{await RefreshAsync();_refreshTimer.Start();};
        // The window's handlers are removed from the host's events, and the timer is stopped, so
        // no refresh is triggered after close.
        Closed+=(_,_)=>
        {
            _closed=true;_refreshTimer.Stop();_refreshTimer.Tick-=TimerTick;
            host.ScheduledTasksChanged-=TasksChanged;
            host.PreferencesChanged-=TasksChanged;
        };
    }
    /// <summary>
    /// These async void handlers rely on RefreshAsync catching its own exceptions.
    /// </summary>
    private async void TimerTick(object? sender,EventArgs e)=>await RefreshAsync();
    private async void TasksChanged(object? sender,EventArgs e)=>await RefreshAsync();
    private async Task RefreshAsync()
    {
        // A request that arrives while a refresh is running is dropped, not queued. For example, a
        // timer tick during a slow load is ignored and the next tick picks up any changes. The
        // flag is set on the UI thread before the first await.
        if(_refreshing||_closed)return;_refreshing=true;
        try
        {
            // Registry listing, project loading and attempt reading run off the UI thread, and
            // only the collected tuples come back.
            var rows=await Task.Run(()=>{
                var result=new List<(ProjectRegistryItem Item,FenviTiaProject Project,ScheduledWorkflowAttempt? Attempt,string Error)>();
                foreach(var item in _host.Registry.ListProjects())
                {
                    try
                    {
                        var project=_host.Registry.LoadProject(item.ProjectFilePath);
                        if(project.Schedule.Mode.Equals("Manual",StringComparison.OrdinalIgnoreCase))continue;
                        ScheduledWorkflowAttempt? attempt=null;string attemptError="";
                        // A failed attempt read is kept as text, so the project still gets a row
                        // and its status shows the error.
                        try{attempt=new ScheduledWorkflowService(_host.Registry).ReadAttempt(project);}
                        catch(Exception exception){attemptError=exception.Message;}
                        result.Add((item,project,attempt,attemptError));
                    }
                    catch(Exception exception)
                    {
                        // A project that fails to load gets a placeholder with mode "Unavailable"
                        // and no run times, so it shows "Next: Not set · Last: Never".
                        result.Add((item,new FenviTiaProject{ProjectId=item.ProjectId,Name=item.Name,Schedule=new(){Mode="Unavailable"}},null,
                            $"Project unavailable: {exception.Message}"));
                    }
                }
                return result;
            });
            // The window may close during the background load, so controls are left untouched in
            // that case.
            if(_closed)return;
            _pause.Content=_host.IsPaused?"Resume background work":"Pause background work";
            _state.Text=_host.IsPaused
                ?"Paused. The current step finishes safely before later work stops."
                :"Schedules run while Central Brain is running and the computer is awake. Missed times catch up once.";
            _rows.Children.Clear();
            foreach(var row in rows)
            {
                var project=row.Project;var attempt=row.Attempt;
                // Status is chosen in order: error text, then no attempt, then state plus stage
                // and error. For example, state "Running" with stage "Extract" gives "Running ·
                // Extract". A load failure appears as "Attempt record needs attention: Project
                // unavailable: …".
                string status=row.Error.Length>0?$"Attempt record needs attention: {row.Error}"
                    :attempt is null?"Waiting for first scheduled run"
                    :attempt.State+(attempt.CurrentStage.Length>0?" · "+attempt.CurrentStage:"")
                        +(attempt.Error.Length>0?"\n"+attempt.Error:"");
                // An enabled, imported portable project overrides whatever status was chosen
                // above.
                if(project.Portable is{Enabled:true,Imported:true})
                    status="Imported portable project · scheduled processing is disabled";
                // Times are converted to local time and use the culture's short date and time
                // format ("g").
                string next=project.Schedule.NextRunUtc is{} n?n.ToLocalTime().ToString("g"):"Not set";
                string last=project.Schedule.LastRunUtc is{} l?l.ToLocalTime().ToString("g"):"Never";
                var open=new Button{Content="Open Project",HorizontalAlignment=HorizontalAlignment.Left};
                open.Click+=async(_,_)=>
                {
                    // Each button captures its own row, so it opens that project's registry item.
                    try{await _host.OpenMainWindow().OpenProjectFromBackgroundAsync(row.Item);}
                    catch(Exception exception){_state.Text="Could not open project: "+exception.Message;}
                };
                _rows.Children.Add(new Border
                {
                    Padding=new Thickness(12),BorderThickness=new Thickness(1),
                    BorderBrush=Brushes.DimGray,CornerRadius=new CornerRadius(8),
                    Child=new StackPanel
                    {
                        Spacing=6,
                        Children=
                        {
                            new TextBlock{Text=project.Name,FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap},
                            new TextBlock{Text=$"{project.Schedule.Mode} · Next: {next} · Last: {last}",TextWrapping=TextWrapping.Wrap},
                            new TextBlock{Text=status,TextWrapping=TextWrapping.Wrap},open
                        }
                    }
                });
            }
            // Projects that failed to load still count as rows, so this message appears only when
            // nothing but Manual projects, or no projects, were found.
            if(rows.Count==0) _rows.Children.Add(new TextBlock{Text="No schedules configured. Open a project to set its schedule.",TextWrapping=TextWrapping.Wrap});
        }
        catch(Exception exception)
        {
            // After the catch, the finally block clears _refreshing, so later refreshes can still
            // run.
            if(!_closed)_state.Text="Tasks could not be refreshed: "+exception.Message;
        }
        finally{_refreshing=false;}
    }
}
