/*
 * Where the labels of a print job come from: the current label printed a number of times, or the
 * selected records of the document's variable data.
 */
namespace TalviRen.App.Services.Printing;

public enum PrintJobSourceMode
{
    CurrentLabel,
    DataRecords
}
