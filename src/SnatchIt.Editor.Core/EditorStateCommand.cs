/*
 * Undoable command that swaps whole editor states: Execute applies the After snapshot and Undo
 * re-applies the Before snapshot.
 */
namespace SnatchIt.Editor.Core;

internal sealed record EditorStateCommand(string Description, EditorState Before, EditorState After) : IEditorCommand
{
    public void Execute(EditorSession session)
    {
        session.Apply(After);
    }

    public void Undo(EditorSession session)
    {
        session.Apply(Before);
    }
}
