/*
 * Builds the localized text report shown after a label import, and adds a data menu whose items
 * open source-specific wizards and a manager dialog that link the current label document to
 * variable data. Every connect handler follows the same path: commit pending edits, run a modal
 * wizard, store its definition on the document, reload the data session, then call
 * CompletePendingDataSourceReconnect. Changing a source from the manager first stores a reconnect
 * context in _pendingDataSourceReconnect. The handoff then compares the field usage captured
 * before the change with the new schema, asks for a remap if names are missing, and restores the
 * snapshot if the user cancels or loading fails. The pending context is shared window state, and
 * it is cleared when each reconnect attempt ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Localization;
using TalviRen.App.ViewModels;
using Microsoft.Win32;
using TalviRen.App.Views.Controls;
using TalviRen.App.Services.Diagnostics;
using TalviRen.App.Services.Printing;
using TalviRen.BartenderImport.Models;
using TalviRen.BartenderImport.Parsing;
using TalviRen.Core.Documents;
using TalviRen.Core.Data;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Produces a plain-text report from the parse result, the data-binding resolution and the
    /// compatibility assessment. The UI language is read once per call, and every line is chosen
    /// from it. The data-source, font and warning sections are added only when they have content,
    /// and each starts with a blank line.
    /// </summary>
    private static string BuildBarTenderImportReport(
        BtwTextImportResult import,
        LabelDocument document,
        BarTenderDataBindingResolution? dataBinding,
        BarTenderCompatibilityAssessment compatibility)
    {
        var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        // Counters are counted among the text objects flagged IsSerializationCounter, so every
        // counter is also included in the Text count below.
        var counterCount = import.TextObjects.Count(x => x.IsSerializationCounter);

        var report = new StringBuilder();
        report.AppendLine(isVietnamese
            ? "S28.7 — Báo cáo tương thích BarTender"
            : "S28.7 — BarTender Compatibility Report");
        report.AppendLine();
        report.AppendLine(isVietnamese
            ? $"Tệp nguồn: {Path.GetFileName(import.Probe.SourcePath)}"
            : $"Source: {Path.GetFileName(import.Probe.SourcePath)}");
        // ValueOrDash shows a dash for a version or build that is blank.
        report.AppendLine($"BarTender: {ValueOrDash(import.Probe.ApplicationVersion)} / Build {ValueOrDash(import.Probe.Build)}");
        report.AppendLine($"Archive version: {ValueOrDash(import.Probe.ArchiveVersion)}");
        // FormatTemplateSize shows a dash unless both the width and the height are known.
        report.AppendLine($"Template: {FormatTemplateSize(import.Probe)}");

        if (!string.IsNullOrWhiteSpace(import.Probe.PrinterName))
        {
            report.AppendLine(isVietnamese
                ? $"Máy in gốc: {import.Probe.PrinterName}"
                : $"Original printer: {import.Probe.PrinterName}");
        }

        report.AppendLine();
        report.AppendLine(isVietnamese ? "Đối tượng đã chuyển đổi:" : "Converted objects:");
        // Each line shows the converted count next to the count the probe detected. A gap between
        // them means objects were found in the source but not converted.
        report.AppendLine(isVietnamese
            ? $"  Text: {import.TextObjects.Count} / phát hiện {import.Probe.TextObjectCount}"
            : $"  Text: {import.TextObjects.Count} / detected {import.Probe.TextObjectCount}");
        report.AppendLine(isVietnamese
            ? $"  Barcode: {import.BarcodeObjects.Count} / phát hiện {import.Probe.BarcodeObjectCount}"
            : $"  Barcode: {import.BarcodeObjects.Count} / detected {import.Probe.BarcodeObjectCount}");
        report.AppendLine(isVietnamese
            ? $"  Line/Rectangle/Ellipse: {import.ShapeObjects.Count}"
            : $"  Line/Rectangle/Ellipse: {import.ShapeObjects.Count}");
        report.AppendLine(isVietnamese
            ? $"  Picture: {import.PictureObjects.Count}"
            : $"  Picture: {import.PictureObjects.Count}");
        report.AppendLine(isVietnamese ? $"  Counter: {counterCount}" : $"  Counter: {counterCount}");

        // A full data-source section appears only when binding resolution produced a source.
        // Otherwise, if any barcode is field-bound, a single not-linked notice is written instead.
        // With no bound barcodes, nothing is written.
        if (dataBinding?.DataSource is not null)
        {
            report.AppendLine();
            report.AppendLine(isVietnamese ? "Nguồn dữ liệu:" : "Data source:");

            // The stored path appears only when the source file had one. The "Using" line always
            // shows the path that was actually loaded, which can differ when WasRelinked is set.
            if (!string.IsNullOrWhiteSpace(dataBinding.OriginalSourcePath))
                report.AppendLine(isVietnamese ? $"  Trong BTW: {dataBinding.OriginalSourcePath}" : $"  BTW path: {dataBinding.OriginalSourcePath}");

            report.AppendLine(isVietnamese ? $"  Đang dùng: {dataBinding.DataSource.SourcePath}" : $"  Using: {dataBinding.DataSource.SourcePath}");

            if (dataBinding.WasRelinked)
                report.AppendLine(isVietnamese ? "  Trạng thái: đã liên kết lại tệp dữ liệu" : "  Status: data file relinked");

            report.AppendLine(isVietnamese ? $"  Số bản ghi: {dataBinding.TotalDataRowCount}" : $"  Records: {dataBinding.TotalDataRowCount}");

            if (dataBinding.FieldMap.Count > 0)
            {
                report.AppendLine(isVietnamese ? "  Ánh xạ trường:" : "  Field mapping:");
                foreach (var mapping in dataBinding.FieldMap)
                {
                    // If the two names match ignoring case, only the name is printed. For example,
                    // "SKU" mapped to "sku" prints "SKU", while "Code" mapped to "ItemCode" prints
                    // "Code → ItemCode".
                    report.AppendLine(string.Equals(mapping.Key, mapping.Value, StringComparison.OrdinalIgnoreCase)
                        ? $"    {mapping.Key}"
                        : $"    {mapping.Key} → {mapping.Value}");
                }
            }

            // Fields that could not be resolved leave their barcodes showing preview data, and the
            // report says so right after listing them.
            if (dataBinding.UnresolvedFields.Count > 0)
            {
                report.AppendLine(isVietnamese
                    ? $"  Chưa ánh xạ: {string.Join(", ", dataBinding.UnresolvedFields)}"
                    : $"  Unmapped: {string.Join(", ", dataBinding.UnresolvedFields)}");
                report.AppendLine(isVietnamese
                    ? "  Các barcode tương ứng đang dùng giá trị xem trước."
                    : "  Affected barcodes are using their preview values.");
            }
        }
        else if (import.BarcodeObjects.Any(x => x.IsFieldBound))
        {
            report.AppendLine();
            report.AppendLine(isVietnamese
                ? "Dữ liệu ngoài: chưa liên kết — barcode đang dùng giá trị xem trước."
                : "External data: not linked — barcode is using its preview value.");
        }

        if (compatibility.FontSubstitutions.Count > 0)
        {
            report.AppendLine();
            report.AppendLine(isVietnamese ? "Font thay thế:" : "Font substitutions:");
            foreach (var substitution in compatibility.FontSubstitutions)
                report.AppendLine($"  {substitution.Key} → {substitution.Value}");
        }

        // Compatibility warnings come first, then import warnings, with duplicates removed
        // ignoring case. Distinct keeps the first occurrence, so a repeated warning is shown once,
        // in its compatibility wording.
        var warnings = compatibility.Warnings
            .Concat(import.Warnings)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (warnings.Length > 0)
        {
            report.AppendLine();
            report.AppendLine(isVietnamese ? "Cần chú ý:" : "Attention:");
            foreach (var warning in warnings)
                report.AppendLine($"• {warning}");
        }

        report.AppendLine();
        report.AppendLine(isVietnamese ? $"Tên tài liệu mới: {document.Name}" : $"New document: {document.Name}");
        // Append rather than AppendLine, so the returned report has no trailing newline.
        report.Append(isVietnamese
            ? "Tài liệu mới chưa có đường dẫn .slabel. Hãy dùng Lưu/Lưu thành sau khi kiểm tra bố cục."
            : "The imported document has no .slabel path yet. Use Save/Save As after checking the layout.");

        return report.ToString();
    }

    /// <summary>
    /// Returns the message unchanged when logPath is null, empty or whitespace. Otherwise it adds a
    /// blank line and then the localized label followed by the path.
    /// </summary>
    private static string AppendDiagnosticsPath(string message, string logPath)
    {
        if (string.IsNullOrWhiteSpace(logPath))
            return message;

        var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        return message + Environment.NewLine + Environment.NewLine +
            (isVietnamese ? "Nhật ký chẩn đoán: " : "Diagnostic log: ") + logPath;
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal mark is always '.', with at most two decimals and
    /// trailing zeros dropped. For example, 101.6 and 50.8 give "101.6 × 50.8 mm", and 100.0 and
    /// 50.0 give "100 × 50 mm".
    /// </summary>
    private static string FormatTemplateSize(TalviRen.BartenderImport.Models.BtwProbeResult result)
    {
        if (!result.TemplateWidthMm.HasValue || !result.TemplateHeightMm.HasValue)
            return "—";

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:0.##} × {1:0.##} mm",
            result.TemplateWidthMm.Value,
            result.TemplateHeightMm.Value);
    }

    private static string ValueOrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    /// <summary>
    /// Builds the Data menu in code and stores each item in a field so that later state updates can
    /// reach it. If no Menu is found among the window's logical descendants, the method returns
    /// before creating anything, and the navigator is not initialized either.
    /// </summary>
    private void InitializeVariableDataMenu()
    {
        var menu = FindLogicalDescendant<Menu>(this);

        if (menu is null)
            return;

        var dataMenu = new MenuItem();
        // SetResourceReference binds each header to a resource key instead of fixed text, so
        // headers follow any change to that resource, such as a language switch.
        dataMenu.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_Menu");

        _connectExcelDataMenuItem = new MenuItem();
        _connectExcelDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_ConnectExcel");
        _connectExcelDataMenuItem.Click += ConnectExcelDataMenuItem_Click;

        _connectDelimitedTextDataMenuItem = new MenuItem();
        _connectDelimitedTextDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_ConnectDelimited");
        _connectDelimitedTextDataMenuItem.Click += ConnectDelimitedTextDataMenuItem_Click;

        _connectAccessDataMenuItem = new MenuItem();
        _connectAccessDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_ConnectAccess");
        _connectAccessDataMenuItem.Click += ConnectAccessDataMenuItem_Click;

        _connectSqlServerDataMenuItem = new MenuItem();
        _connectSqlServerDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_ConnectSql");
        _connectSqlServerDataMenuItem.Click += ConnectSqlServerDataMenuItem_Click;

        _manageDataSourceMenuItem = new MenuItem();
        _manageDataSourceMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_ManageSource");
        _manageDataSourceMenuItem.Click += ManageDataSourceMenuItem_Click;

        _refreshDataMenuItem = new MenuItem();
        _refreshDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_Refresh");
        _refreshDataMenuItem.Click += RefreshDataMenuItem_Click;

        _editExcelDataMenuItem = new MenuItem();
        _editExcelDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_EditExcel");
        _editExcelDataMenuItem.Click += EditExcelDataMenuItem_Click;

        _editDelimitedTextDataMenuItem = new MenuItem();
        _editDelimitedTextDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_EditDelimited");
        _editDelimitedTextDataMenuItem.Click += EditDelimitedTextDataMenuItem_Click;

        _editAccessDataMenuItem = new MenuItem();
        _editAccessDataMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_EditAccess");
        _editAccessDataMenuItem.Click += EditAccessDataMenuItem_Click;

        _disconnectDataSourceMenuItem = new MenuItem();
        _disconnectDataSourceMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_Disconnect");
        _disconnectDataSourceMenuItem.Click += DisconnectDataSourceMenuItem_Click;

        // The status entry is disabled so it only displays text. It starts with the no-source
        // header.
        _dataSourceStatusMenuItem = new MenuItem { IsEnabled = false };
        _dataSourceStatusMenuItem.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Data_NoSource");

        dataMenu.Items.Add(_connectExcelDataMenuItem);
        dataMenu.Items.Add(_connectDelimitedTextDataMenuItem);
        dataMenu.Items.Add(_connectAccessDataMenuItem);
        dataMenu.Items.Add(_connectSqlServerDataMenuItem);
        dataMenu.Items.Add(new Separator());
        dataMenu.Items.Add(_manageDataSourceMenuItem);
        dataMenu.Items.Add(_refreshDataMenuItem);
        dataMenu.Items.Add(_editExcelDataMenuItem);
        dataMenu.Items.Add(_editDelimitedTextDataMenuItem);
        dataMenu.Items.Add(_editAccessDataMenuItem);
        dataMenu.Items.Add(new Separator());
        dataMenu.Items.Add(_disconnectDataSourceMenuItem);
        dataMenu.Items.Add(new Separator());
        dataMenu.Items.Add(_dataSourceStatusMenuItem);

        // The state is recomputed every time the submenu opens, so each item's availability
        // reflects the document that is current at that moment.
        dataMenu.SubmenuOpened += delegate
        {
            UpdateVariableDataMenuState();
        };

        // The Data menu goes directly before Help. If HelpMenuItem is not among the menu's items,
        // IndexOf returns -1 and the menu is appended at the end instead.
        var helpIndex = menu.Items.IndexOf(HelpMenuItem);

        if (helpIndex < 0)
            helpIndex = menu.Items.Count;

        menu.Items.Insert(helpIndex, dataMenu);
        // The navigator is set up once the menu is in place, and the state is computed once so the
        // items are correct before the menu is first opened.
        InitializeVariableDataNavigator();
        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Besides handling the menu click, this is called directly by
    /// ChangeCurrentDataSourceFromManager with a fresh RoutedEventArgs when a spreadsheet source is
    /// being replaced.
    /// </summary>
    private void ConnectExcelDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Pending edits are committed before the document is read, so the wizard and the later
        // binding snapshot see the latest values.
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;

        if (document is null)
        {
            MessageBox.Show(this, "Create or open a label document before connecting data.", "Connect Excel Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var wizard = new DataSourceWizardWindow(document, null)
        {
            Owner = this
        };

        var accepted = wizard.ShowDialog();

        // A cancelled wizard, or one with no definition, leaves the document untouched. During a
        // reconnect, the context is then cleared by the caller's finally block, and no restore is
        // needed because nothing changed.
        if (accepted != true || wizard.DataSourceDefinition is null)
            return;

        // VariableData is created on first connect. Any existing DataSource is replaced as a whole
        // by the wizard's definition.
        document.VariableData ??= new VariableDataDefinition();
        document.VariableData.DataSource = wizard.DataSourceDefinition;
        document.IsModified = true;

        // The session is loaded before the reconnect step, which looks in _variableDataSessions
        // first and loads again only when no session is found there.
        LoadVariableDataSession(document, showErrorMessage: true);
        _viewModel.RefreshCurrentDocument(
            $"{document.Name} connected to Excel data: {wizard.DataSourceDefinition.DisplayName} / {wizard.DataSourceDefinition.DataSetName}.");
        // This does nothing unless a reconnect for this same document is pending. It only has an
        // effect when this handler was reached through the manager's change-source action.
        CompletePendingDataSourceReconnect(document);
        UpdateVariableDataMenuState();
    }

    private void ConnectDelimitedTextDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;

        if (document is null)
        {
            MessageBox.Show(this, "Create or open a label document before connecting data.", "Connect CSV / Text Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This wizard also handles fixed-width text, which is why the status message below uses
        // the kind's display name instead of a fixed label.
        var wizard = new DelimitedTextDataSourceWizardWindow(document, _delimitedTextDataSourceService)
        {
            Owner = this
        };

        var accepted = wizard.ShowDialog();

        if (accepted != true || wizard.DataSourceDefinition is null)
            return;

        document.VariableData ??= new VariableDataDefinition();
        document.VariableData.DataSource = wizard.DataSourceDefinition;
        document.IsModified = true;

        LoadVariableDataSession(document, showErrorMessage: true);
        _viewModel.RefreshCurrentDocument(
            $"{document.Name} connected to {GetDataSourceKindDisplayName(wizard.DataSourceDefinition.Kind)} data: {wizard.DataSourceDefinition.DisplayName}.");
        CompletePendingDataSourceReconnect(document);
        UpdateVariableDataMenuState();
    }

    private void ConnectAccessDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;

        if (document is null)
        {
            MessageBox.Show(this, "Create or open a label document before connecting data.", "Connect Access Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var wizard = new AccessDataSourceWizardWindow(document, _accessDataSourceService)
        {
            Owner = this
        };

        var accepted = wizard.ShowDialog();

        if (accepted != true || wizard.DataSourceDefinition is null)
            return;

        document.VariableData ??= new VariableDataDefinition();
        document.VariableData.DataSource = wizard.DataSourceDefinition;
        document.IsModified = true;

        LoadVariableDataSession(document, showErrorMessage: true);
        _viewModel.RefreshCurrentDocument(
            $"{document.Name} connected to Access data: {wizard.DataSourceDefinition.DisplayName} / {wizard.DataSourceDefinition.DataSetName}.");
        CompletePendingDataSourceReconnect(document);
        UpdateVariableDataMenuState();
    }

    private void ConnectSqlServerDataMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;

        if (document is null)
        {
            MessageBox.Show(this, "Create or open a label document before connecting data.", "Connect SQL Server Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Unlike the other wizards, this one also receives the connection profile store.
        var wizard = new SqlServerDataSourceWizardWindow(document, _sqlServerDataSourceService, _sqlServerConnectionProfileStore)
        {
            Owner = this
        };

        var accepted = wizard.ShowDialog();

        if (accepted != true || wizard.DataSourceDefinition is null)
            return;

        document.VariableData ??= new VariableDataDefinition();
        document.VariableData.DataSource = wizard.DataSourceDefinition;
        document.IsModified = true;

        LoadVariableDataSession(document, showErrorMessage: true);
        _viewModel.RefreshCurrentDocument(
            $"{document.Name} connected to SQL Server data: {wizard.DataSourceDefinition.DisplayName} / {wizard.DataSourceDefinition.DataSetName}.");
        CompletePendingDataSourceReconnect(document);
        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Reopens the manager after each accepted action, so the user returns to it after refreshing,
    /// changing, editing or mapping. Closing it without accepting ends the loop, and an
    /// unrecognized action returns at once.
    /// </summary>
    private void ManageDataSourceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;

        if (document?.VariableData?.DataSource is null)
            return;

        // The condition is checked again on every pass, because an action can leave the document
        // without a source or make another document current.
        while (ReferenceEquals(_viewModel.CurrentDocument, document) &&
               document.VariableData?.DataSource is not null)
        {
            // A cached session is used when one exists. Otherwise the session is loaded without
            // the loading message. It can still be null, and the manager then receives null
            // together with any recorded load error.
            _variableDataSessions.TryGetValue(document, out var session);

            if (session is null)
                session = LoadVariableDataSession(document, showErrorMessage: false);

            _variableDataLoadErrors.TryGetValue(document, out var loadError);

            var manager = new DataSourceManagerWindow(document, session, loadError)
            {
                Owner = this
            };

            var accepted = manager.ShowDialog();

            if (accepted != true)
                break;

            switch (manager.RequestedAction)
            {
                case DataSourceManagerAction.Refresh:
                    RefreshDataSourceFromManager(document);
                    break;

                case DataSourceManagerAction.ChangeSource:
                    ChangeCurrentDataSourceFromManager(document);
                    break;

                case DataSourceManagerAction.EditData:
                    EditCurrentDataSourceFromManager(document);
                    break;

                case DataSourceManagerAction.MapFields:
                    MapCurrentDataSourceFieldsFromManager(document);
                    break;

                default:
                    return;
            }
        }
    }

    /// <summary>
    /// Reloads the current source. A null session stops the method without touching the designer or
    /// the status bar.
    /// </summary>
    private void RefreshDataSourceFromManager(LabelDocument document)
    {
        var session = LoadVariableDataSession(document, showErrorMessage: true);

        if (session is null)
            return;

        ApplyVariableDataContextToDesigner(document);
        DesignSurface.RefreshObjects();
        // N0 formats the count with group separators in the current culture, for example 12345
        // shows as "12,345" in English.
        _viewModel.SetStatus(session.SchemaChanged
            ? $"Data refreshed: {session.RecordCount:N0} record(s). The source schema has changed."
            : $"Data refreshed: {session.RecordCount:N0} record(s).");
    }

    /// <summary>
    /// Saves a snapshot of the current source and bindings in the shared pending context, then
    /// reuses the matching connect handler. That handler's final step either keeps the new source,
    /// remaps fields, or restores the snapshot.
    /// </summary>
    private void ChangeCurrentDataSourceFromManager(LabelDocument document)
    {
        var currentDataSource = document.VariableData?.DataSource;

        if (currentDataSource is null)
            return;

        _pendingDataSourceReconnect = CreateReconnectContext(document, currentDataSource);

        try
        {
            var routedArgs = new RoutedEventArgs();

            // Fixed-width text shares the delimited-text wizard. A kind that is not listed runs no
            // wizard, and the context is simply cleared.
            switch (currentDataSource.Kind)
            {
                case DataSourceKind.Excel:
                    ConnectExcelDataMenuItem_Click(this, routedArgs);
                    break;

                case DataSourceKind.Csv:
                case DataSourceKind.Text:
                    ConnectDelimitedTextDataMenuItem_Click(this, routedArgs);
                    break;

                case DataSourceKind.Access:
                    ConnectAccessDataMenuItem_Click(this, routedArgs);
                    break;

                case DataSourceKind.SqlServer:
                    ConnectSqlServerDataMenuItem_Click(this, routedArgs);
                    break;
            }
        }
        finally
        {
            // The context is cleared here only if it still belongs to this document. This covers
            // the path where the wizard was cancelled and CompletePendingDataSourceReconnect never
            // ran.
            if (ReferenceEquals(_pendingDataSourceReconnect?.Document, document))
                _pendingDataSourceReconnect = null;
        }
    }

    /// <summary>
    /// Reloads the source so its current schema is known, then lets the user rebind objects whose
    /// fields no longer match.
    /// </summary>
    private void MapCurrentDataSourceFieldsFromManager(LabelDocument document)
    {
        var definition = document.VariableData?.DataSource;

        if (definition is null)
            return;

        var originalSession = LoadVariableDataSession(document, showErrorMessage: true);

        if (originalSession is null)
            return;

        // Bindings are snapshotted before the dialog opens, so ApplyMappings rewrites exactly the
        // bindings that existed when mapping started.
        var snapshots = DataSourceFieldMappingService.CaptureBindings(document);
        var oldUsage = DataSourceFieldMappingService.BuildUsage(snapshots);

        // When no object uses any field, there is nothing to map: the schema is copied into the
        // definition and the designer is refreshed without a dialog.
        if (oldUsage.Count == 0)
        {
            definition.Fields = DataSourceFieldMappingService.CloneFields(originalSession.Fields);
            document.IsModified = true;
            var refreshedSession = LoadVariableDataSession(document, showErrorMessage: true);
            ApplyVariableDataContextToDesigner(document);
            DesignSurface.RefreshObjects();
            _viewModel.SetStatus(refreshedSession is null
                ? "Data-source schema updated."
                : $"Data-source schema updated: {refreshedSession.Fields.Count:N0} field(s). No object bindings required mapping.");
            return;
        }

        var mappingWindow = new DataSourceFieldMappingWindow(oldUsage, originalSession.Fields, originalSession)
        {
            Owner = this
        };

        // A cancelled mapping leaves both the definition and the bindings unchanged.
        if (mappingWindow.ShowDialog() != true)
            return;

        var updated = DataSourceFieldMappingService.ApplyMappings(snapshots, mappingWindow.Mappings);
        // The definition's field list is replaced with the schema that was loaded before mapping,
        // so the saved fields match what the user mapped against.
        definition.Fields = DataSourceFieldMappingService.CloneFields(originalSession.Fields);
        document.IsModified = true;

        var newSession = LoadVariableDataSession(document, showErrorMessage: true);
        ApplyVariableDataContextToDesigner(document);
        DesignSurface.RefreshObjects();

        // If the reload after mapping returns null, the record count falls back to the count from
        // the session loaded before mapping.
        _viewModel.RefreshCurrentDocument(BuildFieldMappingStatus(
            updated,
            mappingWindow.UnmappedFields.Count,
            newSession?.RecordCount ?? originalSession.RecordCount));
        UpdateVariableDataMenuState();
    }

    /// <summary>
    /// Captures everything needed to undo a source change: the document, a copy of the current
    /// source, the binding snapshots, the field usage derived from them, and the document's
    /// modified flag.
    /// </summary>
    private DataSourceReconnectContext CreateReconnectContext(LabelDocument document, DataSourceDefinition source)
    {
        var snapshots = DataSourceFieldMappingService.CaptureBindings(document);

        return new DataSourceReconnectContext(
            document,
            DataSourceFieldMappingService.CloneDataSource(source),
            snapshots,
            DataSourceFieldMappingService.BuildUsage(snapshots),
            document.IsModified);
    }

    /// <summary>
    /// Runs at the end of every connect handler. It acts only when a reconnect context exists for
    /// this document, and it decides whether to keep the new source, ask for a remap, or restore
    /// the old one.
    /// </summary>
    private void CompletePendingDataSourceReconnect(LabelDocument document)
    {
        var context = _pendingDataSourceReconnect;

        if (context is null || !ReferenceEquals(context.Document, document))
            return;

        try
        {
            // The session loaded by the connect handler is preferred. A new load happens only when
            // no session is cached for this document.
            if (!_variableDataSessions.TryGetValue(document, out var session))
                session = LoadVariableDataSession(document, showErrorMessage: true);

            // A null session means the new source could not be loaded, so the previous source and
            // bindings are put back.
            if (session is null)
            {
                RestorePreviousDataSourceAfterCancelledReconnect(context);
                return;
            }

            // If no object used any field of the old source, the new source is kept without a
            // mapping step.
            if (context.OldFieldUsage.Count == 0)
                return;

            // Field names are compared ignoring case. For example, a binding to "sku" is satisfied
            // by a new column "SKU", and no dialog is shown when every used name is present.
            var newFields = new HashSet<string>(session.Fields.Select(field => field.Name), StringComparer.OrdinalIgnoreCase);

            if (context.OldFieldUsage.Keys.All(newFields.Contains))
                return;

            var mappingWindow = new DataSourceFieldMappingWindow(context.OldFieldUsage, session.Fields, session)
            {
                Owner = this
            };

            // Cancelling the mapping rolls back the whole reconnect, not only the mapping.
            if (mappingWindow.ShowDialog() != true)
            {
                RestorePreviousDataSourceAfterCancelledReconnect(context);
                return;
            }

            // The mappings are applied to the snapshots taken before the wizard opened, so the
            // rewritten bindings are the ones that pointed at the old field names.
            var updated = DataSourceFieldMappingService.ApplyMappings(context.BindingSnapshots, mappingWindow.Mappings);
            document.IsModified = true;
            ApplyVariableDataContextToDesigner(document);
            DesignSurface.RefreshObjects();

            _viewModel.RefreshCurrentDocument(BuildFieldMappingStatus(
                updated,
                mappingWindow.UnmappedFields.Count,
                session.RecordCount));
        }
        finally
        {
            // The context is cleared on every path, including exceptions, so a later ordinary
            // connect is not treated as a reconnect.
            _pendingDataSourceReconnect = null;
        }
    }

    /// <summary>
    /// Puts back a copy of the saved source rather than the saved instance itself, so the context's
    /// copy is never shared with the document. It also restores the bindings and resets the
    /// modified flag to its value before the change, so a cancelled reconnect does not leave the
    /// document marked as modified.
    /// </summary>
    private void RestorePreviousDataSourceAfterCancelledReconnect(DataSourceReconnectContext context)
    {
        var document = context.Document;
        document.VariableData ??= new VariableDataDefinition();
        document.VariableData.DataSource = DataSourceFieldMappingService.CloneDataSource(context.PreviousSource);
        DataSourceFieldMappingService.RestoreBindings(context.BindingSnapshots);
        document.IsModified = context.WasModified;

        // Reloads the data for the restored source and reapplies it to the designer, so the canvas
        // shows the old source's values again.
        LoadVariableDataSession(document, showErrorMessage: true);
        ApplyVariableDataContextToDesigner(document);
        DesignSurface.RefreshObjects();

        _viewModel.RefreshCurrentDocument(UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese
            ? "Đã hủy kết nối lại; TalviRen đã khôi phục nguồn dữ liệu và binding trước đó."
            : "Reconnect cancelled; the previous data source and bindings were restored.");
    }
}
