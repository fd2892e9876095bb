/*
 * Holds one cell of the layout preview: its zero-based row and column, and its left, top, width
 * and height, already multiplied by the preview scale in BuildPreview. All values are fixed at
 * construction.
 */
namespace TalviRen.App.ViewModels.WizardPages;

public sealed class LayoutPreviewItem
{
    public LayoutPreviewItem(
        int row,
        int column,
        double left,
        double top,
        double width,
        double height)
    {
        Row = row;
        Column = column;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public int Row { get; }

    public int Column { get; }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }

    // Preview coordinates are displayed as one-based row,column.
    public string DisplayText => $"{Row + 1},{Column + 1}";
}
