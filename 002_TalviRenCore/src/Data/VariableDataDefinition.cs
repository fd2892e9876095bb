/*
 * Describes a label's variable data setup and holds one data record's field values, field types
 * and named variables while tokens are resolved. The context copies all input into
 * case-insensitive dictionaries, so lookups ignore case and changes to the caller's collections do
 * not reach it. A token starting with # reads a variable as stored. Any other token reads a field,
 * with an optional format after the first colon. TryGetFormattedFieldValue hands the raw text, the
 * field's type and the culture set by ApplyRegionalFormatting to DataValueFormatter.
 */
using System.Text.Json.Serialization;

namespace TalviRen.Core.Data;

public sealed class VariableDataDefinition
{
    public DataSourceDefinition? DataSource { get; set; }

    /// <summary>
    /// Derived from DataSource, so it is left out of JSON and never stored on its own.
    /// </summary>
    [JsonIgnore]
    public bool HasDataSource => DataSource is not null;

    public string RecordIdentityFieldName { get; set; } = string.Empty;

    public PrintSourcePreference PrintSource { get; set; } =
        PrintSourcePreference.CurrentLabel;

    public PrintQuantityPolicy QuantityPolicy { get; set; } = new();

    public CounterDefinition Counter { get; set; } = new();
}

public sealed class VariableDataRecordContext
{
    private readonly Dictionary<string, string> _fields;
    private readonly Dictionary<string, string> _variables;
    private readonly Dictionary<string, DataFieldType> _fieldTypes;
    /// <summary>
    /// Captured when the context is built; ApplyRegionalFormatting replaces it, and WithVariable
    /// gives each new context its own clone.
    /// </summary>
    private System.Globalization.CultureInfo _formattingCulture =
        System.Globalization.CultureInfo.CurrentCulture;

    public VariableDataRecordContext(
        int recordIndex,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyDictionary<string, string>? variables = null,
        IReadOnlyDictionary<string, DataFieldType>? fieldTypes = null)
    {
        ArgumentNullException.ThrowIfNull(fields);

        RecordIndex = recordIndex;
        _fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Keys that differ only in case collapse into one entry, and the last one enumerated keeps
        // its value.
        foreach (var pair in fields)
        {
            _fields[pair.Key] = pair.Value;
        }

        _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _fieldTypes = new Dictionary<string, DataFieldType>(StringComparer.OrdinalIgnoreCase);

        if (fieldTypes is not null)
        {
            foreach (var pair in fieldTypes)
            {
                _fieldTypes[pair.Key] = pair.Value;
            }
        }

        if (variables is not null)
        {
            foreach (var pair in variables)
            {
                _variables[pair.Key] = pair.Value;
            }
        }
    }

    public int RecordIndex { get; }

    public IReadOnlyDictionary<string, string> Fields => _fields;

    public void ApplyRegionalFormatting(RegionalFormatSettings? settings)
    {
        // CreateCulture validates first, so invalid settings throw InvalidOperationException here
        // and leave the previous culture in place; null settings restore the current culture.
        _formattingCulture = settings?.CreateCulture() ??
            System.Globalization.CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Returns a new context and leaves this one unchanged; the existing variables are copied, and
    /// the trimmed name adds or replaces one entry, so a name of " x" is stored as x.
    /// </summary>
    public VariableDataRecordContext WithVariable(string variableName, string value)
    {
        if (string.IsNullOrWhiteSpace(variableName))
        {
            throw new ArgumentException(
                "A variable name is required.",
                nameof(variableName));
        }

        var variables = new Dictionary<string, string>(
            _variables,
            StringComparer.OrdinalIgnoreCase)
        {
            [variableName.Trim()] = value
        };

        // CultureInfo is mutable, so the culture is cloned and the two contexts never share
        // formatting state.
        return new VariableDataRecordContext(RecordIndex, _fields, variables, _fieldTypes)
        {
            _formattingCulture = (System.Globalization.CultureInfo)_formattingCulture.Clone()
        };
    }

    /// <summary>
    /// A blank name never matches. A stored null comes back as empty text but still returns true,
    /// so true means the field exists, not that it has content.
    /// </summary>
    public bool TryGetFieldValue(string fieldName, out string value)
    {
        if (!string.IsNullOrWhiteSpace(fieldName) &&
            _fields.TryGetValue(fieldName, out var fieldValue))
        {
            value = fieldValue ?? string.Empty;
            return true;
        }

        value = string.Empty;
        return false;
    }

    public bool TryGetFieldType(string fieldName, out DataFieldType fieldType)
    {
        if (!string.IsNullOrWhiteSpace(fieldName) &&
            _fieldTypes.TryGetValue(fieldName, out fieldType))
        {
            return true;
        }

        fieldType = DataFieldType.Unknown;
        return false;
    }

    public bool TryGetFormattedFieldValue(
        string fieldName,
        DataValueFormatKind formatKind,
        string? customFormat,
        out string value)
    {
        if (!TryGetFieldValue(fieldName, out var rawValue))
        {
            value = string.Empty;
            return false;
        }

        // When no type is recorded, fieldType is Unknown and formatting still goes ahead.
        TryGetFieldType(fieldName, out var fieldType);
        value = DataValueFormatter.Format(
            rawValue,
            fieldType,
            formatKind,
            customFormat,
            _formattingCulture);

        return true;
    }

    public bool TryResolveTokenFormatted(
        string token,
        DataValueFormatKind defaultFormatKind,
        string? defaultCustomFormat,
        out string value)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            value = string.Empty;
            return false;
        }

        var normalized = token.Trim();

        // Variables are returned as stored, with no formatting applied.
        if (normalized.StartsWith("#", StringComparison.Ordinal))
        {
            return TryResolveToken(normalized, out value);
        }

        var fieldName = normalized;
        string? tokenFormat = null;
        // Only the first colon splits the token, and only when the text before it names an
        // existing field. For example, Date:HH:mm gives field Date with format HH:mm, while a
        // field actually named a:b is still found whole when no field a exists.
        var separatorIndex = normalized.IndexOf(':');

        // A leading colon at index 0 never splits, so the whole token is used as the field name.
        if (separatorIndex > 0)
        {
            var candidateFieldName = normalized[..separatorIndex].Trim();

            if (_fields.ContainsKey(candidateFieldName))
            {
                fieldName = candidateFieldName;
                tokenFormat = normalized[(separatorIndex + 1) ..].Trim();
            }
        }

        // A format written in the token always wins as Custom, even an empty one after a trailing
        // colon; without one, the caller's defaults apply.
        return TryGetFormattedFieldValue(
            fieldName,
            tokenFormat is null ? defaultFormatKind : DataValueFormatKind.Custom,
            tokenFormat ?? defaultCustomFormat,
            out value);
    }

    public bool TryResolveToken(string token, out string value)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            value = string.Empty;
            return false;
        }

        var normalized = token.Trim();

        if (normalized.StartsWith("#", StringComparison.Ordinal))
        {
            // The name after # is not trimmed and is looked up case-insensitively, so a bare #
            // looks up an empty name.
            var variableName = normalized[1..];

            if (_variables.TryGetValue(variableName, out var variableValue))
            {
                value = variableValue ?? string.Empty;
                return true;
            }

            value = string.Empty;
            return false;
        }

        return TryGetFieldValue(normalized, out value);
    }
}
