/*
 * Holds an ordered, non-empty list of GS1 data elements and renders it in three forms: bracketed
 * text for printing, raw encoder data, and a debug form with visible separators. Each element
 * pairs an AI definition with its data, and the definition decides whether a group separator
 * follows that element.
 */
namespace TalviRen.Barcode;

public sealed record Gs1DataElement(
    Gs1ApplicationIdentifierDefinition Definition,
    string Data)
{
    public string Ai => Definition.Ai;

    public string Title => Definition.Title;
}

public sealed class Gs1ElementString
{
    private readonly IReadOnlyList<Gs1DataElement> _elements;

    public Gs1ElementString(IEnumerable<Gs1DataElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // The input is enumerated once, so the emptiness check, the null check and the stored list
        // all see the same elements.
        var materialized = elements.ToList();
        if (materialized.Count == 0)
        {
            throw new ArgumentException("A GS1 element string must contain at least one data element.", nameof(elements));
        }

        if (materialized.Any(element => element is null))
        {
            throw new ArgumentException("GS1 data elements cannot contain null entries.", nameof(elements));
        }

        _elements = new System.Collections.ObjectModel.ReadOnlyCollection<Gs1DataElement>(materialized);
    }

    public IReadOnlyList<Gs1DataElement> Elements => _elements;

    public string ToBracketedString()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var element in _elements)
        {
            builder.Append('(');
            builder.Append(element.Ai);
            builder.Append(')');
            builder.Append(element.Data);
        }

        return builder.ToString();
    }

    public string ToEncoderData()
    {
        var builder = new System.Text.StringBuilder();
        for (var index = 0; index < _elements.Count; index++)
        {
            var element = _elements[index];
            builder.Append(element.Ai);
            builder.Append(element.Data);
            // No separator follows the last element; for example, AI 10 with data ABC followed by
            // AI 21 with data 123 gives 10ABC<GS>21123 when the definition for 10 requires a
            // separator.
            if (index < _elements.Count - 1 && element.Definition.RequiresSeparatorWhenFollowed)
            {
                builder.Append('\u001D');
            }
        }

        return builder.ToString();
    }

    public string ToDebugBarcodeMessage()
    {
        // Group separators become '^' so element boundaries are visible in the message.
        return ToEncoderData().Replace('\u001D', '^');
    }

    public override string ToString()
    {
        return ToBracketedString();
    }
}
