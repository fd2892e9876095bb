/*
 * Handles the view side of the design canvas: it turns mouse positions into template millimetres,
 * picks ruler spacing, zooms in preset steps and draws the template shape. A zoom change stores a
 * pending anchor, pending scroll offsets or a centring flag and then calls RebuildWorkspace, which
 * uses them to position the view. An anchor records a template point in millimetres plus its
 * viewport position, so RestoreViewportAnchor can bring that point back under the same spot at the
 * new scale. Each document's zoom and scroll offsets are saved by SaveViewState and loaded back by
 * PrepareViewState before a rebuild.
 */
using TalviRen.Core.Configuration;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl
{
    /// <summary>
    /// OnDocumentChanged runs whenever the bound document changes; the default is null, which every
    /// method here treats as "nothing to show".
    /// </summary>
    public static readonly DependencyProperty DocumentProperty =
        DependencyProperty.Register(
            nameof(Document),
            typeof(LabelDocument),
            typeof(DesignSurfaceControl),
            new PropertyMetadata(null, OnDocumentChanged));

    /// <summary>
    /// Must stay ascending, because GetAdjacentZoomFactor takes the first larger entry when zooming
    /// in; the last entry matches the 8.0 ceiling used in every clamp below.
    /// </summary>
    private static readonly double[] ZoomPresetFactors =
    [
        0.10d,
        0.25d,
        0.50d,
        0.75d,
        1.00d,
        1.25d,
        1.50d,
        2.00d,
        3.00d,
        4.00d,
        6.00d,
        8.00d
    ];

    /// <summary>
    /// With no document, hidden indicators or no scale, both ruler lines collapse and the readout
    /// shows dashes instead of coordinates.
    /// </summary>
    private void UpdateMouseIndicators()
    {
        if (!_mouseIndicatorVisible || Document is null || _effectiveScale <= 0d)
        {
            if (_horizontalMouseIndicator is not null)
                _horizontalMouseIndicator.Visibility = Visibility.Collapsed;
            if (_verticalMouseIndicator is not null)
                _verticalMouseIndicator.Visibility = Visibility.Collapsed;
            MousePositionTextBlock.Text = "X: —   Y: —";
            return;
        }

        // The mouse is re-read only while it is over the canvas or captured; otherwise the last
        // stored position is reused, so scrolling still moves the indicators relative to it.
        if (WorkspaceCanvas.IsMouseOver || WorkspaceCanvas.IsMouseCaptured)
            _mouseWorkspacePosition = Mouse.GetPosition(WorkspaceCanvas);

        // Removing the scroll offsets turns workspace pixels into viewport pixels, which line up
        // with the ruler canvases; for example, workspace X 500 with HorizontalOffset 320 gives
        // ruler X 180.
        var viewportX = _mouseWorkspacePosition.X - WorkspaceScrollViewer.HorizontalOffset;
        var viewportY = _mouseWorkspacePosition.Y - WorkspaceScrollViewer.VerticalOffset;

        if (_horizontalMouseIndicator is not null)
        {
            var visible = viewportX >= 0d && viewportX <= HorizontalRulerCanvas.ActualWidth;
            _horizontalMouseIndicator.X1 = SnapToDevicePixel(viewportX);
            _horizontalMouseIndicator.X2 = SnapToDevicePixel(viewportX);
            _horizontalMouseIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_verticalMouseIndicator is not null)
        {
            var visible = viewportY >= 0d && viewportY <= VerticalRulerCanvas.ActualHeight;
            _verticalMouseIndicator.Y1 = SnapToDevicePixel(viewportY);
            _verticalMouseIndicator.Y2 = SnapToDevicePixel(viewportY);
            _verticalMouseIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        // Workspace pixels become template millimetres: with _templateLeft 40 and scale 15.118
        // px/mm, mouse X 191.18 gives (191.18 - 40) / 15.118 = 10 mm.
        var templateX = (_mouseWorkspacePosition.X - _templateLeft) / _effectiveScale;
        var templateY = (_mouseWorkspacePosition.Y - _templateTop) / _effectiveScale;
        // The bounds are inclusive, so the exact template edges still show a coordinate.
        var inside = templateX >= 0d && templateY >= 0d
                     && templateX <= Document.Layout.TemplateWidth
                     && templateY <= Document.Layout.TemplateHeight;

        MousePositionTextBlock.Text = inside
            ? $"X: {templateX:0.###} mm   " +
              $"Y: {templateY:0.###} mm"
            : "X: —   Y: —";
    }

    /// <summary>
    /// Returns the smallest interval that spans at least 90 screen pixels; at 3.78 px/mm, 10 gives
    /// 37.8 px and 20 gives 75.6 px, while 25 gives 94.5 px, so 25 mm wins. If none reaches 90 px,
    /// 1000 is returned anyway.
    /// </summary>
    private double SelectMajorInterval()
    {
        var candidates = new[] { 1d, 2d, 5d, 10d, 20d, 25d, 50d, 100d, 200d, 500d, 1000d };

        foreach (var candidate in candidates)
        {
            if (candidate * _effectiveScale >= 90d)
            {
                return candidate;
            }
        }

        return candidates[^1];
    }

    private static TextBlock CreateRulerLabel(double value)
    {
        // Near-zero values are forced to 0 so rounding leftovers such as -0.00001 don't print as
        // "-0".
        var displayedValue = Math.Abs(value) < 0.0001d ? 0d : value;

        return new TextBlock
        {
            Text = displayedValue.ToString("0.##", CultureInfo.CurrentCulture),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10d,
            Foreground = Brushes.DimGray,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Uses a tolerance instead of exact remainder, because values like 7.5 / 2.5 may give
    /// 3.0000000001 in floating point; a zero or negative interval always yields false.
    /// </summary>
    private static bool IsMultipleOf(double value, double interval)
    {
        if (interval <= 0d)
        {
            return false;
        }

        var quotient = value / interval;
        return Math.Abs(quotient - Math.Round(quotient)) < 0.0001d;
    }

    /// <summary>
    /// Rounding and then adding half a pixel centres a 1 px line on a pixel so it draws sharp; for
    /// example, 180.3 becomes 180.5.
    /// </summary>
    private static double SnapToDevicePixel(double value) => Math.Round(value) + 0.5d;

    /// <summary>
    /// Returns true only when a rebuild was started; the requested factor is clamped to the range
    /// MinimumZoomFactor to 8.
    /// </summary>
    private bool ApplyZoomFactor(double zoomFactor, ViewportAnchor? anchor, bool centerTemplate = true)
    {
        if (Document is null)
        {
            return false;
        }

        var normalizedZoomFactor = Math.Clamp(zoomFactor, MinimumZoomFactor, MaximumZoomFactor);
        // When nothing would change, the zoom controls are still refreshed, which rewrites the
        // combo box text to the current percentage.
        if (AreEqual(_zoomFactor, normalizedZoomFactor) && !centerTemplate && anchor is null)
        {
            UpdateZoomControls();
            return false;
        }

        _zoomFactor = normalizedZoomFactor;
        // Centring overrides any anchor, and saved scroll offsets are dropped so they can't
        // override the position chosen for the new zoom.
        _pendingViewportAnchor = centerTemplate ? null : anchor;
        _pendingScrollOffsets = null;
        _centerWorkspaceAfterRebuild = centerTemplate;
        RebuildWorkspace();
        return true;
    }

    /// <summary>
    /// The 0.0001 tolerance skips the current preset itself; off-preset at 1.10, zooming in gives
    /// 1.25 and zooming out gives 1.00. FirstOrDefault yields 0 when no preset is larger, which is
    /// mapped to 8; with no smaller preset, zooming out falls back to MinimumZoomFactor.
    /// </summary>
    private double GetAdjacentZoomFactor(bool zoomIn)
    {
        if (zoomIn)
        {
            var next = ZoomPresetFactors.FirstOrDefault(factor => factor > _zoomFactor + 0.0001d);
            return next > 0d ? next : 8d;
        }

        return ZoomPresetFactors
            .Where(factor => factor < _zoomFactor - 0.0001d)
            .DefaultIfEmpty(MinimumZoomFactor)
            .Max();
    }

    private ViewportAnchor? CaptureViewportCenterAnchor()
    {
        var (viewportWidth, viewportHeight) = GetViewportSize();
        return CaptureViewportAnchor(new Point(viewportWidth / 2d, viewportHeight / 2d));
    }

    /// <summary>
    /// The point is first clamped into the viewport, then converted to template millimetres, which
    /// stay valid across a zoom change while pixels don't; returns null without a document or
    /// scale.
    /// </summary>
    private ViewportAnchor? CaptureViewportAnchor(Point viewportPoint)
    {
        if (Document is null || _effectiveScale <= 0d)
        {
            return null;
        }

        var (viewportWidth, viewportHeight) = GetViewportSize();
        var clampedViewportPoint = new Point(
            Math.Clamp(viewportPoint.X, 0d, viewportWidth),
            Math.Clamp(viewportPoint.Y, 0d, viewportHeight));

        var workspaceX = WorkspaceScrollViewer.HorizontalOffset + clampedViewportPoint.X;
        var workspaceY = WorkspaceScrollViewer.VerticalOffset + clampedViewportPoint.Y;

        return new ViewportAnchor(
            (workspaceX - _templateLeft) / _effectiveScale,
            (workspaceY - _templateTop) / _effectiveScale,
            clampedViewportPoint.X,
            clampedViewportPoint.Y);
    }

    /// <summary>
    /// Inverse of CaptureViewportAnchor at the new scale: with an anchor at 20 mm shown at viewport
    /// X 300, a new scale of 30 and _templateLeft 50, the target is 650 and the offset becomes 350.
    /// Offsets are floored at 0.
    /// </summary>
    private void RestoreViewportAnchor(ViewportAnchor anchor)
    {
        if (_effectiveScale <= 0d)
        {
            return;
        }

        var targetWorkspaceX = _templateLeft + (anchor.TemplateXMillimeters * _effectiveScale);
        var targetWorkspaceY = _templateTop + (anchor.TemplateYMillimeters * _effectiveScale);

        WorkspaceScrollViewer.ScrollToHorizontalOffset(Math.Max(0d, targetWorkspaceX - anchor.ViewportX));
        WorkspaceScrollViewer.ScrollToVerticalOffset(Math.Max(0d, targetWorkspaceY - anchor.ViewportY));
    }

    private readonly record struct ViewportAnchor(
        double TemplateXMillimeters,
        double TemplateYMillimeters,
        double ViewportX,
        double ViewportY);

    /// <summary>
    /// Computed only while _baseScale is not yet positive, so it stays fixed until something resets
    /// it.
    /// </summary>
    private void EnsureBaseScale()
    {
        if (Document is null || _baseScale > 0)
        {
            return;
        }

        _baseScale = CalculateBaseScale(
            Document.Layout.TemplateWidth,
            Document.Layout.TemplateHeight);
    }


    /// <summary>
    /// Before layout the ScrollViewer reports a zero viewport, so the control's own size is used,
    /// minus the vertical ruler width and fixed 25 and 30 heights, and never below 1.
    /// </summary>
    private (double Width, double Height) GetViewportSize()
    {
        var viewportWidth = WorkspaceScrollViewer.ViewportWidth;
        var viewportHeight = WorkspaceScrollViewer.ViewportHeight;

        if (viewportWidth <= 0)
        {
            viewportWidth = Math.Max(1, ActualWidth - VerticalRulerWidth);
        }

        if (viewportHeight <= 0)
        {
            viewportHeight = Math.Max(1, ActualHeight - 25 - 30);
        }

        return (viewportWidth, viewportHeight);
    }

    /// <summary>
    /// _isUpdatingZoomControls is raised for the duration of these writes and lowered in finally,
    /// even if one of them throws.
    /// </summary>
    private void UpdateZoomControls()
    {
        if (!IsInitialized)
        {
            return;
        }

        _isUpdatingZoomControls = true;
        try
        {
            // Clearing the selection lets the text show the exact percentage even when the zoom
            // sits between presets.
            ZoomComboBox.SelectedIndex = -1;
            ZoomComboBox.Text = $"{ZoomPercentage:0.#}%";
            ZoomComboBox.IsEnabled = Document is not null;
            // Each button is disabled within 0.0001 of its limit, so repeated steps can't stall
            // just short of the bound.
            ZoomOutButton.IsEnabled = Document is not null && _zoomFactor > MinimumZoomFactor + 0.0001d;
            ZoomInButton.IsEnabled = Document is not null && _zoomFactor < MaximumZoomFactor - 0.0001d;
        }
        finally
        {
            _isUpdatingZoomControls = false;
        }
    }

    /// <summary>
    /// Returns the stored state, or creates one with zoom 1 and no offsets the first time a
    /// document is seen.
    /// </summary>
    private DocumentViewState GetViewState(LabelDocument document) =>
        _documentViewStates.GetValue(document, static _ => new DocumentViewState());

    private void SaveViewState(LabelDocument? document)
    {
        if (document is null)
        {
            return;
        }

        var state = GetViewState(document);
        state.ZoomFactor = Math.Clamp(_zoomFactor, MinimumZoomFactor, MaximumZoomFactor);
        state.HorizontalOffset = WorkspaceScrollViewer.HorizontalOffset;
        state.VerticalOffset = WorkspaceScrollViewer.VerticalOffset;
        // Offsets count only if the viewport was laid out, so values from an unmeasured viewer are
        // never restored later.
        state.HasOffsets = WorkspaceScrollViewer.ViewportWidth > 0 && WorkspaceScrollViewer.ViewportHeight > 0;
    }

    /// <summary>
    /// Saved offsets are restored as pending scroll offsets; without them, the rebuild centres the
    /// template. No document resets the zoom to 1.
    /// </summary>
    private void PrepareViewState(LabelDocument? document)
    {
        _pendingViewportAnchor = null;
        _pendingScrollOffsets = null;

        if (document is null)
        {
            _zoomFactor = 1.0d;
            _centerWorkspaceAfterRebuild = false;
            UpdateZoomControls();
            return;
        }

        var state = GetViewState(document);
        _zoomFactor = Math.Clamp(state.ZoomFactor, MinimumZoomFactor, MaximumZoomFactor);

        if (state.HasOffsets)
        {
            _pendingScrollOffsets = new Point(state.HorizontalOffset, state.VerticalOffset);
            _centerWorkspaceAfterRebuild = false;
        }
        else
        {
            _centerWorkspaceAfterRebuild = true;
        }

        UpdateZoomControls();
    }

    /// <summary>
    /// Result is in pixels per millimetre; the preferred value 96 / 25.4 * 4 ≈ 15.12 is four times
    /// real size at 96 DPI. It is capped so the template fits within MaximumTemplateWidth and
    /// MaximumTemplateHeight (500 px), so a 100 mm tall template gets at most 5 px/mm. It is raised to the minimum size
    /// only when that doesn't break the cap, and never drops below 0.01.
    /// </summary>
    private static double CalculateBaseScale(
        double widthMillimeters,
        double heightMillimeters)
    {
        const double preferredScale = DipsPerInch / MillimetersPerInch * 4d;

        var maximumScale = Math.Min(
            MaximumTemplateWidth / widthMillimeters,
            MaximumTemplateHeight / heightMillimeters);

        var scale = Math.Min(preferredScale, maximumScale);

        var minimumScale = Math.Max(
            MinimumTemplateSize / widthMillimeters,
            MinimumTemplateSize / heightMillimeters);

        if (minimumScale <= maximumScale)
        {
            scale = Math.Max(scale, minimumScale);
        }

        return Math.Max(scale, 0.01d);
    }

    /// <summary>
    /// The Grid stacks its children centred: a white base shape with a grey edge, then the optional
    /// outline, then the hole on top.
    /// </summary>
    private static FrameworkElement CreateTemplateVisual(
        LabelShapeSettings shapeSettings,
        double width,
        double height,
        double scale)
    {
        var grid = new Grid
        {
            Width = width,
            Height = height
        };

        var shape = CreateShape(shapeSettings, width, height, scale);
        shape.Fill = Brushes.White;
        shape.Stroke = new SolidColorBrush(Color.FromRgb(105, 105, 105));
        shape.StrokeThickness = 1;
        grid.Children.Add(shape);

        if (shapeSettings.PrintOutline)
        {
            var outline = CreateShape(shapeSettings, width, height, scale);
            outline.Fill = Brushes.Transparent;
            outline.Stroke = Brushes.Black;
            // Outline thickness is given in millimetres and scaled, but kept at least 0.5 px so it
            // stays visible when zoomed out.
            outline.StrokeThickness = Math.Max(0.5d, shapeSettings.OutlineThickness * scale);

            if (shapeSettings.OutlineStyle == OutlineLineStyle.Dash)
            {
                outline.StrokeDashArray = [5, 3];
            }

            grid.Children.Add(outline);
        }

        // Only circles get a hole; its diameter is scaled from millimetres, kept at least 1 px,
        // and centred by the Grid's alignment.
        if (shapeSettings.Shape == LabelShapeKind.Ellipse && shapeSettings.HasHole)
        {
            var holeDiameter = Math.Max(1, shapeSettings.HoleDiameter * scale);

            var hole = new Ellipse
            {
                Width = holeDiameter,
                Height = holeDiameter,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            grid.Children.Add(hole);
        }

        return grid;
    }

    /// <summary>
    /// Builds a new Shape on every call, because a WPF element can have only one parent and
    /// CreateTemplateVisual needs separate base and outline copies. The corner radius is scaled
    /// from millimetres with negatives clamped to 0, and an unknown shape kind throws.
    /// </summary>
    private static Shape CreateShape(
            LabelShapeSettings shapeSettings,
            double width,
            double height,
            double scale)
    {
        switch (shapeSettings.Shape)
        {
            case LabelShapeKind.Rectangle:
                return new Rectangle
                {
                    Width = width,
                    Height = height
                };
            case LabelShapeKind.RoundedRectangle:
                var cornerRadius = Math.Max(0d, shapeSettings.CornerRadius * scale);
                return new Rectangle
                {
                    Width = width,
                    Height = height,
                    RadiusX = cornerRadius,
                    RadiusY = cornerRadius
                };
            case LabelShapeKind.Ellipse:
                return new Ellipse
                {
                    Width = width,
                    Height = height
                };
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(shapeSettings.Shape),
                    shapeSettings.Shape,
                    null);
        }
    }

    /// <summary>
    /// Uses the same 0.0001 tolerance as the zoom bounds checks, so stored and clamped factors
    /// compare equal.
    /// </summary>
    private static bool AreEqual(double first, double second) =>
        Math.Abs(first - second) < 0.0001d;

    /// <summary>
    /// The defaults mean a document's first display is at 100% and centred, because HasOffsets
    /// starts false.
    /// </summary>
    private sealed class DocumentViewState
    {
        public double ZoomFactor { get; set; } = 1.0d;
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public bool HasOffsets { get; set; }
    }

    private sealed class BarcodeUsageState
    {
        public BarcodeUsageState(BarcodeSymbology symbology)
        {
            Symbology = symbology;
        }

        public BarcodeSymbology Symbology { get; set; }
    }
}
