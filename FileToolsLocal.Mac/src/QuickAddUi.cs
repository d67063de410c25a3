/*
 * Static helpers that build small Avalonia controls with fixed styling, so dialogs can be
 * assembled in a few calls. Section stacks an InfoText title above the given controls inside a
 * dark rounded border. NoticeAsync builds a message window with an OK button and wraps it in
 * Scroll. It shows the window through ShowWindow and returns a task that finishes once the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace FileToolsLocal.Mac;
static class QuickAddUi
{
    public static IBrush Brush(string color)=>Avalonia.Media.Brush.Parse(color);
    public static Button Button(string text, EventHandler<RoutedEventArgs> handler)
    {
        var button=new Button{Content=text,Margin=new Thickness(2)};
        button.Click+=handler;return button;
    }
    public static TextBox TextBox(string text)=>new(){Text=text};
    public static TextBlock InfoText(string text)=>new(){Text=text,Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap};
    public static WrapPanel Row(params Control[] controls)
    {
        var panel=new WrapPanel();
        foreach(var c in controls)panel.Children.Add(c);
        return panel;
    }
    /// <summary>
    /// With horizontal scrolling disabled, content is limited to the viewport width, so wrapped
    /// InfoText breaks into lines instead of running off to the side.
    /// </summary>
    public static ScrollViewer Scroll(Control content)=>new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
    public static Border Section(string title,IReadOnlyCollection<Control> controls)
    {
        var stack=new StackPanel{Spacing=8};
        stack.Children.Add(InfoText(title));
        foreach(Control c in controls) stack.Children.Add(c);
        return new Border{Child=stack,Padding=new Thickness(12),CornerRadius=new CornerRadius(8),Background=Brush("#1A2230")};
    }
    public static void ShowWindow(Window window,Window owner)
    {
        // The window is owned only when the owner exists, is visible and is not minimized;
        // otherwise it opens centred on screen with no owner.
        if(owner!=null && owner.IsVisible && owner.WindowState!=WindowState.Minimized)
            window.Show(owner);
        else
        {
            window.WindowStartupLocation=WindowStartupLocation.CenterScreen;
            window.Show();
        }
    }
    public static Task NoticeAsync(string title,string message,Window owner)
    {
        var done=new TaskCompletionSource<bool>();
        var window=new Window{Title=title,Width=560,Height=300};
        var root=new StackPanel{Margin=new Thickness(20),Spacing=12};
        root.Children.Add(InfoText(message));
        root.Children.Add(Button("OK",(_,_)=>window.Close()));
        window.Content=Scroll(root);
        // Completion is tied to Closed rather than to the OK button, so closing the window from
        // its title bar also ends the task; TrySetResult keeps any repeat signal from throwing.
        window.Closed+=(_,_)=>done.TrySetResult(true);
        ShowWindow(window,owner);
        return done.Task;
    }
}
