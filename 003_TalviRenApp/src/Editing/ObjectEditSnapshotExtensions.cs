/*
 * Holds immutable, value-equal snapshots of an image element's settings and of a GS1 element's
 * value binding, so two snapshots compare field by field. Capture flattens an element and its
 * nested binding into one record, with nulls stored as empty strings. Restore builds new objects,
 * so later edits to the result leave the snapshot unchanged.
 */
using TalviRen.Core.Data;
using TalviRen.Core.Models;

namespace TalviRen.App.Editing;

/// <summary>
/// Record equality includes the whole Base64 image text, so two states are equal only when the
/// image data matches exactly.
/// </summary>
internal sealed record ImageObjectState(
    string FileName,
    string MimeType,
    string ImageDataBase64,
    int PixelWidth,
    int PixelHeight,
    double DpiX,
    double DpiY,
    ImageContentMode ContentMode,
    bool LockAspectRatio,
    double Opacity);

internal sealed record Gs1ElementValueBindingState(
    string Ai,
    bool RequiresSeparatorWhenFollowed,
    ValueSourceKind SourceKind,
    string StaticValue,
    string FieldName,
    string Expression,
    string PreviewValue,
    string FallbackValue,
    DataValueFormatKind FormatKind,
    string CustomFormat)
{
    public static Gs1ElementValueBindingState Capture(Gs1ElementValueBinding element)
    {
        // A missing binding is captured from a new ObjectValueBinding's values, so Restore then
        // returns a non-null binding.
        var binding = element.ValueBinding ?? new ObjectValueBinding();

        return new Gs1ElementValueBindingState(
            element.Ai ?? string.Empty,
            element.RequiresSeparatorWhenFollowed,
            binding.SourceKind,
            binding.StaticValue ?? string.Empty,
            binding.FieldName ?? string.Empty,
            binding.Expression ?? string.Empty,
            binding.PreviewValue ?? string.Empty,
            binding.FallbackValue ?? string.Empty,
            binding.FormatKind,
            binding.CustomFormat ?? string.Empty);
    }

    public Gs1ElementValueBinding Restore()
    {
        // The null guards cover states built directly through the constructor with null strings.
        return new Gs1ElementValueBinding
        {
            Ai = Ai ?? string.Empty,
            RequiresSeparatorWhenFollowed = RequiresSeparatorWhenFollowed,
            ValueBinding = new ObjectValueBinding
            {
                SourceKind = SourceKind,
                StaticValue = StaticValue ?? string.Empty,
                FieldName = FieldName ?? string.Empty,
                Expression = Expression ?? string.Empty,
                PreviewValue = PreviewValue ?? string.Empty,
                FallbackValue = FallbackValue ?? string.Empty,
                FormatKind = FormatKind,
                CustomFormat = CustomFormat ?? string.Empty
            }
        };
    }
}
