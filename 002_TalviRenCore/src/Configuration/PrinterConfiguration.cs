/*
 * Printer choice: design-only setups need no name, and resolution may be unset.
 */
namespace TalviRen.Core.Configuration;

public class PrinterConfiguration
{
    public bool DesignOnly { get; set; } = true;

    public string? PrinterName { get; set; }

    public int? ResolutionDpi { get; set; }
}
