/*
 * Adds up the byte size of every file under a root with a depth-first walk on an explicit stack,
 * checking each folder and file for links before use. Files and folders share one counter that
 * throws a FleetFault past 100,000 entries. Folders or files that disappear during the scan are
 * skipped and add nothing.
 */
namespace FileToolsLocal.Core;

internal static class FleetStorageScan
{
    internal static long Measure(string root)
    {
        long total = 0; int entries = 0;
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop(); FleetSettingsStore.RejectLinks(folder);
            string[] files, folders;
            try { files = Directory.GetFiles(folder); folders = Directory.GetDirectories(folder); }
            catch (DirectoryNotFoundException) { continue; } // A legitimate job may prune or clean the folder between stack entry and enumeration.
            foreach (var file in files)
            {
                if (++entries > 100_000) throw new FleetFault("fleet_storage_limit", "Fleet temporary storage contains too many files.");
                FleetSettingsStore.RejectLinks(file);
                // A file removed after listing has Exists false or throws not-found, and in both
                // cases adds zero.
                try { var info = new FileInfo(file); if (info.Exists) total += info.Length; }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { }
            }
            foreach (var child in folders)
            {
                if (++entries > 100_000) throw new FleetFault("fleet_storage_limit", "Fleet temporary storage contains too many folders.");
                pending.Push(child);
            }
        }
        return total;
    }
}
