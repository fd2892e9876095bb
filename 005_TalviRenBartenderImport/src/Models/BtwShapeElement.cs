/*
 * Immutable description of one line, rectangle or ellipse on a label, with its box, stroke width
 * and rotation.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwShapeElement
{
    public string Name { get; init; } = string.Empty;
    public BtwShapeKind Kind { get; init; }
    public double XMils { get; init; }
    public double YMils { get; init; }
    public double WidthMils { get; init; }
    public double HeightMils { get; init; }
    /// <summary>
    /// Stroke defaults to half a point when not set.
    /// </summary>
    public double StrokeWidthPoints { get; init; } = 0.5;
    public double RotationDegrees { get; init; }
}

public enum BtwShapeKind
{
    Line,
    Rectangle,
    Ellipse,
}
