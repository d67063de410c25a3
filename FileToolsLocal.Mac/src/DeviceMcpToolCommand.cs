/*
 * Runs one device tool when the first argument is the switch: it reads option pairs, checks the
 * license, reads a JSON object of at most 32 KiB from standard input and prints the tool's result
 * to standard output. Any exception prints only its message to standard error and returns exit
 * code 1; success returns 0.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using FileToolsLocal.Core;

namespace FileToolsLocal.Mac;

internal static class DeviceMcpToolCommand
{
    public const string CommandSwitch = "--device-mcp-tool";

    public static bool IsRequested(IReadOnlyList<string> args) => args.Count > 0 && args[0] == CommandSwitch;

    public static async Task<int> RunAsync(IReadOnlyList<string> args)
    {
        try
        {
            var rootText = "";
            var tool = "";
            for (var i = 1; i < args.Count; i += 2)
            {
                // Options come in name/value pairs after the switch, so a trailing name without a
                // value is rejected.
                if (i + 1 >= args.Count) throw new ArgumentException("Missing command option value.");
                if (args[i] == "--root") rootText = args[i + 1];
                else if (args[i] == "--tool") tool = args[i + 1];
                else throw new ArgumentException("Unsupported device tool option.");
            }
            if (string.IsNullOrWhiteSpace(rootText) || !DeviceMcpTools.Handles(tool))
                throw new ArgumentException("A root and supported device tool are required.");
            var license = await LicenseGate.CheckAsync(CancellationToken.None);
            if (!license.Licensed) throw new InvalidOperationException(LicenseGate.BlockedMessage(license));
            // One char beyond the limit lets the loop detect oversize input: 32769 chars read
            // means too long.
            var raw = new char[32 * 1024 + 1];
            int read, count = 0;
            while (count < raw.Length && (read = await Console.In.ReadAsync(raw.AsMemory(count, raw.Length - count))) > 0)
                count += read;
            if (count > 32 * 1024) throw new ArgumentException("Device tool arguments exceed 32 KiB.");
            // Valid JSON that is not an object casts to null and is rejected here.
            var parsed = JsonNode.Parse(new string(raw, 0, count)) as JsonObject ??
                         throw new ArgumentException("Device tool arguments must be a JSON object.");
            await Console.Out.WriteLineAsync(await DeviceMcpTools.HandleAsync(rootText, tool, parsed));
            return 0;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync(ex.Message);
            return 1;
        }
    }
}
