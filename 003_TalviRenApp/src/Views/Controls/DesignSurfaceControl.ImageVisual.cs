/*
 * Draws one embedded image of a label object inside the element's own render box. The bitmap is
 * decoded once from the object's base64 data when the element is built. On each render, the
 * drawing is clipped to that box, faded by the object's opacity and turned about its centre to the
 * nearest right angle. It is then drawn at its physical size or through a stretching brush, or a
 * grey "No image" box is drawn when there is no bitmap. The small record types hold frozen copies
 * of text-fit results and object geometry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalviRen.App.Views;
using TalviRen.App.Services.Images;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

/// <summary>
/// デザイン画面の描画と直接操作を担うコントロール。
/// </summary>
public partial class DesignSurfaceControl : UserControl
{
    private readonly record struct TextMeasurement(
        bool Fits,
        double DesiredWidthMillimeters,
        double DesiredHeightMillimeters);

    private readonly record struct TextLayoutInfo(
        double EffectiveFontSize,
        bool IsOverflowing,
        double DesiredWidthMillimeters,
        double DesiredHeightMillimeters);

    /// <summary>
    /// 図形の補正値と判定に使う幾何量だけを保持する軽量データ。
    /// LabelObject はバインディング対象のため、判定では frozen な値へコピーしてから扱う。
    /// </summary>
    private readonly record struct ObjectBounds(double X, double Y, double Width, double Height)
    {
        /// <summary>
        /// Copies the four live values into an immutable struct, so later checks read one
        /// consistent snapshot even if the bound object changes.
        /// </summary>
        public static ObjectBounds From(LabelObject labelObject)
        {
            return new ObjectBounds(labelObject.X, labelObject.Y, labelObject.Width, labelObject.Height);
        }
    }

}

/// <summary>
/// Draws a single ImageObject and only draws: it never takes mouse input, so clicks reach whatever
/// lies beneath it.
/// </summary>
internal sealed class ImageObjectVisual : FrameworkElement
{
    private readonly ImageObject _imageObject;
    private readonly BitmapSource? _bitmapSource;
    private readonly bool _showMissingImagePlaceholder;

    public ImageObjectVisual(ImageObject imageObject, bool showMissingImagePlaceholder)
    {
        _imageObject = imageObject ?? throw new ArgumentNullException(nameof(imageObject));
        // A null result here sends every render down the placeholder or empty path in OnRender.
        _bitmapSource = EmbeddedImageSourceFactory.CreateBitmapSource(imageObject.ImageDataBase64);
        _showMissingImagePlaceholder = showMissingImagePlaceholder;
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = Math.Max(0, RenderSize.Width);
        var height = Math.Max(0, RenderSize.Height);

        // Returning before any Push keeps the Push/Pop pairs balanced.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var bounds = new Rect(0, 0, width, height);
        // The clip keeps UniformToFill crops and oversized Original images inside the object's
        // box.
        drawingContext.PushClip(new RectangleGeometry(bounds));

        if (_bitmapSource is null)
        {
            if (_showMissingImagePlaceholder)
            {
                DrawMissingImagePlaceholder(drawingContext, bounds);
            }

            // Only the clip has been pushed on this path, so one Pop balances it.
            drawingContext.Pop();
            return;
        }

        var rotation = NormalizeRightAngle(_imageObject.Rotation);
        var rotatedBy90Degrees = rotation == 90 || rotation == 270;
        // For 90 or 270 degrees the image is laid out with its sides swapped, centred on the same
        // point, so that rotating it covers the box. Example: for a 100×40 box the rect is
        // (30,-30,40,100), and turning it about (50,20) maps it back onto (0,0,100,40).
        var imageBounds = rotatedBy90Degrees
            ? new Rect((width - height) / 2, (height - width) / 2, height, width)
            : bounds;
        drawingContext.PushOpacity(Math.Clamp(_imageObject.Opacity, 0, 1));

        if (!AreEqual(rotation, 0))
        {
            drawingContext.PushTransform(new RotateTransform(rotation, width / 2, height / 2));
        }

        if (_imageObject.ContentMode == ImageContentMode.Original)
        {
            var objectWidth = rotatedBy90Degrees ? _imageObject.Height : _imageObject.Width;
            var objectHeight = rotatedBy90Degrees ? _imageObject.Width : _imageObject.Height;
            // The scale is render pixels per object unit along each axis, with the object's sides
            // swapped to match imageBounds; the 0.0001 floor avoids dividing by zero.
            var scaleX = imageBounds.Width / Math.Max(0.0001, objectWidth);
            var scaleY = imageBounds.Height / Math.Max(0.0001, objectHeight);
            // A stored physical size wins; otherwise pixels are divided by DPI (96 when missing)
            // and converted to mm. Example: 300 px at 96 DPI gives 79.375 mm.
            var sourceWidthMm = _imageObject.SourcePhysicalWidthMm > 0
                ? _imageObject.SourcePhysicalWidthMm
                : (_bitmapSource.PixelWidth / Math.Max(0.0001, _bitmapSource.DpiX > 0 ? _bitmapSource.DpiX : 96) * 25.4);
            var sourceHeightMm = _imageObject.SourcePhysicalHeightMm > 0
                ? _imageObject.SourcePhysicalHeightMm
                : (_bitmapSource.PixelHeight / Math.Max(0.0001, _bitmapSource.DpiY > 0 ? _bitmapSource.DpiY : 96) * 25.4);
            var drawingWidth = sourceWidthMm * scaleX;
            var drawingHeight = sourceHeightMm * scaleY;
            // Centred, and it may be larger than the box, in which case the clip trims it.
            var drawingBounds = new Rect(
                imageBounds.Left + (imageBounds.Width - drawingWidth) / 2,
                imageBounds.Top + (imageBounds.Height - drawingHeight) / 2,
                drawingWidth,
                drawingHeight);

            drawingContext.DrawImage(_bitmapSource, drawingBounds);
        }
        else
        {
            var brush = new ImageBrush(_bitmapSource)
            {
                Stretch = _imageObject.ContentMode switch
                {
                    ImageContentMode.Crop => Stretch.UniformToFill,
                    ImageContentMode.Stretch => Stretch.Fill,
                    _ => Stretch.Uniform
                },
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
            brush.Freeze();

            drawingContext.DrawRectangle(brush, null, imageBounds);
        }

        // Pops run in reverse order of the pushes: the rotation if one was pushed, then the
        // opacity, then the clip.
        if (!AreEqual(rotation, 0))
        {
            drawingContext.Pop();
        }

        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static void DrawMissingImagePlaceholder(DrawingContext drawingContext, Rect bounds)
    {
        Brush backgroundBrush = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        Pen borderPen = new(new SolidColorBrush(Color.FromRgb(160, 160, 160)), 1);
        Pen crossPen = new(new SolidColorBrush(Color.FromRgb(190, 190, 190)), 1);

        drawingContext.DrawRectangle(backgroundBrush, borderPen, bounds);
        drawingContext.DrawLine(crossPen, bounds.TopLeft, bounds.BottomRight);
        drawingContext.DrawLine(crossPen, bounds.TopRight, bounds.BottomLeft);

        var placeholderText = new FormattedText(
            "No image",
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            Math.Max(8, Math.Min(14, bounds.Height * 0.18)),
            Brushes.DimGray,
            1);

        drawingContext.DrawText(
            placeholderText,
            new Point(
                bounds.Left + Math.Max(0, (bounds.Width - placeholderText.Width) / 2),
                bounds.Top + Math.Max(0, (bounds.Height - placeholderText.Height) / 2)));
    }

    /// <summary>
    /// The angle is wrapped into [0,360) and snapped to the nearest multiple of 90. For example,
    /// -100 becomes 260 and then 270, and 350 rounds to 360 and becomes 0. Exact midpoints use
    /// Math.Round's to-even rule, so 45 goes to 0 and 135 to 180.
    /// </summary>
    private static double NormalizeRightAngle(double angle)
    {
        var normalized = angle % 360;
        if (normalized < 0)
        {
            normalized += 360;
        }

        var rightAngle = Math.Round(normalized / 90.0) * 90;
        return rightAngle >= 360 ? rightAngle - 360 : rightAngle;
    }

    private static bool AreEqual(double first, double second)
    {
        return Math.Abs(first - second) < 0.0001;
    }
}
