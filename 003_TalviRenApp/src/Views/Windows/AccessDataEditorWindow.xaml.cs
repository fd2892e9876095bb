using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Views.Windows
{
    /// <summary>
    /// Edits an existing Microsoft Access source connected to a TalviRen document.
    /// </summary>
    public partial class AccessDataEditorWindow : Window
    {
        private readonly LabelDocument _document;
        private readonly DataSourceDefinition _dataSource;
        private readonly IAccessDataEditorService _dataSourceService;
        private readonly string _sourcePath;
        /// <summary>
        /// Set only after a successful read and null until then; every handler that touches the
        /// grid or the filter returns early while it is null. Its Table rows, Rows snapshots and
        /// field ordinals are matched by position, which holds because the grid cannot add or
        /// delete rows.
        /// </summary>
        private AccessEditableData? _editableData;
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false). It cancels cell edits, blocks paste and
        /// the keyboard save and reload, and skips the close prompt.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Suppresses ApplyViewFilter while ClearFilterButton_Click resets several filter controls,
        /// so the view is filtered once at the end rather than once per control change.
        /// </summary>
        private bool _isApplyingViewFilter;

        /// <summary>
        /// Initializes a new Access Data Editor window.
        /// </summary>
        /// <param name="document">The open TalviRen document.</param>
        /// <param name="dataSourceService">The optional data source service.</param>
        public AccessDataEditorWindow(LabelDocument document, IAccessDataEditorService? dataSourceService = null)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // Validation runs before InitializeComponent, so a document without an Access table
            // data source fails at construction and no window is shown.
            var dataSource = document.VariableData?.DataSource ?? throw new InvalidOperationException("This label document is not connected to a data source.");

            if (dataSource.Kind != DataSourceKind.Access)
            {
                throw new NotSupportedException("The Access Data Editor supports Microsoft Access data sources only.");
            }

            _dataSource = dataSource;
            _dataSourceService = dataSourceService ?? new AccessDataEditorService();
            // The path is resolved once here and reused for every load and save, so all reads and
            // writes target the same file.
            _sourcePath = DataSourcePathResolver.ResolvePath(document, _dataSource);

            InitializeComponent();

            Title = "Access Data Editor - " + document.Name;
            // Data is read in Loaded rather than here, so error message boxes have a shown owner
            // window and a failed first load can close it.
            Loaded += AccessDataEditorWindow_Loaded;
            Closing += AccessDataEditorWindow_Closing;
        }

        /// <summary>
        /// Gets a value indicating whether Access changes were saved through this dialog.
        /// </summary>
        public bool HasSavedChanges { get; private set; }

        private void AccessDataEditorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData(showErrorAndClose: true);
        }

        /// <summary>
        /// Reads the table through the service and rebinds every view element to the result.
        /// showErrorAndClose is true only for the first load, where nothing usable would remain
        /// after a failure. On success the previous DataTable and its row states are replaced, so
        /// unsaved edits are dropped.
        /// </summary>
        private void LoadData(bool showErrorAndClose)
        {
            SetBusy(true);

            try
            {
                var data = _dataSourceService.ReadEditableData(
                    _sourcePath,
                    _dataSource.DataSetName,
                    _document.RegionalFormatting,
                    100000);

                _editableData = data;

                // Unchecked before the new table is bound, so a reload never starts in
                // changed-only mode, where a fresh table with no modified rows would show nothing.
                // Unchecking raises ChangedOnlyCheckBox_Changed, which already filters the new
                // _editableData.
                if (ChangedOnlyCheckBox.IsChecked == true)
                {
                    ChangedOnlyCheckBox.IsChecked = false;
                }

                // Binding the DefaultView makes the grid generate one column per DataTable column
                // through DataGrid_AutoGeneratingColumn. That handler reads _editableData, so
                // _editableData must already be assigned above.
                DataGrid.ItemsSource = data.Table.DefaultView;
                // Rebuilds the field list while keeping the previously chosen field when it still
                // exists, then applies the search and state filters to the new view.
                InitializeSearchFields(data);
                ApplyViewFilter();

                SourceText.Text = $"{System.IO.Path.GetFileName(_sourcePath)}  ·  {data.DataSetName} ({data.DataSetKind})  ·  {_sourcePath}";
                SummaryText.Text = $"{data.Table.Rows.Count:N0} record(s)  ·  {data.Fields.Count:N0} field(s)";
                FormatNoticeText.Text = $"{data.ProviderName}  ·  {data.EditabilityMessage}";
                DataGrid.IsReadOnly = !data.IsEditable;

                UpdateDirtyState(data.IsEditable
                    ? "Data loaded. Edit supported existing cell values, then choose Save Changes."
                    : data.EditabilityMessage);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "TalviRen could not open the Access data for editing.\n\n" + ex.Message,
                    "Access Data Editor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                if (showErrorAndClose)
                {
                    // Close is queued on the dispatcher rather than called inside the Loaded
                    // handler, so the window closes after the handler and its finally block have
                    // finished.
                    Dispatcher.BeginInvoke(new Action(Close));
                }
            }
            finally
            {
                // Always runs, so controls are re-enabled even when the read throws.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Ties each generated column to its DataTable column name through SortMemberPath.
        /// GetColumnIndex later reads that path to map any grid column back to a DataTable ordinal.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column.SortMemberPath = e.PropertyName;
            e.Column.MinWidth = 90;
            e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            e.Column.MaxWidth = 320;

            var field = _editableData?.Fields.FirstOrDefault(item => string.Equals(item.Name, e.PropertyName, StringComparison.Ordinal));
            if (field is null)
            {
                return;
            }

            // Only the first matching pattern is used, so a primary key that is also AutoNumber is
            // labelled " · Key" only. Example header for an integer key field: "ID", a line break,
            // then "Integer · Key".
            var flags = field switch
            {
                { IsPrimaryKey: true } => " · Key",
                { IsAutoIncrement: true } => " · Auto",
                { IsReadOnly: true } => " · Read-only",
                _ => string.Empty
            };

            e.Column.Header = field.DisplayName + "\n" + GetFieldTypeText(field.FieldType) + flags;
            // A column is locked when its field is read-only and also when the whole source is
            // reported as not editable.
            e.Column.IsReadOnly = field.IsReadOnly || (_editableData?.IsEditable != true);
        }

        /// <summary>
        /// Acts as a second guard beside the column IsReadOnly setting. It cancels edits while
        /// busy, on non-editable sources, and on any column whose ordinal has no matching field.
        /// </summary>
        private void DataGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            if (_isBusy || _editableData is null || !_editableData.IsEditable)
            {
                e.Cancel = true;
                return;
            }

            var columnIndex = GetColumnIndex(e.Column);
            var field = _editableData.Fields.FirstOrDefault(item => item.Ordinal == columnIndex);
            // True when the field is read-only and also when no field matches (null), so unknown
            // columns cannot be edited.
            if (field?.IsReadOnly != false)
            {
                e.Cancel = true;
            }
        }

        private void DataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // When CellEditEnding fires, the edited value has not yet been written to the DataRow.
            // Queuing at Background priority lets the commit finish first, so the changed-cell
            // count and the Save button reflect the new value.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdateDirtyState()));
        }

        /// <summary>
        /// Builds the "in" list. It starts with an "All fields" entry, whose null FieldName means
        /// every field is searched, followed by the fields in column order, each shown as "Name
        /// (Type)".
        /// </summary>
        private void InitializeSearchFields(AccessEditableData data)
        {
            var selectedFieldName = (SearchFieldComboBox.SelectedItem as SearchFieldOption)?.FieldName;
            var options = new List<SearchFieldOption>
            {
                new("All fields", null)
            };

            options.AddRange(
                data.Fields
                    .OrderBy(field => field.Ordinal)
                    .Select(field => new SearchFieldOption(
                        field.DisplayName + " (" + GetFieldTypeText(field.FieldType) + ")",
                        field.Name)));

            SearchFieldComboBox.ItemsSource = options;
            // Restores the prior selection by field name across reloads. If that field is gone, it
            // falls back to All fields. A null selectedFieldName matches the All fields entry
            // itself.
            SearchFieldComboBox.SelectedItem = options.FirstOrDefault(option => string.Equals(option.FieldName, selectedFieldName, StringComparison.Ordinal))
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

        private void ChangedOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Commits an open edit first, so the row just edited counts as modified when the
            // changed-only state filter is applied.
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

            // One filter pass runs after all three controls have been reset.
            ApplyViewFilter();
            SearchTextBox.Focus();
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // Clearing raises TextChanged, which removes the row filter. Handled keeps the Escape
            // key from going further than the search box.
            SearchTextBox.Clear();
            e.Handled = true;
        }

        /// <summary>
        /// Builds both filters from the current controls: RowStateFilter decides whether unmodified
        /// rows show, and RowFilter holds the text search. Every call ends by refreshing the record
        /// count and the cell info line, since filtering can move or hide the current row.
        /// </summary>
        private void ApplyViewFilter()
        {
            if (_isApplyingViewFilter || _editableData is null)
            {
                return;
            }

            var defaultView = _editableData.Table.DefaultView;
            // Changed-only shows just ModifiedCurrent rows; otherwise current, modified and added
            // rows are all shown.
            defaultView.RowStateFilter = ChangedOnlyCheckBox.IsChecked == true
                ? DataViewRowState.ModifiedCurrent
                : DataViewRowState.CurrentRows | DataViewRowState.ModifiedCurrent | DataViewRowState.Added;

            var searchText = SearchTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                defaultView.RowFilter = string.Empty;
                UpdateViewSummary();
                UpdateCurrentCellInfo();
                return;
            }

            var option = SearchFieldComboBox.SelectedItem as SearchFieldOption;
            var fieldName = option?.FieldName;
            // A null FieldName from the All fields entry searches every field; otherwise only the
            // chosen field is searched, matched by exact name.
            var fields = fieldName is null
                ? _editableData.Fields
                : _editableData.Fields.Where(field => string.Equals(field.Name, fieldName, StringComparison.Ordinal));

            var escapedSearch = EscapeLikeValue(searchText);
            // Each field becomes a string LIKE test, and the tests are joined with OR, so a row
            // shows when any searched field contains the text. Example: searching 50% in Code and
            // Price gives CONVERT([Code], 'System.String') LIKE '%50[%]%' OR CONVERT([Price],
            // 'System.String') LIKE '%50[%]%'.
            var filter = string.Join(" OR ", fields.Select(field =>
                $"CONVERT([{EscapeColumnName(field.Name)}], 'System.String') LIKE '%{escapedSearch}%'"));

            defaultView.RowFilter = filter;
            UpdateViewSummary();
            UpdateCurrentCellInfo();
        }

        /// <summary>
        /// Shows a plain total only when no filter is active and every row is visible. Otherwise it
        /// shows "visible of total", for example "12 of 340 records". Clear is enabled when any
        /// filter control differs from its default and no load or save is running.
        /// </summary>
        private void UpdateViewSummary()
        {
            if (_editableData is null)
            {
                ViewSummaryText.Text = string.Empty;
                ClearFilterButton.IsEnabled = false;
                return;
            }

            var visibleCount = _editableData.Table.DefaultView.Count;
            var totalCount = _editableData.Table.Rows.Count;
            ViewSummaryText.Text = visibleCount == totalCount && ChangedOnlyCheckBox.IsChecked != true && string.IsNullOrWhiteSpace(SearchTextBox.Text)
                ? $"{totalCount:N0} records"
                : $"{visibleCount:N0} of {totalCount:N0} records";

            ClearFilterButton.IsEnabled = !_isBusy && (!string.IsNullOrWhiteSpace(SearchTextBox.Text)
                || SearchFieldComboBox.SelectedIndex > 0
                || ChangedOnlyCheckBox.IsChecked == true);
        }

        private void DataGrid_CurrentCellChanged(object? sender, EventArgs e)
        {
            UpdateCurrentCellInfo();
        }

        /// <summary>
        /// Record numbers come from the row's position in the full table, not in the filtered view,
        /// so a row stays "Record 57" whichever filter is active.
        /// </summary>
        private void UpdateCurrentCellInfo()
        {
            if (_editableData is null || DataGrid.CurrentItem is not DataRowView rowView || DataGrid.CurrentColumn is null)
            {
                CellInfoText.Text = "Select a cell to see field information.";
                return;
            }

            var columnIndex = GetColumnIndex(DataGrid.CurrentColumn);
            var recordNumber = GetSourceRecordNumber(rowView.Row);
            // Negative values from the helpers mean that the row or the column no longer maps to
            // the current table.
            if (columnIndex < 0 || recordNumber <= 0)
            {
                CellInfoText.Text = "Select a cell to see field information.";
                return;
            }

            var field = _editableData.Fields.FirstOrDefault(item => item.Ordinal == columnIndex);
            var fieldName = field?.DisplayName ?? DataGrid.CurrentColumn.Header?.ToString() ?? "Field";
            var fieldType = GetFieldTypeText(field?.FieldType ?? DataFieldType.Unknown);
            var readOnlyText = field?.IsReadOnly == true ? "  ·  Read-only" : string.Empty;

            CellInfoText.Text = $"Record {recordNumber:N0}  ·  {fieldName}  ·  {fieldType}{readOnlyText}";
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts are handled in the Preview event, so they work wherever focus is inside
            // the window: Ctrl+F focuses search, Ctrl+S saves, F5 reloads, and Ctrl+V pastes a
            // block into the grid.
            var isControlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            if (isControlDown && e.Key == Key.F)
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
                e.Handled = true;
                return;
            }

            if (isControlDown && e.Key == Key.S)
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
                    // Goes through the Reload button handler, so F5 shows the same discard prompt
                    // for unsaved edits.
                    ReloadButton_Click(ReloadButton, new RoutedEventArgs());
                }

                e.Handled = true;
                return;
            }

            // Skipped while a text box, password box or combo box has focus, including a grid
            // cell's editing TextBox, so an ordinary paste into that control still happens.
            if (isControlDown && e.Key == Key.V && !IsTextEditingControlFocused())
            {
                PasteClipboardGrid();
                e.Handled = true;
            }
        }

        private static bool IsTextEditingControlFocused()
        {
            var focusedElement = Keyboard.FocusedElement;
            return focusedElement is TextBox or PasswordBox or ComboBox;
        }

        /// <summary>
        /// Pastes a tab-separated block starting at the current cell, over rows and columns as they
        /// are currently displayed. The whole block is checked for size and for read-only fields
        /// before any cell is written, so a rejected paste changes nothing.
        /// </summary>
        private void PasteClipboardGrid()
        {
            if (_isBusy || _editableData is null || DataGrid.CurrentItem is not DataRowView currentRowView || DataGrid.CurrentColumn is null)
            {
                return;
            }

            string clipboardText;
            try
            {
                // Clipboard access is wrapped because reading the clipboard can throw when it is
                // unavailable; the failure is shown in the status line instead.
                if (!Clipboard.ContainsText())
                {
                    return;
                }

                clipboardText = Clipboard.GetText(TextDataFormat.UnicodeText);
            }
            catch (Exception ex)
            {
                StatusText.Text = "The clipboard could not be read. " + ex.Message;
                return;
            }

            var matrix = ParseClipboardMatrix(clipboardText);
            if (matrix.Count == 0)
            {
                return;
            }

            // Rows are taken from DataGrid.Items, which follows the view's filter and sort. The
            // block therefore lands on adjacent visible rows, not adjacent table rows.
            var visibleRows = DataGrid.Items.Cast<object>()
                .OfType<DataRowView>()
                .ToList();

            // Ordered by DisplayIndex, so the block follows the columns as the user sees them
            // after any reordering.
            var visibleColumns = DataGrid.Columns
                .Where(column => column.Visibility == Visibility.Visible)
                .OrderBy(column => column.DisplayIndex)
                .ToList();

            var startRow = visibleRows.IndexOf(currentRowView);
            var startColumn = visibleColumns.IndexOf(DataGrid.CurrentColumn);
            if (startRow < 0 || startColumn < 0)
            {
                return;
            }

            // The widest clipboard line sets the width check. Example: starting at visible row 2,
            // column 1, with 3 lines of up to 2 values needs rows 2 to 4 and columns 1 to 2, so at
            // least 5 visible rows and 3 visible columns.
            var maximumColumnCount = matrix.Max(row => row.Length);
            if (startRow + matrix.Count > visibleRows.Count || startColumn + maximumColumnCount > visibleColumns.Count)
            {
                MessageBox.Show(
                    this,
                    "The copied block does not fit in the existing visible rows and columns. D7.2 edits existing Access rows only; it does not add rows or columns.",
                    "Paste Access Data",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var targets = new List<PasteTarget>();
            for (var rowOffset = 0; rowOffset < matrix.Count; rowOffset++)
            {
                var rowView = visibleRows[startRow + rowOffset];
                var values = matrix[rowOffset];
                for (var columnOffset = 0; columnOffset < values.Length; columnOffset++)
                {
                    var column = visibleColumns[startColumn + columnOffset];
                    // Columns that do not map to a DataTable column are skipped.
                    var dataColumnIndex = GetColumnIndex(column);
                    if (dataColumnIndex < 0)
                    {
                        continue;
                    }

                    var field = _editableData.Fields.FirstOrDefault(item => item.Ordinal == dataColumnIndex);
                    // A null result (no matching field) also counts as read-only, so unknown
                    // columns stop the paste too.
                    if (field?.IsReadOnly != false)
                    {
                        MessageBox.Show(
                            this,
                            "The paste block includes read-only field '" + (field?.DisplayName ?? (column.Header?.ToString() ?? "Field")) + "'. Primary-key, AutoNumber, binary, query and protected fields cannot be changed.",
                            "Paste Access Data",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    targets.Add(new PasteTarget(rowView.Row, dataColumnIndex, values[columnOffset]));
                }
            }

            // Writes happen only after every target has passed the checks above.
            foreach (var target in targets)
            {
                target.Row[target.ColumnIndex] = target.Value;
            }

            UpdateDirtyState($"Pasted {targets.Count:N0} cell(s). Review the changes, then choose Save Changes.");
            // Reapplied because the pasted values can change which rows match the search or the
            // changed-only filter.
            ApplyViewFilter();
        }

        /// <summary>
        /// Normalizes CRLF and lone CR to LF, then splits the text into lines and tab-separated
        /// cells. Trailing empty lines are dropped, but at least one line is kept. Example:
        /// "a\tb\r\nc\r\n" gives the lines "a\tb", "c" and "", then the rows [a, b] and [c]; rows
        /// may have different lengths.
        /// </summary>
        private static List<string[]> ParseClipboardMatrix(string clipboardText)
        {
            var normalized = clipboardText.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            var lines = normalized.Split('\n');

            var lastUsableLine = lines.Length;
            while (lastUsableLine > 1 && lines[lastUsableLine - 1].Length == 0)
            {
                lastUsableLine--;
            }

            var matrix = new List<string[]>();
            for (var lineIndex = 0; lineIndex < lastUsableLine; lineIndex++)
            {
                matrix.Add(lines[lineIndex].Split('\t'));
            }

            return matrix;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveChanges();
        }

        /// <summary>
        /// Returns true when there was nothing to save or the save succeeded, and false on a build
        /// or save error. The close handler uses this result to decide whether to allow closing.
        /// </summary>
        private bool SaveChanges()
        {
            if (_editableData is null)
            {
                return false;
            }

            // Pushes any open cell edit into its DataRow, so it is included in the edit list.
            CommitGridEdits();

            IReadOnlyList<AccessRowEdit> edits;
            try
            {
                edits = BuildPendingEdits();
            }
            catch (Exception ex)
            {
                // BuildPendingEdits throws when a read-only field was changed or a row cannot be
                // matched to its snapshot. Nothing is saved, and the edits stay in the grid.
                MessageBox.Show(this, ex.Message, "Access Data Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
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
                // Sends all row edits in one call, together with the SourceLastWriteUtc value
                // recorded when the data was loaded.
                var result = _dataSourceService.SaveEdits(
                    _sourcePath,
                    _dataSource.DataSetName,
                    edits,
                    _editableData.SourceLastWriteUtc,
                    _document.RegionalFormatting);

                HasSavedChanges = true;
                // Reloading replaces the table, so row states start unmodified and the view shows
                // the stored values.
                LoadData(showErrorAndClose: false);
                // Set after LoadData, because LoadData writes its own status message.
                StatusText.Text = $"Saved {result.UpdatedCellCount:N0} changed cell(s) to the Access source.";
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "TalviRen could not save the Access changes. The database transaction was rolled back.\n\n" + ex.Message,
                    "Save Access Data",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // The DataTable is left untouched on failure, so its rows stay Modified and can be
                // saved again.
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
            // HasPendingChanges commits any open edit first, so a cell that is still being typed
            // also counts.
            if (HasPendingChanges())
            {
                var result = MessageBox.Show(
                    this,
                    "Discard the unsaved cell changes and reload the Access table?",
                    "Reload Access Data",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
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

        private void AccessDataEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // No prompt is shown while busy or when no row is modified, so a close triggered by a
            // failed first load happens without asking.
            if (_isBusy || !HasPendingChanges())
            {
                return;
            }

            var result = MessageBox.Show(
                this,
                "Save the Access data changes before closing?",
                "Access Data Editor",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // Yes saves first and keeps the window open if the save fails; No closes and discards
            // the edits.
            if (result == MessageBoxResult.Yes && !SaveChanges())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Turns every Modified DataRow into an AccessRowEdit that holds only the cells whose text
        /// differs from the row's original version. Original and key values come from the load-time
        /// snapshot at the same row position, not from the DataRow. Returns an empty list for a
        /// non-editable source, and throws if a changed cell belongs to a read-only field.
        /// </summary>
        private IReadOnlyList<AccessRowEdit> BuildPendingEdits()
        {
            if (_editableData is null || !_editableData.IsEditable)
            {
                return Array.Empty<AccessRowEdit>();
            }

            var edits = new List<AccessRowEdit>();
            var table = _editableData.Table;

            foreach (DataRow row in table.Rows)
            {
                if (row.RowState != DataRowState.Modified)
                {
                    continue;
                }

                // The row position is the link to _editableData.Rows. It stays valid because the
                // grid cannot add or delete rows.
                var rowIndex = table.Rows.IndexOf(row);
                if (rowIndex < 0 || rowIndex >= _editableData.Rows.Count)
                {
                    throw new InvalidOperationException("The Access Data Editor could not resolve the edited record.");
                }

                var snapshot = _editableData.Rows[rowIndex];
                var cells = new List<AccessCellEdit>();

                for (var columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                {
                    // Both versions are compared as current-culture text, so null and DBNull both
                    // count as empty, and an edit that restores the same text is not reported.
                    // Example: original 12.50, typed again as 12.50, gives no cell edit.
                    var originalText = ConvertCellText(row[columnIndex, DataRowVersion.Original]);
                    var currentText = ConvertCellText(row[columnIndex]);

                    if (string.Equals(originalText, currentText, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // First throws if no field has this ordinal, and the caller's catch reports
                    // the error.
                    var field = _editableData.Fields.First(item => item.Ordinal == columnIndex);
                    if (field.IsReadOnly)
                    {
                        throw new InvalidOperationException("Field '" + field.DisplayName + "' is read-only and cannot be changed.");
                    }

                    // A missing snapshot entry leaves originalValueText null.
                    snapshot.OriginalValues.TryGetValue(field.Name, out var originalValueText);
                    cells.Add(new AccessCellEdit(
                        field.Name,
                        currentText,
                        originalValueText,
                        field.FieldType,
                        field.StorageType,
                        field.IsNullable));
                }

                // A row that is Modified but whose text matches on every column adds nothing.
                if (cells.Count == 0)
                {
                    continue;
                }

                // Key values are collected in column order for every primary-key field. A field
                // with no snapshot value carries null.
                var keyValues = _editableData.Fields
                    .Where(field => field.IsPrimaryKey)
                    .OrderBy(field => field.Ordinal)
                    .Select(field =>
                    {
                        snapshot.KeyValues.TryGetValue(field.Name, out var keyValue);
                        return new AccessKeyValue(field.Name, keyValue, field.FieldType, field.StorageType);
                    })
                    .ToList();

                edits.Add(new AccessRowEdit
                {
                    RowIndex = rowIndex,
                    KeyValues = keyValues,
                    Cells = cells
                });
            }

            return edits;
        }

        /// <summary>
        /// Returns the 1-based position in the full table, or -1 when the row no longer belongs to
        /// it.
        /// </summary>
        private int GetSourceRecordNumber(DataRow row)
        {
            if (_editableData is null)
            {
                return -1;
            }

            var index = _editableData.Table.Rows.IndexOf(row);
            return index >= 0 ? index + 1 : -1;
        }

        /// <summary>
        /// Maps a grid column back to a DataTable ordinal through the SortMemberPath set during
        /// column generation. Returns -1 when nothing is loaded or the name is not in the table.
        /// Field lookups compare the result with each field's Ordinal.
        /// </summary>
        private int GetColumnIndex(DataGridColumn column)
        {
            if (_editableData is null)
            {
                return -1;
            }

            var propertyName = column.SortMemberPath;
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return -1;
            }

            if (!_editableData.Table.Columns.Contains(propertyName))
            {
                return -1;
            }

            return _editableData.Table.Columns[propertyName]!.Ordinal;
        }

        /// <summary>
        /// Counts rows in the Modified state directly, so a row whose text was edited back to its
        /// original still counts here.
        /// </summary>
        private bool HasPendingChanges()
        {
            CommitGridEdits();
            return _editableData?.Table.GetChanges(DataRowState.Modified) is not null;
        }

        /// <summary>
        /// The cell commit writes the edited value into the row view, and the row commit ends the
        /// row edit so the DataRow's state becomes Modified. Both are needed before row states are
        /// read.
        /// </summary>
        private void CommitGridEdits()
        {
            DataGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            DataGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }

        /// <summary>
        /// Recounts the changed cells and sets Save and the status line from that count; a given
        /// status message replaces the default count text. Build errors are swallowed here and
        /// count as zero, which disables Save.
        /// </summary>
        private void UpdateDirtyState(string? statusMessage = null)
        {
            var changedCellCount = 0;

            try
            {
                changedCellCount = BuildPendingEdits().Sum(edit => edit.Cells.Count);
            }
            catch
            {
                changedCellCount = 0;
            }

            SaveButton.IsEnabled = !_isBusy && (_editableData?.IsEditable ?? false) && changedCellCount > 0;

            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                StatusText.Text = statusMessage;
            }
            else
            {
                StatusText.Text = changedCellCount == 0
                    ? "No unsaved changes."
                    : $"{changedCellCount:N0} changed cell(s) not yet saved.";
            }

            UpdateViewSummary();
        }

        /// <summary>
        /// Toggles all interactive controls together. Save is enabled here from row states alone,
        /// and UpdateDirtyState later narrows it to rows whose text has changed.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            Cursor = isBusy ? Cursors.Wait : null;
            _isBusy = isBusy;
            DataGrid.IsEnabled = !isBusy;
            ReloadButton.IsEnabled = !isBusy;
            SaveButton.IsEnabled = !isBusy && (_editableData?.IsEditable ?? false) && _editableData.Table.GetChanges(DataRowState.Modified) is not null;
            SearchTextBox.IsEnabled = !isBusy;
            SearchFieldComboBox.IsEnabled = !isBusy;
            ChangedOnlyCheckBox.IsEnabled = !isBusy;
            UpdateViewSummary();
        }

        /// <summary>
        /// The same current culture is used for the original and the current value, and only
        /// equality of the two strings matters.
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
        /// Escapes backslash first, then ], for use inside [ ] in a DataColumn expression. Example:
        /// Price] becomes Price\].
        /// </summary>
        private static string EscapeColumnName(string value)
        {
            return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("]", "\\]", StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes the search text literal inside a LIKE pattern. Quotes are doubled for the string
        /// literal, and the wildcard characters * and % and the brackets are each wrapped in
        /// brackets. Example: O'Neil [50%] becomes O''Neil [[]50[%][]].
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
        /// FieldName is null for the All fields entry.
        /// </summary>
        private sealed record SearchFieldOption(string DisplayName, string? FieldName);
        /// <summary>
        /// Holds one checked paste cell until every cell in the block has passed validation.
        /// </summary>
        private sealed record PasteTarget(DataRow Row, int ColumnIndex, string Value);
    }
}
