/*
 * Label outlines; only RoundedRectangle gets a corner radius limit during validation.
 */
namespace TalviRen.Core.Configuration;

public enum LabelShapeKind
{
    Rectangle,
    RoundedRectangle,
    Ellipse
}
