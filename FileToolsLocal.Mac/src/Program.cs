/*
 * Starts either a one-shot command-line mode, exiting with that command's result, or the Avalonia
 * desktop UI. On Windows the Velopack hook runs first, before any arguments are looked at. Command
 * modes are checked before the global exception handlers are attached, so those handlers and the
 * launch logging cover only the desktop path. TryRunCommandMode tries each handler in a fixed
 * order and the first match wins, while BuildAvaloniaApp supplies the UI builder.
 */
using Avalonia;
using Avalonia.Logging;
using System;
using System.Threading.Tasks;
using Velopack;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
     {
        if (OperatingSystem.IsWindows())
        {
            // Velopack's startup hook runs before any other work, so its install and update
            // handling happens ahead of command parsing and the UI.
            VelopackApp.Build().Run();
        }
        if (TryRunCommandMode(args, out var commandExitCode))
        {
            // Main returns void, so the command's result becomes the process exit code through
            // Environment.ExitCode, and returning here skips the UI entirely.
            Environment.ExitCode = commandExitCode;
            return;
        }
         AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
         {
             AppSupportLog.Error("Unhandled application exception.", eventArgs.ExceptionObject as Exception);
         };
         TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
         {
             AppSupportLog.Error("Unobserved task exception.", eventArgs.Exception);
             // Marking the exception observed stops it from escalating under runtime settings that
             // terminate on unobserved task exceptions.
             eventArgs.SetObserved();
         };

         try
         {
             LaunchLog.AppStarted();
             AppSupportLog.Info("Application starting.");
             BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
             AppSupportLog.Info("Application exited.");
        }
        catch (Exception ex)
        {
            AppSupportLog.Error("Fatal startup/runtime exception.", ex);
            // Rethrowing after logging keeps the failure visible, so the process still ends
            // abnormally.
            throw;
        }
    }

    /// <summary>
    /// The first predicate that matches decides the mode. For example, maintenance is tested before
    /// status, so arguments matching both run maintenance. Each async command is blocked on with
    /// GetAwaiter().GetResult(), which rethrows the original exception rather than an
    /// AggregateException. When nothing matches, the result is false and exitCode stays 0.
    /// </summary>
    private static bool TryRunCommandMode(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The worker check sets exitCode through its own out parameter, replacing the 0 assigned
        // above.
        if (PdfTextExtraction.TryRunWorker(args, out exitCode))
        {
            return true;
        }
        if (LocalRedactionMcpCommand.IsRequested(args))
        {
            exitCode = LocalRedactionMcpCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (NativeMcpServer.IsRequested(args))
        {
            exitCode = NativeMcpServer.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (RemoteMcpServer.IsRequested(args))
        {
            exitCode = RemoteMcpServer.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (SemanticSearchCommand.IsRequested(args))
        {
            exitCode = SemanticSearchCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (ScheduledWorkflowCommand.IsRequested(args))
        {
            exitCode = ScheduledWorkflowCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (DeviceMcpToolCommand.IsRequested(args))
        {
            exitCode = DeviceMcpToolCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (DeviceJobCommand.IsRequested(args))
        {
            exitCode = DeviceJobCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (IndexMaintenanceCommand.IsMaintenanceRequested(args))
        {
            exitCode = IndexMaintenanceCommand.RunMaintenanceAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (IndexMaintenanceCommand.IsStatusRequested(args))
        {
            exitCode = IndexMaintenanceCommand.RunStatusAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (MemoryCommand.IsRequested(args))
        {
            exitCode = MemoryCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (LicenseGate.IsStatusRequested(args))
        {
            exitCode = LicenseGate.RunStatusAsync().GetAwaiter().GetResult();
            return true;
        }
        if (ClaudeConfigCommand.IsRequested(args))
        {
            exitCode = ClaudeConfigCommand.RunAsync(args).GetAwaiter().GetResult();
            return true;
        }
        if (ClaudeMcpBundleBuilder.IsRequested(args))
        {
            exitCode = ClaudeMcpBundleBuilder.RunCommandAsync(args).GetAwaiter().GetResult();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Platform detection picks the windowing backend, and only Avalonia log events at Warning
    /// level or above reach trace output.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);
}
