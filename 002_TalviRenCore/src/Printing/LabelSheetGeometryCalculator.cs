/*
 * Builds a LabelSheetGeometry from paper settings and a label layout. The design sheet size comes
 * from PaperGeometry, and the layout is passed through for the grid values.
 */
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;

namespace TalviRen.Core.Printing;

public static class LabelSheetGeometryCalculator
{
    public static LabelSheetGeometry Calculate(
        PaperSettings paper,
        LabelLayout layout)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(layout);

        var designWidth = PaperGeometry.GetDesignWidth(paper);
        var designHeight = PaperGeometry.GetDesignHeight(paper);

        return new LabelSheetGeometry(
            designWidth,
            designHeight,
            layout);
    }
}
