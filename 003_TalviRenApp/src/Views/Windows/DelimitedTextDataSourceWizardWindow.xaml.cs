/*
 * Runs a three-step modal dialog that turns a delimited text file into a DataSourceDefinition for
 * a LabelDocument. Step 1 picks an existing file, step 2 collects the encoding, delimiter and
 * header options, and step 3 shows a preview parsed by IDelimitedTextDataSourceService. The _step
 * field decides which panel, step indicator and buttons are shown, and UpdateStep and
 * UpdateNavigationState refresh them. Every change to the file or to a parsing option clears
 * _preview, so Finish is only reachable with a preview built from the current choices. Finish
 * builds the definition from the controls and the preview fields, then sets DialogResult so the
 * caller can read DataSourceDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Views.Windows;

public partial class DelimitedTextDataSourceWizardWindow : System.Windows.Window
{
    private readonly LabelDocument _document;
    private readonly IDelimitedTextDataSourceService _dataSourceService;
    /// <summary>
    /// Holds the result of the last successful preview load. It is null before step 3, after a
    /// failed load and after any change to the file or options, and FinishButton_Click requires it
    /// to be non-null.
    /// </summary>
    private DelimitedTextDataPreview? _preview;
    /// <summary>
    /// Stays false while InitializeComponent and the first combo box selections raise change
    /// events, so the handlers ignore those events instead of clearing state or reading controls
    /// too early.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Ranges from 1 to 3; Back and Next are the only handlers that change it, and each calls
    /// UpdateStep afterwards.
    /// </summary>
    private int _step = 1;

    public DelimitedTextDataSourceWizardWindow(
        LabelDocument document,
        IDelimitedTextDataSourceService? dataSourceService = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        // Without an injected service, the window creates its own DelimitedTextDataSourceService.
        _dataSourceService = dataSourceService ?? new DelimitedTextDataSourceService();

        InitializeComponent();

        EncodingComboBox.ItemsSource = CreateEncodingOptions();
        DelimiterComboBox.ItemsSource = CreateDelimiterOptions();
        // Index 0 is "Auto detect" in both option lists, so a new wizard starts with automatic
        // encoding and delimiter detection.
        EncodingComboBox.SelectedIndex = 0;
        DelimiterComboBox.SelectedIndex = 0;
        // This is set only after the initial selections, so their SelectionChanged events hit the
        // guard in ParsingOption_Changed and return early.
        _isInitialized = true;
        Loaded += DelimitedTextDataSourceWizardWindow_Loaded;
        // Runs after _isInitialized is true; otherwise the guards in UpdateParsingStatus and
        // UpdateNavigationState would skip the first refresh.
        UpdateStep();
    }

    /// <summary>
    /// Stays null until Finish succeeds.
    /// </summary>
    public DataSourceDefinition? DataSourceDefinition { get; private set; }

    private void DelimitedTextDataSourceWizardWindow_Loaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        DataSourceDefinition? existing = _document.VariableData?.DataSource;

        // When existing is null, existing?.Kind is null, which also matches this pattern, so a
        // document without a data source or with a different kind skips the prefill.
        if (existing?.Kind is not DataSourceKind.Csv and not DataSourceKind.Text)
        {
            return;
        }

        // The stored path is resolved through DataSourcePathResolver, the same helper
        // FinishButton_Click uses to create it with CreateStoredPath.
        string path = DataSourcePathResolver.ResolvePath(_document, existing);

        if (!string.IsNullOrWhiteSpace(path))
        {
            SourceFilePathTextBox.Text = path;
            UpdateFileStatus(path);
        }

        // Now that _isInitialized is true, these assignments raise the change handlers, so each
        // one clears _preview and refreshes the parsing status.
        FirstRowHeadersCheckBox.IsChecked = existing.FirstRowHasHeaders;
        // If no option carries the stored value, the selection becomes null and TryCreateSettings
        // reports that encoding and delimiter must be chosen.
        SelectEncodingOption(existing.DelimitedText.Encoding);
        SelectDelimiterOption(existing.DelimitedText.Delimiter);
        CustomDelimiterTextBox.Text = existing.DelimitedText.CustomDelimiter;
        UpdateCustomDelimiterVisibility();
        UpdateNavigationState();
    }

    private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose CSV / Text Data Source",
            Filter =
                "CSV and Text Files (*.csv;*.txt;*.tsv)|*.csv;*.txt;*.tsv|CSV Files (*.csv)|*.csv|Text Files (*.txt;*.tsv)|*.txt;*.tsv|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SourceFilePathTextBox.Text = dialog.FileName;
        // A different file makes any earlier preview meaningless, so it is dropped and Finish
        // stays disabled until step 3 loads a new one.
        _preview = null;
        UpdateFileStatus(dialog.FileName);
        OperationStatusText.Text = string.Empty;
        UpdateNavigationState();
    }

    /// <summary>
    /// Handles the header check box's Checked and Unchecked events. Any option change invalidates
    /// the preview, because the preview was parsed with the old options.
    /// </summary>
    private void ParsingOption_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _preview = null;
        UpdateCustomDelimiterVisibility();
        UpdateParsingStatus();
        UpdateNavigationState();
    }

    /// <summary>
    /// Handles SelectionChanged from both combo boxes and does the same work as the RoutedEventArgs
    /// overload.
    /// </summary>
    private void ParsingOption_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _preview = null;
        UpdateCustomDelimiterVisibility();
        UpdateParsingStatus();
        UpdateNavigationState();
    }

    /// <summary>
    /// Does not update the custom box's visibility, because only the delimiter selection decides
    /// that.
    /// </summary>
    private void CustomDelimiterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _preview = null;
        UpdateParsingStatus();
        UpdateNavigationState();
    }

    private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_step <= 1)
        {
            return;
        }

        _step--;
        UpdateStep();
    }

    private void NextButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OperationStatusText.Text = string.Empty;

        if (_step == 1)
        {
            string path = SourceFilePathTextBox.Text;

            // The file is checked again here because it may have been moved or deleted since it
            // was chosen.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                OperationStatusText.Text = "Choose a valid CSV or text file before continuing.";
                return;
            }

            _step = 2;
            UpdateStep();
            return;
        }

        if (_step == 2)
        {
            // Settings are always rebuilt from the current controls rather than kept from an
            // earlier step.
            if (!TryCreateSettings(out DelimitedTextSettings settings, out string? validationError))
            {
                OperationStatusText.Text = validationError;
                return;
            }

            // TryLoadPreview shows its own error text, so a failure here simply leaves the wizard
            // on step 2.
            if (!TryLoadPreview(settings))
            {
                return;
            }

            _step = 3;
            UpdateStep();
        }
    }

    /// <summary>
    /// Returns true only when the service parsed the file. On failure, the exception message goes
    /// to OperationStatusText, the grid is emptied and _preview is reset to null.
    /// </summary>
    private bool TryLoadPreview(DelimitedTextSettings settings)
    {
        SetBusy(true);

        try
        {
            _preview = _dataSourceService.ReadPreview(
                SourceFilePathTextBox.Text,
                settings,
                FirstRowHeadersCheckBox.IsChecked == true,
                _document.RegionalFormatting,
                200);

            // The DataGrid auto-generates its columns, so the columns come from the preview table.
            PreviewDataGrid.ItemsSource = _preview.Table.DefaultView;
            PreviewSummaryText.Text =
                $"{_preview.TotalDataRowCount:N0} data record(s), {_preview.Fields.Count:N0} field(s). " +
                $"Showing {_preview.PreviewRowCount:N0} record(s). " +
                $"Detected: {_preview.EncodingDisplayName} · {_preview.DelimiterDisplayName}.";
            ParsingStatusText.Text =
                $"Detected: {_preview.EncodingDisplayName} · {_preview.DelimiterDisplayName}.";
            ParsingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(24, 128, 56));
            OperationStatusText.Text = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            _preview = null;
            PreviewDataGrid.ItemsSource = null;
            OperationStatusText.Text = exception.Message;
            ParsingStatusText.Text = "TalviRen could not parse the file with the selected options.";
            ParsingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(179, 38, 30));
            return false;
        }
        finally
        {
            // SetBusy(false) enables Next unconditionally, so UpdateNavigationState must run after
            // it to restore the real per-step state.
            SetBusy(false);
            UpdateNavigationState();
        }
    }

    private void FinishButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Because every option change clears _preview, a non-null preview here was parsed with
        // exactly the settings read back below.
        if (_step != 3 || _preview is null)
        {
            OperationStatusText.Text = "Review the CSV/text data preview before finishing.";
            return;
        }

        if (!TryCreateSettings(out DelimitedTextSettings settings, out string? validationError))
        {
            OperationStatusText.Text = validationError;
            return;
        }

        string filePath = SourceFilePathTextBox.Text;
        (string storedPath, DataSourcePathMode pathMode) = DataSourcePathResolver.CreateStoredPath(_document, filePath);
        // The kind follows the extension alone, ignoring case. For example, "data.CSV" gives
        // Csv, while "data.tsv" and "data.txt" give Text.
        DataSourceKind kind = string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase)
            ? DataSourceKind.Csv
            : DataSourceKind.Text;

        DataSourceDefinition = new DataSourceDefinition
        {
            Kind = kind,
            DisplayName = Path.GetFileName(filePath),
            SourcePath = storedPath,
            PathMode = pathMode,
            DataSetName = string.Empty,
            FirstRowHasHeaders = FirstRowHeadersCheckBox.IsChecked == true,
            IsEditable = true,
            ConnectionReference = string.Empty,
            DelimitedText = settings.Clone(),
            Fields = _preview.Fields.Select(CloneField).ToList()
        };

        // For a window shown with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    private bool TryCreateSettings(out DelimitedTextSettings settings, out string? error)
    {
        settings = new DelimitedTextSettings();
        // On success, error is the empty string rather than null.
        error = string.Empty;

        // Fails when either combo box has no selection, for example after SelectEncodingOption
        // found no matching value.
        if (EncodingComboBox.SelectedItem is not EnumDisplayOption<DelimitedTextEncodingKind> encodingOption ||
            DelimiterComboBox.SelectedItem is not EnumDisplayOption<DelimitedTextDelimiterKind> delimiterOption)
        {
            error = "Choose the encoding and delimiter settings.";
            return false;
        }

        settings.Encoding = encodingOption.Value;
        settings.Delimiter = delimiterOption.Value;
        settings.CustomDelimiter = CustomDelimiterTextBox.Text ?? string.Empty;

        // MaxLength only limits typing, not text set from code as in the Loaded handler, so the
        // length is checked here. For example, "" fails and ";" passes.
        if (settings.Delimiter == DelimitedTextDelimiterKind.Custom && settings.CustomDelimiter.Length != 1)
        {
            error = "Custom delimiter must contain exactly one character.";
            return false;
        }

        return true;
    }

    private void UpdateStep()
    {
        FileStepPanel.Visibility = _step == 1
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        ParsingStepPanel.Visibility = _step == 2
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        PreviewStepPanel.Visibility = _step == 3
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        StepDescriptionText.Text = _step switch
        {
            1 => "Step 1 of 3 — Select the CSV/text file.",
            2 => "Step 2 of 3 — Choose encoding, delimiter and header behavior.",
            3 => "Step 3 of 3 — Verify detected fields and sample records.",
            _ => string.Empty
        };

        // On step 2, for example, Step1 is drawn as completed, Step2 as active and Step3 as
        // neutral.
        ApplyStepIndicator(Step1Indicator, _step == 1, _step > 1);
        ApplyStepIndicator(Step2Indicator, _step == 2, _step > 2);
        ApplyStepIndicator(Step3Indicator, _step == 3, false);
        UpdateParsingStatus();
        UpdateNavigationState();
    }

    private static void ApplyStepIndicator(
        System.Windows.Controls.Border indicator,
        bool active,
        bool completed)
    {
        // Active takes precedence over completed; when both flags are false, the neutral
        // background is used.
        indicator.Background = new System.Windows.Media.SolidColorBrush(
            active ? System.Windows.Media.Color.FromRgb(232, 240, 254) :
            completed ? System.Windows.Media.Color.FromRgb(230, 244, 234) :
            System.Windows.Media.Color.FromRgb(241, 243, 244));
    }

    private void UpdateFileStatus(string filePath)
    {
        bool exists = !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
        FileStatusText.Text = exists
            ? "File ready: " + Path.GetFileName(filePath)
            : "The selected file could not be found.";
        FileStatusText.Foreground = new System.Windows.Media.SolidColorBrush(exists
            ? System.Windows.Media.Color.FromRgb(24, 128, 56)
            : System.Windows.Media.Color.FromRgb(179, 38, 30));
    }

    private void UpdateParsingStatus()
    {
        // Can be reached from the change handlers before the window is fully set up, so it returns
        // until initialization has finished.
        if (!_isInitialized || ParsingStatusText is null)
        {
            return;
        }

        if (!TryCreateSettings(out DelimitedTextSettings settings, out string? error))
        {
            ParsingStatusText.Text = error;
            ParsingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(179, 38, 30));
            return;
        }

        string encodingName = GetSelectedDisplayName(EncodingComboBox);
        // A custom delimiter is shown with its character, for example "Custom ';'", because the
        // combo box name alone would not show which character it is.
        string delimiterName = settings.Delimiter == DelimitedTextDelimiterKind.Custom
            ? "Custom '" + settings.CustomDelimiter + "'"
            : GetSelectedDisplayName(DelimiterComboBox);

        ParsingStatusText.Text =
            $"Encoding: {encodingName}. Delimiter: {delimiterName}. " +
            "Auto choices will be resolved when Preview is loaded.";
        ParsingStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(95, 99, 104));
    }

    private void UpdateCustomDelimiterVisibility()
    {
        if (CustomDelimiterTextBox is null)
        {
            return;
        }

        bool custom = DelimiterComboBox.SelectedItem is EnumDisplayOption<DelimitedTextDelimiterKind> option &&
                      option.Value == DelimitedTextDelimiterKind.Custom;

        CustomDelimiterTextBox.Visibility = custom
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void UpdateNavigationState()
    {
        // Returns early during construction, before the buttons exist or the initial selections
        // are made.
        if (!_isInitialized || BackButton is null || NextButton is null || FinishButton is null)
        {
            return;
        }

        BackButton.IsEnabled = _step > 1;
        NextButton.Visibility = _step < 3
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        FinishButton.Visibility = _step == 3
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // Next is enabled on step 1 only when the file exists and on step 2 only when the settings
        // are valid. On step 3 it is hidden and disabled.
        NextButton.IsEnabled = _step switch
        {
            1 => !string.IsNullOrWhiteSpace(SourceFilePathTextBox.Text) &&
                 File.Exists(SourceFilePathTextBox.Text),
            2 => TryCreateSettings(out _, out _),
            _ => false
        };

        FinishButton.IsEnabled = _step == 3 && _preview is not null;
    }

    private void SetBusy(bool isBusy)
    {
        // A null cursor drops the override, so the window shows its normal cursor again.
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;

        if (BackButton is null || NextButton is null || FinishButton is null)
        {
            return;
        }

        BackButton.IsEnabled = !isBusy && _step > 1;
        NextButton.IsEnabled = !isBusy;
        FinishButton.IsEnabled = !isBusy && _preview is not null;
    }

    private void SelectEncodingOption(DelimitedTextEncodingKind value)
    {
        // The cast holds because the constructor assigned the array from CreateEncodingOptions.
        // FirstOrDefault returns null when no option matches, which clears the selection.
        EncodingComboBox.SelectedItem = ((IEnumerable<EnumDisplayOption<DelimitedTextEncodingKind>>)EncodingComboBox.ItemsSource)
            .FirstOrDefault(item => item.Value == value);
    }

    private void SelectDelimiterOption(DelimitedTextDelimiterKind value)
    {
        DelimiterComboBox.SelectedItem = ((IEnumerable<EnumDisplayOption<DelimitedTextDelimiterKind>>)DelimiterComboBox.ItemsSource)
            .FirstOrDefault(item => item.Value == value);
    }

    private static string GetSelectedDisplayName(System.Windows.Controls.ComboBox comboBox)
    {
        // Works for either combo box through the non-generic interface, and shows "—" when nothing
        // is selected.
        return comboBox.SelectedItem is IEnumDisplayOption option ? option.DisplayName : "—";
    }

    private static IReadOnlyList<EnumDisplayOption<DelimitedTextEncodingKind>> CreateEncodingOptions()
    {
        // The order matters: the constructor selects index 0, so Automatic must stay first.
        return new[]
        {
            new EnumDisplayOption<DelimitedTextEncodingKind>(DelimitedTextEncodingKind.Auto, "Auto detect"),
            new EnumDisplayOption<DelimitedTextEncodingKind>(DelimitedTextEncodingKind.Utf8, "UTF-8"),
            new EnumDisplayOption<DelimitedTextEncodingKind>(
                DelimitedTextEncodingKind.Utf16LittleEndian,
                "UTF-16 Little Endian"),
            new EnumDisplayOption<DelimitedTextEncodingKind>(
                DelimitedTextEncodingKind.Utf16BigEndian,
                "UTF-16 Big Endian")
        };
    }

    private static IReadOnlyList<EnumDisplayOption<DelimitedTextDelimiterKind>> CreateDelimiterOptions()
    {
        // Automatic must stay at index 0 for the same reason. Choosing Custom shows
        // CustomDelimiterTextBox through UpdateCustomDelimiterVisibility.
        return new[]
        {
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Auto,
                "Auto detect"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Comma,
                "Comma (,)"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Semicolon,
                "Semicolon (;)"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Tab,
                "Tab"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Pipe,
                "Pipe (|)"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.SingleColumn,
                "Single column (one value per line)"),
            new EnumDisplayOption<DelimitedTextDelimiterKind>(
                DelimitedTextDelimiterKind.Custom,
                "Custom")
        };
    }

    private static DataFieldDefinition CloneField(DataFieldDefinition field)
    {
        return new DataFieldDefinition
        {
            Name = field.Name,
            DisplayName = field.DisplayName,
            FieldType = field.FieldType,
            Ordinal = field.Ordinal,
            IsNullable = field.IsNullable,
            IsReadOnly = field.IsReadOnly
        };
    }

    /// <summary>
    /// The combo boxes show DisplayName through DisplayMemberPath in the XAML, while the code reads
    /// Value back from SelectedItem.
    /// </summary>
    private sealed record EnumDisplayOption<TEnum>(TEnum Value, string DisplayName) : IEnumDisplayOption
        where TEnum : struct, Enum;

    /// <summary>
    /// Lets GetSelectedDisplayName read the name of an option without knowing its enum type.
    /// </summary>
    private interface IEnumDisplayOption
    {
        string DisplayName { get; }
    }
}
