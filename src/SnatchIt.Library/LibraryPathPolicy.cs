/*
 * Builds storage folders and file names for projects, captures and copied external images below
 * the user's Pictures folder, and tests whether a path lies inside a library root. Times are
 * converted to local time and formatted with the invariant culture, so names do not vary with the
 * user's locale. A Guid in "N" format (32 hex digits, no dashes) keeps each name unique even when
 * stamps match.
 */
using System;
using System.Globalization;
using System.IO;

namespace SnatchIt.Library;

/// <summary>Central local-file path and naming policy for projects and captured images.</summary>
public static class LibraryPathPolicy
{
    public static string GetDefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "Snatch It",
        "Library");

    public static string GetProjectsRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        "Snatch It",
        "Projects");

    public static string BuildDateDirectory(DateTimeOffset capturedAt)
    {
        var local = capturedAt.ToLocalTime();
        // "MM MMMM" yields a two-digit month number followed by the English month name, so month
        // folders sort in calendar order.
        var monthName = local.ToString("MM MMMM", CultureInfo.InvariantCulture);
        var day = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Path.Combine(local.Year.ToString(CultureInfo.InvariantCulture), monthName, day);
    }

    public static string BuildProjectFileName(DateTimeOffset capturedAt, Guid projectId)
    {
        // The stamp runs from year down to milliseconds, so names sort chronologically as text.
        var stamp = capturedAt.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        return $"{stamp}_{projectId:N}.snatchproj";
    }

    public static string BuildCaptureFileName(DateTimeOffset capturedAt, Guid captureId)
    {
        var stamp = capturedAt.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        return $"{stamp}_{captureId:N}.png";
    }

    /// <summary>Deterministic external-image destination below the internal Captured Images library.</summary>
    public static string BuildSavedImagePath(string sourcePath, DateTimeOffset savedAt, Guid imageId, string? root = null)
    {
        root ??= GetDefaultRoot();

        // The source's base name and extension are kept, with the stamp and id inserted between
        // them.
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);
        var stamp = savedAt.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);

        return Path.Combine(
            root,
            "Captured Images",
            BuildDateDirectory(savedAt),
            $"{name}_{stamp}_{imageId:N}{extension}");
    }

    /// <summary>True when a full path resides within the supplied (or default) library root.</summary>
    public static bool IsInLibrary(string path, string? root = null)
    {
        root ??= GetDefaultRoot();
        // GetRelativePath returns the target's full, rooted path when it is on another drive, and
        // a path starting with ".." when it is above the root. A path equal to the root yields
        // ".", which counts as inside.
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !Path.IsPathRooted(relative)
            && !relative.Equals("..", StringComparison.Ordinal)
            && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal);
    }
}
