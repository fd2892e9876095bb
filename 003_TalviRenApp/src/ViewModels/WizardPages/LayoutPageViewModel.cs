/*
 * Backs the wizard's layout step. Rows, columns, margins, label size and gaps are read from and
 * written straight into the definition's LabelLayout, with values shown in millimetres. Each
 * change triggers Recalculate, which, depending on SizingMode, fits the label size to the paper,
 * spreads the gaps, or leaves both as entered. It then re-raises the derived texts and validation
 * and rebuilds the scaled preview cells. The _isUpdating flag stops recalculation from re-entering
 * itself while computed values are written back, and doubles are compared within a 0.001
 * tolerance.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalviRen.App.Services.Localization;
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;

namespace TalviRen.App.ViewModels.WizardPages;

public sealed class LayoutPageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Used both for the equality check and for the overflow and negative-gap checks, so
    /// differences below 0.001 are treated as zero.
    /// </summary>
    private const double Tolerance = 0.001;

    private readonly PaperSettings _paper;
    private readonly LabelLayout _layout;

    /// <summary>
    /// Set while Recalculate runs, so that the label size and gap setters do not start a nested
    /// recalculation.
    /// </summary>
    private bool _isUpdating;
    private double _previewPaperWidth;
    private double _previewPaperHeight;

    public ObservableCollection<LayoutPreviewItem> PreviewItems { get; } = new();

    public LayoutPageViewModel(NewLabelDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        _paper = definition.Paper;
        // Every setter writes into this layout object, so edits made on this page land directly in
        // definition.Layout.
        _layout = definition.Layout;

        SizingModes = new ObservableCollection<LayoutSizingMode>
        {
            LayoutSizingMode.FitLabelsToPage,
            LayoutSizingMode.DistributeGaps,
            LayoutSizingMode.FullyManual
        };

        // The first recalculation fills in computed sizes, validation and the preview before the
        // page is first shown.
        Recalculate();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<LayoutSizingMode> SizingModes { get; }

    public LayoutSizingMode SizingMode
    {
        get => _layout.SizingMode;
        set
        {
            if (_layout.SizingMode == value)
                return;

            _layout.SizingMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsTemplateSizeEditable));
            OnPropertyChanged(nameof(IsGapEditable));
            // Which fields are editable and the description both depend on the mode, so they are
            // re-raised together with it.
            OnPropertyChanged(nameof(SizingModeDescription));

            Recalculate();
        }
    }

    /// <summary>
    /// In FitLabelsToPage the label size is computed, and in DistributeGaps the gaps are
    /// computed; a field is editable only where it is not computed.
    /// </summary>
    public bool IsTemplateSizeEditable =>
        SizingMode is
            LayoutSizingMode.DistributeGaps or
            LayoutSizingMode.FullyManual;

    public bool IsGapEditable =>
        SizingMode is
            LayoutSizingMode.FitLabelsToPage or
            LayoutSizingMode.FullyManual;

    public string SizingModeDescription => SizingMode switch
    {
        LayoutSizingMode.FitLabelsToPage =>
            UiLanguageService.GetString("Wizard_LayoutSizing_Fit_Description"),
        LayoutSizingMode.DistributeGaps =>
            UiLanguageService.GetString("Wizard_LayoutSizing_Distribute_Description"),
        LayoutSizingMode.FullyManual =>
            UiLanguageService.GetString("Wizard_LayoutSizing_Manual_Description"),
        _ => UiLanguageService.GetString(string.Empty)
    };

    public int Rows
    {
        get => _layout.Rows;
        set
        {
            if (_layout.Rows == value)
                return;

            _layout.Rows = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public int Columns
    {
        get => _layout.Columns;
        set
        {
            if (_layout.Columns == value)
                return;

            _layout.Columns = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public double MarginLeft
    {
        get => _layout.MarginLeft;
        set
        {
            if (AreEqual(_layout.MarginLeft, value))
                return;

            _layout.MarginLeft = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public double MarginTop
    {
        get => _layout.MarginTop;
        set
        {
            if (AreEqual(_layout.MarginTop, value))
                return;

            _layout.MarginTop = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public double MarginRight
    {
        get => _layout.MarginRight;
        set
        {
            if (AreEqual(_layout.MarginRight, value))
                return;

            _layout.MarginRight = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public double MarginBottom
    {
        get => _layout.MarginBottom;
        set
        {
            if (AreEqual(_layout.MarginBottom, value))
                return;

            _layout.MarginBottom = value;
            OnPropertyChanged();

            Recalculate();
        }
    }

    public double TemplateWidth
    {
        get => _layout.TemplateWidth;
        set
        {
            if (AreEqual(_layout.TemplateWidth, value))
                return;

            _layout.TemplateWidth = value;
            OnPropertyChanged();

            // Assignments made while _isUpdating is set store the value and notify, but do not
            // recalculate.
            if (!_isUpdating)
                Recalculate();
        }
    }

    public double TemplateHeight
    {
        get => _layout.TemplateHeight;
        set
        {
            if (AreEqual(_layout.TemplateHeight, value))
                return;

            _layout.TemplateHeight = value;
            OnPropertyChanged();

            if (!_isUpdating)
                Recalculate();
        }
    }

    public double HorizontalGap
    {
        get => _layout.HorizontalGap;
        set
        {
            if (AreEqual(_layout.HorizontalGap, value))
                return;

            _layout.HorizontalGap = value;
            OnPropertyChanged();

            if (!_isUpdating)
                Recalculate();
        }
    }

    public double VerticalGap
    {
        get => _layout.VerticalGap;
        set
        {
            if (AreEqual(_layout.VerticalGap, value))
                return;

            _layout.VerticalGap = value;
            OnPropertyChanged();

            if (!_isUpdating)
                Recalculate();
        }
    }

    /// <summary>
    /// The paper size is computed on read and is only re-notified through RefreshFromDefinition.
    /// </summary>
    public double PaperWidth => PaperGeometry.GetDesignWidth(_paper);

    public double PaperHeight => PaperGeometry.GetDesignHeight(_paper);

    public string PageSizeText =>
        $"{PaperWidth:0.##} × {PaperHeight:0.##} mm";

    public string TemplateSizeText =>
        $"{TemplateWidth:0.##} × {TemplateHeight:0.##} mm";

    public string GapText =>
        $"{HorizontalGap:0.##} × {VerticalGap:0.##} mm";

    public string LayoutSummaryText =>
        UiLanguageService.Format(
            "Wizard_Layout_RowsColumns",
            Rows,
            Columns);

    public bool IsValid =>
        string.IsNullOrEmpty(ValidationMessage);

    public bool HasValidationError => !IsValid;

    public string ValidationMessage
    {
        // The checks run in order and the first failure wins; an empty result means the layout is
        // valid, which drives IsValid and StatusMessage.
        get
        {
            if (PaperWidth <= 0 || PaperHeight <= 0)
                return UiLanguageService.GetString("Wizard_Layout_InvalidPaper");

            if (Rows < 1)
                return UiLanguageService.GetString("Wizard_Layout_RowsMinimum");

            if (Columns < 1)
                return UiLanguageService.GetString("Wizard_Layout_ColumnsMinimum");

            if (MarginLeft < 0 ||
                MarginTop < 0 ||
                MarginRight < 0 ||
                MarginBottom < 0)
            {
                return UiLanguageService.GetString("Wizard_Layout_MarginsNonNegative");
            }

            if (TemplateWidth <= 0 || TemplateHeight <= 0)
                return UiLanguageService.GetString("Wizard_Layout_LabelSizePositive");

            // Gaps that are slightly negative, within the tolerance, are accepted. In
            // DistributeGaps a negative gap means the labels take more room than the paper offers,
            // so the labels-too-large message is shown instead.
            if (HorizontalGap < -Tolerance ||
                VerticalGap < -Tolerance)
            {
                if (SizingMode == LayoutSizingMode.DistributeGaps)
                    return UiLanguageService.GetString("Wizard_Layout_LabelsTooLarge");

                return UiLanguageService.GetString("Wizard_Layout_GapsNonNegative");
            }

            if (_layout.RequiredWidth > PaperWidth + Tolerance)
            {
                // The message reports the excess, e.g. a RequiredWidth of 212 on a 210 mm page
                // reports 2.
                var overflowWidth = _layout.RequiredWidth - PaperWidth;
                return UiLanguageService.Format("Wizard_Layout_OverflowWidth", overflowWidth);
            }

            if (_layout.RequiredHeight > PaperHeight + Tolerance)
            {
                var overflowHeight = _layout.RequiredHeight - PaperHeight;
                return UiLanguageService.Format("Wizard_Layout_OverflowHeight", overflowHeight);
            }

            return string.Empty;
        }
    }

    public string StatusMessage =>
        IsValid
            ? UiLanguageService.GetString("Wizard_Layout_Fits")
            : ValidationMessage;

    public double PreviewPaperWidth
    {
        get => _previewPaperWidth;
        private set
        {
            if (AreEqual(_previewPaperWidth, value))
                return;

            _previewPaperWidth = value;
            OnPropertyChanged();
        }
    }

    public double PreviewPaperHeight
    {
        get => _previewPaperHeight;
        private set
        {
            if (AreEqual(_previewPaperHeight, value))
                return;

            _previewPaperHeight = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Raises the paper-size notifications and recalculates, so a paper change made elsewhere
    /// reaches the fitted values and the preview.
    /// </summary>
    public void RefreshFromDefinition()
    {
        OnPropertyChanged(nameof(PaperWidth));
        OnPropertyChanged(nameof(PaperHeight));

        Recalculate();
    }

    private void Recalculate()
    {
        // Any call made while a recalculation is already running is dropped.
        if (_isUpdating)
            return;

        _isUpdating = true;

        try
        {
            switch (SizingMode)
            {
                case LayoutSizingMode.FitLabelsToPage:
                    CalculateTemplateSize();
                    break;

                case LayoutSizingMode.DistributeGaps:
                    CalculateDistributedGaps();
                    break;

                case LayoutSizingMode.FullyManual:
                    break;

                default:
                    // A SizingMode outside the three known values throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
        finally
        {
            // The flag is cleared even when a calculation throws, so later edits can still
            // recalculate.
            _isUpdating = false;
        }

        // Notifications and the preview run only after the flag is cleared and the computed values
        // are stored.
        RaiseCalculatedProperties();
        BuildPreview();
    }

    private void CalculateTemplateSize()
    {
        var fittedSize = LabelLayoutMath.CalculateFittedTemplateSize(
            _paper,
            _layout);

        SetTemplateWidth(fittedSize.WidthMm);
        SetTemplateHeight(fittedSize.HeightMm);
    }

    private void CalculateDistributedGaps()
    {
        var distributedGaps = LabelLayoutMath.CalculateDistributedGaps(
            _paper,
            _layout);

        SetHorizontalGap(distributedGaps.HorizontalMm);
        SetVerticalGap(distributedGaps.VerticalMm);
    }

    /// <summary>
    /// These helpers write the layout directly and raise only their own property, bypassing the
    /// public setters and their recalculation.
    /// </summary>
    private void SetTemplateWidth(double value)
    {
        if (AreEqual(_layout.TemplateWidth, value))
            return;

        _layout.TemplateWidth = value;
        OnPropertyChanged(nameof(TemplateWidth));
    }

    private void SetTemplateHeight(double value)
    {
        if (AreEqual(_layout.TemplateHeight, value))
            return;

        _layout.TemplateHeight = value;
        OnPropertyChanged(nameof(TemplateHeight));
    }

    private void SetHorizontalGap(double value)
    {
        if (AreEqual(_layout.HorizontalGap, value))
            return;

        _layout.HorizontalGap = value;
        OnPropertyChanged(nameof(HorizontalGap));
    }

    private void SetVerticalGap(double value)
    {
        if (AreEqual(_layout.VerticalGap, value))
            return;

        _layout.VerticalGap = value;
        OnPropertyChanged(nameof(VerticalGap));
    }

    private void RaiseCalculatedProperties()
    {
        OnPropertyChanged(nameof(IsTemplateSizeEditable));
        OnPropertyChanged(nameof(IsGapEditable));

        OnPropertyChanged(nameof(PageSizeText));
        OnPropertyChanged(nameof(TemplateSizeText));
        OnPropertyChanged(nameof(GapText));
        OnPropertyChanged(nameof(LayoutSummaryText));

        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(HasValidationError));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(StatusMessage));
    }

    private void BuildPreview()
    {
        // The preview is cleared first, so a layout that fails the guard below shows an empty
        // paper.
        PreviewItems.Clear();

        CalculatePreviewSize(
            out var previewWidth,
            out var previewHeight,
            out var previewScale);

        // The preview paper size is updated even when no cells are drawn.
        PreviewPaperWidth = previewWidth;
        PreviewPaperHeight = previewHeight;

        if (previewScale <= 0 ||
            Rows < 1 ||
            Columns < 1 ||
            TemplateWidth <= 0 ||
            TemplateHeight <= 0)
        {
            return;
        }

        // Only the first 400 cells are drawn, in row order; e.g. 30 rows × 20 columns gives 600
        // cells, and only rows 0 to 19 appear.
        const int maximumPreviewItems = 400;
        var index = 0;

        for (var row = 0; row < Rows; row++)
        {
            for (var column = 0; column < Columns; column++)
            {
                if (index >= maximumPreviewItems)
                    return;

                // Offsets are the margin plus whole steps of label size and gap, then scaled; e.g.
                // MarginLeft 5, TemplateWidth 60, HorizontalGap 2 and column 2 give 5 + 2 × 62 =
                // 129 mm before scaling.
                var left = (MarginLeft + column * (TemplateWidth + HorizontalGap)) * previewScale;
                var top = (MarginTop + row * (TemplateHeight + VerticalGap)) * previewScale;

                PreviewItems.Add(
                    new LayoutPreviewItem(
                        row,
                        column,
                        left,
                        top,
                        TemplateWidth * previewScale,
                        TemplateHeight * previewScale));

                index++;
            }
        }
    }

    private void CalculatePreviewSize(
        out double width,
        out double height,
        out double scale)
    {
        // WizardPreviewMetrics supplies the on-screen paper size and the millimetre-to-preview
        // scale used for every cell.
        var metrics = WizardPreviewMetrics.Calculate(
            PaperWidth,
            PaperHeight);

        width = metrics.Width;
        height = metrics.Height;
        scale = metrics.Scale;
    }

    private static bool AreEqual(double first, double second)
    {
        // Values closer than the tolerance count as equal, e.g. 10.0 and 10.0005.
        return Math.Abs(first - second) < Tolerance;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
