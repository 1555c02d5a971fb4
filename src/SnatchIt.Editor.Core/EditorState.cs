/*
 * Snapshot of the editor's contents: annotation objects, selected ids, canvas size and base-image
 * bounds.
 */
using SnatchIt.Core;

namespace SnatchIt.Editor.Core;

internal sealed record EditorState(IReadOnlyList<AnnotationObject> Objects, IReadOnlySet<Guid> SelectedIds, CanvasSize CanvasSize, CanvasRect BaseImageBounds);
