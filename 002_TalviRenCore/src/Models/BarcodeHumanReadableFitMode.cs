/*
 * Human-readable text is either drawn at an exact size or auto-fitted.
 */
namespace TalviRen.Core.Models;

public enum BarcodeHumanReadableFitMode
{
    Exact,
    AutoFit
}
