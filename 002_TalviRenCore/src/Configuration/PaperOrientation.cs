/*
 * Paper orientation; Landscape makes PaperGeometry swap width and height.
 */
namespace TalviRen.Core.Configuration;

public enum PaperOrientation
{
    Portrait,
    Landscape
}
