/*
 * Holds the fill colour, outline colour, outline thickness and corner radii of a rectangle element.
 * CornerRadius is both the shared radius and the top-left radius. While UseIndividualCornerRadii is
 * off, every corner uses CornerRadius and the three other corner fields follow it; once it is on,
 * each corner keeps its own value. Its setters use the same normalise, compare and notify pattern
 * as the other label objects.
 */
namespace TalviRen.Core.Models;

public sealed class RectangleObject : LabelObject
{
    private string _fillColor = "#00FFFFFF";
    private string _strokeColor = "#FF000000";
    private double _strokeThickness = 0.3d;
    private double _cornerRadius;
    private bool _useIndividualCornerRadii;
    private double _cornerRadiusTopRight;
    private double _cornerRadiusBottomRight;
    private double _cornerRadiusBottomLeft;

    public string FillColor
    {
        get => _fillColor;
        set
        {
            // Null falls back to the initial colour string.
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

            if (AreNearlyEqual(_strokeThickness, clamped))
            {
                return;
            }

            _strokeThickness = clamped;
            OnPropertyChanged(nameof(StrokeThickness));
        }
    }

    public double CornerRadius
    {
        get => _cornerRadius;
        set
        {
            // A negative radius becomes 0.
            var clamped = Math.Max(0.0d, value);

            if (AreNearlyEqual(_cornerRadius, clamped))
            {
                return;
            }

            _cornerRadius = clamped;
            OnPropertyChanged(nameof(CornerRadius));

            // While the corners are shared, the other three corners follow the shared radius, so
            // switching to individual corners starts from the shape that was shown.
            if (!_useIndividualCornerRadii)
            {
                CornerRadiusTopRight = clamped;
                CornerRadiusBottomRight = clamped;
                CornerRadiusBottomLeft = clamped;
            }
        }
    }

    public bool UseIndividualCornerRadii
    {
        get => _useIndividualCornerRadii;
        set
        {
            if (_useIndividualCornerRadii == value)
            {
                return;
            }

            _useIndividualCornerRadii = value;
            OnPropertyChanged(nameof(UseIndividualCornerRadii));
        }
    }
    public double CornerRadiusTopRight
    {
        get => _cornerRadiusTopRight;
        set
        {
            // A negative radius becomes 0.
            var clamped = Math.Max(0.0d, value);

            if (AreNearlyEqual(_cornerRadiusTopRight, clamped))
            {
                return;
            }

            _cornerRadiusTopRight = clamped;
            OnPropertyChanged(nameof(CornerRadiusTopRight));
        }
    }

    public double CornerRadiusBottomRight
    {
        get => _cornerRadiusBottomRight;
        set
        {
            // A negative radius becomes 0.
            var clamped = Math.Max(0.0d, value);

            if (AreNearlyEqual(_cornerRadiusBottomRight, clamped))
            {
                return;
            }

            _cornerRadiusBottomRight = clamped;
            OnPropertyChanged(nameof(CornerRadiusBottomRight));
        }
    }

    public double CornerRadiusBottomLeft
    {
        get => _cornerRadiusBottomLeft;
        set
        {
            // A negative radius becomes 0.
            var clamped = Math.Max(0.0d, value);

            if (AreNearlyEqual(_cornerRadiusBottomLeft, clamped))
            {
                return;
            }

            _cornerRadiusBottomLeft = clamped;
            OnPropertyChanged(nameof(CornerRadiusBottomLeft));
        }
    }

    /// <summary>
    /// The top left always uses CornerRadius; the other corners use their own fields only while
    /// UseIndividualCornerRadii is on.
    /// </summary>
    public RectangleCornerRadii GetEffectiveCornerRadii()
    {
        return _useIndividualCornerRadii
            ? new RectangleCornerRadii(
                _cornerRadius,
                _cornerRadiusTopRight,
                _cornerRadiusBottomRight,
                _cornerRadiusBottomLeft)
            : new RectangleCornerRadii(
                _cornerRadius,
                _cornerRadius,
                _cornerRadius,
                _cornerRadius);
    }

    /// <summary>
    /// Clamps each effective radius to 0..half the shorter side of the given size, so a radius of
    /// 30 on a 40 × 20 mm box gives 10.
    /// </summary>
    public RectangleCornerRadii GetNormalizedCornerRadii(
        double width,
        double height)
    {
        var limit = Math.Max(
            0.0d,
            Math.Min(width, height) / 2.0d);

        var radii = GetEffectiveCornerRadii();

        return new RectangleCornerRadii(
            Math.Clamp(radii.TopLeft, 0.0d, limit),
            Math.Clamp(radii.TopRight, 0.0d, limit),
            Math.Clamp(radii.BottomRight, 0.0d, limit),
            Math.Clamp(radii.BottomLeft, 0.0d, limit));
    }
}
