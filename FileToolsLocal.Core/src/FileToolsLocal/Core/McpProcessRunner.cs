/*
 * Runs an external program from an argument list, with optional standard input, extra environment
 * variables and a time limit, and returns its exit code, output and error text. RunAsync builds
 * the start settings through CreateStartInfo, reads both pipes while it writes input and waits,
 * and always ends with StopOwnedProcessAsync, which kills the process tree if it is still alive.
 * Running out of time surfaces as TimeoutException, while a cancellation by the caller stays an
 * OperationCanceledException.
 */
using System.Diagnostics;
using System.Text;

namespace FileToolsLocal.Core;

/// <summary>
/// Starts MCP servers and client command-line tools from an argument vector (never a shell line),
/// and stops the processes it started.
/// </summary>
public sealed class McpProcessRunner : IMcpProcessRunner
{
    /// <summary>
    /// Used when a request sets no Timeout.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public static ProcessStartInfo CreateStartInfo(string command, IReadOnlyList<string> arguments, bool redirectErrors)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = command,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = redirectErrors,
            CreateNoWindow = true
        };
        // Each entry goes to the program as one argument, so spaces or quotes inside it are not
        // split or interpreted.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    /// <summary>
    /// Kills the process and its children if it is still running and waits briefly for it to go.
    /// A process that never started is left alone.
    /// </summary>
    public static async Task StopOwnedProcessAsync(Process process)
    {
        // HasExited throws InvalidOperationException for a process that never started, which lands
        // in the empty catch; Kill failures and a process still alive after the 5-second wait are
        // also swallowed, so cleanup never throws.
        try
        {
            if (process.HasExited) return;
            process.Kill(entireProcessTree: true);
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
        catch (OperationCanceledException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public async Task<McpProcessResult> RunAsync(McpProcessRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var process = new Process { StartInfo = CreateStartInfo(request.FileName, request.Arguments, redirectErrors: true) };
        // Replaces the always-on input pipe from CreateStartInfo: without input, standard input is
        // not redirected.
        process.StartInfo.RedirectStandardInput = request.StandardInput is not null;
        process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        process.StartInfo.StandardErrorEncoding = Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(request.WorkingDirectory)) process.StartInfo.WorkingDirectory = request.WorkingDirectory;
        if (request.Environment is not null)
            foreach (var entry in request.Environment) process.StartInfo.Environment[entry.Key] = entry.Value;
        // One token ends reading, writing and waiting, whether the caller cancels or the time
        // limit passes.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(request.Timeout ?? DefaultTimeout);
        try
        {
            if (!process.Start()) throw new InvalidOperationException("The process did not start: " + request.FileName);
            // Both pipes are read before waiting so a child that fills one cannot stall.
            var output = process.StandardOutput.ReadToEndAsync(budget.Token);
            var errors = process.StandardError.ReadToEndAsync(budget.Token);
            if (request.StandardInput is not null)
            {
                await process.StandardInput.WriteAsync(request.StandardInput.AsMemory(), budget.Token).ConfigureAwait(false);
                // Closing the pipe tells the child that input has ended.
                process.StandardInput.Close();
            }
            await process.WaitForExitAsync(budget.Token).ConfigureAwait(false);
            return new McpProcessResult(process.ExitCode, await output.ConfigureAwait(false), await errors.ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller's token is not cancelled here, so the budget's time limit caused the
            // cancellation.
            throw new TimeoutException(Path.GetFileName(request.FileName) + " did not finish before its time limit.");
        }
        finally
        {
            // Runs on success too: an exited process returns at once, while one still running
            // after a timeout or error is killed with its children.
            await StopOwnedProcessAsync(process).ConfigureAwait(false);
        }
    }
}
