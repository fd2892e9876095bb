/*
 * Ways a label grid is sized: fit labels to the page, distribute gaps, or set everything manually.
 */
namespace TalviRen.Core.Layout;

public enum LayoutSizingMode
{
    FitLabelsToPage,
    DistributeGaps,
    FullyManual
}
