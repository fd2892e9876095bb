/*
 * Runs a modal guide that turns four measured label errors into suggested printer correction
 * values. Every edit to an input box re-parses all four fields through TryReadObservedValue and
 * then recomputes the suggestion. The results are kept in _suggestion, together with a flag that
 * gates the Apply button. Apply copies those values onto a clone of the starting profile and
 * exposes it as SuggestedProfile. It then closes the dialog with a true result.
 */
using System;
using System.Globalization;
using System.Windows;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Configuration;

namespace TalviRen.App.Views.Windows;

/// <summary>
/// Small printer-only calibration guide. It suggests correction values from one
/// physical label but deliberately keeps rendering and renderer-session state untouched.
/// </summary>
public partial class PrinterCalibrationGuideWindow : Window
{
    private readonly PrinterCalibrationProfile _currentProfile;
    /// <summary>
    /// Holds the last computed values; it is only meaningful while _hasValidSuggestion is true.
    /// </summary>
    private PrinterCalibrationCorrectionResult _suggestion;
    private bool _hasValidSuggestion;

    public PrinterCalibrationGuideWindow(string printerName, PrinterCalibrationProfile currentProfile)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException("A printer name is required.", nameof(printerName));

        // Blank names and a null profile are rejected before any UI is built; this class never
        // writes to the caller's profile instance.
        _currentProfile = currentProfile?.Clone() ?? throw new ArgumentNullException(nameof(currentProfile));
        InitializeComponent();

        PrinterNameTextBlock.Text = UiLanguageService.Format("PrinterCalibrationGuide_Printer", printerName);
        // Seeding the boxes with zero fires TextChanged before the window is loaded, so the
        // explicit refresh below does the first calculation.
        HorizontalShiftTextBox.Text = "0";
        VerticalShiftTextBox.Text = "0";
        WidthErrorTextBox.Text = "0";
        HeightErrorTextBox.Text = "0";
        RefreshSuggestion();
    }

    /// <summary>
    /// Stays null unless Apply succeeds, so callers should read it only after ShowDialog returns
    /// true.
    /// </summary>
    public PrinterCalibrationProfile? SuggestedProfile { get; private set; }

    private void ObservedValueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips the events raised by the constructor's initial text assignments.
        if (!IsLoaded)
            return;
        RefreshSuggestion();
    }

    private void RefreshSuggestion()
    {
        CurrentXTextBlock.Text = FormatMm(_currentProfile.XOffsetMm);
        CurrentYTextBlock.Text = FormatMm(_currentProfile.YOffsetMm);
        CurrentWidthTextBlock.Text = FormatMm(_currentProfile.WidthAdjustmentMm);
        CurrentHeightTextBlock.Text = FormatMm(_currentProfile.HeightAdjustmentMm);

        // Parsing stops at the first invalid field; any single failure disables Apply and shows
        // dashes for all four suggestions.
        if (!TryReadObservedValue(HorizontalShiftTextBox.Text, out double horizontalShift) ||
            !TryReadObservedValue(VerticalShiftTextBox.Text, out double verticalShift) ||
            !TryReadObservedValue(WidthErrorTextBox.Text, out double widthError) ||
            !TryReadObservedValue(HeightErrorTextBox.Text, out double heightError))
        {
            _hasValidSuggestion = false;
            ApplyButton.IsEnabled = false;
            ValidationTextBlock.Text = UiLanguageService.GetString("PrinterCalibrationGuide_InvalidNumber");
            ValidationTextBlock.Visibility = Visibility.Visible;
            SuggestedXTextBlock.Text = "—";
            SuggestedYTextBlock.Text = "—";
            SuggestedWidthTextBlock.Text = "—";
            SuggestedHeightTextBlock.Text = "—";
            return;
        }

        _suggestion = PrinterCalibrationCorrection.Calculate(
            _currentProfile.XOffsetMm,
            _currentProfile.YOffsetMm,
            _currentProfile.WidthAdjustmentMm,
            _currentProfile.HeightAdjustmentMm,
            horizontalShift,
            verticalShift,
            widthError,
            heightError);
        _hasValidSuggestion = true;
        ApplyButton.IsEnabled = true;
        ValidationTextBlock.Visibility = Visibility.Collapsed;
        SuggestedXTextBlock.Text = UiLanguageService.Format("PrinterCalibrationGuide_SuggestedValue", _suggestion.XOffsetMm);
        SuggestedYTextBlock.Text = UiLanguageService.Format("PrinterCalibrationGuide_SuggestedValue", _suggestion.YOffsetMm);
        SuggestedWidthTextBlock.Text = UiLanguageService.Format("PrinterCalibrationGuide_SuggestedValue", _suggestion.WidthAdjustmentMm);
        SuggestedHeightTextBlock.Text = UiLanguageService.Format("PrinterCalibrationGuide_SuggestedValue", _suggestion.HeightAdjustmentMm);
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-runs validation so the error message is shown instead of closing the dialog.
        if (!_hasValidSuggestion)
        {
            RefreshSuggestion();
            return;
        }

        var suggested = _currentProfile.Clone();
        // Applying always enables the profile, whatever its previous state.
        suggested.IsEnabled = true;
        suggested.XOffsetMm = _suggestion.XOffsetMm;
        suggested.YOffsetMm = _suggestion.YOffsetMm;
        suggested.WidthAdjustmentMm = _suggestion.WidthAdjustmentMm;
        suggested.HeightAdjustmentMm = _suggestion.HeightAdjustmentMm;
        suggested.Normalize();
        // Set before DialogResult because assigning DialogResult closes the window.
        SuggestedProfile = suggested;
        DialogResult = true;
    }

    private static bool TryReadObservedValue(string? text, out double value)
    {
        value = 0;
        // An empty or whitespace field counts as a zero measurement and is valid.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // Current culture is tried first, then invariant, so in a comma-decimal culture both "1,5"
        // and "1.5" read as 1.5. Thousands separators are not allowed, and a parsed magnitude
        // above 50 (for example 50.01) is rejected.
        return (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
               && !double.IsNaN(value)
               && !double.IsInfinity(value)
               && Math.Abs(value) <= 50.0;
    }

    private static string FormatMm(double value)
    {
        // Positive values get a plus sign and at most three decimals. For example, 1.23456 shows
        // as "+1.235 mm" and -0.5 shows as "-0.5 mm". A value that rounds to zero, such as 0.0001,
        // falls to the third section and shows as "0 mm".
        return value.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture) + " mm";
    }
}
