/*
 * Serializable editor model: a document holds annotation objects, and each object carries
 * geometry, styling, optional text and font, and string-keyed JSON settings. Properties are
 * init-only, so edits make new records with "with". Unknown JSON properties are kept in
 * ExtensionData on load and written back on save.
 */
using SnatchIt.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnatchIt.Editor.Core;

public sealed record FontProperties
{
    public string Family { get; init; } = "Segoe UI";
    public double Size { get; init; } = 14;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string Alignment { get; init; } = "Left";
}

public sealed record AnnotationObject
{
    /// <summary>
    /// A new Guid is made for each constructed object. A "with" copy keeps the source's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = null!;
    /// <summary>
    /// None is the unset value, and AnnotationDefaults.Create refuses it.
    /// </summary>
    public AnnotationKind Kind { get; init; } = AnnotationKind.None;
    public CanvasRect Bounds { get; init; }
    public double RotationDegrees { get; init; }
    public int LayerOrder { get; init; }
    public ArgbColor Color { get; init; } = ArgbColor.Black;
    public ArgbColor Fill { get; init; } = ArgbColor.Transparent;
    public ArgbColor Outline { get; init; } = ArgbColor.Black;
    public double Thickness { get; init; } = 1;
    public double Opacity { get; init; } = 1;
    public string? Text { get; init; }

    public FontProperties? Font { get; init; }

    /// <summary>
    /// Holds "geometry.*" keys read and written by ConnectorGeometry and set by AnnotationDefaults.
    /// </summary>
    public Dictionary<string, JsonElement> ToolSettings { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; } = [];
}

public enum AnnotationKind
{
    None,
    Text,
    Image,
    Line,
    Arrow,
    CurvedArrow,
    Connector,
    CurvedConnector,
    Spline,
    Rectangle,
    RoundedRectangle,
    Ellipse,
    Triangle,
    Diamond,
    Hexagon,
    Star,
    Heart,
    Callout
}

/// <summary>
/// Stored in ToolSettings by name, as a string, and parsed back without regard to case.
/// </summary>
public enum ConnectorEndStyle
{
    None,
    SharpArrow
}

public enum ObjectAlignment
{
    Left,
    HorizontalCenter,
    Right,
    Top,
    VerticalCenter,
    Bottom
}

public sealed record EditorDocument
{
    public int FormatVersion { get; init; } = 1;
    public Guid ProjectId { get; init; } = Guid.NewGuid();
    public PixelSize OriginalPixelSize { get; init; }
    public CanvasSize CanvasSize { get; init; }
    public CanvasRect? BaseImageBounds { get; init; }
    public List<AnnotationObject> Objects { get; init; } = [];
}
