/*
 * Checks how a NewLabelDefinition is handled. NewLabelValidator must accept a fitting sheet and
 * give messages for a zero-width or oversized template, and NewLabelDefinitionMapper must copy the
 * layout into a new unsaved document.
 */
using TalviRen.Core.Configuration;
using TalviRen.Core.Layout;
using TalviRen.Core.Validation;
using Xunit;

namespace TalviRen.Tests.Core;

public class NewLabelTests
{
    /// <summary>
    /// The base sheet fits exactly: 5 + 95 + 10 + 95 + 5 = 210 mm across and 10 + 3×85 + 2×11 + 10
    /// = 297 mm down.
    /// </summary>
    private static NewLabelDefinition CreateTwoByThreeSheet() => new()
    {
        Printer = new PrinterConfiguration { DesignOnly = true },
        Paper = new PaperSettings { Width = 210, Height = 297 },
        Layout = new LabelLayout
        {
            Rows = 3,
            Columns = 2,
            MarginLeft = 5,
            MarginTop = 10,
            MarginRight = 5,
            MarginBottom = 10,
            TemplateWidth = 95,
            TemplateHeight = 85,
            HorizontalGap = 10,
            VerticalGap = 11
        }
    };

    [Fact]
    public void Validate_AcceptsAFittingSheetAndReportsAnEmptyOrOversizedOne()
    {
        Assert.True(NewLabelValidator.Validate(CreateTwoByThreeSheet()).IsValid);

        var empty = CreateTwoByThreeSheet();
        empty.Layout.TemplateWidth = 0;
        Assert.Contains(
            "Template width must be greater than zero.",
            NewLabelValidator.Validate(empty).Errors);

        // Two 110 mm labels with margins and gap need 240 mm on 210 mm paper.
        var oversized = CreateTwoByThreeSheet();
        oversized.Layout.TemplateWidth = 110;
        var result = NewLabelValidator.Validate(oversized);
        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, error => error.Contains("240 mm", StringComparison.Ordinal));
    }

    [Fact]
    public void CreateDocument_CopiesTheLayoutIntoAnUnsavedDocument()
    {
        var definition = CreateTwoByThreeSheet();

        var document = NewLabelDefinitionMapper.CreateDocument(definition, "Sheet");

        Assert.Null(document.FilePath);
        Assert.True(document.IsModified);
        // The layout is copied rather than shared, so later edits to the definition do not reach
        // the document. RequiredWidth 210 is the sum of margins, templates and gap.
        Assert.NotSame(definition.Layout, document.Layout);
        Assert.Equal(3, document.Layout.Rows);
        Assert.Equal(2, document.Layout.Columns);
        Assert.Equal(95, document.Layout.TemplateWidth);
        Assert.Equal(11, document.Layout.VerticalGap);
        Assert.Equal(210, document.Layout.RequiredWidth);
    }
}
