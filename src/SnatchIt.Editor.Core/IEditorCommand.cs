/*
 * One undoable edit: Execute applies it to a session, Undo reverses it, and Description labels it.
 */
namespace SnatchIt.Editor.Core;

internal interface IEditorCommand
{
    string Description { get; }

    void Execute(EditorSession session);

    void Undo(EditorSession session);
}
