namespace TeldaDor.Companion.Models;

/// <summary>
/// The attached Explorer window and everything captured at attach time to put it back on detach.
/// </summary>
public sealed record WindowSessionSnapshot(
    nint WindowHandle,
    int ProcessId,
    string ExecutablePath,
    nint OriginalStyle,
    nint OriginalExtendedStyle,
    WindowBounds OriginalBounds,
    bool WasTopmost);
