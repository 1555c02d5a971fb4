/*
 * Zoom and scroll arithmetic for the viewport: limiting zoom to 0.05–32, fitting an image inside a
 * padded viewport, and keeping one viewport point over the same content when the scale changes.
 */
using SnatchIt.Core;

namespace SnatchIt.Editor.Core;

public static class ViewportMath
{
    public const double MinimumZoom = 0.05;
    public const double MaximumZoom = 32;
    public const double ZoomStep = 1.2;

    public static double ClampZoom(double zoom)
    {
        // NaN or infinite zoom resets to 1 instead of being clamped.
        return double.IsFinite(zoom) ? Math.Clamp(zoom, MinimumZoom, MaximumZoom) : 1;
    }

    /// <summary>
    /// Subtracts padding from the viewport, scales by DPI and takes the tighter axis. Viewport
    /// 1032×632, padding 32, DPI 1 and image 2000×1000 give min(0.5, 0.6) = 0.5. Empty images, tiny
    /// viewports or non-positive DPI return 1.
    /// </summary>
    public static double CalculateFitZoom(PixelSize imageSize, CanvasSize viewportSize, double dpiScaleX, double dpiScaleY, double padding = 32)
    {
        if (imageSize.IsEmpty || viewportSize.Width <= padding || viewportSize.Height <= padding || dpiScaleX <= 0 || dpiScaleY <= 0)
        {
            return 1;
        }

        var availableWidth = (viewportSize.Width - padding) * dpiScaleX;
        var availableHeight = (viewportSize.Height - padding) * dpiScaleY;
        return ClampZoom(Math.Min(availableWidth / imageSize.Width, availableHeight / imageSize.Height));
    }

    /// <summary>
    /// The content under the anchor sits at offset + anchor, scales by the ratio, and then the
    /// anchor is subtracted again. Offset 100, anchor 50, scale 1→2 gives 150·2 − 50 = 250. Results
    /// never go below 0.
    /// </summary>
    public static CanvasPoint CalculateAnchoredOffset(
        CanvasPoint currentOffset,
        CanvasPoint anchor,
        double currentLayoutScale,
        double newLayoutScale)
    {
        if (currentLayoutScale <= 0 || newLayoutScale <= 0)
        {
            return currentOffset;
        }

        var scaleRatio = newLayoutScale / currentLayoutScale;
        return new CanvasPoint(
            Math.Max(0, (currentOffset.X + anchor.X) * scaleRatio - anchor.X),
            Math.Max(0, (currentOffset.Y + anchor.Y) * scaleRatio - anchor.Y));
    }
}
