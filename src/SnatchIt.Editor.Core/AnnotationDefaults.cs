/*
 * Builds a new annotation with starting styles for a given kind. Text gets a placeholder string, a
 * bold 24-point font, no outline and zero thickness, while every other kind gets a 10-wide
 * outline. Arrow, curved arrow and spline kinds also get geometry entries in ToolSettings, stored
 * as JSON elements.
 */
using SnatchIt.Core;
using System.Text.Json;

namespace SnatchIt.Editor.Core;

public static class AnnotationDefaults
{
    public static AnnotationObject Create(AnnotationKind kind, CanvasRect bounds)
    {
        // None is the unset default of AnnotationObject.Kind, so it is rejected as a kind to
        // create.
        if (kind == AnnotationKind.None)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // For Arrow and CurvedArrow, the stored SharpArrow end style is the same value
        // ConnectorGeometry.GetEndStyle falls back to when the key is missing. Any kind without a
        // case gets an empty settings dictionary.
        return new AnnotationObject
        {
            Kind = kind,
            Bounds = bounds,
            Color = ArgbColor.Black,
            Fill = new ArgbColor(0, 255, 0, 0),
            Outline = kind == AnnotationKind.Text ? ArgbColor.Transparent : new ArgbColor(255, 255, 0, 0),
            Thickness = kind == AnnotationKind.Text ? 0 : 10,
            Text = kind == AnnotationKind.Text ? "Text" : null,
            Font = kind == AnnotationKind.Text ? new FontProperties { Size = 24, Bold = true } : null,
            ToolSettings = kind switch
            {
                AnnotationKind.CurvedArrow => new()
                {
                    ["geometry.bend"] = JsonSerializer.SerializeToElement(35d),
                    ["geometry.splinePoints"] = JsonSerializer.SerializeToElement(SplineGeometry.GetDefaultPoints(AnnotationKind.CurvedArrow)),
                    ["geometry.pointEditingEnabled"] = JsonSerializer.SerializeToElement(true),
                    ["geometry.pointsModified"] = JsonSerializer.SerializeToElement(true),
                    ["geometry.connectorEndStyle"] = JsonSerializer.SerializeToElement(ConnectorEndStyle.SharpArrow.ToString()),
                },
                AnnotationKind.Arrow => new()
                {
                    ["geometry.connectorEndStyle"] = JsonSerializer.SerializeToElement(ConnectorEndStyle.SharpArrow.ToString()),
                },
                AnnotationKind.Spline => new()
                {
                    ["geometry.splinePoints"] = JsonSerializer.SerializeToElement(SplineGeometry.DefaultPoints),
                    ["geometry.splineArrowhead"] = JsonSerializer.SerializeToElement(false),
                    ["geometry.pointEditingEnabled"] = JsonSerializer.SerializeToElement(true),
                    ["geometry.pointsModified"] = JsonSerializer.SerializeToElement(true),
                },
                _ => [],
            },
        };
    }
}
