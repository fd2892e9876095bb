/*
 * Builds the WPF element that draws each label object on the design canvas and positions it there,
 * scaling model millimetres by the current effective zoom. UpdateDesignItem is the entry point: it
 * asks CreateObjectVisual for a visual, which dispatches by object type, then sets the item's
 * size, canvas position, z-order and selection state. Rotated lines, barcodes and text are laid
 * out at their unrotated size and turned with a LayoutTransform inside the item, so the item's own
 * RenderTransform stays at identity. Text goes through CalculateTextLayout first, which measures
 * at 1:1 scale and can shrink the font by bisection so it fits its box, reporting any overflow
 * that remains.
 */
using TalviRen.Barcode;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalviRen.App.Views.Controls
{
    public partial class DesignSurfaceControl : UserControl
    {
        /// <summary>
        /// Syncs one object's design item with the model. When refreshObjectVisual is false and the
        /// item already has a visual, only size, position and selection state are refreshed, so
        /// callers can move or reselect without rebuilding the content.
        /// </summary>
        private void UpdateDesignItem(LabelObject labelObject, bool refreshObjectVisual = true)
        {
            // Objects with no design item are ignored, and so is every update while the effective
            // scale is zero or negative, since no sizes can be derived from it.
            if (!_designItems.TryGetValue(labelObject, out DesignItemControl designItem) || _effectiveScale <= 0)
            {
                return;
            }

            if (refreshObjectVisual || !designItem.HasObjectVisual)
            {
                FrameworkElement objectVisual = CreateObjectVisual(labelObject);
                // Unsupported object types get no visual. The item is hidden and left
                // unpositioned.
                if (objectVisual is null)
                {
                    designItem.Visibility = Visibility.Collapsed;
                    return;
                }

                designItem.SetObjectVisual(objectVisual);
            }

            double visualWidth = Math.Max(0, labelObject.Width * _effectiveScale);
            double visualHeight = Math.Max(0, labelObject.Height * _effectiveScale);
            // Hidden objects and objects whose scaled width or height is zero are both collapsed.
            designItem.Visibility = labelObject.IsVisible && visualWidth > 0 && visualHeight > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            designItem.Width = visualWidth;
            designItem.Height = visualHeight;

            Canvas.SetLeft(designItem, labelObject.X * _effectiveScale);
            Canvas.SetTop(designItem, labelObject.Y * _effectiveScale);
            Panel.SetZIndex(designItem, labelObject.ZIndex);

            // Rotation is applied by the child visuals through LayoutTransform, so any transform
            // left over from an earlier update is cleared here.
            designItem.RenderTransformOrigin = new Point(0.5, 0.5);
            designItem.RenderTransform = Transform.Identity;

            designItem.IsSelected = _selectedObjectSet.Contains(labelObject);
            designItem.IsPrimarySelection = ReferenceEquals(PrimaryObject, labelObject);
            // Resize handles appear only for a single, ungrouped selection, and only on the
            // primary object.
            designItem.ShowResizeHandles = _selectedObjects.Count == 1 && !SelectionContainsGroupedObjects && designItem.IsPrimarySelection;
            // Items can be hit-tested only while the Select tool is active, so other tools see
            // clicks on the canvas instead of on items.
            designItem.IsHitTestVisible = _activeTool == DesignerTool.Select;
            designItem.RefreshSelectionVisual();
            // Runs on every item update so the group outline keeps up with moves and resizes of
            // its members.
            UpdateGroupSelectionVisual();
        }

        /// <summary>
        /// Returns null for any LabelObject subtype not listed, which UpdateDesignItem treats as a
        /// signal to hide the item.
        /// </summary>
        private FrameworkElement CreateObjectVisual(LabelObject labelObject)
        {
            switch (labelObject)
            {
                case RectangleObject rectangleObject:
                    return CreateRectangleObjectVisual(rectangleObject);
                case TextObject textObject:
                    return CreateTextObjectVisual(textObject);
                case BarcodeObject barcodeObject:
                    return CreateBarcodeObjectVisual(barcodeObject);
                case LineObject lineObject:
                    return CreateLineObjectVisual(lineObject);
                case EllipseObject ellipseObject:
                    return CreateEllipseObjectVisual(ellipseObject);
                case ImageObject imageObject:
                    return CreateImageObjectVisual(imageObject);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A missing fill falls back to transparent and a missing stroke to black. The scaled
        /// stroke is never thinner than 1 DIP, even when StrokeThickness is zero.
        /// </summary>
        private FrameworkElement CreateRectangleObjectVisual(RectangleObject rectangleObject)
        {
            Brush fillBrush = CreateBrush(rectangleObject.FillColor, Brushes.Transparent);
            Brush strokeBrush = CreateBrush(rectangleObject.StrokeColor, Brushes.Black);
            double strokeThickness = Math.Max(1, rectangleObject.StrokeThickness * _effectiveScale);

            // Uniform corners use the built-in Rectangle radii. Per-corner radii need a custom
            // path.
            if (!rectangleObject.UseIndividualCornerRadii)
            {
                double cornerRadius = Math.Max(0, rectangleObject.CornerRadius * _effectiveScale);

                return new Rectangle
                {
                    Fill = fillBrush,
                    Stroke = strokeBrush,
                    StrokeThickness = strokeThickness,
                    RadiusX = cornerRadius,
                    RadiusY = cornerRadius,
                    SnapsToDevicePixels = true,
                    ToolTip = rectangleObject.Name
                };
            }

            double width = Math.Max(0, rectangleObject.Width * _effectiveScale);
            double height = Math.Max(0, rectangleObject.Height * _effectiveScale);
            // Radii are normalized against the unscaled model size and only then scaled, so they
            // are clamped to the object's real proportions before zoom is applied.
            RectangleCornerRadii radii = rectangleObject
                .GetNormalizedCornerRadii(rectangleObject.Width, rectangleObject.Height)
                .Scale(_effectiveScale);

            // Stretch.None draws the geometry in its own coordinates, which already match the
            // scaled width and height.
            return new Path
            {
                Width = width,
                Height = height,
                Stretch = Stretch.None,
                Data = CreateIndependentCornerGeometry(width, height, radii),
                Fill = fillBrush,
                Stroke = strokeBrush,
                StrokeThickness = strokeThickness,
                SnapsToDevicePixels = true,
                ToolTip = rectangleObject.Name
            };
        }

        /// <summary>
        /// Traces a closed outline clockwise: top edge, right edge, bottom edge, left edge, with
        /// one arc after each edge. For example, with width 100 and topRight 10, the top edge ends
        /// at (90, 0) and the arc ends at (100, 10).
        /// </summary>
        private static Geometry CreateIndependentCornerGeometry(double width, double height, RectangleCornerRadii radii)
        {
            width = Math.Max(0, width);
            height = Math.Max(0, height);
            // Negative radii are treated as square corners.
            double topLeft = Math.Max(0, radii.TopLeft);
            double topRight = Math.Max(0, radii.TopRight);
            double bottomRight = Math.Max(0, radii.BottomRight);
            double bottomLeft = Math.Max(0, radii.BottomLeft);

            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                // The figure starts just past the top-left corner, so the last arc, back to
                // (topLeft, 0), closes the shape.
                context.BeginFigure(new Point(topLeft, 0), isFilled: true, isClosed: true);
                context.LineTo(new Point(width - topRight, 0), isStroked: true, isSmoothJoin: false);
                AddCornerArc(context, new Point(width, topRight), topRight);
                context.LineTo(new Point(width, height - bottomRight), isStroked: true, isSmoothJoin: false);
                AddCornerArc(context, new Point(width - bottomRight, height), bottomRight);
                context.LineTo(new Point(bottomLeft, height), isStroked: true, isSmoothJoin: false);
                AddCornerArc(context, new Point(0, height - bottomLeft), bottomLeft);
                context.LineTo(new Point(0, topLeft), isStroked: true, isSmoothJoin: false);
                AddCornerArc(context, new Point(topLeft, 0), topLeft);
            }

            // The geometry is frozen so it cannot change after this point and can be shared by the
            // Path.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Draws one corner from the context's current point to endPoint as a clockwise, small-arc
        /// circular segment of the given radius.
        /// </summary>
        private static void AddCornerArc(StreamGeometryContext context, Point endPoint, double radius)
        {
            // Radii at or below 0.0001 give a sharp corner, drawn as a straight segment. This
            // avoids an arc with an essentially zero size.
            if (radius <= 0.0001)
            {
                context.LineTo(endPoint, isStroked: true, isSmoothJoin: false);
                return;
            }

            context.ArcTo(
                endPoint,
                new Size(radius, radius),
                0,
                isLargeArc: false,
                System.Windows.Media.SweepDirection.Clockwise,
                isStroked: true,
                isSmoothJoin: true);
        }

        /// <summary>
        /// Unlike rectangles, an ellipse with a stroke thickness of zero or less gets no outline at
        /// all. A positive thickness is scaled and kept at 1 DIP or more.
        /// </summary>
        private FrameworkElement CreateEllipseObjectVisual(EllipseObject ellipseObject)
        {
            return new Ellipse
            {
                Fill = CreateBrush(ellipseObject.FillColor, Brushes.Transparent),
                Stroke = CreateBrush(ellipseObject.StrokeColor, Brushes.Black),
                StrokeThickness = ellipseObject.StrokeThickness <= 0
                    ? 0
                    : Math.Max(1, ellipseObject.StrokeThickness * _effectiveScale),
                StrokeDashArray = CreateLineDashArray(ellipseObject.LineStyle),
                SnapsToDevicePixels = true,
                ToolTip = ellipseObject.Name
            };
        }

        private FrameworkElement CreateImageObjectVisual(ImageObject imageObject)
        {
            return new ImageObjectVisual(imageObject, showMissingImagePlaceholder: true)
            {
                ToolTip = imageObject.Name
            };
        }

        /// <summary>
        /// Lines use the same rotation scheme as barcodes and text. For 90 or 270 degrees the
        /// canvas takes the object's height as its width and its width as its height. After the
        /// LayoutTransform turns it, its footprint matches the object's Width × Height on screen.
        /// </summary>
        private FrameworkElement CreateLineObjectVisual(LineObject lineObject)
        {
            double rotation = NormalizeRightAngle(lineObject.Rotation);
            bool rotated = rotation is 90 or 270;
            double visualWidth = Math.Max(0, (rotated ? lineObject.Height : lineObject.Width) * _effectiveScale);
            double visualHeight = Math.Max(0, (rotated ? lineObject.Width : lineObject.Height) * _effectiveScale);

            // The root does not clip, so a thick stroke can extend past the item bounds. It also
            // ignores hits, leaving hit-testing to the design item.
            Grid root = new()
            {
                Background = Brushes.Transparent,
                ClipToBounds = false,
                IsHitTestVisible = false,
                ToolTip = lineObject.Name
            };

            Canvas rotatedCanvas = new()
            {
                Width = visualWidth,
                Height = visualHeight,
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                LayoutTransform = AreEqual(rotation, 0)
                    ? Transform.Identity
                    : new RotateTransform(rotation)
            };

            // The line runs the full unrotated width along the vertical centre. Flat caps keep its
            // drawn length equal to that width.
            Line lineVisual = new()
            {
                X1 = 0,
                Y1 = visualHeight / 2,
                X2 = visualWidth,
                Y2 = visualHeight / 2,
                Stroke = CreateBrush(lineObject.StrokeColor, Brushes.Black),
                StrokeThickness = Math.Max(0.1, lineObject.StrokeThickness * _effectiveScale),
                StrokeStartLineCap = PenLineCap.Flat,
                StrokeEndLineCap = PenLineCap.Flat,
                StrokeDashArray = CreateLineDashArray(lineObject.LineStyle),
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };

            rotatedCanvas.Children.Add(lineVisual);
            root.Children.Add(rotatedCanvas);

            return root;
        }

        /// <summary>
        /// In WPF, dash lengths count in multiples of the stroke thickness, so these patterns grow
        /// with the line weight. Solid and any other style return null, which draws a solid stroke.
        /// </summary>
        private static DoubleCollection CreateLineDashArray(LabelLineStyle lineStyle)
        {
            return lineStyle switch
            {
                LabelLineStyle.Dash => new DoubleCollection { 5, 3 },
                LabelLineStyle.Dot => new DoubleCollection { 1, 2 },
                LabelLineStyle.DashDot => new DoubleCollection { 5, 2, 1, 2 },
                _ => null
            };
        }

        /// <summary>
        /// The barcode is clipped to its box, and it is turned for 90 and 270 degrees the same way
        /// lines are.
        /// </summary>
        private FrameworkElement CreateBarcodeObjectVisual(BarcodeObject barcodeObject)
        {
            double rotation = NormalizeRightAngle(barcodeObject.Rotation);
            bool rotated = rotation is 90 or 270;
            double visualWidth = Math.Max(0, (rotated ? barcodeObject.Height : barcodeObject.Width) * _effectiveScale);
            double visualHeight = Math.Max(0, (rotated ? barcodeObject.Width : barcodeObject.Height) * _effectiveScale);
            Grid root = new()
            {
                Background = Brushes.Transparent,
                ClipToBounds = true,
                IsHitTestVisible = false,
                ToolTip = barcodeObject.Name
            };

            // The barcode is rendered at the document printer's resolution when one is set to a
            // positive value, and at 203 otherwise.
            int dpi = Document?.Printer.ResolutionDpi is > 0 ? Document.Printer.ResolutionDpi.Value : 203;
            BarcodeVisual barcodeVisual = new(barcodeObject, _barcodeEncoder, _effectiveScale, dpi, _variableDataRecordContext)
            {
                Width = visualWidth,
                Height = visualHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                LayoutTransform = AreEqual(rotation, 0)
                    ? Transform.Identity
                    : new RotateTransform(rotation)
            };

            root.Children.Add(barcodeVisual);

            return root;
        }

        /// <summary>
        /// The text is resolved once against the current variable-data record. That same string is
        /// measured and shown, so the fit check matches what is on screen.
        /// </summary>
        private FrameworkElement CreateTextObjectVisual(TextObject textObject)
        {
            string resolvedText = textObject.GetResolvedText(_variableDataRecordContext);
            TextLayoutInfo layout = CalculateTextLayout(textObject, resolvedText);
            double rotation = NormalizeRightAngle(textObject.Rotation);
            bool rotated = rotation is 90 or 270;
            double visualWidth = Math.Max(0, (rotated ? textObject.Height : textObject.Width) * _effectiveScale);
            double visualHeight = Math.Max(0, (rotated ? textObject.Width : textObject.Height) * _effectiveScale);
            double horizontalScale = NormalizeTextHorizontalScale(textObject.HorizontalScale);

            Grid container = new()
            {
                Background = Brushes.Transparent,
                ClipToBounds = true,
                IsHitTestVisible = false,
                ToolTip = layout.IsOverflowing
                    ? textObject.Name + ": " + GetTextFitStatus(textObject, layout)
                    : textObject.Name
            };

            Border visualRoot = new()
            {
                Width = visualWidth,
                Height = visualHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                LayoutTransform = AreEqual(rotation, 0)
                    ? Transform.Identity
                    : new RotateTransform(rotation)
            };

            TextBlock textBlock = new()
            {
                Text = resolvedText,
                FontFamily = CreateFontFamily(textObject.FontFamilyName),
                FontSize = Math.Max(1, ConvertPointsToScaledDips(layout.EffectiveFontSize)),
                FontWeight = textObject.IsBold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = textObject.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = textObject.IsUnderline ? TextDecorations.Underline : null,
                Foreground = CreateBrush(textObject.TextColor, Brushes.Black),
                TextAlignment = textObject.HorizontalAlignment switch
                {
                    TextHorizontalAlignment.Center => TextAlignment.Center,
                    TextHorizontalAlignment.Right => TextAlignment.Right,
                    _ => TextAlignment.Left
                },
                TextWrapping = textObject.Wrapping == TextWrappingMode.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = textObject.FitMode == TextFitMode.Fixed && textObject.Wrapping == TextWrappingMode.NoWrap
                    ? TextTrimming.CharacterEllipsis
                    : TextTrimming.None,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = textObject.VerticalAlignment switch
                {
                    TextVerticalAlignment.Center => VerticalAlignment.Center,
                    TextVerticalAlignment.Bottom => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top
                },
                Margin = new Thickness(1),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };

            // A horizontal scale of 1 needs no extra host. Any other scale wraps the text in a
            // grid that carries the margin instead.
            if (AreEqual(horizontalScale, 1))
            {
                visualRoot.Child = textBlock;
            }
            else
            {
                Grid scaledHost = new()
                {
                    Margin = new Thickness(1),
                    ClipToBounds = false,
                    Background = Brushes.Transparent
                };

                textBlock.Margin = new Thickness(0);
                // The text block is widened by the inverse of the scale, so after the
                // ScaleTransform it fills the available width. For example, a visualWidth of 102
                // at scale 0.5 gives (102 − 2) / 0.5 = 200, which is scaled back to 100.
                textBlock.Width = Math.Max(0.1, Math.Max(0.1, visualWidth - TextVisualPaddingDips) / horizontalScale);
                // Because the block now has a fixed width, block alignment in the host is set to
                // follow the text alignment as well.
                textBlock.HorizontalAlignment = textObject.HorizontalAlignment switch
                {
                    TextHorizontalAlignment.Center => HorizontalAlignment.Center,
                    TextHorizontalAlignment.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Left
                };
                textBlock.LayoutTransform = new ScaleTransform(horizontalScale, 1);
                scaledHost.Children.Add(textBlock);
                visualRoot.Child = scaledHost;
            }

            container.Children.Add(visualRoot);

            // Overflowing text gets a round badge, 14 DIPs across with a corner radius of 7, in
            // the bottom-right corner. It is added after the text so it draws on top.
            if (layout.IsOverflowing)
            {
                Border marker = new()
                {
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(0, 0, 1, 1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(138, 75, 0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Child = new TextBlock
                    {
                        Text = "!",
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.Black,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    }
                };
                container.Children.Add(marker);
            }

            return container;
        }

        /// <summary>
        /// Picks the font size in points used to render the text, and reports whether the text
        /// still overflows. Only AutoFit shrinks the text, and the size never goes above the stored
        /// FontSize. Other fit modes keep that size but still report overflow.
        /// </summary>
        private TextLayoutInfo CalculateTextLayout(TextObject textObject, string textOverride = null)
        {
            // An explicit override wins, then the stored text. A null falls back to an empty
            // string.
            string text = textOverride ?? textObject.Text ?? string.Empty;
            (double contentWidth, double contentHeight) = GetTextContentSizeMillimeters(textObject);
            // The stored size is clamped to between 1 and 500 points. The minimum is later clamped
            // to between 1 and this value.
            double maximumFontSize = Math.Clamp(textObject.FontSize, MinimumTextFontSize, MaximumTextFontSize);
            double effectiveFontSize = maximumFontSize;
            TextMeasurement measurement = MeasureText(textObject, text, maximumFontSize, contentWidth, contentHeight);

            if (textObject.FitMode == TextFitMode.ShrinkToFit && !measurement.Fits)
            {
                double minimumFontSize = Math.Clamp(textObject.MinimumFontSize, MinimumTextFontSize, maximumFontSize);
                TextMeasurement minimumMeasurement = MeasureText(textObject, text, minimumFontSize, contentWidth, contentHeight);

                // If even the minimum size is too big, the text is rendered at the minimum and
                // marked as overflowing.
                if (!minimumMeasurement.Fits)
                {
                    effectiveFontSize = minimumFontSize;
                    measurement = minimumMeasurement;
                }
                else
                {
                    // Bisection between a size known to fit (low) and the largest allowed size
                    // (high). bestMeasurement always belongs to the current low.
                    double low = minimumFontSize;
                    double high = maximumFontSize;
                    TextMeasurement bestMeasurement = minimumMeasurement;

                    // Eighteen halvings shrink the search range by a factor of 2^18. For a range
                    // from 6 to 24 points that leaves under 0.0001 pt, and the largest size found
                    // to fit is used.
                    for (int iteration = 0; iteration < 18; iteration++)
                    {
                        double candidate = (low + high) / 2;
                        TextMeasurement candidateMeasurement = MeasureText(textObject, text, candidate, contentWidth, contentHeight);

                        if (candidateMeasurement.Fits)
                        {
                            low = candidate;
                            bestMeasurement = candidateMeasurement;
                        }
                        else
                        {
                            high = candidate;
                        }
                    }

                    effectiveFontSize = low;
                    measurement = bestMeasurement;
                }
            }

            return new TextLayoutInfo(
                effectiveFontSize,
                !measurement.Fits,
                measurement.DesiredWidthMillimeters,
                measurement.DesiredHeightMillimeters);
        }

        /// <summary>
        /// Measures text at 1:1 zoom, independent of the canvas scale, by laying out a throwaway
        /// TextBlock. Inputs are in millimetres and points, and the desired size comes back in
        /// millimetres.
        /// </summary>
        private static TextMeasurement MeasureText(
            TextObject textObject,
            string text,
            double fontSizePoints,
            double contentWidthMillimeters,
            double contentHeightMillimeters)
        {
            const double dipsPerMillimeter = DipsPerInch / MillimetersPerInch;
            // 2 DIPs are taken off for the 1 DIP margin on each side used when rendering.
            // The 0.1 floor keeps the available size positive for tiny boxes.
            double availableWidthDips = Math.Max(0.1, contentWidthMillimeters * dipsPerMillimeter - TextVisualPaddingDips);
            double availableHeightDips = Math.Max(0.1, contentHeightMillimeters * dipsPerMillimeter - TextVisualPaddingDips);

            TextBlock textBlock = new()
            {
                Text = text,
                FontFamily = CreateFontFamily(textObject.FontFamilyName),
                FontSize = Math.Max(1, fontSizePoints * DipsPerInch / PointsPerInch),
                FontWeight = textObject.IsBold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = textObject.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = textObject.IsUnderline ? TextDecorations.Underline : null,
                TextWrapping = textObject.Wrapping == TextWrappingMode.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None
            };

            double horizontalScale = NormalizeTextHorizontalScale(textObject.HorizontalScale);
            // Wrapping happens before the horizontal scale is applied, so the wrap width is the
            // available width divided by the scale. For example, 100 available DIPs at scale 0.8
            // give a wrap width of 125.
            double unscaledAvailableWidth = availableWidthDips / horizontalScale;
            // Text that does not wrap is measured with unlimited width, so its full line length is
            // compared against the box.
            double measureWidth = textObject.Wrapping == TextWrappingMode.Wrap
                ? unscaledAvailableWidth
                : double.PositiveInfinity;

            textBlock.Measure(new Size(measureWidth, double.PositiveInfinity));
            Size desiredSize = textBlock.DesiredSize;
            // The measured width is multiplied by the scale again before the check.
            // TextFitToleranceDips allows a small excess to count as a fit.
            bool fitsWidth = desiredSize.Width * horizontalScale <= availableWidthDips + TextFitToleranceDips;
            bool fitsHeight = desiredSize.Height <= availableHeightDips + TextFitToleranceDips;

            // The reported desired size adds back the 2 DIP margin, so it is in the same terms as
            // the object's box.
            return new TextMeasurement(
                fitsWidth && fitsHeight,
                (desiredSize.Width * horizontalScale + TextVisualPaddingDips) / dipsPerMillimeter,
                (desiredSize.Height + TextVisualPaddingDips) / dipsPerMillimeter);
        }

        /// <summary>
        /// Returns the text's content box before rotation. For 90 and 270 degrees width and height
        /// are swapped, the same way the rendered visual does it.
        /// </summary>
        private static (double Width, double Height) GetTextContentSizeMillimeters(TextObject textObject)
        {
            double rotation = NormalizeRightAngle(textObject.Rotation);
            bool rotated = rotation is 90 or 270;
            return rotated
                ? (textObject.Height, textObject.Width)
                : (textObject.Width, textObject.Height);
        }
    }
}
