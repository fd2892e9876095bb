/*
 * Holds the fill colour, outline colour, outline thickness and line style of an ellipse element.
 * Its setters use the same normalise, compare and notify pattern as the other label objects.
 */
namespace TalviRen.Core.Models;

public sealed class EllipseObject : LabelObject
{
    private string _fillColor = "#00FFFFFF";
    private string _strokeColor = "#FF000000";
    private double _strokeThickness = 0.3d;
    private LabelLineStyle _lineStyle = LabelLineStyle.Solid;

    public string FillColor
    {
        get => _fillColor;
        set
        {
            // Null falls back to the initial fill string.
            value ??= "#00FFFFFF";

            // Colour strings are compared ignoring case, so a change only in letter case is
            // dropped and the old spelling is kept.
            if (string.Equals(
                _fillColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _fillColor = value;
            OnPropertyChanged(nameof(FillColor));
        }
    }

    public string StrokeColor
    {
        get => _strokeColor;
        set
        {
            // Null falls back to the initial outline colour string, with the same case-insensitive
            // comparison.
            value ??= "#FF000000";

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
            // Thickness is clamped to 0..50 before the comparison, so -1 becomes 0, which is
            // allowed, and 80 becomes 50. Differences under 0.0001 are ignored.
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
