/*
 * Describes GS1 Application Identifier definitions as immutable data. Each AI carries its format,
 * Digital Link role, association rules and an ordered list of data components. The definition
 * derives its total data-length bounds from those components at construction, so the two length
 * properties always match Components.
 */
namespace TalviRen.Barcode;

/// <summary>
/// One data component of a GS1 Application Identifier value: its character set, length bounds,
/// whether it is optional, and the linters that apply to it.
/// </summary>
public sealed record Gs1DataComponentDefinition(
    Gs1ComponentCharacterSet CharacterSet,
    int MinimumLength,
    int MaximumLength,
    bool IsOptional,
    IReadOnlyList<string> Linters,
    string SourceToken)
{
    /// <summary>
    /// True when both bounds are equal, for example a component with minimum and maximum both 6.
    /// </summary>
    public bool HasFixedLength => MinimumLength == MaximumLength;
}

/// <summary>
/// The constructor is internal, so instances are built only inside this assembly, and every
/// property is read-only after construction.
/// </summary>
public sealed class Gs1ApplicationIdentifierDefinition
{
    internal Gs1ApplicationIdentifierDefinition(
        string ai,
        string sourceAiSpec,
        string title,
        bool hasPredefinedLength,
        bool isDigitalLinkAttribute,
        string formatSpecification,
        IReadOnlyList<Gs1DataComponentDefinition> components,
        IReadOnlyList<string> requiredAssociationClauses,
        IReadOnlyList<string> excludedAssociationPatterns,
        bool isDigitalLinkPrimaryKey,
        string digitalLinkQualifierSpecification)
    {
        Ai = ai;
        SourceAiSpec = sourceAiSpec;
        Title = title;
        HasPredefinedLength = hasPredefinedLength;
        IsDigitalLinkAttribute = isDigitalLinkAttribute;
        FormatSpecification = formatSpecification;
        Components = components;
        RequiredAssociationClauses = requiredAssociationClauses;
        ExcludedAssociationPatterns = excludedAssociationPatterns;
        IsDigitalLinkPrimaryKey = isDigitalLinkPrimaryKey;
        DigitalLinkQualifierSpecification = digitalLinkQualifierSpecification;
        // Optional components add nothing to the minimum but their full length to the maximum: a
        // mandatory 6-character component plus an optional 1–20 one gives 6 and 26.
        MinimumDataLength = components.Where(component => !component.IsOptional).Sum(component => component.MinimumLength);
        MaximumDataLength = components.Sum(component => component.MaximumLength);
    }

    public string Ai { get; }
    public string SourceAiSpec { get; }
    public string Title { get; }
    public bool HasPredefinedLength { get; }

    /// <summary>
    /// Variable-length AIs need a separator when another AI follows them.
    /// </summary>
    public bool RequiresSeparatorWhenFollowed => !HasPredefinedLength;

    public bool IsDigitalLinkAttribute { get; }
    public string FormatSpecification { get; }
    public IReadOnlyList<Gs1DataComponentDefinition> Components { get; }
    public int MinimumDataLength { get; }
    public int MaximumDataLength { get; }
    public IReadOnlyList<string> RequiredAssociationClauses { get; }
    public IReadOnlyList<string> ExcludedAssociationPatterns { get; }
    public bool IsDigitalLinkPrimaryKey { get; }
    public string DigitalLinkQualifierSpecification { get; }
    /// <summary>
    /// Renders the AI in parentheses followed by its title.
    /// </summary>
    public override string ToString()
        => $"({Ai}) {Title}";
}
