/*
 * Human-readable text is placed above or below the bars.
 */
namespace TalviRen.Core.Models;

public enum BarcodeHumanReadablePosition
{
    Above,
    Below
}
