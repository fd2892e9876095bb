/*
 * Immutable radius of each corner of a rectangle in millimetres, listed clockwise from the top left
 * like RectangleCorner, and compared by value.
 */
namespace TalviRen.Core.Models;

public readonly record struct RectangleCornerRadii(
    double TopLeft,
    double TopRight,
    double BottomRight,
    double BottomLeft)
{
    /// <summary>
    /// Multiplies every radius by the factor, for example to turn millimetres into screen units.
    /// </summary>
    public RectangleCornerRadii Scale(double factor)
    {
        return new RectangleCornerRadii(
            TopLeft * factor,
            TopRight * factor,
            BottomRight * factor,
            BottomLeft * factor);
    }
}
