// The MCP server that AI clients start as `node central-brain-mcp-server.js --root <project folder>`.
// It speaks MCP on stdio and hands every request on to the Central Brain program itself, run in its
// MCP mode (`--run-mcp-stdio --root <project folder>`), which holds the tools, the licence check and
// the project's content. The program is CENTRAL_BRAIN_MCP_EXECUTABLE when set (the .mcpb bundle sets
// it), else the app beside this folder (LorraNor.FenviTia, or LorraNor.FenviTia.dll run with dotnet).
import { existsSync } from "node:fs";
import path from "node:path";
import { fileURLToPath } from "node:url";
import { Server } from "@modelcontextprotocol/sdk/server/index.js";
import { StdioServerTransport } from "@modelcontextprotocol/sdk/server/stdio.js";
import { Client } from "@modelcontextprotocol/sdk/client/index.js";
import { StdioClientTransport } from "@modelcontextprotocol/sdk/client/stdio.js";
import { ListToolsRequestSchema, CallToolRequestSchema } from "@modelcontextprotocol/sdk/types.js";

const here = path.dirname(fileURLToPath(import.meta.url));
const rootIndex = process.argv.indexOf("--root");
const root = rootIndex >= 0 ? process.argv[rootIndex + 1] : "";
if (!root) {
  process.stderr.write("Usage: node central-brain-mcp-server.js --root <project folder>\n");
  process.exit(2);
}

function resolveProgram() {
  const configured = process.env.CENTRAL_BRAIN_MCP_EXECUTABLE;
  if (configured && existsSync(configured)) return { command: configured, args: [] };
  for (const folder of [path.join(here, ".."), path.join(here, "..", "..", "MacOS")]) {
    const executable = path.join(folder, process.platform === "win32" ? "LorraNor.FenviTia.exe" : "LorraNor.FenviTia");
    if (existsSync(executable)) return { command: executable, args: [] };
    const assembly = path.join(folder, "LorraNor.FenviTia.dll");
    if (existsSync(assembly)) return { command: "dotnet", args: [assembly] };
  }
  throw new Error("The Central Brain program was not found. Set CENTRAL_BRAIN_MCP_EXECUTABLE to its path.");
}

const program = resolveProgram();
const backend = new Client({ name: "central-brain-mcp-bridge", version: "1.0.0" });
await backend.connect(new StdioClientTransport({
  command: program.command,
  args: [...program.args, "--run-mcp-stdio", "--root", root],
  stderr: "inherit"
}));

const server = new Server({ name: "central-brain", version: "1.0.0" }, { capabilities: { tools: {} } });
server.setRequestHandler(ListToolsRequestSchema, async (request) => backend.listTools(request.params));
server.setRequestHandler(CallToolRequestSchema, async (request) => backend.callTool(request.params));
await server.connect(new StdioServerTransport());
// The client closing stdin ends the session; the program in MCP mode is ended with it.
process.stdin.on("end", async () => { await backend.close(); process.exit(0); });
