/*
 * Describes a sheet divided into a grid of same-sized label slots and works out the millimetre
 * rectangle of any slot. The constructor copies the row and column counts, margins, template size
 * and pitches out of the layout, so later edits to that layout do not reach this instance. Slots
 * are numbered row by row, left to right. GetSlot(index) turns a flat index into a row and column
 * and hands off to GetSlot(row, column), which offsets each slot from the top-left margin by whole
 * pitches.
 */
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;

namespace TalviRen.Core.Printing;

public sealed class LabelSheetGeometry
{
    /// <summary>
    /// The constructor is internal, so code outside the assembly gets instances through
    /// LabelSheetGeometryCalculator.Calculate.
    /// </summary>
    internal LabelSheetGeometry(
        double designPaperWidthMm,
        double designPaperHeightMm,
        LabelLayout layout)
    {
        DesignPaperWidthMm = designPaperWidthMm;
        DesignPaperHeightMm = designPaperHeightMm;

        // Zero or negative counts become 1, so the grid always has at least one slot and GetSlot
        // never divides by a zero column count.
        Rows = Math.Max(1, layout.Rows);
        Columns = Math.Max(1, layout.Columns);
        // checked makes an oversized product throw OverflowException instead of wrapping to a
        // wrong slot count.
        TotalSlots = checked(Rows * Columns);

        MarginLeftMm = layout.MarginLeft;
        MarginTopMm = layout.MarginTop;

        TemplateWidthMm = layout.TemplateWidth;
        TemplateHeightMm = layout.TemplateHeight;

        // A pitch is the distance from one slot's origin to the next, not the gap between slots,
        // and it is used exactly as given.
        HorizontalPitchMm = layout.HorizontalPitch;
        VerticalPitchMm = layout.VerticalPitch;
    }

    public double DesignPaperWidthMm { get; }

    public double DesignPaperHeightMm { get; }

    public int Rows { get; }

    public int Columns { get; }

    public int TotalSlots { get; }

    public double MarginLeftMm { get; }

    public double MarginTopMm { get; }

    public double TemplateWidthMm { get; }

    public double TemplateHeightMm { get; }

    public double HorizontalPitchMm { get; }

    public double VerticalPitchMm { get; }

    public LabelSlotGeometry GetSlot(int index)
    {
        if (index < 0 || index >= TotalSlots)
        {
            throw new ArgumentOutOfRangeException(
                nameof(index),
                index,
                $"Slot index must be between 0 and {TotalSlots - 1}.");
        }

        // Row-major mapping: with 3 columns, index 7 gives row 7 / 3 = 2 and column 7 % 3 = 1.
        var row = index / Columns;
        var column = index % Columns;

        return GetSlot(row, column);
    }

    public LabelSlotGeometry GetSlot(int row, int column)
    {
        if (row < 0 || row >= Rows)
        {
            throw new ArgumentOutOfRangeException(nameof(row));
        }

        if (column < 0 || column >= Columns)
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }

        // The index is recomputed here so a slot carries the same flat index whichever overload
        // produced it.
        var index = checked(row * Columns + column);

        // With a left margin of 5 and a pitch of 40, column 1 starts at 45. Every slot gets the
        // template width and height, so all slots are the same size.
        var left = MarginLeftMm + column * HorizontalPitchMm;
        var top = MarginTopMm + row * VerticalPitchMm;

        return new LabelSlotGeometry(
            index,
            row,
            column,
            left,
            top,
            TemplateWidthMm,
            TemplateHeightMm);
    }
}
