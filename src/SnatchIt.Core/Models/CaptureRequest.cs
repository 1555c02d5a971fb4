namespace SnatchIt.Core;

/// <summary>
/// Describes a single capture operation.
/// </summary>
public sealed record CaptureRequest(
    CaptureKind Kind,
    CaptureDelay Delay,
    bool IncludePointer,
    bool CopyToClipboard,
    bool OpenEditor);
