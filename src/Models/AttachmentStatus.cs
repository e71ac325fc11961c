namespace TeldaDor.Companion.Models;

/// <summary>
/// What the status panel shows about the attachment. The optional values are set only while
/// attached.
/// </summary>
public sealed record AttachmentStatus(
    bool IsAttached,
    string State,
    int? ProcessId = null,
    string? WindowTitle = null,
    string? WindowClass = null,
    string? Bounds = null,
    uint? Dpi = null);
