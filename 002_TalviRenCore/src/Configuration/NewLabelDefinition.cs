/*
 * Groups the printer, paper, layout and shape settings of a label page setup and moves them
 * between that setup and a LabelDocument. Every transfer goes through the Clone helpers, which
 * build new objects property by property. As a result, a definition never shares an object with
 * the document it came from or was applied to. A definition can be taken from a document with
 * FromDocument, checked with NewLabelValidator, and then written back with ApplyToDocument or into
 * a new document with CreateDocument.
 */
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;

namespace TalviRen.Core.Configuration;

/// <summary>
/// Each property starts as a new default instance, so a fresh definition has no null parts.
/// </summary>
public class NewLabelDefinition
{
    public PrinterConfiguration Printer { get; set; } = new();

    public PaperSettings Paper { get; set; } = new();

    public LabelLayout Layout { get; set; } = new();

    public LabelShapeSettings Shape { get; set; } = new();
}

public static class NewLabelDefinitionMapper
{
    public static NewLabelDefinition FromDocument(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return new NewLabelDefinition
        {
            Printer = ClonePrinter(document.Printer),
            Paper = ClonePaper(document.Paper),
            Layout = CloneLayout(document.Layout),
            Shape = CloneShape(document.Shape)
        };
    }

    /// <summary>
    /// Produces an independent copy: changing the copy's Paper.Width leaves the original unchanged.
    /// </summary>
    public static NewLabelDefinition Clone(NewLabelDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        return new NewLabelDefinition
        {
            Printer = ClonePrinter(definition.Printer),
            Paper = ClonePaper(definition.Paper),
            Layout = CloneLayout(definition.Layout),
            Shape = CloneShape(definition.Shape)
        };
    }

    /// <summary>
    /// Replaces all four objects on the document with fresh copies; anything still holding the old
    /// objects keeps the old values.
    /// </summary>
    public static void ApplyToDocument(
        NewLabelDefinition definition,
        LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(document);

        document.Printer = ClonePrinter(definition.Printer);
        document.Paper = ClonePaper(definition.Paper);
        document.Layout = CloneLayout(definition.Layout);
        document.Shape = CloneShape(definition.Shape);
    }

    public static LabelDocument CreateDocument(
        NewLabelDefinition definition,
        string documentName)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // A new document has no file path and is marked as modified, so it counts as unsaved; a
        // null name becomes empty text.
        return new LabelDocument
        {
            Name = documentName ?? string.Empty,
            FilePath = null,
            IsModified = true,
            Printer = ClonePrinter(definition.Printer),
            Paper = ClonePaper(definition.Paper),
            Layout = CloneLayout(definition.Layout),
            Shape = CloneShape(definition.Shape)
        };
    }

    private static PrinterConfiguration ClonePrinter(PrinterConfiguration source)
    {
        // Each helper throws ArgumentNullException naming source when a part is null, for example
        // a document whose Paper was set to null.
        ArgumentNullException.ThrowIfNull(source);

        return new PrinterConfiguration
        {
            DesignOnly = source.DesignOnly,
            PrinterName = source.PrinterName,
            ResolutionDpi = source.ResolutionDpi
        };
    }

    private static PaperSettings ClonePaper(PaperSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new PaperSettings
        {
            Name = source.Name,
            Width = source.Width,
            Height = source.Height,
            Orientation = source.Orientation,
            IsUserDefined = source.IsUserDefined
        };
    }

    private static LabelLayout CloneLayout(LabelLayout source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Only the listed properties are copied; any other LabelLayout property keeps the new
        // instance's default.
        return new LabelLayout
        {
            SizingMode = source.SizingMode,
            Rows = source.Rows,
            Columns = source.Columns,
            MarginLeft = source.MarginLeft,
            MarginTop = source.MarginTop,
            MarginRight = source.MarginRight,
            MarginBottom = source.MarginBottom,
            TemplateWidth = source.TemplateWidth,
            TemplateHeight = source.TemplateHeight,
            HorizontalGap = source.HorizontalGap,
            VerticalGap = source.VerticalGap
        };
    }

    private static LabelShapeSettings CloneShape(LabelShapeSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new LabelShapeSettings
        {
            Shape = source.Shape,
            CornerRadius = source.CornerRadius,
            PrintOutline = source.PrintOutline,
            OutlineThickness = source.OutlineThickness,
            OutlineStyle = source.OutlineStyle,
            HasHole = source.HasHole,
            HoleDiameter = source.HoleDiameter
        };
    }
}
