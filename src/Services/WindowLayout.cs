using TeldaDor.Companion.Models;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Pure window geometry calculations shared by the production host and unit tests.
/// </summary>
public static class WindowLayout
{
    public const int MinimumWidth = 640;
    public const int MinimumHeight = 360;

    /// <summary>
    /// Keeps a requested outer window rectangle inside the supplied monitor work area.
    /// The work area deliberately wins over the Explorer minimum size if the monitor is smaller.
    /// </summary>
    public static WindowBounds ClampToWorkArea(WindowBounds requested, WindowBounds workArea)
    {
        // Each work-area side is floored at 1, so Math.Clamp never gets a maximum below its
        // minimum, even for an empty or negative work area.
        int maximumWidth = Math.Max(1, workArea.Width);
        int maximumHeight = Math.Max(1, workArea.Height);
        // The minimum size shrinks to the work area when the monitor is smaller. For a
        // 500-pixel-wide work area the minimum and the maximum are both 500.
        int minimumWidth = Math.Min(MinimumWidth, maximumWidth);
        int minimumHeight = Math.Min(MinimumHeight, maximumHeight);

        int width = Math.Clamp(requested.Width, minimumWidth, maximumWidth);
        int height = Math.Clamp(requested.Height, minimumHeight, maximumHeight);
        // Width and height are settled first, so the position range leaves room for the whole
        // window.
        int left = Math.Clamp(requested.Left, workArea.Left, workArea.Right - width);
        int top = Math.Clamp(requested.Top, workArea.Top, workArea.Bottom - height);

        return new WindowBounds(left, top, width, height);
    }

    /// <summary>
    /// Verifies that Explorer is effectively maximized to the specified monitor work area.
    /// </summary>
    public static bool CoversMonitor(WindowBounds windowBounds, WindowBounds monitorBounds, int tolerance = 2)
    {
        // A negative tolerance counts as zero. With monitor Left 0 and tolerance 2, a window Left
        // of 2 still counts as covering.
        int safeTolerance = Math.Max(0, tolerance);
        return windowBounds.Left <= monitorBounds.Left + safeTolerance
            && windowBounds.Top <= monitorBounds.Top + safeTolerance
            && windowBounds.Right >= monitorBounds.Right - safeTolerance
            && windowBounds.Bottom >= monitorBounds.Bottom - safeTolerance;
    }

    /// <summary>
    /// Places Companion immediately above the requested Explorer geometry. The visual
    /// overlap is created by moving the Explorer geometry downward while clamping it
    /// into the monitor work area. The Companion bottom edge may overlap Explorer's top edge,
    /// and its Left/Width remain Explorer's horizontal span.
    /// </summary>
    public static WindowGroupPlacement PlaceAttachedGroup(WindowBounds requestedExplorerBounds, WindowBounds monitorWorkArea, int toolbarHeight, int overlap)
    {
        int safeToolbarHeight = Math.Clamp(toolbarHeight, 1, Math.Max(1, monitorWorkArea.Height));
        int safeOverlap = Math.Clamp(overlap, 0, safeToolbarHeight);
        // The shift is the visible toolbar height, capped so Explorer keeps at least one row.
        // Toolbar 48 with overlap 8 shifts 40, so the toolbar top lands at or below the work-area
        // top.
        int exteriorShift = Math.Clamp(safeToolbarHeight - safeOverlap, 0, Math.Max(0, monitorWorkArea.Height - 1));

        // The monitor's top is never crossed even when the visual overlap is disabled.
        WindowBounds explorerWorkArea = new(monitorWorkArea.Left, monitorWorkArea.Top + exteriorShift, monitorWorkArea.Width, monitorWorkArea.Height - exteriorShift);
        WindowBounds explorer = ClampToWorkArea(requestedExplorerBounds, explorerWorkArea);

        // The toolbar spans Explorer's horizontal range, and its bottom edge sits safeOverlap
        // pixels below Explorer's top.
        WindowBounds toolbar = new(explorer.Left, explorer.Top - safeToolbarHeight + safeOverlap, explorer.Width, safeToolbarHeight);
        return new WindowGroupPlacement(explorer, toolbar);
    }
}

/// <summary>
/// Requested geometry for the attached Explorer and Companion pair.
/// </summary>
public readonly record struct WindowGroupPlacement(WindowBounds Explorer, WindowBounds Toolbar);
