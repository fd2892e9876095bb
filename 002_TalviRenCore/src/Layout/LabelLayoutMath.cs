/*
 * Works out the layout values the new-label wizard derives from the oriented paper size. A fitted
 * template shares the space left after margins and gaps equally between the columns and rows. A
 * distributed gap shares the space left after margins and templates equally between the gaps; it
 * can come out negative when the templates do not fit, and it is 0 for a single column or row.
 */
using TalviRen.Core.Configuration;

namespace TalviRen.Core.Layout;

public static class LabelLayoutMath
{
    public static FittedTemplateSize CalculateFittedTemplateSize(
        PaperSettings paper,
        LabelLayout layout)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(layout);

        var columns = Math.Max(1, layout.Columns);
        var rows = Math.Max(1, layout.Rows);

        var availableWidth =
            PaperGeometry.GetDesignWidth(paper) -
            layout.MarginLeft -
            layout.MarginRight -
            ((columns - 1) * layout.HorizontalGap);

        var availableHeight =
            PaperGeometry.GetDesignHeight(paper) -
            layout.MarginTop -
            layout.MarginBottom -
            ((rows - 1) * layout.VerticalGap);

        return new FittedTemplateSize(
            availableWidth / columns,
            availableHeight / rows);
    }

    public static DistributedGapSize CalculateDistributedGaps(
        PaperSettings paper,
        LabelLayout layout)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(layout);

        var columns = Math.Max(1, layout.Columns);
        var rows = Math.Max(1, layout.Rows);

        var horizontalGap = columns <= 1
            ? 0d
            : (PaperGeometry.GetDesignWidth(paper) -
                layout.MarginLeft -
                layout.MarginRight -
                (columns * layout.TemplateWidth)) / (columns - 1);

        var verticalGap = rows <= 1
            ? 0d
            : (PaperGeometry.GetDesignHeight(paper) -
                layout.MarginTop -
                layout.MarginBottom -
                (rows * layout.TemplateHeight)) / (rows - 1);

        return new DistributedGapSize(horizontalGap, verticalGap);
    }
}
