using System.IO.Compression;
using System.Text.Json.Nodes;
using SnatchIt.Core;
using SnatchIt.Editor.Core;
using SnatchIt.ProjectSystem;

namespace SnatchIt.Tests;

/// <summary>
/// Each test writes into its own temporary folder, which Dispose removes.
/// </summary>
public sealed class ProjectArchiveTests : IDisposable
{
    /// <summary>
    /// The same bytes serve as both the original image and the thumbnail, so Load must return them
    /// unchanged.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3];
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"snatchit-tests-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }

    [Fact]
    public void SavedProjectLoadsBackWithItsObjects()
    {
        var session = new EditorSession(new EditorDocument { OriginalPixelSize = new PixelSize(40, 30), CanvasSize = new CanvasSize(40, 30) });
        session.AddObject(AnnotationDefaults.Create(AnnotationKind.Rectangle, new CanvasRect(1, 2, 10, 5)));
        session.AddObject(AnnotationDefaults.Create(AnnotationKind.CurvedArrow, new CanvasRect(5, 5, 20, 10)));
        // This gives base image bounds (10,0,40,30), which must survive the save.
        session.ResizeCanvas(new CanvasSize(60, 30), 10, 0);
        var path = Path.Combine(_folder, "capture.snatchproj");

        ProjectArchiveStore.Save(path, new ProjectArchiveContent(session.Document, "  Capture ", default, Png, Png));
        var loaded = ProjectArchiveStore.Load(path);
        var summary = ProjectArchiveStore.ReadSummary(path);

        Assert.Equal(session.Document.ProjectId, loaded.Document.ProjectId);
        Assert.Equal((new PixelSize(40, 30), new CanvasSize(60, 30), new CanvasRect(10, 0, 40, 30)),
            (loaded.Document.OriginalPixelSize, loaded.Document.CanvasSize, loaded.Document.BaseImageBounds));
        Assert.Equal(
            session.Objects.Select(item => (item.Name, item.Kind, item.Bounds)),
            loaded.Document.Objects.Select(item => (item.Name, item.Kind, item.Bounds)));
        Assert.Equal(SplineGeometry.GetPoints(session.Objects[1]), SplineGeometry.GetPoints(loaded.Document.Objects[1]));
        // The title is trimmed on save.
        Assert.Equal("Capture", loaded.Title);
        Assert.Equal(Png, loaded.OriginalImagePng);
        Assert.Equal(Png, loaded.ThumbnailPng);
        Assert.Equal((Path.GetFullPath(path), "Capture", loaded.ModifiedAtUtc), (summary.Path, summary.Title, summary.ModifiedAtUtc));
        // Save leaves no stray files beside the project.
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void SaveRefusesAnImageThatIsNotPng()
    {
        var path = Path.Combine(_folder, "bad.snatchproj");
        var content = new ProjectArchiveContent(new EditorDocument(), "Bad", default, [1, 2, 3, 4, 5, 6, 7, 8], Png);

        Assert.Throws<InvalidDataException>(() => ProjectArchiveStore.Save(path, content));
        // A refused image leaves no partial file behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void LoadRefusesAMismatchedProjectId()
    {
        // Only project.json's ProjectId is rewritten, so Load must notice it no longer matches the
        // rest of the archive.
        var path = SaveAndEditDocument(document => document["ProjectId"] = Guid.NewGuid());

        Assert.Throws<InvalidDataException>(() => ProjectArchiveStore.Load(path));
    }

    [Fact]
    public void LoadRefusesAnUnsupportedFormatVersion()
    {
        var path = SaveAndEditDocument(document => document["FormatVersion"] = 2);

        // A higher format version is reported as unsupported rather than as corrupt data.
        Assert.Throws<NotSupportedException>(() => ProjectArchiveStore.Load(path));
    }

    [Fact]
    public void LoadAndSummaryRefuseAnUnsafeEntryName()
    {
        var path = SaveAndEditDocument(_ => { });
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            using var writer = new StreamWriter(archive.CreateEntry("../escape.txt").Open());
            writer.Write("outside");
        }

        Assert.Throws<InvalidDataException>(() => ProjectArchiveStore.Load(path));
        // Even reading only the summary rejects an entry name that climbs out of the archive.
        Assert.Throws<InvalidDataException>(() => ProjectArchiveStore.ReadSummary(path));
    }

    private string SaveAndEditDocument(Action<JsonNode> edit)
    {
        var path = Path.Combine(_folder, "edited.snatchproj");
        ProjectArchiveStore.Save(path, new ProjectArchiveContent(new EditorDocument(), "Edited", default, Png, Png));
        using var archive = ZipFile.Open(path, ZipArchiveMode.Update);
        var entry = archive.GetEntry("project.json")!;
        JsonNode document;
        using (var reader = entry.Open())
        {
            document = JsonNode.Parse(reader)!;
        }

        edit(document);
        // The entry is recreated instead of written in place, so a shorter JSON leaves no trailing
        // bytes. The writer is declared after the archive and so is disposed first, flushing
        // before the archive is written.
        entry.Delete();
        using var writer = new StreamWriter(archive.CreateEntry("project.json").Open());
        writer.Write(document.ToJsonString());
        return path;
    }
}
