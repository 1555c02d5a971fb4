/*
 * Keeps one editing session over an annotation document as an immutable EditorState snapshot: the
 * objects in z-order, the selected ids, the canvas size and the base image bounds. Each editing
 * method builds a new object sequence and passes it to Commit. Commit renumbers layer orders,
 * drops selected ids that no longer exist and ignores changes that leave the state equal.
 * Otherwise it pushes an EditorStateCommand holding the before and after snapshots, clears redo
 * and raises Changed. Selection changes go through SetSelection instead, so they raise Changed
 * without adding undo history. Undo and Redo replay stored commands against the session.
 */
namespace SnatchIt.Editor.Core;

using System.Text.Json;
using SnatchIt.Core;

public sealed class EditorSession
{
    /// <summary>
    /// Kept only as a template; the Document property copies it and overlays the current state, so
    /// this instance never reflects edits.
    /// </summary>
    private readonly EditorDocument _document;
    /// <summary>
    /// Replaced as a whole snapshot on every change rather than edited in place, which lets undo
    /// commands hold earlier snapshots unchanged.
    /// </summary>
    private EditorState _state;
    /// <summary>
    /// Newest command on top; Commit clears the redo stack whenever a new change is pushed here.
    /// </summary>
    private readonly Stack<IEditorCommand> _undoStack = new();
    private readonly Stack<IEditorCommand> _redoStack = new();

    public EditorSession(EditorDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;

        // Stored LayerOrder values are only used for sorting, then renumbered 0..n-1, so gaps or
        // duplicate orders in the file do not survive; OrderBy is stable, so ties keep their input
        // order.
        var objects = NormalizeLayers(document.Objects.OrderBy(item => item.LayerOrder));
        // Names are trimmed; blank names and case-insensitive duplicates are replaced with
        // generated ones.
        objects = EnsureObjectNames(objects);
        var canvasSize = ValidateCanvasSize(document.CanvasSize);
        // Without stored bounds, the base image covers its original pixel size at the canvas
        // origin.
        var baseImageBounds = ValidateBounds(document.BaseImageBounds ?? new CanvasRect(
            0,
            0,
            document.OriginalPixelSize.Width,
            document.OriginalPixelSize.Height));

        // The loaded state starts with nothing selected and is not pushed as a command, so loading
        // itself cannot be undone.
        _state = new EditorState(
            objects,
            new HashSet<Guid>(),
            canvasSize,
            baseImageBounds);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Returns a new document record each call; Objects is copied into a fresh list so callers do
    /// not receive the internal array.
    /// </summary>
    public EditorDocument Document => _document with
    {
        CanvasSize = _state.CanvasSize,
        BaseImageBounds = _state.BaseImageBounds,
        Objects = _state.Objects.ToList(),
    };

    public IReadOnlyList<AnnotationObject> Objects => _state.Objects;

    public IReadOnlySet<Guid> SelectedIds => _state.SelectedIds;

    /// <summary>
    /// Results come in z-order (the object list order), not in the order the ids were selected.
    /// </summary>
    public IReadOnlyList<AnnotationObject> SelectedObjects =>
        _state.Objects.Where(item => _state.SelectedIds.Contains(item.Id)).ToArray();

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    public CanvasSize CanvasSize => _state.CanvasSize;

    public CanvasRect BaseImageBounds => _state.BaseImageBounds;

    public string? UndoDescription => _undoStack.TryPeek(out var command)
        ? command.Description
        : null;

    public string? RedoDescription => _redoStack.TryPeek(out var command)
        ? command.Description
        : null;

    /// <summary>
    /// Unknown ids are ignored. Without additive, the selection becomes just this id; with
    /// additive, the id is toggled.
    /// </summary>
    public void Select(Guid id, bool additive = false)
    {
        if (!_state.Objects.Any(item => item.Id == id))
        {
            return;
        }

        var nextSelection = additive
            ? _state.SelectedIds.ToHashSet()
            : [];

        // Add both tests and inserts here: a false result means the id was already selected, so it
        // is removed instead. When Add succeeds, the else branch's second Add is a no-op.
        if (additive && !nextSelection.Add(id))
        {
            nextSelection.Remove(id);
        }
        else
        {
            nextSelection.Add(id);
        }

        SetSelection(nextSelection);
    }

    /// <summary>
    /// Ids that match no object are dropped; additive mode only unions and never toggles anything
    /// off.
    /// </summary>
    public void SelectMany(IEnumerable<Guid> ids, bool additive = false)
    {
        ArgumentNullException.ThrowIfNull(ids);

        var valid = _state.Objects.Select(item => item.Id).ToHashSet();
        var nextSelection = additive
            ? _state.SelectedIds.ToHashSet()
            : [];
        nextSelection.UnionWith(ids.Where(valid.Contains));
        SetSelection(nextSelection);
    }

    public void SelectAll() =>
        SetSelection(_state.Objects.Select(item => item.Id).ToHashSet());

    public void ClearSelection() =>
        SetSelection(new HashSet<Guid>());

    /// <summary>
    /// The incoming name is always replaced with a generated one, and the id is kept only if it is
    /// non-empty and unused.
    /// </summary>
    public void AddObject(AnnotationObject annotationObject)
    {
        ArgumentNullException.ThrowIfNull(annotationObject);

        var id = annotationObject.Id == Guid.Empty
            || _state.Objects.Any(item => item.Id == annotationObject.Id)
                ? Guid.NewGuid()
                : annotationObject.Id;
        // LayerOrder equal to the current count places the object on top; the new object becomes
        // the sole selection.
        var next = annotationObject with
        {
            Id = id,
            Name = CreateUniqueObjectName(annotationObject.Kind, _state.Objects),
            Bounds = ValidateBounds(annotationObject.Bounds),
            LayerOrder = _state.Objects.Count,
        };

        var objects = _state.Objects.Append(next);
        Commit(
            "Add object",
            objects,
            new[] { next.Id });
    }

    /// <summary>
    /// Throws for non-image objects. With expandCanvas the canvas grows only to the right and
    /// bottom and never shrinks. For example, an 800x600 canvas and a 200x150 image at (700, 500)
    /// give 900x650.
    /// </summary>
    public void PasteImage(AnnotationObject imageObject, bool expandCanvas)
    {
        ArgumentNullException.ThrowIfNull(imageObject);
        if (imageObject.Kind != AnnotationKind.Image)
        {
            throw new ArgumentOutOfRangeException(nameof(imageObject), "Only image objects can use image paste.");
        }

        var bounds = ValidateBounds(imageObject.Bounds);
        var id = imageObject.Id == Guid.Empty
            || _state.Objects.Any(item => item.Id == imageObject.Id)
                ? Guid.NewGuid()
                : imageObject.Id;
        var next = imageObject with
        {
            Id = id,
            Name = CreateUniqueObjectName(imageObject.Kind, _state.Objects),
            Bounds = bounds,
            LayerOrder = _state.Objects.Count,
        };
        // Bounds at negative positions do not grow the canvas leftward or upward, since only the
        // far edges are compared.
        var canvasSize = expandCanvas
            ? new CanvasSize(Math.Max(_state.CanvasSize.Width, bounds.X + bounds.Width), Math.Max(_state.CanvasSize.Height, bounds.Y + bounds.Height))
            : _state.CanvasSize;

        Commit(
            "Paste image",
            _state.Objects.Append(next),
            new[] { next.Id },
            canvasSize: canvasSize);
    }

    /// <summary>
    /// Nothing happens when nothing is selected; after deletion the selection is empty.
    /// </summary>
    public void DeleteSelected()
    {
        if (_state.SelectedIds.Count == 0)
        {
            return;
        }

        Commit(
            _state.SelectedIds.Count == 1 ? "Delete object" : "Delete objects",
            _state.Objects.Where(item => !_state.SelectedIds.Contains(item.Id)),
            Array.Empty<Guid>());
    }

    /// <summary>
    /// Ignores empty selections, non-finite deltas and zero moves; each move is its own undo entry
    /// because coalesce is passed as false.
    /// </summary>
    public void MoveSelected(double horizontalChange, double verticalChange)
    {
        if (_state.SelectedIds.Count == 0
            || !double.IsFinite(horizontalChange)
            || !double.IsFinite(verticalChange)
            || (horizontalChange == 0 && verticalChange == 0))
        {
            return;
        }

        var objects = _state.Objects.Select(item => _state.SelectedIds.Contains(item.Id)
            ? item with
            {
                Bounds = item.Bounds with
                {
                    X = item.Bounds.X + horizontalChange,
                    Y = item.Bounds.Y + verticalChange,
                },
            }
            : item);

        Commit(
            "Move objects",
            objects,
            _state.SelectedIds,
            false);
    }

    /// <summary>
    /// The canvas size is clamped to at least 1x1. The offset shifts every object and the base
    /// image by the same amount, so content keeps its place relative to the new canvas edges.
    /// </summary>
    public void ResizeCanvas(CanvasSize canvasSize, double contentOffsetX, double contentOffsetY)
    {
        canvasSize = ValidateCanvasSize(canvasSize);
        if (!double.IsFinite(contentOffsetX) || !double.IsFinite(contentOffsetY))
        {
            // Reports contentOffsetX even when only the Y offset is non-finite.
            throw new ArgumentOutOfRangeException(nameof(contentOffsetX), "Canvas offsets must be finite.");
        }

        var objects = _state.Objects.Select(item => item with
        {
            Bounds = item.Bounds with
            {
                X = item.Bounds.X + contentOffsetX,
                Y = item.Bounds.Y + contentOffsetY,
            },
        });
        var baseImageBounds = _state.BaseImageBounds with
        {
            X = _state.BaseImageBounds.X + contentOffsetX,
            Y = _state.BaseImageBounds.Y + contentOffsetY,
        };

        Commit(
            "Resize canvas",
            objects,
            _state.SelectedIds,
            canvasSize: canvasSize,
            baseImageBounds: baseImageBounds);
    }

    /// <summary>
    /// Bounds are validated first, so non-finite values throw and width and height are raised to at
    /// least 1.
    /// </summary>
    public void SetBaseImageBounds(CanvasRect bounds)
    {
        Commit(
            "Resize base image",
            _state.Objects,
            _state.SelectedIds,
            baseImageBounds: ValidateBounds(bounds));
    }

    /// <summary>
    /// Only objects that are both selected and present in the dictionary change; extra entries are
    /// ignored. The caller's description becomes the undo label.
    /// </summary>
    public void SetSelectedBounds(IReadOnlyDictionary<Guid, CanvasRect> boundsById, string description)
    {
        ArgumentNullException.ThrowIfNull(boundsById);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        var objects = _state.Objects.Select(item =>
            _state.SelectedIds.Contains(item.Id)
            && boundsById.TryGetValue(item.Id, out var bounds)
                ? item with { Bounds = ValidateBounds(bounds) }
                : item);
        Commit(description, objects, _state.SelectedIds);
    }

    /// <summary>
    /// Each rotation is wrapped into [0, 360). A non-finite value throws while Commit enumerates
    /// the lazy sequence, before the state is replaced.
    /// </summary>
    public void SetSelectedRotations(IReadOnlyDictionary<Guid, double> rotationsById)
    {
        ArgumentNullException.ThrowIfNull(rotationsById);

        var objects = _state.Objects.Select(item =>
            _state.SelectedIds.Contains(item.Id)
            && rotationsById.TryGetValue(item.Id, out var rotation)
                ? item with { RotationDegrees = NormalizeRotation(rotation) }
                : item);
        Commit("Rotate objects", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Applies to every selected kind, text included, unlike the single-property setters below. An
    /// invalid thickness returns silently.
    /// </summary>
    public void SetSelectedAppearance(ArgbColor outline, ArgbColor fill, double thickness)
    {
        if (_state.SelectedIds.Count == 0
            || !double.IsFinite(thickness)
            || thickness < 0)
        {
            return;
        }

        var objects = _state.Objects.Select(item => _state.SelectedIds.Contains(item.Id)
            ? item with
            {
                Outline = outline,
                Fill = fill,
                Thickness = thickness,
            }
            : item);
        Commit("Change object style", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Text objects keep their outline.
    /// </summary>
    public void SetSelectedOutline(ArgbColor outline) =>
        UpdateSelected("Change outline", item => item.Kind == AnnotationKind.Text ? item : item with { Outline = outline });

    public void SetSelectedFill(ArgbColor fill) =>
        UpdateSelected("Change fill", item => item with { Fill = fill });

    /// <summary>
    /// With coalesce, consecutive thickness changes merge into one undo entry, for example while a
    /// slider is dragged.
    /// </summary>
    public void SetSelectedThickness(double thickness, bool coalesce = false)
    {
        if (!double.IsFinite(thickness) || thickness < 0)
        {
            return;
        }

        UpdateSelected(
            "Change thickness",
            item => item.Kind == AnnotationKind.Text
                ? item
                : item with { Thickness = thickness },
            coalesce);
    }

    /// <summary>
    /// Opacity must lie in [0, 1]; values outside are ignored, not clamped.
    /// </summary>
    public void SetSelectedOpacity(double opacity)
    {
        if (!double.IsFinite(opacity) || opacity < 0 || opacity > 1)
        {
            return;
        }

        UpdateSelected("Change opacity", item => item with { Opacity = opacity });
    }

    /// <summary>
    /// The name is trimmed. Empty names and unknown ids are ignored.
    /// </summary>
    public void RenameObject(Guid objectId, string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0 || !_state.Objects.Any(item => item.Id == objectId))
        {
            return;
        }

        // The renamed object's own name is excluded, so renaming an object to its current name
        // keeps it. The comparison ignores case.
        var usedNames = _state.Objects
            .Where(item => item.Id != objectId && !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => item.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var uniqueName = trimmed;
        // Appends an increasing suffix until the name is free. If "Arrow" and "Arrow 2" are taken,
        // "Arrow" becomes "Arrow 3".
        for (var suffix = 2; usedNames.Contains(uniqueName); suffix++)
        {
            uniqueName = $"{trimmed} {suffix}";
        }

        var objects = _state.Objects.Select(item => item.Id == objectId
            ? item with { Name = uniqueName }
            : item);
        Commit("Rename layer", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Only text objects change; other selected objects pass through unchanged.
    /// </summary>
    public void SetSelectedText(string text) =>
        UpdateSelected("Edit text", item =>
            item.Kind == AnnotationKind.Text ? item with { Text = text } : item);

    public void SetSelectedTextColor(ArgbColor color) =>
        UpdateSelected("Change text color", item =>
            item.Kind == AnnotationKind.Text ? item with { Color = color } : item);

    /// <summary>
    /// Sizes from 6 to 300 inclusive are accepted; others are ignored.
    /// </summary>
    public void SetSelectedFontSize(double size)
    {
        if (!double.IsFinite(size) || size < 6 || size > 300)
        {
            return;
        }

        // A missing Font is replaced by a default FontProperties before the size is set.
        UpdateSelected("Change text size", item =>
            item.Kind != AnnotationKind.Text
                ? item
                : item with { Font = (item.Font ?? new FontProperties()) with { Size = size } });
    }

    public void SetSelectedFontFamily(string family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            return;
        }

        UpdateSelected("Change font", item =>
            item.Kind != AnnotationKind.Text
                ? item
                : item with { Font = (item.Font ?? new FontProperties()) with { Family = family.Trim() } });
    }

    /// <summary>
    /// A missing font counts as not bold, so the first toggle turns bold on.
    /// </summary>
    public void ToggleSelectedBold() =>
        UpdateSelected("Toggle bold", item =>
            item.Kind != AnnotationKind.Text
                ? item
                : item with { Font = (item.Font ?? new FontProperties()) with { Bold = !(item.Font?.Bold ?? false) } });

    public void ToggleSelectedItalic() =>
        UpdateSelected("Toggle italic", item =>
            item.Kind != AnnotationKind.Text
                ? item
                : item with { Font = (item.Font ?? new FontProperties()) with { Italic = !(item.Font?.Italic ?? false) } });

    /// <summary>
    /// Objects without point editing, or with fewer points than index + 1, are left unchanged.
    /// </summary>
    public void SetSelectedControlPoint(int index, CanvasPoint point)
    {
        if (index < 0 || !double.IsFinite(point.X) || !double.IsFinite(point.Y))
        {
            return;
        }

        UpdateSelected("Move spline point", item =>
        {
            if (!SplineGeometry.IsPointEditingEnabled(item))
            {
                return item;
            }

            var points = SplineGeometry.GetPoints(item).ToArray();
            if (index >= points.Length)
            {
                return item;
            }

            // Coordinates are clamped to the 0..1 range, so (1.3, -0.2) is stored as (1, 0).
            points[index] = new CanvasPoint(
                Math.Clamp(point.X, 0, 1),
                Math.Clamp(point.Y, 0, 1));
            return item with
            {
                ToolSettings = SplineGeometry.WithPoints(item.ToolSettings, points, snapEndpoints: true),
            };
        });
    }

    /// <summary>
    /// Only endpoint indices 0 and 1 are accepted. ConnectorGeometry decides how each kind
    /// responds.
    /// </summary>
    public void SetSelectedConnectorEndpoint(int endpointIndex, CanvasPoint point)
    {
        if (endpointIndex is < 0 or > 1
            || !double.IsFinite(point.X)
            || !double.IsFinite(point.Y))
        {
            return;
        }

        UpdateSelected("Move line endpoint", item =>
            ConnectorGeometry.MoveEndpoint(item, endpointIndex, point));
    }

    /// <summary>
    /// Enum.IsDefined rejects integers cast to ConnectorEndStyle that name no member. Only the four
    /// connector and arrow kinds are changed.
    /// </summary>
    public void SetSelectedConnectorEndStyle(int endpointIndex, ConnectorEndStyle style)
    {
        if (endpointIndex is < 0 or > 1 || !Enum.IsDefined(style))
        {
            return;
        }

        UpdateSelected("Change line ending", item => item.Kind is
            AnnotationKind.Connector
            or AnnotationKind.Arrow
            or AnnotationKind.CurvedConnector
            or AnnotationKind.CurvedArrow
            ? item with
            {
                ToolSettings = ConnectorGeometry.WithEndStyle(item.ToolSettings, endpointIndex, style),
            }
            : item);
    }

    /// <summary>
    /// Applies to every kind except image and text, and skips objects that already have point
    /// editing, so their points are not replaced.
    /// </summary>
    public void EnableSelectedPointEditing()
    {
        UpdateSelected("Enable point editing", item =>
            item.Kind is not (AnnotationKind.Image or AnnotationKind.Text)
                && !SplineGeometry.IsPointEditingEnabled(item)
            ? item with
            {
                ToolSettings = SplineGeometry.EnablePointEditing(item),
            }
            : item);
    }

    /// <summary>
    /// Same as SetSelectedControlPoint, with the same undo label.
    /// </summary>
    public void SetSelectedSplinePoint(int index, CanvasPoint point) =>
        SetSelectedControlPoint(index, point);

    /// <summary>
    /// Only spline objects are toggled; each one flips from its own current state.
    /// </summary>
    public void ToggleSelectedSplineArrowhead() =>
        UpdateSelected("Toggle spline arrowhead", item =>
            item.Kind == AnnotationKind.Spline
                ? item with
                {
                    ToolSettings = SplineGeometry.WithArrowhead(
                        item.ToolSettings,
                        !SplineGeometry.HasArrowhead(item)),
                }
                : item);

    /// <summary>
    /// Images never change kind, and no object can be turned into an image.
    /// </summary>
    public void ChangeSelectedKind(AnnotationKind kind)
    {
        if (kind == AnnotationKind.Image)
        {
            return;
        }

        UpdateSelected("Change shape", item =>
            item.Kind == AnnotationKind.Image ? item : item with { Kind = kind });
    }

    /// <summary>
    /// A change of 0 resets the bend to 0. Otherwise the change is added and clamped to [-100,
    /// 100]; a bend of 90 with a change of 20 becomes 100.
    /// </summary>
    public void AdjustSelectedBend(double change)
    {
        if (!double.IsFinite(change))
        {
            return;
        }

        UpdateSelected("Bend path", item =>
        {
            if (item.Kind is not (
                AnnotationKind.Connector or
                AnnotationKind.CurvedConnector or
                AnnotationKind.Arrow or
                AnnotationKind.CurvedArrow))
            {
                return item;
            }

            // A missing bend value is treated as 0.
            var currentBend = item.ToolSettings.TryGetValue("geometry.bend", out var bendElement)
                && bendElement.TryGetDouble(out var parsedBend)
                    ? parsedBend
                    : 0;
            var nextBend = change == 0
                ? 0
                : Math.Clamp(currentBend + change, -100, 100);

            // The settings are copied into a new dictionary so the original object, which may be
            // held by an undo snapshot, is not modified.
            var settings = new Dictionary<string, JsonElement>(
                item.ToolSettings)
            {
                ["geometry.bend"] = JsonSerializer.SerializeToElement(nextBend),
            };
            // The path points are regenerated from the bend, replacing any points that were edited
            // by hand.
            settings = SplineGeometry.WithPoints(
                settings,
                SplineGeometry.GetBentConnectorPoints(nextBend),
                snapEndpoints: true);

            // Straight connectors and arrows become their curved kinds; curved kinds keep their
            // kind.
            return item with
            {
                Kind = item.Kind switch
                {
                    AnnotationKind.Connector => AnnotationKind.CurvedConnector,
                    AnnotationKind.Arrow => AnnotationKind.CurvedArrow,
                    _ => item.Kind,
                },
                ToolSettings = settings,
            };
        });
    }

    /// <summary>
    /// Scales each selected object about the old selection box. For example, a box (10,10,100,50)
    /// resized to (10,10,200,50) gives scales 2 and 1, so an object at x=60 with width 20 moves to
    /// x=110 with width 40.
    /// </summary>
    public void ResizeSelection(CanvasRect newSelectionBounds)
    {
        var currentBounds = GetSelectionBounds();
        if (currentBounds is null || _state.SelectedIds.Count == 0)
        {
            return;
        }

        newSelectionBounds = ValidateBounds(newSelectionBounds);
        // GetSelectionBounds reports width and height of at least 1, so these divisions never
        // divide by zero.
        var horizontalScale = newSelectionBounds.Width / currentBounds.Value.Width;
        var verticalScale = newSelectionBounds.Height / currentBounds.Value.Height;
        var objects = _state.Objects.Select(item =>
        {
            if (!_state.SelectedIds.Contains(item.Id))
            {
                return item;
            }

            var bounds = item.Bounds;
            return item with
            {
                Bounds = new CanvasRect(
                    newSelectionBounds.X + ((bounds.X - currentBounds.Value.X) * horizontalScale),
                    newSelectionBounds.Y + ((bounds.Y - currentBounds.Value.Y) * verticalScale),
                    Math.Max(1, bounds.Width * horizontalScale),
                    Math.Max(1, bounds.Height * verticalScale)),
            };
        });

        Commit("Resize objects", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Copies go on top of the stack and become the new selection. A non-finite offset returns
    /// silently.
    /// </summary>
    public void DuplicateSelected(double offset = 12)
    {
        if (_state.SelectedIds.Count == 0 || !double.IsFinite(offset))
        {
            return;
        }

        var duplicates = CreateCopiedObjects(SelectedObjects, offset);

        Commit(
            "Duplicate objects",
            _state.Objects.Concat(duplicates),
            duplicates.Select(item => item.Id));
    }

    /// <summary>
    /// Selection moves to the pasted copies. An empty input leaves the state and history untouched.
    /// </summary>
    public void PasteObjects(IEnumerable<AnnotationObject> objectsToPaste, double offset = 12)
    {
        ArgumentNullException.ThrowIfNull(objectsToPaste);

        var pasted = CreateCopiedObjects(objectsToPaste, offset);

        if (pasted.Length == 0)
        {
            return;
        }

        Commit(
            "Paste objects",
            _state.Objects.Concat(pasted),
            pasted.Select(item => item.Id));
    }

    /// <summary>
    /// Every copy gets a new id and a generated name, ignoring the source name. Bounds are shifted
    /// by the offset and then validated.
    /// </summary>
    private AnnotationObject[] CreateCopiedObjects(
        IEnumerable<AnnotationObject> source,
        double offset)
    {
        // This set is shared across all copies and ReserveUniqueObjectName adds to it, so copies
        // made in one call never share a name.
        var usedNames = _state.Objects
            .Select(item => item.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These LayerOrder values are provisional, since Commit renumbers the whole list.
        return source
            .Select((item, index) => item with
            {
                Id = Guid.NewGuid(),
                Name = ReserveUniqueObjectName(item.Kind, usedNames),
                Bounds = ValidateBounds(item.Bounds with
                {
                    X = item.Bounds.X + offset,
                    Y = item.Bounds.Y + offset,
                }),
                LayerOrder = _state.Objects.Count + index,
            })
            .ToArray();
    }

    public void BringForward() => ReorderOneStep(forward: true);

    public void SendBackward() => ReorderOneStep(forward: false);

    public void BringToFront()
    {
        if (_state.SelectedIds.Count == 0)
        {
            return;
        }

        // Keep z-order: unselected first, then selected above them.
        var unselected = _state.Objects.Where(item => !_state.SelectedIds.Contains(item.Id));
        var selected = _state.Objects.Where(item => _state.SelectedIds.Contains(item.Id));
        Commit("Bring to front", unselected.Concat(selected), _state.SelectedIds);
    }

    /// <summary>
    /// Selected objects move to the bottom while keeping their order relative to each other.
    /// </summary>
    public void SendToBack()
    {
        if (_state.SelectedIds.Count == 0)
        {
            return;
        }

        var selected = _state.Objects.Where(item => _state.SelectedIds.Contains(item.Id));
        var unselected = _state.Objects.Where(item => !_state.SelectedIds.Contains(item.Id));
        Commit("Send to back", selected.Concat(unselected), _state.SelectedIds);
    }

    /// <summary>
    /// targetIndex is the position after the item is removed. Moving A to 2 in [A, B, C] gives [B,
    /// C, A]; out-of-range indices are ignored.
    /// </summary>
    public void MoveLayer(Guid id, int targetIndex)
    {
        var objects = _state.Objects.ToList();
        var index = objects.FindIndex(item => item.Id == id);
        if (index < 0 || targetIndex < 0 || targetIndex >= _state.Objects.Count || index == targetIndex)
        {
            return;
        }

        var item = objects[index];
        objects.RemoveAt(index);
        objects.Insert(targetIndex, item);
        Commit("Reorder layer", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Aligns each selected object to the selection's bounding box. With a box at x=0 of width 100,
    /// a 20-wide object centered horizontally lands at x=40.
    /// </summary>
    public void AlignSelected(ObjectAlignment alignment)
    {
        if (_state.SelectedIds.Count < 2)
        {
            return;
        }

        // With at least two objects selected the box cannot be null, so the null-forgiving access
        // is safe to unwrap.
        var selectionBounds = GetSelectionBounds()!.Value;
        var objects = _state.Objects.Select(item =>
        {
            if (!_state.SelectedIds.Contains(item.Id))
            {
                return item;
            }

            var bounds = item.Bounds;
            var aligned = alignment switch
            {
                ObjectAlignment.Left => bounds with { X = selectionBounds.X },
                ObjectAlignment.HorizontalCenter => bounds with
                {
                    X = selectionBounds.X + ((selectionBounds.Width - bounds.Width) / 2),
                },
                ObjectAlignment.Right => bounds with
                {
                    X = selectionBounds.X + selectionBounds.Width - bounds.Width,
                },
                ObjectAlignment.Top => bounds with { Y = selectionBounds.Y },
                ObjectAlignment.VerticalCenter => bounds with
                {
                    Y = selectionBounds.Y + ((selectionBounds.Height - bounds.Height) / 2),
                },
                ObjectAlignment.Bottom => bounds with
                {
                    Y = selectionBounds.Y + selectionBounds.Height - bounds.Height,
                },
                _ => bounds,
            };

            return item with { Bounds = aligned };
        });

        Commit($"Align {alignment}", objects, _state.SelectedIds);
    }

    /// <summary>
    /// Returns the union box of the selected objects' unrotated bounds, with width and height of at
    /// least 1, or null when nothing is selected.
    /// </summary>
    public CanvasRect? GetSelectionBounds()
    {
        var selected = SelectedObjects;
        if (selected.Count == 0)
        {
            return null;
        }

        var left = selected.Min(item => item.Bounds.X);
        var top = selected.Min(item => item.Bounds.Y);
        var right = selected.Max(item => item.Bounds.X + item.Bounds.Width);
        var bottom = selected.Max(item => item.Bounds.Y + item.Bounds.Height);
        return new CanvasRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// When there is nothing to undo, returns without raising Changed.
    /// </summary>
    public void Undo()
    {
        if (!_undoStack.TryPop(out var command))
        {
            return;
        }

        command.Undo(this);
        _redoStack.Push(command);
        OnChanged();
    }

    public void Redo()
    {
        if (!_redoStack.TryPop(out var command))
        {
            return;
        }

        command.Execute(this);
        _undoStack.Push(command);
        OnChanged();
    }

    /// <summary>
    /// Swaps the snapshot without raising Changed or touching history; Commit, Undo and Redo raise
    /// the event after calling commands that use this.
    /// </summary>
    internal void Apply(EditorState state)
    {
        _state = state;
    }

    /// <summary>
    /// Swaps each selected object with an unselected neighbor one step in the chosen direction.
    /// Selected neighbors move together, and an object already at the end stays.
    /// </summary>
    private void ReorderOneStep(bool forward)
    {
        if (_state.SelectedIds.Count == 0)
        {
            return;
        }

        var objects = _state.Objects.ToList();
        if (forward)
        {
            // Scanning from the top down stops an object from being swapped twice in one pass. In
            // [A*, B, C], A swaps once to give [B, A*, C]; a bottom-up scan would carry A on past
            // C.
            for (var index = objects.Count - 2; index >= 0; index--)
            {
                if (_state.SelectedIds.Contains(objects[index].Id)
                    && !_state.SelectedIds.Contains(objects[index + 1].Id))
                {
                    (objects[index], objects[index + 1]) = (objects[index + 1], objects[index]);
                }
            }
        }
        else
        {
            // The mirror of the forward pass: scanning from the bottom up moves each object at
            // most one step.
            for (var index = 1; index < objects.Count; index++)
            {
                if (_state.SelectedIds.Contains(objects[index].Id)
                    && !_state.SelectedIds.Contains(objects[index - 1].Id))
                {
                    (objects[index], objects[index - 1]) = (objects[index - 1], objects[index]);
                }
            }
        }

        Commit(forward ? "Bring forward" : "Send backward", objects, _state.SelectedIds);
    }

    private void Commit(
        string description,
        IEnumerable<AnnotationObject> objects,
        IEnumerable<Guid> selectedIds,
        bool coalesce = false,
        CanvasSize? canvasSize = null,
        CanvasRect? baseImageBounds = null)
    {
        // The caller's sequence may be lazy; it is enumerated here once into an array, so closures
        // over the old _state see consistent values.
        var normalizedObjects = NormalizeLayers(objects);
        var objectIds = normalizedObjects.Select(item => item.Id).ToHashSet();
        // Drops selected ids whose objects were removed, such as after a delete.
        var normalizedSelection = selectedIds.Where(objectIds.Contains).ToHashSet();
        var newState = new EditorState(
            normalizedObjects,
            normalizedSelection,
            canvasSize ?? _state.CanvasSize,
            baseImageBounds ?? _state.BaseImageBounds);

        // A change that leaves everything equal adds no undo entry and raises no event.
        if (StatesEqual(_state, newState))
        {
            return;
        }

        var before = _state;
        // Coalescing replaces the top entry only if it is a state command with the same
        // description, and keeps that entry's earlier before-state, so one undo reverts the whole
        // run.
        if (coalesce
            && _undoStack.TryPeek(out var latest)
            && latest is EditorStateCommand stateCommand
            && stateCommand.Description == description)
        {
            _undoStack.Pop();
            before = stateCommand.Before;
        }

        var command = new EditorStateCommand(description, before, newState);
        command.Execute(this);
        _undoStack.Push(command);
        // A new change starts a new branch, so the old redo history can no longer be replayed.
        _redoStack.Clear();
        OnChanged();
    }

    /// <summary>
    /// The update runs only for selected objects. The callers' lambdas return the item itself for
    /// kinds they skip, so those objects stay equal.
    /// </summary>
    private void UpdateSelected(
        string description,
        Func<AnnotationObject, AnnotationObject> update,
        bool coalesce = false)
    {
        if (_state.SelectedIds.Count == 0)
        {
            return;
        }

        var objects = _state.Objects.Select(item =>
            _state.SelectedIds.Contains(item.Id) ? update(item) : item);
        Commit(description, objects, _state.SelectedIds, coalesce);
    }

    /// <summary>
    /// Selection is not recorded as a command, so undo never restores a selection change on its
    /// own; the set is copied so later changes to the caller's set do not leak in.
    /// </summary>
    private void SetSelection(IReadOnlySet<Guid> selectedIds)
    {
        if (_state.SelectedIds.SetEquals(selectedIds))
        {
            return;
        }

        _state = _state with { SelectedIds = selectedIds.ToHashSet() };
        OnChanged();
    }

    /// <summary>
    /// Assigns LayerOrder from list position, bottom first, so order is defined by the sequence
    /// alone.
    /// </summary>
    private static IReadOnlyList<AnnotationObject> NormalizeLayers(IEnumerable<AnnotationObject> objects) =>
        objects.Select((item, index) => item with { LayerOrder = index }).ToArray();

    /// <summary>
    /// The first object to claim a name keeps it. A later duplicate, such as "box" after "Box",
    /// gets a generated name of the form "&lt;Kind&gt; N".
    /// </summary>
    private static IReadOnlyList<AnnotationObject> EnsureObjectNames(IEnumerable<AnnotationObject> objects)
    {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return objects.Select(item =>
        {
            var name = item.Name?.Trim();
            if (!string.IsNullOrWhiteSpace(name) && usedNames.Add(name))
            {
                return item with { Name = name };
            }

            return item with { Name = ReserveUniqueObjectName(item.Kind, usedNames) };
        }).ToArray();
    }

    private static string CreateUniqueObjectName(
        AnnotationKind kind,
        IEnumerable<AnnotationObject> objects)
    {
        var usedNames = objects
            .Select(item => item.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return ReserveUniqueObjectName(kind, usedNames);
    }

    /// <summary>
    /// Adds the chosen name to the set as it returns it. If "Arrow 1" and "Arrow 2" are taken, it
    /// returns "Arrow 3".
    /// </summary>
    private static string ReserveUniqueObjectName(AnnotationKind kind, ISet<string> usedNames)
    {
        var baseName = kind == AnnotationKind.Image ? "Image" : kind.ToString();
        for (var number = 1; ; number++)
        {
            var candidate = $"{baseName} {number}";
            if (usedNames.Add(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Non-finite values throw. Widths and heights below 1, including negative ones, become 1,
    /// while positions pass through unchanged.
    /// </summary>
    private static CanvasRect ValidateBounds(CanvasRect bounds)
    {
        if (!double.IsFinite(bounds.X)
            || !double.IsFinite(bounds.Y)
            || !double.IsFinite(bounds.Width)
            || !double.IsFinite(bounds.Height))
        {
            throw new ArgumentOutOfRangeException(nameof(bounds), "Object bounds must contain finite values.");
        }

        return bounds with
        {
            Width = Math.Max(1, bounds.Width),
            Height = Math.Max(1, bounds.Height),
        };
    }

    /// <summary>
    /// Non-finite sizes throw; each dimension is raised to at least 1.
    /// </summary>
    private static CanvasSize ValidateCanvasSize(CanvasSize size)
    {
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height))
        {
            throw new ArgumentOutOfRangeException(nameof(size), "Canvas size must contain finite values.");
        }

        return new CanvasSize(Math.Max(1, size.Width), Math.Max(1, size.Height));
    }

    /// <summary>
    /// Non-finite values throw. C# % keeps the sign, so -90 becomes 270 and 450 becomes 90.
    /// </summary>
    private static double NormalizeRotation(double rotation)
    {
        if (!double.IsFinite(rotation))
        {
            throw new ArgumentOutOfRangeException(nameof(rotation), "Rotation must be finite.");
        }

        rotation %= 360;
        return rotation < 0 ? rotation + 360 : rotation;
    }

    /// <summary>
    /// Selection is compared as a set, ignoring order; objects are compared in order with their own
    /// equality.
    /// </summary>
    private static bool StatesEqual(EditorState first, EditorState second)
    {
        return first.SelectedIds.SetEquals(second.SelectedIds)
            && first.Objects.SequenceEqual(second.Objects)
            && first.CanvasSize == second.CanvasSize
            && first.BaseImageBounds == second.BaseImageBounds;
    }

    /// <summary>
    /// Raised after every committed change, undo, redo and selection change.
    /// </summary>
    private void OnChanged() =>
        Changed?.Invoke(this, EventArgs.Empty);
}
