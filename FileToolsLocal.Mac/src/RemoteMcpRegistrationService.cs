/*
 * Registers or removes a client MCP entry that relaunches this app's executable in remote stdio
 * mode for one paired peer and one project, or for the whole device when the project ID is "*".
 * Hermes and OpenClaw are probed first and then changed through their CLI lifecycle classes. GPT
 * Desktop is changed through CodexMcpInstaller. Claude and Copilot JSON files are edited here: the
 * file bytes are read, the launch is probed with any env saved in the entry, the file is backed
 * up, the entry is upserted, and then it is re-read to verify. JSON writes go to a temporary file
 * that only replaces the target if the target's bytes still match what was first read. Installs
 * and removals that complete are audited, and may trigger a client restart.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

/// <summary>Adds/removes a paired-project MCP endpoint without copying project files.</summary>
internal sealed class RemoteMcpRegistrationService
{
 private static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true};
 /// <summary>
 /// Tool names the probe and the CLI lifecycles require when the scope is device-wide ("*"); single
 /// projects use McpStdioProbe.RequiredTools instead.
 /// </summary>
 internal static readonly string[] DeviceTools=["central_brain_ping","list_files","read_file","search_text","semantic_search","list_projects","list_devices","submit_job","job_status","cancel_job","memory_recall","memory_checkpoint"];
 private readonly SecureLanSettingsStore _store; private readonly RemoteMcpRegistrationOptions _options; private readonly IMcpProcessRunner _runner;
 /// <summary>
 /// A missing options object becomes default options, and a missing runner becomes a real
 /// McpProcessRunner, so both fields are never null afterwards.
 /// </summary>
 public RemoteMcpRegistrationService(SecureLanSettingsStore store,RemoteMcpRegistrationOptions? options=null,IMcpProcessRunner? runner=null){_store=store;_options=options??new();_runner=runner??new McpProcessRunner();}
 public Task<string> InstallForDeviceAsync(RemoteMcpHost host,LanKnownPeer peer,CancellationToken token=default)=>InstallAsync(host,peer,DeviceScope(),token);
 public Task<string> RemoveForDeviceAsync(RemoteMcpHost host,LanKnownPeer peer,CancellationToken token=default)=>RemoveAsync(host,peer,DeviceScope(),token);
 /// <summary>
 /// The "*" project ID is the marker that ExpectedPing, Tools and ServerName switch on for
 /// device-wide registration.
 /// </summary>
 private static LanProjectSummary DeviceScope()=>new(){ProjectId="*",Name="All approved projects"};
 /// <summary>
 /// This is the text the probe must see in the ping reply. For device scope with peer "D1" it is
 /// "Device ID: D1"; for project "abc" it is "Project ID: abc".
 /// </summary>
 private static string ExpectedPing(LanKnownPeer peer,LanProjectSummary project)=>project.ProjectId=="*" ? "Device ID: "+peer.DeviceId : "Project ID: "+project.ProjectId;
 private static IReadOnlyList<string> Tools(LanProjectSummary project)=>project.ProjectId=="*" ? DeviceTools : McpStdioProbe.RequiredTools;
 /// <summary>
 /// A probe delegate in the options replaces the real stdio check; when the delegate is null, the
 /// null-conditional yields null and McpStdioProbe.CheckAsync runs.
 /// </summary>
 private Task<McpStdioProbeResult> Probe(McpServerDefinition server,string expected,IReadOnlyList<string> tools,CancellationToken token)=>_options.Probe?.Invoke(server,expected,tools,token)??McpStdioProbe.CheckAsync(server,token,expected,requiredTools:tools);
 /// <summary>
 /// The name depends only on the peer and project IDs, so Install, Remove and Status all compute
 /// the same key for the same pair.
 /// </summary>
 public string ServerName(LanKnownPeer peer,LanProjectSummary project)=>CodexMcpConfig.NormalizeServerName("lorranor-central-brain-remote-"+peer.DeviceId+"-"+project.ProjectId);
 public string DisplayName(LanProjectSummary project)=>"LorraNor Central Brain Remote — "+project.Name;

 public async Task<string> InstallAsync(RemoteMcpHost host,LanKnownPeer peer,LanProjectSummary project,CancellationToken token=default)
 {
  var(command,args,workingDirectory)=ResolveLaunch(peer,project);var serverName=ServerName(peer,project);
  var definition=new McpServerDefinition(serverName,command,args,workingDirectory);
  // CLI-managed hosts are probed before the lifecycle call, so a failed launch throws while the
  // client configuration is still untouched.
  if(host is RemoteMcpHost.Hermes or RemoteMcpHost.OpenClaw)
  {
   var cli=ResolveCli(host);
   var probe=await Probe(definition,ExpectedPing(peer,project),Tools(project),token);if(!probe.Success)throw new InvalidOperationException(probe.Message+" No client configuration was changed.");
   var result=host==RemoteMcpHost.Hermes
    ?await new HermesMcpLifecycle(_runner).AddRemoteAsync(cli,definition,Path.Combine(_store.Folder,"mcp-backups"),peer.DeviceId,project.ProjectId,Tools(project),token)
    :await new OpenClawMcpLifecycle(_runner).AddRemoteAsync(cli,definition,Path.Combine(_store.Folder,"mcp-backups"),peer.DeviceId,project.ProjectId,Tools(project),token);
   // This branch returns early, so it writes its own audit record instead of reaching the shared
   // one below.
   _store.Audit("remote_mcp_installed",true,peer.DeviceId,project.ProjectId,host+"; "+serverName);
   return DisplayName(project)+" was configured in "+HostName(host)+".\n\n"+result.Message;
  }
  string configPath;bool changed;
  if(host==RemoteMcpHost.ChatGptDesktop)
  {
   configPath=_options.ChatGptConfigPath??CodexMcpConfig.DefaultConfigPath;
   // A probe delegate is passed only when the options override probing; otherwise null lets the
   // installer run its own check with the same ping text and tool list.
   var result=await new CodexMcpInstaller(_options.Probe==null?null:(launch,ct)=>Probe(launch,ExpectedPing(peer,project),Tools(project),ct)).InstallAsync(configPath,new(serverName,command,args,workingDirectory),Path.Combine(_store.Folder,"mcp-backups"),token,expectedPingText:ExpectedPing(peer,project),requiredTools:Tools(project));changed=result.Changed;
  }
  else
  {
   // Copilot keeps servers under "servers" and Claude under "mcpServers"; an explicit path in the
   // options wins over the per-OS default.
   configPath=host==RemoteMcpHost.Copilot?(_options.CopilotConfigPath??CopilotConfigPath()):(_options.ClaudeConfigPath??ClaudeConfigPath());
   var collection=host==RemoteMcpHost.Copilot?"servers":"mcpServers";
   // These bytes are captured once: they supply the saved env for the probe and are later compared
   // in UpsertJsonAsync to detect edits made during verification.
   var before=File.Exists(configPath)?await File.ReadAllBytesAsync(configPath,token):null;
   // The probe runs with the env already saved for this entry, so it launches the way the client
   // would.
   var probeDefinition=definition with{Environment=ReadPreservedEnvironment(before,collection,serverName)};
   var probeBeforeWrite=await Probe(probeDefinition,ExpectedPing(peer,project),Tools(project),token);
   if(!probeBeforeWrite.Success)throw new InvalidOperationException("The remote MCP launch failed before changing the AI configuration. "+probeBeforeWrite.Message);
   // The backup is taken only after a successful probe, and immediately before the write.
   await BackupAsync(configPath,host==RemoteMcpHost.Copilot?"copilot-remote-mcp":"claude-remote-mcp",token);
   changed=await UpsertJsonAsync(configPath,collection,serverName,command,args,workingDirectory,host==RemoteMcpHost.Copilot,before,token);
   // The file is re-read from disk, so the success message is only returned if the entry is
   // actually present.
   if(!JsonContainsServer(configPath,collection,serverName))throw new InvalidOperationException(HostName(host)+" config was written, but the Remote MCP entry could not be verified.");
  }
  _store.Audit("remote_mcp_installed",true,peer.DeviceId,project.ProjectId,host+"; "+serverName);
  // A restart is attempted only when the options ask for it; otherwise a fixed notice is returned.
  var restart=_options.RestartClients?await RestartHostAsync(host,token):HostName(host)+" reload was not requested.";
  return DisplayName(project)+" was "+(changed?"added to ":"already configured in ")+HostName(host)+".\n\nThe project remains on "+peer.DeviceName+". This MCP connects live over the existing encrypted pairing; no Cloudflare or project copy is used.\n\n"+restart;
 }

 public async Task<string> RemoveAsync(RemoteMcpHost host,LanKnownPeer peer,LanProjectSummary project,CancellationToken token=default)
 {
  var serverName=ServerName(peer,project);
  // Removal through the CLI hosts still resolves a full launch definition, but it runs no probe.
  if(host is RemoteMcpHost.Hermes or RemoteMcpHost.OpenClaw)
  {
   var (command,args,workingDirectory)=ResolveLaunch(peer,project);
   var definition=new McpServerDefinition(serverName,command,args,workingDirectory);
   var cli=ResolveCli(host);
   var result=host==RemoteMcpHost.Hermes
    ?await new HermesMcpLifecycle(_runner).RemoveAsync(cli,definition,Path.Combine(_store.Folder,"mcp-backups"),token)
    :await new OpenClawMcpLifecycle(_runner).RemoveAsync(cli,definition,Path.Combine(_store.Folder,"mcp-backups"),token);
   _store.Audit("remote_mcp_removed",true,peer.DeviceId,project.ProjectId,host+"; "+serverName);
   return result.Message;
  }
  string configPath;bool changed;
  if(host==RemoteMcpHost.ChatGptDesktop)
  {
   configPath=_options.ChatGptConfigPath??CodexMcpConfig.DefaultConfigPath;
   // The backup precedes removal; changed is false when the server was not listed.
   await BackupAsync(configPath,"chatgpt-remote-mcp",token);changed=await CodexMcpConfig.RemoveServerFileAsync(configPath,serverName,token);
  }
  else
  {
   configPath=host==RemoteMcpHost.Copilot?(_options.CopilotConfigPath??CopilotConfigPath()):(_options.ClaudeConfigPath??ClaudeConfigPath());
   await BackupAsync(configPath,host==RemoteMcpHost.Copilot?"copilot-remote-mcp":"claude-remote-mcp",token);changed=await RemoveJsonAsync(configPath,host==RemoteMcpHost.Copilot?"servers":"mcpServers",serverName,token);
  }
  _store.Audit("remote_mcp_removed",true,peer.DeviceId,project.ProjectId,host+"; "+serverName);
  // A restart is attempted only when an entry was actually removed and restarts are enabled.
  var restart=changed&&_options.RestartClients?await RestartHostAsync(host,token):"Reload the client if it is running.";
  return changed?DisplayName(project)+" was removed from "+HostName(host)+".\n\n"+restart:DisplayName(project)+" was not configured in "+HostName(host)+".";
 }

 /// <summary>
 /// Each client is checked inside its own try block. An unreadable or malformed file therefore
 /// shows "Not present" for that client only and never throws.
 /// </summary>
 public string Status(LanKnownPeer peer,LanProjectSummary project)
 {
  var name=ServerName(peer,project);var chatGptPresent=false;var claudePresent=false;
  try{var p=_options.ChatGptConfigPath??CodexMcpConfig.DefaultConfigPath;chatGptPresent=File.Exists(p)&&CodexMcpConfig.ContainsServer(File.ReadAllText(p,Encoding.UTF8),name);}catch{}
  try{claudePresent=JsonContainsServer(_options.ClaudeConfigPath??ClaudeConfigPath(),"mcpServers",name);}catch{}var copilotPresent=false;try{copilotPresent=JsonContainsServer(_options.CopilotConfigPath??CopilotConfigPath(),"servers",name);}catch{}
  return "Saved entries • GPT Desktop: "+(chatGptPresent?"Present":"Not present")+" • Claude: "+(claudePresent?"Present":"Not present")+" • Copilot (VS Code default profile): "+(copilotPresent?"Present":"Not present")+". Hermes/OpenClaw use their active CLI profiles; Add verifies them before saving.";
 }

 /// <summary>
 /// For example, peer "D1" with device scope gives the arguments --run-remote-mcp-stdio --peer-id
 /// D1 --project-id * --project-name "All approved projects". When the executable is dotnet, the
 /// full path of the assembly holding RemoteMcpServer is inserted first, so dotnet loads that
 /// assembly.
 /// </summary>
 private (string Command,IReadOnlyList<string> Arguments,string WorkingDirectory)ResolveLaunch(LanKnownPeer peer,LanProjectSummary project)
 {
  var executable=_options.ExecutableResolver?.Invoke()??ResolveExecutable();var arguments=new List<string>();
  if(Path.GetFileNameWithoutExtension(executable).Equals("dotnet",StringComparison.OrdinalIgnoreCase))arguments.Add(Path.GetFullPath(typeof(RemoteMcpServer).Assembly.Location));
  arguments.AddRange(["--run-remote-mcp-stdio","--peer-id",peer.DeviceId,"--project-id",project.ProjectId,"--project-name",project.Name]);
  return(executable,arguments,Path.GetDirectoryName(executable)??AppRuntimePaths.BaseDirectory);
 }
 /// <summary>
 /// On macOS the installed app bundle is preferred, falling back to the current process path. On
 /// Windows only a candidate accepted by IsDurableInstalledCommand is used, or the method throws.
 /// Elsewhere the process path is used, with a final fallback of plain "dotnet".
 /// </summary>
 private static string ResolveExecutable()
 {
  if(OperatingSystem.IsMacOS()){const string installed="/Applications/LorraNor Central Brain.app/Contents/MacOS/LorraNor.FenviTia";if(File.Exists(installed))return installed;}
  if(OperatingSystem.IsWindows())
  {
   var programsExecutable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","LorraNor Central Brain","LorraNor.FenviTia.exe");
   var candidates=new[]{Environment.ProcessPath??"",Path.Combine(AppRuntimePaths.BaseDirectory,"LorraNor.FenviTia.exe"),programsExecutable};
   // Candidates are tried in order: the running process, the app base directory, then the per-user
   // Programs folder. The first durable one that exists wins.
   foreach(var c in candidates)if(File.Exists(c)&&ConnectorProcessSupport.IsDurableInstalledCommand(c))return Path.GetFullPath(c);
   throw new InvalidOperationException("Install Central Brain in its permanent Windows location before adding Remote MCP.");
  }
  var p=Environment.ProcessPath??"";if(!string.IsNullOrWhiteSpace(p)&&File.Exists(p))return Path.GetFullPath(p);
  return "dotnet";
 }
 private async Task BackupAsync(string path,string label,CancellationToken token)=>await ConnectorProcessSupport.BackupConfigFileAsync(path,Path.Combine(_store.Folder,"mcp-backups"),label,token);
 /// <summary>
 /// No file means there is no env to preserve. An envFile key aborts before any write. String env
 /// values are kept as they are, while other JSON values become their JSON text, so 5 becomes "5"
 /// and true becomes "true"; JSON nulls stay null.
 /// </summary>
 private static IReadOnlyDictionary<string,string>? ReadPreservedEnvironment(byte[]? content,string collection,string name)
 {
  if(content==null)return null;var root=ParseJsonObject(Encoding.UTF8.GetString(content));
  if(root[collection]?[name]?["envFile"]!=null)throw new InvalidOperationException("This saved MCP entry uses envFile, which cannot be verified here. Resolve it in the client before reconnecting; no configuration was changed.");
  if(root[collection]?[name]?["env"] is not JsonObject env)return null;
  return env.ToDictionary(x=>x.Key,x=>x.Value==null?null!:x.Value is JsonValue v&&v.TryGetValue<string>(out var s)?s??"":x.Value.ToJsonString(),StringComparer.Ordinal);
 }
 /// <summary>
 /// The per-OS location of the Claude desktop config file: AppData on Windows, Library/Application
 /// Support on macOS, and ~/.config otherwise.
 /// </summary>
 private static string ClaudeConfigPath()=>OperatingSystem.IsWindows()?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Claude","claude_desktop_config.json"):
  OperatingSystem.IsMacOS()?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Library","Application Support","Claude","claude_desktop_config.json"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".config","Claude","claude_desktop_config.json");
 /// <summary>
 /// Returns false without writing when the rebuilt entry serializes identically to the existing
 /// one. It returns true after an atomic write.
 /// </summary>
 private static async Task<bool>UpsertJsonAsync(string path,string collection,string serverName,string command,IReadOnlyList<string>args,string workingDirectory,bool copilot,byte[]? beforeProbe,CancellationToken token)
 {
  var original=File.Exists(path)?await File.ReadAllBytesAsync(path,token):null;
  // Both reads must be absent, or byte-identical. If the file appeared, vanished or changed since
  // the probe's read, the method throws rather than overwrite the newer content.
  if(original!=null||beforeProbe!=null){if(original==null||beforeProbe==null||!original.AsSpan().SequenceEqual(beforeProbe))throw new InvalidOperationException("The client configuration changed during verification. Retry; no newer changes were replaced.");}
  var root=original==null?[]:ParseJsonObject(Encoding.UTF8.GetString(original));
  // A collection key holding an array or a scalar is rejected instead of being replaced.
  if(root[collection]!=null&&root[collection] is not JsonObject)throw new InvalidDataException("The existing "+collection+" setting must be an object; no configuration was changed.");
  var servers=root[collection] as JsonObject;if(servers==null){servers=[];root[collection]=servers;}
  // The existing entry is cloned, so keys such as env survive, while servers[serverName] keeps its
  // old value for the comparison below.
  var entry=servers[serverName]?.DeepClone() as JsonObject??[];
  // Keys for a URL-based transport are dropped, because the entry is rewritten as a command
  // launch.
  foreach(var obsolete in new[]{"url","headers","auth"})entry.Remove(obsolete);
  entry["command"]=command;entry["args"]=new JsonArray(args.Select(x=>(JsonNode?)JsonValue.Create(x)).ToArray());
  // Copilot entries also need an explicit stdio type and a working directory; Claude entries get
  // only command and args.
  if(copilot){entry["type"]="stdio";entry["cwd"]=workingDirectory;}
  var before=servers[serverName]?.ToJsonString()??"";var after=entry.ToJsonString();if(string.Equals(before,after,StringComparison.Ordinal))return false;
  servers[serverName]=entry;await WriteJsonAtomicallyAsync(path,root,original,token);return true;
 }
 private static async Task<bool>RemoveJsonAsync(string path,string collection,string serverName,CancellationToken token)
 {
  // Returns false without writing when the file, the collection or the server key is missing.
  if(!File.Exists(path))return false;var original=await File.ReadAllBytesAsync(path,token);var root=ParseJsonObject(Encoding.UTF8.GetString(original));
  if(root[collection] is not JsonObject servers||!servers.Remove(serverName))return false;await WriteJsonAtomicallyAsync(path,root,original,token);return true;
 }
 private static bool JsonContainsServer(string path,string collection,string serverName)
 {
  if(!File.Exists(path))return false;var root=ParseJsonObject(File.ReadAllText(path,Encoding.UTF8));
  return root[collection] is JsonObject servers&&servers.ContainsKey(serverName);
 }
 private static async Task<JsonObject>ReadJsonObjectAsync(string path,CancellationToken token)
 {
  if(!File.Exists(path))return[];var text=await File.ReadAllTextAsync(path,Encoding.UTF8,token);return string.IsNullOrWhiteSpace(text)?[]:ParseJsonObject(text);
 }
 /// <summary>
 /// Trailing commas and comments are tolerated on read. A rewrite serializes only the parsed nodes,
 /// so comments do not appear in the written file.
 /// </summary>
 private static JsonObject ParseJsonObject(string text)=>JsonNode.Parse(text,new(),new JsonDocumentOptions{AllowTrailingCommas=true,CommentHandling=JsonCommentHandling.Skip})as JsonObject??throw new InvalidDataException("The desktop MCP config must contain a JSON object.");
 /// <summary>
 /// The content is written to a hidden temporary file in the same folder, flushed to disk, and
 /// re-parsed. The target's bytes are compared with the original once more, and only then is the
 /// temporary file moved over the target.
 /// </summary>
 private static async Task WriteJsonAtomicallyAsync(string path,JsonObject root,byte[]?original,CancellationToken token)
 {
  var folder=Path.GetDirectoryName(path)??throw new InvalidOperationException("Could not determine the MCP config folder.");Directory.CreateDirectory(folder);
  // The random suffix, together with CreateNew, keeps two concurrent writers from sharing a
  // temporary file.
  var temporary=Path.Combine(folder,"."+Path.GetFileName(path)+"."+Guid.NewGuid().ToString("N")+".tmp");
  try
  {
   // The output is indented UTF-8 without a byte-order mark, ending in a newline.
   var bytes=new UTF8Encoding(false).GetBytes(root.ToJsonString(JsonOptions)+Environment.NewLine);
   // On Unix the temporary file is created readable and writable by the owner only, and the move
   // carries that mode onto the config.
   await using(var stream=new FileStream(temporary,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,Share=FileShare.None,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite}))
   {
    // Flush(true) asks the OS to push the bytes to storage before the file is verified and moved.
    await stream.WriteAsync(bytes,token);await stream.FlushAsync(token);stream.Flush(true);
   }
   if(JsonNode.Parse(await File.ReadAllTextAsync(temporary,token))is not JsonObject)throw new InvalidDataException("The temporary MCP config could not be verified.");
   var currentOriginal=File.Exists(path)?await File.ReadAllBytesAsync(path,token):null;
   if(currentOriginal!=null||original!=null)
   {
    if(currentOriginal==null||original==null||!currentOriginal.AsSpan().SequenceEqual(original))
     throw new InvalidOperationException("The client configuration changed during setup. Retry; no newer changes were replaced.");
   }
   // After a successful move the temporary path no longer exists, so the cleanup in finally only
   // removes leftovers from failed attempts.
   File.Move(temporary,path,true);
  }
  finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}
 }
 /// <summary>
 /// Copilot and non-macOS hosts only get instructions. On macOS, pkill -x stops the process whose
 /// name exactly matches "ChatGPT" or "Claude", waits 700 ms, and relaunches it with open -a. Any
 /// exception turns into a manual-restart message.
 /// </summary>
 private static async Task<string>RestartHostAsync(RemoteMcpHost host,CancellationToken token)
 {
  if(host==RemoteMcpHost.Copilot)return "Reload VS Code and approve this MCP server in the default profile. Named profiles are configured separately.";
  if(!OperatingSystem.IsMacOS())return HostName(host)+" must be fully restarted to load the Remote MCP.";
  var processName=host==RemoteMcpHost.ChatGptDesktop?"ChatGPT":"Claude";
  try
  {
   var repeated=new ProcessStartInfo("pkill");repeated.ArgumentList.Add("-x");repeated.ArgumentList.Add(processName);repeated.UseShellExecute=false;repeated.CreateNoWindow=true;
   using(var stop=Process.Start(repeated)){if(stop!=null)await stop.WaitForExitAsync(token);}
   await Task.Delay(700,token);Process.Start(new ProcessStartInfo("open"){ArgumentList={"-a",processName},UseShellExecute=false,CreateNoWindow=true});return HostName(host)+" was restarted so the Remote MCP can load.";
  }catch{return "Fully quit and reopen "+HostName(host)+" so it can load the Remote MCP.";}
 }
 /// <summary>
 /// Every host that is not one of the four named values falls through to the Copilot label.
 /// </summary>
 internal static string HostName(RemoteMcpHost host)=>host==RemoteMcpHost.ChatGptDesktop?"GPT Desktop":host==RemoteMcpHost.ClaudeDesktop?"Claude Desktop":host==RemoteMcpHost.Hermes?"Hermes":host==RemoteMcpHost.OpenClaw?"OpenClaw":"Copilot (VS Code default profile)";
 /// <summary>
 /// The VS Code user-level mcp.json for the default profile, located under AppData,
 /// Library/Application Support or ~/.config depending on the OS.
 /// </summary>
 private static string CopilotConfigPath()=>OperatingSystem.IsWindows()
  ?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Code","User","mcp.json")
  :OperatingSystem.IsMacOS()?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Library","Application Support","Code","User","mcp.json")
  :Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".config","Code","User","mcp.json");
 /// <summary>
 /// A non-blank path from the options resolver wins. Otherwise each PATH entry is searched first,
 /// followed by fixed fallback folders; on Windows .exe is tried before .cmd. The first existing
 /// file is returned, and if none exists the method throws.
 /// </summary>
 private string ResolveCli(RemoteMcpHost host)
 {
  var command=host==RemoteMcpHost.Hermes?"hermes":"openclaw";var preferred=_options.CliResolver?.Invoke(command);
  if(!string.IsNullOrWhiteSpace(preferred))return preferred;
  var pathEntries=(Environment.GetEnvironmentVariable("PATH") ?? "")
   .Split(Path.PathSeparator,StringSplitOptions.RemoveEmptyEntries);
  var candidates=pathEntries.ToList();
  var home=Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
  candidates.AddRange([Path.Combine(home,".local","bin"),Path.Combine(home,".hermes","bin"),
   Path.Combine(home,".hermes","hermes-agent",".venv","bin"),"/opt/homebrew/bin","/usr/local/bin"]);
  foreach(var directory in candidates)foreach(var extension in OperatingSystem.IsWindows()?(new[]{".exe",".cmd"}):(new[]{""}))
  {var path=Path.Combine(directory.Trim('"'),command+extension);if(File.Exists(path))return path;}
  throw new InvalidOperationException(HostName(host)+" CLI was not found. Install it or make its supported CLI available before connecting.");
 }
}
