/*
 * Holds immutable value snapshots of label elements. For text, Capture copies the element's text,
 * its data-binding fields and its formatting into a record. Restore later builds a fresh
 * TextObject with a fresh binding from those values, so a snapshot never shares a binding instance
 * with any element. Line and ellipse snapshots carry only stroke, fill and line-style values.
 */
using TalviRen.Core.Models;

namespace TalviRen.App.Editing;

/// <summary>
/// The binding is flattened into separate Data fields, so the record's value equality compares
/// binding contents rather than a binding reference.
/// </summary>
internal sealed record TextObjectState(
    string Value,
    TalviRen.Core.Models.ValueSourceKind DataSourceKind,
    string DataStaticValue,
    string DataFieldName,
    string DataExpression,
    string DataPreviewValue,
    string DataFallbackValue,
    TalviRen.Core.Data.DataValueFormatKind DataFormatKind,
    string DataCustomFormat,
    string FontFamilyName,
    double FontSize,
    double HorizontalScale,
    bool IsBold,
    bool IsItalic,
    bool IsUnderline,
    TalviRen.Core.Models.TextHorizontalAlignment HorizontalAlignment,
    TalviRen.Core.Models.TextVerticalAlignment VerticalAlignment,
    TalviRen.Core.Models.TextWrappingMode Wrapping,
    string TextColor,
    TalviRen.Core.Models.TextFitMode FitMode,
    double MinimumFontSize)
{
    public static TextObjectState Capture(TextObject textObject)
    {
        // When the element has no binding, a static one is built from its text. For Text "ABC",
        // the static, preview and fallback values are all "ABC", and Restore then gives the
        // element a non-null binding.
        var binding = textObject.DataBinding ?? new ObjectValueBinding
        {
            SourceKind = ValueSourceKind.Static,
            StaticValue = textObject.Text,
            PreviewValue = textObject.Text,
            FallbackValue = textObject.Text
        };
        return new TextObjectState(
            textObject.Text,
            binding.SourceKind,
            binding.StaticValue,
            binding.FieldName,
            binding.Expression,
            binding.PreviewValue,
            binding.FallbackValue,
            binding.FormatKind,
            binding.CustomFormat,
            textObject.FontFamilyName,
            textObject.FontSize,
            textObject.HorizontalScale,
            textObject.IsBold,
            textObject.IsItalic,
            textObject.IsUnderline,
            textObject.HorizontalAlignment,
            textObject.VerticalAlignment,
            textObject.Wrapping,
            textObject.TextColor,
            textObject.FitMode,
            textObject.MinimumFontSize);
    }

    /// <summary>
    /// Each call returns a new element. Any TextObject property not assigned below keeps its
    /// initializer default.
    /// </summary>
    public TextObject Restore()
    {
        return new TextObject
        {
            Text = Value,
            DataBinding = new ObjectValueBinding
            {
                SourceKind = DataSourceKind,
                StaticValue = DataStaticValue,
                FieldName = DataFieldName,
                Expression = DataExpression,
                PreviewValue = DataPreviewValue,
                FallbackValue = DataFallbackValue,
                FormatKind = DataFormatKind,
                CustomFormat = DataCustomFormat
            },
            FontFamilyName = FontFamilyName,
            FontSize = FontSize,
            HorizontalScale = HorizontalScale,
            IsBold = IsBold,
            IsItalic = IsItalic,
            IsUnderline = IsUnderline,
            HorizontalAlignment = HorizontalAlignment,
            VerticalAlignment = VerticalAlignment,
            Wrapping = Wrapping,
            TextColor = TextColor,
            FitMode = FitMode,
            MinimumFontSize = MinimumFontSize
        };
    }
}

/// <summary>
/// Holds the stroke appearance of a line; two snapshots are equal when all three values match.
/// </summary>
internal sealed record LineObjectState(
    string StrokeColor,
    double StrokeThickness,
    LabelLineStyle LineStyle);

/// <summary>
/// Holds the same stroke values as LineObjectState plus a fill color.
/// </summary>
internal sealed record EllipseObjectState(
    string FillColor,
    string StrokeColor,
    double StrokeThickness,
    LabelLineStyle LineStyle);
