/*
 * Plain enums with implicit values counting up from zero, so each first member, such as TopLeft or
 * Static, is the default.
 */
namespace TalviRen.Core.Models;

public enum RectangleCorner
{
    /// <summary>
    /// Corners are listed clockwise starting at TopLeft.
    /// </summary>
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft
}

public enum TextWrappingMode
{
    NoWrap,
    Wrap
}

public enum TextFitMode
{
    Fixed,
    ShrinkToFit,
    GrowHeightToFit
}

public enum TextHorizontalAlignment
{
    Left,
    Center,
    Right
}

public enum TextVerticalAlignment
{
    Top,
    Center,
    Bottom
}

public enum ValueSourceKind
{
    Static,
    Field,
    Expression,
    Counter
}
