/*
 * Captures the objects of a label document, in order, together with the ids of the selected
 * objects, so the undo/redo history can compare two captures and put one back. Comparison is
 * structural: the GS1 binding array of a barcode snapshot is compared element by element, because
 * record equality would compare that array by reference.
 */
using System.Linq;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Editing;

internal sealed class ObjectDocumentSnapshot
{
    private readonly IReadOnlyList<LabelObjectSnapshot> _objects;

    private ObjectDocumentSnapshot(
        IReadOnlyList<LabelObjectSnapshot> objects,
        IReadOnlyList<Guid> selectedObjectIds)
    {
        _objects = objects;
        SelectedObjectIds = selectedObjectIds;
    }

    public IReadOnlyList<Guid> SelectedObjectIds { get; }

    public static ObjectDocumentSnapshot Capture(
        LabelDocument document,
        IEnumerable<LabelObject> selectedObjects)
    {
        ArgumentNullException.ThrowIfNull(document);

        var objects = document.Objects.Select(LabelObjectSnapshot.Capture).ToArray();
        var selectedObjectIds = (selectedObjects ?? [])
            .Select(labelObject => labelObject.Id)
            .ToArray();
        return new ObjectDocumentSnapshot(objects, selectedObjectIds);
    }

    /// <summary>
    /// Compares the objects only; a change of selection alone is not a document edit.
    /// </summary>
    public bool HasSameDocumentState(ObjectDocumentSnapshot other)
    {
        ArgumentNullException.ThrowIfNull(other);

        if (_objects.Count != other._objects.Count)
        {
            return false;
        }

        for (var index = 0; index < _objects.Count; index++)
        {
            if (!AreSame(_objects[index], other._objects[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Replaces the document's objects with fresh objects rebuilt from this capture, in order.
    /// </summary>
    public void RestoreObjects(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        document.Objects.Clear();
        foreach (var snapshot in _objects)
        {
            document.Objects.Add(snapshot.Restore());
        }
    }

    private static bool AreSame(LabelObjectSnapshot first, LabelObjectSnapshot second)
    {
        if (first.Barcode is null || second.Barcode is null)
        {
            return first == second;
        }

        return first with { Barcode = null } == second with { Barcode = null }
            && first.Barcode with { Gs1ElementBindings = [] } == second.Barcode with { Gs1ElementBindings = [] }
            && first.Barcode.Gs1ElementBindings.SequenceEqual(second.Barcode.Gs1ElementBindings);
    }
}
