/*
 * Describes the archive manifest: format version, project identity, timestamps, and which entries
 * hold the original image, preview and thumbnail, with entry names defaulting to the
 * ProjectArchiveFormat constants.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SnatchIt.ProjectSystem;

public sealed record ProjectManifest
{
    public int FormatVersion { get; init; } = ProjectArchiveFormat.CurrentVersion;
    public Guid ProjectId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset ModifiedAtUtc { get; init; }
    public required string OriginalImageEntry { get; init; }
    public required string OriginalMediaType { get; init; }
    public string PreviewEntry { get; init; } = ProjectArchiveFormat.PreviewEntry;
    public string ThumbnailEntry { get; init; } = ProjectArchiveFormat.ThumbnailEntry;
    /// <summary>
    /// JSON properties without a matching member land here when read and are written back on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; init; } = new();
}
