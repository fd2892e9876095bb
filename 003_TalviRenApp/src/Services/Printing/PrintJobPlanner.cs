/*
 * Builds a print plan that says how many labels each record gets and collects every problem as a
 * message, either for the current label alone or for the selected data records. CreateDataPlan
 * first checks the selection and the quantity settings and returns early on any problem. Otherwise
 * it walks the selected records in order, taking the fixed quantity or parsing each record's
 * quantity field through ResolveRecordQuantity and TryParseWholeNumber. Records that resolve to
 * zero are counted as skipped, failing records add an issue tagged with their record number, and
 * the plan is usable only when IsValid holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Printing
{
    /// <summary>
    /// RecordIndex is zero-based and RecordNumber is the one-based number used in messages; when
    /// the planner builds a record, Quantity is always 1 to 999.
    /// </summary>
    public sealed record PrintJobRecordPlan(int RecordIndex, int RecordNumber, VariableDataRecordContext Record, int Quantity);

    /// <summary>
    /// A null RecordNumber marks a problem with the whole job rather than with one record.
    /// </summary>
    public sealed record PrintJobPlanIssue(int? RecordNumber, string Message);

    public sealed class PrintJobPlan
    {
        public PrintJobSourceMode SourceMode { get; init; }

        public int SelectedRecordCount { get; init; }

        public int PrintableRecordCount { get; init; }

        public int SkippedRecordCount { get; init; }

        public long TotalLabels { get; init; }

        public IReadOnlyList<PrintJobRecordPlan> Records { get; init; } = new List<PrintJobRecordPlan>();

        public IReadOnlyList<PrintJobPlanIssue> Issues { get; init; } = new List<PrintJobPlanIssue>();

        /// <summary>
        /// A plan with per-record issues can still carry records and a positive total, so callers
        /// must check this property and not TotalLabels alone.
        /// </summary>
        public bool IsValid => Issues.Count == 0 && TotalLabels > 0;
    }

    public static class PrintJobPlanner
    {
        /// <summary>
        /// An out-of-range quantity yields one issue, zero printable records and zero labels; a
        /// quantity of 3 yields one record and 3 labels.
        /// </summary>
        public static PrintJobPlan CreateCurrentLabelPlan(int quantity)
        {
            var issues = new List<PrintJobPlanIssue>();
            if (quantity < 1 || quantity > 999)
            {
                issues.Add(new PrintJobPlanIssue(null, "Quantity must be between 1 and 999."));
            }

            return new PrintJobPlan
            {
                SourceMode = PrintJobSourceMode.CurrentLabel,
                SelectedRecordCount = 1,
                PrintableRecordCount = issues.Count == 0 ? 1 : 0,
                TotalLabels = issues.Count == 0 ? quantity : 0,
                Issues = issues,
            };
        }

        /// <summary>
        /// Throws on a null records list or culture; every other problem becomes an issue in the
        /// returned plan.
        /// </summary>
        public static PrintJobPlan CreateDataPlan(
            IReadOnlyList<PrintJobRecordSelection> records,
            PrintQuantityMode quantityMode,
            int fixedQuantity,
            string? quantityFieldName,
            CultureInfo documentCulture)
        {
            if (records is null)
            {
                throw new ArgumentNullException(nameof(records));
            }

            if (documentCulture is null)
            {
                throw new ArgumentNullException(nameof(documentCulture));
            }

            var selectedRecords = records.Where(record => record.IsSelected).ToArray();
            var issues = new List<PrintJobPlanIssue>();
            var planRecords = new List<PrintJobRecordPlan>();
            var skippedRecordCount = 0;
            long totalLabels = 0;

            if (selectedRecords.Length == 0)
            {
                issues.Add(new PrintJobPlanIssue(null, "Select at least one data record to print."));
            }

            if (quantityMode == PrintQuantityMode.Fixed &&
                (fixedQuantity < 1 || fixedQuantity > 999))
            {
                issues.Add(new PrintJobPlanIssue(null, "Fixed quantity must be between 1 and 999."));
            }

            if (quantityMode == PrintQuantityMode.Field &&
                string.IsNullOrWhiteSpace(quantityFieldName))
            {
                issues.Add(new PrintJobPlanIssue(null, "Choose the data field that contains the print quantity."));
            }

            // These checks concern the whole job, so the plan returns with no records and zero
            // labels before any record is read.
            if (issues.Count > 0)
            {
                return new PrintJobPlan
                {
                    SourceMode = PrintJobSourceMode.DataRecords,
                    SelectedRecordCount = selectedRecords.Length,
                    Issues = issues,
                };
            }

            foreach (var record in selectedRecords)
            {
                int recordQuantity;
                if (quantityMode == PrintQuantityMode.Fixed)
                {
                    recordQuantity = fixedQuantity;
                }
                else
                {
                    // The null-forgiving operator relies on the earlier check, which rejected a
                    // blank field name in Field mode.
                    var quantityResolution = ResolveRecordQuantity(record.Record, quantityFieldName!, documentCulture);
                    if (!quantityResolution.Success)
                    {
                        issues.Add(new PrintJobPlanIssue(record.RecordNumber, quantityResolution.Message));
                        // Continuing instead of stopping lets one pass report every record that
                        // has a bad quantity.
                        continue;
                    }

                    recordQuantity = quantityResolution.Quantity;
                }

                // Zero is a valid quantity that means skip this record; it becomes an error only
                // when every selected record resolves to zero.
                if (recordQuantity == 0)
                {
                    skippedRecordCount++;
                    continue;
                }

                // Each record adds at most 999, and the running sum is kept in a long.
                totalLabels += recordQuantity;
                planRecords.Add(new PrintJobRecordPlan(record.RecordIndex, record.RecordNumber, record.Record, recordQuantity));
            }

            // This check runs only when no other issue was raised, so the message never repeats a
            // problem already reported.
            if (selectedRecords.Length > 0 && issues.Count == 0 && totalLabels <= 0)
            {
                issues.Add(new PrintJobPlanIssue(null, "All selected records resolve to a quantity of zero, so there is nothing to print."));
            }

            return new PrintJobPlan
            {
                SourceMode = PrintJobSourceMode.DataRecords,
                SelectedRecordCount = selectedRecords.Length,
                PrintableRecordCount = planRecords.Count,
                SkippedRecordCount = skippedRecordCount,
                TotalLabels = totalLabels,
                Records = planRecords,
                Issues = issues,
            };
        }

        /// <summary>
        /// An empty or whitespace value counts as one label, not as an error. Values outside 0..999
        /// fail with a message naming the field: "12" gives 12, "-1" is rejected as negative and
        /// "1500" as over the maximum.
        /// </summary>
        private static QuantityResolution ResolveRecordQuantity(
            VariableDataRecordContext record,
            string fieldName,
            CultureInfo documentCulture)
        {
            if (!record.TryGetFieldValue(fieldName, out var rawValue))
            {
                return QuantityResolution.Failed($"Quantity field '{fieldName}' does not exist in this record.");
            }

            var trimmedValue = rawValue.Trim();
            if (trimmedValue.Length == 0)
            {
                return QuantityResolution.Resolved(1);
            }

            // The result of this lookup is not checked; the field type only decides which culture
            // is tried first when parsing.
            record.TryGetFieldType(fieldName, out var fieldType);

            var parsedNumber = TryParseWholeNumber(trimmedValue, fieldType, documentCulture, out var numberValue);
            if (!parsedNumber)
            {
                return QuantityResolution.Failed($"Quantity '{rawValue}' in field '{fieldName}' is not a whole number.");
            }

            if (numberValue < 0)
            {
                return QuantityResolution.Failed($"Quantity in field '{fieldName}' cannot be negative.");
            }

            if (numberValue > 999)
            {
                return QuantityResolution.Failed($"Quantity in field '{fieldName}' exceeds the maximum of 999.");
            }

            // The range checks above keep this conversion within 0..999.
            return QuantityResolution.Resolved(decimal.ToInt32(numberValue));
        }

        /// <summary>
        /// Tries each culture in turn and stops at the first one that parses. Integer and decimal
        /// fields try the current culture first; other fields try the document culture first. A
        /// parse that yields a fraction fails at once without trying later cultures. With a
        /// document culture that uses a comma as decimal separator, "2,5" in a text field is
        /// rejected and "2,0" gives 2.
        /// </summary>
        private static bool TryParseWholeNumber(
            string value,
            DataFieldType fieldType,
            CultureInfo documentCulture,
            out decimal parsedValue)
        {
            CultureInfo[] cultures = fieldType switch
            {
                DataFieldType.Integer or DataFieldType.Decimal => new[]
                {
                    CultureInfo.CurrentCulture,
                    CultureInfo.InvariantCulture,
                    documentCulture,
                },
                _ => new[]
                {
                    documentCulture,
                    CultureInfo.CurrentCulture,
                    CultureInfo.InvariantCulture,
                },
            };

            foreach (var culture in cultures)
            {
                // NumberStyles.Number accepts surrounding spaces, a leading or trailing sign,
                // group separators and a decimal point. So in a culture that groups with commas,
                // "1,000" parses as 1000 and is then rejected as over 999.
                if (decimal.TryParse(value, NumberStyles.Number, culture, out var candidate))
                {
                    if (candidate != decimal.Truncate(candidate))
                    {
                        parsedValue = default;
                        return false;
                    }

                    parsedValue = candidate;
                    return true;
                }
            }

            parsedValue = default;
            return false;
        }

        /// <summary>
        /// Holds either a quantity with an empty message, or a failure message with a quantity of
        /// zero.
        /// </summary>
        private readonly record struct QuantityResolution(bool Success, int Quantity, string Message)
        {
            public static QuantityResolution Resolved(int quantity)
            {
                return new QuantityResolution(true, quantity, string.Empty);
            }

            public static QuantityResolution Failed(string message)
            {
                return new QuantityResolution(false, 0, message);
            }
        }
    }
}
