namespace TalviRen.App.Views.Controls;

public enum RotationAction
{
    RotateLeft90,
    RotateRight90
}
