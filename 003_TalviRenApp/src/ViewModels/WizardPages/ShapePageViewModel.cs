/*
 * Edits the shape part of a shared label definition and keeps a scaled preview of the sheet. Text
 * fields are parsed first in the current culture and then in the invariant culture, and only
 * values that parse and pass the sign rule are written into the definition's shape settings; each
 * field keeps its own error. Shape, outline and hole setters write straight to those settings and
 * then raise the flag, preview and validation properties that depend on them. ValidationMessage
 * recomputes the first problem on every read, so IsValid and StatusMessage follow it. The
 * constructor loads the field texts before RefreshFromDefinition builds the first preview.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;

namespace TalviRen.App.ViewModels.WizardPages;

/// <summary>
/// ViewModel tvaru a okraje štítku pro průvodce vytvořením štítku.
/// </summary>
public sealed class ShapePageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Serves two purposes: it is the threshold in AreEqual for preview sizes, and it is the slack
    /// in the maximum checks in ValidationMessage, so a radius 0.0005 mm over its limit still
    /// counts as valid.
    /// </summary>
    private const double Tolerance = 0.001;
    /// <summary>
    /// Caps the number of preview rectangles. A 30 × 20 layout has 600 cells, but only the first
    /// 400, filled row by row, are added.
    /// </summary>
    private const int MaximumPreviewItems = 400;

    private readonly PaperSettings _paper;
    private readonly LabelLayout _layout;
    /// <summary>
    /// Every valid edit from this page is written into this object taken from the definition, not
    /// into a private copy held by the view model.
    /// </summary>
    private readonly LabelShapeSettings _shape;

    /// <summary>
    /// Holds the raw text exactly as typed, even when it is invalid, so a bad entry stays visible.
    /// Meanwhile _shape keeps the last value that parsed.
    /// </summary>
    private string _cornerRadiusText = string.Empty;
    private string _outlineThicknessText = string.Empty;
    private string _holeDiameterText = string.Empty;
    /// <summary>
    /// A null value means the field is fine. Otherwise it holds the localized message that
    /// ValidationMessage returns for this field.
    /// </summary>
    private string? _cornerRadiusError;
    private string? _outlineThicknessError;
    private string? _holeDiameterError;
    private double _previewPaperWidth;
    private double _previewPaperHeight;
    /// <summary>
    /// Converts millimetres to preview pixels and is set only by BuildPreview. It is 0 when the
    /// paper size is not positive, which leaves the preview empty and all scaled sizes at 0.
    /// </summary>
    private double _previewScale;

    /// <summary>
    /// Položky náhledu jednotlivých štítků na papíře.
    /// Jejich pozice a velikost jsou už převedené na preview pixely.
    /// </summary>
    public ObservableCollection<ShapePreviewItem> PreviewItems { get; } = new();

    public ShapePageViewModel(NewLabelDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        _paper = definition.Paper;
        _layout = definition.Layout;
        _shape = definition.Shape;

        // Only solid and dashed lines are offered as outline styles.
        OutlineStyles = new ObservableCollection<OutlineLineStyle>
        {
            OutlineLineStyle.Solid,
            OutlineLineStyle.Dash
        };

        // Fills the texts and validates them first, so the error fields are set before
        // RefreshFromDefinition builds the preview and raises validation.
        LoadCurrentSettings();
        RefreshFromDefinition();
    }

    /// <summary>
    /// Dostupné styly čáry okraje.
    /// </summary>
    public ObservableCollection<OutlineLineStyle> OutlineStyles { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Aktuálně vybraný tvar štítku.
    /// </summary>
    public LabelShapeKind SelectedShape
    {
        get => _shape.Shape;
        set
        {
            // Returns early when the shape is unchanged, so repeated writes from the radio-button
            // bindings raise no extra notifications.
            if (_shape.Shape == value)
            {
                return;
            }

            _shape.Shape = value;
            OnPropertyChanged();
            // All three radio flags are derived from SelectedShape, so all three are raised; this
            // lets the previously checked button clear.
            RaiseShapeSelectionProperties();
            // Validity depends on the shape, because the radius is checked only for a rounded
            // rectangle and the hole only for an ellipse.
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// RadioButton hodnota pro obdélník.
    /// </summary>
    public bool IsRectangleSelected
    {
        get => SelectedShape == LabelShapeKind.Rectangle;
        set
        {
            // A false value is ignored. Only the button being checked changes the shape, so
            // clearing the old button cannot reset the selection.
            if (value)
            {
                SelectedShape = LabelShapeKind.Rectangle;
            }
        }
    }

    /// <summary>
    /// RadioButton hodnota pro zaoblený obdélník.
    /// </summary>
    public bool IsRoundedRectangleSelected
    {
        get => SelectedShape == LabelShapeKind.RoundedRectangle;
        set
        {
            if (value)
            {
                SelectedShape = LabelShapeKind.RoundedRectangle;
            }
        }
    }

    /// <summary>
    /// RadioButton hodnota pro elipsu.
    /// </summary>
    public bool IsEllipseSelected
    {
        get => SelectedShape == LabelShapeKind.Ellipse;
        set
        {
            if (value)
            {
                SelectedShape = LabelShapeKind.Ellipse;
            }
        }
    }

    /// <summary>
    /// Zda se má tisknout okraj štítku.
    /// </summary>
    public bool PrintOutline
    {
        get => _shape.PrintOutline;
        set
        {
            if (_shape.PrintOutline == value)
            {
                return;
            }

            _shape.PrintOutline = value;
            OnPropertyChanged();
            // Raised here because PreviewOutlineThickness drops to 0 when the outline is switched
            // off.
            OnPropertyChanged(nameof(PreviewOutlineThickness));
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// Vybraný styl čáry okraje.
    /// </summary>
    public OutlineLineStyle SelectedOutlineStyle
    {
        get => _shape.OutlineStyle;
        set
        {
            if (_shape.OutlineStyle == value)
            {
                return;
            }

            _shape.OutlineStyle = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PreviewDashArray));
        }
    }

    /// <summary>
    /// Zda elipsa používá vyříznutý otvor.
    /// </summary>
    public bool HasHole
    {
        get => _shape.HasHole;
        set
        {
            if (_shape.HasHole == value)
            {
                return;
            }

            _shape.HasHole = value;
            OnPropertyChanged();
            // Raises validation because the hole checks in ValidationMessage apply only while
            // HasHole is true.
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// Zadaný text poloměru zaoblení rohů štítku.
    /// </summary>
    public string CornerRadiusText
    {
        get => _cornerRadiusText;
        set
        {
            if (_cornerRadiusText == value)
            {
                return;
            }

            _cornerRadiusText = value;
            OnPropertyChanged();
            // Parses on every change. Invalid text only sets CornerRadiusError and leaves
            // _shape.CornerRadius at its last valid value.
            ValidateAndApplyCornerRadius();
        }
    }

    /// <summary>
    /// Zadaný text tloušťky okraje.
    /// </summary>
    public string OutlineThicknessText
    {
        get => _outlineThicknessText;
        set
        {
            if (_outlineThicknessText == value)
            {
                return;
            }

            _outlineThicknessText = value;
            OnPropertyChanged();
            ValidateAndApplyOutlineThickness();
        }
    }

    /// <summary>
    /// Zadaný text průměru otvoru elipsy.
    /// </summary>
    public string HoleDiameterText
    {
        get => _holeDiameterText;
        set
        {
            if (_holeDiameterText == value)
            {
                return;
            }

            _holeDiameterText = value;
            OnPropertyChanged();
            ValidateAndApplyHoleDiameter();
        }
    }

    /// <summary>
    /// Chybová zpráva pro poloměr zaoblení.
    /// </summary>
    public string? CornerRadiusError
    {
        get => _cornerRadiusError;
        private set
        {
            if (_cornerRadiusError == value)
            {
                return;
            }

            _cornerRadiusError = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasCornerRadiusError));
            // The error text feeds ValidationMessage, so every change to it re-raises the overall
            // validity.
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// Chybová zpráva pro tloušťku okraje.
    /// </summary>
    public string? OutlineThicknessError
    {
        get => _outlineThicknessError;
        private set
        {
            if (_outlineThicknessError == value)
            {
                return;
            }

            _outlineThicknessError = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasOutlineThicknessError));
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// Chybová zpráva pro průměr otvoru.
    /// </summary>
    public string? HoleDiameterError
    {
        get => _holeDiameterError;
        private set
        {
            if (_holeDiameterError == value)
            {
                return;
            }

            _holeDiameterError = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasHoleDiameterError));
            RaiseValidationProperties();
        }
    }

    /// <summary>
    /// A message that is empty or only whitespace counts as no error.
    /// </summary>
    public bool HasCornerRadiusError => !string.IsNullOrWhiteSpace(CornerRadiusError);

    public bool HasOutlineThicknessError => !string.IsNullOrWhiteSpace(OutlineThicknessError);

    public bool HasHoleDiameterError => !string.IsNullOrWhiteSpace(HoleDiameterError);

    /// <summary>
    /// Šířka papíru v mm.
    /// </summary>
    public double PaperWidth => PaperGeometry.GetDesignWidth(_paper);

    /// <summary>
    /// Výška papíru v mm.
    /// </summary>
    public double PaperHeight => PaperGeometry.GetDesignHeight(_paper);

    /// <summary>
    /// Šířka jednoho štítku.
    /// </summary>
    public double TemplateWidth => _layout.TemplateWidth;

    /// <summary>
    /// Výška jednoho štítku.
    /// </summary>
    public double TemplateHeight => _layout.TemplateHeight;

    /// <summary>
    /// Text velikosti papíru.
    /// </summary>
    public string PageSizeText => $"{PaperWidth:0.##} × {PaperHeight:0.##} mm";

    /// <summary>
    /// Text velikosti štítku.
    /// </summary>
    public string TemplateSizeText => $"{TemplateWidth:0.##} × {TemplateHeight:0.##} mm";

    /// <summary>
    /// Šířka preview papíru v WPF pixelech.
    /// </summary>
    public double PreviewPaperWidth
    {
        get => _previewPaperWidth;
        private set
        {
            // Ignores changes smaller than Tolerance (0.001 px), so rebuilding a preview of the
            // same size raises nothing.
            if (AreEqual(_previewPaperWidth, value))
            {
                return;
            }

            _previewPaperWidth = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Výška preview papíru v WPF pixelech.
    /// </summary>
    public double PreviewPaperHeight
    {
        get => _previewPaperHeight;
        private set
        {
            if (AreEqual(_previewPaperHeight, value))
            {
                return;
            }

            _previewPaperHeight = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Preview zaoblení v WPF pixelech.
    /// </summary>
    public double PreviewCornerRadius => Math.Max(0, _shape.CornerRadius * _previewScale);

    /// <summary>
    /// Preview průměru otvoru v WPF pixelech.
    /// </summary>
    public double PreviewHoleDiameter => Math.Max(0, _shape.HoleDiameter * _previewScale);

    /// <summary>
    /// Preview šířky okraje v WPF pixelech.
    /// </summary>
    public double PreviewOutlineThickness
    {
        get
        {
            if (!PrintOutline)
            {
                return 0;
            }

            // Keeps the outline at least 0.5 px wide so it stays visible. For example, 0.2 mm at a
            // scale of 0.438 gives 0.088 px, which is raised to 0.5.
            return Math.Max(0.5, _shape.OutlineThickness * _previewScale);
        }
    }

    /// <summary>
    /// Dash array pro náhled okraje.
    /// </summary>
    public System.Windows.Media.DoubleCollection PreviewDashArray
    {
        get
        {
            if (SelectedOutlineStyle != OutlineLineStyle.Dash)
            {
                // An empty collection produces a solid line.
                return new System.Windows.Media.DoubleCollection();
            }

            // A dash of 5 followed by a gap of 3.
            return new System.Windows.Media.DoubleCollection { 5.0, 3.0 };
        }
    }

    /// <summary>
    /// Zda jsou zadané hodnoty tvaru platné.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(ValidationMessage);

    public bool HasValidationError => !IsValid;

    /// <summary>
    /// Hlášení o platnosti aktuálního tvaru.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            // The checks run in a fixed order and the first failure wins: paper, then label size,
            // then radius, then outline, then hole.
            if (PaperWidth <= 0 || PaperHeight <= 0)
            {
                return TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_InvalidPaper");
            }

            if (TemplateWidth <= 0 || TemplateHeight <= 0)
            {
                return TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_InvalidLabel");
            }

            if (IsRoundedRectangleSelected)
            {
                // The parse error is reported before the range check, because _shape still holds
                // the last valid number and not the text now shown.
                if (HasCornerRadiusError)
                {
                    return CornerRadiusError!;
                }

                // The radius may be at most half the shorter side of the label. For a 60 × 40
                // label the limit is 20, so 20.0005 passes and 20.01 fails.
                double maxRadius = Math.Min(TemplateWidth, TemplateHeight) / 2.0;
                if (_shape.CornerRadius > maxRadius + Tolerance)
                {
                    return TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_RadiusMaximum", maxRadius);
                }
            }

            if (PrintOutline)
            {
                if (HasOutlineThicknessError)
                {
                    return OutlineThicknessError!;
                }

                // The outline thickness uses the same half-of-shorter-side limit as the corner
                // radius.
                double maxOutline = Math.Min(TemplateWidth, TemplateHeight) / 2.0;
                if (_shape.OutlineThickness > maxOutline + Tolerance)
                {
                    return TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_BorderTooThick");
                }
            }

            if (IsEllipseSelected && HasHole)
            {
                if (HasHoleDiameterError)
                {
                    return HoleDiameterError!;
                }

                // The hole limit is the full shorter side, because the value is a diameter rather
                // than a radius.
                double maxHole = Math.Min(TemplateWidth, TemplateHeight);
                if (_shape.HoleDiameter > maxHole + Tolerance)
                {
                    return TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_HoleMaximum", maxHole);
                }
            }

            // An empty string is the only value that IsValid treats as valid.
            return string.Empty;
        }
    }

    /// <summary>
    /// Stavová zpráva kroku.
    /// </summary>
    public string StatusMessage => IsValid
        ? TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_Fits")
        : ValidationMessage;

    /// <summary>
    /// Znovu načte hodnoty z definice a přestaví náhled.
    /// </summary>
    public void RefreshFromDefinition()
    {
        // These properties read paper and layout live, so raising them makes bindings pick up any
        // changes to those objects.
        OnPropertyChanged(nameof(PaperWidth));
        OnPropertyChanged(nameof(PaperHeight));
        OnPropertyChanged(nameof(TemplateWidth));
        OnPropertyChanged(nameof(TemplateHeight));
        OnPropertyChanged(nameof(PageSizeText));
        OnPropertyChanged(nameof(TemplateSizeText));

        // BuildPreview must run first, because it sets _previewScale, which the preview sizes
        // raised next depend on.
        BuildPreview();
        RaisePreviewProperties();
        RaiseValidationProperties();
    }

    private void LoadCurrentSettings()
    {
        // The backing fields are set directly to avoid a notification and a second validation for
        // each field. Numbers keep at most two decimals, so 3 shows as "3" and 1.5 uses the
        // culture's decimal separator.
        _cornerRadiusText = FormatNumber(_shape.CornerRadius);
        _outlineThicknessText = FormatNumber(_shape.OutlineThickness);
        _holeDiameterText = FormatNumber(_shape.HoleDiameter);

        // Re-parsing the formatted text writes it back into _shape, so a stored radius of 1.234
        // becomes 1.23. A stored thickness or hole diameter of 0 shows an error straight away.
        ValidateAndApplyCornerRadius();
        ValidateAndApplyOutlineThickness();
        ValidateAndApplyHoleDiameter();
    }

    private void ValidateAndApplyCornerRadius()
    {
        // The corner radius may be zero, while the outline thickness and hole diameter must be
        // strictly positive.
        if (!TryParseNonNegativeNumber(
            CornerRadiusText,
            TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_Field_CornerRadius"),
            out double value,
            out string? error))
        {
            CornerRadiusError = error;
            return;
        }

        CornerRadiusError = null;
        _shape.CornerRadius = value;

        OnPropertyChanged(nameof(PreviewCornerRadius));
        RaiseValidationProperties();
    }

    private void ValidateAndApplyOutlineThickness()
    {
        if (!TryParsePositiveNumber(
            OutlineThicknessText,
            TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_Field_BorderThickness"),
            out double value,
            out string? error))
        {
            OutlineThicknessError = error;
            return;
        }

        OutlineThicknessError = null;
        _shape.OutlineThickness = value;

        OnPropertyChanged(nameof(PreviewOutlineThickness));
        RaiseValidationProperties();
    }

    private void ValidateAndApplyHoleDiameter()
    {
        if (!TryParsePositiveNumber(
            HoleDiameterText,
            TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Shape_Field_HoleDiameter"),
            out double value,
            out string? error))
        {
            HoleDiameterError = error;
            return;
        }

        HoleDiameterError = null;
        _shape.HoleDiameter = value;

        OnPropertyChanged(nameof(PreviewHoleDiameter));
        RaiseValidationProperties();
    }

    private void BuildPreview()
    {
        // The preview is rebuilt from scratch on each refresh rather than updated in place.
        PreviewItems.Clear();

        CalculatePreviewSize(out double paperWidth, out double paperHeight, out double scale);

        _previewScale = scale;
        PreviewPaperWidth = paperWidth;
        PreviewPaperHeight = paperHeight;

        // The scale is 0 when the paper size is not positive, and in that case, or when the layout
        // has no cells or no label size, the preview stays empty.
        if (scale <= 0 || _layout.Rows < 1 || _layout.Columns < 1 || TemplateWidth <= 0 || TemplateHeight <= 0)
        {
            return;
        }

        int created = 0;

        for (int row = 0; row < _layout.Rows; row++)
        {
            for (int column = 0; column < _layout.Columns; column++)
            {
                // Returning here ends the whole build, so once the cap is reached no further rows
                // are added.
                if (created >= MaximumPreviewItems)
                {
                    return;
                }

                // Positions are measured in millimetres from the paper's top-left corner and then
                // scaled. With a left margin of 5, a label width of 60 and a gap of 2, column 2
                // starts at 5 + 2 × 62 = 129 mm, which is about 56.5 px at a scale of 0.438.
                double left = (_layout.MarginLeft + column * (TemplateWidth + _layout.HorizontalGap)) * scale;
                double top = (_layout.MarginTop + row * (TemplateHeight + _layout.VerticalGap)) * scale;

                PreviewItems.Add(new ShapePreviewItem(
                    row,
                    column,
                    left,
                    top,
                    TemplateWidth * scale,
                    TemplateHeight * scale));

                created++;
            }
        }
    }

    private void CalculatePreviewSize(out double width, out double height, out double scale)
    {
        PreviewSize size = WizardPreviewMetrics.Calculate(PaperWidth, PaperHeight);
        width = size.Width;
        height = size.Height;
        scale = size.Scale;
    }

    private void RaiseShapeSelectionProperties()
    {
        OnPropertyChanged(nameof(IsRectangleSelected));
        OnPropertyChanged(nameof(IsRoundedRectangleSelected));
        OnPropertyChanged(nameof(IsEllipseSelected));
    }

    private void RaisePreviewProperties()
    {
        OnPropertyChanged(nameof(PreviewCornerRadius));
        OnPropertyChanged(nameof(PreviewHoleDiameter));
        OnPropertyChanged(nameof(PreviewOutlineThickness));
        OnPropertyChanged(nameof(PreviewDashArray));
    }

    private void RaiseValidationProperties()
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(HasValidationError));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(StatusMessage));
    }

    private static bool TryParseNonNegativeNumber(
        string? text,
        string fieldName,
        out double value,
        out string? error)
    {
        // Blank or unreadable text fails with a message that names the field.
        if (!TryParseNumber(text, out value))
        {
            error = TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_FieldValidNumber", fieldName);
            return false;
        }

        if (value < 0)
        {
            error = TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_FieldNonNegative", fieldName);
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryParsePositiveNumber(
        string? text,
        string fieldName,
        out double value,
        out string? error)
    {
        if (!TryParseNumber(text, out value))
        {
            error = TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_FieldValidNumber", fieldName);
            return false;
        }

        if (value <= 0)
        {
            error = TalviRen.App.Services.Localization.UiLanguageService.Format("Wizard_Shape_FieldPositive", fieldName);
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// In a culture that uses a comma as the decimal separator, "1,5" parses on the first attempt
    /// and "1.5" through the invariant fallback. NumberStyles.Float allows a sign, surrounding
    /// spaces and an exponent, but no thousands separators.
    /// </summary>
    private static bool TryParseNumber(string? text, out double value)
    {
        // Blank or whitespace-only text fails with a value of 0.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return false;
        }

        if (double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.CurrentCulture,
            out value))
        {
            return true;
        }

        return double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    private static string FormatNumber(double value)
    {
        return value.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private static bool AreEqual(double first, double second)
    {
        return Math.Abs(first - second) < Tolerance;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when the method is called from a
    /// setter without arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Jedna položka náhledu tvaru.
/// </summary>
public sealed class ShapePreviewItem
{
    /// <summary>
    /// Holds one label cell's zero-based row and column, plus its position and size in preview
    /// pixels measured from the paper's top-left corner.
    /// </summary>
    public ShapePreviewItem(int row, int column, double left, double top, double width, double height)
    {
        Row = row;
        Column = column;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public int Row { get; }

    public int Column { get; }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }
}
