/*
 * Runs the three-step workbook connection dialog on a single _step counter. Step 1 inspects a
 * workbook through the Excel service, step 2 picks a worksheet and header setting, step 3 reads a
 * capped preview, and Connect turns the preview's fields into a DataSourceDefinition. The
 * inspected workbook and the preview are kept in fields and cleared whenever their inputs change,
 * and Next and Connect are enabled only while the matching field is set. Passwords are handed to
 * FileDataSourcePasswordStore, keyed by file path, before a workbook is inspected, and every state
 * change ends in UpdateNavigationState.
 */
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace TalviRen.App.Views.Windows;

/// <summary>
/// Wizard workflow for connecting a label to an Excel workbook.
/// The final selection is returned through <see cref="DataSourceDefinition"/>.
/// </summary>
public partial class DataSourceWizardWindow : Window
{
    /// <summary>
    /// Current wizard page, kept in the range 1 to 3: Back stops at 1, and Next only moves from 1
    /// to 2 or from 2 to 3.
    /// </summary>
    private int _step = 1;
    private readonly LabelDocument _document;
    private readonly IExcelDataSourceService _excelService;
    /// <summary>
    /// Set only by a successful inspection and cleared on failure; step 1 cannot advance while it
    /// is null.
    /// </summary>
    private ExcelWorkbookInfo? _workbook;
    /// <summary>
    /// Preview of the chosen worksheet; it is reset to null whenever the workbook, worksheet or
    /// header setting changes, so Connect always uses fields read with the current choices.
    /// </summary>
    private ExcelDataPreview? _preview;
    /// <summary>
    /// Selection and check handlers can fire while InitializeComponent is still building the
    /// controls, for example the header checkbox declared as checked; this flag makes them ignore
    /// those calls.
    /// </summary>
    private bool _isInitialized;

    public DataSourceWizardWindow(
        LabelDocument document,
        IExcelDataSourceService? excelService = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        // With no service supplied, the wizard creates a PasswordAwareExcelDataSourceService
        // itself.
        _excelService = excelService ?? new PasswordAwareExcelDataSourceService();

        InitializeComponent();
        _isInitialized = true;

        Loaded += DataSourceWizardWindow_Loaded;
        // Applies the step 1 layout before the window is shown; any existing data source is filled
        // in later, in the Loaded handler.
        UpdateStep();
    }

    /// <summary>
    /// The data source configured by the wizard after the user presses Connect.
    /// </summary>
    public DataSourceDefinition? DataSourceDefinition { get; private set; }

    /// <summary>
    /// Pre-fills the wizard from the document's current data source, only when it is an Excel
    /// workbook whose stored path resolves to a non-blank path. The saved worksheet name is passed
    /// on so the same sheet is selected again.
    /// </summary>
    private void DataSourceWizardWindow_Loaded(object sender, RoutedEventArgs e)
    {
        DataSourceDefinition? existing = _document.VariableData?.DataSource;

        if (existing?.Kind != DataSourceKind.Excel)
        {
            return;
        }

        string resolvedPath = DataSourcePathResolver.ResolvePath(_document, existing);

        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return;
        }

        ExcelFilePathTextBox.Text = resolvedPath;
        LoadStoredPassword(resolvedPath);
        FirstRowHeadersCheckBox.IsChecked = existing.FirstRowHasHeaders;

        TryInspectWorkbook(resolvedPath, existing.DataSetName);
    }

    private void BrowseExcelButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose Excel Data Source",
            Filter = "Excel Workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ExcelFilePathTextBox.Text = dialog.FileName;
        // The stored password is loaded first, then written back with the current remember
        // setting, so that a remembered password is in place before the workbook is opened.
        LoadStoredPassword(dialog.FileName);
        ApplyPassword(dialog.FileName);
        TryInspectWorkbook(dialog.FileName, preferredWorksheetName: null);
    }

    private void OpenExcelButton_Click(object sender, RoutedEventArgs e)
    {
        string? excelPath = ExcelFilePathTextBox.Text;

        if (string.IsNullOrWhiteSpace(excelPath))
        {
            OperationStatusText.Text = "Choose an Excel workbook first.";
            return;
        }

        ApplyPassword(excelPath);

        // The current worksheet name is passed along so reopening the same file keeps the user's
        // sheet selected.
        TryInspectWorkbook(
            excelPath,
            (WorksheetComboBox.SelectedItem as ExcelWorksheetInfo)?.Name);
    }

    private void LoadStoredPassword(string filePath)
    {
        string? password = FileDataSourcePasswordStore.Get(filePath);

        ExcelPasswordBox.Password = password ?? string.Empty;
        // The checkbox mirrors the store's remember state for this path, so a path with no
        // remembered password shows it unchecked.
        RememberExcelPasswordCheckBox.IsChecked =
            FileDataSourcePasswordStore.IsRemembered(filePath);
    }

    private void ApplyPassword(string filePath)
    {
        FileDataSourcePasswordStore.Set(
            filePath,
            ExcelPasswordBox.Password,
            RememberExcelPasswordCheckBox.IsChecked == true);
    }

    /// <summary>
    /// Opens the workbook through the service and fills the worksheet list. On any exception the
    /// workbook, preview and list are all cleared, and the exception message is shown in the bottom
    /// status line.
    /// </summary>
    private void TryInspectWorkbook(string filePath, string? preferredWorksheetName)
    {
        SetBusy(true);

        try
        {
            _workbook = _excelService.InspectWorkbook(filePath);
            WorksheetComboBox.ItemsSource = _workbook.Worksheets;

            // Worksheets are chosen in this order: the preferred name by exact, case-sensitive
            // match, then the first visible sheet, then the first sheet, and null if the workbook
            // has none. For example, with sheets "Setup" (hidden) and "Data" and a preferred name
            // of "data", the match fails and "Data" is selected.
            ExcelWorksheetInfo? preferred = string.IsNullOrWhiteSpace(preferredWorksheetName)
                ? null
                : _workbook.Worksheets.FirstOrDefault(item =>
                    string.Equals(item.Name, preferredWorksheetName, StringComparison.Ordinal));

            WorksheetComboBox.SelectedItem =
                preferred ??
                _workbook.Worksheets.FirstOrDefault(item => !item.IsHidden) ??
                _workbook.Worksheets.FirstOrDefault();

            // Only chooses the status wording here; the same check later decides whether the saved
            // data source is editable.
            bool usedPassword = PasswordAwareExcelDataSourceService.IsPasswordEncryptedWorkbook(filePath);

            FileStatusText.Text = usedPassword
                ? $"Encrypted workbook opened. {_workbook.Worksheets.Count} worksheet(s) found. " +
                    (FileDataSourcePasswordStore.IsRemembered(filePath)
                        ? "Password is protected on this computer for the current Windows user."
                        : "Password is held only for this TalviRen session.")
                : $"Workbook loaded. {_workbook.Worksheets.Count} worksheet(s) found.";

            FileStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x18, 0x80, 0x38));

            OperationStatusText.Text = string.Empty;
            // Any earlier preview belonged to the previous workbook, so it is discarded.
            _preview = null;
        }
        catch (Exception exception)
        {
            _workbook = null;
            _preview = null;
            WorksheetComboBox.ItemsSource = null;
            FileStatusText.Text = "The workbook could not be opened.";
            FileStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB3, 0x26, 0x1E));
            OperationStatusText.Text = exception.Message;
        }
        finally
        {
            // SetBusy(false) enables Next unconditionally, so UpdateNavigationState must run after
            // it to restore the per-step rule.
            SetBusy(false);
            UpdateNavigationState();
        }
    }

    private void WorksheetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _preview = null;
        UpdateWorksheetStatus();
        UpdateNavigationState();
    }

    private void FirstRowHeadersCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _preview = null;
        UpdateNavigationState();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_step <= 1)
        {
            return;
        }

        _step--;
        UpdateStep();
    }

    /// <summary>
    /// Moves forward only after the current step's input checks out. On step 2 the preview must
    /// load before step 3 is shown; a failed read leaves the wizard on step 2 with the error
    /// message visible.
    /// </summary>
    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        OperationStatusText.Text = string.Empty;

        if (_step == 1)
        {
            if (_workbook is null)
            {
                OperationStatusText.Text = "Choose a valid Excel workbook before continuing.";
                return;
            }

            _step = 2;
            UpdateStep();
            return;
        }

        if (_step == 2)
        {
            ExcelWorksheetInfo? worksheet = WorksheetComboBox.SelectedItem as ExcelWorksheetInfo;

            if (worksheet is null)
            {
                OperationStatusText.Text = "Choose a worksheet before continuing.";
                return;
            }

            if (!TryLoadPreview(worksheet))
            {
                return;
            }

            _step = 3;
            UpdateStep();
        }
    }

    private bool TryLoadPreview(ExcelWorksheetInfo worksheet)
    {
        // The path is read from the text box, as Finish also does, not from the inspected
        // workbook.
        string? filePath = ExcelFilePathTextBox.Text;

        SetBusy(true);

        try
        {
            _preview = _excelService.ReadPreview(
                filePath,
                worksheet.Name,
                FirstRowHeadersCheckBox.IsChecked == true,
                200);

            PreviewDataGrid.ItemsSource = _preview.Table.DefaultView;

            string usedRange = string.IsNullOrWhiteSpace(_preview.UsedRangeText)
                ? string.Empty
                : $" Used range: {_preview.UsedRangeText}.";

            // With 1500 records, 4 fields, 200 preview rows and no used range, this reads "1500
            // data record(s), 4 field(s). Showing 200 record(s).".
            PreviewSummaryText.Text =
                $"{_preview.TotalDataRowCount} data record(s), {_preview.Fields.Count} field(s). " +
                $"Showing {_preview.PreviewRowCount} record(s).{usedRange}";

            OperationStatusText.Text = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            _preview = null;
            PreviewDataGrid.ItemsSource = null;
            OperationStatusText.Text = exception.Message;
            return false;
        }
        finally
        {
            SetBusy(false);
            UpdateNavigationState();
        }
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        // Connect is reachable only on step 3 with a loaded preview; this check repeats that rule
        // for the click itself.
        if (_step != 3 || _preview is null)
        {
            OperationStatusText.Text = "Review the Excel data preview before finishing.";
            return;
        }

        ExcelWorksheetInfo? worksheet = WorksheetComboBox.SelectedItem as ExcelWorksheetInfo;

        if (worksheet is null)
        {
            OperationStatusText.Text = "Review the Excel data preview before finishing.";
            return;
        }

        // CreateStoredPath decides between the stored path and its mode from the document and the
        // chosen file, and the definition keeps both.
        string filePath = ExcelFilePathTextBox.Text;
        (string storedPath, DataSourcePathMode pathMode) = DataSourcePathResolver.CreateStoredPath(
            _document,
            filePath);

        DataSourceDefinition = new DataSourceDefinition
        {
            Kind = DataSourceKind.Excel,
            DisplayName = Path.GetFileName(filePath),
            SourcePath = storedPath,
            PathMode = pathMode,
            DataSetName = worksheet.Name,
            FirstRowHasHeaders = FirstRowHeadersCheckBox.IsChecked == true,
            IsEditable =
                !PasswordAwareExcelDataSourceService.IsPasswordEncryptedWorkbook(filePath),
            ConnectionReference = string.Empty,
            Fields = _preview.Fields
                .Select(field => new DataFieldDefinition
                {
                    Name = field.Name,
                    DisplayName = field.DisplayName,
                    FieldType = field.FieldType,
                    Ordinal = field.Ordinal,
                    IsNullable = field.IsNullable,
                    IsReadOnly = field.IsReadOnly
                })
                .ToList()
        };

        // Setting DialogResult closes the modal window, and ShowDialog then returns true to the
        // caller, which reads DataSourceDefinition.
        DialogResult = true;
    }

    private void UpdateStep()
    {
        FileStepPanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        WorksheetStepPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PreviewStepPanel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        StepDescriptionText.Text = _step switch
        {
            1 => "Step 1 of 3 — Select the workbook.",
            2 => "Step 2 of 3 — Select the worksheet and header behavior.",
            3 => "Step 3 of 3 — Verify the fields and sample records.",
            _ => string.Empty
        };

        // Each indicator is shown as active, completed (an earlier step) or pending; step 3 is
        // never marked completed. Only the background changes, and the text colors stay as set in
        // the markup.
        ApplyStepIndicator(Step1Indicator, _step == 1, _step > 1);
        ApplyStepIndicator(Step2Indicator, _step == 2, _step > 2);
        ApplyStepIndicator(Step3Indicator, _step == 3, false);

        UpdateWorksheetStatus();
        UpdateNavigationState();
    }

    private static void ApplyStepIndicator(System.Windows.Controls.Border indicator, bool active, bool completed)
    {
        indicator.Background = new System.Windows.Media.SolidColorBrush(
            active
                ? System.Windows.Media.Color.FromRgb(0xE8, 0xF0, 0xFE)
                : completed
                    ? System.Windows.Media.Color.FromRgb(0xE6, 0xF4, 0xEA)
                    : System.Windows.Media.Color.FromRgb(0xF1, 0xF3, 0xF4));
    }

    private void UpdateWorksheetStatus()
    {
        ExcelWorksheetInfo? worksheet = WorksheetComboBox.SelectedItem as ExcelWorksheetInfo;

        if (worksheet is null)
        {
            WorksheetStatusText.Text = "No worksheet selected.";
            return;
        }

        WorksheetStatusText.Text = worksheet.IsHidden
            ? $"'{worksheet.Name}' is a hidden worksheet. TalviRen can read it, but verify that this is the intended data set."
            : $"Worksheet: {worksheet.Name}";
    }

    /// <summary>
    /// Derives every button state from _step, _workbook, the worksheet selection and _preview, so
    /// it can be called after any change without tracking earlier state.
    /// </summary>
    private void UpdateNavigationState()
    {
        BackButton.IsEnabled = _step > 1;
        NextButton.Visibility = _step < 3 ? Visibility.Visible : Visibility.Collapsed;
        FinishButton.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        NextButton.IsEnabled = _step switch
        {
            1 => _workbook is not null,
            2 => WorksheetComboBox.SelectedItem is ExcelWorksheetInfo,
            _ => false
        };

        FinishButton.IsEnabled = _step == 3 && _preview is not null;
    }

    /// <summary>
    /// A null cursor restores the inherited one. Connect's state here ignores the step because the
    /// button is collapsed outside step 3.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Cursor = isBusy
            ? System.Windows.Input.Cursors.Wait
            : null;

        BackButton.IsEnabled = !isBusy && _step > 1;
        NextButton.IsEnabled = !isBusy;
        FinishButton.IsEnabled = !isBusy && _preview is not null;
    }
}
