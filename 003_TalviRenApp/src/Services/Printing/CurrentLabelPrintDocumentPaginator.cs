/*
 * Splits a print run of a given number of labels into pages of at most labelsPerPage labels, for
 * WPF preview and printing. The page count is fixed in the constructor. GetPage asks the supplied
 * factory for a visual holding that page's label count, so only the last page can be partly
 * filled.
 */
using System.Windows;
using System.Windows.Documents;

namespace TalviRen.App.Services.Printing;

internal sealed class CurrentLabelPrintDocumentPaginator : DocumentPaginator
{
    private readonly int _quantity;
    private readonly int _labelsPerPage;
    private readonly int _pageCount;
    private readonly Size _pageSize;
    private readonly Func<int, FrameworkElement> _pageVisualFactory;

    public CurrentLabelPrintDocumentPaginator(
        int quantity,
        int labelsPerPage,
        Size pageSize,
        Func<int, FrameworkElement> pageVisualFactory)
    {
        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        if (labelsPerPage <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(labelsPerPage));
        }

        _pageVisualFactory = pageVisualFactory ?? throw new ArgumentNullException(nameof(pageVisualFactory));
        _quantity = quantity;
        _labelsPerPage = labelsPerPage;
        _pageSize = pageSize;
        // This is ceiling division without floating point, and the checks above keep both inputs
        // positive. For example, 25 labels at 10 per page gives 1 + 24 / 10 = 3 pages.
        _pageCount = 1 + ((quantity - 1) / labelsPerPage);
    }

    /// <summary>
    /// The count is known when the object is built, so it is valid from the start.
    /// </summary>
    public override bool IsPageCountValid => true;

    public override int PageCount => _pageCount;

    public override Size PageSize
    {
        get => _pageSize;
        set
        {
            // A paginator owns the page size it supplies in GetPage. Ignore
            // external layout requests rather than fail during preview or print.
        }
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        if (pageNumber < 0 || pageNumber >= _pageCount)
        {
            return DocumentPage.Missing;
        }

        // Overflow throws instead of wrapping. For page 2 of 25 labels at 10 per page, the first
        // index is 20, 5 labels remain, and the factory is asked for 5.
        var firstIndex = checked(pageNumber * _labelsPerPage);
        var remainingLabels = _quantity - firstIndex;
        var labelCount = Math.Min(_labelsPerPage, remainingLabels);
        var visual = _pageVisualFactory(labelCount);
        // The page, bleed and content boxes all cover the full page from the origin.
        var pageBounds = new Rect(new Point(0, 0), _pageSize);
        return new DocumentPage(visual, _pageSize, pageBounds, pageBounds);
    }
}
