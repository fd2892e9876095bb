/*
 * Holds the colour, thickness and line style of a straight line element. The line runs across the
 * middle of the object's box, and the object's rotation turns it. Its setters use the same
 * normalise, compare and notify pattern as the other label objects.
 */
namespace TalviRen.Core.Models;

public sealed class LineObject : LabelObject
{
    private string _strokeColor = "#FF000000";
    private double _strokeThickness = 0.3d;
    private LabelLineStyle _lineStyle = LabelLineStyle.Solid;

    public string StrokeColor
    {
        get => _strokeColor;
        set
        {
            // Null falls back to the initial colour string.
            value ??= "#FF000000";

            // Colour strings are compared ignoring case, so a change only in letter case is
            // dropped and the old spelling is kept.
            if (string.Equals(
                _strokeColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _strokeColor = value;
            OnPropertyChanged(nameof(StrokeColor));
        }
    }

    public double StrokeThickness
    {
        get => _strokeThickness;
        set
        {
            // Thickness is clamped to 0..50 before the comparison, as for the ellipse outline.
            var clamped = Math.Clamp(
                value,
                0.0d,
                50.0d);

            if (Math.Abs(_strokeThickness - clamped) < 0.0001)
            {
                return;
            }

            _strokeThickness = clamped;
            OnPropertyChanged(nameof(StrokeThickness));
        }
    }

    public LabelLineStyle LineStyle
    {
        get => _lineStyle;
        set
        {
            if (_lineStyle == value)
            {
                return;
            }

            _lineStyle = value;
            OnPropertyChanged(nameof(LineStyle));
        }
    }
}
