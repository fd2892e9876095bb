/*
 * Keeps bounded undo and redo stacks of design edits, each recorded as a description plus
 * snapshots of the document before and after the edit. Record pushes a new edit and discards the
 * redo branch. TakeUndoEntry and TakeRedoEntry move the newest entry from one stack to the other
 * and hand it to the caller. Entries only move between the stacks or are dropped, so the two
 * stacks together never hold more than MaximumEntryCount entries.
 */
using System.Collections.Generic;

namespace TalviRen.App.Editing;

internal sealed class DesignHistoryEntry
{
    public DesignHistoryEntry(
        string description,
        ObjectDocumentSnapshot before,
        ObjectDocumentSnapshot after)
    {
        // A description is required because UndoDescription and RedoDescription show it directly.
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("A history entry requires a description.", nameof(description));
        }

        ArgumentNullException.ThrowIfNull(before);

        ArgumentNullException.ThrowIfNull(after);

        Description = description;
        Before = before;
        After = after;
    }

    public string Description { get; }

    public ObjectDocumentSnapshot Before { get; }

    public ObjectDocumentSnapshot After { get; }
}

internal sealed class DocumentUndoRedoHistory
{
    private const int MaximumEntryCount = 100;
    private readonly List<DesignHistoryEntry> _undoEntries = [];
    private readonly List<DesignHistoryEntry> _redoEntries = [];

    public bool CanUndo => _undoEntries.Count > 0;

    public bool CanRedo => _redoEntries.Count > 0;

    public string? UndoDescription =>
        CanUndo ? _undoEntries[^1].Description : null;

    public string? RedoDescription =>
        CanRedo ? _redoEntries[^1].Description : null;

    /// <summary>
    /// Once the undo stack exceeds the cap, the oldest edit is dropped; with 100 entries stored,
    /// recording a 101st removes index 0 and the count stays at 100.
    /// </summary>
    public void Record(DesignHistoryEntry entry)
    {
        _undoEntries.Add(entry);

        if (_undoEntries.Count > MaximumEntryCount)
        {
            _undoEntries.RemoveAt(0);
        }

        // A new user action invalidates the redo branch.
        _redoEntries.Clear();
    }

    /// <summary>
    /// Returns null instead of throwing when nothing can be undone; the entry returned also becomes
    /// the next entry TakeRedoEntry will return.
    /// </summary>
    public DesignHistoryEntry? TakeUndoEntry()
    {
        if (!CanUndo)
        {
            return null;
        }

        int lastIndex = _undoEntries.Count - 1;
        DesignHistoryEntry entry = _undoEntries[lastIndex];

        _undoEntries.RemoveAt(lastIndex);
        _redoEntries.Add(entry);

        return entry;
    }

    public DesignHistoryEntry? TakeRedoEntry()
    {
        if (!CanRedo)
        {
            return null;
        }

        int lastIndex = _redoEntries.Count - 1;
        DesignHistoryEntry entry = _redoEntries[lastIndex];

        _redoEntries.RemoveAt(lastIndex);
        // This push needs no cap check: a redo entry was first moved off the undo stack, so the
        // undo stack has room for it.
        _undoEntries.Add(entry);

        return entry;
    }

    public void Clear()
    {
        _undoEntries.Clear();
        _redoEntries.Clear();
    }
}
