using System.Collections.Generic;

namespace SnatchIt.Imaging;

/// <summary>
/// The single discoverable set of formats the application may offer. Keeping capabilities together
/// prevents drift between the open dialogue, save dialogue, and menu availability.
/// </summary>
public static class ImageFormatCatalog
{
    /// <summary>
    /// Flags are import, export, quality in that order; GIF is import-only, PDF export-only, and
    /// only JPEG and WebP take a quality setting.
    /// </summary>
    public static IReadOnlyList<ImageFormatDescriptor> Formats { get; } =
    [
        new("PNG", "image/png", [".png"], true, true, false),
        new("JPEG", "image/jpeg", [".jpg", ".jpeg"], true, true, true),
        new("BMP", "image/bmp", [".bmp"], true, true, false),
        new("TIFF", "image/tiff", [".tif", ".tiff"], true, true, false),
        new("WebP", "image/webp", [".webp"], true, true, true),
        new("GIF", "image/gif", [".gif"], true, false, false),
        new("PDF", "application/pdf", [".pdf"], false, true, false)
    ];
}
