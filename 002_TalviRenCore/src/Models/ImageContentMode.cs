/*
 * How an image fills its box: fit, crop, stretch, or original size.
 */
namespace TalviRen.Core.Models;

public enum ImageContentMode
{
    Fit,
    Crop,
    Stretch,
    Original
}
