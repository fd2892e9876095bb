namespace TalviRen.App.Views.Controls;

public enum DesignerTool
{
    Select,
    Hand,
    Rectangle,
    Text,
    Barcode,
    Line,
    Ellipse,
    Image
}
