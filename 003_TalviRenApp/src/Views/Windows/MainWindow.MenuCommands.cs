/*
 * Hosts the label designer's main window and connects the injected document, printing, printer,
 * recent-files, license and recovery services to the design surface and the view model. Menu,
 * toolbar and keyboard commands go to the design surface. When a surface operation reports
 * success, the window refreshes the utility bar, the undo/redo history and the clipboard command
 * states, and surface events send status text back to the view model. A background timer saves
 * recovery snapshots of modified documents and removes them for unmodified ones. Static helpers
 * find or insert top-level menus by a normalized header and search the logical tree.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Documents;
using TalviRen.App.Services.Diagnostics;
using TalviRen.App.Services.Licensing;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.App.Services.RecentFiles;
using TalviRen.App.Services.Settings;
using TalviRen.App.ViewModels;
using TalviRen.App.Views.Controls;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow : Window
{
    private readonly IVariableDataSessionService _variableDataSessionService =
        new VariableDataSessionService();
    private readonly IExcelDataSourceService _excelDataSourceService =
        new PasswordAwareExcelDataSourceService();
    private readonly IDelimitedTextDataSourceService _delimitedTextDataSourceService =
        new DelimitedTextDataSourceService();
    private readonly IAccessDataSourceService _accessDataSourceService =
        new AccessDataSourceService();
    private readonly IAccessDataEditorService _accessDataEditorService =
        new AccessDataEditorService();
    private readonly ISqlServerDataSourceService _sqlServerDataSourceService =
        new SqlServerDataSourceService();
    private readonly SqlServerConnectionProfileStore _sqlServerConnectionProfileStore =
        new();
    private readonly RegionalFormatSettingsStore _regionalFormatSettingsStore = new();
    /// <summary>
    /// Variable-data state per open document: one session per document, plus the last load error
    /// text for documents whose data could not be loaded.
    /// </summary>
    private readonly Dictionary<LabelDocument, VariableDataSession>
        _variableDataSessions = new();
    private readonly Dictionary<LabelDocument, string> _variableDataLoadErrors = new();
    /// <summary>
    /// Uses reference identity, so two distinct documents that compare equal still get separate
    /// entries. An entry holds the recovery candidate a document was restored from, and it stays
    /// until a new snapshot succeeds or the document becomes unmodified.
    /// </summary>
    private readonly Dictionary<LabelDocument, DocumentRecoveryCandidate>
        _recoveredSourceCandidates = new(ReferenceEqualityComparer.Instance);
    private readonly MainWindowPlacementStore _mainWindowPlacementStore = new();
    private int _newDocumentNumber = 1;

    /// <summary>
    /// Parameterless overload with the default concrete services. Each overload below fills in one
    /// more default and forwards, and the chain ends at the six-argument constructor.
    /// </summary>
    public MainWindow()
        : this(
            new JsonDocumentFileService(),
            new LabelPrintService(),
            new PrinterService(),
            new RecentFilesService(),
            LicenseService.CreateDefault())
    {
    }

    public MainWindow(
        IDocumentFileService documentFileService,
        ILabelPrintService labelPrintService,
        IPrinterService printerService,
        IRecentFilesService recentFilesService)
        : this(
            documentFileService,
            labelPrintService,
            printerService,
            recentFilesService,
            LicenseService.CreateDefault())
    {
    }

    /// <summary>
    /// The recovery service is built around the same document file service instance that the window
    /// uses for normal documents.
    /// </summary>
    public MainWindow(
        IDocumentFileService documentFileService,
        ILabelPrintService labelPrintService,
        IPrinterService printerService,
        IRecentFilesService recentFilesService,
        ILicenseService licenseService)
        : this(
            documentFileService,
            labelPrintService,
            printerService,
            recentFilesService,
            licenseService,
            new DocumentRecoveryService(documentFileService))
    {
    }

    /// <summary>
    /// Full constructor. Every service argument is required, and a null one throws
    /// ArgumentNullException before any event is wired.
    /// </summary>
    public MainWindow(
        IDocumentFileService documentFileService,
        ILabelPrintService labelPrintService,
        IPrinterService printerService,
        IRecentFilesService recentFilesService,
        ILicenseService licenseService,
        DocumentRecoveryService documentRecoveryService)
    {
        // Must run first so that the named XAML elements (DesignSurface, ObjectPropertiesPanel,
        // the menu items) exist before they are used below.
        InitializeComponent();

        // Placement is restored in the constructor, before the window is first shown.
        _mainWindowPlacementStore.TryRestore(this);

        _viewModel = new MainViewModel();
        _documentFileService = documentFileService
            ?? throw new ArgumentNullException(nameof(documentFileService));
        _labelPrintService = labelPrintService
            ?? throw new ArgumentNullException(nameof(labelPrintService));
        _printerService = printerService
            ?? throw new ArgumentNullException(nameof(printerService));
        _recentFilesService = recentFilesService
            ?? throw new ArgumentNullException(nameof(recentFilesService));
        _licenseService = licenseService
            ?? throw new ArgumentNullException(nameof(licenseService));
        _documentRecoveryService = documentRecoveryService
            ?? throw new ArgumentNullException(nameof(documentRecoveryService));

        // Background priority lets autosave ticks yield to input and rendering work. The interval
        // comes from the recovery service, so the first autosave runs one interval after
        // construction, not at startup.
        _recoveryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = _documentRecoveryService.RecommendedAutosaveInterval
        };
        _recoveryTimer.Tick += RecoveryTimer_Tick;
        _recoveryTimer.Start();

        DataContext = _viewModel;
        // From here on, surface events drive the refreshes of toolbars, status text and command
        // states. The Update calls below set the starting state, which assumes the Select tool.
        DesignSurface.DocumentEdited += DesignSurface_DocumentEdited;
        DesignSurface.DocumentChanged += DesignSurface_DocumentChanged;
        DesignSurface.ActiveToolChanged += DesignSurface_ActiveToolChanged;
        DesignSurface.SelectionChanged += DesignSurface_SelectionChanged;
        DesignSurface.HistoryChanged += DesignSurface_HistoryChanged;
        DesignSurface.ClipboardChanged += DesignSurface_ClipboardChanged;
        // The panel edits objects on this surface directly. Each committed property change
        // refreshes the same three states as a surface command.
        ObjectPropertiesPanel.Attach(DesignSurface);
        ObjectPropertiesPanel.PropertyCommitted +=
            ObjectPropertiesPanel_PropertyCommitted;
        UpdateToolButtonStates(DesignerTool.Select);
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
        _recentFilesService.RecentFilesChanged += RecentFilesService_RecentFilesChanged;
        Closed += MainWindow_Closed;
        UpdateRecentFilesMenu();
        InitializeVariableDataMenu();
        UpdateLanguageMenuState();
    }

    /// <summary>
    /// The text box shows a 1-based record number, and the session moves by 0-based index.
    /// </summary>
    private void CommitVariableDataRecordNumber()
    {
        // Does nothing until the navigator text box exists and the current document has a
        // variable-data session.
        if (_recordNumberTextBox is null
            || !TryGetCurrentVariableDataSession(out var session))
        {
            return;
        }

        // With RecordCount 10, "3" moves to index 2. "0", "11" or "abc" does not move at all; the
        // navigator state is refreshed instead.
        if (!int.TryParse(_recordNumberTextBox.Text, out var recordNumber)
            || recordNumber < 1
            || recordNumber > session.RecordCount)
        {
            UpdateVariableDataNavigatorState();
            return;
        }

        // MoveTo can still refuse an index that passed the range check, and that case is handled
        // the same way as bad input.
        if (!session.MoveTo(recordNumber - 1))
        {
            UpdateVariableDataNavigatorState();
            return;
        }

        CompleteVariableDataNavigation(session);
    }

    /// <summary>
    /// Applies the new record to the current document in the designer, then shows the localized
    /// "record n of count" status using the session's 1-based number.
    /// </summary>
    private void CompleteVariableDataNavigation(VariableDataSession session)
    {
        ApplyVariableDataContextToDesigner(_viewModel.CurrentDocument);
        _viewModel.SetStatus(
            UiLanguageService.Format(
                "Navigator_RecordStatus",
                session.CurrentRecordNumber,
                session.RecordCount));
    }

    public MainViewModel ViewModel
    {
        get { return _viewModel; }
    }

    /// <summary>
    /// Runs on every timer tick for all open documents, not just the current one.
    /// </summary>
    private void RecoveryTimer_Tick(object? sender, EventArgs e)
    {
        foreach (var document in _viewModel.Documents)
        {
            // An unmodified document needs no recovery data, so its snapshot and any source
            // candidate are dropped.
            if (!document.IsModified)
            {
                ClearRecoveryForDocument(document);
                continue;
            }

            // A failed save is only recorded as a breadcrumb with the document name and is
            // attempted again on the next tick. Nothing is shown to the user.
            if (!TrySaveRecoverySnapshot(document))
            {
                ApplicationCrashReporter.Breadcrumb(
                    "Recovery/AutosaveFailed/" + document.Name);
            }
        }
    }

    /// <summary>
    /// The candidate the document was recovered from is discarded only after a new snapshot has
    /// succeeded, so recovery data always exists until it is replaced. Remove with an out value
    /// removes the entry and returns it in one step, so each candidate is discarded once.
    /// </summary>
    private bool TrySaveRecoverySnapshot(LabelDocument document)
    {
        var saved = _documentRecoveryService.TrySaveSnapshot(document);
        if (saved
            && _recoveredSourceCandidates.Remove(
                document,
                out var sourceCandidate))
        {
            _documentRecoveryService.DiscardCandidates([sourceCandidate]);
        }
        return saved;
    }

    /// <summary>
    /// Called when a document no longer has unsaved changes, so both its snapshot and the candidate
    /// it came from are no longer needed.
    /// </summary>
    private void ClearRecoveryForDocument(LabelDocument document)
    {
        _documentRecoveryService.RemoveSnapshot(document);
        if (_recoveredSourceCandidates.Remove(
            document,
            out var sourceCandidate))
        {
            _documentRecoveryService.DiscardCandidates([sourceCandidate]);
        }
    }

    private void VietnameseLanguageMenuItem_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetUiLanguage(UiLanguage.Vietnamese);
    }

    private void EnglishLanguageMenuItem_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetUiLanguage(UiLanguage.English);
    }

    /// <summary>
    /// Switches the service language, then re-evaluates the language checkmarks, the variable-data
    /// menu and the history state.
    /// </summary>
    private void SetUiLanguage(UiLanguage language)
    {
        UiLanguageService.SetLanguage(language);
        UpdateLanguageMenuState();
        UpdateVariableDataMenuState();
        UpdateHistoryState();
    }

    private void UpdateLanguageMenuState()
    {
        // Returns silently if either language menu item is absent. Otherwise exactly one item is
        // checked, matching the service's current language.
        if (VietnameseLanguageMenuItem is null
            || EnglishLanguageMenuItem is null)
        {
            return;
        }

        VietnameseLanguageMenuItem.IsChecked =
            UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        EnglishLanguageMenuItem.IsChecked =
            UiLanguageService.CurrentLanguage == UiLanguage.English;
    }

    private void PrinterDiagnosticsMenuItem_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Prefers the printer set on the current document. With no document or no printer name, it
        // falls back to the last-used printer that the printer service reports.
        var printerName = _viewModel.CurrentDocument?.Printer?.PrinterName
            ?? _printerService.GetLastUsedPrinterName();
        var window = new PrinterDiagnosticsWindow(
            _printerService,
            printerName)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void PrinterProfilesMenuItem_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Same printer-name fallback as the diagnostics window. The current document, which may be
        // null, is also passed so profiles can be used with it.
        var printerName = _viewModel.CurrentDocument?.Printer?.PrinterName
            ?? _printerService.GetLastUsedPrinterName();
        var window = new PrinterProfilesWindow(
            _printerService,
            printerName,
            _labelPrintService,
            _viewModel.CurrentDocument)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow(_licenseService)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void NewMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CreateNewDocument();
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        CreateNewDocument();
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenDocument();
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        OpenDocument();
    }

    private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentDocument();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentDocument();
    }

    private void SaveAsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentDocumentAs();
    }

    private void PrintMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenPrintPreview();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        OpenPrintPreview();
    }

    private void OpenPrintPreview()
    {
        // Commits edits still in progress first, so the preview shows the latest values, including
        // a text box value that has not yet lost focus.
        CommitPendingUiEdits();

        var document = _viewModel.CurrentDocument;
        // With no current document, nothing opens.
        if (document is null)
        {
            return;
        }

        try
        {
            var previewWindow = new PrintPreviewWindow(
                document,
                _labelPrintService,
                _printerService,
                _licenseService)
            {
                Owner = this
            };
            previewWindow.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                UiLanguageService.Format("Main_PrintPreviewOpenFailed", exception.Message),
                UiLanguageService.GetString("Main_PrintDialogTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void UndoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteUndo();
    }

    private void RedoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteRedo();
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteUndo();
    }

    private void RedoButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteRedo();
    }

    private void CutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteCut();
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteCopy();
    }

    private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecutePaste();
    }

    private void DuplicateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteDuplicate();
    }

    private void GroupMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteGroup();
    }

    private void UngroupMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ExecuteUngroup();
    }

    private void CutButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteCut();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteCopy();
    }

    private void PasteButton_Click(object sender, RoutedEventArgs e)
    {
        ExecutePaste();
    }

    private void DuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        ExecuteDuplicate();
    }

    private void GroupSelectionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        ExecuteGroup();
    }

    private void UngroupSelectionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        ExecuteUngroup();
    }

    /// <summary>
    /// Handles Ctrl shortcuts only. Shift selects a variant for S (Save As) and G (Ungroup); other
    /// keys ignore Shift, so Ctrl+Shift+Z still undoes.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        var shift = (Keyboard.Modifiers & ModifierKeys.Shift)
            == ModifierKeys.Shift;
        switch (e.Key)
        {
            // File commands (N, O, S, P) run even while a text box has focus.
            case Key.N:
                CreateNewDocument();
                e.Handled = true;
                break;
            case Key.O:
                OpenDocument();
                e.Handled = true;
                break;
            case Key.S:
                if (shift)
                {
                    SaveCurrentDocumentAs();
                }
                else
                {
                    SaveCurrentDocument();
                }

                e.Handled = true;
                break;
            case Key.P:
                OpenPrintPreview();
                e.Handled = true;
                break;
            case Key.Z:
                // Editing and zoom shortcuts return without setting Handled when a text control is
                // focused, so the key reaches that control and it can perform its own undo, copy,
                // paste and so on.
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecuteUndo();
                e.Handled = true;
                break;
            case Key.Y:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecuteRedo();
                e.Handled = true;
                break;
            case Key.X:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecuteCut();
                e.Handled = true;
                break;
            case Key.C:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecuteCopy();
                e.Handled = true;
                break;
            case Key.V:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecutePaste();
                e.Handled = true;
                break;
            case Key.D:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                ExecuteDuplicate();
                e.Handled = true;
                break;
            case Key.G:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                if (shift)
                {
                    ExecuteUngroup();
                }
                else
                {
                    ExecuteGroup();
                }

                e.Handled = true;
                break;
            // Both the main-row and numeric-keypad keys are accepted: plus zooms in, minus zooms
            // out, 0 fits the template and 1 resets zoom.
            case Key.OemPlus:
            case Key.Add:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                DesignSurface.ZoomIn();
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                DesignSurface.ZoomOut();
                e.Handled = true;
                break;
            case Key.D0:
            case Key.NumPad0:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                DesignSurface.FitTemplate();
                e.Handled = true;
                break;
            case Key.D1:
            case Key.NumPad1:
                if (IsTextEditingControlFocused())
                {
                    return;
                }

                DesignSurface.ResetZoom();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// TextBoxBase covers both TextBox and RichTextBox. ComboBox is included because an editable
    /// combo box also accepts typed text.
    /// </summary>
    private static bool IsTextEditingControlFocused()
    {
        return Keyboard.FocusedElement is TextBoxBase
            or PasswordBox
            or ComboBox;
    }

    /// <summary>
    /// Finishes any in-place edit on the surface. If a text control has focus, focus moves to the
    /// surface so a control that commits its value on losing focus gets the chance to do so.
    /// </summary>
    private void CommitPendingUiEdits()
    {
        DesignSurface.CommitPendingEdit();

        if (IsTextEditingControlFocused())
        {
            DesignSurface.Focus();
            Keyboard.Focus(DesignSurface);
        }
    }

    /// <summary>
    /// Each Execute method below refreshes states only when the surface reports that the operation
    /// happened; a false result leaves the UI unchanged.
    /// </summary>
    private void ExecuteUndo()
    {
        if (!DesignSurface.Undo())
        {
            return;
        }

        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void ExecuteRedo()
    {
        if (!DesignSurface.Redo())
        {
            return;
        }

        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void ExecuteCopy()
    {
        // The count is read before copying so the status message matches what was copied. One
        // object gives the singular message, and 0 or several give the formatted plural.
        var copiedCount = DesignSurface.SelectedObjects.Count;
        if (!DesignSurface.CopySelection())
        {
            return;
        }

        _viewModel.SetStatus(copiedCount == 1
            ? UiLanguageService.GetString("Main_Status_ObjectCopied")
            : UiLanguageService.Format("Main_Status_ObjectsCopied", copiedCount));
        // A copy changes neither the document nor the history, so only the clipboard command state
        // is refreshed.
        UpdateClipboardCommandState();
    }

    private void ExecuteCut()
    {
        if (!DesignSurface.CutSelection())
        {
            return;
        }
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void ExecutePaste()
    {
        if (!DesignSurface.PasteClipboard())
        {
            return;
        }
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void ExecuteDuplicate()
    {
        if (!DesignSurface.DuplicateSelection())
        {
            return;
        }
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    /// <summary>
    /// The utility bar is refreshed even when grouping fails, unlike the other commands; history
    /// and clipboard states are refreshed only on success.
    /// </summary>
    private void ExecuteGroup()
    {
        if (!DesignSurface.GroupSelection())
        {
            UpdateUtilityBarState();
            return;
        }
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    /// <summary>
    /// Same refresh pattern as grouping.
    /// </summary>
    private void ExecuteUngroup()
    {
        if (!DesignSurface.UngroupSelection())
        {
            UpdateUtilityBarState();
            return;
        }
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void SelectToolButton_Click(object sender, RoutedEventArgs e)
    {
        // The tool buttons show the tool the surface reports as active, which is not necessarily
        // the tool that was asked for.
        DesignSurface.ActivateTool(DesignerTool.Select);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void HandToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Hand);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void RectangleToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Rectangle);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void TextToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Text);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void BarcodeToolButton_Click(object sender, RoutedEventArgs e)
    {
        // A null symbology leaves the barcode type to the surface. The QR button passes QrCode
        // explicitly.
        DesignSurface.ActivateBarcodeTool(null);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void QrToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateBarcodeTool(
            BarcodeSymbology.QrCode);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void EllipseToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Ellipse);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void ImageToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Image);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void LineToolButton_Click(object sender, RoutedEventArgs e)
    {
        DesignSurface.ActivateTool(DesignerTool.Line);
        UpdateToolButtonStates(DesignSurface.ActiveTool);
    }

    private void DesignSurface_DocumentChanged(LabelDocument document)
    {
        HandleVariableDataDocumentChanged(document);
    }

    private void DesignSurface_DocumentEdited(string statusText)
    {
        _viewModel.RefreshCurrentDocument(statusText);
    }

    private void DesignSurface_ActiveToolChanged(DesignerTool tool)
    {
        UpdateToolButtonStates(tool);
        // The status text is built from fixed strings. For tools other than Select and Hand it
        // uses the enum name, e.g. Rectangle gives "Rectangle tool active. Click the template to
        // place the object. Press Esc or right-click to cancel."
        _viewModel.SetStatus(tool switch
        {
            DesignerTool.Select => "Select tool active.",
            DesignerTool.Hand =>
                "Hand tool active. Drag to pan the workspace. Press Esc or right-click to return to Select.",
            _ => $"{tool} tool active. Click the template to place the object. " +
                "Press Esc or right-click to cancel."
        });
        UpdateUtilityBarState();
        UpdateClipboardCommandState();
    }

    /// <summary>
    /// The argument is the primary object, and the count comes from the surface's full selection.
    /// With 3 selected and a primary named "Logo", the status reads "3 objects selected. Logo is
    /// primary."; an unnamed or null primary shows as "Object".
    /// </summary>
    private void DesignSurface_SelectionChanged(LabelObject? selectedObject)
    {
        var selectionCount = DesignSurface.SelectedObjects.Count;
        _viewModel.SetStatus(selectionCount switch
        {
            0 => "No object selected.",
            1 => $"{selectedObject?.Name ?? "Object"} selected.",
            _ => $"{selectionCount} objects selected. " +
                $"{selectedObject?.Name ?? "Object"} is primary."
        });
        // Any selection brings the properties tab to the front. Clearing the selection leaves
        // whichever tab was showing.
        if (selectionCount > 0)
        {
            RightPanelTabs.SelectedItem = ObjectPropertiesTab;
        }
        UpdateUtilityBarState();
        UpdateClipboardCommandState();
    }

    /// <summary>
    /// A history change can also change which clipboard commands are available, so both states are
    /// refreshed.
    /// </summary>
    private void DesignSurface_HistoryChanged()
    {
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    private void DesignSurface_ClipboardChanged()
    {
        UpdateClipboardCommandState();
    }

    private void ObjectPropertiesPanel_PropertyCommitted()
    {
        UpdateUtilityBarState();
        UpdateHistoryState();
        UpdateClipboardCommandState();
    }

    /// <summary>
    /// Returns the existing top-level item whose normalized header matches normalizedHeader
    /// case-insensitively, so the argument should already be normalized. Otherwise it creates an
    /// item with displayHeader and inserts it before the fixed Vietnamese help menu, or appends it
    /// when that menu is missing.
    /// </summary>
    private static MenuItem FindOrCreateTopLevelMenu(
        Menu mainMenu,
        string normalizedHeader,
        string displayHeader)
    {
        foreach (var item in mainMenu.Items)
        {
            if (item is MenuItem menuItem
                && string.Equals(
                    NormalizeMenuHeader(menuItem.Header),
                    normalizedHeader,
                    StringComparison.OrdinalIgnoreCase))
            {
                return menuItem;
            }
        }

        var createdMenuItem = new MenuItem
        {
            Header = displayHeader
        };

        var insertIndex = FindTopLevelMenuIndex(
            mainMenu,
            "Trợ giúp");

        if (insertIndex < 0)
        {
            mainMenu.Items.Add(createdMenuItem);
        }
        else
        {
            mainMenu.Items.Insert(insertIndex, createdMenuItem);
        }

        return createdMenuItem;
    }

    /// <summary>
    /// Linear scan that skips non-MenuItem entries such as separators and returns -1 when no header
    /// matches.
    /// </summary>
    private static int FindTopLevelMenuIndex(
        Menu mainMenu,
        string normalizedHeader)
    {
        for (var index = 0; index < mainMenu.Items.Count; index++)
        {
            if (mainMenu.Items[index] is not MenuItem menuItem)
            {
                continue;
            }

            if (string.Equals(
                NormalizeMenuHeader(menuItem.Header),
                normalizedHeader,
                StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Removes every underscore (WPF access-key markers) and then trims, so "_Data " and "Data"
    /// compare equal. A null header becomes an empty string.
    /// </summary>
    private static string NormalizeMenuHeader(object? header)
    {
        return (header?.ToString() ?? string.Empty)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Like FindTopLevelMenuIndex with the fixed help-menu header, but it returns Items.Count
    /// instead of -1 when there is no match, so the result can always be passed to Insert and then
    /// appends.
    /// </summary>
    private static int FindDataMenuInsertIndex(Menu mainMenu)
    {
        for (var index = 0; index < mainMenu.Items.Count; index++)
        {
            if (mainMenu.Items[index] is not MenuItem menuItem)
            {
                continue;
            }

            var normalized = NormalizeMenuHeader(menuItem.Header);

            if (string.Equals(
                normalized,
                "Trợ giúp",
                StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return mainMenu.Items.Count;
    }

    /// <summary>
    /// Depth-first, pre-order search of the logical tree that returns the root itself when it
    /// matches and otherwise the first match found. Logical children can be plain objects such as
    /// strings; those are skipped. Returns null when nothing matches.
    /// </summary>
    private static T? FindLogicalDescendant<T>(DependencyObject root)
        where T : DependencyObject
    {
        if (root is T typedRoot)
        {
            return typedRoot;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject dependencyObject)
            {
                continue;
            }

            var result = FindLogicalDescendant<T>(dependencyObject);

            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }
}
