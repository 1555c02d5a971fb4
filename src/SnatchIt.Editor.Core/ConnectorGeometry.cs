/*
 * Reads and writes connector geometry kept in an annotation's ToolSettings. Endpoint styles are
 * stored as enum-name strings, and endpoint positions as fractions of the bounds from 0 to 1.
 * GetEndpoints returns those fractions, filling in defaults. GetCanvasEndpoints places them inside
 * the bounds and rotates them about the bounds center. MoveEndpoint goes the other way, turning a
 * dragged canvas point into new bounds and fractions. Each writer copies the settings dictionary
 * and returns a new record made with "with", leaving the passed annotation as it was.
 */
using SnatchIt.Core;
using System.Text.Json;

namespace SnatchIt.Editor.Core;

public static class ConnectorGeometry
{
    /// <summary>
    /// Index 0 reads the start key, and any other index reads the end key. A stored string, parsed
    /// without regard to case, wins. Otherwise only index 1 can default to SharpArrow, for Arrow or
    /// CurvedArrow, or for a Spline with an arrowhead. So index 2 on an Arrow with nothing stored
    /// gives None.
    /// </summary>
    public static ConnectorEndStyle GetEndStyle(AnnotationObject annotationObject, int endpointIndex)
    {
        var key = endpointIndex == 0 ? "geometry.connectorStartStyle" : "geometry.connectorEndStyle";
        if (annotationObject.ToolSettings.TryGetValue(key, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            Enum.TryParse<ConnectorEndStyle>(value.GetString(), ignoreCase: true, out var configured))
        {
            return configured;
        }

        var defaultStyle = endpointIndex == 1 &&
                           annotationObject.Kind is AnnotationKind.Arrow or AnnotationKind.CurvedArrow
            ? ConnectorEndStyle.SharpArrow
            : ConnectorEndStyle.None;
        return endpointIndex == 1 && annotationObject.Kind == AnnotationKind.Spline
               && SplineGeometry.HasArrowhead(annotationObject)
            ? ConnectorEndStyle.SharpArrow
            : defaultStyle;
    }

    public static Dictionary<string, JsonElement> WithEndStyle(
        IReadOnlyDictionary<string, JsonElement> settings,
        int endpointIndex,
        ConnectorEndStyle style)
    {
        // Copies the dictionary so the caller's settings stay untouched, then overwrites only the
        // one style key.
        var updated = new Dictionary<string, JsonElement>(settings);
        var key = endpointIndex == 0 ? "geometry.connectorStartStyle" : "geometry.connectorEndStyle";
        updated[key] = JsonSerializer.SerializeToElement(style.ToString());
        return updated;
    }

    public static AnnotationObject WithDragDirection(
        AnnotationObject annotationObject,
        CanvasPoint pressPoint,
        CanvasPoint releasePoint)
    {
        // Each axis becomes 0 or 1 depending on drag direction, so the connector runs from the
        // press corner to the release corner. For example, press (100,50) and release (20,80) give
        // start (1,0) and end (0,1).
        var (startX, endX) = NormalizeAxis(pressPoint.X, releasePoint.X);
        var (startY, endY) = NormalizeAxis(pressPoint.Y, releasePoint.Y);

        var updated = new Dictionary<string, JsonElement>(annotationObject.ToolSettings)
        {
            ["geometry.connectorStartX"] = JsonSerializer.SerializeToElement(startX),
            ["geometry.connectorStartY"] = JsonSerializer.SerializeToElement(startY),
            ["geometry.connectorEndX"] = JsonSerializer.SerializeToElement(endX),
            ["geometry.connectorEndY"] = JsonSerializer.SerializeToElement(endY),
        };
        return annotationObject with { ToolSettings = updated };
    }

    public static (CanvasPoint Start, CanvasPoint End) GetEndpoints(AnnotationObject annotationObject)
    {
        // Each missing coordinate falls back to its own default, so a partly stored set mixes
        // stored and default values.
        var start = new CanvasPoint(
            GetCoordinate(annotationObject, "geometry.connectorStartX", 0.07),
            GetCoordinate(annotationObject, "geometry.connectorStartY", 0.80));
        var end = new CanvasPoint(
            GetCoordinate(annotationObject, "geometry.connectorEndX", 0.91),
            GetCoordinate(annotationObject, "geometry.connectorEndY", 0.18));
        return (start, end);
    }

    /// <summary>
    /// Example: bounds (10,20,100,50) with start fraction (0,1) and no rotation give canvas point
    /// (10,70). Rotation then turns it about the center (60,45).
    /// </summary>
    public static (CanvasPoint Start, CanvasPoint End) GetCanvasEndpoints(AnnotationObject annotationObject)
    {
        var (normalizedStart, normalizedEnd) = GetEndpoints(annotationObject);
        var center = new CanvasPoint(
            annotationObject.Bounds.X + annotationObject.Bounds.Width / 2,
            annotationObject.Bounds.Y + annotationObject.Bounds.Height / 2);
        return (
            Rotate(ToCanvasPoint(annotationObject.Bounds, normalizedStart), center, annotationObject.RotationDegrees),
            Rotate(ToCanvasPoint(annotationObject.Bounds, normalizedEnd), center, annotationObject.RotationDegrees));
    }

    public static AnnotationObject MoveEndpoint(AnnotationObject annotationObject, int endpointIndex, CanvasPoint point)
    {
        // Arrow and the other kinds not listed, indexes outside 0 and 1, and NaN or infinite
        // points all return the annotation unchanged.
        if (annotationObject.Kind is not (AnnotationKind.Spline or AnnotationKind.CurvedArrow or AnnotationKind.CurvedConnector)
            || endpointIndex is < 0 or > 1 || !double.IsFinite(point.X) || !double.IsFinite(point.Y))
        {
            return annotationObject;
        }

        var endpoints = GetCanvasEndpoints(annotationObject);
        var start = endpointIndex == 0 ? point : endpoints.Start;
        var end = endpointIndex == 1 ? point : endpoints.End;
        // Unrotating about the midpoint of the new endpoints keeps that midpoint as the new bounds
        // center. Rotating back about the bounds center in GetCanvasEndpoints then lands exactly
        // on the dragged points.
        var center = new CanvasPoint((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        var unrotatedStart = Rotate(start, center, -annotationObject.RotationDegrees);
        var unrotatedEnd = Rotate(end, center, -annotationObject.RotationDegrees);
        var left = Math.Min(unrotatedStart.X, unrotatedEnd.X);
        var top = Math.Min(unrotatedStart.Y, unrotatedEnd.Y);
        // A minimum size of 1 keeps the fraction divisions below from dividing by zero.
        var width = Math.Max(1, Math.Abs(unrotatedEnd.X - unrotatedStart.X));
        var height = Math.Max(1, Math.Abs(unrotatedEnd.Y - unrotatedStart.Y));
        // When the span is under 1, the 1-wide box is centered on the midpoint. For example, both
        // X values at 40 give left 39.5 and X fractions of 0.5.
        if (Math.Abs(unrotatedEnd.X - unrotatedStart.X) < 1)
        {
            left = center.X - 0.5;
        }

        if (Math.Abs(unrotatedEnd.Y - unrotatedStart.Y) < 1)
        {
            top = center.Y - 0.5;
        }

        var bounds = new CanvasRect(left, top, width, height);
        var updated = new Dictionary<string, JsonElement>(annotationObject.ToolSettings)
        {
            ["geometry.connectorStartX"] = JsonSerializer.SerializeToElement((unrotatedStart.X - left) / width),
            ["geometry.connectorStartY"] = JsonSerializer.SerializeToElement((unrotatedStart.Y - top) / height),
            ["geometry.connectorEndX"] = JsonSerializer.SerializeToElement((unrotatedEnd.X - left) / width),
            ["geometry.connectorEndY"] = JsonSerializer.SerializeToElement((unrotatedEnd.Y - top) / height),
        };
        return annotationObject with { Bounds = bounds, ToolSettings = updated };
    }

    private static CanvasPoint ToCanvasPoint(CanvasRect bounds, CanvasPoint point)
    {
        return new CanvasPoint(
            bounds.X + point.X * bounds.Width,
            bounds.Y + point.Y * bounds.Height);
    }

    private static CanvasPoint Rotate(CanvasPoint point, CanvasPoint center, double degrees)
    {
        // A positive angle turns a point from +X toward +Y. Negating the angle undoes the turn.
        var radians = degrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new CanvasPoint(
            center.X + dx * cos - dy * sin,
            center.Y + dx * sin + dy * cos);
    }

    private static double GetCoordinate(AnnotationObject annotationObject, string key, double defaultValue)
    {
        // Numeric values are clamped, so 1.4 reads as 1 and -0.2 reads as 0. A missing key uses
        // the default.
        return annotationObject.ToolSettings.TryGetValue(key, out var value) && value.TryGetDouble(out var parsed)
            ? Math.Clamp(parsed, 0, 1)
            : defaultValue;
    }

    private static (double Start, double End) NormalizeAxis(double press, double release)
    {
        // Press and release within 0.001 of each other on an axis put both ends at the middle of
        // that axis.
        if (Math.Abs(press - release) < 0.001)
        {
            return (0.5, 0.5);
        }

        return press < release ? (0.0, 1.0) : (1.0, 0.0);
    }
}
