/*
 * Handles the editing surface's pointer, wheel and keyboard input, and places new rectangles and
 * text boxes. Mouse handlers on the workspace canvas route each press to one of three gestures:
 * panning (Hand tool, Space or the middle button), marquee selection (Select tool on empty space)
 * or placing an object (a placement tool inside ObjectCanvas). The gestures share the
 * _isPanPointerDown and _isMarqueePointerDown flags and mouse capture on WorkspaceCanvas, so each
 * Begin call must be matched by a Complete or Cancel call that clears its flag and releases
 * capture. Zoom buttons and the zoom combo box feed SetZoomPercentage, and text-fit helpers resize
 * text objects from their measured layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalviRen.App.Editing;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Only objects in GrowHeightToFit fit mode are resized. Locked objects and a missing document
    /// return false, which tells the caller that nothing changed.
    /// </summary>
    private bool ApplyGrowHeightToFit(TextObject textObject)
    {
        if (Document == null || textObject.IsLocked || textObject.FitMode != TextFitMode.GrowHeightToFit)
        {
            return false;
        }

        // Only the available width is kept. The text is measured against that width with an
        // effectively unlimited height, so the measurement reports the full height the wrapped
        // text needs. The font size is clamped to 1..500 before measuring.
        var (availableWidth, _) = GetTextContentSizeMillimeters(textObject);
        var measurement = MeasureText(
            textObject,
            textObject.Text ?? string.Empty,
            Math.Clamp(textObject.FontSize, 1, 500),
            availableWidth,
            1000000);
        double desiredHeight = Math.Max(1, measurement.DesiredHeightMillimeters);
        bool changed = false;

        // At 90 or 270 degrees the text's height runs along the label's X axis, so the grown
        // extent has to fit the template width and move X instead of Y.
        double rotation = NormalizeRightAngle(textObject.Rotation);
        bool isRotatedHorizontally = rotation == 90 || rotation == 270;
        if (isRotatedHorizontally)
        {
            // When rotated 90 or 270 degrees, the height is the dimension that occupies the width of the label
            double desiredWidth = Math.Clamp(desiredHeight, Math.Min(1, Document.Layout.TemplateWidth), Document.Layout.TemplateWidth);
            // X is pulled back so the grown object still ends inside the template. For example,
            // with template width 50, desired width 20 and X 40, X becomes Math.Clamp(40, 0, 30) =
            // 30.
            double adjustedX = Math.Clamp(textObject.X, 0, Math.Max(0, Document.Layout.TemplateWidth - desiredWidth));
            if (!AreEqual(textObject.Width, desiredWidth))
            {
                textObject.Width = desiredWidth;
                changed = true;
            }

            if (!AreEqual(textObject.X, adjustedX))
            {
                textObject.X = adjustedX;
                changed = true;
            }
        }
        else
        {
            // For example, a desired height of 30 on a 25-high template clamps to 25. The next
            // line then forces Y into [0, 0], so the object is moved to the top edge.
            double desiredHeightClamped = Math.Clamp(desiredHeight, Math.Min(1, Document.Layout.TemplateHeight), Document.Layout.TemplateHeight);
            double adjustedY = Math.Clamp(textObject.Y, 0, Math.Max(0, Document.Layout.TemplateHeight - desiredHeightClamped));
            // Each property is written only when AreEqual reports a difference, so an object that
            // already fits returns false and no change is reported.
            if (!AreEqual(textObject.Height, desiredHeightClamped))
            {
                textObject.Height = desiredHeightClamped;
                changed = true;
            }

            if (!AreEqual(textObject.Y, adjustedY))
            {
                textObject.Y = adjustedY;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Builds the status text for the text-fit indicator from the layout result and the object's
    /// fit mode.
    /// </summary>
    private string GetTextFitStatus(TextObject textObject, TextLayoutInfo layout)
    {
        if (!layout.IsOverflowing)
        {
            return textObject.FitMode switch
            {
                TextFitMode.ShrinkToFit when layout.EffectiveFontSize < textObject.FontSize - 0.0001
                    => $"Fits after shrinking to {layout.EffectiveFontSize:0.###} pt.",
                TextFitMode.GrowHeightToFit => "Fits after growing the object.",
                _ => "Text fits inside the object."
            };
        }

        return textObject.FitMode == TextFitMode.ShrinkToFit
            ? "Minimum font size reached; text still overflows."
            : "Text overflows the object.";
    }

    /// <summary>
    /// Non-finite input such as NaN or infinity falls back to a scale of 1. Any other value is
    /// clamped between 0.1 and 4.0.
    /// </summary>
    private static double NormalizeTextHorizontalScale(double value)
    {
        if (!double.IsFinite(value))
        {
            return 1;
        }

        return Math.Clamp(value, 0.1, 4.0);
    }

    private double ConvertPointsToScaledDips(double fontSizePoints)
    {
        // Converts points to millimetres through the per-inch constants, then multiplies by
        // _effectiveScale, the same millimetre-to-canvas factor used when placing objects. The
        // on-screen font therefore follows the zoom.
        return fontSizePoints * MillimetersPerInch / PointsPerInch * _effectiveScale;
    }

    private static FontFamily CreateFontFamily(string? fontFamilyName)
    {
        // A blank or null name, or a name the constructor rejects with ArgumentException, falls
        // back to Segoe UI, the same family new text objects get.
        string normalizedName = string.IsNullOrWhiteSpace(fontFamilyName) ? "Segoe UI" : fontFamilyName.Trim();

        try
        {
            return new FontFamily(normalizedName);
        }
        catch (ArgumentException)
        {
            return new FontFamily("Segoe UI");
        }
    }

    private static System.Windows.Media.Brush CreateBrush(string? colorText, System.Windows.Media.Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(colorText))
        {
            return fallback;
        }

        try
        {
            // ColorConverter accepts the WPF colour syntaxes, such as named colours and #AARRGGBB.
            // Unparsable text throws, and both exceptions are swallowed so that the caller gets
            // the fallback brush.
            object? color = System.Windows.Media.ColorConverter.ConvertFromString(colorText);
            if (color is System.Windows.Media.Color typed)
            {
                return new System.Windows.Media.SolidColorBrush(typed);
            }
        }
        catch (FormatException)
        {
        }
        catch (NotSupportedException)
        {
        }

        return fallback;
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        ZoomOut();
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        ZoomIn();
    }

    private void FitTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        FitTemplate();
    }

    private void FitWidthButton_Click(object sender, RoutedEventArgs e)
    {
        FitWidth();
    }

    private void FitSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        FitSelection();
    }

    private void ActualSizeButton_Click(object sender, RoutedEventArgs e)
    {
        ResetZoom();
    }

    private void ZoomComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _isUpdatingZoomControls is set while code itself refreshes the combo box, so
        // programmatic selection changes do not re-apply a zoom.
        if (_isUpdatingZoomControls || ZoomComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // Preset items carry their percentage in Tag and are parsed with the invariant culture, so
        // the presets work under any UI culture.
        if (double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double percentage))
        {
            SetZoomPercentage(percentage);
        }
    }

    private void ZoomComboBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitZoomComboBox();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape discards the typed text by redisplaying the current zoom, then returns focus
            // to the designer without applying anything.
            UpdateZoomControls();
            FocusDesigner();
            e.Handled = true;
        }
    }

    private void ZoomComboBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitZoomComboBox();
    }

    private void CommitZoomComboBox()
    {
        if (_isUpdatingZoomControls)
        {
            return;
        }

        // Surrounding spaces and a trailing percent sign are removed first, so "150 %" and "150%"
        // both become "150".
        string text = (ZoomComboBox.Text ?? string.Empty).Trim().TrimEnd('%').Trim();
        // The current culture is tried first, then the invariant culture with commas turned into
        // dots. Under an English culture, "150,5" fails the first parse because Float does not
        // allow thousands separators, and then parses as 150.5. If both parses fail, the combo box
        // reverts to the current zoom.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double percentage) &&
            !double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out percentage))
        {
            UpdateZoomControls();
            return;
        }

        SetZoomPercentage(percentage);
    }

    private void WorkspaceScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (Document == null)
        {
            return;
        }

        ModifierKeys modifiers = System.Windows.Input.Keyboard.Modifiers;
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // Ctrl+wheel steps to the next or previous zoom level, keeping the point under the
            // cursor fixed. Unlike a finished pan, it does not save the view state.
            double nextZoom = GetAdjacentZoomFactor(e.Delta > 0);
            ApplyZoomFactor(nextZoom, CaptureViewportAnchor(e.GetPosition(WorkspaceScrollViewer)), centerTemplate: false);
            e.Handled = true;
            return;
        }

        if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            // Shift+wheel scrolls horizontally by the wheel delta, floored at 0. Without a
            // modifier the event is left unhandled, so the ScrollViewer scrolls vertically as
            // usual.
            WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0, WorkspaceScrollViewer.HorizontalOffset - e.Delta));
            e.Handled = true;
        }
    }

    private void WorkspaceCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While inline text editing is active, clicks inside the editing TextBox go through
        // untouched. A click anywhere else commits the edit and is swallowed, so it does not also
        // start a pan or a selection.
        if (_isInlineTextEditing)
        {
            if (e.OriginalSource is DependencyObject originalSource &&
                FindVisualAncestor<System.Windows.Controls.TextBox>(originalSource) != null)
            {
                return;
            }

            CompleteInlineTextEditing(true, false);
            e.Handled = true;
            return;
        }

        FocusDesigner();

        if (ShouldUsePanMode())
        {
            BeginPanInteraction(e.GetPosition(WorkspaceScrollViewer));
            e.Handled = true;
            return;
        }

        Point point = e.GetPosition(ObjectCanvas);
        bool pointInsideObjectCanvas = IsPointInsideObjectCanvas(point);

        // A placement tool clicked outside the object canvas cancels that tool instead of placing
        // anything.
        if (_activeTool is not (DesignerTool.Select or DesignerTool.Hand) &&
            !pointInsideObjectCanvas)
        {
            CancelActiveTool();
            e.Handled = true;
            return;
        }

        // The Select tool starts a marquee only when the press is not on a DesignItemControl.
        // Presses on items are left unhandled so the item's own handling can select or drag it.
        if (_activeTool == DesignerTool.Select &&
            FindVisualAncestor<DesignItemControl>(e.OriginalSource as DependencyObject) == null)
        {
            BeginMarqueeSelection(ClampPointToObjectCanvas(point), System.Windows.Input.Keyboard.Modifiers);
            e.Handled = true;
        }
    }

    private void WorkspaceCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _mouseWorkspacePosition = e.GetPosition(WorkspaceCanvas);
        _mouseIndicatorVisible = true;
        UpdateMouseIndicators();

        // If the button was released without an up event reaching this canvas, the next move ends
        // the pan. This stops the view from following a pointer that is no longer pressed.
        if (_isPanPointerDown)
        {
            if (e.LeftButton != MouseButtonState.Pressed &&
                e.MiddleButton != MouseButtonState.Pressed)
            {
                CompletePanInteraction();
                return;
            }

            UpdatePanInteraction(e.GetPosition(WorkspaceScrollViewer));
            e.Handled = true;
            return;
        }

        if (_isMarqueePointerDown)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                CompleteMarqueeSelection();
                return;
            }

            UpdateMarqueeInteraction(ClampPointToObjectCanvas(e.GetPosition(ObjectCanvas)));
            e.Handled = true;
        }
    }

    private void WorkspaceCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isPanPointerDown)
        {
            CompletePanInteraction();
            e.Handled = true;
            return;
        }

        if (!_isMarqueePointerDown)
        {
            return;
        }

        // The marquee is updated once more at the release point before completing, so the final
        // selection matches where the button was let go.
        UpdateMarqueeInteraction(ClampPointToObjectCanvas(e.GetPosition(ObjectCanvas)));
        CompleteMarqueeSelection();
        e.Handled = true;
    }

    private void WorkspaceCanvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The middle button pans with any tool. It first commits any inline text edit, because
        // starting the pan takes mouse capture.
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        if (_isInlineTextEditing)
        {
            CompleteInlineTextEditing(true, false);
        }

        FocusDesigner();
        BeginPanInteraction(e.GetPosition(WorkspaceScrollViewer));
        e.Handled = true;
    }

    private void WorkspaceCanvas_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || !_isPanPointerDown)
        {
            return;
        }

        CompletePanInteraction();
        e.Handled = true;
    }

    /// <summary>
    /// If capture is lost mid-gesture, for example to another window, the pan stops without saving
    /// the view state. A marquee is rolled back to the selection it started with.
    /// </summary>
    private void WorkspaceCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_isPanPointerDown)
        {
            CancelPanInteraction();
            return;
        }

        if (_isMarqueePointerDown)
        {
            CancelMarqueeSelection(restorePreviousSelection: true);
        }
    }

    private void WorkspaceCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isInlineTextEditing)
        {
            if (e.OriginalSource is DependencyObject originalSource &&
                FindVisualAncestor<System.Windows.Controls.TextBox>(originalSource) != null)
            {
                return;
            }

            CompleteInlineTextEditing(true, false);
            e.Handled = true;
            return;
        }

        // With a placement tool active, a right click cancels the tool. Under Select the event
        // passes on, for example to a context menu.
        if (_activeTool == DesignerTool.Select)
        {
            return;
        }

        CancelActiveTool();
        e.Handled = true;
    }

    private bool ShouldUsePanMode()
    {
        // The live Space key state is checked as well as _isSpacePanMode. PreviewKeyDown ignores
        // keys during inline editing, so the flag can miss a Space press that the keyboard still
        // reports as held.
        return _activeTool == DesignerTool.Hand ||
               _isSpacePanMode ||
               System.Windows.Input.Keyboard.IsKeyDown(Key.Space);
    }

    private void BeginPanInteraction(Point viewportPoint)
    {
        // Any marquee in progress is cancelled and its selection restored first, so the two
        // gestures never hold capture at the same time.
        CancelMarqueeSelection(restorePreviousSelection: true);
        _isPanPointerDown = true;
        _isPanning = false;
        _panStartViewportPoint = viewportPoint;
        // The starting offsets are recorded so each move can compute an absolute offset from the
        // start point. Repeated moves therefore do not accumulate rounding drift.
        _panStartHorizontalOffset = WorkspaceScrollViewer.HorizontalOffset;
        _panStartVerticalOffset = WorkspaceScrollViewer.VerticalOffset;
        WorkspaceCanvas.CaptureMouse();
        UpdateToolCursor();
    }

    private void UpdatePanInteraction(Point viewportPoint)
    {
        if (!_isPanPointerDown)
        {
            return;
        }

        Vector delta = viewportPoint - _panStartViewportPoint;
        // _isPanning only becomes true once the pointer has moved at least 2 DIPs on either axis
        // from the press point.
        if (!_isPanning && (Math.Abs(delta.X) >= 2.0 || Math.Abs(delta.Y) >= 2.0))
        {
            _isPanning = true;
        }

        // The content moves with the pointer, so the offset decreases by the drag distance. For
        // example, a start offset of 300 and a drag 50 to the right gives 250, floored at 0.
        WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panStartHorizontalOffset - delta.X));
        WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panStartVerticalOffset - delta.Y));
    }

    private void CompletePanInteraction()
    {
        if (!_isPanPointerDown)
        {
            return;
        }

        _isPanPointerDown = false;
        _isPanning = false;

        if (WorkspaceCanvas.IsMouseCaptured)
        {
            WorkspaceCanvas.ReleaseMouseCapture();
        }

        // Only a completed pan saves the view state. CancelPanInteraction leaves it unsaved.
        SaveViewState(Document);
        UpdateToolCursor();
    }

    private void CancelPanInteraction()
    {
        _isPanPointerDown = false;
        _isPanning = false;

        if (WorkspaceCanvas.IsMouseCaptured)
        {
            WorkspaceCanvas.ReleaseMouseCapture();
        }

        UpdateToolCursor();
    }

    private void ObjectCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The preview handler acts only for placement tools. The Select and Hand tools leave
        // clicks to the workspace and item handlers.
        if (_activeTool is not (DesignerTool.Rectangle or DesignerTool.Text or DesignerTool.Barcode or DesignerTool.Image or DesignerTool.Line or DesignerTool.Ellipse))
        {
            return;
        }

        FocusDesigner();
        Point point = e.GetPosition(ObjectCanvas);

        switch (_activeTool)
        {
            case DesignerTool.Rectangle:
                AddRectangleAt(point);
                break;

            case DesignerTool.Text:
                AddTextAt(point);
                break;

            case DesignerTool.Barcode:
                AddBarcodeAt(point);
                break;

            case DesignerTool.Image:
                AddImageAt(point);
                break;

            case DesignerTool.Line:
                AddLineAt(point);
                break;

            case DesignerTool.Ellipse:
                AddEllipseAt(point);
                break;
        }

        // Marking the click handled stops the workspace handlers from treating the same click as a
        // selection click.
        e.Handled = true;
    }

    private void ObjectCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_activeTool is not (DesignerTool.Rectangle or DesignerTool.Text or DesignerTool.Barcode or DesignerTool.Image or DesignerTool.Line or DesignerTool.Ellipse))
        {
            return;
        }

        Point point = e.GetPosition(ObjectCanvas);
        // While a placement tool is active, the preview follows the pointer. HidePlacementPreview
        // removes it when the pointer leaves the canvas.
        UpdatePlacementPreview(point);
    }

    private void ObjectCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        HidePlacementPreview();
    }

    private void WorkspaceCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _mouseIndicatorVisible = false;
        UpdateMouseIndicators();
    }

    private void BeginMarqueeSelection(Point startPoint, ModifierKeys modifiers)
    {
        if (Document == null || _activeTool != DesignerTool.Select)
        {
            return;
        }

        _isMarqueePointerDown = true;
        _isMarqueeDragging = false;
        _marqueeStartPoint = startPoint;
        _marqueeModifiers = modifiers;
        // The selection at press time is kept so that each move can rebuild the selection from it,
        // and so that a cancel can restore it.
        _selectionBeforeMarquee.Clear();
        _selectionBeforeMarquee.AddRange(_selectedObjects);
        HideMarqueeSelectionRectangle();
        WorkspaceCanvas.CaptureMouse();
    }

    private void UpdateMarqueeInteraction(Point currentPoint)
    {
        if (!_isMarqueePointerDown)
        {
            return;
        }

        Vector delta = currentPoint - _marqueeStartPoint;
        if (!_isMarqueeDragging)
        {
            // Movement under 4 DIPs on both axes is treated as a plain click, and no rectangle is
            // shown yet. Once exceeded, dragging stays on even if the pointer comes back near the
            // start.
            if (Math.Abs(delta.X) < MarqueeDragThreshold && Math.Abs(delta.Y) < MarqueeDragThreshold)
            {
                return;
            }

            _isMarqueeDragging = true;
        }

        Rect marqueeBounds = CreateNormalizedRectangle(_marqueeStartPoint, currentPoint);
        ShowMarqueeSelectionRectangle(marqueeBounds);
        // The selection is recomputed on every move, so shrinking the rectangle drops objects it
        // no longer contains.
        ApplyMarqueeSelection(marqueeBounds);
    }

    private void CompleteMarqueeSelection()
    {
        if (!_isMarqueePointerDown)
        {
            return;
        }

        bool dragged = _isMarqueeDragging;
        // The modifiers come from the button press, so pressing or releasing Ctrl during the drag
        // does not change the mode.
        bool additiveSelection = (_marqueeModifiers & ModifierKeys.Control) == ModifierKeys.Control;
        _isMarqueePointerDown = false;
        _isMarqueeDragging = false;
        HideMarqueeSelectionRectangle();

        if (WorkspaceCanvas.IsMouseCaptured)
        {
            WorkspaceCanvas.ReleaseMouseCapture();
        }

        // A plain click on empty space without Ctrl clears the selection. A Ctrl click without a
        // drag leaves the selection as it was.
        if (!dragged && !additiveSelection)
        {
            ClearSelection();
        }
        else
        {
            FocusDesigner();
        }

        _selectionBeforeMarquee.Clear();
    }

    private void CancelMarqueeSelection(bool restorePreviousSelection)
    {
        // Even when no marquee is active, the rectangle is hidden and the saved list is cleared,
        // so callers such as BeginPanInteraction can call this unconditionally.
        if (!_isMarqueePointerDown && !_isMarqueeDragging)
        {
            HideMarqueeSelectionRectangle();
            _selectionBeforeMarquee.Clear();
            return;
        }

        _isMarqueePointerDown = false;
        _isMarqueeDragging = false;
        HideMarqueeSelectionRectangle();

        if (WorkspaceCanvas.IsMouseCaptured)
        {
            WorkspaceCanvas.ReleaseMouseCapture();
        }

        if (restorePreviousSelection)
        {
            ReplaceSelection(_selectionBeforeMarquee);
        }

        _selectionBeforeMarquee.Clear();
    }

    private void ApplyMarqueeSelection(Rect marqueeBounds)
    {
        if (Document == null)
        {
            return;
        }

        // Matches are ordered by ZIndex, so the selection order follows the stacking order rather
        // than the document's list order.
        List<LabelObject> objectsInside = Document.Objects
            .Where(labelObject => IsObjectCompletelyInsideMarquee(labelObject, marqueeBounds))
            .OrderBy(labelObject => labelObject.ZIndex)
            .ToList();

        // Without Ctrl the marquee contents replace the selection. With Ctrl they are appended
        // after the selection saved at press time, and the HashSet skips objects that were already
        // selected.
        if ((_marqueeModifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            ReplaceSelection(objectsInside);
            return;
        }

        List<LabelObject> combinedSelection = new(_selectionBeforeMarquee);
        HashSet<LabelObject> seenObjects = new(combinedSelection);

        foreach (LabelObject labelObject in objectsInside)
        {
            if (seenObjects.Add(labelObject))
            {
                combinedSelection.Add(labelObject);
            }
        }

        ReplaceSelection(combinedSelection);
    }

    private bool IsObjectCompletelyInsideMarquee(LabelObject labelObject, Rect marqueeBounds)
    {
        // Hidden and zero-size objects are never selected by a marquee. A non-positive scale would
        // make every bound meaningless.
        if (!labelObject.IsVisible ||
            labelObject.Width <= 0 ||
            labelObject.Height <= 0 ||
            _effectiveScale <= 0)
        {
            return false;
        }

        // Millimetre coordinates are converted to canvas units by _effectiveScale. For example, X
        // 10 and Width 20 at scale 3 span 30..90, and the object must lie entirely within the
        // marquee to match.
        double left = labelObject.X * _effectiveScale;
        double top = labelObject.Y * _effectiveScale;
        double right = left + (labelObject.Width * _effectiveScale);
        double bottom = top + (labelObject.Height * _effectiveScale);

        return left >= marqueeBounds.Left &&
               top >= marqueeBounds.Top &&
               right <= marqueeBounds.Right &&
               bottom <= marqueeBounds.Bottom;
    }

    private void ShowMarqueeSelectionRectangle(Rect bounds)
    {
        MarqueeSelectionRectangle.Width = bounds.Width;
        MarqueeSelectionRectangle.Height = bounds.Height;
        Canvas.SetLeft(MarqueeSelectionRectangle, bounds.Left);
        Canvas.SetTop(MarqueeSelectionRectangle, bounds.Top);
        MarqueeSelectionRectangle.Visibility = Visibility.Visible;
    }

    private void HideMarqueeSelectionRectangle()
    {
        MarqueeSelectionRectangle.Visibility = Visibility.Collapsed;
    }

    private Point ClampPointToObjectCanvas(Point point)
    {
        // Math.Max(0, ...) keeps the clamp bounds valid before layout, when ActualWidth and
        // ActualHeight may still be 0.
        return new Point(
            Math.Clamp(point.X, 0, Math.Max(0, ObjectCanvas.ActualWidth)),
            Math.Clamp(point.Y, 0, Math.Max(0, ObjectCanvas.ActualHeight)));
    }

    /// <summary>
    /// Builds a rectangle from two corners given in any order. For example, a drag from (50,80)
    /// back to (20,30) gives left 20, top 30, width 30 and height 50.
    /// </summary>
    private static Rect CreateNormalizedRectangle(Point firstPoint, Point secondPoint)
    {
        double left = Math.Min(firstPoint.X, secondPoint.X);
        double top = Math.Min(firstPoint.Y, secondPoint.Y);
        double right = Math.Max(firstPoint.X, secondPoint.X);
        double bottom = Math.Max(firstPoint.Y, secondPoint.Y);
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    private void DesignSurfaceControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // During inline editing, or while the zoom combo box has focus, every key is left to the
        // TextBox, including Space, Delete and arrows.
        if (_isInlineTextEditing || ZoomComboBox.IsKeyboardFocusWithin)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            // Space only sets the pan flag and cursor here. The pan itself begins on the next
            // mouse press, through ShouldUsePanMode.
            _isSpacePanMode = true;
            UpdateToolCursor();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F2 &&
            _activeTool == DesignerTool.Select &&
            PrimaryObject is TextObject editableTextObject)
        {
            StartInlineTextEditing(editableTextObject);
            e.Handled = true;
            return;
        }

        if (_activeTool == DesignerTool.Select &&
            e.Key == Key.A &&
            (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SelectAllObjects();
            e.Handled = true;
            return;
        }

        // Escape handling is ordered: an active pan is cancelled first, then a marquee, then a
        // placement tool, and only then the selection is cleared.
        if (e.Key == Key.Escape && _isPanPointerDown)
        {
            CancelPanInteraction();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _isMarqueePointerDown)
        {
            CancelMarqueeSelection(restorePreviousSelection: true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _activeTool != DesignerTool.Select)
        {
            CancelActiveTool();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && _activeTool == DesignerTool.Select && _selectedObjects.Count > 0)
        {
            ClearSelection();
            e.Handled = true;
            return;
        }

        // Delete and the arrow keys act only under the Select tool with at least one selected
        // object.
        if (_activeTool != DesignerTool.Select || _selectedObjects.Count == 0)
        {
            return;
        }

        if (e.Key == Key.Delete)
        {
            DeleteSelectedObjects();
            e.Handled = true;
            return;
        }

        // Holding Shift nudges by 1.0. Otherwise the step is 0.1. Keys other than
        // the four arrows return unhandled.
        double step = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 1.0 : 0.1;
        double deltaX = 0;
        double deltaY = 0;
        switch (e.Key)
        {
            case Key.Left:
                deltaX = -step;
                break;
            case Key.Right:
                deltaX = step;
                break;
            case Key.Up:
                deltaY = -step;
                break;
            case Key.Down:
                deltaY = step;
                break;
            default:
                return;
        }

        MoveSelectedObjectsBy(deltaX, deltaY);
        e.Handled = true;
    }

    private void DesignSurfaceControl_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Space)
        {
            return;
        }

        _isSpacePanMode = false;
        // If a Space-held pan is still dragging, the cursor is left for CompletePanInteraction to
        // reset when the button comes up.
        if (!_isPanPointerDown)
        {
            UpdateToolCursor();
        }

        e.Handled = true;
    }

    private void AddRectangleAt(Point position)
    {
        if (Document == null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        var (defaultWidth, defaultHeight) = GetDefaultRectangleSize();
        double width = defaultWidth;
        double height = defaultHeight;

        // The click position is converted from canvas units to millimetres, and the object is
        // centred on it, then clamped inside the template. For example, a click at (100,50) at
        // scale 4 is (25, 12.5) mm, so a 20 by 10 object gets X 15 and Y 7.5.
        double xMillimeters = position.X / _effectiveScale;
        double yMillimeters = position.Y / _effectiveScale;
        double maxX = Math.Max(0, Document.Layout.TemplateWidth - width);
        double maxY = Math.Max(0, Document.Layout.TemplateHeight - height);

        // The history snapshot is taken before the object is added, so undo returns to the
        // document as it was without it.
        var historySnapshot = CaptureHistorySnapshot();
        var rectangle = new RectangleObject
        {
            Name = CreateUniqueObjectName(Document, "Rectangle"),
            X = Math.Clamp(xMillimeters - (width / 2), 0, maxX),
            Y = Math.Clamp(yMillimeters - (height / 2), 0, maxY),
            Width = width,
            Height = height,
            ZIndex = GetNextZIndex(Document),
            FillColor = "#00FFFFFF",
            StrokeColor = "#FF000000",
            StrokeThickness = 0.3,
            CornerRadius = 0
        };

        Document.Objects.Add(rectangle);
        SelectOnlyObject(rectangle);
        // After placing one object, the designer switches back to the Select tool, so each use of
        // the tool places a single object.
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(historySnapshot, $"{rectangle.Name} added.");
    }

    private void AddTextAt(Point position)
    {
        if (Document == null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        var (defaultWidth, defaultHeight) = GetDefaultTextSize();
        double width = defaultWidth;
        double height = defaultHeight;

        // Same centring and clamping as AddRectangleAt, using the default text size.
        double xMillimeters = position.X / _effectiveScale;
        double yMillimeters = position.Y / _effectiveScale;
        double maxX = Math.Max(0, Document.Layout.TemplateWidth - width);
        double maxY = Math.Max(0, Document.Layout.TemplateHeight - height);

        var historySnapshot = CaptureHistorySnapshot();
        var textObject = new TextObject
        {
            Name = CreateUniqueObjectName(Document, "Text"),
            X = Math.Clamp(xMillimeters - (width / 2), 0, maxX),
            Y = Math.Clamp(yMillimeters - (height / 2), 0, maxY),
            Width = width,
            Height = height,
            ZIndex = GetNextZIndex(Document),
            Text = "Text",
            FontFamilyName = "Segoe UI",
            FontSize = DefaultTextFontSizePoints,
            IsBold = false,
            IsItalic = false,
            IsUnderline = false,
            HorizontalAlignment = TextHorizontalAlignment.Left,
            VerticalAlignment = TextVerticalAlignment.Top,
            Wrapping = TextWrappingMode.Wrap,
            TextColor = "#FF000000",
            FitMode = TextFitMode.Fixed,
            MinimumFontSize = DefaultMinimumTextFitFontSize
        };

        // The new text uses FitMode None, so ApplyGrowHeightToFit leaves it alone until the fit
        // mode is changed.
        Document.Objects.Add(textObject);
        SelectOnlyObject(textObject);
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(historySnapshot, $"{textObject.Name} added.");
    }
}
