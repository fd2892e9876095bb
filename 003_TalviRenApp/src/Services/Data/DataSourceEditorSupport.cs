/*
 * Captures the data bindings of text and barcode label objects as cloned snapshots, restores them,
 * reports which objects read which fields, and rewrites field references through an old-to-new
 * name mapping. CaptureBindings produces the snapshots that RestoreBindings, BuildUsage and
 * ApplyMappings consume. ApplyMappings writes new bindings onto the live objects while the
 * snapshots keep the earlier values, so capturing before a rename lets a caller put things back
 * with RestoreBindings. A field reference is either a DataField binding's field name or the name
 * part of a {name} or {name:suffix} token in an expression; tokens starting with # are never
 * treated as fields. The file also copies data source definitions and summarises health issues by
 * severity.
 */
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Target is the live object, while Binding and Gs1ElementBindings are copies taken at capture
/// time; Gs1ElementBindings is null when the target is not a barcode or has no GS1 element
/// bindings.
/// </summary>
internal sealed record DataBindingSnapshot(
    LabelObject Target,
    ObjectValueBinding Binding,
    IReadOnlyList<Gs1ElementValueBinding>? Gs1ElementBindings = null);

internal static class DataSourceFieldMappingService
{
    /// <summary>
    /// Walks the objects in document order and skips any that GetBinding gives no binding for,
    /// which covers every type except text and barcode objects. Each binding is cloned, so later
    /// edits to the live objects leave the snapshot as it was.
    /// </summary>
    public static IReadOnlyList<DataBindingSnapshot> CaptureBindings(LabelDocument document)
    {
        var snapshots = new List<DataBindingSnapshot>();

        ArgumentNullException.ThrowIfNull(document);

        foreach (var labelObject in document.Objects)
        {
            var binding = GetBinding(labelObject);
            if (binding is null)
            {
                continue;
            }

            snapshots.Add(new DataBindingSnapshot(
                Target: labelObject,
                Binding: binding.Clone(),
                Gs1ElementBindings: labelObject is BarcodeObject barcode && barcode.Gs1ElementBindings.Count > 0
                    ? barcode.Gs1ElementBindings.Select(static element => element.Clone()).ToList()
                    : null));
        }

        return snapshots;
    }

    /// <summary>
    /// Each snapshot's binding is cloned again before it is assigned, so one snapshot list can be
    /// restored any number of times. When a snapshot holds no GS1 list, the barcode's current GS1
    /// bindings are left as they are.
    /// </summary>
    public static void RestoreBindings(IEnumerable<DataBindingSnapshot> snapshots)
    {
        foreach (var snapshot in snapshots)
        {
            SetBinding(snapshot.Target, snapshot.Binding.Clone());

            if (snapshot.Target is BarcodeObject barcode && snapshot.Gs1ElementBindings is not null)
            {
                barcode.Gs1ElementBindings = snapshot.Gs1ElementBindings.Select(static element => element.Clone()).ToList();
            }
        }
    }

    /// <summary>
    /// Keys ignore case, and a key keeps the spelling it was first seen with. Unnamed objects are
    /// listed under their type name, so two unnamed text objects appear as one "TextObject" entry.
    /// Example: "Price" binds "{Sku} {sku:0}" and an unnamed text object binds field "SKU", giving
    /// Sku → [Price, TextObject].
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> BuildUsage(IEnumerable<DataBindingSnapshot> snapshots)
    {
        var usage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var snapshot in snapshots)
        {
            var objectName = string.IsNullOrWhiteSpace(snapshot.Target.Name) ? snapshot.Target.GetType().Name : snapshot.Target.Name;
            IEnumerable<string> referencedFields = GetReferencedFieldNames(snapshot.Binding);
            if (snapshot.Gs1ElementBindings is not null)
            {
                // A missing element binding is read as a new ObjectValueBinding instead of
                // throwing.
                referencedFields = referencedFields.Concat(
                    snapshot.Gs1ElementBindings.SelectMany(element => GetReferencedFieldNames(element.ValueBinding ?? new ObjectValueBinding())));
            }

            // Distinct stops one object being listed twice for the same field within a snapshot,
            // and the Contains check does the same across snapshots whose objects share a name.
            foreach (var fieldName in referencedFields.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!usage.TryGetValue(fieldName, out var list))
                {
                    list = [];
                    usage[fieldName] = list;
                }

                if (!list.Contains(objectName, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(objectName);
                }
            }
        }

        // Copies into the read-only shape while keeping the case-insensitive comparer, so callers
        // can look fields up in any case.
        return usage.ToDictionary(
            static pair => pair.Key,
            static pair => (IReadOnlyList<string>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DataField bindings give their trimmed field name, Expression bindings give the names found
    /// in brace tokens, and every other source kind gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetReferencedFieldNames(ObjectValueBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);

        if (binding.SourceKind == ValueSourceKind.Field)
        {
            return string.IsNullOrWhiteSpace(binding.FieldName)
                ? Array.Empty<string>()
                : [binding.FieldName.Trim()];
        }

        if (binding.SourceKind != ValueSourceKind.Expression || string.IsNullOrWhiteSpace(binding.Expression))
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        var expression = binding.Expression;
        var index = 0;

        // Example: "Total {Qty:N0} x {Price} {#page}" yields Qty and Price. An opening brace with
        // no closing brace after it ends the scan, and the text after it is ignored.
        while (index < expression.Length)
        {
            var open = expression.IndexOf('{', index);
            if (open < 0)
            {
                break;
            }

            var close = expression.IndexOf('}', open + 1);
            if (close < 0)
            {
                break;
            }

            var token = expression[(open + 1)..close].Trim();
            if (!string.IsNullOrWhiteSpace(token) && !token.StartsWith("#", StringComparison.Ordinal))
            {
                // Only a colon after the first character splits the token, so ":x" is kept whole
                // as the field name.
                var separator = token.IndexOf(':');
                var fieldName = separator > 0
                    ? token[..separator].Trim()
                    : token;

                // Names are kept once, ignoring case, in the order and spelling of their first
                // appearance.
                if (!string.IsNullOrWhiteSpace(fieldName) && !result.Contains(fieldName, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(fieldName);
                }
            }

            index = close + 1;
        }

        return result;
    }

    /// <summary>
    /// Returns how many objects were changed. The main binding starts from the snapshot's copy,
    /// while GS1 element bindings start from the barcode's current list. A DataField rename that
    /// differs only in letter case is not applied and does not count.
    /// </summary>
    public static int ApplyMappings(IEnumerable<DataBindingSnapshot> snapshots, IReadOnlyDictionary<string, string> mappings)
    {
        var updated = 0;

        foreach (var snapshot in snapshots)
        {
            var binding = snapshot.Binding.Clone();
            var changed = false;

            if (binding.SourceKind == ValueSourceKind.Field &&
                !string.IsNullOrWhiteSpace(binding.FieldName) &&
                TryGetMapping(mappings, binding.FieldName, out var mappedField) &&
                !string.Equals(binding.FieldName.Trim(), mappedField, StringComparison.OrdinalIgnoreCase))
            {
                binding.FieldName = mappedField;
                changed = true;
            }
            else if (binding.SourceKind == ValueSourceKind.Expression && !string.IsNullOrWhiteSpace(binding.Expression))
            {
                // The comparison here is ordinal, so unlike the DataField branch, a mapping that
                // only changes case (sku → SKU) rewrites "{sku}" to "{SKU}" and counts as a
                // change.
                var updatedExpression = ReplaceExpressionFieldNames(binding.Expression, mappings);
                if (!string.Equals(updatedExpression, binding.Expression, StringComparison.Ordinal))
                {
                    binding.Expression = updatedExpression;
                    changed = true;
                }
            }

            var gs1Changed = false;
            List<Gs1ElementValueBinding>? updatedGs1Bindings = null;
            if (snapshot.Target is BarcodeObject barcode && barcode.Gs1ElementBindings.Count > 0)
            {
                updatedGs1Bindings = barcode.Gs1ElementBindings.Select(static element => element.Clone()).ToList();
                foreach (var element in updatedGs1Bindings)
                {
                    // An element with no binding gets a new one, and it is assigned back below, so
                    // every element in the new list ends with a non-null ValueBinding.
                    var elementBinding = element.ValueBinding ?? new ObjectValueBinding();
                    if (elementBinding.SourceKind == ValueSourceKind.Field &&
                        !string.IsNullOrWhiteSpace(elementBinding.FieldName) &&
                        TryGetMapping(mappings, elementBinding.FieldName, out var mappedGs1Field) &&
                        !string.Equals(elementBinding.FieldName.Trim(), mappedGs1Field, StringComparison.OrdinalIgnoreCase))
                    {
                        elementBinding.FieldName = mappedGs1Field;
                        gs1Changed = true;
                    }
                    else if (elementBinding.SourceKind == ValueSourceKind.Expression && !string.IsNullOrWhiteSpace(elementBinding.Expression))
                    {
                        var updatedExpression = ReplaceExpressionFieldNames(elementBinding.Expression, mappings);
                        if (!string.Equals(updatedExpression, elementBinding.Expression, StringComparison.Ordinal))
                        {
                            elementBinding.Expression = updatedExpression;
                            gs1Changed = true;
                        }
                    }

                    element.ValueBinding = elementBinding;
                }
            }

            // Objects with nothing renamed are left untouched and are not counted.
            if (!changed && !gs1Changed)
            {
                continue;
            }

            // The main binding is written back even when only the GS1 elements changed.
            SetBinding(snapshot.Target, binding);

            if (snapshot.Target is BarcodeObject barcodeTarget && updatedGs1Bindings is not null)
            {
                barcodeTarget.Gs1ElementBindings = updatedGs1Bindings;
            }

            updated++;
        }

        return updated;
    }

    /// <summary>
    /// Text outside braces, tokens starting with #, unmapped tokens and an unclosed brace with its
    /// remaining text are copied unchanged. A mapped token is rebuilt, dropping inner padding: "{
    /// qty :N0}" with qty → Quantity gives field name "qty", suffix ":N0", and output
    /// "{Quantity:N0}". A null expression returns an empty string.
    /// </summary>
    public static string ReplaceExpressionFieldNames(string expression, IReadOnlyDictionary<string, string> mappings)
    {
        if (string.IsNullOrEmpty(expression) || mappings.Count == 0)
        {
            return expression ?? string.Empty;
        }

        // The extra capacity leaves room for new names that are longer than the old ones.
        var builder = new System.Text.StringBuilder(expression.Length + 16);
        var index = 0;
        while (index < expression.Length)
        {
            var open = expression.IndexOf('{', index);
            if (open < 0)
            {
                builder.Append(expression, index, expression.Length - index);
                break;
            }

            builder.Append(expression, index, open - index);
            var close = expression.IndexOf('}', open + 1);
            if (close < 0)
            {
                builder.Append(expression, open, expression.Length - open);
                break;
            }

            var token = expression[(open + 1)..close].Trim();
            if (token.StartsWith("#", StringComparison.Ordinal))
            {
                builder.Append(expression, open, close - open + 1);
                index = close + 1;
                continue;
            }

            var separator = token.IndexOf(':');
            var fieldName = separator > 0 ? token[..separator].Trim() : token;
            if (!TryGetMapping(mappings, fieldName, out var mappedField))
            {
                builder.Append(expression, open, close - open + 1);
                index = close + 1;
                continue;
            }

            var suffix = separator > 0 ? token[separator..] : string.Empty;
            builder.Append('{');
            builder.Append(mappedField);
            builder.Append(suffix);
            builder.Append('}');
            index = close + 1;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Copies each listed property. DelimitedText is cloned, or replaced with default settings when
    /// it is null, and Fields is rebuilt through CloneFields so the copy's field list is separate
    /// from the source's.
    /// </summary>
    public static DataSourceDefinition CloneDataSource(DataSourceDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DataSourceDefinition
        {
            SchemaVersion = source.SchemaVersion,
            Id = source.Id,
            Kind = source.Kind,
            DisplayName = source.DisplayName,
            SourcePath = source.SourcePath,
            PathMode = source.PathMode,
            DataSetName = source.DataSetName,
            FirstRowHasHeaders = source.FirstRowHasHeaders,
            IsEditable = source.IsEditable,
            DelimitedText = source.DelimitedText?.Clone() ?? new DelimitedTextSettings(),
            ConnectionReference = source.ConnectionReference,
            Fields = CloneFields(source.Fields)
        };
    }

    /// <summary>
    /// Builds a new definition per field with these six properties and keeps the input order.
    /// </summary>
    public static List<DataFieldDefinition> CloneFields(IEnumerable<DataFieldDefinition> fields)
    {
        return fields.Select(static field => new DataFieldDefinition
        {
            Name = field.Name,
            DisplayName = field.DisplayName,
            FieldType = field.FieldType,
            Ordinal = field.Ordinal,
            IsNullable = field.IsNullable,
            IsReadOnly = field.IsReadOnly
        }).ToList();
    }

    /// <summary>
    /// Compares every key, ignoring case, with the trimmed old name and skips entries whose target
    /// is blank; the first match in enumeration order wins, and the target is returned trimmed.
    /// </summary>
    private static bool TryGetMapping(IReadOnlyDictionary<string, string> mappings, string oldField, out string mappedField)
    {
        mappedField = string.Empty;
        if (string.IsNullOrWhiteSpace(oldField))
        {
            return false;
        }

        foreach (var (key, value) in mappings)
        {
            if (string.Equals(key, oldField.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                mappedField = value.Trim();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only text and barcode objects carry a binding here; every other object gives null and is
    /// left out of capture.
    /// </summary>
    private static ObjectValueBinding? GetBinding(LabelObject labelObject)
    {
        return labelObject switch
        {
            TextObject textObject => textObject.DataBinding,
            BarcodeObject barcodeObject => barcodeObject.DataBinding,
            _ => null
        };
    }

    /// <summary>
    /// Any other object type is ignored, so restoring or mapping a snapshot with such a target does
    /// nothing.
    /// </summary>
    private static void SetBinding(LabelObject labelObject, ObjectValueBinding binding)
    {
        switch (labelObject)
        {
            case TextObject textObject:
                textObject.DataBinding = binding;
                break;
            case BarcodeObject barcodeObject:
                barcodeObject.DataBinding = binding;
                break;
        }
    }
}

/// <summary>
/// One finding from a data source check; the name and detail strings default to empty when the
/// check does not set them.
/// </summary>
public sealed class DataSourceHealthIssue
{
    public required DataSourceHealthIssueCode Code { get; init; }

    public required DataSourceHealthSeverity Severity { get; init; }

    public string FieldName { get; init; } = string.Empty;

    public string ObjectName { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// The counts are computed from Issues each time they are read. Severity is the highest severity
/// present, so an empty list or one with only information issues reports Information and counts as
/// healthy.
/// </summary>
public sealed class DataSourceHealthReport
{
    public required IReadOnlyList<DataSourceHealthIssue> Issues { get; init; }

    public DataSourceHealthSeverity Severity =>
        ErrorCount > 0 ? DataSourceHealthSeverity.Error :
        WarningCount > 0 ? DataSourceHealthSeverity.Warning :
        DataSourceHealthSeverity.Information;

    public bool IsHealthy => ErrorCount == 0 && WarningCount == 0;

    public int ErrorCount => Issues.Count(issue => issue.Severity == DataSourceHealthSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == DataSourceHealthSeverity.Warning);

    public int InformationCount => Issues.Count(issue => issue.Severity == DataSourceHealthSeverity.Information);
}
