/*
 * Reads a PNG capture, wraps it in an editor session with three sample annotations, saves that as
 * a project archive and loads the archive back to print its path, title and objects. The
 * document's project id feeds the file name.
 */
using System.Buffers.Binary;
using SnatchIt.Core;
using SnatchIt.Editor.Core;
using SnatchIt.Library;
using SnatchIt.ProjectSystem;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: SnatchIt.Example capture.png [folder]");
    return 1;
}

try
{
    var png = File.ReadAllBytes(args[0]);
    // A PNG starts with an 8-byte signature, then the IHDR length and type, so width and height
    // sit big-endian at offsets 16 and 20; shorter files get a default size.
    var size = png.Length >= 24
        ? new PixelSize(BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)))
        : default;
    var session = new EditorSession(new EditorDocument
    {
        OriginalPixelSize = size,
        CanvasSize = new CanvasSize(size.Width, size.Height),
    });

    session.AddObject(AnnotationDefaults.Create(AnnotationKind.Rectangle, new CanvasRect(10, 10, 120, 80)));
    session.AddObject(AnnotationDefaults.Create(AnnotationKind.Arrow, new CanvasRect(140, 20, 100, 60)));
    session.AddObject(AnnotationDefaults.Create(AnnotationKind.Text, new CanvasRect(20, 100, 160, 40)));
    session.SetSelectedText("Snatched");
    session.Undo();
    session.Redo();

    var capturedAt = DateTimeOffset.Now;
    // A second argument replaces the default projects root.
    var folder = args.Length > 1 ? args[1] : LibraryPathPolicy.GetProjectsRoot();
    var path = Path.Combine(folder, LibraryPathPolicy.BuildProjectFileName(capturedAt, session.Document.ProjectId));
    ProjectArchiveStore.Save(path, new ProjectArchiveContent(
        session.Document,
        Path.GetFileNameWithoutExtension(args[0]),
        capturedAt,
        png,
        png));

    var loaded = ProjectArchiveStore.Load(path);
    Console.WriteLine(path);
    Console.WriteLine(loaded.Title);
    foreach (var item in loaded.Document.Objects)
    {
        Console.WriteLine($"{item.Name}: {item.Kind} {item.Bounds}");
    }

    return 0;
}
catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
{
    // Only I/O, invalid-data and access errors end here with exit code 1; any other exception
    // propagates.
    Console.Error.WriteLine(exception.Message);
    return 1;
}
