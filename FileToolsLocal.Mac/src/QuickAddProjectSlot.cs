namespace FileToolsLocal.Mac;

/// <summary>
/// Represents a quick-add project slot.
/// </summary>
public sealed record QuickAddProjectSlot(string ProjectId, string Name, int Slot, bool IsAvailable = true);
