/*
 * Shows a read-only summary of the shared label definition and never writes back to it. Each text
 * property reads printer, paper, layout or shape live and turns it into a localized string.
 * RefreshFromDefinition rebuilds the same scaled label grid as the shape step and then raises
 * every property. It must be called again after the definition changes, because nothing here
 * watches for those changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;

namespace TalviRen.App.ViewModels.WizardPages;

/// <summary>
/// ViewModel shrnutí definice štítku. Neřeší změny ani navigaci.
/// </summary>
public sealed class SummaryPageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Uses the same 400-item cap as the shape step, so both previews stop at the same cell.
    /// </summary>
    private const int MaximumPreviewItems = 400;
    /// <summary>
    /// The minimum change, in preview pixels, that makes PreviewPaperWidth or PreviewPaperHeight
    /// raise a notification.
    /// </summary>
    private const double Tolerance = 0.001;

    private readonly NewLabelDefinition _definition;
    private double _previewPaperWidth;
    private double _previewPaperHeight;
    private double _previewScale;

    public ObservableCollection<SummaryPreviewItem> PreviewItems { get; } = new();

    public SummaryPageViewModel(NewLabelDefinition definition)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        RefreshFromDefinition();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// These accessors go through _definition on every read, so every text reflects the
    /// definition's current parts.
    /// </summary>
    private PrinterConfiguration Printer => _definition.Printer;

    private PaperSettings Paper => _definition.Paper;

    private LabelLayout Layout => _definition.Layout;

    private LabelShapeSettings Shape => _definition.Shape;

    public string PrinterModeText => TalviRen.App.Services.Localization.UiLanguageService.GetString(Printer.DesignOnly
        ? "Summary_DesignOnly"
        : "Summary_WindowsPrinter");

    public string PrinterNameText
    {
        get
        {
            // In design-only mode the summary shows that no printer is selected, even if a printer
            // name is stored.
            if (Printer.DesignOnly)
            {
                return TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_NoPrinterSelected");
            }

            return string.IsNullOrWhiteSpace(Printer.PrinterName)
                ? TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_NotSelected")
                : Printer.PrinterName!;
        }
    }

    /// <summary>
    /// Shows "not selected" when ResolutionDpi holds no int value.
    /// </summary>
    public string ResolutionText => Printer.ResolutionDpi is int dpi
        ? $"{dpi} DPI"
        : TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_NotSelected");

    public string PaperNameText => string.IsNullOrWhiteSpace(Paper.Name)
        ? TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_UserDefined")
        : Paper.Name;

    /// <summary>
    /// Shows the stored paper width and height, while the preview is sized from the design width
    /// and height from PaperGeometry.
    /// </summary>
    public string PaperSizeText => $"{Paper.Width:0.##} × {Paper.Height:0.##} mm";

    /// <summary>
    /// Any orientation other than Portrait is shown as landscape.
    /// </summary>
    public string OrientationText => TalviRen.App.Services.Localization.UiLanguageService.GetString(
        Paper.Orientation == PaperOrientation.Portrait
            ? "Wizard_Paper_Portrait"
            : "Wizard_Paper_Landscape");

    public string LayoutModeText
    {
        get
        {
            // Any sizing mode not listed here falls back to the manual-size text.
            return TalviRen.App.Services.Localization.UiLanguageService.GetString(Layout.SizingMode switch
            {
                LayoutSizingMode.FitLabelsToPage => "Summary_LayoutFit",
                LayoutSizingMode.DistributeGaps => "Summary_LayoutDistribute",
                LayoutSizingMode.FullyManual => "Summary_LayoutManual",
                _ => "Summary_LayoutManual"
            });
        }
    }

    public string RowsColumnsText => TalviRen.App.Services.Localization.UiLanguageService.Format(
        "Summary_RowsColumns",
        Layout.Rows,
        Layout.Columns);

    public string MarginsText => TalviRen.App.Services.Localization.UiLanguageService.Format(
        "Summary_Margins",
        Layout.MarginLeft,
        Layout.MarginTop,
        Layout.MarginRight,
        Layout.MarginBottom);

    public string TemplateSizeText => $"{Layout.TemplateWidth:0.##} × {Layout.TemplateHeight:0.##} mm";

    public string GapText => $"{Layout.HorizontalGap:0.##} × {Layout.VerticalGap:0.##} mm";

    /// <summary>
    /// Any shape value not listed here is shown as a rectangle.
    /// </summary>
    public string ShapeText => TalviRen.App.Services.Localization.UiLanguageService.GetString(Shape.Shape switch
    {
        LabelShapeKind.Rectangle => "Summary_Rectangle",
        LabelShapeKind.RoundedRectangle => "Summary_RoundedRectangle",
        LabelShapeKind.Ellipse => "Summary_Ellipse",
        _ => "Summary_Rectangle"
    });

    public bool IsRectangle => Shape.Shape == LabelShapeKind.Rectangle;

    public bool IsRoundedRectangle => Shape.Shape == LabelShapeKind.RoundedRectangle;

    public bool IsEllipse => Shape.Shape == LabelShapeKind.Ellipse;

    /// <summary>
    /// A rounded rectangle shows its corner radius, an ellipse shows its hole diameter or "no
    /// hole", and a rectangle shows that there are no further options.
    /// </summary>
    public string ShapeOptionText => IsRoundedRectangle
        ? TalviRen.App.Services.Localization.UiLanguageService.Format("Summary_CornerRadius", Shape.CornerRadius)
        : IsEllipse
            ? Shape.HasHole
                ? TalviRen.App.Services.Localization.UiLanguageService.Format("Summary_HoleDiameter", Shape.HoleDiameter)
                : TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_NoHole")
            : TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_NoAdditionalOptions");

    public string BorderText => Shape.PrintOutline
        ? TalviRen.App.Services.Localization.UiLanguageService.Format(
            "Summary_BorderPrint",
            Shape.OutlineThickness,
            TalviRen.App.Services.Localization.UiLanguageService.GetString(
                Shape.OutlineStyle == OutlineLineStyle.Dash ? "Summary_LineStyle_Dash" : "Summary_LineStyle_Solid"))
        : TalviRen.App.Services.Localization.UiLanguageService.GetString("Summary_BorderDoNotPrint");

    /// <summary>
    /// Šířka preview papíru v WPF pixelech.
    /// </summary>
    public double PreviewPaperWidth
    {
        get => _previewPaperWidth;
        private set
        {
            if (AreEqual(_previewPaperWidth, value)) return;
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
            if (AreEqual(_previewPaperHeight, value)) return;
            _previewPaperHeight = value;
            OnPropertyChanged();
        }
    }

    public double PreviewCornerRadius => Math.Max(0, Shape.CornerRadius * _previewScale);

    public double PreviewPrintOutlineThickness
    {
        get
        {
            if (!Shape.PrintOutline) return 0;
            // Keeps the outline at least 0.5 px wide so it stays visible in the preview; a 0.5 mm
            // border at a scale of 0.438 gives 0.219 px, which is raised to 0.5.
            return Math.Max(0.5, Shape.OutlineThickness * _previewScale);
        }
    }

    public DoubleCollection PreviewDashArray
    {
        get
        {
            // Returns an empty collection, meaning a solid line, whenever the outline is off or is
            // not dashed.
            if (!Shape.PrintOutline || Shape.OutlineStyle != OutlineLineStyle.Dash)
            {
                return new DoubleCollection();
            }

            return new DoubleCollection { 5.0, 3.0 };
        }
    }

    public double PreviewHoleDiameter => Math.Max(0, Shape.HoleDiameter * _previewScale);

    /// <summary>
    /// The hole is shown only for an ellipse that has HasHole set.
    /// </summary>
    public bool ShowHole => IsEllipse && Shape.HasHole;

    public string StatusText => TalviRen.App.Services.Localization.UiLanguageService.GetString("Wizard_Summary_Intro");

    /// <summary>
    /// Přenastaví ViewModel z definice. Hodnoty nemění, jen je znovu přečte.
    /// </summary>
    public void RefreshFromDefinition()
    {
        // The preview is built before the properties are raised, because the preview sizes read
        // the _previewScale that BuildPreview sets.
        BuildPreview();
        RaiseAllProperties();
    }

    private void BuildPreview()
    {
        PreviewItems.Clear();
        CalculatePreviewSize(
            out double paperWidth,
            out double paperHeight,
            out double scale);

        _previewScale = scale;
        PreviewPaperWidth = paperWidth;
        PreviewPaperHeight = paperHeight;

        // Nothing is drawn when the scale is 0 or when the layout has no rows, no columns or no
        // label size.
        if (scale <= 0 || Layout.Rows < 1 || Layout.Columns < 1 || Layout.TemplateWidth <= 0 || Layout.TemplateHeight <= 0)
        {
            return;
        }

        int created = 0;

        for (int row = 0; row < Layout.Rows; row++)
        {
            for (int column = 0; column < Layout.Columns; column++)
            {
                if (created >= MaximumPreviewItems)
                {
                    return;
                }

                // This uses the same formula as the shape step: the margin plus the column index
                // times (label width + gap), then multiplied by the scale.
                double left = (Layout.MarginLeft + column * (Layout.TemplateWidth + Layout.HorizontalGap)) * scale;
                double top = (Layout.MarginTop + row * (Layout.TemplateHeight + Layout.VerticalGap)) * scale;

                PreviewItems.Add(new SummaryPreviewItem(
                    left,
                    top,
                    Layout.TemplateWidth * scale,
                    Layout.TemplateHeight * scale));

                created++;
            }
        }
    }

    private void CalculatePreviewSize(out double width, out double height, out double scale)
    {
        // Sizes the preview from PaperGeometry's design width and height, the same inputs the
        // shape step uses, so both previews match.
        PreviewSize size = WizardPreviewMetrics.Calculate(
            PaperGeometry.GetDesignWidth(Paper),
            PaperGeometry.GetDesignHeight(Paper));
        width = size.Width;
        height = size.Height;
        scale = size.Scale;
    }

    /// <summary>
    /// Raises every displayed property at once, because this view model has no way to tell which
    /// part of the definition changed.
    /// </summary>
    private void RaiseAllProperties()
    {
        OnPropertyChanged(nameof(PrinterModeText));
        OnPropertyChanged(nameof(PrinterNameText));
        OnPropertyChanged(nameof(ResolutionText));
        OnPropertyChanged(nameof(PaperNameText));
        OnPropertyChanged(nameof(PaperSizeText));
        OnPropertyChanged(nameof(OrientationText));
        OnPropertyChanged(nameof(LayoutModeText));
        OnPropertyChanged(nameof(RowsColumnsText));
        OnPropertyChanged(nameof(MarginsText));
        OnPropertyChanged(nameof(TemplateSizeText));
        OnPropertyChanged(nameof(GapText));
        OnPropertyChanged(nameof(ShapeText));
        OnPropertyChanged(nameof(IsRectangle));
        OnPropertyChanged(nameof(IsRoundedRectangle));
        OnPropertyChanged(nameof(IsEllipse));
        OnPropertyChanged(nameof(ShapeOptionText));
        OnPropertyChanged(nameof(BorderText));
        OnPropertyChanged(nameof(PreviewCornerRadius));
        OnPropertyChanged(nameof(PreviewPrintOutlineThickness));
        OnPropertyChanged(nameof(PreviewDashArray));
        OnPropertyChanged(nameof(PreviewHoleDiameter));
        OnPropertyChanged(nameof(ShowHole));
        OnPropertyChanged(nameof(StatusText));
    }

    private static bool AreEqual(double first, double second)
    {
        return Math.Abs(first - second) < Tolerance;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Holds one label cell's position and size in preview pixels; unlike the shape step's item, it has
/// no row or column.
/// </summary>
public sealed class SummaryPreviewItem
{
    public SummaryPreviewItem(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    public double Left { get; }

    public double Top { get; }

    public double Width { get; }

    public double Height { get; }
}
