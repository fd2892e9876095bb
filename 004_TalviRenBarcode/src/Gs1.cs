/*
 * Carries the outcome of parsing GS1 content: either an element string with no issues, or a
 * read-only list of issues and no element string.
 */
namespace TalviRen.Barcode;

public sealed record Gs1ValidationIssue(
    string Code,
    string Message,
    string? Ai = null,
    int? Position = null);

public sealed record Gs1ParseResult(
    Gs1ElementString? ElementString,
    IReadOnlyList<Gs1ValidationIssue> Issues)
{
    /// <summary>
    /// Both conditions are checked because the positional constructor can build a result with an
    /// element string and issues together.
    /// </summary>
    public bool IsSuccess => ElementString is not null && Issues.Count == 0;

    public static Gs1ParseResult Success(Gs1ElementString elementString)
    {
        ArgumentNullException.ThrowIfNull(elementString);
        return new Gs1ParseResult(elementString, Array.Empty<Gs1ValidationIssue>());
    }

    public static Gs1ParseResult Failure(IEnumerable<Gs1ValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        return new Gs1ParseResult(null, Array.AsReadOnly(issues.ToArray()));
    }
}
