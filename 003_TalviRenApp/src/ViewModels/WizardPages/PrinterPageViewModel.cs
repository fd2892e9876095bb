/*
 * Drives printer choice for a new label definition by writing the printer name, resolution and
 * design-only flag straight into the definition's shared printer configuration, and on a fresh
 * printer choice also into its paper. LoadAsync reads the installed printers and the system
 * default on a worker thread, picks a printer through EnsurePrinterSelected, then loads that
 * printer's resolutions, default DPI and default paper through LoadPrinterCapabilitiesAsync, which
 * fills and picks options in ApplyResolutionOptions. A request counter lets only the newest
 * capability load apply its result. Derived properties have no storage, so each setter raises
 * change events for every property computed from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Configuration;

namespace TalviRen.App.ViewModels.WizardPages;

/// <summary>
/// Printer pane in the New Label wizard. Installed Windows printers are loaded asynchronously.
/// Design-only mode disables printer selection and xprinter-compatible bitmap generation.
/// </summary>
public sealed class PrinterPageViewModel : INotifyPropertyChanged
{
    private readonly NewLabelDefinition _definition;
    /// <summary>
    /// Same object as the definition's Printer, so every property here reads and writes it directly
    /// and changes are visible to any holder of the definition.
    /// </summary>
    private readonly PrinterConfiguration _configuration;
    private readonly IPrinterService _printerService;
    private readonly bool _preserveExistingSettingsOnInitialLoad;
    /// <summary>
    /// Taken before the constructor clears the name in design-only mode, so the originally
    /// configured printer is still known to ShouldPreserveExistingSettings.
    /// </summary>
    private readonly string? _initialPrinterName;
    private string? _defaultPrinterName;
    /// <summary>
    /// Used only for the status text; reset on every printer change until capabilities for the new
    /// printer arrive.
    /// </summary>
    private PrinterPaperSize? _selectedPrinterDefaultPaper;
    private bool _isLoadingPrinters;
    private bool _isLoadingPrinterCapabilities;
    /// <summary>
    /// Set once the list is filled; after that LoadAsync returns at once, and only then does the
    /// printer setter start capability loads.
    /// </summary>
    private bool _printerListLoaded;
    /// <summary>
    /// Raised by each capability request and by enabling design-only; a load applies its result and
    /// clears the busy flag only while its own number is still the current one.
    /// </summary>
    private int _capabilityRequestVersion;

    public PrinterPageViewModel(NewLabelDefinition definition, IPrinterService printerService, bool preserveExistingSettingsOnInitialLoad = false)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(printerService);

        _definition = definition;
        _configuration = definition.Printer;
        _printerService = printerService;
        _preserveExistingSettingsOnInitialLoad = preserveExistingSettingsOnInitialLoad;
        _initialPrinterName = _configuration.PrinterName;
        InstalledPrinters = [];
        ResolutionOptions = [];

        // With no stored name, switching printing back on later lets EnsurePrinterSelected pick
        // the default or first installed printer.
        if (_configuration.DesignOnly)
        {
            _configuration.PrinterName = null;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<string> InstalledPrinters { get; }

    public ObservableCollection<int> ResolutionOptions { get; }

    public bool IsLoadingPrinters
    {
        get => _isLoadingPrinters;
        private set
        {
            if (_isLoadingPrinters == value)
            {
                return;
            }

            _isLoadingPrinters = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsPrinterSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));
            // Makes WPF re-run CanExecute on commands, so anything bound to the busy state updates
            // at once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsLoadingPrinterCapabilities
    {
        get => _isLoadingPrinterCapabilities;
        private set
        {
            if (_isLoadingPrinterCapabilities == value)
            {
                return;
            }

            _isLoadingPrinterCapabilities = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsResolutionSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsBusy => IsLoadingPrinters || IsLoadingPrinterCapabilities;

    /// <summary>True when labels should only be generated in .slabel format without xprinter-compatible GW bitmap output.</summary>
    public bool DesignOnly
    {
        get => _configuration.DesignOnly;
        set
        {
            if (_configuration.DesignOnly == value)
            {
                return;
            }

            _configuration.DesignOnly = value;
            if (value)
            {
                _configuration.PrinterName = null;
                _selectedPrinterDefaultPaper = null;
                // Any capability load still running sees a changed number and discards its result
                // instead of filling options for a printer no longer selected.
                Interlocked.Increment(ref _capabilityRequestVersion);
                IsLoadingPrinterCapabilities = false;
                OnPropertyChanged(nameof(SelectedPrinterName));
            }
            else if (_printerListLoaded)
            {
                // Picking a printer here goes through the SelectedPrinterName setter, which starts
                // the capability load.
                EnsurePrinterSelected();
            }
            else
            {
                // Started without awaiting; LoadAsync itself selects a printer and loads its
                // capabilities once the list arrives.
                _ = LoadAsync();
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(UsePrinter));
            OnPropertyChanged(nameof(IsPrinterSelectionEnabled));
            OnPropertyChanged(nameof(IsResolutionSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));
        }
    }

    public bool UsePrinter
    {
        get => !DesignOnly;
        set
        {
            // Setting false does nothing; only DesignOnly can turn printing off.
            if (value)
            {
                DesignOnly = false;
            }
        }
    }

    public bool HasInstalledPrinters => InstalledPrinters.Count > 0;

    public bool IsPrinterSelectionEnabled => !DesignOnly && !IsLoadingPrinters && HasInstalledPrinters;

    public bool IsResolutionSelectionEnabled =>
        IsPrinterSelectionEnabled &&
        !IsLoadingPrinterCapabilities &&
        !string.IsNullOrWhiteSpace(SelectedPrinterName) &&
        ResolutionOptions.Count > 0;

    public string? SelectedPrinterName
    {
        get => _configuration.PrinterName;
        set
        {
            // Blank text becomes null and names are trimmed; the ordinal comparison means a
            // case-only difference still counts as a new printer.
            var newValue = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (string.Equals(_configuration.PrinterName, newValue, StringComparison.Ordinal))
            {
                return;
            }

            _configuration.PrinterName = newValue;
            _selectedPrinterDefaultPaper = null;
            // Cleared before the new printer's capabilities arrive so the old printer's options
            // and media are never shown; the stored DPI stays and ApplyResolutionOptions decides
            // later whether to keep it.
            ResolutionOptions.Clear();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsResolutionSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));

            // No preserve flag is passed, so choosing a printer here overwrites the definition's
            // paper with that printer's default media.
            if (_printerListLoaded && !DesignOnly && !string.IsNullOrWhiteSpace(newValue))
            {
                _ = LoadPrinterCapabilitiesAsync(newValue);
            }
        }
    }

    public int? SelectedResolutionDpi
    {
        get => _configuration.ResolutionDpi;
        set
        {
            if (_configuration.ResolutionDpi == value)
            {
                return;
            }

            _configuration.ResolutionDpi = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PrinterStatusMessage));
        }
    }

    public string PrinterStatusMessage
    {
        get
        {
            // Checked in priority order, so for example a list still loading shows the loading
            // text even in design-only mode.
            if (IsLoadingPrinters)
            {
                return UiLanguageService.GetString("Wizard_Printer_Status_LoadingPrinters");
            }

            if (DesignOnly)
            {
                return UiLanguageService.GetString("Wizard_Printer_Status_DesignOnly");
            }

            if (!HasInstalledPrinters)
            {
                return UiLanguageService.GetString("Wizard_Printer_Status_NoPrinters");
            }

            if (string.IsNullOrWhiteSpace(SelectedPrinterName))
            {
                return UiLanguageService.GetString("Wizard_Printer_Status_SelectPrinter");
            }

            if (IsLoadingPrinterCapabilities)
            {
                return UiLanguageService.Format("Wizard_Printer_Status_LoadingCapabilities", SelectedPrinterName);
            }

            var resolution = SelectedResolutionDpi is null
                ? UiLanguageService.GetString("Wizard_Common_NotSelected")
                : UiLanguageService.Format("Wizard_Printer_Status_Resolution", SelectedResolutionDpi.Value);

            if (_selectedPrinterDefaultPaper is null)
            {
                return UiLanguageService.Format("Wizard_Printer_Status_Selected", SelectedPrinterName, resolution);
            }

            return UiLanguageService.Format(
                "Wizard_Printer_Status_SelectedWithMedia",
                SelectedPrinterName,
                resolution,
                _selectedPrinterDefaultPaper.Name,
                _selectedPrinterDefaultPaper.WidthMm,
                _selectedPrinterDefaultPaper.HeightMm);
        }
    }

    public async Task LoadAsync()
    {
        // The list is loaded at most once per instance; a second call while loading returns
        // without waiting.
        if (_printerListLoaded || IsLoadingPrinters)
        {
            return;
        }

        IsLoadingPrinters = true;
        try
        {
            // Both service calls run on a thread-pool thread; the await resumes on the calling
            // context before the collections are touched. If a call throws, the finally clears the
            // flag and the loaded flag stays false, so a later call can retry.
            var result = await Task.Run(() => new PrinterListLoadResult(
                _printerService.GetInstalledPrinterNames(),
                _printerService.GetDefaultPrinterName()));

            InstalledPrinters.Clear();
            foreach (var printerName in result.PrinterNames)
            {
                InstalledPrinters.Add(printerName);
            }

            _defaultPrinterName = result.DefaultPrinterName;
            _printerListLoaded = true;
            OnPropertyChanged(nameof(HasInstalledPrinters));
            OnPropertyChanged(nameof(IsPrinterSelectionEnabled));

            // In design-only mode the list is still filled but no printer is chosen.
            if (!DesignOnly)
            {
                EnsurePrinterSelected();
            }
        }
        finally
        {
            IsLoadingPrinters = false;
        }

        // When EnsurePrinterSelected changed the printer, the setter has already started a load
        // without preserving, so this is skipped; it runs when the configured printer was kept,
        // e.g. configured "A" installed, and may then preserve existing settings.
        if (!DesignOnly && !string.IsNullOrWhiteSpace(SelectedPrinterName) && !IsLoadingPrinterCapabilities)
        {
            var preserveExistingSettings = ShouldPreserveExistingSettings(SelectedPrinterName);
            await LoadPrinterCapabilitiesAsync(SelectedPrinterName, preserveExistingSettings);
        }
    }

    private void EnsurePrinterSelected()
    {
        // An empty list leaves no printer and no resolution options.
        if (!HasInstalledPrinters)
        {
            _configuration.PrinterName = null;
            ResolutionOptions.Clear();
            OnPropertyChanged(nameof(SelectedPrinterName));
            OnPropertyChanged(nameof(IsResolutionSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));
            return;
        }

        string? selectedPrinterName = null;

        // Order of choice: configured printer if installed, else the system default if installed,
        // else the first listed. E.g. configured "A" missing, default "B" installed gives "B".
        if (!string.IsNullOrWhiteSpace(_configuration.PrinterName) &&
            InstalledPrinters.Contains(_configuration.PrinterName))
        {
            selectedPrinterName = _configuration.PrinterName;
        }
        else if (!string.IsNullOrWhiteSpace(_defaultPrinterName) &&
                 InstalledPrinters.Contains(_defaultPrinterName))
        {
            selectedPrinterName = _defaultPrinterName;
        }
        else
        {
            selectedPrinterName = InstalledPrinters.First();
        }

        // Unchanged selection raises nothing; LoadAsync then loads its capabilities.
        if (string.Equals(_configuration.PrinterName, selectedPrinterName, StringComparison.Ordinal))
        {
            return;
        }

        // Do not reload capabilities here. Setter handles selection changes after the list is available.
        SelectedPrinterName = selectedPrinterName;
    }

    private async Task LoadPrinterCapabilitiesAsync(string printerName, bool preserveExistingSettings = false)
    {
        var requestVersion = Interlocked.Increment(ref _capabilityRequestVersion);
        IsLoadingPrinterCapabilities = true;
        try
        {
            var result = await Task.Run(() => new PrinterCapabilityLoadResult(
                _printerService.GetSupportedPrinterResolutions(printerName),
                _printerService.GetDefaultPrinterResolutionDpi(printerName),
                _printerService.GetDefaultPaperSize(printerName)));
            // Discards the result if any newer request started or the selection moved to another
            // printer while the worker ran.
            if (requestVersion != _capabilityRequestVersion ||
                !string.Equals(SelectedPrinterName, printerName, StringComparison.Ordinal))
            {
                return;
            }

            ApplyResolutionOptions(result, preserveExistingSettings);
            // Media is always recorded for the status line, but written into the definition's
            // paper only when not preserving, so reopening with the same printer keeps the saved
            // paper.
            _selectedPrinterDefaultPaper = result.DefaultPaper;
            if (!preserveExistingSettings)
            {
                ApplyPrinterDefaultPaper(result.DefaultPaper);
            }

            OnPropertyChanged(nameof(IsResolutionSelectionEnabled));
            OnPropertyChanged(nameof(PrinterStatusMessage));
        }
        finally
        {
            // Only the newest request clears the busy flag, so an older one finishing does not
            // hide a newer load in progress.
            if (requestVersion == _capabilityRequestVersion)
            {
                IsLoadingPrinterCapabilities = false;
            }
        }
    }

    private void ApplyResolutionOptions(PrinterCapabilityLoadResult result, bool preserveExistingSettings)
    {
        ResolutionOptions.Clear();

        // Drops non-positive values, duplicates and order from the driver list: [300, 0, 203, 300]
        // becomes 203, 300.
        foreach (var resolution in result.Resolutions
            .Where(static dpi => dpi > 0)
            .Distinct()
            .OrderBy(static dpi => dpi))
        {
            ResolutionOptions.Add(resolution);
        }

        if (ResolutionOptions.Count == 0)
        {
            // A printer reporting nothing usable still offers 203, 300 and 600.
            AddFallbackResolutionOptions();
        }

        int? existingResolution = _configuration.ResolutionDpi;
        // A stored DPI the printer does not offer is kept only when preserving or when the driver
        // reported no list at all. E.g. stored 400 with an empty report gives 203, 300, 400, 600
        // with 400 selected; with a report of [203, 300] and no preserving, 400 is dropped.
        if (existingResolution is > 0 && !ResolutionOptions.Contains(existingResolution.Value))
        {
            if (preserveExistingSettings || result.Resolutions.Count == 0)
            {
                ResolutionOptions.Add(existingResolution.Value);
                SortResolutionOptions();
            }
            else
            {
                existingResolution = null;
            }
        }

        var selectedResolution = existingResolution is > 0
            ? existingResolution.Value
            : ChoosePreferredResolution(result.DefaultResolutionDpi);

        // Set through the property so the binding and status text update.
        SelectedResolutionDpi = selectedResolution;
    }

    private int ChoosePreferredResolution(int? defaultResolutionDpi)
    {
        // Prefers the driver default if offered, then 203, then the smallest option, since the
        // list is sorted ascending.
        if (defaultResolutionDpi is > 0 && ResolutionOptions.Contains(defaultResolutionDpi.Value))
        {
            return defaultResolutionDpi.Value;
        }

        if (ResolutionOptions.Contains(203))
        {
            return 203;
        }

        return ResolutionOptions.Count > 0
            ? ResolutionOptions[0]
            : 203;
    }

    private void AddFallbackResolutionOptions()
    {
        // Keep these fallbacks aligned with Xprinter 350B PRO / ZEALDAZ's 203/300/600 DPI.
        ResolutionOptions.Add(203);
        ResolutionOptions.Add(300);
        ResolutionOptions.Add(600);
    }

    private void SortResolutionOptions()
    {
        // ObservableCollection cannot sort in place, so it is rebuilt from a sorted, de-duplicated
        // copy.
        var sorted = ResolutionOptions.Distinct().OrderBy(static value => value).ToArray();
        ResolutionOptions.Clear();
        foreach (var resolution in sorted)
        {
            ResolutionOptions.Add(resolution);
        }
    }

    private bool ShouldPreserveExistingSettings(string printerName)
    {
        // True only when the page was created with the preserve flag and the printer is the one
        // configured at construction, compared ordinally; only LoadAsync asks.
        return _preserveExistingSettingsOnInitialLoad &&
               !string.IsNullOrWhiteSpace(_initialPrinterName) &&
               string.Equals(_initialPrinterName, printerName, StringComparison.Ordinal);
    }

    private void ApplyPrinterDefaultPaper(PrinterPaperSize? defaultPaper)
    {
        // Without printer media the definition's paper stays as it is.
        if (defaultPaper is null)
        {
            return;
        }

        _definition.Paper.Name = defaultPaper.Name;
        _definition.Paper.Width = defaultPaper.WidthMm;
        _definition.Paper.Height = defaultPaper.HeightMm;
        // Marks the paper as a preset rather than typed in by the user.
        _definition.Paper.IsUserDefined = false;
    }

    /// <summary>
    /// With no argument, CallerMemberName fills in the calling property's name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Carries both worker-thread results back in one object so the UI-thread code reads them
    /// together.
    /// </summary>
    private sealed record PrinterListLoadResult(
        IReadOnlyList<string> PrinterNames,
        string? DefaultPrinterName);

    private sealed record PrinterCapabilityLoadResult(
        IReadOnlyList<int> Resolutions,
        int? DefaultResolutionDpi,
        PrinterPaperSize? DefaultPaper);
}
