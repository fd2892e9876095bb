/*
 * Manages the design surface's selection and edits the selected objects. The selection lives in
 * two fields that are always changed together: _selectedObjects keeps the order and
 * _selectedObjectSet answers membership checks. Picking an object goes through
 * GetSelectionUnitObjects, so a whole unit is added or removed at once. Every change then
 * refreshes the item visuals and the group outline, and usually raises SelectionChanged. Delete
 * and move capture a history snapshot before they mutate the document and commit it with a
 * readable description; the static helpers build that text for the other edits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Walks the selection in order and returns the objects that move together. Each ungrouped
    /// object becomes its own unit, and each group becomes one unit placed where its first selected
    /// member appears. Only selected members are gathered, not the whole group. Example: selection
    /// [A(g1), B, C(g1)] gives [[A, C], [B]].
    /// </summary>
    private List<List<TalviRen.Core.Models.LabelObject>> GetSelectedTransformUnits()
    {
        var units = new List<List<TalviRen.Core.Models.LabelObject>>();
        var addedGroupIds = new HashSet<Guid>();

        foreach (var labelObject in _selectedObjects)
        {
            if (!labelObject.GroupId.HasValue)
            {
                units.Add([labelObject]);
                continue;
            }

            var groupId = labelObject.GroupId.Value;
            // HashSet.Add returns false for a group already emitted, so later members of that
            // group are skipped rather than added as duplicate units.
            if (!addedGroupIds.Add(groupId))
            {
                continue;
            }

            var unit = _selectedObjects
                .Where(candidate => candidate.GroupId == groupId)
                .ToList();
            if (unit.Count > 0)
            {
                units.Add(unit);
            }
        }

        return units;
    }

    /// <summary>
    /// A unit counts only if none of its members is locked, so one locked member pins its whole
    /// group. Example: units [[A, B(locked)], [C]] give [C].
    /// </summary>
    private List<TalviRen.Core.Models.LabelObject> GetMovableSelectedObjects()
    {
        return GetSelectedTransformUnits()
            .Where(unit => unit.All(labelObject => !labelObject.IsLocked))
            .SelectMany(unit => unit)
            .ToList();
    }

    /// <summary>
    /// Succeeds only when at least two objects are selected, all share the first object's GroupId,
    /// and every document object in that group is selected. On success groupMembers is sorted by
    /// ZIndex. On failure the outputs are Guid.Empty and an empty list.
    /// </summary>
    private bool TryGetSingleSelectedGroup(
        out Guid groupId,
        out List<TalviRen.Core.Models.LabelObject> groupMembers)
    {
        groupId = Guid.Empty;
        groupMembers = [];
        if (Document is null ||
            _selectedObjects.Count < 2 ||
            _selectedObjects[0].GroupId is not Guid selectedGroupId ||
            _selectedObjects.Any(labelObject => labelObject.GroupId != selectedGroupId))
        {
            return false;
        }

        // Reads members from Document.Objects rather than from the selection, so a partly selected
        // group fails the containment test below.
        groupMembers = Document.Objects
            .Where(labelObject => labelObject.GroupId == selectedGroupId)
            .OrderBy(labelObject => labelObject.ZIndex)
            .ToList();
        if (groupMembers.Count < 2 ||
            groupMembers.Any(labelObject => !_selectedObjectSet.Contains(labelObject)))
        {
            groupMembers.Clear();
            return false;
        }

        groupId = selectedGroupId;
        return true;
    }

    /// <summary>
    /// If the clicked object's unit is already fully selected, the rest of a multi-selection stays
    /// intact and SelectionChanged is not raised; otherwise the selection is replaced by that unit.
    /// </summary>
    private void SelectObjectForPointer(TalviRen.Core.Models.LabelObject labelObject)
    {
        var targetObjects = GetSelectionUnitObjects(labelObject);
        if (targetObjects.All(member => _selectedObjectSet.Contains(member)))
        {
            RefreshSelectionVisuals();
            FocusDesigner();
            return;
        }

        ReplaceSelection(targetObjects);
        FocusDesigner();
    }

    private void SelectOnlyObject(TalviRen.Core.Models.LabelObject labelObject)
    {
        ArgumentNullException.ThrowIfNull(labelObject);
        ReplaceSelection(GetSelectionUnitObjects(labelObject));
        FocusDesigner();
    }

    /// <summary>
    /// Toggles the unit as a whole. If all of its members are selected they are all removed;
    /// otherwise any missing members are appended. SelectionChanged is raised once at the end
    /// instead of once per member.
    /// </summary>
    private void ToggleObjectSelection(TalviRen.Core.Models.LabelObject labelObject)
    {
        ArgumentNullException.ThrowIfNull(labelObject);

        var targetObjects = GetSelectionUnitObjects(labelObject);
        if (targetObjects.All(member => _selectedObjectSet.Contains(member)))
        {
            foreach (var targetObject in targetObjects)
            {
                RemoveObjectFromSelection(targetObject, notify: false);
            }
        }
        else
        {
            foreach (var targetObject in targetObjects)
            {
                // The set guards the list, so a member that is already selected is not appended a
                // second time.
                if (_selectedObjectSet.Add(targetObject))
                {
                    _selectedObjects.Add(targetObject);
                }
            }
        }

        RefreshSelectionVisuals();
        RaiseSelectionChanged();
        FocusDesigner();
    }

    /// <summary>
    /// Returns false and changes nothing when the object is not selected. The caller chooses
    /// whether to notify, which lets batch removals raise the event once.
    /// </summary>
    private bool RemoveObjectFromSelection(
        TalviRen.Core.Models.LabelObject labelObject,
        bool notify)
    {
        if (!_selectedObjectSet.Remove(labelObject))
        {
            return false;
        }

        _selectedObjects.Remove(labelObject);
        RefreshSelectionVisuals();
        if (notify)
        {
            RaiseSelectionChanged();
        }

        return true;
    }

    /// <summary>
    /// Drops selected objects that are no longer in Document.Objects. It never raises
    /// SelectionChanged; the return value tells the caller whether the selection changed. With no
    /// document, everything is cleared and the result reports whether anything had been selected.
    /// </summary>
    private bool RemoveMissingObjectsFromSelection()
    {
        if (Document is null)
        {
            var hadSelection = _selectedObjects.Count > 0;
            _selectedObjects.Clear();
            _selectedObjectSet.Clear();
            RefreshSelectionVisuals();
            return hadSelection;
        }

        var changed = false;
        // Iterates over a copy because _selectedObjects is modified inside the loop.
        foreach (var labelObject in _selectedObjects.ToArray())
        {
            if (Document.Objects.Contains(labelObject))
            {
                continue;
            }

            _selectedObjects.Remove(labelObject);
            _selectedObjectSet.Remove(labelObject);
            changed = true;
        }

        if (changed)
        {
            RefreshSelectionVisuals();
        }

        return changed;
    }

    private void ReplaceSelection(IEnumerable<TalviRen.Core.Models.LabelObject> labelObjects)
    {
        var expandedObjects = ExpandSelectionWithGroups(labelObjects);
        // The comparison is ordered, so the same objects in a different order count as a change
        // and raise SelectionChanged. An identical selection only refreshes the visuals.
        if (_selectedObjects.SequenceEqual(expandedObjects))
        {
            RefreshSelectionVisuals();
            return;
        }

        _selectedObjects.Clear();
        _selectedObjectSet.Clear();
        foreach (var labelObject in expandedObjects)
        {
            _selectedObjects.Add(labelObject);
            _selectedObjectSet.Add(labelObject);
        }

        RefreshSelectionVisuals();
        RaiseSelectionChanged();
    }

    private void ClearSelection()
    {
        // Focus still moves to the designer when nothing is selected, but no event is raised.
        if (_selectedObjects.Count == 0)
        {
            FocusDesigner();
            return;
        }

        _selectedObjects.Clear();
        _selectedObjectSet.Clear();
        RefreshSelectionVisuals();
        RaiseSelectionChanged();
        FocusDesigner();
    }

    private void RefreshSelectionVisuals()
    {
        var primaryObject = PrimaryObject;
        // Resize handles need exactly one selected object and SelectionContainsGroupedObjects to
        // be false, and they appear only on the primary item.
        var canResize = _selectedObjects.Count == 1 && !SelectionContainsGroupedObjects;

        // Every design item is updated, not only those whose state changed, so stale flags are
        // overwritten.
        foreach (var (labelObject, itemControl) in _designItems)
        {
            var selected = _selectedObjectSet.Contains(labelObject);
            itemControl.IsSelected = selected;
            itemControl.IsPrimarySelection = selected && ReferenceEquals(primaryObject, labelObject);
            itemControl.ShowResizeHandles = canResize && itemControl.IsPrimarySelection;
            itemControl.RefreshSelectionVisual();
        }

        UpdateGroupSelectionVisual();
    }

    private void UpdateGroupSelectionVisual()
    {
        // The outline appears only for a fully selected single group at a positive scale. In every
        // other case it is collapsed.
        if (!TryGetSingleSelectedGroup(out _, out var groupMembers) || _effectiveScale <= 0)
        {
            GroupSelectionRectangle.Visibility = Visibility.Collapsed;
            return;
        }

        // The rectangle is the union of the member bounds, scaled. Example: members at X 10 with
        // width 20 and X 40 with width 5, at scale 2, give left 20, right 90 and width 70.
        var left = groupMembers.Min(labelObject => labelObject.X) * _effectiveScale;
        var top = groupMembers.Min(labelObject => labelObject.Y) * _effectiveScale;
        var right = groupMembers.Max(labelObject => labelObject.X + labelObject.Width) * _effectiveScale;
        var bottom = groupMembers.Max(labelObject => labelObject.Y + labelObject.Height) * _effectiveScale;

        Canvas.SetLeft(GroupSelectionRectangle, left);
        Canvas.SetTop(GroupSelectionRectangle, top);
        // A minimum size of 1 keeps the outline from collapsing to zero width or height.
        GroupSelectionRectangle.Width = Math.Max(1, right - left);
        GroupSelectionRectangle.Height = Math.Max(1, bottom - top);
        GroupSelectionRectangle.Visibility = Visibility.Visible;
    }

    private void RaiseSelectionChanged()
    {
        // The primary object is passed to listeners and may be null when the selection is empty.
        SelectionChanged?.Invoke(PrimaryObject);
    }

    private void DeleteSelectedObjects()
    {
        if (Document is null || _selectedObjects.Count == 0)
        {
            return;
        }

        // The snapshot and the object name are taken before anything changes. The selection is
        // then cleared, so SelectionChanged fires while the objects are still in the document.
        var snapshot = CaptureHistorySnapshot();
        var selectedObjects = _selectedObjects.ToArray();
        var selectedName = selectedObjects.Length == 1 ? selectedObjects[0].Name : null;
        ClearSelection();

        var deletedCount = 0;
        foreach (var labelObject in selectedObjects)
        {
            if (Document.Objects.Remove(labelObject))
            {
                deletedCount++;
            }
        }

        // If no object was actually removed, no history entry is committed.
        if (deletedCount == 0)
        {
            return;
        }

        CommitHistoryEdit(
            snapshot,
            deletedCount == 1 ? $"{selectedName} deleted." : $"{deletedCount} objects deleted.");
    }

    /// <summary>
    /// Shifts all movable selected objects by one shared delta. The delta is clamped so the
    /// bounding box of those objects stays inside the template. Example: box from 5 to 95 in a
    /// template 100 wide; deltaX -10 becomes -5, and deltaX 20 becomes 5.
    /// </summary>
    private void MoveSelectedObjectsBy(
        double deltaX,
        double deltaY)
    {
        if (Document is null || _selectedObjects.Count == 0)
        {
            return;
        }

        var snapshot = CaptureHistorySnapshot();
        // The bounds are captured before any object moves, so each new position is its original
        // position plus the clamped delta.
        var movableBoundsByObject = GetMovableSelectedObjects()
            .ToDictionary(
                labelObject => labelObject,
                ObjectBounds.From);
        if (movableBoundsByObject.Count == 0)
        {
            return;
        }

        var left = movableBoundsByObject.Values.Min(bounds => bounds.X);
        var top = movableBoundsByObject.Values.Min(bounds => bounds.Y);
        var right = movableBoundsByObject.Values.Max(bounds => bounds.X + bounds.Width);
        var bottom = movableBoundsByObject.Values.Max(bounds => bounds.Y + bounds.Height);
        var clampedDeltaX = Math.Clamp(deltaX, Math.Min(-left, Document.Layout.TemplateWidth - right), Math.Max(-left, Document.Layout.TemplateWidth - right));
        var clampedDeltaY = Math.Clamp(deltaY, Math.Min(-top, Document.Layout.TemplateHeight - bottom), Math.Max(-top, Document.Layout.TemplateHeight - bottom));
        // When clamping leaves no movement, nothing changes and no history entry is recorded.
        if (AreEqual(clampedDeltaX, 0) && AreEqual(clampedDeltaY, 0))
        {
            return;
        }

        foreach (var (labelObject, originalBounds) in movableBoundsByObject)
        {
            labelObject.X = originalBounds.X + clampedDeltaX;
            labelObject.Y = originalBounds.Y + clampedDeltaY;
        }

        CommitHistoryEdit(
            snapshot,
            movableBoundsByObject.Count == 1 ? $"{movableBoundsByObject.Keys.First().Name} moved." : $"{movableBoundsByObject.Count} objects moved.");
    }

    /// <summary>
    /// Maps each alignment to an undo description. Unrecognised enum values fall back to a generic
    /// phrase.
    /// </summary>
    private static string GetTemplateAlignmentDescription(TemplateAlignment alignment) => alignment switch
    {
        TemplateAlignment.Left => "aligned to the template left edge",
        TemplateAlignment.HorizontalCenter => "centered horizontally in the template",
        TemplateAlignment.Right => "aligned to the template right edge",
        TemplateAlignment.Top => "aligned to the template top edge",
        TemplateAlignment.VerticalCenter => "centered vertically in the template",
        TemplateAlignment.Bottom => "aligned to the template bottom edge",
        TemplateAlignment.Center => "centered in the template",
        _ => "aligned in the template"
    };

    /// <summary>
    /// These phrases end in "to", so they read as incomplete without a following name.
    /// </summary>
    private static string GetObjectAlignmentDescription(ObjectAlignment alignment) => alignment switch
    {
        ObjectAlignment.Left => "aligned left to",
        ObjectAlignment.HorizontalCenter => "aligned by horizontal center to",
        ObjectAlignment.Right => "aligned right to",
        ObjectAlignment.Top => "aligned top to",
        ObjectAlignment.VerticalCenter => "aligned by vertical center to",
        ObjectAlignment.Bottom => "aligned bottom to",
        _ => "aligned to"
    };

    private static string GetSameSizeDescription(SameSizeMode mode) => mode switch
    {
        SameSizeMode.Width => "made the same width as",
        SameSizeMode.Height => "made the same height as",
        SameSizeMode.Both => "made the same size as",
        _ => "resized to match"
    };

    /// <summary>
    /// Always uses the plural "objects". Example: HorizontalGaps with 4 objects and overlapping
    /// gaps gives "4 objects distributed with equal overlapping horizontal gaps."
    /// </summary>
    private static string GetDistributionDescription(
        DistributionMode mode,
        int objectCount,
        bool overlappingGaps)
    {
        var distribution = mode switch
        {
            DistributionMode.HorizontalCenters => "distributed horizontally by center",
            DistributionMode.VerticalCenters => "distributed vertically by center",
            DistributionMode.HorizontalGaps => overlappingGaps ? "distributed with equal overlapping horizontal gaps" : "distributed with equal horizontal gaps",
            DistributionMode.VerticalGaps => overlappingGaps ? "distributed with equal overlapping vertical gaps" : "distributed with equal vertical gaps",
            _ => "distributed"
        };

        return $"{objectCount} objects {distribution}.";
    }

    private static string GetObjectOrderDescription(ObjectOrderAction action, int objectCount)
    {
        // Pluralises by count. Example: 1 gives "1 object sent to back." and 3 gives "3 objects
        // brought forward."
        var prefix = $"{objectCount} object{(objectCount == 1 ? string.Empty : "s")}";
        return action switch
        {
            ObjectOrderAction.BringToFront => $"{prefix} brought to front.",
            ObjectOrderAction.BringForward => $"{prefix} brought forward.",
            ObjectOrderAction.SendBackward => $"{prefix} sent backward.",
            ObjectOrderAction.SendToBack => $"{prefix} sent to back.",
            _ => $"{prefix} order changed."
        };
    }
}
