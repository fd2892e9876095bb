/*
 * Edits the page settings of an existing document in a tabbed dialog. The document is mapped into
 * a working NewLabelDefinition, which the printer, paper, layout and shape view models all share.
 * Each tab refreshes its view model from that definition when selected, so edits made on one page
 * appear on the next. Printer data loads asynchronously once the window has loaded, with a wait
 * cursor while the printer view model is busy. OK checks printer, paper, layout and shape in that
 * order, jumps to the first failing tab with a warning, and sets DialogResult only when all pass;
 * callers then read Definition.
 */
using TalviRen.App.Services.Localization;
using TalviRen.App.ViewModels.WizardPages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Configuration;
using TalviRen.Core.Documents;

namespace TalviRen.App.Views.Windows;

public partial class PageSetupWindow : Window
{
    /// <summary>
    /// All four page view models edit this instance, and it is what Definition returns.
    /// </summary>
    private readonly NewLabelDefinition _workingDefinition;
    private readonly PrinterPageViewModel _printerViewModel;
    private readonly PaperPageViewModel _paperViewModel;
    private readonly LayoutPageViewModel _layoutViewModel;
    private readonly ShapePageViewModel _shapeViewModel;
    /// <summary>
    /// Stays false while the constructor wires things up, so tab selection changes during
    /// InitializeComponent are ignored.
    /// </summary>
    private bool _isInitialized;

    public PageSetupWindow(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        InitializeComponent();

        Title = UiLanguageService.Format("PageSetup_WindowTitle", document.Name);
        _workingDefinition = NewLabelDefinitionMapper.FromDocument(document);

        IPrinterService printerService = new PrinterService();
        // When DesignOnly is set, ValidatePrinter skips every printer check.
        _printerViewModel = new PrinterPageViewModel(_workingDefinition, printerService, preserveExistingSettingsOnInitialLoad: true);
        _paperViewModel = new PaperPageViewModel(_workingDefinition, printerService);
        _layoutViewModel = new LayoutPageViewModel(_workingDefinition);
        _shapeViewModel = new ShapePageViewModel(_workingDefinition);

        PrinterPageControl.DataContext = _printerViewModel;
        PaperPageControl.DataContext = _paperViewModel;
        LayoutPageControl.DataContext = _layoutViewModel;
        ShapePageControl.DataContext = _shapeViewModel;

        _printerViewModel.PropertyChanged += PrinterViewModel_PropertyChanged;
        Loaded += PageSetupWindow_Loaded;
        Closed += PageSetupWindow_Closed;
        _isInitialized = true;
        // Starts on the paper tab; the explicit refresh below ensures the paper page shows the
        // definition even if no SelectionChanged event fires.
        SetupTabControl.SelectedItem = PaperTab;
        RefreshSelectedPage();
    }

    public NewLabelDefinition Definition => _workingDefinition;

    /// <summary>
    /// Printer loading starts after the window is shown, so the constructor never waits on it.
    /// </summary>
    private async void PageSetupWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadPrinterStateAsync();
    }

    private async Task LoadPrinterStateAsync()
    {
        // The finally block recomputes the cursor from IsBusy even if LoadAsync throws; the
        // PropertyChanged handler covers any changes in between.
        UpdateBusyCursor();

        try
        {
            await _printerViewModel.LoadAsync();
        }
        finally
        {
            UpdateBusyCursor();
        }
    }

    private void PrinterViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties trigger an update, but the cursor itself depends solely on
        // IsBusy.
        if (e.PropertyName is nameof(PrinterPageViewModel.IsBusy)
            or nameof(PrinterPageViewModel.IsLoadingPrinters)
            or nameof(PrinterPageViewModel.IsLoadingPrinterCapabilities))
        {
            UpdateBusyCursor();
        }
    }

    private void UpdateBusyCursor()
    {
        // Null clears the window's override, so the normal cursor returns.
        Cursor = _printerViewModel.IsBusy ? Cursors.Wait : null;
    }

    private void PageSetupWindow_Closed(object? sender, EventArgs e)
    {
        // Detaches so the view model no longer references this closed window through the handler.
        _printerViewModel.PropertyChanged -= PrinterViewModel_PropertyChanged;
        Cursor = null;
    }

    private void SetupTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so this check drops events that bubble up from
        // selectors inside the tab pages, such as combo boxes.
        if (!_isInitialized || e.Source != SetupTabControl)
        {
            return;
        }

        RefreshSelectedPage();
    }

    private void RefreshSelectedPage()
    {
        // The printer tab needs no refresh here.
        if (SetupTabControl.SelectedItem == PaperTab)
        {
            _paperViewModel.RefreshFromDefinition();
            return;
        }

        if (SetupTabControl.SelectedItem == LayoutTab)
        {
            _layoutViewModel.RefreshFromDefinition();
            return;
        }

        if (SetupTabControl.SelectedItem == ShapeTab)
        {
            // For the shape tab the layout view model is refreshed first, the same
            // layout-then-shape order that OkButton_Click uses.
            _layoutViewModel.RefreshFromDefinition();
            _shapeViewModel.RefreshFromDefinition();
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops at the first failure and selects that tab. For example, a valid printer with an
        // invalid paper size selects PaperTab, shows the paper message and leaves layout and shape
        // unchecked.
        if (!ValidatePrinter())
        {
            SetupTabControl.SelectedItem = PrinterTab;
            return;
        }

        // Paper validity is read as it is, without a refresh, unlike layout and shape below.
        if (!_paperViewModel.IsValid)
        {
            SetupTabControl.SelectedItem = PaperTab;
            ShowValidationMessage(UiLanguageService.GetString("PageSetup_Validation_PaperSize"));
            return;
        }

        // Refreshing before the check makes IsValid reflect the current definition even when this
        // tab was never opened.
        _layoutViewModel.RefreshFromDefinition();
        if (!_layoutViewModel.IsValid)
        {
            SetupTabControl.SelectedItem = LayoutTab;
            ShowValidationMessage(_layoutViewModel.ValidationMessage);
            return;
        }

        _shapeViewModel.RefreshFromDefinition();
        if (!_shapeViewModel.IsValid)
        {
            SetupTabControl.SelectedItem = ShapeTab;
            ShowValidationMessage(_shapeViewModel.ValidationMessage);
            return;
        }

        // Reached only when every check has passed.
        DialogResult = true;
    }

    /// <summary>
    /// Rejects with a warning while printer data is still loading, and accepts design-only mode
    /// whatever printers exist. Otherwise it requires an installed printer, a non-blank selected
    /// name and a resolution above zero.
    /// </summary>
    private bool ValidatePrinter()
    {
        if (_printerViewModel.IsBusy)
        {
            ShowValidationMessage(UiLanguageService.GetString("PageSetup_Validation_PrinterLoading"));
            return false;
        }

        if (_printerViewModel.DesignOnly)
        {
            return true;
        }

        if (!_printerViewModel.HasInstalledPrinters)
        {
            ShowValidationMessage(UiLanguageService.GetString("PageSetup_Validation_NoPrinters"));
            return false;
        }

        if (string.IsNullOrWhiteSpace(_printerViewModel.SelectedPrinterName))
        {
            ShowValidationMessage(UiLanguageService.GetString("PageSetup_Validation_SelectPrinter"));
            return false;
        }

        // The pattern "is not > 0" rejects null as well as zero and negative values.
        if (_printerViewModel.SelectedResolutionDpi is not > 0)
        {
            ShowValidationMessage(UiLanguageService.GetString("PageSetup_Validation_Resolution"));
            return false;
        }

        return true;
    }

    private void ShowValidationMessage(string message)
    {
        // The message box is owned by this window and shows a warning icon; its caption comes from
        // a localized resource key.
        MessageBox.Show(this, message, UiLanguageService.GetString("Ui_06d6c5d53985"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
