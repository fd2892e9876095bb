/*
 * Builds pasted and duplicated copies of label objects from snapshots, shifting them inside the
 * template and giving them fresh ids, group ids, names and top-most stacking positions. Undo/redo
 * history is captured before an edit, committed after it, and replayed under a guard flag so the
 * replay does not record itself. Tool cursors and object hit-testing follow the active tool and
 * pan state. Workspace layout sizes a canvas around the template, centres it, restores or saves
 * the scroll position, and then redraws the millimetre rulers from the current scroll offset and
 * scale.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalviRen.App.Editing;
using TalviRen.App.ViewModels;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl
{
    /// <summary>
    /// Returns copies in snapshot order and reports through skippedCount how many snapshots were
    /// left out because they, or another member of their group, do not fit the template; with no
    /// document or no snapshots the result is empty and skippedCount stays 0.
    /// </summary>
    private List<LabelObject> CreateCopiesFromSnapshots(
        IReadOnlyList<LabelObjectSnapshot> snapshots,
        int offsetSequence,
        out int skippedCount)
    {
        skippedCount = 0;

        if (Document is null || snapshots.Count == 0)
        {
            return [];
        }

        var templateWidth = Math.Max(0, Document.Layout.TemplateWidth);
        var templateHeight = Math.Max(0, Document.Layout.TemplateHeight);

        // A group is dropped as a whole when any of its members is too large, so a paste never
        // yields a partial group.
        var oversizedGroupIds = snapshots
            .Where(snapshot =>
                snapshot.GroupId is not null &&
                (snapshot.Width > templateWidth + 0.0001 ||
                 snapshot.Height > templateHeight + 0.0001))
            .Select(snapshot => snapshot.GroupId!.Value)
            .ToHashSet();

        var candidates = new List<(int Index, LabelObjectSnapshot Snapshot, LabelObject LabelObject)>();

        for (var index = 0; index < snapshots.Count; index++)
        {
            var snapshot = snapshots[index];
            // The restored object itself becomes the copy; its id, group, name, position and
            // ZIndex are all overwritten below.
            var labelObject = snapshot.Restore();

            var objectIsLargerThanTemplate =
                labelObject.Width > templateWidth + 0.0001 ||
                labelObject.Height > templateHeight + 0.0001;

            if (objectIsLargerThanTemplate ||
                (snapshot.GroupId is Guid groupId && oversizedGroupIds.Contains(groupId)))
            {
                skippedCount++;
                continue;
            }

            candidates.Add((index, snapshot, labelObject));
        }

        if (candidates.Count == 0)
        {
            return [];
        }

        // Bounds are taken over the kept candidates only, so skipped objects neither widen the
        // selection nor limit its shift.
        var selectionMinX = candidates.Min(candidate => candidate.Snapshot.X);
        var selectionMinY = candidates.Min(candidate => candidate.Snapshot.Y);
        var selectionMaxRight = candidates.Max(candidate =>
            candidate.Snapshot.X + candidate.Snapshot.Width);
        var selectionMaxBottom = candidates.Max(candidate =>
            candidate.Snapshot.Y + candidate.Snapshot.Height);

        var selectionWidth = selectionMaxRight - selectionMinX;
        var selectionHeight = selectionMaxBottom - selectionMinY;

        // The offset grows with offsetSequence so repeated pastes fan out; a sequence of 0 or less
        // still moves by one step.
        var preferredOffset = ClipboardPasteOffsetMillimeters * Math.Max(1, offsetSequence);

        double xOffset;
        if (selectionWidth <= templateWidth + 0.0001)
        {
            // Clamping keeps the whole selection inside the template: with width 50, selection
            // 10..20 and sequence 3, the preferred 6 stays 6; with selection 40..50 the upper
            // limit is 0, so the fallback below tries -6 and moves left.
            var rightShift = Math.Clamp(
                preferredOffset,
                -selectionMinX,
                Math.Max(-selectionMinX, templateWidth - selectionMaxRight));

            // A visible clone must be created even when the template is already
            // full and the copy has nowhere to move to the right. In that case
            // prefer a small left offset so paste/duplicate remain visible.
            if (AreEqual(rightShift, 0d) && preferredOffset > 0)
            {
                rightShift = Math.Clamp(
                    -preferredOffset,
                    -selectionMinX,
                    Math.Max(-selectionMinX, templateWidth - selectionMaxRight));
            }

            xOffset = rightShift;
        }
        else
        {
            // A selection wider than the template cannot fit, so its left edge is pinned to 0
            // instead.
            xOffset = -selectionMinX;
        }

        double yOffset;
        if (selectionHeight <= templateHeight + 0.0001)
        {
            // Same rule as the horizontal shift: move down by the preferred offset, or up when the
            // bottom edge already touches the template.
            var downShift = Math.Clamp(
                preferredOffset,
                -selectionMinY,
                Math.Max(-selectionMinY, templateHeight - selectionMaxBottom));

            if (AreEqual(downShift, 0d) && preferredOffset > 0)
            {
                downShift = Math.Clamp(
                    -preferredOffset,
                    -selectionMinY,
                    Math.Max(-selectionMinY, templateHeight - selectionMaxBottom));
            }

            yOffset = downShift;
        }
        else
        {
            yOffset = -selectionMinY;
        }
        // Matching ignores case, and CreateUniqueCopyName adds each new name to this set, so
        // copies in one batch never share a name with each other or with existing objects.
        var existingNames = Document.Objects
            .Select(labelObject => labelObject.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each source group maps to exactly one new group id, keeping copied members grouped
        // together but separate from the originals.
        var groupIdMap = candidates
            .Where(candidate => candidate.Snapshot.GroupId is not null)
            .Select(candidate => candidate.Snapshot.GroupId!.Value)
            .Distinct()
            .ToDictionary(
                sourceGroupId => sourceGroupId,
                _ => Guid.NewGuid());

        foreach (var candidate in candidates)
        {
            var copy = candidate.LabelObject;
            copy.Id = Guid.NewGuid();
            copy.GroupId = candidate.Snapshot.GroupId is Guid existingGroupId
                ? groupIdMap[existingGroupId]
                : null;
            copy.Name = CreateUniqueCopyName(candidate.Snapshot.Name, existingNames);
            // A per-object clamp keeps each copy inside the template even after the shared offset;
            // objects larger than the template were skipped earlier.
            copy.X = Math.Clamp(candidate.Snapshot.X + xOffset, 0, Math.Max(0, templateWidth - copy.Width));
            copy.Y = Math.Clamp(candidate.Snapshot.Y + yOffset, 0, Math.Max(0, templateHeight - copy.Height));
        }

        // Copies stack above every existing object; ordering by source ZIndex, then by snapshot
        // position for ties, keeps their relative stacking.
        var nextZIndex = Document.Objects.Count == 0
            ? 0
            : Document.Objects.Max(labelObject => labelObject.ZIndex) + 1;

        foreach (var candidate in candidates.OrderBy(candidate => candidate.Snapshot.ZIndex)
                                            .ThenBy(candidate => candidate.Index))
        {
            candidate.LabelObject.ZIndex = nextZIndex++;
        }

        return candidates
            .OrderBy(candidate => candidate.Index)
            .Select(candidate => candidate.LabelObject)
            .ToList();
    }

    /// <summary>
    /// Tries "Base Copy", then "Base Copy 2", "Base Copy 3" and so on until a name is free, and
    /// reserves the chosen name in the passed set.
    /// </summary>
    private static string CreateUniqueCopyName(
        string sourceName,
        ISet<string> reservedNames)
    {
        var baseName = GetCopyBaseName(sourceName);
        var candidate = baseName + " Copy";
        var sequence = 2;

        while (reservedNames.Contains(candidate))
        {
            candidate = $"{baseName} Copy {sequence}";
            sequence++;
        }

        reservedNames.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Strips a trailing " Copy" or " Copy N", so copying "Logo Copy 3" yields "Logo Copy" rather
    /// than "Logo Copy 3 Copy"; blank names become "Object".
    /// </summary>
    private static string GetCopyBaseName(string sourceName)
    {
        var normalized = string.IsNullOrWhiteSpace(sourceName)
            ? "Object"
            : sourceName.Trim();

        var copyIndex = normalized.LastIndexOf(
            " Copy",
            StringComparison.OrdinalIgnoreCase);

        // An index of 0 would leave an empty base, so nothing is stripped in that case.
        if (copyIndex <= 0)
        {
            return normalized;
        }

        var suffix = normalized[(copyIndex + " Copy".Length)..];

        if (suffix.Length == 0)
        {
            return normalized[..copyIndex];
        }

        if (suffix[0] != ' ')
        {
            return normalized;
        }

        var numericPart = suffix[1..];
        // Only an integer suffix counts as a copy number; "Logo Copy A" is kept whole.
        if (!int.TryParse(numericPart, out _))
        {
            return normalized;
        }

        return normalized[..copyIndex];
    }

    /// <summary>
    /// Renumbers ZIndex to 0..n-1 in current stacking order, breaking ties by position in
    /// Document.Objects; values 5, 5, 9 become 0, 1, 2.
    /// </summary>
    private void NormalizeDocumentZIndexes()
    {
        if (Document is null)
        {
            return;
        }

        var orderedObjects = Document.Objects
            .Select((labelObject, documentIndex) =>
                new { LabelObject = labelObject, DocumentIndex = documentIndex })
            .OrderBy(item => item.LabelObject.ZIndex)
            .ThenBy(item => item.DocumentIndex)
            .Select(item => item.LabelObject)
            .ToList();

        for (var index = 0; index < orderedObjects.Count; index++)
        {
            orderedObjects[index].ZIndex = index;
        }
    }

    private DocumentUndoRedoHistory? GetCurrentHistory() =>
        Document is null ? null : GetHistory(Document);

    /// <summary>
    /// Each document gets its own history, created on first request and reused afterwards.
    /// </summary>
    private DocumentUndoRedoHistory GetHistory(LabelDocument document) =>
        _documentHistories.GetValue(
            document,
            _ => new DocumentUndoRedoHistory());

    /// <summary>
    /// Returns null while a history step is being applied, which turns the matching
    /// CommitHistoryEdit into a no-op so undo/redo does not record new entries.
    /// </summary>
    private ObjectDocumentSnapshot? CaptureHistorySnapshot()
    {
        if (_isApplyingHistory || Document is null)
        {
            return null;
        }

        return ObjectDocumentSnapshot.Capture(Document, _selectedObjects);
    }

    /// <summary>
    /// Returns true only when an entry was recorded; an edit whose after-state matches the
    /// before-state leaves history, the modified flag and both events untouched.
    /// </summary>
    private bool CommitHistoryEdit(ObjectDocumentSnapshot? before, string statusText)
    {
        if (_isApplyingHistory || Document is null || before is null)
        {
            return false;
        }

        var after = ObjectDocumentSnapshot.Capture(Document, _selectedObjects);
        if (before.HasSameDocumentState(after))
        {
            return false;
        }

        Document.IsModified = true;
        GetHistory(Document).Record(new DesignHistoryEntry(statusText, before, after));
        DocumentEdited?.Invoke(statusText);
        RaiseHistoryChanged();
        return true;
    }

    private void ApplyHistorySnapshot(ObjectDocumentSnapshot snapshot, string statusText)
    {
        if (Document is null)
        {
            return;
        }

        // Set before restoring so CaptureHistorySnapshot and CommitHistoryEdit do nothing while
        // objects and selection are replaced; pending move and resize state is dropped so an
        // interrupted drag cannot commit against the restored objects.
        _isApplyingHistory = true;
        _moveHistoryBefore = null;
        _resizeHistoryBefore = null;
        _moveInteractionStartBounds.Clear();
        _resizeInteractionObject = null;
        try
        {
            CancelMarqueeSelection(false);
            if (_activeTool != DesignerTool.Select)
            {
                CancelActiveTool();
            }

            snapshot.RestoreObjects(Document);
            // Selection ids that no longer exist after the restore are skipped rather than failing
            // the dictionary lookup.
            var restoredObjects = Document.Objects.ToDictionary(labelObject => labelObject.Id);
            var restoredSelection = snapshot.SelectedObjectIds
                .Where(restoredObjects.ContainsKey)
                .Select(objectId => restoredObjects[objectId])
                .ToList();
            ReplaceSelection(restoredSelection);
            Document.IsModified = true;
            RenderObjects();
        }
        finally
        {
            // Reset in finally so one failed restore does not block all later history recording.
            _isApplyingHistory = false;
        }

        DocumentEdited?.Invoke(statusText);
        FocusDesigner();
    }

    private void RaiseHistoryChanged() =>
        HistoryChanged?.Invoke();

    private void UpdateToolCursor()
    {
        var isPanMode = _activeTool == DesignerTool.Hand || _isSpacePanMode;
        // A pressed pan pointer wins over the hand cursor; drawing tools then override only the
        // object canvas with a crosshair.
        var actionCursor = _isPanPointerDown
            ? Cursors.ScrollAll
            : isPanMode ? Cursors.Hand : Cursors.Arrow;
        var drawingCursor = _activeTool is DesignerTool.Text or DesignerTool.Barcode or DesignerTool.Image or DesignerTool.Rectangle or DesignerTool.Line or DesignerTool.Ellipse
            ? Cursors.Cross
            : actionCursor;

        ObjectCanvas.Cursor = drawingCursor;
        WorkspaceCanvas.Cursor = actionCursor;
        InlineEditorCanvas.Cursor = actionCursor;

        // Objects take the mouse only in selection mode without panning, so drawing and panning
        // clicks reach the canvases beneath them.
        var objectsShouldReceiveMouse = _activeTool == DesignerTool.Select && !_isSpacePanMode && !_isPanPointerDown;
        foreach (var control in _designItems.Values)
        {
            control.IsHitTestVisible = objectsShouldReceiveMouse;
        }
    }

    private void FocusDesigner()
    {
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Inclusive bounds check on a point already expressed in ObjectCanvas coordinates.
    /// </summary>
    private bool IsPointInsideObjectCanvas(Point position) =>
        position.X >= 0 && position.Y >= 0 &&
        position.X <= ObjectCanvas.ActualWidth &&
        position.Y <= ObjectCanvas.ActualHeight;

    /// <summary>
    /// Checks current itself first, then walks visual parents; returns null when none matches or
    /// current is null.
    /// </summary>
    private static TAncestor? FindVisualAncestor<TAncestor>(DependencyObject? current)
        where TAncestor : DependencyObject
    {
        while (current is not null)
        {
            if (current is TAncestor typed)
            {
                return typed;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private void CompleteWorkspaceLayout()
    {
        UpdateWorkspaceGeometry();

        // Stops the scroll events caused by the restore from saving intermediate offsets as view
        // state.
        _isRestoringViewState = true;
        try
        {
            // Pending requests are applied by priority: viewport anchor, then raw scroll offsets,
            // then centring; only one is used.
            if (_pendingViewportAnchor is { } viewportAnchor)
            {
                RestoreViewportAnchor(viewportAnchor);
            }
            else if (_pendingScrollOffsets is { } scrollOffsets)
            {
                WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0, scrollOffsets.X));
                WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollOffsets.Y));
            }
            else if (_centerWorkspaceAfterRebuild)
            {
                CenterTemplateInViewport();
            }
        }
        finally
        {
            // All pending requests are one-shot and cleared even if restoring throws; the final
            // position is saved once below.
            _pendingViewportAnchor = null;
            _pendingScrollOffsets = null;
            _centerWorkspaceAfterRebuild = false;
            _isRestoringViewState = false;
        }

        SaveViewState(Document);
        UpdateRulers();
        UpdateInlineTextEditorLayout();
        UpdateZoomControls();
    }

    private void UpdateWorkspaceGeometry()
    {
        if (_effectiveScale <= 0)
        {
            return;
        }

        // A very large gray border keeps the template comfortably away from
        // both the ruler edges and the application chrome whilst zoomed in.
        var workspaceMargin = Math.Max(
            MinimumWorkspaceMargin,
            Math.Min(MaximumWorkspaceMargin, WorkspaceMarginMillimeters * _effectiveScale));
        var viewportWidth = WorkspaceScrollViewer.ViewportWidth;
        var viewportHeight = WorkspaceScrollViewer.ViewportHeight;

        // Before the scroll viewer is measured its viewport is 0, so the control size minus the
        // ruler strip is used instead, never less than 1.
        if (viewportWidth <= 0)
        {
            viewportWidth = Math.Max(1, ActualWidth - VerticalRulerWidth);
        }

        if (viewportHeight <= 0)
        {
            viewportHeight = Math.Max(1, ActualHeight - 25);
        }

        // The canvas is at least as large as the viewport, so a small template sits centred on
        // screen; a large one gets the margin on every side.
        var workspaceWidth = Math.Max(viewportWidth, _templateWidth + (workspaceMargin * 2));
        var workspaceHeight = Math.Max(viewportHeight, _templateHeight + (workspaceMargin * 2));

        WorkspaceCanvas.Width = workspaceWidth;
        WorkspaceCanvas.Height = workspaceHeight;
        // Example: a 600-wide workspace and a 200-wide template put the template's left edge at
        // 200.
        _templateLeft = (workspaceWidth - _templateWidth) / 2;
        _templateTop = (workspaceHeight - _templateHeight) / 2;

        Canvas.SetLeft(TemplateShadowBorder, _templateLeft);
        Canvas.SetTop(TemplateShadowBorder, _templateTop);
    }

    private void CenterTemplateInViewport()
    {
        // Scrolls so the template centre meets the viewport centre, with negative offsets clamped
        // to 0.
        var horizontalOffset = _templateLeft + (_templateWidth / 2) - (WorkspaceScrollViewer.ViewportWidth / 2);
        var verticalOffset = _templateTop + (_templateHeight / 2) - (WorkspaceScrollViewer.ViewportHeight / 2);

        WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0, horizontalOffset));
        WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Max(0, verticalOffset));
    }

    /// <summary>
    /// Rulers follow every scroll; view state is saved only when no restore is in progress.
    /// </summary>
    private void WorkspaceScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateRulers();
        if (!_isRestoringViewState)
        {
            SaveViewState(Document);
        }
    }

    private void UpdateRulers()
    {
        if (Document is null || _effectiveScale <= 0)
        {
            return;
        }

        DrawHorizontalRuler();
        DrawVerticalRuler();
        UpdateMouseIndicators();
    }

    private void DrawHorizontalRuler()
    {
        var width = HorizontalRulerCanvas.ActualWidth;
        var height = HorizontalRulerCanvas.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        HorizontalRulerCanvas.Children.Clear();
        var offset = WorkspaceScrollViewer.HorizontalOffset;
        // Converts the visible pixel range to millimetres with 0 at the template's left edge; with
        // template left 200, scale 4 and offset 100 the ruler starts at -25 mm.
        var startMillimetres = (offset - _templateLeft) / _effectiveScale;
        var endMillimetres = (offset + width - _templateLeft) / _effectiveScale;
        var majorInterval = SelectMajorInterval();
        var mediumInterval = majorInterval / 2;
        var minorInterval = majorInterval / 10;
        // Ticks start at a multiple of the minor interval at or before the left edge, and the loop
        // runs one interval past the right edge so edge ticks are not lost.
        var firstTick = Math.Floor(startMillimetres / minorInterval) * minorInterval;
        for (var mm = firstTick; mm <= endMillimetres + minorInterval; mm += minorInterval)
        {
            var x = _templateLeft + (mm * _effectiveScale) - offset;
            var isMajor = IsMultipleOf(mm, majorInterval);
            var isMedium = !isMajor && IsMultipleOf(mm, mediumInterval);
            // Major ticks use MajorTickLength, ticks at half the major interval use
            // MediumTickLength, and all others MinorTickLength.
            var tickHeight = isMajor ? MajorTickLength : isMedium ? MediumTickLength : MinorTickLength;
            var tick = new Line
            {
                X1 = SnapToDevicePixel(x),
                X2 = SnapToDevicePixel(x),
                Y1 = height - tickHeight,
                Y2 = height,
                Stroke = Brushes.DimGray,
                StrokeThickness = 1
            };
            HorizontalRulerCanvas.Children.Add(tick);
            if (isMajor)
            {
                var label = CreateRulerLabel(mm);
                Canvas.SetLeft(label, x + 3);
                Canvas.SetTop(label, 1);
                HorizontalRulerCanvas.Children.Add(label);
            }
        }

        // Clearing the children removed the old indicator, so a new one is created on each redraw
        // and stays hidden until UpdateMouseIndicators shows it.
        _horizontalMouseIndicator = new Line
        {
            Y1 = 0,
            Y2 = height,
            Stroke = Brushes.SteelBlue,
            StrokeThickness = 1
        };
        _horizontalMouseIndicator.Visibility = Visibility.Collapsed;
        HorizontalRulerCanvas.Children.Add(_horizontalMouseIndicator);
    }

    private void DrawVerticalRuler()
    {
        var width = VerticalRulerCanvas.ActualWidth;
        var height = VerticalRulerCanvas.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        VerticalRulerCanvas.Children.Clear();
        var offset = WorkspaceScrollViewer.VerticalOffset;
        // Same conversion as the horizontal ruler, measured from the template's top edge.
        var startMillimetres = (offset - _templateTop) / _effectiveScale;
        var endMillimetres = (offset + height - _templateTop) / _effectiveScale;
        var majorInterval = SelectMajorInterval();
        var mediumInterval = majorInterval / 2;
        var minorInterval = majorInterval / 10;
        var firstTick = Math.Floor(startMillimetres / minorInterval) * minorInterval;
        for (var mm = firstTick; mm <= endMillimetres + minorInterval; mm += minorInterval)
        {
            var y = _templateTop + (mm * _effectiveScale) - offset;
            var isMajor = IsMultipleOf(mm, majorInterval);
            var isMedium = !isMajor && IsMultipleOf(mm, mediumInterval);
            var tickWidth = isMajor ? MajorTickLength : isMedium ? MediumTickLength : MinorTickLength;
            var tick = new Line
            {
                X1 = width - tickWidth,
                X2 = width,
                Y1 = SnapToDevicePixel(y),
                Y2 = SnapToDevicePixel(y),
                Stroke = Brushes.DimGray,
                StrokeThickness = 1
            };
            VerticalRulerCanvas.Children.Add(tick);
            if (isMajor)
            {
                var label = CreateRulerLabel(mm);
                // A LayoutTransform, unlike a RenderTransform, makes layout size the label by its
                // rotated bounds.
                label.LayoutTransform = new RotateTransform(-90);
                Canvas.SetLeft(label, 1);
                Canvas.SetTop(label, y + 3);
                VerticalRulerCanvas.Children.Add(label);
            }
        }

        // Replaced on every redraw for the same reason as the horizontal indicator.
        _verticalMouseIndicator = new Line
        {
            X1 = 0,
            X2 = width,
            Stroke = Brushes.SteelBlue,
            StrokeThickness = 1
        };
        _verticalMouseIndicator.Visibility = Visibility.Collapsed;
        VerticalRulerCanvas.Children.Add(_verticalMouseIndicator);
    }
}
