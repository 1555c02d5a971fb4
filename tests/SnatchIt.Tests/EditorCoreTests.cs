/*
 * Exercises the editor core through its public surface. AnnotationDefaults builds styled objects.
 * An EditorSession wraps an EditorDocument and applies selection, styling, layering, geometry and
 * canvas edits with undo and redo. The ConnectorGeometry, SplineGeometry and ViewportMath helpers
 * are checked directly. Most tests start from the 200 by 100 session made by NewSession and add
 * objects through Add, which relies on a newly added object becoming the only selection. Expected
 * values are literal rectangles, names and counts, so each assertion records a traced outcome of
 * the calls before it.
 */
using SnatchIt.Core;
using SnatchIt.Editor.Core;

namespace SnatchIt.Tests;

public sealed class EditorCoreTests
{
    [Fact]
    public void CreateStylesEachKindAndRefusesNone()
    {
        var text = AnnotationDefaults.Create(AnnotationKind.Text, new CanvasRect(0, 0, 50, 20));
        var curvedArrow = AnnotationDefaults.Create(AnnotationKind.CurvedArrow, new CanvasRect(0, 0, 50, 20));
        var rectangle = AnnotationDefaults.Create(AnnotationKind.Rectangle, new CanvasRect(0, 0, 50, 20));

        Assert.Equal("Text", text.Text);
        // Text objects expect a 24 point bold font with a transparent outline of zero thickness,
        // while the rectangle expects an opaque outline of thickness 10.
        Assert.Equal(new FontProperties { Size = 24, Bold = true }, text.Font);
        Assert.Equal((ArgbColor.Transparent, 0d), (text.Outline, text.Thickness));
        Assert.Equal((new ArgbColor(255, 255, 0, 0), 10d), (rectangle.Outline, rectangle.Thickness));
        // A new curved arrow takes the bent point set for a bend of 35, and its end at index 1 is
        // a sharp arrow.
        Assert.Equal(SplineGeometry.GetBentConnectorPoints(35), SplineGeometry.GetPoints(curvedArrow));
        Assert.Equal(ConnectorEndStyle.SharpArrow, ConnectorGeometry.GetEndStyle(curvedArrow, 1));
        // None is not a drawable kind, so Create refuses it with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => AnnotationDefaults.Create(AnnotationKind.None, new CanvasRect(0, 0, 1, 1)));
    }

    [Fact]
    public void SessionSelectsMovesDeletesAndUndoes()
    {
        var document = new EditorDocument { OriginalPixelSize = new PixelSize(200, 100), CanvasSize = new CanvasSize(200, 100) };
        var session = new EditorSession(document);
        var changes = 0;
        // Counts Changed events; the final assertion expects 11, one for each session call from
        // the two adds through Redo.
        session.Changed += (_, _) => changes++;
        var rectangle = Add(session, AnnotationKind.Rectangle, new CanvasRect(0, 0, 10, 10));
        var ellipse = Add(session, AnnotationKind.Ellipse, new CanvasRect(50, 50, 10, 10));

        session.SelectAll();
        Assert.Equal(2, session.SelectedIds.Count);
        session.ClearSelection();
        Assert.Empty(session.SelectedIds);
        session.SelectMany([rectangle.Id]);
        session.Select(ellipse.Id, additive: true);
        // Both objects are selected, so the rectangle moves from (0,0) to (5,-5); the negative Y
        // shows the move is not clamped to the canvas.
        session.MoveSelected(5, -5);
        Assert.Equal(new CanvasRect(5, -5, 10, 10), session.Objects[0].Bounds);
        // A non-additive Select replaces the two-object selection, so only the rectangle is
        // deleted.
        session.Select(rectangle.Id);
        session.DeleteSelected();
        Assert.Equal("Delete object", session.UndoDescription);
        session.Undo();
        // The Select before the delete left no undo entry, since undoing the delete exposes the
        // move, and the delete now waits on the redo side.
        Assert.Equal(("Move objects", "Delete object"), (session.UndoDescription, session.RedoDescription));
        Assert.Equal(2, session.Objects.Count);
        session.Redo();

        var edited = session.Document;
        Assert.Equal(document.ProjectId, edited.ProjectId);
        // The document read back keeps the project id, and its base image bounds default to the
        // 200 by 100 pixel size placed at the origin.
        Assert.Equal(new CanvasRect(0, 0, 200, 100), edited.BaseImageBounds);
        Assert.Equal([ellipse.Id], edited.Objects.Select(item => item.Id));
        Assert.Equal(11, changes);
    }

    [Fact]
    public void SessionStylesSelectedObjects()
    {
        var session = NewSession();
        Add(session, AnnotationKind.Text, new CanvasRect(0, 0, 50, 20));
        var rectangle = Add(session, AnnotationKind.Rectangle, new CanvasRect(0, 0, 50, 20));
        var blue = new ArgbColor(255, 0, 0, 255);

        session.SelectAll();
        // Appearance sets outline, color and thickness; the later outline and thickness calls skip
        // the text object, so text keeps White and 3 while the rectangle takes blue and 6.
        session.SetSelectedAppearance(ArgbColor.White, ArgbColor.Black, 3);
        session.SetSelectedOutline(blue);
        session.SetSelectedFill(ArgbColor.White);
        session.SetSelectedThickness(6);
        session.SetSelectedOpacity(0.5);
        // Text, text color and font calls only touch the text object; the rectangle's Text and
        // Font stay null.
        session.SetSelectedText("Hello");
        session.SetSelectedTextColor(blue);
        session.SetSelectedFontSize(30);
        // The family is trimmed to Arial, and the two toggles flip the default bold to false and
        // italic to true.
        session.SetSelectedFontFamily(" Arial ");
        session.ToggleSelectedBold();
        session.ToggleSelectedItalic();
        // The new name is trimmed before it is stored.
        session.RenameObject(rectangle.Id, " Box ");

        var (text, box) = (session.Objects[0], session.Objects[1]);
        Assert.Equal((ArgbColor.White, ArgbColor.White, 3d, 0.5), (text.Outline, text.Fill, text.Thickness, text.Opacity));
        Assert.Equal(("Hello", blue), (text.Text, text.Color));
        Assert.Equal(new FontProperties { Family = "Arial", Size = 30, Bold = false, Italic = true }, text.Font);
        Assert.Equal((blue, ArgbColor.White, 6d, 0.5), (box.Outline, box.Fill, box.Thickness, box.Opacity));
        Assert.Equal(("Box", ArgbColor.Black), (box.Name, box.Color));
        Assert.Null(box.Text);
        Assert.Null(box.Font);
    }

    [Fact]
    public void UndoCoalescesTheSameChangeAndSkipsChangesThatChangeNothing()
    {
        var session = NewSession();
        Add(session, AnnotationKind.Rectangle, new CanvasRect(0, 0, 10, 10));

        // With coalesce the second thickness change merges into the first entry, so one undo
        // returns to the default 10 rather than to 4.
        session.SetSelectedThickness(4, coalesce: true);
        session.SetSelectedThickness(6, coalesce: true);
        // Setting the fill the object already has and a zero move change nothing and add no undo
        // entry, so the latest entry is still the thickness change.
        session.SetSelectedFill(session.Objects[0].Fill);
        session.MoveSelected(0, 0);
        Assert.Equal("Change thickness", session.UndoDescription);
        session.Undo();
        Assert.Equal(10, session.Objects[0].Thickness);
        Assert.Equal("Add object", session.UndoDescription);

        session.Redo();
        session.Undo();
        // A new edit made after an undo clears the redo side.
        session.SetSelectedOpacity(0.2);
        Assert.False(session.CanRedo);
        session.Undo();
        session.Undo();
        Assert.Empty(session.Objects);
        // Undoing the opacity change and then the add empties the session, and the add was the
        // oldest entry.
        Assert.False(session.CanUndo);
    }

    [Fact]
    public void LayerNamesStayUniqueAndUnknownIdsAreNotSelected()
    {
        var first = new AnnotationObject { Name = "Shape", Kind = AnnotationKind.Ellipse, LayerOrder = 1 };
        var second = new AnnotationObject { Name = "shape", Kind = AnnotationKind.Rectangle, LayerOrder = 0 };
        // Objects are ordered by LayerOrder, so second comes before first; names clash ignoring
        // case, and the expected list shows the upper one renamed to Ellipse 1 while the bottom
        // one keeps shape.
        var session = new EditorSession(new EditorDocument { Objects = [first, second] });
        var added = Add(session, AnnotationKind.Rectangle, new CanvasRect(0, 0, 10, 10));
        // Renaming to SHAPE clashes with shape, so the stored name gains the suffix 2.
        session.RenameObject(added.Id, "SHAPE");

        Assert.Equal(["shape", "Ellipse 1", "SHAPE 2"], session.Objects.Select(item => item.Name));

        // An unknown id leaves the selection as Add set it.
        session.Select(Guid.NewGuid());
        Assert.Equal([added.Id], session.SelectedIds);
        // SelectMany drops unknown ids and keeps the known ones.
        session.SelectMany([Guid.NewGuid(), first.Id]);
        Assert.Equal([first.Id], session.SelectedIds);
        // An additive select of an id that is already selected removes it.
        session.Select(first.Id, additive: true);
        Assert.Empty(session.SelectedIds);
    }

    [Fact]
    public void SessionArrangesLayersAlignsAndCopies()
    {
        var session = NewSession();
        var a = Add(session, AnnotationKind.Rectangle, new CanvasRect(0, 0, 10, 10));
        var b = Add(session, AnnotationKind.Ellipse, new CanvasRect(20, 10, 10, 30));
        var c = Add(session, AnnotationKind.Triangle, new CanvasRect(40, 5, 20, 10));

        // Ids lists objects bottom to top: forward swaps a with b, front lifts it above c,
        // backward puts it back under c, and back moves it to index 0.
        session.Select(a.Id);
        session.BringForward();
        Assert.Equal([b.Id, a.Id, c.Id], Ids(session));
        session.BringToFront();
        Assert.Equal([b.Id, c.Id, a.Id], Ids(session));
        session.SendBackward();
        Assert.Equal([b.Id, a.Id, c.Id], Ids(session));
        session.SendToBack();
        Assert.Equal([a.Id, b.Id, c.Id], Ids(session));
        // MoveLayer puts c at index 0, and the others keep their relative order.
        session.MoveLayer(c.Id, 0);
        Assert.Equal([c.Id, a.Id, b.Id], Ids(session));

        session.SelectMany([a.Id, c.Id]);
        // The union of a (0,0,10,10) and c (40,5,20,10) spans x 0 to 60 and y 0 to 15.
        Assert.Equal(new CanvasRect(0, 0, 60, 15), session.GetSelectionBounds());
        // Right alignment moves a to x 50 so its right edge meets 60; vertical centering puts both
        // 10-high objects at y 2.5 so their centers sit at 7.5. SelectedObjects lists c before a,
        // following layer order.
        session.AlignSelected(ObjectAlignment.Right);
        session.AlignSelected(ObjectAlignment.VerticalCenter);
        Assert.Equal([new CanvasRect(40, 2.5, 20, 10), new CanvasRect(50, 2.5, 10, 10)], session.SelectedObjects.Select(item => item.Bounds));

        // Duplicates take the next numbered name and become the selection; the triangle copy sits
        // 12 right and 12 down, from (40,2.5) to (52,14.5).
        session.DuplicateSelected();
        Assert.Equal(["Triangle 2", "Rectangle 2"], session.SelectedObjects.Select(item => item.Name));
        Assert.Equal(new CanvasRect(52, 14.5, 20, 10), session.SelectedObjects[0].Bounds);
        // Objects[2] is the ellipse b; pasting it with offset 0 keeps its bounds, names it Ellipse
        // 2 and puts it on top at layer order 5, after the five existing objects.
        session.PasteObjects([session.Objects[2]], offset: 0);
        Assert.Equal(("Ellipse 2", b.Bounds, 5), (session.SelectedObjects[0].Name, session.SelectedObjects[0].Bounds, session.SelectedObjects[0].LayerOrder));
    }

    [Fact]
    public void SessionResizesRotatesAndGrowsTheCanvas()
    {
        var session = NewSession();
        var a = Add(session, AnnotationKind.Rectangle, new CanvasRect(10, 10, 20, 20));
        var b = Add(session, AnnotationKind.Ellipse, new CanvasRect(30, 30, 20, 20));

        session.SelectAll();
        // Selection bounds are (10,10,40,40); resizing to 80 by 80 doubles each size and each
        // offset from the corner, so b moves from 30 to 50.
        session.ResizeSelection(new CanvasRect(10, 10, 80, 80));
        Assert.Equal([new CanvasRect(10, 10, 40, 40), new CanvasRect(50, 50, 40, 40)], session.Objects.Select(item => item.Bounds));
        // A rotation of -90 is stored as 270.
        session.SetSelectedRotations(new Dictionary<Guid, double> { [a.Id] = -90 });
        // A zero width is raised to 1, while the height of 5 is kept.
        session.SetSelectedBounds(new Dictionary<Guid, CanvasRect> { [b.Id] = new(0, 0, 0, 5) }, "Resize object");
        Assert.Equal((270d, new CanvasRect(0, 0, 1, 5)), (session.Objects[0].RotationDegrees, session.Objects[1].Bounds));

        // Growing the canvas with offsets 10 and 20 shifts the base image and object a by that
        // amount, so a moves from (10,10) to (20,30).
        session.ResizeCanvas(new CanvasSize(300, 200), 10, 20);
        Assert.Equal(new CanvasSize(300, 200), session.CanvasSize);
        Assert.Equal(new CanvasRect(10, 20, 200, 100), session.BaseImageBounds);
        Assert.Equal(new CanvasRect(20, 30, 40, 40), session.Objects[0].Bounds);
        session.SetBaseImageBounds(new CanvasRect(0, 0, 100, 50));
        Assert.Equal(new CanvasRect(0, 0, 100, 50), session.BaseImageBounds);

        // With expandCanvas the canvas grows to hold the pasted image: first the width goes to 400
        // with the height kept at 200, then to the second image's right and bottom edges, 450 and
        // 250.
        session.PasteImage(AnnotationDefaults.Create(AnnotationKind.Image, new CanvasRect(0, 0, 400, 50)), expandCanvas: true);
        Assert.Equal((new CanvasSize(400, 200), "Image 1"), (session.CanvasSize, session.SelectedObjects[0].Name));
        session.PasteImage(AnnotationDefaults.Create(AnnotationKind.Image, new CanvasRect(350, 150, 100, 100)), expandCanvas: true);
        Assert.Equal(new CanvasSize(450, 250), session.CanvasSize);
        // A rectangle is not an image, so PasteImage refuses it.
        Assert.Throws<ArgumentOutOfRangeException>(() => session.PasteImage(a, expandCanvas: false));
    }

    [Fact]
    public void SessionEditsLinesArrowsAndSplines()
    {
        var session = NewSession();
        Add(session, AnnotationKind.Spline, new CanvasRect(0, 0, 100, 100));
        // Spline points use 0 to 1 object space: point 4 is the end point, its Y of 1.5 is stored
        // as 1, and the start keeps its default.
        session.SetSelectedSplinePoint(4, new CanvasPoint(0.9, 1.5));
        var spline = session.SelectedObjects[0];
        Assert.Equal((new CanvasPoint(0.05, 0.72), new CanvasPoint(0.9, 1)), ConnectorGeometry.GetEndpoints(spline));
        // A spline starts with no arrowhead; the toggle adds a sharp arrow at the end.
        Assert.Equal(ConnectorEndStyle.None, ConnectorGeometry.GetEndStyle(spline, 1));
        session.ToggleSelectedSplineArrowhead();
        Assert.Equal(ConnectorEndStyle.SharpArrow, ConnectorGeometry.GetEndStyle(session.SelectedObjects[0], 1));

        Add(session, AnnotationKind.Arrow, new CanvasRect(0, 0, 100, 50));
        // Bending a straight arrow turns it into a CurvedArrow whose points, and so its endpoints,
        // match the bent set for 20.
        session.AdjustSelectedBend(20);
        var bent = session.SelectedObjects[0];
        var expected = SplineGeometry.GetBentConnectorPoints(20);
        Assert.Equal(AnnotationKind.CurvedArrow, bent.Kind);
        Assert.Equal(expected, SplineGeometry.GetPoints(bent));
        Assert.Equal((expected[0], expected[^1]), ConnectorGeometry.GetEndpoints(bent));
        session.SetSelectedConnectorEndStyle(0, ConnectorEndStyle.SharpArrow);
        Assert.Equal(ConnectorEndStyle.SharpArrow, ConnectorGeometry.GetEndStyle(session.SelectedObjects[0], 0));
        // Endpoints are set in canvas coordinates and read back through a conversion, so the check
        // rounds to 6 places to absorb floating-point error.
        session.SetSelectedConnectorEndpoint(1, new CanvasPoint(150, 80));
        var end = ConnectorGeometry.GetCanvasEndpoints(session.SelectedObjects[0]).End;
        Assert.Equal((150d, 80d), (Math.Round(end.X, 6), Math.Round(end.Y, 6)));

        Add(session, AnnotationKind.Connector, new CanvasRect(0, 0, 100, 50));
        session.AdjustSelectedBend(20);
        // Bends add up: 20 then 10 gives the point set for 30, and the bent connector stays
        // without an arrowhead.
        session.AdjustSelectedBend(10);
        var connector = session.SelectedObjects[0];
        Assert.Equal(AnnotationKind.CurvedConnector, connector.Kind);
        Assert.Equal(ConnectorEndStyle.None, ConnectorGeometry.GetEndStyle(connector, 1));
        Assert.Equal(SplineGeometry.GetBentConnectorPoints(30), SplineGeometry.GetPoints(connector));
        session.SetSelectedConnectorEndpoint(0, new CanvasPoint(20, 10));
        var start = ConnectorGeometry.GetCanvasEndpoints(session.SelectedObjects[0]).Start;
        Assert.Equal((20d, 10d), (Math.Round(start.X, 6), Math.Round(start.Y, 6)));

        Add(session, AnnotationKind.Line, new CanvasRect(0, 0, 100, 50));
        // Point editing on a line starts from the default Line points, counts them as unmodified
        // and writes no connectorEndX setting.
        session.EnableSelectedPointEditing();
        var line = session.SelectedObjects[0];
        Assert.True(SplineGeometry.IsPointEditingEnabled(line));
        Assert.False(SplineGeometry.ArePointsModified(line));
        Assert.Equal(SplineGeometry.GetDefaultPoints(AnnotationKind.Line), SplineGeometry.GetPoints(line));
        Assert.False(line.ToolSettings.ContainsKey("geometry.connectorEndX"));
        session.ChangeSelectedKind(AnnotationKind.Star);
        Assert.Equal(AnnotationKind.Star, session.SelectedObjects[0].Kind);
    }

    [Fact]
    public void EndStylesFollowKindUnlessConfigured()
    {
        var arrow = new AnnotationObject { Kind = AnnotationKind.Arrow };
        var line = new AnnotationObject { Kind = AnnotationKind.Line };
        var spline = new AnnotationObject { Kind = AnnotationKind.Spline };

        // Without settings, only the arrow's end at index 1 gets a sharp arrow; the arrow's start,
        // the line and the spline have none.
        Assert.Equal(
            [ConnectorEndStyle.None, ConnectorEndStyle.SharpArrow, ConnectorEndStyle.None, ConnectorEndStyle.None],
            [ConnectorGeometry.GetEndStyle(arrow, 0), ConnectorGeometry.GetEndStyle(arrow, 1), ConnectorGeometry.GetEndStyle(line, 1), ConnectorGeometry.GetEndStyle(spline, 1)]);
        // An explicit style in ToolSettings wins over the kind's default.
        var configured = arrow with { ToolSettings = ConnectorGeometry.WithEndStyle(arrow.ToolSettings, 1, ConnectorEndStyle.None) };
        Assert.Equal(ConnectorEndStyle.None, ConnectorGeometry.GetEndStyle(configured, 1));
    }

    [Fact]
    public void MoveEndpointKeepsTheOtherEndOfARotatedCurveAndIgnoresStraightKinds()
    {
        // A rotation of 90 makes canvas and object axes differ, so this checks the coordinate
        // conversion as well as the move.
        var curve = AnnotationDefaults.Create(AnnotationKind.CurvedArrow, new CanvasRect(10, 20, 100, 40)) with { RotationDegrees = 90 };
        var before = ConnectorGeometry.GetCanvasEndpoints(curve);

        var moved = ConnectorGeometry.MoveEndpoint(curve, 0, new CanvasPoint(5, 5));
        var after = ConnectorGeometry.GetCanvasEndpoints(moved);

        Assert.Equal((5d, 5d), (Math.Round(after.Start.X, 6), Math.Round(after.Start.Y, 6)));
        // The end point's canvas position stays put while the start moves to (5,5).
        Assert.Equal((Math.Round(before.End.X, 6), Math.Round(before.End.Y, 6)), (Math.Round(after.End.X, 6), Math.Round(after.End.Y, 6)));
        var line = curve with { Kind = AnnotationKind.Line };
        // For a straight Line the same instance comes back unchanged.
        Assert.Same(line, ConnectorGeometry.MoveEndpoint(line, 0, new CanvasPoint(5, 5)));
    }

    [Fact]
    public void ViewportZoomsFitsAndAnchors()
    {
        // Zoom is capped at 32; the next test shows NaN falling back to 1.
        Assert.Equal(32, ViewportMath.ClampZoom(100));
        // Doubling the last two arguments doubles the expected fit zoom from 0.5 to 1.0.
        Assert.Equal(0.5, ViewportMath.CalculateFitZoom(new PixelSize(2000, 1000), new CanvasSize(1032, 532), 1, 1));
        Assert.Equal(1.0, ViewportMath.CalculateFitZoom(new PixelSize(2000, 1000), new CanvasSize(1032, 532), 2, 2));
        // Zooming from 1 to 2 around anchor (100,50): (10+100)*2-100 = 120 and (10+50)*2-50 = 70
        // match the expected offset.
        Assert.Equal(new CanvasPoint(120, 70), ViewportMath.CalculateAnchoredOffset(new CanvasPoint(10, 10), new CanvasPoint(100, 50), 1, 2));
    }

    [Fact]
    public void ViewportFallsBackOnBadInput()
    {
        Assert.Equal(1, ViewportMath.ClampZoom(double.NaN));
        // A viewport only 30 wide gives no usable fit, and the zoom falls back to 1.
        Assert.Equal(1, ViewportMath.CalculateFitZoom(new PixelSize(2000, 1000), new CanvasSize(30, 500), 1, 1));
        // The same rule would give -50 when zooming out from (0,0), and the expected result is
        // (0,0); with an old zoom of 0 the offset comes back unchanged.
        Assert.Equal(new CanvasPoint(0, 0), ViewportMath.CalculateAnchoredOffset(new CanvasPoint(0, 0), new CanvasPoint(100, 100), 2, 1));
        Assert.Equal(new CanvasPoint(7, 9), ViewportMath.CalculateAnchoredOffset(new CanvasPoint(7, 9), new CanvasPoint(1, 1), 0, 1));
    }

    /// <summary>
    /// The canvas matches the pixel size, so base image and canvas coincide at 200 by 100.
    /// </summary>
    private static EditorSession NewSession() =>
        new(new EditorDocument { OriginalPixelSize = new PixelSize(200, 100), CanvasSize = new CanvasSize(200, 100) });

    private static AnnotationObject Add(EditorSession session, AnnotationKind kind, CanvasRect bounds)
    {
        // Returns the session's stored copy rather than the created object, since that copy
        // carries the name the session assigns; this relies on AddObject selecting the new object
        // alone.
        session.AddObject(AnnotationDefaults.Create(kind, bounds));
        return session.SelectedObjects[0];
    }

    /// <summary>
    /// Ids come in layer order, bottom first.
    /// </summary>
    private static Guid[] Ids(EditorSession session) => session.Objects.Select(item => item.Id).ToArray();
}
