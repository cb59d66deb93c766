using System;
using System.Collections.Generic;

namespace Caldevel.Editor;

public sealed class UndoStack
{
    /// <summary>
    /// Holds at most 100 undo states; pushing a 101st drops the oldest.
    /// </summary>
    private const int Limit = 100;

    /// <summary>
    /// A linked list so the oldest state can be dropped from the front while undo takes from the
    /// back.
    /// </summary>
    private readonly LinkedList<DocumentState> _undo = new LinkedList<DocumentState>();
    private readonly Stack<DocumentState>      _redo = new Stack<DocumentState>();

    public event Action? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <remarks>
    /// A new edit after an undo ends that branch of history, so redoing it afterwards would replay a state that is no
    /// longer between the states around it
    /// </remarks>
    public void Push( DocumentState stateBeforeChange )
    {
        _undo.AddLast( stateBeforeChange );
        if( _undo.Count > Limit )
            _undo.RemoveFirst();
        _redo.Clear();

        Changed?.Invoke();
    }

    public DocumentState? Undo( DocumentState current )
    {
        if( _undo.Last is not { } node )
            return null;

        DocumentState restored = node.Value;
        _undo.RemoveLast();
        // Saving the state being left lets Redo return to it.
        _redo.Push( current );

        Changed?.Invoke();
        return restored;
    }

    public DocumentState? Redo( DocumentState current )
    {
        if( _redo.Count == 0 )
            return null;

        DocumentState restored = _redo.Pop();
        _undo.AddLast( current );

        Changed?.Invoke();
        return restored;
    }
}
