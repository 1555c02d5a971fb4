namespace SnatchIt.Core;

/// <summary>
/// Describes a physical monitor attached to the system.
/// </summary>
public sealed record MonitorDescriptor(
    string DeviceName,
    CanvasRect DesktopBounds,
    PixelSize PixelSize,
    double DpiScaleX,
    double DpiScaleY,
    bool IsPrimary);
