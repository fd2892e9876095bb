/*
 * Describes how label templates are laid out on the paper: the sizing mode, the grid of rows and
 * columns, the paper margins, the size of one template and the gaps between templates, all in
 * millimetres. The pitches and required extents are derived from those values and are not stored.
 */
using System.Text.Json.Serialization;

namespace TalviRen.Core.Layout;

public class LabelLayout
{
    public LayoutSizingMode SizingMode { get; set; } = LayoutSizingMode.FitLabelsToPage;

    public int Rows { get; set; } = 1;

    public int Columns { get; set; } = 1;

    public double MarginLeft { get; set; }

    public double MarginTop { get; set; }

    public double MarginRight { get; set; }

    public double MarginBottom { get; set; }

    public double TemplateWidth { get; set; } = 100.0;

    public double TemplateHeight { get; set; } = 50.0;

    public double HorizontalGap { get; set; }

    public double VerticalGap { get; set; }

    /// <summary>
    /// Distance from one template's left edge to the next one's.
    /// </summary>
    [JsonIgnore]
    public double HorizontalPitch => TemplateWidth + HorizontalGap;

    [JsonIgnore]
    public double VerticalPitch => TemplateHeight + VerticalGap;

    /// <summary>
    /// Width the whole grid takes, margins included. A column count below 1 counts as 1.
    /// </summary>
    [JsonIgnore]
    public double RequiredWidth =>
        MarginLeft + CalculateExtent(Columns, TemplateWidth, HorizontalGap) + MarginRight;

    [JsonIgnore]
    public double RequiredHeight =>
        MarginTop + CalculateExtent(Rows, TemplateHeight, VerticalGap) + MarginBottom;

    private static double CalculateExtent(int count, double size, double gap)
    {
        var effectiveCount = Math.Max(1, count);

        return (effectiveCount * size) + ((effectiveCount - 1) * gap);
    }
}
