/*
 * Checks DocumentUndoRedoHistory together with ObjectDocumentSnapshot. Recorded steps are undone
 * newest first by restoring each entry's Before snapshot and redone by restoring its After
 * snapshot. The descriptions of the next undo and redo follow each move. The second test shows
 * that comparing snapshots ignores the selection but notices a change inside a barcode's GS1
 * bindings.
 */
using TalviRen.App.Editing;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Services;

public sealed class UndoRedoHistoryTests
{
    [Fact]
    public void UndoTwiceAndRedoOnceRestoresTheObjectsOfEachStep()
    {
        var document = new LabelDocument();
        var text = new TextObject { Name = "Title", Text = "A", X = 1, Y = 1, Width = 20, Height = 5 };
        document.Objects.Add(text);
        var history = new DocumentUndoRedoHistory();

        var beforeMove = ObjectDocumentSnapshot.Capture(document, [text]);
        text.X = 10;
        var afterMove = ObjectDocumentSnapshot.Capture(document, [text]);
        history.Record(new DesignHistoryEntry("Move", beforeMove, afterMove));

        text.Text = "B";
        // The second entry reuses afterMove as its before state, because nothing changed between
        // the two steps.
        history.Record(new DesignHistoryEntry("Edit text", afterMove, ObjectDocumentSnapshot.Capture(document, [text])));

        // Two undos restore the state before the move, and the selection stored with that snapshot
        // is the text object.
        history.TakeUndoEntry()!.Before.RestoreObjects(document);
        var undoneMove = history.TakeUndoEntry()!;
        undoneMove.Before.RestoreObjects(document);
        var original = Assert.IsType<TextObject>(Assert.Single(document.Objects));
        Assert.Equal((1d, "A"), (original.X, original.Text));
        Assert.Equal([text.Id], undoneMove.Before.SelectedObjectIds);

        // Redoing the move restores X = 10 but not the text edit, keeps the object's Id, and
        // leaves "Edit text" as the next redo and "Move" as the next undo.
        history.TakeRedoEntry()!.After.RestoreObjects(document);
        var redone = Assert.IsType<TextObject>(Assert.Single(document.Objects));
        Assert.Equal((10d, "A"), (redone.X, redone.Text));
        Assert.Equal(text.Id, redone.Id);
        Assert.Equal("Edit text", history.RedoDescription);
        Assert.Equal("Move", history.UndoDescription);
    }

    [Fact]
    public void UnchangedCaptureIsTheSameStateEvenWithGs1BindingsAndAnotherSelection()
    {
        var document = new LabelDocument();
        var barcode = new BarcodeObject
        {
            Name = "GS1",
            IsGs1 = true,
            Gs1ElementBindings = [new Gs1ElementValueBinding { Ai = "01" }, new Gs1ElementValueBinding { Ai = "10" }]
        };
        document.Objects.Add(barcode);

        var first = ObjectDocumentSnapshot.Capture(document, [barcode]);
        // Captures that differ only in their selection still count as the same document state.
        Assert.True(first.HasSameDocumentState(ObjectDocumentSnapshot.Capture(document, [])));

        // Changing one AI inside the bindings list makes the states differ, so the comparison
        // looks at values nested in the bindings, not just the object itself.
        barcode.Gs1ElementBindings[1].Ai = "21";
        Assert.False(first.HasSameDocumentState(ObjectDocumentSnapshot.Capture(document, [])));
    }
}
