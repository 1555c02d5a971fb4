namespace SnatchIt.Core;

/// <summary>
/// A 2D point in logical canvas coordinates.
/// </summary>
public readonly record struct CanvasPoint(double X, double Y);
