/*
 * Checks how LibraryPathPolicy turns a capture time and id into date folders and file names, and
 * how it decides whether a path lies under a library root. A fixed local time with 42 milliseconds
 * and a fixed Guid make every expected name exact.
 */
using SnatchIt.Library;

namespace SnatchIt.Tests;

public sealed class LibraryPathPolicyTests
{
    private static readonly DateTimeOffset CapturedAt = new(new DateTime(2026, 3, 5, 14, 7, 9, 42, DateTimeKind.Local));
    private static readonly Guid Id = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

    [Fact]
    public void NamesProjectsCapturesAndSavedImagesByDate()
    {
        var root = Path.Combine(Path.GetTempPath(), "Snatch It Library");

        Assert.Equal(Path.Combine("2026", "03 March", "2026-03-05"), LibraryPathPolicy.BuildDateDirectory(CapturedAt));
        // Names join the local date, the time with milliseconds, and the Guid without hyphens.
        Assert.Equal("2026-03-05_14-07-09-042_0f8fad5bd9cb469fa16570867728950e.snatchproj", LibraryPathPolicy.BuildProjectFileName(CapturedAt, Id));
        Assert.Equal("2026-03-05_14-07-09-042_0f8fad5bd9cb469fa16570867728950e.png", LibraryPathPolicy.BuildCaptureFileName(CapturedAt, Id));
        // A saved image keeps the source stem and extension, drops its folder, and lands under
        // Captured Images in the date folders.
        Assert.Equal(
            Path.Combine(root, "Captured Images", "2026", "03 March", "2026-03-05", "shot_2026-03-05_14-07-09-042_0f8fad5bd9cb469fa16570867728950e.jpg"),
            LibraryPathPolicy.BuildSavedImagePath(Path.Combine("elsewhere", "shot.jpg"), CapturedAt, Id, root));
        Assert.EndsWith(Path.Combine("Snatch It", "Library"), LibraryPathPolicy.GetDefaultRoot());
        Assert.EndsWith(Path.Combine("Snatch It", "Projects"), LibraryPathPolicy.GetProjectsRoot());
        // Paths built without a root fall under the default root.
        Assert.True(LibraryPathPolicy.IsInLibrary(LibraryPathPolicy.BuildSavedImagePath("shot.png", CapturedAt, Id)));
    }

    [Fact]
    public void IsInLibraryRefusesPathsOutsideTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "Snatch It Library");

        // Dot-dot segments are resolved before the check, so a path that climbs back inside passes
        // and one that climbs out fails.
        Assert.True(LibraryPathPolicy.IsInLibrary(Path.Combine(root, "a", "..", "b.png"), root));
        Assert.False(LibraryPathPolicy.IsInLibrary(Path.Combine(root, "..", "b.png"), root));
        // A sibling whose name only starts with the root text is outside.
        Assert.False(LibraryPathPolicy.IsInLibrary(root + " Copy", root));
        Assert.False(LibraryPathPolicy.IsInLibrary(Path.GetTempPath(), root));
    }
}
