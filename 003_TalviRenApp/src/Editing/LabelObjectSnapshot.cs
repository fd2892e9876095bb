/*
 * Captures a label element's shared placement fields and its type-specific style into an immutable
 * record, and later rebuilds a fresh element of the same type from it. Capture picks the element's
 * concrete type, stores a string tag for it, and fills exactly one of the per-type state slots,
 * leaving the others null. Restore reads that tag, requires the matching slot to be present,
 * builds a new element from it and then copies the shared fields back. The tag constants are the
 * only link between the two methods, so capture and restore must agree on them.
 */
using TalviRen.Core.Models;

namespace TalviRen.App.Editing;

/// <summary>
/// Because a record compares by value, two snapshots of an unchanged element are equal. Only the
/// state slot that matches ObjectType is expected to be non-null.
/// </summary>
internal sealed record LabelObjectSnapshot(
    string ObjectType,
    Guid Id,
    Guid? GroupId,
    string? Name,
    double X,
    double Y,
    double Width,
    double Height,
    double Rotation,
    int ZIndex,
    bool IsLocked,
    bool IsVisible,
    RectangleObjectState? Rectangle,
    TextObjectState? Text,
    BarcodeObjectState? Barcode,
    LineObjectState? Line,
    EllipseObjectState? Ellipse,
    ImageObjectState? Image)
{
    /// <summary>
    /// Restore switches on these exact strings, so changing a value makes every snapshot captured
    /// under the old value throw when restored.
    /// </summary>
    private const string RectangleType = "rectangle";
    private const string TextType = "text";
    private const string BarcodeType = "barcode";
    private const string LineType = "line";
    private const string EllipseType = "ellipse";
    private const string ImageType = "image";

    /// <summary>
    /// Switch arms are tried in order, and any LabelObject type without an arm throws
    /// NotSupportedException. Nothing is captured for such a type.
    /// </summary>
    public static LabelObjectSnapshot Capture(LabelObject labelObject)
    {
        // A null argument fails here rather than falling through to the default arm.
        ArgumentNullException.ThrowIfNull(labelObject);

        return labelObject switch
        {
            RectangleObject rectangle => CreateCommon(
                RectangleType,
                rectangle,
                rectangle: new RectangleObjectState(
                    rectangle.FillColor,
                    rectangle.StrokeColor,
                    rectangle.StrokeThickness,
                    rectangle.CornerRadius,
                    rectangle.UseIndividualCornerRadii,
                    rectangle.CornerRadiusTopRight,
                    rectangle.CornerRadiusBottomRight,
                    rectangle.CornerRadiusBottomLeft)),
            TextObject text => CreateCommon(
                TextType,
                text,
                text: TextObjectState.Capture(text)),
            BarcodeObject barcode => CreateCommon(
                BarcodeType,
                barcode,
                barcode: BarcodeObjectState.Capture(barcode)),
            LineObject line => CreateCommon(
                LineType,
                line,
                line: new LineObjectState(
                    line.StrokeColor,
                    line.StrokeThickness,
                    line.LineStyle)),
            EllipseObject ellipse => CreateCommon(
                EllipseType,
                ellipse,
                ellipse: new EllipseObjectState(
                    ellipse.FillColor,
                    ellipse.StrokeColor,
                    ellipse.StrokeThickness,
                    ellipse.LineStyle)),
            ImageObject image => CreateCommon(
                ImageType,
                image,
                image: new ImageObjectState(
                    image.FileName,
                    image.MimeType,
                    image.ImageDataBase64,
                    image.PixelWidth,
                    image.PixelHeight,
                    image.DpiX,
                    image.DpiY,
                    image.ContentMode,
                    image.LockAspectRatio,
                    image.Opacity)),
            _ => throw new NotSupportedException($"Undo/Redo does not yet support {labelObject.GetType().Name}.")
        };
    }

    /// <summary>
    /// Every call builds a new instance, so undoing twice from the same snapshot yields two
    /// distinct objects that share one Id.
    /// </summary>
    public LabelObject Restore()
    {
        // The when guards turn a tag whose state slot is null into the NotSupportedException below
        // instead of a NullReferenceException. For example, ObjectType "line" with Line null
        // matches no arm.
        LabelObject restored = ObjectType switch
        {
            RectangleType when Rectangle is not null => RestoreCommon(new RectangleObject
            {
                FillColor = Rectangle.FillColor,
                StrokeColor = Rectangle.StrokeColor,
                StrokeThickness = Rectangle.StrokeThickness,
                CornerRadius = Rectangle.CornerRadius,
                UseIndividualCornerRadii = Rectangle.UseIndividualCornerRadii,
                CornerRadiusTopRight = Rectangle.CornerRadiusTopRight,
                CornerRadiusBottomRight = Rectangle.CornerRadiusBottomRight,
                CornerRadiusBottomLeft = Rectangle.CornerRadiusBottomLeft
            }),
            TextType when Text is not null => RestoreCommon(Text.Restore()),
            BarcodeType when Barcode is not null => RestoreCommon(Barcode.Restore()),
            LineType when Line is not null => RestoreCommon(new LineObject
            {
                StrokeColor = Line.StrokeColor,
                StrokeThickness = Line.StrokeThickness,
                LineStyle = Line.LineStyle
            }),
            EllipseType when Ellipse is not null => RestoreCommon(new EllipseObject
            {
                FillColor = Ellipse.FillColor,
                StrokeColor = Ellipse.StrokeColor,
                StrokeThickness = Ellipse.StrokeThickness,
                LineStyle = Ellipse.LineStyle
            }),
            ImageType when Image is not null => RestoreCommon(new ImageObject
            {
                FileName = Image.FileName,
                MimeType = Image.MimeType,
                ImageDataBase64 = Image.ImageDataBase64,
                PixelWidth = Image.PixelWidth,
                PixelHeight = Image.PixelHeight,
                DpiX = Image.DpiX,
                DpiY = Image.DpiY,
                ContentMode = Image.ContentMode,
                LockAspectRatio = Image.LockAspectRatio,
                Opacity = Image.Opacity
            }),
            _ => throw new NotSupportedException($"Undo/Redo cannot restore object type '{ObjectType}'.")
        };

        return restored;
    }

    /// <summary>
    /// Each caller passes only its own named state argument, and the optional defaults set the
    /// other five slots to null. This is what keeps one slot filled per snapshot.
    /// </summary>
    private static LabelObjectSnapshot CreateCommon(
        string objectType,
        LabelObject labelObject,
        RectangleObjectState? rectangle = null,
        TextObjectState? text = null,
        BarcodeObjectState? barcode = null,
        LineObjectState? line = null,
        EllipseObjectState? ellipse = null,
        ImageObjectState? image = null)
    {
        return new LabelObjectSnapshot(
            objectType,
            labelObject.Id,
            labelObject.GroupId,
            labelObject.Name,
            labelObject.X,
            labelObject.Y,
            labelObject.Width,
            labelObject.Height,
            labelObject.Rotation,
            labelObject.ZIndex,
            labelObject.IsLocked,
            labelObject.IsVisible,
            rectangle,
            text,
            barcode,
            line,
            ellipse,
            image);
    }

    /// <summary>
    /// Runs after the type-specific initializer has built the object, and overwrites the shared
    /// placement, layering, lock and visibility fields on it. The element comes back with the same
    /// Id, position and ZIndex it had when captured. It returns the same instance as T, so each
    /// switch arm still yields its concrete type before it is widened to LabelObject.
    /// </summary>
    private T RestoreCommon<T>(T labelObject)
        where T : LabelObject
    {
        // Restoring the Id rather than keeping the one the constructor set makes the rebuilt
        // element carry the captured identity.
        labelObject.Id = Id;
        labelObject.GroupId = GroupId;
        labelObject.Name = Name;
        labelObject.X = X;
        labelObject.Y = Y;
        labelObject.Width = Width;
        labelObject.Height = Height;
        labelObject.Rotation = Rotation;
        labelObject.ZIndex = ZIndex;
        labelObject.IsLocked = IsLocked;
        labelObject.IsVisible = IsVisible;
        return labelObject;
    }
}

/// <summary>
/// These are positional parameters, so Capture's constructor call must list its values in this
/// exact order. Swapping two doubles, such as the corner radii, would compile but restore the wrong
/// corners.
/// </summary>
internal sealed record RectangleObjectState(
    string? FillColor,
    string? StrokeColor,
    double StrokeThickness,
    double CornerRadius,
    bool UseIndividualCornerRadii,
    double CornerRadiusTopRight,
    double CornerRadiusBottomRight,
    double CornerRadiusBottomLeft);
