/*
 * Names the fixed entries and the original-image folder of a project archive, and checks that an
 * entry name stays relative, without roots or dot segments.
 */
namespace SnatchIt.ProjectSystem;

public static class ProjectArchiveFormat
{
    public const int CurrentVersion = 1;
    public const string ManifestEntry = "manifest.json";
    public const string DocumentEntry = "project.json";
    public const string MetadataEntry = "metadata.json";
    public const string ThumbnailEntry = "thumbnail.png";
    public const string PreviewEntry = "preview.png";
    public const string OriginalDirectory = "original/";

    public static bool IsSafeEntryName(string entryName)
    {
        // Backslashes, colons, nulls and rooted paths are refused before splitting, since only
        // forward slashes count as separators below.
        if (string.IsNullOrWhiteSpace(entryName) ||
            entryName.Contains('\\') ||
            entryName.Contains(':') ||
            entryName.Contains('\0') ||
            Path.IsPathRooted(entryName))
        {
            return false;
        }

        // Empty segments are dropped, so "a//b" passes, while any "." or ".." segment, as in
        // "a/../b", fails.
        var segments = entryName.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0 && segments.All(segment => segment is not ".." and not ".");
    }
}
