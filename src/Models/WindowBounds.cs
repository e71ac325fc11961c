namespace TeldaDor.Companion.Models;

/// <summary>
/// An outer window rectangle in physical screen pixels.
/// </summary>
public readonly record struct WindowBounds(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// The exclusive right edge.
    /// </summary>
    public int Right => Left + Width;

    /// <summary>
    /// The exclusive bottom edge.
    /// </summary>
    public int Bottom => Top + Height;
}
