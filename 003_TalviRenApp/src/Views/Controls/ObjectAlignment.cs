namespace TalviRen.App.Views.Controls;

public enum ObjectAlignment
{
    Left,
    HorizontalCenter,
    Right,
    Top,
    VerticalCenter,
    Bottom
}
