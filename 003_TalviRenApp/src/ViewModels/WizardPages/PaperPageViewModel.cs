/*
 * Shows and edits the paper part of a new-label definition, writing width, height, name,
 * user-defined flag and orientation straight into the definition's paper settings while exposing
 * text, errors, a preset list and a preview size for binding. The saved size is shown at once,
 * then EnsurePaperCatalogAsync loads the printer driver's default and supported sizes on a worker
 * thread and replaces the preset list, dropping results that a newer request or a printer change
 * has made stale. Presets are matched to the current size within a tolerance, so picking a preset
 * writes the dimensions, and typing dimensions selects the matching preset or the user-defined
 * entry. A reentrancy flag keeps a preset's own writes to the text fields from being handled as
 * manual input.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalviRen.App.Commands;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Configuration;

namespace TalviRen.App.ViewModels.WizardPages;

public sealed class PaperPageViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Inclusive lower bound in millimetres enforced by TryParseDimension; a value such as 0.5 gets
    /// the localized minimum-size error.
    /// </summary>
    private const double MinimumPaperSize = 1D;

    // Large enough for roll-fed production labels and narrow stock, while still
    // rejecting accidental or clearly invalid measurements.
    private const double MaximumPaperSize = 2000D;

    // On Windows, common metric paper sizes frequently appear as a few-hundredths
    // of a millimeter away from the canonical preset value after printer driver
    // conversion. This classification tolerance lets Bartender paper such as
    // 100.08 x 50.04 mm be recognized as the 100 x 50 mm preset.
    private const double MediaMatchToleranceMm = 0.25;

    /// <summary>
    /// Kept to read the printer choice (DesignOnly, PrinterName); _settings is its Paper object,
    /// changed in place so every valid edit lands in the definition immediately.
    /// </summary>
    private readonly NewLabelDefinition _definition;
    private readonly PaperSettings _settings;
    private readonly IPrinterService _printerService;

    private PaperPreset? _selectedPreset;
    private string _widthText = string.Empty;
    private string _heightText = string.Empty;
    private string? _widthError;
    private string? _heightError;
    /// <summary>
    /// True only while ApplyPreset runs, so the width and height setters it calls skip
    /// HandleManualDimensionChange and keep the preset's name instead of reselecting.
    /// </summary>
    private bool _isUpdatingFromPreset;
    private bool _isLoadingPaperCatalog;
    /// <summary>
    /// Printer whose driver sizes currently fill Presets; compared ordinally with the trimmed
    /// current name to skip reloading, and null while generic fallback presets are shown.
    /// </summary>
    private string? _loadedCatalogPrinterName;
    /// <summary>
    /// Bumped by every catalog request, including design-only ones; a load applies its result only
    /// if its captured value is still current, so the latest request wins.
    /// </summary>
    private int _paperCatalogRequestVersion;

    public PaperPageViewModel(
        NewLabelDefinition definition,
        IPrinterService printerService)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(printerService);

        _definition = definition;
        _settings = definition.Paper;
        _printerService = printerService;

        Presets = new ObservableCollection<PaperPreset>();
        OrientationOptions = new ObservableCollection<PaperOrientation>
        {
            PaperOrientation.Portrait,
            PaperOrientation.Landscape,
        };
        SwapDimensionsCommand = new RelayCommand(
            ExecuteSwapDimensions,
            CanExecuteSwapDimensions);

        // Builds the preset shell before selecting, because GetUserDefinedPreset uses First and
        // would throw on an empty list; driver sizes are requested only from
        // RefreshFromDefinition.
        PrepareCurrentSettingsForDisplay(resetPresets: true);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<PaperPreset> Presets { get; }

    public ObservableCollection<PaperOrientation> OrientationOptions { get; }

    public RelayCommand SwapDimensionsCommand { get; }

    public bool IsLoadingPaperCatalog
    {
        get => _isLoadingPaperCatalog;
        private set
        {
            if (_isLoadingPaperCatalog == value)
            {
                return;
            }

            _isLoadingPaperCatalog = value;
            OnPropertyChanged(nameof(IsLoadingPaperCatalog));
            OnPropertyChanged(nameof(IsPresetSelectionEnabled));
            OnPropertyChanged(nameof(PaperCatalogMessage));
            // Makes WPF re-run CanExecute for commands, such as the swap command that depends on
            // IsValid.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsPresetSelectionEnabled => !IsLoadingPaperCatalog && Presets.Count > 0;

    public PaperPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            // PaperPreset is a record, so equality is by value: two entries with the same name,
            // sizes and flags count as the same selection.
            if (Equals(_selectedPreset, value))
            {
                return;
            }

            _selectedPreset = value;
            OnPropertyChanged(nameof(SelectedPreset));

            // A null value, for example while the bound list is cleared, only clears the selection
            // and leaves the settings unchanged.
            if (value is not null)
            {
                ApplyPreset(value);
            }
        }
    }

    public string WidthText
    {
        get => _widthText;
        set
        {
            if (_widthText == value)
            {
                return;
            }

            _widthText = value;
            OnPropertyChanged(nameof(WidthText));
            // The text is stored before validation, so invalid text stays visible with an error
            // while _settings keeps the last valid width.
            ValidateAndApplyWidth();
            OnPropertyChanged(nameof(PaperSizeText));
            OnPropertyChanged(nameof(DesignSizeText));
            OnPropertyChanged(nameof(PreviewWidth));
            OnPropertyChanged(nameof(PreviewHeight));
            OnPropertyChanged(nameof(IsValid));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string HeightText
    {
        get => _heightText;
        set
        {
            if (_heightText == value)
            {
                return;
            }

            _heightText = value;
            OnPropertyChanged(nameof(HeightText));
            ValidateAndApplyHeight();
            OnPropertyChanged(nameof(PaperSizeText));
            OnPropertyChanged(nameof(DesignSizeText));
            OnPropertyChanged(nameof(PreviewWidth));
            OnPropertyChanged(nameof(PreviewHeight));
            OnPropertyChanged(nameof(IsValid));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public PaperOrientation SelectedOrientation
    {
        // Orientation has no backing field here; it lives only in the shared settings.
        get => _settings.Orientation;
        set
        {
            if (_settings.Orientation == value)
            {
                return;
            }

            _settings.Orientation = value;
            OnPropertyChanged(nameof(SelectedOrientation));
            OnPropertyChanged(nameof(OrientationText));
            OnPropertyChanged(nameof(IsPortraitSelected));
            OnPropertyChanged(nameof(IsLandscapeSelected));
            // The design size and preview depend on orientation through PaperGeometry, so they are
            // raised too; the physical PaperSizeText does not change.
            OnPropertyChanged(nameof(DesignSizeText));
            OnPropertyChanged(nameof(PreviewWidth));
            OnPropertyChanged(nameof(PreviewHeight));
        }
    }

    public string? WidthError
    {
        get => _widthError;
        private set
        {
            if (_widthError == value)
            {
                return;
            }

            _widthError = value;
            OnPropertyChanged(nameof(WidthError));
            OnPropertyChanged(nameof(HasWidthError));
            OnPropertyChanged(nameof(IsValid));
        }
    }

    public string? HeightError
    {
        get => _heightError;
        private set
        {
            if (_heightError == value)
            {
                return;
            }

            _heightError = value;
            OnPropertyChanged(nameof(HeightError));
            OnPropertyChanged(nameof(HasHeightError));
            OnPropertyChanged(nameof(IsValid));
        }
    }

    public bool HasWidthError => !string.IsNullOrWhiteSpace(WidthError);

    public bool HasHeightError => !string.IsNullOrWhiteSpace(HeightError);

    /// <summary>
    /// Both checks are needed because _settings keeps the last parsed values: the error flags
    /// report text that is invalid now, the positive sizes report settings that were never validly
    /// set.
    /// </summary>
    public bool IsValid
    {
        get
        {
            return !HasWidthError &&
                   !HasHeightError &&
                   _settings.Width > 0D &&
                   _settings.Height > 0D;
        }
    }

    public bool IsUserDefined => _settings.IsUserDefined;

    /// <summary>
    /// Also raised after each valid width or height change; an orientation outside the two shown
    /// gives an empty string.
    /// </summary>
    public string OrientationText => SelectedOrientation switch
    {
        PaperOrientation.Portrait => UiLanguageService.GetString("Wizard_Paper_Portrait"),
        PaperOrientation.Landscape => UiLanguageService.GetString("Wizard_Paper_Landscape"),
        _ => string.Empty,
    };

    public string PaperSizeText
    {
        get
        {
            // "0.##" keeps up to two decimals, so 100.08 shows as "100.08" and 101.6 as "101.6",
            // in the current culture.
            return IsValid
                ? $"{_settings.Width:0.##} × {_settings.Height:0.##} mm"
                : UiLanguageService.GetString("Wizard_Paper_InvalidPaperSize");
        }
    }

    public string DesignSizeText
    {
        get
        {
            return IsValid
                ? $"{PaperGeometry.GetDesignWidth(_settings):0.##} × {PaperGeometry.GetDesignHeight(_settings):0.##} mm"
                : UiLanguageService.GetString("Wizard_Paper_InvalidDesignSize");
        }
    }

    /// <summary>
    /// Priority is loading, then no printer, then whether driver sizes exist; during loading the
    /// trimmed name is shown, afterwards the raw PrinterName.
    /// </summary>
    public string PaperCatalogMessage
    {
        get
        {
            string? printerName = GetCatalogPrinterName();

            if (IsLoadingPaperCatalog && !string.IsNullOrWhiteSpace(printerName))
            {
                return UiLanguageService.Format(
                    "Wizard_Paper_LoadingCatalog",
                    printerName);
            }

            if (_definition.Printer.DesignOnly ||
                string.IsNullOrWhiteSpace(_definition.Printer.PrinterName))
            {
                return UiLanguageService.GetString("Wizard_Paper_NoPrinterCatalog");
            }

            // Driver entries are the non-user-defined ones; during and after a load that added
            // nothing, only the user-defined entry exists and the no-sizes message is chosen.
            bool hasDriverSizes = Presets.Any(
                preset => !preset.IsUserDefined);

            return hasDriverSizes
                ? UiLanguageService.Format(
                    "Wizard_Paper_DriverCatalog",
                    _definition.Printer.PrinterName)
                : UiLanguageService.Format(
                    "Wizard_Paper_DriverNoSizes",
                    _definition.Printer.PrinterName);
        }
    }

    public void RefreshFromDefinition()
    {
        // Do not clear the collection or reselect here.
        // EnsurePaperCatalogAsync detects the new printer and performs the single
        // replacement when the asynchronous driver catalog has loaded.
        PrepareCurrentSettingsForDisplay(resetPresets: false);

        // The setters were bypassed while preparing the display, so every dependent property is
        // raised here by hand.
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(SelectedPreset));
        OnPropertyChanged(nameof(WidthText));
        OnPropertyChanged(nameof(HeightText));
        OnPropertyChanged(nameof(WidthError));
        OnPropertyChanged(nameof(HeightError));
        OnPropertyChanged(nameof(HasWidthError));
        OnPropertyChanged(nameof(HasHeightError));
        OnPropertyChanged(nameof(SelectedOrientation));
        OnPropertyChanged(nameof(OrientationText));
        OnPropertyChanged(nameof(IsPortraitSelected));
        OnPropertyChanged(nameof(IsLandscapeSelected));
        OnPropertyChanged(nameof(IsUserDefined));
        OnPropertyChanged(nameof(PaperSizeText));
        OnPropertyChanged(nameof(DesignSizeText));
        OnPropertyChanged(nameof(PaperCatalogMessage));
        OnPropertyChanged(nameof(PreviewWidth));
        OnPropertyChanged(nameof(PreviewHeight));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(IsPresetSelectionEnabled));
        CommandManager.InvalidateRequerySuggested();

        // The task is discarded, so the load finishes after this method returns; without
        // ConfigureAwait the continuation resumes on the captured context, which lets it change
        // Presets when called from the UI thread.
        _ = EnsurePaperCatalogAsync();
    }

    public double PreviewWidth => CalculatePreviewSize().Width;

    public double PreviewHeight => CalculatePreviewSize().Height;

    private void PrepareCurrentSettingsForDisplay(bool resetPresets)
    {
        if (resetPresets || Presets.Count == 0)
        {
            ResetPresetShell();
        }

        // Backing fields are written directly so no setter runs validation or
        // HandleManualDimensionChange, which would overwrite the saved paper name.
        _widthText = FormatDimension(_settings.Width);
        _heightText = FormatDimension(_settings.Height);

        // Display the saved size immediately, even before the asynchronous
        // driver catalog has appeared.
        RefreshValidationErrorsOnly();
        // No notification here: in the constructor nobody listens yet, and RefreshFromDefinition
        // raises SelectedPreset itself afterwards.
        SelectPresetForCurrentSettings(notify: false);
    }

    private void RefreshValidationErrorsOnly()
    {
        // Only the error strings are recomputed; parsed values are discarded and _settings is left
        // as loaded.
        _widthError = TryParseDimension(
            _widthText,
            out _,
            out string? widthError)
            ? null
            : widthError;

        _heightError = TryParseDimension(
            _heightText,
            out _,
            out string? heightError)
            ? null
            : heightError;
    }

    /// <summary>
    /// Null means there is no catalog to load, either design-only or a blank name; otherwise the
    /// trimmed name serves as the catalog key.
    /// </summary>
    private string? GetCatalogPrinterName()
    {
        if (_definition.Printer.DesignOnly)
        {
            return null;
        }

        string? printerName = _definition.Printer.PrinterName;

        return string.IsNullOrWhiteSpace(printerName)
            ? null
            : printerName.Trim();
    }

    private void ResetPresetShell()
    {
        Presets.Clear();

        // With a printer the shell holds only the user-defined entry, leaving the driver sizes to
        // fill the rest.
        if (GetCatalogPrinterName() is null)
        {
            AddCommonFallbackPresets();
        }

        AddUserDefinedPreset();
    }

    /// <summary>
    /// Runs just before a driver load so sizes from a previous printer vanish; the selection falls
    /// back to the user-defined entry, the only one left.
    /// </summary>
    private void ResetPresetShellForDriverLoad()
    {
        Presets.Clear();
        AddUserDefinedPreset();
        SelectPresetForCurrentSettings(notify: true);
        NotifyPresetCatalogChanged();
    }

    private void AddUserDefinedPreset()
    {
        // Keeps exactly one user-defined entry, which GetUserDefinedPreset relies on.
        if (Presets.Any(preset => preset.IsUserDefined))
        {
            return;
        }

        // Zero sizes are never applied: ApplyPreset and all matching skip user-defined entries.
        Presets.Add(new PaperPreset(
            UiLanguageService.GetString("Wizard_Paper_UserDefined"),
            0D,
            0D,
            IsUserDefined: true));
    }

    private async Task EnsurePaperCatalogAsync()
    {
        string? printerName = GetCatalogPrinterName();

        if (printerName is null)
        {
            // Design-only use has no physical printer catalog. The shell already
            // contains typical generic label stocks and the user-defined choice.
            Interlocked.Increment(ref _paperCatalogRequestVersion);
            _loadedCatalogPrinterName = null;
            IsLoadingPaperCatalog = false;

            Presets.Clear();
            AddCommonFallbackPresets();
            AddUserDefinedPreset();

            SelectPresetForCurrentSettings(notify: true);
            NotifyPresetCatalogChanged();
            return;
        }

        // Same printer already loaded and not loading: only reselect. A load still running for the
        // same printer falls through and is superseded by a new request.
        if (string.Equals(
                _loadedCatalogPrinterName,
                printerName,
                StringComparison.Ordinal) &&
            !IsLoadingPaperCatalog)
        {
            SelectPresetForCurrentSettings(notify: true);
            NotifyPresetCatalogChanged();
            return;
        }

        int requestVersion = Interlocked.Increment(ref _paperCatalogRequestVersion);
        _loadedCatalogPrinterName = null;
        IsLoadingPaperCatalog = true;
        ResetPresetShellForDriverLoad();

        try
        {
            // Both driver queries run on the thread pool to keep the UI responsive; if either
            // throws, the exception leaves the method after finally, with Presets still the
            // user-defined shell.
            PaperCatalogLoadResult result =
                await Task.Run(() => new PaperCatalogLoadResult(
                    _printerService.GetDefaultPaperSize(printerName),
                    _printerService.GetSupportedPaperSizes(printerName)));

            // Example: switching from printer A to B bumps the version to 2, so A's load returning
            // with version 1 exits here without touching Presets.
            if (requestVersion != _paperCatalogRequestVersion ||
                !string.Equals(
                    GetCatalogPrinterName(),
                    printerName,
                    StringComparison.Ordinal))
            {
                return;
            }

            Presets.Clear();

            if (result.DefaultPaper is not null)
            {
                // Added first so it takes the top slot flagged as the printer default.
                AddDriverPreset(result.DefaultPaper, isPrinterDefault: true);
            }

            foreach (PrinterPaperSize paperSize in result.DriverSizes)
            {
                bool isPrinterDefault = false;

                // The default usually also appears in the supported list; AddDriverPreset then
                // finds the existing entry instead of adding a duplicate.
                if (result.DefaultPaper is not null &&
                    PaperSizesMatch(paperSize, result.DefaultPaper))
                {
                    isPrinterDefault = true;
                }

                AddDriverPreset(paperSize, isPrinterDefault);
            }

            AddUserDefinedPreset();

            _loadedCatalogPrinterName = printerName;
            SelectPresetForCurrentSettings(notify: true);
            NotifyPresetCatalogChanged();
        }
        finally
        {
            // Only the newest request clears the flag; a stale one leaves the loading state to the
            // request that replaced it.
            if (requestVersion == _paperCatalogRequestVersion)
            {
                IsLoadingPaperCatalog = false;
            }
        }
    }

    private void SelectPresetForCurrentSettings(bool notify)
    {
        // Falls back to the user-defined entry when no listed size matches the settings.
        PaperPreset? preset =
            FindMatchingPreset() ??
            GetUserDefinedPreset();

        if (Equals(_selectedPreset, preset))
        {
            return;
        }

        _selectedPreset = preset;

        if (notify)
        {
            OnPropertyChanged(nameof(SelectedPreset));
        }
    }

    private void NotifyPresetCatalogChanged()
    {
        OnPropertyChanged(nameof(Presets));
        OnPropertyChanged(nameof(IsPresetSelectionEnabled));
        OnPropertyChanged(nameof(PaperCatalogMessage));
    }

    private void AddDriverPreset(
        PrinterPaperSize paperSize,
        bool isPrinterDefault)
    {
        // Deduplicates by size within tolerance and ignores names: driver sizes 100.08 × 50.04 and
        // 100 × 50 become one entry keeping the first name.
        PaperPreset? existing = Presets.FirstOrDefault(preset =>
            !preset.IsUserDefined &&
            AreEqual(preset.Width, paperSize.WidthMm) &&
            AreEqual(preset.Height, paperSize.HeightMm));

        if (existing is not null)
        {
            if (isPrinterDefault && !existing.IsPrinterDefault)
            {
                int index = Presets.IndexOf(existing);
                // Records are immutable, so the element is replaced with a flagged copy at the
                // same index.
                Presets[index] = existing with { IsPrinterDefault = true };
            }

            return;
        }

        var preset = new PaperPreset(
            paperSize.Name,
            paperSize.WidthMm,
            paperSize.HeightMm,
            IsUserDefined: false,
            IsPrinterDefault: isPrinterDefault);

        if (isPrinterDefault)
        {
            // Defaults go to the top; since the default is added before the list, later matches
            // reach the existing-entry branch instead.
            Presets.Insert(0, preset);
        }
        else
        {
            Presets.Add(preset);
        }
    }

    private void AddCommonFallbackPresets()
    {
        // Fixed English names, unlike the localized user-defined entry; sizes are width × height
        // in millimetres, with 25.4 mm per inch giving 101.6 × 152.4 for 4 × 6 inch and 215.9 ×
        // 279.4 for Letter.
        Presets.Add(new PaperPreset("100 × 50 mm Label", 100D, 50D));
        Presets.Add(new PaperPreset("100 × 150 mm Shipping Label", 100D, 150D));
        Presets.Add(new PaperPreset("80 × 50 mm Label", 80D, 50D));
        Presets.Add(new PaperPreset("60 × 40 mm Label", 60D, 40D));
        Presets.Add(new PaperPreset("50 × 30 mm Label", 50D, 30D));
        Presets.Add(new PaperPreset("40 × 30 mm Label", 40D, 30D));
        Presets.Add(new PaperPreset("A4", 210D, 297D));
        Presets.Add(new PaperPreset("A5", 148D, 210D));
        Presets.Add(new PaperPreset("Letter", 215.9D, 279.4D));
        Presets.Add(new PaperPreset("4 × 6 inch", 101.6D, 152.4D));
    }

    private PaperPreset? FindMatchingPreset()
    {
        // The first pass also requires the saved name, case-insensitively, so when several presets
        // share a size within tolerance the saved choice wins; otherwise the first size match in
        // list order.
        PaperPreset? exactMatch = Presets.FirstOrDefault(preset =>
            !preset.IsUserDefined &&
            string.Equals(preset.Name, _settings.Name, StringComparison.OrdinalIgnoreCase) &&
            AreEqual(preset.Width, _settings.Width) &&
            AreEqual(preset.Height, _settings.Height));

        if (exactMatch is not null)
        {
            return exactMatch;
        }

        return Presets.FirstOrDefault(preset =>
            !preset.IsUserDefined &&
            AreEqual(preset.Width, _settings.Width) &&
            AreEqual(preset.Height, _settings.Height));
    }

    private PaperPreset GetUserDefinedPreset()
        => Presets.First(preset => preset.IsUserDefined);

    /// <summary>
    /// Compares width with width and height with height, never rotated, so 50 × 100 does not match
    /// 100 × 50.
    /// </summary>
    private static bool PaperSizesMatch(
        PrinterPaperSize first,
        PrinterPaperSize second)
        => AreEqual(first.WidthMm, second.WidthMm) &&
           AreEqual(first.HeightMm, second.HeightMm);

    private void ApplyPreset(PaperPreset preset)
    {
        if (_isUpdatingFromPreset)
        {
            return;
        }

        _isUpdatingFromPreset = true;

        try
        {
            // Name and flag are set before the text setters, whose validation writes the numeric
            // sizes; a user-defined choice keeps the current dimensions and only changes the flag
            // and name.
            _settings.Name = preset.Name;
            _settings.IsUserDefined = preset.IsUserDefined;

            if (!preset.IsUserDefined)
            {
                WidthText = FormatDimension(preset.Width);
                HeightText = FormatDimension(preset.Height);
            }

            OnPropertyChanged(nameof(IsUserDefined));
            OnPropertyChanged(nameof(PaperSizeText));
            OnPropertyChanged(nameof(DesignSizeText));
            OnPropertyChanged(nameof(OrientationText));
        }
        finally
        {
            _isUpdatingFromPreset = false;
        }
    }

    private void ValidateAndApplyWidth()
    {
        if (!TryParseDimension(WidthText, out double value, out string? error))
        {
            WidthError = error;
            return;
        }

        WidthError = null;
        // _settings changes only on valid text, so an invalid entry never clears the last good
        // size.
        _settings.Width = value;
        HandleManualDimensionChange();
        OnPropertyChanged(nameof(OrientationText));
    }

    private void ValidateAndApplyHeight()
    {
        if (!TryParseDimension(HeightText, out double value, out string? error))
        {
            HeightError = error;
            return;
        }

        HeightError = null;
        _settings.Height = value;
        HandleManualDimensionChange();
        OnPropertyChanged(nameof(OrientationText));
    }

    private void HandleManualDimensionChange()
    {
        if (_isUpdatingFromPreset)
        {
            return;
        }

        // Manual entry is a first-class paper-selection action. When the dimensions
        // match a printer or standard preset, select it so the printer driver can
        // print the requested physical media size instead of leaving the label on
        // the printer's implicit default paper.
        PaperPreset? matchingPreset = Presets.FirstOrDefault(preset =>
            !preset.IsUserDefined &&
            AreEqual(preset.Width, _settings.Width) &&
            AreEqual(preset.Height, _settings.Height));

        if (matchingPreset is not null)
        {
            _settings.Name = matchingPreset.Name;
            _settings.IsUserDefined = false;

            if (!Equals(_selectedPreset, matchingPreset))
            {
                _selectedPreset = matchingPreset;
                OnPropertyChanged(nameof(SelectedPreset));
            }
        }
        else
        {
            PaperPreset userDefinedPreset = GetUserDefinedPreset();
            // The stored paper name becomes the localized user-defined label.
            _settings.Name = userDefinedPreset.Name;
            _settings.IsUserDefined = true;

            if (!Equals(_selectedPreset, userDefinedPreset))
            {
                _selectedPreset = userDefinedPreset;
                OnPropertyChanged(nameof(SelectedPreset));
            }
        }

        OnPropertyChanged(nameof(IsUserDefined));
    }

    private void ExecuteSwapDimensions(object? parameter)
    {
        if (!IsValid)
        {
            return;
        }

        // Width is set first, so matching briefly sees an intermediate size. Example: 100 × 50
        // becomes 50 × 50, then 50 × 100, which matches no fallback preset and ends on the
        // user-defined entry.
        string previousWidth = WidthText;
        WidthText = HeightText;
        HeightText = previousWidth;
    }

    private bool CanExecuteSwapDimensions(object? parameter) => IsValid;

    private static bool TryParseDimension(
        string? text,
        out double value,
        out string? error)
    {
        value = 0D;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = UiLanguageService.GetString("Wizard_Validation_ValueRequired");
            return false;
        }

        // Current culture first, then invariant: under a comma-decimal culture "100,5" parses
        // first time, while "100.5" fails there because Float allows no group separators and then
        // parses invariantly as 100.5.
        bool parsed = double.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            CultureInfo.CurrentCulture,
            out value);

        if (!parsed)
        {
            parsed = double.TryParse(
                text,
                System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        if (!parsed)
        {
            error = UiLanguageService.GetString("Wizard_Validation_ValidNumber");
            return false;
        }

        // The range is inclusive: 1 and 2000 pass, 2000.01 gets the maximum-size error.
        if (value < MinimumPaperSize)
        {
            error = UiLanguageService.Format(
                "Wizard_Paper_MinimumSize",
                MinimumPaperSize);
            return false;
        }

        if (value > MaximumPaperSize)
        {
            error = UiLanguageService.Format(
                "Wizard_Paper_MaximumSize",
                MaximumPaperSize);
            return false;
        }

        return true;
    }

    private (double Width, double Height) CalculatePreviewSize()
    {
        if (!IsValid)
        {
            // Fixed 18 × 18 placeholder while the size is invalid.
            return (18D, 18D);
        }

        // Design dimensions depend on orientation, so the preview turns with it.
        double surfaceWidth = PaperGeometry.GetDesignWidth(_settings);
        double surfaceHeight = PaperGeometry.GetDesignHeight(_settings);

        PreviewSize preview = WizardPreviewMetrics.Calculate(
            surfaceWidth,
            surfaceHeight);

        return (preview.Width, preview.Height);
    }

    private static bool AreEqual(double first, double second)
        => Math.Abs(first - second) <= MediaMatchToleranceMm;

    private static string FormatDimension(double value)
    {
        // Uses the current culture so the text parses again on TryParseDimension's first attempt,
        // e.g. 215.9 shows as "215,9" under a comma-decimal culture.
        return value.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }


    /// <summary>
    /// Radio-button binding: false is ignored because the other button's true already changes the
    /// orientation.
    /// </summary>
    public bool IsPortraitSelected
    {
        get => SelectedOrientation == PaperOrientation.Portrait;
        set
        {
            if (value)
            {
                SelectedOrientation = PaperOrientation.Portrait;
            }
        }
    }

    public bool IsLandscapeSelected
    {
        get => SelectedOrientation == PaperOrientation.Landscape;
        set
        {
            if (value)
            {
                SelectedOrientation = PaperOrientation.Landscape;
            }
        }
    }

    /// <summary>
    /// Carries both driver results from the worker thread back to the UI continuation.
    /// </summary>
    private sealed record PaperCatalogLoadResult(
        PrinterPaperSize? DefaultPaper,
        IReadOnlyList<PrinterPaperSize> DriverSizes);
}
