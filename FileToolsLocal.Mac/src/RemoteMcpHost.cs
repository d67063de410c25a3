/*
 * An internal enum naming five hosts, with no data attached.
 */
namespace FileToolsLocal.Mac;

internal enum RemoteMcpHost
{
    ChatGptDesktop,
    ClaudeDesktop,
    Hermes,
    OpenClaw,
    Copilot
}
