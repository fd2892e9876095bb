/*
 * Returns the paper's width and height as laid out for design: landscape swaps them, so 100 × 50
 * mm paper gives a design area 50 wide and 100 high.
 */
namespace TalviRen.Core.Configuration;

public static class PaperGeometry
{
    public static double GetDesignWidth(
        PaperSettings paper)
    {
        ArgumentNullException.ThrowIfNull(paper);

        return paper.Orientation == PaperOrientation.Landscape
            ? paper.Height
            : paper.Width;
    }

    public static double GetDesignHeight(
        PaperSettings paper)
    {
        ArgumentNullException.ThrowIfNull(paper);

        return paper.Orientation == PaperOrientation.Landscape
            ? paper.Width
            : paper.Height;
    }
}
