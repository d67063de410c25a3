/*
 * Checks .docx and .xlsx inputs, which are zip containers, by decompressing every entry in full
 * before fleet preparation. It throws a FleetFault when the entry count or the expanded size
 * passes fixed limits. Other extensions return at once without being opened.
 */
using System.IO.Compression;

namespace FileToolsLocal.Core;

internal static class FleetInputSafety
{
    internal static async Task VerifyContainerAsync(string path, CancellationToken token)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".docx" or ".xlsx")) return;
        using var zip = ZipFile.OpenRead(path);
        if (zip.Entries.Count > 2048) throw new FleetFault("fleet_container_limit", "Document container has too many entries.");
        long total = 0; var buffer = new byte[64 * 1024];
        foreach (var entry in zip.Entries)
        {
            long expanded = 0; await using var input = entry.Open();
            while (true)
            {
                var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) break; expanded += read; total += read;
                // Limits are 8 MiB (8,388,608 bytes) per entry and 32 MiB across all entries. The
                // check runs after each read, so work stops within one 64 KiB buffer of a limit
                // instead of after a whole entry.
                if (expanded > 8L << 20 || total > 32L << 20) throw new FleetFault("fleet_container_limit", "Expanded document exceeds the fleet preparation budget; process it on its owner.");
            }
        }
    }
}
