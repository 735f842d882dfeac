/*
 * Keeps a project's edit history as two stacks: Add pushes an entry and clears redo, while Undo
 * and Redo pop the newest entry of one list, run it and push it onto the other. Each change
 * notifies both lists and Dirty.
 */
using CalvaVo.Utilities;
using System.Collections.Generic;

namespace CalvaVo
{
    /// <summary>
    /// A project's edit history. Dirty is true while the history is not at the point marked by
    /// SetAnchor (the last save).
    /// </summary>
    public class UndoRedo : ViewModelBase
    {
        private readonly List<IUndoRedo> _undoList = new List<IUndoRedo>();
        private readonly List<IUndoRedo> _redoList = new List<IUndoRedo>();
        private IUndoRedo _anchor;
        private bool _running;

        public IReadOnlyList<IUndoRedo> UndoList => _undoList;
        public IReadOnlyList<IUndoRedo> RedoList => _redoList;

        /// <summary>
        /// Compares entries by reference: with the anchor at A, Undo leaves no newest entry, so
        /// Dirty is true, and Redo restores A, so it is false again.
        /// </summary>
        public bool Dirty => (_undoList.Count > 0 ? _undoList[^1] : null) != _anchor;

        public void Add(IUndoRedo action)
        {
            // Edits that an action makes while it is undone or redone are not recorded.
            if (_running || action == null)
                return;
            _undoList.Add(action);
            // A new edit branches the history, so the redo entries no longer apply.
            _redoList.Clear();
            Changed();
        }

        public void Undo()
        {
            Move(_undoList, _redoList, a => a.Undo());
        }

        public void Redo()
        {
            Move(_redoList, _undoList, a => a.Redo());
        }

        public void SetAnchor()
        {
            _anchor = _undoList.Count > 0 ? _undoList[^1] : null;
            Changed();
        }

        private void Move(List<IUndoRedo> from, List<IUndoRedo> to, System.Action<IUndoRedo> run)
        {
            if (from.Count == 0)
                return;
            IUndoRedo action = from[^1];
            from.RemoveAt(from.Count - 1);
            // The finally block resets the flag even when the action throws.
            _running = true;
            try
            {
                run(action);
            }
            finally
            {
                _running = false;
            }
            to.Add(action);
            Changed();
        }

        private void Changed()
        {
            OnPropertyChanged(nameof(UndoList));
            OnPropertyChanged(nameof(RedoList));
            OnPropertyChanged(nameof(Dirty));
        }
    }
}
