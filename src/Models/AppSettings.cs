/*
 * Holds user preferences as settable properties with defaults: the Explorer executable path under
 * the roaming application data folder, the WebSocket port, and a nested outer-window placement.
 */
using System.IO;

namespace TeldaDor.Companion.Models;

/// <summary>
/// User preferences.
/// </summary>
public sealed class AppSettings
{
    public const int DefaultWebSocketPort = 4321;

    /// <summary>
    /// Recomputed on each read, so it follows the current user's application data folder.
    /// </summary>
    public static string DefaultExplorerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TeldaDor",
        "7.1",
        "AirCityExplorer",
        "Binaries",
        "Win64",
        "TeldaDor.exe");

    public string ExplorerExecutablePath { get; set; } = DefaultExplorerPath;

    public int WebSocketPort { get; set; } = DefaultWebSocketPort;

    /// <summary>
    /// Each settings instance starts with its own placement object.
    /// </summary>
    public SavedWindowPlacement Placement { get; set; } = new();
}

/// <summary>
/// Saved outer-window placement.
/// </summary>
public sealed class SavedWindowPlacement
{
    public int Left { get; set; } = 100;

    public int Top { get; set; } = 100;

    public int Width { get; set; } = 1600;

    public int Height { get; set; } = 900;

    public bool HasSavedPlacement { get; set; }

    public bool Topmost { get; set; }
}
