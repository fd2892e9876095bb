/*
 * An immutable millimetre rectangle for one slot, where right equals left plus width and bottom
 * equals top plus height.
 */
namespace TalviRen.Core.Printing;

public readonly record struct LabelSlotGeometry(
    int Index,
    int Row,
    int Column,
    double LeftMm,
    double TopMm,
    double WidthMm,
    double HeightMm)
{
    public double RightMm => LeftMm + WidthMm;

    public double BottomMm => TopMm + HeightMm;
}
