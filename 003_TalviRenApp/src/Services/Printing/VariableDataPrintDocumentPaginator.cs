/*
 * Builds a WPF print document whose pages are created only when the print system asks for them.
 * The constructor checks its inputs and turns the job plan into a sorted table of label-index
 * spans, one per source record. It then takes the page count from the end of the last span. For
 * each requested page, GetPage works out that page's physical label range and binary-searches the
 * spans for its first label. It then walks forward through the spans, collecting one record
 * context per label, and stamps the counter value on each when a counter is enabled. The caller's
 * factory turns that list into the page visual.
 */
using TalviRen.Core.Data;
using System.Windows;
using System.Windows.Documents;

namespace TalviRen.App.Services.Printing;

/// <summary>
/// Lazily exposes one compact print task through the Windows spooler. The paginator asks for pages on the
/// print-control thread one at a time, so the normal path never materializes every physical label page.
/// Counter values are still derived from the physical label index even when the reusable runtime map is cloned
/// only while the requested page is built. Treat the source list as immutable while this paginator is active.
/// </summary>
internal sealed class VariableDataPrintDocumentPaginator : DocumentPaginator
{
    /// <summary>
    /// Spans are contiguous and ascending: the first starts at 0 and each one starts where the
    /// previous one ends, which FindSpanIndex's binary search relies on.
    /// </summary>
    private readonly RecordSpan[] _spans;
    private readonly int _labelsPerPage;
    private readonly int _pageCount;
    private readonly CounterDefinition? _counter;
    private readonly Func<IReadOnlyList<VariableDataRecordContext>, FrameworkElement> _pageVisualFactory;
    private Size _pageSize;

    public VariableDataPrintDocumentPaginator(
        PrintJobPlan printJobPlan,
        int labelsPerPage,
        Size pageSize,
        CounterDefinition? counter,
        RegionalFormatSettings regionalFormatting,
        Func<IReadOnlyList<VariableDataRecordContext>, FrameworkElement> pageVisualFactory)
    {
        ArgumentNullException.ThrowIfNull(printJobPlan);
        ArgumentNullException.ThrowIfNull(pageVisualFactory);
        if (labelsPerPage <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(labelsPerPage));
        }

        if (pageSize.Width <= 0 || pageSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        if (!printJobPlan.IsValid || printJobPlan.TotalLabels <= 0)
        {
            throw new ArgumentException("The print job does not contain printable labels.", nameof(printJobPlan));
        }

        _labelsPerPage = labelsPerPage;
        _pageSize = pageSize;
        // A disabled counter is stored as null, so CreateRuntimeContext hands back the source
        // records unchanged.
        _counter = counter is { IsEnabled: true } ? counter : null;
        _pageVisualFactory = pageVisualFactory;
        _spans = BuildSpans(printJobPlan, regionalFormatting);
        // The end of the last span is the total number of physical labels in the job.
        long totalLabels = _spans.Length == 0 ? 0 : _spans[^1].EndExclusive;
        // Ceiling division, worked in long so the addition cannot overflow: 25 labels at 10 per
        // page gives (25 + 9) / 10 = 3 pages, and the last page holds 5 labels.
        long pageCount = totalLabels == 0 ? 0 : ((totalLabels + labelsPerPage - 1L) / labelsPerPage);

        // DocumentPaginator counts pages as int, so a job whose page count exceeds int.MaxValue is
        // rejected here rather than truncated.
        if (pageCount > int.MaxValue)
        {
            throw new InvalidOperationException("The print job contains too many physical pages for Windows printing.");
        }

        _pageCount = (int)pageCount;
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => _pageCount;

    public override Size PageSize
    {
        get => _pageSize;
        // Assignments are ignored, so every page keeps the size given to the constructor.
        set { }
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        // An out-of-range request yields DocumentPage.Missing instead of throwing.
        if (pageNumber < 0 || pageNumber >= _pageCount)
        {
            return DocumentPage.Missing;
        }

        IReadOnlyList<VariableDataRecordContext> pageRecords = GetPageRecords(pageNumber);
        FrameworkElement pageVisual = _pageVisualFactory(pageRecords);
        Rect pageArea = new(new Point(0, 0), _pageSize);
        return new DocumentPage(pageVisual, _pageSize, pageArea, pageArea);
    }

    private IReadOnlyList<VariableDataRecordContext> GetPageRecords(int pageNumber)
    {
        // For example, page 2 at 10 labels per page starts at label 20, and with 25 labels in
        // total the end is clamped to 25, giving a short final page.
        long first = (long)pageNumber * _labelsPerPage;
        long end = Math.Min(first + _labelsPerPage, _spans.Length == 0 ? 0 : _spans[^1].EndExclusive);
        var result = new List<VariableDataRecordContext>((int)Math.Max(0, end - first));
        if (first >= end)
        {
            return result;
        }

        // Start in the span that holds the first label. The inner loop stops at that span's end or
        // the page's end, and the outer loop moves on to the next span. With spans [0,3) and
        // [3,10), labels 2 to 4 take one label from the first span and two from the second.
        int spanIndex = FindSpanIndex(first);
        for (long physicalLabelIndex = first; physicalLabelIndex < end && spanIndex < _spans.Length; spanIndex++)
        {
            RecordSpan span = _spans[spanIndex];
            long stop = Math.Min(end, span.EndExclusive);
            for (; physicalLabelIndex < stop; physicalLabelIndex++)
            {
                result.Add(CreateRuntimeContext(span.Record, physicalLabelIndex));
            }
        }

        return result;
    }

    private VariableDataRecordContext CreateRuntimeContext(VariableDataRecordContext record, long zeroBasedPhysicalLabelIndex)
    {
        if (_counter is null)
        {
            return record;
        }

        // The value comes from the zero-based label index across the whole job, so a page's
        // counters do not depend on which pages were built before it. A value that cannot be
        // formatted stops the page with an exception.
        if (!_counter.TryFormatValueAt(zeroBasedPhysicalLabelIndex, out string counterValue))
        {
            throw new InvalidOperationException("The Counter / Serial value exceeds the supported range.");
        }

        // WithVariable clones the record only for the requested page. The paginator itself never mutates the
        // caller's VariableDataRecordContext, so Print can run while the source list still keeps its original items.
        string variableName = string.IsNullOrWhiteSpace(_counter.VariableName) ? "Counter" : _counter.VariableName.Trim();
        // The counter is stored under the trimmed variable name, or under "Counter" when the name
        // is blank.
        return record.WithVariable(variableName, counterValue);
    }

    private int FindSpanIndex(long labelIndex)
    {
        // Binary search over the sorted spans. It compares the index against each span's half-open
        // range.
        int left = 0;
        int right = _spans.Length - 1;
        while (left <= right)
        {
            int middle = left + ((right - left) / 2);
            RecordSpan span = _spans[middle];
            if (labelIndex < span.StartInclusive)
            {
                right = middle - 1;
            }
            else if (labelIndex >= span.EndExclusive)
            {
                left = middle + 1;
            }
            else
            {
                return middle;
            }
        }

        // If no span contains the index, the search position is clamped into the array bounds. An
        // empty table gives 0.
        return Math.Clamp(left, 0, Math.Max(0, _spans.Length - 1));
    }

    private static RecordSpan[] BuildSpans(PrintJobPlan printJobPlan, RegionalFormatSettings regionalFormatting)
    {
        // A current-label job prints one blank record, formatted for the region, as a single span
        // covering every label. Each copy can then differ only through the counter.
        if (printJobPlan.SourceMode == PrintJobSourceMode.CurrentLabel)
        {
            VariableDataRecordContext manualRecord = new(0, new Dictionary<string, string>(), variables: null, fieldTypes: null);
            manualRecord.ApplyRegionalFormatting(regionalFormatting);
            return
            [
                new RecordSpan(0, printJobPlan.TotalLabels, manualRecord)
            ];
        }

        List<RecordSpan> spans = new(printJobPlan.Records.Count);
        long start = 0;
        // Records with zero quantity are skipped, so no span is empty.
        foreach (PrintJobRecordPlan recordPlan in printJobPlan.Records.Where(item => item.Quantity > 0))
        {
            // A PrintJobPlan stores one record plan per source row, not one entry per physical copy. This span table is
            // the important bridge between those compact job semantics and lazy pagination: GetPage can answer/build one
            // print page by binary-searching _spans for its requested physical label interval. _spans contains ONLY
            // actual source-record spans copied from the plan. It is never expanded into one entry per physical label and
            // never contains a synthetic "no source record" span.
            long end = checked(start + recordPlan.Quantity);
            // Quantities 3 and 7 give the spans [0,3) and [3,10). The checked addition above
            // throws on overflow instead of wrapping to a negative start.
            spans.Add(new RecordSpan(start, end, recordPlan.Record));
            start = end;
        }

        return spans.ToArray();
    }

    /// <summary>
    /// Holds a half-open range of physical label indices that all print the same source record.
    /// </summary>
    private readonly record struct RecordSpan(long StartInclusive, long EndExclusive, VariableDataRecordContext Record);
}
