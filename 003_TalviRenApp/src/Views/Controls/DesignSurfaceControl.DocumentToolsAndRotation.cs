/*
 * Keeps the design canvas in step with the bound label document. A document change saves and
 * restores view state, moves property and collection subscriptions to the new document, resets
 * selection and tools, and rebuilds the scaled workspace. Collection and per-object change events
 * then update, add or remove one design item per label object. Tool activation shares the
 * barcode-symbology override and the inline-editing state. The 90° rotation turns each selected
 * transform unit as a whole around its own bounding-box centre, keeps it inside the template, and
 * records one undo entry for the whole operation.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalviRen.App.Editing;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaCursor = System.Windows.Input.Cursor;
using MediaCursors = System.Windows.Input.Cursors;
using MediaPen = System.Windows.Media.Pen;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Uses the same locked and size rules as RotateSelection90, but returns true as soon as one
    /// unit would rotate. Menu state therefore matches whether a rotation would actually do
    /// anything.
    /// </summary>
    public bool CanRotateSelection90()
    {
        if (Document is null || _selectedObjects.Count == 0) return false;

        double width = Math.Max(0, Document.Layout.TemplateWidth);
        double height = Math.Max(0, Document.Layout.TemplateHeight);
        foreach (var unit in GetSelectedTransformUnits())
        {
            if (unit.Count == 0) continue;
            // A unit with any locked member is skipped as a whole, so a group is never rotated
            // partially.
            if (unit.Any(labelObject => labelObject.IsLocked)) continue;
            double width2 = unit.Max(labelObject => labelObject.X + labelObject.Width) - unit.Min(labelObject => labelObject.X);
            double height2 = unit.Max(labelObject => labelObject.Y + labelObject.Height) - unit.Min(labelObject => labelObject.Y);
            // After a quarter turn the unit's height lies along the template width and its width
            // along the template height, so the axes are crossed here. The 0.0001 tolerance lets a
            // unit that exactly fits pass despite floating-point error.
            if (height2 <= width + 0.0001 && width2 <= height + 0.0001) return true;
        }
        return false;
    }

    public bool RotateSelection90(RotationAction action)
    {
        if (Document is null || _selectedObjects.Count == 0) return false;
        // Positive deltas mean clockwise on screen, because Y grows downward.
        double angleDelta = action switch
        {
            RotationAction.RotateLeft90 => -90, RotationAction.RotateRight90 => 90,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };
        double templateWidth = Math.Max(0, Document.Layout.TemplateWidth);
        double templateHeight = Math.Max(0, Document.Layout.TemplateHeight);
        // The snapshot is taken before any object is mutated so that CommitHistoryEdit can pair it
        // with the final state as a single undo step.
        var before = CaptureHistorySnapshot();
        int rotatedCount = 0;
        int skippedLockedCount = 0;
        int skippedSizeCount = 0;
        foreach (var unit in GetSelectedTransformUnits())
        {
            if (unit.Count == 0) continue;
            if (unit.Any(labelObject => labelObject.IsLocked))
            {
                skippedLockedCount += unit.Count;
                continue;
            }

            double left = unit.Min(labelObject => labelObject.X);
            double top = unit.Min(labelObject => labelObject.Y);
            double right = unit.Max(labelObject => labelObject.X + labelObject.Width);
            double bottom = unit.Max(labelObject => labelObject.Y + labelObject.Height);
            double unitWidth = right - left;
            double unitHeight = bottom - top;
            // This is the same crossed-axes check as in CanRotateSelection90. Without it, the
            // clamp below could not place the rotated unit fully inside the template.
            if (unitHeight > templateWidth + 0.0001 || unitWidth > templateHeight + 0.0001)
            {
                skippedSizeCount += unit.Count;
                continue;
            }

            // Every member turns around the centre of the unit's shared bounding box, not its own
            // centre, so grouped objects keep their layout relative to each other.
            double centerX = (left + right) / 2;
            double centerY = (top + bottom) / 2;
            // All new states are computed first, so the clamp below can measure the whole rotated
            // unit before any object is changed.
            var rotatedStates = new List<(LabelObject Item, double X, double Y, double Width, double Height, double Rotation)>(unit.Count);
            foreach (var labelObject in unit)
            {
                double objectCenterX = labelObject.X + labelObject.Width / 2;
                double objectCenterY = labelObject.Y + labelObject.Height / 2;
                double relativeX = objectCenterX - centerX, relativeY = objectCenterY - centerY;
                double rotatedCenterX, rotatedCenterY;
                // Rotating the offset (rx, ry) clockwise gives (-ry, rx). For example, a member
                // centred 10 right of the unit centre ends up 10 below it after a right turn and
                // 10 above it after a left turn.
                if (angleDelta > 0) { rotatedCenterX = centerX - relativeY; rotatedCenterY = centerY + relativeX; }
                else { rotatedCenterX = centerX + relativeY; rotatedCenterY = centerY - relativeX; }
                // Each member's own box also turns a quarter, so its width and height swap, and
                // its top-left corner is rebuilt from the new centre.
                double width = labelObject.Height, height = labelObject.Width;
                rotatedStates.Add((labelObject, rotatedCenterX - width / 2, rotatedCenterY - height / 2, width, height, NormalizeRightAngle(labelObject.Rotation + angleDelta)));
            }
            double minX = rotatedStates.Min(state => state.X), minY = rotatedStates.Min(state => state.Y), maxX = rotatedStates.Max(state => state.X + state.Width), maxY = rotatedStates.Max(state => state.Y + state.Height);
            // The rotated unit is never larger than the template, which the size check guarantees,
            // so one shift per axis is enough. Example: in a 100×50 template, a unit spanning X
            // 0–40 and Y 0–10 rotates about (20, 5) to Y -15–25, so deltaY = 15 and the unit ends
            // up at Y 0–40.
            double deltaX = minX < 0 ? -minX : maxX > templateWidth ? templateWidth - maxX : 0;
            double deltaY = minY < 0 ? -minY : maxY > templateHeight ? templateHeight - maxY : 0;
            foreach (var state in rotatedStates)
            {
                // Each member is shifted by the same amount, so the unit's shape is kept while it
                // is pulled back inside the template.
                state.Item.X = state.X + deltaX; state.Item.Y = state.Y + deltaY;
                state.Item.Width = state.Width;
                state.Item.Height = state.Height;
                if (state.Item is RectangleObject rectangleObject && rectangleObject.UseIndividualCornerRadii)
                    RotateRectangleCornerRadii(rectangleObject, action);
                state.Item.Rotation = state.Rotation;
                if (state.Item is TextObject rotatedTextObject)
                    ApplyGrowHeightToFit(rotatedTextObject);
            }
            // Counts are in objects, not units, so the status message reflects how many items
            // moved.
            rotatedCount += unit.Count;
        }
        // When nothing rotated, no history entry is committed; only rotatable units are ever
        // mutated, so the document is unchanged.
        if (rotatedCount == 0) { FocusDesigner(); return false; }
        RefreshSelectionVisuals();
        string direction = action == RotationAction.RotateLeft90 ? "left" : "right";
        string skippedText = CreateRotationSkippedText(skippedLockedCount, skippedSizeCount);
        // Example message: three objects rotated with one locked object skipped gives "3 objects
        // rotated 90° right; skipped 1 locked."
        CommitHistoryEdit(before, $"{rotatedCount} object{(rotatedCount == 1 ? string.Empty : "s")} " +
            $"rotated 90° {direction}{skippedText}.");
        FocusDesigner();
        return true;
    }

    private static void RotateRectangleCornerRadii(RectangleObject rectangleObject, RotationAction action)
    {
        double topLeft = rectangleObject.CornerRadius;
        double topRight = rectangleObject.CornerRadiusTopRight;
        double bottomRight = rectangleObject.CornerRadiusBottomRight;
        double bottomLeft = rectangleObject.CornerRadiusBottomLeft;
        // A clockwise turn moves each corner one step clockwise, so the new top-left takes the old
        // bottom-left value. A left turn shifts the values the other way.
        if (action == RotationAction.RotateRight90)
        {
            rectangleObject.CornerRadius = bottomLeft;
            rectangleObject.CornerRadiusTopRight = topLeft;
            rectangleObject.CornerRadiusBottomRight = topRight;
            rectangleObject.CornerRadiusBottomLeft = bottomRight;
        }
        else
        {
            rectangleObject.CornerRadius = topRight;
            rectangleObject.CornerRadiusTopRight = bottomRight;
            rectangleObject.CornerRadiusBottomRight = bottomLeft;
            rectangleObject.CornerRadiusBottomLeft = topLeft;
        }
    }

    private static double NormalizeRightAngle(double angle)
    {
        double normalized = angle % 360;
        // The remainder operator keeps the sign of the dividend, so a negative angle is shifted up
        // into the non-negative range.
        if (normalized < 0) normalized += 360;
        // Snaps to the nearest multiple of 90, so small drift such as 89.9999 becomes 90.
        double rounded = Math.Round(normalized / 90) * 90;
        return rounded >= 360 ? rounded - 360 : rounded;
    }
    private static string CreateRotationSkippedText(int skippedLockedCount, int skippedSizeCount)
    {
        if (skippedLockedCount == 0 && skippedSizeCount == 0) return string.Empty;
        var parts = new List<string>();
        if (skippedLockedCount > 0)
            parts.Add($"{skippedLockedCount} locked");
        if (skippedSizeCount > 0)
            parts.Add($"{skippedSizeCount} too large for the rotated template bounds");
        // With both counts set, the result reads "; skipped 2 locked and 1 too large for the
        // rotated template bounds".
        return "; skipped " + string.Join(" and ", parts);
    }

    public bool ActivateBarcodeTool(BarcodeSymbology? symbologyOverride = null)
    {
        // The override is set before activation because ActivateTool keeps it only when the
        // Barcode tool is chosen. If activation fails, for example with no document, it is cleared
        // so it does not affect a later placement.
        _barcodePlacementSymbologyOverride = symbologyOverride;
        bool activated = ActivateTool(DesignerTool.Barcode);
        if (!activated)
            _barcodePlacementSymbologyOverride = null;
        return activated;
    }

    public bool ActivateTool(DesignerTool tool)
    {
        // Any other tool drops the barcode override so that it cannot leak into a later plain
        // barcode placement.
        if (tool != DesignerTool.Barcode)
            _barcodePlacementSymbologyOverride = null;

        // An open inline text edit is committed before a drawing tool takes over. Switching to
        // Select leaves the edit open.
        if (_isInlineTextEditing && tool != DesignerTool.Select)
            CompleteInlineTextEditing(true, true);

        // Select is always allowed, even without a document, so CancelActiveTool and document
        // changes can always fall back to it.
        if (tool != DesignerTool.Select && Document is null)
            return false;

        // Re-selecting the current tool only restores focus and does not raise ActiveToolChanged.
        if (_activeTool == tool)
        {
            FocusDesigner();
            return true;
        }

        _activeTool = tool;
        // Only the placement tools keep the placement preview. Select and any other tool hide it.
        if (tool is not (DesignerTool.Line or DesignerTool.Rectangle or DesignerTool.Ellipse or DesignerTool.Text or DesignerTool.Image or DesignerTool.Barcode))
            HidePlacementPreview();
        UpdateToolCursor();
        FocusDesigner();
        ActiveToolChanged?.Invoke(_activeTool);
        return true;
    }

    public void CancelActiveTool()
    {
        if (_activeTool == DesignerTool.Select)
            return;

        HidePlacementPreview();
        ActivateTool(DesignerTool.Select);
    }

    /// <summary>
    /// The order matters here. The inline edit is closed and the old view state saved while the old
    /// document is still known. Selection, tool and pending move or resize snapshots are then
    /// cleared so nothing from the old document can be committed against the new one. Only after
    /// that is the workspace rebuilt and listeners notified.
    /// </summary>
    private static void OnDocumentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var designer = (DesignSurfaceControl)dependencyObject;
        designer.CompleteInlineTextEditing(false, false);
        designer.SaveViewState(e.OldValue as LabelDocument);
        designer.SubscribeToDocument(e.NewValue as LabelDocument);
        designer.ClearSelection();
        designer.CancelActiveTool();
        designer._moveHistoryBefore = null;
        designer._resizeHistoryBefore = null;
        designer.CancelPanInteraction();
        designer.PrepareViewState(e.NewValue as LabelDocument);
        designer._variableDataRecordContext = null;
        designer.RebuildWorkspace();
        designer.RaiseHistoryChanged();
        designer.DocumentChanged?.Invoke(e.NewValue as LabelDocument);
    }

    private void OnDesignSurfaceLoaded(object sender, RoutedEventArgs e)
    {
        // The document may be assigned before the control has loaded, so the first real build
        // happens here.
        if (Document is not null)
            RebuildWorkspace();
    }

    private void OnDesignSurfaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Document is null || !IsLoaded)
            return;

        // Keeps the point at the viewport centre as the target for the rebuild. Explicit scroll
        // offsets and re-centering are cleared so that only this anchor applies.
        _pendingViewportAnchor = CaptureViewportCenterAnchor();
        _pendingScrollOffsets = null;
        _centerWorkspaceAfterRebuild = false;
        RebuildWorkspace();
    }

    private void OnDesignSurfaceLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        // While a pan drag is still held, space-pan mode is kept so the drag is not cut off.
        if (_isPanPointerDown)
            return;

        _isSpacePanMode = false;
        UpdateToolCursor();
    }

    private void RebuildWorkspace()
    {
        // Every rebuild first drops marquee, template visuals and preview, so none of them survive
        // a change of scale.
        CancelMarqueeSelection(false);
        TemplateVisualHost.Children.Clear();
        HidePlacementPreview();
        if (Document is null)
        {
            EmptyWorkspacePanel.Visibility = Visibility.Visible;
            WorkspaceRoot.Visibility = Visibility.Collapsed;
            HorizontalRulerCanvas.Children.Clear();
            VerticalRulerCanvas.Children.Clear();
            ClearDesignItems();
            return;
        }

        EmptyWorkspacePanel.Visibility = Visibility.Collapsed;
        WorkspaceRoot.Visibility = Visibility.Visible;

        double templateWidth = Document.Layout.TemplateWidth;
        double templateHeight = Document.Layout.TemplateHeight;
        // A template with zero or negative size gets no scale and no items. The workspace stays
        // visible but is empty, and this method returns before any sizing.
        if (templateWidth <= 0 || templateHeight <= 0)
        {
            ClearDesignItems();
            return;
        }

        _baseScale = CalculateBaseScale(templateWidth, templateHeight);
        // Zoom is limited to the range from MinimumZoomFactor to 8. Example: with a base scale of
        // 2 and a zoom of 1.5, the effective scale is 3, so a template 100 wide is drawn 300
        // pixels wide.
        _zoomFactor = Math.Clamp(_zoomFactor, MinimumZoomFactor, MaximumZoomFactor);
        _effectiveScale = _baseScale * _zoomFactor;
        _templateWidth = templateWidth * _effectiveScale;
        _templateHeight = templateHeight * _effectiveScale;

        TemplateHost.Width = _templateWidth;
        TemplateHost.Height = _templateHeight;
        TemplateShadowBorder.Width = _templateWidth;
        TemplateShadowBorder.Height = _templateHeight;
        TemplateVisualHost.Width = _templateWidth;
        TemplateVisualHost.Height = _templateHeight;

        FrameworkElement shapeVisual = CreateTemplateVisual(
            Document.Shape,
            _templateWidth,
            _templateHeight,
            _effectiveScale);
        TemplateVisualHost.Children.Add(shapeVisual);

        // The object, interaction and inline-editor layers are given the same size as the
        // template, so their coordinates line up with the template visual.
        ObjectCanvas.Width = _templateWidth;
        ObjectCanvas.Height = _templateHeight;
        InteractionCanvas.Width = _templateWidth;
        InteractionCanvas.Height = _templateHeight;
        InlineEditorCanvas.Width = _templateWidth;
        InlineEditorCanvas.Height = _templateHeight;

        // RenderObjects runs only after _effectiveScale is set, because it clears everything when
        // the scale is not positive.
        RenderObjects();
        UpdateWorkspaceGeometry();
        UpdateRulers();
        UpdateToolCursor();
        UpdateZoomControls();
        // Final layout work is queued at Loaded priority so that it runs after WPF has measured
        // and arranged the resized elements.
        Dispatcher.BeginInvoke(
            new Action(CompleteWorkspaceLayout),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SubscribeToDocument(LabelDocument? document)
    {
        // Assigning the same document again is a no-op, which prevents handlers from being
        // attached twice.
        if (ReferenceEquals(_subscribedDocument, document))
            return;

        UnsubscribeFromDocument();
        _subscribedDocument = document;

        if (_subscribedDocument is null)
            return;

        _subscribedDocument.Objects.CollectionChanged += OnObjectsCollectionChanged;
        SynchronizeObjectSubscriptions();
    }

    private void UnsubscribeFromDocument()
    {
        if (_subscribedDocument is not null)
            _subscribedDocument.Objects.CollectionChanged -= OnObjectsCollectionChanged;

        // The set is copied first because UnsubscribeFromObject removes entries from it.
        foreach (var labelObject in _subscribedObjects.ToArray())
            UnsubscribeFromObject(labelObject);

        _subscribedObjects.Clear();
        _subscribedDocument = null;
    }

    private void OnObjectsCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // A Reset event carries no old items, so subscriptions and selection are rebuilt by
        // comparing against the current collection.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            SynchronizeObjectSubscriptions();
            bool selectionChanged = RemoveMissingObjectsFromSelection();
            RenderObjects();
            if (selectionChanged)
                RaiseSelectionChanged();
            return;
        }

        // Removed items are taken out of the selection one by one, but SelectionChanged is raised
        // at most once, after rendering. A Replace event fills both OldItems and NewItems, so it
        // goes through both loops.
        bool selectionChanged2 = false;
        if (e.OldItems is not null)
        {
            foreach (LabelObject labelObject in e.OldItems)
            {
                UnsubscribeFromObject(labelObject);
                selectionChanged2 |= RemoveObjectFromSelection(labelObject, false);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (LabelObject labelObject in e.NewItems)
                SubscribeToObject(labelObject);
        }

        RenderObjects();
        if (selectionChanged2)
            RaiseSelectionChanged();
    }

    private void SynchronizeObjectSubscriptions()
    {
        if (_subscribedDocument is null)
            return;

        // Objects no longer in the document are unsubscribed. Every current object is then offered
        // to SubscribeToObject, which ignores ones it already holds.
        var current = new HashSet<LabelObject>(_subscribedDocument.Objects);
        foreach (LabelObject subscribed in _subscribedObjects.ToArray())
        {
            if (!current.Contains(subscribed))
                UnsubscribeFromObject(subscribed);
        }

        foreach (LabelObject labelObject in current)
            SubscribeToObject(labelObject);
    }

    private void SubscribeToObject(LabelObject labelObject)
    {
        // HashSet.Add returns false for an object that is already present, so each object's
        // handler is attached exactly once.
        if (!_subscribedObjects.Add(labelObject))
            return;

        labelObject.PropertyChanged += OnLabelObjectPropertyChanged;
    }

    private void UnsubscribeFromObject(LabelObject labelObject)
    {
        if (!_subscribedObjects.Remove(labelObject))
            return;

        labelObject.PropertyChanged -= OnLabelObjectPropertyChanged;
    }

    private void OnLabelObjectPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (sender is LabelObject labelObject)
        {
            UpdateDesignItem(
                labelObject,
                RequiresObjectVisualRefresh(labelObject, e.PropertyName));
        }
    }

    private static bool RequiresObjectVisualRefresh(
        LabelObject labelObject,
        string? propertyName)
    {
        // Position, identity, layering, lock, visibility and image-metadata changes return false.
        // Width and height return true only for text, barcode and line objects, and rotation also
        // for images. Any property not listed here returns true.
        return propertyName switch
        {
            nameof(LabelObject.Id) or
            nameof(LabelObject.GroupId) or
            nameof(LabelObject.X) or
            nameof(LabelObject.Y) => false,

            nameof(LabelObject.Width) => labelObject is TextObject or BarcodeObject or LineObject,
            nameof(LabelObject.Height) => labelObject is TextObject or BarcodeObject or LineObject,
            nameof(LabelObject.Rotation) => labelObject is TextObject or BarcodeObject or
                ImageObject or LineObject,

            nameof(ImageObject.FileName) or
            nameof(ImageObject.MimeType) or
            nameof(ImageObject.PixelWidth) or
            nameof(ImageObject.PixelHeight) or
            nameof(ImageObject.DpiX) or
            nameof(ImageObject.DpiY) or
            nameof(ImageObject.LockAspectRatio) or
            nameof(ImageObject.HasImageData) or
            nameof(ImageObject.SourceAspectRatio) or
            nameof(ImageObject.SourcePhysicalWidthMm) or
            nameof(ImageObject.SourcePhysicalHeightMm) => false,

            nameof(LabelObject.ZIndex) or
            nameof(LabelObject.IsLocked) or
            nameof(LabelObject.IsVisible) => false,

            _ => true
        };
    }

    private void RenderObjects()
    {
        if (Document is null || _effectiveScale <= 0)
        {
            ClearDesignItems();
            return;
        }

        // Items whose object has left the document are removed before new ones are added, so the
        // dictionary matches the document afterwards.
        var currentObjects = new HashSet<LabelObject>(Document.Objects);
        foreach (var pair in _designItems.ToArray())
        {
            if (!currentObjects.Contains(pair.Key))
                RemoveDesignItem(pair.Key, pair.Value);
        }

        // New items are appended in ZIndex order. Existing items keep their place in Children.
        foreach (LabelObject labelObject in Document.Objects.OrderBy(item => item.ZIndex))
        {
            if (!_designItems.TryGetValue(labelObject, out DesignItemControl? item))
            {
                // An object without a visual gets no design item; it is checked again on the next
                // render.
                if (CreateObjectVisual(labelObject) is null)
                    continue;

                item = CreateDesignItem(labelObject);
                _designItems.Add(labelObject, item);
                ObjectCanvas.Children.Add(item);
            }

            // Every item, new or existing, is force-updated so that it reflects the current scale.
            UpdateDesignItem(labelObject, refreshObjectVisual: true);
        }
    }

    private DesignItemControl CreateDesignItem(LabelObject labelObject)
    {
        // Each handler attached here has a matching detach in RemoveDesignItem, and the two lists
        // must be kept in step so that removed items stop raising events into this control.
        var item = new DesignItemControl { Model = labelObject };
        item.SelectionRequested += DesignItem_SelectionRequested;
        item.EditRequested += DesignItem_EditRequested;
        item.MoveStarted += DesignItem_MoveStarted;
        item.MoveDelta += DesignItem_MoveDelta;
        item.MoveCompleted += DesignItem_MoveCompleted;
        item.ResizeStarted += DesignItem_ResizeStarted;
        item.ResizeDelta += DesignItem_ResizeDelta;
        item.ResizeCompleted += DesignItem_ResizeCompleted;
        return item;
    }

    private void RemoveDesignItem(LabelObject labelObject, DesignItemControl item)
    {
        item.SelectionRequested -= DesignItem_SelectionRequested;
        item.EditRequested -= DesignItem_EditRequested;
        item.MoveStarted -= DesignItem_MoveStarted;
        item.MoveDelta -= DesignItem_MoveDelta;
        item.MoveCompleted -= DesignItem_MoveCompleted;
        item.ResizeStarted -= DesignItem_ResizeStarted;
        item.ResizeDelta -= DesignItem_ResizeDelta;
        item.ResizeCompleted -= DesignItem_ResizeCompleted;
        ObjectCanvas.Children.Remove(item);
        _designItems.Remove(labelObject);
    }

    private void ClearDesignItems()
    {
        foreach (KeyValuePair<LabelObject, DesignItemControl> pair in
            _designItems.ToArray())
        {
            RemoveDesignItem(pair.Key, pair.Value);
        }

        // Children is cleared after the per-item removals, which also drops anything else placed
        // on ObjectCanvas. The group outline and precision visuals are hidden because they refer
        // to items that no longer exist.
        ObjectCanvas.Children.Clear();
        _designItems.Clear();
        GroupSelectionRectangle.Visibility = Visibility.Collapsed;
        HidePrecisionInteractionVisuals();
    }
}
