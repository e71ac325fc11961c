/*
 * Tests the window geometry helpers against a 1920×1040 work area. It also tests the check that
 * decides which windows the companion may attach to. The helpers are called with plain bounds
 * values and need no real windows.
 */
using TeldaDor.Companion.Models;
using TeldaDor.Companion.Services;
using Xunit;

namespace TeldaDor.Companion.Tests;

public sealed class WindowLayoutTests
{
    private static readonly WindowBounds WorkArea = new(0, 0, 1920, 1040);

    [Fact]
    public void ClampToWorkArea_MovesAndShrinksTheWindowInside()
    {
        // A window larger than the work area is moved to the origin and cut down to 1920×1040.
        Assert.Equal(new WindowBounds(0, 0, 1920, 1040), WindowLayout.ClampToWorkArea(new WindowBounds(-50, -20, 2500, 1200), WorkArea));
        // The 100×100 window grows to 640×360 and is shifted so its right edge lands on 1920 and
        // its bottom edge on 1040 (1920 − 640 = 1280, 1040 − 360 = 680).
        Assert.Equal(new WindowBounds(1280, 680, 640, 360), WindowLayout.ClampToWorkArea(new WindowBounds(1800, 900, 100, 100), WorkArea));
    }

    [Fact]
    public void ClampToWorkArea_MonitorSmallerThanTheMinimumGivesTheWholeWorkArea()
    {
        var small = new WindowBounds(100, 50, 500, 300);

        // The 500×300 work area is smaller than the 640×360 seen above, so the result is the work
        // area itself.
        Assert.Equal(small, WindowLayout.ClampToWorkArea(new WindowBounds(0, 0, 1600, 900), small));
    }

    [Fact]
    public void CoversMonitor_AllowsTheToleranceAndNoMore()
    {
        // Each edge is 2 pixels inside the work area (right edge 1918, bottom edge 1038), which is
        // exactly the tolerance.
        Assert.True(WindowLayout.CoversMonitor(new WindowBounds(2, 2, 1916, 1036), WorkArea, 2));
        // The left edge is 3 pixels in, one more than the tolerance allows.
        Assert.False(WindowLayout.CoversMonitor(new WindowBounds(3, 0, 1917, 1040), WorkArea, 2));
    }

    [Fact]
    public void PlaceAttachedGroup_KeepsTheRailInsideTheWorkAreaAboveExplorer()
    {
        // The explorer starts at the top of the work area, so the 48-high rail would sit above it.
        var placement = WindowLayout.PlaceAttachedGroup(new WindowBounds(200, 0, 1280, 720), WorkArea, 48, 8);

        // The explorer moves down to 48 − 8 = 40, so the rail overlaps it by 8.
        Assert.Equal(new WindowBounds(200, 40, 1280, 720), placement.Explorer);
        // The rail takes the explorer's left edge and width, and its top stays at 0.
        Assert.Equal(new WindowBounds(200, 0, 1280, 48), placement.Toolbar);
    }

    [Fact]
    public void IsAttachableWindowDescriptor_NeedsTheExactClassAndTheWholeTitle()
    {
        // Surrounding spaces and the case of the title are ignored, but the class name must match
        // exactly, and a longer title fails.
        Assert.True(WindowAttachmentService.IsAttachableWindowDescriptor("UnrealWindow", "  aircityexplorer "));
        Assert.False(WindowAttachmentService.IsAttachableWindowDescriptor("unrealwindow", "AirCityExplorer"));
        Assert.False(WindowAttachmentService.IsAttachableWindowDescriptor("UnrealWindow", "AirCityExplorer - Loading"));
    }
}
