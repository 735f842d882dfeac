/*
 * A reversible action with a Name, which Undo reverses and Redo reapplies.
 */
namespace CalvaVo.Utilities
{
    public interface IUndoRedo
    {
        string Name { get; }
        void Undo();
        void Redo();
    }
}
