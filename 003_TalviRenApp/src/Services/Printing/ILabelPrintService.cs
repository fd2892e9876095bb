/*
 * Defines the print service contract together with its result and issue records. Only the basic
 * CreatePreview, GetValidationIssues and Print members must be implemented. The richer overloads
 * have default bodies: preview ignores the record context and slot limit, and a variable-data
 * print plan returns a failure result instead of throwing.
 */
using System.Windows;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Printing;

public interface ILabelPrintService
{
    FrameworkElement CreatePreview(LabelDocument document, string printerName);
    IReadOnlyList<LabelPrintIssue> GetValidationIssues(LabelDocument document, string printerName);
    LabelPrintResult Print(LabelDocument document, string printerName, int copies);

    FrameworkElement CreatePreview(
        LabelDocument document,
        string printerName,
        VariableDataRecordContext recordContext) =>
        CreatePreview(document, printerName);

    FrameworkElement CreatePreview(
        LabelDocument document,
        string printerName,
        VariableDataRecordContext recordContext,
        int maximumLabelSlots) =>
        CreatePreview(document, printerName, recordContext);

    LabelPrintResult Print(LabelDocument document, string printerName, PrintJobPlan printJobPlan) =>
        LabelPrintResult.Failed("Variable-data printing is not supported by this print service.");
}

/// <summary>
/// The three factories cover the only outcomes used here: printed, cancelled by the user, or failed
/// with a message.
/// </summary>
public sealed record LabelPrintResult(bool Success, bool Cancelled, string? Message)
{
    public static LabelPrintResult Printed() => new(true, false, null);
    public static LabelPrintResult UserCancelled() => new(false, true, null);
    public static LabelPrintResult Failed(string message) => new(false, false, message);
}

public sealed record LabelPrintIssue(LabelPrintIssueSeverity Severity, string Source, string Message, string? Recommendation = null);
