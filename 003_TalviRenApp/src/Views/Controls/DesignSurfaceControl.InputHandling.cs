/*
 * Handles mouse and keyboard input on the label design surface: closing the inline text editor,
 * dragging selected objects, and resizing a single object. Each drag or resize is a three-step
 * sequence of Started, then Delta calls, then Completed. Started captures a history snapshot and
 * the start bounds. Every Delta recomputes positions from those start bounds using the total drag
 * offset, converted to millimeters by `_effectiveScale`. Completed commits one undo entry, and
 * only if some bounds changed. Moves clamp the whole selection to the template and snap it to page
 * and object lines, drawing guides and a size readout; resizes clamp edges, then snap barcode
 * widths to whole printer-dot multiples, then keep image proportions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TalviRen.App.Editing;
using TalviRen.Barcode;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl
{
    /// <summary>
    /// Copies the editor state into locals and clears the fields before doing any work, so a nested
    /// call raised while the editor closes finds nothing open and returns. The text is written back
    /// only when committing, when the object is still in the document, and when the text really
    /// differs; otherwise the design item is just refreshed from its model.
    /// </summary>
    private void CompleteInlineTextEditing(bool commitChanges, bool focusDesigner = true)
    {
        if (!_isInlineTextEditing || _isClosingInlineTextEditor)
        {
            return;
        }

        // Set before the host is collapsed, because hiding a focused TextBox can raise
        // LostKeyboardFocus, which calls back here; this flag together with the one above makes
        // that nested call return at once.
        _isClosingInlineTextEditor = true;

        var editedObject = _inlineTextObject;
        var historyBefore = _inlineTextHistoryBefore;
        // Read before the host is collapsed so the typed text is captured even if the editor
        // resets while hidden.
        var editedText = InlineTextEditor.Text;

        _isInlineTextEditing = false;
        _inlineTextObject = null;
        _inlineTextHistoryBefore = null;

        InlineEditorCanvas.IsHitTestVisible = false;
        InlineTextEditorHost.Visibility = Visibility.Collapsed;

        // Puts the edited object's design item back at full opacity whether the edit is committed
        // or cancelled.
        if (editedObject is not null && _designItems.TryGetValue(editedObject, out var designItem))
        {
            designItem.Opacity = 1.0;
        }

        // The comparison is ordinal, so a change in case alone, such as "abc" to "ABC", counts as
        // an edit and is recorded.
        if (commitChanges
            && editedObject is not null
            && Document?.Objects.Contains(editedObject) == true
            && !string.Equals(editedObject.Text, editedText, StringComparison.Ordinal))
        {
            editedObject.Text = editedText;

            // Height is grown before the history commit so the same undo entry covers both the new
            // text and any extra height the text needs.
            ApplyGrowHeightToFit(editedObject);

            // Uses the snapshot taken when inline editing began, so undo restores the text as it
            // was before the editor opened.
            CommitHistoryEdit(
                historyBefore,
                editedObject.Name + " text edited inline.");
        }
        else if (editedObject is not null)
        {
            // On cancel or no change the model is untouched, so the item is redrawn from the
            // unchanged model.
            UpdateDesignItem(editedObject, true);
        }

        // Cleared only after the commit and refresh, so focus changes caused by that work cannot
        // re-enter while the editor is half closed.
        _isClosingInlineTextEditor = false;

        if (focusDesigner)
        {
            FocusDesigner();
        }
    }

    /// <summary>
    /// A left click on the overlay outside the TextBox commits the edit and is swallowed so it does
    /// not also select or drag on the surface. Clicks inside the TextBox pass through for caret
    /// placement and text selection. The designer is not refocused, leaving focus wherever the
    /// click puts it.
    /// </summary>
    private void InlineEditorCanvas_PreviewMouseLeftButtonDown(
        object? sender,
        MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject originalSource
            && FindVisualAncestor<TextBox>(originalSource) is not null)
        {
            return;
        }

        CompleteInlineTextEditing(commitChanges: true, focusDesigner: false);
        e.Handled = true;
    }

    /// <summary>
    /// Same rule as the left-button handler: a right click outside the TextBox commits and is
    /// consumed, and a click inside it is left alone.
    /// </summary>
    private void InlineEditorCanvas_PreviewMouseRightButtonDown(
        object? sender,
        MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject originalSource
            && FindVisualAncestor<TextBox>(originalSource) is not null)
        {
            return;
        }

        CompleteInlineTextEditing(commitChanges: true, focusDesigner: false);
        e.Handled = true;
    }

    /// <summary>
    /// Escape discards the typed text and Ctrl+Enter commits it; both return focus to the designer.
    /// Plain Enter and every other key are not handled here, so they reach the TextBox.
    /// </summary>
    private void InlineTextEditor_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CompleteInlineTextEditing(commitChanges: false, focusDesigner: true);
            e.Handled = true;
            return;
        }

        // Modifiers are read from the keyboard state rather than the event, so Ctrl counts whether
        // it was pressed before or together with Enter.
        var controlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        if (e.Key == Key.Enter && controlDown)
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing focus counts as confirming the edit. The designer is not refocused because focus is
    /// already moving somewhere else.
    /// </summary>
    private void InlineTextEditor_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (_isClosingInlineTextEditor)
        {
            return;
        }

        CompleteInlineTextEditing(commitChanges: true, focusDesigner: false);
    }

    /// <summary>
    /// Starts a move only when the dragged item is selected and is among the movable selected
    /// objects; in every other case the start-bounds dictionary stays empty and later Delta calls
    /// do nothing. The snapshot and start bounds are kept for every movable selected object, so the
    /// whole selection moves as one.
    /// </summary>
    private void DesignItem_MoveStarted(DesignItemControl item)
    {
        // Cleared and unlocked first, so a rejected drag cannot reuse bounds or an axis lock left
        // over from an earlier drag.
        _moveInteractionStartBounds.Clear();
        _moveAxisLockDirection = 0;
        HidePrecisionInteractionVisuals();

        if (Document is null
            || item.Model is null
            || !_selectedObjectSet.Contains(item.Model))
        {
            return;
        }

        var movableObjects = GetMovableSelectedObjects();

        if (!movableObjects.Contains(item.Model))
        {
            return;
        }

        _moveHistoryBefore = CaptureHistorySnapshot();

        foreach (var selectedObject in movableObjects)
        {
            _moveInteractionStartBounds[selectedObject] = ObjectBounds.From(selectedObject);
        }
    }

    /// <summary>
    /// `totalDelta` is the total offset from the drag start in surface units, and dividing it by
    /// `_effectiveScale` gives millimeters. For example, at scale 4 a delta of (40, 12) asks for a
    /// move of 10 mm by 3 mm. Because the positions are always recomputed from the start bounds,
    /// rounding does not build up over many events.
    /// </summary>
    private void DesignItem_MoveDelta(DesignItemControl item, Vector totalDelta)
    {
        if (Document is null
            || item.Model is null
            || !_moveInteractionStartBounds.ContainsKey(item.Model)
            || _moveInteractionStartBounds.Count == 0
            || _effectiveScale <= 0)
        {
            return;
        }

        var requestedDeltaX = totalDelta.X / _effectiveScale;
        var requestedDeltaY = totalDelta.Y / _effectiveScale;
        var modifiers = Keyboard.Modifiers;

        // With Shift held, the lock axis is chosen once the drag reaches 3 surface units on either
        // axis, using the larger component: 1 keeps only horizontal movement and 2 keeps only
        // vertical. For example, (5, 2) picks 1, and after that Y stays 0. Releasing Shift clears
        // the lock, so pressing it again picks a new axis.
        if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            if (_moveAxisLockDirection == 0
                && Math.Max(Math.Abs(totalDelta.X), Math.Abs(totalDelta.Y)) >= MoveAxisLockThresholdDips)
            {
                _moveAxisLockDirection = Math.Abs(totalDelta.X) >= Math.Abs(totalDelta.Y) ? 1 : 2;
            }

            if (_moveAxisLockDirection == 1)
            {
                requestedDeltaY = 0;
            }
            else if (_moveAxisLockDirection == 2)
            {
                requestedDeltaX = 0;
            }
        }
        else
        {
            _moveAxisLockDirection = 0;
        }

        // Holding Alt turns off all snapping. On an axis-locked drag, snapping on the locked-out
        // axis is also off, so a snap cannot move the objects off the chosen axis.
        var allowSnapping = (modifiers & ModifierKeys.Alt) != ModifierKeys.Alt;
        var allowHorizontalSnap = allowSnapping && _moveAxisLockDirection != 2;
        var allowVerticalSnap = allowSnapping && _moveAxisLockDirection != 1;

        ApplyMoveToInteractionObjects(
            requestedDeltaX,
            requestedDeltaY,
            allowHorizontalSnap,
            allowVerticalSnap);
    }

    /// <summary>
    /// Compares each object's start bounds with its current bounds, then writes one history entry
    /// that names the object when exactly one moved, or gives the count otherwise. The name and
    /// count are read before the dictionary is cleared.
    /// </summary>
    private void DesignItem_MoveCompleted(DesignItemControl item)
    {
        HidePrecisionInteractionVisuals();
        _moveAxisLockDirection = 0;

        if (_moveInteractionStartBounds.Count == 0)
        {
            _moveHistoryBefore = null;
            return;
        }

        var anyChanged = _moveInteractionStartBounds.Any(
            pair => !pair.Value.Equals(ObjectBounds.From(pair.Key)));
        var movedCount = _moveInteractionStartBounds.Count;
        var singleMovedObjectName = movedCount == 1
            ? _moveInteractionStartBounds.Keys.First().Name
            : null;

        _moveInteractionStartBounds.Clear();

        // A drag that ended where it began, such as a plain click, drops its snapshot so no undo
        // entry is created.
        if (!anyChanged)
        {
            _moveHistoryBefore = null;
            return;
        }

        CommitHistoryEdit(
            _moveHistoryBefore,
            movedCount == 1
                ? singleMovedObjectName + " moved."
                : $"{movedCount} objects moved.");

        _moveHistoryBefore = null;
    }

    /// <summary>
    /// Treats the moving objects as one box, the union of their start bounds, and clamps the
    /// requested offset so that box stays inside the template. For example, with a 100 mm template
    /// and a union spanning X 10 to 40, the X offset is limited to the range -10 to 60, so a
    /// request of 75 becomes 60. Snapping then adjusts each axis separately, and every object is
    /// shifted by the same final offset.
    /// </summary>
    private void ApplyMoveToInteractionObjects(
        double requestedDeltaX,
        double requestedDeltaY,
        bool allowHorizontalSnap,
        bool allowVerticalSnap)
    {
        if (Document is null || _moveInteractionStartBounds.Count == 0)
        {
            HidePrecisionInteractionVisuals();
            return;
        }

        var startMinX = _moveInteractionStartBounds.Values.Min(bounds => bounds.X);
        var startMinY = _moveInteractionStartBounds.Values.Min(bounds => bounds.Y);
        var startMaxX = _moveInteractionStartBounds.Values.Max(bounds => bounds.X + bounds.Width);
        var startMaxY = _moveInteractionStartBounds.Values.Max(bounds => bounds.Y + bounds.Height);
        var minimumDeltaX = Math.Min(-startMinX, Document.Layout.TemplateWidth - startMaxX);
        var maximumDeltaX = Math.Max(-startMinX, Document.Layout.TemplateWidth - startMaxX);
        var minimumDeltaY = Math.Min(-startMinY, Document.Layout.TemplateHeight - startMaxY);
        var maximumDeltaY = Math.Max(-startMinY, Document.Layout.TemplateHeight - startMaxY);
        var clampedDeltaX = Math.Clamp(requestedDeltaX, minimumDeltaX, maximumDeltaX);
        var clampedDeltaY = Math.Clamp(requestedDeltaY, minimumDeltaY, maximumDeltaY);
        double? verticalGuide = null;
        double? horizontalGuide = null;

        // The tolerance is 6 surface units converted to millimeters and then held between 0.15 and
        // 1.5. At scale 4 it is 1.5 mm, at scale 10 it is 0.6 mm, and at scale 60 it is 0.1, which
        // is raised to 0.15.
        if (allowHorizontalSnap || allowVerticalSnap)
        {
            var currentLeft = startMinX + clampedDeltaX;
            var currentRight = startMaxX + clampedDeltaX;
            var currentCenterX = (currentLeft + currentRight) / 2.0;
            var currentTop = startMinY + clampedDeltaY;
            var currentBottom = startMaxY + clampedDeltaY;
            var currentCenterY = (currentTop + currentBottom) / 2.0;
            var snapTolerance = Math.Clamp(SmartSnapScreenToleranceDips / Math.Max(0.000001, _effectiveScale), 0.15, 1.5);

            if (allowHorizontalSnap)
            {
                // Offers the union's left edge, center and right edge to `FindBestSnap`. The
                // returned Correction is added to the offset, and GuidePosition becomes the X of a
                // vertical guide line.
                var horizontalSnap = ObjectSnapMath.FindBestSnap(
                    currentLeft,
                    currentCenterX,
                    currentRight,
                    EnumerateHorizontalSnapTargets(),
                    snapTolerance);

                if (horizontalSnap.IsSnapped)
                {
                    var snappedDeltaX = Math.Clamp(
                        clampedDeltaX + horizontalSnap.Correction,
                        minimumDeltaX,
                        maximumDeltaX);

                    // A snap is kept only if clamping left the corrected offset unchanged, within
                    // 0.0001. A snap that would push the union out of the template is dropped
                    // entirely, so no partial snap happens and no misleading guide is drawn.
                    if (Math.Abs(snappedDeltaX - (clampedDeltaX + horizontalSnap.Correction)) <= 0.0001)
                    {
                        clampedDeltaX = snappedDeltaX;
                        verticalGuide = horizontalSnap.GuidePosition;
                    }
                }
            }

            if (allowVerticalSnap)
            {
                // Same steps as the horizontal snap, using top, center and bottom; the snapped Y
                // is drawn as a horizontal guide line.
                var verticalSnap = ObjectSnapMath.FindBestSnap(
                    currentTop,
                    currentCenterY,
                    currentBottom,
                    EnumerateVerticalSnapTargets(),
                    snapTolerance);

                if (verticalSnap.IsSnapped)
                {
                    var snappedDeltaY = Math.Clamp(
                        clampedDeltaY + verticalSnap.Correction,
                        minimumDeltaY,
                        maximumDeltaY);

                    if (Math.Abs(snappedDeltaY - (clampedDeltaY + verticalSnap.Correction)) <= 0.0001)
                    {
                        clampedDeltaY = snappedDeltaY;
                        horizontalGuide = verticalSnap.GuidePosition;
                    }
                }
            }
        }

        // Every object gets its start position plus the same offset, so the objects keep their
        // positions relative to one another.
        foreach (var pair in _moveInteractionStartBounds)
        {
            pair.Key.X = pair.Value.X + clampedDeltaX;
            pair.Key.Y = pair.Value.Y + clampedDeltaY;
        }

        ShowSmartGuides(verticalGuide, horizontalGuide);
        // The readout shows the top-left corner of the moved union, not of the item under the
        // cursor.
        ShowMoveInteractionHud(
            startMinX + clampedDeltaX,
            startMinY + clampedDeltaY,
            startMaxX - startMinX,
            startMaxY - startMinY);
    }

    /// <summary>
    /// Snap lines for X are the template's left edge, center and right edge, plus the left, center
    /// and right of every visible object that is not moving. Moving objects are left out so the
    /// selection cannot snap to itself. The list is produced lazily and reads the document at the
    /// moment it is enumerated.
    /// </summary>
    private IEnumerable<double> EnumerateHorizontalSnapTargets()
    {
        if (Document is null)
        {
            yield break;
        }

        yield return 0.0;
        yield return Document.Layout.TemplateWidth / 2.0;
        yield return Document.Layout.TemplateWidth;

        foreach (var labelObject in Document.Objects)
        {
            if (!labelObject.IsVisible || _moveInteractionStartBounds.ContainsKey(labelObject))
            {
                continue;
            }

            yield return labelObject.X;
            yield return labelObject.X + (labelObject.Width / 2.0);
            yield return labelObject.X + labelObject.Width;
        }
    }

    /// <summary>
    /// The vertical counterpart: the template's top, middle and bottom, plus each visible,
    /// non-moving object's top, middle and bottom.
    /// </summary>
    private IEnumerable<double> EnumerateVerticalSnapTargets()
    {
        if (Document is null)
        {
            yield break;
        }

        yield return 0.0;
        yield return Document.Layout.TemplateHeight / 2.0;
        yield return Document.Layout.TemplateHeight;

        foreach (var labelObject in Document.Objects)
        {
            if (!labelObject.IsVisible || _moveInteractionStartBounds.ContainsKey(labelObject))
            {
                continue;
            }

            yield return labelObject.Y;
            yield return labelObject.Y + (labelObject.Height / 2.0);
            yield return labelObject.Y + labelObject.Height;
        }
    }

    /// <summary>
    /// Converts guide positions from millimeters to surface units, and each line spans the full
    /// surface extent. A null value, or a scale that is not positive, hides the line.
    /// </summary>
    private void ShowSmartGuides(
        double? verticalGuideMillimeters,
        double? horizontalGuideMillimeters)
    {
        if (_effectiveScale <= 0)
        {
            VerticalSmartGuide.Visibility = Visibility.Collapsed;
            HorizontalSmartGuide.Visibility = Visibility.Collapsed;
            return;
        }

        if (verticalGuideMillimeters.HasValue)
        {
            var x = verticalGuideMillimeters.Value * _effectiveScale;
            VerticalSmartGuide.X1 = x;
            VerticalSmartGuide.X2 = x;
            VerticalSmartGuide.Y1 = 0;
            VerticalSmartGuide.Y2 = _templateHeight;
            VerticalSmartGuide.Visibility = Visibility.Visible;
        }
        else
        {
            VerticalSmartGuide.Visibility = Visibility.Collapsed;
        }

        if (horizontalGuideMillimeters.HasValue)
        {
            var y = horizontalGuideMillimeters.Value * _effectiveScale;
            HorizontalSmartGuide.X1 = 0;
            HorizontalSmartGuide.X2 = _templateWidth;
            HorizontalSmartGuide.Y1 = y;
            HorizontalSmartGuide.Y2 = y;
            HorizontalSmartGuide.Visibility = Visibility.Visible;
        }
        else
        {
            HorizontalSmartGuide.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The format "0.##" shows up to two decimals and drops trailing zeros, so 12.5 shows as "12.5"
    /// and 3.0 as "3".
    /// </summary>
    private void ShowMoveInteractionHud(
        double leftMillimeters,
        double topMillimeters,
        double widthMillimeters,
        double heightMillimeters)
    {
        InteractionHudText.Text =
            $"X {leftMillimeters:0.##}  Y {topMillimeters:0.##} mm";

        PositionInteractionHud(
            leftMillimeters,
            topMillimeters,
            widthMillimeters,
            heightMillimeters);
    }

    /// <summary>
    /// During a resize the readout shows the object's current size instead of its position, placed
    /// next to the object's live bounds.
    /// </summary>
    private void ShowResizeInteractionHud(LabelObject labelObject)
    {
        InteractionHudText.Text =
            $"W {labelObject.Width:0.##} × H {labelObject.Height:0.##} mm";

        PositionInteractionHud(
            labelObject.X,
            labelObject.Y,
            labelObject.Width,
            labelObject.Height);
    }

    /// <summary>
    /// Places the readout 8 units below and to the right of the object's bottom-right corner, kept
    /// at least 4 units inside the surface. It is measured with unlimited space to get its natural
    /// size first. For example, on a 400-unit-wide surface with an 80-unit readout the left limit
    /// is 316, so an object whose right edge is at 350 puts the readout at 316. The Math.Max(4, …)
    /// keeps each clamp range valid when the readout is larger than the surface.
    /// </summary>
    private void PositionInteractionHud(
        double leftMillimeters,
        double topMillimeters,
        double widthMillimeters,
        double heightMillimeters)
    {
        if (_effectiveScale <= 0)
        {
            InteractionHud.Visibility = Visibility.Collapsed;
            return;
        }

        InteractionHud.Visibility = Visibility.Visible;
        InteractionHud.Measure(new Size(
            double.PositiveInfinity,
            double.PositiveInfinity));

        var hudWidth = Math.Max(1.0, InteractionHud.DesiredSize.Width);
        var hudHeight = Math.Max(1.0, InteractionHud.DesiredSize.Height);
        var objectRightPixels =
            (leftMillimeters + widthMillimeters) * _effectiveScale;
        var objectBottomPixels =
            (topMillimeters + heightMillimeters) * _effectiveScale;

        var maximumLeftPixels = Math.Max(4.0, _templateWidth - hudWidth - 4.0);
        var maximumTopPixels = Math.Max(4.0, _templateHeight - hudHeight - 4.0);
        var hudLeftPixels = Math.Clamp(
            objectRightPixels + InteractionHudOffsetDips,
            4.0,
            maximumLeftPixels);
        var hudTopPixels = Math.Clamp(
            objectBottomPixels + InteractionHudOffsetDips,
            4.0,
            maximumTopPixels);

        Canvas.SetLeft(InteractionHud, hudLeftPixels);
        Canvas.SetTop(InteractionHud, hudTopPixels);
    }

    /// <summary>
    /// Hides both guide lines and the readout; called when any move or resize starts or ends.
    /// </summary>
    private void HidePrecisionInteractionVisuals()
    {
        VerticalSmartGuide.Visibility = Visibility.Collapsed;
        HorizontalSmartGuide.Visibility = Visibility.Collapsed;
        InteractionHud.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resizing works only when exactly one object is selected, that object is the primary object,
    /// and it is not locked. The snapshot, the target object and its start bounds are recorded, and
    /// the barcode snap values are prepared once for the whole drag.
    /// </summary>
    private void DesignItem_ResizeStarted(DesignItemControl item, ResizeHandle handle)
    {
        HidePrecisionInteractionVisuals();

        if (item.Model is null
            || item.Model.IsLocked
            || _selectedObjects.Count != 1
            || !ReferenceEquals(PrimaryObject, item.Model))
        {
            return;
        }

        _resizeHistoryBefore = CaptureHistorySnapshot();
        _resizeInteractionObject = item.Model;
        _resizeInteractionStartBounds = ObjectBounds.From(item.Model);
        PrepareBarcodeResizeSnap(item.Model);
    }

    /// <summary>
    /// Acts only on the object recorded when the resize started. The total drag offset is converted
    /// to millimeters and applied to the start bounds, not to the current bounds.
    /// </summary>
    private void DesignItem_ResizeDelta(DesignItemControl item, ResizeHandle handle, Vector totalDelta)
    {
        if (Document is null
            || item.Model is null
            || !ReferenceEquals(_resizeInteractionObject, item.Model)
            || _effectiveScale <= 0)
        {
            return;
        }

        ApplyResize(
            item.Model,
            handle,
            totalDelta.X / _effectiveScale,
            totalDelta.Y / _effectiveScale);

        ShowResizeInteractionHud(item.Model);
    }

    private void DesignItem_ResizeCompleted(DesignItemControl item, ResizeHandle handle)
    {
        HidePrecisionInteractionVisuals();
        CompleteInteraction(item.Model, "resized");
    }

    /// <summary>
    /// Builds the four edges from the start bounds, moves only the edges that belong to the handle,
    /// and keeps each edge inside the template with a minimum size. The barcode width snap runs
    /// next, and the image aspect lock runs last so its proportions are what get written. For
    /// example, with start X 10, width 20, a right handle, a delta of 15 and a 40 mm template, the
    /// right edge goes to 45 and is clamped to 40.
    /// </summary>
    private void ApplyResize(LabelObject labelObject, ResizeHandle handle, double deltaX, double deltaY)
    {
        if (Document is null)
        {
            return;
        }

        var templateWidth = Math.Max(0, Document.Layout.TemplateWidth);
        var templateHeight = Math.Max(0, Document.Layout.TemplateHeight);
        // The minimum size is 1 mm, or the template size if that is smaller, so the clamp ranges
        // below never have a lower bound above the upper bound.
        var minimumWidth = Math.Min(1, templateWidth);
        var minimumHeight = Math.Min(1, templateHeight);
        // The start bounds are clamped into the template first, so every clamp range below is
        // valid, and an object that started partly outside ends up inside after any resize.
        var left = Math.Clamp(
            _resizeInteractionStartBounds.X,
            0,
            Math.Max(0, templateWidth - minimumWidth));
        var top = Math.Clamp(
            _resizeInteractionStartBounds.Y,
            0,
            Math.Max(0, templateHeight - minimumHeight));
        var right = Math.Clamp(
            _resizeInteractionStartBounds.X + _resizeInteractionStartBounds.Width,
            left + minimumWidth,
            templateWidth);
        var bottom = Math.Clamp(
            _resizeInteractionStartBounds.Y + _resizeInteractionStartBounds.Height,
            top + minimumHeight,
            templateHeight);

        // A moving left edge may go down to 0 and up to the minimum width short of the right edge;
        // the other edges follow the same pattern against their opposite edges and the template
        // size.
        if (HasLeftEdge(handle))
        {
            left = Math.Clamp(_resizeInteractionStartBounds.X + deltaX, 0, right - minimumWidth);
        }

        if (HasRightEdge(handle))
        {
            right = Math.Clamp(
                _resizeInteractionStartBounds.X + _resizeInteractionStartBounds.Width + deltaX,
                left + minimumWidth,
                templateWidth);
        }

        if (HasTopEdge(handle))
        {
            top = Math.Clamp(_resizeInteractionStartBounds.Y + deltaY, 0, bottom - minimumHeight);
        }

        if (HasBottomEdge(handle))
        {
            bottom = Math.Clamp(
                _resizeInteractionStartBounds.Y + _resizeInteractionStartBounds.Height + deltaY,
                top + minimumHeight,
                templateHeight);
        }

        ApplyBarcodeWidthSnap(labelObject, handle, templateWidth, minimumWidth, ref left, ref right);

        ApplyImageAspectRatioLock(
            labelObject,
            handle,
            templateWidth,
            templateHeight,
            minimumWidth,
            minimumHeight,
            ref left,
            ref top,
            ref right,
            ref bottom);

        labelObject.X = left;
        labelObject.Y = top;
        // Width and height are never written below the minimum size, even if the edges cross by a
        // tiny amount.
        labelObject.Width = Math.Max(minimumWidth, right - left);
        labelObject.Height = Math.Max(minimumHeight, bottom - top);
    }

    /// <summary>
    /// Forces the dragged rectangle to the image's proportions, using width divided by height. For
    /// rotations of 90 or 270 degrees the ratio is inverted, so a ratio of 2 becomes 0.5. Edges on
    /// the handle's side move and the opposite edges stay fixed. With a side handle, the other axis
    /// is centered on the center of the start bounds. Images without a positive pixel size, or with
    /// a ratio that is not finite and positive, are left as dragged.
    /// </summary>
    private void ApplyImageAspectRatioLock(
        LabelObject labelObject,
        ResizeHandle handle,
        double templateWidth,
        double templateHeight,
        double minimumWidth,
        double minimumHeight,
        ref double left,
        ref double top,
        ref double right,
        ref double bottom)
    {
        if (labelObject is not ImageObject imageObject
            || !imageObject.LockAspectRatio
            || imageObject.PixelWidth <= 0
            || imageObject.PixelHeight <= 0)
        {
            return;
        }

        var sourceAspectRatio = imageObject.SourceAspectRatio;
        var normalizedRotation = NormalizeRightAngle(imageObject.Rotation);
        var quarterTurn = normalizedRotation == 90.0 || normalizedRotation == 270.0;
        var renderedBoundsAspectRatio = quarterTurn
            ? 1.0 / sourceAspectRatio
            : sourceAspectRatio;

        if (renderedBoundsAspectRatio <= 0 ||
            double.IsNaN(renderedBoundsAspectRatio) ||
            double.IsInfinity(renderedBoundsAspectRatio))
        {
            return;
        }

        var hasLeftEdge = HasLeftEdge(handle);
        var hasRightEdge = HasRightEdge(handle);
        var hasTopEdge = HasTopEdge(handle);
        var hasBottomEdge = HasBottomEdge(handle);
        var hasHorizontalEdge = hasLeftEdge || hasRightEdge;
        var hasVerticalEdge = hasTopEdge || hasBottomEdge;

        var currentWidth = Math.Max(0, right - left);
        var currentHeight = Math.Max(0, bottom - top);
        var aspectMinimumWidth = Math.Max(
            minimumWidth,
            minimumHeight * renderedBoundsAspectRatio);

        // For a corner handle, the width is the smaller of the dragged width and the width implied
        // by the dragged height, so the result fits inside the dragged rectangle. For example,
        // with ratio 2, width 40 and height 30, it is min(40, 60) = 40 wide and 20 tall. The upper
        // limit is the room from the fixed corner on both axes.
        if (hasHorizontalEdge && hasVerticalEdge)
        {
            var maximumWidthFromHorizontalAnchor = hasLeftEdge
                ? right
                : templateWidth - left;
            var maximumHeightFromVerticalAnchor = hasTopEdge
                ? bottom
                : templateHeight - top;
            var maximumWidthFromHeightAnchor =
                maximumHeightFromVerticalAnchor * renderedBoundsAspectRatio;
            var maximumAspectWidth = Math.Max(
                0,
                Math.Min(maximumWidthFromHorizontalAnchor, maximumWidthFromHeightAnchor));

            if (maximumAspectWidth <= 0)
            {
                return;
            }

            var targetAspectWidth = Math.Min(currentWidth, currentHeight * renderedBoundsAspectRatio);

            // Taking the smaller value keeps the clamp range valid when the room left is smaller
            // than the proportional minimum; in that case the room wins.
            var minimumFitAspectWidth = Math.Min(aspectMinimumWidth, maximumAspectWidth);

            targetAspectWidth = Math.Clamp(
                targetAspectWidth,
                minimumFitAspectWidth,
                maximumAspectWidth);

            var targetAspectHeight = targetAspectWidth / renderedBoundsAspectRatio;

            if (hasLeftEdge)
            {
                left = right - targetAspectWidth;
            }
            else
            {
                right = left + targetAspectWidth;
            }

            if (hasTopEdge)
            {
                top = bottom - targetAspectHeight;
            }
            else
            {
                bottom = top + targetAspectHeight;
            }

            return;
        }

        // For a left or right handle, the width follows the drag, and the height is derived from
        // it and centered on the start's vertical center. The room around that center limits the
        // width. For example, with center Y 10 and a 50 mm template, the height is at most 20, so
        // at ratio 2 the width is at most 40.
        if (hasHorizontalEdge)
        {
            var activeCenterY = _resizeInteractionStartBounds.Y +
                _resizeInteractionStartBounds.Height / 2.0;
            var maximumHeightAroundActiveCenter =
                2.0 * Math.Min(activeCenterY, templateHeight - activeCenterY);
            var maximumWidthFromHeightAroundActiveCenter =
                maximumHeightAroundActiveCenter * renderedBoundsAspectRatio;
            var maximumWidthFromHorizontalAnchor = hasLeftEdge
                ? right
                : templateWidth - left;
            var maximumAspectWidth = Math.Max(
                0,
                Math.Min(
                    maximumWidthFromHorizontalAnchor,
                    maximumWidthFromHeightAroundActiveCenter));

            if (maximumAspectWidth <= 0)
            {
                return;
            }

            var minimumFitAspectWidth = Math.Min(aspectMinimumWidth, maximumAspectWidth);

            var targetAspectWidth = Math.Clamp(
                currentWidth,
                minimumFitAspectWidth,
                maximumAspectWidth);

            var targetAspectHeight =
                targetAspectWidth / renderedBoundsAspectRatio;

            if (hasLeftEdge)
            {
                left = right - targetAspectWidth;
            }
            else
            {
                right = left + targetAspectWidth;
            }

            top = activeCenterY - targetAspectHeight / 2.0;
            bottom = activeCenterY + targetAspectHeight / 2.0;

            return;
        }

        // For a top or bottom handle, the same steps apply with the axes swapped: the height
        // follows the drag, and the width is centered on the start's horizontal center.
        if (hasVerticalEdge)
        {
            var activeCenterX = _resizeInteractionStartBounds.X +
                _resizeInteractionStartBounds.Width / 2.0;
            var maximumWidthAroundActiveCenter =
                2.0 * Math.Min(activeCenterX, templateWidth - activeCenterX);
            var maximumHeightFromHorizontalAnchor = hasTopEdge
                ? bottom
                : templateHeight - top;
            var maximumHeightFromWidthAroundActiveCenter =
                maximumWidthAroundActiveCenter / renderedBoundsAspectRatio;
            var maximumAspectHeight = Math.Max(
                0,
                Math.Min(
                    maximumHeightFromHorizontalAnchor,
                    maximumHeightFromWidthAroundActiveCenter));

            if (maximumAspectHeight <= 0)
            {
                return;
            }

            var minimumFitAspectHeight = Math.Min(
                aspectMinimumWidth / renderedBoundsAspectRatio,
                maximumAspectHeight);

            var targetAspectHeight = Math.Clamp(
                currentHeight,
                minimumFitAspectHeight,
                maximumAspectHeight);

            var targetAspectWidth =
                targetAspectHeight * renderedBoundsAspectRatio;

            if (hasTopEdge)
            {
                top = bottom - targetAspectHeight;
            }
            else
            {
                bottom = top + targetAspectHeight;
            }

            left = activeCenterX - targetAspectWidth / 2.0;
            right = activeCenterX + targetAspectWidth / 2.0;
        }
    }

    /// <summary>
    /// Prepares width snapping only for one-dimensional barcodes in FixedPrinterDots mode that are not
    /// turned a quarter turn. The barcode is encoded once at the start of the drag to count its
    /// total width in modules. If encoding fails or returns no matrix, the snap stays off and the
    /// resize is free.
    /// </summary>
    private void PrepareBarcodeResizeSnap(LabelObject labelObject)
    {
        // Reset first so values from an earlier barcode never carry over into this drag.
        ResetBarcodeResizeSnap();

        if (Document is null
            || labelObject is not BarcodeObject { SizingMode: BarcodeSizingMode.FixedPrinterDots } barcode)
        {
            return;
        }

        var capabilities = BarcodeCatalog.Get(barcode.Symbology);

        if (capabilities.IsTwoDimensional || IsBarcodeQuarterTurn(barcode))
        {
            return;
        }

        var result = _barcodeEncoder.Encode(BarcodeEncodingRequest.FromObject(barcode));

        if (!result.IsSuccess || result.Matrix is null)
        {
            return;
        }

        _resizeBarcodeTotalWidthModules = BarcodePrintSizingCalculator.GetTotalWidthModules(barcode, result.Matrix, capabilities);
        // The dot size is `MillimetersPerInch` divided by the target printer's dots per inch,
        // which gives the width of one printer dot in millimeters.
        _resizeBarcodeDotSizeMm = MillimetersPerInch / GetTargetPrinterDpi();
        _resizeBarcodeWidthSnapEnabled = _resizeBarcodeTotalWidthModules > 0 && _resizeBarcodeDotSizeMm > 0;
    }

    /// <summary>
    /// Rounds the dragged width to a whole multiple of the pitch (total modules times dot size), so
    /// each module comes out as a whole number of printer dots. For example, with 100 modules and
    /// 0.125 mm dots the pitch is 12.5 mm, and a 30 mm drag rounds to 2 multiples, giving 25 mm.
    /// Only handles with a left or right edge are snapped, and the fixed edge stays in place.
    /// </summary>
    private void ApplyBarcodeWidthSnap(
        LabelObject labelObject,
        ResizeHandle handle,
        double templateWidth,
        double minimumWidth,
        ref double left,
        ref double right)
    {
        if (!_resizeBarcodeWidthSnapEnabled || labelObject is not BarcodeObject || (!HasLeftEdge(handle) && !HasRightEdge(handle)))
        {
            return;
        }

        var dotPitchMm = _resizeBarcodeTotalWidthModules * _resizeBarcodeDotSizeMm;

        if (dotPitchMm <= 0)
        {
            return;
        }

        var currentWidth = Math.Max(minimumWidth, right - left);
        // Rounds halves upward, so 2.5 pitches becomes 3, and never goes below one pitch.
        var desiredModules = Math.Max(1, (int)Math.Round(currentWidth / dotPitchMm, MidpointRounding.AwayFromZero));
        var availableWidth = HasLeftEdge(handle) ? right : templateWidth - left;
        // The small epsilon makes an exact fit count as whole; for example, 25 / 12.5 computed as
        // 1.9999999 still allows 2. If not even one pitch fits, the dragged width is kept.
        var maximumModules = (int)Math.Floor(availableWidth / dotPitchMm + 0.000001);

        if (maximumModules < 1)
        {
            return;
        }

        desiredModules = Math.Min(desiredModules, maximumModules);

        var snappedWidth = Math.Clamp(desiredModules * dotPitchMm, minimumWidth, availableWidth);

        if (HasLeftEdge(handle))
        {
            // The result is clamped again so the edge stays inside the template and the minimum
            // width still holds.
            left = Math.Clamp(right - snappedWidth, 0, right - minimumWidth);
        }
        else
        {
            right = Math.Clamp(left + snappedWidth, left + minimumWidth, templateWidth);
        }
    }

    private void ResetBarcodeResizeSnap()
    {
        _resizeBarcodeWidthSnapEnabled = false;
        _resizeBarcodeTotalWidthModules = 0;
        _resizeBarcodeDotSizeMm = 0;
    }

    /// <summary>
    /// Corner handles count for two edges and middle handles for one; the center handles on the top
    /// and bottom never report a left or right edge.
    /// </summary>
    private static bool HasLeftEdge(ResizeHandle handle) => handle is ResizeHandle.TopLeft or ResizeHandle.MiddleLeft or ResizeHandle.BottomLeft;

    private static bool HasRightEdge(ResizeHandle handle) => handle is ResizeHandle.TopRight or ResizeHandle.MiddleRight or ResizeHandle.BottomRight;

    private static bool HasTopEdge(ResizeHandle handle) => handle is ResizeHandle.TopLeft or ResizeHandle.TopCenter or ResizeHandle.TopRight;

    private static bool HasBottomEdge(ResizeHandle handle) => handle is ResizeHandle.BottomLeft or ResizeHandle.BottomCenter or ResizeHandle.BottomRight;

    /// <summary>
    /// Finishes a resize. If the object is missing or is not the one recorded at start, it only
    /// clears the resize state. Text objects grow their height before the comparison, so growth
    /// alone still produces an undo entry. The entry is committed only when the final bounds differ
    /// from the start bounds.
    /// </summary>
    private void CompleteInteraction(LabelObject? labelObject, string action)
    {
        if (labelObject is null || !ReferenceEquals(_resizeInteractionObject, labelObject))
        {
            _resizeInteractionObject = null;
            _resizeHistoryBefore = null;
            ResetBarcodeResizeSnap();
            return;
        }

        if (labelObject is TextObject grownTextObject)
        {
            ApplyGrowHeightToFit(grownTextObject);
        }

        var afterBounds = ObjectBounds.From(labelObject);
        var hasChanged = !_resizeInteractionStartBounds.Equals(afterBounds);
        _resizeInteractionObject = null;
        ResetBarcodeResizeSnap();

        if (hasChanged)
        {
            CommitHistoryEdit(
                _resizeHistoryBefore,
                labelObject.Name + " " + action + ".");
        }

        _resizeHistoryBefore = null;
    }

    /// <summary>
    /// Returns the given object first, then the other members of its group ordered by ZIndex. An
    /// ungrouped object, or no document, gives a list with just that object.
    /// </summary>
    private IReadOnlyList<LabelObject> GetSelectionUnitObjects(LabelObject labelObject)
    {
        ArgumentNullException.ThrowIfNull(labelObject);

        if (Document is null || labelObject.GroupId is not { } groupId)
        {
            return [labelObject];
        }

        return
        [
            labelObject,
            .. Document.Objects
                .Where(candidate =>
                    !ReferenceEquals(candidate, labelObject)
                    && candidate.GroupId == groupId)
                .OrderBy(candidate => candidate.ZIndex)
        ];
    }

    /// <summary>
    /// Expands each object that is still in the document to its whole group. Duplicates are dropped
    /// while keeping first-seen order. For example, selecting A and B from a group {A, B, C} gives
    /// [A, B, C], and B's second pass through the group adds nothing.
    /// </summary>
    private List<LabelObject> ExpandSelectionWithGroups(
        IEnumerable<LabelObject> labelObjects)
    {
        ArgumentNullException.ThrowIfNull(labelObjects);

        var expandedSelection = new List<LabelObject>();
        var seenObjects = new HashSet<LabelObject>();

        foreach (var labelObject in labelObjects)
        {
            if (Document?.Objects.Contains(labelObject) != true)
            {
                continue;
            }

            foreach (var selectionUnitObject in GetSelectionUnitObjects(labelObject))
            {
                if (seenObjects.Add(selectionUnitObject))
                {
                    expandedSelection.Add(selectionUnitObject);
                }
            }
        }

        return expandedSelection;
    }
}
