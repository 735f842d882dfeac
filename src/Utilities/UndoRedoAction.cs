/*
 * An undo/redo entry that runs one stored delegate per direction, either passed in directly or
 * built to set a named property by reflection.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace CalvaVo.Utilities
{
    public class UndoRedoAction : IUndoRedo
    {
        private Action _undoAction = null!;
        private Action _redoAction = null!;

        public string Name { get; }

        public void Redo()
        {
            _redoAction?.Invoke();
        }

        public void Undo()
        {
            _undoAction?.Invoke();
        }

        public UndoRedoAction(string name)
        {
            Name = name;
        }

        public UndoRedoAction(System.Action undo, System.Action redo, string name)
            : this(name)
        {
            _undoAction = undo;
            _redoAction = redo;
        }

        /// <summary>
        /// Looks up the public property by name on every undo or redo. If the instance is null or
        /// has no such property, the call does nothing.
        /// </summary>
        public UndoRedoAction(string property, object instance, object undoValue, object redoValue, string name)
            : this(() => instance?.GetType().GetProperty(property)?.SetValue(instance, undoValue),
                  () => instance?.GetType().GetProperty(property)?.SetValue(instance, redoValue), name)
        { }
    }
}
