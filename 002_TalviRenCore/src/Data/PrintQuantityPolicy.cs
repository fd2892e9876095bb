/*
 * Settable quantity mode, a fixed quantity, a bound field name and a quantity for blank values,
 * both quantities defaulting to one, plus the 999 MaximumAllowedQuantity constant.
 */
namespace TalviRen.Core.Data;

/// <summary>
/// Per-document print quantity settings.
/// </summary>
public sealed class PrintQuantityPolicy
{
	public PrintQuantityMode Mode { get; set; }
	public int FixedQuantity { get; set; } = 1;

	/// <summary>
	/// Name-based field binding.
	/// </summary>
	public string FieldName { get; set; } = string.Empty;

	public int BlankValueQuantity { get; set; } = 1;

	public const int MaximumAllowedQuantity = 999;
}
