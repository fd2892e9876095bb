/*
 * Shows diagnostics for one installed printer and keeps them in step with the printer picker.
 * LoadPrinterListAsync fills the combo box from the printer service on a worker thread and picks a
 * printer. LoadSelectedPrinterAsync then captures a PrinterDiagnosticsSnapshot for that printer,
 * also off the UI thread, and ApplySnapshot spreads it over the text blocks, paper grid and report
 * box. Both loads share one request counter, so a result that finishes after a newer request is
 * dropped rather than shown. The export handlers read only the stored _snapshot, which
 * ClearSnapshotDisplay resets, so they do nothing until a capture has been applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TalviRen.App.Services.Diagnostics;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;

namespace TalviRen.App.Views.Windows
{
    public partial class PrinterDiagnosticsWindow : Window
    {
        private readonly IPrinterService _printerService;
        private readonly PrinterDiagnosticsService _diagnosticsService;
        private readonly string? _initialPrinterName;
        /// <summary>
        /// Set while the printer list is rebuilt, so the SelectionChanged events raised by
        /// replacing ItemsSource and SelectedItem do not start their own loads.
        /// LoadPrinterListAsync starts the one load itself afterwards.
        /// </summary>
        private bool _isInitializingPrinters;
        /// <summary>
        /// Raised by every list load and every printer load. Each load keeps its own number and,
        /// after its await, gives up if the counter has moved on. For example, if load 3 is still
        /// capturing when the user picks another printer (load 4), load 3's snapshot is discarded.
        /// </summary>
        private int _diagnosticsRequestVersion;
        /// <summary>
        /// Holds the last applied snapshot and is the only source for copy and save. Null means
        /// there is nothing to export.
        /// </summary>
        private PrinterDiagnosticsSnapshot? _snapshot;

        public PrinterDiagnosticsWindow(
            IPrinterService printerService,
            string? initialPrinterName = null)
        {
            _printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
            _diagnosticsService = new PrinterDiagnosticsService();
            // A blank name is stored as null so that FindPrinter skips it and falls through to the
            // last-used or default printer.
            _initialPrinterName = string.IsNullOrWhiteSpace(initialPrinterName)
                ? null
                : initialPrinterName.Trim();

            InitializeComponent();
            // This must run after InitializeComponent because it writes to the named controls. It
            // starts every field on the "none" text with the export buttons disabled.
            ClearSnapshotDisplay();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadPrinterListAsync(_initialPrinterName);
        }

        private async void PrinterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isInitializingPrinters)
            {
                return;
            }

            await LoadSelectedPrinterAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinter = PrinterComboBox.SelectedItem as string;
            // Keeps the current choice across a refresh when it still exists. Before anything is
            // selected, it falls back to the printer the window was opened for.
            await LoadPrinterListAsync(selectedPrinter ?? _initialPrinterName);
        }

        private async Task LoadPrinterListAsync(string? preferredPrinterName)
        {
            // This also makes any printer load still in flight stale, because that load compares
            // against the same counter.
            var requestVersion = Interlocked.Increment(ref _diagnosticsRequestVersion);
            _isInitializingPrinters = true;

            SetLoadingState(
                true,
                UiLanguageService.GetString("PrinterDiagnostics_LoadingPrinters"));

            try
            {
                // All three service calls run together on a worker thread and come back in one
                // record. After the await the code is back on the UI thread, so it can set the
                // controls directly.
                var printerListResult = await Task.Run(() => new PrinterListResult(
                    _printerService.GetInstalledPrinterNames(),
                    _printerService.GetDefaultPrinterName(),
                    _printerService.GetLastUsedPrinterName()));

                // A newer list or printer load has started, so this result is dropped. That newer
                // load now owns the controls and the status text.
                if (requestVersion != _diagnosticsRequestVersion)
                {
                    return;
                }

                // Blank names are removed and names that differ only by case collapse to the first
                // one seen. The list is sorted so the combo box order stays stable between
                // refreshes.
                var printerNames = printerListResult.PrinterNames
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name)
                    .ToList();

                PrinterComboBox.ItemsSource = printerNames;

                // The choice goes in this order: the preferred name, then the last-used printer,
                // then the system default, then the first name in the list. Each match ignores
                // case, so a preferred "office laser" selects the listed "Office Laser".
                var selectedPrinter =
                    FindPrinter(printerNames, preferredPrinterName)
                    ?? FindPrinter(printerNames, printerListResult.LastUsedPrinterName)
                    ?? FindPrinter(printerNames, printerListResult.DefaultPrinterName)
                    ?? printerNames.FirstOrDefault();

                PrinterComboBox.SelectedItem = selectedPrinter;

                // This happens only when no usable printer names remain. The fields go back to
                // "none" and the busy state ends here, because no printer load will follow.
                if (selectedPrinter is null)
                {
                    ClearSnapshotDisplay();
                    SetLoadingState(
                        false,
                        UiLanguageService.GetString("PrinterDiagnostics_NoPrinters"));
                    return;
                }
            }
            finally
            {
                // This runs on every exit, including the stale-result return and exceptions, so
                // later user selections are never ignored.
                _isInitializingPrinters = false;
            }

            // This is reached only when a printer was selected and the list is still current. It
            // makes the single load that the suppressed SelectionChanged did not.
            await LoadSelectedPrinterAsync();
        }

        /// <summary>
        /// Carries the worker-thread results back to the UI thread as one value.
        /// </summary>
        private sealed record PrinterListResult(
            IReadOnlyList<string> PrinterNames,
            string DefaultPrinterName,
            string LastUsedPrinterName);

        /// <summary>
        /// Holds preformatted text for the paper DataGrid. The XAML binds its columns to these
        /// property names, so renaming a property blanks a column without any error.
        /// </summary>
        private sealed record PaperSizeRow(
            string Name,
            string WidthText,
            string HeightText,
            string DefaultText);

        private async Task LoadSelectedPrinterAsync()
        {
            var printerName = PrinterComboBox.SelectedItem as string;

            // The selection can be empty when SelectionChanged fires as the list is replaced or
            // cleared.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                ClearSnapshotDisplay();
                SetLoadingState(
                    false,
                    UiLanguageService.GetString("PrinterDiagnostics_NoPrinters"));
                return;
            }

            var requestVersion = Interlocked.Increment(ref _diagnosticsRequestVersion);

            SetLoadingState(
                true,
                UiLanguageService.Format("PrinterDiagnostics_Loading", printerName));

            // The capture may be slow, so it runs on a worker thread. Errors come back inside the
            // snapshot's Error text, not as a thrown exception.
            var snapshot = await Task.Run(() => _diagnosticsService.Capture(printerName));

            // Two checks are needed. The counter catches newer loads, and the ordinal name
            // comparison catches a selection change that began no load, such as one made while the
            // list was being rebuilt.
            if (requestVersion != _diagnosticsRequestVersion ||
                !string.Equals(
                    PrinterComboBox.SelectedItem as string,
                    printerName,
                    StringComparison.Ordinal))
            {
                return;
            }

            _snapshot = snapshot;
            ApplySnapshot(snapshot);

            // A snapshot that carries an error is still shown in full. Only the status line
            // switches to the error message.
            var status = string.IsNullOrWhiteSpace(snapshot.Error)
                ? UiLanguageService.GetString("PrinterDiagnostics_StatusReady")
                : UiLanguageService.Format("PrinterDiagnostics_Error", snapshot.Error);

            SetLoadingState(false, status);
        }

        private void ApplySnapshot(PrinterDiagnosticsSnapshot snapshot)
        {
            // This is the localized placeholder used wherever a value is missing or not positive.
            var none = UiLanguageService.GetString("PrinterDiagnostics_None");

            PrinterNameValueTextBlock.Text =
                PrinterDiagnosticsFormatter.ValueOrNone(snapshot.PrinterName);

            PrinterStatusValueTextBlock.Text = snapshot.IsValid
                ? UiLanguageService.GetString("PrinterDiagnostics_Valid")
                : UiLanguageService.GetString("PrinterDiagnostics_Invalid");

            DefaultPrinterValueTextBlock.Text =
                PrinterDiagnosticsFormatter.YesNo(snapshot.IsDefaultPrinter);

            DriverValueTextBlock.Text =
                PrinterDiagnosticsFormatter.ValueOrNone(snapshot.DriverName);

            PortValueTextBlock.Text =
                PrinterDiagnosticsFormatter.ValueOrNone(snapshot.PortName);

            LocationValueTextBlock.Text =
                PrinterDiagnosticsFormatter.ValueOrNone(snapshot.Location);

            QueueValueTextBlock.Text =
                snapshot.QueuedJobs.ToString(CultureInfo.CurrentCulture);

            ColorValueTextBlock.Text =
                PrinterDiagnosticsFormatter.YesNo(snapshot.SupportsColor);

            DuplexValueTextBlock.Text =
                PrinterDiagnosticsFormatter.YesNo(snapshot.CanDuplex);

            // Zero or a negative count is shown as "none" instead of a number.
            MaxCopiesValueTextBlock.Text = snapshot.MaximumCopies > 0
                ? snapshot.MaximumCopies.ToString(CultureInfo.CurrentCulture)
                : none;

            LandscapeAngleValueTextBlock.Text = snapshot.LandscapeAngle == 0
                ? "0°"
                : $"{snapshot.LandscapeAngle.ToString(CultureInfo.CurrentCulture)}°";

            DefaultDpiValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatResolution(snapshot.DefaultResolution);

            // Each reported resolution is formatted and joined with ", ". An empty list shows the
            // placeholder.
            SupportedDpiValueTextBlock.Text = snapshot.Resolutions.Count == 0
                ? none
                : string.Join(
                    ", ",
                    snapshot.Resolutions.Select(PrinterDiagnosticsFormatter.FormatResolution));

            DefaultPaperValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatPaper(snapshot.DefaultPaper);

            var page = snapshot.DefaultPage;

            // A snapshot can lack page data. In that case all five page fields get the
            // placeholder, so values left from the previous printer do not remain.
            if (page is not null)
            {
                PhysicalSizeValueTextBlock.Text = PrinterDiagnosticsFormatter.FormatSize(
                    page.PhysicalWidthMm,
                    page.PhysicalHeightMm);

                PrintableOriginValueTextBlock.Text = PrinterDiagnosticsFormatter.FormatPoint(
                    page.PrintableXmm,
                    page.PrintableYmm);

                PrintableSizeValueTextBlock.Text = PrinterDiagnosticsFormatter.FormatSize(
                    page.PrintableWidthMm,
                    page.PrintableHeightMm);

                HardMarginsValueTextBlock.Text = PrinterDiagnosticsFormatter.FormatPoint(
                    page.HardMarginXmm,
                    page.HardMarginYmm);

                PaperSourceValueTextBlock.Text =
                    PrinterDiagnosticsFormatter.ValueOrNone(page.PaperSource);
            }
            else
            {
                PhysicalSizeValueTextBlock.Text = none;
                PrintableOriginValueTextBlock.Text = none;
                PrintableSizeValueTextBlock.Text = none;
                HardMarginsValueTextBlock.Text = none;
                PaperSourceValueTextBlock.Text = none;
            }

            var calibration = snapshot.Calibration;

            CalibrationEnabledValueTextBlock.Text =
                PrinterDiagnosticsFormatter.YesNo(calibration.IsEnabled);

            CalibrationActiveValueTextBlock.Text =
                PrinterDiagnosticsFormatter.YesNo(calibration.IsActive);

            XOffsetValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatMm(calibration.XOffsetMm);

            YOffsetValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatMm(calibration.YOffsetMm);

            WidthAdjustmentValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatMm(calibration.WidthAdjustmentMm);

            HeightAdjustmentValueTextBlock.Text =
                PrinterDiagnosticsFormatter.FormatMm(calibration.HeightAdjustmentMm);

            // A default timestamp means the calibration was never saved and is shown as "none".
            // Otherwise the UTC value is converted to local time and shown in a fixed
            // year-month-day pattern.
            CalibrationUpdatedValueTextBlock.Text =
                calibration.UpdatedUtc == default
                    ? none
                    : calibration.UpdatedUtc
                        .ToLocalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);

            // Sizes use at most two decimals and no trailing zeros, so 210.0 shows as "210" and
            // 279.4 as "279.4". Only the default paper gets the localized mark in the last column.
            PaperSizesDataGrid.ItemsSource = snapshot.PaperSizes
                .Select(paper => new PaperSizeRow(
                    paper.Name,
                    paper.WidthMm.ToString("0.##", CultureInfo.CurrentCulture),
                    paper.HeightMm.ToString("0.##", CultureInfo.CurrentCulture),
                    paper.IsDefault
                        ? UiLanguageService.GetString("PrinterDiagnostics_DefaultMark")
                        : string.Empty))
                .ToArray();

            PaperCountTextBlock.Text = UiLanguageService.Format(
                "PrinterDiagnostics_PaperCount",
                snapshot.PaperSizes.Count);

            ReportTextBox.Text = PrinterDiagnosticsFormatter.ToText(snapshot);

            // Export is allowed even for an invalid printer, as long as it has a name, so a failed
            // capture can still be copied or saved.
            var canExport = snapshot.IsValid || !string.IsNullOrWhiteSpace(snapshot.PrinterName);
            CopyReportButton.IsEnabled = canExport;
            SaveTxtButton.IsEnabled = canExport;
            SaveJsonButton.IsEnabled = canExport;
        }

        /// <summary>
        /// Resets every value field to the placeholder, empties the grid and report, disables
        /// export and forgets the stored snapshot. It is used at construction and whenever no
        /// printer can be shown.
        /// </summary>
        private void ClearSnapshotDisplay()
        {
            var none = UiLanguageService.GetString("PrinterDiagnostics_None");

            foreach (var textBlock in new[]
            {
                PrinterNameValueTextBlock,
                PrinterStatusValueTextBlock,
                DefaultPrinterValueTextBlock,
                DriverValueTextBlock,
                PortValueTextBlock,
                LocationValueTextBlock,
                QueueValueTextBlock,
                ColorValueTextBlock,
                DuplexValueTextBlock,
                MaxCopiesValueTextBlock,
                LandscapeAngleValueTextBlock,
                DefaultDpiValueTextBlock,
                SupportedDpiValueTextBlock,
                DefaultPaperValueTextBlock,
                PhysicalSizeValueTextBlock,
                PrintableOriginValueTextBlock,
                PrintableSizeValueTextBlock,
                HardMarginsValueTextBlock,
                PaperSourceValueTextBlock,
                CalibrationEnabledValueTextBlock,
                CalibrationActiveValueTextBlock,
                XOffsetValueTextBlock,
                YOffsetValueTextBlock,
                WidthAdjustmentValueTextBlock,
                HeightAdjustmentValueTextBlock,
                CalibrationUpdatedValueTextBlock
            })
            {
                textBlock.Text = none;
            }

            PaperCountTextBlock.Text = string.Empty;
            PaperSizesDataGrid.ItemsSource = null;
            ReportTextBox.Text = string.Empty;
            FooterStatusTextBlock.Text = string.Empty;

            CopyReportButton.IsEnabled = false;
            SaveTxtButton.IsEnabled = false;
            SaveJsonButton.IsEnabled = false;
            _snapshot = null;
        }

        /// <summary>
        /// Shows or hides the busy bar and disables Refresh during a load. The export buttons are
        /// only ever disabled here, so ApplySnapshot or ClearSnapshotDisplay decides whether they
        /// come back on.
        /// </summary>
        private void SetLoadingState(bool isLoading, string message)
        {
            BusyProgressBar.Visibility = isLoading
                ? Visibility.Visible
                : Visibility.Collapsed;

            RefreshButton.IsEnabled = !isLoading;

            if (isLoading)
            {
                CopyReportButton.IsEnabled = false;
                SaveTxtButton.IsEnabled = false;
                SaveJsonButton.IsEnabled = false;
            }

            // The message is written to both the top status line and the footer.
            StatusTextBlock.Text = message;
            FooterStatusTextBlock.Text = message;
        }

        private async void OpenCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            var printerName = PrinterComboBox.SelectedItem as string;

            if (string.IsNullOrWhiteSpace(printerName))
            {
                return;
            }

            var window = new PrinterProfilesWindow(
                _printerService,
                printerName)
            {
                Owner = this
            };

            // The dialog is modal, so the code below runs only after it closes.
            window.ShowDialog();

            // The printer is captured again only when the profile was changed, so the calibration
            // section shows the new values.
            if (window.ProfileChanged)
            {
                await LoadSelectedPrinterAsync();
            }
        }

        private void CopyReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_snapshot is null)
            {
                return;
            }

            try
            {
                // The text is rebuilt from the stored snapshot rather than read from the report
                // box. A clipboard failure is shown with the same message as a failed save.
                Clipboard.SetText(PrinterDiagnosticsFormatter.ToText(_snapshot));
                FooterStatusTextBlock.Text = UiLanguageService.GetString(
                    "PrinterDiagnostics_ReportCopied");
            }
            catch (Exception ex)
            {
                ShowSaveError(ex);
            }
        }

        private void SaveTxtButton_Click(object sender, RoutedEventArgs e)
        {
            if (_snapshot is null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = UiLanguageService.GetString("PrinterDiagnostics_SaveTxt"),
                Filter = UiLanguageService.GetString("PrinterDiagnostics_TxtFilter"),
                DefaultExt = ".txt",
                AddExtension = true,
                FileName = BuildSuggestedFileName(_snapshot.PrinterName, ".txt")
            };

            // ShowDialog returns null or false when the user cancels, and both end the handler.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // The file is written as UTF-8 with a byte-order mark and replaces any file
                // already at the chosen path.
                File.WriteAllText(
                    dialog.FileName,
                    PrinterDiagnosticsFormatter.ToText(_snapshot),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                FooterStatusTextBlock.Text = UiLanguageService.Format(
                    "PrinterDiagnostics_ReportSaved",
                    dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowSaveError(ex);
            }
        }

        private void SaveJsonButton_Click(object sender, RoutedEventArgs e)
        {
            if (_snapshot is null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = UiLanguageService.GetString("PrinterDiagnostics_SaveJson"),
                Filter = UiLanguageService.GetString("PrinterDiagnostics_JsonFilter"),
                DefaultExt = ".json",
                AddExtension = true,
                FileName = BuildSuggestedFileName(_snapshot.PrinterName, ".json")
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Uses the same encoding and overwrite behavior as the text export, but with the
                // JSON form of the snapshot.
                File.WriteAllText(
                    dialog.FileName,
                    PrinterDiagnosticsFormatter.ToJson(_snapshot),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                FooterStatusTextBlock.Text = UiLanguageService.Format(
                    "PrinterDiagnostics_ReportSaved",
                    dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowSaveError(ex);
            }
        }

        /// <summary>
        /// Used by copy and both saves. It puts the exception message in the footer and also shows
        /// it in a warning box owned by this window.
        /// </summary>
        private void ShowSaveError(Exception exception)
        {
            var message = UiLanguageService.Format(
                "PrinterDiagnostics_SaveFailed",
                exception.Message);

            FooterStatusTextBlock.Text = message;
            MessageBox.Show(
                this,
                message,
                UiLanguageService.GetString("PrinterDiagnostics_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Builds a default file name from the printer name, with every character not allowed in a
        /// file name replaced by '_'. For example, "Office\Laser:2" becomes "Office_Laser_2". The
        /// name is followed by a local timestamp and the given extension.
        /// </summary>
        private static string BuildSuggestedFileName(string printerName, string extension)
        {
            var invalidCharacters = Path.GetInvalidFileNameChars();
            var safePrinterName = new string(printerName.Select(character =>
                invalidCharacters.Contains(character) ? '_' : character).ToArray());

            // A name that is empty or only whitespace after replacement becomes "printer", so the
            // suggested file name is never left without one.
            if (string.IsNullOrWhiteSpace(safePrinterName))
            {
                safePrinterName = "printer";
            }

            return $"TalviRen-PrinterDiagnostics-{safePrinterName}-{DateTime.Now:yyyyMMdd-HHmmss}{extension}";
        }

        /// <summary>
        /// Returns the list's own entry rather than the target string, so the casing matches an
        /// item in ItemsSource. A blank target returns null, which lets the caller's fallback chain
        /// move on to the next candidate.
        /// </summary>
        private static string? FindPrinter(IEnumerable<string> printerNames, string? target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return null;
            }

            return printerNames.FirstOrDefault(name =>
                string.Equals(name, target, StringComparison.OrdinalIgnoreCase));
        }
    }
}
