/*
 * Enumerates capture modes and countdown delays, with delay values in seconds.
 */
namespace SnatchIt.Core;

public enum CaptureKind
{
    Region,
    Window,
    Monitor,
    Desktop,
    PreviousRegion
}

public enum CaptureDelay
{
    None = 0,
    FiveSeconds = 5,
    TenSeconds = 10
}
