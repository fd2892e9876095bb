/*
 * Edits per-printer calibration profiles: printer names are gathered on a worker thread, a
 * preferred printer is chosen, and its stored profile is copied into the editor controls while a
 * clone of it is kept as the baseline for spotting unsaved changes. The flags _isLoadingProfile,
 * _isLoadingPrinters and _isRevertingPrinterSelection mute the change handlers while the code
 * itself writes to controls. Switching printers, closing the window and printing a test all go
 * through the unsaved-change check, which can prompt and save first. A test print builds a
 * calibration document from either the given source document or a standalone source made from the
 * printer's paper size and resolution, then prints one copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;

namespace TalviRen.App.Views.Windows;

public partial class PrinterProfilesWindow : Window
{
    /// <summary>
    /// Fallback step for the +/- buttons when the selected step item has no positive numeric Tag.
    /// </summary>
    private const double DefaultCalibrationStepMm = 0.1d;
    private readonly IPrinterService _printerService;
    private readonly PrinterProfileStore _profileStore;
    private readonly ILabelPrintService _printService;
    /// <summary>
    /// When null, the calibration test is built from the printer's own default paper size and
    /// resolution instead.
    /// </summary>
    private readonly TalviRen.Core.Documents.LabelDocument? _sourceDocument;
    private readonly string? _initialPrinterName;
    /// <summary>
    /// True while code writes profile values into the controls, so change handlers and
    /// HasUnsavedChanges ignore those writes.
    /// </summary>
    private bool _isLoadingProfile;
    /// <summary>
    /// Also blocks a second LoadPrintersAsync from starting while one is running.
    /// </summary>
    private bool _isLoadingPrinters;
    /// <summary>
    /// Set only while RestoreActivePrinterSelection puts back the previous printer, so
    /// SelectionChanged does not treat that as a user switch.
    /// </summary>
    private bool _isRevertingPrinterSelection;
    /// <summary>
    /// The printer whose profile is in the editor; it can differ from the combo box selection while
    /// a switch is still being confirmed.
    /// </summary>
    private string? _activePrinterName;
    /// <summary>
    /// Baseline for dirty checks, replaced on every load and save; null means no profile is open
    /// for editing.
    /// </summary>
    private PrinterCalibrationProfile? _loadedProfile;

    public PrinterProfilesWindow(
        IPrinterService printerService,
        string? initialPrinterName = null,
        ILabelPrintService? printService = null,
        TalviRen.Core.Documents.LabelDocument? sourceDocument = null)
    {
        _printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
        _profileStore = new PrinterProfileStore();
        // The profile store is always created here, while the print service can be supplied by the
        // caller.
        _printService = printService ?? new LabelPrintService();
        _sourceDocument = sourceDocument;
        _initialPrinterName = initialPrinterName;
        InitializeComponent();
        Loaded += PrinterProfilesWindow_Loaded;
        Closed += PrinterProfilesWindow_Closed;
        // Static event, unsubscribed in the Closed handler so the service stops holding this
        // window.
        UiLanguageService.LanguageChanged += OnLanguageChanged;
        // The editor stays disabled until a printer's profile has been loaded.
        SetEditorEnabled(false);
    }

    /// <summary>
    /// Set to true after any successful save or reset and never set back to false.
    /// </summary>
    public bool ProfileChanged { get; private set; }

    private string? SelectedPrinterName => PrinterComboBox.SelectedItem as string;

    /// <summary>
    /// Parses the item's Tag with invariant culture, so "0.5" reads as 0.5 whatever the UI culture
    /// is.
    /// </summary>
    private double CalibrationStepMm
    {
        get
        {
            if (CalibrationStepComboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && value > 0d)
            {
                return value;
            }

            return DefaultCalibrationStepMm;
        }
    }

    private async void PrinterProfilesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the rest of the work on the UI thread, which owns the
        // controls.
        await LoadPrintersAsync().ConfigureAwait(true);
    }

    private async Task LoadPrintersAsync()
    {
        if (_isLoadingPrinters)
        {
            return;
        }

        _isLoadingPrinters = true;
        Cursor = System.Windows.Input.Cursors.Wait;
        PrinterComboBox.IsEnabled = false;
        PrinterLoadingProgressBar.Visibility = Visibility.Visible;
        PrinterLoadingTextBlock.Visibility = Visibility.Visible;
        SetEditorEnabled(false);

        try
        {
            // Every printer and store lookup runs on the thread pool so slow enumeration does not
            // freeze the window; results return in a record because controls cannot be touched
            // there.
            var loadResult = await Task.Run(() =>
            {
                var installedPrinterNames = _printerService.GetInstalledPrinterNames();
                var savedProfileNames = _profileStore.GetSavedProfiles()
                    .Select(profile => profile.PrinterName)
                    .ToArray();
                var lastUsedPrinterName = _printerService.GetLastUsedPrinterName();
                var defaultPrinterName = _printerService.GetDefaultPrinterName();
                return new PrinterListLoadResult(
                    installedPrinterNames,
                    savedProfileNames,
                    lastUsedPrinterName,
                    defaultPrinterName);
            }).ConfigureAwait(true);

            // Joins installed printers with printers that only have saved profiles, so those
            // profiles can still be edited; blanks are dropped and names are deduplicated ignoring
            // case. Distinct keeps the first spelling it sees, so installed "Zebra" beats saved
            // "zebra".
            var printerNames = loadResult.InstalledPrinterNames
                .Concat(loadResult.SavedProfileNames)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .ToList();
            PrinterComboBox.ItemsSource = printerNames;

            // Order of preference: the caller's printer, then the last used, then the system
            // default, then the first in the list.
            var preferredPrinterName = FindPrinter(printerNames, _initialPrinterName)
                ?? FindPrinter(printerNames, loadResult.LastUsedPrinterName)
                ?? FindPrinter(printerNames, loadResult.DefaultPrinterName)
                ?? printerNames.FirstOrDefault();

            // SelectionChanged fires here but returns early because _isLoadingPrinters is still
            // true, so the profile is loaded explicitly below.
            PrinterComboBox.SelectedItem = preferredPrinterName;
            if (preferredPrinterName is null)
            {
                _activePrinterName = null;
                _loadedProfile = null;
                SetEditorEnabled(false);
                StatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_NoPrinters");
                UpdateDirtyState();
            }
            else
            {
                LoadSelectedProfile(preferredPrinterName);
            }
        }
        catch
        {
            // Any failure in the lookups is swallowed; the editor stays disabled and the status
            // line shows the failure.
            _activePrinterName = null;
            _loadedProfile = null;
            SetEditorEnabled(false);
            StatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_LoadFailed");
        }
        finally
        {
            _isLoadingPrinters = false;
            Cursor = null;
            PrinterLoadingProgressBar.Visibility = Visibility.Collapsed;
            PrinterLoadingTextBlock.Visibility = Visibility.Collapsed;
            // The combo box is re-enabled only when there is something to pick.
            PrinterComboBox.IsEnabled = PrinterComboBox.Items.Count > 0;
        }
    }

    /// <summary>
    /// Returns the list's own spelling of a case-insensitive match; a blank target yields null so
    /// the caller's next fallback is tried.
    /// </summary>
    private static string? FindPrinter(IEnumerable<string> printerNames, string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        return printerNames.FirstOrDefault(name => string.Equals(name, target, StringComparison.OrdinalIgnoreCase));
    }

    private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by the code itself.
        if (_isLoadingPrinters || _isRevertingPrinterSelection)
        {
            return;
        }

        var selectedPrinterName = SelectedPrinterName;
        // Picking the printer already in the editor does nothing.
        if (string.Equals(selectedPrinterName, _activePrinterName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // On Cancel or a failed save, the combo box is set back so the selection matches the
        // editor.
        if (!TryLeaveCurrentProfile("PrinterProfiles_UnsavedSwitch"))
        {
            RestoreActivePrinterSelection();
            return;
        }

        LoadSelectedProfile(selectedPrinterName);
    }

    /// <summary>
    /// True when the editor state may be dropped: no changes, the user chose No, or chose Yes and
    /// the save worked. False on Cancel or when saving fails. Yes is the default button.
    /// </summary>
    private bool TryLeaveCurrentProfile(string messageResourceKey)
    {
        if (!HasUnsavedChanges())
        {
            return true;
        }

        // Passing an empty name here cannot happen in practice, because HasUnsavedChanges is false
        // without an active printer.
        var printerName = _activePrinterName ?? string.Empty;
        var result = MessageBox.Show(this,
            UiLanguageService.Format(messageResourceKey, printerName),
            UiLanguageService.GetString("PrinterProfiles_Title"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        if (result == MessageBoxResult.Cancel)
        {
            return false;
        }

        if (result == MessageBoxResult.No)
        {
            return true;
        }

        return TrySaveCurrentProfile();
    }

    private void RestoreActivePrinterSelection()
    {
        // The try/finally guarantees the flag is cleared even if setting the selection throws.
        _isRevertingPrinterSelection = true;
        try
        {
            PrinterComboBox.SelectedItem = _activePrinterName;
        }
        finally
        {
            _isRevertingPrinterSelection = false;
        }
    }

    private void LoadSelectedProfile(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            _activePrinterName = null;
            _loadedProfile = null;
            SetEditorEnabled(false);
            UpdateDirtyState();
            return;
        }

        // Set before any control is written, so TextChanged and Checked handlers skip these
        // writes.
        _isLoadingProfile = true;
        try
        {
            _activePrinterName = printerName;
            SetEditorEnabled(true);
            var profile = _profileStore.GetProfile(printerName);
            // The baseline is the Clone() result rather than the instance that fills the controls.
            _loadedProfile = profile.Clone();
            EnabledCheckBox.IsChecked = profile.IsEnabled;
            GdiCompatibilityCheckBox.IsChecked = profile.UseGdiCompatibilityPrinting;
            OppositeFeedDirectionCheckBox.IsChecked = profile.UseOppositePhysicalFeedDirection;
            XOffsetTextBox.Text = FormatNumber(profile.XOffsetMm);
            YOffsetTextBox.Text = FormatNumber(profile.YOffsetMm);
            WidthAdjustmentTextBox.Text = FormatNumber(profile.WidthAdjustmentMm);
            HeightAdjustmentTextBox.Text = FormatNumber(profile.HeightAdjustmentMm);
            CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_GuidedCalibrationReady");
            // RefreshStatusText reads _loadedProfile, so it must come after that field is set.
            RefreshStatusText();
        }
        finally
        {
            _isLoadingProfile = false;
        }

        // Runs after the flag is cleared, because HasUnsavedChanges always reports false while
        // loading.
        UpdateDirtyState();
    }

    /// <summary>
    /// Shared by the TextChanged, Checked and Unchecked events of every editor field.
    /// </summary>
    private void EditorValueChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingProfile || _isLoadingPrinters)
        {
            return;
        }

        UpdateDirtyState();
    }

    private void UpdateDirtyState()
    {
        var hasChanges = HasUnsavedChanges();
        UnsavedTextBlock.Visibility = hasChanges ? Visibility.Visible : Visibility.Collapsed;
        // Save is enabled only when a printer is active and something differs from the baseline.
        SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(_activePrinterName) && hasChanges;
    }

    private bool HasUnsavedChanges()
    {
        if (_isLoadingProfile || _loadedProfile is null || string.IsNullOrWhiteSpace(_activePrinterName))
        {
            return false;
        }

        // Text that does not parse or lies out of range (offsets ±20 mm, size adjustments ±10 mm)
        // counts as a change, which keeps Save enabled and makes switching or closing prompt, so
        // the user meets the validation message.
        if (!TryReadMillimeters(XOffsetTextBox.Text, -20d, 20d, out var xOffset)
            || !TryReadMillimeters(YOffsetTextBox.Text, -20d, 20d, out var yOffset)
            || !TryReadMillimeters(WidthAdjustmentTextBox.Text, -10d, 10d, out var widthAdjustment)
            || !TryReadMillimeters(HeightAdjustmentTextBox.Text, -10d, 10d, out var heightAdjustment))
        {
            return true;
        }

        // An indeterminate checkbox is read as unchecked.
        return _loadedProfile.IsEnabled != (EnabledCheckBox.IsChecked ?? false)
            || _loadedProfile.UseGdiCompatibilityPrinting != (GdiCompatibilityCheckBox.IsChecked ?? false)
            || _loadedProfile.UseOppositePhysicalFeedDirection != (OppositeFeedDirectionCheckBox.IsChecked ?? false)
            || !AreClose(_loadedProfile.XOffsetMm, xOffset)
            || !AreClose(_loadedProfile.YOffsetMm, yOffset)
            || !AreClose(_loadedProfile.WidthAdjustmentMm, widthAdjustment)
            || !AreClose(_loadedProfile.HeightAdjustmentMm, heightAdjustment);
    }

    private static bool AreClose(double left, double right)
    {
        // The tolerance absorbs noise from the "0.###" round trip: 0.1 + 0.2 gives
        // 0.30000000000000004, which displays as "0.3" and still compares equal to 0.3.
        return Math.Abs(left - right) < 0.0001d;
    }

    /// <summary>
    /// Each +/- button moves its field by the selected step, within the same limits that validation
    /// uses.
    /// </summary>
    private void XOffsetUpButton_Click(object sender, RoutedEventArgs e) => AdjustValue(XOffsetTextBox, CalibrationStepMm, -20d, 20d);
    private void XOffsetDownButton_Click(object sender, RoutedEventArgs e) => AdjustValue(XOffsetTextBox, -CalibrationStepMm, -20d, 20d);
    private void YOffsetUpButton_Click(object sender, RoutedEventArgs e) => AdjustValue(YOffsetTextBox, CalibrationStepMm, -20d, 20d);
    private void YOffsetDownButton_Click(object sender, RoutedEventArgs e) => AdjustValue(YOffsetTextBox, -CalibrationStepMm, -20d, 20d);
    private void WidthAdjustmentUpButton_Click(object sender, RoutedEventArgs e) => AdjustValue(WidthAdjustmentTextBox, CalibrationStepMm, -10d, 10d);
    private void WidthAdjustmentDownButton_Click(object sender, RoutedEventArgs e) => AdjustValue(WidthAdjustmentTextBox, -CalibrationStepMm, -10d, 10d);
    private void HeightAdjustmentUpButton_Click(object sender, RoutedEventArgs e) => AdjustValue(HeightAdjustmentTextBox, CalibrationStepMm, -10d, 10d);
    private void HeightAdjustmentDownButton_Click(object sender, RoutedEventArgs e) => AdjustValue(HeightAdjustmentTextBox, -CalibrationStepMm, -10d, 10d);

    /// <summary>
    /// Blank or unparsable text starts from 0, trying current culture first and then invariant
    /// culture. The sum is rounded to three decimals and clamped: 19.95 + 0.1 = 20.05 becomes 20
    /// for an offset.
    /// </summary>
    private void AdjustValue(System.Windows.Controls.TextBox textBox, double delta, double minimum, double maximum)
    {
        double current = 0d;
        if (!string.IsNullOrWhiteSpace(textBox.Text))
        {
            var text = textBox.Text.Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out current)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out current))
            {
                current = 0d;
            }
        }

        var next = Math.Clamp(Math.Round(current + delta, 3, MidpointRounding.AwayFromZero), minimum, maximum);
        textBox.Text = FormatNumber(next);
        // Moves focus to the box and puts the caret at the end. TextChanged already updates the
        // dirty state, and the explicit call below repeats that.
        textBox.Focus();
        textBox.CaretIndex = textBox.Text.Length;
        textBox.SelectionLength = 0;
        UpdateDirtyState();
    }

    private async void PrintCalibrationTestButton_Click(object sender, RoutedEventArgs e)
    {
        var printerName = _activePrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return;
        }

        // Unsaved edits are saved first, because the profile used for the test is read back from
        // the store below, not from the editor. If the save fails, nothing prints.
        if (HasUnsavedChanges() && !TrySaveCurrentProfile())
        {
            return;
        }

        // Buttons and the printer combo box are locked during the async work so the printer cannot
        // change mid-print; the combo box's earlier state is kept for restoring.
        PrintCalibrationTestButton.IsEnabled = false;
        GuidedCorrectionButton.IsEnabled = false;
        var printerSelectionWasEnabled = PrinterComboBox.IsEnabled;
        PrinterComboBox.IsEnabled = false;
        CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationPreparing");

        try
        {
            var source = await GetCalibrationSourceDocumentAsync(printerName).ConfigureAwait(true);
            var profile = _profileStore.GetProfile(printerName);
            // The source document's resolution is reused only when it targets this same printer;
            // otherwise the printer service is asked on the thread pool.
            var printerResolutionDpi = string.Equals(source.Printer?.PrinterName, printerName, StringComparison.OrdinalIgnoreCase)
                ? source.Printer?.ResolutionDpi
                : await Task.Run(() => _printerService.GetDefaultPrinterResolutionDpi(printerName)).ConfigureAwait(true);
            var calibrationDocument = PrinterCalibrationTestDocumentFactory.Create(source, printerName, profile, printerResolutionDpi);
            CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.Format(
                "PrinterProfiles_CalibrationMedia",
                source.Layout.TemplateWidth,
                source.Layout.TemplateHeight);

            // Prints a single copy, called synchronously on the UI thread.
            var result = _printService.Print(calibrationDocument, printerName, 1);
            if (result.Cancelled)
            {
                CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationCancelled");
                return;
            }

            if (!result.Success)
            {
                MessageBox.Show(this,
                    result.Message ?? UiLanguageService.GetString("PrinterProfiles_CalibrationPrintFailed"),
                    UiLanguageService.GetString("PrinterProfiles_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationPrintFailed");
                return;
            }

            // The printer is recorded as last used only after a successful print.
            _printerService.SaveLastPrintSelection(printerName, 1);
            CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationPrinted");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                UiLanguageService.GetString("PrinterProfiles_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationPrintFailed");
        }
        finally
        {
            // Buttons are re-enabled from the current state rather than unconditionally, since
            // printers may be reloading or none may be active.
            var editorEnabled = !string.IsNullOrWhiteSpace(_activePrinterName) && !_isLoadingPrinters;
            PrintCalibrationTestButton.IsEnabled = editorEnabled;
            GuidedCorrectionButton.IsEnabled = editorEnabled;
            PrinterComboBox.IsEnabled = printerSelectionWasEnabled && PrinterComboBox.Items.Count > 0;
        }
    }

    private void GuidedCorrectionButton_Click(object sender, RoutedEventArgs e)
    {
        var printerName = _activePrinterName;
        // The guide starts from the editor's current values, saved or not; invalid fields show a
        // validation message and stop here.
        if (string.IsNullOrWhiteSpace(printerName) || !TryBuildEditorProfile(out var editorProfile))
        {
            return;
        }

        var analysis = new PrinterCalibrationGuideWindow(printerName, editorProfile)
        {
            Owner = this,
        };
        // The suggestion is applied only when the dialog returns true and provides a profile.
        if (analysis.ShowDialog() != true || analysis.SuggestedProfile is not { } profile)
        {
            return;
        }

        // Only the enabled flag and the four numbers are taken over; the GDI and feed-direction
        // checkboxes keep their values. Nothing is saved, so the result appears as unsaved changes
        // after the single dirty update below.
        _isLoadingProfile = true;
        try
        {
            EnabledCheckBox.IsChecked = profile.IsEnabled;
            XOffsetTextBox.Text = FormatNumber(profile.XOffsetMm);
            YOffsetTextBox.Text = FormatNumber(profile.YOffsetMm);
            WidthAdjustmentTextBox.Text = FormatNumber(profile.WidthAdjustmentMm);
            HeightAdjustmentTextBox.Text = FormatNumber(profile.HeightAdjustmentMm);
        }
        finally
        {
            _isLoadingProfile = false;
        }

        CalibrationWorkflowStatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_CalibrationSuggestionApplied");
        UpdateDirtyState();
    }

    /// <summary>
    /// Returns the caller's document when there is one. Otherwise paper size and resolution, either
    /// of which may be null, are read on the thread pool and passed to the factory.
    /// </summary>
    private async Task<TalviRen.Core.Documents.LabelDocument> GetCalibrationSourceDocumentAsync(string printerName)
    {
        if (_sourceDocument is not null)
        {
            return _sourceDocument;
        }

        var details = await Task.Run(() => new CalibrationSourceResult(
            _printerService.GetDefaultPaperSize(printerName),
            _printerService.GetDefaultPrinterResolutionDpi(printerName))).ConfigureAwait(true);

        return PrinterCalibrationTestDocumentFactory.CreateStandaloneSource(
            printerName,
            details.ResolutionDpi,
            details.PaperSize);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TrySaveCurrentProfile();
    }

    /// <summary>
    /// Returns false without a prompt while loading or with no active printer. Validation and store
    /// errors show a message and also return false, so a pending close or printer switch is held
    /// back.
    /// </summary>
    private bool TrySaveCurrentProfile()
    {
        if (_isLoadingProfile || _isLoadingPrinters || string.IsNullOrWhiteSpace(_activePrinterName))
        {
            return false;
        }

        if (!TryBuildEditorProfile(out PrinterCalibrationProfile profile))
        {
            return false;
        }

        try
        {
            _profileStore.SaveProfile(profile);
            ProfileChanged = true;
            // The baseline is reread from the store instead of taken from the edited profile, so
            // later dirty checks compare against what the store actually holds.
            _loadedProfile = _profileStore.GetProfile(_activePrinterName).Clone();
            RefreshStatusText();
            UpdateDirtyState();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                UiLanguageService.GetString("PrinterProfiles_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    private bool TryBuildEditorProfile(out PrinterCalibrationProfile profile)
    {
        // The out value is a fresh empty profile on every failure path, never null.
        profile = new PrinterCalibrationProfile();

        var printerName = _activePrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }

        // Offsets are checked before size adjustments, each pair with its own message; blank
        // fields read as 0.
        if (!TryReadMillimeters(XOffsetTextBox.Text, -20d, 20d, out var xOffset)
            || !TryReadMillimeters(YOffsetTextBox.Text, -20d, 20d, out var yOffset))
        {
            ShowValidationMessage(UiLanguageService.GetString("PrinterProfiles_InvalidOffset"));
            return false;
        }

        if (!TryReadMillimeters(WidthAdjustmentTextBox.Text, -10d, 10d, out var widthAdjustment)
            || !TryReadMillimeters(HeightAdjustmentTextBox.Text, -10d, 10d, out var heightAdjustment))
        {
            ShowValidationMessage(UiLanguageService.GetString("PrinterProfiles_InvalidSizeAdjustment"));
            return false;
        }

        profile = new PrinterCalibrationProfile
        {
            PrinterName = printerName,
            IsEnabled = EnabledCheckBox.IsChecked ?? false,
            XOffsetMm = xOffset,
            YOffsetMm = yOffset,
            WidthAdjustmentMm = widthAdjustment,
            HeightAdjustmentMm = heightAdjustment,
            UseGdiCompatibilityPrinting = GdiCompatibilityCheckBox.IsChecked ?? false,
            UseOppositePhysicalFeedDirection = OppositeFeedDirectionCheckBox.IsChecked ?? false,
        };
        return true;

    }
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        var printerName = _activePrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return;
        }

        // The confirmation defaults to No.
        var confirm = MessageBox.Show(this,
            UiLanguageService.GetString("PrinterProfiles_ResetConfirm"),
            UiLanguageService.GetString("PrinterProfiles_Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _profileStore.ResetProfile(printerName);
            ProfileChanged = true;
            // Reloading after the reset makes both the controls and the baseline show what the
            // store now returns; the status text set inside LoadSelectedProfile is then replaced
            // with the reset message.
            LoadSelectedProfile(printerName);
            StatusTextBlock.Text = UiLanguageService.GetString("PrinterProfiles_ResetDone");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                UiLanguageService.GetString("PrinterProfiles_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Every way of closing passes through here; when the user cancels or the save fails, closing
    /// stops and the edits stay.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!TryLeaveCurrentProfile("PrinterProfiles_UnsavedClose"))
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Touches every editor control except the printer combo box, which its callers manage
    /// themselves.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        EnabledCheckBox.IsEnabled = enabled;
        GdiCompatibilityCheckBox.IsEnabled = enabled;
        OppositeFeedDirectionCheckBox.IsEnabled = enabled;
        CalibrationStepComboBox.IsEnabled = enabled;
        XOffsetTextBox.IsEnabled = enabled;
        YOffsetTextBox.IsEnabled = enabled;
        WidthAdjustmentTextBox.IsEnabled = enabled;
        HeightAdjustmentTextBox.IsEnabled = enabled;
        XOffsetUpButton.IsEnabled = enabled;
        XOffsetDownButton.IsEnabled = enabled;
        YOffsetUpButton.IsEnabled = enabled;
        YOffsetDownButton.IsEnabled = enabled;
        WidthAdjustmentUpButton.IsEnabled = enabled;
        WidthAdjustmentDownButton.IsEnabled = enabled;
        HeightAdjustmentUpButton.IsEnabled = enabled;
        HeightAdjustmentDownButton.IsEnabled = enabled;
        ResetButton.IsEnabled = enabled;
        PrintCalibrationTestButton.IsEnabled = enabled;
        GuidedCorrectionButton.IsEnabled = enabled;
        // Save additionally needs pending changes, not just an enabled editor.
        SaveButton.IsEnabled = enabled && HasUnsavedChanges();
    }

    private void ShowValidationMessage(string message)
    {
        MessageBox.Show(this,
            message,
            UiLanguageService.GetString("PrinterProfiles_Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Blank text is accepted as 0. Current culture is tried before invariant culture, so under
    /// de-DE both "1,5" and "1.5" read as 1.5. NaN, infinity and values outside the inclusive range
    /// are rejected.
    /// </summary>
    private static bool TryReadMillimeters(string? text, double minimum, double maximum, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            && !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        return !double.IsNaN(value)
            && !double.IsInfinity(value)
            && value >= minimum
            && value <= maximum;
    }

    private static string FormatNumber(double value)
    {
        // At most three decimals without trailing zeros, in current culture to match the parsing
        // order: 1.5 becomes "1.5" or "1,5".
        return value.ToString("0.###", CultureInfo.CurrentCulture);
    }

    private void RefreshStatusText()
    {
        // With no profile open, the status tells "no printers" apart from an active printer whose
        // profile is inactive.
        if (_loadedProfile is null)
        {
            StatusTextBlock.Text = string.IsNullOrWhiteSpace(_activePrinterName)
                ? UiLanguageService.GetString("PrinterProfiles_NoPrinters")
                : UiLanguageService.GetString("PrinterProfiles_Inactive");
            return;
        }

        StatusTextBlock.Text = _loadedProfile.IsActive
            ? BuildProfileSummary(_loadedProfile)
            : UiLanguageService.GetString("PrinterProfiles_Inactive");
    }
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Only the status line is rebuilt on a language switch; the other texts set in code keep
        // their old language.
        RefreshStatusText();
    }

    private void PrinterProfilesWindow_Closed(object? sender, EventArgs e)
    {
        UiLanguageService.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// The resource format string receives X offset, Y offset, width and height adjustment in that
    /// order; active modes are appended with a " · " separator.
    /// </summary>
    public static string BuildProfileSummary(PrinterCalibrationProfile profile)
    {
        var summary = string.Format(
            CultureInfo.CurrentCulture,
            UiLanguageService.GetString("PrinterProfiles_ActiveSummary"),
            profile.XOffsetMm,
            profile.YOffsetMm,
            profile.WidthAdjustmentMm,
            profile.HeightAdjustmentMm);

        if (profile.UseGdiCompatibilityPrinting)
        {
            summary += " · " + UiLanguageService.GetString("PrinterProfiles_GdiActive");
        }

        if (profile.UseOppositePhysicalFeedDirection)
        {
            summary += " · " + UiLanguageService.GetString("PrinterProfiles_OppositeFeedActive");
        }

        return summary;
    }

    /// <summary>
    /// Carries the worker-thread paper size and resolution lookups back to the UI thread.
    /// </summary>
    private sealed record CalibrationSourceResult(
        TalviRen.App.Services.Printing.PrinterPaperSize? PaperSize,
        int? ResolutionDpi);

    /// <summary>
    /// Carries everything LoadPrintersAsync gathers on the worker thread back to the UI thread.
    /// </summary>
    private sealed record PrinterListLoadResult(
        IReadOnlyList<string> InstalledPrinterNames,
        IReadOnlyList<string> SavedProfileNames,
        string? LastUsedPrinterName,
        string? DefaultPrinterName);
}
