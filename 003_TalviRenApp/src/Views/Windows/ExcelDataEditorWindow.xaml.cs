/*
 * Lets the user edit one worksheet of the Excel workbook behind a label as a filterable grid and
 * write the changed cells back. LoadData reads the sheet into a DataTable that the grid binds
 * through its DefaultView. Typed edits and Ctrl+V pastes change DataRow values, so the table's row
 * states and original versions become the record of unsaved work. BuildPendingEdits turns that
 * record into cell edits for saving, counting and close prompts. Every cell is addressed as a
 * workbook row number plus a zero-based column ordinal, and that pair is checked against the
 * formula cells before anything is written.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using MessageBox = System.Windows.MessageBox;

namespace TalviRen.App.Views.Windows;

public partial class ExcelDataEditorWindow : Window
{
    /// <summary>
    /// The fields below are fixed by the constructor; the source path is resolved once here and
    /// reused for every read and save.
    /// </summary>
    private readonly LabelDocument _document;
    private readonly DataSourceDefinition _dataSource;
    private readonly IExcelDataSourceService _excelDataSourceService;
    private readonly string _sourcePath;

    /// <summary>
    /// Stays null until the first successful load, so every handler checks it first; each reload
    /// replaces it, and with it all row states.
    /// </summary>
    private ExcelEditableData? _editableData;
    private bool _isBusy;
    /// <summary>
    /// Set while ClearFilterButton_Click resets several controls, so their change handlers skip
    /// ApplyViewFilter and it runs once at the end.
    /// </summary>
    private bool _isApplyingViewFilter;

    /// <summary>
    /// Rejects documents with no data source, a non-Excel source or no worksheet name before any UI
    /// is built. A default service is created when none is supplied. Data is only read later, in
    /// the Loaded handler.
    /// </summary>
    public ExcelDataEditorWindow(
        LabelDocument document,
        IExcelDataSourceService? excelDataSourceService = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _dataSource = document.VariableData?.DataSource
            ?? throw new InvalidOperationException("This label document is not connected to a data source.");

        if (_dataSource.Kind != DataSourceKind.Excel)
        {
            throw new NotSupportedException("The D3 Data Editor currently supports Excel data sources only.");
        }

        if (string.IsNullOrWhiteSpace(_dataSource.DataSetName))
        {
            throw new InvalidOperationException("The connected Excel data source does not specify a worksheet.");
        }

        _excelDataSourceService = excelDataSourceService ?? new PasswordAwareExcelDataSourceService();
        _sourcePath = DataSourcePathResolver.ResolvePath(document, _dataSource);

        InitializeComponent();
        Title = "Excel Data Editor - " + document.Name;
        Loaded += ExcelDataEditorWindow_Loaded;
        Closing += ExcelDataEditorWindow_Closing;
    }

    /// <summary>
    /// Becomes true after any successful save and is never reset, even if a later reload fails.
    /// </summary>
    public bool HasSavedChanges { get; private set; }

    private void ExcelDataEditorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadData(showErrorAndClose: true);
    }

    /// <summary>
    /// Reads the sheet with a preview cap of 100000 rows. On failure it shows the error; on first
    /// load it also posts Close so the window shuts once this handler and its finally block have
    /// run.
    /// </summary>
    private void LoadData(bool showErrorAndClose)
    {
        SetBusy(true);

        try
        {
            var data = _excelDataSourceService.ReadEditableData(
                _sourcePath,
                _dataSource.DataSetName!,
                _dataSource.FirstRowHasHeaders,
                maxPreviewRows: 100000);

            _editableData = data;

            // _editableData already holds the new data, so the Unchecked handler this triggers
            // filters the fresh table, not the old one.
            if (ChangedOnlyCheckBox.IsChecked == true)
            {
                ChangedOnlyCheckBox.IsChecked = false;
            }

            // InitializeSearchFields may change the combo selection and trigger ApplyViewFilter
            // itself; the explicit call below covers the case where it doesn't.
            DataGrid.ItemsSource = data.Table.DefaultView;
            InitializeSearchFields(data);
            ApplyViewFilter();

            SourceText.Text = Path.GetFileName(_sourcePath) + "  ·  " + _dataSource.DataSetName + "  ·  " + _sourcePath;
            SummaryText.Text = $"{data.TotalDataRowCount:N0} record(s)  ·  {data.Fields.Count:N0} field(s)"
                + (string.IsNullOrWhiteSpace(data.UsedRangeText) ? string.Empty : "  ·  Used range " + data.UsedRangeText);
            FormulaNoticeText.Text = data.FormulaCellCount > 0
                ? $"{data.FormulaCellCount:N0} formula cell(s) are read-only."
                : string.Empty;

            UpdateDirtyState("Data loaded. Edit existing cell values, then choose Save Changes.");
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "TalviRen could not open the Excel data for editing.\n\n" + exception.Message,
                "Excel Data Editor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            if (showErrorAndClose)
            {
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// SortMemberPath holds the DataTable column name, and GetColumnIndex reads it to map a grid
    /// column back to its table ordinal. The header is replaced by display name plus type, so the
    /// header can no longer serve as that key.
    /// </summary>
    private void DataGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column.SortMemberPath = e.PropertyName;
        e.Column.MinWidth = 90;
        e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        e.Column.MaxWidth = 320;

        var field = _editableData?.Fields.FirstOrDefault(
            item => string.Equals(item.Name, e.PropertyName, StringComparison.Ordinal));

        if (field is not null)
        {
            e.Column.Header = field.DisplayName + "\n" + GetFieldTypeText(field.FieldType);
        }
    }

    /// <summary>
    /// Cancels every edit while busy or unloaded. Formula cells are refused using the same
    /// (workbook row, column ordinal) key that paste and save check. If the row or column can't be
    /// mapped, the edit is left to proceed.
    /// </summary>
    private void DataGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (_isBusy || _editableData is null || e.Row.Item is not DataRowView rowView)
        {
            e.Cancel = true;
            return;
        }

        var sourceRowNumber = GetSourceRowNumber(rowView.Row);
        var columnIndex = GetColumnIndex(e.Column);
        if (sourceRowNumber <= 0 || columnIndex < 0)
        {
            return;
        }

        var coordinate = new ExcelCellCoordinate(sourceRowNumber, columnIndex);
        if (_editableData.ReadOnlyCells.Contains(coordinate))
        {
            e.Cancel = true;
            StatusText.Text = "Excel cell " + GetCellReference(columnIndex, sourceRowNumber) + " contains a formula and is read-only.";
        }
    }

    /// <summary>
    /// Runs with no status message, so the status line shows the refreshed count of changed cells.
    /// </summary>
    private void DataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // WPF updates the row after CellEditEnding, so refresh once the binding completed.
        Dispatcher.BeginInvoke(new Action(() => UpdateDirtyState()),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps the chosen field across reloads by matching FieldName. A null previous name matches
    /// "All fields", and a field that no longer exists falls back to it.
    /// </summary>
    private void InitializeSearchFields(ExcelEditableData data)
    {
        var selectedFieldName = (SearchFieldComboBox.SelectedItem as SearchFieldOption)?.FieldName;

        var options = new List<SearchFieldOption>
        {
            new("All fields", null)
        };

        options.AddRange(data.Fields
            .OrderBy(static field => field.Ordinal)
            .Select(field => new SearchFieldOption(field.DisplayName + " (" + GetFieldTypeText(field.FieldType) + ")", field.Name)));

        SearchFieldComboBox.ItemsSource = options;
        SearchFieldComboBox.SelectedItem = options.FirstOrDefault(
            option => string.Equals(option.FieldName, selectedFieldName, StringComparison.Ordinal))
            ?? options[0];
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyViewFilter();
    }

    private void SearchFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyViewFilter();
    }

    /// <summary>
    /// Commits an open cell edit first, so its row is already Modified when the changed-rows filter
    /// is applied.
    /// </summary>
    private void ChangedOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        ApplyViewFilter();
    }

    private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
    {
        _isApplyingViewFilter = true;
        try
        {
            SearchTextBox.Clear();
            if (SearchFieldComboBox.Items.Count > 0)
            {
                SearchFieldComboBox.SelectedIndex = 0;
            }

            ChangedOnlyCheckBox.IsChecked = false;
        }
        finally
        {
            _isApplyingViewFilter = false;
        }

        ApplyViewFilter();
        SearchTextBox.Focus();
    }

    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Clearing raises TextChanged, which removes the row filter.
        SearchTextBox.Clear();
        e.Handled = true;
    }

    /// <summary>
    /// Combines two filters on the shared DefaultView. RowStateFilter limits rows to Modified ones
    /// when the checkbox is set. RowFilter ORs a LIKE test over the chosen fields, e.g. search a'b
    /// on Name and Code gives "[Name] LIKE '%a''b%' OR [Code] LIKE '%a''b%'". If the chosen field
    /// matches none, the expression is empty and no row filter applies.
    /// </summary>
    private void ApplyViewFilter()
    {
        if (_isApplyingViewFilter || _editableData is null)
        {
            return;
        }

        var view = _editableData.Table.DefaultView;
        view.RowStateFilter = ChangedOnlyCheckBox.IsChecked == true
            ? DataViewRowState.ModifiedCurrent
            : DataViewRowState.CurrentRows;

        var searchText = SearchTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(searchText))
        {
            view.RowFilter = string.Empty;
            UpdateViewSummary();
            UpdateCurrentCellInfo();
            return;
        }

        var selectedOption = SearchFieldComboBox.SelectedItem as SearchFieldOption;
        var fields = string.IsNullOrWhiteSpace(selectedOption?.FieldName)
            ? _editableData.Fields
            : _editableData.Fields.Where(field => string.Equals(field.Name, selectedOption.FieldName, StringComparison.Ordinal));

        var escapedSearch = EscapeLikeValue(searchText);
        view.RowFilter = string.Join(" OR ", fields.Select(
            field => $"[{EscapeColumnName(field.Name)}] LIKE '%{escapedSearch}%'"));

        UpdateViewSummary();
        UpdateCurrentCellInfo();
    }

    private void UpdateViewSummary()
    {
        if (_editableData is null)
        {
            ViewSummaryText.Text = string.Empty;
            ClearFilterButton.IsEnabled = false;
            return;
        }

        var visibleRows = _editableData.Table.DefaultView.Count;
        var totalRows = _editableData.TotalDataRowCount;

        // Shows "visible of total" whenever any filter is active or the two counts differ.
        ViewSummaryText.Text = visibleRows == totalRows && ChangedOnlyCheckBox.IsChecked != true && string.IsNullOrWhiteSpace(SearchTextBox.Text)
            ? $"{totalRows:N0} record(s)"
            : $"{visibleRows:N0} of {totalRows:N0} record(s)";

        ClearFilterButton.IsEnabled = !_isBusy && (
            !string.IsNullOrWhiteSpace(SearchTextBox.Text)
            || SearchFieldComboBox.SelectedIndex > 0
            || ChangedOnlyCheckBox.IsChecked == true);
    }

    private void DataGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        UpdateCurrentCellInfo();
    }

    /// <summary>
    /// Assumes a field's Ordinal equals the DataTable column ordinal. The header text and
    /// Unknown are used when no field matches.
    /// </summary>
    private void UpdateCurrentCellInfo()
    {
        if (_editableData is null || DataGrid.CurrentItem is not DataRowView rowView || DataGrid.CurrentColumn is null)
        {
            CellInfoText.Text = "Select a cell to see field information.";
            return;
        }

        var columnIndex = GetColumnIndex(DataGrid.CurrentColumn);
        var sourceRowNumber = GetSourceRowNumber(rowView.Row);
        if (columnIndex < 0 || sourceRowNumber <= 0)
        {
            CellInfoText.Text = "Select a cell to see field information.";
            return;
        }

        var field = _editableData.Fields.FirstOrDefault(item => item.Ordinal == columnIndex);
        var isReadOnly = _editableData.ReadOnlyCells.Contains(
            new ExcelCellCoordinate(sourceRowNumber, columnIndex));

        var fieldName = field?.DisplayName ?? DataGrid.CurrentColumn.Header?.ToString() ?? "Field";
        var fieldType = GetFieldTypeText(field?.FieldType ?? DataFieldType.Unknown);

        CellInfoText.Text = $"{GetCellReference(columnIndex, sourceRowNumber)}  ·  {fieldName}  ·  {fieldType}"
            + (isReadOnly ? "  ·  Formula / read-only" : string.Empty);
    }

    /// <summary>
    /// Handles the window's shortcuts before child controls see them. Ctrl+S and F5 are swallowed
    /// while busy. F5 goes through the Reload handler so unsaved changes still prompt.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var hasControl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (hasControl && e.Key == Key.F)
        {
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (hasControl && e.Key == Key.S)
        {
            if (!_isBusy)
            {
                SaveChanges();
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.F5)
        {
            if (!_isBusy)
            {
                ReloadButton_Click(ReloadButton, new RoutedEventArgs());
            }

            e.Handled = true;
            return;
        }

        // Inside a TextBox, PasswordBox or ComboBox, including a grid cell in text edit mode,
        // Ctrl+V is left to the control's own paste.
        if (hasControl && e.Key == Key.V && !IsTextEditingControlFocused())
        {
            PasteClipboardGrid();
            e.Handled = true;
        }
    }

    private static bool IsTextEditingControlFocused()
    {
        return Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox;
    }

    /// <summary>
    /// Pastes a tab-separated block whose top-left corner is the current cell. It walks rows in
    /// on-screen view order (after filter and sort) and columns by DisplayIndex. The whole block is
    /// validated first, for fit and for formula cells, and only then written, so a refused paste
    /// changes nothing.
    /// </summary>
    private void PasteClipboardGrid()
    {
        if (_isBusy
            || _editableData is null
            || DataGrid.CurrentItem is not DataRowView
            || DataGrid.CurrentColumn is null)
        {
            return;
        }

        string clipboardText;
        // Clipboard access can throw, for example when another process holds the clipboard open,
        // so failures only set the status.
        try
        {
            if (!Clipboard.ContainsText())
            {
                return;
            }

            clipboardText = Clipboard.GetText(TextDataFormat.UnicodeText);
        }
        catch (Exception exception)
        {
            StatusText.Text = "The clipboard could not be read. " + exception.Message;
            return;
        }

        var matrix = ParseClipboardMatrix(clipboardText);
        if (matrix.Count == 0)
        {
            return;
        }

        var visibleRows = DataGrid.Items.Cast<object>().OfType<DataRowView>().ToList();
        var visibleColumns = DataGrid.Columns
            .Where(column => column.Visibility == Visibility.Visible)
            .OrderBy(static column => column.DisplayIndex)
            .ToList();
        var startRowIndex = visibleRows.IndexOf((DataRowView)DataGrid.CurrentItem);
        var startColumnIndex = visibleColumns.IndexOf(DataGrid.CurrentColumn);

        if (startRowIndex < 0 || startColumnIndex < 0)
        {
            return;
        }

        // Ragged rows are sized by the widest row. E.g. current cell at visible row 3, column 1
        // and a 2x3 block need rows 3–4 and columns 1–3 to exist.
        var matrixColumnCount = matrix.Max(static row => row.Length);
        if (startRowIndex + matrix.Count > visibleRows.Count || startColumnIndex + matrixColumnCount > visibleColumns.Count)
        {
            MessageBox.Show(
                this,
                "The copied block does not fit in the existing visible rows and columns. D3.2 does not add new Excel rows or columns.",
                "Paste Excel Data",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Targets are collected, not written, so a later formula cell can still abort the paste
        // with no partial write.
        var targets = new List<PasteTarget>();
        for (var matrixRowIndex = 0; matrixRowIndex < matrix.Count; matrixRowIndex++)
        {
            var rowView = visibleRows[startRowIndex + matrixRowIndex];
            var sourceRowNumber = GetSourceRowNumber(rowView.Row);
            var matrixRow = matrix[matrixRowIndex];

            for (var matrixColumnIndex = 0; matrixColumnIndex < matrixRow.Length; matrixColumnIndex++)
            {
                var column = visibleColumns[startColumnIndex + matrixColumnIndex];
                var columnIndex = GetColumnIndex(column);
                if (columnIndex < 0 || sourceRowNumber <= 0)
                {
                    continue;
                }

                var coordinate = new ExcelCellCoordinate(sourceRowNumber, columnIndex);
                if (_editableData.ReadOnlyCells.Contains(coordinate))
                {
                    MessageBox.Show(
                        this,
                        "The paste block includes Excel cell " + GetCellReference(columnIndex, sourceRowNumber)
                        + ", which contains a formula and is read-only. Nothing was pasted.",
                        "Paste Excel Data",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                targets.Add(new PasteTarget(rowView.Row, columnIndex, matrixRow[matrixColumnIndex]));
            }
        }

        foreach (var target in targets)
        {
            target.Row[target.ColumnIndex] = target.Value;
        }

        UpdateDirtyState("Pasted " + targets.Count.ToString("N0", CultureInfo.CurrentCulture)
            + " cell(s). Review the changes, then choose Save Changes.");

        // Pasted values may no longer match the search, or may now match the changed-rows filter,
        // so the view is re-filtered.
        ApplyViewFilter();
    }

    /// <summary>
    /// Splits text on any line ending, then on tabs. "a\tb\r\nc\td\r\n" gives rows [a,b] and [c,d].
    /// At least one row always remains, so empty text yields a single empty cell.
    /// </summary>
    private static List<string[]> ParseClipboardMatrix(string clipboardText)
    {
        var normalized = clipboardText.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var rawLines = normalized.Split('\n');
        var lineCount = rawLines.Length;

        // Excel and most table applications terminate clipboard text with CRLF.
        // That trailing terminator should not create an extra empty row.
        while (lineCount > 1 && rawLines[lineCount - 1].Length == 0)
        {
            lineCount--;
        }

        var matrix = new List<string[]>();
        for (var index = 0; index < lineCount; index++)
        {
            matrix.Add(rawLines[index].Split('\t'));
        }

        return matrix;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveChanges();
    }

    /// <summary>
    /// The result tells the Closing handler whether closing may go on. Finding no edits counts as
    /// success. Edits go to the service with the workbook write time captured at load and the
    /// document's regional formatting. A successful save reloads, which resets all row states; a
    /// failed one leaves the table and its edits as they were.
    /// </summary>
    private bool SaveChanges()
    {
        if (_editableData is null)
        {
            return false;
        }

        CommitGridEdits();

        IReadOnlyList<ExcelCellEdit> edits;
        try
        {
            // Throws when a changed cell is a formula cell; the message is shown and nothing is
            // saved.
            edits = BuildPendingEdits();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "Excel Data Editor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        if (edits.Count == 0)
        {
            UpdateDirtyState("There are no changes to save.");
            return true;
        }

        SetBusy(true);
        try
        {
            var result = _excelDataSourceService.SaveEdits(
                _sourcePath,
                _dataSource.DataSetName!,
                _dataSource.FirstRowHasHeaders,
                edits,
                _editableData.SourceLastWriteUtc,
                _document.RegionalFormatting);

            HasSavedChanges = true;
            // LoadData sets its own status and clears the busy state itself; the saved-count
            // message is written afterwards so it stays visible.
            LoadData(showErrorAndClose: false);
            StatusText.Text = $"Saved {result.UpdatedCellCount:N0} changed cell(s) to Excel.";

            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "TalviRen could not save the Excel changes. The original workbook was not replaced.\n\n" + exception.Message,
                "Save Excel Data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Save failed. Your edits remain in the Data Editor.";
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (HasPendingChanges())
        {
            var decision = MessageBox.Show(
                this,
                "Discard the unsaved cell changes and reload the Excel file?",
                "Reload Excel Data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (decision != MessageBoxResult.Yes)
            {
                return;
            }
        }

        LoadData(showErrorAndClose: false);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Skipped while busy. Cancel keeps the window open, No closes and discards the edits, and Yes
    /// closes only if SaveChanges returns true.
    /// </summary>
    private void ExcelDataEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isBusy || !HasPendingChanges())
        {
            return;
        }

        var decision = MessageBox.Show(
            this,
            "Save the Excel data changes before closing?",
            "Excel Data Editor",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (decision == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        if (decision == MessageBoxResult.Yes && !SaveChanges())
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Compares each Modified row's Original and Current versions cell by cell as current-culture
    /// text. For example, original 5 and current "5" both become "5" and are skipped. Each
    /// differing cell becomes an edit carrying its text and field type. A single changed formula
    /// cell throws and aborts the whole list.
    /// </summary>
    private IReadOnlyList<ExcelCellEdit> BuildPendingEdits()
    {
        if (_editableData is null)
        {
            return Array.Empty<ExcelCellEdit>();
        }

        var edits = new List<ExcelCellEdit>();
        var table = _editableData.Table;

        foreach (DataRow row in table.Rows)
        {
            if (row.RowState != DataRowState.Modified)
            {
                continue;
            }

            var rowNumber = GetSourceRowNumber(row);

            for (var columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
            {
                var originalValue = ConvertCellText(row[columnIndex, DataRowVersion.Original]);
                var currentValue = ConvertCellText(row[columnIndex]);

                if (string.Equals(originalValue, currentValue, StringComparison.Ordinal))
                {
                    continue;
                }

                var coordinate = new ExcelCellCoordinate(rowNumber, columnIndex);
                if (_editableData.ReadOnlyCells.Contains(coordinate))
                {
                    throw new InvalidOperationException(
                        "Excel cell " + GetCellReference(columnIndex, rowNumber)
                        + " contains a formula and cannot be changed in TalviRen.");
                }

                var fieldType = _editableData.Fields.FirstOrDefault(field => field.Ordinal == columnIndex)?.FieldType
                    ?? DataFieldType.Unknown;

                edits.Add(new ExcelCellEdit(rowNumber, columnIndex, currentValue, fieldType));
            }
        }

        return edits;
    }

    /// <summary>
    /// SourceRowNumbers runs parallel to the table's rows and maps a table position to its workbook
    /// row number; -1 means unmapped.
    /// </summary>
    private int GetSourceRowNumber(DataRow row)
    {
        if (_editableData is null)
        {
            return -1;
        }

        var index = _editableData.Table.Rows.IndexOf(row);
        if (index < 0 || index >= _editableData.SourceRowNumbers.Count)
        {
            return -1;
        }

        return _editableData.SourceRowNumbers[index];
    }

    /// <summary>
    /// Returns the DataTable ordinal for a grid column, or -1 when neither SortMemberPath nor the
    /// header names a table column.
    /// </summary>
    private int GetColumnIndex(DataGridColumn column)
    {
        if (_editableData is null)
        {
            return -1;
        }

        var name = column.SortMemberPath;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = column.Header?.ToString() ?? string.Empty;
        }

        if (!_editableData.Table.Columns.Contains(name))
        {
            return -1;
        }

        return _editableData.Table.Columns[name]!.Ordinal;
    }

    /// <summary>
    /// Counts rows by state, not by text. A row whose cell was edited back to its original value
    /// still counts, but BuildPendingEdits then finds nothing to save.
    /// </summary>
    private bool HasPendingChanges()
    {
        CommitGridEdits();
        return _editableData?.Table.GetChanges(DataRowState.Modified) is not null;
    }

    /// <summary>
    /// The cell commit pushes the editor value into the DataRowView. The row commit ends the view's
    /// edit so the change reaches the DataRow as Modified. Without it, GetChanges and the row
    /// filter would not see it.
    /// </summary>
    private void CommitGridEdits()
    {
        DataGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        DataGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    private void UpdateDirtyState(string? statusMessage = null)
    {
        // BuildPendingEdits throws on a changed formula cell. The count then stays 0 here and the
        // error appears on save.
        var changeCount = 0;
        try
        {
            changeCount = BuildPendingEdits().Count;
        }
        catch
        {
            // Invalid edits are reported when the user tries to save. The count stays safe for status display.
        }

        SaveButton.IsEnabled = !_isBusy && changeCount > 0;
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusText.Text = statusMessage;
        }
        else
        {
            StatusText.Text = changeCount == 0
                ? "No unsaved changes."
                : $"{changeCount:N0} changed cell(s) not yet saved.";
        }

        UpdateViewSummary();
    }

    /// <summary>
    /// Called around each load and save. The Save button uses row state here, and the next
    /// UpdateDirtyState refines it to the actual cell count. A null cursor restores the default.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        Cursor = isBusy ? Cursors.Wait : null;
        _isBusy = isBusy;
        DataGrid.IsEnabled = !isBusy;
        ReloadButton.IsEnabled = !isBusy;
        SaveButton.IsEnabled = !isBusy && _editableData is not null
            && _editableData.Table.GetChanges(DataRowState.Modified) is not null;
        SearchTextBox.IsEnabled = !isBusy;
        SearchFieldComboBox.IsEnabled = !isBusy;
        ChangedOnlyCheckBox.IsEnabled = !isBusy;
        UpdateViewSummary();
    }

    /// <summary>
    /// DBNull and null both become empty text, so clearing an empty cell is not counted as a
    /// change.
    /// </summary>
    private static string ConvertCellText(object? value)
    {
        if (value is null || value == DBNull.Value)
        {
            return string.Empty;
        }

        return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private static string GetFieldTypeText(DataFieldType fieldType)
    {
        return fieldType switch
        {
            DataFieldType.Text => "Text",
            DataFieldType.Integer => "Integer",
            DataFieldType.Decimal => "Decimal",
            DataFieldType.Boolean => "Boolean",
            DataFieldType.DateTime => "Date / time",
            _ => "Unspecified"
        };
    }

    /// <summary>
    /// Escapes backslash first, then ']', for use inside a bracketed column name. E.g. Price [EUR]
    /// becomes "[Price [EUR\]]".
    /// </summary>
    private static string EscapeColumnName(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Doubles quotes and brackets the wildcard and bracket characters, so they match literally
    /// inside the LIKE pattern. E.g. 50% becomes "50[%]", giving LIKE '%50[%]%'.
    /// </summary>
    private static string EscapeLikeValue(string value)
    {
        var builder = new StringBuilder();
        foreach (var character in value)
        {
            switch (character)
            {
                case '\'':
                    builder.Append("''");
                    break;
                case '[':
                    builder.Append("[[]");
                    break;
                case ']':
                    builder.Append("[]]");
                    break;
                case '*':
                    builder.Append("[*]");
                    break;
                case '%':
                    builder.Append("[%]");
                    break;
                default:
                    builder.Append(character);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Converts to Excel column letters in bijective base 26. Index 27 → 28 → 27: 27%26=1 gives
    /// 'B', 27/26=1 → 0 gives 'A', so row 12 yields "AB12". Index 0 gives "A".
    /// </summary>
    private static string GetCellReference(int zeroBasedColumnIndex, int rowNumber)
    {
        var columnNumber = zeroBasedColumnIndex + 1;
        var columnName = string.Empty;

        while (columnNumber > 0)
        {
            columnNumber--;
            var character = (char)('A' + (columnNumber % 26));
            columnName = character + columnName;
            columnNumber /= 26;
        }

        return columnName + rowNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null FieldName is the "All fields" entry; DisplayName is what the combo box shows.
    /// </summary>
    private sealed record SearchFieldOption(string DisplayName, string? FieldName);

    /// <summary>
    /// Holds one validated write: the DataRow, its column ordinal and the pasted text.
    /// </summary>
    private sealed record PasteTarget(DataRow Row, int ColumnIndex, string Value);
}
