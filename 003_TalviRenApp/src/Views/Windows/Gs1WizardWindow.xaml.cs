/*
 * Drives a modal editor that turns an ordered list of GS1 element rows into barcode data and value
 * bindings. The constructor fills the rows either from the barcode's stored per-element bindings
 * or by parsing its current data, and makes sure at least one row exists. Any change to the
 * collection, or to a row's input properties, reruns ValidateAll. That method builds each row's
 * binding, resolves a preview value where it can, checks each element and then their associations,
 * and refreshes the previews and the Apply button. ApplyButton_Click repeats those checks, and
 * only when they pass does it fill the three Result properties and close with a true dialog
 * result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.Services.Localization;
using TalviRen.Barcode;
using TalviRen.Core.Data;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Windows;

public partial class Gs1WizardWindow : Window
{
    /// <summary>
    /// Record used to resolve field, counter and expression values for previews; when it is null,
    /// only static rows get a preview value.
    /// </summary>
    private readonly VariableDataRecordContext? _recordContext;
    /// <summary>
    /// When false, counter rows fail TryBuildBinding, which blocks Apply.
    /// </summary>
    private readonly bool _counterEnabled;

    public IReadOnlyList<Gs1ApplicationIdentifierDefinition> Catalog => Gs1ApplicationIdentifierCatalog.Items;
    public IReadOnlyList<Gs1SourceOption> SourceOptions { get; }
    public IReadOnlyList<string> FieldNames { get; }
    /// <summary>
    /// Order matters: it is the element order in both previews and in the applied result.
    /// </summary>
    public ObservableCollection<Gs1Row> Rows { get; } = [];

    /// <summary>
    /// The three Result properties are assigned only in ApplyButton_Click, just before DialogResult
    /// is set to true.
    /// </summary>
    public string ResultData { get; private set; }
    public ObjectValueBinding ResultBinding { get; private set; }
    public IReadOnlyList<Gs1ElementValueBinding> ResultGs1ElementBindings { get; private set; }

    public Gs1WizardWindow(
        BarcodeObject barcodeObject,
        IReadOnlyList<DataFieldDefinition>? fields,
        VariableDataRecordContext? recordContext,
        bool counterEnabled)
    {
        ArgumentNullException.ThrowIfNull(barcodeObject);
        _recordContext = recordContext;
        _counterEnabled = counterEnabled;
        SourceOptions =
        [
            new Gs1SourceOption(ValueSourceKind.Static, UiLanguageService.GetString("Gs1Wizard_SourceStatic")),
            new Gs1SourceOption(ValueSourceKind.Field, UiLanguageService.GetString("Gs1Wizard_SourceField")),
            new Gs1SourceOption(ValueSourceKind.Counter, UiLanguageService.GetString("Gs1Wizard_SourceCounter")),
            new Gs1SourceOption(ValueSourceKind.Expression, UiLanguageService.GetString("Gs1Wizard_SourceExpression"))
        ];
        // Names are trimmed, blank names are dropped and duplicates are removed ignoring case,
        // keeping the first in ordinal order; for example ' Lot' at ordinal 1 and 'LOT ' at
        // ordinal 2 become just 'Lot'.
        FieldNames = (fields ?? Array.Empty<DataFieldDefinition>())
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .OrderBy(field => field.Ordinal)
            .Select(field => field.Name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        InitializeComponent();
        // The window binds to itself, so the XAML reaches Catalog, SourceOptions, FieldNames and
        // Rows directly.
        DataContext = this;
        CatalogVersionTextBlock.Text = "GS1 General Specifications 26.0 · Syntax Dictionary 2026-01-27";
        // Subscribed before LoadCurrentData, so every row added while loading is also hooked up
        // and revalidated; ValidateAll touches named controls, which exist only after
        // InitializeComponent.
        Rows.CollectionChanged += (_, _) =>
        {
            RewireRows();
            ValidateAll();
        };
        LoadCurrentData(barcodeObject);
        // With no row loaded, the detail text holds only the parse issue of data that could not be
        // read; it is put back after the default row's validation below.
        string loadIssue = Rows.Count == 0 ? ValidationDetailTextBlock.Text : string.Empty;
        // If nothing could be loaded, the dialog starts with one AI 01 row.
        if (Rows.Count == 0)
        {
            AddDefinition("01");
        }

        // Runs again so that the row hooks and status texts are set even when no row was added,
        // for instance when AI 01 is not in the catalog.
        RewireRows();
        ValidateAll();
        if (loadIssue.Length > 0)
        {
            ValidationDetailTextBlock.Text = loadIssue;
        }
    }

    /// <summary>
    /// Prefers per-element bindings, which keep each row's source kind; otherwise it parses the
    /// barcode's data string, which can only yield static rows.
    /// </summary>
    private void LoadCurrentData(BarcodeObject barcodeObject)
    {
        if (barcodeObject.IsGs1 && barcodeObject.Gs1ElementBindings.Count > 0)
        {
            foreach (Gs1ElementValueBinding binding in barcodeObject.Gs1ElementBindings)
            {
                // Bindings whose AI is not in the catalog are skipped, so no row is created for
                // them.
                if (Gs1ApplicationIdentifierCatalog.TryGet(binding.Ai, out Gs1ApplicationIdentifierDefinition? definition) && definition is not null)
                {
                    // A missing value binding is read as a default binding.
                    ObjectValueBinding source = binding.ValueBinding ?? new ObjectValueBinding();
                    // Each Add raises CollectionChanged, so validation runs after every row.
                    // CustomFormat is carried over only when the format kind is Custom, which
                    // mirrors how TryBuildBinding derives the kind from a non-blank format.
                    Rows.Add(new Gs1Row
                    {
                        Definition = definition,
                        SourceKind = source.SourceKind,
                        Data = source.StaticValue ?? string.Empty,
                        FieldName = source.FieldName ?? string.Empty,
                        Expression = source.Expression ?? string.Empty,
                        CustomFormat = source.FormatKind == DataValueFormatKind.Custom ? source.CustomFormat ?? string.Empty : string.Empty
                    });
                }
            }

            // Returns even if every binding was skipped, so the parse path is not tried in that
            // case.
            return;
        }

        // For non-static bindings, the value resolved against the current record is parsed rather
        // than the stored data text.
        string legacyData = barcodeObject.DataBinding.SourceKind == ValueSourceKind.Static
            ? barcodeObject.Data ?? string.Empty
            : barcodeObject.GetResolvedData(_recordContext);
        // Non-GS1 barcodes are parsed only when the data looks like GS1, either starting with '('
        // for bracketed AIs or holding the group separator U+001D; "(01)123" goes on, while
        // "ABC123" returns here.
        if (string.IsNullOrWhiteSpace(legacyData) || (!barcodeObject.IsGs1 && !legacyData.StartsWith("(", StringComparison.Ordinal) && !legacyData.Contains('\u001D')))
        {
            return;
        }

        Gs1ParseResult parseResult = Gs1ElementStringParser.Parse(legacyData);
        if (!parseResult.IsSuccess || parseResult.ElementString is null)
        {
            // The first parse issue goes to the detail text, and no rows are added.
            ValidationDetailTextBlock.Text = parseResult.Issues.FirstOrDefault()?.Message ?? string.Empty;
            return;
        }

        // Parsed elements always become static rows holding the parsed data.
        foreach (Gs1DataElement element in parseResult.ElementString.Elements)
        {
            Rows.Add(new Gs1Row
            {
                Definition = element.Definition,
                SourceKind = ValueSourceKind.Static,
                Data = element.Data
            });
        }
    }

    private void RewireRows()
    {
        foreach (Gs1Row row in Rows)
        {
            // Removing before adding keeps exactly one subscription per row, because this runs on
            // every collection change, including moves.
            row.PropertyChanged -= Row_PropertyChanged;
            row.PropertyChanged += Row_PropertyChanged;
        }
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Preview and Status are left out because ValidateAll sets them itself; reacting to them
        // would re-enter validation from inside validation.
        if (e.PropertyName is nameof(Gs1Row.Definition) or nameof(Gs1Row.SourceKind) or nameof(Gs1Row.Data)
            or nameof(Gs1Row.FieldName) or nameof(Gs1Row.Expression) or nameof(Gs1Row.CustomFormat))
        {
            ValidateAll();
        }
    }

    private void QuickAddButton_Click(object sender, RoutedEventArgs e)
    {
        // Quick-add buttons carry their AI code in Tag; a button without a string tag does
        // nothing.
        if (sender is Button button && button.Tag is string ai)
        {
            AddDefinition(ai);
        }
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Starts with the first catalog entry and SourceKind left at its default; with an empty
        // catalog, Definition is null and the row shows the select-AI status.
        var row = new Gs1Row { Definition = Catalog.FirstOrDefault() };
        Rows.Add(row);
        ElementsDataGrid.SelectedItem = row;
        ElementsDataGrid.ScrollIntoView(row);
    }

    private void AddDefinition(string ai)
    {
        // Unknown AI codes are ignored.
        if (!Gs1ApplicationIdentifierCatalog.TryGet(ai, out Gs1ApplicationIdentifierDefinition? definition) || definition is null)
        {
            return;
        }

        var row = new Gs1Row { Definition = definition, SourceKind = ValueSourceKind.Static };
        Rows.Add(row);
        ElementsDataGrid.SelectedItem = row;
        ElementsDataGrid.ScrollIntoView(row);
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (ElementsDataGrid.SelectedItem is Gs1Row row)
        {
            Rows.Remove(row);
        }
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDownButton_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int delta)
    {
        if (ElementsDataGrid.SelectedItem is not Gs1Row row)
        {
            return;
        }

        // Example: with three rows and the last one selected, delta 1 gives target 3, which equals
        // Count and is rejected, while delta -1 gives target 1 and moves the row up.
        int index = Rows.IndexOf(row);
        int target = index + delta;
        if (index < 0 || target < 0 || target >= Rows.Count)
        {
            return;
        }

        // Move raises CollectionChanged and so revalidates; the row is then reselected and
        // scrolled into view.
        Rows.Move(index, target);
        ElementsDataGrid.SelectedItem = row;
        ElementsDataGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// Recomputes every row's status and preview, both preview boxes, the summary texts and whether
    /// Apply is enabled, in one pass over the rows.
    /// </summary>
    private void ValidateAll()
    {
        var issues = new List<Gs1ValidationIssue>();
        var elementsForAssociation = new List<Gs1DataElement>();
        var previewElements = new List<Gs1DataElement>();
        // Any blocking issue disables Apply.
        bool hasBlockingIssue = false;
        // Set when some row's value cannot be resolved now and is left for runtime validation.
        bool hasNonStaticSource = false;
        // Stays true only while every row has a resolved value; it decides between the literal
        // encoder preview and the template preview.
        bool hasFullPreview = true;

        foreach (Gs1Row row in Rows)
        {
            if (row.Definition is null)
            {
                row.Status = UiLanguageService.GetString("Gs1Wizard_StatusSelectAi");
                row.Preview = string.Empty;
                hasBlockingIssue = true;
                hasFullPreview = false;
                continue;
            }

            if (!TryBuildBinding(row, out ObjectValueBinding binding, out string error))
            {
                row.Status = error;
                row.Preview = string.Empty;
                hasBlockingIssue = true;
                hasFullPreview = false;
                continue;
            }

            // Static rows always resolve; other sources resolve only through the record context.
            bool resolved = TryResolvePreviewValue(binding, out string previewValue);
            row.Preview = resolved ? previewValue : UiLanguageService.GetString("Gs1Wizard_PreviewUnavailable");
            // Added before the resolved check, so unresolved rows still join the association
            // check, with whatever value the resolver returned (empty when there is no record
            // context).
            elementsForAssociation.Add(new Gs1DataElement(row.Definition, previewValue));
            // An unresolved value is not blocking: Apply stays possible, and the element checks
            // are skipped for this row.
            if (!resolved)
            {
                row.Status = UiLanguageService.GetString("Gs1Wizard_StatusRuntimeValidation");
                hasNonStaticSource = true;
                hasFullPreview = false;
                continue;
            }

            // Only the first issue is shown on the row, but all of them are counted for the
            // summary.
            IReadOnlyList<Gs1ValidationIssue> elementIssues = Gs1ElementValidator.ValidateElement(row.Definition, previewValue);
            if (elementIssues.Count > 0)
            {
                row.Status = elementIssues[0].Message;
                issues.AddRange(elementIssues);
                hasBlockingIssue = true;
            }
            else
            {
                row.Status = UiLanguageService.GetString("Gs1Wizard_StatusOk");
                previewElements.Add(new Gs1DataElement(row.Definition, previewValue));
            }
        }

        // Association rules run only when every row passed its own checks.
        if (!hasBlockingIssue && elementsForAssociation.Count > 0)
        {
            IReadOnlyList<Gs1ValidationIssue> associationIssues = Gs1AssociationValidator.Validate(elementsForAssociation);
            if (associationIssues.Count > 0)
            {
                issues.AddRange(associationIssues);
                hasBlockingIssue = true;
            }
        }

        // Checked after the loop because an empty list leaves every flag at its non-blocking
        // starting value, which would otherwise enable Apply.
        if (Rows.Count == 0)
        {
            ValidationSummaryTextBlock.Text = UiLanguageService.GetString("Gs1Wizard_NoElements");
            ValidationDetailTextBlock.Text = string.Empty;
            BracketedPreviewTextBox.Text = string.Empty;
            EncoderPreviewTextBox.Text = string.Empty;
            ApplyButton.IsEnabled = false;
            return;
        }

        BracketedPreviewTextBox.Text = BuildBracketedPreview();
        // The literal message is built only when every row resolved and passed. For example, two
        // valid static rows give the real message, while one field row without a record gives the
        // template with placeholders.
        EncoderPreviewTextBox.Text = hasFullPreview && !hasBlockingIssue && previewElements.Count == Rows.Count
            ? new Gs1ElementString(previewElements).ToDebugBarcodeMessage()
            : BuildEncoderTemplatePreview();

        if (!hasBlockingIssue)
        {
            ValidationSummaryTextBlock.Text = hasNonStaticSource
                ? string.Format(UiLanguageService.GetString("Gs1Wizard_DynamicValidSummary"), Rows.Count)
                : string.Format(UiLanguageService.GetString("Gs1Wizard_ValidSummary"), Rows.Count);
            ValidationDetailTextBlock.Text = hasNonStaticSource ? UiLanguageService.GetString("Gs1Wizard_RuntimeValidationDetail") : string.Empty;
            ApplyButton.IsEnabled = true;
            return;
        }

        // Math.Max keeps the count at one or more when the block came from a row error that adds
        // no issue, such as a missing AI or a missing required value.
        ValidationSummaryTextBlock.Text = string.Format(UiLanguageService.GetString("Gs1Wizard_InvalidSummary"), Math.Max(1, issues.Count));
        // Falls back to the first row whose status is neither OK nor runtime validation, which is
        // the error text set in the loop.
        ValidationDetailTextBlock.Text = issues.FirstOrDefault()?.Message
            ?? Rows.FirstOrDefault(row => !string.Equals(row.Status, UiLanguageService.GetString("Gs1Wizard_StatusOk"), StringComparison.Ordinal)
                                          && !string.Equals(row.Status, UiLanguageService.GetString("Gs1Wizard_StatusRuntimeValidation"), StringComparison.Ordinal))?.Status
            ?? string.Empty;
        ApplyButton.IsEnabled = false;
    }

    /// <summary>
    /// Always outputs a binding built from the row, even when it returns false; it checks only the
    /// input each source needs, not GS1 rules.
    /// </summary>
    private bool TryBuildBinding(Gs1Row row, out ObjectValueBinding binding, out string error)
    {
        // Format kind is Custom exactly when the format is not blank, and the stored format is
        // trimmed; for example ' 0000 ' becomes Custom with '0000'.
        binding = new ObjectValueBinding
        {
            SourceKind = row.SourceKind,
            StaticValue = row.Data ?? string.Empty,
            FieldName = row.FieldName ?? string.Empty,
            Expression = row.Expression ?? string.Empty,
            FallbackValue = string.Empty,
            PreviewValue = string.Empty,
            FormatKind = string.IsNullOrWhiteSpace(row.CustomFormat) ? DataValueFormatKind.General : DataValueFormatKind.Custom,
            CustomFormat = row.CustomFormat?.Trim() ?? string.Empty
        };

        error = string.Empty;
        switch (row.SourceKind)
        {
            case ValueSourceKind.Static:
                // IsNullOrEmpty rather than a whitespace check, so data made of spaces passes here
                // and is left to the element validator.
                if (string.IsNullOrEmpty(row.Data))
                {
                    error = UiLanguageService.GetString("Gs1Wizard_ErrorStaticRequired");
                    return false;
                }
                break;
            case ValueSourceKind.Field:
                if (string.IsNullOrWhiteSpace(row.FieldName))
                {
                    // The message differs when there are no data fields at all to choose from.
                    error = FieldNames.Count == 0 ? UiLanguageService.GetString("Gs1Wizard_ErrorNoDataFields") : UiLanguageService.GetString("Gs1Wizard_ErrorFieldRequired");
                    return false;
                }
                break;
            case ValueSourceKind.Expression:
                if (string.IsNullOrWhiteSpace(row.Expression))
                {
                    error = UiLanguageService.GetString("Gs1Wizard_ErrorExpressionRequired");
                    return false;
                }
                break;
            case ValueSourceKind.Counter:
                // Counter rows need nothing from the row itself, only that counters are enabled.
                if (!_counterEnabled)
                {
                    error = UiLanguageService.GetString("Gs1Wizard_ErrorCounterDisabled");
                    return false;
                }
                break;
            // Any other enum value is rejected.
            default:
                error = UiLanguageService.GetString("Gs1Wizard_ErrorUnsupportedSource");
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false when a value cannot be known now; callers treat that as deferred to runtime,
    /// not as an error.
    /// </summary>
    private bool TryResolvePreviewValue(ObjectValueBinding binding, out string value)
    {
        if (binding.SourceKind == ValueSourceKind.Static)
        {
            value = binding.StaticValue ?? string.Empty;
            return true;
        }

        // Without a record, every non-static source is unresolved.
        if (_recordContext is null)
        {
            value = string.Empty;
            return false;
        }

        if (binding.SourceKind == ValueSourceKind.Field)
        {
            // Applies the row's format settings, so the preview shows the formatted field value.
            return _recordContext.TryGetFormattedFieldValue(binding.FieldName, binding.FormatKind, binding.CustomFormat, out value);
        }

        if (binding.SourceKind == ValueSourceKind.Counter)
        {
            // Counter values come from the context's #Counter token.
            return _recordContext.TryResolveToken("#Counter", out value);
        }

        if (binding.SourceKind == ValueSourceKind.Expression)
        {
            value = binding.ResolveValue(_recordContext);
            // An expression that yields an empty string counts as unresolved.
            return !string.IsNullOrEmpty(value);
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Builds the readable form, which is also what Apply stores as ResultData; for example, a
    /// static 01 row with '12345' and a 10 row bound to field Lot without a record give
    /// '(01)12345(10){Lot}'.
    /// </summary>
    private string BuildBracketedPreview()
    {
        var sb = new StringBuilder();
        foreach (Gs1Row row in Rows)
        {
            // Rows without an AI are left out entirely.
            if (row.Definition is null) continue;
            sb.Append('(');
            sb.Append(row.Definition.Ai);
            sb.Append(')');
            // Rows that fail to build or resolve show their source placeholder instead of a value.
            if (TryBuildBinding(row, out ObjectValueBinding binding, out _) && TryResolvePreviewValue(binding, out string value))
            {
                sb.Append(value);
            }
            else
            {
                sb.Append(GetSourcePlaceholder(row));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the unbracketed form, with '^' marking each place where a separator follows an
    /// element.
    /// </summary>
    private string BuildEncoderTemplatePreview()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Rows.Count; i++)
        {
            Gs1Row row = Rows[i];
            if (row.Definition is null) continue;
            sb.Append(row.Definition.Ai);
            if (TryBuildBinding(row, out ObjectValueBinding binding, out _) && TryResolvePreviewValue(binding, out string value))
            {
                sb.Append(value);
            }
            else
            {
                sb.Append(GetSourcePlaceholder(row));
            }

            // A separator follows an element only when its AI is flagged and it is not the last
            // row; for example, with a flagged first AI A and a second AI B, the text is A, its
            // value, '^', then B and its value.
            if (i < Rows.Count - 1 && row.Definition.RequiresSeparatorWhenFollowed)
            {
                sb.Append('^');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Field rows show '{Name}', counter rows '{#Counter}', expression rows their raw expression
    /// text, and static rows their data; the same text is used in the aggregate expression.
    /// </summary>
    private static string GetSourcePlaceholder(Gs1Row row) => row.SourceKind switch
    {
        ValueSourceKind.Field => "{" + row.FieldName + "}",
        ValueSourceKind.Counter => "{#Counter}",
        ValueSourceKind.Expression => row.Expression ?? string.Empty,
        _ => row.Data ?? string.Empty
    };

    /// <summary>
    /// Repeats the validation independently of the button state and returns without closing on any
    /// failure, leaving the results unassigned.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        var elementBindings = new List<Gs1ElementValueBinding>();
        var previewElements = new List<Gs1DataElement>();
        bool hasNonStatic = false;

        foreach (Gs1Row row in Rows)
        {
            if (row.Definition is null || !TryBuildBinding(row, out ObjectValueBinding binding, out _))
            {
                return;
            }

            bool resolved = TryResolvePreviewValue(binding, out string previewValue);
            // Only resolved values are validated here; unresolved ones are accepted and deferred,
            // as in ValidateAll.
            if (resolved && Gs1ElementValidator.ValidateElement(row.Definition, previewValue).Count > 0)
            {
                return;
            }

            // A resolved value becomes both the preview and the fallback of the element binding;
            // unresolved ones get empty strings.
            binding.PreviewValue = resolved ? previewValue : string.Empty;
            binding.FallbackValue = resolved ? previewValue : string.Empty;
            elementBindings.Add(new Gs1ElementValueBinding
            {
                Ai = row.Definition.Ai,
                RequiresSeparatorWhenFollowed = row.Definition.RequiresSeparatorWhenFollowed,
                ValueBinding = binding
            });
            previewElements.Add(new Gs1DataElement(row.Definition, previewValue));
            hasNonStatic |= row.SourceKind != ValueSourceKind.Static;
        }

        if (elementBindings.Count == 0)
        {
            return;
        }

        // Association is checked over all rows, including unresolved ones with their current
        // values.
        IReadOnlyList<Gs1ValidationIssue> associationIssues = Gs1AssociationValidator.Validate(previewElements);
        if (associationIssues.Count > 0)
        {
            return;
        }

        string preview = BuildBracketedPreview();
        // Any non-static row turns the whole result into an expression binding; the bracketed
        // preview is still stored as its static, preview and fallback text.
        ObjectValueBinding result = hasNonStatic
            ? new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Expression,
                Expression = BuildAggregateExpression(),
                StaticValue = preview,
                PreviewValue = preview,
                FallbackValue = preview
            }
            : new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Static,
                StaticValue = preview,
                PreviewValue = preview,
                FallbackValue = preview
            };

        ResultData = preview;
        ResultBinding = result;
        ResultGs1ElementBindings = elementBindings;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Static rows are skipped, so only dynamic elements appear; for example static 01, field 10
    /// bound to Lot and counter 21 give '[10]{Lot}[21]{#Counter}'.
    /// </summary>
    private string BuildAggregateExpression()
    {
        var sb = new StringBuilder();
        foreach (Gs1Row row in Rows)
        {
            if (row.Definition is null || row.SourceKind == ValueSourceKind.Static) continue;
            sb.Append('[');
            sb.Append(row.Definition.Ai);
            sb.Append(']');
            sb.Append(GetSourcePlaceholder(row));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pairs a source kind with its localized display name.
    /// </summary>
    public sealed record Gs1SourceOption(ValueSourceKind Kind, string DisplayName);

    /// <summary>
    /// Editable state of one element row; each input raises PropertyChanged only when it really
    /// changes, and the window uses that to revalidate.
    /// </summary>
    public sealed class Gs1Row : INotifyPropertyChanged
    {
        private Gs1ApplicationIdentifierDefinition? _definition;
        private ValueSourceKind _sourceKind;
        private string _data = string.Empty;
        private string _fieldName = string.Empty;
        private string _expression = string.Empty;
        private string _customFormat = string.Empty;
        private string _preview = string.Empty;
        private string _status = string.Empty;

        public Gs1ApplicationIdentifierDefinition? Definition
        {
            get => _definition;
            set
            {
                if (_definition == value) return;
                _definition = value;
                OnPropertyChanged(nameof(Definition));
                // FormatSummary is derived from Definition, so it is announced here.
                OnPropertyChanged(nameof(FormatSummary));
            }
        }

        public ValueSourceKind SourceKind
        {
            get => _sourceKind;
            set
            {
                if (_sourceKind == value) return;
                _sourceKind = value;
                OnPropertyChanged(nameof(SourceKind));
            }
        }

        public string Data
        {
            get => _data;
            set
            {
                // Null is stored as empty, and an equal value raises no event, so rebinding the
                // same text does not revalidate.
                value ??= string.Empty;
                if (string.Equals(_data, value, StringComparison.Ordinal)) return;
                _data = value;
                OnPropertyChanged(nameof(Data));
            }
        }

        public string FieldName
        {
            get => _fieldName;
            set
            {
                value ??= string.Empty;
                if (string.Equals(_fieldName, value, StringComparison.Ordinal)) return;
                _fieldName = value;
                OnPropertyChanged(nameof(FieldName));
            }
        }

        public string Expression
        {
            get => _expression;
            set
            {
                value ??= string.Empty;
                if (string.Equals(_expression, value, StringComparison.Ordinal)) return;
                _expression = value;
                OnPropertyChanged(nameof(Expression));
            }
        }

        public string CustomFormat
        {
            get => _customFormat;
            set
            {
                value ??= string.Empty;
                if (string.Equals(_customFormat, value, StringComparison.Ordinal)) return;
                _customFormat = value;
                OnPropertyChanged(nameof(CustomFormat));
            }
        }

        public string Preview
        {
            get => _preview;
            set
            {
                // Preview and Status are written by the window during validation; the equality
                // check keeps unchanged values from raising events.
                value ??= string.Empty;
                if (string.Equals(_preview, value, StringComparison.Ordinal)) return;
                _preview = value;
                OnPropertyChanged(nameof(Preview));
            }
        }

        /// <summary>
        /// Has no setter; change notice for it comes from the Definition setter.
        /// </summary>
        public string FormatSummary => Definition is null
            ? string.Empty
            : $"{Definition.FormatSpecification} · {FormatLength(Definition.MinimumDataLength, Definition.MaximumDataLength)}";

        public string Status
        {
            get => _status;
            set
            {
                value ??= string.Empty;
                if (string.Equals(_status, value, StringComparison.Ordinal)) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// A fixed length shows one number and a range shows both, for example 14 and 14 give '14',
        /// while 1 and 20 give '1–20'.
        /// </summary>
        private static string FormatLength(int min, int max) => min == max ? $"{min}" : $"{min}–{max}";
    }
}
