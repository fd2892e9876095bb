/*
 * Wraps one label object's visual with a selection outline and eight resize thumbs, and turns
 * mouse input into events for a host to act on; the control never moves or resizes anything
 * itself. A left press first requests selection, then either requests text editing on a double
 * click or, for a selected and unlocked item, starts a move that reports the offset from the press
 * point until release or lost capture. Thumb drags report a running total for the handle named by
 * the thumb's Tag. Every change to selection, content or handle state goes through
 * UpdateSelectionVisual, which picks the outline, its stroke and the visible thumbs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignItemControl : UserControl
{
    private bool _isSelected;
    private bool _isPrimarySelection;
    /// <summary>
    /// True from a move's start until the button is released, a move arrives with the button up, or
    /// capture is lost; it keeps MoveCompleted from firing twice.
    /// </summary>
    private bool _isMoveInteractionActive;
    private bool _isResizeInteractionActive;
    private Point _moveStartPoint;
    /// <summary>
    /// Sum of every DragDelta change since the current DragStarted, so ResizeDelta always carries
    /// the total offset, not the last step.
    /// </summary>
    private Vector _resizeTotalDelta;
    private ResizeHandle _activeResizeHandle;
    /// <summary>
    /// Starts true; handles also need selection, primary selection and an unlocked model to appear.
    /// </summary>
    private bool _showResizeHandles = true;

    public DesignItemControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null disables moving and resizing and hides the handles.
    /// </summary>
    public LabelObject? Model { get; set; }

    public bool HasObjectVisual => ObjectPresenter.Content is not null;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Equal values return early so the visuals are not recomputed needlessly.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            UpdateSelectionVisual();
        }
    }

    public bool IsPrimarySelection
    {
        get => _isPrimarySelection;
        set
        {
            if (_isPrimarySelection == value)
            {
                return;
            }

            _isPrimarySelection = value;
            UpdateSelectionVisual();
        }
    }

    public bool ShowResizeHandles
    {
        get => _showResizeHandles;
        set
        {
            if (_showResizeHandles == value)
            {
                return;
            }

            _showResizeHandles = value;
            UpdateSelectionVisual();
        }
    }

    public event Action<DesignItemControl, ModifierKeys>? SelectionRequested;
    public event Action<DesignItemControl>? EditRequested;
    public event Action<DesignItemControl>? MoveStarted;
    public event Action<DesignItemControl, Vector>? MoveDelta;
    public event Action<DesignItemControl>? MoveCompleted;
    public event Action<DesignItemControl, ResizeHandle>? ResizeStarted;
    public event Action<DesignItemControl, ResizeHandle, Vector>? ResizeDelta;
    public event Action<DesignItemControl, ResizeHandle>? ResizeCompleted;

    public void SetObjectVisual(FrameworkElement visual)
    {
        ObjectPresenter.Content = visual;
        // New content can change whether a path outline or rectangle corner radii are used, so the
        // visuals are recomputed.
        UpdateSelectionVisual();
    }

    /// <summary>
    /// Lets the host reapply outline and handles after changing Model state such as IsLocked or a
    /// line's Rotation, which this control does not watch.
    /// </summary>
    public void RefreshSelectionVisual()
    {
        UpdateSelectionVisual();
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);

        // Presses on a resize thumb, including its inner Border, are left to the thumb's drag
        // handling, which requests selection in DragStarted.
        if (e.OriginalSource is DependencyObject source &&
            FindVisualAncestorOrSelf<Thumb>(source) is not null)
        {
            return;
        }

        // Selection is requested before the double-click and move checks, so those checks read
        // IsSelected after the host has had a chance to change it.
        SelectionRequested?.Invoke(this, Keyboard.Modifiers);

        if (e.ClickCount >= 2 && Model is TextObject)
        {
            EditRequested?.Invoke(this);
            e.Handled = true;
            return;
        }

        // The press is still marked handled here, so it does not reach elements underneath even
        // when no move starts.
        if (!IsSelected || Model is null || Model.IsLocked)
        {
            e.Handled = true;
            return;
        }

        // Measuring against the parent keeps the press point fixed while the host moves the item;
        // measuring against the item itself would shift as it moves.
        _moveStartPoint = e.GetPosition(Parent as IInputElement ?? this);
        _isMoveInteractionActive = true;
        MoveStarted?.Invoke(this);
        // Capture keeps moves and the release arriving here even when a fast drag leaves the
        // item's bounds.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);

        if (!_isMoveInteractionActive)
        {
            return;
        }

        // A release this control never saw ends the move on the next mouse move instead.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishMoveInteraction();
            return;
        }

        var currentPoint = e.GetPosition(Parent as IInputElement ?? this);
        // The delta is always from the original press point: a press at (10,10), then moves to
        // (15,12) and (20,20), reports (5,2) and then (10,10).
        var delta = currentPoint - _moveStartPoint;
        MoveDelta?.Invoke(this, delta);
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);

        if (!_isMoveInteractionActive)
        {
            return;
        }

        FinishMoveInteraction();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);

        if (!_isMoveInteractionActive)
        {
            return;
        }

        // Capture taken by something else ends the move without a button-up.
        _isMoveInteractionActive = false;
        MoveCompleted?.Invoke(this);
    }

    private void FinishMoveInteraction()
    {
        if (!_isMoveInteractionActive)
        {
            return;
        }

        // The flag is cleared before releasing capture because ReleaseMouseCapture raises
        // LostMouseCapture; OnLostMouseCapture then sees no active move and does not raise
        // MoveCompleted again.
        _isMoveInteractionActive = false;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        MoveCompleted?.Invoke(this);
    }

    private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        // Grabbing a handle requests selection just as a press on the body does.
        SelectionRequested?.Invoke(this, Keyboard.Modifiers);

        // A Tag that is not a ResizeHandle name, an unselected item or disabled handles cancel the
        // gesture; later delta and completed events are then ignored through the flag.
        if (sender is not Thumb thumb ||
            !TryGetResizeHandle(thumb, out var handle) ||
            !IsSelected ||
            !ShowResizeHandles)
        {
            _isResizeInteractionActive = false;
            e.Handled = true;
            return;
        }

        _activeResizeHandle = handle;
        _resizeTotalDelta = default;
        // A locked or missing model marks the drag handled but raises no resize events at all.
        _isResizeInteractionActive = Model is not null && !Model.IsLocked;
        if (_isResizeInteractionActive)
        {
            ResizeStarted?.Invoke(this, handle);
        }
        e.Handled = true;
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (!_isResizeInteractionActive)
        {
            e.Handled = true;
            return;
        }

        // Deltas of (3,0) then (2,1) report totals (3,0) and then (5,1).
        _resizeTotalDelta += new Vector(e.HorizontalChange, e.VerticalChange);
        ResizeDelta?.Invoke(this, _activeResizeHandle, _resizeTotalDelta);
        e.Handled = true;
    }

    private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (!_isResizeInteractionActive)
        {
            e.Handled = true;
            return;
        }

        var handle = _activeResizeHandle;
        _isResizeInteractionActive = false;
        // Completion is raised only for drags that raised ResizeStarted, so starts and completions
        // always pair up.
        ResizeCompleted?.Invoke(this, handle);
        e.Handled = true;
    }

    private void UpdateSelectionVisual()
    {
        var isSelected = IsSelected;
        // Only a rectangle model drawn as a Path with geometry gets an outline tracing that
        // geometry; every other case uses the rectangle outline.
        var usePathSelection = Model is RectangleObject &&
                               ObjectPresenter.Content is Path { Data: not null };

        if (usePathSelection &&
            ObjectPresenter.Content is Path selectionPath)
        {
            SelectionPath.Data = selectionPath.Data;
        }
        else
        {
            SelectionPath.Data = null;
        }

        // A rectangle drawn as a Rectangle lends its corner radii so the outline follows rounded
        // corners; all other outlines are square.
        if (!usePathSelection &&
            Model is RectangleObject &&
            ObjectPresenter.Content is Rectangle selectionRectangle)
        {
            SelectionRectangle.RadiusX = selectionRectangle.RadiusX;
            SelectionRectangle.RadiusY = selectionRectangle.RadiusY;
        }
        else
        {
            SelectionRectangle.RadiusX = 0;
            SelectionRectangle.RadiusY = 0;
        }

        var isLocked = Model?.IsLocked == true;
        // A secondary selection shows only its outline, never handles.
        var showResizeHandles = isSelected &&
                                IsPrimarySelection &&
                                ShowResizeHandles &&
                                Model is not null &&
                                !isLocked;

        SelectionRectangle.Visibility = isSelected && !usePathSelection ? Visibility.Visible : Visibility.Collapsed;
        SelectionPath.Visibility = isSelected && usePathSelection ? Visibility.Visible : Visibility.Collapsed;

        var selectionShape = usePathSelection ? (Shape)SelectionPath : SelectionRectangle;

        // Locked takes precedence over primary: a locked item always gets the dashed orange
        // stroke, thicker when primary.
        if (isLocked)
        {
            selectionShape.Stroke = Brushes.DarkOrange;
            selectionShape.StrokeThickness = IsPrimarySelection ? 1.5 : 1;
            selectionShape.StrokeDashArray = new DoubleCollection { 4, 2 };
        }
        else if (IsPrimarySelection)
        {
            selectionShape.Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            selectionShape.StrokeThickness = 1.5;
            selectionShape.StrokeDashArray = null;
        }
        else
        {
            // Secondary selections get a thinner, dashed stroke in a different blue.
            selectionShape.Stroke = new SolidColorBrush(Color.FromRgb(0x42, 0x99, 0xE1));
            selectionShape.StrokeThickness = 1;
            selectionShape.StrokeDashArray = new DoubleCollection { 3, 2 };
        }

        var handleVisibility = showResizeHandles
            ? Visibility.Visible
            : Visibility.Collapsed;

        TopLeftThumb.Visibility = handleVisibility;
        TopThumb.Visibility = handleVisibility;
        TopRightThumb.Visibility = handleVisibility;
        RightThumb.Visibility = handleVisibility;
        BottomRightThumb.Visibility = handleVisibility;
        BottomThumb.Visibility = handleVisibility;
        BottomLeftThumb.Visibility = handleVisibility;
        LeftThumb.Visibility = handleVisibility;

        // Lines keep only the two thumbs along their length: a rotation snapping to 90 or 270
        // shows Top and Bottom, any other shows Left and Right.
        if (showResizeHandles &&
            Model is LineObject line)
        {
            TopLeftThumb.Visibility = Visibility.Collapsed;
            TopRightThumb.Visibility = Visibility.Collapsed;
            BottomRightThumb.Visibility = Visibility.Collapsed;
            BottomLeftThumb.Visibility = Visibility.Collapsed;

            // A rotation of -85 becomes 275, snaps to 270, and counts as vertical.
            var normalizedAngle = NormalizeRightAngle(line.Rotation);
            var isVertical = normalizedAngle == 90 || normalizedAngle == 270;

            TopThumb.Visibility = isVertical ? Visibility.Visible : Visibility.Collapsed;
            BottomThumb.Visibility = isVertical ? Visibility.Visible : Visibility.Collapsed;
            LeftThumb.Visibility = isVertical ? Visibility.Collapsed : Visibility.Visible;
            RightThumb.Visibility = isVertical ? Visibility.Collapsed : Visibility.Visible;
        }

        // The move cursor appears only on a selected, unlocked item.
        Cursor = isLocked ? Cursors.Arrow : isSelected ? Cursors.SizeAll : Cursors.Arrow;
    }

    /// <summary>
    /// Maps any angle into the range 0 to 360 and rounds it to the nearest multiple of 90, so the
    /// result is 0, 90, 180 or 270.
    /// </summary>
    private static double NormalizeRightAngle(double angle)
    {
        var normalized = angle % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        // Math.Round sends halves to the even multiple, so 45 snaps to 0 and 135 to 180.
        var snapped = Math.Round(normalized / 90d) * 90d;
        // An angle such as 350 rounds to 360, which wraps to 0.
        return snapped >= 360 ? snapped - 360 : snapped;
    }

    private static bool TryGetResizeHandle(Thumb thumb, out ResizeHandle handle)
    {
        // The Tag strings, such as TopLeft, are parsed ignoring case; a null Tag makes the parse
        // fail.
        return Enum.TryParse(thumb.Tag?.ToString(), ignoreCase: true, out handle);
    }

    /// <summary>
    /// Walks up from the hit element through its visual parents, so an element inside a thumb's
    /// template still finds the thumb.
    /// </summary>
    private static T? FindVisualAncestorOrSelf<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T matching)
            {
                return matching;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
