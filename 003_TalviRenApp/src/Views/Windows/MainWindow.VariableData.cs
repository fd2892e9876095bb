/*
 * Manages a label document's connected variable data from the main window: loading it into a
 * per-document session, editing, refreshing, disconnecting and reformatting it, and stepping
 * through its records. Loaded sessions and last load errors live in two dictionaries keyed by
 * document; LoadVariableDataSession fills one and clears the other, and RemoveVariableDataSession
 * clears both. Almost every change ends by pushing the current record and any counter value to the
 * design surface and properties panel through ApplyVariableDataContextToDesigner. It then rebuilds
 * menu headers and navigator buttons through UpdateVariableDataMenuState. The record navigator is
 * built once in code and stays collapsed until the current document has a session with records.
 */
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.App.ViewModels;
using TalviRen.App.Views.Controls;
using TalviRen.Core.Documents;
using TalviRen.Core.Data;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SystemPrintException = System.Printing.PrintQueueException;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfFlowDirection = System.Windows.FlowDirection;
using WpfGroupBox = System.Windows.Controls.GroupBox;
using WpfImage = System.Windows.Controls.Image;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListView = System.Windows.Controls.ListView;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfNavigationEventArgs = System.Windows.Navigation.NavigationEventArgs;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfUIElement = System.Windows.UIElement;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks Vietnamese or English text from the current UI language, then a full-mapping or
    /// partial-mapping sentence; every count uses the N0 format, so 1234 is shown with a group
    /// separator for the current culture.
    /// </summary>
    private static string BuildFieldMappingStatus(int changedObjects, int unmappedFields, int recordCount)
    {
        if (UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese)
        {
            // Only an unmapped count of exactly zero selects the shorter sentence; any other value
            // selects the sentence that reports the remaining fields.
            return unmappedFields == 0
                ? $"Đã ánh xạ trường cho {changedObjects:N0} object · {recordCount:N0} bản ghi."
                : $"Đã ánh xạ {changedObjects:N0} object · còn {unmappedFields:N0} trường chưa ánh xạ · {recordCount:N0} bản ghi.";
        }

        return unmappedFields == 0
            ? $"Field mapping applied to {changedObjects:N0} object(s) · {recordCount:N0} record(s)."
            : $"Mapped {changedObjects:N0} object(s) · {unmappedFields:N0} field(s) remain unmapped · {recordCount:N0} record(s).";
    }

    /// <summary>
    /// Dispatches to the editor handler that matches the source kind, passing this window as sender
    /// and fresh event args; those handlers read the view model's current document themselves
    /// rather than the document given here.
    /// </summary>
    private void EditCurrentDataSourceFromManager(LabelDocument document)
    {
        DataSourceDefinition? source = document.VariableData?.DataSource;

        // A document with no variable data or no source does nothing.
        if (source is null)
        {
            return;
        }

        // SQL Server query sources and any unlisted kind have no case here, so no editor opens for
        // them.
        switch (source.Kind)
        {
            case DataSourceKind.Excel:
                EditExcelDataMenuItem_Click(this, new RoutedEventArgs());
                break;

            case DataSourceKind.Csv:
            case DataSourceKind.Text:
                EditDelimitedTextDataMenuItem_Click(this, new RoutedEventArgs());
                break;

            case DataSourceKind.Access:
                EditAccessDataMenuItem_Click(this, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Reloads the current document's source through LoadVariableDataSession, which replaces the
    /// stored session, re-applies the designer context and shows any load error itself.
    /// </summary>
    private void RefreshDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        LabelDocument? document = _viewModel.CurrentDocument;

        if (document?.VariableData?.DataSource is null)
        {
            return;
        }

        VariableDataSession? session = LoadVariableDataSession(document, showErrorMessage: true);

        // A failed load has already shown its message box and recorded the error, so nothing is
        // left to do here.
        if (session is null)
        {
            return;
        }

        // SchemaChanged on the new session adds a notice to the status text; the record count is
        // formatted with N0.
        _viewModel.SetStatus(session.SchemaChanged
            ? $"Data refreshed: {session.RecordCount:N0} record(s). The source schema has changed."
            : $"Data refreshed: {session.RecordCount:N0} record(s).");

        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Opens the Excel editor modally. When the editor reports saved changes, it reloads the
    /// session and returns to the record the user was on, clamped to the new record count.
    /// </summary>
    private void EditExcelDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Runs before the document and its source are read, so the checks below see the state
        // after this call.
        CommitPendingUiEdits();

        LabelDocument? document = _viewModel.CurrentDocument;
        DataSourceDefinition? source = document?.VariableData?.DataSource;

        // Only an Excel source opens this editor; no document or another kind returns silently.
        if (document is null || source?.Kind != DataSourceKind.Excel)
        {
            return;
        }

        // Remembers the current position before the editor runs; with no session loaded yet the
        // position defaults to index 0.
        int previousRecordIndex = _variableDataSessions.TryGetValue(document, out VariableDataSession? existingSession)
            ? existingSession.CurrentRecordIndex
            : 0;

        try
        {
            ExcelDataEditorWindow editor = new(document, _excelDataSourceService)
            {
                Owner = this
            };

            editor.ShowDialog();

            // Closing without saving leaves the existing session untouched; only the menu state is
            // refreshed.
            if (!editor.HasSavedChanges)
            {
                UpdateVariableDataMenuState();
                return;
            }

            // Reloading after the editor closes makes the session reflect the saved data; on
            // failure the error dialog is shown and the old session has already been removed.
            VariableDataSession? refreshedSession = LoadVariableDataSession(document, showErrorMessage: true);

            // An empty or failed reload skips repositioning and the status message.
            if (refreshedSession is not null && refreshedSession.HasRecords)
            {
                // Clamps the old index to the last valid one: index 7 with 5 records after saving
                // moves to index 4, while index 2 stays 2.
                refreshedSession.MoveTo(Math.Min(previousRecordIndex, refreshedSession.RecordCount - 1));
                // The session now points at a different record than the one
                // LoadVariableDataSession applied, so the designer context is built again before
                // objects redraw.
                ApplyVariableDataContextToDesigner(document);
                DesignSurface.RefreshObjects();
                _viewModel.SetStatus($"Excel data saved and refreshed: {refreshedSession.RecordCount:N0} record(s).");
            }

            UpdateVariableDataMenuState();
        }
        catch (Exception exception)
        {
            // Any exception from constructing or showing the editor, or from the repositioning
            // after it, ends in this single error dialog.
            WpfMessageBox.Show(
                this,
                $"TalviRen could not open the Excel Data Editor.\n\n{exception.Message}",
                "Excel Data Editor",
                WpfMessageBoxButton.OK,
                WpfMessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same flow as the Excel handler, for CSV and plain text sources, which share one
    /// delimited-text editor and service.
    /// </summary>
    private void EditDelimitedTextDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        LabelDocument? document = _viewModel.CurrentDocument;
        DataSourceDefinition? source = document?.VariableData?.DataSource;

        // Both Csv and Text kinds are accepted; no document or any other kind returns.
        if (document is null || (source?.Kind != DataSourceKind.Csv && source?.Kind != DataSourceKind.Text))
        {
            return;
        }

        // Position taken from the existing session, or 0 when none is loaded.
        int previousRecordIndex = _variableDataSessions.TryGetValue(document, out VariableDataSession? existingSession)
            ? existingSession.CurrentRecordIndex
            : 0;

        try
        {
            DelimitedTextDataEditorWindow editor = new(document, _delimitedTextDataSourceService)
            {
                Owner = this
            };

            editor.ShowDialog();

            if (!editor.HasSavedChanges)
            {
                UpdateVariableDataMenuState();
                return;
            }

            VariableDataSession? refreshedSession = LoadVariableDataSession(document, showErrorMessage: true);

            if (refreshedSession is not null && refreshedSession.HasRecords)
            {
                // Clamped as in the Excel flow, so a shorter file after editing cannot leave the
                // index past the last record.
                refreshedSession.MoveTo(Math.Min(previousRecordIndex, refreshedSession.RecordCount - 1));
                ApplyVariableDataContextToDesigner(document);
                DesignSurface.RefreshObjects();
                _viewModel.SetStatus($"CSV/text data saved and refreshed: {refreshedSession.RecordCount:N0} record(s).");
            }

            UpdateVariableDataMenuState();
        }
        catch (Exception exception)
        {
            WpfMessageBox.Show(
                this,
                $"TalviRen could not open the CSV/Text Data Editor.\n\n{exception.Message}",
                "CSV / Text Data Editor",
                WpfMessageBoxButton.OK,
                WpfMessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same flow again for Access database sources, using the Access editor service.
    /// </summary>
    private void EditAccessDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        LabelDocument? document = _viewModel.CurrentDocument;
        DataSourceDefinition? source = document?.VariableData?.DataSource;

        if (document is null || source?.Kind != DataSourceKind.Access)
        {
            return;
        }

        int previousRecordIndex = _variableDataSessions.TryGetValue(document, out VariableDataSession? existingSession)
            ? existingSession.CurrentRecordIndex
            : 0;

        try
        {
            AccessDataEditorWindow editor = new(document, _accessDataEditorService)
            {
                Owner = this
            };

            editor.ShowDialog();

            if (!editor.HasSavedChanges)
            {
                UpdateVariableDataMenuState();
                return;
            }

            VariableDataSession? refreshedSession = LoadVariableDataSession(document, showErrorMessage: true);

            if (refreshedSession is not null && refreshedSession.HasRecords)
            {
                // Clamping to RecordCount - 1 keeps the index valid when rows were deleted in the
                // editor.
                refreshedSession.MoveTo(Math.Min(previousRecordIndex, refreshedSession.RecordCount - 1));
                ApplyVariableDataContextToDesigner(document);
                DesignSurface.RefreshObjects();
                _viewModel.SetStatus($"Access data saved and refreshed: {refreshedSession.RecordCount:N0} record(s).");
            }

            UpdateVariableDataMenuState();
        }
        catch (Exception exception)
        {
            WpfMessageBox.Show(
                this,
                $"TalviRen could not open the Access Data Editor.\n\n{exception.Message}",
                "Access Data Editor",
                WpfMessageBoxButton.OK,
                WpfMessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the regional formatting dialog seeded with the document's settings and the stored
    /// application defaults. It then applies the result to the document, optionally saves it as the
    /// new default, and reformats loaded records.
    /// </summary>
    private void RegionalFormattingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        LabelDocument? document = _viewModel.CurrentDocument;

        if (document is null)
        {
            return;
        }

        // Defaults are read from the store each time the dialog opens, so a default saved earlier
        // is offered here.
        RegionalFormatSettings applicationDefaults = _regionalFormatSettingsStore.Load();
        RegionalFormattingWindow dialog = new(document.RegionalFormatting, applicationDefaults)
        {
            Owner = this
        };

        // Cancel, or an accepted dialog without result settings, leaves the document unmodified.
        if (dialog.ShowDialog() != true || dialog.ResultSettings is null)
        {
            return;
        }

        // The document keeps a clone of the result, and that stored instance is what gets saved as
        // the default below.
        document.RegionalFormatting = dialog.ResultSettings.Clone();
        document.IsModified = true;

        if (dialog.SetAsApplicationDefault)
        {
            // A failed default save only warns; the document change above is kept and the rest of
            // the method still runs.
            try
            {
                _regionalFormatSettingsStore.Save(document.RegionalFormatting);
            }
            catch (Exception exception)
            {
                WpfMessageBox.Show(
                    this,
                    $"The label regional settings were applied, but TalviRen could not save them as the application default.\n\n{exception.Message}",
                    "Regional Formatting",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Warning);
            }
        }

        // Order matters: session records are reformatted first, then the designer context is
        // rebuilt from them, and only then are the objects redrawn.
        ApplyRegionalFormattingToSession(document);
        ApplyVariableDataContextToDesigner(document);
        DesignSurface.RefreshObjects();
        _viewModel.RefreshCurrentDocument(document.Name + " regional formatting updated.");
        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Reapplies the document's regional settings to every record of its loaded session; a document
    /// without a session is skipped.
    /// </summary>
    private void ApplyRegionalFormattingToSession(LabelDocument document)
    {
        if (!_variableDataSessions.TryGetValue(document, out VariableDataSession? session))
        {
            return;
        }

        foreach (VariableDataRecordContext context in session.Records)
        {
            context.ApplyRegionalFormatting(document.RegionalFormatting);
        }
    }

    /// <summary>
    /// Asks for confirmation, then clears the source definition and drops the loaded session; label
    /// objects are not touched here.
    /// </summary>
    private void DisconnectDataSourceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        LabelDocument? document = _viewModel.CurrentDocument;
        DataSourceDefinition? source = document?.VariableData?.DataSource;

        if (document is null || source is null)
        {
            return;
        }

        MessageBoxResult result = WpfMessageBox.Show(
            this,
            $"Disconnect '{source.DisplayName}' from this label document?\n\nObject field bindings will be preserved so the data source can be reconnected later.",
            "Disconnect Data Source",
            WpfMessageBoxButton.YesNo,
            WpfMessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // VariableData is non-null here because the source was found through it above.
        document.VariableData.DataSource = null;
        document.IsModified = true;
        // Removing the session also clears any stored load error and, for the current document,
        // resets the designer to an empty field list.
        RemoveVariableDataSession(document);

        _viewModel.RefreshCurrentDocument(document.Name + " data source disconnected.");
        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Loads a fresh session through the service and stores it under the document, replacing any
    /// previous one. On failure it drops the old session and records the error message instead, so
    /// a document never keeps both. Returns the new session or null.
    /// </summary>
    private VariableDataSession? LoadVariableDataSession(LabelDocument document, bool showErrorMessage)
    {
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            VariableDataSession session = _variableDataSessionService.Load(document);
            _variableDataSessions[document] = session;
            _variableDataLoadErrors.Remove(document);

            // Only the document shown in the view model updates the designer; loading another
            // document changes stored state alone.
            if (ReferenceEquals(_viewModel.CurrentDocument, document))
            {
                ApplyVariableDataContextToDesigner(document);
            }

            return session;
        }
        catch (Exception exception)
        {
            // The stale session is removed so the navigator and health status reflect the failure
            // rather than old data.
            _variableDataSessions.Remove(document);
            _variableDataLoadErrors[document] = exception.Message;

            if (ReferenceEquals(_viewModel.CurrentDocument, document))
            {
                ApplyVariableDataContextToDesigner(document);
            }

            // Silent loads, such as those from TryLoadVariableDataSession, keep the error only for
            // the status menu.
            if (showErrorMessage)
            {
                WpfMessageBox.Show(
                    this,
                    $"TalviRen could not load the connected data source.\n\n{exception.Message}",
                    "Load Data Source",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }

            return null;
        }
        finally
        {
            // finally runs on success and on failure, so menu state always follows the two
            // dictionaries.
            UpdateVariableDataMenuState();
        }
    }

    /// <summary>
    /// Loads quietly and only when a source is defined; errors are recorded but not shown.
    /// </summary>
    private void TryLoadVariableDataSession(LabelDocument document)
    {
        if (document.VariableData?.DataSource is null)
        {
            return;
        }

        LoadVariableDataSession(document, showErrorMessage: false);
    }

    /// <summary>
    /// Forgets both the session and the load error for the document, then refreshes the designer if
    /// the document is current, and the menus.
    /// </summary>
    private void RemoveVariableDataSession(LabelDocument document)
    {
        _variableDataSessions.Remove(document);
        _variableDataLoadErrors.Remove(document);

        if (ReferenceEquals(_viewModel.CurrentDocument, document))
        {
            ApplyVariableDataContextToDesigner(document);
        }

        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Exposes a document's loaded session to other code; on false the out value is null despite
    /// its non-nullable type, so callers must check the result first.
    /// </summary>
    internal bool TryGetVariableDataSession(
        LabelDocument document,
        out VariableDataSession session)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (_variableDataSessions.TryGetValue(document, out VariableDataSession? value))
        {
            session = value;
            return true;
        }

        session = null!;
        return false;
    }

    /// <summary>
    /// Refreshes the navigator first, then the data menu: enabled states, connect-or-change headers
    /// per source kind, and a status header built from record count, change suffixes and a health
    /// marker.
    /// </summary>
    private void UpdateVariableDataMenuState()
    {
        UpdateVariableDataNavigatorState();

        // Until every menu item field has been assigned, only the navigator part runs.
        if (_connectExcelDataMenuItem is null ||
            _connectDelimitedTextDataMenuItem is null ||
            _connectAccessDataMenuItem is null ||
            _connectSqlServerDataMenuItem is null ||
            _manageDataSourceMenuItem is null ||
            _refreshDataMenuItem is null ||
            _editExcelDataMenuItem is null ||
            _editDelimitedTextDataMenuItem is null ||
            _editAccessDataMenuItem is null ||
            _disconnectDataSourceMenuItem is null ||
            _dataSourceStatusMenuItem is null)
        {
            return;
        }

        LabelDocument? document = _viewModel.CurrentDocument;
        DataSourceDefinition? source = document?.VariableData?.DataSource;

        // Connect items need only an open document; each header switches to the change text when
        // the source already has that kind.
        _connectExcelDataMenuItem.IsEnabled = document is not null;
        _connectExcelDataMenuItem.Header = UiLanguageService.GetString(source?.Kind == DataSourceKind.Excel
            ? "Data_ChangeExcel"
            : "Data_ConnectExcel");

        _connectDelimitedTextDataMenuItem.IsEnabled = document is not null;
        _connectDelimitedTextDataMenuItem.Header = UiLanguageService.GetString(source?.Kind is DataSourceKind.Csv or DataSourceKind.Text
            ? "Data_ChangeDelimited"
            : "Data_ConnectDelimited");

        _connectAccessDataMenuItem.IsEnabled = document is not null;
        _connectAccessDataMenuItem.Header = UiLanguageService.GetString(source?.Kind == DataSourceKind.Access
            ? "Data_ChangeAccess"
            : "Data_ConnectAccess");

        _connectSqlServerDataMenuItem.IsEnabled = document is not null;
        _connectSqlServerDataMenuItem.Header = UiLanguageService.GetString(source?.Kind == DataSourceKind.SqlServer
            ? "Data_ChangeSql"
            : "Data_ConnectSql");
        // Manage, refresh and disconnect need a source, while each edit item needs its own kind,
        // so a SQL Server source enables no edit item.
        _manageDataSourceMenuItem.IsEnabled = source is not null;
        _refreshDataMenuItem.IsEnabled = source is not null;
        _editExcelDataMenuItem.IsEnabled = source?.Kind == DataSourceKind.Excel;
        _editDelimitedTextDataMenuItem.IsEnabled = source?.Kind is DataSourceKind.Csv or DataSourceKind.Text;
        _editAccessDataMenuItem.IsEnabled = source?.Kind == DataSourceKind.Access;
        _disconnectDataSourceMenuItem.IsEnabled = source is not null;

        if (document is null)
        {
            _dataSourceStatusMenuItem.Header = UiLanguageService.GetString("Data_NoLabel");
            return;
        }

        if (source is null)
        {
            _dataSourceStatusMenuItem.Header = UiLanguageService.GetString("Data_NoSource");
            return;
        }

        // The load error, if any, is passed to the health check whether or not a session exists.
        _variableDataLoadErrors.TryGetValue(document, out string? loadError);

        // With a session, the header is the records-loaded text followed by the source-changed and
        // schema-changed suffixes when those flags are set, then the health marker.
        if (_variableDataSessions.TryGetValue(document, out VariableDataSession? session))
        {
            string sourceChangedLabel = session.SourceHasChangedSinceLoad
                ? UiLanguageService.GetString("Data_SourceChangedSuffix")
                : string.Empty;

            string schemaChangedLabel = session.SchemaChanged
                ? UiLanguageService.GetString("Data_SchemaChangedSuffix")
                : string.Empty;
            // Health is evaluated from the document, the live session and the last load error.
            var health = DataSourceHealthService.Evaluate(document, session, loadError);
            var healthIndicator = GetDataSourceHealthIndicator(health);

            _dataSourceStatusMenuItem.Header =
                UiLanguageService.Format("Data_RecordsLoaded", session.RecordCount) + sourceChangedLabel + schemaChangedLabel + healthIndicator;

            return;
        }

        // A defined source without a session is shown as connected but not loaded, with health
        // evaluated without a session so a recorded load error can still surface.
        var disconnectedHealth = DataSourceHealthService.Evaluate(document, null, loadError);
        _dataSourceStatusMenuItem.Header = UiLanguageService.GetString("Data_ConnectedNotLoaded") + GetDataSourceHealthIndicator(disconnectedHealth);
    }

    /// <summary>
    /// Errors outrank warnings: 2 errors and 3 warnings yield " · ✖ 2", 0 errors and 3 warnings
    /// yield " · ⚠ 3", and a report with neither adds nothing.
    /// </summary>
    private static string GetDataSourceHealthIndicator(DataSourceHealthReport report)
    {
        if (report.ErrorCount > 0)
        {
            return $" · ✖ {report.ErrorCount}";
        }

        if (report.WarningCount > 0)
        {
            return $" · ⚠ {report.WarningCount}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Short label per kind; an unlisted value falls back to the enum member's name.
    /// </summary>
    private static string GetDataSourceKindDisplayName(DataSourceKind kind)
    {
        return kind switch
        {
            DataSourceKind.Excel => "Excel",
            DataSourceKind.Csv => "CSV",
            DataSourceKind.Text => "Text",
            DataSourceKind.Access => "Access",
            DataSourceKind.SqlServer => "SQL Server",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Entry point for other code that changed a document's variable data; it rebuilds the designer
    /// context for the given document.
    /// </summary>
    internal void HandleVariableDataDocumentChanged(LabelDocument document)
    {
        ApplyVariableDataContextToDesigner(document);
    }

    /// <summary>
    /// Builds the field list and record context shown in the designer. Fields come from the source
    /// definition unless a session is loaded, in which case the session's fields and current record
    /// win. A counter value is then merged in, and the result goes to the design surface,
    /// properties panel and navigator.
    /// </summary>
    private void ApplyVariableDataContextToDesigner(LabelDocument? document = null)
    {
        // With no argument the current document is used; passing a non-current document still
        // pushes its context into the shared designer.
        document ??= _viewModel.CurrentDocument;

        // Without a source the list is empty rather than null, so the properties panel always
        // receives a list.
        IReadOnlyList<DataFieldDefinition> fields = (IReadOnlyList<DataFieldDefinition>?)document?.VariableData?.DataSource?.Fields ?? Array.Empty<DataFieldDefinition>();
        VariableDataRecordContext? context = null;

        if (document is not null && _variableDataSessions.TryGetValue(document, out VariableDataSession? session))
        {
            fields = session.Fields;
            context = session.CurrentRecord;
        }

        if (document?.VariableData is not null)
        {
            CounterDefinition counter = document.VariableData.Counter;

            // Only the counter's value at step 0 is formatted; when formatting fails no counter
            // variable is added, and a document without a session keeps a null context.
            if (counter.TryFormatValueAt(0L, out string counterText))
            {
                // With no loaded record, an empty record with index 0 is created so the counter
                // still has a context to live in.
                context ??= new VariableDataRecordContext(
                    0,
                    new Dictionary<string, string>(),
                    null,
                    null);

                // Regional settings are applied before the counter variable is added.
                context.ApplyRegionalFormatting(document.RegionalFormatting);

                // A blank name falls back to "Counter"; otherwise surrounding spaces are trimmed,
                // so "  Serial " becomes "Serial".
                string counterName = string.IsNullOrWhiteSpace(counter.VariableName)
                    ? "Counter"
                    : counter.VariableName.Trim();

                // WithVariable's return value replaces the context, so the designer receives the
                // returned object.
                context = context.WithVariable(counterName, counterText);
            }
        }

        DesignSurface.SetVariableDataRecordContext(context);
        ObjectPropertiesPanel.SetVariableDataContext(fields, context);
        UpdateVariableDataNavigatorState();
    }

    /// <summary>
    /// Builds the record navigator once and hands it to the design surface; later calls return at
    /// once because the host field is already set.
    /// </summary>
    private void InitializeVariableDataNavigator()
    {
        if (_variableDataNavigatorHost is not null)
        {
            return;
        }

        // The host starts collapsed; UpdateVariableDataNavigatorState shows it only when the
        // current document has records.
        _variableDataNavigatorHost = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Visibility = System.Windows.Visibility.Collapsed,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        StackPanel panel = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        _firstRecordButton = CreateCompactNavigatorButton("|<", "Navigator_FirstRecord");
        _firstRecordButton.Click += (_, _) => MoveToFirstVariableDataRecord();
        panel.Children.Add(_firstRecordButton);

        _previousRecordButton = CreateCompactNavigatorButton("<", "Navigator_PreviousRecord");
        _previousRecordButton.Click += (_, _) => MoveToPreviousVariableDataRecord();
        panel.Children.Add(_previousRecordButton);

        // Narrow box for typing a record number; Enter or losing focus commits it, Escape restores
        // the displayed value.
        _recordNumberTextBox = new System.Windows.Controls.TextBox
        {
            Width = 38d,
            Height = 22d,
            Margin = new System.Windows.Thickness(3d, 0d, 2d, 0d),
            Padding = new System.Windows.Thickness(4d, 1d, 4d, 1d),
            TextAlignment = System.Windows.TextAlignment.Right,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };
        // Tooltips use resource references, so they follow the resource dictionary when it
        // changes.
        _recordNumberTextBox.SetResourceReference(
            FrameworkElement.ToolTipProperty,
            "Navigator_EnterRecordNumber");
        _recordNumberTextBox.KeyDown += RecordNumberTextBox_KeyDown;
        _recordNumberTextBox.LostKeyboardFocus += RecordNumberTextBox_LostKeyboardFocus;
        panel.Children.Add(_recordNumberTextBox);

        // Shows the total as "/ N" and starts at "/ 0" until the first state update.
        _recordCountText = new System.Windows.Controls.TextBlock
        {
            Text = "/ 0",
            MinWidth = 30d,
            Margin = new System.Windows.Thickness(0d, 0d, 4d, 0d),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = System.Windows.Media.Brushes.DimGray
        };
        panel.Children.Add(_recordCountText);

        _nextRecordButton = CreateCompactNavigatorButton(">", "Navigator_NextRecord");
        _nextRecordButton.Click += (_, _) => MoveToNextVariableDataRecord();
        panel.Children.Add(_nextRecordButton);

        _lastRecordButton = CreateCompactNavigatorButton(">|", "Navigator_LastRecord");
        _lastRecordButton.Click += (_, _) => MoveToLastVariableDataRecord();
        panel.Children.Add(_lastRecordButton);

        _variableDataNavigatorHost.Child = panel;
        DesignSurface.SetVariableDataNavigationContent(_variableDataNavigatorHost);
    }

    /// <summary>
    /// Makes a small fixed-height button whose tooltip comes from the given resource key; callers
    /// attach the Click handler.
    /// </summary>
    private static System.Windows.Controls.Button CreateCompactNavigatorButton(string content, string toolTipResourceKey)
    {
        System.Windows.Controls.Button button = new()
        {
            Content = content,
            MinWidth = 24d,
            Height = 22d,
            Margin = new System.Windows.Thickness(1d, 0d, 1d, 0d),
            Padding = new System.Windows.Thickness(3d, 0d, 3d, 0d),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };

        button.SetResourceReference(FrameworkElement.ToolTipProperty, toolTipResourceKey);
        return button;
    }

    /// <summary>
    /// Syncs the navigator with the current document's session: hidden without a session or without
    /// records, otherwise showing the current record number, the total and the button states.
    /// </summary>
    private void UpdateVariableDataNavigatorState()
    {
        // Before InitializeVariableDataNavigator has run these fields are null and nothing
        // happens.
        if (_variableDataNavigatorHost is null ||
            _firstRecordButton is null ||
            _previousRecordButton is null ||
            _recordNumberTextBox is null ||
            _recordCountText is null ||
            _nextRecordButton is null ||
            _lastRecordButton is null)
        {
            return;
        }

        LabelDocument? document = _viewModel.CurrentDocument;

        if (document is null ||
            !_variableDataSessions.TryGetValue(document, out VariableDataSession? session) ||
            !session.HasRecords)
        {
            _variableDataNavigatorHost.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        _variableDataNavigatorHost.Visibility = System.Windows.Visibility.Visible;

        // The box is overwritten on every update, which is also how Escape discards typed input.
        _recordNumberTextBox.Text = session.CurrentRecordNumber.ToString();
        _recordCountText.Text = $"/ {session.RecordCount:N0}";

        // First and previous share CanMovePrevious; next and last share CanMoveNext.
        _firstRecordButton.IsEnabled = session.CanMovePrevious;
        _previousRecordButton.IsEnabled = session.CanMovePrevious;
        _nextRecordButton.IsEnabled = session.CanMoveNext;
        _lastRecordButton.IsEnabled = session.CanMoveNext;

        // The tooltip joins the source file name and the data set name, for example "orders.xlsx ·
        // Sheet1".
        string fileName = Path.GetFileName(session.SourcePath);
        _variableDataNavigatorHost.ToolTip = $"{fileName} · {session.DataSetName}";
    }

    /// <summary>
    /// Looks up the session of the view model's current document; on false the out value is null.
    /// </summary>
    private bool TryGetCurrentVariableDataSession(out VariableDataSession session)
    {
        LabelDocument? document = _viewModel.CurrentDocument;

        if (document is not null &&
            _variableDataSessions.TryGetValue(document, out VariableDataSession? value))
        {
            session = value;
            return true;
        }

        session = null!;
        return false;
    }

    /// <summary>
    /// Each move helper finishes navigation only when the session's move call returns true;
    /// otherwise nothing else happens.
    /// </summary>
    private void MoveToFirstVariableDataRecord()
    {
        if (!TryGetCurrentVariableDataSession(out VariableDataSession session) || !session.MoveFirst())
        {
            return;
        }

        CompleteVariableDataNavigation(session);
    }

    private void MoveToPreviousVariableDataRecord()
    {
        if (!TryGetCurrentVariableDataSession(out VariableDataSession session) || !session.MovePrevious())
        {
            return;
        }

        CompleteVariableDataNavigation(session);
    }

    private void MoveToNextVariableDataRecord()
    {
        if (!TryGetCurrentVariableDataSession(out VariableDataSession session) || !session.MoveNext())
        {
            return;
        }

        CompleteVariableDataNavigation(session);
    }

    /// <summary>
    /// Last means index RecordCount - 1, so index 49 for 50 records.
    /// </summary>
    private void MoveToLastVariableDataRecord()
    {
        if (!TryGetCurrentVariableDataSession(out VariableDataSession session) ||
            !session.MoveTo(session.RecordCount - 1))
        {
            return;
        }

        CompleteVariableDataNavigation(session);
    }

    /// <summary>
    /// Enter commits the typed number and Escape restores the current record number; marking both
    /// handled stops further routing of the key.
    /// </summary>
    private void RecordNumberTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitVariableDataRecordNumber();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            UpdateVariableDataNavigatorState();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box commits as well, so clicking elsewhere has the same effect as Enter.
    /// </summary>
    private void RecordNumberTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        CommitVariableDataRecordNumber();
    }
}
