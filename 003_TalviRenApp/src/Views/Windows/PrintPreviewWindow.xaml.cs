/*
 * Runs a modal print dialog for a label document, holding the chosen printer, the current
 * print-job plan, the counter settings and a preflight issue list in sync with every control. Most
 * handlers follow one chain: copy valid UI values into the document's VariableData and set
 * IsModified, rebuild _currentPrintJobPlan through PrintJobPlanner, check the counter against the
 * plan's label total, then let RefreshPreviewAndIssues rebuild _issues and the preview while
 * UpdateIssueState decides whether Print is enabled. Boolean guard fields make handlers return
 * early while code sets controls itself, so programmatic updates do not persist or re-plan
 * half-built state. The constructor must set up the printer, then the print job, then the counter,
 * because each step reads state the one before it created. Printing rebuilds preflight, asks for
 * confirmation on warnings, refreshes the licence and sends either the plan or a plain label count
 * to the print service.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.App.Services.Licensing;
using TalviRen.App.Services.Localization;

namespace TalviRen.App.Views.Windows;

public partial class PrintPreviewWindow : Window
{
    private readonly LabelDocument _document;
    private readonly ILabelPrintService _printService;
    private readonly IPrinterService _printerService;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Rebuilt from scratch by RefreshPreviewAndIssues and bound to IssuesListView. Any Error entry
    /// blocks printing, and Warning entries trigger a confirmation box before a job is sent.
    /// </summary>
    private readonly ObservableCollection<LabelPrintIssue> _issues = [];
    /// <summary>
    /// Created here rather than passed in, so every window loads its data session through its own
    /// service instance.
    /// </summary>
    private readonly IVariableDataSessionService _variableDataSessionService = new VariableDataSessionService();
    /// <summary>
    /// Holds one selection wrapper per loaded data record, in source order. The records grid and
    /// PrintJobPlanner both read this collection, and IsSelected marks a record for printing.
    /// </summary>
    private readonly ObservableCollection<PrintJobRecordSelection> _printJobRecords = [];
    /// <summary>
    /// Stays null when the document has no data source or loading failed. Several checks use a
    /// non-null session as the test for data-record mode being available.
    /// </summary>
    private VariableDataSession? _variableDataSession;
    /// <summary>
    /// Holds the load warning from InitializePrintJob. AddDataSourcePreflightIssues forwards its
    /// message only when no session was created.
    /// </summary>
    private LabelPrintIssue? _dataSourceIssue;
    /// <summary>
    /// Holds the last plan built by UpdatePrintJobPlan. It gates the Print button and gives the
    /// counter offsets used by the data-record preview.
    /// </summary>
    private PrintJobPlan? _currentPrintJobPlan;
    /// <summary>
    /// Holds the data record shown in the preview. It is kept when the user switches to "Current
    /// label", so switching back shows the same record again.
    /// </summary>
    private PrintJobRecordSelection? _previewRecordSelection;
    /// <summary>
    /// While this is true, print-source, quantity and record-selection handlers return early, so
    /// code that sets those controls triggers no persistence and no re-planning.
    /// </summary>
    private bool _isUpdatingPrintJobControls;
    /// <summary>
    /// Set only after InitializeComponent, so Checked or SelectionChanged events raised while the
    /// XAML loads do nothing.
    /// </summary>
    private bool _printJobUiReady;
    /// <summary>
    /// Persist methods do nothing until InitializePrintJob has finished. Without this, filling the
    /// controls at startup would write them back into the document and mark it modified.
    /// </summary>
    private bool _printJobSettingsInitialized;
    private bool _isUpdatingCounterControls;
    /// <summary>
    /// Together with the next field, this caches the result of TryValidateCounterSettings for the
    /// latest plan, so CanExecuteCurrentPrintJob and the validation text need not recompute it.
    /// </summary>
    private bool _counterSettingsValid = true;
    private string _counterValidationMessage = string.Empty;
    private FrameworkElement? _previewElement;
    /// <summary>
    /// Re-added at the top of every preflight rebuild until the user picks a printer in the combo
    /// box.
    /// </summary>
    private LabelPrintIssue? _printerFallbackIssue;
    private bool _isUpdatingZoomControls;
    private bool _isInitializingPrinterSelection;
    private string? SelectedPrinterName => PrinterComboBox.SelectedItem as string;
    /// <summary>
    /// Must stay in ascending order, because zoom in and zoom out search it for the next larger or
    /// smaller value. It matches the zoom combo box items.
    /// </summary>
    private static readonly double[] ZoomPresets = [0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0, 6.0, 8.0];
    private const double MinimumZoom = 0.1;
    private const double MaximumZoom = 8.0;
    /// <summary>
    /// Equals the 28-unit margin of the preview host counted on both sides, so a fitted sheet keeps
    /// its margin visible inside the viewport.
    /// </summary>
    private const double FitPadding = 56.0;
    private double _zoomFactor = 1.0;
    /// <summary>
    /// Set whenever new preview content is created. A later resize of the scroll viewer then refits
    /// the sheet instead of keeping a manual zoom.
    /// </summary>
    private bool _fitOnNextSize = true;
    private bool _isCalibrationTestMode;
    private bool _isPreviewPaneVisible = true;
    /// <summary>
    /// Remembers the settings pane width while the preview is hidden. It starts at the XAML column
    /// width of 430.
    /// </summary>
    private double _lastVisibleLeftPaneWidth = 430.0;

    /// <summary>
    /// Uses LicenseService.CreateDefault for callers that have no licence service to pass in.
    /// </summary>
    public PrintPreviewWindow(LabelDocument document, ILabelPrintService printService, IPrinterService printerService)
        : this(document, printService, printerService, LicenseService.CreateDefault())
    {
    }

    /// <summary>
    /// Every dependency is required, and a null argument throws before any control is created.
    /// </summary>
    public PrintPreviewWindow(LabelDocument document, ILabelPrintService printService, IPrinterService printerService, ILicenseService licenseService)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _printService = printService ?? throw new ArgumentNullException(nameof(printService));
        _printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));

        // Named controls exist only after InitializeComponent, so every control access in the
        // constructor has to come after this call.
        InitializeComponent();
        // Shrinks the XAML's fixed 1280×820 size to fit small screens before the window is first
        // shown.
        ConstrainWindowToWorkingArea();

        // Set before the initializers run, so later handlers work. Control updates made inside
        // InitializePrintJob are still muted by _isUpdatingPrintJobControls.
        _printJobUiReady = true;
        Title = UiLanguageService.Format("PrintPreview_WindowTitle", _document.Name);
        DocumentNameText.Text = _document.Name;
        IssuesListView.ItemsSource = _issues;
        RecordsDataGrid.ItemsSource = _printJobRecords;
        Loaded += PrintPreviewWindow_Loaded;

        // Order matters: the printer must be selected first so SelectedPrinterName is valid for
        // preflight. InitializePrintJob then creates VariableData, QuantityPolicy and the session,
        // which InitializeCounterControls reads without null checks. The final refresh then sees
        // complete state.
        InitializePrinterSelection();
        InitializePrintJob();
        InitializeCounterControls();
        UpdateZoomControls();
        UpdatePreviewModeUi();
        SetPreviewPaneVisible(true);
        // Passing true switches to the warnings tab if the first preflight already finds errors.
        RefreshPreviewAndIssues(selectWarningsForErrors: true);
    }

    /// <summary>
    /// Runs after the first layout, once ActualWidth and ActualHeight hold real values.
    /// </summary>
    private void PrintPreviewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureWindowInsideWorkingArea();
        // Deferred to Loaded priority because the scroll viewer's viewport is still zero until
        // layout completes, and FitSheet does nothing while it is zero.
        Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Caps the window at the work area minus 24, with floors of 640×480 so the caps never become
    /// unusable. For a 1366×728 work area the caps are 1342×704, so Height drops from 820 to 704
    /// while MinHeight 600 stays. MinWidth and MinHeight are lowered when needed so they never
    /// exceed the caps.
    /// </summary>
    private void ConstrainWindowToWorkingArea()
    {
        var workArea = SystemParameters.WorkArea;
        var maximumWidth = Math.Max(640, workArea.Width - 24);
        var maximumHeight = Math.Max(480, workArea.Height - 24);
        MaxWidth = maximumWidth;
        MaxHeight = maximumHeight;
        MinWidth = Math.Min(MinWidth, maximumWidth);
        MinHeight = Math.Min(MinHeight, maximumHeight);
        Width = Math.Min(Width, maximumWidth);
        Height = Math.Min(Height, maximumHeight);
    }

    /// <summary>
    /// Keeps an 8-unit gap from every work-area edge. For a 1366-wide work area at left 0 and a
    /// 1280-wide window, the maximum left is 1366 − 1280 − 8 = 78. Left is clamped into 8..78, and
    /// the lower bound wins if the two cross.
    /// </summary>
    private void EnsureWindowInsideWorkingArea()
    {
        var workArea = SystemParameters.WorkArea;
        // ActualWidth and ActualHeight are zero before layout, so the requested sizes stand in for
        // them at that point.
        var actualWidth = ActualWidth > 0 ? ActualWidth : Width;
        var actualHeight = ActualHeight > 0 ? ActualHeight : Height;
        var maximumLeft = workArea.Right - actualWidth - 8;
        var maximumTop = workArea.Bottom - actualHeight - 8;
        Left = Math.Max(workArea.Left + 8, Math.Min(Left, maximumLeft));
        Top = Math.Max(workArea.Top + 8, Math.Min(Top, maximumTop));
    }

    private void InitializePrinterSelection()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes that
        // handler return, so no preview is built before the print job has been initialized.
        _isInitializingPrinterSelection = true;
        try
        {
            var printers = _printerService.GetInstalledPrinterNames();
            PrinterComboBox.ItemsSource = printers;

            var documentPrinter = _document.Printer.PrinterName;
            var documentPrinterExists = ContainsPrinter(printers, documentPrinter);
            // Preference order: the document's printer if it is installed, then the last used
            // printer, then the system default, then the first installed printer. If no printer is
            // installed the result is null.
            var selectedPrinter = documentPrinterExists
                ? documentPrinter
                : FirstAvailablePrinter(
                    printers,
                    _printerService.GetLastUsedPrinterName(),
                    _printerService.GetDefaultPrinterName());

            // A fallback warning is raised only when the document names a printer that is not
            // installed. A blank document printer falls back silently.
            if (!string.IsNullOrWhiteSpace(documentPrinter) && !documentPrinterExists)
            {
                _printerFallbackIssue = new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    UiLanguageService.GetString("PrintPreview_IssueSource_Printer"),
                    UiLanguageService.Format("PrintPreview_PrinterFallback", documentPrinter),
                    UiLanguageService.GetString("PrintPreview_PrinterFallbackAction"));
            }

            PrinterComboBox.SelectedItem = selectedPrinter;
            // The constructor runs InitializePrintJob next, which sets this box again from the
            // document's fixed quantity.
            CopiesTextBox.Text = _printerService.GetLastUsedCopyCount().ToString(CultureInfo.CurrentCulture);
        }
        finally
        {
            _isInitializingPrinterSelection = false;
        }

        // Runs outside the guarded block, so the profile summary always reflects the final
        // selection.
        UpdatePrinterProfileSummary();
    }

    /// <summary>
    /// Compares names case-insensitively and returns the installed spelling. A null or unmatched
    /// preference is skipped, and the first installed printer is the last resort.
    /// </summary>
    private static string? FirstAvailablePrinter(IReadOnlyList<string> printers, params string?[] preferredPrinters)
    {
        foreach (var preferredPrinter in preferredPrinters)
        {
            var match = printers.FirstOrDefault(printer =>
                string.Equals(printer, preferredPrinter, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return printers.FirstOrDefault();
    }

    /// <summary>
    /// Blank names never count as present, so a document without a printer is treated as having
    /// none rather than a missing one.
    /// </summary>
    private static bool ContainsPrinter(IReadOnlyList<string> printers, string? printerName)
    {
        return !string.IsNullOrWhiteSpace(printerName)
            && printers.Any(printer => string.Equals(printer, printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates a new PrinterProfileStore on each call, so the summary shows profile edits saved in
    /// the profiles window. The button is disabled and the text cleared when no printer is
    /// selected.
    /// </summary>
    private void UpdatePrinterProfileSummary()
    {
        var printerName = SelectedPrinterName;
        var hasPrinter = !string.IsNullOrWhiteSpace(printerName);
        PrinterProfileButton.IsEnabled = hasPrinter;
        if (!hasPrinter)
        {
            PrinterProfileSummaryText.Text = string.Empty;
            return;
        }

        var store = new PrinterProfileStore();
        var profile = store.GetProfile(printerName!);
        PrinterProfileSummaryText.Text = profile.IsActive
            ? PrinterProfilesWindow.BuildProfileSummary(profile)
            : UiLanguageService.GetString("PrinterProfiles_InactiveShort");
        // The tooltip repeats the text because the TextBlock trims long summaries with an
        // ellipsis.
        PrinterProfileSummaryText.ToolTip = PrinterProfileSummaryText.Text;
    }

    /// <summary>
    /// Shared by the Printer group's button and the Calibration group's button. It opens the
    /// profile editor modally for the selected printer.
    /// </summary>
    private void PrinterProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var printerName = SelectedPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return;
        }

        var window = new PrinterProfilesWindow(_printerService, printerName!) { Owner = this };
        window.ShowDialog();
        // The summary is always reread after the dialog closes, but the costlier preview rebuild
        // and refit run only when the dialog reports a changed profile.
        UpdatePrinterProfileSummary();
        if (window.ProfileChanged)
        {
            RefreshPreviewAndIssues();
            Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void PreviewVisibilityButton_Click(object sender, RoutedEventArgs e)
    {
        SetPreviewPaneVisible(!_isPreviewPaneVisible);
    }

    /// <summary>
    /// Hiding collapses the splitter and preview columns to zero and gives the settings column all
    /// the width. Showing restores the remembered width, clamped to 360..650, and schedules a refit
    /// because the viewport size changed.
    /// </summary>
    private void SetPreviewPaneVisible(bool visible)
    {
        _isPreviewPaneVisible = visible;
        if (visible)
        {
            PreviewPane.Visibility = Visibility.Visible;
            PreviewGridSplitter.Visibility = Visibility.Visible;
            PreviewSplitterColumn.Width = new GridLength(7);
            PreviewColumn.MinWidth = 360;
            PreviewColumn.Width = new GridLength(1, GridUnitType.Star);
            LeftPaneColumn.Width = new GridLength(Math.Clamp(_lastVisibleLeftPaneWidth, 360, 650));
            PreviewVisibilityButton.Content = UiLanguageService.GetString("PrintPreview_HidePreview");
            Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // ActualWidth is zero before the first layout, so the remembered width is only replaced by
        // a measured one.
        if (LeftPaneColumn.ActualWidth > 0)
        {
            _lastVisibleLeftPaneWidth = LeftPaneColumn.ActualWidth;
        }

        PreviewPane.Visibility = Visibility.Collapsed;
        PreviewGridSplitter.Visibility = Visibility.Collapsed;
        PreviewSplitterColumn.Width = new GridLength(0);
        PreviewColumn.MinWidth = 0;
        PreviewColumn.Width = new GridLength(0);
        LeftPaneColumn.Width = new GridLength(1, GridUnitType.Star);
        PreviewVisibilityButton.Content = UiLanguageService.GetString("PrintPreview_ShowPreview");
    }

    /// <summary>
    /// Toggles between the document preview and the calibration test page. A hidden preview pane is
    /// shown first so the user can see what the toggle changed.
    /// </summary>
    private void CalibrationPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        _isCalibrationTestMode = !_isCalibrationTestMode;
        if (!_isPreviewPaneVisible)
        {
            SetPreviewPaneVisible(true);
        }

        UpdatePreviewModeUi();
        RefreshPreviewAndIssues(selectWarningsForErrors: true);
        Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Both mode buttons get the same label, which names the mode the user would switch to. In
    /// calibration mode the record navigator and job validation text are hidden and the job summary
    /// text is fixed.
    /// </summary>
    private void UpdatePreviewModeUi()
    {
        var modeText = _isCalibrationTestMode
            ? UiLanguageService.GetString("PrintPreview_ShowLabelPreview")
            : UiLanguageService.GetString("PrintPreview_ShowCalibrationTest");
        CalibrationPreviewButton.Content = modeText;
        CalibrationModeButton.Content = modeText;
        PreviewModeTitleText.Text = _isCalibrationTestMode
            ? UiLanguageService.GetString("PrintPreview_CalibrationPreviewTitle")
            : UiLanguageService.GetString("PrintPreview_PreviewTitle");
        PrintButton.Content = _isCalibrationTestMode ? UiLanguageService.GetString("PrintPreview_PrintCalibration") : UiLanguageService.GetString("Common_Print");

        if (_isCalibrationTestMode)
        {
            PreviewRecordNavigator.Visibility = Visibility.Collapsed;
            PrintJobValidationText.Visibility = Visibility.Collapsed;
            PrintJobSummaryText.Text = UiLanguageService.GetString("PrintPreview_CalibrationJobSummary");
            return;
        }

        // Leaving calibration mode restores the record navigator and recomputes the plan, which
        // also rewrites the job summary text replaced above.
        UpdatePreviewRecordUi();
        UpdatePrintJobPlan();
    }

    /// <summary>
    /// Builds a new test document on each call from the selected printer's profile. With no printer
    /// it uses a default PrinterCalibrationProfile.
    /// </summary>
    private LabelDocument CreateCalibrationTestDocument()
    {
        var printerName = SelectedPrinterName;
        var profile = string.IsNullOrWhiteSpace(printerName)
            ? new PrinterCalibrationProfile()
            : new PrinterProfileStore().GetProfile(printerName!);
        return PrinterCalibrationTestDocumentFactory.Create(_document, printerName, profile);
    }

    /// <summary>
    /// Rebuilds the issue list in this order: printer fallback, then data-source health, then
    /// print-service validation, then any preview failure. It then rebuilds the preview and the
    /// status text. _previewElement stays null on failure, which keeps Print disabled through
    /// UpdateIssueState.
    /// </summary>
    private void RefreshPreviewAndIssues(bool selectWarningsForErrors = false)
    {
        _issues.Clear();
        if (_printerFallbackIssue is not null)
        {
            _issues.Add(_printerFallbackIssue);
        }

        if (_isCalibrationTestMode)
        {
            RefreshCalibrationPreview(selectWarningsForErrors);
            return;
        }

        // Data-source issues are added before the print service's own issues so that the health
        // checks can skip duplicates already in the list.
        AddDataSourcePreflightIssues();

        foreach (var issue in _printService.GetValidationIssues(_document, SelectedPrinterName))
        {
            _issues.Add(issue);
        }

        try
        {
            var previewContext = GetPreviewRecordContext();
            // In data-record mode with no ticked record there is nothing to render. The preview is
            // cleared, and the null _previewElement disables Print.
            if (DataRecordsRadioButton.IsChecked == true && previewContext is null)
            {
                _previewElement = null;
                PreviewHost.Content = null;
                StatusText.Text = UiLanguageService.GetString("PrintPreview_SelectRecordToPreview");
                _fitOnNextSize = true;
                UpdateSummary();
                UpdateIssueState(selectWarningsForErrors);
                return;
            }

            // The checked multiplication inside GetCurrentLabelPreviewSlotCount can throw
            // OverflowException. It is thrown inside this try, so it surfaces as a preview error
            // issue instead of crashing the window.
            var currentLabelSlots = GetCurrentLabelPreviewSlotCount();
            _previewElement = currentLabelSlots is { } slots
                ? _printService.CreatePreview(_document, SelectedPrinterName, previewContext, slots)
                : _printService.CreatePreview(_document, SelectedPrinterName, previewContext);
            PreviewHost.Content = _previewElement;
            // A request for one label is used only to read allowance and watermark status for the
            // text. The real licence check with the full label count happens in PrintButton_Click.
            var printAccess = _licenseService.GetPrintAccess(1);
            var statusText = _issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Warning)
                ? UiLanguageService.GetString("PrintPreview_ReadyWithWarnings")
                : UiLanguageService.GetString("PrintPreview_Ready");
            if (printAccess.RemainingInitialPrints is { } initialRemaining)
            {
                statusText += " " + UiLanguageService.Format("PrintPreview_InitialAllowanceRemaining", initialRemaining);
            }
            else if (printAccess.RequiresWatermark)
            {
                statusText += " " + UiLanguageService.GetString("PrintPreview_WatermarkNotice");
            }

            // For example, with record 17 previewed and 5 records ticked, the status adds a note
            // formatted with 17 and 5.
            if (previewContext is not null && _previewRecordSelection is not null && DataRecordsRadioButton.IsChecked == true)
            {
                var selectedRecordCount = _printJobRecords.Count(record => record.IsSelected);
                statusText += " " + UiLanguageService.Format("PrintPreview_PreviewingRecord", _previewRecordSelection.RecordNumber, selectedRecordCount);
            }

            StatusText.Text = statusText;
            _fitOnNextSize = true;
        }
        catch (Exception exception)
        {
            _previewElement = null;
            PreviewHost.Content = null;
            // Skips the error when an Error issue with the same message is already listed, so a
            // validation failure that also breaks preview creation appears only once.
            if (!_issues.Any(issue =>
                    issue.Severity == LabelPrintIssueSeverity.Error &&
                    string.Equals(issue.Message, exception.Message, StringComparison.Ordinal)))
            {
                _issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Error,
                    UiLanguageService.GetString("PrintPreview_IssueSource_Preview"),
                    exception.Message,
                    UiLanguageService.GetString("PrintPreview_PreviewErrorAction")));
            }

            StatusText.Text = UiLanguageService.GetString("PrintPreview_PreviewCreateFailed");
        }

        UpdateSummary();
        UpdateIssueState(selectWarningsForErrors);
    }

    /// <summary>
    /// Validates and renders the calibration test document instead of the label. Data-source checks
    /// are left out because the test page does not use records.
    /// </summary>
    private void RefreshCalibrationPreview(bool selectWarningsForErrors)
    {
        var testDocument = CreateCalibrationTestDocument();
        foreach (var issue in _printService.GetValidationIssues(testDocument, SelectedPrinterName))
        {
            _issues.Add(issue);
        }

        try
        {
            _previewElement = _printService.CreatePreview(testDocument, SelectedPrinterName);
            PreviewHost.Content = _previewElement;
            StatusText.Text = UiLanguageService.GetString("PrintPreview_CalibrationPreviewStatus");
            _fitOnNextSize = true;
        }
        catch (Exception exception)
        {
            _previewElement = null;
            PreviewHost.Content = null;
            _issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                UiLanguageService.GetString("PrintPreview_IssueSource_Calibration"),
                exception.Message,
                UiLanguageService.GetString("PrintPreview_CalibrationPreviewErrorAction")));
            StatusText.Text = UiLanguageService.GetString("PrintPreview_CalibrationPreviewFailed");
        }

        UpdateSummary();
        UpdateIssueState(selectWarningsForErrors);
    }

    /// <summary>
    /// Runs only when the document has a data source. The load failure message is passed to the
    /// health evaluation only when no session exists; with a session, its own state is evaluated.
    /// </summary>
    private void AddDataSourcePreflightIssues()
    {
        if (_document.VariableData?.DataSource is null)
        {
            return;
        }

        var sessionIssue = _variableDataSession is null && _dataSourceIssue is not null
            ? _dataSourceIssue.Message
            : null;
        var evaluation = DataSourceHealthService.Evaluate(_document, _variableDataSession, sessionIssue);
        foreach (var healthIssue in evaluation.Issues)
        {
            var issue = CreateDataSourcePreflightIssue(healthIssue);
            // Duplicates are matched on severity, source (ignoring case) and exact message text,
            // so repeated health findings collapse into one row.
            if (!_issues.Any(existing =>
                    existing.Severity == issue.Severity &&
                    string.Equals(existing.Source, issue.Source, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Message, issue.Message, StringComparison.Ordinal)))
            {
                _issues.Add(issue);
            }
        }
    }

    /// <summary>
    /// Maps a health finding to a preflight row in the current UI language. Example:
    /// MissingBoundField with field "Sku" and object "Logo" gives message "An object references a
    /// missing field. — Field Sku · Object Logo" with source "Logo". Without an object name the
    /// source is the generic data-source label.
    /// </summary>
    private static LabelPrintIssue CreateDataSourcePreflightIssue(DataSourceHealthIssue issue)
    {
        var vietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        var severity = issue.Severity switch
        {
            DataSourceHealthSeverity.Error => LabelPrintIssueSeverity.Error,
            DataSourceHealthSeverity.Warning => LabelPrintIssueSeverity.Warning,
            _ => LabelPrintIssueSeverity.Information
        };
        var (message, action) = GetDataSourcePreflightText(issue.Code, vietnamese);
        var detailParts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(issue.FieldName)) detailParts.Add((vietnamese ? "Trường " : "Field ") + issue.FieldName);
        if (!string.IsNullOrWhiteSpace(issue.ObjectName)) detailParts.Add((vietnamese ? "Object " : "Object ") + issue.ObjectName);
        // The raw detail text is appended only for codes that describe a load, file or expression
        // failure, where it adds useful specifics. Other codes show only the fixed message plus
        // field and object names.
        var includeOriginalDetail = !string.IsNullOrWhiteSpace(issue.Detail) && issue.Code is DataSourceHealthIssueCode.LoadFailed or DataSourceHealthIssueCode.SourceFileMissing or DataSourceHealthIssueCode.SourceFileChanged or DataSourceHealthIssueCode.SessionStale or DataSourceHealthIssueCode.FieldTypeChanged or DataSourceHealthIssueCode.InvalidExpression;
        if (includeOriginalDetail) detailParts.Add(issue.Detail!.Trim());
        if (detailParts.Count > 0) message += " — " + string.Join(" · ", detailParts);

        var source = string.IsNullOrWhiteSpace(issue.ObjectName)
            ? (vietnamese ? "Nguồn dữ liệu" : "Data source")
            : issue.ObjectName.Trim();
        return new LabelPrintIssue(severity, source, message, action);
    }

    /// <summary>
    /// Returns fixed Vietnamese or English message and action pairs instead of resource keys. Codes
    /// not listed fall through to a generic data-source message.
    /// </summary>
    private static (string Message, string Action) GetDataSourcePreflightText(DataSourceHealthIssueCode code, bool vietnamese)
    {
        if (vietnamese)
        {
            return code switch
            {
                DataSourceHealthIssueCode.LoadFailed => ("Không thể nạp nguồn dữ liệu.", "Kiểm tra nguồn hoặc dùng Dữ liệu > Quản lý nguồn dữ liệu > Thay đổi / Kết nối lại."),
                DataSourceHealthIssueCode.SourceNotLoaded => ("Nguồn dữ liệu chưa được nạp.", "Mở Quản lý nguồn dữ liệu và bấm Làm mới."),
                DataSourceHealthIssueCode.SourceFileMissing => ("Không tìm thấy tệp nguồn dữ liệu.", "Dùng Thay đổi / Kết nối lại để chọn đúng tệp trước khi in."),
                DataSourceHealthIssueCode.SourceFileChanged => ("Tệp nguồn đã thay đổi sau lần nạp gần nhất.", "Bấm Làm mới để đọc dữ liệu mới trước khi in."),
                DataSourceHealthIssueCode.SessionStale => ("Phiên dữ liệu đang dùng không còn khớp nguồn hiện tại.", "Làm mới hoặc kết nối lại nguồn trước khi in."),
                DataSourceHealthIssueCode.NoFields => ("Nguồn dữ liệu không có trường.", "Kiểm tra header, worksheet/table hoặc định dạng nguồn."),
                DataSourceHealthIssueCode.NoRecords => ("Nguồn dữ liệu không có bản ghi.", "Bổ sung dữ liệu hoặc chọn nguồn khác trước khi in theo dữ liệu."),
                DataSourceHealthIssueCode.SchemaChanged => ("Schema nguồn dữ liệu đã thay đổi.", "Kiểm tra các field và dùng Ánh xạ trường khi cần."),
                DataSourceHealthIssueCode.MissingExpectedField => ("Một trường cũ không còn tồn tại.", "Dùng Ánh xạ trường nếu field này vẫn được sử dụng."),
                DataSourceHealthIssueCode.NewSourceField => ("Nguồn dữ liệu có trường mới.", "Không cần xử lý nếu trường mới không được sử dụng."),
                DataSourceHealthIssueCode.FieldTypeChanged => ("Kiểu dữ liệu của trường đã thay đổi.", "Kiểm tra định dạng Text/Barcode đang dùng trường này."),
                DataSourceHealthIssueCode.InvalidFieldBinding => ("Liên kết Field không hợp lệ.", "Chọn lại field cho object bị ảnh hưởng."),
                DataSourceHealthIssueCode.MissingBoundField => ("Object đang tham chiếu field không tồn tại.", "Dùng Ánh xạ trường hoặc sửa Variable Data của object."),
                DataSourceHealthIssueCode.InvalidExpression => ("Expression dữ liệu không hợp lệ.", "Sửa Expression của object bị ảnh hưởng."),
                _ => ("Phát hiện vấn đề với nguồn dữ liệu.", "Kiểm tra Quản lý nguồn dữ liệu trước khi in.")
            };
        }

        return code switch
        {
            DataSourceHealthIssueCode.LoadFailed => ("The data source could not be loaded.", "Check the source or use Data Source Manager > Change / Reconnect."),
            DataSourceHealthIssueCode.SourceNotLoaded => ("The data source is not loaded.", "Open Data Source Manager and click Refresh."),
            DataSourceHealthIssueCode.SourceFileMissing => ("The source data file is missing.", "Use Change / Reconnect to locate the correct file before printing."),
            DataSourceHealthIssueCode.SourceFileChanged => ("The source file changed after it was last loaded.", "Refresh the data before printing."),
            DataSourceHealthIssueCode.SessionStale => ("The loaded data session no longer matches the configured source.", "Refresh or reconnect the data source before printing."),
            DataSourceHealthIssueCode.NoFields => ("The data source contains no fields.", "Check the headers, worksheet/table, or source format."),
            DataSourceHealthIssueCode.NoRecords => ("The data source contains no records.", "Add data or choose another source before data-record printing."),
            DataSourceHealthIssueCode.SchemaChanged => ("The data source schema changed.", "Review the fields and use Map Fields when needed."),
            DataSourceHealthIssueCode.MissingExpectedField => ("A previous field no longer exists.", "Use Map Fields if the field is still required."),
            DataSourceHealthIssueCode.NewSourceField => ("The data source contains a new field.", "No action is needed unless the new field should be used."),
            DataSourceHealthIssueCode.FieldTypeChanged => ("A field data type changed.", "Review Text/Barcode formatting that uses this field."),
            DataSourceHealthIssueCode.InvalidFieldBinding => ("A Field binding is invalid.", "Select a valid field for the affected object."),
            DataSourceHealthIssueCode.MissingBoundField => ("An object references a missing field.", "Use Map Fields or edit the object's Variable Data binding."),
            DataSourceHealthIssueCode.InvalidExpression => ("A data expression is invalid.", "Edit the affected object's Expression."),
            _ => ("A data-source issue was detected.", "Review Data Source Manager before printing.")
        };
    }

    /// <summary>
    /// Counts issues by severity for the warnings tab header and decides whether Print is enabled.
    /// Information rows use a different header format that also shows their count.
    /// </summary>
    private void UpdateIssueState(bool selectWarningsForErrors)
    {
        var errorCount = _issues.Count(issue => issue.Severity == LabelPrintIssueSeverity.Error);
        var warningCount = _issues.Count(issue => issue.Severity == LabelPrintIssueSeverity.Warning);
        var informationCount = _issues.Count(issue => issue.Severity == LabelPrintIssueSeverity.Information);
        WarningsHeaderText.Text = informationCount > 0
            ? UiLanguageService.Format("PrintPreview_PreflightHeaderWithInfo", errorCount, warningCount, informationCount)
            : UiLanguageService.Format("PrintPreview_PreflightHeader", errorCount, warningCount);
        NoIssuesText.Text = UiLanguageService.GetString("PrintPreview_PreflightPassed");
        NoIssuesText.Visibility = _issues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var hasErrors = _issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Error);
        // Errors whose source is the print job do not disable the button, so after a failed send
        // or an over-large job the user can press Print again. The next press clears them when it
        // rebuilds preflight.
        var hasNonPrintErrors = _issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Error && !IsPrintJobIssue(issue));
        // In calibration mode the plan and counter are not checked, because the test page always
        // prints one copy.
        var canPrintCurrentJob = _isCalibrationTestMode || CanExecuteCurrentPrintJob();
        PrintButton.IsEnabled = _previewElement is not null
            && !hasNonPrintErrors
            && !string.IsNullOrWhiteSpace(SelectedPrinterName)
            && canPrintCurrentJob;
        PrintButton.ToolTip = _isCalibrationTestMode
            ? UiLanguageService.GetString("PrintPreview_PrintCalibrationHelp")
            : DataRecordsRadioButton.IsChecked == true
                ? UiLanguageService.GetString("PrintPreview_PrintSelectedRecordsHelp")
                : null;

        // The tab switches only on errors and only when the caller asks, so edits such as typing
        // copies do not keep pulling focus to the warnings tab.
        if (hasErrors && selectWarningsForErrors)
        {
            PreviewTabs.SelectedItem = WarningsTab;
        }

    }

    /// <summary>
    /// Matches the localized print-job source name and also the English literal "Print job", so
    /// issues created under either name are recognized.
    /// </summary>
    private static bool IsPrintJobIssue(LabelPrintIssue issue)
    {
        var printJobSource = UiLanguageService.GetString("PrintPreview_IssueSource_PrintJob");
        return string.Equals(issue.Source, printJobSource, StringComparison.Ordinal) ||
               string.Equals(issue.Source, "Print job", StringComparison.Ordinal);
    }
    /// <summary>
    /// In calibration mode the paper and layout summary describes the generated test document, not
    /// the label.
    /// </summary>
    private void UpdateSummary()
    {
        var summaryDocument = _isCalibrationTestMode ? CreateCalibrationTestDocument() : _document;
        PrintSummaryText.Text = CreateSummary(summaryDocument, SelectedPrinterName);
    }

    /// <summary>
    /// The scale is applied as a LayoutTransform rather than a render transform, so the scroll
    /// viewer's extent grows with the zoom and scroll bars appear. The factor is clamped to
    /// 0.1..8.0.
    /// </summary>
    private void ApplyZoom(double zoomFactor)
    {
        _zoomFactor = Math.Clamp(zoomFactor, MinimumZoom, MaximumZoom);
        PreviewPaperBorder.LayoutTransform = new System.Windows.Media.ScaleTransform(_zoomFactor, _zoomFactor);
        UpdateZoomControls();
    }

    /// <summary>
    /// Picks the zoom at which the whole sheet fits the viewport. Example: a 400×300 preview in an
    /// 856×556 viewport leaves 800×500 after padding, giving min(2.0, 1.667) = 1.667, shown as
    /// 166.7%. When there is no preview or no measured viewport, it sets _fitOnNextSize so the next
    /// resize retries.
    /// </summary>
    private void FitSheet()
    {
        if (_previewElement is null || _previewElement.Width <= 0 || _previewElement.Height <= 0 || PreviewScrollViewer.ViewportWidth <= 0 || PreviewScrollViewer.ViewportHeight <= 0)
        {
            _fitOnNextSize = true;
            return;
        }

        var availableWidth = Math.Max(1, PreviewScrollViewer.ViewportWidth - FitPadding);
        var availableHeight = Math.Max(1, PreviewScrollViewer.ViewportHeight - FitPadding);
        var fitZoom = Math.Min(availableWidth / _previewElement.Width, availableHeight / _previewElement.Height);
        ApplyZoom(fitZoom);
        _fitOnNextSize = false;
    }

    /// <summary>
    /// Moves to the first preset above the current factor. The 0.0001 margin stops a factor already
    /// at 1.25 from choosing 1.25 again. Above 8.0 FirstOrDefault returns 0, so MaximumZoom is
    /// used.
    /// </summary>
    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        var next = ZoomPresets.FirstOrDefault(value => value > _zoomFactor + 0.0001);
        ApplyZoom(next > 0 ? next : MaximumZoom);
    }

    /// <summary>
    /// Moves to the largest preset below the current factor, for example from 0.3 to 0.25. From
    /// 0.25 or below nothing qualifies and MinimumZoom 0.1 is used.
    /// </summary>
    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        var previous = ZoomPresets.Where(value => value < _zoomFactor - 0.0001).DefaultIfEmpty(MinimumZoom).Max();
        ApplyZoom(previous);
    }

    private void FitSheetButton_Click(object sender, RoutedEventArgs e)
    {
        FitSheet();
    }

    private void ActualSizeButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyZoom(1.0);
    }

    /// <summary>
    /// Only Ctrl+wheel zooms, by 10% per notch up or the reciprocal down (1.0 becomes 1.1 or about
    /// 0.909). The event is marked handled so the scroll viewer does not also scroll. Plain wheel
    /// scrolling is unchanged.
    /// </summary>
    private void PreviewScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != System.Windows.Input.ModifierKeys.Control)
        {
            return;
        }

        ApplyZoom(_zoomFactor * (e.Delta > 0 ? 1.1 : (1 / 1.1)));
        e.Handled = true;
    }

    /// <summary>
    /// Refits only while no manual zoom has replaced the last fit. Fitting is queued because the
    /// viewport sizes update after this event.
    /// </summary>
    private void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_fitOnNextSize)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Preset items carry whole percentages in Tag, parsed with the invariant culture. The guard
    /// ignores the selection reset that UpdateZoomControls makes itself.
    /// </summary>
    private void ZoomComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingZoomControls || ZoomComboBox.SelectedItem is not ComboBoxItem { Tag: var tag } ||
            !double.TryParse(tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var percentage))
        {
            return;
        }

        ApplyZoom(percentage / 100.0);
    }

    /// <summary>
    /// Enter applies typed text and Escape restores the current factor's text. Both are marked
    /// handled so the editable combo box does not treat the key as well.
    /// </summary>
    private void ZoomComboBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitZoomText();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            UpdateZoomControls();
            e.Handled = true;
        }
    }

    private void ZoomComboBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitZoomText();
    }

    /// <summary>
    /// Accepts text such as "150" or "150%" in the current culture, so "150%" gives 1.5. Unparsable
    /// text restores the display, and out-of-range values such as 2000 are clamped to 8.0 by
    /// ApplyZoom.
    /// </summary>
    private void CommitZoomText()
    {
        if (_isUpdatingZoomControls)
        {
            return;
        }

        var text = ZoomComboBox.Text.Trim().TrimEnd('%');
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var percentage))
        {
            UpdateZoomControls();
            return;
        }

        ApplyZoom(percentage / 100.0);
    }

    /// <summary>
    /// Clears the selected item so the editable text can show any factor, such as "166.7%" for
    /// 1.6667, not only a preset. The guard stops the resulting SelectionChanged from reapplying a
    /// zoom.
    /// </summary>
    private void UpdateZoomControls()
    {
        _isUpdatingZoomControls = true;
        try
        {
            ZoomComboBox.SelectedItem = null;
            ZoomComboBox.Text = $"{_zoomFactor * 100:0.#}%";
        }
        finally
        {
            _isUpdatingZoomControls = false;
        }
    }

    private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializingPrinterSelection)
        {
            return;
        }

        // Choosing any printer clears the fallback warning, because the user has now confirmed a
        // printer.
        _printerFallbackIssue = null;
        UpdatePrinterProfileSummary();
        RefreshPreviewAndIssues(selectWarningsForErrors: true);
        Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CopiesTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Rejects typed text that contains any non-digit, so minus signs and separators cannot be
        // typed into the box.
        e.Handled = e.Text.Any(character => !char.IsDigit(character));
    }

    private void CopiesTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Normalizes the box on leaving: blank or unparsable text becomes 1, "0" becomes 1 and
        // "1500" becomes 999.
        CopiesTextBox.Text = GetCopyCount().ToString(CultureInfo.CurrentCulture);
        UpdatePrintJobPlan();
    }

    /// <summary>
    /// Copies change the plan's label count and the number of preview slots, so the settings are
    /// persisted, the plan rebuilt and the preview redrawn on every edit.
    /// </summary>
    private void CopiesTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PersistPrintSettingsFromUi();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }


    /// <summary>
    /// Lenient reading for display and for saving the last-used count. Unparsable text counts as 1
    /// and the result is clamped to 1..999, unlike TryGetStrictFixedQuantity, which rejects
    /// out-of-range input.
    /// </summary>
    private int GetCopyCount()
    {
        if (!int.TryParse(CopiesTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var copies))
        {
            copies = 1;
        }

        return Math.Clamp(copies, 1, 999);
    }


    /// <summary>
    /// Puts the print-source and quantity controls into their initial state and loads the data
    /// session when the document has a data source. Data-record controls are enabled only when
    /// loading succeeds and returns records.
    /// </summary>
    private void InitializePrintJob()
    {
        _isUpdatingPrintJobControls = true;
        try
        {
            // Creates any missing VariableData and QuantityPolicy directly on the document.
            // Everything later in this window reads them without null checks.
            var data = _document.VariableData ?? new VariableDataDefinition();
            _document.VariableData = data;
            var policy = data.QuantityPolicy ?? new PrintQuantityPolicy();
            data.QuantityPolicy = policy;

            var fixedQuantity = Math.Clamp(policy.FixedQuantity, 1, 999);
            CopiesTextBox.Text = fixedQuantity.ToString(CultureInfo.CurrentCulture);

            // Starts from current-label, fixed-quantity defaults with data controls disabled, so
            // every early return below leaves a consistent non-data state.
            CurrentLabelRadioButton.IsChecked = true;
            FixedQuantityRadioButton.IsChecked = true;
            DataRecordsRadioButton.IsEnabled = false;
            FieldQuantityRadioButton.IsEnabled = false;
            QuantityFieldComboBox.IsEnabled = false;
            DataRecordsTab.Visibility = Visibility.Collapsed;

            if (data.DataSource is null)
            {
                return;
            }

            try
            {
                _variableDataSession = _variableDataSessionService.Load(_document);
                // An empty source leaves data-record mode disabled and records a warning for the
                // preflight list.
                if (!_variableDataSession.HasRecords)
                {
                    _dataSourceIssue = new LabelPrintIssue(
                        LabelPrintIssueSeverity.Warning,
                        UiLanguageService.GetString("PrintPreview_IssueSource_DataSource"),
                        UiLanguageService.GetString("PrintPreview_DataSourceNoRecords"),
                        UiLanguageService.GetString("PrintPreview_DataSourceNoRecordsAction"));
                    return;
                }

                foreach (var context in _variableDataSession.Records)
                {
                    var selection = new PrintJobRecordSelection(context);
                    // Each wrapper's PropertyChanged drives re-planning and preview-record upkeep
                    // when a record is ticked or unticked.
                    selection.PropertyChanged += PrintJobRecordSelection_PropertyChanged;
                    _printJobRecords.Add(selection);
                }

                // The first record becomes the initial preview record. If it is not ticked,
                // EnsurePreviewRecordForCurrentMode replaces it later.
                _previewRecordSelection = _printJobRecords.FirstOrDefault();
                RecordsDataGrid.SelectedItem = _previewRecordSelection;

                // The quantity-field combo box binds to the session fields and uses Name as the
                // selected value, matching policy.FieldName.
                QuantityFieldComboBox.ItemsSource = _variableDataSession.Fields;
                BuildRecordColumns(_variableDataSession.Fields);
                DataRecordsRadioButton.IsEnabled = true;
                FieldQuantityRadioButton.IsEnabled = _variableDataSession.Fields.Count > 0;
                DataRecordsTab.Visibility = Visibility.Visible;

                if (_variableDataSession.SchemaChanged)
                {
                    _dataSourceIssue = new LabelPrintIssue(
                        LabelPrintIssueSeverity.Warning,
                        UiLanguageService.GetString("PrintPreview_IssueSource_DataSource"),
                        UiLanguageService.GetString("PrintPreview_DataSourceSchemaChanged"),
                        UiLanguageService.GetString("PrintPreview_DataSourceSchemaChangedAction"));
                }

                if (!string.IsNullOrWhiteSpace(policy.FieldName))
                {
                    QuantityFieldComboBox.SelectedValue = policy.FieldName;
                }

                // Restores the document's saved choice of printing data records, together with its
                // saved quantity mode and field.
                if (data.PrintSource == PrintSourcePreference.DataRecords)
                {
                    DataRecordsRadioButton.IsChecked = true;
                    ApplyPersistedDataQuantityMode();
                }
            }
            catch (Exception exception)
            {
                _dataSourceIssue = new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    UiLanguageService.GetString("PrintPreview_IssueSource_DataSource"),
                    UiLanguageService.Format("PrintPreview_DataSourceLoadFailed", exception.Message),
                    UiLanguageService.GetString("PrintPreview_DataSourceLoadFailedAction"));
            }
        }
        finally
        {
            _isUpdatingPrintJobControls = false;
            _printJobSettingsInitialized = true;
            UpdatePrintJobControlState();
            UpdatePrintJobPlan();
            EnsurePreviewRecordForCurrentMode();
            UpdatePreviewRecordUi();
        }
    }


    /// <summary>
    /// Fills the counter controls from the stored counter, which it creates when missing. It relies
    /// on InitializePrintJob having already created VariableData. Numbers are written with the
    /// invariant culture to match how the boxes are parsed back.
    /// </summary>
    private void InitializeCounterControls()
    {
        var counter = _document.VariableData.Counter ?? new CounterDefinition();
        _document.VariableData.Counter = counter;

        _isUpdatingCounterControls = true;
        try
        {
            CounterEnabledCheckBox.IsChecked = counter.IsEnabled;
            CounterStartTextBox.Text = counter.StartValue.ToString(CultureInfo.InvariantCulture);
            CounterStepTextBox.Text = counter.Step.ToString(CultureInfo.InvariantCulture);
            CounterPaddingTextBox.Text = counter.Padding.ToString(CultureInfo.InvariantCulture);
            CounterPrefixTextBox.Text = counter.Prefix ?? string.Empty;
            CounterSuffixTextBox.Text = counter.Suffix ?? string.Empty;
            CounterEndTextBox.Text = counter.EndValue.ToString(CultureInfo.InvariantCulture);
            CounterContinueCheckBox.IsChecked = counter.ContinueFromNextValue;
            if (counter.RangeMode == CounterRangeMode.EndValue)
            {
                CounterEndValueRadioButton.IsChecked = true;
            }
            else
            {
                CounterUsePrintQuantityRadioButton.IsChecked = true;
            }
        }
        finally
        {
            _isUpdatingCounterControls = false;
        }

        // Runs after the guard is cleared so an end-value range can set the copies box right away.
        ApplyCounterRangeModeToQuantityControls();
        UpdateCounterControlState();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// Toggling the counter changes which controls are enabled and may replace the copies with the
    /// counter's range size, so the full chain reruns.
    /// </summary>
    private void CounterEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingCounterControls)
        {
            return;
        }

        PersistCounterSettingsFromUi();
        ApplyCounterRangeModeToQuantityControls();
        UpdateCounterControlState();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// Raised only for the radio button that became checked, so one change triggers one update.
    /// </summary>
    private void CounterRangeModeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingCounterControls)
        {
            return;
        }

        PersistCounterSettingsFromUi();
        ApplyCounterRangeModeToQuantityControls();
        UpdateCounterControlState();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// Continuing from the next value only affects the next-start text and the overflow check, so
    /// no preview refresh is needed.
    /// </summary>
    private void CounterContinueCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingCounterControls)
        {
            return;
        }

        PersistCounterSettingsFromUi();
        UpdatePrintJobPlan();
    }

    /// <summary>
    /// Selecting the whole text on focus lets a typed value replace the old prefix or suffix.
    /// </summary>
    private void PlainTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// The first click on an unfocused box only focuses it. Handling the click stops the mouse from
    /// placing a caret and undoing the select-all.
    /// </summary>
    private void PlainTextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox || textBox.IsKeyboardFocusWithin)
        {
            return;
        }

        e.Handled = true;
        textBox.Focus();
    }

    /// <summary>
    /// Each keystroke persists the fields that parse and recomputes everything. Text that does not
    /// parse stays in its box and is rejected later by validation.
    /// </summary>
    private void CounterSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingCounterControls)
        {
            return;
        }

        PersistCounterSettingsFromUi();
        ApplyCounterRangeModeToQuantityControls();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// On leaving a box, text that does not parse is replaced by the stored value before
    /// persisting, so the boxes end up showing what the document holds.
    /// </summary>
    private void CounterSettingTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        NormalizeCounterTextBoxes();
        PersistCounterSettingsFromUi();
        ApplyCounterRangeModeToQuantityControls();
        UpdatePrintJobPlan();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// For example, "12a" in the start box is replaced by the stored StartValue. Valid text is left
    /// as typed. The guard keeps these assignments from re-entering the TextChanged handler.
    /// </summary>
    private void NormalizeCounterTextBoxes()
    {
        var counter = _document.VariableData.Counter;
        _isUpdatingCounterControls = true;
        try
        {
            if (!long.TryParse(CounterStartTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startValue))
            {
                CounterStartTextBox.Text = counter.StartValue.ToString(CultureInfo.InvariantCulture);
            }

            if (!long.TryParse(CounterStepTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step))
            {
                CounterStepTextBox.Text = counter.Step.ToString(CultureInfo.InvariantCulture);
            }

            if (!int.TryParse(CounterPaddingTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var padding))
            {
                CounterPaddingTextBox.Text = counter.Padding.ToString(CultureInfo.InvariantCulture);
            }

            if (!long.TryParse(CounterEndTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var endValue))
            {
                CounterEndTextBox.Text = counter.EndValue.ToString(CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _isUpdatingCounterControls = false;
        }
    }

    /// <summary>
    /// Copies each parsable control value into the stored counter and marks the document modified
    /// only when something actually differed. Unparsable numbers keep their stored values.
    /// </summary>
    private void PersistCounterSettingsFromUi()
    {
        if (_isUpdatingCounterControls || !_printJobSettingsInitialized)
        {
            return;
        }

        var counter = _document.VariableData.Counter;
        var changed = false;

        var isEnabled = CounterEnabledCheckBox.IsChecked == true;
        if (counter.IsEnabled != isEnabled)
        {
            counter.IsEnabled = isEnabled;
            changed = true;
        }

        if (long.TryParse(CounterStartTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startValue) &&
            counter.StartValue != startValue)
        {
            counter.StartValue = startValue;
            changed = true;
        }

        if (long.TryParse(CounterStepTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step) &&
            counter.Step != step)
        {
            counter.Step = step;
            changed = true;
        }

        if (int.TryParse(CounterPaddingTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var padding) &&
            counter.Padding != padding)
        {
            counter.Padding = padding;
            changed = true;
        }

        if (long.TryParse(CounterEndTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var endValue) &&
            counter.EndValue != endValue)
        {
            counter.EndValue = endValue;
            changed = true;
        }

        var rangeMode = CounterEndValueRadioButton.IsChecked == true
            ? CounterRangeMode.EndValue
            : CounterRangeMode.PrintJobQuantity;
        if (counter.RangeMode != rangeMode)
        {
            counter.RangeMode = rangeMode;
            changed = true;
        }

        var continueFromNextValue = CounterContinueCheckBox.IsChecked == true;
        if (counter.ContinueFromNextValue != continueFromNextValue)
        {
            counter.ContinueFromNextValue = continueFromNextValue;
            changed = true;
        }

        var prefix = CounterPrefixTextBox.Text ?? string.Empty;
        if (!string.Equals(counter.Prefix, prefix, StringComparison.Ordinal))
        {
            counter.Prefix = prefix;
            changed = true;
        }

        var suffix = CounterSuffixTextBox.Text ?? string.Empty;
        if (!string.Equals(counter.Suffix, suffix, StringComparison.Ordinal))
        {
            counter.Suffix = suffix;
            changed = true;
        }

        if (changed)
        {
            _document.IsModified = true;
        }
    }

    /// <summary>
    /// End-value mode is offered only for current-label printing. In data-record mode the counter
    /// always follows the print quantity, so the end value and its box are disabled.
    /// </summary>
    private void UpdateCounterControlState()
    {
        var counterEnabled = CounterEnabledCheckBox.IsChecked == true;
        var dataSourceMode = DataRecordsRadioButton.IsChecked == true;
        var endValueMode = CounterEndValueRadioButton.IsChecked == true;

        CounterStartTextBox.IsEnabled = counterEnabled;
        CounterStepTextBox.IsEnabled = counterEnabled;
        CounterPaddingTextBox.IsEnabled = counterEnabled;
        CounterPrefixTextBox.IsEnabled = counterEnabled;
        CounterSuffixTextBox.IsEnabled = counterEnabled;
        CounterUsePrintQuantityRadioButton.IsEnabled = counterEnabled;
        CounterEndValueRadioButton.IsEnabled = counterEnabled && !dataSourceMode;
        CounterEndTextBox.IsEnabled = counterEnabled && !dataSourceMode && endValueMode;
        CounterContinueCheckBox.IsEnabled = counterEnabled;

        UpdatePrintJobControlState();
    }

    /// <summary>
    /// In current-label mode with an end-value counter, the copies become the size of the counter
    /// range. Example: start 1, step 1, end 50 sets copies to 50. Ranges outside 1..999 leave the
    /// copies alone, and validation reports them. When the counter is off or follows the print
    /// quantity, the document's own fixed quantity is restored.
    /// </summary>
    private void ApplyCounterRangeModeToQuantityControls()
    {
        if (_isUpdatingCounterControls || !_printJobSettingsInitialized)
        {
            return;
        }

        var dataSourceMode = DataRecordsRadioButton.IsChecked == true;
        var counterEnabled = CounterEnabledCheckBox.IsChecked == true;
        var endValueMode = CounterEndValueRadioButton.IsChecked == true;
        if (!dataSourceMode && counterEnabled && endValueMode)
        {
            if (TryCreateCounterCandidate(CounterRangeMode.EndValue, out var candidate, out _) &&
                candidate.TryGetInclusiveQuantityToEnd(out var inclusiveQuantity, out _) &&
                inclusiveQuantity >= 1 &&
                inclusiveQuantity <= 999)
            {
                // The guard keeps this derived count out of the stored fixed quantity and stops a
                // re-plan while the controls are half updated.
                _isUpdatingPrintJobControls = true;
                try
                {
                    FixedQuantityRadioButton.IsChecked = true;
                    CopiesTextBox.Text = inclusiveQuantity.ToString(CultureInfo.CurrentCulture);
                }
                finally
                {
                    _isUpdatingPrintJobControls = false;
                }
            }
        }
        else if (!dataSourceMode &&
                 !((CounterEnabledCheckBox.IsChecked == true) && CounterUsePrintQuantityRadioButton.IsChecked != true))
        {
            RestorePersistedFixedQuantityToUi();
        }
    }

    /// <summary>
    /// Writes the stored fixed quantity back into the copies box without persisting it, undoing any
    /// count derived from a counter range.
    /// </summary>
    private void RestorePersistedFixedQuantityToUi()
    {
        var fixedQuantity = Math.Clamp(_document.VariableData.QuantityPolicy.FixedQuantity, 1, 999);

        _isUpdatingPrintJobControls = true;
        try
        {
            CopiesTextBox.Text = fixedQuantity.ToString(CultureInfo.CurrentCulture);
        }
        finally
        {
            _isUpdatingPrintJobControls = false;
        }
    }

    /// <summary>
    /// Builds a throwaway counter from the control text, not from the stored counter, so validation
    /// and previews match what is on screen. All four numeric boxes must parse, even the end value
    /// when it is unused. The first failure fills message and returns false.
    /// </summary>
    private bool TryCreateCounterCandidate(CounterRangeMode effectiveRangeMode, out CounterDefinition candidate, out string message)
    {
        message = string.Empty;
        candidate = new CounterDefinition();

        if (!long.TryParse(CounterStartTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startValue))
        {
            message = UiLanguageService.GetString("PrintPreview_CounterStartWholeNumber");
            return false;
        }

        if (!long.TryParse(CounterStepTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step))
        {
            message = UiLanguageService.GetString("PrintPreview_CounterStepWholeNumber");
            return false;
        }

        if (!int.TryParse(CounterPaddingTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var padding))
        {
            message = UiLanguageService.GetString("PrintPreview_CounterPaddingWholeNumber");
            return false;
        }

        if (!long.TryParse(CounterEndTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var endValue))
        {
            message = UiLanguageService.GetString("PrintPreview_CounterEndWholeNumber");
            return false;
        }

        candidate = new CounterDefinition
        {
            IsEnabled = true,
            StartValue = startValue,
            Step = step,
            Padding = padding,
            Prefix = CounterPrefixTextBox.Text ?? string.Empty,
            Suffix = CounterSuffixTextBox.Text ?? string.Empty,
            RangeMode = effectiveRangeMode,
            EndValue = endValue,
            ContinueFromNextValue = CounterContinueCheckBox.IsChecked == true,
            VariableName = _document.VariableData.Counter.VariableName
        };
        return true;
    }

    /// <summary>
    /// Returns true when the counter is off. Otherwise it checks the on-screen counter against the
    /// plan's label total and returns the first and last serial texts for display. Data-record jobs
    /// always count by print quantity.
    /// </summary>
    private bool TryValidateCounterSettings(PrintJobPlan plan, out string message, out string firstValue, out string lastValue)
    {
        message = string.Empty;
        firstValue = string.Empty;
        lastValue = string.Empty;

        if (CounterEnabledCheckBox.IsChecked != true)
        {
            return true;
        }

        var effectiveMode = DataRecordsRadioButton.IsChecked == true
            ? CounterRangeMode.PrintJobQuantity
            : CounterEndValueRadioButton.IsChecked == true
                ? CounterRangeMode.EndValue
                : CounterRangeMode.PrintJobQuantity;

        if (!TryCreateCounterCandidate(effectiveMode, out var candidate, out message))
        {
            return false;
        }

        // Example: start 1, step 1, end 2000 covers 2000 labels, which is more than the 999-copy
        // limit, so the range is rejected before the normal job check.
        if (effectiveMode == CounterRangeMode.EndValue &&
            candidate.TryGetInclusiveQuantityToEnd(out var requestedQuantity, out _) &&
            requestedQuantity > 999)
        {
            message = UiLanguageService.Format("PrintPreview_CounterRangeTooLarge", requestedQuantity, 999);
            return false;
        }

        if (!candidate.TryValidateForPrintJob(plan.TotalLabels, out message, out firstValue, out lastValue))
        {
            return false;
        }

        // A data job with continuation and a stored end-value range also checks that the following
        // range can be computed, so a job is not allowed to print if it would leave an overflowing
        // next start value.
        if (DataRecordsRadioButton.IsChecked == true &&
            candidate.ContinueFromNextValue &&
            _document.VariableData.Counter.RangeMode == CounterRangeMode.EndValue)
        {
            candidate.RangeMode = CounterRangeMode.EndValue;
            if (!candidate.TryGetNextRangeAfterPrint(plan.TotalLabels, out _, out _))
            {
                message = UiLanguageService.GetString("PrintPreview_CounterNextOverflow");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a read-only print checkbox column, a record-number column and one column per source
    /// field sorted by Ordinal. The checkbox binding is one-way, so ticking a record goes through
    /// the row click handler instead. Field columns bind the whole record and use the converter
    /// with the field name.
    /// </summary>
    private void BuildRecordColumns(IReadOnlyList<DataFieldDefinition> fields)
    {
        RecordsDataGrid.Columns.Clear();
        RecordsDataGrid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = UiLanguageService.GetString("Common_Print"),
            Width = 58,
            IsReadOnly = true,
            Binding = new System.Windows.Data.Binding(nameof(PrintJobRecordSelection.IsSelected))
            {
                Mode = System.Windows.Data.BindingMode.OneWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            }
        });
        RecordsDataGrid.Columns.Add(new DataGridTextColumn { Header = "#", Width = 54, IsReadOnly = true, Binding = new System.Windows.Data.Binding(nameof(PrintJobRecordSelection.RecordNumber)) });

        var converter = new PrintJobRecordFieldValueConverter();
        foreach (var field in fields.OrderBy(item => item.Ordinal))
        {
            RecordsDataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName,
                Width = new DataGridLength(150),
                IsReadOnly = true,
                Binding = new System.Windows.Data.Binding(nameof(PrintJobRecordSelection.Record))
                {
                    Converter = converter,
                    ConverterParameter = field.Name
                }
            });
        }
    }

    /// <summary>
    /// Switching to current label forces fixed quantity and reapplies any counter-derived copies.
    /// Switching to data records restores the saved quantity settings. The shared steps that follow
    /// persist the choice, resync the controls and the preview record, and re-plan last.
    /// </summary>
    private void PrintSourceRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls)
        {
            return;
        }

        if (CurrentLabelRadioButton.IsChecked == true)
        {
            _isUpdatingPrintJobControls = true;
            FixedQuantityRadioButton.IsChecked = true;
            _isUpdatingPrintJobControls = false;
            ApplyCounterRangeModeToQuantityControls();
        }
        else if (DataRecordsRadioButton.IsChecked == true)
        {
            RestorePersistedFixedQuantityToUi();
            ApplyPersistedDataQuantityMode();
        }

        PersistPrintSettingsFromUi();
        UpdateCounterControlState();
        UpdatePrintJobControlState();
        EnsurePreviewRecordForCurrentMode();
        UpdatePreviewRecordUi();
        RefreshPreviewForCurrentRecord();

        if (DataRecordsRadioButton.IsChecked == true && DataRecordsTab.Visibility == Visibility.Visible)
        {
            PreviewTabs.SelectedItem = DataRecordsTab;
        }

        UpdatePrintJobPlan();
    }

    /// <summary>
    /// Persists the chosen quantity mode, then re-plans so the label total and page estimate follow
    /// it.
    /// </summary>
    private void QuantityModeRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls)
        {
            return;
        }

        PersistPrintSettingsFromUi();
        UpdatePrintJobControlState();
        UpdatePrintJobPlan();
    }

    private void QuantityFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls)
        {
            return;
        }

        PersistPrintSettingsFromUi();
        UpdatePrintJobPlan();
    }

    /// <summary>
    /// Only IsSelected changes matter, and bulk changes are muted by the guard. The preview is
    /// redrawn when the preview record changed, none remains, or data-record mode is active.
    /// </summary>
    private void PrintJobRecordSelection_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PrintJobRecordSelection.IsSelected) || _isUpdatingPrintJobControls)
        {
            return;
        }

        var selectionBeforePlanUpdate = _previewRecordSelection;
        UpdatePrintJobPlan();
        EnsurePreviewRecordForCurrentMode();
        UpdatePreviewRecordUi();
        if (!ReferenceEquals(selectionBeforePlanUpdate, _previewRecordSelection) || _previewRecordSelection is null || DataRecordsRadioButton.IsChecked == true)
        {
            RefreshPreviewForCurrentRecord();
        }
    }

    /// <summary>
    /// A click anywhere on a row toggles whether that record prints, instead of using the
    /// DataGrid's normal selection. The toggle raises PropertyChanged, which re-plans before a
    /// newly ticked record becomes the preview. The event is handled so the grid does not process
    /// the click again.
    /// </summary>
    private void RecordsDataGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls || !RecordsDataGrid.IsEnabled)
        {
            return;
        }

        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        if (ItemsControl.ContainerFromElement(RecordsDataGrid, source) is not DataGridRow row || row.Item is not PrintJobRecordSelection record)
        {
            return;
        }

        RecordsDataGrid.SelectedItem = record;
        record.IsSelected = !record.IsSelected;
        if (record.IsSelected)
        {
            SetPreviewRecord(record, switchToPreviewTab: false, ensureVisible: false);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard or programmatic selection moves the preview only onto records that are ticked for
    /// printing. Any other selection just refreshes the navigator state.
    /// </summary>
    private void RecordsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls)
        {
            UpdatePreviewRecordUi();
            return;
        }

        if (RecordsDataGrid.SelectedItem is PrintJobRecordSelection record &&
            record.IsSelected &&
            !ReferenceEquals(record, _previewRecordSelection))
        {
            SetPreviewRecord(record, switchToPreviewTab: false, ensureVisible: false);
        }
        else
        {
            UpdatePreviewRecordUi();
        }
    }

    /// <summary>
    /// Prefers the grid's row if it is ticked, otherwise the current preview record. The pane is
    /// made visible so the preview can be seen.
    /// </summary>
    private void PreviewSelectedRecordButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = RecordsDataGrid.SelectedItem as PrintJobRecordSelection;
        var target = selected?.IsSelected == true ? selected : _previewRecordSelection;
        if (target is { IsSelected: true })
        {
            SetPreviewRecord(target, switchToPreviewTab: true, ensureVisible: true);
        }
    }

    private void PreviewFirstRecordButton_Click(object sender, RoutedEventArgs e) => MovePreviewRecordTo(0);

    private void PreviewPreviousRecordButton_Click(object sender, RoutedEventArgs e) => MovePreviewRecordBy(-1);

    private void PreviewNextRecordButton_Click(object sender, RoutedEventArgs e) => MovePreviewRecordBy(1);

    private void PreviewLastRecordButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedPreviewRecords();
        MovePreviewRecordTo(selected.Count - 1);
    }

    /// <summary>
    /// Moves within the ticked records only, with the current position found by reference. Example:
    /// with 5 ticked records and the preview on the last one, +1 clamps to index 4 and the preview
    /// stays put.
    /// </summary>
    private void MovePreviewRecordBy(int offset)
    {
        var selected = GetSelectedPreviewRecords();
        if (selected.Count == 0)
        {
            return;
        }

        var current = _previewRecordSelection is null ? 0 : IndexOfReference(selected, _previewRecordSelection);
        if (current < 0)
        {
            current = 0;
        }

        MovePreviewRecordTo(Math.Clamp(current + offset, 0, selected.Count - 1));
    }

    private void MovePreviewRecordTo(int index)
    {
        var selected = GetSelectedPreviewRecords();
        if (selected.Count == 0)
        {
            return;
        }

        index = Math.Clamp(index, 0, selected.Count - 1);
        SetPreviewRecord(selected[index], switchToPreviewTab: true, ensureVisible: true);
    }

    /// <summary>
    /// Sets the preview record and syncs the grid row and navigator. Assigning SelectedItem raises
    /// SelectionChanged, which finds this record already set and only refreshes the navigator.
    /// </summary>
    private void SetPreviewRecord(PrintJobRecordSelection record, bool switchToPreviewTab, bool ensureVisible)
    {
        ArgumentNullException.ThrowIfNull(record);

        var recordChanged = !ReferenceEquals(_previewRecordSelection, record);
        _previewRecordSelection = record;
        if (!ReferenceEquals(RecordsDataGrid.SelectedItem, record))
        {
            RecordsDataGrid.SelectedItem = record;
        }

        if (ensureVisible)
        {
            RecordsDataGrid.ScrollIntoView(record);
        }

        UpdatePreviewRecordUi();

        // Selecting an already-selected DataGrid row must not raise a second
        // expensive preview refresh.
        if (recordChanged)
        {
            RefreshPreviewForCurrentRecord();
        }
        if (switchToPreviewTab)
        {
            SetPreviewPaneVisible(true);
        }
    }

    /// <summary>
    /// In data mode, keeps the preview record on a ticked record. Example: records 1–6 with 2 and 5
    /// ticked while record 3 was previewed, so the first ticked record at or after index 2 is
    /// chosen, which is 5. If record 6 was previewed, nothing follows it and the last ticked
    /// record, 5, is used.
    /// </summary>
    private void EnsurePreviewRecordForCurrentMode()
    {
        if (DataRecordsRadioButton.IsChecked != true)
        {
            // Leave the last selected data record intact for the next switch
            // to “Data records”.
            return;
        }

        var selected = GetSelectedPreviewRecords();
        if (selected.Count == 0)
        {
            _previewRecordSelection = null;
            return;
        }

        if (_previewRecordSelection is { IsSelected: true } &&
            IndexOfReference(selected, _previewRecordSelection) >= 0)
        {
            return;
        }

        var previousSourceIndex = _previewRecordSelection is null
            ? 0
            : _printJobRecords.IndexOf(_previewRecordSelection);
        var replacement = selected.FirstOrDefault(record => _printJobRecords.IndexOf(record) >= previousSourceIndex)
            ?? selected[selected.Count - 1];
        _previewRecordSelection = replacement;
        RecordsDataGrid.SelectedItem = replacement;
    }

    /// <summary>
    /// Data mode returns the preview record with the counter value it would get in the job.
    /// Current-label mode returns null unless the counter is on, and then uses an empty record with
    /// index 0 and the document's regional formatting, so the preview shows the first serial.
    /// </summary>
    private VariableDataRecordContext? GetPreviewRecordContext()
    {
        VariableDataRecordContext? context;
        long counterOffset = 0;

        if (DataRecordsRadioButton.IsChecked == true)
        {
            EnsurePreviewRecordForCurrentMode();
            context = _previewRecordSelection?.Record;
            if (context is null)
            {
                return null;
            }

            counterOffset = GetCounterOffsetForPreviewRecord(_previewRecordSelection);
        }
        else
        {
            if (!_document.VariableData.Counter.IsEnabled)
            {
                return null;
            }

            context = new VariableDataRecordContext(0, new Dictionary<string, string>());
            context.ApplyRegionalFormatting(_document.RegionalFormatting);
        }

        return ApplyCounterToPreviewContext(context, counterOffset);
    }

    /// <summary>
    /// Adds up the quantities of planned records before the previewed one. Example: plan entries
    /// index 0 ×2, index 1 ×3, index 3 ×1 give record 3 an offset of 5, and an unplanned record 2
    /// also gets 5. The early exit assumes plan records are in ascending RecordIndex. Outside data
    /// mode the offset is 0.
    /// </summary>
    private long GetCounterOffsetForPreviewRecord(PrintJobRecordSelection? selection)
    {
        if (selection is null || _currentPrintJobPlan?.SourceMode != PrintJobSourceMode.DataRecords)
        {
            return 0;
        }

        long offset = 0;
        foreach (var plannedRecord in _currentPrintJobPlan.Records)
        {
            if (plannedRecord.RecordIndex == selection.RecordIndex)
            {
                return offset;
            }

            if (plannedRecord.RecordIndex > selection.RecordIndex)
            {
                // The record is either not printable or not selected. Its current
                // physical sequence position does not consume a counter value.
                return offset;
            }

            offset += plannedRecord.Quantity;
        }

        return offset;
    }

    /// <summary>
    /// Uses the stored counter, not the on-screen candidate. If the counter is off or cannot format
    /// that position, the context is returned without a counter value. The variable name defaults
    /// to "Counter" when blank.
    /// </summary>
    private VariableDataRecordContext ApplyCounterToPreviewContext(VariableDataRecordContext context, long zeroBasedPhysicalLabelIndex)
    {
        var counter = _document.VariableData.Counter;
        if (!counter.IsEnabled || !counter.TryFormatValueAt(zeroBasedPhysicalLabelIndex, out var counterText))
        {
            return context;
        }

        var variableName = string.IsNullOrWhiteSpace(counter.VariableName) ? "Counter" : counter.VariableName.Trim();
        return context.WithVariable(variableName, counterText);
    }

    /// <summary>
    /// Runs the full preflight and preview rebuild, then refits once layout settles.
    /// </summary>
    private void RefreshPreviewForCurrentRecord()
    {
        if (!_printJobUiReady)
        {
            return;
        }

        RefreshPreviewAndIssues();
        Dispatcher.BeginInvoke(new Action(FitSheet), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The null guard covers calls made before these named elements exist. The navigator appears
    /// only in data mode with loaded records. The text shows the 1-based position among ticked
    /// records, their count and the source record number, and the buttons are disabled at the ends
    /// of the list.
    /// </summary>
    private void UpdatePreviewRecordUi()
    {
        if (PreviewRecordNavigator is null || PreviewRecordText is null)
        {
            return;
        }

        var dataMode = !_isCalibrationTestMode && DataRecordsRadioButton.IsChecked == true && _printJobRecords.Count > 0;
        PreviewRecordNavigator.Visibility = dataMode ? Visibility.Visible : Visibility.Collapsed;
        IReadOnlyList<PrintJobRecordSelection> selected = dataMode ? GetSelectedPreviewRecords() : [];
        var selectedGridRecord = RecordsDataGrid.SelectedItem as PrintJobRecordSelection;
        PreviewSelectedRecordButton.IsEnabled = dataMode &&
            (selectedGridRecord?.IsSelected == true || _previewRecordSelection is { IsSelected: true });
        if (!dataMode || selected.Count == 0 || _previewRecordSelection is null)
        {
            PreviewRecordText.Text = dataMode
                ? UiLanguageService.GetString("PrintPreview_NoRecordsSelected")
                : UiLanguageService.GetString("PrintPreview_NoDataRecordSelected");
            PreviewFirstRecordButton.IsEnabled = false;
            PreviewPreviousRecordButton.IsEnabled = false;
            PreviewNextRecordButton.IsEnabled = false;
            PreviewLastRecordButton.IsEnabled = false;
            return;
        }

        var displayIndex = IndexOfReference(selected, _previewRecordSelection);
        if (displayIndex < 0)
        {
            displayIndex = 0;
        }

        PreviewRecordText.Text = UiLanguageService.Format(
            "PrintPreview_SelectedRecordSummary",
            displayIndex + 1,
            selected.Count,
            _previewRecordSelection.RecordNumber);
        PreviewFirstRecordButton.IsEnabled = displayIndex > 0;
        PreviewPreviousRecordButton.IsEnabled = displayIndex > 0;
        PreviewNextRecordButton.IsEnabled = displayIndex < selected.Count - 1;
        PreviewLastRecordButton.IsEnabled = displayIndex < selected.Count - 1;
    }

    private void SelectAllRecordsButton_Click(object sender, RoutedEventArgs e)
    {
        SetAllRecordSelection(isSelected: true);
    }

    private void SelectNoRecordsButton_Click(object sender, RoutedEventArgs e)
    {
        SetAllRecordSelection(isSelected: false);
    }

    private void InvertRecordSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The guard mutes each per-record PropertyChanged so the whole inversion causes one
        // re-plan and one preview rebuild.
        _isUpdatingPrintJobControls = true;
        try
        {
            foreach (var record in _printJobRecords)
            {
                record.IsSelected = !record.IsSelected;
            }
        }
        finally
        {
            _isUpdatingPrintJobControls = false;
        }

        // Redraws the rows so every checkbox reflects the new flags before the single recompute.
        RecordsDataGrid.Items.Refresh();
        RefreshAfterBulkRecordSelectionChange();
    }

    /// <summary>
    /// Same pattern as inversion: mute per-record handling, change every flag, redraw the grid,
    /// then recompute once.
    /// </summary>
    private void SetAllRecordSelection(bool isSelected)
    {
        _isUpdatingPrintJobControls = true;
        try
        {
            foreach (var record in _printJobRecords)
            {
                record.IsSelected = isSelected;
            }
        }
        finally
        {
            _isUpdatingPrintJobControls = false;
        }

        RecordsDataGrid.Items.Refresh();
        RefreshAfterBulkRecordSelectionChange();
    }

    private IReadOnlyList<PrintJobRecordSelection> GetSelectedPreviewRecords()
    {
        return _printJobRecords.Where(record => record.IsSelected).ToList();
    }

    /// <summary>
    /// Compares by reference, not by Equals, so the position found is the actual wrapper object.
    /// </summary>
    private static int IndexOfReference(IReadOnlyList<PrintJobRecordSelection> records, PrintJobRecordSelection target)
    {
        for (var index = 0; index < records.Count; index++)
        {
            if (ReferenceEquals(records[index], target))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Picks the preview record before re-planning so the navigator and the preview both use the
    /// updated plan.
    /// </summary>
    private void RefreshAfterBulkRecordSelectionChange()
    {
        EnsurePreviewRecordForCurrentMode();
        UpdatePrintJobPlan();
        UpdatePreviewRecordUi();
        RefreshPreviewForCurrentRecord();
    }

    /// <summary>
    /// Field-based quantity is restored only when the session has fields. Otherwise fixed copies
    /// are shown. The guard stops the radio button handlers from persisting these restored values.
    /// </summary>
    private void ApplyPersistedDataQuantityMode()
    {
        var policy = _document.VariableData.QuantityPolicy;
        _isUpdatingPrintJobControls = true;
        try
        {
            if (policy.Mode == PrintQuantityMode.Field && _variableDataSession?.Fields.Count > 0)
            {
                FieldQuantityRadioButton.IsChecked = true;
                if (!string.IsNullOrWhiteSpace(policy.FieldName))
                {
                    QuantityFieldComboBox.SelectedValue = policy.FieldName;
                }
            }
            else
            {
                FixedQuantityRadioButton.IsChecked = true;
            }
        }
        finally
        {
            _isUpdatingPrintJobControls = false;
        }
    }

    /// <summary>
    /// Saves only values that changed and marks the document modified if any did. The quantity mode
    /// and field are saved only in data mode, so current-label printing leaves the saved data
    /// settings untouched.
    /// </summary>
    private void PersistPrintSettingsFromUi()
    {
        if (!_printJobSettingsInitialized || _isUpdatingPrintJobControls)
        {
            return;
        }

        var data = _document.VariableData;
        var policy = data.QuantityPolicy;
        var changed = false;

        var source = DataRecordsRadioButton.IsChecked == true
            ? PrintSourcePreference.DataRecords
            : PrintSourcePreference.CurrentLabel;
        if (data.PrintSource != source)
        {
            data.PrintSource = source;
            changed = true;
        }

        // When an end-value counter sets the copies in current-label mode, those copies are not
        // saved as the fixed quantity. Example: a saved 3 stays 3 while the box shows 50, and it
        // returns when the counter mode changes.
        var usesCounterEndRangeOwnedCopies =
            (CounterEnabledCheckBox.IsChecked == true) &&
            CurrentLabelRadioButton.IsChecked == true &&
            CounterEndValueRadioButton.IsChecked == true;

        if (!usesCounterEndRangeOwnedCopies &&
            TryGetStrictFixedQuantity(out var fixedQuantity) &&
            policy.FixedQuantity != fixedQuantity)
        {
            policy.FixedQuantity = fixedQuantity;
            changed = true;
        }

        if (DataRecordsRadioButton.IsChecked == true)
        {
            var mode = FieldQuantityRadioButton.IsChecked == true
                ? PrintQuantityMode.Field
                : PrintQuantityMode.Fixed;
            if (policy.Mode != mode)
            {
                policy.Mode = mode;
                changed = true;
            }

            var fieldName = QuantityFieldComboBox.SelectedValue as string ?? string.Empty;
            if (!string.Equals(policy.FieldName, fieldName, StringComparison.Ordinal))
            {
                policy.FieldName = fieldName;
                changed = true;
            }
        }

        if (changed)
        {
            _document.IsModified = true;
        }
    }

    /// <summary>
    /// Data-mode controls need both the radio button and a loaded session. The copies box is
    /// disabled while an end-value counter decides the count.
    /// </summary>
    private void UpdatePrintJobControlState()
    {
        var dataMode = DataRecordsRadioButton.IsChecked == true && _variableDataSession is not null;
        FixedQuantityRadioButton.IsEnabled = true;
        var counterEnabled = CounterEnabledCheckBox.IsChecked == true;
        var counterEndValueInUse = counterEnabled && !dataMode && CounterEndValueRadioButton.IsChecked == true;
        CopiesTextBox.IsEnabled = FixedQuantityRadioButton.IsChecked == true && !counterEndValueInUse;
        FieldQuantityRadioButton.IsEnabled = dataMode && _variableDataSession?.Fields.Count > 0;
        QuantityFieldComboBox.IsEnabled = dataMode && FieldQuantityRadioButton.IsChecked == true;
        SelectAllRecordsButton.IsEnabled = dataMode;
        SelectNoRecordsButton.IsEnabled = dataMode;
        InvertRecordSelectionButton.IsEnabled = dataMode;
        RecordsDataGrid.IsEnabled = dataMode;
        UpdatePreviewRecordUi();
    }

    /// <summary>
    /// Builds the plan in one of three ways: an invalid-quantity plan when the copies text is not a
    /// whole number in 1..999, a current-label plan, or a data plan built from the records.
    /// Example: copies "0" gives a plan whose single issue reports the 1..999 range, which keeps
    /// Print disabled.
    /// </summary>
    private void UpdatePrintJobPlan()
    {
        if (!_printJobUiReady || _isUpdatingPrintJobControls || PrintJobSummaryText is null || PrintJobValidationText is null)
        {
            return;
        }

        var dataMode = DataRecordsRadioButton.IsChecked == true && _variableDataSession is not null;
        var quantityMode = dataMode && FieldQuantityRadioButton.IsChecked == true
            ? PrintQuantityMode.Field
            : PrintQuantityMode.Fixed;

        var strictFixedQuantity = true;
        // Per-record field quantities ignore the copies box, so its text is checked only when
        // copies decide the count.
        var previewCopiesCurrentLabel = !dataMode || quantityMode == PrintQuantityMode.Fixed;
        var fixedQuantity = 1;
        if (previewCopiesCurrentLabel && !TryGetStrictFixedQuantity(out fixedQuantity))
        {
            strictFixedQuantity = false;
        }

        if (!strictFixedQuantity)
        {
            _currentPrintJobPlan = new PrintJobPlan
            {
                SourceMode = dataMode ? PrintJobSourceMode.DataRecords : PrintJobSourceMode.CurrentLabel,
                SelectedRecordCount = dataMode ? _printJobRecords.Count(record => record.IsSelected) : 1,
                Issues = [new PrintJobPlanIssue(null, UiLanguageService.Format("PrintPreview_QuantityWholeNumberRange", 999))]
            };
        }
        else if (!dataMode)
        {
            _currentPrintJobPlan = PrintJobPlanner.CreateCurrentLabelPlan(fixedQuantity);
        }
        else
        {
            CultureInfo culture;
            // A regional setting that cannot create a culture falls back to the invariant culture
            // for parsing per-record quantities, instead of failing the plan.
            try { culture = _document.RegionalFormatting.CreateCulture(); }
            catch { culture = CultureInfo.InvariantCulture; }
            _currentPrintJobPlan = PrintJobPlanner.CreateDataPlan(
                _printJobRecords,
                quantityMode,
                fixedQuantity,
                QuantityFieldComboBox.SelectedValue as string,
                culture);
        }

        ApplyPrintJobPlanToUi(_currentPrintJobPlan);
        UpdateIssueState(false);
    }

    /// <summary>
    /// Shows the label total and a page estimate, checks the counter against the plan, and shows
    /// the first blocking problem. Pages round up: 25 labels on a 3×4 sheet of 12 slots give (25 +
    /// 11) / 12 = 3. Rows and columns below 1 count as 1.
    /// </summary>
    private void ApplyPrintJobPlanToUi(PrintJobPlan plan)
    {
        if (plan.SourceMode == PrintJobSourceMode.CurrentLabel)
        {
            var slotsPerPage = Math.Max(1, Math.Max(1, _document.Layout.Rows) * Math.Max(1, _document.Layout.Columns));
            var estimatedPages = plan.TotalLabels <= 0
                ? 0L
                : (plan.TotalLabels + slotsPerPage - 1L) / slotsPerPage;
            PrintJobSummaryText.Text = plan.IsValid
                ? UiLanguageService.Format("PrintPreview_CurrentLabelJobSummary", plan.TotalLabels, estimatedPages)
                : UiLanguageService.GetString("PrintPreview_CurrentLabelJobSummaryInvalid");
            SelectedRecordsText.Text = _variableDataSession is null
                ? string.Empty
                : UiLanguageService.Format("PrintPreview_DataRecordsAvailable", _printJobRecords.Count);
        }
        else
        {
            var slotsPerPage = Math.Max(1, Math.Max(1, _document.Layout.Rows) * Math.Max(1, _document.Layout.Columns));
            var estimatedPages = plan.TotalLabels <= 0
                ? 0L
                : (plan.TotalLabels + slotsPerPage - 1L) / slotsPerPage;
            PrintJobSummaryText.Text = UiLanguageService.Format("PrintPreview_DataJobSummary", plan.SelectedRecordCount, plan.PrintableRecordCount, plan.SkippedRecordCount, plan.TotalLabels, estimatedPages);
            SelectedRecordsText.Text = UiLanguageService.Format("PrintPreview_SelectedRecordsSummary", plan.SelectedRecordCount, _printJobRecords.Count);
        }

        // The result is cached in the counter fields, because CanExecuteCurrentPrintJob and the
        // validation text need it again.
        _counterSettingsValid = TryValidateCounterSettings(plan, out _counterValidationMessage, out var firstSerialValue, out var lastSerialValue);
        if (CounterEnabledCheckBox.IsChecked == true)
        {
            CounterRangeText.Text = _counterSettingsValid
                ? plan.TotalLabels == 1
                    ? UiLanguageService.Format("PrintPreview_SerialSingle", firstSerialValue)
                    : UiLanguageService.Format("PrintPreview_SerialRange", firstSerialValue, lastSerialValue)
                : UiLanguageService.GetString("PrintPreview_SerialCheckSettings");
        }
        else
        {
            CounterRangeText.Text = UiLanguageService.GetString("PrintPreview_CounterDisabled");
        }

        // The next start value is shown only when continuation is on and the current settings are
        // valid.
        CounterCheckpointText.Text = CounterEnabledCheckBox.IsChecked == true &&
            CounterContinueCheckBox.IsChecked == true &&
            _counterSettingsValid &&
            TryGetNextCounterValueText(plan, out var nextSerialValue)
                ? UiLanguageService.Format("PrintPreview_NextCounterStart", nextSerialValue)
                : string.Empty;

        // Plan issues take priority over counter problems. Only the first is shown, with its
        // record number if it has one and a count of the others.
        if (plan.Issues.Count > 0)
        {
            var firstIssue = plan.Issues[0];
            var recordPrefix = firstIssue.RecordNumber is { } recordNumber
                ? UiLanguageService.Format("PrintPreview_RecordIssuePrefix", recordNumber)
                : string.Empty;
            var remainingIssues = plan.Issues.Count > 1
                ? " " + UiLanguageService.Format("PrintPreview_MoreIssues", plan.Issues.Count - 1)
                : string.Empty;
            PrintJobValidationText.Text = recordPrefix + firstIssue.Message + remainingIssues;
            PrintJobValidationText.Visibility = Visibility.Visible;
        }
        else if (!_counterSettingsValid)
        {
            PrintJobValidationText.Text = _counterValidationMessage;
            PrintJobValidationText.Visibility = Visibility.Visible;
        }
        else
        {
            PrintJobValidationText.Text = string.Empty;
            PrintJobValidationText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Computes where a continued counter would start after this job and formats that start as the
    /// first value of a new range.
    /// </summary>
    private bool TryGetNextCounterValueText(PrintJobPlan plan, out string value)
    {
        value = string.Empty;
        var candidateMode = DataRecordsRadioButton.IsChecked == true
            ? CounterRangeMode.PrintJobQuantity
            : CounterEndValueRadioButton.IsChecked == true
                ? CounterRangeMode.EndValue
                : CounterRangeMode.PrintJobQuantity;
        if (!TryCreateCounterCandidate(candidateMode, out var counter, out _) ||
            !counter.TryGetNextRangeAfterPrint(plan.TotalLabels, out var nextStartValue, out _))
        {
            return false;
        }

        counter.StartValue = nextStartValue;
        counter.RangeMode = CounterRangeMode.PrintJobQuantity;
        return counter.TryFormatValueAt(0, out value);
    }

    /// <summary>
    /// Shows as many label slots as the copies fill on one sheet. Example: 5 copies on a 2×2 layout
    /// show 4 slots, and 3 copies show 3. Data mode or invalid copies return null and use the
    /// default preview. The checked multiply throws on overflow.
    /// </summary>
    private int? GetCurrentLabelPreviewSlotCount()
    {
        if (CurrentLabelRadioButton.IsChecked != true || !TryGetStrictFixedQuantity(out var quantity))
        {
            return null;
        }

        var rows = Math.Max(1, _document.Layout.Rows);
        var columns = Math.Max(1, _document.Layout.Columns);
        var capacity = checked(rows * columns);
        return Math.Min(quantity, capacity);
    }

    /// <summary>
    /// Strict reading used for planning: the text must be an integer from 1 to 999, with no
    /// defaults or clamping.
    /// </summary>
    private bool TryGetStrictFixedQuantity(out int quantity)
    {
        return int.TryParse(CopiesTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out quantity) &&
               quantity >= 1 && quantity <= 999;
    }

    /// <summary>
    /// Needs both a valid plan and valid counter settings. A missing plan counts as not executable.
    /// </summary>
    private bool CanExecuteCurrentPrintJob()
    {
        return _currentPrintJobPlan?.IsValid == true && _counterSettingsValid;
    }

    /// <summary>
    /// Rebuilds the calibration preflight, stops on errors and asks for confirmation on warnings,
    /// defaulting to No. It then sends one copy of the test page. Success saves the printer with a
    /// count of 1.
    /// </summary>
    private void PrintCalibrationTestPage(string printerName)
    {
        RefreshPreviewAndIssues(selectWarningsForErrors: true);
        if (_issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Error))
        {
            return;
        }

        var warnings = _issues.Where(issue => issue.Severity == LabelPrintIssueSeverity.Warning).ToArray();
        var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        if (warnings.Length > 0)
        {
            var warningResult = MessageBox.Show(
                this,
                isVietnamese
                    ? $"Mẫu hiệu chỉnh có {warnings.Length} cảnh báo. Bạn vẫn muốn in mẫu thử?"
                    : $"The calibration test has {warnings.Length} warning(s). Print the test anyway?",
                isVietnamese ? "In mẫu hiệu chỉnh" : "Print Calibration Test",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (warningResult != MessageBoxResult.Yes)
            {
                PreviewTabs.SelectedItem = WarningsTab;
                return;
            }
        }

        // Disabled while sending. Every path below ends in UpdateIssueState, which enables the
        // button again.
        PrintButton.IsEnabled = false;
        StatusText.Text = isVietnamese
            ? "Đang gửi mẫu hiệu chỉnh tới Windows..."
            : "Sending the calibration test to Windows...";

        var result = _printService.Print(CreateCalibrationTestDocument(), printerName, 1);
        if (result.Cancelled)
        {
            StatusText.Text = isVietnamese ? "Đã hủy in mẫu hiệu chỉnh." : "Calibration test printing was cancelled.";
            UpdateIssueState(false);
            return;
        }

        if (!result.Success)
        {
            _issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Calibration",
                result.Message ?? "The calibration test could not be printed.",
                "Check the printer, media and driver settings, then try again."));
            StatusText.Text = isVietnamese ? "In mẫu hiệu chỉnh thất bại." : "Calibration test printing failed.";
            UpdateIssueState(true);
            return;
        }

        _printerService.SaveLastPrintSelection(printerName, 1);
        StatusText.Text = isVietnamese
            ? "Đã gửi mẫu hiệu chỉnh. Đo khung và đường tâm trên bản in, sau đó chỉnh X/Y/W/H rồi in lại nếu cần."
            : "Calibration test sent. Measure the printed frame and center lines, adjust X/Y/W/H, then print again if needed.";
        UpdateIssueState(false);
    }

    /// <summary>
    /// Order of steps: require a printer, route calibration mode elsewhere, rebuild preflight and
    /// stop on errors, re-plan and stop if invalid, confirm warnings, check the licence for the
    /// exact label count, then print. It is async only because of the licence refresh.
    /// </summary>
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var printerName = SelectedPrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            RefreshPreviewAndIssues(selectWarningsForErrors: true);
            return;
        }

        if (_isCalibrationTestMode)
        {
            PrintCalibrationTestPage(printerName!);
            return;
        }

        // Preflight is rebuilt instead of reused, so issues from a previous attempt are cleared
        // and the source data is checked again before sending.
        RefreshPreviewAndIssues(selectWarningsForErrors: true);
        if (_issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Error))
        {
            return;
        }

        // Re-planned immediately before printing so the job matches the current copies, records
        // and counter text.
        UpdatePrintJobPlan();
        var plan = _currentPrintJobPlan;
        if (plan?.IsValid != true)
        {
            UpdateIssueState(selectWarningsForErrors: true);
            return;
        }

        // The plan counts labels as a long, while the licence check and the copy-based print call
        // take an int, so larger totals are rejected before the cast.
        if (plan.TotalLabels > int.MaxValue)
        {
            _issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                UiLanguageService.GetString("PrintPreview_IssueSource_PrintJob"),
                UiLanguageService.GetString("PrintPreview_TooManyLabels"),
                UiLanguageService.GetString("PrintPreview_TooManyLabelsAction")));
            UpdateIssueState(selectWarningsForErrors: true);
            return;
        }
        var requestedLabels = (int)plan.TotalLabels;

        var warnings = _issues.Where(issue => issue.Severity == LabelPrintIssueSeverity.Warning).ToArray();
        if (warnings.Length > 0)
        {
            var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
            var warningResult = MessageBox.Show(
                this,
                isVietnamese
                    ? $"Kiểm tra trước khi in phát hiện {warnings.Length} cảnh báo.\n\nBạn vẫn muốn tiếp tục in?"
                    : $"Print preflight found {warnings.Length} warning(s).\n\nDo you want to print anyway?",
                isVietnamese ? "Kiểm tra trước khi in" : "Print Preflight",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (warningResult != MessageBoxResult.Yes)
            {
                PreviewTabs.SelectedItem = WarningsTab;
                StatusText.Text = isVietnamese
                    ? "Đã tạm dừng in để bạn kiểm tra các cảnh báo."
                    : "Printing paused so you can review the preflight warnings.";
                return;
            }
        }

        // Disabled for the licence wait so a second click cannot start another job. Failure paths
        // enable it again through UpdateIssueState.
        PrintButton.IsEnabled = false;
        StatusText.Text = UiLanguageService.GetString("PrintPreview_CheckingLicense");
        // The licence state is refreshed before the check. If the refresh itself failed, its
        // message replaces the access message in the status text.
        var licenseRefresh = await _licenseService.RefreshAsync();
        var printAccess = _licenseService.GetPrintAccess(requestedLabels);
        if (!printAccess.CanPrint)
        {
            _issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                UiLanguageService.GetString("PrintPreview_IssueSource_License"),
                printAccess.Message,
                UiLanguageService.GetString("PrintPreview_LicenseAction")));
            StatusText.Text = licenseRefresh.Success ? printAccess.Message : licenseRefresh.Message;
            UpdateIssueState(selectWarningsForErrors: true);
            return;
        }

        var variablePrint = plan.SourceMode == PrintJobSourceMode.DataRecords;
        StatusText.Text = variablePrint
            ? UiLanguageService.Format("PrintPreview_SendingVariableLabels", requestedLabels)
            : UiLanguageService.GetString("PrintPreview_SendingPrintJob");
        // Data jobs send the whole plan with per-record quantities and order. Current-label jobs
        // send only the label count.
        var result = variablePrint
            ? _printService.Print(_document, printerName!, plan)
            : _printService.Print(_document, printerName!, requestedLabels);
        if (result.Cancelled)
        {
            StatusText.Text = UiLanguageService.GetString("PrintPreview_PrintCancelled");
            UpdateIssueState(selectWarningsForErrors: false);
            return;
        }

        if (!result.Success)
        {
            _issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                UiLanguageService.GetString("PrintPreview_IssueSource_PrintJob"),
                result.Message ?? UiLanguageService.GetString("PrintPreview_DocumentPrintFailed"),
                UiLanguageService.GetString("PrintPreview_PrintErrorAction")));
            StatusText.Text = UiLanguageService.GetString("PrintPreview_PrintFailed");
            UpdateIssueState(selectWarningsForErrors: true);
            return;
        }

        // Data jobs save the copies box value as the last-used count and current-label jobs save
        // the labels sent. Either way the printer is remembered for the next dialog.
        _printerService.SaveLastPrintSelection(printerName!, variablePrint ? GetCopyCount() : requestedLabels);
        var remainingAfterPrint = _licenseService.RemainingInitialPrints;
        var statusText = variablePrint
            ? UiLanguageService.Format("PrintPreview_VariablePrintSent", requestedLabels)
            : UiLanguageService.GetString("PrintPreview_PrintSent");
        StatusText.Text = remainingAfterPrint is { } ? statusText + " " + UiLanguageService.Format("PrintPreview_InitialPrintsRemain", remainingAfterPrint) : statusText;
        // Setting DialogResult closes the dialog and reports success to the code that opened it.
        DialogResult = true;
    }

    /// <summary>
    /// The DPI text falls back to a default message when the printer resolution is zero, negative
    /// or missing. Paper size, design size, orientation and layout values come straight from the
    /// document.
    /// </summary>
    private static string CreateSummary(LabelDocument document, string? selectedPrinterName)
    {
        var printerName = string.IsNullOrWhiteSpace(selectedPrinterName)
            ? UiLanguageService.GetString("PrintPreview_PrinterNoneSelected")
            : UiLanguageService.Format("PrintPreview_PrinterSelected", selectedPrinterName);
        var dpi = document.Printer.ResolutionDpi is > 0
            ? $"{document.Printer.ResolutionDpi} DPI"
            : UiLanguageService.GetString("PrintPreview_DpiDefault203");
        var designWidth = PaperGeometry.GetDesignWidth(document.Paper);
        var designHeight = PaperGeometry.GetDesignHeight(document.Paper);
        var orientation = document.Paper.Orientation == PaperOrientation.Landscape
            ? UiLanguageService.GetString("PrintPreview_OrientationLandscape")
            : UiLanguageService.GetString("PrintPreview_OrientationPortrait");
        return UiLanguageService.Format(
            "PrintPreview_Summary",
            document.Paper.Width,
            document.Paper.Height,
            designWidth,
            designHeight,
            orientation,
            document.Layout.Rows,
            document.Layout.Columns,
            document.Layout.TemplateWidth,
            document.Layout.TemplateHeight,
            printerName,
            dpi);
    }

    /// <summary>
    /// Looks up one field's value in a bound record context, with the field name given as the
    /// converter parameter. A missing field or wrong input type shows an empty cell. Converting
    /// back is unsupported because the record columns are read-only.
    /// </summary>
    private sealed class PrintJobRecordFieldValueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not VariableDataRecordContext context ||
                parameter is not string fieldName ||
                !context.TryGetFieldValue(fieldName, out var fieldValue))
            {
                return string.Empty;
            }

            return fieldValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
