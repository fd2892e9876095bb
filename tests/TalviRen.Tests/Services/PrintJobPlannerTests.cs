/*
 * Checks PrintJobPlanner. A current-label plan prints the given quantity. A data plan reads each
 * selected record's Qty field, adds up the labels, counts unselected records as skipped and
 * reports records whose quantity cannot be used.
 */
using System.Globalization;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Data;
using Xunit;

namespace TalviRen.Tests.Services;

public sealed class PrintJobPlannerTests
{
    [Fact]
    public void CurrentLabelPlanPrintsTheQuantityAsCurrentLabel()
    {
        var plan = PrintJobPlanner.CreateCurrentLabelPlan(3);

        Assert.Equal(PrintJobSourceMode.CurrentLabel, plan.SourceMode);
        Assert.Equal(3, plan.TotalLabels);
        Assert.True(plan.IsValid);
    }

    [Fact]
    public void DataPlanSumsQuantityFieldOverSelectedRecordsOnly()
    {
        var records = new[]
        {
            Record(0, "2"),
            Record(1, "5", isSelected: false),
            Record(2, "3"),
            Record(3, " "),
            Record(4, "0")
        };

        // A blank Qty falls back to the default of 1 given here, and 0 adds nothing: 2 + 3 + 1 + 0
        // = 6 labels. The record with Qty 0 still counts among the 4 selected but is left out of
        // the planned records, which hold numbers 1, 3 and 4.
        var plan = PrintJobPlanner.CreateDataPlan(records, PrintQuantityMode.Field, 1, "Qty", CultureInfo.InvariantCulture);

        Assert.True(plan.IsValid);
        Assert.Equal(PrintJobSourceMode.DataRecords, plan.SourceMode);
        Assert.Equal(6, plan.TotalLabels);
        Assert.Equal(4, plan.SelectedRecordCount);
        Assert.Equal(1, plan.SkippedRecordCount);
        Assert.Equal([1, 3, 4], plan.Records.Select(record => record.RecordNumber));
    }

    [Fact]
    public void QuantityThatIsNotAUsableNumberIsReportedForItsRecord()
    {
        var records = new[] { Record(0, "2"), Record(1, "two"), Record(2, "1.5") };

        // "two" is not a number and "1.5" is not a whole count, so records 2 and 3 each get an
        // issue and the plan is invalid.
        var plan = PrintJobPlanner.CreateDataPlan(records, PrintQuantityMode.Field, 1, "Qty", CultureInfo.InvariantCulture);

        Assert.False(plan.IsValid);
        Assert.Equal([2, 3], plan.Issues.Select(issue => issue.RecordNumber));
    }

    /// <summary>
    /// The index is zero-based and becomes record number index + 1; Qty is typed as Integer for
    /// every record.
    /// </summary>
    private static PrintJobRecordSelection Record(int index, string quantity, bool isSelected = true) =>
        new(
            new VariableDataRecordContext(
                index,
                new Dictionary<string, string> { ["Name"] = "Item " + index, ["Qty"] = quantity },
                fieldTypes: new Dictionary<string, DataFieldType> { ["Qty"] = DataFieldType.Integer }),
            isSelected);
}
