/*
 * Small immutable value types for canvas geometry, pixel dimensions and ARGB colors, compared by
 * value as record structs.
 */
namespace SnatchIt.Core;

public readonly record struct CanvasRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// A zero or negative width or height counts as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

public readonly record struct PixelSize(int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

public readonly record struct ArgbColor(byte Alpha, byte Red, byte Green, byte Blue)
{
    public static ArgbColor Transparent => new(0, 0, 0, 0);
    public static ArgbColor Black => new(255, 0, 0, 0);
    public static ArgbColor White => new(255, 255, 255, 255);
}
