/*
 * How serious a print check finding is: errors block printing, warnings ask the user first.
 */
namespace TalviRen.App.Services.Printing;

public enum LabelPrintIssueSeverity
{
    Information,
    Warning,
    Error
}
