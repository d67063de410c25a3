/*
 * Helper types for the project hub window. They cover a gate that runs work only while holding a
 * per-project lock, rows and display choices for importing chat archives into projects, a command
 * wrapper whose command is always enabled, and small records for captured process output and hub
 * location.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FileToolsLocal.Core;
using Velopack;

namespace FileToolsLocal.Mac;

public sealed partial class ProjectHubWindow : Avalonia.Controls.Window
{
    internal static async Task RunWithProjectGateAsync(
        FenviTiaProject selected,
        CancellationToken token,
        Func<Task> work)
    {
        // The lock is held until the method returns, so it spans all of work, and disposal
        // releases it even when work throws.
        using var gate = await FenviTiaProjectWorkLock.AcquireAsync(selected, token);
        // Stops before starting work if cancellation was requested once the lock had been
        // acquired.
        token.ThrowIfCancellationRequested();
        await work();
    }

    private sealed class ChatProjectImportRow
    {
        public ChatSourceProject Source { get; init; } = new();
        public bool Included { get; set; } = true;
        public string NewProjectName { get; set; } = "";
        public string DisplayName { get; init; } = "";
        /// <summary>
        /// The default pairs the create-new label with a null project file path.
        /// </summary>
        public ChatImportDestination Destination { get; set; } = new("Create a new project", null);
    }

    private sealed record ChatImportDestination(string Name, string? ProjectFilePath)
    {
        /// <summary>
        /// Returning only Name makes list controls that render items through ToString show just the
        /// label.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record ChatImportChoice(ChatArchiveConversation Conversation)
    {
        /// <summary>
        /// A blank title with provider P and 12 messages gives "Untitled conversation  ·  P  ·  12
        /// messages".
        /// </summary>
        public override string ToString() =>
            (string.IsNullOrWhiteSpace(Conversation.Title) ? "Untitled conversation" : Conversation.Title) +
            "  ·  " + Conversation.Provider + "  ·  " + Conversation.MessageCount + " messages";
    }

    private async void MacHub_Home(object sender, RoutedEventArgs e) => await NavigateHomeAsync();

    private sealed record ProcessCaptureResult(int ExitCode, string StandardOutput, string StandardError);

        private sealed class RelayCommand : global::System.Windows.Input.ICommand
        {
            private readonly Action _execute;
            public RelayCommand(Action execute){ _execute = execute; }
            /// <summary>
            /// The accessors ignore handlers because CanExecute is fixed at true, so there is never
            /// a change to report.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add {}
                remove {}
            }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
        }

            private sealed class HubLocation { public HubRoute Route { get; init; } public string Panel { get; init; } = ""; }
}
