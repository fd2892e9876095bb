/*
 * Checks value formatting and data binding. It covers DataValueFormatter output for each format
 * kind, CounterDefinition stepping and range checks for print jobs, and how an ObjectValueBinding
 * expression resolves against a VariableDataRecordContext. It also checks which data source kinds
 * count as file based.
 */
using System.Globalization;
using TalviRen.Core.Data;
using TalviRen.Core.Models;
using Xunit;

namespace TalviRen.Tests.Core;

public class DataFormattingTests
{
    [Fact]
    public void Format_WritesNumbersAndDatesInTheGivenCulture()
    {
        var culture = CultureInfo.InvariantCulture;

        // The invariant culture gives comma grouping and a dot decimal, so Number2 turns 1234.5
        // into 1,234.50. Date renders the ISO input month first, and General returns the text
        // unchanged.
        Assert.Equal("1,234.50", DataValueFormatter.Format("1234.5", DataFieldType.Decimal, DataValueFormatKind.Number2, null, culture));
        Assert.Equal("03/07/2024", DataValueFormatter.Format("2024-03-07", DataFieldType.DateTime, DataValueFormatKind.Date, null, culture));
        Assert.Equal("1234.5", DataValueFormatter.Format("1234.5", DataFieldType.Decimal, DataValueFormatKind.General, null, culture));
    }

    [Fact]
    public void Counter_AdvancesByStepAndStopsAtTheEndOfItsRange()
    {
        var counter = new CounterDefinition
        {
            IsEnabled = true,
            StartValue = 10,
            Step = 5,
            Padding = 4,
            Prefix = "SN-",
            EndValue = 30,
            RangeMode = CounterRangeMode.EndValue
        };

        // Index 2 is the third value: 10 + 2×5 = 20, padded to four digits and prefixed, gives
        // SN-0020.
        Assert.True(counter.TryFormatValueAt(2, out var third));
        Assert.Equal("SN-0020", third);

        Assert.True(counter.TryGetInclusiveQuantityToEnd(out var quantity, out _));
        // The range 10..30 in steps of 5 holds 10, 15, 20, 25 and 30, so a job of five fits and a
        // job of six is refused.
        Assert.Equal(5, quantity);
        Assert.True(counter.TryValidateForPrintJob(5, out _, out var first, out var last));
        Assert.Equal(("SN-0010", "SN-0030"), (first, last));
        Assert.False(counter.TryValidateForPrintJob(6, out var message, out _, out _));
        Assert.Contains("contains 5 value(s)", message);

        Assert.True(counter.TryGetNextRangeAfterPrint(5, out var nextStart, out var nextEnd));
        // After five are printed, the next range starts one step past 30 at 35 and keeps five
        // values, ending at 35 + 4×5 = 55.
        Assert.Equal((35, 55), (nextStart, nextEnd));
    }

    [Fact]
    public void Binding_ResolvesFieldsExpressionsAndTheCounterForARecord()
    {
        var record = new VariableDataRecordContext(
            0,
            new Dictionary<string, string> { ["Lot"] = "A7", ["Price"] = "1234.5" },
            fieldTypes: new Dictionary<string, DataFieldType> { ["Price"] = DataFieldType.Decimal })
            .WithVariable("Counter", "0005");
        record.ApplyRegionalFormatting(RegionalFormatSettings.CreateEnglishUnitedStates());

        var barcode = new BarcodeObject
        {
            Data = "design data",
            DataBinding = new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Expression,
                Expression = "Lot {lot} #{#Counter} {Price:0.00} {unclosed",
                PreviewValue = "preview",
                FallbackValue = "fallback"
            }
        };

        // {lot} finds the field Lot despite the case difference, and {#Counter} reads the variable
        // added by WithVariable. {Price:0.00} applies the format to the Decimal field, and the
        // unclosed brace stays as literal text.
        Assert.Equal("Lot A7 #0005 1234.50 {unclosed", barcode.GetResolvedData(record));
        // With no record the preview value is used instead of the design data.
        Assert.Equal("preview", barcode.GetResolvedData(null));

        barcode.DataBinding.Expression = "{Missing}";
        // A reference to a field the record lacks gives the fallback value rather than an empty
        // result.
        Assert.Equal("fallback", barcode.GetResolvedData(record));

        barcode.DataBinding = new ObjectValueBinding { SourceKind = ValueSourceKind.Counter };
        Assert.Equal("0005", barcode.GetResolvedData(record));
    }

    [Fact]
    public void IsFileBased_HoldsForEveryKindReadFromAFile()
    {
        Assert.All(
            new[] { DataSourceKind.Excel, DataSourceKind.Csv, DataSourceKind.Text, DataSourceKind.Access },
            kind => Assert.True(new DataSourceDefinition { Kind = kind }.IsFileBased));
        Assert.False(new DataSourceDefinition { Kind = DataSourceKind.SqlServer }.IsFileBased);
    }
}
