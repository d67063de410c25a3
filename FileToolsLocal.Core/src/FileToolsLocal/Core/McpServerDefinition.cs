using System.Text.Json.Nodes;

namespace FileToolsLocal.Core;

/// <summary>
/// A stdio MCP server launch: the command, its arguments and working directory, the project root
/// its ping must report (when no expected ping text is given) and extra environment entries.
/// </summary>
public sealed record McpServerDefinition(
    string Name,
    string Command,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    string? ProjectRoot = null,
    IReadOnlyDictionary<string, string>? Environment = null);

/// <summary>Outcome of one connection check; Message is shown to the user either way.</summary>
public sealed record McpStdioProbeResult(bool Success, string Message);

/// <summary>An extra tool call made after the ping; ExpectedText, when set, must appear in its text output.</summary>
public sealed record McpProbeToolCall(string Name, JsonObject Arguments, string? ExpectedText = null);
