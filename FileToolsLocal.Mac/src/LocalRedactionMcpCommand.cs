/*
 * Runs a single protected tool call from the command line. It reads --root and --tool, refuses to
 * run if the root is not protected, reads at most 32768 characters of JSON object arguments from
 * standard input, then prints NativeMcpServer's result as JSON. Any failure produces the same
 * generic error message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FileToolsLocal.Mac;

internal static class LocalRedactionMcpCommand
{
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Count > 0 && args[0] == "--redaction-mcp-tool";

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            var root = Path.GetFullPath(Required(args, "--root"));
            var tool = Required(args, "--tool");
            if (!FileToolsLocal.Core.LocalRedactionVisibility.IsProtected(root))
            {
                throw new InvalidDataException("The project's protection setting changed. Retry the request.");
            }
            // One extra slot detects oversize input: reading 32769 characters proves the input is
            // longer than the limit.
            var buffer = new char[32768 + 1];
            var characters = await Console.In.ReadBlockAsync(buffer, 0, buffer.Length);
            if (characters > 32768)
            {
                throw new InvalidDataException("Protected request exceeds its safety limit.");
            }
            // Empty standard input yields an empty argument object.
            var arguments = characters == 0
                ? new JsonObject()
                : JsonNode.Parse(new string(buffer, 0, characters)) as JsonObject
                    ?? throw new InvalidDataException("Protected request must be an object.");
            var result = await NativeMcpServer.CallProtectedToolAsync(root, tool, arguments);
            await Console.Out.WriteLineAsync(result.ToJsonString());
            return 0;
        }
        catch
        {
            // Every exception is reported the same way, so the exit code is the only signal of
            // which step failed.
            await Console.Error.WriteLineAsync("Protected content is unavailable. Review local redaction status in Central Brain.");
            return 1;
        }
    }

    private static string Required(IReadOnlyList<string> args, string name)
    {
        // The search starts after the mode switch and stops one short of the end, because a name
        // in last position has no value to pair with.
        for (var index = 1; index + 1 < args.Count; index++)
        {
            if (args[index] == name) return args[index + 1];
        }
        throw new InvalidDataException("A protected tool argument is missing.");
    }
}
