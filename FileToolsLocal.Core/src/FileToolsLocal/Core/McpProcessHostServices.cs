namespace FileToolsLocal.Core;

/// <summary>Describes an argument-vector process exchange; shell text is intentionally unrepresentable.</summary>
public sealed record McpProcessRequest(string FileName, IReadOnlyList<string> Arguments, string? StandardInput = null, string? WorkingDirectory = null, TimeSpan? Timeout = null, IReadOnlyDictionary<string, string>? Environment = null);

/// <summary>Exit code and captured output of a process exchange.</summary>
public sealed record McpProcessResult(int ExitCode, string StandardOutput, string StandardError);
