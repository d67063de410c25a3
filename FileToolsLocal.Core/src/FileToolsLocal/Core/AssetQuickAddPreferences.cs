/*
 * Stores the quick-add shortcut and up to eight project slots as JSON and keeps the slots in line
 * with the projects marked as favourites. Load and Save both run Validate, so only well-formed
 * settings are read or written. SynchronizeFavorites drops slots whose project is no longer a
 * favourite, refreshes names and fills free slots with new favourites.
 * AssetQuickAddSelectionSnapshot turns a path selection into a fixed, de-duplicated list.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace FileToolsLocal.Core;

public sealed class AssetQuickAddSlot
{
    public int Slot { get; set; }
    public string ProjectId { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class AssetQuickAddPreferences
{
    public bool Enabled { get; set; }
    public string Shortcut { get; set; } = "Ctrl+Alt+Shift+Space";
    public List<AssetQuickAddSlot> Slots { get; set; } = [];

    public void SynchronizeFavorites(IEnumerable<ProjectRegistryItem> projects)
    {
        // ToDictionary throws if two projects share a ProjectId.
        var all = projects.ToDictionary(p => p.ProjectId, StringComparer.Ordinal);
        Slots ??= [];
        // Runs before any change, so a corrupt slot list throws instead of being silently
        // repaired.
        Validate();

        // A slot is removed only when its project is known and not a favourite; slots for unknown
        // projects stay.
        Slots.RemoveAll(slot => all.TryGetValue(slot.ProjectId, out var project) && !project.IsFavorite);
        foreach (var slot in Slots)
            if (all.TryGetValue(slot.ProjectId, out var project))
                slot.Name = project.Name;

        // Name order, then id order, keeps slot assignment repeatable between runs.
        var favorites = all.Values.Where(p => p.IsFavorite)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.ProjectId, StringComparer.Ordinal);
        foreach (var project in favorites)
        {
            if (Slots.Any(slot => slot.ProjectId == project.ProjectId))
                continue;
            // Picks the lowest free index from 0 to 7. If slots 0 and 2 are taken, this returns 1;
            // if all eight are taken, it returns -1.
            var nextSlot = Enumerable.Range(0, 8)
                .FirstOrDefault(index => Slots.All(slot => slot.Slot != index), -1);
            if (nextSlot < 0)
                break;
            Slots.Add(new AssetQuickAddSlot
            {
                Slot = nextSlot,
                ProjectId = project.ProjectId,
                Name = project.Name
            });
        }

        Slots = Slots.OrderBy(slot => slot.Slot).ToList();
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Shortcut) || Shortcut.Length > 80)
            throw new InvalidDataException("Choose a valid quick-add shortcut.");
        // Slots are stored as 0 to 7 and shown to users as 1 to 8. Both slot numbers and project
        // ids must be unique.
        if (Slots is null || Slots.Count > 8 || Slots.Any(s =>
            s is null || s.Slot is < 0 or > 7 || string.IsNullOrWhiteSpace(s.ProjectId)) ||
            Slots.Select(s => s.Slot).Distinct().Count() != Slots.Count ||
            Slots.Select(s => s.ProjectId).Distinct(StringComparer.Ordinal).Count() != Slots.Count)
            throw new InvalidDataException("Quick-add projects must occupy separate slots from 1 through 8.");
    }

    public static AssetQuickAddPreferences Load(string path)
    {
        if (!File.Exists(path))
            return new AssetQuickAddPreferences();
        var info = new FileInfo(path);
        // The size is checked before the file is read, so an oversized file is never loaded into
        // memory.
        if (info.Length > 128 * 1024)
            throw new InvalidDataException("Quick-add settings exceed their size limit.");
        var value = JsonSerializer.Deserialize<AssetQuickAddPreferences>(File.ReadAllBytes(path))
            ?? throw new InvalidDataException("Quick-add settings are empty.");
        value.Validate();
        return value;
    }

    public void Save(string path)
    {
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The random temporary name sits beside the target, and CreateNew fails rather than
        // overwrite an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, this, new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(true);
            }

            // Overwrites the target in one move after the data has been flushed. If writing fails,
            // the finally block removes the leftover temporary file.
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

public static class AssetQuickAddSelectionSnapshot
{
    /// <summary>
    /// Drops blank entries, converts the rest to full paths and removes duplicates with
    /// ProjectAssetService.PathComparer. The array is built immediately, so later changes to the
    /// source do not affect the snapshot.
    /// </summary>
    public static ReadOnlyCollection<string> Capture(IEnumerable<string> paths)
        => Array.AsReadOnly(paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(ProjectAssetService.PathComparer)
            .ToArray());
}
