/*
 * Holds a project's descriptive record: title, capture details, import origin, favorite flag, tags
 * and a history of exports, each noting format, destination name and pixel size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SnatchIt.Core;

namespace SnatchIt.ProjectSystem;

public sealed record ProjectExportRecord(
    DateTimeOffset ExportedAtUtc,
    string Format,
    string DestinationFileName,
    PixelSize PixelSize);

public sealed record ProjectMetadata
{
    public Guid ProjectId { get; init; }
    public string ProjectTitle { get; init; } = "Untitled";
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset ModifiedAtUtc { get; init; }
    public CaptureMetadata? Capture { get; init; }
    public bool IsImported { get; init; }
    public string? ImportedSourceFileName { get; init; }
    public bool IsFavorite { get; init; }
    public List<string> Tags { get; init; } = new();
    public List<ProjectExportRecord> ExportHistory { get; init; } = new();
    /// <summary>
    /// Unmatched JSON properties are collected here, so they survive a load followed by a save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; } = new();
}
