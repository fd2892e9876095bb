using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Views.Windows;

public partial class DelimitedTextDataEditorWindow : Window
{
    /// <summary>
    /// Supplies the document name, regional formatting and the data source definition used for path
    /// resolution, reading and saving.
    /// </summary>
    private readonly LabelDocument _document;
    private readonly DataSourceDefinition _dataSource;
    private readonly IDelimitedTextDataSourceService _dataSourceService;
    private readonly string _sourcePath;

    /// <summary>
    /// Stays null until the first successful load; each load replaces it only after the read
    /// succeeds, so a failed reload keeps the previous table. Every handler checks it for null
    /// before touching the table.
    /// </summary>
    private DelimitedTextEditableData? _editableData;
    private bool _isBusy;
    /// <summary>
    /// Raised while Clear Filter resets the search box, field list and check box, so that their
    /// change events skip filtering; the filter is applied once afterwards.
    /// </summary>
    private bool _isApplyingViewFilter;

    /// <summary>
    /// All checks run before InitializeComponent, so an unsupported or missing source throws before
    /// any window content is created. A null service argument falls back to a new default service.
    /// </summary>
    public DelimitedTextDataEditorWindow(
        LabelDocument document,
        IDelimitedTextDataSourceService? dataSourceService = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _dataSource = document.VariableData?.DataSource
            ?? throw new InvalidOperationException("This label document is not connected to a data source.");

        if (_dataSource.Kind is not DataSourceKind.Csv and not DataSourceKind.Text)
        {
            throw new NotSupportedException(
                "The CSV/Text Data Editor supports CSV and text data sources only.");
        }

        _dataSourceService = dataSourceService ?? new DelimitedTextDataSourceService();
        // The path is resolved once, and both loading and saving use this same value.
        _sourcePath = DataSourcePathResolver.ResolvePath(document, _dataSource);

        InitializeComponent();

        Title = "CSV / Text Data Editor - " + document.Name;

        // Loading waits for Loaded so the error message box has a shown owner and the window can
        // then close itself.
        Loaded += DelimitedTextDataEditorWindow_Loaded;
        Closing += DelimitedTextDataEditorWindow_Closing;
    }

    /// <summary>
    /// Set true after any successful save and never reset, so the caller can tell the file was
    /// written even if later edits were discarded on close.
    /// </summary>
    public bool HasSavedChanges { get; private set; }

    private void DelimitedTextDataEditorWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        LoadData(showErrorAndClose: true);
    }

    /// <summary>
    /// Reads the whole source again and rebinds the grid; when showErrorAndClose is true a read
    /// failure also closes the window, otherwise the window keeps its current data.
    /// </summary>
    private void LoadData(bool showErrorAndClose)
    {
        SetBusy(true);

        try
        {
            var editableData = _dataSourceService.ReadEditableData(
                _sourcePath,
                _dataSource.DelimitedText,
                _dataSource.FirstRowHasHeaders,
                _document.RegionalFormatting,
                100000);

            // Assigned before ItemsSource is set, because column generation looks field
            // definitions up through this field.
            _editableData = editableData;

            // A freshly loaded table has no modified rows, so a Changed only view would show
            // nothing; unchecking here runs the check box handler against the new data.
            if (ChangedOnlyCheckBox.IsChecked == true)
            {
                ChangedOnlyCheckBox.IsChecked = false;
            }

            DataGrid.ItemsSource = editableData.Table.DefaultView;
            // Rebuilding the field list keeps the earlier field choice when a field of the same
            // name still exists.
            InitializeSearchFields(editableData);
            ApplyViewFilter();

            var sourceTypeText =
                _dataSource.Kind == DataSourceKind.Csv
                    ? "CSV"
                    : "Text";

            SourceText.Text =
                Path.GetFileName(_sourcePath) +
                "  ·  " +
                sourceTypeText +
                "  ·  " +
                _sourcePath;

            SummaryText.Text =
                editableData.TotalDataRowCount.ToString("N0") +
                " record(s)  ·  " +
                editableData.Fields.Count.ToString("N0") +
                " field(s)";

            FormatNoticeText.Text =
                editableData.EncodingDisplayName +
                "  ·  " +
                editableData.DelimiterDisplayName +
                "  ·  " +
                (_dataSource.FirstRowHasHeaders ? "Header row" : "No header row");

            UpdateDirtyState("Data loaded. Edit existing cell values, then choose Save Changes.");
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "TalviRen could not open the CSV/text data for editing.\n\n" +
                exception.Message,
                "CSV / Text Data Editor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Posting the close lets this handler and the finally block finish first; by then
            // nothing is busy or modified, so Closing shows no prompt.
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
    /// SortMemberPath must hold the table column name, because GetColumnIndex maps grid columns
    /// back to table ordinals through it. The header shows the field's display name with its type
    /// on a second line.
    /// </summary>
    private void DataGrid_AutoGeneratingColumn(
        object sender,
        DataGridAutoGeneratingColumnEventArgs e)
    {
        e.Column.SortMemberPath = e.PropertyName;
        e.Column.MinWidth = 90;
        e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.SizeToCells);
        e.Column.MaxWidth = 320;

        var fieldDefinition = _editableData?.Fields.FirstOrDefault(item =>
            string.Equals(item.Name, e.PropertyName, StringComparison.Ordinal));

        if (fieldDefinition is not null)
        {
            e.Column.Header =
                fieldDefinition.DisplayName +
                "\n" +
                GetFieldTypeText(fieldDefinition.FieldType);
        }
    }

    private void DataGrid_BeginningEdit(
        object sender,
        DataGridBeginningEditEventArgs e)
    {
        // Blocks editing while a load or save runs, or before any data exists.
        if (_isBusy || _editableData is null)
        {
            e.Cancel = true;
        }
    }

    private void DataGrid_CellEditEnding(
        object sender,
        DataGridCellEditEndingEventArgs e)
    {
        // Posted at Background priority so the recount runs after the grid has finished applying
        // the edit to the row.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => UpdateDirtyState()));
    }

    /// <summary>
    /// The first option carries a null field name, which ApplyViewFilter treats as search every
    /// field.
    /// </summary>
    private void InitializeSearchFields(DelimitedTextEditableData data)
    {
        var selectedFieldName =
            (SearchFieldComboBox.SelectedItem as SearchFieldOption)?.FieldName;

        var options = new List<SearchFieldOption>
        {
            new("All fields", null)
        };

        options.AddRange(data.Fields
            .OrderBy(field => field.Ordinal)
            .Select(field => new SearchFieldOption(
                field.DisplayName + " (" + GetFieldTypeText(field.FieldType) + ")",
                field.Name)));

        SearchFieldComboBox.ItemsSource = options;

        // Example: if the field named Name was chosen and the reloaded data still has a field
        // named Name, it stays selected; otherwise All fields is chosen.
        SearchFieldComboBox.SelectedItem =
            options.FirstOrDefault(option =>
                string.Equals(option.FieldName, selectedFieldName, StringComparison.Ordinal))
            ?? options[0];
    }

    private void SearchTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        ApplyViewFilter();
    }

    private void SearchFieldComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        ApplyViewFilter();
    }

    private void ChangedOnlyCheckBox_Changed(
        object sender,
        RoutedEventArgs e)
    {
        // Commits first so a row still being edited counts as modified before the row state filter
        // is applied.
        CommitGridEdits();
        ApplyViewFilter();
    }

    private void ClearFilterButton_Click(
        object sender,
        RoutedEventArgs e)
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

        // Applied once here, since the guard suppressed filtering during the three resets.
        ApplyViewFilter();
        SearchTextBox.Focus();
    }

    private void SearchTextBox_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Clearing the text raises TextChanged, which reapplies the filter without a search.
        SearchTextBox.Clear();
        e.Handled = true;
    }

    /// <summary>
    /// ModifiedCurrent shows only modified rows with their current values; CurrentRows shows every
    /// row. The search becomes an OR of LIKE tests over the chosen fields. Example: searching
    /// O'Brien across fields A and B gives CONVERT([A], 'System.String') LIKE '%O''Brien%' OR
    /// CONVERT([B], 'System.String') LIKE '%O''Brien%'.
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

        // Whitespace-only text counts as no search and removes any row filter.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            view.RowFilter = string.Empty;
            UpdateViewSummary();
            UpdateCurrentCellInfo();
            return;
        }

        var selectedOption = SearchFieldComboBox.SelectedItem as SearchFieldOption;
        var fieldName = selectedOption?.FieldName;

        // If the chosen field name matches no field, the join below yields an empty string, which
        // leaves the view unfiltered.
        var fields = fieldName is null
            ? _editableData.Fields
            : _editableData.Fields.Where(field =>
                string.Equals(field.Name, fieldName, StringComparison.Ordinal));

        var escapedSearch = EscapeLikeValue(searchText);
        var filter = string.Join(
            " OR ",
            fields.Select(field =>
                "CONVERT([" +
                EscapeColumnName(field.Name) +
                "], 'System.String') LIKE '%" +
                escapedSearch +
                "%'"));

        view.RowFilter = filter;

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

        // Visible count follows both filters; the total counts every row in the table.
        var visibleCount = _editableData.Table.DefaultView.Count;
        var totalCount = _editableData.Table.Rows.Count;

        // The short form appears only with no filter active. Example: 1,200 of 5,000 records when
        // a search hides the rest, using the current culture's digit grouping.
        ViewSummaryText.Text = visibleCount == totalCount &&
                               ChangedOnlyCheckBox.IsChecked != true &&
                               string.IsNullOrWhiteSpace(SearchTextBox.Text)
            ? totalCount.ToString("N0") + " records"
            : visibleCount.ToString("N0") + " of " + totalCount.ToString("N0") + " records";

        // Enabled while not busy and at least one of the search text, a chosen field or Changed
        // only is active.
        ClearFilterButton.IsEnabled = !_isBusy &&
            (!string.IsNullOrWhiteSpace(SearchTextBox.Text) ||
             SearchFieldComboBox.SelectedIndex > 0 ||
             ChangedOnlyCheckBox.IsChecked == true);
    }

    private void DataGrid_CurrentCellChanged(
        object sender,
        EventArgs e)
    {
        UpdateCurrentCellInfo();
    }

    /// <summary>
    /// Shows the source record number of the current row and the field at the current column's
    /// table ordinal, falling back to the header text when no field definition matches.
    /// </summary>
    private void UpdateCurrentCellInfo()
    {
        if (_editableData is null ||
            DataGrid.CurrentItem is not DataRowView row ||
            DataGrid.CurrentColumn is null)
        {
            CellInfoText.Text = "Select a cell to see field information.";
            return;
        }

        var columnIndex = GetColumnIndex(DataGrid.CurrentColumn);
        var recordNumber = GetSourceRecordNumber(row.Row);

        // A column without a matching table column or a row without a known source record number
        // resets the hint.
        if (columnIndex < 0 || recordNumber <= 0)
        {
            CellInfoText.Text = "Select a cell to see field information.";
            return;
        }

        var field = _editableData.Fields.FirstOrDefault(item =>
            item.Ordinal == columnIndex);

        var fieldName = field?.DisplayName
            ?? DataGrid.CurrentColumn.Header?.ToString()
            ?? "Field";

        var fieldType = GetFieldTypeText(field?.FieldType ?? DataFieldType.Unknown);

        CellInfoText.Text =
            "Record " +
            recordNumber.ToString("N0") +
            "  ·  " +
            fieldName +
            "  ·  " +
            fieldType;
    }

    private void Window_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        // Ctrl+S and F5 are marked handled even while busy, so they never reach other controls.
        var control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        if (control && e.Key == Key.F)
        {
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
            e.Handled = true;
            return;
        }

        if (control && e.Key == Key.S)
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

        // Only intercepted when focus is outside text controls, so pasting into the search box or
        // a cell editor works normally.
        if (control && e.Key == Key.V && !IsTextEditingControlFocused())
        {
            PasteClipboardGrid();
            e.Handled = true;
        }
    }

    private static bool IsTextEditingControlFocused()
    {
        var focusedElement = Keyboard.FocusedElement;

        return focusedElement is TextBox ||
               focusedElement is PasswordBox ||
               focusedElement is ComboBox;
    }

    /// <summary>
    /// Writes a tab- and line-separated block into the grid, anchored at the current cell and laid
    /// out in on-screen row and column order.
    /// </summary>
    private void PasteClipboardGrid()
    {
        if (_isBusy ||
            _editableData is null ||
            DataGrid.CurrentItem is not DataRowView currentRow ||
            DataGrid.CurrentColumn is null)
        {
            return;
        }

        string clipboardText;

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

        var grid = ParseClipboardMatrix(clipboardText);

        // Only the clipboard parser fills this list, and it always returns at least one line, even
        // for empty text.
        if (grid.Count == 0)
        {
            return;
        }

        // Items follow the current sort and filter, so the block lands on the rows as they appear
        // on screen.
        var visibleRows = DataGrid.Items
            .Cast<object>()
            .OfType<DataRowView>()
            .ToList();

        // Ordering by DisplayIndex makes the block follow columns the user has dragged into a new
        // order.
        var visibleColumns = DataGrid.Columns
            .Where(column => column.Visibility == Visibility.Visible)
            .OrderBy(column => column.DisplayIndex)
            .ToList();

        var startRowIndex = visibleRows.IndexOf(currentRow);
        var startColumnIndex = visibleColumns.IndexOf(DataGrid.CurrentColumn);

        if (startRowIndex < 0 || startColumnIndex < 0)
        {
            return;
        }

        var requiredRows = grid.Count;
        // Lines may differ in width; the widest sets the fit check, and shorter lines fill only
        // their own cells.
        var requiredColumns = grid.Max(row => row.Length);

        // Example: starting at visible row 8 of 10 with a 3-line block gives 8 + 3 = 11 > 10, so
        // the paste is refused and no cell changes.
        if (startRowIndex + requiredRows > visibleRows.Count ||
            startColumnIndex + requiredColumns > visibleColumns.Count)
        {
            MessageBox.Show(
                this,
                "The copied block does not fit in the existing visible rows and columns. D6.2 does not add new CSV/text rows or columns.",
                "Paste CSV / Text Data",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Every target is resolved against the layout as it stood when the paste began, before any
        // value is written.
        var pasteTargets = new List<PasteTarget>();

        for (var rowOffset = 0; rowOffset < grid.Count; rowOffset++)
        {
            var targetRow = visibleRows[startRowIndex + rowOffset];
            var pastedValues = grid[rowOffset];

            for (var columnOffset = 0; columnOffset < pastedValues.Length; columnOffset++)
            {
                var visibleColumn = visibleColumns[startColumnIndex + columnOffset];
                var columnIndex = GetColumnIndex(visibleColumn);

                if (columnIndex < 0)
                {
                    continue;
                }

                pasteTargets.Add(new PasteTarget(
                    targetRow.Row,
                    columnIndex,
                    pastedValues[columnOffset]));
            }
        }

        foreach (var target in pasteTargets)
        {
            target.Row[target.ColumnIndex] = target.Value;
        }

        // The message gives the number of cells written, which may include values equal to the old
        // ones.
        UpdateDirtyState(
            "Pasted " +
            pasteTargets.Count.ToString("N0") +
            " cell(s). Review the changes, then choose Save Changes.");

        // Reapplied because the new values may move rows into or out of the search or Changed only
        // view.
        ApplyViewFilter();
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, splits into lines and then into tab-separated cells,
    /// dropping trailing empty lines but keeping at least one. Example: a, tab, b, CRLF, c, tab, d,
    /// CRLF gives lines [a\tb, c\td, empty], which becomes [[a, b], [c, d]]. Empty text gives one
    /// line holding one empty cell.
    /// </summary>
    private static List<string[]> ParseClipboardMatrix(string clipboardText)
    {
        var normalized = clipboardText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        var lines = normalized.Split('\n');
        var lastUsefulLine = lines.Length;

        while (lastUsefulLine > 1 && lines[lastUsefulLine - 1].Length == 0)
        {
            lastUsefulLine--;
        }

        var result = new List<string[]>();

        for (var index = 0; index < lastUsefulLine; index++)
        {
            result.Add(lines[index].Split('\t'));
        }

        return result;
    }

    private void SaveButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        SaveChanges();
    }

    /// <summary>
    /// Returns true when nothing needed saving or the save succeeded, and false otherwise; the
    /// Closing handler cancels the close on false.
    /// </summary>
    private bool SaveChanges()
    {
        if (_editableData is null)
        {
            return false;
        }

        CommitGridEdits();

        IReadOnlyList<DelimitedTextCellEdit> edits;

        try
        {
            edits = BuildPendingEdits();
        }
        catch (Exception exception)
        {
            // Any exception from building the edits is shown as a warning and nothing is written.
            MessageBox.Show(
                this,
                exception.Message,
                "CSV / Text Data Editor",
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
            // Passes the last write time recorded at load together with the edits, each carrying
            // its source record number, column ordinal, text and field type.
            var result = _dataSourceService.SaveEdits(
                _sourcePath,
                _dataSource.DelimitedText,
                _dataSource.FirstRowHasHeaders,
                edits,
                _editableData.SourceLastWriteUtc,
                _document.RegionalFormatting);

            // Set before reloading, so a reload failure still reports that the file was written.
            HasSavedChanges = true;
            // Reloading replaces the table and clears all row states; the status line is set
            // afterwards because the load writes its own message.
            LoadData(showErrorAndClose: false);

            StatusText.Text =
                "Saved " +
                result.UpdatedCellCount.ToString("N0") +
                " changed cell(s) to the CSV/text source.";

            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "TalviRen could not save the CSV/text changes. The original source file was not replaced.\n\n" +
                exception.Message,
                "Save CSV / Text Data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // The table is left untouched, so rows stay Modified and can be saved again.
            StatusText.Text = "Save failed. Your edits remain in the Data Editor.";
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ReloadButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Asks only when rows are modified; No keeps the current edits and skips the reload.
        if (HasPendingChanges())
        {
            var result = MessageBox.Show(
                this,
                "Discard the unsaved cell changes and reload the CSV/text file?",
                "Reload CSV / Text Data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        LoadData(showErrorAndClose: false);
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    private void DelimitedTextDataEditorWindow_Closing(
        object? sender,
        System.ComponentModel.CancelEventArgs e)
    {
        // Closing during a load or save, or with no modified rows, goes ahead without a prompt.
        if (_isBusy || !HasPendingChanges())
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            "Save the CSV/text data changes before closing?",
            "CSV / Text Data Editor",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        // No closes and drops the edits; Yes saves first and keeps the window open if that save
        // fails.
        if (result == MessageBoxResult.Yes && !SaveChanges())
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// For each Modified row, compares the Original and current text of every column and emits one
    /// edit per differing cell. A cell edited and then typed back to its old value yields no edit,
    /// though its row stays Modified.
    /// </summary>
    private IReadOnlyList<DelimitedTextCellEdit> BuildPendingEdits()
    {
        if (_editableData is null)
        {
            return Array.Empty<DelimitedTextCellEdit>();
        }

        var edits = new List<DelimitedTextCellEdit>();
        var table = _editableData.Table;

        foreach (DataRow row in table.Rows)
        {
            if (row.RowState != DataRowState.Modified)
            {
                continue;
            }

            var recordNumber = GetSourceRecordNumber(row);

            for (var columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
            {
                var originalText = ConvertCellText(row[columnIndex, DataRowVersion.Original]);
                var currentText = ConvertCellText(row[columnIndex]);

                if (string.Equals(originalText, currentText, StringComparison.Ordinal))
                {
                    continue;
                }

                // The field type comes from the definition whose ordinal equals the table column
                // index, or Unknown when none matches.
                var fieldType = _editableData.Fields
                    .FirstOrDefault(field => field.Ordinal == columnIndex)
                    ?.FieldType ?? DataFieldType.Unknown;

                edits.Add(new DelimitedTextCellEdit(
                    recordNumber,
                    columnIndex,
                    currentText,
                    fieldType));
            }
        }

        return edits;
    }

    /// <summary>
    /// A row's position in Table.Rows indexes the record numbers captured at load; the grid cannot
    /// add or delete rows, so positions stay aligned. Returns -1 with no data or when the position
    /// is outside that list.
    /// </summary>
    private int GetSourceRecordNumber(DataRow row)
    {
        if (_editableData is null)
        {
            return -1;
        }

        var rowIndex = _editableData.Table.Rows.IndexOf(row);

        if (rowIndex < 0 || rowIndex >= _editableData.SourceRecordNumbers.Count)
        {
            return -1;
        }

        return _editableData.SourceRecordNumbers[rowIndex];
    }

    /// <summary>
    /// Returns -1 for a column whose SortMemberPath is blank or names no table column.
    /// </summary>
    private int GetColumnIndex(DataGridColumn column)
    {
        if (_editableData is null)
        {
            return -1;
        }

        var columnName = column.SortMemberPath;

        if (string.IsNullOrWhiteSpace(columnName))
        {
            return -1;
        }

        if (!_editableData.Table.Columns.Contains(columnName))
        {
            return -1;
        }

        return _editableData.Table.Columns[columnName]!.Ordinal;
    }

    /// <summary>
    /// Commits open edits first so a cell still being typed counts. The check uses row state rather
    /// than text, so a row changed and then changed back still counts as pending.
    /// </summary>
    private bool HasPendingChanges()
    {
        CommitGridEdits();
        return _editableData?.Table.GetChanges(DataRowState.Modified) is not null;
    }

    private void CommitGridEdits()
    {
        // The cell is committed before its row; committing the row ends the row's pending edit so
        // its state and values are final.
        DataGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        DataGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    /// <summary>
    /// The count is of changed cells, not rows; a given message replaces the default status text.
    /// </summary>
    private void UpdateDirtyState(string? statusMessage = null)
    {
        var modifiedRowCount = 0;

        try
        {
            modifiedRowCount = BuildPendingEdits().Count;
        }
        catch
        {
            // The save command repeats the validation and shows the message.
        }

        // Save is enabled only when at least one cell differs from its original text.
        SaveButton.IsEnabled = !_isBusy && modifiedRowCount > 0;

        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusText.Text = statusMessage;
        }
        else
        {
            StatusText.Text = modifiedRowCount == 0
                ? "No unsaved changes."
                : modifiedRowCount.ToString("N0") + " changed cell(s) not yet saved.";
        }

        UpdateViewSummary();
    }

    private void SetBusy(bool isBusy)
    {
        // Save here checks modified rows rather than changed cells; the next UpdateDirtyState
        // refines it by cell count.
        Cursor = isBusy ? Cursors.Wait : null;
        _isBusy = isBusy;

        DataGrid.IsEnabled = !isBusy;
        ReloadButton.IsEnabled = !isBusy;
        SaveButton.IsEnabled = !isBusy && _editableData?.Table.GetChanges(DataRowState.Modified) is not null;
        SearchTextBox.IsEnabled = !isBusy;
        SearchFieldComboBox.IsEnabled = !isBusy;
        ChangedOnlyCheckBox.IsEnabled = !isBusy;
        // Refreshes the summary, which also disables Clear Filter while busy.
        UpdateViewSummary();
    }

    /// <summary>
    /// Null and DBNull become empty text; all other values are formatted with the current culture,
    /// the same conversion for both versions being compared. Example: decimal 1.5 becomes 1,5 under
    /// a culture that uses a decimal comma.
    /// </summary>
    private static string ConvertCellText(object? value)
    {
        return value is null || value == DBNull.Value
            ? string.Empty
            : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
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
    /// Escapes a name for use inside square brackets in a DataColumn expression: a backslash is
    /// doubled, and a closing bracket gets a backslash before it. Example: Price] is written as
    /// [Price\]].
    /// </summary>
    private static string EscapeColumnName(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("]", "\\]", StringComparison.Ordinal);
    }

    /// <summary>
    /// A single quote is doubled to stay inside the string literal; [, ], * and % are each wrapped
    /// in brackets so LIKE matches them as plain characters. Example: 50% becomes 50[%], and the
    /// filter then adds its own % wildcards.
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
    /// DisplayName is what the field list shows; a null FieldName stands for every field.
    /// </summary>
    private sealed record SearchFieldOption(string DisplayName, string? FieldName);

    /// <summary>
    /// One pending paste write: the table row, the table column ordinal and the text to store.
    /// </summary>
    private sealed record PasteTarget(DataRow Row, int ColumnIndex, string Value);
}
