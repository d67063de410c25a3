/*
 * Holds settings fixed at construction through object initializers: config paths, resolver and
 * probe delegates, and a restart flag; every member but the flag may stay null.
 */
namespace FileToolsLocal.Mac;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FileToolsLocal.Core;

internal sealed class RemoteMcpRegistrationOptions
{
    public Func<string>? ExecutableResolver { get; init; }

    public string? ChatGptConfigPath { get; init; }

    public string? ClaudeConfigPath { get; init; }

    public string? CopilotConfigPath { get; init; }

    public Func<string, string?>? CliResolver { get; init; }

    public Func<McpServerDefinition, string, IReadOnlyList<string>, CancellationToken, Task<McpStdioProbeResult>>? Probe { get; init; }

    /// <summary>
    /// Defaults to true, so an initializer that omits it leaves restarting on.
    /// </summary>
    public bool RestartClients { get; init; } = true;
}
