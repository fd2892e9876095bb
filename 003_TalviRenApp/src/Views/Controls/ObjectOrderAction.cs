namespace TalviRen.App.Views.Controls;

public enum ObjectOrderAction
{
    BringToFront,
    BringForward,
    SendBackward,
    SendToBack
}
