/*
 * Checks which AIs may or must appear together in one element string, after each element's own
 * data has been validated. For every element, it tests the exclusion patterns and
 * required-association clauses from its definition against all the elements. It collects every
 * violation instead of stopping at the first one. Patterns are matched by MatchesAiPattern, where
 * N stands for any digit.
 */
namespace TalviRen.Barcode;

public static class Gs1AssociationValidator
{
    public static IReadOnlyList<Gs1ValidationIssue> Validate(IEnumerable<Gs1DataElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // The elements are copied to a list once because the list is searched again for every
        // element.
        var values = elements.ToList();
        var issues = new List<Gs1ValidationIssue>();

        foreach (var element in values)
        {
            ValidateExcludedAssociations(element, values, issues);
            ValidateRequiredAssociations(element, values, issues);
        }

        return issues;
    }

    private static void ValidateExcludedAssociations(
        Gs1DataElement source,
        IReadOnlyList<Gs1DataElement> elements,
        ICollection<Gs1ValidationIssue> issues)
    {
        foreach (var pattern in source.Definition.ExcludedAssociationPatterns)
        {
            // Elements with the source's own AI are ignored, so a repeated AI never conflicts with
            // itself through its own patterns.
            var conflict = elements.Any(candidate =>
                candidate.Ai != source.Ai && MatchesAiPattern(candidate.Ai, pattern));
            if (conflict)
            {
                issues.Add(new Gs1ValidationIssue(
                    Gs1ValidationCodes.ExcludedAssociation,
                    $"AI ({source.Ai}) cannot be associated with AI pattern ({pattern}).",
                    source.Ai));
            }
        }
    }

    private static void ValidateRequiredAssociations(
        Gs1DataElement source,
        IReadOnlyList<Gs1DataElement> elements,
        ICollection<Gs1ValidationIssue> issues)
    {
        foreach (var rule in source.Definition.RequiredAssociationClauses)
        {
            // A clause lists alternatives separated by ',', and the parts of each alternative
            // joined by '+' must all be present: "01,02+37" is met by 01 alone or by 02 together
            // with 37.
            var alternatives = rule.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var satisfied = alternatives.Any(alternative =>
            {
                var requiredPatterns = alternative.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The source element itself also counts as a candidate here.
                return requiredPatterns.All(requiredPattern =>
                    elements.Any(candidate => MatchesAiPattern(candidate.Ai, requiredPattern)));
            });
            if (!satisfied)
            {
                issues.Add(new Gs1ValidationIssue(
                    Gs1ValidationCodes.RequiredAssociation,
                    $"AI ({source.Ai}) requires association rule '{rule}'.",
                    source.Ai));
            }
        }
    }

    /// <summary>
    /// Lengths must match; 'N' or 'n' matches any ASCII digit and every other character must match
    /// exactly. For example, "3103" matches "310N", but "310" does not because it is shorter.
    /// </summary>
    internal static bool MatchesAiPattern(string ai, string pattern)
    {
        if (ai.Length != pattern.Length)
        {
            return false;
        }

        for (var index = 0; index < ai.Length; index++)
        {
            var expected = pattern[index];
            if (expected is 'N' or 'n')
            {
                if (ai[index] is < '0' or > '9')
                {
                    return false;
                }
            }
            else if (ai[index] != expected)
            {
                return false;
            }
        }

        return true;
    }
}
