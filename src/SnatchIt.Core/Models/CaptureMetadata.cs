namespace SnatchIt.Core;

/// <summary>
/// Describes the geometry and source of a capture.
/// </summary>
public sealed record CaptureMetadata(
    Guid ProjectId,
    DateTimeOffset CapturedAt,
    CaptureKind CaptureKind,
    PixelSize PixelSize,
    string SourceExecutable,
    string SourceApplication,
    string SourceWindowTitle,
    IReadOnlyList<MonitorDescriptor> Monitors);
