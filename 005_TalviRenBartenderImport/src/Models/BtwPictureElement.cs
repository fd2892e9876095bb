/*
 * Immutable description of one picture on a label: its placement, source file name and MIME type,
 * the image bytes as a Base64 string, and its pixel size and resolution.
 */
namespace TalviRen.BartenderImport.Models;

public sealed class BtwPictureElement
{
    public string Name { get; init; } = string.Empty;
    public double XMils { get; init; }
    public double YMils { get; init; }
    public double WidthMils { get; init; }
    public double HeightMils { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string MimeType { get; init; } = string.Empty;
    public string ImageDataBase64 { get; init; } = string.Empty;
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public double DpiX { get; init; } = 96;
    public double DpiY { get; init; } = 96;
}
