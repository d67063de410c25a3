using System;
using System.Linq;
using System.Threading.Tasks;

namespace FileToolsLocal.Mac;

/// <summary>
/// Operating-system side of Quick Add: the global shortcut and the selection in other apps. This
/// build has no native helper for either, so a shortcut is checked and then refused with the reason,
/// and the wheel opened from inside the app takes files dropped onto a project instead.
/// </summary>
public sealed class NativeAssetActivation : IDisposable
{
    private static readonly string[] Modifiers = ["Ctrl", "Control", "Alt", "Option", "Shift", "Meta", "Cmd", "Command", "Win"];

    /// <summary>
    /// Raised when the registered shortcut is pressed; never raised while no shortcut is registered.
    /// </summary>
    public event EventHandler<AssetActivationEventArgs>? Activated;

    /// <summary>
    /// The global mouse state is not readable without a native helper, so the button counts as up.
    /// </summary>
    public static bool IsPrimaryButtonDown => false;

    public bool TryRegister(string shortcut, out string error)
    {
        var parts = (shortcut ?? "").Split('+', StringSplitOptions.TrimEntries);
        var key = parts[^1];
        if (parts.Length < 2
            || parts[..^1].Any(part => !Modifiers.Contains(part, StringComparer.OrdinalIgnoreCase))
            || !(key.Equals("Space", StringComparison.OrdinalIgnoreCase) || key.Length == 1 && char.IsAsciiLetter(key[0])))
        {
            error = $"\"{shortcut}\" is not a valid shortcut; use Ctrl, Alt, Shift, or Meta with Space or a letter";
            return false;
        }
        error = OperatingSystem.IsLinux()
            ? "Global shortcuts cannot be registered on this Linux desktop; use Quick Add from the Central Brain window"
            : "Global shortcuts need the native Quick Add helper, which this build does not include";
        return false;
    }

    public void Unregister()
    {
        // Nothing is registered with the operating system, so there is nothing to release.
    }

    public Task<AssetSelectionSnapshot> CaptureSelectionAsync(AssetActivationEventArgs? invocation)
        => Task.FromResult(new AssetSelectionSnapshot(
            Array.Empty<string>(),
            "Native",
            AssetSelectionStatus.Unsupported,
            "The selection in other apps can't be read here. Drop files onto a project.",
            false,
            invocation?.PointerX,
            invocation?.PointerY));

    public void Dispose()
    {
        Unregister();
        Activated = null;
    }
}
