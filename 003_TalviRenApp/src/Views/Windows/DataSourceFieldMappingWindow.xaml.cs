/*
 * Builds one grid row per field name in the usage map, sorted case-insensitively, and offers each
 * row a dropdown of "—" followed by the new fields in ordinal order, with a suggested match
 * already selected. Each row raises change notifications when its selection changes, which refresh
 * that row's preview cell and the window's unmapped-count warning. Auto Map fills rows from the
 * same matching rules but never hands out a new field that is already taken. Apply asks for a
 * Yes/No confirmation when any row is unmapped and then sets DialogResult to true. Mappings and
 * UnmappedFields expose the result from the rows' current selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Localization;
using TalviRen.Core.Data;

namespace TalviRen.App.Views.Windows;

public partial class DataSourceFieldMappingWindow : Window
{
    /// <summary>
    /// The first dropdown option and the value meaning "no mapping". Everywhere in this window, a
    /// null or whitespace selection counts as unmapped in the same way as this value.
    /// </summary>
    private const string UnmappedSentinel = "—";

    /// <summary>
    /// Read once, at construction, so every text in the window stays in the language that was
    /// active when the window opened.
    /// </summary>
    private readonly bool _vietnamese;
    private readonly IReadOnlyList<DataFieldDefinition> _newFields;
    /// <summary>
    /// May be null, and then every preview is empty.
    /// </summary>
    private readonly VariableDataSession? _newSession;
    private readonly ObservableCollection<FieldMappingRow> _rows;

    public DataSourceFieldMappingWindow(
        IReadOnlyDictionary<string, IReadOnlyList<string>> oldFieldUsage,
        IReadOnlyList<DataFieldDefinition> newFields,
        VariableDataSession? newSession)
    {
        ArgumentNullException.ThrowIfNull(oldFieldUsage);
        _newFields = newFields ?? throw new ArgumentNullException(nameof(newFields));
        _newSession = newSession;
        _vietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;

        // Must run before ApplyLocalizedText and before MappingGrid or the text blocks are
        // touched, because it assigns the named XAML elements.
        InitializeComponent();
        ApplyLocalizedText();

        // One array shared by all rows. For example, new fields Name (ordinal 2) and Id (ordinal
        // 1) give ["—", "Id", "Name"].
        var options = new[] { UnmappedSentinel }
            .Concat(_newFields.OrderBy(static field => field.Ordinal).Select(static field => field.Name))
            .ToArray();

        // Initial suggestions are made without any exclusion, so several rows can start on the
        // same new field. If the new source has one field, every row falls through to it.
        _rows = new ObservableCollection<FieldMappingRow>(oldFieldUsage
            .OrderBy(static pair => pair.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(pair => new FieldMappingRow(
                pair.Key,
                pair.Value,
                options,
                GetSuggestedField(pair.Key),
                GetPreviewValue)));
        MappingGrid.ItemsSource = _rows;
        foreach (var row in _rows)
        {
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(FieldMappingRow.SelectedNewField))
                {
                    UpdateWarningText();
                }
            };
        }

        SummaryText.Text = _vietnamese
            ? $"{_rows.Count:N0} trường đang được object sử dụng · {_newFields.Count:N0} trường trong nguồn dữ liệu mới."
            : $"{_rows.Count:N0} referenced field(s) · {_newFields.Count:N0} field(s) in the new data source.";
        // Selections set through the row constructors raise no events, so this call produces the
        // warning for the starting state.
        UpdateWarningText();
    }

    /// <summary>
    /// Leaves out unmapped rows, so every row appears in exactly one of Mappings and
    /// UnmappedFields.
    /// </summary>
    public IReadOnlyDictionary<string, string> Mappings => _rows
        .Where(static row => !string.IsNullOrWhiteSpace(row.SelectedNewField) && row.SelectedNewField != UnmappedSentinel)
        .ToDictionary(static row => row.OldField, static row => row.SelectedNewField!, StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> UnmappedFields => _rows
        .Where(static row => string.IsNullOrWhiteSpace(row.SelectedNewField) || row.SelectedNewField == UnmappedSentinel)
        .Select(static row => row.OldField)
        .ToList();

    private void ApplyLocalizedText()
    {
        Title = _vietnamese ? "Ánh xạ trường dữ liệu" : "Data Field Mapping";
        HeadingText.Text = Title;
        SubheadingText.Text = _vietnamese
            ? "Chọn trường trong nguồn dữ liệu mới thay thế cho từng trường mà Text/Barcode/Expression của tài liệu đang sử dụng."
            : "Choose the new data-source field that replaces each field referenced by Text, Barcode, or Expression bindings.";
        AutoMapButton.Content = _vietnamese ? "Tự ánh xạ" : "Auto Map";
        OldFieldColumn.Header = _vietnamese ? "Trường hiện tại" : "Current field";
        UsageColumn.Header = _vietnamese ? "Được dùng bởi" : "Used by";
        NewFieldColumn.Header = _vietnamese ? "Trường mới" : "New field";
        PreviewColumn.Header = _vietnamese ? "Giá trị xem trước" : "Preview value";
        ApplyButton.Content = _vietnamese ? "Áp dụng" : "Apply";
        CancelButton.Content = _vietnamese ? "Hủy" : "Cancel";
    }

    private void AutoMapButton_Click(object sender, RoutedEventArgs e)
    {
        // Seeded with the selections already made, so Auto Map never assigns a field that another
        // row already holds, including rows it leaves unchanged.
        var used = new HashSet<string>(
            _rows.Select(static row => row.SelectedNewField).Where(static value => !string.IsNullOrWhiteSpace(value) && value != UnmappedSentinel)!,
            StringComparer.OrdinalIgnoreCase);

        // Works in display order, and each field it assigns is added to the set so later rows
        // cannot take it. A row with no free suggestion keeps its current selection.
        foreach (var row in _rows)
        {
            var suggested = GetSuggestedField(row.OldField, used);
            if (suggested != UnmappedSentinel)
            {
                row.SelectedNewField = suggested;
                used.Add(suggested);
            }
        }

        UpdateWarningText();
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        var unmapped = UnmappedFields.ToList();
        // Answering No returns here and leaves the dialog open with every selection kept.
        if (unmapped.Count > 0)
        {
            var result = MessageBox.Show(
                this,
                _vietnamese
                    ? "Một số trường vẫn chưa được ánh xạ:\n\n" + string.Join("\n", unmapped.Select(static field => "• " + field)) + "\n\nCác binding này sẽ giữ nguyên tên trường cũ và có thể không trả về dữ liệu. Bạn vẫn muốn tiếp tục?"
                    : "Some fields are still unmapped:\n\n" + string.Join("\n", unmapped.Select(static field => "• " + field)) + "\n\nThose bindings will keep their old field names and may not resolve data. Continue?",
                Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Closes the dialog when it was opened with ShowDialog. The Cancel button is IsCancel, so
        // it closes the dialog with a false result instead.
        DialogResult = true;
    }

    private void UpdateWarningText()
    {
        var unmappedCount = UnmappedFields.Count;
        WarningText.Text = unmappedCount == 0
            ? _vietnamese ? "Tất cả trường đang sử dụng đã có ánh xạ." : "All referenced fields are mapped."
            : _vietnamese
                ? $"Còn {unmappedCount:N0} trường chưa ánh xạ."
                : $"{unmappedCount:N0} referenced field(s) remain unmapped.";
    }

    /// <summary>
    /// Tries three matches in order: same name ignoring case, then same name after normalization,
    /// then the only field of a single-field source. Any name in exclude is skipped at every step.
    /// For example, "Customer_Name" matches "customer name" in the second step, because both become
    /// "CUSTOMERNAME".
    /// </summary>
    private string GetSuggestedField(string oldField, ISet<string>? exclude = null)
    {
        var exact = _newFields.FirstOrDefault(field => string.Equals(field.Name, oldField, StringComparison.OrdinalIgnoreCase));
        if (exact is not null && (exclude is null || !exclude.Contains(exact.Name)))
        {
            return exact.Name;
        }

        var normalizedOld = NormalizeFieldName(oldField);
        var normalized = _newFields.FirstOrDefault(
            field => string.Equals(NormalizeFieldName(field.Name), normalizedOld, StringComparison.OrdinalIgnoreCase)
                     && (exclude is null || !exclude.Contains(field.Name)));
        if (normalized is not null)
        {
            return normalized.Name;
        }

        // This fallback maps even a name that is unrelated to the old field.
        if (_newFields.Count == 1 && (exclude is null || !exclude.Contains(_newFields[0].Name)))
        {
            return _newFields[0].Name;
        }

        return UnmappedSentinel;
    }

    /// <summary>
    /// Returns an empty string for an unmapped selection, a missing session or current record, a
    /// key the record lacks, or a null value.
    /// </summary>
    private string GetPreviewValue(string? selectedField)
    {
        if (string.IsNullOrWhiteSpace(selectedField) || selectedField == UnmappedSentinel || _newSession?.CurrentRecord is null)
        {
            return string.Empty;
        }

        return _newSession.CurrentRecord.Fields.TryGetValue(selectedField, out var value)
            ? value ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them invariantly. For example, "Lot-No."
    /// becomes "LOTNO".
    /// </summary>
    private static string NormalizeFieldName(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private sealed class FieldMappingRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Points to the window's GetPreviewValue. The preview is worked out again from the
        /// session's current record each time it is read.
        /// </summary>
        private readonly Func<string?, string> _previewResolver;
        private string? _selectedNewField;

        public FieldMappingRow(
            string oldField,
            IReadOnlyList<string> usedBy,
            IReadOnlyList<string> newFieldOptions,
            string? selectedNewField,
            Func<string?, string> previewResolver)
        {
            OldField = oldField;
            // A field with an empty usage list shows "—" in the Used by column.
            UsageDisplay = usedBy.Count == 0 ? UnmappedSentinel : string.Join(", ", usedBy);
            NewFieldOptions = newFieldOptions;
            // Set directly on the backing field, so it raises no change notification.
            _selectedNewField = selectedNewField;
            _previewResolver = previewResolver;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string OldField { get; }

        public string UsageDisplay { get; }

        public IReadOnlyList<string> NewFieldOptions { get; }

        public string? SelectedNewField
        {
            get => _selectedNewField;
            set
            {
                // Stops repeated notifications when the combo box writes back the value it already
                // holds.
                if (string.Equals(_selectedNewField, value, StringComparison.Ordinal))
                {
                    return;
                }

                _selectedNewField = value;
                OnPropertyChanged(nameof(SelectedNewField));
                // PreviewValue has no stored value, so raising this event is what makes the grid
                // read it again through the resolver.
                OnPropertyChanged(nameof(PreviewValue));
            }
        }

        /// <summary>
        /// Its cell is read-only and bound one way, so this property has no setter.
        /// </summary>
        public string PreviewValue => _previewResolver(SelectedNewField);

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
