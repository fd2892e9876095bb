/*
 * The quiet zone is either chosen automatically or set by hand.
 */
namespace TalviRen.Core.Models;

public enum BarcodeQuietZoneMode
{
    Automatic,
    Custom
}
