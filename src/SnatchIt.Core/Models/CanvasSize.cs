namespace SnatchIt.Core;

/// <summary>
/// A 2D size in logical canvas coordinates.
/// </summary>
public readonly record struct CanvasSize(double Width, double Height);
