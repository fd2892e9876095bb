/*
 * Turns a barcode request into an execution plan or a list of GS1 issues. Prepare checks, in
 * order, that GS1 mode is on, that the symbology's catalog entry allows GS1, that the data parses,
 * and that element associations validate. The first stage that fails returns its issues, and later
 * stages never run. A successful plan holds the parsed element string, its encoder form with group
 * separators, and its bracketed form for printing.
 */
namespace TalviRen.Barcode;

public sealed record Gs1BarcodeExecutionPlan(
    Gs1ElementString ElementString,
    string CanonicalData,
    string HumanReadableData)
{
    public IReadOnlyList<Gs1DataElement> Elements => ElementString.Elements;
}

public sealed record Gs1BarcodeExecutionResult(
    Gs1BarcodeExecutionPlan? Plan,
    IReadOnlyList<Gs1ValidationIssue> Issues)
{
    public bool IsSuccess => Plan is not null && Issues.Count == 0;

    /// <summary>
    /// Only the first issue feeds the message, and its position is added when set, so position 7
    /// gives "GS1 data is invalid at position 7: " followed by that issue's message.
    /// </summary>
    public string? ErrorMessage =>
        Issues.Count == 0
            ? null
            : $"GS1 data is invalid{(Issues[0].Position is int position ? $" at position {position}" : string.Empty)}: {Issues[0].Message}";

    public static Gs1BarcodeExecutionResult Success(Gs1BarcodeExecutionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return new Gs1BarcodeExecutionResult(plan, Array.Empty<Gs1ValidationIssue>());
    }

    public static Gs1BarcodeExecutionResult Failure(IEnumerable<Gs1ValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        return new Gs1BarcodeExecutionResult(null, Array.AsReadOnly(issues.ToArray()));
    }
}

public static class Gs1BarcodeExecution
{
    public static Gs1BarcodeExecutionResult Prepare(BarcodeEncodingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!request.IsGs1)
        {
            return Failure("GS1_MODE_REQUIRED", "GS1 execution requires GS1 mode to be enabled.");
        }

        // A symbology missing from the catalog is reported the same way as one that lacks GS1
        // support.
        if (!BarcodeCatalog.TryGet(request.Symbology, out var capabilities) || capabilities is null || !capabilities.SupportsGs1)
        {
            return Failure("GS1_UNSUPPORTED_SYMBOLOGY", $"Barcode type '{request.Symbology}' does not support GS1 mode.");
        }

        var parse = Gs1ElementStringParser.Parse(request.Data, Gs1InputSyntax.Auto);
        if (!parse.IsSuccess || parse.ElementString is null)
        {
            // Parse issues are passed through unchanged, keeping their codes, AIs and positions.
            return Gs1BarcodeExecutionResult.Failure(parse.Issues);
        }

        // Association checks run only on a fully parsed string, so they always see every element.
        var associationIssues = Gs1AssociationValidator.Validate(parse.ElementString.Elements);
        if (associationIssues.Count > 0)
        {
            return Gs1BarcodeExecutionResult.Failure(associationIssues);
        }

        return Gs1BarcodeExecutionResult.Success(new Gs1BarcodeExecutionPlan(
            parse.ElementString,
            parse.ElementString.ToEncoderData(),
            parse.ElementString.ToBracketedString()));
    }

    private static Gs1BarcodeExecutionResult Failure(string code, string message)
    {
        return Gs1BarcodeExecutionResult.Failure(new[]
        {
            new Gs1ValidationIssue(code, message)
        });
    }
}
