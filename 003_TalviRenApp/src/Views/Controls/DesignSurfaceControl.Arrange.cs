/*
 * Applies the arrange commands to the current selection: aligning to the template or to the
 * primary object, matching sizes, spacing out evenly, restacking and locking. Each public command
 * first checks its preconditions: a document is loaded, enough objects are selected, and for
 * geometry commands no grouped objects are included. It then works out the new geometry, mostly
 * clamped to the template bounds. When nothing would change, it returns false and records no
 * history entry. Otherwise it captures a history snapshot before changing anything, commits that
 * snapshot with a readable description, and refocuses the designer. Selection state comes from
 * _selectedObjects, which is ordered, and _selectedObjectSet, which is used for membership tests.
 */
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using TalviRen.App.Editing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media.Effects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Gives the display label for a text fit mode. An unlisted enum value falls back to its enum
    /// name.
    /// </summary>
    private static string GetTextFitModeDescription(TextFitMode fitMode)
        => fitMode switch
        {
            TextFitMode.Fixed => "Fixed",
            TextFitMode.ShrinkToFit => "Shrink to Fit",
            TextFitMode.GrowHeightToFit => "Grow Height to Fit",
            _ => fitMode.ToString()
        };

    /// <summary>
    /// Moves the unlocked selected objects as one rigid block against the template edges or centre.
    /// Their positions relative to each other are kept, and the block's bounds are not clamped to
    /// the template.
    /// </summary>
    public bool AlignSelectionToTemplate(TemplateAlignment alignment)
    {
        if (Document is null || _selectedObjects.Count == 0 || SelectionContainsGroupedObjects)
        {
            return false;
        }

        // Locked objects are left out, so a selection of only locked objects has nothing to move
        // and returns false.
        var objects = _selectedObjects.Where(labelObject => !labelObject.IsLocked).ToArray();

        if (objects.Length == 0)
        {
            return false;
        }

        // Bounding box of the movable objects. For example, with minX 10, maxX 50 and template
        // width 100, HorizontalCenter gives deltaX = 50 - 30 = 20.
        var minX = objects.Min(labelObject => labelObject.X);
        var minY = objects.Min(labelObject => labelObject.Y);
        var maxX = objects.Max(labelObject => labelObject.X + labelObject.Width);
        var maxY = objects.Max(labelObject => labelObject.Y + labelObject.Height);
        var deltaX = 0d;
        var deltaY = 0d;

        switch (alignment)
        {
            case TemplateAlignment.Left:
                deltaX = -minX;
                break;
            case TemplateAlignment.HorizontalCenter:
                deltaX = (Document.Layout.TemplateWidth / 2) - ((minX + maxX) / 2);
                break;
            case TemplateAlignment.Right:
                deltaX = Document.Layout.TemplateWidth - maxX;
                break;
            case TemplateAlignment.Top:
                deltaY = -minY;
                break;
            case TemplateAlignment.VerticalCenter:
                deltaY = (Document.Layout.TemplateHeight / 2) - ((minY + maxY) / 2);
                break;
            case TemplateAlignment.Bottom:
                deltaY = Document.Layout.TemplateHeight - maxY;
                break;
            case TemplateAlignment.Center:
                deltaX = (Document.Layout.TemplateWidth / 2) - ((minX + maxX) / 2);
                deltaY = (Document.Layout.TemplateHeight / 2) - ((minY + maxY) / 2);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null);
        }

        // A block that is already in place records no history entry and reports no change.
        if (AreEqual(deltaX, 0d) && AreEqual(deltaY, 0d))
        {
            return false;
        }

        // The snapshot must be taken before any position changes so that undo restores the earlier
        // state.
        var snapshot = CaptureHistorySnapshot();

        foreach (var labelObject in objects)
        {
            labelObject.X += deltaX;
            labelObject.Y += deltaY;
        }

        // The noun is pluralised from the count, giving "1 object" but "3 objects".
        CommitHistoryEdit(snapshot, $"{objects.Length} object{(objects.Length == 1 ? string.Empty : "s")} {GetTemplateAlignmentDescription(alignment)}.");
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Aligns every unlocked selected object after the first to an edge or centre of PrimaryObject.
    /// At least two objects must be selected.
    /// </summary>
    public bool AlignSelectionToPrimary(ObjectAlignment alignment)
    {
        if (Document is null || PrimaryObject is null || _selectedObjects.Count < 2 || SelectionContainsGroupedObjects)
        {
            return false;
        }

        // The snapshot is taken up front. When no object actually moves, it is dropped without
        // being committed.
        var primary = PrimaryObject;
        var snapshot = CaptureHistorySnapshot();
        var hasChanges = false;
        var changedCount = 0;

        // The first selection entry is never moved, and locked objects are skipped one by one
        // rather than cancelling the command.
        foreach (var labelObject in _selectedObjects.Skip(1))
        {
            if (labelObject.IsLocked)
            {
                continue;
            }

            var newX = labelObject.X;
            var newY = labelObject.Y;

            switch (alignment)
            {
                case ObjectAlignment.Left:
                    newX = primary.X;
                    break;
                case ObjectAlignment.HorizontalCenter:
                    // Centres the object on the primary. With primary X 10 and width 40 and an
                    // object of width 20, newX = 10 + (40 - 20) / 2 = 20.
                    newX = primary.X + ((primary.Width - labelObject.Width) / 2);
                    break;
                case ObjectAlignment.Right:
                    newX = primary.X + primary.Width - labelObject.Width;
                    break;
                case ObjectAlignment.Top:
                    newY = primary.Y;
                    break;
                case ObjectAlignment.VerticalCenter:
                    newY = primary.Y + ((primary.Height - labelObject.Height) / 2);
                    break;
                case ObjectAlignment.Bottom:
                    newY = primary.Y + primary.Height - labelObject.Height;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null);
            }

            // Keeps the object inside the template. Math.Max(0, ...) stops the upper bound going
            // below the lower one when an object is wider than the template, because Math.Clamp
            // throws when max is less than min.
            newX = Math.Clamp(newX, 0, Math.Max(0, Document.Layout.TemplateWidth - labelObject.Width));
            newY = Math.Clamp(newY, 0, Math.Max(0, Document.Layout.TemplateHeight - labelObject.Height));

            // Only objects whose position really changed are counted, and that count goes into the
            // history description.
            if (!AreEqual(labelObject.X, newX) || !AreEqual(labelObject.Y, newY))
            {
                labelObject.X = newX;
                labelObject.Y = newY;
                hasChanges = true;
                changedCount++;
            }
        }

        if (!hasChanges)
        {
            return false;
        }

        CommitHistoryEdit(snapshot, $"{changedCount} object{(changedCount == 1 ? string.Empty : "s")} {GetObjectAlignmentDescription(alignment)} {primary.Name}.");
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Copies the primary object's width, height or both onto the other unlocked selected objects.
    /// Each resized object is kept inside the template.
    /// </summary>
    public bool MakeSelectionSameSize(SameSizeMode mode)
    {
        if (Document is null || PrimaryObject is null || _selectedObjects.Count < 2 || SelectionContainsGroupedObjects)
        {
            return false;
        }

        var primary = PrimaryObject;
        var snapshot = CaptureHistorySnapshot();
        // The primary's dimensions are first capped to the template size, so a copied size can
        // never exceed the label.
        var primaryWidth = Math.Clamp(primary.Width, 0, Document.Layout.TemplateWidth);
        var primaryHeight = Math.Clamp(primary.Height, 0, Document.Layout.TemplateHeight);
        var hasChanges = false;
        var changedCount = 0;

        foreach (var labelObject in _selectedObjects.Skip(1))
        {
            if (labelObject.IsLocked)
            {
                continue;
            }

            var newWidth = labelObject.Width;
            var newHeight = labelObject.Height;

            if (mode is SameSizeMode.Width or SameSizeMode.Both)
            {
                // At least 1 is enforced, so a zero-sized primary cannot collapse other objects.
                newWidth = Math.Max(1, primaryWidth);
            }

            if (mode is SameSizeMode.Height or SameSizeMode.Both)
            {
                newHeight = Math.Max(1, primaryHeight);
            }

            newWidth = Math.Min(newWidth, Document.Layout.TemplateWidth);
            newHeight = Math.Min(newHeight, Document.Layout.TemplateHeight);
            // After resizing, the position is clamped again so that an object which grew stays
            // fully inside the template.
            var newX = Math.Clamp(labelObject.X, 0, Math.Max(0, Document.Layout.TemplateWidth - newWidth));
            var newY = Math.Clamp(labelObject.Y, 0, Math.Max(0, Document.Layout.TemplateHeight - newHeight));

            if (!AreEqual(labelObject.Width, newWidth)
                || !AreEqual(labelObject.Height, newHeight)
                || !AreEqual(labelObject.X, newX)
                || !AreEqual(labelObject.Y, newY))
            {
                labelObject.Width = newWidth;
                labelObject.Height = newHeight;
                labelObject.X = newX;
                labelObject.Y = newY;

                // Text objects have grow-height-to-fit applied again after their size or position
                // changes, and this runs after the clamping above.
                if (labelObject is TextObject growHeightTextObject)
                {
                    ApplyGrowHeightToFit(growHeightTextObject);
                }

                hasChanges = true;
                changedCount++;
            }
        }

        if (!hasChanges)
        {
            return false;
        }

        CommitHistoryEdit(snapshot, $"{changedCount} object{(changedCount == 1 ? string.Empty : "s")} {GetSameSizeDescription(mode)} {primary.Name}.");
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Spaces out three or more selected objects, keeping the first and last in the sorted order
    /// fixed. Unlike the align commands, a single locked object cancels the whole command.
    /// </summary>
    public bool DistributeSelection(DistributionMode mode)
    {
        if (Document is null || _selectedObjects.Count < 3 || SelectionContainsGroupedObjects || _selectedObjects.Any(labelObject => labelObject.IsLocked))
        {
            return false;
        }

        // Objects are sorted along the chosen axis by centre or by leading edge. Ties are broken
        // by ZIndex and then Id, so the same selection always sorts the same way.
        LabelObject[] orderedObjects = mode switch
        {
            DistributionMode.HorizontalCenters => _selectedObjects
                .OrderBy(labelObject => labelObject.X + (labelObject.Width / 2))
                .ThenBy(labelObject => labelObject.ZIndex)
                .ThenBy(labelObject => labelObject.Id)
                .ToArray(),
            DistributionMode.VerticalCenters => _selectedObjects
                .OrderBy(labelObject => labelObject.Y + (labelObject.Height / 2))
                .ThenBy(labelObject => labelObject.ZIndex)
                .ThenBy(labelObject => labelObject.Id)
                .ToArray(),
            DistributionMode.HorizontalGaps => _selectedObjects
                .OrderBy(labelObject => labelObject.X)
                .ThenBy(labelObject => labelObject.ZIndex)
                .ThenBy(labelObject => labelObject.Id)
                .ToArray(),
            DistributionMode.VerticalGaps => _selectedObjects
                .OrderBy(labelObject => labelObject.Y)
                .ThenBy(labelObject => labelObject.ZIndex)
                .ThenBy(labelObject => labelObject.Id)
                .ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };

        var snapshot = CaptureHistorySnapshot();
        var overlappingGapsAdjusted = false;
        // Only the gap modes set overlappingGapsAdjusted. It stays false for the centre modes.
        bool hasChanges = mode switch
        {
            DistributionMode.HorizontalCenters => DistributeHorizontalCenters(orderedObjects),
            DistributionMode.VerticalCenters => DistributeVerticalCenters(orderedObjects),
            DistributionMode.HorizontalGaps => EqualizeHorizontalGaps(orderedObjects, out overlappingGapsAdjusted),
            DistributionMode.VerticalGaps => EqualizeVerticalGaps(orderedObjects, out overlappingGapsAdjusted),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };

        if (!hasChanges)
        {
            FocusDesigner();
            return false;
        }

        CommitHistoryEdit(snapshot, GetDistributionDescription(mode, orderedObjects.Length, overlappingGapsAdjusted));
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Places the centres of the inner objects at equal steps between the fixed first and last
    /// centres. For example, four objects with outer centres 10 and 70 give step 20, so the inner
    /// centres become 30 and 50.
    /// </summary>
    private bool DistributeHorizontalCenters(IReadOnlyList<LabelObject> orderedObjects)
    {
        if (Document is null || orderedObjects.Count < 3)
        {
            return false;
        }

        var firstCenter = orderedObjects[0].X + (orderedObjects[0].Width / 2);
        var lastCenter = orderedObjects[^1].X + (orderedObjects[^1].Width / 2);
        var step = (lastCenter - firstCenter) / (orderedObjects.Count - 1);
        var hasChanges = false;

        // Only indexes 1 to Count-2 are changed. Each result is then clamped to the template,
        // which can shift an object off its exact step near an edge.
        for (var index = 1; index < orderedObjects.Count - 1; index++)
        {
            var labelObject = orderedObjects[index];
            var desiredCenter = firstCenter + (step * index);
            var newX = desiredCenter - (labelObject.Width / 2);
            newX = Math.Clamp(newX, 0, Math.Max(0, Document.Layout.TemplateWidth - labelObject.Width));

            if (!AreEqual(labelObject.X, newX))
            {
                labelObject.X = newX;
                hasChanges = true;
            }
        }

        return hasChanges;
    }

    /// <summary>
    /// Vertical counterpart of DistributeHorizontalCenters, using Y and Height with the same fixed
    /// outer objects and equal centre steps.
    /// </summary>
    private bool DistributeVerticalCenters(IReadOnlyList<LabelObject> orderedObjects)
    {
        if (Document is null || orderedObjects.Count < 3)
        {
            return false;
        }

        var firstCenter = orderedObjects[0].Y + (orderedObjects[0].Height / 2);
        var lastCenter = orderedObjects[^1].Y + (orderedObjects[^1].Height / 2);
        var step = (lastCenter - firstCenter) / (orderedObjects.Count - 1);
        var hasChanges = false;

        for (var index = 1; index < orderedObjects.Count - 1; index++)
        {
            var labelObject = orderedObjects[index];
            var desiredCenter = firstCenter + (step * index);
            var newY = desiredCenter - (labelObject.Height / 2);
            newY = Math.Clamp(newY, 0, Math.Max(0, Document.Layout.TemplateHeight - labelObject.Height));

            if (!AreEqual(labelObject.Y, newY))
            {
                labelObject.Y = newY;
                hasChanges = true;
            }
        }

        return hasChanges;
    }

    /// <summary>
    /// Makes the horizontal gaps between neighbours equal while the first and last objects stay
    /// put. The shared gap is the outer span minus the sum of all widths, divided by Count-1.
    /// </summary>
    private bool EqualizeHorizontalGaps(IReadOnlyList<LabelObject> orderedObjects, out bool overlappingGaps)
    {
        overlappingGaps = false;

        if (Document is null || orderedObjects.Count < 3)
        {
            return false;
        }

        var first = orderedObjects[0];
        var last = orderedObjects[^1];
        // Example: first at X 0 with width 10, last at X 90 with width 10, and middle widths 20
        // and 20. That gives span 100 and total width 60, so gap is 40/3 ≈ 13.33 and the middle
        // objects land at 23.33 and 56.67.
        var totalOuterWidth = (last.X + last.Width) - first.X;
        var totalWidth = orderedObjects.Sum(labelObject => labelObject.Width);
        var totalGap = totalOuterWidth - totalWidth;
        var gap = totalGap / (orderedObjects.Count - 1);
        // A negative gap means the widths add up to more than the span, so the result overlaps.
        // The flag changes the history description, and the -0.0001 margin ignores rounding noise.
        overlappingGaps = gap < -0.0001;
        var currentX = first.X + first.Width + gap;
        var hasChanges = false;

        for (var index = 1; index < orderedObjects.Count - 1; index++)
        {
            var labelObject = orderedObjects[index];
            var newX = Math.Clamp(currentX, 0, Math.Max(0, Document.Layout.TemplateWidth - labelObject.Width));

            if (!AreEqual(labelObject.X, newX))
            {
                labelObject.X = newX;
                hasChanges = true;
            }

            // The cursor moves on from the unclamped position, so clamping one object does not
            // shift where the next one is placed.
            currentX += labelObject.Width + gap;
        }

        return hasChanges;
    }

    /// <summary>
    /// Vertical counterpart of EqualizeHorizontalGaps, using Y and Height, and it reports overlap
    /// in the same way.
    /// </summary>
    private bool EqualizeVerticalGaps(IReadOnlyList<LabelObject> orderedObjects, out bool overlappingGaps)
    {
        overlappingGaps = false;

        if (Document is null || orderedObjects.Count < 3)
        {
            return false;
        }

        var first = orderedObjects[0];
        var last = orderedObjects[^1];
        var totalOuterHeight = (last.Y + last.Height) - first.Y;
        var totalHeight = orderedObjects.Sum(labelObject => labelObject.Height);
        var totalGap = totalOuterHeight - totalHeight;
        var gap = totalGap / (orderedObjects.Count - 1);
        overlappingGaps = gap < -0.0001;
        var currentY = first.Y + first.Height + gap;
        var hasChanges = false;

        for (var index = 1; index < orderedObjects.Count - 1; index++)
        {
            var labelObject = orderedObjects[index];
            var newY = Math.Clamp(currentY, 0, Math.Max(0, Document.Layout.TemplateHeight - labelObject.Height));

            if (!AreEqual(labelObject.Y, newY))
            {
                labelObject.Y = newY;
                hasChanges = true;
            }

            currentY += labelObject.Height + gap;
        }

        return hasChanges;
    }

    /// <summary>
    /// Runs the reorder without changing anything and reports whether the stacking order would
    /// change, so callers can tell in advance whether the action would have any effect.
    /// </summary>
    public bool CanChangeSelectionOrder(ObjectOrderAction action)
    {
        if (Document is null || _selectedObjects.Count == 0)
        {
            return false;
        }

        var orderedLayerObjects = GetOrderedLayerObjects();
        var reorderedLayerObjects = CreateLayerOrder(orderedLayerObjects, action);
        return !orderedLayerObjects.SequenceEqual(reorderedLayerObjects);
    }

    /// <summary>
    /// Restacks the selection with one of four actions and then renumbers the ZIndex of every
    /// object in the document.
    /// </summary>
    public bool ChangeSelectionOrder(ObjectOrderAction action)
    {
        if (Document is null || _selectedObjects.Count == 0)
        {
            return false;
        }

        var orderedLayerObjects = GetOrderedLayerObjects();
        var reorderedLayerObjects = CreateLayerOrder(orderedLayerObjects, action);

        if (orderedLayerObjects.SequenceEqual(reorderedLayerObjects))
        {
            FocusDesigner();
            return false;
        }

        var snapshot = CaptureHistorySnapshot();

        // The new order is written back as a dense ZIndex sequence from 0 to Count-1 for all
        // objects, not just the selected ones.
        for (var index = 0; index < reorderedLayerObjects.Count; index++)
        {
            reorderedLayerObjects[index].ZIndex = index;
        }

        CommitHistoryEdit(snapshot, GetObjectOrderDescription(action, _selectedObjects.Count));
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Locks or unlocks the selection. Only objects whose state actually changes are recorded.
    /// </summary>
    public bool SetSelectionLocked(bool isLocked)
    {
        if (Document is null || _selectedObjects.Count == 0)
        {
            return false;
        }

        // Objects already in the requested state are excluded. When none are left, no history
        // entry is made.
        var changedObjects = _selectedObjects.Where(labelObject => labelObject.IsLocked != isLocked).ToArray();

        if (changedObjects.Length == 0)
        {
            FocusDesigner();
            return false;
        }

        var snapshot = CaptureHistorySnapshot();

        foreach (var labelObject in changedObjects)
        {
            labelObject.IsLocked = isLocked;

            // Grow-height-to-fit is applied again only when a text object is being unlocked.
            if (!isLocked && labelObject is TextObject unlockedTextObject)
            {
                ApplyGrowHeightToFit(unlockedTextObject);
            }
        }

        RefreshSelectionVisuals();
        CommitHistoryEdit(snapshot, $"{changedObjects.Length} object{(changedObjects.Length == 1 ? string.Empty : "s")} {(isLocked ? "locked" : "unlocked")}.");
        FocusDesigner();
        return true;
    }

    /// <summary>
    /// Lists the document's objects from bottom to top by ZIndex. Equal ZIndex values keep their
    /// document order, so the result is stable.
    /// </summary>
    private List<LabelObject> GetOrderedLayerObjects()
        => Document is null
            ? new List<LabelObject>()
            : Document.Objects
                .Select((labelObject, documentIndex) => new { LabelObject = labelObject, DocumentIndex = documentIndex })
                .OrderBy(item => item.LabelObject.ZIndex)
                .ThenBy(item => item.DocumentIndex)
                .Select(item => item.LabelObject)
                .ToList();

    /// <summary>
    /// Builds a new bottom-to-top order for the selected objects, using _selectedObjectSet for
    /// membership. The input list is not changed.
    /// </summary>
    private List<LabelObject> CreateLayerOrder(IReadOnlyList<LabelObject> currentOrder, ObjectOrderAction action)
    {
        var reordered = currentOrder.ToList();

        switch (action)
        {
            // A stable partition: the selected objects move to the top and both groups keep their
            // relative order.
            case ObjectOrderAction.BringToFront:
                return reordered
                    .Where(labelObject => !_selectedObjectSet.Contains(labelObject))
                    .Concat(reordered.Where(labelObject => _selectedObjectSet.Contains(labelObject)))
                    .ToList();
            case ObjectOrderAction.BringForward:
                // Walks from the top down, swapping each selected object with an unselected one
                // directly above it. For example, [A,S1,S2,B] becomes [A,S1,B,S2] and then
                // [A,B,S1,S2], so a selected block moves up one place together and an object
                // already on top stays there.
                for (var index = reordered.Count - 2; index >= 0; index--)
                {
                    if (_selectedObjectSet.Contains(reordered[index]) && !_selectedObjectSet.Contains(reordered[index + 1]))
                    {
                        (reordered[index], reordered[index + 1]) = (reordered[index + 1], reordered[index]);
                    }
                }

                return reordered;
            case ObjectOrderAction.SendBackward:
                // Mirror of BringForward, walking from the bottom up, so each selected object or
                // block moves down one place.
                for (var index = 1; index < reordered.Count; index++)
                {
                    if (_selectedObjectSet.Contains(reordered[index]) && !_selectedObjectSet.Contains(reordered[index - 1]))
                    {
                        (reordered[index - 1], reordered[index]) = (reordered[index], reordered[index - 1]);
                    }
                }

                return reordered;
            // Stable partition with the selected objects moved to the bottom, each group keeping
            // its relative order.
            case ObjectOrderAction.SendToBack:
                return reordered
                    .Where(labelObject => _selectedObjectSet.Contains(labelObject))
                    .Concat(reordered.Where(labelObject => !_selectedObjectSet.Contains(labelObject)))
                    .ToList();
            default:
                throw new ArgumentOutOfRangeException(nameof(action), action, null);
        }
    }
}
