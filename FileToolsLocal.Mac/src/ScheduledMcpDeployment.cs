/*
 * Generates three MCP client configuration files in the project's "mcp" folder, records their
 * paths and a hash of their content on the project, saves the project through the registry, and
 * then tries to write the agent payload. Each file goes through WriteIfChanged, which skips
 * identical content and otherwise writes a temporary file before moving it over the target. Errors
 * from the runtime check, the config writes or the save propagate to the caller. A failure in the
 * later payload step is logged and swallowed, unless it is a cancellation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class ScheduledMcpDeployment
{
    public static async Task DeployAsync(
        FenviTiaProject project,
        FenviTiaRegistryService registry,
        CancellationToken token)
    {
        string runtime=AppRuntimePaths.GetSupportFile("mcp","central-brain-mcp-server.js");
        // On Windows a missing runtime file does not stop deployment. Elsewhere it throws before
        // any folder or file is touched.
        if(!OperatingSystem.IsWindows()&&!File.Exists(runtime))
            throw new FileNotFoundException("The MCP runtime is unavailable.",runtime);
        // The name resolved here is written back to project.Mcp.ServerName further down, so the
        // saved project matches the generated configs.
        string name=ProjectHubWindow.EnsureProjectMcpServerName(project,project.Mcp.ServerName);
        string folder=Path.Combine(project.ProjectFolder,"mcp");
        string claude=ProjectHubWindow.BuildClaudeMcpConfigJson(name,runtime,
            project.ProjectFolder);
        string copilot=ProjectHubWindow.BuildCopilotMcpConfigJson(name,runtime,
            project.ProjectFolder);
        string gpt=ProjectHubWindow.BuildChatGptMcpSetupJson(project,name,runtime,
            project.ProjectFolder);
        Directory.CreateDirectory(folder);
        string configPath=Path.Combine(folder,"claude-desktop-mcp-config.json");
        string gptPath=Path.Combine(folder,"chatgpt-secure-mcp-tunnel.json");
        await WriteIfChanged(configPath,claude,token);
        await WriteIfChanged(Path.Combine(folder,"copilot-vscode-mcp.json"),copilot,
            token);
        await WriteIfChanged(gptPath,gpt,token);
        project.Mcp.ServerName=name;
        project.Mcp.LastConfigPath=configPath;
        project.Mcp.LastChatGptSetupConfigPath=gptPath;
        project.Mcp.LastConfigBackupFolder=Path.Combine(folder,"backups");
        // The three JSON texts are joined with newlines and hashed with SHA-256 as 64 lowercase
        // hex characters, so a change in any one config changes the stored hash.
        project.Mcp.LastConfigHash=Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(claude+"\n"+copilot+"\n"+gpt))).ToLowerInvariant();
        project.Mcp.LastDeployedUtc=DateTime.UtcNow;
        // The project is saved before the payload step, so the recorded config state persists even
        // if the payload fails.
        registry.SaveProject(project);
        try
        {
            await ProjectHubWindow.WriteAgentPayloadAsync(project,token);
        }
        catch(Exception exception)when(exception is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException propagate and only logs other
            // errors.
            AppSupportLog.Error(
                "Scheduled MCP configs updated; optional agent payload could not be created.",
                exception);
        }
    }

    private static async Task WriteIfChanged(string path,string text,
        CancellationToken token)
    {
        // When the existing text is identical, nothing is written and the file keeps its
        // timestamp.
        if(File.Exists(path)&&await File.ReadAllTextAsync(path,token)==text)
            return;
        // The unique temporary name sits beside the target, so the move stays within one
        // directory.
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary,text,new UTF8Encoding(false),token);
            // Cancellation is checked again after the write, so a cancelled run never replaces the
            // target.
            token.ThrowIfCancellationRequested();
            File.Move(temporary,path,overwrite:true);
        }
        finally
        {
            // This runs after a failure or cancellation. After a successful move the temporary
            // file no longer exists.
            if(File.Exists(temporary))File.Delete(temporary);
        }
    }
}
