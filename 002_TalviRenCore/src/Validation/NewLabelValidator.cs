/*
 * Checks a new label setup and collects every problem instead of stopping at the first one.
 * Validate runs the printer, paper, layout and shape checks in that order on one ValidationResult,
 * so messages appear in that order, and IsValid is false if any check added one. Layout limits are
 * measured against the paper after orientation is applied, using PaperGeometry.
 */
using TalviRen.Core.Configuration;

namespace TalviRen.Core.Validation;

public static class NewLabelValidator
{
    public static ValidationResult Validate(NewLabelDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var result = new ValidationResult();

        ValidatePrinter(definition, result);
        ValidatePaper(definition, result);
        ValidateLayout(definition, result);
        ValidateShape(definition, result);

        return result;
    }

    private static void ValidatePrinter(
        NewLabelDefinition definition,
        ValidationResult result)
    {
        // A design-only setup needs no printer name.
        if (!definition.Printer.DesignOnly && string.IsNullOrWhiteSpace(definition.Printer.PrinterName))
        {
            result.AddError("A printer must be selected.");
        }

        // This pattern is false for null, so an unset resolution passes; only a stated zero or
        // negative value fails.
        if (definition.Printer.ResolutionDpi is <= 0)
        {
            result.AddError("Printer resolution must be greater than zero.");
        }
    }

    private static void ValidatePaper(
        NewLabelDefinition definition,
        ValidationResult result)
    {
        if (definition.Paper.Width <= 0d)
        {
            result.AddError("Paper width must be greater than zero.");
        }

        if (definition.Paper.Height <= 0d)
        {
            result.AddError("Paper height must be greater than zero.");
        }
    }

    private static void ValidateLayout(
        NewLabelDefinition definition,
        ValidationResult result)
    {
        var layout = definition.Layout;
        var paper = definition.Paper;
        // Landscape swaps the sides: 100 × 50 mm paper in landscape gives a design width of 50 mm
        // and a design height of 100 mm.
        var designWidth = PaperGeometry.GetDesignWidth(paper);
        var designHeight = PaperGeometry.GetDesignHeight(paper);

        if (layout.Rows <= 0)
        {
            result.AddError("The number of rows must be at least 1.");
        }

        if (layout.Columns <= 0)
        {
            result.AddError("The number of columns must be at least 1.");
        }

        if (layout.TemplateWidth <= 0d)
        {
            result.AddError("Template width must be greater than zero.");
        }

        if (layout.TemplateHeight <= 0d)
        {
            result.AddError("Template height must be greater than zero.");
        }

        if (layout.MarginLeft < 0d ||
            layout.MarginTop < 0d ||
            layout.MarginRight < 0d ||
            layout.MarginBottom < 0d)
        {
            result.AddError("Paper margins cannot be negative.");
        }

        if (layout.HorizontalGap < 0d || layout.VerticalGap < 0d)
        {
            result.AddError("Label gaps cannot be negative.");
        }

        // Skipped when the design size is not positive, because ValidatePaper has already reported
        // that case. For example, a RequiredWidth of 105 against 100 mm adds one error showing
        // both values to at most two decimals.
        if (designWidth > 0d && layout.RequiredWidth > designWidth)
        {
            result.AddError(
                $"The layout requires {layout.RequiredWidth:0.##} mm " +
                $"of design width, but the oriented paper width is only {designWidth:0.##} mm.");
        }

        if (designHeight > 0d && layout.RequiredHeight > designHeight)
        {
            result.AddError(
                $"The layout requires {layout.RequiredHeight:0.##} mm " +
                $"of design height, but the oriented paper height is only {designHeight:0.##} mm.");
        }
    }

    private static void ValidateShape(
        NewLabelDefinition definition,
        ValidationResult result)
    {
        var shape = definition.Shape;
        var layout = definition.Layout;

        if (shape.CornerRadius < 0d)
        {
            result.AddError("Corner radius cannot be negative.");
        }

        // Only rounded rectangles have a radius ceiling; other shapes are only checked for a
        // negative radius above.
        if (shape.Shape == LabelShapeKind.RoundedRectangle)
        {
            // A rounded corner can be at most half the shorter template side, so a 40 × 20 mm
            // template allows up to 10 mm.
            var maximumRadius = Math.Min(
                layout.TemplateWidth,
                layout.TemplateHeight) / 2d;

            if (shape.CornerRadius > maximumRadius)
            {
                result.AddError(
                    $"Corner radius cannot exceed {maximumRadius:0.##} mm.");
            }
        }

        // Thickness is checked only when an outline will be printed.
        if (shape.PrintOutline && shape.OutlineThickness <= 0d)
        {
            result.AddError("Outline thickness must be greater than zero.");
        }
    }
}
