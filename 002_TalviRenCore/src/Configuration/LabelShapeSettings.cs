/*
 * Per-label shape options. NewLabelValidator checks CornerRadius and OutlineThickness, and
 * NewLabelDefinitionMapper copies every property.
 */
namespace TalviRen.Core.Configuration;

public class LabelShapeSettings
{
    public LabelShapeKind Shape { get; set; }

    public double CornerRadius { get; set; } = 2.0;

    public bool PrintOutline { get; set; }

    public double OutlineThickness { get; set; } = 0.2;

    public OutlineLineStyle OutlineStyle { get; set; }

    public bool HasHole { get; set; }

    public double HoleDiameter { get; set; } = 3.0;
}
