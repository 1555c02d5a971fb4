/*
 * Produces, stores and reads back the control points of annotation shapes in unit coordinates,
 * where 0 to 1 spans each axis. Points and flags live in an annotation's ToolSettings dictionary
 * as JSON under "geometry.*" keys. GetPoints reads the stored points and falls back to per-kind
 * defaults when they are missing or invalid. WithPoints, WithArrowhead and EnablePointEditing
 * return copied dictionaries instead of changing the input, so callers must keep the returned
 * dictionary. Flags count only when stored as JSON booleans, and Spline and CurvedArrow report
 * point editing and modification as always on.
 */
using SnatchIt.Core;
using System.Text.Json;

namespace SnatchIt.Editor.Core;

public static class SplineGeometry
{
    /// <summary>
    /// Wave-shaped fallback used for Spline and for any kind without its own entry; DefaultPoints
    /// hands out this shared array through a read-only interface.
    /// </summary>
    private static readonly CanvasPoint[] DefaultPointValues =
    [
        new(0.05, 0.72),
        new(0.25, 0.18),
        new(0.48, 0.82),
        new(0.72, 0.24),
        new(0.95, 0.55)
    ];

    public static IReadOnlyList<CanvasPoint> DefaultPoints => DefaultPointValues;

    /// <summary>
    /// Every entry is in unit coordinates. Shape kinds list their vertices in order around the
    /// outline, for example Rectangle goes clockwise from the top-left corner. Every call except
    /// the fallback builds a new array.
    /// </summary>
    public static IReadOnlyList<CanvasPoint> GetDefaultPoints(AnnotationKind kind)
    {
        return kind switch
        {
            AnnotationKind.Line or AnnotationKind.Arrow => [new(0.05, 0.8), new(0.28, 0.63), new(0.5, 0.49), new(0.72, 0.32), new(0.95, 0.18)],
            AnnotationKind.CurvedArrow => GetBentConnectorPoints(35),
            AnnotationKind.Rectangle or AnnotationKind.RoundedRectangle => [new(0, 0), new(1, 0), new(1, 1), new(0, 1)],
            AnnotationKind.Ellipse => [new(0.5, 0), new(0.85, 0.15), new(1, 0.5), new(0.85, 0.85), new(0.5, 1), new(0.15, 0.85), new(0, 0.5), new(0.15, 0.15)],
            AnnotationKind.Triangle => [new(0.5, 0.03), new(0.97, 0.96), new(0.03, 0.96)],
            AnnotationKind.Diamond => [new(0.5, 0.02), new(0.98, 0.5), new(0.5, 0.98), new(0.02, 0.5)],
            AnnotationKind.Hexagon => [new(0.25, 0.03), new(0.75, 0.03), new(0.98, 0.5), new(0.75, 0.97), new(0.25, 0.97), new(0.02, 0.5)],
            AnnotationKind.Star => [new(0.5, 0.02), new(0.61, 0.36), new(0.97, 0.36), new(0.68, 0.57), new(0.79, 0.94), new(0.5, 0.72), new(0.21, 0.94), new(0.32, 0.57), new(0.03, 0.36), new(0.39, 0.36)],
            AnnotationKind.Heart => [new(0.5, 0.94), new(0.14, 0.62), new(0.07, 0.32), new(0.25, 0.12), new(0.5, 0.23), new(0.75, 0.12), new(0.93, 0.32), new(0.86, 0.62)],
            AnnotationKind.Callout => [new(0, 0), new(1, 0), new(1, 0.75), new(0.62, 0.75), new(0.48, 1), new(0.42, 0.75), new(0, 0.75)],
            _ => DefaultPointValues
        };
    }

    /// <summary>
    /// Places five points at t = 0, 0.25, 0.5, 0.75, 1 on the straight line from (0.05, 0.8) to
    /// (0.95, 0.18). Each point is pushed along the line's unit normal by sin(πt)·bendScale, so the
    /// endpoints stay put and the middle bulges most. With bend 35, bendScale ≈ 0.184 and the
    /// normal is ≈ (0.567, 0.823), so the midpoint (0.5, 0.49) moves to ≈ (0.604, 0.642).
    /// </summary>
    public static IReadOnlyList<CanvasPoint> GetBentConnectorPoints(double bend)
    {
        var start = new CanvasPoint(0.05, 0.8);
        var end = new CanvasPoint(0.95, 0.18);
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var normalX = -deltaY / length;
        var normalY = deltaX / length;
        // Bend is limited to ±100, which gives an offset of at most about 0.526. At that size the
        // t = 0.25 point reaches y ≈ 1.02, and the final Clamp pulls it back to 1.
        var bendScale = Math.Clamp(bend, -100, 100) / 190d;
        return Enumerable.Range(0, 5)
            .Select(index => index / 4d)
            .Select(position => new CanvasPoint(
                start.X + deltaX * position + normalX * Math.Sin(Math.PI * position) * bendScale,
                start.Y + deltaY * position + normalY * Math.Sin(Math.PI * position) * bendScale))
            .Select(Clamp)
            .ToArray();
    }

    /// <summary>
    /// Uses the stored points only when the JSON is an array of at least two points with finite
    /// coordinates, then clamps each one into the unit square. JSON of the wrong shape throws
    /// JsonException, which is swallowed so the kind's defaults are returned.
    /// </summary>
    public static IReadOnlyList<CanvasPoint> GetPoints(AnnotationObject annotationObject)
    {
        if (annotationObject.ToolSettings.TryGetValue("geometry.splinePoints", out var value))
        {
            try
            {
                if (JsonSerializer.Deserialize<CanvasPoint[]>(value) is { Length: >= 2 } points && points.All(IsFinite))
                {
                    return points.Select(Clamp).ToArray();
                }
            }
            catch (JsonException)
            {
            }
        }

        return GetDefaultPoints(annotationObject.Kind);
    }

    /// <summary>
    /// For other kinds the flag must be a JSON true or false. Checking ValueKind first keeps
    /// GetBoolean from throwing on strings, numbers or null, which therefore count as false.
    /// </summary>
    public static bool IsPointEditingEnabled(AnnotationObject annotationObject)
    {
        return annotationObject.Kind is AnnotationKind.Spline or AnnotationKind.CurvedArrow
            || (annotationObject.ToolSettings.TryGetValue("geometry.pointEditingEnabled", out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                && value.GetBoolean());
    }

    public static bool ArePointsModified(AnnotationObject annotationObject)
    {
        return annotationObject.Kind is AnnotationKind.Spline or AnnotationKind.CurvedArrow
            || (annotationObject.ToolSettings.TryGetValue("geometry.pointsModified", out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                && value.GetBoolean());
    }

    /// <summary>
    /// Unlike the two flags above, no kind is exempt: only an explicit JSON true enables the
    /// arrowhead.
    /// </summary>
    public static bool HasArrowhead(AnnotationObject annotationObject)
    {
        return annotationObject.ToolSettings.TryGetValue("geometry.splineArrowhead", out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            && value.GetBoolean();
    }

    /// <summary>
    /// Copies the settings and overwrites the points, sets point editing to true and sets the
    /// modified flag from markModified. With snapEndpoints, the first and last clamped points are
    /// also written as connector start and end, so a non-empty list is needed or clamped[0] throws.
    /// </summary>
    public static Dictionary<string, JsonElement> WithPoints(
        IReadOnlyDictionary<string, JsonElement> settings,
        IReadOnlyList<CanvasPoint> points,
        bool markModified = true,
        bool snapEndpoints = false)
    {
        var clamped = points.Select(Clamp).ToArray();
        var updated = new Dictionary<string, JsonElement>(settings)
        {
            ["geometry.splinePoints"] = JsonSerializer.SerializeToElement(clamped),
            ["geometry.pointEditingEnabled"] = JsonSerializer.SerializeToElement(true),
            ["geometry.pointsModified"] = JsonSerializer.SerializeToElement(markModified)
        };
        if (snapEndpoints)
        {
            updated["geometry.connectorStartX"] = JsonSerializer.SerializeToElement(clamped[0].X);
            updated["geometry.connectorStartY"] = JsonSerializer.SerializeToElement(clamped[0].Y);
            updated["geometry.connectorEndX"] = JsonSerializer.SerializeToElement(clamped[^1].X);
            updated["geometry.connectorEndY"] = JsonSerializer.SerializeToElement(clamped[^1].Y);
        }

        return updated;
    }

    /// <summary>
    /// Seeds the kind's default points with markModified false, so ArePointsModified stays false
    /// for ordinary shapes until the points are actually changed.
    /// </summary>
    public static Dictionary<string, JsonElement> EnablePointEditing(AnnotationObject annotationObject)
    {
        return WithPoints(annotationObject.ToolSettings, GetDefaultPoints(annotationObject.Kind), markModified: false);
    }

    public static Dictionary<string, JsonElement> WithArrowhead(IReadOnlyDictionary<string, JsonElement> settings, bool enabled)
    {
        return new Dictionary<string, JsonElement>(settings)
        {
            ["geometry.splineArrowhead"] = JsonSerializer.SerializeToElement(enabled)
        };
    }

    /// <summary>
    /// Needed before clamping because Math.Clamp returns NaN unchanged.
    /// </summary>
    private static bool IsFinite(CanvasPoint point)
    {
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }

    /// <summary>
    /// Forces both coordinates into [0, 1], so (1.2, -0.1) becomes (1, 0).
    /// </summary>
    private static CanvasPoint Clamp(CanvasPoint point)
    {
        return new CanvasPoint(Math.Clamp(point.X, 0, 1), Math.Clamp(point.Y, 0, 1));
    }
}
