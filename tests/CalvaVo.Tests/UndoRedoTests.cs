/*
 * Exercises UndoRedo: Undo and Redo run an entry and move it between UndoList and RedoList, Add
 * empties RedoList and is skipped while an entry runs, and Dirty tracks the anchor.
 */
using CalvaVo;
using CalvaVo.Utilities;
using Xunit;

namespace CalvaVo.Tests;

public class UndoRedoTests
{
    [Fact]
    public void UndoAndRedoMoveEntriesAndRunThem()
    {
        var history = new UndoRedo();
        int value = 0;
        // The first delegate is the undo step and the second the redo step, as the asserts after
        // Undo and Redo show.
        history.Add(new UndoRedoAction(() => value = 0, () => value = 1, "set 1"));
        value = 1;

        history.Undo();
        Assert.Equal(0, value);
        Assert.Empty(history.UndoList);
        Assert.Single(history.RedoList);

        history.Redo();
        Assert.Equal(1, value);
        Assert.Single(history.UndoList);
        Assert.Empty(history.RedoList);
    }

    [Fact]
    public void AddClearsTheRedoListAndIsIgnoredWhileAnEntryRuns()
    {
        var history = new UndoRedo();
        // The undo step calls Add, and after Undo the lists hold only "a", so the nested entry was
        // dropped.
        history.Add(new UndoRedoAction(() => history.Add(new UndoRedoAction("nested")), () => { }, "a"));
        history.Undo();
        Assert.Single(history.RedoList);
        Assert.Empty(history.UndoList);

        history.Add(new UndoRedoAction("b"));
        Assert.Empty(history.RedoList);
        Assert.Equal("b", Assert.Single(history.UndoList).Name);
    }

    [Fact]
    public void DirtyUntilTheHistoryIsBackAtTheAnchor()
    {
        var history = new UndoRedo();
        var changed = new List<string>();
        history.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        Assert.False(history.Dirty);

        history.Add(new UndoRedoAction("a"));
        Assert.True(history.Dirty);
        Assert.Contains(nameof(UndoRedo.Dirty), changed);

        history.SetAnchor();
        Assert.False(history.Dirty);

        history.Undo();
        Assert.True(history.Dirty);
        history.Redo();
        Assert.False(history.Dirty);

        // Undo then Add leaves one entry, as at the anchor, but a different one, so Dirty stays
        // true.
        history.Undo();
        history.Add(new UndoRedoAction("b"));
        Assert.True(history.Dirty);
    }
}
