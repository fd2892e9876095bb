namespace TalviRen.App.Views.Controls;

public enum SameSizeMode
{
    Width,
    Height,
    Both
}
