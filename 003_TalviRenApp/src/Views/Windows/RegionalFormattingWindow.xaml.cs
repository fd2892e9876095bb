/*
 * Edits a regional format in five text boxes, which a preset, the system culture or the stored
 * default can fill, and rebuilds the preview after every change. The _isInitializing flag ties the
 * handlers together: while it is set, text and selection events are ignored. Because of this,
 * filling the boxes from code does not flip the preset to Custom, and picking Custom from code
 * does not refill the boxes. OK builds and validates a settings object, stores it in
 * ResultSettings and closes the dialog. Invalid input keeps the dialog open and shows a message.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TalviRen.Core.Data;

namespace TalviRen.App.Views.Windows;

public partial class RegionalFormattingWindow : Window
{
    /// <summary>
    /// These are the values the application-default button restores. The field is set once in the
    /// constructor.
    /// </summary>
    private readonly RegionalFormatSettings _applicationDefault;
    /// <summary>
    /// When this is true, FormattingInput_Changed and PresetComboBox_SelectionChanged return at
    /// once. The helpers save and restore the flag rather than clearing it, so a call made while it
    /// is already set leaves it set.
    /// </summary>
    private bool _isInitializing;

    public RegionalFormattingWindow(
        RegionalFormatSettings currentSettings,
        RegionalFormatSettings applicationDefault)
    {
        ArgumentNullException.ThrowIfNull(currentSettings);
        ArgumentNullException.ThrowIfNull(applicationDefault);

        _applicationDefault = applicationDefault.Clone();
        _isInitializing = true;
        InitializeComponent();
        ApplySettingsToControls(currentSettings);
        // The flag is still set here, so this only marks the matching item and does not refill the
        // boxes. Settings that match no preset select Custom, index 4.
        PresetComboBox.SelectedIndex = FindPresetIndex(currentSettings);
        _isInitializing = false;
        // Both handlers were suppressed during setup, so this draws the first preview.
        UpdatePreview();
    }

    public RegionalFormatSettings? ResultSettings { get; private set; }

    public bool SetAsApplicationDefault => SetAsApplicationDefaultCheckBox.IsChecked == true;

    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early during setup and whenever code selects an item itself.
        if (_isInitializing || PresetComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        var preset = item.Tag?.ToString() switch
        {
            "Vietnamese" => RegionalFormatSettings.CreateVietnamese(),
            "EnglishUS" => RegionalFormatSettings.CreateEnglishUnitedStates(),
            "International" => RegionalFormatSettings.CreateInternational(),
            "ISO" => RegionalFormatSettings.CreateIso(),
            _ => null
        };

        // Custom and any unknown tag give null, so typed values are kept. Only a named preset
        // overwrites the boxes.
        if (preset is not null)
        {
            ApplySettingsToControls(preset);
            UpdatePreview();
        }
    }

    private void UseWindowsButton_Click(object sender, RoutedEventArgs e)
    {
        ApplySettingsToControls(RegionalFormatSettings.CreateFromCulture(null));
        // The selection becomes Custom without comparing the values against the presets. The flag
        // in SetPresetSelection stops the selection handler from running.
        SetPresetSelection("Custom");
        UpdatePreview();
    }

    private void UseApplicationDefaultButton_Click(object sender, RoutedEventArgs e)
    {
        ApplySettingsToControls(_applicationDefault);
        // The flag is clear here, so a change of index also runs the selection handler, which
        // loads that preset. FindPresetIndex only picks a preset that matches exactly, so the
        // boxes end up with the same values.
        PresetComboBox.SelectedIndex = FindPresetIndex(_applicationDefault);
        UpdatePreview();
    }

    private void FormattingInput_Changed(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        // Any edit marks the choice Custom, even when the text equals a preset again.
        SetPresetSelection("Custom");
        UpdatePreview();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Messages appear only here. Preview runs pass false, which means typing hides an earlier
        // message but never shows a new one.
        var settings = TryCreateSettingsFromControls(showValidation: true);
        if (settings is null)
        {
            return;
        }

        ResultSettings = settings;
        DialogResult = true;
    }

    private void ApplySettingsToControls(RegionalFormatSettings settings)
    {
        // Restores the earlier value instead of false, so the constructor's flag stays set through
        // this call.
        var previousInitializing = _isInitializing;
        _isInitializing = true;
        try
        {
            GroupSeparatorTextBox.Text = settings.NumberGroupSeparator;
            DecimalSeparatorTextBox.Text = settings.NumberDecimalSeparator;
            DecimalDigitsTextBox.Text = settings.NumberDecimalDigits.ToString(CultureInfo.InvariantCulture);
            DatePatternTextBox.Text = settings.ShortDatePattern;
            TimePatternTextBox.Text = settings.ShortTimePattern;
        }
        finally
        {
            _isInitializing = previousInitializing;
        }
    }

    private RegionalFormatSettings? TryCreateSettingsFromControls(bool showValidation)
    {
        HideValidation();
        // A non-integer such as "2.5", or an empty box, fails here before Validate runs. Invariant
        // culture keeps this parse independent of the separators being edited.
        if (!int.TryParse(DecimalDigitsTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimalDigits))
        {
            if (showValidation)
            {
                ShowValidation("Decimal digits must be a whole number from 0 to 8.");
            }

            return null;
        }

        // Date and time patterns are trimmed but separators are not, so a space used as the group
        // separator survives.
        var settings = new RegionalFormatSettings
        {
            Name = GetSelectedPresetName(),
            NumberGroupSeparator = GroupSeparatorTextBox.Text,
            NumberDecimalSeparator = DecimalSeparatorTextBox.Text,
            NumberDecimalDigits = decimalDigits,
            ShortDatePattern = DatePatternTextBox.Text.Trim(),
            ShortTimePattern = TimePatternTextBox.Text.Trim()
        };

        try
        {
            settings.Validate();
            return settings;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException)
        {
            if (showValidation)
            {
                ShowValidation(ex.Message);
            }

            return null;
        }
    }

    private void UpdatePreview()
    {
        var settings = TryCreateSettingsFromControls(showValidation: false);
        if (settings is null)
        {
            // On invalid input, all three previews show a dash rather than stale values.
            NumberPreviewText.Text = "—";
            DatePreviewText.Text = "—";
            DateTimePreviewText.Text = "—";
            return;
        }

        var culture = settings.CreateCulture();
        // The sample moment is fixed, so the previews differ only by format. Its 21:35 time shows
        // whether the time pattern uses a 12- or 24-hour clock.
        var value = new DateTime(2026, 8, 11, 21, 35, 0);
        // For example, if the culture uses "." for groups, "," for decimals and 2 digits, this
        // prints 1.234.567,89. With 0 digits it prints 1.234.568.
        NumberPreviewText.Text = 1234567.89m.ToString($"N{settings.NumberDecimalDigits}", culture);
        DatePreviewText.Text = value.ToString("d", culture);
        DateTimePreviewText.Text = value.ToString("g", culture);
    }

    private void SetPresetSelection(string tag)
    {
        var previousInitializing = _isInitializing;
        _isInitializing = true;
        try
        {
            foreach (var item in PresetComboBox.Items)
            {
                // Tags are compared ordinally, so the argument must equal a Tag in the combo box
                // exactly. An unknown tag selects nothing and leaves the selection as it was.
                if (item is ComboBoxItem comboItem
                    && string.Equals(comboItem.Tag?.ToString(), tag, StringComparison.Ordinal))
                {
                    PresetComboBox.SelectedItem = comboItem;
                    break;
                }
            }
        }
        finally
        {
            _isInitializing = previousInitializing;
        }
    }

    private string GetSelectedPresetName()
    {
        // Returns the shown Content, such as "English (United States)", not the Tag. With no
        // selection the name is Custom.
        return PresetComboBox.SelectedItem is ComboBoxItem item
            && !string.IsNullOrWhiteSpace(item.Content?.ToString())
            ? item.Content.ToString()!
            : "Custom";
    }

    /// <summary>
    /// These indexes follow the order of the combo box items, so reordering the items requires
    /// changing these numbers.
    /// </summary>
    private static int FindPresetIndex(RegionalFormatSettings settings)
    {
        if (Matches(settings, RegionalFormatSettings.CreateVietnamese())) return 0;
        if (Matches(settings, RegionalFormatSettings.CreateEnglishUnitedStates())) return 1;
        if (Matches(settings, RegionalFormatSettings.CreateInternational())) return 2;
        if (Matches(settings, RegionalFormatSettings.CreateIso())) return 3;
        return 4;
    }

    /// <summary>
    /// Name is not compared, so settings are judged by their five values alone. The comparison is
    /// ordinal, so "dd/MM/yyyy" and "d/M/yyyy" do not match.
    /// </summary>
    private static bool Matches(RegionalFormatSettings left, RegionalFormatSettings right)
    {
        return string.Equals(left.NumberGroupSeparator, right.NumberGroupSeparator, StringComparison.Ordinal)
            && string.Equals(left.NumberDecimalSeparator, right.NumberDecimalSeparator, StringComparison.Ordinal)
            && left.NumberDecimalDigits == right.NumberDecimalDigits
            && string.Equals(left.ShortDatePattern, right.ShortDatePattern, StringComparison.Ordinal)
            && string.Equals(left.ShortTimePattern, right.ShortTimePattern, StringComparison.Ordinal);
    }

    private void ShowValidation(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }

    private void HideValidation()
    {
        ValidationText.Text = string.Empty;
        ValidationText.Visibility = Visibility.Collapsed;
    }
}
