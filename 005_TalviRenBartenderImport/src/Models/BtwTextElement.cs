/*
 * Immutable description of one text object on a label: its content, position, font, scaling,
 * optional fixed width, horizontal alignment and whether it is a serialization counter.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwTextElement
{
    public string Name { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public int XMils { get; init; }
    public int YMils { get; init; }
    public string FontFamilyName { get; init; } = "Arial";
    public double FontSizePoints { get; init; } = 12;
    public bool IsBold { get; init; }
    public bool IsItalic { get; init; }
    public bool IsUnderline { get; init; }
    /// <summary>
    /// Defaults to 1.0, a scale factor that leaves the text at its normal width.
    /// </summary>
    public double HorizontalScale { get; init; } = 1.0;
    public bool HasFixedWidth { get; init; }
    public int FixedWidthMils { get; init; }
    public BtwTextHorizontalAlignment HorizontalAlignment { get; init; }
    public bool IsSerializationCounter { get; init; }
}

public enum BtwTextHorizontalAlignment
{
    Left,
    Center,
    Right,
}
