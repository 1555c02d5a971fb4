/*
 * Describes one file format: its name, media type, file extensions, and whether it can be
 * imported, exported, or given a quality setting.
 */
using System.Collections.Generic;

namespace SnatchIt.Imaging;

public sealed record ImageFormatDescriptor(
    string Name,
    string MediaType,
    IReadOnlyList<string> Extensions,
    bool SupportsImport,
    bool SupportsExport,
    bool SupportsQuality);
