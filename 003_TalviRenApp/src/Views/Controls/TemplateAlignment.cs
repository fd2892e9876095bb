namespace TalviRen.App.Views.Controls;

public enum TemplateAlignment
{
    Left,
    HorizontalCenter,
    Right,
    Top,
    VerticalCenter,
    Bottom,
    Center
}
