namespace TalviRen.App.Views.Controls;

public enum ResizeHandle
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
