/*
 * Persists JSON data with a backup and crash-safe replacement. Write stages text in a uniquely
 * named temp file and swaps it in, keeping the previous file as ".bak". ReadWithRecovery falls
 * back to that backup and rewrites the primary from it. AcquireLock serialises writers through an
 * exclusive ".lock" file held open until disposed.
 */
namespace FileToolsLocal.Core;

internal static class AtomicJsonFile
{
    public static IDisposable AcquireLock(string path)
    {
        var lockPath = Path.GetFullPath(path) + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath) ?? ".");
        // If the lock stays busy past 15 seconds, the when-filter fails and the IOException
        // reaches the caller.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            // FileShare.None makes this open exclusive; disposing the returned stream releases the
            // lock.
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(25); }
        }
    }

    public static T? ReadWithRecovery<T>(string path) where T : class
    {
        var backupPath = path + ".bak";
        if (TryRead<T>(path, out var value))
            return value;
        if (TryRead<T>(backupPath, out value))
        {
            // Restores the primary from the backup's content before returning it.
            Write(path, Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented));
            return value;
        }
        throw new InvalidDataException($"Could not read JSON data from '{path}' or its backup '{backupPath}'.");
    }

    public static bool TryRead<T>(string path, out T? value) where T : class
    {
        value = null;
        if (!File.Exists(path))
            return false;
        try
        {
            value = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            // A file holding the JSON literal null also counts as unreadable. Exceptions other
            // than JSON and IO errors propagate.
            return value != null;
        }
        catch (Newtonsoft.Json.JsonException) { return false; }
        catch (IOException) { return false; }
    }

    public static void Write(string path, string json)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? ".");
        // A GUID suffix gives concurrent writers distinct temp files, and CreateNew refuses to
        // overwrite one.
        var temp = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
                writer.Write(json);
                writer.Flush();
                // Flush(true) forces the bytes to disk before the swap, so the destination never
                // receives partial content.
                stream.Flush(true);
            }
            if (File.Exists(fullPath))
                File.Replace(temp, fullPath, fullPath + ".bak", true);
            else
                File.Move(temp, fullPath);
        }
        finally
        {
            // The temp file only remains when writing or the swap threw.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
