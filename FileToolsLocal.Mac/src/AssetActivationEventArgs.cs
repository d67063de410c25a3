/*
 * Event data for an activation: a foreground window handle, whether a drag is active, and optional
 * pointer coordinates.
 */
namespace FileToolsLocal.Mac;

using System;

public sealed class AssetActivationEventArgs : EventArgs
{
    internal nint ForegroundWindow { get; init; }

    public bool IsDragActive { get; init; }

    public double? PointerX { get; init; }
    public double? PointerY { get; init; }
}
