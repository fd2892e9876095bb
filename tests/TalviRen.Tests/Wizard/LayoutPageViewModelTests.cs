/*
 * Tests the layout step of the new-label wizard, where the view model derives either label size or
 * gaps from paper, margins, gaps and grid according to SizingMode. It writes the results through
 * to the definition it was given and builds scaled preview cells. Which values are computed and
 * which are entered depends on the mode, and the editable flags follow that choice. The mapper
 * then turns the definition into a new, unsaved document.
 */
using TalviRen.App.ViewModels.WizardPages;
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;
using Xunit;

namespace TalviRen.Tests.Wizard;

public class LayoutPageViewModelTests
{
    /// <summary>
    /// A4 in millimetres as a stock paper; each test builds a fresh definition, so no layout state
    /// is shared between tests.
    /// </summary>
    private static NewLabelDefinition A4Definition()
    {
        var definition = new NewLabelDefinition();
        definition.Paper.Name = "A4";
        definition.Paper.Width = 210;
        definition.Paper.Height = 297;
        definition.Paper.IsUserDefined = false;
        return definition;
    }

    [Fact]
    public void FitLabelsToPage_SizesLabelsFromPaperMarginsAndGaps_AndDrawsEveryCell()
    {
        var definition = A4Definition();
        var viewModel = new LayoutPageViewModel(definition)
        {
            SizingMode = LayoutSizingMode.FitLabelsToPage,
            MarginLeft = 5,
            MarginRight = 5,
            MarginTop = 5,
            MarginBottom = 5,
            HorizontalGap = 2,
            VerticalGap = 3,
            Columns = 2,
            Rows = 3
        };

        // (210 - 5 - 5 - 2) / 2 and (297 - 5 - 5 - 2 × 3) / 3.
        Assert.Equal(99, viewModel.TemplateWidth, 3);
        Assert.Equal(93.6667, viewModel.TemplateHeight, 3);
        // In this mode the derived size is read-only and is copied into the definition's layout.
        Assert.Equal(viewModel.TemplateWidth, definition.Layout.TemplateWidth);
        Assert.False(viewModel.IsTemplateSizeEditable);

        Assert.Equal(6, viewModel.PreviewItems.Count);
        // Preview coordinates are paper millimetres multiplied by one scale factor, taken from the
        // preview paper height.
        var scale = viewModel.PreviewPaperHeight / 297;
        var last = viewModel.PreviewItems[^1];
        // Rows and columns are zero-based, so the sixth cell is row 2, column 1. It sits one label
        // width plus one gap right of the left margin and two row pitches of 96.6667 below the top
        // margin.
        Assert.Equal((2, 1), (last.Row, last.Column));
        Assert.Equal((5 + 99 + 2) * scale, last.Left, 3);
        Assert.Equal((5 + 2 * (93.6667 + 3)) * scale, last.Top, 2);
    }

    [Fact]
    public void DistributeGaps_SharesTheLeftoverSpace_AndGoesNegativeWhenLabelsDoNotFit()
    {
        var definition = A4Definition();
        var viewModel = new LayoutPageViewModel(definition)
        {
            SizingMode = LayoutSizingMode.DistributeGaps,
            Columns = 3,
            Rows = 1,
            TemplateWidth = 60,
            TemplateHeight = 40
        };

        // With zero margins, 210 - 3 × 60 = 30 mm is shared by the two inner gaps, giving 15 each;
        // a single row has no vertical gap, so that gap is 0.
        Assert.Equal(15, viewModel.HorizontalGap, 3);
        Assert.Equal(0, viewModel.VerticalGap, 3);
        Assert.Equal(15, definition.Layout.HorizontalGap, 3);
        Assert.False(viewModel.IsGapEditable);

        viewModel.TemplateWidth = 80;

        // Three 80 mm labels need 240 mm, which is 30 more than the page, so each gap becomes -15
        // instead of being clamped.
        Assert.Equal(-15, viewModel.HorizontalGap, 3);
    }

    [Fact]
    public void FullyManual_KeepsEnteredSizeAndGaps()
    {
        var definition = A4Definition();
        var viewModel = new LayoutPageViewModel(definition)
        {
            SizingMode = LayoutSizingMode.FullyManual,
            TemplateWidth = 70,
            HorizontalGap = 4,
            Columns = 2
        };

        // Nothing is recomputed here: the entered width and gap stand, and both fields stay
        // editable.
        Assert.Equal(70, viewModel.TemplateWidth);
        Assert.Equal(4, viewModel.HorizontalGap);
        Assert.True(viewModel.IsTemplateSizeEditable);
        Assert.True(viewModel.IsGapEditable);
    }

    [Fact]
    public void WizardDefinition_AfterLayoutStep_MapsToANewUnsavedDocument()
    {
        var definition = new NewLabelDefinition();
        // Only Rows is set, so the default sizing mode, FitLabelsToPage, decides the size.
        var viewModel = new LayoutPageViewModel(definition) { Rows = 2 };

        // The given name becomes the document name; the document has no file path and starts
        // modified.
        var document = NewLabelDefinitionMapper.CreateDocument(definition, "NewLabel1.slabel");

        Assert.Equal("NewLabel1.slabel", document.Name);
        Assert.Null(document.FilePath);
        Assert.True(document.IsModified);
        Assert.Equal(definition.Paper.Width, document.Paper.Width);
        Assert.Equal(definition.Paper.Height, document.Paper.Height);
        Assert.Equal(LayoutSizingMode.FitLabelsToPage, document.Layout.SizingMode);
        Assert.Equal(2, document.Layout.Rows);
        Assert.Equal(viewModel.TemplateWidth, document.Layout.TemplateWidth);
        // With default margins and gaps of zero, each of the two rows takes half the paper height.
        Assert.Equal(definition.Paper.Height / 2, document.Layout.TemplateHeight, 3);
        // The document gets its own layout instance rather than the definition's.
        Assert.NotSame(definition.Layout, document.Layout);
    }
}
