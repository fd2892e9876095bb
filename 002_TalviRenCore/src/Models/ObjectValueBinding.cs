/*
 * Describes where an element's value comes from: a static value, a data field, an expression of
 * brace tokens, or the counter. ResolveValue turns it into text for a record. A static source
 * returns its static value. Without a record context the design-time preview value is returned.
 * A field is read and formatted through the record context, the counter is read from its #Counter
 * variable, and an expression replaces each {Field}, {Field:format} or {#Variable} token. A value
 * that cannot be resolved gives the fallback value instead.
 */
using TalviRen.Core.Data;

namespace TalviRen.Core.Models;

public sealed class ObjectValueBinding
{
    public ValueSourceKind SourceKind { get; set; } = ValueSourceKind.Static;

    public string StaticValue { get; set; } = string.Empty;

    public string FieldName { get; set; } = string.Empty;

    public string Expression { get; set; } = string.Empty;

    public string PreviewValue { get; set; } = string.Empty;

    public string FallbackValue { get; set; } = string.Empty;

    public DataValueFormatKind FormatKind { get; set; } = DataValueFormatKind.General;

    public string CustomFormat { get; set; } = string.Empty;

    /// <summary>
    /// Makes an independent copy of every setting, so the copy can be changed on its own.
    /// </summary>
    public ObjectValueBinding Clone()
    {
        return new ObjectValueBinding
        {
            SourceKind = SourceKind,
            StaticValue = StaticValue,
            FieldName = FieldName,
            Expression = Expression,
            PreviewValue = PreviewValue,
            FallbackValue = FallbackValue,
            FormatKind = FormatKind,
            CustomFormat = CustomFormat
        };
    }

    public string ResolveValue(
        VariableDataRecordContext? recordContext)
    {
        if (SourceKind == ValueSourceKind.Static)
        {
            return StaticValue ?? string.Empty;
        }

        if (recordContext is null)
        {
            return PreviewValue ?? string.Empty;
        }

        string value;
        var resolved = SourceKind switch
        {
            ValueSourceKind.Field => recordContext.TryGetFormattedFieldValue(
                FieldName?.Trim() ?? string.Empty,
                FormatKind,
                CustomFormat,
                out value),
            ValueSourceKind.Counter => recordContext.TryResolveToken(
                "#Counter",
                out value),
            ValueSourceKind.Expression => TryResolveExpression(
                recordContext,
                out value),
            _ => Unresolved(out value)
        };

        return resolved
            ? value
            : FallbackValue ?? string.Empty;
    }

    /// <summary>
    /// Copies the text between tokens unchanged and replaces each brace token through the record
    /// context. An opening brace with no closing brace after it is kept as literal text. For
    /// example, "Lot {Lot} / {#Counter}" with Lot = A7 and Counter = 0005 gives "Lot A7 / 0005".
    /// Any token that does not resolve makes the whole expression unresolved.
    /// </summary>
    private bool TryResolveExpression(
        VariableDataRecordContext recordContext,
        out string value)
    {
        var expression = Expression ?? string.Empty;
        var builder = new System.Text.StringBuilder(expression.Length);
        var index = 0;

        while (index < expression.Length)
        {
            var open = expression.IndexOf('{', index);
            if (open < 0)
            {
                builder.Append(expression, index, expression.Length - index);
                break;
            }

            var close = expression.IndexOf('}', open + 1);
            if (close < 0)
            {
                builder.Append(expression, index, expression.Length - index);
                break;
            }

            builder.Append(expression, index, open - index);

            var token = expression[(open + 1)..close];
            if (!recordContext.TryResolveTokenFormatted(
                    token,
                    FormatKind,
                    CustomFormat,
                    out var tokenValue))
            {
                value = string.Empty;
                return false;
            }

            builder.Append(tokenValue);
            index = close + 1;
        }

        value = builder.ToString();
        return true;
    }

    private static bool Unresolved(out string value)
    {
        value = string.Empty;
        return false;
    }
}
